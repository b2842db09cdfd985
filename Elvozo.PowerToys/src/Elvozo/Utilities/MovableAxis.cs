using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Elvozo.Meshes;
using Elvozo.Common;
using Elvozo.Cameras;
using Elvozo;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Elvozo.Utilities;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace Elvozo.Utilities
{
    // MovableAxis is a small helper class for the SelectionAxisVisual3D and SelectionRingsVisual3D classes.
    // It can be used to create a moving axis or ring.

    // The actual axis 3D model must be passed to constructor - then the axis can be moved in 3D space.

    // Please see the Elvozo.PowerToys documentation for more info.

    public class MovableAxis
    {
        private Color _color;
        private double _length;
        private double _radius;
        private double _arrowRadius;
        /// <summary>
        /// Set in MouseMoveStarted, first to the axis origin in world space and then replaced by
        /// the point on the axis under the mouse; each move delta is measured from it.
        /// </summary>
        private Point3D _startMovingPoint3D;

        /// <summary>
        /// Projected axis start, in screen (viewport pixel) coordinates, recorded when the drag
        /// starts.
        /// </summary>
        private Point _screenAxisPointOnMouseDown2D;  // screen axis point on mouse _down
        /// <summary>
        /// Unit direction of the axis on screen; mouse positions are snapped onto this line before
        /// the 3D intersection.
        /// </summary>
        private Vector _screenAxisVector;             // normalized axis vector after projecting it to Mouse _down point

        bool _isMoving;
        private Viewport3D _viewport;

        bool _isOrthographicCamera;

        private FrameworkElement _viewportElement;

        private Matrix3D _viewMatrix;
        private Matrix3D _projectionMatrix;

        private Size _surfaceRenderSize;

        /// <summary>
        /// Receives the total offset from the drag start point, not a per-event step.
        /// </summary>
        public System.Action<Vector3D> OnMovingCallback;
        public System.Action OnMoveStartedCallback;
        public System.Action OnMoveEndedCallback;

        /// <summary>
        /// AxisDirection holds the information about the axis direction.
        /// <para>For example if this is an X axis then the value is (1, 0, 0).</para>
        /// </summary>
        public Vector3D AxisDirection { get; private set; }

        /// <summary>
        /// AxisModel3D holds the UIElement3D.Model3D instance of the MouseMovableUIElement3D of this axis.
        /// </summary>
        public Model3D AxisModel3D
        {
            get { return AxisElement3D.Model; }
        }

        /// <summary>
        /// AxisElement3D is an instance to MouseMovableUIElement3D element - that is 3D UIElement that can be used for mouse manipulation (Move, Rotate). 
        /// </summary>
        public MouseMovableUIElement3D  AxisElement3D { get; private set; }


        /// <summary>
        /// Color property defines the axis color.
        /// </summary>
        public Color Color
        {
            get { return _color; }
            set
            {
                _color = value;

                // Change color on existing model
                if (AxisModel3D != null)
                    ModelUtils.ChangeMaterial(AxisModel3D, new DiffuseMaterial(new SolidColorBrush(value)), null);
            }
        }

        /// <summary>
        /// Length property defines the axis length.
        /// </summary>
        public double Length
        {
            get { return _length; }
            set
            {
                _length = value;

                // Change length - returns a new GeometryModel3D
                if (AxisModel3D != null)
                {
                    // A new mesh replaces the old one, so the current transform is copied over to
                    // keep its placement.
                    var gm = GenerateAxisModel(AxisDirection, _length, _radius, _arrowRadius, Color);
                    gm.Transform = AxisModel3D.Transform;

                    AxisElement3D.Model = gm;

                    ForceRedraw();
                }
            }
        }

        /// <summary>
        /// Radius property defines the axis radius.
        /// </summary>
        public double Radius
        {
            get { return _radius; }
            set
            {
                _radius = value;

                // Change Radius - returns a new GeometryModel3D
                if (AxisModel3D != null)
                {
                    var gm = GenerateAxisModel(AxisDirection, _length, _radius, _arrowRadius, Color);
                    gm.Transform = AxisModel3D.Transform;

                    AxisElement3D.Model = gm;

                    ForceRedraw();
                }
            }
        }

        /// <summary>
        /// ArrowRadius property defines the axis arrow radius.
        /// </summary>
        public double ArrowRadius
        {
            get { return _arrowRadius; }
            set
            {
                _arrowRadius = value;

                // Change Radius - returns a new GeometryModel3D
                if (AxisModel3D != null)
                {
                    var gm = GenerateAxisModel(AxisDirection, _length, _radius, _arrowRadius, Color);
                    gm.Transform = AxisModel3D.Transform;

                    AxisElement3D.Model = gm;
                    ForceRedraw();
                }
            }
        }

        /// <summary>
        /// SelectedMaterial defines the Material that is used when the axis is selected (mouse over).
        /// </summary>
        public Material SelectedMaterial
        {
            get { return AxisElement3D.SelectedMaterial; }
            set  { AxisElement3D.SelectedMaterial = value; }
        }

        /// <summary>
        /// SelectedCursor defines the mouse cursor that is used when the axis is selected (mouse over).
        /// </summary>
        public Cursor SelectedCursor
        {
            get { return AxisElement3D.SelectedCursor; }
            set { AxisElement3D.SelectedCursor = value; }
        }

      
        /// <summary>
        /// Constructor with params that defines the axis geometry properties.
        /// </summary>
        public MovableAxis(Vector3D vector, double length, double radius, double arrowRadius, Color color, string name = null)
        {
            AxisDirection = vector;
            _color = color;
            _length = length;
            _radius = radius;
            _arrowRadius = arrowRadius;

            GeometryModel3D axisModel = GenerateAxisModel(vector, length, _radius, _arrowRadius, color);

            AxisElement3D = new MouseMovableUIElement3D(axisModel);

            if (name != null)
                AxisElement3D.SetName(name);

            AxisElement3D.MouseMoveStartedCallback = MouseMoveStarted;
            // Uses += while the other two callbacks use =, so a handler set on the element before
            // this point stays attached here as well.
            AxisElement3D.MouseMoveEndedCallback += MouseMoveEnded;
            AxisElement3D.MouseMovedCallback = MouseMoved;
        }

        private RotateTransform3D _rotateTransform;

        /// <summary>
        /// SetRotation allows setting a rotation transformation that will be used during calculating the axis orientation.
        /// <para>This is used in the SelectionAxisVisual3D when the selections direction is used for X, Y and Z directions in axis.</para>
        /// </summary>
        public void SetRotation(RotateTransform3D rotateTransform)
        {
            // It is applied to AxisDirection in both the screen projection and the ray
            // intersection, so both use the same rotated axis.
            _rotateTransform = rotateTransform;
        }

        
        private bool GetMousePostionOn2DLine(Point mousePoint, out Point3D resultMouse3DPoint)
        {
            Point3D rayPosition;
            Vector3D rayDirection;

            if (_isOrthographicCamera)
            {
                var ortographicCamera = _viewport.Camera as OrthographicCamera;
                if (ortographicCamera == null)
                {
                    // False means the camera type changed since the drag started; the caller then
                    // skips this start or this move.
                    resultMouse3DPoint = new Point3D(0, 0, 0);
                    return false;
                }

                BaseCamera.CreateOrthographicMouseRay3D(mousePoint,
                                                        _surfaceRenderSize,
                                                        ortographicCamera.Position,
                                                        ortographicCamera.LookDirection,
                                                        ortographicCamera.UpDirection,
                                                        ortographicCamera.Width,
                                                        ortographicCamera.NearPlaneDistance,
                                                        out rayPosition,
                                                        out rayDirection);
            }
            else
            {
                // Uses the view and projection matrices cached at drag start, so camera changes during
                // a drag are not picked up.
                bool res = BaseCamera.CreatePerspectiveMouseRay3D(mousePoint, _surfaceRenderSize, ref _viewMatrix, ref _projectionMatrix, out rayPosition, out rayDirection);
                if (!res)
                {
                    resultMouse3DPoint = new Point3D(0, 0, 0);
                    return false;
                }
            }

            Vector3D axisVector = AxisDirection;

            if (_rotateTransform != null)
                axisVector = _rotateTransform.Transform(axisVector);

            bool isInDistance;

            // Finds the point on the axis line through the drag start closest to the mouse ray;
            // false when no usable intersection exists, for example when the ray runs parallel to
            // the axis.
            isInDistance = CameraMatrices.LineLineIntersection(_startMovingPoint3D,
                                                               axisVector,
                                                               rayPosition,
                                                               rayDirection,
                                                               out resultMouse3DPoint);

            return isInDistance;
        }

        private void ForceRedraw()
        {
            // This will force re-render of the AxisModel
            if (AxisElement3D.Visibility == Visibility.Visible)
            {
                AxisElement3D.Visibility = Visibility.Collapsed;
                AxisElement3D.Visibility = Visibility.Visible;
            }
            else
            {
                AxisElement3D.Visibility = Visibility.Visible;
                AxisElement3D.Visibility = Visibility.Collapsed;
            }
        }

        private bool PrepareScreenAxisPointsFor2DMovement()
        {
            // from world to screen (viewport pixel) space
            var worldToScreenMatrix = CameraMatrices.GetWorldToScreenMatrix(_viewport);
            // A zero matrix means the viewport has no usable camera.
            if (worldToScreenMatrix == Constants.ZeroMatrix)
                return false; // No camera

            Point3D p1 = _startMovingPoint3D;
            Vector3D v1 = AxisDirection;
            if (_rotateTransform != null)
                v1 = _rotateTransform.Transform(v1);

            // The axis end point. With Length 0 both projected points are the same, and the
            // screen vector cannot be normalized.
            Point3D p2 = p1 + v1 * Length; // end point of axis

            var projectedPoint1 = (Point4D)p1 * worldToScreenMatrix;
            var projectedPoint2 = (Point4D)p2 * worldToScreenMatrix;

            // W equal to zero would divide by zero in the perspective division below.
            if (MathUtils.IsZero(projectedPoint1.W) || MathUtils.IsZero(projectedPoint2.W))
                return false;

            // Projected points are in screen space - pixels of the viewport
            _screenAxisPointOnMouseDown2D = new Point(projectedPoint1.X / projectedPoint1.W, projectedPoint1.Y / projectedPoint1.W);
            var screenPoint2 = new Point(projectedPoint2.X / projectedPoint2.W, projectedPoint2.Y / projectedPoint2.W);

            _screenAxisVector = screenPoint2 - _screenAxisPointOnMouseDown2D;
            // Example: projected points (0,0) and (0.3,0.4) give a difference of (0.3,0.4), which
            // normalizes to (0.6,0.8).
            _screenAxisVector.Normalize();

            return true;
        }


        private static GeometryModel3D GenerateAxisModel(Vector3D vector, double length, double radius, double arrowRadius, Color color)
        {
            // Min and Max make the shaft radius never bigger than the arrow radius, whatever order
            // the values come in. Example: radius 3 and arrowRadius 1 give a shaft of 1 and an
            // arrow of 3.
            var axis = new ArrowMesh3D(new Point3D(0, 0, 0), new Point3D(vector.X * length, vector.Y * length, vector.Z * length), Math.Min(radius, arrowRadius), Math.Max(radius, arrowRadius), 45.0, 8, false);
            var material = new DiffuseMaterial(new SolidColorBrush(color));
            var gm = new GeometryModel3D(axis.Geometry, material);

            return gm;
        }

        private void MouseMoveStarted(object sender, MouseButtonEventArgs e)
        {
            Transform3D visual3DTransform;
            // Each drag looks up the viewport and the accumulated transform again, so the axis may
            // be moved between drags.
            _viewport = ViewportHelpers.GetParentViewport(AxisElement3D, out visual3DTransform);
            if (_viewport == null)
                return;

            // CustomEventSource is defined in MouseMovableUIElement3D
            if (AxisElement3D != null)
            {
                if (AxisElement3D.CustomEventSource != null)
                    _viewportElement = AxisElement3D.CustomEventSource as FrameworkElement;
                else
                    _viewportElement = _viewport;
            }
            else
            {
                _viewportElement = _viewport;
            }

            // Every early return below leaves _isMoving false, so MouseMoved ignores the whole
            // drag.
            _surfaceRenderSize = ViewportMath.GetElementSize(_viewport);

            if (_surfaceRenderSize.IsEmpty)
                return;

            _isOrthographicCamera = (_viewport != null && _viewport.Camera is OrthographicCamera);
            if (!_isOrthographicCamera)
            {
                // Get viewport camera view and projection matrix
                var isCameraMatrixOk = BaseCamera.GetCameraMatrixes(_viewport, out _viewMatrix, out _projectionMatrix);
                if (!isCameraMatrixOk)
                    return;
            }


            // Start position is (0, 0, 0) - multiplied by visual3DTransform
            if (visual3DTransform == null || visual3DTransform.Value.IsIdentity)
            {
                _startMovingPoint3D = new Point3D(0, 0, 0);
            }
            else
            {
                // Only the translation part of the parent transform is used; rotation and scale of
                // the parent do not shift the start point.
                _startMovingPoint3D = new Point3D(visual3DTransform.Value.OffsetX, visual3DTransform.Value.OffsetY, visual3DTransform.Value.OffsetZ);

                // Strange, this cannot happen, but with some WPF version it happens in MouseCameraController to remove this control point
                if (double.IsNaN(_startMovingPoint3D.X) || double.IsNaN(_startMovingPoint3D.Y) || double.IsNaN(_startMovingPoint3D.Z))
                    return;
            }

            if (AxisModel3D.Transform != null)
            {
                if (!AxisModel3D.Transform.Value.IsIdentity)
                    _startMovingPoint3D = AxisModel3D.Transform.Transform(_startMovingPoint3D);
            }


            if (!PrepareScreenAxisPointsFor2DMovement())
                return;

            // The position is taken relative to the element that sends the moves, so drag-start
            // and move coordinates use the same reference.
            Point mousePoint = e.GetPosition(_viewportElement);

            // If the mouse ray cannot be intersected with the axis, then GetMousePostionOn2DLine returns false
            // and moving is not started.
            if (!GetMousePostionOn2DLine(mousePoint, out _startMovingPoint3D))
                return;


            // Moving is started
            _isMoving = true;


            // Call OnMoveStartedCallback callback
            if (OnMoveStartedCallback != null)
                OnMoveStartedCallback();
        }

        private void MouseMoveEnded(object sender, MouseButtonEventArgs e)
        {
            _isMoving = false;
            // Clearing the viewport means the next drag resolves the camera and viewport again.
            _viewport = null;

            // Call MoveEndedCallback callback
            if (OnMoveEndedCallback != null)
                OnMoveEndedCallback();
        }

        private  void MouseMoved(object sender, MouseEventArgs e)
        {
            if (!_isMoving)
                return;

            Point mouseMovePoint0 = e.GetPosition(_viewportElement);

            Point mouseMovePoint;
            // Snapping the mouse onto the projected axis line first keeps the ray close to the
            // axis, so sideways mouse motion does not change the result.
            mouseMovePoint = CameraMatrices.ProjectPointOntoLine(_screenAxisPointOnMouseDown2D, _screenAxisVector, mouseMovePoint0);

            Point3D mouse3DPoint;
            // Moves whose ray cannot meet the axis are dropped; the next valid move still reports
            // the full offset from the start point.
            if (!GetMousePostionOn2DLine(mouseMovePoint, out mouse3DPoint))
                return;

            // Call MoveCallback callback
            if (OnMovingCallback != null)
                OnMovingCallback(mouse3DPoint - _startMovingPoint3D);
        }
    }
}
