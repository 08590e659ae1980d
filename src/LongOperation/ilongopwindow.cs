namespace UVOutliner.LongOperation
{
    /// <summary>
    /// The window that shows a long operation. Its dispatcher is where the operation's thread
    /// reports its descriptions, progress and finish.
    /// </summary>
    public interface ILongOpWindow
    {
        void Attach(LongOperation LongOp);

        void Stopped(LongOperation LongOp);

        void UpdateProgress(LongOperation LongOp, int NewProgress);

        void UpdateDescription(LongOperation LongOp, string description);

        System.Windows.Threading.Dispatcher Dispatcher { get; }
    }
}
