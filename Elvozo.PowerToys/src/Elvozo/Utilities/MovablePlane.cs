using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Input;
using Elvozo.Cameras;
using Elvozo.Common.Cameras;
using Elvozo.Common;
using Elvozo.Meshes;

namespace Elvozo.Utilities;

// This class provides functionality to show a transparent plane and allow the user to move this plane.
// The plane is defined with its X direction and Y direction. The resulting plane normal vector is calculated with a cross product.
public class MovablePlane
{
    private Color _color;
    private double _length;
    private double _radius;
    private double _planeOpacity;

    private Point3D _firstHitPoint3D;
    private Point _mouseDownPointOn2DPlane;
    private Vector _moveDirection2D;
    private bool _isMouseDown;

    private Viewport3D _viewport3D;
    private bool _isOrthographicCamera;
    private FrameworkElement _usedEventSource;

    private Matrix3D _viewMatrix;
    private Matrix3D _projectionMatrix;
    private Size _viewportSize;

    private GeometryModel3D _tubesGeometryModel3D; //Used to modify the Model3DGroup (the meshes used in ModelUIElement3D).
    private GeometryModel3D _planeGeometryModel3D; //Used to modify the Model3DGroup (the meshes used in ModelUIElement3D).
    private Model3DGroup _model3DGroup;
    private RotateTransform3D _rotateTransform;

    public Vector3D PlaneXDirection { get; private set; }
    public Vector3D PlaneYDirection { get; private set; }

    public Vector3D PlaneNormal { get; private set; }

    public Model3D PlaneModel3D { get { return PlaneElement3D.Model; } }
    public MouseMovableUIElement3D PlaneElement3D { get; private set; }

    public Color Color
    {
        get { return _color; }
        set
        {
            _color = value;

            if (PlaneModel3D != null)
                UpdatePlane();
        }
    }

    public double Length
    {
        get { return _length; }
        set
        {
            _length = value;

            if (PlaneModel3D != null)
                UpdatePlane();
        }
    }

    public double Radius
    {
        get { return _radius; }
        set
        {
            _radius = value;

            if (PlaneModel3D != null)
                UpdatePlane();
        }
    }

    public double PlaneOpacity
    {
        get { return _planeOpacity; }
        set
        {
            _planeOpacity = value;

            if (PlaneModel3D != null)
                UpdatePlane();
        }
    }

    public Material SelectedMaterial
    {
        get { return PlaneElement3D.SelectedMaterial; }
        set { PlaneElement3D.SelectedMaterial = value; }
    }

    public Cursor SelectedCursor
    {
        get { return PlaneElement3D.SelectedCursor; }
        set { PlaneElement3D.SelectedCursor = value; }
    }

    // Default value is 6.
    // Set to 3 or 4 to display less tube segments.
    // Set it to 8 or more to smooth the tubes.
    public int TubeSegmentsCount = 6;

    #region Public methods
    public MovablePlane(Vector3D planeXDirection, Vector3D planeYDirection, double length, double radius, Color color, string? name = null)
    {
        PlaneXDirection = planeXDirection;
        PlaneYDirection = planeYDirection;
        PlaneNormal = Vector3D.CrossProduct(planeXDirection, planeYDirection);

        _color  = color;
        _length = length;
        _radius = radius;
        _planeOpacity = 0.5;

        Model3D model3D = CreatePlane();

        PlaneElement3D = new MouseMovableUIElement3D(model3D);

        if (name != null)
            PlaneElement3D.SetName(name);

        PlaneElement3D.MouseMoveStartedCallback = OnMouse_MoveStarted;
        PlaneElement3D.MouseMoveEndedCallback += OnMouse_MoveEnded;
        PlaneElement3D.MouseMovedCallback = OnMouse_Moved;
    }

    // Set the rotation transformation that is set on the PlaneModel3D.
    //This rotation is used to correctly calculate the plane normal.
    public void SetRotation(RotateTransform3D rotateTransform)
    {
        _rotateTransform = rotateTransform;
    }
    #endregion

    #region Private methods

    //
    // Call UpdatePlane every time when any property that influences the look of the plane is changed.
    //
    private void UpdatePlane()
    {
        CreatePlane();

        _model3DGroup.Transform = PlaneModel3D.Transform;
        PlaneElement3D.Model = _model3DGroup;

        UpdateVisual();
    }

    private void UpdateVisual()
    {
        // It is not enough to update PlaneElement3D.Model.
        // This will update the visualized plane, but the mouse hit test will still use the hitbox of the old plane location and size.

        // Workaround: manually update the visual: first disable it and then enable.

        if (PlaneElement3D.Visibility == Visibility.Visible)
        {
            PlaneElement3D.Visibility = Visibility.Collapsed;
            PlaneElement3D.Visibility = Visibility.Visible;
        }
        else
        {
            PlaneElement3D.Visibility = Visibility.Visible;
            PlaneElement3D.Visibility = Visibility.Collapsed;
        }
    }

