/*
 * Runs a LongOperationDelegate as a stoppable job, passing this object as the delegate's first
 * argument, and keeps its return value as Result. Description and progress updates from the
 * delegate go to the ILongOpWindow taken from the LongOperation, on that window's thread.
 */
namespace UVOutliner.LongOperation
{
    using System;
    using System.Windows;
    using System.Windows.Forms;
    using UVOutliner.Lib;

    /// <summary>
    /// Stoppable but not pausable, so Pause throws InvalidOperationException.
    /// </summary>
    [ManageableJobStopable]
    public class LongOperationThread : ManagableThreadJob
    {
        private string lastDescription = "";
        private LongOperation longOp;
        private LongOperationDelegate longOperation;
        private object[] opParams;
        private ILongOpWindow longOpWindow;
        private bool isAborted;
        private object result;

        public LongOperationThread(LongOperation longOp, LongOperationDelegate longOperationDelegate, object[] opParams)
        {
            this.longOp = longOp;
            this.longOperation = longOperationDelegate;
            this.opParams = opParams;
            // The window is read once here; later changes to longOp.Window are not seen.
            this.longOpWindow = longOp.Window;
        }

        public void Start()
        {
            base.Start(null);
        }

        protected override void JobProc(object Context)
        {
            // With a null delegate, Result stays null and the job still finishes with Normal
            // status.
            if (this.longOperation != null)
            {
                this.result = this.longOperation(this, this.opParams);
            }
        }

        public void UpdateDescription(string newDescr)
        {
            // The description is shown on the window's thread first and then stored, so a dialog
            // opened later by wnd_Progress.Attach starts with the latest text.
            this.SyncronizedCall(new UpdateDescriptionDelegate(this.Sync_UpdateDesc), new object[] { newDescr });
            this.lastDescription = newDescr;
        }

        private void Sync_UpdateDesc(string newDesc)
        {
            this.longOpWindow.UpdateDescription(this.longOp, newDesc);
        }

        public object Result
        {
            get
            {
                return this.result;
            }
        }

        public bool IsAborted
        {
            get
            {
                return this.isAborted;
            }
            set
            {
                this.isAborted = value;
            }
        }

        public int Progress
        {
            get
            {
                // The getter returns -1 regardless of what was set; values only reach the window.
                return -1;
            }
            set
            {
                MethodInvoker method = () => this.longOpWindow.UpdateProgress(this.longOp, value);
                // Calls WPFSyncronizationDispatcher directly, so it needs that dispatcher set and
                // bypasses the sync semaphore; Invoke blocks until the window has applied the
                // value.
                this.WPFSyncronizationDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, method);
            }
        }

        public string LastDescription
        {
            get
            {
                return this.lastDescription;
            }
        }

        public ILongOpWindow LongOpWindow
        {
            get
            {
                return this.longOpWindow;
            }
        }

        private delegate void UpdateDescriptionDelegate(string desc);
    }
}
