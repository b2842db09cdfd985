/*
 * Wraps one dedicated background thread that runs a delegate each time it is signalled. StartTask
 * stores the task and its completion callback, starts the thread on first use and sets an
 * auto-reset event. WorkLoop then wakes, runs the task with the thread index, publishes any
 * exception in LastException and hands it to the callback. A task exception, a thread abort or
 * Stop makes the loop exit and the thread dispose itself, after which IsRunning stays false.
 */
using System;
using System.Threading;
using Elvozo.DirectX.Threading;

internal class BackgroundThread : IDisposable
{
    private static readonly object _logSource;

    private readonly int _threadIndex;

    private AutoResetEvent _startEvent; // signals the background thread that the task can be started

    private Thread _backgroundServingThread;
    private volatile bool _isAborting;

    private volatile BackgroundTaskStartDelegate _taskAction;
    private volatile TaskCompletedCallback _threadFinishedDelegate;

    public volatile bool IsRunning;
    public volatile Exception LastException;

    public DateTime AbortDeadline;


    public BackgroundThread(int threadIndex, string threadName = null)
    {
        _threadIndex = threadIndex;

        _startEvent = new AutoResetEvent(false);

        if (threadName == null)
            threadName = "DXEngineRendering_" + (threadIndex + 1);

        _backgroundServingThread = new Thread(WorkLoop)
        {
            IsBackground = true,
            Name = threadName
        };

        IsRunning = true;
    }

    public void StartTask(BackgroundTaskStartDelegate action, TaskCompletedCallback threadFinishedHandler = null)
    {
        if (_isAborting)
            throw new Exception("Cannot start BackgroundThread while aborting");

        // WorkLoop reads these fields after the event wakes it, so they must be written before the
        // Set below; an AutoResetEvent releases one WaitOne per Set.
        _taskAction = action;
        _threadFinishedDelegate = threadFinishedHandler;

        LastException = null;

        // start background thread
        if (!_backgroundServingThread.IsAlive)
            _backgroundServingThread.Start();

        // signal to the background thread that there is something to serve
        _startEvent.Set();
    }

    public void WorkLoop()
    {
        bool shouldStop = false;

        while (IsRunning)
        {
            try
            {
                // wait until we should start the work
                var startEvent = _startEvent;
                if (startEvent != null)
                    startEvent.WaitOne();

                var actionToExec     = _taskAction;
                var actionDoneDelegate = _threadFinishedDelegate;

                // A wake-up with no task, or after Stop cleared IsRunning, counts as an abort, so
                // the loop leaves without running anything.
                if (actionToExec == null || !IsRunning)
                    _isAborting = true;

                if (!_isAborting && IsRunning)
                {
                    Exception taskException = null;

                    try
                    {
                        // Run actual function
                        actionToExec(_threadIndex);
                    }
                    catch (Exception ex)
                    {
                        taskException = ex;
                        // A failing task ends this worker: the flag makes the loop break after the
                        // callback, and Dispose leaves IsRunning false, so
                        // BackgroundThreadsManager.SetupThreads creates a new thread at this index
                        // on its next call.
                        _isAborting = true;

                        DXEngineLogger.ErrorException(_logSource, "Exception executing task action on thread index: " + _threadIndex, ex);
                    }

                    LastException = taskException;

                    // The callback runs even when the task failed, which lets
                    // BackgroundThreadsManager's countdown reach zero after a failure.
                    if (actionDoneDelegate != null)
                    {
                        actionDoneDelegate(taskException);
                    }
                }

                if (_isAborting)
                {
                    shouldStop = true;
                    break;
                }

                Thread.Yield();
            }
            catch (ThreadAbortException)
            {
                shouldStop = true;

                break;
            }
            catch (Exception exc)
            {
                LastException = exc;

                DXEngineLogger.ErrorException(_logSource, "Unexpected exception in BackgroundThread.WorkLoop on thread: " + _threadIndex, exc);


                // Errors outside the task itself, such as in the wait, are logged and the thread
                // keeps serving.
                continue; // do not stop the thread
            }
        }

        if (shouldStop)
            Dispose();
    }

    public void Stop()
    {
        if (_backgroundServingThread == null || _isAborting || !IsRunning)
            return;

        IsRunning = false;
        _isAborting = true;
        LastException = null;

        var startEvent = _startEvent; // potentially might not be the same object!

        try
        {
            // Setting the event wakes a WorkLoop blocked in WaitOne so it sees IsRunning false and
            // exits; a concurrent Dispose may already have disposed the event, hence the swallowed
            // ObjectDisposedException.
            if (startEvent != null)
                startEvent.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        if (!_isAborting)
            Stop();

        IsRunning = false;

        var startEvent = _startEvent;
        if (startEvent != null)
        {
            // must be last
            try
            {
                startEvent.Dispose();
            }
            catch { }

            // WorkLoop and Stop both copy this field to a local and check for null, so clearing it
            // makes them skip the disposed event.
            _startEvent = null;
        }

        _taskAction = null;
        _threadFinishedDelegate = null;

        _isAborting = false;
    }
}