    private bool CreatePlaneHit(Point mousePosition, out Point3D hitPoint3D)
    {
        bool result;
        Point3D mouseRayOrigin;
        Vector3D mouseRayDirection;

        if (_isOrthographicCamera)
        {
            var orthographicCamera = _viewport3D.Camera as OrthographicCamera;

            if (orthographicCamera == null)
            {
                hitPoint3D = new Point3D();
                return false;
            }

            BaseCamera.CreateOrthographicMouseRay3D(
                        mousePosition,
                        _viewportSize,
                        orthographicCamera.Position,
                        orthographicCamera.LookDirection,
                        orthographicCamera.UpDirection,
                        orthographicCamera.Width,
                        orthographicCamera.NearPlaneDistance,
                        out mouseRayOrigin, out mouseRayDirection);

            result = true;
        }
        else
        {
            result = BaseCamera.CreatePerspectiveMouseRay3D(
                        mousePosition,
                        _viewportSize,
                        ref _viewMatrix,
                        ref _projectionMatrix,
                        out mouseRayOrigin, out mouseRayDirection);
        }

        if (!result)
        {
            hitPoint3D = new Point3D();
            return false;
        }

        var planeNormal = PlaneNormal;

        if (_rotateTransform != null)
            planeNormal = _rotateTransform.Transform(planeNormal);

        return CameraMatrices.RayPlaneIntersection(mouseRayOrigin, mouseRayDirection, _firstHitPoint3D, planeNormal, out hitPoint3D);
    }

    private bool CalculateMoveDirection2D()
    {
        // The best way to get the match between 2D movement before transformation and the new relative 3D move vector,
        // we need to calculate the transformation all the way to the 2D screen position of the mouse.
        // Once we have that information, we can calculate the X and Y viewport movement direction as a 2D vector.
        // Then later when we create the 3D vector, we can calculate the component of this 3D vector that lies in this 2D move direction.

        Matrix3D fullCameraMatrix = CameraMatrices.GetWorldToScreenMatrix(_viewport3D);

        if (fullCameraMatrix == Constants.ZeroMatrix)
            return false;

        Point3D startPosition = _firstHitPoint3D; //Center

        Point3D endPosition = new Point3D(
            (PlaneXDirection.X + PlaneYDirection.X) * Length,
            (PlaneXDirection.Y + PlaneYDirection.Y) * Length,
            (PlaneXDirection.Z + PlaneYDirection.Z) * Length);

        Point4D startPosition4D = (Point4D)startPosition * fullCameraMatrix;
        Point4D endPosition4D   = (Point4D)endPosition   * fullCameraMatrix;

        if (MathUtils.IsZero(startPosition4D.W) || MathUtils.IsZero(endPosition4D.W))
            return false;

        _mouseDownPointOn2DPlane = new Point(startPosition4D.X / startPosition4D.W, startPosition4D.Y / startPosition4D.W);

        Point moveToPoint = new Point(endPosition4D.X / endPosition4D.W, endPosition4D.Y / endPosition4D.W);

        _moveDirection2D = moveToPoint - _mouseDownPointOn2DPlane;
        _moveDirection2D.Normalize();

        return true;
    }

