using Elvozo.Common.EventManager3D;
using Elvozo.Common.Models;
using Elvozo.Meshes;
using Elvozo.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Diagnostics.Tracing;

namespace Elvozo.Visuals
{
    /// <summary>
    /// IcosphereVisual3D is a <see cref="ModelVisual3D"/> object that creates an Icosphere.
    /// <para>
    /// <b>IMPORTANT: Please read the "Creating Your Own Visual3D objects.pdf" for more info about visual 3D objects.</b>
    /// </para>
    /// </summary>
    /// <seealso cref="BoxVisual3D"/>
    /// <seealso cref="SphereVisual3D"/>
    /// <seealso cref="CylinderVisual3D"/>
    /// <seealso cref="ConeVisual3D"/>
    /// <seealso cref="TubeVisual3D"/>
    /// <seealso cref="ArrowVisual3D"/>
    /// <seealso cref="BaseMeshVisual3D"/>
    /// <seealso cref="MeshVisual3D"/>
    /// <seealso cref="BaseModelVisual3D"/>
    public class IcosphereVisual3D : BaseModelVisual3D
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static MeshGeometry3D[] _cachedMeshes;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static MeshGeometry3D[] _cachedMeshesWithTexCoordinates;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static MeshGeometry3D _currentCachedMesh;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static int _currentSubdivisionsCachedMesh;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static bool _currentGenerateTextureCoordinatesCachedMesh;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MatrixTransform3D _meshTransform;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Matrix3D _meshTransformMatrix;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _freezeMeshGeometry3D;

