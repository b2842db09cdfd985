using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using Elvozo.Common;
using Elvozo.Meshes;
using Elvozo.Utilities;

namespace Elvozo.Visuals;

/// <summary>
/// PlaneVisual3D is a visual that represents a plane with optional specified number of divisions.
/// </summary>
public class PlaneVisual3D : BaseModelVisual3D
{
    #region CenterPosition dependency property

    /// <summary>
    /// Identifies the CenterPosition dependency property
    /// </summary> 
    public static readonly DependencyProperty CenterPositionProperty =
        DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(PlaneVisual3D),
                                    new PropertyMetadata(new Point3D(0, 0, 0), OnBasicPropertyChanged));

    /// <summary>
    /// Gets or sets the CenterPosition property.
    /// This property sets the 3D position for the center of the plane.
    /// </summary>
    public Point3D CenterPosition
    {
        get { return (Point3D)GetValue(CenterPositionProperty); }
        set { SetValue(CenterPositionProperty, value); }
    }

    #endregion

    #region Size dependency property

    /// <summary>
    /// Identifies the Size dependency property
    /// </summary> 
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register("Size", typeof(Size), typeof(PlaneVisual3D),
                                    new PropertyMetadata(new Size(1, 1), OnBasicPropertyChanged), ValidateSizePropertyValue);

    /// <summary>
    /// Gets or sets the Size property.
    /// Size specifies the size of the plane.
    /// </summary>
    public Size Size
    {
        get { return (Size)GetValue(SizeProperty); }
        set { SetValue(SizeProperty, value); }
    }

    #endregion

    #region Normal dependency property

    /// <summary>
    /// Identifies the Normal dependency property
    /// </summary> 
    public static readonly DependencyProperty NormalProperty =
        DependencyProperty.Register("Normal", typeof(Vector3D), typeof(PlaneVisual3D),
                                    new PropertyMetadata(Elvozo.Common.Constants.UpVector, OnBasicPropertyChanged));

    /// <summary>
    /// Gets or sets the Normal property.
    /// The normal specifies the direction of the plane.
    /// </summary>
    public Vector3D Normal
    {
        get { return (Vector3D)GetValue(NormalProperty); }
        set { SetValue(NormalProperty, value); }
    }

    #endregion

    #region HeightDirection dependency property

    /// <summary>
    /// Identifies the HeightDirection dependency property
    /// </summary> 
    public static readonly DependencyProperty HeightDirectionProperty =
        DependencyProperty.Register("HeightDirection", typeof(Vector3D), typeof(PlaneVisual3D),
                                    new PropertyMetadata(new Vector3D(0, 0, -1), OnBasicPropertyChanged));

    /// <summary>
    /// Gets or sets the HeightDirection property.
    /// The HeightDirection specifies the height direction of the plane. The WidthDirection of the plane is calculated from the specified Normal and HeightDirection
    /// </summary>
    public Vector3D HeightDirection
    {
        get { return (Vector3D)GetValue(HeightDirectionProperty); }
        set { SetValue(HeightDirectionProperty, value); }
    }

    #endregion

    #region WidthCellsCount dependency property

    /// <summary>
    /// Identifies the WidthCellsCount dependency property
    /// </summary> 
    public static readonly DependencyProperty WidthCellsCountProperty =
        DependencyProperty.Register("WidthCellsCount", typeof(int), typeof(PlaneVisual3D),
                                    new PropertyMetadata(1, BaseVisual3D.OnPropertyChanged), BaseVisual3D.ValidatePositiveIntPropertyValue);

    /// <summary>
    /// Gets or sets the WidthCellsCount property.
    /// This property specifies the number of pane cells in the WidthDirection
    /// </summary>
    public int WidthCellsCount
    {
        get { return (int)GetValue(WidthCellsCountProperty); }
        set { SetValue(WidthCellsCountProperty, value); }
    }

    #endregion

    #region HeightCellsCount dependency property

    /// <summary>
    /// Identifies the HeightCellsCount dependency property
    /// </summary> 
    public static readonly DependencyProperty HeightCellsCountProperty =
        DependencyProperty.Register("HeightCellsCount", typeof(int), typeof(PlaneVisual3D),
                                    new PropertyMetadata(1, BaseVisual3D.OnPropertyChanged), BaseVisual3D.ValidatePositiveIntPropertyValue);

    /// <summary>
    /// Gets or sets the HeightCellsCount property.
    /// This property specifies the number of pane cells in the HeightDirection
    /// </summary>
    public int HeightCellsCount
    {
        get { return (int)GetValue(HeightCellsCountProperty); }
        set { SetValue(HeightCellsCountProperty, value); }
    }

    #endregion


    #region private fields

    /// <summary>
    /// Gets or sets a value that specifies if a standard plane geometry is used and positioned with a MatrixTransform3D (true by default).
    /// When false, a new geometry is created on each change of the plane properties.
    /// </summary>
    public bool UseMatrixTransform3D
    {
        get { return _useMatrixTransform3D; }
        set 
        {
            if (_useMatrixTransform3D == value)
                return;

            if (!value)
            {
                _prevWidthCellsCount = -1;
                _prevHeightCellsCount = -1;
                _standardPlaneMatrixTransform3D = null;

                if (Content != null)
                    Content.Transform = null;
            }

            _useMatrixTransform3D = value;
            RefreshGeometry();
        }
    }

    private int _prevWidthCellsCount;
    private int _prevHeightCellsCount;
    private bool _useMatrixTransform3D = true;

    private bool _updatePropertiesInProgress;

    private MatrixTransform3D? _standardPlaneMatrixTransform3D;

    #endregion


    /// <summary>
    /// Initializes a new instance of the <see cref="PlaneVisual3D"/> class.
    /// </summary>
    public PlaneVisual3D()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PlaneVisual3D"/> class.
    /// </summary>
    /// <param name="name">Name for the object</param>
    public PlaneVisual3D(string name) : base(name)
    {
    }

    /// <summary>
    /// AlignWithCamera method aligns the Plane3D normal and HeightDirection with camera's LookDirection and UpDirection.
    /// </summary>
    /// <param name="camera">BaseCamera</param>
    public void AlignWithCamera(BaseCamera camera)
    {
        if (camera == null)
            throw new ArgumentNullException(nameof(camera));

        AlignWithCameraInner(camera, null);
    }

    /// <summary>
    /// AlignWithCamera method aligns the Plane3D normal and HeightDirection with camera's LookDirection and UpDirection.
    /// </summary>
    /// <param name="wpfCamera">ProjectionCamera</param>
    public void AlignWithCamera(ProjectionCamera wpfCamera)
    {
        if (wpfCamera == null)
            throw new ArgumentNullException(nameof(wpfCamera));

        AlignWithCameraInner(null, wpfCamera);
    }

    private void AlignWithCameraInner(BaseCamera? baseCamera, ProjectionCamera? wpfCamera)
    {
        Vector3D planeLookDir, u, v;

        if (baseCamera != null)
            baseCamera.GetCameraPlaneOrientation(out planeLookDir, out u, out v);
        else if (wpfCamera != null)
            Elvozo.Cameras.BaseCamera.GetCameraPlaneOrientation(wpfCamera, out planeLookDir, out u, out v);
        else
            return; // should never happen


        if (UseMatrixTransform3D)
        {
            SetTransformFromOrientationVectors(ref planeLookDir, ref u, ref v);

            _updatePropertiesInProgress = true;
        }

        BeginInit();

        Normal = planeLookDir;
        HeightDirection = v;

        EndInit();

        _updatePropertiesInProgress = false;
    }


    /// <summary>
    /// Handles the property changed event of the 
    /// CenterPosition, Normal, HeightDirection and Size
    /// Dependency properties.
    /// </summary>
    /// <param name="obj">The object.</param>
    /// <param name="args">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
    protected static void OnBasicPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var thisObject = (PlaneVisual3D)obj;

        if (thisObject.UseMatrixTransform3D)
        {
            thisObject.UpdateTransformationMatrix3D();
        }
        else
        {
            thisObject.RefreshGeometry();
        }
    }

    /// <summary>
    /// Called when this object needs to create a new MeshGeometry3D
    /// </summary>
    protected override void RefreshGeometry()
    {
        if (_updatePropertiesInProgress)
            return;

        int widthCells = WidthCellsCount;
        int heightCells = HeightCellsCount;
        MeshGeometry3D usedMeshGeometry;

        if (UseMatrixTransform3D)
        {
            if (_prevWidthCellsCount != widthCells || _prevHeightCellsCount != heightCells)
            {
                // Create a new geometry
                if (widthCells == 1 && heightCells == 1)
                {
                    usedMeshGeometry = PlaneMesh3D.StandardPlaneMeshGeometry3D;
                }
                else
                {
                    // Note we create standard plane mesh
                    var planeMesh = new PlaneMesh3D(centerPosition: new Point3D(0, 0, 0), 
                                                    planeNormal:    new Vector3D(0, 0, 1), 
                                                    planeHeightDirection: new Vector3D(0, 1, 0), 
                                                    size:           new Size(1, 1), 
                                                    widthSegments: widthCells, heightSegments: heightCells);

                    usedMeshGeometry = planeMesh.Geometry;
                    usedMeshGeometry.Freeze();
                }

                _prevWidthCellsCount = widthCells;
                _prevHeightCellsCount = heightCells;

                SetGeometry(usedMeshGeometry);

                _standardPlaneMatrixTransform3D = new MatrixTransform3D();

                if (Content != null)
                    Content.Transform = _standardPlaneMatrixTransform3D; // Set Transformation Matrix
            }

            UpdateTransformationMatrix3D();
        }
        else
        {
            // Create a new geometry
            var planeMesh = new PlaneMesh3D(CenterPosition, Normal, HeightDirection, Size, WidthCellsCount, HeightCellsCount);
            
            SetGeometry(planeMesh.Geometry);
        }
    }

    /// <summary>
    /// UpdateTransformationMatrix3D method calculates the transformation matrix for the current value and sets it to the plane's Content's Transform property.
    /// </summary>
    protected void UpdateTransformationMatrix3D()
    {
        if (_standardPlaneMatrixTransform3D == null || isInitializing)
            return;

        // Calculate the transformation matrix that will transform the standard plane
        // to the desired location with the specified CenterPosition, Normal and Size.

        Point3D centerPos = CenterPosition;
        Vector3D normal = Normal;
        Vector3D heightDir = HeightDirection;
        Size size = Size;
        double sizeX = size.Width;
        double sizeY = size.Height;

        normal.Normalize();
        heightDir.Normalize();

        Vector3D widthDir = Vector3D.CrossProduct(heightDir, normal);

        _standardPlaneMatrixTransform3D.Matrix = new Matrix3D(widthDir.X * sizeX,  widthDir.Y  * sizeX,  widthDir.Z  * sizeX, 0,
                                                               heightDir.X * sizeY, heightDir.Y  * sizeY, heightDir.Z * sizeY, 0,
                                                               normal.X,            normal.Y,            normal.Z,            0,
                                                               centerPos.X,         centerPos.Y,         centerPos.Z,         1);
    }

    /// <summary>
    /// Calculates the transformation matrix that transforms the standard plane to the specified position, orientation and scale.
    /// </summary>
    public static void UpdateTransformationMatrix3D(Vector3D positionOffset, Vector3D planeNormal, Vector3D planeHeightDirection, double scaleX, double scaleY, ref Matrix3D transformationMatrix3D)
    {
        planeNormal.Normalize();
        Vector3D widthDirection = Vector3D.CrossProduct(planeHeightDirection, planeNormal);

        transformationMatrix3D.M11 = widthDirection.X * scaleX;
        transformationMatrix3D.M12 = widthDirection.Y * scaleX;
        transformationMatrix3D.M13 = widthDirection.Z * scaleX;
        transformationMatrix3D.M14 = 0;

        transformationMatrix3D.M21 = planeHeightDirection.X * scaleY;
        transformationMatrix3D.M22 = planeHeightDirection.Y * scaleY;
        transformationMatrix3D.M23 = planeHeightDirection.Z * scaleY;
        transformationMatrix3D.M24 = 0;

        transformationMatrix3D.M31 = planeNormal.X;
        transformationMatrix3D.M32 = planeNormal.Y;
        transformationMatrix3D.M33 = planeNormal.Z;
        transformationMatrix3D.M34 = 0;

        transformationMatrix3D.OffsetX = positionOffset.X;
        transformationMatrix3D.OffsetY = positionOffset.Y;
        transformationMatrix3D.OffsetZ = positionOffset.Z;
        transformationMatrix3D.M44 = 1;
    }

    private void SetTransformFromOrientationVectors(ref Vector3D normalVector, ref Vector3D u, ref Vector3D v)
    {
        if (_standardPlaneMatrixTransform3D == null)
            return;

        Point3D centerPos = CenterPosition;
        Size size = Size;
        double sizeX = size.Width;
        double sizeY = size.Height;

        _standardPlaneMatrixTransform3D.Matrix = new Matrix3D(u.X * sizeX,      u.Y *  sizeX,      u.Z *      sizeX, 0,
                                                                  v.X * sizeY,      v.Y *  sizeY,      v.Z * sizeY, 0,
                                                                  normalVector.X,   normalVector.Y,    normalVector.Z,   0,
                                                                  centerPos.X,      centerPos.Y,       centerPos.Z, 1);
    }
}
