namespace UVOutliner.LongOperation
{
    using UVOutliner.Lib;

    /// <summary>
    /// Runs an operation on a LongOperationThread while a window shows it. Finished is set before
    /// the window is told the operation stopped, because the window refuses to close before that.
    /// </summary>
    public class LongOperation
    {
        private System.Threading.ThreadPriority __Priority = System.Threading.ThreadPriority.Normal;
        private ILongOpWindow __Window;
        private LongOperationThread __Thread;
        private bool __WasAborted;
        private bool __Finished;

        public event NotifyDelegate AbortRequested;

        public System.Threading.ThreadPriority Priority
        {
            get
            {
                return this.__Priority;
            }
            set
            {
                this.__Priority = value;
            }
        }

        public ILongOpWindow Window
        {
            get
            {
                return this.__Window;
            }
        }

        public LongOperationThread Thread
        {
            get
            {
                return this.__Thread;
            }
        }

        public bool WasAborted
        {
            get
            {
                return this.__WasAborted;
            }
        }

        public bool CanAbort
        {
            get
            {
                return !this.__WasAborted;
            }
        }

        public bool Finished
        {
            get
            {
                return this.__Finished;
            }
        }

        /// <summary>
        /// The window is kept before the thread is created, as the thread reads it at construction.
        /// Attach returns once the window is done with the operation.
        /// </summary>
        public void Start(ILongOpWindow window, LongOperationDelegate operation, object[] opParams)
        {
            this.__Window = window;
            this.__Thread = new LongOperationThread(this, operation, opParams);
            this.__Thread.Priority = this.__Priority;
            this.__Thread.WPFSyncronizationDispatcher = window.Dispatcher;
            this.__Thread.OnFinish += new ManagableThreadJob.OnFinishProc(this.Thread_OnFinish);
            this.__Thread.Start();
            window.Attach(this);
        }

        private void Thread_OnFinish(ManagableThreadJob Job)
        {
            this.__Finished = true;
            this.__Window.Stopped(this);
        }

        public object WaitCompletion()
        {
            this.__Thread.WaitCompletion();
            return this.__Thread.Result;
        }

        public void Abort()
        {
            this.__WasAborted = true;
            this.__Thread.IsAborted = true;
            this.__Thread.Stop();
            if (this.AbortRequested != null)
            {
                this.AbortRequested();
            }
        }
    }
}
