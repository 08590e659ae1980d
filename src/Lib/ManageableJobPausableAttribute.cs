namespace UVOutliner.Lib
{
    using System;

    /// <summary>
    /// Marks a job class whose Pause may be called.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ManageableJobPausableAttribute : Attribute
    {
    }
}
