/*
 * Turns input from one WPF element into 3D events on registered BaseEventSource3D objects. Setting
 * TargetViewport3D, CustomEventsSourceElement or IsManipulationEnabled re-hooks the handlers on
 * the current events element. Each handler records the pointer position and hit tests the
 * Viewport3D. The first ray hit that a registered source claims decides which source gets
 * enter/leave, move, down/up, click/double click, drag, wheel, touch or manipulation events.
 * Handlers share state (last hit source and ray result, pressed source, drag flag, last click), so
 * order matters: mouse down sets the pressed source that mouse move uses to start a drag and mouse
 * up uses to decide on a click.
 */
using Elvozo.Common.EventManager3D;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

/// <summary>
/// EventManager3D turns mouse, touch and manipulation input on a WPF element (CustomEventsSourceElement or the TargetViewport3D)
/// into 3D events on the registered event sources (<see cref="BaseEventSource3D"/>) whose Visual3D or GeometryModel3D is hit by WPF hit testing.
/// </summary>
public class EventManager3D
{
    /// <summary>
    /// Sources in registration order; FindEventSource3D returns the first one that claims a hit, so
    /// an earlier registration wins when two sources claim the same model or visual.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly List<BaseEventSource3D> _registeredEventSources = new List<BaseEventSource3D>();

    /// <summary>
    /// Null when nothing is excluded, so GetHitResults then passes no filter callback;
    /// RemoveExcludedVisual3D sets it back to null when the list empties.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<Visual3D> _excludedVisuals;

    private Viewport3D _targetViewport3D;
    private FrameworkElement _customEventsSourceElement;
    /// <summary>
    /// Element whose events are currently hooked: the custom element if set, otherwise the
    /// viewport; null after RemoveEventsFromElement.
    /// </summary>
    private FrameworkElement _currentEventsElement;
    private bool _isManipulationEnabled;
    /// <summary>
    /// Set by a manipulation that starts over a registered source and cleared on its completion;
    /// while it is set, OnMouseMove returns at once.
    /// </summary>
    private bool _isManipulating;

    /// <summary>
    /// Source under the pointer after the last hit test, with its ray result; when no source is
    /// hit, the result holds the closest ray hit or null.
    /// </summary>
    private BaseEventSource3D _lastHitEventSource3D;
    private RayHitTestResult _lastRayHitResult;
    /// <summary>
    /// Last pointer position in events-element coordinates; the wheel, touch up and
    /// UpdateHitObjects paths reuse it without reading a new one.
    /// </summary>
    private Point _lastPosition;

    // mouse button and drag state
    private BaseEventSource3D _pressedEventSource3D;
    /// <summary>
    /// Mouse-down position; the drag distance is measured from here, and it is passed as the drag
    /// start point.
    /// </summary>
    private Point _pressedPosition;
    private bool _isDragging;

    // double click state
    private BaseEventSource3D _lastClickedEventSource3D;
    /// <summary>
    /// Source, position and time of the last single click, compared with the next click to detect a
    /// double click.
    /// </summary>
    private Point _lastClickPosition;
    private DateTime _lastClickTime;

    /// <summary>
    /// Gets or sets the Viewport3D that is hit tested.
    /// </summary>
    public Viewport3D TargetViewport3D
    {
        get => _targetViewport3D;
        set
        {
            // Assigning the same viewport again does not re-hook the events.
            if (ReferenceEquals(_targetViewport3D, value))
                return;

            _targetViewport3D = value;
            // Re-hooking is needed because the viewport is the events element whenever no custom
            // element is set.
            SetupEventsSourceElement();
        }
    }

    /// <summary>
    /// Gets or sets the element whose mouse and touch events are used; when null the TargetViewport3D is used.
    /// </summary>
    public FrameworkElement CustomEventsSourceElement
    {
        get => _customEventsSourceElement;
        set
        {
            if (ReferenceEquals(_customEventsSourceElement, value))
                return;

            _customEventsSourceElement = value;
            SetupEventsSourceElement();
        }
    }

