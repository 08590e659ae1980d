/*
 * Drives LongOperation end to end with a window that records the calls it receives instead of
 * showing anything. One test runs an operation to its result and checks that the window saw the
 * attach, each description in order and one stop. The other aborts an operation that waits on
 * IsAborted and checks the abort flags and the AbortRequested event.
 */
namespace OutlinerTests
{
    using System.Collections.Generic;
    using System.Threading;
    using UVOutliner.LongOperation;
    using Xunit;

    public class LongOperationTests
    {
        /// <summary>
        /// With no dispatcher, the thread's calls reach this window directly on the worker.
        /// </summary>
        private class RecordingWindow : ILongOpWindow
        {
            /// <summary>
            /// Counted so the tests can check that Start attaches the window exactly once and that
            /// the finish stops it exactly once.
            /// </summary>
            public int AttachCalls;
            public int StoppedCalls;
            public List<string> Descriptions = new List<string>();

            public void Attach(LongOperation LongOp)
            {
                this.AttachCalls++;
            }

            public void Stopped(LongOperation LongOp)
            {
                this.StoppedCalls++;
            }

            public void UpdateProgress(LongOperation LongOp, int NewProgress)
            {
            }

            public void UpdateDescription(LongOperation LongOp, string description)
            {
                this.Descriptions.Add(description);
            }

            public System.Windows.Threading.Dispatcher Dispatcher
            {
                get
                {
                    return null;
                }
            }
        }

        [Fact]
        public void RunsAnOperationAndHandsBackItsResult()
        {
            RecordingWindow window = new RecordingWindow();
            LongOperation operation = new LongOperation();

            // The operation sums its parameters, 1 + 2 + 3 = 6, and reports one description per
            // item before adding it.
            operation.Start(window, (thread, opParams) =>
            {
                long sum = 0;
                foreach (int item in opParams)
                {
                    thread.UpdateDescription("item " + item);
                    sum += item;
                }
                return new LongResult(sum, null);
            }, new object[] { 1, 2, 3 });

            // The recorded calls and Finished are read only after WaitCompletion, so the test
            // expects the finish to have been handled by then.
            LongResult result = (LongResult) operation.WaitCompletion();
            Assert.Equal(6, result.Result);
            Assert.Equal(1, window.AttachCalls);
            Assert.Equal(new[] { "item 1", "item 2", "item 3" }, window.Descriptions);
            Assert.True(operation.Finished);
            Assert.Equal(1, window.StoppedCalls);
        }

        [Fact]
        public void AbortEndsAnOperationThatPollsIsAborted()
        {
            RecordingWindow window = new RecordingWindow();
            LongOperation operation = new LongOperation();
            int abortRequests = 0;
            operation.AbortRequested += () => abortRequests++;
            operation.Start(window, (thread, opParams) =>
            {
                // Spins until Abort sets IsAborted, so the operation can end only through the
                // abort, and it returns null as its result.
                SpinWait.SpinUntil(() => thread.IsAborted);
                return null;
            }, null);
            // CanAbort is the negation of WasAborted, so it is true here and false once Abort has
            // run.
            Assert.True(operation.CanAbort);

            operation.Abort();

            Assert.Null(operation.WaitCompletion());
            Assert.True(operation.WasAborted);
            Assert.False(operation.CanAbort);
            Assert.Equal(1, abortRequests);
            Assert.True(operation.Finished);
        }
    }
}
