using System;
using System.Threading;
using Elvozo.DirectX;
using Elvozo.DirectX.Threading;
using SharpDX;

/// <summary>
/// WaitUntilRenderedController - Uses a background thread to monitor the rendering progress.
/// </summary>
internal class WaitUntilRenderedController : IDisposable
{
    private static object _logOwner;

    private bool _isRendering;
    private ManualResetEvent _renderedEvent;

    /// <summary>
    /// These volatile fields are written on the calling thread and read on the background thread
    /// without a lock.
    /// </summary>
    private volatile IntPtr _renderingContextNativePointer;
    private volatile Action _waitingCompletedAction;
    private int _hasWaitingCompleted; // int is used with Interlocked.CompareExchange
    private volatile bool _isWaitingInBackground = false;
    private BackgroundThread _backgroundThread;

    /// <summary>
    /// Gets or sets whether waiting in background is enabled.
    /// </summary>
    public bool IsWaitingEnabled { get; set; }

    /// <summary>
    /// Returns true while the background thread waits that the rendering will be completed
    /// </summary>
    public bool IsWaitingForFrame
    {
        get { return _isWaitingInBackground; }
    }

    /// <summary>
    /// Property that is set to true while waiting for the previous rendering to complete
    /// </summary>
    public bool IsRendering
    {
        get { return _isRendering; }
        private set { _isRendering = value; }
    }

    /// <summary>
    /// ManualResetEvent that signals that the waiter is ready for next rendering.
    /// </summary>
    public ManualResetEvent RenderedEvent
    {
        get { return _renderedEvent; }
        private set { _renderedEvent = value; }
    }

    /// <summary>
    /// WaitUntilRenderedController constructor
    /// </summary>
    public WaitUntilRenderedController()
    {
        // Create the event as signaled 
        RenderedEvent = new ManualResetEvent(true);  // The event is used to determine if it is possible to render a next frame or the rendering thread should wait.
    }

    /// <summary>
    /// Sets the action that is called when waiting in background completes.
    /// Passing null disables waiting and unblocks the waiting thread.
    /// </summary>
    /// <param name="waitingCompletedAction">Method that should be called when waiting in background completes. Use null to disable waiting.</param>
    public void SetPendingAction(Action waitingCompletedAction)
    {
        // Null disables waiting and, by setting the event, releases a thread blocked in
        // WaitForPreviousRendering.
        if (waitingCompletedAction == null)
        {
            _isWaitingInBackground = false;

            _waitingCompletedAction = null;
            IsWaitingEnabled = false;

            _hasWaitingCompleted = 0;

            // if waitingCompletedAction = null then manually unblock waiting
            if (_renderedEvent != null)
                _renderedEvent.Set();

            return;
        }

        // A second action cannot replace a pending one; call with null first.
        if (_waitingCompletedAction != null)
            throw new Exception("SetWaitingInBackgroundUntilRendered was called multiple times. To call SetWaitingInBackgroundUntilRendered again, first call the method with null as parameter to disable existing waiting.");

        _waitingCompletedAction = waitingCompletedAction;
        IsWaitingEnabled = true;
    }

    /// <summary>
    /// StartBackgroundWaiting method sets the monitored rendering context and immediately (asynchronously) starts waiting.
    /// </summary>
    /// <param name="renderingContextNativePointer">renderingContextNativePointer</param>
    public void StartBackgroundWaiting(IntPtr renderingContextNativePointer)
    {
        // A zero pointer starts nothing, and the event keeps its current state.
        if (renderingContextNativePointer == IntPtr.Zero)
            return;

        if (_isWaitingInBackground)
            throw new Exception("StartBackgroundWaiting was called but the DXScene is still waiting in background for previous frame to finish rendering. This should not happen. Please contact support@vendor.example and provide details about your scene setup and any rendering customizations. This exception can be prevented also by disabling background waiting by setting the DXViewportView.IsWaitingInBackgroundUntilRendered to false.");

        // The background thread is created on first use and reused for every later frame.
        if (_backgroundThread == null)
            _backgroundThread = new BackgroundThread(0, "BGWaitUntilRendered");

        _renderingContextNativePointer = renderingContextNativePointer;

        // The event is reset before the task starts, so WaitForPreviousRendering blocks until the
        // background flush sets it again.
        if (RenderedEvent != null)
            RenderedEvent.Reset();

        Interlocked.Exchange(ref _hasWaitingCompleted, 0);

        _backgroundThread.StartTask(new BackgroundTaskStartDelegate(WaitingTaskAction), null);
    }

    /// <summary>
    /// Waits until the previous rendering completes
    /// </summary>
    public void WaitForPreviousRendering()
    {
        IsRendering = true;
        // The wait also ends after DeviceContextFlushTimeoutMs when the event was never set;
        // IsWaitingForFrame below tells the two cases apart.
        RenderedEvent.WaitOne(CompleteRenderingStep.DeviceContextFlushTimeoutMs);

        // A wait still running in the background means the wait timed out. Background waiting is
        // then switched off, which also sets the event.
        if (!IsWaitingForFrame)
        {
            // Copied to a local so a concurrent SetPendingAction(null) cannot clear it between the
            // check and the call.
            var waitingCompletedAction = _waitingCompletedAction;

            if (waitingCompletedAction != null && Interlocked.CompareExchange(ref _hasWaitingCompleted, 1, 0) == 0)
                waitingCompletedAction();
        }
        else
        {
            DXEngineLogger.Warn(_logOwner, "Timeout when waiting for previous rendering to complete => disabling waiting in background until rendered");
            SetPendingAction(null);
        }

        IsRendering = false;
    }

    /// <summary>
    /// Action that is executed on the background thread
    /// </summary>
    /// <param name="param">param</param>
    private void WaitingTaskAction(int param)
    {
        // Set before the flush so the rendering thread can see that a frame is still pending.
        _isWaitingInBackground = true;
        Interlocked.Exchange(ref _hasWaitingCompleted, 0);

        IntPtr renderingContextNativePointer = _renderingContextNativePointer;

        // Wait for device context to finish
        if (renderingContextNativePointer != IntPtr.Zero)
            DeviceContextHelper.Flush(renderingContextNativePointer, CompleteRenderingStep.DeviceContextFlushTimeoutMs);

        // Cleared before the event is set, so a thread released by the event does not take the
        // release for a timeout.
        _isWaitingInBackground = false;

        if (_renderedEvent != null)
            _renderedEvent.Set();

        var waitingCompletedAction = _waitingCompletedAction;

        if (waitingCompletedAction != null && Interlocked.CompareExchange(ref _hasWaitingCompleted, 1, 0) == 0)
            waitingCompletedAction();
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        // After disposal the controller has no event and no thread, and waiting is disabled.
        if (_renderedEvent != null)
        {
            _renderedEvent.Dispose();
            _renderedEvent = null;
        }

        if (_backgroundThread != null)
        {
            _backgroundThread.Dispose();
            _backgroundThread = null;
        }

        _renderingContextNativePointer = IntPtr.Zero;
        _waitingCompletedAction = null;

        IsWaitingEnabled = false;
    }
}
