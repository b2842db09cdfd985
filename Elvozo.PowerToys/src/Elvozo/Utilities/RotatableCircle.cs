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
using Elvozo.Visuals;
using Media3D = System.Windows.Media.Media3D;
#pragma warning disable CS1591

namespace Elvozo.Utilities
{
    /// <summary>
    /// Circle rotator that is stored in CircleElement3D property
    /// </summary>
    public class RotatableCircle
    {
        internal const int DefaultSegmentsCount      = 50;

        public MouseMovableUIElement3D CircleElement3D { get; private set; }

        Vector3D _normalVector3D;
        Brush _circleBrush;
        double _innerRadius;
        double _outerRadius;
        double _circleWidth;
        int _segmentsCount;
        bool _isUsingDefaultCircleWidth;

        private ModelRotatorVisual3D.CreateCustomCircleModel3DDelegate _modelCreationCallback;

        /// <summary>
        /// Returns the 3D model that represents the Circle used by the rotator.
        /// </summary>
        public Media3D.Model3D CircleModel3D
        {
            get { return CircleElement3D.Model; }
        }

        /// <summary>
        /// Gets or sets a delegate that will tell how the circle 3D model should be created.
        /// </summary>
        public ModelRotatorVisual3D.CreateCustomCircleModel3DDelegate CustomModelCreationCallback
        {
            get { return _modelCreationCallback; }
            set
            {
                _modelCreationCallback = value;

                if (CircleModel3D != null)
                    UpdateCircleModel3D();
            }
        }

        /// <summary>
        /// Gets or sets the normal of the circle (rotation will be from this vector).
        /// </summary>
        public Vector3D NormalVector3D
        {
            get { return _normalVector3D;  }
            set 
            {
                _normalVector3D = value;

                if (CircleModel3D != null)
                    UpdateCircleModel3D();
            }
        }

        /// <summary>
        /// Gets or sets the Brush that is used to fill the circle.
        /// </summary>
        public Brush CircleBrush
        {
            get { return _circleBrush; }
            set
            {
                _circleBrush = value;

                var geometryModel3D = CircleModel3D as GeometryModel3D;
                if (geometryModel3D != null)
                    geometryModel3D.Material = new DiffuseMaterial(value);
            }
        }

        /// <summary>
        /// Gets or sets the inner radius of the circle.
        /// </summary>
        public double InnerRadius
        {
            get { return _innerRadius; }
            set 
            { 
                _innerRadius = value;

                if (CircleModel3D != null)
                    UpdateCircleModel3D();
            }
        }

        /// <summary>
        /// Gets or sets the outer radius of the circle.
        /// </summary>
        public double OuterRadius
        {
            get { return _outerRadius; }
            set
            {
                _outerRadius = value;

                if (_isUsingDefaultCircleWidth)
                    _circleWidth = _outerRadius * 0.05;

                if (CircleModel3D != null)
                    UpdateCircleModel3D();
            }
        }

        /// <summary>
        /// Gets or sets the width of the circle.
        /// Set this property to double.NaN to use the default minimum width (OuterRadius * 0.05)
        /// </summary>
        public double CircleWidth
        {
            get { return _circleWidth; }
            set
            {
                if (double.IsNaN(value))
                {
                    _circleWidth = _outerRadius * 0.05;
                    _isUsingDefaultCircleWidth = true;
                }
                else
                {
                    _circleWidth = value;
                    _isUsingDefaultCircleWidth = false;
                }
                
                if (CircleModel3D != null)
                    UpdateCircleModel3D();
            }
        }

        /// <summary>
        /// Gets or sets the number of line segments from which the circle model is created.
        /// </summary>
        public int SegmentsCount
        {
            get { return _segmentsCount; }
            set
            {
                _segmentsCount = value;

                if (CircleModel3D != null)
                    UpdateCircleModel3D();
            }
        }


        /// <summary>
        /// Gets or sets the material that will be displayed when CircleElement3D is selected
        /// </summary>
        public Media3D.Material SelectedMaterial
        {
            get { return CircleElement3D.SelectedMaterial; }
            set { CircleElement3D.SelectedMaterial = value; }
        }


        /// <summary>
        /// Gets or sets the cursor displayed when the mouse is over the handle.
        /// </summary>
        public Cursor SelectedCursor
        {
            get { return CircleElement3D.SelectedCursor; }
            set { CircleElement3D.SelectedCursor = value; }
        }


