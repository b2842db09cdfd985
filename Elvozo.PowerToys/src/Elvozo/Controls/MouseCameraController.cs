using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using System.Reflection;
using System.IO;
using Elvozo.Utilities;
using System.Security;
using Elvozo.Common;

namespace Elvozo.Controls
{
    /// <summary>
    /// MouseCameraController control provides simple, standard way to navigate around 3D scenes with mouse or touch.
    /// MouseCameraController can rotate, move and zoom the camera that is set to the TargetCamera property.
    /// Zooming towards the rotation center or mouse position is supported when TargetPositionCamera or FreeCamera is used.
    /// MouseCameraController can also be used in code - in that case simply create an instance of MouseCameraController and set the TargetCamera property to
    /// the camera that should be moved by mouse or touch.
    /// </summary>
    public class MouseCameraController : BaseControllerControl
    {
        /// <summary>
        /// CameraZoomMode specifies the requested mode of mouse wheel zooming. It can be Viewport3DCenter or MousePosition 
        /// or CameraRotationCenterPosition.
        /// </summary>
        public enum CameraZoomMode
        {
            /// <summary>
            /// Viewport3DCenter is the default zoom mode that zooms towards the center of the Viewport3D.
            /// </summary>
            Viewport3DCenter,
            /// <summary>
            /// CameraRotationCenterPosition zooms towards the rotation center position.
            /// If the current camera rotation center position is defined, then zoom is performed towards this center.
            /// If the rotation center is not defined, then zoom is done towards the Viewport3DCenter.
            /// </summary>
            CameraRotationCenterPosition,
            /// <summary>
            /// MousePosition mode allow zooming towards the current mouse position. 
            /// If an objectis under mouse cursor, then camera rotation center is set to this object's position.
            /// If no object is under the mouse cursor, then camera rotation center is calculated on the mouse ray at the distance of the camera's target position.
            /// </summary>
            MousePosition
        }

        /// <summary>
        /// MouseAndKeyboardConditions defines which mouse buttons and keyboard modifier keys must be pressed to start an action.
        /// </summary>
        [Flags]
        public enum MouseAndKeyboardConditions
        {
            /// <summary>
            /// The action is disabled.
            /// </summary>
            Disabled = 0,
            /// <summary>
            /// Left mouse button must be pressed.
            /// </summary>
            LeftMouseButtonPressed = 1,
            /// <summary>
            /// Right mouse button must be pressed.
            /// </summary>
            RightMouseButtonPressed = 2,
            /// <summary>
            /// Middle mouse button must be pressed.
            /// </summary>
            MiddleMouseButtonPressed = 4,
            /// <summary>
            /// Shift key must be pressed.
            /// </summary>
            ShiftKey = 32,
            /// <summary>
            /// Alt key must be pressed.
            /// </summary>
            AltKey = 64,
            /// <summary>
            /// Control key must be pressed.
            /// </summary>
            ControlKey = 128
        }

        private struct MouseSample
        {
            public readonly DateTime Timestamp;
            public readonly double AccumulatedDeltaX;
            public readonly double AccumulatedDeltaY;

            public MouseSample(DateTime timestamp, double accumulatedDeltaX, double accumulatedDeltaY)
            {
                Timestamp = timestamp;
                AccumulatedDeltaX = accumulatedDeltaX;
                AccumulatedDeltaY = accumulatedDeltaY;
            }
        }

        private bool _isMouseProcessingStarted;
        private bool _isMouseCaptured;
        private bool _isMouseButtonConditionMet;

        private bool _isRotationCenterRemembered;

        private Point? _mouseMoveStartPosition;

        /// <summary>
        /// Start position of mouse processing (after mouse down is performed)
        /// </summary>
        private Point _startMousePosition;

        /// <summary>
        /// Stores last known mouse position
        /// </summary>
        private Point _lastMousePosition;

        private Cursor _savedCursor;

        private bool _isRotating;
        private bool _isMoving;
        private bool _isQuickZooming;

        private Queue<MouseSample> _mouseSamples;
        private bool _isSubscribedToIsRotatingChanged;

        private const int MaxMouseSamplesCount = 20;
        private const double InertiaDuration = 1000;

        private DateTime _lastMouseSampleTime;

        private DateTime _lastZoomTime;
        private Point _lastZoomMousePosition;
        private Point3D? _lastRotationCenterPosition;

        private double? _movementDistance;

        private Point3D? _rememberedRotationCenterPosition;

        private Point _quickZoomStartMousePosition;
        private double _quickZoomStartDistance;
        private double _quickZoomStartCameraWidth;

        private AdornerLayer _adornerLayer;
        private Adorner _shownAdorner;

        private FrameworkElement _dxViewportView;

        private bool _isUnloaded;
        private bool _isManipulationStarted;

        /// <summary>
        /// The element that has its mouse and touch events subscribed
        /// </summary>
        protected FrameworkElement subscribedEventsSourceElement;

        private Cursor _openedHandCursor;
        private Cursor _closedHandCursor;
        private Cursor _rotateCursorLeft;
        private Cursor _rotateCursorRight;

        private Cursor _rotationCursor;
        private Cursor _movementCursor;
        private bool _isMovementCursorSet;
        private Cursor _quickZoomCursor;

        private double rotationInertiaRatio;
        private BaseCamera.EasingFunctionDelegate rotationEasingFunction;
        private bool isCameraAnimationStoppedOnUserAction;

        private double _zoomRotationCenterUpdateInterval = 1000;

        /// <summary>
        /// When true (by default) and the DXEngine's viewport is used, then the DXEngine's hit testing is used to get the 3D position under the mouse.
        /// </summary>
        public bool UseDXEngineHitTesting = true;


        /// <summary>
        /// OpenedHandCursor specifies the cursor that is shown when mouse over the EventsSourceElement
        /// </summary>
        public Cursor OpenedHandCursor
        {
            get
            {
                if (_openedHandCursor == null)
                    _openedHandCursor = LoadRotateCursor(StringResources.Lookup("", 59393));

                return _openedHandCursor;
            }
        }

        /// <summary>
        /// ClosedHandCursor specifies the cursor that is shown when camera is rotated (and the left mouse button pressed)
        /// </summary>
        public Cursor ClosedHandCursor
        {
            get
            {
                if (_closedHandCursor == null)
                    _closedHandCursor = LoadRotateCursor(StringResources.Lookup("", 57817));

                return _closedHandCursor;
            }
        }

        /// <summary>
        /// RotateCursorLeft specifies the cursor that is show when rotation center is set (and is very left)
        /// </summary>
        public Cursor RotateCursorLeft
        {
            get
            {
                if (_rotateCursorLeft == null)
                    _rotateCursorLeft = LoadRotateCursor(StringResources.Lookup("", 58367));

                return _rotateCursorLeft;
            }
        }

        /// <summary>
        /// RotateCursorRight specifies the cursor that is show when rotation center is set (and is very right)
        /// </summary>
        public Cursor RotateCursorRight
        {
            get
            {
                if (_rotateCursorRight == null)
                    _rotateCursorRight = LoadRotateCursor(StringResources.Lookup("", 58541));

                return _rotateCursorRight;
            }
        }

        /// <summary>
        /// RotationCursor specifies the cursor that is show when camera is rotated or when MouseOver (if IsRotateCursorShownOnMouseOver is True)
        /// If MovementCursor is not set, then RotationCursor is also ussed when the camera is moved
        /// </summary>
        public Cursor RotationCursor
        {
            get { return _rotationCursor; }
            set
            {
                if (_rotationCursor != value)
                {
                    _rotationCursor = value;

                    UpdateEventsSourceElementCursor();

                    // Update _movementCursor if we did not manually set it
                    if (!_isMovementCursorSet)
                        _movementCursor = value;
                }
            }
        }

        /// <summary>
        /// MovementCursor specifies the cursor that is show when camera is moved.
        /// If this property is not set, then RotationCursor is used when camera is moved.
        /// </summary>
        public Cursor MovementCursor
        {
            get
            {
                if (_isMovementCursorSet)
                    return _movementCursor;

                // Do not return _movementCursor, but _rotationCursor - because this might have changed after the last time _movementCursor was calculated
                return _rotationCursor;
            }
            set
            {
                _movementCursor = value;
                _isMovementCursorSet = true;
            }
        }

        /// <summary>
        /// QuickZoomCursor specifies the cursor that is shown when camera is quick zoomed
        /// </summary>
        public Cursor QuickZoomCursor
        {
            get { return _quickZoomCursor; }
            set { _quickZoomCursor = value; }
        }

        /// <summary>
        /// EventsSourceElement dependency property defines the WPF element (usually Viewport3D, but Border can also be used) on which MouseCameraController subscribes to Mouse events.
        /// </summary>
        public FrameworkElement EventsSourceElement
        {
            get { return (FrameworkElement)GetValue(EventsSourceElementProperty); }
            set { SetValue(EventsSourceElementProperty, value); }
        }

        /// <summary>
        /// Using the EventsSourceElementProperty you can define the WPF element (usually Viewport3D, but Border can also be used) on which MouseCameraController subscribes to Mouse events.
        /// If not set, MouseCameraController subscribes to Events on Viewport3D attached to the TargetCamera.
        /// </summary>
        public static readonly DependencyProperty EventsSourceElementProperty =
            DependencyProperty.Register("EventsSourceElement", typeof(FrameworkElement), typeof(MouseCameraController), new FrameworkPropertyMetadata(null, EventsSourceElementChangedCallback), EventsSourceElementValidateCallback);

        private static void EventsSourceElementChangedCallback(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var mouseCameraController = (MouseCameraController)source;

            if (DesignerProperties.GetIsInDesignMode(mouseCameraController))
                return;

            var newEventsSourceElement = (FrameworkElement)args.NewValue;
            if (mouseCameraController.subscribedEventsSourceElement == newEventsSourceElement)
                return;

            mouseCameraController.UnsubscribeEvents();

            if (newEventsSourceElement != null)
                mouseCameraController.SubscribeEvents(newEventsSourceElement);
        }

        private static bool EventsSourceElementValidateCallback(object value)
        {
            // null is valid value
            return value == null || (value is FrameworkElement);
        }

        /// <summary>
        /// Using the EventsSourceElementNameProperty you can define the name of the element that should be used as source of mouse events.
        /// To do that, you first need to name the Viewport3D in XAML and then set this property to the name of the Viewport3D.
        /// </summary>
        public string EventsSourceElementName
        {
            get { return (string)GetValue(EventsSourceElementNameProperty); }
            set { SetValue(EventsSourceElementNameProperty, value); }
        }

        /// <summary>
        /// Using the EventsSourceElementNameProperty you can define the name of the element that should be used as source of mouse events.
        /// To do that, you first need to name the Viewport3D in XAML and then set this property to the name of the Viewport3D.
        /// </summary>
        public static readonly DependencyProperty EventsSourceElementNameProperty =
            DependencyProperty.Register("EventsSourceElementName", typeof(string), typeof(MouseCameraController), new FrameworkPropertyMetadata(null, EventsSourceElementNameChangedCallback));

        private static void EventsSourceElementNameChangedCallback(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var mouseCameraController = (MouseCameraController)source;

            if (DesignerProperties.GetIsInDesignMode(mouseCameraController))
                return;

            var newEventsSourceElementName = (string)args.NewValue;

            if (string.IsNullOrEmpty(newEventsSourceElementName))
                mouseCameraController.EventsSourceElement = null;
            else
                mouseCameraController.EventsSourceElement = mouseCameraController.FindName(newEventsSourceElementName) as FrameworkElement;
        }

        /// <summary>
        /// Gets or sets the EventsSourceElementRotationChange dependency property.
        /// 
        /// EventsSourceElementRotationChange dependency property resembles the 360 degrees rotation when camera is rotated by when mouse moves for the whole width of the EventsSourceElement.
        /// When this value is set to 0, camera does not rotate. When the value is positive camera rotates. When the value is negative camera rotates in the opposide direction.
        /// The default value of the EventsSourceElementRotationChange dependency property is 270.
        /// </summary>
        public double EventsSourceElementRotationChange
        {
            get { return (double)GetValue(EventsSourceElementRotationChangeProperty); }
            set { SetValue(EventsSourceElementRotationChangeProperty, value); }
        }

        /// <summary>
        /// Using the EventsSourceElementRotationChangeProperty you can get or set the EventsSourceElementRotationChange dependency property.
        /// 
        /// EventsSourceElementRotationChange dependency property resembles the 360 degrees rotation when camera is rotated by when mouse moves for the whole width of the EventsSourceElement.
        /// When this value is set to 0, camera does not rotate. When the value is positive camera rotates. When the value is negative camera rotates in the opposide direction.
        /// The default value of the EventsSourceElementRotationChange dependency property is 270.
        /// </summary>
        public static readonly DependencyProperty EventsSourceElementRotationChangeProperty =
            DependencyProperty.Register("EventsSourceElementRotationChange", typeof(double), typeof(MouseCameraController), new FrameworkPropertyMetadata(270.0));


        /// <summary>
        /// Gets or sets the MaxCameraDistance dependency property.
        /// 
        /// MaxCameraDistance dependency property can be used to limit maximum distance of the mouse wheel zoom.
        /// When this value is not set (when it is NaN) then no restrictions are used.
        /// 
        /// The MaxCameraDistance property also affects mouse right button zoom - in this case the camera stops to move back (instead of zooming) when it reaches the MaxCameraDistance distance.
        /// </summary>
        public double MaxCameraDistance
        {
            get { return (double)GetValue(MaxCameraDistanceProperty); }
            set { SetValue(MaxCameraDistanceProperty, value); }
        }

        /// <summary>
        /// Using the MaxCameraDistanceProperty you can get or set the MaxCameraDistance dependency property.
        /// 
        /// MaxCameraDistance dependency property can be used to limit maximum distance of the mouse wheel zoom.
        /// When this value is not set (when it is NaN) then no restrictions are used.
        /// 
        /// The MaxCameraDistance property also affects mouse right button zoom - in this case the camera stops to move back (instead of zooming) when it reaches the MaxCameraDistance distance.
        /// </summary>
        public static readonly DependencyProperty MaxCameraDistanceProperty =
            DependencyProperty.Register("MaxCameraDistance", typeof(double), typeof(MouseCameraController), new FrameworkPropertyMetadata(double.NaN, MaxCameraDistanceChangedCallback));

