/*
 * Drives a time-based animation from per-frame rendering callbacks. Start records the start time
 * and subscribes to CompositionRenderingHelper.Instance. Each OnRendering call turns elapsed
 * wall-clock time into Progress as a fraction of Duration and raises Tick. Stop unsubscribes, sets
 * Progress to 1 and raises Completed. Duration must be set before Start.
 */
using System;
using Elvozo.Utilities;

namespace Elvozo.Common;

public class RenderingTimer : ICompositionRenderingSubscriber
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool _isRunning;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private DateTime _startTime;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double _progress;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private TimeSpan _duration;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool _repeatForever;

    public double Progress { get { return _progress; } }

    public TimeSpan Duration { get { return _duration; } set { _duration = value; } }
    public bool RepeatForever { get { return _repeatForever; } set { _repeatForever = value; } }

    public event EventHandler Tick;
    public event EventHandler Completed;

    public RenderingTimer()
    {
        _isRunning = false;
        _repeatForever = false;
    }

    public void Start()
    {
        // Start throws when Duration is zero, because OnRendering divides by it.
        if (_duration.TotalSeconds == 0)
            throw new ArgumentException(StringResources.Lookup("", 58118), StringResources.Lookup("", 58492));

        _progress = 0;

        _startTime = DateTime.Now;

        CompositionRenderingHelper.Instance.Subscribe(this);

        _isRunning = true;
    }

    public void Stop()
    {
        if (!_isRunning)
            return;

        _isRunning = false;

        // Progress reads 1 after Stop, even when stopped before Duration elapsed.
        _progress = 1;

        CompositionRenderingHelper.Instance.Unsubscribe(this);

        if (Completed != null)
            Completed(this, null);
    }

    void ICompositionRenderingSubscriber.OnRendering(EventArgs e)
    {
        // For example, with a Duration of 2 s, a frame 3 s after Start gives 1.5.
        _progress = (DateTime.Now - _startTime).TotalSeconds / Duration.TotalSeconds;

        if (_progress >= 1)
        {
            if (_repeatForever)
            {
                // 1.5 wraps to 0.5; _startTime is not reset, so later frames keep producing values
                // above 1 that wrap the same way.
                _progress %= 1;
                OnTick();
            }
            else
            {
                // Completed follows without a final Tick, so the last Tick seen has Progress below
                // 1.
                Stop();
            }
        }
        else
        {
            OnTick();
        }
    }

    protected void OnTick()
    {
        if (Tick != null)
            Tick(this, null);
    }
}