        public System.Action            OnEnterCallback;
        public System.Action            OnLeaveCallback;
        public Action<double, Vector3D> OnRotatingCallback;
        public Action<Vector3D>         OnRotatingStartedCallback;
        public System.Action            OnRotatingEndedCallback;



        public RotatableCircle(Vector3D normalVector3D, double innerRadius, double outerRadius, Brush circleBrush, string name = null)
        {
            _normalVector3D = normalVector3D;
            _innerRadius    = innerRadius;
            _outerRadius    = outerRadius;
            _circleBrush    = circleBrush;
            _circleWidth    = _outerRadius * 0.05;
            _isUsingDefaultCircleWidth = true;

            _segmentsCount = DefaultSegmentsCount;


            Media3D.GeometryModel3D circleModel3D;
            if (_modelCreationCallback != null)
            {
                circleModel3D = _modelCreationCallback(normalVector3D, innerRadius, outerRadius, circleBrush);
            }
            else
            {
                circleModel3D = CreateCircleModel3D();
            }

            CircleElement3D = new MouseMovableUIElement3D(circleModel3D);
            
            if (name != null)
                CircleElement3D.SetName(name);

            CircleElement3D.MouseEnter += OnCircleElementMouseEnter;
            CircleElement3D.MouseLeave += OnCircleElementMouseLeave;

            CircleElement3D.MouseMoveStartedCallback  = OnRotationMouseMoveStarted;
            CircleElement3D.MouseMoveEndedCallback   += OnCircleMouseMoveEndedCallback;
            CircleElement3D.MouseMovedCallback        = OnCircleMouseMovedCallback;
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

        private bool       _usingOrtographicCamera;                                 // will be true if _mouseMoveViewport3D.Camera is OrthographicCamera
        private Point3D    _circleMoveCenterHitPoint;                               // Circle center (in world coords) when mouse down occurred
        private Vector3D    _circleCenterToCenterHitDirection;                       // Normalized direction from the circle center to the hit point when mouse down occurred
        private FrameworkElement _mouseMoveFrameworkElement;
        private Matrix3D         _viewMatrix;
        private Matrix3D         _projectionMatrix;
        private Size             _frameworkElementViewportSize;

        private RotateTransform3D _rotateTransform3D;                            // RotateTransform3D object that is set to the RotateTransformation in the ModelRotatorVisual3D.

        private Vector3D         _circleNormalVector3D;

        // Returns false when the mouse ray cannot be created or when the ray does not intersect the circle plane
        // The function assigns the result to the out rayHitPointToPlane parameter
        private bool MouseCameraRayPlaneIntersection(Point mousePosition, out Point3D rayHitPointToPlane)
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
                rayHitPointToPlane = new Point3D();
                return false;
            }

            Vector3D planeNormal = _circleNormalVector3D;
            if (_rotateTransform3D != null)
                planeNormal = _rotateTransform3D.Transform(planeNormal);
            

            return MathUtils.RayPlaneIntersection(rayOrigin, rayDirection, _circleMoveCenterHitPoint, planeNormal, out rayHitPointToPlane);
        }

        // Creates a new circle model, updates CircleElement3D.Model and toggles the CircleElement3D visibility
        private void UpdateCircleModel3D()
        {
            Media3D.Transform3D originalTransform;
            if (CircleElement3D.Model != null)
                originalTransform = CircleElement3D.Model.Transform;
            else
                originalTransform = null;

            Media3D.GeometryModel3D newModel;
            if (_modelCreationCallback != null)
                newModel = _modelCreationCallback(_normalVector3D, _innerRadius, _outerRadius, _circleBrush);
            else
                newModel = CreateCircleModel3D();

            if (originalTransform != null)
                newModel.Transform = originalTransform;

            CircleElement3D.Model = newModel;

            // Repaint the circleVisual3D
            if (CircleElement3D.Visibility == Visibility.Visible)
            {
                CircleElement3D.Visibility = Visibility.Hidden;
                CircleElement3D.Visibility = Visibility.Visible;
            }
            else
            {
                CircleElement3D.Visibility = Visibility.Visible;
                CircleElement3D.Visibility = Visibility.Hidden;
            }
        }
        

