/*
 * Checks ManagableThreadJob through a test subclass whose body is a lambda. A job must run once on
 * its own thread with its context and raise its start, finish and exception events in order. Pause
 * must hold a counting loop and Resume must release it, and Stop must end even a paused job while
 * doing nothing to a finished one. Event handlers must run on the synchronization control's thread
 * until that control is disposed. A job without the Pausable or Stopable attribute must refuse
 * Pause or Stop.
 */
namespace OutlinerTests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Forms;
    using UVOutliner.Lib;
    using Xunit;

    public class ManagableThreadJobTests
    {
        /// <summary>
        /// Milliseconds each wait allows before the test fails instead of hanging.
        /// </summary>
        private const int Timeout = 10000;

        /// <summary>
        /// Both attributes let the tests call Pause and Stop on this job; PlainJob has neither, so
        /// those calls are expected to throw.
        /// </summary>
        [ManageableJobPausable]
        [ManageableJobStopable]
        private class TestJob : ManagableThreadJob
        {
            private Action<TestJob, object> body;

            public TestJob(Action<TestJob, object> body)
            {
                this.body = body;
            }

            public void Run(object context)
            {
                this.Start(context);
            }

            public bool Stopping
            {
                get
                {
                    return this.IsStopping;
                }
            }

            protected override void JobProc(object Context)
            {
                this.body(this, Context);
            }
        }

        private class PlainJob : ManagableThreadJob
        {
            protected override void JobProc(object Context)
            {
            }
        }

        /// <summary>
        /// Counts until Stop is requested, with each increment inside a pausable section so that
        /// Pause can hold the loop between increments. The count is passed by ref so that the
        /// test's captured local sees each update, and progressed signals every increment.
        /// </summary>
        private static void CountUntilStopped(TestJob job, ref int count, EventWaitHandle progressed)
        {
            while (!job.Stopping)
            {
                job.EnterPausableSection();
                count++;
                progressed.Set();
                job.LeavePausableSection();
            }
        }

        [Fact]
        public void RunsOnItsOwnThreadWithTheContext()
        {
            List<string> calls = new List<string>();
            object context = new object();
            object seenContext = null;
            int jobThread = 0;
            TestJob job = new TestJob((j, c) =>
            {
                seenContext = c;
                jobThread = Thread.CurrentThread.ManagedThreadId;
                calls.Add("proc");
            });
            job.OnStart += j => calls.Add("start");
            job.OnFinish += j => calls.Add("finish");

            job.Run(context);

            // A single Run gives start, body, finish in that order, and a second Run on the same
            // job must throw.
            Assert.True(job.WaitCompletion(Timeout, false));
            Assert.Same(context, seenContext);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, jobThread);
            Assert.Equal(new[] { "start", "proc", "finish" }, calls);
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, job.CompleteonStatus);
            Assert.Throws<InvalidOperationException>(() => job.Run(null));
        }

        [Fact]
        public void PauseHoldsTheJobUntilResume()
        {
            int count = 0;
            AutoResetEvent progressed = new AutoResetEvent(false);
            TestJob job = new TestJob((j, c) => CountUntilStopped(j, ref count, progressed));
            job.Run(null);
            // Waits for the first increment so the job is known to be inside its loop before it is
            // paused.
            Assert.True(progressed.WaitOne(Timeout));

            job.Pause();
            // Clears any signal from an increment made before the pause took hold, so the 300 ms
            // wait below sees only increments made while paused.
            progressed.Reset();
            int pausedAt = count;

            Assert.Equal(ManageableThreadJobState.Paused, job.State);
            // While paused, no increment may happen within 300 ms and count must stay where it
            // was.
            Assert.False(progressed.WaitOne(300));
            Assert.Equal(pausedAt, count);
            job.Resume();
            Assert.Equal(ManageableThreadJobState.Running, job.State);
            Assert.True(progressed.WaitOne(Timeout));
            job.Stop();
            Assert.True(job.WaitCompletion(Timeout, false));
            Assert.Throws<InvalidOperationException>(() => new PlainJob().Pause());
        }

        [Fact]
        public void StopEndsAPausedJobAndIgnoresAFinishedOne()
        {
            int count = 0;
            int stopQueries = 0;
            AutoResetEvent progressed = new AutoResetEvent(false);
            TestJob job = new TestJob((j, c) => CountUntilStopped(j, ref count, progressed));
            job.OnStopQuery += j => stopQueries++;
            job.Run(null);
            Assert.True(progressed.WaitOne(Timeout));
            job.Pause();

            // Stopping a paused job must still let it end, with Stopped status and one stop query.
            job.Stop();

            Assert.True(job.WaitCompletion(Timeout, false));
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Stopped, job.CompleteonStatus);
            Assert.Equal(1, stopQueries);
            // The test waits for Finished instead of asserting it at once, then expects a second
            // Stop on the finished job to raise no further stop query.
            Assert.True(SpinWait.SpinUntil(() => job.State == ManageableThreadJobState.Finished, Timeout));
            job.Stop();
            Assert.Equal(1, stopQueries);
            Assert.Throws<InvalidOperationException>(() => new PlainJob().Stop());
        }

        [Fact]
        public void AFailingJobReportsItsException()
        {
            List<Exception> unhandled = new List<Exception>();
            ManagableThreadJob.OnJobExceptionProc handler = (j, e) => unhandled.Add(e);
            // OnUnhandledException is static, so the handler is removed in finally to keep it from
            // seeing other tests' jobs.
            ManagableThreadJob.OnUnhandledException += handler;
            try
            {
                // Runs once without and once with SuppressJobException. Both times the job's own
                // OnJobException gets the thrown exception and OnFinish still runs, but only the
                // unsuppressed run reaches the static handler, which gives counts of 1 and then 0.
                foreach (bool suppress in new[] { false, true })
                {
                    Exception thrown = new InvalidOperationException("job failed");
                    ManagableThreadJob reportedJob = null;
                    Exception reported = null;
                    bool finished = false;
                    TestJob job = new TestJob((j, c) => { throw thrown; });
                    job.SuppressJobException = suppress;
                    job.OnJobException += (j, e) => { reportedJob = j; reported = e; };
                    job.OnFinish += j => finished = true;

                    job.Run(null);

                    Assert.True(job.WaitCompletion(Timeout, false));
                    Assert.Same(job, reportedJob);
                    Assert.Same(thrown, reported);
                    Assert.True(finished);
                    Assert.Equal(ManagableThreadJob.JobCompleteonStatus.UnhandledException, job.CompleteonStatus);
                    Assert.Equal(suppress ? 0 : 1, unhandled.Count);
                    unhandled.Clear();
                }
            }
            finally
            {
                ManagableThreadJob.OnUnhandledException -= handler;
            }
        }

        [Fact]
        public void CallbacksRunOnTheControlsThreadUntilItIsDisposed()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Form form = null;
            int uiThread = 0;
            Thread ui = new Thread(() =>
            {
                form = new Form();
                // Reading Handle creates the form's window handle on this thread before ready is
                // set, so calls can be marshalled to it before Application.Run starts.
                IntPtr handle = form.Handle;
                uiThread = Thread.CurrentThread.ManagedThreadId;
                ready.Set();
                Application.Run(form);
            });
            ui.Start();
            Assert.True(ready.WaitOne(Timeout));

            TestJob onControl = new TestJob((j, c) => { throw new InvalidOperationException("job failed"); });
            int worker = 0;
            TestJob afterDispose = new TestJob((j, c) => worker = Thread.CurrentThread.ManagedThreadId);
            List<int> onControlThreads = new List<int>();
            List<int> afterDisposeThreads = new List<int>();
            Control replaced = new Control();
            // The loop below overwrites this, so disposing this control must not change where
            // onControl's events run.
            onControl.SyncronizationControl = replaced;
            foreach (TestJob job in new[] { onControl, afterDispose })
            {
                List<int> threads = job == onControl ? onControlThreads : afterDisposeThreads;
                job.SuppressJobException = true;
                job.SyncronizationControl = form;
                job.OnStart += j => threads.Add(Thread.CurrentThread.ManagedThreadId);
                job.OnJobException += (j, e) => threads.Add(Thread.CurrentThread.ManagedThreadId);
                job.OnFinish += j => threads.Add(Thread.CurrentThread.ManagedThreadId);
            }

            replaced.Dispose();
            onControl.Run(null);
            Assert.True(onControl.WaitCompletion(Timeout, false));
            // Close runs on the UI thread through Invoke; closing the form passed to
            // Application.Run ends the message loop, which lets the thread be joined, and the form
            // is disposed.
            form.Invoke(new MethodInvoker(form.Close));
            Assert.True(ui.Join(Timeout));
            Assert.True(form.IsDisposed);
            afterDispose.Run(null);
            Assert.True(afterDispose.WaitCompletion(Timeout, false));

            // onControl raises start, exception and finish, all on the UI thread; afterDispose
            // raises no exception, and because its form is disposed, its start and finish run on
            // the same worker thread as its body.
            Assert.Equal(new[] { uiThread, uiThread, uiThread }, onControlThreads);
            Assert.Equal(new[] { worker, worker }, afterDisposeThreads);
        }
    }
}
