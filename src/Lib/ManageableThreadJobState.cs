namespace UVOutliner.Lib
{
    /// <summary>
    /// Initializing is the default value, as nothing sets the state before Start checks it.
    /// </summary>
    public enum ManageableThreadJobState
    {
        Initializing,
        Running,
        Paused,
        Finished
    }
}