        private Media3D.GeometryModel3D CreateCircleModel3D()
        {
            var tubeMesh3D = new TubeMesh3D(new Point3D(0, 0, 0), _normalVector3D, _outerRadius, _innerRadius, _circleWidth, _segmentsCount);

            var diffuseMaterial = new DiffuseMaterial(_circleBrush);

            var newModel = new Media3D.GeometryModel3D(tubeMesh3D.Geometry, diffuseMaterial);

            return newModel;
        }

        private void OnCircleElementMouseEnter(object sender, MouseEventArgs e)
        {
            if (OnEnterCallback != null)
                OnEnterCallback();
        }

        private void OnCircleElementMouseLeave(object sender, MouseEventArgs e)
        {
            if (OnLeaveCallback != null)
                OnLeaveCallback();
        }

        private void OnRotationMouseMoveStarted(object sender, MouseButtonEventArgs e)
        {
            Media3D.Transform3D circleTransform;
            _mouseMoveViewport3D = ViewportHelpers.GetParentViewport(CircleElement3D, out circleTransform);  // find the Viewport3D that owns this visual

            if (_mouseMoveViewport3D == null)
                return;

            if ((CircleElement3D != null) && (CircleElement3D.CustomEventSource != null))
                _mouseMoveFrameworkElement = CircleElement3D.CustomEventSource;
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


            Point3D hitPoint;

            // Circle center and normal in world coordinates
            if ((circleTransform == null) || circleTransform.Value.IsIdentity)
            {
                hitPoint              = new Point3D(0, 0, 0);
                _circleNormalVector3D = _normalVector3D;
            }
            else
            {
                hitPoint = new Point3D(circleTransform.Value.OffsetX, circleTransform.Value.OffsetY, circleTransform.Value.OffsetZ);

                if (double.IsNaN(hitPoint.X) || double.IsNaN(hitPoint.Y) || double.IsNaN(hitPoint.Z))
                    return;

                _circleNormalVector3D = circleTransform.Transform(_normalVector3D);
            }

            if (CircleModel3D.Transform != null && !CircleModel3D.Transform.Value.IsIdentity)
            {
                _circleMoveCenterHitPoint = new Point3D(CircleModel3D.Transform.Value.OffsetX,
                                                        CircleModel3D.Transform.Value.OffsetY,
                                                        CircleModel3D.Transform.Value.OffsetZ);

                hitPoint = CircleModel3D.Transform.Transform(hitPoint);
            }
            else
            {
                _circleMoveCenterHitPoint = hitPoint;
            }



            Point mousePosition = e.GetPosition(_mouseMoveFrameworkElement);

            if (!MouseCameraRayPlaneIntersection(mousePosition, out hitPoint))
                return;

            _circleCenterToCenterHitDirection = hitPoint - _circleMoveCenterHitPoint;
            _circleCenterToCenterHitDirection.Normalize();
            _isMouseMoving = true;


            // Raise event
            if (OnRotatingStartedCallback != null)
                OnRotatingStartedCallback(_normalVector3D);
        }

        // Event is raised when mouse button is released (even if it is released outside the visual.
        private void OnCircleMouseMoveEndedCallback(object sender, MouseButtonEventArgs e)
        {
            _isMouseMoving = false;
            _mouseMoveViewport3D = null;

            // Raise event
            if (OnRotatingEndedCallback != null)
                OnRotatingEndedCallback();
        }
        
        private void OnCircleMouseMovedCallback(object sender, MouseEventArgs e)
        {
            if (!_isMouseMoving)
                return;
            
            Point mousePosition = e.GetPosition(_mouseMoveFrameworkElement);

            Point3D rayHitPoint;
            if (!MouseCameraRayPlaneIntersection(mousePosition, out rayHitPoint))
                return;

            Vector3D centerHitToMouseHitDirection = rayHitPoint - _circleMoveCenterHitPoint;
            centerHitToMouseHitDirection.Normalize(); // Normalize is needed for correct dot product calculation

            double rotationAngle = Math.Acos(Vector3D.DotProduct(centerHitToMouseHitDirection, _circleCenterToCenterHitDirection));

            // The sign of the rotation angle is get from the cross product of both directions compared with the circle normal
            if (Vector3D.DotProduct(Vector3D.CrossProduct(centerHitToMouseHitDirection, _circleCenterToCenterHitDirection), _circleNormalVector3D) > 0)
                rotationAngle = -rotationAngle;

            rotationAngle = rotationAngle * 180/Math.PI;

            if (OnRotatingCallback != null)
                OnRotatingCallback(rotationAngle, _normalVector3D);
        }
    }
}