    /// <summary>
    /// Gets or sets IsEnabled - if false, no 3D events are raised.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Gets or sets the distance in pixels the mouse must move with pressed button before a drag starts (default 5).
    /// </summary>
    public double DragMouseDistance { get; set; }

    /// <summary>
    /// Gets or sets the longest time in milliseconds between two clicks that still count as a double click (default 200).
    /// </summary>
    public double DoubleClickTimeMs { get; set; }

    /// <summary>
    /// Gets or sets the largest distance in pixels between two clicks that still count as a double click (default 5).
    /// </summary>
    public double DoubleClickMargin { get; set; }

    /// <summary>
    /// Gets or sets the event source that is used as drag surface: while dragging, its hit position is given as MouseDrag3DEventArgs.CurrentSurfaceHitPoint.
    /// It is set after BeginMouseDrag when the dragged event source has IsDragSurface set.
    /// </summary>
    public BaseEventSource3D MouseDragSurface { get; set; }

    /// <summary>
    /// Gets or sets whether touch manipulation events are raised.
    /// </summary>
    public bool IsManipulationEnabled
    {
        get => _isManipulationEnabled;
        set
        {
            if (_isManipulationEnabled == value)
                return;

            // Unhooking must happen before the flag changes, because RemoveEventsFromElement
            // checks the flag to decide whether manipulation handlers were attached and must be
            // removed.
            RemoveEventsFromElement();
            _isManipulationEnabled = value;
            SetupEventsSourceElement();
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventManager3D"/> class.
    /// </summary>
    /// <param name="targetViewport3D">Viewport3D that is hit tested</param>
    public EventManager3D(Viewport3D targetViewport3D)
    {
        // Defaults are set before TargetViewport3D, which hooks the handlers that read them.
        DragMouseDistance = 5;
        DoubleClickTimeMs = 200;
        DoubleClickMargin = 5;
        IsEnabled = true;

        TargetViewport3D = targetViewport3D;
    }

    /// <summary>
    /// Registers the event source.
    /// </summary>
    public void RegisterEventSource3D(BaseEventSource3D eventSource)
    {
        if (eventSource == null)
            return;

        // Registering the same source twice adds it twice, and one RemoveEventSource3D call takes
        // out only one entry.
        eventSource.EventManager = this;
        _registeredEventSources.Add(eventSource);
    }

    /// <summary>
    /// Removes the registered event source.
    /// </summary>
    public void RemoveEventSource3D(BaseEventSource3D eventSource)
    {
        // Only a source that was actually in the list clears the last-hit and drag-surface
        // references.
        if (eventSource == null || !_registeredEventSources.Remove(eventSource))
            return;

        // Clearing the reference keeps later wheel, touch or manipulation events from reaching a
        // removed source.
        if (ReferenceEquals(_lastHitEventSource3D, eventSource))
            _lastHitEventSource3D = null;

        if (ReferenceEquals(MouseDragSurface, eventSource))
            MouseDragSurface = null;
    }

    /// <summary>
    /// Removes all registered event sources and excluded visuals.
    /// </summary>
    public void ResetEventSources3D()
    {
        _registeredEventSources.Clear();
        _excludedVisuals = null;
        _lastHitEventSource3D = null;
        MouseDragSurface = null;
    }

    /// <summary>
    /// Registers a Visual3D that is ignored by hit testing.
    /// </summary>
    public void RegisterExcludedVisual3D(Visual3D visual3D)
    {
        if (_excludedVisuals == null)
            _excludedVisuals = new List<Visual3D>();

        // The Contains check keeps each visual in the list once, so one Remove call takes it out.
        if (!_excludedVisuals.Contains(visual3D))
            _excludedVisuals.Add(visual3D);
    }

    /// <summary>
    /// Removes the Visual3D registered with RegisterExcludedVisual3D.
    /// </summary>
    public void RemoveExcludedVisual3D(Visual3D visual3D)
    {
        if (_excludedVisuals == null)
            return;

        _excludedVisuals.Remove(visual3D);
        if (_excludedVisuals.Count == 0)
            _excludedVisuals = null;
    }

    /// <summary>
    /// Checks again which object is under the last mouse position (call after 3D objects are moved without mouse movement).
    /// </summary>
    public void UpdateHitObjects()
    {
        // With null mouse args, the stored _lastPosition is tested again; MouseLeave/MouseEnter
        // are raised on a change, but no MouseMove is raised.
        CheckLastHitObject(null, false);
    }

    /// <summary>
    /// Finds the object with the specified name (x:Name) in the name scope of the TargetViewport3D or the events source element.
    /// </summary>
    public object FindName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        object namedObject = null;

        // The viewport's name scope is searched before the events element's.
        if (_targetViewport3D != null)
            namedObject = _targetViewport3D.FindName(name);

        if (namedObject == null && _currentEventsElement != null)
            namedObject = _currentEventsElement.FindName(name);

        return namedObject;
    }

    /// <summary>
    /// Returns the Visual3D or Model3D with the specified name: first from the name scope (FindName), then by searching the Visual3D and Model3D objects in the TargetViewport3D.
    /// </summary>
    public object GetNamedObject(string name)
    {
        var namedObject = FindName(name);
        if (namedObject != null || _targetViewport3D == null || string.IsNullOrEmpty(name))
            return namedObject;

        // Fallback walks the viewport's descendants and compares the GetName value of each
        // Visual3D or Model3D; any other object yields null, which never equals the non-empty
        // name.
        return ViewportHelpers.FindDescendant<DependencyObject>(_targetViewport3D, obj => (obj is Visual3D visual3D ? visual3D.GetName() : (obj as Model3D)?.GetName()) == name);
    }


    private void SetupEventsSourceElement()
    {
        // Unhooking the previous element first keeps the handlers from being attached to two
        // elements, or twice to one.
        RemoveEventsFromElement();

        _currentEventsElement = _customEventsSourceElement ?? _targetViewport3D;
        if (_currentEventsElement == null)
            return;

        _currentEventsElement.MouseDown += OnMouseDown;
        _currentEventsElement.MouseUp += OnMouseUp;
        _currentEventsElement.MouseMove += OnMouseMove;
        _currentEventsElement.MouseWheel += OnMouseWheel;
        _currentEventsElement.MouseLeave += OnMouseLeave;

        _currentEventsElement.TouchDown += OnTouchDown;
        _currentEventsElement.TouchMove += OnTouchMove;
        _currentEventsElement.TouchUp += OnTouchUp;
        _currentEventsElement.TouchLeave += OnTouchLeave;

        if (_isManipulationEnabled)
        {
            // Without IsManipulationEnabled on the element, WPF raises no manipulation events;
            // RemoveEventsFromElement turns it off again.
            _currentEventsElement.IsManipulationEnabled = true;
            _currentEventsElement.ManipulationStarted += OnManipulationStarted;
            _currentEventsElement.ManipulationDelta += OnManipulationDelta;
            _currentEventsElement.ManipulationCompleted += OnManipulationCompleted;
        }
    }

    private void RemoveEventsFromElement()
    {
        if (_currentEventsElement == null)
            return;

        _currentEventsElement.MouseDown -= OnMouseDown;
        _currentEventsElement.MouseUp -= OnMouseUp;
        _currentEventsElement.MouseMove -= OnMouseMove;
        _currentEventsElement.MouseWheel -= OnMouseWheel;
        _currentEventsElement.MouseLeave -= OnMouseLeave;

        _currentEventsElement.TouchDown -= OnTouchDown;
        _currentEventsElement.TouchMove -= OnTouchMove;
        _currentEventsElement.TouchUp -= OnTouchUp;
        _currentEventsElement.TouchLeave -= OnTouchLeave;

        if (_isManipulationEnabled)
        {
            _currentEventsElement.ManipulationStarted -= OnManipulationStarted;
            _currentEventsElement.ManipulationDelta -= OnManipulationDelta;
            _currentEventsElement.ManipulationCompleted -= OnManipulationCompleted;
            _currentEventsElement.IsManipulationEnabled = false;
        }

        // Null marks that no element is hooked, so a second call returns early.
        _currentEventsElement = null;
    }


    #region Mouse events

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Mouse moves are ignored while a touch manipulation on a source is running.
        if (!IsEnabled || _isManipulating)
            return;

        // && binds tighter than ||, so this is (a source was pressed and the left button is down)
        // or a drag is already running; a running drag continues whatever the button state.
        if (_pressedEventSource3D != null && e.LeftButton == MouseButtonState.Pressed || _isDragging)
        {
            var position = e.GetPosition(_currentEventsElement);

            // A drag starts only if the pressed source has drag handlers and the pointer has moved
            // at least DragMouseDistance; e.g. a press at (10, 10) and a move to (13, 14) give
            // length 5, which meets the default 5.
            if (!_isDragging && _pressedEventSource3D.HasMouseDragHandlers && (position - _pressedPosition).Length >= DragMouseDistance)
                BeginDrag(e);

            // While dragging, no hover hit test is made, so the pressed source gets only drag
            // events and no enter/leave.
            if (_isDragging)
            {
                _lastPosition = position;
                RaiseMouseDrag(e);
                return;
            }
        }

        // When not dragging, the hit test raises MouseMove on the same source, or
        // MouseLeave/MouseEnter when the source under the pointer changes.
        CheckLastHitObject(e, true);
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled)
            return;

