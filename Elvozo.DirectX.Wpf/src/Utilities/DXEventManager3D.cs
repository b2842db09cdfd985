/*
 * Turns WPF mouse, touch and manipulation input on one host element into 3D events on registered
 * event sources. Each input position is turned into a camera ray, and the closest DXScene hit is
 * matched to the first registered source whose scene node it is; excluded scene nodes and Visual3D
 * objects are skipped by briefly swapping in a hit-test filter. The handlers share
 * lastHitEventSource3D, lastRayHitResult and _lastPosition, which each hit check updates before
 * enter, leave, move, click, drag and touch events are raised on the sources. Event subscriptions
 * are rebuilt whenever the custom source element or the preview setting changes, detaching from
 * the old element first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Models;

namespace Elvozo.DirectX.Utilities
{
    public class DXEventManager3D
    {
        /// <summary>
        /// Source that was under the pointer at mouse down; it receives the click and drag events
        /// and is cleared on every mouse up.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        BaseEventSource3D _pressedEventSource3D;
        /// <summary>
        /// Last pointer position relative to _currentEventsElement, written by mouse, touch and
        /// manipulation handlers and reused by UpdateHitObjects and by event args that are raised
        /// without a fresh position.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Point _lastPosition;
        /// <summary>
        /// True when the last mouse down had ClickCount 2; mouse up reads it to choose between
        /// click and double click.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _isDoubleClick;
        /// <summary>
        /// Position of the last mouse down; drag distance is measured from here.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Point _pressedPosition;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _isDragging;
        /// <summary>
        /// Records which event set (preview or bubbling) is subscribed now, so
        /// RemoveEventsFromElement detaches from that set even after UsePreviewEvents has changed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _currentUsesPreview;
        /// <summary>
        /// Element whose events are subscribed: the custom element if one is set, else DXView; null
        /// while nothing is subscribed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        FrameworkElement _currentEventsElement;
        /// <summary>
        /// True while the three manipulation handlers are attached to _currentEventsElement; Set
        /// and Remove check it so handlers are never added twice.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _isManipulationEventsVisualAttached;
        /// <summary>
        /// Set while a manipulation that started over an event source is running; mouse move
        /// handling stops and manipulation delta events flow only while it is true.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _isManipulating;
        /// <summary>
        /// Null when empty, which lets CheckMouseOverElement skip installing the hit-test filter.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        List<Visual3D> _excludedWpfVisuals;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        List<SceneNode> _excludedSceneNodes;

        /// <summary>
        /// Registration order is priority order: CheckMouseOverElement picks the first source in
        /// this list that claims the hit scene node.
        /// </summary>
        protected List<BaseEventSource3D> registeredEventSources;
        /// <summary>
        /// Result of the most recent ray hit test, or null when nothing was hit; passed into every
        /// raised 3D event args.
        /// </summary>
        protected DXRayHitTestResult lastRayHitResult;
        /// <summary>
        /// Event source matched by the most recent hit test, or null; all enter, leave, button,
        /// wheel, touch and manipulation events target it.
        /// </summary>
        protected BaseEventSource3D lastHitEventSource3D;

        private bool _isManipulationEnabled;
        private bool _usePreviewEvents;
        private DXView _dxView;


        /// <summary>
        /// Gets or sets the drag mouse distance - the default value is 5
        /// </summary>
        public double DragMouseDistance { get; set; }

        /// <summary>
        /// Gets or sets CustomEventsSourceElement
        /// </summary>
        public FrameworkElement CustomEventsSourceElement
        {
            get { return _customEventsSourceElement; }
            set
            {
                // Assigning the same element again is a no-op, so handlers are not re-subscribed
                // needlessly.
                if (_customEventsSourceElement == value)
                    return;

                _customEventsSourceElement = value;
                // Moves all subscriptions to the new element; setting null makes
                // SetupEventsSourceElement fall back to DXView.
                SetupEventsSourceElement();
            }
        }
        private FrameworkElement _customEventsSourceElement;

        /// <summary>
        /// Gets or sets IsEnabled. - If set to false then this DXEventManager3D will not raise any events;
        /// </summary>
        public bool IsEnabled { get; set; }


        /// <summary>
        /// Gets or sets IsManipulationEnabled
        /// </summary>
        public bool IsManipulationEnabled
        {
            get { return _isManipulationEnabled; }
            set
            {
                _isManipulationEnabled = value;

                // No equality check is needed here because SetManipulationOnElement and
                // RemoveManipulationFromElement both return early when the handlers are already in
                // the wanted state.
                if (_isManipulationEnabled)
                    SetManipulationOnElement();
                else
                    RemoveManipulationFromElement();
            }
        }

        /// <summary>
        /// Gets or sets UsePreviewEvents
        /// </summary>
        public bool UsePreviewEvents
        {
            get { return _usePreviewEvents; }
            set
            {
                if (_usePreviewEvents == value)
                    return;

                _usePreviewEvents = value;

                // we need to call SetupEvents that will remove old and add new event handlers
                SetupEventsSourceElement();
            }
        }


        /// <summary>
        /// Gets the DXView object.
        /// </summary>
        /// <value>The DXView object.</value>
        public DXView DXView
        {
            get { return _dxView; }
            private set { _dxView = value; }
        }


        /// <summary>
        /// DXEventManager3D constructor
        /// </summary>
        /// <param name="dxView">DXView</param>
        /// <exception cref="System.ArgumentNullException">dxView;dxView is null</exception>
        public DXEventManager3D(DXView dxView)
        {
            // A null view is rejected early because SetupEventsSourceElement and every hit test
            // dereference DXView.
            if (dxView == null)
                throw new System.ArgumentNullException("dxView");

            this.DXView = dxView;

            DragMouseDistance = 5;

            registeredEventSources = new List<BaseEventSource3D>();

            IsEnabled = true;

            // Must run after the list is created; with no custom element yet and UsePreviewEvents
            // false, this subscribes to DXView's bubbling mouse and touch events.
            SetupEventsSourceElement();
        }
        

        /// <summary>
        /// RegisterEventSource3D
        /// </summary>
        /// <param name="eventSource">eventSource</param>
        public void RegisterEventSource3D(BaseEventSource3D eventSource)
        {
            if (eventSource != null)
            {
                // The source gets a back reference to this manager before it joins the hit-test
                // list.
                eventSource.EventManager = this;
                // No duplicate check: registering a source twice stores it twice, and one
                // RemoveEventSource3D call then removes only one entry.
                registeredEventSources.Add(eventSource);
            }
        }

        /// <summary>
        /// RemoveEventSource3D
        /// </summary>
        /// <param name="eventSource">eventSource</param>
        public void RemoveEventSource3D(BaseEventSource3D eventSource)
        {
            if (eventSource != null && registeredEventSources.Contains(eventSource))
            {
                registeredEventSources.Remove(eventSource);
            }
        }

        /// <summary>
        /// ResetEventSources3D
        /// </summary>
        public void ResetEventSources3D()
        {
            // Also drops both exclusion lists, so later hit tests run without the exclusion
            // filter.
            registeredEventSources.Clear();
            
            _excludedSceneNodes = null;
            _excludedWpfVisuals = null;
        }


        /// <summary>
        /// UpdateHitObjects forces a recheck of HitObject at the lase mouse (or touch) position.
        /// 
        /// Call this method when the 3D objects are moved and there is no mouse / touch movement that will trigger rechecking for the hit object.
        /// </summary>
        public void UpdateHitObjects()
        {
            // Null event args make CheckLastHitObject reuse the stored _lastPosition;
            // forceMoveNotification false means only enter and leave events are raised, and only
            // when the hit object changed.
            CheckLastHitObject(null, false);
        }




        /// <summary>
        /// Registers a Visual3D object. When hit testing is performed on this DXEventManager3D then
        /// this visual will be ignored.
        /// </summary>
        /// <param name="visual3D">Visual3D object</param>
        public void RegisterExcludedVisual3D(Visual3D visual3D)
        {
            if (_excludedWpfVisuals == null)
                _excludedWpfVisuals = new List<Visual3D>();

            // Duplicates are ignored, so one RemoveExcludedVisual3D call fully removes a visual.
            if (!_excludedWpfVisuals.Contains(visual3D))
                _excludedWpfVisuals.Add(visual3D);
        }

        /// <summary>
        /// Removes the Visual3D object that was registered with RegisterExcludedVisual3D method.
        /// </summary>
        /// <param name="visual3D"></param>
        public void RemoveExcludedVisual3D(Visual3D visual3D)
        {
            if (_excludedWpfVisuals == null) 
                return;

            int visualIndex = _excludedWpfVisuals.IndexOf(visual3D);
            if (visualIndex != -1)
            {
                _excludedWpfVisuals.RemoveAt(visualIndex);

                // Back to null when empty so hit tests stop swapping in the filter callback.
                if (_excludedWpfVisuals.Count == 0)
                    _excludedWpfVisuals = null;
            }
        }


        /// <summary>
        /// Registers a SceneNode object. When hit testing is performed on this DXEventManager3D then
        /// this scene node will be ignored.
        /// </summary>
        /// <param name="sceneNode">SceneNode object</param>
        public void RegisterExcludedSceneNode(SceneNode sceneNode)
        {
            if (_excludedSceneNodes == null)
                _excludedSceneNodes = new List<SceneNode>();

            if (!_excludedSceneNodes.Contains(sceneNode))
                _excludedSceneNodes.Add(sceneNode);
        }

        /// <summary>
        /// Removes the SceneNode object that was registered with RegisterExcludedSceneNode method.
        /// </summary>
        /// <param name="sceneNode"></param>
        public void RemoveExcludedSceneNode(SceneNode sceneNode)
        {
            if (_excludedSceneNodes == null)
                return;

            int visualIndex = _excludedSceneNodes.IndexOf(sceneNode);
            if (visualIndex != -1)
            {
                _excludedSceneNodes.RemoveAt(visualIndex);

                // Null again when empty so hit tests stop installing the filter callback.
                if (_excludedSceneNodes.Count == 0)
                    _excludedSceneNodes = null;
            }
        }


        /// <summary>
        /// Moves all input subscriptions to the current target element; called from the constructor
        /// and whenever CustomEventsSourceElement or UsePreviewEvents changes.
        /// </summary>
        void SetupEventsSourceElement()
        {
            // Captured before removal, because RemoveEventsFromElement clears the attached flag
            // and the handlers must be re-attached to the new element.
            bool wasManipulationEnabled = _isManipulationEventsVisualAttached;

            RemoveEventsFromElement();
            if (wasManipulationEnabled)
                RemoveManipulationFromElement();

            // The custom element has precedence; DXView is the fallback target.
            _currentEventsElement = _customEventsSourceElement ?? DXView;

            if (_currentEventsElement == null)
                return;


            // The same handler methods serve both the preview (tunneling) and bubbling variants,
            // so handler behaviour does not depend on this choice, only the routing stage does.
            if (_usePreviewEvents)
            {
                _currentEventsElement.PreviewMouseDown += new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseDown);
                _currentEventsElement.PreviewMouseUp += new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseUp);
                _currentEventsElement.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(fe_EventManager3D_PreviewMouseMove);
                _currentEventsElement.PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(fe_EventManager3D_PreviewMouseWheel);
            }
            else
            {
                _currentEventsElement.MouseDown += new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseDown);
                _currentEventsElement.MouseUp += new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseUp);
                _currentEventsElement.MouseMove += new System.Windows.Input.MouseEventHandler(fe_EventManager3D_PreviewMouseMove);
                _currentEventsElement.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(fe_EventManager3D_PreviewMouseWheel);
            }
            
            // MouseLeave and TouchLeave are always subscribed as normal events, whichever mode is
            // chosen.
            _currentEventsElement.MouseLeave += new System.Windows.Input.MouseEventHandler(fe_EventManager3D_MouseLeave);

            if (_usePreviewEvents)
            {
                _currentEventsElement.PreviewTouchDown += new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchDown);
                _currentEventsElement.PreviewTouchMove += new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchMove);
                _currentEventsElement.PreviewTouchUp += new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchUp);
            }
            else
            {
                _currentEventsElement.TouchDown += new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchDown);
                _currentEventsElement.TouchMove += new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchMove);
                _currentEventsElement.TouchUp += new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchUp);
            }
            
            _currentEventsElement.TouchLeave += new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_TouchLeave);

            // Re-attaches manipulation handlers only if they were attached to the previous
            // element.
            if (wasManipulationEnabled)
                SetManipulationOnElement();

            if (_isManipulationEnabled)
                _currentEventsElement.IsManipulationEnabled = _isManipulationEnabled;


            // Stored last so the next RemoveEventsFromElement unsubscribes from the matching event
            // set.
            _currentUsesPreview = _usePreviewEvents;
        }

        /// <summary>
        /// Unsubscribing with new delegate instances works because delegates compare equal by
        /// target and method.
        /// </summary>
        void RemoveEventsFromElement()
        {
            if (_currentEventsElement == null)
                return;

            // Uses _currentUsesPreview, not _usePreviewEvents, because the property may already
            // hold the new value when this runs.
            if (_currentUsesPreview)
            {
                _currentEventsElement.PreviewMouseDown -= new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseDown);
                _currentEventsElement.PreviewMouseUp -= new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseUp);
                _currentEventsElement.PreviewMouseMove -= new System.Windows.Input.MouseEventHandler(fe_EventManager3D_PreviewMouseMove);
                _currentEventsElement.PreviewMouseWheel -= new System.Windows.Input.MouseWheelEventHandler(fe_EventManager3D_PreviewMouseWheel);
            }
            else
            {
                _currentEventsElement.MouseDown -= new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseDown);
                _currentEventsElement.MouseUp -= new MouseButtonEventHandler(fe_EventManager3D_PreviewMouseUp);
                _currentEventsElement.MouseMove -= new System.Windows.Input.MouseEventHandler(fe_EventManager3D_PreviewMouseMove);
                _currentEventsElement.MouseWheel -= new System.Windows.Input.MouseWheelEventHandler(fe_EventManager3D_PreviewMouseWheel);
            }

            _currentEventsElement.MouseLeave -= new System.Windows.Input.MouseEventHandler(fe_EventManager3D_MouseLeave);

            if (_currentUsesPreview)
            {
                _currentEventsElement.PreviewTouchDown -= new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchDown);
                _currentEventsElement.PreviewTouchMove -= new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchMove);
                _currentEventsElement.PreviewTouchUp -= new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchUp);
            }
            else
            {
                _currentEventsElement.TouchDown -= new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchDown);
                _currentEventsElement.TouchMove -= new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchMove);
                _currentEventsElement.TouchUp -= new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_PreviewTouchUp);
            }

            _currentEventsElement.TouchLeave -= new System.EventHandler<System.Windows.Input.TouchEventArgs>(fe_EventManager3D_TouchLeave);

            // Runs while _currentEventsElement is still set, since RemoveManipulationFromElement
            // does nothing when it is null.
            RemoveManipulationFromElement();

            _currentEventsElement = null;
        }



        void SetManipulationOnElement()
        {
            // Guards against double subscription and against calls before any element is set, for
            // example when IsManipulationEnabled is set while no element is subscribed.
            if (_isManipulationEventsVisualAttached || _currentEventsElement == null)
                return;

            // Turning IsManipulationEnabled on makes WPF raise manipulation events for touch input
            // on this element.
            _currentEventsElement.IsManipulationEnabled = true;
            _currentEventsElement.ManipulationStarted += new System.EventHandler<System.Windows.Input.ManipulationStartedEventArgs>(fe_EventManager3D_ManipulationStarted);
            _currentEventsElement.ManipulationCompleted += new System.EventHandler<System.Windows.Input.ManipulationCompletedEventArgs>(fe_EventManager3D_ManipulationCompleted);
            _currentEventsElement.ManipulationDelta += new System.EventHandler<System.Windows.Input.ManipulationDeltaEventArgs>(fe_EventManager3D_ManipulationDelta);

            _isManipulationEventsVisualAttached = true;
        }

        void RemoveManipulationFromElement()
        {
            // Returns when nothing is attached, so calling this repeatedly is harmless.
            if (!_isManipulationEventsVisualAttached || _currentEventsElement == null)
                return;

            _currentEventsElement.ManipulationStarted -= new System.EventHandler<System.Windows.Input.ManipulationStartedEventArgs>(fe_EventManager3D_ManipulationStarted);
            _currentEventsElement.ManipulationCompleted -= new System.EventHandler<System.Windows.Input.ManipulationCompletedEventArgs>(fe_EventManager3D_ManipulationCompleted);
            _currentEventsElement.ManipulationDelta -= new System.EventHandler<System.Windows.Input.ManipulationDeltaEventArgs>(fe_EventManager3D_ManipulationDelta);
            
            _currentEventsElement.IsManipulationEnabled = false;

            _isManipulationEventsVisualAttached = false;
        }

        #region Mouse, Touch and Manipulation event handlers
        
        void fe_EventManager3D_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Mouse moves are ignored during a touch manipulation so the two input paths do not
            // fight over lastHitEventSource3D.
            if (_currentEventsElement == null || !this.IsEnabled || _isManipulating)
                return;

            // This call also refreshes _lastPosition, which the drag test below relies on, so it
            // must come first.
            CheckLastHitObject(e, true); // force move notification even if the mouse is still over the same object

            // The pressed source gets the drag events once the mouse moved DragMouseDistance from where it was pressed.
            if (_pressedEventSource3D != null)
            {
                // Example: with DragMouseDistance 5, a press at (100,100) and a move to (103,104),
                // the offset (3,4) has length 5, so dragging begins; at (102,102) the length is
                // about 2.83 and no drag starts.
                if (!_isDragging && (_lastPosition - _pressedPosition).Length >= DragMouseDistance)
                {
                    _isDragging = true;
                    _pressedEventSource3D.RaiseBeginMouseDrag(new Common.EventManager3D.Mouse3DEventArgs(e, _pressedPosition, _pressedEventSource3D, this.lastRayHitResult));
                }

                // Once dragging has begun, every later move raises a drag event carrying both the
                // pressed and the current position.
                if (_isDragging)
                    _pressedEventSource3D.RaiseMouseDrag(new Common.EventManager3D.MouseDrag3DEventArgs(e, _pressedPosition, _lastPosition, _pressedEventSource3D, this.lastRayHitResult));
            }
        }

        void fe_EventManager3D_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Mouse up goes to the source under the pointer now, which may differ from the source
            // that was pressed.
            if (lastHitEventSource3D != null && this.IsEnabled)
                RaisePreviewMouseButtonUp3DEvent(lastHitEventSource3D, e);

            // Detect Click or DoubleClick
            if (lastHitEventSource3D != null && lastHitEventSource3D == _pressedEventSource3D && this.IsEnabled)
            {
                // A click is raised only when press and release land on the same source; a double
                // click falls back to a plain click for sources that do not want double clicks.
                if (_isDoubleClick && lastHitEventSource3D.WantMouseDoubleClickEvents)
                    RaisePreviewMouseDoubleClick3DEvent(lastHitEventSource3D, e);
                else
                    RaisePreviewMouseClick3DEvent(lastHitEventSource3D, e);
            }

            // The end-drag event goes to the pressed source even when the mouse is released over
            // another object.
            if (_isDragging)
            {
                _isDragging = false;
                _pressedEventSource3D.RaiseEndMouseDrag(new Common.EventManager3D.Mouse3DEventArgs(e, _lastPosition, _pressedEventSource3D, this.lastRayHitResult));
            }

            // Cleared on every mouse up so a later release without a matching press raises no
            // click.
            _pressedEventSource3D = null;
        }

        private void fe_EventManager3D_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!this.IsEnabled)
                return;

            // Pressing over empty space or an unregistered object sets no pressed source, so
            // neither click nor drag can follow.
            if (lastHitEventSource3D == null)
                return;
                
            RaisePreviewMouseButtonDown3DEvent(lastHitEventSource3D, e);

            // ClickCount comes from WPF; 2 marks the second press of a double click, and mouse up
            // reads this flag.
            _isDoubleClick = (e.ClickCount == 2);
            _pressedEventSource3D = lastHitEventSource3D;
            // Taken from the event itself rather than _lastPosition, so drag distance is measured
            // from the exact press point.
            _pressedPosition = e.GetPosition(_currentEventsElement);
        }
       

        /// <summary>
        /// Not gated by IsEnabled, so the leave event still fires and the stored hit state is
        /// always cleared when the pointer exits the element.
        /// </summary>
        private void fe_EventManager3D_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (lastHitEventSource3D != null)
            {
                RaisePreviewMouseLeave3DEvent(lastHitEventSource3D, e);

                // Clearing the source makes the next hit that finds a source raise events for it.
                // lastRayHitResult is cleared as well.
                lastHitEventSource3D = null;
                lastRayHitResult = null;
            }
        }

        private void fe_EventManager3D_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (_currentEventsElement == null || lastHitEventSource3D == null || !this.IsEnabled)
                return;

            // The wheel event goes to the current source first; the hit is then rechecked at the
            // last position, raising leave or enter if a different object is now under the
            // pointer.
            RaisePreviewMouseWheel3DEvent(lastHitEventSource3D, e);
            CheckLastHitObject(e, false);
        }

        /// <summary>
        /// Touch uses the overload taking a Point, which updates hit state but raises no mouse
        /// enter or leave events.
        /// </summary>
        void fe_EventManager3D_PreviewTouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (_currentEventsElement == null || !this.IsEnabled)
                return;

            var touchpoint = e.GetTouchPoint(_currentEventsElement);

            _lastPosition = touchpoint.Position;

            // Saved before the hit test so a TouchEnter is raised only when the touched source
            // differs from the previous one.
            var prevHitEventSource3D = lastHitEventSource3D;

            CheckLastHitObject(_lastPosition);

            if (lastHitEventSource3D != null)
            {
                // TouchEnter event on the newly hit event source
                var touchEventArgs = new Common.EventManager3D.Touch3DEventArgs(e, _lastPosition, lastHitEventSource3D, this.lastRayHitResult);
                // The same args object is shared by TouchEnter and TouchDown.
                if (prevHitEventSource3D != lastHitEventSource3D)
                    lastHitEventSource3D.RaiseTouchEnter(touchEventArgs);
                
                lastHitEventSource3D.RaiseTouchDown(touchEventArgs);
            }
        }


        /// <summary>
        /// A change of source raises TouchLeave on the old one and TouchEnter on the new one;
        /// staying on the same source raises TouchMove instead.
        /// </summary>
        void fe_EventManager3D_PreviewTouchMove(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (_currentEventsElement == null || !this.IsEnabled)
                return;

            var prevHitEventSource3D = lastHitEventSource3D;

            var touchpoint = e.GetTouchPoint(_currentEventsElement);
            _lastPosition = touchpoint.Position;

            CheckLastHitObject(_lastPosition);

            // Both args below carry the ray hit of the new position, even the leave args for the
            // previous source.
            if (prevHitEventSource3D != lastHitEventSource3D)
            {
                if (prevHitEventSource3D != null)
                {
                    var touchEventArgs = new Common.EventManager3D.Touch3DEventArgs(e, _lastPosition, prevHitEventSource3D, this.lastRayHitResult);
                    prevHitEventSource3D.RaiseTouchLeave(touchEventArgs);
                }
                
                if (lastHitEventSource3D != null)
                {
                    var touchEventArgs = new Common.EventManager3D.Touch3DEventArgs(e, _lastPosition, lastHitEventSource3D, this.lastRayHitResult);
                    lastHitEventSource3D.RaiseTouchEnter(touchEventArgs);
                }
            }
            else if(prevHitEventSource3D != null)
            {
                // Here lastHitEventSource3D equals prevHitEventSource3D, so the move goes to the
                // source already being touched.
                var touchEventArgs = new Common.EventManager3D.Touch3DEventArgs(e, _lastPosition, lastHitEventSource3D, this.lastRayHitResult);
                lastHitEventSource3D.RaiseTouchMove(touchEventArgs);
            }
        }


        /// <summary>
        /// No hit test here: the release is reported at the position stored by the last touch down
        /// or move.
        /// </summary>
        void fe_EventManager3D_PreviewTouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (_currentEventsElement == null || !this.IsEnabled || lastHitEventSource3D == null)
                return;

            var touchEventArgs = new Common.EventManager3D.Touch3DEventArgs(e, _lastPosition, lastHitEventSource3D, this.lastRayHitResult);
            lastHitEventSource3D.RaiseTouchUp(touchEventArgs);
        }


        void fe_EventManager3D_TouchLeave(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (_currentEventsElement == null || !this.IsEnabled || lastHitEventSource3D == null)
                return;

            var touchEventArgs = new Common.EventManager3D.Touch3DEventArgs(e, _lastPosition, lastHitEventSource3D, this.lastRayHitResult);
            lastHitEventSource3D.RaiseTouchLeave(touchEventArgs);

            // Cleared so the next touch down on the same source raises TouchEnter again.
            lastHitEventSource3D = null;
        }
        


        /// <summary>
        /// A manipulation is claimed only when its origin hits a registered source; otherwise the
        /// event is left unhandled for other listeners.
        /// </summary>
        void fe_EventManager3D_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            if (_currentEventsElement == null || !this.IsEnabled)
                return;

            // ManipulationOrigin is relative to the manipulation container; the hit test treats it
            // like an element position.
            _lastPosition = new Point(e.ManipulationOrigin.X, e.ManipulationOrigin.Y);

            CheckLastHitObject(_lastPosition);
            
            if (lastHitEventSource3D != null)
            {
                // Blocks mouse move handling and opens the gate in the delta handler until
                // ManipulationCompleted clears it.
                _isManipulating = true;

                e.Handled = true;

                var manipulation3DEventArgs = new Common.EventManager3D.Manipulation3DEventArgs<ManipulationStartedEventArgs>(e, _lastPosition, lastHitEventSource3D, lastRayHitResult);
                lastHitEventSource3D.RaiseManipulationStarted(manipulation3DEventArgs);
            }
        }

        void fe_EventManager3D_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (_currentEventsElement == null || !this.IsEnabled || lastHitEventSource3D == null)
                return;

            e.Handled = true;

            var manipulation3DEventArgs = new Common.EventManager3D.Manipulation3DEventArgs<ManipulationCompletedEventArgs>(e, _lastPosition, lastHitEventSource3D, lastRayHitResult);
            lastHitEventSource3D.RaiseManipulationCompleted(manipulation3DEventArgs);

            // Clearing the source makes the next touch or mouse hit raise enter events afresh.
            lastHitEventSource3D = null;
            _isManipulating = false;
        }

        void fe_EventManager3D_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Deltas are forwarded only for manipulations that started over a source; the args
            // reuse the start position, since _lastPosition is not updated here.
            if (!this.IsEnabled || !_isManipulating || lastHitEventSource3D == null)
                return;

            e.Handled = true;

            var manipulation3DEventArgs = new Common.EventManager3D.Manipulation3DEventArgs<ManipulationDeltaEventArgs>(e, _lastPosition, lastHitEventSource3D, lastRayHitResult);
            lastHitEventSource3D.RaiseManipulationDelta(manipulation3DEventArgs);
        }


        #endregion Mouse, Touch and Manipulation event handlers


        /// <summary>
        /// CheckLastHitObject updates the last position from the mouse event (when specified),
        /// checks which event source is hit at that position and raises the
        /// mouse enter, leave or move events when needed.
        /// </summary>
        void CheckLastHitObject(MouseEventArgs mouseEventArgs, bool forceMoveNotification)
        {
            // The previous source and ray hit are kept so the new hit can be compared with them.
            BaseEventSource3D prevHitEventSource3D = lastHitEventSource3D;
            DXRayHitTestResult prevRayHitResult = lastRayHitResult;

            // With null args, as from UpdateHitObjects, the stored _lastPosition is tested again.
            if (mouseEventArgs != null)
                _lastPosition = mouseEventArgs.GetPosition(_currentEventsElement);

            CheckLastHitObject(_lastPosition);

            // Sameness is judged on the ray hit results through IsSameObject, not on the event
            // sources; if either result is null the pointer counts as having moved to a different
            // object.
            if (prevRayHitResult != null && lastRayHitResult != null && prevRayHitResult.IsSameObject(lastRayHitResult))
            {
                // Still over the same event source

                if (prevHitEventSource3D != null && forceMoveNotification)
                    RaisePreviewMouseMove3DEvent(prevHitEventSource3D, mouseEventArgs);

                return;
            }


            // Is different object
            if (prevHitEventSource3D != null)
                RaisePreviewMouseLeave3DEvent(prevHitEventSource3D, mouseEventArgs);

            // Leave is raised before enter; each is skipped when its source is null, so moving
            // between two unregistered objects raises nothing.
            if (lastHitEventSource3D != null)
                RaisePreviewMouseEnter3DEvent(lastHitEventSource3D, mouseEventArgs);
        }


        /// <summary>
        /// CheckLastHitObject creates a ray from the camera through the specified point
        /// and checks which object is hit by that ray.
        /// </summary>
        /// <param name="point">position of the mouse or touch point</param>
        void CheckLastHitObject(Point point)
        {
            // Without a DXScene no ray can be built; the stored hit state is left unchanged.
            if (DXView.DXScene == null)
                return;

            // Coordinates are truncated to whole pixels, so a point at (120.7, 45.2) is tested as
            // (120, 45).
            SharpDX.Ray ray = this.DXView.DXScene.GetRayFromCamera((int)point.X, (int)point.Y, true, true);
            
            CheckMouseOverElement(ray);
        }



        /// <summary>
        /// The method that check which SceneNode is over by mouse or touch event (and which BaseEventSource3D is last hit event source).
        /// A new EventManager3D can implement a specific hit test method.
        /// </summary>
        /// <param name="ray">new ray that shows the current mouse position</param>
        protected virtual void CheckMouseOverElement(SharpDX.Ray ray)
        {
            // Before we make hit test, set the ExcludedSceneNodes and ExcludedWpfVisuals
            System.Func<SceneNode, DXHitTestOptions.HitTestFilterResult> prevCallback = null;

            // The filter is installed only while exclusions exist, avoiding a callback on every
            // scene node otherwise.
            if (_excludedWpfVisuals != null || _excludedSceneNodes != null)
            {
                // The scene's current callback is saved so it can be put back right after this one
                // hit test.
                prevCallback = this.DXView.DXScene.DXHitTestOptions.HitTestFilterCallback;
                this.DXView.DXScene.DXHitTestOptions.HitTestFilterCallback = HitTestFilter;
            }


            // GetClosestHitObject returns null when the ray hits nothing; the filter above is
            // consulted during this call.
            DXRayHitTestResult rayHitResult = this.DXView.DXScene.GetClosestHitObject(ray);

            // Restored immediately so other hit tests on the same scene are not affected by this
            // manager's exclusions.
            if (_excludedWpfVisuals != null || _excludedSceneNodes != null)
                this.DXView.DXScene.DXHitTestOptions.HitTestFilterCallback = prevCallback;


            lastRayHitResult = rayHitResult;

            // Reset before the search so a hit on an object that no registered source claims
            // leaves no source selected.
            lastHitEventSource3D = null;

            if (rayHitResult != null)
            {
                SceneNode hitSceneNode = rayHitResult.HitSceneNode;

                // Find nearest BaseEventSource3D
                int count = registeredEventSources.Count;
                // Sources are checked in registration order, so when two sources claim the same
                // node the one registered first wins.
                for (int i = 0; i < count; i++)
                {
                    BaseEventSource3D registeredEventSource = registeredEventSources[i];
                    if (registeredEventSource.IsMySceneNode(hitSceneNode))
                    {
                        lastHitEventSource3D = registeredEventSource;

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Filter callback installed only for the duration of CheckMouseOverElement; an excluded
        /// node and its whole subtree are skipped but the hit test goes on.
        /// </summary>
        DXHitTestOptions.HitTestFilterResult HitTestFilter(SceneNode sceneNode)
        {
            // Scene node exclusion is tested first, by reference through List.Contains.
            if (_excludedSceneNodes != null && _excludedSceneNodes.Contains(sceneNode))
                return DXHitTestOptions.HitTestFilterResult.ContinueSkipSelfAndChildren;

            if (_excludedWpfVisuals != null)
            {
                // Only nodes created from WPF objects can be matched against excluded Visual3D
                // objects. Other nodes fall through to Continue.
                var baseWpfObjectNode = sceneNode as BaseWpfObjectNode;
                if (baseWpfObjectNode != null)
                {
                    int wpfObjectsCount = _excludedWpfVisuals.Count;
                    for (int i = 0; i < wpfObjectsCount; i++)
                    {
                        if (baseWpfObjectNode.IsMyWpfObject(_excludedWpfVisuals[i]))
                            return DXHitTestOptions.HitTestFilterResult.ContinueSkipSelfAndChildren;
                    }
                }
            }

            // Nodes matching no exclusion take part in the hit test normally.
            return DXHitTestOptions.HitTestFilterResult.Continue;
        }


        /// <summary>
        /// Each Raise helper packages the WPF args with _lastPosition and the current
        /// lastRayHitResult, so the 3D event reports the last hit-tested position rather than one
        /// read from the WPF args.
        /// </summary>
        void RaisePreviewMouseButtonDown3DEvent(BaseEventSource3D eventSource3D, MouseButtonEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            // Called from mouse down, where _lastPosition comes from the last mouse move, not from
            // this press.
            eventSource3D.RaiseMouseDown(new Common.EventManager3D.MouseButton3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }

        void RaisePreviewMouseButtonUp3DEvent(BaseEventSource3D eventSource3D, MouseButtonEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            eventSource3D.RaiseMouseUp(new Common.EventManager3D.MouseButton3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }

        void RaisePreviewMouseClick3DEvent(BaseEventSource3D eventSource3D, MouseButtonEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            eventSource3D.RaiseMouseClick(new Common.EventManager3D.MouseButton3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }

        void RaisePreviewMouseDoubleClick3DEvent(BaseEventSource3D eventSource3D, MouseButtonEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            eventSource3D.RaiseMouseDoubleClick(new Common.EventManager3D.MouseButton3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }

        void RaisePreviewMouseEnter3DEvent(BaseEventSource3D eventSource3D, MouseEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            eventSource3D.RaiseMouseEnter(new Common.EventManager3D.Mouse3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }

        void RaisePreviewMouseLeave3DEvent(BaseEventSource3D eventSource3D, MouseEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            eventSource3D.RaiseMouseLeave(new Common.EventManager3D.Mouse3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }

        /// <summary>
        /// The helpers return quietly on a null source, so callers may pass the current source
        /// without checking it.
        /// </summary>
        void RaisePreviewMouseMove3DEvent(BaseEventSource3D eventSource3D, MouseEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            eventSource3D.RaiseMouseMove(new Common.EventManager3D.Mouse3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }

        void RaisePreviewMouseWheel3DEvent(BaseEventSource3D eventSource3D, MouseWheelEventArgs mouseEventArg)
        {
            if (eventSource3D == null)
                return;
            
            // The wheel args carry the hit result from before the recheck that follows in the
            // wheel handler.
            eventSource3D.RaiseMouseWheel(new Common.EventManager3D.MouseWheel3DEventArgs(mouseEventArg, _lastPosition, eventSource3D, this.lastRayHitResult));
        }
    }
}
