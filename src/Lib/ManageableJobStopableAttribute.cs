namespace UVOutliner.Lib
{
    using System;

    /// <summary>
    /// Marks a job class whose Stop may be called.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ManageableJobStopableAttribute : Attribute
    {
    }
}
