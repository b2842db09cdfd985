using System;
using System.Threading;

namespace Elvozo.DirectX.Threading
{
    /// <summary>
    /// BackgroundThreadsManager is used so start tasks on background threads.
    /// </summary>
    /// <remarks>
    /// Please refer to Image rendering with multiple rendering threads (background threads) demo for more details.
    /// </remarks>
    public class BackgroundThreadsManager : IDisposable
    {
        /// <summary>
        /// Threads are kept in index order. Execute uses only the leading run of threads that are
        /// running and have no abort deadline.
        /// </summary>
        private BackgroundThread[] _threads;
        private volatile CountdownEvent _countdownEvent;
        private double _threadAbortDelayMs;

        /// <summary>
        /// Gets or sets the delay (in milliseconds) before the thread is aborted when SetupThreads is called with a smaller threadsCount.
        /// </summary>
        /// <remarks>
        /// <para>
        /// SetupThreads method may be called with a lower thread count then previous threads count. Then some of the currently running threads should be stopped. 
        /// If ThreadAbortDelayMs is bigger than zero, then the thread is aborted only when SetupThreads is called after the delay (in milliseconds) has passed.
        /// If delay is zero (0) or negative, the thread is aborted immediately.
        /// Default value is 1000 (1 second).
        /// </para>
        /// </remarks>
        public double ThreadAbortDelayMs
        {
            get { return _threadAbortDelayMs; }
            set { _threadAbortDelayMs = value; }
        }

        /// <summary>
        /// Returns the current number of valid threads that are currently initialized.
        /// </summary>
        public int ThreadsCount
        {
            get
            {
                if (_threads != null)
                    return _threads.Length;

                return 0;
            }
        }


        /// <summary>
        /// BackgroundThreadsManager constructor
        /// </summary>
        public BackgroundThreadsManager()
        {
            ThreadAbortDelayMs = 1000;
        }

        /// <summary>
        /// Setup background threads to run with a new thread count.
        /// </summary>
        /// <remarks>
        /// SetupThreads method may need to be called with threadsCount = 0 before the DXScene.DisposeRenderingResources method is called.
        /// </remarks>
        /// <param name="threadsCount">new number of background threads</param>
        /// <exception cref="ArgumentOutOfRangeException">Throws a ArgumentOutOfRangeException when threadsCount is negative number.</exception>
        public virtual void SetupThreads(int threadsCount)
        {
            if (threadsCount < 0)
                throw new ArgumentOutOfRangeException("threadsCount");

            int newThreadsLength;
            // With no existing threads and a count of zero, there is nothing to create or stop.
            if (_threads == null)
            {
                if (threadsCount == 0)
                    return;

                _threads = new BackgroundThread[threadsCount];
                newThreadsLength = threadsCount;
            }
            else if (threadsCount > _threads.Length)
            {
                // When growing, the new slots are null and are filled with new threads by the loop
                // below.
                Array.Resize(ref _threads, threadsCount);
                newThreadsLength = threadsCount;
            }
            else
            {
                // When shrinking, the loop also visits the surplus threads so it can schedule or
                // carry out their stop.
                newThreadsLength = _threads.Length;
            }

            var nowDate = DateTime.Now;
            int validThreads = 0;

            for (int i = 0; i < newThreadsLength; i++)
            {
                BackgroundThread thread = _threads[i];

                if (i < threadsCount)
                {
                    // A thread that is still running is reused, and any pending abort is
                    // cancelled; stopped or missing threads are replaced.
                    if (thread != null && thread.IsRunning)
                    {
                        thread.AbortDeadline = DateTime.MinValue; // reset AbortDeadline DateTime
                    }
                    else
                    {
                        // New threads get their slot index, which is also the workItemIndex passed
                        // to the task.
                        thread = new BackgroundThread(i);
                        _threads[i] = thread;
                    }

                    validThreads++;
                }
                else if (thread != null && thread.IsRunning)
                {
                    if (ThreadAbortDelayMs > 0)
                    {
                        // The first shrink request only sets the deadline and keeps the thread. A
                        // later call after the deadline stops it. For example, with a 1000 ms
                        // delay, a call made 1.5 s later stops the thread.
                        if (thread.AbortDeadline == DateTime.MinValue)
                        {
                            thread.AbortDeadline = nowDate.AddMilliseconds(ThreadAbortDelayMs);
                            validThreads++;
                        }
                        else if (nowDate > thread.AbortDeadline)
                        {
                            // The time has passed - abort thread
                            thread.Stop();
                        }
                        else
                        {
                            validThreads++;
                        }
                    }
                    else
                    {
                        // Abort immediatelly
                        thread.Stop();
                    }
                }

            }

            if (validThreads == 0)
            {
                // When no thread is valid the array is dropped, so ThreadsCount returns 0 and
                // Execute does nothing.
                _threads = null;
            }
            else
            {
                // Trimming cuts the tail of the array, which holds the threads with a deadline or
                // stopped threads, because surplus threads come after the first threadsCount
                // slots.
                if (_threads != null && validThreads < _threads.Length)
                {
                    // resize _threads while keeping the threads that are already initialized (delayed)
                    Array.Resize(ref _threads, validThreads);
                }
            }
        }