        private static void MaxCameraDistanceChangedCallback(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var mouseCameraController = (MouseCameraController)source;
            var newValue = (double)args.NewValue;
            
            if (double.IsNaN(newValue) || double.IsInfinity(newValue))
                return;

            // Update current camera distance if it is larger
            var targetCamera = mouseCameraController.TargetCamera;
            if (targetCamera == null)
                return;

            var targetPositionCamera = targetCamera as BaseTargetPositionCamera;

            if (targetPositionCamera != null)
            {
                if (targetPositionCamera.Distance > newValue) // Target position camera
                    targetPositionCamera.Distance = newValue;
            }
            else
            {
                var freeCamera = targetCamera as FreeCamera;
                if (freeCamera != null)
                {
                    if ((freeCamera.CameraPosition - freeCamera.TargetPosition).Length > newValue)
                    {
                        var lookDirection = freeCamera.TargetPosition - freeCamera.CameraPosition;
                        lookDirection.Normalize();
                        freeCamera.CameraPosition = freeCamera.TargetPosition - lookDirection * newValue; // change camera position, target stays on its place
                    }
                }
            }

            if (targetCamera.CameraType == BaseCamera.CameraTypes.OrthographicCamera)
            {
                if (targetCamera.CameraWidth > newValue)
                    targetCamera.CameraWidth = newValue;
            }
        }

        /// <summary>
        /// Gets or sets the UsedMouseButton dependency property.
        /// 
        /// UsedMouseButton dependency property is obsolete. 
        /// Please use new RotateCameraConditions and MoveCameraConditions properties instead.
        /// 
        /// However, to keep backward compatibility, the UsedMouseButton still works. 
        /// 
        /// This property can be used to define which mouse button (or extended WPF mouse button) is used to rotate the camera. Supported values are Left, Middle and Right.
        /// </summary>
        [Obsolete("UsedMouseButton is obsolete. Please use the RotateCameraConditions and the MoveCameraConditions properties instead.")]
        public MouseButton UsedMouseButton
        {
            get { return (MouseButton)GetValue(UsedMouseButtonProperty); }
            set { SetValue(UsedMouseButtonProperty, value); }
        }

        /// <summary>
        /// Using the UsedMouseButtonProperty you can get or set the UsedMouseButton dependency property.
        /// 
        /// UsedMouseButton dependency property is obsolete. 
        /// Please use new RotateCameraConditions and MoveCameraConditions properties instead.
        /// 
        /// However, to keep backward compatibility, the UsedMouseButton still works. 
        /// 
        /// This property can be used to define which mouse button (or extended WPF mouse button) is used to rotate the camera. Supported values are Left, Middle and Right.
        /// </summary>
        public static readonly DependencyProperty UsedMouseButtonProperty =
            DependencyProperty.Register("UsedMouseButton", typeof(MouseButton), typeof(MouseCameraController), new FrameworkPropertyMetadata(MouseButton.Right, UsedMouseButtonChangedCallback), IsMouseButtonValid);

        private static void UsedMouseButtonChangedCallback(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var mouseButton = (MouseButton)args.NewValue;

            var mouseCameraController = (MouseCameraController)source;

            if (mouseButton == MouseButton.Left)
            {
                mouseCameraController.RotateCameraConditions = MouseAndKeyboardConditions.LeftMouseButtonPressed;
                mouseCameraController.MoveCameraConditions = MouseAndKeyboardConditions.LeftMouseButtonPressed | MouseAndKeyboardConditions.AltKey; // Left button + Alt keyboard key = camera movement (pan)
            }
            else if (mouseButton == MouseButton.Right)
            { 
                mouseCameraController.RotateCameraConditions = MouseAndKeyboardConditions.RightMouseButtonPressed;
                mouseCameraController.MoveCameraConditions = MouseAndKeyboardConditions.RightMouseButtonPressed | MouseAndKeyboardConditions.AltKey; // Right button + Alt keyboard key = camera movement (pan)
            }
            else if (mouseButton == MouseButton.Middle)
            {
                mouseCameraController.RotateCameraConditions = MouseAndKeyboardConditions.MiddleMouseButtonPressed;
                mouseCameraController.MoveCameraConditions = MouseAndKeyboardConditions.MiddleMouseButtonPressed | MouseAndKeyboardConditions.AltKey; // Middle button + Alt keyboard key = camera movement (pan)
            }
        }

