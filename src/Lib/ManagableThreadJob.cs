/*
 * Runs a job on one dedicated thread and lets other threads start, pause, stop and wait for it. A
 * subclass supplies JobProc and calls Start once. The worker marks the job Running, runs JobProc,
 * records how it ended and sets a manual-reset finish event that WaitCompletion blocks on. Pausing
 * uses a one-slot semaphore: the controller holds it while paused, and the job takes it around
 * each pausable section. Start, finish and exception callbacks can be marshalled to a WinForms
 * control or a WPF dispatcher, and a shared semaphore serialises those calls against changes to
 * that target.
 */
namespace UVOutliner.Lib
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Threading;

    /// <summary>
    /// Pause works only when the subclass carries ManageableJobPausableAttribute, and Stop only
    /// when it carries ManageableJobStopableAttribute; both checks include inherited attributes.
    /// </summary>
    public abstract class ManagableThreadJob
    {
        private ManageableThreadJobState __State;
        private System.Threading.Thread __TargetThread;
        private bool __SuppressJobException;
        /// <summary>
        /// Manual reset, so once set it stays signalled and every later WaitCompletion returns at
        /// once.
        /// </summary>
        private System.Threading.EventWaitHandle __FinishEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
        /// <summary>
        /// Manual reset and only ever set, so once Stop has run, IsStopping keeps returning true.
        /// </summary>
        private System.Threading.EventWaitHandle __StopEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
        /// <summary>
        /// A single slot. Pause takes it on the controlling thread and Resume returns it, while the
        /// job takes and returns it through Enter/LeavePausableSection, so each side waits while
        /// the other holds it.
        /// </summary>
        private System.Threading.Semaphore __PauseSemaphore = new System.Threading.Semaphore(1, 1);
        /// <summary>
        /// The worker sets this as soon as State is Running, so that Start can return.
        /// </summary>
        private AutoResetEvent startedEvent = new AutoResetEvent(false);
        private JobCompleteonStatus __CompleteonStatus;
        /// <summary>
        /// Guards the two sync-target fields and is held for the whole of each SyncronizedCall, so
        /// marshalled calls run one at a time and the target cannot change during one.
        /// </summary>
        private Semaphore __SyncControlSemaphore = new Semaphore(1, 1);
        private System.Windows.Forms.Control __SyncronizationControl;
        private System.Windows.Threading.Dispatcher __WPFSyncronizationDispatcher;

        /// <summary>
        /// Shared by every job; while it is null, unhandled job exceptions are rethrown instead of
        /// reported.
        /// </summary>
        public static event OnJobExceptionProc OnUnhandledException;

        public event OnFinishProc OnFinish;

        public event OnStartProc OnStart;

        public event OnJobExceptionProc OnJobException;

        public event OnPauseProc OnPause;

        public event OnResumeProc OnResume;

        public event OnStopQueryProc OnStopQuery;

        public ManagableThreadJob()
        {
            // The thread is created here but not started, so Priority and SetAppartmentState can
            // still act on it before Start.
            this.__TargetThread = new System.Threading.Thread(new ParameterizedThreadStart(this.__ThreadProc));
            // Each event starts with its virtual DoOn hook as a handler, so the direct invocations
            // below have a target, and handlers added later with += run after the hook.
            this.OnFinish = new OnFinishProc(this.DoOnFinish);
            this.OnStart = new OnStartProc(this.DoOnStart);
            this.OnJobException = new OnJobExceptionProc(this.DoOnJobException);
            this.OnPause = new OnPauseProc(this.DoOnPause);
            this.OnResume = new OnResumeProc(this.DoOnResume);
            this.OnStopQuery = new OnStopQueryProc(this.DoOnStopQuery);
        }

        public System.Windows.Forms.Control SyncronizationControl
        {
            get
            {
                return this.__SyncronizationControl;
            }
            set
            {
                // Setting a control drops any WPF dispatcher, so only one target is active; the
                // old control's Disposed hook is removed before the new one is hooked.
                this.__SyncControlSemaphore.WaitOne();
                this.__WPFSyncronizationDispatcher = null;
                if (this.__SyncronizationControl != null)
                {
                    this.__SyncronizationControl.Disposed -= new EventHandler(this.__SyncronizationControl_Disposed);
                }
                this.__SyncronizationControl = value;
                this.__SyncronizationControl.Disposed += new EventHandler(this.__SyncronizationControl_Disposed);
                this.__SyncControlSemaphore.Release();
            }
        }

        public System.Windows.Threading.Dispatcher WPFSyncronizationDispatcher
        {
            get
            {
                return this.__WPFSyncronizationDispatcher;
            }
            set
            {
                // Setting a dispatcher likewise unhooks and forgets any control.
                this.__SyncControlSemaphore.WaitOne();
                this.__WPFSyncronizationDispatcher = value;
                if (this.__SyncronizationControl != null)
                {
                    this.__SyncronizationControl.Disposed -= new EventHandler(this.__SyncronizationControl_Disposed);
                    this.__SyncronizationControl = null;
                }
                this.__SyncControlSemaphore.Release();
            }
        }

        public ManageableThreadJobState State
        {
            get
            {
                return this.__State;
            }
        }

        /// <summary>
        /// Once the control is disposed it is forgotten, so later SyncronizedCall calls run the
        /// delegate directly on the calling thread.
        /// </summary>
        private void __SyncronizationControl_Disposed(object sender, EventArgs e)
        {
            this.__SyncronizationControl.Disposed -= new EventHandler(this.__SyncronizationControl_Disposed);
            this.__SyncronizationControl = null;
        }

        protected abstract void JobProc(object Context);
        protected virtual void DoOnFinish(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnStart(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnStopQuery(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnResume(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnPause(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnJobException(ManagableThreadJob Job, Exception Exception)
        {
        }

        public System.Threading.ThreadPriority Priority
        {
            get
            {
                return this.__TargetThread.Priority;
            }
            set
            {
                this.__TargetThread.Priority = value;
            }
        }

        /// <summary>
        /// Valid only from Initializing, so a second call throws. It blocks until the worker
        /// reports Running, which means State normally reads Running when this returns.
        /// </summary>
        protected void Start(object Context)
        {
            if (this.__State != ManageableThreadJobState.Initializing)
            {
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Start called, but state is " + this.__State);
            }
            this.__TargetThread.Start(Context);
            // The wait result is ignored; after 2 seconds Start returns even if the worker has not
            // yet set Running.
            this.startedEvent.WaitOne(2000, false);
        }

        public void Pause()
        {
            if (this.GetType().GetCustomAttributes(typeof(ManageableJobPausableAttribute), true).Length == 0)
            {
                throw new InvalidOperationException("Job class " + this.GetType().Name + " is not pausable");
            }
            if (this.__State != ManageableThreadJobState.Running)
            {
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Pause called, but state is " + this.__State);
            }
            // Blocks while the job is inside a pausable section; after this, the job's next
            // EnterPausableSection waits until Resume.
            this.__PauseSemaphore.WaitOne();
            this.__State = ManageableThreadJobState.Paused;
            // OnPause runs on the calling thread and is not marshalled.
            this.OnPause(this);
        }

        public void Resume()
        {
            if (this.__State != ManageableThreadJobState.Paused)
            {
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Resume called, but state is " + this.__State);
            }
            // Running is set before the release, so a worker that ends at once leaves Finished.
            this.__State = ManageableThreadJobState.Running;
            this.__PauseSemaphore.Release();
            this.OnResume(this);
        }

        public virtual void Stop()
        {
            if (this.GetType().GetCustomAttributes(typeof(ManageableJobStopableAttribute), true).Length == 0)
            {
                throw new InvalidOperationException("Job class " + this.GetType().Name + " is not stopable");
            }
            // Stop on a Finished job does nothing.
            if (this.__State != ManageableThreadJobState.Finished)
            {
                if ((this.__State != ManageableThreadJobState.Running) && (this.__State != ManageableThreadJobState.Paused))
                {
                    throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Stop called, but state is " + this.__State);
                }
                // This only requests a stop, and JobProc must poll IsStopping. The status is set
                // to Stopped before the worker ends, and the worker's finally replaces only
                // Incomplete, so a job that returns after seeing IsStopping ends Finished with
                // status Stopped.
                this.__StopEvent.Set();
                this.__CompleteonStatus = JobCompleteonStatus.Stopped;
                // A paused job is resumed so it can leave EnterPausableSection and reach its
                // IsStopping check.
                if (this.__State == ManageableThreadJobState.Paused)
                {
                    this.Resume();
                }
                // Raised on the calling thread, after the stop request is already visible to the
                // job.
                this.OnStopQuery(this);
            }
        }

        public void WaitCompletion()
        {
            this.__FinishEvent.WaitOne();
        }

        /// <summary>
        /// Returns true if the job finished within TimeoutMs; ExitContext is passed on to
        /// WaitHandle.WaitOne.
        /// </summary>
        public bool WaitCompletion(int TimeoutMs, bool ExitContext)
        {
            return this.__FinishEvent.WaitOne(TimeoutMs, ExitContext);
        }

        /// <summary>
        /// Work between this call and LeavePausableSection cannot overlap a pause. Each Enter needs
        /// a matching Leave, or Pause blocks.
        /// </summary>
        public void EnterPausableSection()
        {
            this.__PauseSemaphore.WaitOne();
        }

        public void LeavePausableSection()
        {
            this.__PauseSemaphore.Release();
        }

        protected bool IsStopping
        {
            get
            {
                return this.__StopEvent.WaitOne(0, false);
            }
        }

        public bool SuppressJobException
        {
            get
            {
                return this.__SuppressJobException;
            }
            set
            {
                this.__SuppressJobException = value;
            }
        }

        /// <summary>
        /// Picks a target in this order. A live WinForms control runs the delegate through
        /// Control.Invoke on its thread; a disposing or disposed control falls back to running it
        /// on the calling thread. Otherwise the WPF dispatcher is used, and with neither target the
        /// delegate runs directly. The delegate's return value is passed back.
        /// </summary>
        protected object SyncronizedCall(Delegate D, params object[] args)
        {
            this.__SyncControlSemaphore.WaitOne();
            try
            {
                if (this.__SyncronizationControl != null)
                {
                    if (!this.__SyncronizationControl.Disposing && !this.__SyncronizationControl.IsDisposed)
                    {
                        return this.__SyncronizationControl.Invoke(D, args);
                    }
                    return D.DynamicInvoke(args);
                }
                if (this.__WPFSyncronizationDispatcher != null)
                {
                    if (args.Length <= 0)
                    {
                        return this.__WPFSyncronizationDispatcher.Invoke(DispatcherPriority.Normal, D);
                    }
                    // This Dispatcher.Invoke overload takes the first argument separately and the
                    // rest as an array: args {job, ex} become job plus {ex}.
                    object[] restArgs = new object[args.Length - 1];
                    Array.Copy(args, 1, restArgs, 0, args.Length - 1);
                    return this.__WPFSyncronizationDispatcher.Invoke(DispatcherPriority.Normal, D, args[0], restArgs);
                }
                return D.DynamicInvoke(args);
            }
            catch (Exception exception)
            {
                // Failures of the call or of marshalling go here. With a static handler the call
                // returns null; without one the exception is rethrown, and the finally still
                // releases the semaphore.
                DoOnUnhandledException(this, exception);
                return null;
            }
            finally
            {
                this.__SyncControlSemaphore.Release();
            }
        }

        /// <summary>
        /// The exception is written to the console before it is handed to the static handler or
        /// rethrown.
        /// </summary>
        public static void DoOnUnhandledException(ManagableThreadJob mObj, Exception e)
        {
            Console.WriteLine(e);
            if (OnUnhandledException != null)
            {
                OnUnhandledException(mObj, e);
            }
            else
            {
                throw e;
            }
        }

        /// <summary>
        /// Running is set and Start released before OnStart runs. An Incomplete status becomes
        /// Normal, while Stopped and UnhandledException are kept. Finished is set before OnFinish
        /// runs, and FinishEvent is set even if OnFinish throws.
        /// </summary>
        private void __ThreadProc(object Context)
        {
            this.__State = ManageableThreadJobState.Running;
            this.startedEvent.Set();
            // Marshalled like the other callbacks, so OnStart handlers finish on the sync target
            // before JobProc begins.
            this.SyncronizedCall(this.OnStart, new object[] { this });
            try
            {
                this.JobProc(Context);
            }
            catch (Exception exception)
            {
                this.__CompleteonStatus = JobCompleteonStatus.UnhandledException;
                // OnJobException subscribers see the exception before DoUnhandledException can
                // rethrow it.
                this.SyncronizedCall(this.OnJobException, new object[] { this, exception });
                // With SuppressJobException set the exception ends here. Otherwise it goes to the
                // static handler, or is rethrown out of the worker once the finally has run.
                this.DoUnhandledException(exception);
            }
            finally
            {
                if (this.__CompleteonStatus == JobCompleteonStatus.Incomplete)
                {
                    this.__CompleteonStatus = JobCompleteonStatus.Normal;
                }
                this.__State = ManageableThreadJobState.Finished;
                try
                {
                    // FinishEvent is set only after OnFinish returns, so waiters wake after the
                    // finish handlers have run.
                    this.SyncronizedCall(this.OnFinish, new object[] { this });
                    this.__FinishEvent.Set();
                }
                catch (Exception finishException)
                {
                    this.__FinishEvent.Set();
                    this.DoUnhandledException(finishException);
                    throw finishException;
                }
            }
        }

        /// <summary>
        /// Suppression is checked before the static handler, so a suppressed job reports nothing
        /// even when a handler exists.
        /// </summary>
        private void DoUnhandledException(Exception E)
        {
            if (!this.SuppressJobException)
            {
                if (OnUnhandledException == null)
                {
                    throw E;
                }
                OnUnhandledException(this, E);
            }
        }

        public JobCompleteonStatus CompleteonStatus
        {
            get
            {
                return this.__CompleteonStatus;
            }
        }

        /// <summary>
        /// Must be called before Start, because a thread's apartment state cannot be changed once
        /// it is running.
        /// </summary>
        public void SetAppartmentState(ApartmentState state)
        {
            this.__TargetThread.SetApartmentState(state);
        }

        public enum JobCompleteonStatus
        {
            /// <summary>
            /// The status while the job runs; the worker turns it into Normal on finish unless Stop
            /// or an exception replaced it.
            /// </summary>
            Incomplete,
            Normal,
            Stopped,
            UnhandledException
        }

        public delegate void OnFinishProc(ManagableThreadJob Job);

        public delegate void OnJobExceptionProc(ManagableThreadJob Job, Exception Exception);

        public delegate void OnPauseProc(ManagableThreadJob Job);

        public delegate void OnResumeProc(ManagableThreadJob Job);

        public delegate void OnStartProc(ManagableThreadJob Job);

        public delegate void OnStopQueryProc(ManagableThreadJob Job);
    }
}