        /// <summary>
        /// Gets or sets the CenterPosition dependency property
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty =
            DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(IcosphereVisual3D),
                                        new PropertyMetadata(new Point3D(0, 0, 0), OnCenterPositionPropertyChanged));

        /// <summary>
        /// Gets or sets the center position of this sphere
        /// </summary>
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        /// <summary>
        /// OnCenterPositionPropertyChanged is called when CenterPosition property is changed - it calls RefreshGeometry to recreate the mesh geometry.
        /// </summary>
        /// <param name="obj">IcosphereVisual3D</param>
        /// <param name="args">event args</param>
        protected static void OnCenterPositionPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var icophereVisual3D = (IcosphereVisual3D)obj;

            if (icophereVisual3D.UseCachedMeshGeometry3D)
            {
                if (icophereVisual3D._meshTransform != null && !icophereVisual3D.isInitializing)
                {
                    icophereVisual3D.UpdateMeshTransform((Point3D)args.NewValue);
                }
                else
                {
                    icophereVisual3D.UpdateContentIfNotInitializing();
                }
            }
            else
            {
                icophereVisual3D.UpdateContentIfNotInitializing();
            }
        }


        /// <summary>
        /// Gets or sets the SubdivisionsProperty dependency property
        /// </summary>
        public static readonly DependencyProperty SubdivisionsProperty =
            DependencyProperty.Register("Subdivisions", typeof(int), typeof(IcosphereVisual3D),
                                        new PropertyMetadata(3, OnPropertyChanged),
                                        value => IsValidSubdivision(value));
        private static bool IsValidSubdivision(object value)
        {
            int v = (int)value;
            return v >= 0 && v <= 8;
        }

        /// <summary>
        /// Gets or sets the number of subdivisions when creating a mesh (any value large then 6 can be very slow and can drop you application performance)
        /// </summary>
        public int Subdivisions
        {
            get { return (int)GetValue(SubdivisionsProperty); }
            set { SetValue(SubdivisionsProperty, value); }
        }


        /// <summary>
        /// Gets or sets the RadiusProperty dependency property
        /// </summary>
        public static readonly DependencyProperty RadiusProperty =
            DependencyProperty.Register("Radius", typeof(double), typeof(IcosphereVisual3D),
                                        new PropertyMetadata(1.0, OnRadiusPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Gets or sets the radius of this IcoSphere
        /// </summary>
        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }


        /// <summary>
        /// OnRadiusPropertyChanged is called when Radius property is changed - it calls RefreshGeometry to recreate the mesh geometry.
        /// </summary>
        /// <param name="obj">IcosphereVisual3D</param>
        /// <param name="args">event args</param>
        protected static void OnRadiusPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var icophereVisual3D = (IcosphereVisual3D)obj;

            if (icophereVisual3D.UseCachedMeshGeometry3D)
            {
                if (icophereVisual3D._meshTransform != null && !icophereVisual3D.isInitializing)
                {
                    icophereVisual3D.UpdateMeshTransform((double)args.NewValue);
                }
                else
                {
                    icophereVisual3D.UpdateContentIfNotInitializing();
                }
            }
            else
            {
                icophereVisual3D.UpdateContentIfNotInitializing();
            }
        }



        /// <summary>
        /// Gets or sets the GenerateTextureCoordinatesProperty
        /// </summary>
        public static readonly DependencyProperty GenerateTextureCoordinatesProperty =
            DependencyProperty.Register("GenerateTextureCoordinates", typeof(bool), typeof(IcosphereVisual3D),
                                        new PropertyMetadata(true, OnGenerateTextureCoordinatesChanged));

        /// <summary>
        /// Gets whether this IcosphereVisual3D contains texture coordinates (needed when Material is using an image brush).
        /// </summary>
        public bool GenerateTextureCoordinates
        {
            get { return (bool)GetValue(GenerateTextureCoordinatesProperty); }
            set { SetValue(GenerateTextureCoordinatesProperty, value); }
        }

        /// <summary>
        /// OnGenerateTextureCoordinatesChanged is called when GenerateTextureCoordinates property is changed - it recreates the mesh geometry.
        /// </summary>
        /// <param name="obj">IcosphereVisual3D</param>
        /// <param name="args">event args</param>
        protected static void OnGenerateTextureCoordinatesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((IcosphereVisual3D)obj).UpdateContentIfNotInitializing();
        }


        /// <summary>
        /// Gets or sets the UseCachedMeshGeometry3DProperty dependency property
        /// </summary>
        public static readonly DependencyProperty UseCachedMeshGeometry3DProperty =
            DependencyProperty.Register("UseCachedMeshGeometry3D", typeof(bool), typeof(IcosphereVisual3D),
                                        new PropertyMetadata(true, OnUseCachedMeshGeometry3DChanged));

        /// <summary>
        /// Gets or sets a value that indicates whether this visual can use a cached MeshGeometry3D object for this model (the cached mesh is shared between all visuals that have the same mesh parameters - position is handled by setting the transform - so cached mesh refers just to the scale and orientation of the mesh).
        /// </summary>
        public bool UseCachedMeshGeometry3D
        {
            get { return (bool)GetValue(UseCachedMeshGeometry3DProperty); }
            set { SetValue(UseCachedMeshGeometry3DProperty, value); }
        }

        /// <summary>
        /// OnUseCachedMeshGeometry3DChanged is called when UseCachedMeshGeometry3D property is changed - when the cached mesh is no longer used, the mesh geometry is recreated.
        /// </summary>
        /// <param name="obj">IcosphereVisual3D</param>
        /// <param name="args">event args</param>
        protected static void OnUseCachedMeshGeometry3DChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var icosphereVisual3D = (IcosphereVisual3D)obj;

            if ((bool)args.NewValue == false)
            {
                if (icosphereVisual3D._meshTransform != null)
                    icosphereVisual3D.UpdateContentIfNotInitializing();
            }
        }


        /// <summary>
        /// This property specifies that the mesh generated by RefreshGeometry method will be frozen.
        /// When this property is set to false, the mesh geometry is recreated.
        /// </summary>
        public bool FreezeMeshGeometry3D
        {
            get { return _freezeMeshGeometry3D;}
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
        /// Default initializer.
        /// </summary>
        public IcosphereVisual3D()
            : this(null)
        {
        }

        /// <summary>
        /// Initializer where the name of the visual can be specified.
        /// </summary>
        /// <param name="name">The name of the visual - used for easier debugging.</param>
        public IcosphereVisual3D(string name) : base(name)
        {
            FreezeMeshGeometry3D = true;
        }

        /// <summary>
        /// GetCachedIcosphereMesh is used to create and cache the icosphere mesh.
        /// </summary>
        /// <param name="subdivisions">number of subdivisions</param>
        /// <param name="generateTextureCoordinates">specify if texture coordinates should be generated</param>
        /// <returns>Returns the MeshGeometry3D for the icosphere with specified number of subdivissions and generateTextureCoordinates.</returns>
        private static MeshGeometry3D GetCachedIcosphereMesh(int subdivisions, bool generateTextureCoordinates)
        {
            // Check the most regent cached mesh for quicker returning
            if (IcosphereVisual3D._currentCachedMesh != null &&
                IcosphereVisual3D._currentSubdivisionsCachedMesh == subdivisions &&
                IcosphereVisual3D._currentGenerateTextureCoordinatesCachedMesh == generateTextureCoordinates)
            {
                return IcosphereVisual3D._currentCachedMesh;
            }


            if (generateTextureCoordinates)
            {
                if (IcosphereVisual3D._cachedMeshesWithTexCoordinates == null)
                    IcosphereVisual3D._cachedMeshesWithTexCoordinates = new MeshGeometry3D[9];

                IcosphereVisual3D._currentCachedMesh = IcosphereVisual3D._cachedMeshesWithTexCoordinates[subdivisions];
            }
            else
            {
                if (IcosphereVisual3D._cachedMeshes == null)
                    IcosphereVisual3D._cachedMeshes = new MeshGeometry3D[9];

                IcosphereVisual3D._currentCachedMesh = IcosphereVisual3D._cachedMeshes[subdivisions];
            }


            if (IcosphereVisual3D._currentCachedMesh != null)
            {
                IcosphereVisual3D._currentSubdivisionsCachedMesh = subdivisions;
                IcosphereVisual3D._currentGenerateTextureCoordinatesCachedMesh = generateTextureCoordinates;

                return IcosphereVisual3D._currentCachedMesh;
            }


            var icosphereMesh3D = new IcosphereMesh3D(new Point3D(0, 0, 0), 1, subdivisions, generateTextureCoordinates);

            MeshGeometry3D meshGeometry = icosphereMesh3D.Geometry;
            meshGeometry.Freeze();

            IcosphereVisual3D._currentCachedMesh = meshGeometry;
            IcosphereVisual3D._currentSubdivisionsCachedMesh = subdivisions;
            IcosphereVisual3D._currentGenerateTextureCoordinatesCachedMesh = generateTextureCoordinates;

            if (generateTextureCoordinates)
                IcosphereVisual3D._cachedMeshesWithTexCoordinates[subdivisions] = IcosphereVisual3D._currentCachedMesh;
            else
                IcosphereVisual3D._cachedMeshes[subdivisions] = IcosphereVisual3D._currentCachedMesh;

            return meshGeometry;
        }

        /// <summary>
        /// RefreshGeometry creates a MeshGeometry3D and sets it to the base.MeshGeometry property.
        /// </summary>
        protected override void RefreshGeometry()
        {
            int subdivisions = Subdivisions;
            bool generateTextureCoordinates = GenerateTextureCoordinates;

            if (subdivisions > 8)
            {
                throw new ArgumentOutOfRangeException("Subdivisions", "Subdivisions are larger then 8 which could cause severe rendering performance drops. Please use smaller subdivisions or call RefreshGeometry() method to force regenerating the icosphere mesh.");
            }

            if (this.UseCachedMeshGeometry3D)
            {
                if (IcosphereVisual3D._currentCachedMesh != null &&
                    subdivisions == IcosphereVisual3D._currentSubdivisionsCachedMesh &&
                    generateTextureCoordinates == IcosphereVisual3D._currentGenerateTextureCoordinatesCachedMesh &&
                    this.GetGeometry() == IcosphereVisual3D._currentCachedMesh)
                {
                    // Mesh parameters are the same as existing geometry - just update the mesh transform matrix

                    if (this._meshTransform == null)
                    {
                        this._meshTransform = new MatrixTransform3D();
                        this.SetInnerTransform(this._meshTransform);
                    }

                    UpdateMeshTransform(this.CenterPosition, this.Radius);

                    OnGeometryChanged();
                    return;
                }



                if (IcosphereVisual3D._currentCachedMesh == null ||
                    subdivisions != IcosphereVisual3D._currentSubdivisionsCachedMesh ||
                    generateTextureCoordinates != IcosphereVisual3D._currentGenerateTextureCoordinatesCachedMesh)
                {
                    // Get new cached mesh
                    GetCachedIcosphereMesh(subdivisions, generateTextureCoordinates);
                }

                this.SetGeometry(IcosphereVisual3D._currentCachedMesh);

                this._meshTransform = new MatrixTransform3D();

                UpdateMeshTransform(this.CenterPosition, this.Radius);

                this.SetInnerTransform(this._meshTransform);
            }
            else
            {
                if (this._meshTransform != null)  // when switching from cached mesh to non-cached mesh, remove the mesh transform
                {
                    this.SetInnerTransform(null);
                    this._meshTransform = null;
                }

                var icosphereMesh3D = new IcosphereMesh3D(this.CenterPosition, this.Radius, subdivisions, generateTextureCoordinates);

                MeshGeometry3D meshGeometry = icosphereMesh3D.Geometry;

                if (FreezeMeshGeometry3D)
                    meshGeometry.Freeze();

                this.SetGeometry(meshGeometry);
            }
        }

        #region UpdateMeshTransform
        private void UpdateMeshTransform(Point3D centerPosition)
        {
            if (this._meshTransform == null)
                return;

            // We already have an existing transform matrix - update it

            this._meshTransformMatrix.OffsetX = centerPosition.X;
            this._meshTransformMatrix.OffsetY = centerPosition.Y;
            this._meshTransformMatrix.OffsetZ = centerPosition.Z;

            this._meshTransform.Matrix = this._meshTransformMatrix;
        }

        private void UpdateMeshTransform(double radius)
        {
            if (this._meshTransform == null)
                return;

            // We already have an existing transform matrix - update it

            this._meshTransformMatrix.M11 = radius;
            this._meshTransformMatrix.M22 = radius;
            this._meshTransformMatrix.M33 = radius;

            this._meshTransform.Matrix = this._meshTransformMatrix;
        }

        private void UpdateMeshTransform(Point3D centerPosition, double radius)
        {
            if (this._meshTransform == null)
                return;

            // We already have an existing transform matrix - update it

            this._meshTransformMatrix.M11 = radius;
            this._meshTransformMatrix.M22 = radius;
            this._meshTransformMatrix.M33 = radius;

            this._meshTransformMatrix.OffsetX = centerPosition.X;
            this._meshTransformMatrix.OffsetY = centerPosition.Y;
            this._meshTransformMatrix.OffsetZ = centerPosition.Z;

            this._meshTransform.Matrix = this._meshTransformMatrix;
        }

        #endregion
    }
}