        /// <summary>
        /// The task specified in the taskAction are distributed to threads to execute it. Each task takes one portion of the work. 
        /// </summary>
        /// <remarks>
        /// <para>
        /// Execute method distribute tasks to all initialized threads. taskAction delegate is called with the current workItemIndex parameter.
        /// The workItemIndex uses values from 0 to (workItemsCount - 1).
        /// In case when the taskAction delegate ignores the workItemIndex, then the delegate will be executed threadCount times.
        /// </para>
        /// <para>
        /// Please refer to Image rendering with multiple rendering threads (background threads) demo for more details.
        /// </para>
        /// </remarks>
        /// <param name="taskAction">taskAction <see cref="BackgroundTaskStartDelegate"/></param>
        public virtual void Execute(BackgroundTaskStartDelegate taskAction)     
        {
            if (taskAction == null)
                throw new ArgumentNullException("taskAction");

            // Only one batch may be in flight at a time; the countdown must reach zero through
            // WaitAll before the next Execute call.
            if (_countdownEvent != null && _countdownEvent.CurrentCount > 0)
                throw new Exception("Cannot start new tasks before previous tasks has completed - current executing task count: " + _countdownEvent.CurrentCount);


            if (_threads == null || _threads.Length == 0)
                return;

            var countToExec = _threads.Length; // limit number of threads that will execute the task

            for (int i = 0; i < _threads.Length; i++)
            {
                // The scan stops at the first unusable thread, so only threads 0..countToExec-1
                // run, and the workItemIndex values stay contiguous from 0.
                if (_threads[i] == null || !_threads[i].IsRunning || _threads[i].AbortDeadline != DateTime.MinValue)
                {
                    countToExec = i; // thread at index is not valid then we return the current countToExec - this ensures that we execute 0..countToExec threads and ignore the other.
                    break;
                }
            }

            if (countToExec == 0)
                return;


            // The countdown is reset to the number of started threads before any task starts, so
            // no ThreadDone call can arrive before the reset.
            if (_countdownEvent == null)
                _countdownEvent = new CountdownEvent(countToExec);
            else
                _countdownEvent.Reset(countToExec);


            for (var i = 0; i < countToExec; i++)
                _threads[i].StartTask(taskAction, ThreadDone);
        }

        /// <summary>
        /// Wait until all tasks started with Execute method are completed.
        /// </summary>
        public void WaitAll()
        {
            WaitAll(-1);
        }

        /// <summary>
        /// Wait until all tasks started with Execute method are completed or the millisecondsTimeout passes
        /// </summary>
        /// <param name="millisecondsTimeout">wait timeout in milliseconds</param>
        /// <returns>True if all tasks are completed in the specified time and False if wait timed out.</returns>
        public virtual bool WaitAll(int millisecondsTimeout)
        {
            // Returns true when Execute has never started a batch.
            if (_countdownEvent == null)
                return true;

            return _countdownEvent.Wait(millisecondsTimeout);
        }

        /// <summary>
        /// Returns true when any of the BackgroundThread has TaskException - ths is the exception that was thrown when executing the task on the thread.
        /// </summary>
        /// <returns><c>true</c> if any thread has any exception; otherwise, <c>false</c>.</returns>
        public bool HasExceptions()
        {
            var threadsCopy = _threads;
            if (threadsCopy == null)
                return false;

            int threadsCount = threadsCopy.Length;
            for (var i = 0; i < threadsCount; i++)
            {
                // Indexes into threadsCopy assume every slot is set, which holds after
                // SetupThreads fills each kept slot.
                if (threadsCopy[i].LastException != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the exception that was thrown when executing the task on the specified thread.
        /// </summary>
        /// <param name="threadIndex">thread index in the range 0 to Threadscount - 1</param>
        /// <returns><c>Exception</c> or <c>null</c> when there is no exception.</returns>
        public Exception GetException(int threadIndex)
        {
            var threadsCopy = _threads;
            if (threadsCopy == null || threadIndex < 0 || threadIndex >= threadsCopy.Length)
                return null;

            return threadsCopy[threadIndex].LastException;
        }

        private void ThreadDone(Exception taskException)
        {
            // A local copy is taken because Dispose may set the field to null while a thread is
            // finishing.
            var countDownEvent = _countdownEvent;
            if (countDownEvent != null)
                countDownEvent.Signal();
        }


        /// <summary>
        /// Dispose is called when this BackgroundThreadsManager is not needed any more.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Dispose is called when this BackgroundThreadsManager is not needed any more.
        /// </summary>
        /// <param name="disposing">if true the the dispose is initiated from Dispose method; if false (or default) then it is called from finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_threads != null)
            {
                var threadsCount = _threads.Length;
                for (var i = 0; i < threadsCount; i++)
                {
                    _threads[i].Stop(); // abort all started threads
                }

                // When called from a finalizer, the fields are left in place and only the threads
                // are stopped and the event is disposed.
                if (disposing)
                    _threads = null;
            }

            if (_countdownEvent != null)
            {
                _countdownEvent.Dispose();
                if (disposing)
                    _countdownEvent = null;
            }
        }
    }
}