        _lastPosition = e.GetPosition(_currentEventsElement);
        // The Point overload only updates the hit state; no enter or leave events are raised here.
        CheckLastHitObject(_lastPosition);

        if (_lastHitEventSource3D == null)
            return;

        _lastHitEventSource3D.RaiseMouseDown(new MouseButton3DEventArgs(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));

        // Mouse move reads the pressed source to start a drag, and mouse up reads it to decide on
        // a click.
        _pressedEventSource3D = _lastHitEventSource3D;
        _pressedPosition = _lastPosition;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled)
            return;

        // A finished drag raises only EndMouseDrag; no MouseUp or click follows it.
        if (_isDragging)
        {
            EndDrag(e);
            return;
        }

        // The release point is hit tested again, so a click needs the source to still be under the
        // pointer.
        _lastPosition = e.GetPosition(_currentEventsElement);
        CheckLastHitObject(_lastPosition);

        var hitEventSource3D = _lastHitEventSource3D;
        if (hitEventSource3D != null)
        {
            hitEventSource3D.RaiseMouseUp(new MouseButton3DEventArgs(e, _lastPosition, hitEventSource3D, _lastRayHitResult));

            // Click is raised only when the button is released over the same source that was pressed
            if (ReferenceEquals(hitEventSource3D, _pressedEventSource3D))
            {
                var now = DateTime.Now;
                // A double click needs the same source as the last single click, at most
                // DoubleClickTimeMs between them, and each axis within DoubleClickMargin; e.g.
                // clicks 100 ms apart at (50, 50) and (53, 48) pass with the defaults (100 <= 200,
                // 3 <= 5, 2 <= 5).
                bool isDoubleClick = ReferenceEquals(_lastClickedEventSource3D, hitEventSource3D) &&
                                     (now - _lastClickTime).TotalMilliseconds <= DoubleClickTimeMs &&
                                     Math.Abs(_lastPosition.X - _lastClickPosition.X) <= DoubleClickMargin &&
                                     Math.Abs(_lastPosition.Y - _lastClickPosition.Y) <= DoubleClickMargin;

                var eventArgs = new MouseButton3DEventArgs(e, _lastPosition, hitEventSource3D, _lastRayHitResult);

                // A source without double-click handlers gets a second ordinary click instead, and
                // that click starts a new sequence.
                if (isDoubleClick && hitEventSource3D.HasMouseDoubleClickHandlers)
                {
                    hitEventSource3D.RaiseMouseDoubleClick(eventArgs);
                    _lastClickedEventSource3D = null; // the third click starts a new click sequence
                }
                else
                {
                    hitEventSource3D.RaiseMouseClick(eventArgs);

                    _lastClickedEventSource3D = hitEventSource3D;
                    _lastClickTime = now;
                    _lastClickPosition = _lastPosition;
                }
            }
        }

        // The press is cleared whether or not the release was over a source.
        _pressedEventSource3D = null;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!IsEnabled || _lastHitEventSource3D == null)
            return;

        // The wheel event goes to the source found by the last hit test, at the stored position.
        _lastHitEventSource3D.RaiseMouseWheel(new MouseWheel3DEventArgs(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));
        // Hover is refreshed from the wheel event position afterwards, without a forced MouseMove.
        CheckLastHitObject(e, false);
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        // During a drag the mouse is captured, so a leave is ignored and the dragged source keeps
        // getting events.
        if (_isDragging || _lastHitEventSource3D == null)
            return;

        // The last hit is cleared before MouseLeave is raised, so the next move over a source
        // raises MouseEnter again.
        var leftEventSource3D = _lastHitEventSource3D;
        _lastHitEventSource3D = null;

        leftEventSource3D.RaiseMouseLeave(new Mouse3DEventArgs(e, _lastPosition, leftEventSource3D, _lastRayHitResult));
    }

    private void BeginDrag(MouseEventArgs e)
    {
        var dragEventSource3D = _pressedEventSource3D;

        // The handlers run before IsDragSurface is read, so a BeginMouseDrag handler can still set
        // it to make this source the drag surface.
        dragEventSource3D.RaiseBeginMouseDrag(new Mouse3DEventArgs(e, _pressedPosition, dragEventSource3D, _lastRayHitResult));

        if (dragEventSource3D.IsDragSurface)
            MouseDragSurface = dragEventSource3D;

        _isDragging = true;
        // Capturing the mouse keeps moves and the release outside the element reaching these
        // handlers until EndDrag.
        _currentEventsElement.CaptureMouse();
    }

    private void RaiseMouseDrag(MouseEventArgs e)
    {
        Point3D? surfaceHitPoint = null;

        if (MouseDragSurface != null)
        {
            // The surface ray hit is taken even when other objects lie in front of it, because
            // HitTest scans all hits along the ray.
            var surfaceHitResult = HitTest(_lastPosition, MouseDragSurface);
            if (surfaceHitResult != null)
                surfaceHitPoint = surfaceHitResult.PointHit;
        }

        // _lastRayHitResult is not refreshed during a drag, so it still holds the hit from before
        // the drag began.
        _pressedEventSource3D.RaiseMouseDrag(new MouseDrag3DEventArgs(e, _pressedPosition, _lastPosition, _pressedEventSource3D, _lastRayHitResult, surfaceHitPoint));
    }

    private void EndDrag(MouseEventArgs e)
    {
        var dragEventSource3D = _pressedEventSource3D;

        // Drag state is cleared before capture release and EndMouseDrag, so any events raised
        // meanwhile take the normal non-drag path.
        _isDragging = false;
        _pressedEventSource3D = null;
        MouseDragSurface = null;

        if (_currentEventsElement != null)
            _currentEventsElement.ReleaseMouseCapture();

        if (dragEventSource3D != null)
            dragEventSource3D.RaiseEndMouseDrag(new Mouse3DEventArgs(e, _lastPosition, dragEventSource3D, _lastRayHitResult));

        // After the drag, hover is refreshed from the release point; the dragged source gets
        // MouseLeave if the pointer is no longer over it.
        CheckLastHitObject(e, false);
    }

    #endregion

    #region Touch and manipulation events

    private void OnTouchDown(object sender, TouchEventArgs e)
    {
        if (!IsEnabled)
            return;

        // The previous source is kept so that TouchEnter is raised only when the touch lands on a
        // different source than the last hit.
        var prevHitEventSource3D = _lastHitEventSource3D;

        _lastPosition = e.GetTouchPoint(_currentEventsElement).Position;
        CheckLastHitObject(_lastPosition);

        if (_lastHitEventSource3D != null)
        {
            var touchEventArgs = new Touch3DEventArgs(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult);

            if (!ReferenceEquals(prevHitEventSource3D, _lastHitEventSource3D))
                _lastHitEventSource3D.RaiseTouchEnter(touchEventArgs);

            _lastHitEventSource3D.RaiseTouchDown(touchEventArgs);
        }
    }

    private void OnTouchMove(object sender, TouchEventArgs e)
    {
        if (!IsEnabled)
            return;

        var prevHitEventSource3D = _lastHitEventSource3D;

        _lastPosition = e.GetTouchPoint(_currentEventsElement).Position;
        CheckLastHitObject(_lastPosition);

        // On a change of source, TouchLeave and TouchEnter are raised instead of TouchMove;
        // TouchMove is raised only while the touch stays on the same source.
        if (!ReferenceEquals(prevHitEventSource3D, _lastHitEventSource3D))
        {
            if (prevHitEventSource3D != null)
                prevHitEventSource3D.RaiseTouchLeave(new Touch3DEventArgs(e, _lastPosition, prevHitEventSource3D, _lastRayHitResult));

            if (_lastHitEventSource3D != null)
                _lastHitEventSource3D.RaiseTouchEnter(new Touch3DEventArgs(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));
        }
        else if (_lastHitEventSource3D != null)
        {
            _lastHitEventSource3D.RaiseTouchMove(new Touch3DEventArgs(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));
        }
    }

    private void OnTouchUp(object sender, TouchEventArgs e)
    {
        if (!IsEnabled || _lastHitEventSource3D == null)
            return;

        // TouchUp uses the position stored by the last touch down or move, not one read from this
        // event.
        _lastHitEventSource3D.RaiseTouchUp(new Touch3DEventArgs(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));
    }

    private void OnTouchLeave(object sender, TouchEventArgs e)
    {
        if (!IsEnabled || _lastHitEventSource3D == null)
            return;

        var leftEventSource3D = _lastHitEventSource3D;
        // The last hit is cleared first, so a later touch on the same source raises TouchEnter
        // again.
        _lastHitEventSource3D = null;

        leftEventSource3D.RaiseTouchLeave(new Touch3DEventArgs(e, _lastPosition, leftEventSource3D, _lastRayHitResult));
    }

    private void OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
    {
        if (!IsEnabled)
            return;

        // The manipulation origin serves as the hit test point for choosing the manipulated
        // source.
        _lastPosition = e.ManipulationOrigin;
        CheckLastHitObject(_lastPosition);

        if (_lastHitEventSource3D == null)
            return;

        // Only a manipulation that starts over a registered source is handled; others stay available (for example to camera controllers)
        _isManipulating = true;
        e.Handled = true;

        _lastHitEventSource3D.RaiseManipulationStarted(new Manipulation3DEventArgs<ManipulationStartedEventArgs>(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));
    }

    private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
    {
        // Deltas go to the current _lastHitEventSource3D, which touch moves keep updating; when it
        // is null, the delta stays unhandled.
        if (!IsEnabled || !_isManipulating || _lastHitEventSource3D == null)
            return;

        e.Handled = true;
        _lastHitEventSource3D.RaiseManipulationDelta(new Manipulation3DEventArgs<ManipulationDeltaEventArgs>(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));
    }

    private void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
    {
        if (!IsEnabled || !_isManipulating || _lastHitEventSource3D == null)
            return;

        e.Handled = true;
        _lastHitEventSource3D.RaiseManipulationCompleted(new Manipulation3DEventArgs<ManipulationCompletedEventArgs>(e, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));

        // Clearing both fields lets mouse moves be processed again and forces a fresh hit test for
        // the next input.
        _lastHitEventSource3D = null;
        _isManipulating = false;
    }

    #endregion

    #region Hit testing

    private void CheckLastHitObject(MouseEventArgs mouseEventArgs, bool forceMoveNotification)
    {
        // This overload raises the enter/leave/move events; the Point overload only updates the
        // hit state.
        var prevHitEventSource3D = _lastHitEventSource3D;

        // With null args, the stored position is tested again.
        if (mouseEventArgs != null && _currentEventsElement != null)
            _lastPosition = mouseEventArgs.GetPosition(_currentEventsElement);

        CheckLastHitObject(_lastPosition);

        if (ReferenceEquals(prevHitEventSource3D, _lastHitEventSource3D))
        {
            // MouseMove is forced only for real mouse moves; the wheel, end-of-drag and
            // UpdateHitObjects paths pass false.
            if (prevHitEventSource3D != null && forceMoveNotification)
                prevHitEventSource3D.RaiseMouseMove(new Mouse3DEventArgs(mouseEventArgs, _lastPosition, prevHitEventSource3D, _lastRayHitResult));

            return;
        }

        // MouseLeave on the old source is raised before MouseEnter on the new one.
        if (prevHitEventSource3D != null)
            prevHitEventSource3D.RaiseMouseLeave(new Mouse3DEventArgs(mouseEventArgs, _lastPosition, prevHitEventSource3D, _lastRayHitResult));

        if (_lastHitEventSource3D != null)
            _lastHitEventSource3D.RaiseMouseEnter(new Mouse3DEventArgs(mouseEventArgs, _lastPosition, _lastHitEventSource3D, _lastRayHitResult));
    }

    private void CheckLastHitObject(Point position)
    {
        // Both fields are reset first, so a miss on every source leaves the source null.
        _lastHitEventSource3D = null;
        _lastRayHitResult = null;

        // The first hit result that belongs to a registered event source wins
        foreach (var rayHitResult in GetHitResults(position))
        {
            var eventSource3D = FindEventSource3D(rayHitResult);
            if (eventSource3D != null)
            {
                _lastHitEventSource3D = eventSource3D;
                _lastRayHitResult = rayHitResult;
                break;
            }

            // When no source is found, the closest hit is kept anyway, so the leave event on the
            // previous source still carries a ray result.
            if (_lastRayHitResult == null)
                _lastRayHitResult = rayHitResult;
        }
    }

    private RayHitTestResult HitTest(Point position, BaseEventSource3D eventSource3D)
    {
        foreach (var rayHitResult in GetHitResults(position))
        {
            // Hits come nearest first, so this returns the nearest hit on the given source even
            // when other objects lie in front of it.
            if (IsEventSourceHit(eventSource3D, rayHitResult))
                return rayHitResult;
        }

        return null;
    }

    private BaseEventSource3D FindEventSource3D(RayHitTestResult rayHitResult)
    {
        foreach (var eventSource3D in _registeredEventSources)
        {
            if (IsEventSourceHit(eventSource3D, rayHitResult))
                return eventSource3D;
        }

        return null;
    }

    private static bool IsEventSourceHit(BaseEventSource3D eventSource3D, RayHitTestResult rayHitResult)
    {
        // A source can claim a hit by its GeometryModel3D or by its Visual3D; the model check
        // comes first.
        var geometryModel3D = rayHitResult.ModelHit as GeometryModel3D;
        if (geometryModel3D != null && eventSource3D.IsMyGeometryModel3D(geometryModel3D))
            return true;

        return eventSource3D.IsMyVisual(rayHitResult.VisualHit);
    }

    // Returns the WPF hit results (Viewport3D hit testing reports them from the closest to the farthest).
    private List<RayHitTestResult> GetHitResults(Point position)
    {
        var hitResults = new List<RayHitTestResult>();

        if (_targetViewport3D == null)
            return hitResults;

        // A point is translated only when a custom element is the events source, since the
        // viewport's own positions need no translation.
        if (_currentEventsElement != null && !ReferenceEquals(_currentEventsElement, _targetViewport3D))
        {
            // TranslatePoint needs both elements in the same visual tree
            if (!ReferenceEquals(PresentationSource.FromVisual(_currentEventsElement), PresentationSource.FromVisual(_targetViewport3D)))
                return hitResults;

            position = _currentEventsElement.TranslatePoint(position, _targetViewport3D);
        }

        HitTestFilterCallback filterCallback = null;
        // The filter skips each excluded visual together with its children.
        if (_excludedVisuals != null)
            filterCallback = potentialHitTestTarget => _excludedVisuals.Contains(potentialHitTestTarget as Visual3D) ? HitTestFilterBehavior.ContinueSkipSelfAndChildren : HitTestFilterBehavior.Continue;

        // The callback keeps every RayHitTestResult and always continues, so all hits along the
        // ray are gathered, not only the nearest.
        VisualTreeHelper.HitTest(_targetViewport3D, filterCallback, result =>
        {
            var rayHitTestResult = result as RayHitTestResult;
            if (rayHitTestResult != null)
                hitResults.Add(rayHitTestResult);

            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(position));

        return hitResults;
    }

    #endregion
}
