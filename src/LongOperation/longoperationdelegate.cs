namespace UVOutliner.LongOperation
{
    /// <summary>
    /// The operation reports through Thread.UpdateDescription and Thread.Progress and polls
    /// Thread.IsAborted. Its return value becomes the thread's Result.
    /// </summary>
    public delegate object LongOperationDelegate(LongOperationThread Thread, object[] OpParams);
}
