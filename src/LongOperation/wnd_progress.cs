/*
 * A modal progress window serving as ILongOpWindow. It starts a LongOperation and shows itself
 * only if the work outlasts a short grace period. It relays description and progress updates, and
 * turns close and Abort clicks into abort requests.
 */
namespace UVOutliner.LongOperation
{
    using System.Windows;

    public partial class wnd_Progress : Window, ILongOpWindow
    {
        private const int TimeoutMsBeforeDialogShow = 250;
        private LongOperation __LongOperation;
        private System.Threading.ThreadPriority __ThreadPriority = System.Threading.ThreadPriority.Normal;

        public wnd_Progress()
        {
            this.InitializeComponent();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing while the operation still runs is cancelled and becomes an abort request;
            // the window closes later through Stopped.
            if ((this.__LongOperation != null) && !this.__LongOperation.Finished)
            {
                e.Cancel = true;
                this.__LongOperation.Abort();
            }
        }

        public object StartLongOperation(LongOperationDelegate Operation, object[] opParams)
        {
            LongOperation operation = new LongOperation {
                Priority = this.__ThreadPriority
            };
            operation.Start(this, Operation, opParams);
            // Blocks the caller until the operation completes and returns its result.
            return operation.WaitCompletion();
        }

        private void Abort_Click(object sender, RoutedEventArgs e)
        {
            if (this.__LongOperation != null)
            {
                this.__LongOperation.Abort();
            }
        }

        public bool WasAborted
        {
            get
            {
                return ((this.__LongOperation != null) && this.__LongOperation.WasAborted);
            }
        }

        public System.Threading.ThreadPriority Priority
        {
            get
            {
                return this.__ThreadPriority;
            }
            set
            {
                this.__ThreadPriority = value;
            }
        }

        public bool IsIndeterminate
        {
            get
            {
                return this.pbProgress.IsIndeterminate;
            }
            set
            {
                this.pbProgress.IsIndeterminate = value;
                // Leaving indeterminate mode fixes the range at 0 to 100, so UpdateProgress values
                // act as percentages; WPF coerces values outside that range.
                if (!value)
                {
                    this.pbProgress.Minimum = 0.0;
                    this.pbProgress.Maximum = 100.0;
                }
            }
        }

        public void Attach(LongOperation LongOp)
        {
            // The Abort button follows CanAbort and is disabled again once an abort is requested.
            this.Abort.IsEnabled = LongOp.CanAbort;
            this.__LongOperation = LongOp;
            LongOp.AbortRequested += new Lib.NotifyDelegate(this.LongOp_AbortRequested);
            // Five rounds of pumping UI messages and waiting 50 ms each. A job that finishes
            // within about 250 ms returns here and the dialog never appears.
            for (int i = 0; i < 5; i++)
            {
                app.DoEvents();
                if (LongOp.Thread.WaitCompletion(50, true))
                {
                    return;
                }
            }
            this.Description.Text = LongOp.Thread.LastDescription;
            // Blocks until Stopped closes the window.
            this.ShowDialog();
        }

        private void LongOp_AbortRequested()
        {
            this.Abort.IsEnabled = false;
        }

        public void Stopped(LongOperation LongOp)
        {
            // OnClosing lets this close through only when the attached operation is null or
            // reports Finished.
            this.Close();
            if (this.__LongOperation != null)
            {
                this.__LongOperation.AbortRequested -= new Lib.NotifyDelegate(this.LongOp_AbortRequested);
            }
        }

        public void UpdateProgress(LongOperation LongOp, int NewProgress)
        {
            this.pbProgress.Value = NewProgress;
        }

        public void UpdateDescription(LongOperation LongOp, string description)
        {
            this.Description.Text = description;
        }

        System.Windows.Threading.Dispatcher ILongOpWindow.Dispatcher
        {
            get
            {
                return base.Dispatcher;
            }
        }
    }
}
