using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Media3D;

using Elvozo.Common;
using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    /// <summary>
    /// SphereVisual3D can be used to show a 3D sphere.
    /// </summary>
    public class SphereVisual3D : BaseModelVisual3D
    {
        private static MeshGeometry3D? _cachedSphereMesh3D;
        private static int _cachedSphereMesh3D_SegmentsCount;

        private MatrixTransform3D? _mt3D;
        private Matrix3D _matrix;

        private bool _freezeMeshGeometry3D;

        /// <summary>
        /// Initializes a new instance of the SphereVisual3D class.
        /// </summary>
        public SphereVisual3D()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SphereVisual3D class.
        /// </summary>
        /// <param name="name">Name of the visual - this is used only for identification.</param>
        public SphereVisual3D(string? name)
            : base(name)
        {
            FreezeMeshGeometry3D = true;
        }
        

        /// <summary>
        /// Identifies the CenterPosition dependency property.
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register("CenterPosition", typeof(Point3D),
            typeof(SphereVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnCenterPositionPropertyChanged));

        /// <summary>
        /// Gets or sets the CenterPosition.
        /// <para>Default value: 0, 0, 0</para>
        /// </summary>
        /// <value>The CenterPosition.</value>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        /// <summary>
        /// Called when CenterPosition is changed
        /// </summary>
        /// <param name="obj">sender</param>
        /// <param name="args">event args</param>
        protected static void OnCenterPositionPropertyChanged(DependencyObject? obj, DependencyPropertyChangedEventArgs args)
        {
            var thisVisual = (SphereVisual3D)obj!;

            if (thisVisual.UseCachedMeshGeometry3D && thisVisual._mt3D != null && !thisVisual.isInitializing)
            {
                // When using cached mesh, just transform it
                thisVisual.UpdateTransform3D((Point3D)args.NewValue);
            }
            else
            {
                thisVisual.UpdateContentIfNotInitializing();
            }
        }

        /// <summary>
        /// Identifies the Segments dependency property.
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register("Segments", typeof(int),
            typeof(SphereVisual3D), new PropertyMetadata(30, OnPropertyChanged), (a) => (int) a >= 3);

        /// <summary>
        /// Gets or sets the value that defines the smoothness of Sphere generation.
        /// Larger value create smoother spheres and are also more expensive (takes longer time to create and render).
        /// <para>Default value: 30</para>
        /// </summary>
        /// <value>The Segments.</value>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public int Segments
        {
            get { return (int)GetValue(SegmentsProperty); }
            set { SetValue(SegmentsProperty, value); }
        }


        /// <summary>
        /// Identifies the RadiusProperty dependency property.
        /// </summary>
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register("Radius", typeof(double),
            typeof(SphereVisual3D), new PropertyMetadata(1.0, OnRadiusPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Gets or sets the radius of the Sphere.
        /// <para>Default value: 1</para>
        /// </summary>
        /// <value>The Radius.</value>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        /// <summary>
        /// Called when Radius is changed
        /// </summary>
        /// <param name="obj">sender</param>
        /// <param name="args">event args</param>
        protected static void OnRadiusPropertyChanged(DependencyObject? obj, DependencyPropertyChangedEventArgs args)
        {
            var thisVisual = (SphereVisual3D)obj!;

            if (thisVisual.UseCachedMeshGeometry3D && thisVisual._mt3D != null && !thisVisual.isInitializing)
            {
                // When using cached mesh, just transform it
                thisVisual.UpdateScale3D((double)args.NewValue);
            }
            else
            {
                thisVisual.UpdateContentIfNotInitializing();
            }
        }


        /// <summary>
        /// UseCachedMeshGeometry3DProperty
        /// </summary>
        public static readonly DependencyProperty UseCachedMeshGeometry3DProperty =
            DependencyProperty.Register("UseCachedMeshGeometry3D", typeof(bool), typeof(SphereVisual3D),
            new PropertyMetadata(true, OnUseCachedMeshGeometry3DChanged));

        /// <summary>
        /// When true, then sphere MeshGeometry3D is taken from the shared cached sphere mesh (see CreateCachedSphereMesh) and Radius and CenterPosition is set with the MatrixTransform3D (kept as the Transform of this visual).
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryAdvanced)]
        public bool UseCachedMeshGeometry3D
        {
            get { return (bool)GetValue(UseCachedMeshGeometry3DProperty); }
            set { SetValue(UseCachedMeshGeometry3DProperty, value); }
        }

        /// <summary>
        /// OnUseCachedMeshGeometry3DChanged
        /// </summary>
        /// <param name="obj">DependencyObject</param>
        /// <param name="args">DependencyPropertyChangedEventArgs</param>
        protected static void OnUseCachedMeshGeometry3DChanged(DependencyObject? obj, DependencyPropertyChangedEventArgs args)
        {
            var thisVisual = (SphereVisual3D)obj!;

            // When setting UseCachedMeshGeometry3D to false, just refresh the geometry (no need to check it when setting it to true)
            var useCachedMeshGeometry3D = (bool)args.NewValue;
            if (!useCachedMeshGeometry3D)
            {
                if (thisVisual._mt3D != null)
                    thisVisual.UpdateContentIfNotInitializing();
            }
        }


        /// <summary>
        /// Gets or sets a value that controls creation of a frozen MeshGeometry3D (controls the MeshGeometry3D.Freeze method (https://docs.microsoft.com/en-us/dotnet/api/system.windows.freezable.freeze)).
        /// <para>Default value: true</para>
        /// </summary>
        public bool FreezeMeshGeometry3D
        {
            get { return _freezeMeshGeometry3D; }
            set
            {
                if (_freezeMeshGeometry3D == value)
                    return;

                _freezeMeshGeometry3D = value;

                if (value == false)
                    UpdateContentIfNotInitializing();
            }
        }


        /// <summary>
        /// Gets the shared cached sphere MeshGeometry3D.
        /// Each instance of the SphereVisual3D that has the UseCachedMeshGeometry3D property set to True uses the same MeshGeometry3D, but is transformed in the 3D world.
        /// Note that the cached MeshGeometry3D is frozen and cannot be changed.
        /// </summary>
        /// <param name="segmentsCount">Segments count</param>
        /// <returns>MeshGeometry3D</returns>
        public static MeshGeometry3D? CreateCachedSphereMesh(int segmentsCount)
        {
            // Clear cache - will be recreated on next call
            if (segmentsCount <= 0)
            {
                _cachedSphereMesh3D = null;
                _cachedSphereMesh3D_SegmentsCount = 0;

                return null;
            }

            // Cached sphere mesh already exists and has the correct segmentsCount - just return it
            if (_cachedSphereMesh3D != null && _cachedSphereMesh3D_SegmentsCount == segmentsCount)
                return _cachedSphereMesh3D;

            var sphereMesh3D = new SphereMesh3D(new Point3D(0, 0, 0), 1, segmentsCount);

            _cachedSphereMesh3D = sphereMesh3D.Geometry;
            _cachedSphereMesh3D.Freeze();

            _cachedSphereMesh3D_SegmentsCount = segmentsCount;

            return _cachedSphereMesh3D;
        }

        /// <summary>
        /// This method is called when the visual3D object needs to update its 3D content.
        /// This class creates SphereMesh3D (or uses the cached sphere mesh) and sets it to the Geometry property.
        /// </summary>
        protected override void RefreshGeometry()
        {
            int segmentsCount = this.Segments;

            if (UseCachedMeshGeometry3D && (_cachedSphereMesh3D == null || segmentsCount == _cachedSphereMesh3D_SegmentsCount))
            {
                if (_cachedSphereMesh3D != null && GetGeometry() == _cachedSphereMesh3D)
                {
                    // We have the same geometry - no need to create a new one
                    if (_mt3D == null)
                    {
                        _mt3D = new MatrixTransform3D();
                        SetInnerTransform(_mt3D);
                    }

                    UpdateTransformMatrix(this.CenterPosition, this.Radius);
                    OnGeometryChanged();
                    
                    return;
                }

                // Create new cached mesh only if it does not already exist
                if (_cachedSphereMesh3D == null)
                    CreateCachedSphereMesh(segmentsCount);

                SetGeometry(_cachedSphereMesh3D);

                // Initialize transformed
                _mt3D = new MatrixTransform3D();
                UpdateTransformMatrix(this.CenterPosition, this.Radius);
                SetInnerTransform(_mt3D);
            }
            else
            {
                if (_mt3D != null)
                {
                    SetInnerTransform(null);
                    _mt3D = null;
                }

                var sphereMesh3D = new SphereMesh3D(CenterPosition, Radius, Segments);
                var geometry = sphereMesh3D.Geometry;

                if (FreezeMeshGeometry3D)
                    geometry.Freeze();

                SetGeometry(geometry);
            }
        }

        /// <summary>
        /// Updates Cached's Sphere3D transform matrix with the new 3d coordinates specified by <paramref name="center"/>
        /// </summary>
        /// <param name="center">Sphere center's position coordinates in 3D world</param>
        private void UpdateTransform3D(Point3D center)
        {
            if (_mt3D == null)
                return;

            _matrix.OffsetX = center.X;
            _matrix.OffsetY = center.Y;
            _matrix.OffsetZ = center.Z;
            _mt3D.Matrix = _matrix;
        }

        /// <summary>
        /// Updates Cached's Sphere3D transform matrix with the new <paramref name="radius"/> length value
        /// </summary>
        /// <param name="radius">Sphere's radius</param>
        private void UpdateScale3D(double radius)
        {
            if (_mt3D == null)
                return;

            _matrix.M11 = radius;
            _matrix.M22 = radius;
            _matrix.M33 = radius;
            _mt3D.Matrix = _matrix;
        }

        /// <summary>
        /// Updates Cached's Sphere3D transform matrix with the new <paramref name="center"/> and <paramref name="radius"/> values
        /// </summary>
        /// <param name="center">Sphere center's position coordinates in 3D world</param>
        /// <param name="radius">Sphere's radius</param>
        private void UpdateTransformMatrix(Point3D center, double radius)
        {
            if (_mt3D == null)
                return;

            _matrix.M11 = radius;
            _matrix.M22 = radius;
            _matrix.M33 = radius;
            _matrix.OffsetX = center.X;
            _matrix.OffsetY = center.Y;
            _matrix.OffsetZ = center.Z;
            _mt3D.Matrix = _matrix;
        }
    }
}