        private static bool IsMouseButtonValid(object value)
        {
            if (value is MouseButton)
            {
                var mouseButton = (MouseButton)value;
                if (mouseButton == MouseButton.Left || mouseButton == MouseButton.Right || mouseButton == MouseButton.Middle)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Gets or sets the IsMouseWheelZoomEnabled dependency property.
        /// 
        /// IsMouseWheelZoomEnabled dependency property is set to True to allow zoom with mouse wheel. When this property is set to False mouse wheel is ignored.
        /// </summary>
        public bool IsMouseWheelZoomEnabled
        {
            get { return (bool)GetValue(IsMouseWheelZoomEnabledProperty); }
            set { SetValue(IsMouseWheelZoomEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsMouseWheelZoomEnabledProperty you can get or set the IsMouseWheelZoomEnabled dependency property.
        /// 
        /// IsMouseWheelZoomEnabled dependency property is set to True to allow zoom with mouse wheel. When this property is set to False mouse wheel is ignored.
        /// </summary>
        public static readonly DependencyProperty IsMouseWheelZoomEnabledProperty =
            DependencyProperty.Register("IsMouseWheelZoomEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the IsTouchZoomEnabled dependency property.
        /// IsTouchZoomEnabled dependency property specifies whether pinch (with two fingers/thumbs) touch zoom is enabled in the MouseCameraController control.
        /// </summary>
        public bool IsTouchZoomEnabled
        {
            get { return (bool)GetValue(IsTouchZoomEnabledProperty); }
            set { SetValue(IsTouchZoomEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsTouchZoomEnabledProperty you can get or set the IsTouchZoomEnabled dependency property.
        /// IsTouchZoomEnabled dependency property specifies whether pinch (with two fingers/thumbs) touch zoom is enabled in the MouseCameraController control.
        /// </summary>
        public static readonly DependencyProperty IsTouchZoomEnabledProperty =
            DependencyProperty.Register("IsTouchZoomEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the IsTouchRotateEnabled dependency property.
        /// IsTouchRotateEnabled dependency property specifies whether touch rotate with touch move is enabled in the MouseCameraController control.
        /// 
        /// When touch rotation is enabled, then the camera can be rotated by moving one finger/thumb across the EventsSourceElement element. Two fingers/thumbs are needed for concurrent zoom, if IsConcurrentTouchZoomEnabled is set to True.
        /// </summary>
        public bool IsTouchRotateEnabled
        {
            get { return (bool)GetValue(IsTouchRotateEnabledProperty); }
            set { SetValue(IsTouchRotateEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsTouchRotateEnabledProperty you can get or set the IsTouchRotateEnabled dependency property.
        /// IsTouchRotateEnabled dependency property specifies whether touch rotate with touch move is enabled in the MouseCameraController control.
        /// 
        /// When touch rotation is enabled, then the camera can be rotated by moving one finger/thumb across the EventsSourceElement element. Two fingers/thumbs are needed for concurrent zoom, if IsConcurrentTouchZoomEnabled is set to True.
        /// </summary>
        public static readonly DependencyProperty IsTouchRotateEnabledProperty =
            DependencyProperty.Register("IsTouchRotateEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the IsTouchMoveEnabled dependency property.
        /// IsTouchMoveEnabled dependency property specifies whether touch move (pan) is enabled in the MouseCameraController control.
        /// 
        /// When touch move (pan) is enabled, then the camera can be moved (panned) by moving fingers/thumbs across the EventsSourceElement element.
        /// This moves the camera left, right, up, down depending on fingers/thumbs movement.
        /// </summary>
        public bool IsTouchMoveEnabled
        {
            get { return (bool)GetValue(IsTouchMoveEnabledProperty); }
            set { SetValue(IsTouchMoveEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsTouchMoveEnabledProperty you can get or set the IsTouchMoveEnabled dependency property.
        /// IsTouchMoveEnabled dependency property specifies whether touch move (pan) is enabled in the MouseCameraController control.
        /// 
        /// When touch move (pan) is enabled, then the camera can be moved (panned) by moving fingers/thumbs across the EventsSourceElement element.
        /// This moves the camera left, right, up, down depending on fingers/thumbs movement.
        /// </summary>
        public static readonly DependencyProperty IsTouchMoveEnabledProperty =
            DependencyProperty.Register("IsTouchMoveEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(false));


        /// <summary>
        /// Gets or sets the IsConcurrentTouchZoomEnabled dependency property.
        /// IsConcurrentTouchZoomEnabled dependency property specifies whether camera can be rotated with two fingers while it is zoomed with pinch.
        /// 
        /// This property is set to True by default.
        /// </summary>
        public bool IsConcurrentTouchZoomEnabled
        {
            get { return (bool)GetValue(IsConcurrentTouchZoomEnabledProperty); }
            set { SetValue(IsConcurrentTouchZoomEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsConcurrentTouchZoomEnabledProperty you can get or set the IsConcurrentTouchZoomEnabled dependency property.
        /// IsConcurrentTouchZoomEnabled dependency property specifies whether camera can be rotated with two fingers while it is zoomed with pinch.
        /// 
        /// This property is set to True by default.
        /// </summary>
        public static readonly DependencyProperty IsConcurrentTouchZoomEnabledProperty =
            DependencyProperty.Register("IsConcurrentTouchZoomEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Returns true when current MouseCameraController has enabled any touch related properties
        /// (IsTouchRotateEnabled or IsTouchMoveEnabled or IsTouchZoomEnabled set to True)
        /// </summary>
        public bool IsTouchEnabled
        {
            get { return IsTouchRotateEnabled || IsTouchMoveEnabled || IsTouchZoomEnabled; }
        }

        /// <summary>
        /// Gets or sets the IsRotationDirectionAdjusted dependency property.
        /// 
        /// IsRotationDirectionAdjusted dependency property is set to True when the rotation direction (left/right) is inverted depending on viewer's position. 
        /// 
        /// So when viewer is under the scene and then moves the mouse to the right, then camera will rotate in the opposite direction then when the viewer is positioned above the scene looking down and mouse is moved to the right.
        /// 
        /// When IsRotationDirectionAdjusted dependency property is set to False, then the same mouse movement will result in the rotation in the same direction in both cases.
        /// </summary>
        public bool IsRotationDirectionAdjusted
        {
            get { return (bool)GetValue(IsRotationDirectionAdjustedProperty); }
            set { SetValue(IsRotationDirectionAdjustedProperty, value); }
        }

        /// <summary>
        /// Using the IsRotationDirectionAdjustedProperty you can get or set the IsRotationDirectionAdjusted dependency property.
        /// 
        /// IsRotationDirectionAdjusted dependency property is set to True when the rotation direction (left/right) is inverted depending on viewer's position. 
        /// 
        /// So when viewer is under the scene and then moves the mouse to the right, then camera will rotate in the opposite direction then when the viewer is positioned above the scene looking down and mouse is moved to the right.
        /// 
        /// When IsRotationDirectionAdjusted dependency property is set to False, then the same mouse movement will result in the rotation in the same direction in both cases.
        /// </summary>
        public static readonly DependencyProperty IsRotationDirectionAdjustedProperty =
            DependencyProperty.Register("IsRotationDirectionAdjusted", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(false));


        // In some special cases we also need to invert angles if the rotation is performed around the center
        private bool _invertHeadingAngle;


        /// <summary>
        /// Gets or sets the IsXAxisInverted dependency property.
        /// 
        /// IsXAxisInverted dependency property controls whether mouse x movement is inverted.
        /// </summary>
        public bool IsXAxisInverted
        {
            get { return (bool)GetValue(IsXAxisInvertedProperty); }
            set { SetValue(IsXAxisInvertedProperty, value); }
        }

        /// <summary>
        /// Using the IsXAxisInvertedProperty you can get or set the IsXAxisInverted dependency property.
        /// 
        /// IsXAxisInverted dependency property controls whether mouse x movement is inverted.
        /// </summary>
        public static readonly DependencyProperty IsXAxisInvertedProperty =
            DependencyProperty.Register("IsXAxisInverted", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(false));


        /// <summary>
        /// Gets or sets the IsYAxisInverted dependency property.
        /// 
        /// IsYAxisInverted dependency property controls whether mouse y movement is inverted.
        /// </summary>
        public bool IsYAxisInverted
        {
            get { return (bool)GetValue(IsYAxisInvertedProperty); }
            set { SetValue(IsYAxisInvertedProperty, value); }
        }

        /// <summary>
        /// Using the IsYAxisInvertedProperty you can get or set the IsYAxisInverted dependency property.
        /// 
        /// IsYAxisInverted dependency property controls whether mouse y movement is inverted.
        /// </summary>
        public static readonly DependencyProperty IsYAxisInvertedProperty =
            DependencyProperty.Register("IsYAxisInverted", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(false));


        /// <summary>
        /// Gets or sets the IsRotateCursorShownOnMouseOver dependency property.
        /// 
        /// When IsRotateCursorShownOnMouseOver is True and the camera is rotated with the left mouse button, then the RotationCursor is set as EventsSourceElement's Cursor.
        /// When this property is False EventsSourceElement's Cursor is set to null (not shown).
        /// </summary>
        public bool IsRotateCursorShownOnMouseOver
        {
            get { return (bool)GetValue(IsRotateCursorShownOnMouseOverProperty); }
            set { SetValue(IsRotateCursorShownOnMouseOverProperty, value); }
        }

        /// <summary>
        /// Using the IsRotateCursorShownOnMouseOverProperty you can get or set the IsRotateCursorShownOnMouseOver dependency property.
        /// 
        /// When IsRotateCursorShownOnMouseOver is True and the camera is rotated with the left mouse button, then the RotationCursor is set as EventsSourceElement's Cursor.
        /// When this property is False EventsSourceElement's Cursor is set to null (not shown).
        /// </summary>
        public static readonly DependencyProperty IsRotateCursorShownOnMouseOverProperty =
            DependencyProperty.Register("IsRotateCursorShownOnMouseOver", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true, IsRotateCursorShownOnMouseOverChanged));

        private static void IsRotateCursorShownOnMouseOverChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var mouseController = (MouseCameraController)source;
            if (mouseController.EventsSourceElement != null)
            {
                mouseController.UpdateEventsSourceElementCursor();
            }
        }


        /// <summary>
        /// Gets or sets the RotateCameraConditions dependency property.
        /// 
        /// RotateCameraConditions dependency property specifies what mouse and keyboard conditions must be satisfied 
        /// to start rotating the camera when mouse is moved.
        /// </summary>
        public MouseAndKeyboardConditions RotateCameraConditions
        {
            get { return (MouseAndKeyboardConditions)GetValue(RotateCameraConditionsProperty); }
            set { SetValue(RotateCameraConditionsProperty, value); }
        }

        /// <summary>
        /// Using the RotateCameraConditionsProperty you can get or set the RotateCameraConditions dependency property.
        /// 
        /// RotateCameraConditions dependency property specifies what mouse and keyboard conditions must be satisfied 
        /// to start rotating the camera when mouse is moved.
        /// </summary>
        public static readonly DependencyProperty RotateCameraConditionsProperty =
            DependencyProperty.Register("RotateCameraConditions", typeof(MouseAndKeyboardConditions), typeof(MouseCameraController), new FrameworkPropertyMetadata(MouseAndKeyboardConditions.RightMouseButtonPressed, RotateCameraConditionsChanged));

        private static void RotateCameraConditionsChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var mouseController = (MouseCameraController)source;
            if (mouseController.EventsSourceElement != null)
            {
                mouseController.UpdateEventsSourceElementCursor();
            }
        }

        /// <summary>
        /// Gets or sets the MoveCameraConditions dependency property.
        /// 
        /// MoveCameraConditions dependency property specifies what mouse and keyboard conditions must be satisfied 
        /// to start moving the camera when mouse is moved.
        /// </summary>
        public MouseAndKeyboardConditions MoveCameraConditions
        {
            get { return (MouseAndKeyboardConditions)GetValue(MoveCameraConditionsProperty); }
            set { SetValue(MoveCameraConditionsProperty, value); }
        }

        /// <summary>
        /// Using the MoveCameraConditionsProperty you can get or set the MoveCameraConditions dependency property.
        /// 
        /// MoveCameraConditions dependency property specifies what mouse and keyboard conditions must be satisfied 
        /// to start moving the camera when mouse is moved.
        /// </summary>
        public static readonly DependencyProperty MoveCameraConditionsProperty =
            DependencyProperty.Register("MoveCameraConditions", typeof(MouseAndKeyboardConditions), typeof(MouseCameraController), new FrameworkPropertyMetadata(MouseAndKeyboardConditions.RightMouseButtonPressed | MouseAndKeyboardConditions.AltKey, RotateCameraConditionsChanged));


        /// <summary>
        /// Gets or sets the QuickZoomConditions dependency property.
        /// 
        /// By setting this dependency property it is possible to define the conditions for which the camera will be zoomed with the quick zoom. 
        /// By default this property is set to MouseAndKeyboardConditions.Disabled.
        /// </summary>
        public MouseAndKeyboardConditions QuickZoomConditions
        {
            get { return (MouseAndKeyboardConditions)GetValue(QuickZoomConditionsProperty); }
            set { SetValue(QuickZoomConditionsProperty, value); }
        }

        /// <summary>
        /// Using the QuickZoomConditionsProperty you can get or set the QuickZoomConditions dependency property.
        /// 
        /// By setting this dependency property it is possible to define the conditions for which the camera will be zoomed with the quick zoom.
        /// By default this property is set to MouseAndKeyboardConditions.Disabled.
        /// </summary>
        public static readonly DependencyProperty QuickZoomConditionsProperty =
            DependencyProperty.Register("QuickZoomConditions", typeof(MouseAndKeyboardConditions), typeof(MouseCameraController), new FrameworkPropertyMetadata(MouseAndKeyboardConditions.Disabled));


        /// <summary>
        /// Gets or sets the QuickZoomMaxZoomInFactor dependency property.
        /// 
        /// QuickZoomMaxZoomInFactor dependency property defines the maximum camera zoom factor.
        /// This value is used only when quick zoom is performed by conditions that are defined with the QuickZoomConditions dependency property.
        /// 
        /// By default this property is set to 20.0.
        /// </summary>
        public double QuickZoomMaxZoomInFactor
        {
            get { return (double)GetValue(QuickZoomMaxZoomInFactorProperty); }
            set { SetValue(QuickZoomMaxZoomInFactorProperty, value); }
        }

        /// <summary>
        /// Using the QuickZoomMaxZoomInFactorProperty you can get or set the QuickZoomMaxZoomInFactor dependency property.
        /// 
        /// QuickZoomMaxZoomInFactor dependency property defines the maximum camera zoom factor.
        /// This value is used only when quick zoom is performed by conditions that are defined with the QuickZoomConditions dependency property.
        /// 
        /// By default this property is set to 20.0.
        /// </summary>
        public static readonly DependencyProperty QuickZoomMaxZoomInFactorProperty =
            DependencyProperty.Register("QuickZoomMaxZoomInFactor", typeof(double), typeof(MouseCameraController), new FrameworkPropertyMetadata(20.0));


        /// <summary>
        /// Gets or sets the QuickZoomZoomOutFactor dependency property.
        /// 
        /// QuickZoomZoomOutFactor dependency property defines the camera zoom out factor.
        /// This value is used only when quick zoom is performed by conditions that are defined with the QuickZoomConditions dependency property.
        /// 
        /// By default this property is set to 10.0.
        /// </summary>
        public double QuickZoomZoomOutFactor
        {
            get { return (double)GetValue(QuickZoomZoomOutFactorProperty); }
            set { SetValue(QuickZoomZoomOutFactorProperty, value); }
        }

        /// <summary>
        /// Using the QuickZoomZoomOutFactorProperty you can get or set the QuickZoomZoomOutFactor dependency property.
        /// 
        /// QuickZoomZoomOutFactor dependency property defines the camera zoom out factor.
        /// This value is used only when quick zoom is performed by conditions that are defined with the QuickZoomConditions dependency property.
        /// 
        /// By default this property is set to 10.0.
        /// </summary>
        public static readonly DependencyProperty QuickZoomZoomOutFactorProperty =
            DependencyProperty.Register("QuickZoomZoomOutFactor", typeof(double), typeof(MouseCameraController), new FrameworkPropertyMetadata(10.0));


        /// <summary>
        /// Gets or sets the QuickZoomMaxFactorScreenDistance dependency property.
        /// 
        /// QuickZoomMaxFactorScreenDistance dependency property defines the distance (in device independent pixels) in the 
        /// view port where the maximum zooming is reached. 
        /// For example, if we do quick zoom by moving mouse 200 pixels vertically, and at this distance maximum zoom is reached 
        /// - we set this property to 100 and we will get the maximum zoom after 100 pixels.
        /// 
        /// By default this property is set to 200.
        /// </summary>
        public double QuickZoomMaxFactorScreenDistance
        {
            get { return (double)GetValue(QuickZoomMaxFactorScreenDistanceProperty); }
            set { SetValue(QuickZoomMaxFactorScreenDistanceProperty, value); }
        }

        /// <summary>
        /// Using the QuickZoomMaxFactorScreenDistanceProperty you can get or set the QuickZoomMaxFactorScreenDistance dependency property.
        /// 
        /// QuickZoomMaxFactorScreenDistance dependency property defines the distance (in device independent pixels) in the 
        /// view port where the maximum zooming is reached. 
        /// For example, if we do quick zoom by moving mouse 200 pixels vertically, and at this distance maximum zoom is reached 
        /// - we set this property to 100 and we will get the maximum zoom after 100 pixels.
        /// 
        /// By default this property is set to 200.
        /// </summary>
        public static readonly DependencyProperty QuickZoomMaxFactorScreenDistanceProperty =
            DependencyProperty.Register("QuickZoomMaxFactorScreenDistance", typeof(double), typeof(MouseCameraController), new FrameworkPropertyMetadata(200.0));


        /// <summary>
        /// Gets or sets the ShowQuickZoomMarker dependency property.
        /// 
        /// ShowQuickZoomMarker dependency property controls whether the zoom marker is shown in the viewport. 
        /// This is useful when zoom mode is set to CameraZoomMode.CameraRotationCenterPosition because then the zoom marker 
        /// shows the zoom target position.
        /// 
        /// By default this property is set to True.
        /// </summary>
        public bool ShowQuickZoomMarker
        {
            get { return (bool)GetValue(ShowQuickZoomMarkerProperty); }
            set { SetValue(ShowQuickZoomMarkerProperty, value); }
        }

        /// <summary>
        /// Using the ShowQuickZoomMarkerProperty you can get or set the ShowQuickZoomMarker dependency property.
        /// 
        /// ShowQuickZoomMarker dependency property controls whether the zoom marker is shown in the viewport. 
        /// This is useful when zoom mode is set to CameraZoomMode.CameraRotationCenterPosition because then the zoom marker 
        /// shows the zoom target position.
        /// 
        /// By default this property is set to True.
        /// </summary>
        public static readonly DependencyProperty ShowQuickZoomMarkerProperty =
            DependencyProperty.Register("ShowQuickZoomMarker", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the UseMousePositionForMovementSpeed dependency property.
        /// 
        /// UseMousePositionForMovementSpeed dependency property controls whether the distance of the 3D position under the mouse 
        /// from the camera's position is used to calculate the camera's movement speed. 
        /// </summary>
        public bool UseMousePositionForMovementSpeed
        {
            get { return (bool)GetValue(UseMousePositionForMovementSpeedProperty); }
            set { SetValue(UseMousePositionForMovementSpeedProperty, value); }
        }

        /// <summary>
        /// Using the UseMousePositionForMovementSpeedProperty you can get or set the UseMousePositionForMovementSpeed dependency property.
        /// 
        /// UseMousePositionForMovementSpeed dependency property controls whether the distance of the 3D position under the mouse 
        /// from the camera's position is used to calculate the camera's movement speed. 
        /// </summary>
        public static readonly DependencyProperty UseMousePositionForMovementSpeedProperty =
            DependencyProperty.Register("UseMousePositionForMovementSpeed", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the RotationInertiaRatio dependency property.
        /// 
        /// RotationInertiaRatio dependency property Defines the ratio of the rotation inertia when camera rotation is stopped. 
        /// When rotating the camera it keeps rotating for some more to simulate something like inertia. The bigger this value is, 
        /// the longer the camera will rotate after rotation is stopped. When it is set to 0, then the camera will immediatelly stop.
        /// 
        /// By default this property is set to 1, but it can be changed to a value larger of smaller than this value. To disable inertia set this value to 0.
        /// 
        /// RotationEasingFunction dependency property is used to control the animation.
        /// </summary>
        public double RotationInertiaRatio
        {
            get { return rotationInertiaRatio; }
            set { rotationInertiaRatio = value; }
        }

        /// <summary>
        /// Gets or sets the RotationEasingFunction dependency property.
        /// 
        /// RotationEasingFunction dependency property defines the Easing Function when RotationInertiaRatio is not 0. 
        /// When camera is rotated, it can continue rotate for an additional time. 
        /// This behaviour is called inertia and is calculated from recently recorded mouse movements.
        /// 
        /// By default this property is set to CubicEaseOut.
        /// 
        /// By setting the RotationEasingFunction you can control the quality of the animation.
        /// 
        /// Warning 1: When defining a custom RotationEasingFunction the function will be called intensively when RotationInertiaRatio is not 0. 
        /// The function code needs to optimized as much as possible.
        /// </summary>
        public BaseCamera.EasingFunctionDelegate RotationEasingFunction
        {
            get { return rotationEasingFunction; }
            set { rotationEasingFunction = value; }
        }

        /// <summary>
        /// Gets or sets the IsCameraAnimationStoppedOnUserAction dependency property.
        /// 
        /// IsCameraAnimationStoppedOnUserAction dependency property controls whether the running camera animation is stopped 
        /// when user starts moving the camera by the mouse.
        /// 
        /// IsCameraAnimationStoppedOnUserAction has default value of True.
        /// </summary>
        public bool IsCameraAnimationStoppedOnUserAction
        {
            get { return isCameraAnimationStoppedOnUserAction; }
            set { isCameraAnimationStoppedOnUserAction = value; }
        }


        /// <summary>
        /// Gets or sets the MoveOnlyHorizontally dependency property.
        /// 
        /// MoveOnlyHorizontally dependency property specifies whether the camera is moved only horizontally when it is moved with mouse or touch.
        /// By default this property is set to false.
        /// </summary>
        public bool MoveOnlyHorizontally
        {
            get { return (bool)GetValue(MoveOnlyHorizontallyProperty); }
            set { SetValue(MoveOnlyHorizontallyProperty, value); }
        }

        /// <summary>
        /// Using the MoveOnlyHorizontallyProperty you can get or set the MoveOnlyHorizontally dependency property.
        /// 
        /// MoveOnlyHorizontally dependency property specifies whether the camera is moved only horizontally when it is moved with mouse or touch.
        /// By default this property is set to false.
        /// </summary>
        public static readonly DependencyProperty MoveOnlyHorizontallyProperty =
            DependencyProperty.Register("MoveOnlyHorizontally", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(false));


        /// <summary>
        /// Gets or sets the IsXMovementEnabled dependency property.
        /// 
        /// IsXMovementEnabled dependency property controls whether horizontal (x) movement is enabled.
        /// </summary>
        public bool IsXMovementEnabled
        {
            get { return (bool)GetValue(IsXMovementEnabledProperty); }
            set { SetValue(IsXMovementEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsXMovementEnabledProperty you can get or set the IsXMovementEnabled dependency property.
        /// 
        /// IsXMovementEnabled dependency property controls whether horizontal (x) movement is enabled.
        /// </summary>
        public static readonly DependencyProperty IsXMovementEnabledProperty =
            DependencyProperty.Register("IsXMovementEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the IsYMovementEnabled dependency property.
        /// 
        /// IsYMovementEnabled dependency property controls whether vertical (y) movement is enabled.
        /// </summary>
        public bool IsYMovementEnabled
        {
            get { return (bool)GetValue(IsYMovementEnabledProperty); }
            set { SetValue(IsYMovementEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsYMovementEnabledProperty you can get or set the IsYMovementEnabled dependency property.
        /// 
        /// IsYMovementEnabled dependency property controls whether vertical (y) movement is enabled.
        /// </summary>
        public static readonly DependencyProperty IsYMovementEnabledProperty =
            DependencyProperty.Register("IsYMovementEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the IsHeadingRotationEnabled dependency property.
        /// 
        /// Heading rotation is horizontal mouse movement.
        /// 
        /// IsHeadingRotationEnabled dependency property controls whether horizontal (heading angle) rotation is enabled.
        /// By default this property is set to true.
        /// </summary>
        public bool IsHeadingRotationEnabled
        {
            get { return (bool)GetValue(IsHeadingRotationEnabledProperty); }
            set { SetValue(IsHeadingRotationEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsHeadingRotationEnabledProperty you can get or set the IsHeadingRotationEnabled dependency property.
        /// 
        /// Heading rotation is horizontal mouse movement.
        /// 
        /// IsHeadingRotationEnabled dependency property controls whether horizontal (heading angle) rotation is enabled.
        /// By default this property is set to true.
        /// </summary>
        public static readonly DependencyProperty IsHeadingRotationEnabledProperty =
            DependencyProperty.Register("IsHeadingRotationEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the IsAttitudeRotationEnabled dependency property.
        /// 
        /// Attitude rotation is vertical rotation.
        /// 
        /// IsAttitudeRotationEnabled dependency property controls whether vertical (attitude rotation) is enabled.
        /// By default this property is set to true
        /// </summary>
        public bool IsAttitudeRotationEnabled
        {
            get { return (bool)GetValue(IsAttitudeRotationEnabledProperty); }
            set { SetValue(IsAttitudeRotationEnabledProperty, value); }
        }

        /// <summary>
        /// Using the IsAttitudeRotationEnabledProperty you can get or set the IsAttitudeRotationEnabled dependency property.
        /// 
        /// Attitude rotation is vertical rotation.
        /// 
        /// IsAttitudeRotationEnabled dependency property controls whether vertical (attitude rotation) is enabled.
        /// By default this property is set to true
        /// </summary>
        public static readonly DependencyProperty IsAttitudeRotationEnabledProperty =
            DependencyProperty.Register("IsAttitudeRotationEnabled", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Gets or sets the MouseMoveThreshold dependency property.
        /// 
        /// If MouseMoveThreshold is defined, then mouse-triggered camera rotation, movement, or quick zoom will only start 
        /// when the mouse is moved by at least the specified number of units. This is useful for preventing camera movement or quick zoom 
        /// when a right-click is performed and a mouse motion event is triggered immediately after the mouse button is clicked down.
        /// 
        /// Note that camera rotations with touch are not affected by this property.
        /// </summary>
        public double MouseMoveThreshold
        {
            get { return (double)GetValue(MouseMoveThresholdProperty); }
            set { SetValue(MouseMoveThresholdProperty, value); }
        }

        /// <summary>
        /// Using the MouseMoveThresholdProperty you can get or set the MouseMoveThreshold dependency property.
        /// 
        /// If MouseMoveThreshold is defined, then mouse-triggered camera rotation, movement, or quick zoom will only start 
        /// when the mouse is moved by at least the specified number of units. This is useful for preventing camera movement or quick zoom 
        /// when a right-click is performed and a mouse motion event is triggered immediately after the mouse button is clicked down.
        /// 
        /// Note that camera rotations with touch are not affected by this property.
        /// </summary>
        public static readonly DependencyProperty MouseMoveThresholdProperty =
            DependencyProperty.Register("MouseMoveThreshold", typeof(double), typeof(MouseCameraController), new FrameworkPropertyMetadata((double) 0, FrameworkPropertyMetadataOptions.None));


        /// <summary>
        /// Gets or sets the ShowRotationCenterMarker dependency property.
        /// 
        /// ShowRotationCenterMarker dependency property controls whether a marker that represents the 3D position 
        /// of the camera's rotation center is shown when mouse movement casues camera rotation.
        /// 
        /// By default this property is set to false.
        /// 
        /// If this property is set to True, then CameraTargetPositionAdorner is shown. This adorner can be changed by modifying 
        /// RotationCenterAdorner property.
        /// </summary>
        public bool ShowRotationCenterMarker
        {
            get { return (bool)GetValue(ShowRotationCenterMarkerProperty); }
            set { SetValue(ShowRotationCenterMarkerProperty, value); }
        }

        /// <summary>
        /// Using the ShowRotationCenterMarker you can get or set the ShowRotationCenterMarker dependency property.
        /// 
        /// ShowRotationCenterMarker dependency property controls whether a marker that represents the 3D position 
        /// of the camera's rotation center is shown when mouse movement casues camera rotation.
        /// 
        /// By default this property is set to false.
        /// 
        /// If this property is set to True, then CameraTargetPositionAdorner is shown. This adorner can be changed by modifying 
        /// RotationCenterAdorner property.
        /// </summary>
        public static readonly DependencyProperty ShowRotationCenterMarkerProperty =
            DependencyProperty.Register("ShowRotationCenterMarker", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(false));


        /// <summary>
        /// Gets or sets the RotationCenterAdorner dependency property.
        /// 
        /// RotationCenterAdorner dependency property defines the adorner that is used for rotation position visualization. 
        /// It is shown when ShowRotationCenterMarker is true but only when camera is rotating. 
        /// The adorner is created when it is shown for the first time.
        /// </summary>
        public CameraTargetPositionAdorner RotationCenterAdorner
        {
            get { return (CameraTargetPositionAdorner)GetValue(RotationCenterAdornerProperty); }
            set { SetValue(RotationCenterAdornerProperty, value); }
        }

        /// <summary>
        /// Using the RotationCenterAdornerProperty you can get or set the RotationCenterAdorner dependency property.
        /// 
        /// RotationCenterAdorner dependency property defines the adorner that is used for rotation position visualization. 
        /// It is shown when ShowRotationCenterMarker is true but only when camera is rotating. 
        /// The adorner is created when it is shown for the first time.
        /// </summary>
        public static readonly DependencyProperty RotationCenterAdornerProperty =
            DependencyProperty.Register("RotationCenterAdorner", typeof(CameraTargetPositionAdorner), typeof(MouseCameraController));


        /// <summary>
        /// Gets or sets the RotateAroundMousePosition dependency property.
        /// 
        /// RotateAroundMousePosition dependency property controls whether the camera should rotate around the rotation center in the 
        /// camera (set to false) or around the 3D position that is under the mouse (set to True). 
        /// 
        /// By default this property is set to false.
        /// </summary>
        public bool RotateAroundMousePosition
        {
            get { return (bool)GetValue(RotateAroundMousePositionProperty); }
            set { SetValue(RotateAroundMousePositionProperty, value); }
        }

        /// <summary>
        /// Using the RotateAroundMousePositionProperty you can get or set the RotateAroundMousePosition dependency property.
        /// 
        /// RotateAroundMousePosition dependency property controls whether the camera should rotate around the rotation center in the 
        /// camera (set to false) or around the 3D position that is under the mouse (set to True). 
        /// 
        /// By default this property is set to false.
        /// </summary>
        public static readonly DependencyProperty RotateAroundMousePositionProperty =
            DependencyProperty.Register("RotateAroundMousePosition", typeof(bool), typeof(MouseCameraController), new FrameworkPropertyMetadata(false));


        /// <summary>
        /// Gets or sets the ZoomMode dependency property.
        /// 
        /// ZoomMode dependency property controls where is the center of the mouse zoom. Possible values are: 
        /// Viewport3DCenter, CameraRotationCenterPosition and MousePosition. 
        /// By default Viewport3DCenter is used - it means that zoom in and zoom out are towards the  center of the viewport. 
        /// When this property is set to CameraRotationCenterPosition the zoom will be performed towards the camera's rotation center position.
        /// When this property is set to MousePosition, the mouse class tries to find a 3D object under the mouse pointer when 
        /// mouse wheel zoom is started. If it finds it, it sets the center of the zoom to the position on the object. 
        /// When no object is found under the mouse, the zoom is done towards the position on the mouse ray 
        /// that is at the distance of the camera's target position.
        /// </summary>
        public CameraZoomMode ZoomMode
        {
            get { return (CameraZoomMode)GetValue(ZoomModeProperty); }
            set { SetValue(ZoomModeProperty, value); }
        }

        /// <summary>
        /// Using the ZoomModeProperty you can get or set the ZoomMode dependency property.
        /// 
        /// ZoomMode dependency property controls where is the center of the mouse zoom. Possible values are: 
        /// Viewport3DCenter, CameraRotationCenterPosition and MousePosition. 
        /// By default Viewport3DCenter is used - it means that zoom in and zoom out are towards the  center of the viewport. 
        /// When this property is set to CameraRotationCenterPosition the zoom will be performed towards the camera's rotation center position.
        /// When this property is set to MousePosition, the mouse class tries to find a 3D object under the mouse pointer when 
        /// mouse wheel zoom is started. If it finds it, it sets the center of the zoom to the position on the object. 
        /// When no object is found under the mouse, the zoom is done towards the position on the mouse ray 
        /// that is at the distance of the camera's target position.
        /// </summary>
        public static readonly DependencyProperty ZoomModeProperty =
            DependencyProperty.Register("ZoomMode", typeof(CameraZoomMode), typeof(MouseCameraController), new FrameworkPropertyMetadata(CameraZoomMode.Viewport3DCenter));


        /// <summary>
        /// Gets or sets the MouseWheelDistanceChangeFactor dependency property.
        /// 
        /// MouseWheelDistanceChangeFactor dependency property defines the factor for the camera's change distance when mouse wheel is rotated 
        /// by one notch. Camera will be moved towards the camera's target or look LookDirection (or backwards) by this factor.
        /// 
        /// For example, when MouseWheelDistanceChangeFactor is set to 1.05, camera distance will change by 5 percent per mouse wheel notch.
        /// 
        /// The default value is 1.05.
        /// </summary>
        public double MouseWheelDistanceChangeFactor
        {
            get { return (double)GetValue(MouseWheelDistanceChangeFactorProperty); }
            set { SetValue(MouseWheelDistanceChangeFactorProperty, value); }
        }

        /// <summary>
        /// Using the MouseWheelDistanceChangeFactorProperty you can get or set the MouseWheelDistanceChangeFactor dependency property.
        /// 
        /// MouseWheelDistanceChangeFactor dependency property defines the factor for the camera's change distance when mouse wheel is rotated 
        /// by one notch. Camera will be moved towards the camera's target or look LookDirection (or backwards) by this factor.
        /// 
        /// For example, when MouseWheelDistanceChangeFactor is set to 1.05, camera distance will change by 5 percent per mouse wheel notch.
        /// 
        /// The default value is 1.05.
        /// </summary>
        public static readonly DependencyProperty MouseWheelDistanceChangeFactorProperty =
            DependencyProperty.Register("MouseWheelDistanceChangeFactor", typeof(double), typeof(MouseCameraController), new FrameworkPropertyMetadata(1.05));


        /// <summary>
        /// Occurs when camera rotation is started (by user action - mouse or touch)
        /// </summary>
        public event EventHandler CameraRotateStarted;

        /// <summary>
        /// Occurs when camera rotation is stopped (by user action - mouse or touch)
        /// </summary>
        public event EventHandler CameraRotateEnded;

        /// <summary>
        /// Occurs when camera movement is started (by user action - mouse or touch)
        /// </summary>
        public event EventHandler CameraMoveStarted;

        /// <summary>
        /// Occurs when camera movement is stopped (by user action - mouse or touch)
        /// </summary>
        public event EventHandler CameraMoveEnded;

        /// <summary>
        /// Occurs when camera is started to be zoomed by the quick zoom
        /// </summary>
        public event EventHandler CameraQuickZoomStarted;

        /// <summary>
        /// Occurs when camera is stopped to be zoomed by the quick zoom
        /// </summary>
        public event EventHandler CameraQuickZoomEnded;


        /// <summary>
        /// Constructor
        /// </summary>
        public MouseCameraController()
        {
            RotationInertiaRatio = 1.0;
            RotationEasingFunction = CubicEaseOut;

            _lastZoomMousePosition = new Point(-9999, -9999);

            IsCameraAnimationStoppedOnUserAction = true;

            this.Loaded += OnControlLoaded;
            this.Unloaded += OnControlUnloaded;
            this.IsEnabledChanged += OnControlIsEnabledChanged;

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                this.VerticalAlignment = VerticalAlignment.Top;
                this.HorizontalAlignment = HorizontalAlignment.Left;
                this.Width = 0;
                this.Height = 0;
            }

            RotationCursor = Cursors.SizeAll;
            QuickZoomCursor = Cursors.ScrollNS;

            this.IsHitTestVisible = false;
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            UpdateDxViewportView();

            if (EventsSourceElement == null && TargetCamera != null && TargetCamera.TargetViewport3D != null)
            {
                if (!string.IsNullOrEmpty(EventsSourceElementName))
                    EventsSourceElement = ViewFinder.FindNamedElement<FrameworkElement>(this, EventsSourceElementName, 3, 4);

                if (EventsSourceElement == null)
                {
                    if (_dxViewportView != null)
                        EventsSourceElement = _dxViewportView;
                    else
                        EventsSourceElement = TargetCamera.TargetViewport3D;
                }
            }
            else if (_isUnloaded && EventsSourceElement != null)
            {
                SubscribeEvents(EventsSourceElement);
            }

            _isUnloaded = false;

            UpdateEventsSourceElementCursor();

            if (!DesignerProperties.GetIsInDesignMode(this))
                LicenseChecker.Instance.CheckLicense();
        }

        private void OnControlUnloaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeEvents();
            _isUnloaded = true;
        }

        /// <summary>
        /// Changes the camera distance by multiplying the current distance with the changeFactor.
        /// </summary>
        /// <param name="changeFactor">factor that is used to multiply the current camera distance</param>
        /// <param name="zoomToRotationCenterPosition">when true the camera is zoomed towards the rotation center position (if it is defined)</param>
        public void ChangeCameraDistance(double changeFactor, bool zoomToRotationCenterPosition = true)
        {
            UpdateCameraDistance(changeFactor, 0, 0, true, zoomToRotationCenterPosition);
        }

        private bool TryGetCameraDistance(out double distance)
        {
            var targetCamera = TargetCamera;
            if (targetCamera == null)
            {
                distance = 0;
                return false;
            }

            var targetPositionCamera = targetCamera as BaseTargetPositionCamera;
            if (targetPositionCamera != null)
            {
                distance = targetPositionCamera.Distance;
                return true;
            }

            var freeCamera = targetCamera as FreeCamera;
            if (freeCamera != null)
            {
                distance = (freeCamera.TargetPosition - freeCamera.CameraPosition).Length;
                return true;
            }

            distance = 0;
            return false;
        }

        private void UpdateCameraDistance(double distanceFactor, double newDistance, double newCameraWidth, bool useDistanceFactor, bool zoomToRotationCenterPosition)
        {
            var targetCamera = TargetCamera;
            if (targetCamera == null)
                return;

            var targetPositionCamera = targetCamera as BaseTargetPositionCamera;
            bool isOrthographicCamera = targetCamera.CameraType == BaseCamera.CameraTypes.OrthographicCamera;

            double maxCameraDistance = MaxCameraDistance;
            bool isMaxDistanceSet = !double.IsNaN(maxCameraDistance) && !double.IsInfinity(maxCameraDistance);

            if (targetPositionCamera != null)
            {
                bool isDistanceChanged = false;

                if (zoomToRotationCenterPosition)
                {
                    var rotationCenterCamera = targetCamera as TargetPositionCamera;
                    if (rotationCenterCamera != null)
                    {
                        var rotationCenterPosition = rotationCenterCamera.RotationCenterPosition;
                        if (rotationCenterPosition.HasValue)
                        {
                            var rotationCenter = rotationCenterPosition.Value;
                            var offset = rotationCenterCamera.Offset;
                            var targetPosition = rotationCenterCamera.TargetPosition + offset;
                            var cameraPosition = rotationCenterCamera.GetCameraPosition();
                            var lookDirection = targetPosition - cameraPosition;

                            if (isMaxDistanceSet)
                            {
                                if (useDistanceFactor)
                                {
                                    double currentDistance = lookDirection.Length;
                                    if (currentDistance * distanceFactor > maxCameraDistance)
                                        distanceFactor = maxCameraDistance / currentDistance;
                                }
                                else if (newDistance > maxCameraDistance)
                                {
                                    newDistance = maxCameraDistance;
                                }
                            }

                            lookDirection.Normalize();

                            var directionToCenter = rotationCenter - cameraPosition;

                            if (useDistanceFactor)
                            {
                                directionToCenter *= 1.0 - distanceFactor;
                                cameraPosition += directionToCenter;
                            }
                            else
                            {
                                directionToCenter.Normalize();
                                cameraPosition = rotationCenter - directionToCenter * newDistance;
                            }

                            if (useDistanceFactor)
                            {
                                if (isOrthographicCamera)
                                {
                                    newDistance = rotationCenterCamera.Distance * distanceFactor;
                                    if (isMaxDistanceSet && newDistance > maxCameraDistance)
                                        newDistance = maxCameraDistance;
                                }
                                else
                                {
                                    newDistance = (rotationCenter - cameraPosition).Length;
                                }
                            }

                            targetPosition = cameraPosition + lookDirection * newDistance;

                            this.BeginInit();

                            rotationCenterCamera.TargetPosition = targetPosition - offset;
                            rotationCenterCamera.Distance = newDistance;

                            if (!isOrthographicCamera)
                                rotationCenterCamera.CameraWidth = newDistance;

                            this.EndInit();

                            isDistanceChanged = true;
                        }
                    }
                }

                if (!isDistanceChanged && !isOrthographicCamera)
                {
                    if (useDistanceFactor)
                        newDistance = targetPositionCamera.Distance * distanceFactor;

                    if (isMaxDistanceSet && newDistance > maxCameraDistance)
                        newDistance = maxCameraDistance;

                    targetPositionCamera.Distance = newDistance;
                }
            }
            else
            {
                var firstPersonCamera = targetCamera as FirstPersonCamera;
                if (firstPersonCamera != null)
                {
                    double moveDistance = ViewportMath.GetPixelScale(targetCamera, null);
                    moveDistance *= 20;

                    if (distanceFactor > 1)
                        firstPersonCamera.MoveBackward(moveDistance);
                    else
                        firstPersonCamera.MoveForward(moveDistance);
                }
                else
                {
                    var freeCamera = targetCamera as FreeCamera;
                    if (freeCamera != null)
                    {
                        var offset = freeCamera.Offset;
                        var targetPosition = freeCamera.TargetPosition + offset;
                        var cameraPosition = freeCamera.CameraPosition + offset;

                        if (isMaxDistanceSet)
                        {
                            if (useDistanceFactor)
                            {
                                double currentDistance = (targetPosition - cameraPosition).Length;
                                if (currentDistance * distanceFactor > maxCameraDistance)
                                    distanceFactor = maxCameraDistance / currentDistance;
                            }
                            else if (newDistance > maxCameraDistance)
                            {
                                newDistance = maxCameraDistance;
                            }
                        }

                        bool isDistanceChanged = false;

                        if (zoomToRotationCenterPosition)
                        {
                            var rotationCenterPosition = freeCamera.RotationCenterPosition;
                            if (rotationCenterPosition.HasValue)
                            {
                                var lookDirection = targetPosition - cameraPosition;
                                lookDirection.Normalize();

                                var rotationCenter = rotationCenterPosition.Value;
                                var directionToCenter = rotationCenter - cameraPosition;

                                if (useDistanceFactor)
                                {
                                    directionToCenter *= 1.0 - distanceFactor;
                                    cameraPosition += directionToCenter;
                                }
                                else
                                {
                                    directionToCenter.Normalize();
                                    cameraPosition = rotationCenter - directionToCenter * newDistance;
                                }

                                if (useDistanceFactor)
                                    newDistance = (rotationCenter - cameraPosition).Length;

                                targetPosition = cameraPosition + lookDirection * newDistance;

                                this.BeginInit();

                                freeCamera.CameraPosition = cameraPosition - offset;
                                freeCamera.TargetPosition = targetPosition - offset;

                                this.EndInit();

                                isDistanceChanged = true;
                            }
                        }

                        if (!isDistanceChanged)
                        {
                            var lookDirection = targetPosition - cameraPosition;
                            Point3D newCameraPosition;

                            if (useDistanceFactor)
                            {
                                newCameraPosition = targetPosition - lookDirection * distanceFactor;
                            }
                            else
                            {
                                lookDirection.Normalize();
                                newCameraPosition = targetPosition - lookDirection * newDistance;
                            }

                            freeCamera.CameraPosition = newCameraPosition - offset;
                        }
                    }
                }
            }

            if (isOrthographicCamera)
            {
                if (useDistanceFactor)
                    newCameraWidth = targetCamera.CameraWidth * distanceFactor;

                if (isMaxDistanceSet && newCameraWidth > maxCameraDistance)
                    newCameraWidth = maxCameraDistance;

                targetCamera.CameraWidth = newCameraWidth;

                var orthographicTargetCamera = targetCamera as TargetPositionCamera;
                if (orthographicTargetCamera != null)
                {
                    newDistance = newCameraWidth / Math.Tan(targetCamera.FieldOfView * Math.PI / 180.0);

                    if (isMaxDistanceSet && newDistance > maxCameraDistance)
                        newDistance = maxCameraDistance;

                    orthographicTargetCamera.Distance = newDistance;
                }
            }

            if (IsCameraAnimationStoppedOnUserAction && TargetCamera != null && TargetCamera.animationController != null && TargetCamera.animationController.IsAnimationStarted)
                TargetCamera.animationController.StopAnimation();
        }

        /// <summary>
        /// Processes the mouse move and returns true when the mouse move was used to rotate, move or zoom the camera.
        /// </summary>
        protected virtual bool ProcessMouseMove(double mouseDx, double mouseDy, MouseEventArgs mouseEventArgs)
        {
            var mousePosition = GetMousePosition(mouseEventArgs);

            return ProcessMouseMove(mouseDx, mouseDy, mousePosition,
                                    Mouse.LeftButton == MouseButtonState.Pressed,
                                    Mouse.MiddleButton == MouseButtonState.Pressed,
                                    Mouse.RightButton == MouseButtonState.Pressed,
                                    Keyboard.Modifiers);
        }

        /// <summary>
        /// Processes the mouse move and returns true when the mouse move was used to rotate, move or zoom the camera.
        /// </summary>
        protected virtual bool ProcessMouseMove(double mouseDx, double mouseDy, Point mousePosition, bool isLeftButtonPressed, bool isMiddleButtonPressed, bool isRightButtonPressed, ModifierKeys keyboardModifiers)
        {
            bool isProcessed = false;

            bool isRotateCondition = IsConditionTrue(RotateCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers);
            bool isMoveCondition = IsConditionTrue(MoveCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers);
            bool isQuickZoomCondition = IsConditionTrue(QuickZoomConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers);

            if (!isRotateCondition && _isRotating)
                EndRotation();

            if (!isMoveCondition && _isMoving)
            {
                OnCameraMoveEnded();
                _isMoving = false;
            }

            if (!isQuickZoomCondition && _isQuickZooming)
                EndQuickZoom();

            if (isRotateCondition)
            {
                if (!_isRotating)
                    BeginRotation(mousePosition, true);

                RotateCamera(mouseDx, mouseDy);
                isProcessed = true;
            }

            if (isMoveCondition)
            {
                if (!_isMoving)
                {
                    _isMoving = true;
                    SetMovementCursor(true);
                    UpdateMovementDistance(mousePosition);
                    OnCameraMoveStarted();
                }

                MoveCamera(mouseDx, mouseDy);
                isProcessed = true;
            }

            if (isQuickZoomCondition)
            {
                if (!_isQuickZooming)
                    BeginQuickZoom(mousePosition, true);

                QuickZoomCamera(_quickZoomStartMousePosition, mousePosition);
                isProcessed = true;
            }

            return isProcessed;
        }

        /// <summary>
        /// Starts the camera rotation from the specified mouse position.
        /// </summary>
        public void StartCameraRotation(Point mousePosition)
        {
            bool isCursorSaved = _isRotating || _isMoving || _isQuickZooming;
            BeginRotation(mousePosition, isCursorSaved);
        }

        /// <summary>
        /// Starts the camera movement.
        /// </summary>
        public void StartCameraMovement()
        {
            bool isCursorSaved = _isRotating || _isMoving || _isQuickZooming;
            SetMovementCursor(isCursorSaved);
        }

        /// <summary>
        /// Starts the camera quick zoom from the specified mouse position.
        /// </summary>
        public void StartCameraQuickZoom(Point mousePosition)
        {
            bool isCursorSaved = _isRotating || _isMoving || _isQuickZooming;
            BeginQuickZoom(mousePosition, isCursorSaved);
        }

        /// <summary>
        /// Stops the current mouse processing.
        /// </summary>
        public void StopCurrentMouseProcessing()
        {
            _isMouseProcessingStarted = true;
            EndMouseProcessing();
        }

        private void SetMovementCursor(bool isCursorSaved)
        {
            if (EventsSourceElement != null)
            {
                if (!isCursorSaved)
                    _savedCursor = EventsSourceElement.Cursor;

                EventsSourceElement.Cursor = MovementCursor;
            }
        }

        private void BeginRotation(Point mousePosition, bool isCursorSaved)
        {
            _isRotating = true;

            if (RotateAroundMousePosition)
            {
                if (!UpdateRotationCenterFromMousePosition(mousePosition, false))
                    throw new NotSupportedException(StringResources.Lookup("", 63583));
            }

            OnCameraRotateStarted();

            if (!double.IsNaN(mousePosition.X))
                ShowRotationCenterMarkerAdorner(mousePosition);

            if (EventsSourceElement != null)
            {
                if (!isCursorSaved)
                    _savedCursor = EventsSourceElement.Cursor;

                EventsSourceElement.Cursor = RotationCursor;
            }
        }

        private void EndRotation()
        {
            _isRotating = false;
            HideRotationAdorner();
            OnCameraRotateEnded();
        }

        private void BeginQuickZoom(Point mousePosition, bool isCursorSaved)
        {
            var targetCamera = TargetCamera;
            if (targetCamera == null)
                return;

            _isQuickZooming = true;
            _quickZoomStartMousePosition = mousePosition;

            var zoomMode = ZoomMode;
            bool isDistanceSet = false;

            if (zoomMode == CameraZoomMode.MousePosition)
            {
                if (EventsSourceElement != null)
                {
                    _rememberedRotationCenterPosition = GetRotationCenterPosition();

                    if (!UpdateRotationCenterFromMousePosition(mousePosition, true))
                        throw new NotSupportedException(StringResources.Lookup("", 62190));

                    _isRotationCenterRemembered = true;

                    if (_lastRotationCenterPosition.HasValue)
                    {
                        _quickZoomStartDistance = (targetCamera.GetCameraPosition() - _lastRotationCenterPosition.Value).Length;
                        isDistanceSet = true;
                    }
                }
            }
            else if (zoomMode == CameraZoomMode.CameraRotationCenterPosition)
            {
                var rotationCenterPosition = GetRotationCenterPosition();
                if (rotationCenterPosition.HasValue)
                {
                    _quickZoomStartDistance = (targetCamera.GetCameraPosition() - rotationCenterPosition.Value).Length;
                    isDistanceSet = true;

                    _isRotationCenterRemembered = false;
                    _rememberedRotationCenterPosition = null;
                }
            }

            if (!isDistanceSet)
            {
                _isRotationCenterRemembered = false;
                _rememberedRotationCenterPosition = null;

                if (!TryGetCameraDistance(out _quickZoomStartDistance))
                {
                    _isQuickZooming = false;
                    return;
                }
            }

            _quickZoomStartCameraWidth = targetCamera.CameraWidth;

            ShowQuickZoomAdorner(zoomMode, mousePosition);

            OnCameraQuickZoomStarted();

            if (EventsSourceElement != null)
            {
                if (!isCursorSaved)
                    _savedCursor = EventsSourceElement.Cursor;

                EventsSourceElement.Cursor = QuickZoomCursor;
            }
        }

        private void EndQuickZoom()
        {
            _isQuickZooming = false;
            HideRotationAdorner();
            OnCameraQuickZoomEnded();
        }

        private bool IsConditionTrue(MouseAndKeyboardConditions conditions, bool isLeftButtonPressed, bool isMiddleButtonPressed, bool isRightButtonPressed, ModifierKeys keyboardModifiers)
        {
            bool isTrue = IsMouseButtonsConditionTrue(conditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);

            if (isTrue)
                isTrue = IsKeyboardConditionTrue(conditions, keyboardModifiers);

            return isTrue;
        }

        /// <summary>
        /// Returns true when the pressed mouse buttons match the mouse buttons in the conditions.
        /// </summary>
        protected virtual bool IsMouseButtonsConditionTrue(MouseAndKeyboardConditions conditions, bool isLeftButtonPressed, bool isMiddleButtonPressed, bool isRightButtonPressed)
        {
            if (conditions == MouseAndKeyboardConditions.Disabled)
                return false;

            return ((conditions & MouseAndKeyboardConditions.LeftMouseButtonPressed) != 0) == isLeftButtonPressed &&
                   ((conditions & MouseAndKeyboardConditions.RightMouseButtonPressed) != 0) == isRightButtonPressed &&
                   ((conditions & MouseAndKeyboardConditions.MiddleMouseButtonPressed) != 0) == isMiddleButtonPressed;
        }

        /// <summary>
        /// Returns true when the pressed keyboard modifier keys match the keys in the conditions.
        /// </summary>
        protected virtual bool IsKeyboardConditionTrue(MouseAndKeyboardConditions conditions, ModifierKeys keyboardModifiers)
        {
            if (conditions == MouseAndKeyboardConditions.Disabled)
                return false;

            return ((conditions & MouseAndKeyboardConditions.ShiftKey) != 0) == ((keyboardModifiers & ModifierKeys.Shift) != 0) &&
                   ((conditions & MouseAndKeyboardConditions.ControlKey) != 0) == ((keyboardModifiers & ModifierKeys.Control) != 0) &&
                   ((conditions & MouseAndKeyboardConditions.AltKey) != 0) == ((keyboardModifiers & ModifierKeys.Alt) != 0);
        }

        /// <summary>
        /// Returns the size of the EventsSourceElement or Size.Empty when EventsSourceElement is not set.
        /// </summary>
        protected virtual Size GetEventsSourceElementSize()
        {
            if (EventsSourceElement == null)
                return Size.Empty;

            return new Size(EventsSourceElement.ActualWidth, EventsSourceElement.ActualHeight);
        }

        /// <summary>
        /// Rotates the camera based on the mouse movement.
        /// </summary>
        public virtual void RotateCamera(double mouseDx, double mouseDy)
        {
            if (!IsHeadingRotationEnabled)
                mouseDx = 0;

            if (!IsAttitudeRotationEnabled)
                mouseDy = 0;

            double headingChange, attitudeChange;

            var eventsSourceElementSize = GetEventsSourceElementSize();

            if (EventsSourceElement == null || MathUtils.IsZero(eventsSourceElementSize.Width) || double.IsNaN(eventsSourceElementSize.Width))
            {
                headingChange = -mouseDx;
                attitudeChange = mouseDy;
            }
            else
            {
                headingChange = -mouseDx / eventsSourceElementSize.Width * EventsSourceElementRotationChange;
                attitudeChange = mouseDy / eventsSourceElementSize.Height * EventsSourceElementRotationChange;
            }

            if (IsXAxisInverted)
                headingChange = -headingChange;

            if (IsYAxisInverted)
                attitudeChange = -attitudeChange;

            if (_invertHeadingAngle)
                headingChange = -headingChange;

            TargetCamera.RotateCamera(headingChange, attitudeChange);

            AddMouseSample(headingChange, attitudeChange);
        }

        /// <summary>
        /// Moves the camera based on the mouse movement.
        /// </summary>
        public virtual void MoveCamera(double mouseDx, double mouseDy)
        {
            var targetCamera = TargetCamera;
            if (targetCamera == null)
                return;

            if (!IsXMovementEnabled)
                mouseDx = 0;

            if (!IsYMovementEnabled)
                mouseDy = 0;

            if (targetCamera.TargetViewport3D != null && targetCamera.TargetViewport3D.Camera is ProjectionCamera)
            {
                var projectionCamera = (ProjectionCamera)targetCamera.TargetViewport3D.Camera;

                double pixelScale = ViewportMath.GetPixelScale(targetCamera, _movementDistance);

                if (pixelScale > 0)
                {
                    Vector3D moveVector;

                    if (MoveOnlyHorizontally)
                        moveVector = ViewportMath.GetHorizontalMoveVector(mouseDx * pixelScale, -mouseDy * pixelScale, projectionCamera);
                    else
                        moveVector = ViewportMath.GetTranslationVector(mouseDx * pixelScale, -mouseDy * pixelScale, 0, projectionCamera);

                    targetCamera.Offset += moveVector;
                }
            }
        }

        /// <summary>
        /// Zooms the camera based on the vertical distance between the start and the current mouse position.
        /// </summary>
        public virtual void QuickZoomCamera(Point startMousePosition, Point currentMousePosition)
        {
            double dy = startMousePosition.Y - currentMousePosition.Y;

            if (dy > -0.1 && dy < 0.1)
                return;

            double maxScreenDistance = QuickZoomMaxFactorScreenDistance;
            double zoomFactor;

            if (dy > 0)
            {
                dy = Math.Min(maxScreenDistance, dy);
                double minZoomFactor = 1.0 / QuickZoomMaxZoomInFactor;
                zoomFactor = 1.0 - (1.0 - minZoomFactor) * (dy / maxScreenDistance);
            }
            else
            {
                zoomFactor = 1.0 + QuickZoomZoomOutFactor * (-dy / maxScreenDistance);
            }

            var targetCamera = TargetCamera;
            if (targetCamera != null)
            {
                double newCameraWidth = zoomFactor * _quickZoomStartCameraWidth;

                if (targetCamera.CameraType == BaseCamera.CameraTypes.OrthographicCamera)
                {
                    double cameraWidthFactor = newCameraWidth / targetCamera.CameraWidth;
                    UpdateCameraDistance(cameraWidthFactor, 0, 0, true, ZoomMode != CameraZoomMode.Viewport3DCenter);
                    return;
                }

                double newDistance = zoomFactor * _quickZoomStartDistance;
                UpdateCameraDistance(0, newDistance, newCameraWidth, false, ZoomMode != CameraZoomMode.Viewport3DCenter);
            }
        }

        /// <summary>
        /// Loads the cursor with the specified name from the assembly resources.
        /// </summary>
        protected virtual Cursor LoadRotateCursor(string cursorName)
        {
            Cursor cursor;

            try
            {
                Assembly assembly = typeof(MouseCameraController).Assembly;

                if (cursorName.StartsWith(StringResources.Lookup("", 62895)) && Environment.OSVersion.Version.Major < 6)
                    cursorName = cursorName.Replace(StringResources.Lookup("", 57598), StringResources.Lookup("", 60195));

                Stream cursorStream = assembly.GetManifestResourceStream(StringResources.Lookup("", 61128) + cursorName);

                if (cursorStream != null)
                    cursor = new Cursor(cursorStream);
                else
                    cursor = null;
            }
            catch (SecurityException)
            {
                cursor = Cursors.Hand;
            }

            return cursor;
        }

        /// <summary>
        /// Subscribes to mouse and touch events on the newEventsSourceElement.
        /// </summary>
        protected virtual void SubscribeEvents(FrameworkElement newEventsSourceElement)
        {
            if (EventsSourceElement == null)
                return;

            newEventsSourceElement.MouseMove += OnEventsSourceElementMouseMove;
            newEventsSourceElement.MouseWheel += OnEventsSourceElementMouseWheel;
            newEventsSourceElement.MouseDown += OnEventsSourceElementMouseDown;
            newEventsSourceElement.MouseUp += OnEventsSourceElementMouseUp;

            newEventsSourceElement.ManipulationDelta += OnManipulationDelta;
            newEventsSourceElement.ManipulationStarted += OnManipulationStarted;
            newEventsSourceElement.ManipulationCompleted += OnManipulationCompleted;
            newEventsSourceElement.IsManipulationEnabled = true;

            subscribedEventsSourceElement = newEventsSourceElement;

            UpdateEventsSourceElementCursor();
        }

        /// <summary>
        /// Unsubscribes mouse and touch events from the subscribed events source element.
        /// </summary>
        protected virtual void UnsubscribeEvents()
        {
            if (subscribedEventsSourceElement == null)
                return;

            subscribedEventsSourceElement.MouseMove -= OnEventsSourceElementMouseMove;
            subscribedEventsSourceElement.MouseWheel -= OnEventsSourceElementMouseWheel;
            subscribedEventsSourceElement.MouseDown -= OnEventsSourceElementMouseDown;
            subscribedEventsSourceElement.MouseUp -= OnEventsSourceElementMouseUp;

            subscribedEventsSourceElement.ManipulationDelta -= OnManipulationDelta;
            subscribedEventsSourceElement.ManipulationStarted -= OnManipulationStarted;
            subscribedEventsSourceElement.ManipulationCompleted -= OnManipulationCompleted;
            subscribedEventsSourceElement.IsManipulationEnabled = false;

            if (RotationCursor != null && subscribedEventsSourceElement.Cursor == RotationCursor)
            {
                subscribedEventsSourceElement.Cursor = _savedCursor;
                _savedCursor = null;
            }

            subscribedEventsSourceElement = null;
        }

        /// <summary>
        /// Starts processing the mouse events from the specified mouse position.
        /// </summary>
        protected virtual void StartMouseProcessing(Point mousePosition)
        {
            StartMouseProcessing(mousePosition,
                                 Mouse.LeftButton == MouseButtonState.Pressed,
                                 Mouse.MiddleButton == MouseButtonState.Pressed,
                                 Mouse.RightButton == MouseButtonState.Pressed,
                                 Keyboard.Modifiers);
        }

        /// <summary>
        /// Starts processing the mouse events from the specified mouse position.
        /// </summary>
        protected virtual void StartMouseProcessing(Point mousePosition, bool isLeftButtonPressed, bool isMiddleButtonPressed, bool isRightButtonPressed, ModifierKeys keyboardModifiers)
        {
            if (_isMouseProcessingStarted || _isManipulationStarted)
                return;

            if (!IsCameraAnimationStoppedOnUserAction && TargetCamera != null && TargetCamera.animationController != null && TargetCamera.animationController.IsAnimationStarted)
                return;

            _isMouseProcessingStarted = true;

            _startMousePosition = mousePosition;
            _lastMousePosition = mousePosition;

            if (IsRotationDirectionAdjusted)
                _invertHeadingAngle = GetIsHeadingAngleChangeInverted(mousePosition);
            else
                _invertHeadingAngle = false;

            if (IsConditionTrue(RotateCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers))
            {
                BeginRotation(mousePosition, false);
                PauseCameraRotation();
            }

            if (IsConditionTrue(MoveCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers))
            {
                _isMoving = true;
                SetMovementCursor(false);
                UpdateMovementDistance(mousePosition);
                OnCameraMoveStarted();
                PauseCameraRotation();
            }

            if (IsConditionTrue(QuickZoomConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers))
            {
                BeginQuickZoom(mousePosition, false);
                PauseCameraRotation();
            }

            if (_isMoving || _isRotating || _isQuickZooming)
            {
                if (IsCameraAnimationStoppedOnUserAction && TargetCamera != null && TargetCamera.animationController != null && TargetCamera.animationController.IsAnimationStarted)
                    TargetCamera.animationController.StopAnimation();
            }
        }

        private void UpdateMovementDistance(Point mousePosition)
        {
            if (!UseMousePositionForMovementSpeed)
                return;

            var targetCamera = TargetCamera;

            if (!(targetCamera is TargetPositionCamera) && !(targetCamera is FreeCamera))
                return;

            var positionUnderMouse = GetRotationCenterPositionFromMousePosition(mousePosition, false);
            if (!positionUnderMouse.HasValue)
                return;

            var cameraPosition = targetCamera.GetCameraPosition();
            _movementDistance = (positionUnderMouse.Value - cameraPosition).Length;
        }

        /// <summary>
        /// Ends the current mouse processing.
        /// </summary>
        protected virtual void EndMouseProcessing()
        {
            if (!_isMouseProcessingStarted && !_isManipulationStarted)
                return;

            _isMouseProcessingStarted = false;
            _invertHeadingAngle = false;
            _mouseMoveStartPosition = null;

            if (_isRotationCenterRemembered)
            {
                SetRotationCenterPosition(_rememberedRotationCenterPosition);
                _isRotationCenterRemembered = false;
                _rememberedRotationCenterPosition = null;
            }

            if (EventsSourceElement != null)
            {
                if (_isMouseCaptured)
                {
                    EventsSourceElement.ReleaseMouseCapture();
                    _isMouseCaptured = false;
                }

                EventsSourceElement.Cursor = _savedCursor;
                _savedCursor = null;
            }

            if (_isRotating)
                EndRotation();

            if (_isMoving)
            {
                _isMoving = false;
                _movementDistance = null;
                OnCameraMoveEnded();
            }

            if (_isQuickZooming)
                EndQuickZoom();

            ResumeCameraRotation();
        }

        /// <summary>
        /// Gets which actions (rotation, movement, zoom) are performed by the touch manipulation.
        /// </summary>
        protected virtual void GetManipulationActions(ManipulationDeltaEventArgs manipulationDeltaEventArgs, out bool isRotating, out bool isMoving, out bool isZooming)
        {
            int manipulatorsCount = manipulationDeltaEventArgs.Manipulators.Count();
            var deltaManipulation = manipulationDeltaEventArgs.DeltaManipulation;

            isZooming = IsTouchZoomEnabled && manipulatorsCount == 2 &&
                        (!MathUtils.IsOne(deltaManipulation.Scale.X) || !MathUtils.IsOne(deltaManipulation.Scale.Y));

            if (MathUtils.IsZero(deltaManipulation.Translation.X) && MathUtils.IsZero(deltaManipulation.Translation.Y))
            {
                isMoving = false;
                isRotating = false;
                return;
            }

            isMoving = IsTouchMoveEnabled && ((!IsTouchRotateEnabled && manipulatorsCount == 1) || manipulatorsCount >= 3);

            isRotating = IsTouchRotateEnabled &&
                         (manipulatorsCount == 1 ||
                          (isZooming && IsConcurrentTouchZoomEnabled) ||
                          (!isMoving && manipulatorsCount >= 3));
        }

        /// <summary>
        /// Rotates, moves or zooms the camera based on the touch manipulation.
        /// </summary>
        protected virtual void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (!_isManipulationStarted)
                return;

            bool isRotating, isMoving, isZooming;
            GetManipulationActions(e, out isRotating, out isMoving, out isZooming);

            if (!isZooming && !isRotating && !isMoving)
            {
                e.Handled = false;
                return;
            }

            PauseCameraRotation();

            var deltaManipulation = e.DeltaManipulation;

            if (isZooming)
            {
                var zoomMode = ZoomMode;
                var now = DateTime.Now;

                bool restoreRotationCenter = false;
                Point3D? savedRotationCenterPosition = null;

                if (zoomMode == CameraZoomMode.MousePosition)
                {
                    savedRotationCenterPosition = GetRotationCenterPosition();
                    restoreRotationCenter = true;

                    if ((now - _lastZoomTime).TotalMilliseconds > _zoomRotationCenterUpdateInterval)
                    {
                        var eventsSourceElement = EventsSourceElement;
                        if (eventsSourceElement != null)
                        {
                            var manipulationContainer = (FrameworkElement)e.ManipulationContainer;
                            var touchPosition = manipulationContainer.TranslatePoint(e.ManipulationOrigin, eventsSourceElement);

                            if (!UpdateRotationCenterFromMousePosition(touchPosition, true))
                                throw new NotSupportedException(StringResources.Lookup("", 57671));
                        }
                    }
                    else
                    {
                        SetRotationCenterPosition(_lastRotationCenterPosition);
                    }
                }

                _lastZoomTime = now;

                double distanceFactor = 1.0 / ((deltaManipulation.Scale.X + deltaManipulation.Scale.Y) / 2.0);
                ChangeCameraDistance(distanceFactor, zoomMode != CameraZoomMode.Viewport3DCenter);

                if (restoreRotationCenter)
                    SetRotationCenterPosition(savedRotationCenterPosition);
            }

            if (isRotating)
                RotateCamera(-deltaManipulation.Translation.X, -deltaManipulation.Translation.Y);
            else if (isMoving)
                MoveCamera(-deltaManipulation.Translation.X, -deltaManipulation.Translation.Y);

            e.Handled = true;
        }

        /// <summary>
        /// Starts touch manipulation processing.
        /// </summary>
        protected virtual void OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (_isMouseProcessingStarted || !IsTouchEnabled)
                return;

            _isManipulationStarted = true;
        }

        /// <summary>
        /// Ends touch manipulation processing.
        /// </summary>
        protected virtual void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ResumeCameraRotation();
            _isManipulationStarted = false;
        }

        /// <summary>
        /// Returns true when the heading angle change needs to be inverted because the position under the mouse is on the other side of the rotation center.
        /// </summary>
        protected virtual bool GetIsHeadingAngleChangeInverted(Point mousePosition)
        {
            var targetCamera = TargetCamera;
            var viewport3D = targetCamera.TargetViewport3D;

            if (viewport3D == null)
                return false;

            Point3D targetPosition;

            var targetPositionCamera = targetCamera as BaseTargetPositionCamera;
            if (targetPositionCamera != null)
            {
                targetPosition = (Point3D)targetPositionCamera.GetValue(BaseTargetPositionCamera.TargetPositionProperty);
            }
            else
            {
                var freeCamera = targetCamera as FreeCamera;
                if (freeCamera != null)
                    targetPosition = freeCamera.TargetPosition;
                else
                    return false;
            }

            var projectionCamera = viewport3D.Camera as ProjectionCamera;
            if (projectionCamera == null)
                return false;

            Point3D hitPosition;

            var hitTestResult = VisualTreeHelper.HitTest(viewport3D, mousePosition) as RayMeshGeometry3DHitTestResult;
            if (hitTestResult != null)
                hitPosition = hitTestResult.PointHit;
            else if (!targetCamera.GetMousePositionOnPlane(mousePosition, Constants.ZeroPoint3D, Constants.YAxis, out hitPosition))
                return false;

            var sideDirection = Vector3D.CrossProduct(Vector3D.CrossProduct(projectionCamera.LookDirection, projectionCamera.UpDirection), Constants.YAxis);

            var rotationCenter = targetPosition + targetCamera.Offset;
            var directionToHitPosition = hitPosition - rotationCenter;

            return Vector3D.DotProduct(sideDirection, directionToHitPosition) < 0;
        }

        private void PauseCameraRotation()
        {
            var targetCamera = TargetCamera;
            if (targetCamera == null || !targetCamera.IsRotating)
                return;

            if (_isSubscribedToIsRotatingChanged)
            {
                // Inertia rotation is running - stop it
                targetCamera.StopRotation();
                _isSubscribedToIsRotatingChanged = false;
                return;
            }

            targetCamera.PauseRotationUpdates();
        }

        private void ResumeCameraRotation()
        {
            var targetCamera = TargetCamera;
            if (targetCamera == null)
                return;

            if (targetCamera.IsRotating)
            {
                targetCamera.ResumeRotationUpdates();
                return;
            }

            if (RotationInertiaRatio > 0)
            {
                double headingSpeed, attitudeSpeed;
                if (TryGetInertiaRotationSpeed(out headingSpeed, out attitudeSpeed))
                {
                    double inertiaDuration = InertiaDuration / RotationInertiaRatio;

                    targetCamera.StartRotation(headingSpeed, attitudeSpeed);
                    targetCamera.StopRotation(inertiaDuration, RotationEasingFunction);

                    if (!_isSubscribedToIsRotatingChanged)
                    {
                        _isSubscribedToIsRotatingChanged = true;
                        targetCamera.IsRotatingChanged += OnTargetCameraIsRotatingChanged;
                    }
                }
            }
            else
            {
                _mouseSamples = null;
            }
        }

        private void OnTargetCameraIsRotatingChanged(object sender, EventArgs e)
        {
            var sphericalCamera = (SphericalCamera)sender;

            if (!sphericalCamera.IsRotating)
            {
                _isSubscribedToIsRotatingChanged = false;
                sphericalCamera.IsRotatingChanged -= OnTargetCameraIsRotatingChanged;
            }
        }

        private void UpdateEventsSourceElementCursor()
        {
            if (EventsSourceElement == null)
                return;

            if (IsEnabled && IsRotateCursorShownOnMouseOver &&
                (UsedMouseButton == MouseButton.Left || RotateCameraConditions == MouseAndKeyboardConditions.LeftMouseButtonPressed))
            {
                EventsSourceElement.Cursor = RotationCursor;
                return;
            }

            if (EventsSourceElement.Cursor == RotationCursor)
                EventsSourceElement.Cursor = null;
        }

        /// <summary>
        /// Updates the enabled state and the cursor of the EventsSourceElement.
        /// </summary>
        protected override void UpdateEnabled()
        {
            base.UpdateEnabled();
            UpdateEventsSourceElementCursor();
        }

        private void OnEventsSourceElementMouseMove(object sender, MouseEventArgs e)
        {
            var mousePosition = GetMousePosition(e);

            bool isHandled = OnMouseMove(mousePosition,
                                         Mouse.LeftButton == MouseButtonState.Pressed,
                                         Mouse.MiddleButton == MouseButtonState.Pressed,
                                         Mouse.RightButton == MouseButtonState.Pressed,
                                         Keyboard.Modifiers);

            e.Handled = isHandled;
        }

        private void OnEventsSourceElementMouseUp(object sender, MouseButtonEventArgs e)
        {
            var mousePosition = GetMousePosition(e);

            bool isHandled = OnMouseButtonUp(mousePosition,
                                             Mouse.LeftButton == MouseButtonState.Pressed,
                                             Mouse.MiddleButton == MouseButtonState.Pressed,
                                             Mouse.RightButton == MouseButtonState.Pressed,
                                             Keyboard.Modifiers);

            e.Handled = isHandled;
        }

        private void OnEventsSourceElementMouseDown(object sender, MouseButtonEventArgs e)
        {
            var mousePosition = GetMousePosition(e);

            bool isHandled = OnMouseButtonDown(mousePosition,
                                               Mouse.LeftButton == MouseButtonState.Pressed,
                                               Mouse.MiddleButton == MouseButtonState.Pressed,
                                               Mouse.RightButton == MouseButtonState.Pressed,
                                               Keyboard.Modifiers);

            e.Handled = isHandled;
        }

        private void OnEventsSourceElementMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var mousePosition = GetMousePosition(e);
            e.Handled = OnMouseWheel(e.Delta, mousePosition);
        }

        /// <summary>
        /// Processes the mouse move and returns true when the event was handled.
        /// </summary>
        protected bool OnMouseMove(Point mousePosition, bool isLeftButtonPressed, bool isMiddleButtonPressed, bool isRightButtonPressed, ModifierKeys keyboardModifiers)
        {
            if (!IsEnabled)
                return false;

            bool isHandled = false;

            if (_isMouseProcessingStarted)
            {
                double mouseDx = _lastMousePosition.X - mousePosition.X;
                double mouseDy = _lastMousePosition.Y - mousePosition.Y;

                if (ProcessMouseMove(mouseDx, mouseDy, mousePosition, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers))
                {
                    _lastMousePosition = mousePosition;

                    if (!_isMouseCaptured)
                    {
                        double dx = _startMousePosition.X - mousePosition.X;
                        double dy = _startMousePosition.Y - mousePosition.Y;

                        if (Math.Abs(dx) > 2 || Math.Abs(dy) > 2)
                        {
                            _isMouseCaptured = true;

                            if (EventsSourceElement != null)
                                EventsSourceElement.CaptureMouse();
                        }
                    }
                }
                else
                {
                    EndMouseProcessing();
                }

                isHandled = true;
            }
            else if (_isMouseButtonConditionMet)
            {
                var rotateCameraConditions = RotateCameraConditions;
                var moveCameraConditions = MoveCameraConditions;
                var quickZoomConditions = QuickZoomConditions;

                bool isRotateCondition = IsMouseButtonsConditionTrue(rotateCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);
                bool isMoveCondition = IsMouseButtonsConditionTrue(moveCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);
                bool isQuickZoomCondition = IsMouseButtonsConditionTrue(quickZoomConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);

                _isMouseButtonConditionMet = isRotateCondition | isMoveCondition | isQuickZoomCondition;

                if (_isMouseButtonConditionMet)
                {
                    if (isRotateCondition)
                        isRotateCondition = IsKeyboardConditionTrue(rotateCameraConditions, keyboardModifiers);

                    if (isMoveCondition)
                        isMoveCondition = IsKeyboardConditionTrue(moveCameraConditions, keyboardModifiers);

                    if (isQuickZoomCondition)
                        isQuickZoomCondition = IsKeyboardConditionTrue(quickZoomConditions, keyboardModifiers);

                    if (isRotateCondition | isMoveCondition | isQuickZoomCondition)
                    {
                        if (!IsMouseMoveThresholdReached(mousePosition))
                        {
                            isHandled = false;
                        }
                        else
                        {
                            StartMouseProcessing(mousePosition, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers);
                            isHandled = true;
                        }
                    }
                }
            }

            return isHandled;
        }

        /// <summary>
        /// Processes the mouse button up and returns true when the event was handled.
        /// </summary>
        protected bool OnMouseButtonUp(Point mousePosition, bool isLeftButtonPressed, bool isMiddleButtonPressed, bool isRightButtonPressed, ModifierKeys keyboardModifiers)
        {
            if (!IsEnabled)
                return false;

            bool isHandled = false;

            if (_isMouseProcessingStarted)
            {
                _isMouseButtonConditionMet = IsMouseButtonsConditionTrue(RotateCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed) ||
                                             IsMouseButtonsConditionTrue(MoveCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed) ||
                                             IsMouseButtonsConditionTrue(QuickZoomConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);

                if (!_isMouseButtonConditionMet ||
                    (!IsKeyboardConditionTrue(RotateCameraConditions, keyboardModifiers) &&
                     !IsKeyboardConditionTrue(MoveCameraConditions, keyboardModifiers) &&
                     !IsKeyboardConditionTrue(QuickZoomConditions, keyboardModifiers)))
                {
                    EndMouseProcessing();
                }

                isHandled = true;
            }
            else if (_isMouseButtonConditionMet)
            {
                _isMouseButtonConditionMet = false;
                _mouseMoveStartPosition = null;
                isHandled = true;
            }

            return isHandled;
        }

        /// <summary>
        /// Processes the mouse button down and returns true when the event was handled.
        /// </summary>
        protected bool OnMouseButtonDown(Point mousePosition, bool isLeftButtonPressed, bool isMiddleButtonPressed, bool isRightButtonPressed, ModifierKeys keyboardModifiers)
        {
            if (!IsEnabled)
                return false;

            var rotateCameraConditions = RotateCameraConditions;
            var moveCameraConditions = MoveCameraConditions;
            var quickZoomConditions = QuickZoomConditions;

            bool isRotateCondition = IsMouseButtonsConditionTrue(rotateCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);
            bool isMoveCondition = IsMouseButtonsConditionTrue(moveCameraConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);
            bool isQuickZoomCondition = IsMouseButtonsConditionTrue(quickZoomConditions, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed);

            _isMouseButtonConditionMet = isRotateCondition | isMoveCondition | isQuickZoomCondition;

            if (_isMouseButtonConditionMet)
            {
                if (isRotateCondition)
                    isRotateCondition = IsKeyboardConditionTrue(rotateCameraConditions, keyboardModifiers);

                if (isMoveCondition)
                    isMoveCondition = IsKeyboardConditionTrue(moveCameraConditions, keyboardModifiers);

                if (isQuickZoomCondition)
                    isQuickZoomCondition = IsKeyboardConditionTrue(quickZoomConditions, keyboardModifiers);

                if (isRotateCondition | isMoveCondition | isQuickZoomCondition)
                {
                    if (!IsMouseMoveThresholdReached(mousePosition))
                        return false;

                    StartMouseProcessing(mousePosition, isLeftButtonPressed, isMiddleButtonPressed, isRightButtonPressed, keyboardModifiers);
                    return true;
                }
            }

            return false;
        }

        private bool IsMouseMoveThresholdReached(Point mousePosition)
        {
            bool isReached;
            double mouseMoveThreshold = MouseMoveThreshold;

            if (mouseMoveThreshold >= 1)
            {
                if (!_mouseMoveStartPosition.HasValue)
                {
                    _mouseMoveStartPosition = mousePosition;
                    isReached = false;
                }
                else
                {
                    double dx = mousePosition.X - _mouseMoveStartPosition.Value.X;
                    double dy = mousePosition.Y - _mouseMoveStartPosition.Value.Y;

                    isReached = Math.Sqrt(dx * dx + dy * dy) >= mouseMoveThreshold;
                }
            }
            else
            {
                isReached = true;
            }

            return isReached;
        }

        /// <summary>
        /// Zooms the camera with the mouse wheel and returns true when the event was handled.
        /// </summary>
        protected bool OnMouseWheel(int mouseWheelDelta, Point mousePosition)
        {
            if (!IsEnabled || !IsMouseWheelZoomEnabled)
                return false;

            if (!IsCameraAnimationStoppedOnUserAction && TargetCamera != null && TargetCamera.animationController != null && TargetCamera.animationController.IsAnimationStarted)
                return false;

            double distanceFactor;

            var zoomMode = ZoomMode;
            var now = DateTime.Now;

            bool restoreRotationCenter = false;
            Point3D? savedRotationCenterPosition = null;

            if (zoomMode == CameraZoomMode.MousePosition && EventsSourceElement != null)
            {
                savedRotationCenterPosition = GetRotationCenterPosition();
                restoreRotationCenter = true;

                if ((now - _lastZoomTime).TotalMilliseconds > _zoomRotationCenterUpdateInterval || (_lastZoomMousePosition - mousePosition).LengthSquared > 25)
                {
                    if (!UpdateRotationCenterFromMousePosition(mousePosition, true))
                        throw new NotSupportedException(StringResources.Lookup("", 59023));

                    _lastZoomMousePosition = mousePosition;
                }
                else
                {
                    SetRotationCenterPosition(_lastRotationCenterPosition);
                }
            }

            _lastZoomTime = now;

            if (mouseWheelDelta < 0)
                distanceFactor = MouseWheelDistanceChangeFactor;
            else
                distanceFactor = 1.0 / MouseWheelDistanceChangeFactor;

            ChangeCameraDistance(distanceFactor, zoomMode != CameraZoomMode.Viewport3DCenter);

            if (restoreRotationCenter)
                SetRotationCenterPosition(savedRotationCenterPosition);

            return true;
        }

        private Point GetMousePosition(MouseEventArgs e)
        {
            Point mousePosition;

            var eventsSourceElement = EventsSourceElement;
            if (eventsSourceElement != null)
                mousePosition = e.GetPosition(eventsSourceElement);
            else
                mousePosition = new Point(double.NaN, double.NaN);

            return mousePosition;
        }

        private void ShowRotationCenterMarkerAdorner(Point mousePosition)
        {
            if (!ShowRotationCenterMarker)
                return;

            Point adornerPosition;

            var rotationCenterPosition = GetRotationCenterPosition();

            if (!rotationCenterPosition.HasValue)
            {
                var eventsSourceElement = EventsSourceElement;
                var eventsSourceElementSize = GetEventsSourceElementSize();

                if (eventsSourceElement != null)
                    adornerPosition = new Point(eventsSourceElementSize.Width * 0.5, eventsSourceElementSize.Height * 0.5);
                else
                    adornerPosition = new Point(double.NaN, double.NaN);
            }
            else if (RotateAroundMousePosition)
            {
                adornerPosition = mousePosition;
            }
            else
            {
                var targetCamera = TargetCamera;
                if (targetCamera != null)
                    adornerPosition = targetCamera.Point3DTo2D(rotationCenterPosition.Value);
                else
                    adornerPosition = new Point(double.NaN, double.NaN);
            }

            if (!double.IsNaN(adornerPosition.X))
                ShowRotationAdorner(adornerPosition);
        }

        private void ShowQuickZoomAdorner(CameraZoomMode zoomMode, Point mousePosition)
        {
            if (!ShowQuickZoomMarker)
                return;

            bool isPositionSet = false;
            var adornerPosition = new Point();

            if (zoomMode == CameraZoomMode.MousePosition)
            {
                isPositionSet = true;
                adornerPosition = mousePosition;
            }
            else
            {
                if (zoomMode == CameraZoomMode.CameraRotationCenterPosition)
                {
                    var rotationCenterPosition = GetRotationCenterPosition();
                    if (rotationCenterPosition.HasValue)
                    {
                        var targetCamera = TargetCamera;
                        if (targetCamera != null)
                        {
                            isPositionSet = true;
                            adornerPosition = targetCamera.Point3DTo2D(rotationCenterPosition.Value);
                        }
                    }
                }

                if (!isPositionSet)
                {
                    var eventsSourceElement = EventsSourceElement;
                    var eventsSourceElementSize = GetEventsSourceElementSize();

                    if (eventsSourceElement != null)
                    {
                        adornerPosition = new Point(eventsSourceElementSize.Width * 0.5, eventsSourceElementSize.Height * 0.5);
                        isPositionSet = true;
                    }
                }
            }

            if (isPositionSet)
                ShowRotationAdorner(adornerPosition);
        }

        /// <summary>
        /// Shows the RotationCenterAdorner at the specified position.
        /// </summary>
        public virtual void ShowRotationAdorner(Point rotationCenterPosition)
        {
            if (_shownAdorner != null)
                HideRotationAdorner();

            var eventsSourceElement = EventsSourceElement;
            if (eventsSourceElement == null)
                return;

            var rotationCenterAdorner = RotationCenterAdorner;
            if (rotationCenterAdorner == null || rotationCenterAdorner.AdornedElement != eventsSourceElement)
            {
                rotationCenterAdorner = new CameraTargetPositionAdorner(eventsSourceElement);
                RotationCenterAdorner = rotationCenterAdorner;
            }

            _adornerLayer = AdornerLayer.GetAdornerLayer(eventsSourceElement);

            if (_adornerLayer != null)
            {
                rotationCenterAdorner.Position = rotationCenterPosition;

                if (rotationCenterAdorner.Parent == null)
                    _adornerLayer.Add(rotationCenterAdorner);

                _shownAdorner = rotationCenterAdorner;
            }
        }

        /// <summary>
        /// Hides the shown rotation adorner (when the camera is not rotated or quick zoomed any more).
        /// </summary>
        public virtual void HideRotationAdorner()
        {
            if (_adornerLayer == null || _shownAdorner == null || _isQuickZooming || _isRotating)
                return;

            _adornerLayer.Remove(_shownAdorner);

            _shownAdorner = null;
            _adornerLayer = null;
        }

        /// <summary>
        /// Returns the 3D position under the mouse. When no object is hit and calculatePositionWhenNoObjectIsHit is true,
        /// the position on the mouse ray at the distance of the camera's target position is returned.
        /// </summary>
        protected virtual Point3D? GetRotationCenterPositionFromMousePosition(Point mousePosition, bool calculatePositionWhenNoObjectIsHit)
        {
            Viewport3D viewport3D;

            if (TargetCamera != null && TargetCamera.TargetViewport3D != null)
                viewport3D = TargetCamera.TargetViewport3D;
            else if (EventsSourceElement is Viewport3D)
                viewport3D = (Viewport3D)EventsSourceElement;
            else if (EventsSourceElement is Border)
                viewport3D = ((Border)EventsSourceElement).Child as Viewport3D;
            else
                viewport3D = null;

            if (viewport3D == null)
                return null;

            Point3D? hitPosition;

            if (_dxViewportView != null && UseDXEngineHitTesting)
            {
                hitPosition = DxViewportHelper.GetHitPosition(_dxViewportView, mousePosition);
            }
            else
            {
                var hitTestResult = VisualTreeHelper.HitTest(viewport3D, mousePosition) as RayMeshGeometry3DHitTestResult;

                if (hitTestResult != null)
                {
                    var transformMatrix = Matrix3D.Identity;

                    var visual3D = hitTestResult.VisualHit;
                    while (visual3D != null)
                    {
                        var transform = visual3D.Transform;
                        if (transform != null && !transform.Value.IsIdentity)
                            transformMatrix.Append(transform.Value);

                        var parent = VisualTreeHelper.GetParent(visual3D);
                        if (parent is Viewport3DVisual)
                            break;

                        visual3D = parent as Visual3D;
                    }

                    hitPosition = hitTestResult.PointHit;

                    if (!transformMatrix.IsIdentity)
                        hitPosition = transformMatrix.Transform(hitPosition.Value);
                }
                else
                {
                    hitPosition = null;
                }
            }

            if (!hitPosition.HasValue && calculatePositionWhenNoObjectIsHit)
            {
                var targetCamera = TargetCamera;

                Point3D rayOrigin;
                Vector3D rayDirection;

                if (targetCamera != null && targetCamera.CreateMouseRay3D(mousePosition, out rayOrigin, out rayDirection))
                {
                    var cameraPosition = targetCamera.GetCameraPosition();
                    Point3D targetPosition;

                    var targetPositionCamera = TargetCamera as BaseTargetPositionCamera;
                    if (targetPositionCamera != null)
                    {
                        targetPosition = (Point3D)targetPositionCamera.GetValue(BaseTargetPositionCamera.TargetPositionProperty);
                        targetPosition += targetPositionCamera.Offset;
                    }
                    else
                    {
                        var freeCamera = targetCamera as FreeCamera;
                        if (freeCamera != null)
                        {
                            targetPosition = freeCamera.TargetPosition;
                            targetPosition += freeCamera.Offset;
                        }
                        else
                        {
                            targetPosition = new Point3D();
                        }
                    }

                    double targetDistance = (cameraPosition - targetPosition).Length;

                    if (targetDistance > 0 && !double.IsNaN(targetDistance))
                        hitPosition = rayOrigin + rayDirection * targetDistance;
                }
            }

            return hitPosition;
        }

        private bool UpdateRotationCenterFromMousePosition(Point mousePosition, bool calculatePositionWhenNoObjectIsHit)
        {
            if (!IsRotationCenterSupported())
                return false;

            var rotationCenterPosition = GetRotationCenterPositionFromMousePosition(mousePosition, calculatePositionWhenNoObjectIsHit);

            SetRotationCenterPosition(rotationCenterPosition);
            _lastRotationCenterPosition = rotationCenterPosition;

            return true;
        }

        private void UpdateDxViewportView()
        {
            if (TargetCamera != null && TargetCamera.TargetViewport3D != null)
            {
                _dxViewportView = DxViewportHelper.GetDxViewport(TargetCamera.TargetViewport3D);
                return;
            }

            _dxViewportView = null;
        }

        private void OnControlIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateEventsSourceElementCursor();
        }

        /// <summary>
        /// Called when the TargetCamera is changed.
        /// </summary>
        protected override void OnTargetCameraChanged(BaseCamera oldCamera, BaseCamera newCamera)
        {
            base.OnTargetCameraChanged(oldCamera, newCamera);
            UpdateDxViewportView();
        }

        private Point3D? GetRotationCenterPosition()
        {
            var targetPositionCamera = TargetCamera as TargetPositionCamera;
            if (targetPositionCamera != null)
                return targetPositionCamera.RotationCenterPosition;

            var freeCamera = TargetCamera as FreeCamera;
            if (freeCamera != null)
                return freeCamera.RotationCenterPosition;

            return null;
        }

        private bool SetRotationCenterPosition(Point3D? rotationCenterPosition)
        {
            bool isSet = false;

            var targetPositionCamera = TargetCamera as TargetPositionCamera;
            if (targetPositionCamera != null)
            {
                targetPositionCamera.RotationCenterPosition = rotationCenterPosition;
                isSet = true;
            }
            else
            {
                var freeCamera = TargetCamera as FreeCamera;
                if (freeCamera != null)
                {
                    freeCamera.RotationCenterPosition = rotationCenterPosition;
                    isSet = true;
                }
            }

            return isSet;
        }

        private bool IsRotationCenterSupported()
        {
            return TargetCamera is TargetPositionCamera || TargetCamera is FreeCamera;
        }

        /// <summary>
        /// Raises the CameraRotateStarted event
        /// </summary>
        protected void OnCameraRotateStarted()
        {
            if (CameraRotateStarted != null)
                CameraRotateStarted(this, null);
        }

        /// <summary>
        /// Raises the CameraRotateEnded event
        /// </summary>
        protected void OnCameraRotateEnded()
        {
            if (CameraRotateEnded != null)
                CameraRotateEnded(this, null);
        }

        /// <summary>
        /// Raises the CameraMoveStarted event
        /// </summary>
        protected void OnCameraMoveStarted()
        {
            if (CameraMoveStarted != null)
                CameraMoveStarted(this, null);
        }

        /// <summary>
        /// Raises the CameraMoveEnded event
        /// </summary>
        protected void OnCameraMoveEnded()
        {
            if (CameraMoveEnded != null)
                CameraMoveEnded(this, null);
        }

        /// <summary>
        /// Raises the CameraQuickZoomStarted event
        /// </summary>
        protected void OnCameraQuickZoomStarted()
        {
            if (CameraQuickZoomStarted != null)
                CameraQuickZoomStarted(this, null);
        }

        /// <summary>
        /// Raises the CameraQuickZoomEnded event
        /// </summary>
        protected void OnCameraQuickZoomEnded()
        {
            if (CameraQuickZoomEnded != null)
                CameraQuickZoomEnded(this, null);
        }

        private void AddMouseSample(double headingChange, double attitudeChange)
        {
            if (!(TargetCamera is SphericalCamera))
                return;

            var now = DateTime.Now;

            if (_lastMouseSampleTime != DateTime.MinValue && (now - _lastMouseSampleTime).TotalMilliseconds < 20)
                return;

            if (_mouseSamples == null)
                _mouseSamples = new Queue<MouseSample>(MaxMouseSamplesCount);

            if (_mouseSamples.Count >= MaxMouseSamplesCount)
                _mouseSamples.Dequeue();

            var mouseSample = new MouseSample(now, headingChange, attitudeChange);
            _mouseSamples.Enqueue(mouseSample);

            _lastMouseSampleTime = now;
        }

        private bool TryGetInertiaRotationSpeed(out double headingSpeed, out double attitudeSpeed)
        {
            if (_mouseSamples == null || _mouseSamples.Count < 3)
            {
                headingSpeed = 0;
                attitudeSpeed = 0;
                return false;
            }

            var accumulatedSamples = new List<MouseSample>(_mouseSamples.Count);

            double accumulatedX = 0;
            double accumulatedY = 0;

            foreach (var mouseSample in _mouseSamples)
            {
                accumulatedX += mouseSample.AccumulatedDeltaX;
                accumulatedY += mouseSample.AccumulatedDeltaY;

                accumulatedSamples.Add(new MouseSample(mouseSample.Timestamp, accumulatedX, accumulatedY));
            }

            _mouseSamples.Clear();
            _lastMouseSampleTime = DateTime.MinValue;

            // Start from the last sample
            accumulatedSamples.Reverse();

            var lastSample = accumulatedSamples[0];
            var lastTime = lastSample.Timestamp;

            var firstSample = accumulatedSamples.Last();

            double elapsedMilliseconds = (lastTime - firstSample.Timestamp).TotalMilliseconds;

            if (elapsedMilliseconds > 200)
            {
                int firstSampleIndex = -1;

                for (int i = 2; i < accumulatedSamples.Count; i++)
                {
                    elapsedMilliseconds = (lastTime - accumulatedSamples[i].Timestamp).TotalMilliseconds;

                    if (elapsedMilliseconds > 200)
                    {
                        if (elapsedMilliseconds < InertiaDuration)
                            firstSampleIndex = i;

                        break;
                    }
                }

                if (firstSampleIndex == -1)
                {
                    headingSpeed = 0;
                    attitudeSpeed = 0;
                    return false;
                }

                firstSample = accumulatedSamples[firstSampleIndex];
            }

            if (lastSample.Timestamp.Ticks == firstSample.Timestamp.Ticks)
            {
                headingSpeed = 0;
                attitudeSpeed = 0;
                return false;
            }

            double elapsedSeconds = (lastSample.Timestamp - firstSample.Timestamp).TotalSeconds;

            headingSpeed = -MathUtils.GetSignedAngleDiff(lastSample.AccumulatedDeltaX, firstSample.AccumulatedDeltaX) / elapsedSeconds;
            attitudeSpeed = -MathUtils.GetSignedAngleDiff(lastSample.AccumulatedDeltaY, firstSample.AccumulatedDeltaY) / elapsedSeconds;

            return true;
        }

        /// <summary>
        /// Quadratic ease-out easing function.
        /// </summary>
        public static double QuadraticEaseOut(double x)
        {
            return -1.0 * x * x + 2.0 * x;
        }

        /// <summary>
        /// Cubic ease-out easing function.
        /// </summary>
        public static double CubicEaseOut(double x)
        {
            x--;
            return x * x * x + 1.0;
        }
    }
}
