using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using Elvozo.Common;
using Elvozo.Meshes;
using Elvozo.Utilities;
using Media3D = System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    public class ScalableAxis
    {
        private double                      _usedMouseDistanceScreenInPixels;
        private Vector                      _centerBoxScaleScreenDirection;   // used only when IsShowingOnlyBox = true
        

        private Color _color;
        private double _length;
        private double _startBoxWidth;
        private double _endBoxWidth;
        public bool IsShowingOnlyBox { get; private set; }

        /// <summary>
        /// Gets or sets the used mouse distance in screen pixels used to calculate the scale when the IsShowingOnlyBox property is true.
        /// The scale is calculated from the actual mouse position in regards to the first mouse down position projected onto the CenterBoxScaleScreenDirection
        /// and divided by the value in UsedScreenMouseDistance.
        /// For example when UsedScreenMouseDistance is 50 and the mouse is moved 50 pixels in the CenterBoxScaleScreenDirection, the scale becomes 2; when it is moved 50 pixels in the opposite direction, the scale becomes 0.5.
        /// </summary>
        public double UsedScreenMouseDistance
        {
            get { return _usedMouseDistanceScreenInPixels; }
            set { _usedMouseDistanceScreenInPixels = value; }
        }

        /// <summary>
        /// Gets or sets the screen direction that is used when the IsShowingOnlyBox property is true.
        /// When the mouse is dragged in this screen direction, the scale values will be bigger than 1, otherwise smaller than 1.
        /// By default this is set to vector (0, -1) that will result in scale values bigger than 1 when dragged towards up in the screen.
        /// </summary>
        public Vector CenterBoxScaleScreenDirection
        {
            get { return _centerBoxScaleScreenDirection; }
            set { _centerBoxScaleScreenDirection = value; }
        }


        private Vector3D _axisDirection;
        public Vector3D AxisDirection
        {
            get { return _axisDirection; }
            private set { _axisDirection = value; }
        }

        public Media3D.Model3D AxisModel3D
        {
            get { return AxisElement3D.Model; }
        }

        public MouseMovableUIElement3D AxisElement3D { get; private set; }

        /// <summary>
        /// Gets or sets the color of the axis.
        /// </summary>
        public Color Color
        {
            get { return _color; }
            set
            {
                _color = value;

                if (AxisModel3D != null)
                    ModelUtils.ChangeMaterial(AxisModel3D, new DiffuseMaterial(new SolidColorBrush(value)), null);
            }
        }

        /// <summary>
        /// Gets or sets the length of the axis.
        /// </summary>
        public double Length
        {
            get { return _length; }
            set 
            { 
                _length = value;

                if (AxisModel3D != null)
                {
                    var newModel = CreateAxisModel3D(_axisDirection, _length, _startBoxWidth, _endBoxWidth, Color);
                    newModel.Transform = AxisModel3D.Transform;

                    AxisElement3D.Model = newModel;

                    UpdateAxisElement();
                }
            }
        }

        /// <summary>
        /// Gets or sets the width of the box in the center of the scalable axis.
        /// </summary>
        public double StartBoxWidth
        {
            get { return _startBoxWidth; }
            set 
            { 
                _startBoxWidth = value;

                if (AxisModel3D != null)
                {
                    var newModel = CreateAxisModel3D(_axisDirection, _length, _startBoxWidth, _endBoxWidth, Color);
                    newModel.Transform = AxisModel3D.Transform;

                    AxisElement3D.Model = newModel;

                    UpdateAxisElement();
                }
            }
        }

        /// <summary>
        /// Gets or sets the width of the box on the arrow side of the scalable axis.
        /// </summary>
        public double EndBoxWidth
        {
            get { return _endBoxWidth; }
            set 
            { 
                _endBoxWidth = value;

                if (AxisModel3D != null)
                {
                    var newModel = CreateAxisModel3D(_axisDirection, _length, _startBoxWidth, _endBoxWidth, Color);
                    newModel.Transform = AxisModel3D.Transform;

                    AxisElement3D.Model = newModel;

                    UpdateAxisElement();
                }
            }
        }


        /// <summary>
        /// Gets or sets the material that will be displayed when AxisElement3D is selected
        /// </summary>
        public Media3D.Material SelectedMaterial
        {
            get { return AxisElement3D.SelectedMaterial; }
            set { AxisElement3D.SelectedMaterial = value; }
        }
        

        /// <summary>
        /// Gets or sets the cursor displayed when the mouse is over the handle.
        /// </summary>
        public Cursor SelectedCursor
        {
            get { return AxisElement3D.SelectedCursor; }
            set { AxisElement3D.SelectedCursor = value; }
        }

        public Action<double, double, double> OnScalingCallback;
        public Action                         OnScaleStartedCallback;
        public Action                         OnScaleEndedCallback;
        
        public ScalableAxis(Vector3D vector, double length, double startBoxRadius, double endBoxRadius, Color color, string name = null)
        {
            double vectorLength = vector.Length;
            IsShowingOnlyBox = MathUtils.IsZero(vectorLength);
            if (!IsShowingOnlyBox)
                vector /= vectorLength;

            AxisDirection = vector;
            _color = color;
            _length = length;
            _startBoxWidth = startBoxRadius;
            _endBoxWidth = endBoxRadius;

            _centerBoxScaleScreenDirection = new Vector(0, -1);

            var axisModel3D = CreateAxisModel3D(vector, length, _startBoxWidth, _endBoxWidth, color);

            AxisElement3D = new MouseMovableUIElement3D(axisModel3D);

            if (name != null)
                AxisElement3D.SetName(name);

            AxisElement3D.MouseMoveStartedCallback = OnAxisMouseMoveStartedCallback;
            AxisElement3D.MouseMoveEndedCallback  += OnAxisMouseMoveEndedCallback;
            AxisElement3D.MouseMovedCallback       = OnAxisMouseMovedCallback;
        }



        /// <summary>
        /// SetRotation method sets the RotateTransform3D object that is set to the RotateTransformation in the ModelRotatorVisual3D.
        /// This is needed when the RotatableCircle is rotating and the rotation is stopped.
        /// </summary>
        /// <param name="rotateTransform">RotateTransform3D object that is set to the RotateTransformation in the ModelRotatorVisual3D</param>
        public void SetRotation(RotateTransform3D rotateTransform)
        {
            _rotateTransform3D = rotateTransform;
        }


        // Mouse move
        private Viewport3D _mouseMoveViewport3D;       
        private bool       _isMouseMoving;

        private bool       _usingOrtographicCamera;                                    // will be true if _mouseMoveViewport3D.Camera is OrthographicCamera
        private Point3D    _axisMoveCenterHitPoint;                                // Hit on the axis when mouse down occurred (in world coords)
        private Point      _axisMoveCenterHitPointLine2D;                           // Axis line center on mouse down (or mouse position on mouse down when IsShowingOnlyBox) in screen coords
        private Vector     _axisMoveCenterHitPointLineDirection;                    // Axis line direction (in screen coords) normalized vector
        private double     _axisMoveCenterHitPointLineLength;                       // Axis length in screen coords
        private FrameworkElement _mouseMoveFrameworkElement;
        private Matrix3D         _viewMatrix;
        private Matrix3D         _projectionMatrix;
        private Size             _frameworkElementViewportSize;

        private RotateTransform3D _rotateTransform3D;                            // RotateTransform3D object that is set to the RotateTransformation in the ModelRotatorVisual3D.
        

        // Updates _axisMoveCenterHitPointLine2D, _axisMoveCenterHitPointLineDirection and _axisMoveCenterHitPointLineLength
        // returns false when the transform matrix is zero or when the projected points cannot be calculated, otherwise returns true
        private bool UpdateAxisMoveVector()
        {
            Matrix3D transformMatrix = CameraMatrices.GetWorldToScreenMatrix(_mouseMoveViewport3D);

            if (transformMatrix == Constants.ZeroMatrix)
                return false;

            Point3D axisCenter = _axisMoveCenterHitPoint;
            Vector3D axisDirection = AxisDirection;
            if (_rotateTransform3D != null)
                axisDirection = _rotateTransform3D.Transform(axisDirection);


            Point3D axisEndPoint = axisCenter + axisDirection * Length;

            Point4D centerPoint2D4D = (Point4D)axisCenter * transformMatrix;
            Point4D axisEndPoint4D = (Point4D)axisEndPoint * transformMatrix;

            if (MathUtils.IsZero(centerPoint2D4D.W) || MathUtils.IsZero(axisEndPoint4D.W))
                return false;

            _axisMoveCenterHitPointLine2D = new Point(centerPoint2D4D.X / centerPoint2D4D.W, centerPoint2D4D.Y / centerPoint2D4D.W);

            Point axisPosition = new Point(axisEndPoint4D.X / axisEndPoint4D.W, axisEndPoint4D.Y / axisEndPoint4D.W);

            _axisMoveCenterHitPointLineDirection = axisPosition - _axisMoveCenterHitPointLine2D;
            _axisMoveCenterHitPointLineLength = _axisMoveCenterHitPointLineDirection.Length;
            _axisMoveCenterHitPointLineDirection = _axisMoveCenterHitPointLineDirection / _axisMoveCenterHitPointLineLength;

            return true;
        }

        public double GetScreenLength()
        {
            Transform3D transform;
            this._mouseMoveViewport3D = ViewportHelpers.GetParentViewport(AxisElement3D, out transform);

            if (this._mouseMoveViewport3D == null)
                return 0;

            Point3D moveCenterHitPoint;
            if ((transform == null) || transform.Value.IsIdentity)
            {
                moveCenterHitPoint = new Point3D(0, 0, 0);
            }
            else
            {
                moveCenterHitPoint = new Point3D(transform.Value.OffsetX, transform.Value.OffsetY, transform.Value.OffsetZ);

                if (double.IsNaN(moveCenterHitPoint.X) || double.IsNaN(moveCenterHitPoint.Y) || double.IsNaN(moveCenterHitPoint.Z))
                    return 0;
            }
            
            Matrix3D transformMatrix = CameraMatrices.GetWorldToScreenMatrix(this._mouseMoveViewport3D);

            if (transformMatrix == Constants.ZeroMatrix)
                return 0;

            Point3D axisEndPoint = moveCenterHitPoint + this.AxisDirection*Length;

            Point4D centerPoint2D4D = (Point4D) moveCenterHitPoint * transformMatrix;
            Point4D axisEndPoint4D = (Point4D) axisEndPoint * transformMatrix;

            if (MathUtils.IsZero(centerPoint2D4D.W) || MathUtils.IsZero(axisEndPoint4D.W))
                return 0;

            var centerPos = new Point(centerPoint2D4D.X / centerPoint2D4D.W, centerPoint2D4D.Y / centerPoint2D4D.W);
            var endPos = new Point(axisEndPoint4D.X / axisEndPoint4D.W, axisEndPoint4D.Y / axisEndPoint4D.W);

            return (endPos - centerPos).Length;
        }

        // Returns false when the mouse ray cannot be created or when the ray and the axis line do not intersect
        // The function assigns the intersection of the mouse ray and the axis line to the out rayHitPointOnAxis parameter
        private bool MouseCameraRayAxisIntersection(Point mousePosition, out Point3D rayHitPointOnAxis)
        {
            Point3D rayOrigin;
            Vector3D rayDirection;

            bool castSuccess;

            if (_usingOrtographicCamera)
            {
                var orthographicCamera = _mouseMoveViewport3D.Camera as System.Windows.Media.Media3D.OrthographicCamera;

                if (orthographicCamera == null)
                {
                    castSuccess = false;
                    rayOrigin = new Point3D();
                    rayDirection = new Vector3D();
                }
                else
                {
                    BaseCamera.CreateOrthographicMouseRay3D(mousePosition,
                                                                                    _frameworkElementViewportSize,
                                                                                    orthographicCamera.Position,
                                                                                    orthographicCamera.LookDirection,
                                                                                    orthographicCamera.UpDirection,
                                                                                    orthographicCamera.Width,
                                                                                    orthographicCamera.NearPlaneDistance,
                                                                                    out rayOrigin,
                                                                                    out rayDirection);

                    castSuccess = true;
                }
            }
            else
            {
                castSuccess = BaseCamera.CreatePerspectiveMouseRay3D(mousePosition,
                                                                                     _frameworkElementViewportSize,
                                                                                     ref _viewMatrix,
                                                                                     ref _projectionMatrix,
                                                                                     out rayOrigin,
                                                                                     out rayDirection);
            }


            if (!castSuccess)
            {
                rayHitPointOnAxis = new Point3D();
                return false;
            }


            Vector3D axisDirection = AxisDirection;
            if (_rotateTransform3D != null)
                axisDirection = _rotateTransform3D.Transform(axisDirection);

            return CameraMatrices.LineLineIntersection(_axisMoveCenterHitPoint, axisDirection, 
                                                       rayOrigin, rayDirection,
                                                       out rayHitPointOnAxis);
        }

        private static GeometryModel3D CreateAxisModel3D(Vector3D axisVector, double length, double startBoxSize, double endBoxSize, Color color)
        {
            BoxMesh3D axisMesh = null;

            if (length > endBoxSize) // length is including the end box
            {
                double endPosition = length - endBoxSize;
                var startPoint = new Point3D(axisVector.X * endPosition * 0.5, axisVector.Y * endPosition * 0.5, axisVector.Z * endPosition * 0.5);
                var size = new Size3D((Math.Abs(axisVector.X) > 0.5) ? endPosition : startBoxSize,
                                                (Math.Abs(axisVector.Y) > 0.5) ? endPosition : startBoxSize,
                                                (Math.Abs(axisVector.Z) > 0.5) ? endPosition : startBoxSize);
                axisMesh = new BoxMesh3D(startPoint, size, 1, 1, 1);
            }
            else
            {
                axisMesh = null;
                length = endBoxSize;
            }

            var boxSize = new Point3D(axisVector.X * (length - endBoxSize * 0.5), axisVector.Y * (length - endBoxSize * 0.5), axisVector.Z * (length - endBoxSize * 0.5));
            var size2 = new Size3D(endBoxSize, endBoxSize, endBoxSize);

            var endBoxMesh = new BoxMesh3D(boxSize, size2, 1, 1, 1);

            MeshGeometry3D combinedMesh;
            if (axisMesh != null)
                combinedMesh = MeshUtils.CombineMeshes(axisMesh.Geometry, endBoxMesh.Geometry);
            else
                combinedMesh = endBoxMesh.Geometry;

            return new GeometryModel3D(combinedMesh, new DiffuseMaterial(new SolidColorBrush(color)));
        }

        private void UpdateAxisElement()
        {
            // Repaint the axesVisual3D
            if (AxisElement3D.Visibility == Visibility.Visible)
            {
                AxisElement3D.Visibility = Visibility.Hidden;
                AxisElement3D.Visibility = Visibility.Visible;
            }
            else
            {
                AxisElement3D.Visibility = Visibility.Visible;
                AxisElement3D.Visibility = Visibility.Hidden;
            }
        }

        private void OnAxisMouseMoveStartedCallback(object sender, MouseButtonEventArgs e)
        {
            if (IsShowingOnlyBox)
            {
                // When showing only box, we do not need to do anything else
                // Just remember the mouse position
                _isMouseMoving = true;
                _axisMoveCenterHitPointLine2D = e.GetPosition(_mouseMoveFrameworkElement);

                if (OnScaleStartedCallback != null) 
                    OnScaleStartedCallback();

                return;
            }


            Media3D.Transform3D transform;
            _mouseMoveViewport3D = ViewportHelpers.GetParentViewport(AxisElement3D, out transform); // find out the Viewport3D that owns this visual
            if (_mouseMoveViewport3D == null)
                return;
            
            if ((AxisElement3D != null) && (AxisElement3D.CustomEventSource != null))
                _mouseMoveFrameworkElement = AxisElement3D.CustomEventSource;
            else
                _mouseMoveFrameworkElement = _mouseMoveViewport3D;

            _frameworkElementViewportSize = ViewportMath.GetElementSize(_mouseMoveViewport3D);

            if (_frameworkElementViewportSize.IsEmpty)
                return;

            _usingOrtographicCamera = (_mouseMoveViewport3D != null) && (_mouseMoveViewport3D.Camera is System.Windows.Media.Media3D.OrthographicCamera);

            if (!_usingOrtographicCamera) // perspective camera
            {
                // When the camera matrices cannot be get, the mouse move will not work
                if (!BaseCamera.GetCameraMatrixes(_mouseMoveViewport3D, out _viewMatrix, out _projectionMatrix))
                    return;
            }


            // Calculate the center of the axis (in world coords) from the parent transformation
            if ((transform == null) || transform.Value.IsIdentity)
            {
                _axisMoveCenterHitPoint = new Point3D(0, 0, 0);
            }
            else
            {
                _axisMoveCenterHitPoint = new Point3D(transform.Value.OffsetX, transform.Value.OffsetY, transform.Value.OffsetZ);

                if (double.IsNaN(_axisMoveCenterHitPoint.X) || double.IsNaN(_axisMoveCenterHitPoint.Y) || double.IsNaN(_axisMoveCenterHitPoint.Z))
                    return;
            }
            
            // Apply also the transformation of the AxisElement3D.Model
            if ((AxisModel3D.Transform != null))
            {
                if (!AxisModel3D.Transform.Value.IsIdentity)
                    _axisMoveCenterHitPoint = AxisModel3D.Transform.Transform(_axisMoveCenterHitPoint);
            }

            // Update _axisMoveCenterHitPointLine2D, _axisMoveCenterHitPointLineDirection and _axisMoveCenterHitPointLineLength
            if (!UpdateAxisMoveVector())
                return;


            // Cast a ray from the camera through the mouse position and intersect it with the axis line
            Point mousePosition = e.GetPosition(_mouseMoveFrameworkElement);
            if (!MouseCameraRayAxisIntersection(mousePosition, out _axisMoveCenterHitPoint))
                return;

            _isMouseMoving = true;

            // Raise event
            if (OnScaleStartedCallback != null)
                OnScaleStartedCallback();
        }

        // Event is raised when mouse button is released (even if it is released outside the visual.
        private void OnAxisMouseMoveEndedCallback(object sender, MouseButtonEventArgs e)
        {
            _isMouseMoving = false;
            _mouseMoveViewport3D = null;

            // Raise event
            if (OnScaleEndedCallback != null)
                OnScaleEndedCallback();
        }
        
        private void OnAxisMouseMovedCallback(object sender, MouseEventArgs e)
        {
            if (!_isMouseMoving)
                return;


            Point mousePosition = e.GetPosition(_mouseMoveFrameworkElement);

            double scaleValue;
            Vector3D scaleVector;

            if (IsShowingOnlyBox && UsedScreenMouseDistance > 0)
            {
                Vector fromMouseDown = new Vector(mousePosition.X - _axisMoveCenterHitPointLine2D.X,
                                                  mousePosition.Y - _axisMoveCenterHitPointLine2D.Y);

                var dot = Vector.Multiply(fromMouseDown, CenterBoxScaleScreenDirection);

                if (dot > 0)
                    scaleValue = 1 + dot / UsedScreenMouseDistance;
                else
                    scaleValue = 1/(1 - dot/UsedScreenMouseDistance);

                scaleVector = new Vector3D(scaleValue, scaleValue, scaleValue);
            }
            else
            {
                Point mousePositionOnAxisLine = CameraMatrices.ProjectPointOntoLine(_axisMoveCenterHitPointLine2D, _axisMoveCenterHitPointLineDirection, mousePosition);

                Point3D rayHitPoint;
                if (!MouseCameraRayAxisIntersection(mousePositionOnAxisLine, out rayHitPoint))
                    return;

                Vector3D hitToHitDirection = rayHitPoint - _axisMoveCenterHitPoint;


                double hitDistance = hitToHitDirection.Length;
                Vector3D axisDirection = AxisDirection;
                if (_rotateTransform3D != null)
                    axisDirection = _rotateTransform3D.Transform(axisDirection);

                double dotProduct  = Vector3D.DotProduct(hitToHitDirection, axisDirection);

                if (dotProduct > 0)
                    scaleValue = 1 + hitDistance / Length;
                else
                    scaleValue = 1 / (1 + hitDistance / Length);


                // Scale only in the main direction of the axis
                if (Math.Abs(AxisDirection.X) > 0.5)
                    scaleVector = new Vector3D(scaleValue, 1, 1);
                else if (Math.Abs(AxisDirection.Y) > 0.5)
                    scaleVector = new Vector3D(1, scaleValue, 1);
                else if (Math.Abs(AxisDirection.Z) > 0.5)
                    scaleVector = new Vector3D(1, 1, scaleValue);
                else
                    scaleVector = AxisDirection * scaleValue;
            }

            if (OnScalingCallback != null)
                OnScalingCallback(scaleVector.X, scaleVector.Y, scaleVector.Z);
        }
    }
}