    private Model3D CreatePlane()
    {
        // Create vertical Tubes.
        var tubeLineMesh = new TubeLineMesh3D(
            new Point3D(
                PlaneXDirection.X * Length,
                PlaneXDirection.Y * Length,
                PlaneXDirection.Z * Length),
            new Point3D(
                (PlaneXDirection.X + PlaneYDirection.X) * Length,
                (PlaneXDirection.Y + PlaneYDirection.Y) * Length,
                (PlaneXDirection.Z + PlaneYDirection.Z) * Length),
            Radius, TubeSegmentsCount, generateTextureCoordinates: false, isStartPositionClosed: true, isEndPositionClosed: true);

        var tubeLineMesh2 = new TubeLineMesh3D(
            new Point3D(
                PlaneYDirection.X * Length,
                PlaneYDirection.Y * Length,
                PlaneYDirection.Z * Length),
            new Point3D(
                (PlaneXDirection.X + PlaneYDirection.X) * Length,
                (PlaneXDirection.Y + PlaneYDirection.Y) * Length,
                (PlaneXDirection.Z + PlaneYDirection.Z) * Length),
            Radius, TubeSegmentsCount, generateTextureCoordinates: false, isStartPositionClosed: true, isEndPositionClosed: true);

        var meshGeometry3D = MeshUtils.CombineMeshes(tubeLineMesh.Geometry, tubeLineMesh2.Geometry);

        var diffuseMaterial = new DiffuseMaterial(new SolidColorBrush(Color));

        _tubesGeometryModel3D = new GeometryModel3D(meshGeometry3D, diffuseMaterial);

        var half = Length / 2.0;

        // Create plane.
        var planeMesh = new PlaneMesh3D(
            new Point3D(
                (PlaneXDirection.X + PlaneYDirection.X) * half,
                (PlaneXDirection.Y + PlaneYDirection.Y) * half,
                (PlaneXDirection.Z + PlaneYDirection.Z) * half),
            Vector3D.CrossProduct(PlaneXDirection, PlaneYDirection),
            PlaneYDirection, //Up
            new Size(Length, Length), 1, 1);

        DiffuseMaterial planeMaterial = _planeOpacity < 1 ? new DiffuseMaterial(new SolidColorBrush(Color.FromArgb((byte)(_planeOpacity * 255d), Color.R, Color.G, Color.B))) : diffuseMaterial;
        _planeGeometryModel3D = new GeometryModel3D(planeMesh.Geometry, planeMaterial);
        _planeGeometryModel3D.BackMaterial = planeMaterial;

        _model3DGroup = new Model3DGroup();
        _model3DGroup.Children.Add(_tubesGeometryModel3D);
        _model3DGroup.Children.Add(_planeGeometryModel3D);

        return _model3DGroup;
    }
    #endregion

    #region MouseMove events
    private void OnMouse_MoveStarted(object sender, MouseButtonEventArgs e)
    {
        //...Get Transformation from Viewport3D to the current view...
        _viewport3D = ViewportHelpers.GetParentViewport(PlaneElement3D, out Transform3D? parentTransform3D);
        if (_viewport3D == null)
            return;

        _usedEventSource = PlaneElement3D.CustomEventSource != null ? PlaneElement3D.CustomEventSource : _viewport3D;
        _viewportSize = ViewportMath.GetElementSize(_viewport3D);
        if (_viewportSize.IsEmpty)
            return;

        _isOrthographicCamera = _viewport3D != null && _viewport3D.Camera is OrthographicCamera;
        if (!_isOrthographicCamera && !BaseCamera.GetCameraMatrixes(_viewport3D, out _viewMatrix, out _projectionMatrix))
            return;

        if (parentTransform3D != null && !parentTransform3D.Value.IsIdentity)
        {
            _firstHitPoint3D = new Point3D(parentTransform3D.Value.OffsetX, parentTransform3D.Value.OffsetY, parentTransform3D.Value.OffsetZ);

            if (double.IsNaN(_firstHitPoint3D.X) || double.IsNaN(_firstHitPoint3D.Y) || double.IsNaN(_firstHitPoint3D.Z))
                return;
        }
        else
        {
            _firstHitPoint3D = new Point3D(0, 0, 0);
        }

        if (PlaneModel3D.Transform != null)
        {
            if (!PlaneModel3D.Transform.Value.IsIdentity)
                _firstHitPoint3D = PlaneModel3D.Transform.Transform(_firstHitPoint3D);
        }

        var ok = CalculateMoveDirection2D();
        if (!ok)
            return;

        // Use event position from _usedEventSource so that we avoid problems when viewport3D is child of scrollviewer (or similar)
        Point mousePosition = e.GetPosition(_usedEventSource);

        var hitOk = CreatePlaneHit(mousePosition, out _firstHitPoint3D);
        if (!hitOk)
            return;

        _isMouseDown = true;

        OnMoveStartedCallback?.Invoke();
    }

    private void OnMouse_MoveEnded(object sender, MouseButtonEventArgs e)
    {
        _isMouseDown = false;
        _viewport3D = null;

        OnMoveEndedCallback?.Invoke();
    }

    private void OnMouse_Moved(object sender, MouseEventArgs e)
    {
        if (!_isMouseDown)
            return;

        // Use event position from _usedEventSource so that we avoid problems when viewport3D is child of scrollviewer (or similar)
        Point mousePosition = e.GetPosition(_usedEventSource);

        var ok = CreatePlaneHit(mousePosition, out Point3D planeHitPosition);
        if (!ok)
            return;

        var relativeMove3D = planeHitPosition - _firstHitPoint3D;

        OnMovingCallback?.Invoke(relativeMove3D);
    }

    public Action<Vector3D>? OnMovingCallback;
    public Action? OnMoveStartedCallback;
    public Action? OnMoveEndedCallback;

    #endregion
}
