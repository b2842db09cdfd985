/*
 * These xUnit tests check the threads manager through repeated Execute and WaitAll calls, a task
 * that throws, a negative thread count, a manager with no threads, and a null task. Each test
 * disposes its manager with a using block.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Elvozo.DirectX.Threading;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Background rendering threads: Execute runs the task once on every thread (with the thread index) and WaitAll waits for all of them.
    public class BackgroundThreadsManagerTests
    {
        [Fact]
        public void Execute_RunsTheTaskOnEachThread_AndReportsTaskExceptions()
        {
            using (var backgroundThreadsManager = new BackgroundThreadsManager())
            {
                // With three threads, the indexes must be exactly 0, 1 and 2, each reported once,
                // as the sorted comparison below checks.
                backgroundThreadsManager.SetupThreads(3);
                Assert.Equal(3, backgroundThreadsManager.ThreadsCount);

                var threadIndexes = new ConcurrentBag<int>();
                backgroundThreadsManager.Execute(threadIndex => threadIndexes.Add(threadIndex));

                // The 10000 ms timeout makes a hang fail the test rather than block it; true means
                // that every thread finished in time.
                Assert.True(backgroundThreadsManager.WaitAll(10000));
                Assert.Equal(new[] { 0, 1, 2 }, threadIndexes.OrderBy(i => i).ToArray());
                Assert.False(backgroundThreadsManager.HasExceptions());

                // The same threads run the next task.
                threadIndexes = new ConcurrentBag<int>();
                backgroundThreadsManager.Execute(threadIndex => threadIndexes.Add(threadIndex));
                Assert.True(backgroundThreadsManager.WaitAll(10000));
                // A second Execute on the same manager still reaches all three threads.
                Assert.Equal(3, threadIndexes.Count);

                // A failing task still completes the wait and its exception is kept for the thread.
                backgroundThreadsManager.Execute(threadIndex =>
                {
                    // Only thread 1 throws, so the checks below show that exceptions are kept per
                    // thread index: index 1 holds the exception and index 0 holds null.
                    if (threadIndex == 1)
                        throw new InvalidOperationException("task failed");
                });

                Assert.True(backgroundThreadsManager.WaitAll(10000));
                Assert.True(backgroundThreadsManager.HasExceptions());
                Assert.IsType<InvalidOperationException>(backgroundThreadsManager.GetException(1));
                Assert.Null(backgroundThreadsManager.GetException(0));
            }
        }

        [Fact]
        public void SetupThreads_RejectsNegativeCount_AndExecuteWithoutThreadsDoesNothing()
        {
            using (var backgroundThreadsManager = new BackgroundThreadsManager())
            {
                // The count -1 is rejected, so no threads exist when Execute is called below.
                Assert.Throws<ArgumentOutOfRangeException>(() => backgroundThreadsManager.SetupThreads(-1));

                bool isCalled = false;
                // With no threads, the task never runs, yet WaitAll still returns true within 1000
                // ms.
                backgroundThreadsManager.Execute(threadIndex => isCalled = true);

                Assert.True(backgroundThreadsManager.WaitAll(1000));
                Assert.False(isCalled);
                // A null task is rejected even when there are no threads to run it.
                Assert.Throws<ArgumentNullException>(() => backgroundThreadsManager.Execute(null));
            }
        }
    }
}
