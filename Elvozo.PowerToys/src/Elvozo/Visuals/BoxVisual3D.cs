using Elvozo.Common;
using Elvozo.Meshes;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Diagnostics;
#pragma warning disable

namespace Elvozo.Visuals;

/// <summary>
/// BoxVisual3D represents a scene node that contains a GeometryModel3D that has a box mesh.
/// The MeshGeometry3D is generated with the <see cref="BoxMesh3D"/> class.
/// </summary>
public class BoxVisual3D : BaseModelVisual3D
{
    /// <summary>
    /// Cached MeshGeometry3D that can be shared between multiple BoxVisual3D objects
    /// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static MeshGeometry3D? _cachedMeshGeometry;

	/// <summary>
	/// Transform with the matrix defined by this visual's Size and CenterPosition.
	/// It is used as the inner transform when the cached mesh is used.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private MatrixTransform3D? _innerMatrixTransform;

	/// <summary>
	/// Matrix that is set to the _innerMatrixTransform
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Matrix3D _innerMatrix;

	/// <summary>
	/// Defines if to freeze the MeshGeometry3D
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _freezeMesh;

    public BoxVisual3D() : this(null) { }

    public BoxVisual3D(string name) : base(name)
	{
		FreezeMeshGeometry3D = true;
	}

    #region CenterPosition
    /// <summary>
    /// Identifies the CenterPosition dependency property。
    /// </summary>
    public static readonly DependencyProperty CenterPositionProperty =
        DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(BoxVisual3D),
            new PropertyMetadata(new Point3D(0, 0, 0), OnCenterPositionPropertyChanged));

    /// <summary>
    /// Gets or sets the BoxVisual3D center position.
    /// The dependency property's default value is (0,0,0).
    /// </summary>
    public Point3D CenterPosition
    {
        get => (Point3D)GetValue(CenterPositionProperty);
        set => SetValue(CenterPositionProperty, value);
    }

    /// <summary>
    /// Called after the CenterPositionProperty value has changed.
    /// </summary>
    /// <param name="obj">The DependencyObject.</param>
    protected static void OnCenterPositionPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
	{
		var b3d = (BoxVisual3D)obj;

		if (b3d.UseCachedMeshGeometry3D)
		{
			// If _innerMatrixTransform == null or the object is initializing,
			// then the model is updated by UpdateContentIfNotInitializing.
			if (b3d._innerMatrixTransform != null && !b3d.isInitializing)
			{
				b3d.UpdateCenterOnInnerTransform((Point3D)args.NewValue); // update only CenterPosition part of the inner transformation matrix

				return; // important to skip calling UpdateContentIfNotInitializing() because this method would create a new model
			}
		}

		b3d.UpdateContentIfNotInitializing();
	}
	#endregion


	#region Size
	/// <summary>
	/// Identifies the Size dependency property.
	/// </summary>
	public static readonly DependencyProperty SizeProperty =
		DependencyProperty.Register("Size", typeof(Size3D), typeof(BoxVisual3D),
			new PropertyMetadata(new Size3D(1, 1, 1), OnSizePropertyChanged),
			ValidateSize3DOneZeroAllowedPropertyValue);


	/// <summary>
	/// Gets or sets the BoxVisual3D size (all sizes must be greater than or equal to zero and only one size can be zero). 
	/// The dependency property's default value is (1,1,1).
	/// </summary>
	public Size3D Size
	{
		get => (Size3D)GetValue(SizeProperty);
		set => SetValue(SizeProperty, value);
	}

    /// <summary>
    /// Called after the SizeProperty value has changed.
    /// </summary>
    /// <param name="obj">DependencyObject</param>
    /// <param name="args">DependencyPropertyChangedEventArgs</param>
	protected static void OnSizePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
	{
		var b3d = (BoxVisual3D)obj;
		if (b3d.UseCachedMeshGeometry3D)
		{
			// If _innerMatrixTransform == null or the object is initializing,
			// then the model is updated by UpdateContentIfNotInitializing.
			if (b3d._innerMatrixTransform != null && !b3d.isInitializing)
			{
				b3d.UpdateSizeOnInnerTransform((Size3D)args.NewValue); // update only Size part of the inner transformation matrix

				return; // important to skip calling UpdateContentIfNotInitializing() because this method would create a new model
			}
		}

		b3d.UpdateContentIfNotInitializing();
	}
	#endregion


	#region XCellsCount, YCellsCount, ZCellsCount
	/// <summary>
	/// Identifies the XCellsCount dependency property.
	/// </summary>
	public static readonly DependencyProperty XCellsCountProperty =
		DependencyProperty.Register("XCellsCount", typeof(int), typeof(BoxVisual3D),
			new PropertyMetadata(1, OnPropertyChanged),
			ValidatePositiveIntPropertyValue);


	/// <summary>
	/// Gets or sets the number of mesh cells in X direction (only integer values greater than 0 are allowed).
	/// The dependency property's default value is 1.
	/// </summary>
	public int XCellsCount
	{
		get => (int)GetValue(XCellsCountProperty);
		set => SetValue(XCellsCountProperty, value);
	}


	/// <summary>
	/// Identifies the YCellsCount dependency property.
	/// </summary>
	public static readonly DependencyProperty YCellsCountProperty =
		DependencyProperty.Register("YCellsCount", typeof(int), typeof(BoxVisual3D),
			new PropertyMetadata(1, OnPropertyChanged),
			ValidatePositiveIntPropertyValue);


	/// <summary>
	/// Gets or sets the number of mesh cells in Y direction (only integer values greater than 0 are allowed).
	/// The dependency property's default value is 1.
	/// </summary>
	public int YCellsCount
	{
		get => (int)GetValue(YCellsCountProperty);
		set => SetValue(YCellsCountProperty, value);
	}


	/// <summary>
	/// Identifies the ZCellsCount dependency property.
	/// </summary>
	public static readonly DependencyProperty ZCellsCountProperty =
		DependencyProperty.Register("ZCellsCount", typeof(int), typeof(BoxVisual3D),
			new PropertyMetadata(1, OnPropertyChanged),
			ValidatePositiveIntPropertyValue);


	/// <summary>
	/// Gets or sets the number of mesh cells in Z direction (only integer values greater than 0 are allowed).
	/// The dependency property's default value is 1.
	/// </summary>
	public int ZCellsCount
	{
		get => (int)GetValue(ZCellsCountProperty);
		set => SetValue(ZCellsCountProperty, value);
	}
    #endregion

    /// <summary>
    /// Identifies the UseCachedMeshGeometry3D dependency property.
    /// </summary>
    public static readonly DependencyProperty UseCachedMeshGeometry3DProperty =
        DependencyProperty.Register("UseCachedMeshGeometry3D", typeof(bool), typeof(BoxVisual3D),
            new PropertyMetadata(true, OnUseCachedMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets a value that determines if a cached Mesh (common for all BoxVisual3D objects) is used for 1 cell BoxVisual3D objects.
    /// With cached MeshGeometry3D common for all 1 cell BoxVisual3D objects,
    /// much less memory is required to create a 3D scene with many BoxVisual3D objects.<br />
    /// The dependency property's default value is true.
    /// </summary>
    public bool UseCachedMeshGeometry3D
    {
        get { return (bool)GetValue(UseCachedMeshGeometry3DProperty); }
        set { SetValue(UseCachedMeshGeometry3DProperty, value); }
    }

    /// <summary>
    /// Called after the UseCachedMeshGeometry3D property has changed.
    /// </summary>
    /// <param name="obj">DependencyObject</param>
    /// <param name="args">DependencyPropertyChangedEventArgs</param>
    protected static void OnUseCachedMeshGeometry3DChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
	{
        var boxVisual3D = (BoxVisual3D)obj;
        if ((bool)args.NewValue == false)
		{
			if (boxVisual3D._innerMatrixTransform != null)
				boxVisual3D.UpdateContentIfNotInitializing();
		}
    }

    /// <summary>
    /// Gets or sets a value that determines if MeshGeometry3D is frozen.
    /// Default value is true.
    /// </summary>
    public bool FreezeMeshGeometry3D
	{
		get { return _freezeMesh; }
		set
		{
			if (_freezeMesh == value)
				return;

			_freezeMesh = value;

			// If freezing is disabled, then refresh the mesh
			if (!value)
				UpdateContentIfNotInitializing();
		}
	}

    /// <summary>
    /// This method creates the box MeshGeometry3D (or uses the cached one) and sets it as the geometry of this visual.
    /// </summary>
    protected override void RefreshGeometry()
	{
		// We use the cached mesh only when XCellsCount, YCellsCount and ZCellsCount are all 1
		int xCount = XCellsCount;
		int yCount = YCellsCount;
		int zCount = ZCellsCount;

		if (UseCachedMeshGeometry3D && xCount == 1 && yCount == 1 && zCount == 1)
		{
			// check if we already have a cached MeshGeometry3D
			if (_cachedMeshGeometry != null && GetGeometry() == _cachedMeshGeometry)
			{
				// Cached geometry is already set - update only the _innerTransform
				if (_innerMatrixTransform == null)
				{
					_innerMatrixTransform = new MatrixTransform3D();
					SetInnerTransform(_innerMatrixTransform);
				}

				updateInnerMatrix(CenterPosition, Size);

				OnGeometryChanged();
				return;
			}

			// create and cache the _cachedMeshGeometry
			if (_cachedMeshGeometry == null)
			{
				var boxMesh = new BoxMesh3D(new Point3D(0, 0, 0), new Size3D(1, 1, 1), 1, 1, 1);
				_cachedMeshGeometry = boxMesh.Geometry;

				_cachedMeshGeometry.Freeze();
			}

			// Create a new inner transformation
			_innerMatrixTransform = new MatrixTransform3D();
			updateInnerMatrix(CenterPosition, Size);

			SetInnerTransform(_innerMatrixTransform);

			// Set _cachedMeshGeometry
			SetGeometry(_cachedMeshGeometry);

			return;
		}


		// No cached geometry - create a new geometry for every BoxVisual3D object
		if (_innerMatrixTransform != null)
		{
			// set _innerTransform to null
			SetInnerTransform(null);
			_innerMatrixTransform = null;
		}

		var mesh = new BoxMesh3D(CenterPosition, Size, xCount, yCount, zCount);
		var geometry = mesh.Geometry;

		if (FreezeMeshGeometry3D)
			geometry.Freeze();

		SetGeometry(geometry);
	}

    /// <summary>
    /// Updates the _innerTransform matrix and sets its offset components to the values in the specified value.
    /// </summary>
    /// <param name="value">new values for the CenterPosition</param>
    private void UpdateCenterOnInnerTransform(Point3D value)
	{
		if (_innerMatrixTransform == null)
			return;

		// we update only offset part - scale is kept
		_innerMatrix.OffsetX = value.X; // m41 - offsetX
		_innerMatrix.OffsetY = value.Y; // m42 - offsetY
		_innerMatrix.OffsetZ = value.Z; // m43 - offsetZ

		_innerMatrixTransform.Matrix = _innerMatrix;
	}

    /// <summary>
    /// Updates the _innerTransform matrix and sets its scale components to the values in the specified value.
    /// </summary>
    /// <param name="value">new value from BoxVisual3D.Size dependency property</param>
    private void UpdateSizeOnInnerTransform(Size3D value)
	{
		if (_innerMatrixTransform == null)
			return;

		// we update only scale part - CenterPosition is kept
		_innerMatrix.M11 = value.X; // m11 - widthScale
		_innerMatrix.M22 = value.Y; // m22 - heightScale
		_innerMatrix.M33 = value.Z; // m33 - lengthScale

		_innerMatrixTransform.Matrix = _innerMatrix;
	}

	private void updateInnerMatrix(Point3D centerPosition, Size3D size)
	{
		if (_innerMatrixTransform == null)
			return;

		_innerMatrix.M11 = size.X;
		_innerMatrix.M22 = size.Y;
		_innerMatrix.M33 = size.Z;
		_innerMatrix.OffsetX = centerPosition.X;
		_innerMatrix.OffsetY = centerPosition.Y;
		_innerMatrix.OffsetZ = centerPosition.Z;
		_innerMatrixTransform.Matrix = _innerMatrix;
	}
}
