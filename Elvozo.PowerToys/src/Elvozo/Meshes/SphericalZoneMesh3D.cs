using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using Elvozo;
using Elvozo.Common;
using Elvozo.Utilities;

namespace Elvozo.Meshes
{
    /// <summary>
    /// Class SphericalZoneMesh3D - generates a mesh for circular sector of sphere;
    /// <para>
    /// Another name for mesh is a spherical zone. To use this mesh in WPF 3D override Geometry property and return generated Geometry3D value.
    /// </para>
    /// </summary>
    public class SphericalZoneMesh3D : IMesh3D
    {
        private Point3D _centerPosition;
        private Vector3D _direction;
        private double _circularRadius;
        private double _directionalRadius;
        private double _zoneStartAngle;
        private double _zoneEndAngle;
        private int _circularSegments;
        private int _directionalSegments;

        /// <summary>
        /// If the _upDirection is null then the UpDirection is caclulated
        /// </summary>
        private Vector3D? _upDirection = null;

        /// <summary>
        /// UpDirection property is used to specify the direction of "up" for the generated mesh.
        /// <para>
        /// If the UpDirection is defined then the surface verctors are calculated considering that "up" direction.
        /// If the UpDirection is left as null (default) then an "up" direction is automatiocally calculated.
        /// </para>
        /// </summary>
        public Vector3D? UpDirection
        {
            get { return _upDirection; }
            set { _upDirection = value; }
        }


        private MeshGeometry3D _meshGeometry = null;
        private bool? _createPolygonIndices;

        /// <summary>
        /// Automatically created polygon indices. Those indices can be used for wireframe rendering without Edge Detection. <br />
        /// The default value is determined by Elvozo.Utilities.MeshUtils.CreatePolygonIndicesByDefault.
        /// </summary>
        public bool? CreatePolygonIndices
        {
            get { return _createPolygonIndices; }
            set
            {
                if (_createPolygonIndices == value)
                    return;

                _createPolygonIndices = value;
                _meshGeometry = null;
            }
        }

        /// <summary>
        /// Generated mesh Geometry
        /// </summary>
        public MeshGeometry3D Geometry
        {
            get
            {
                if (_meshGeometry == null)
                    CreateSphericalZoneGeometry();

                return _meshGeometry;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="centerPosition">Position of the center of generated sphere</param>
        /// <param name="direction">a vector defining up direction</param>
        /// <param name="circularRadius">the circular (outer) radius of the sphere</param>
        /// <param name="directionalRadius">the directional (inner) radius of the sphere</param>
        /// <param name="zoneStartAngle">circular angle of our slice start (in degrees)</param>
        /// <param name="zoneEndAngle">circular angle of our slice end (in degrees)</param>
        /// <param name="circularSegments">A number of mesh segments around the pipe</param>
        /// <param name="directionalSegments">A number of mesh segments in the direction of the pipe</param>
        public SphericalZoneMesh3D(Point3D centerPosition, Vector3D direction, double circularRadius, double directionalRadius, double zoneStartAngle, double zoneEndAngle, int circularSegments, int directionalSegments)
        {
            if (circularSegments < 3)
                throw new ArgumentException("circularSegments must be at least 3", "circularSegments");

            if (directionalSegments < 1)
                throw new ArgumentException("directionalSegments must be at least 1", "directionalSegments");

            if (circularRadius <= 0)
                throw new ArgumentException("circularRadius must be greater than zero", "circularRadius");

            zoneStartAngle = Math.Min(Math.Max(zoneStartAngle, 0), 180);
            zoneEndAngle = Math.Min(Math.Max(zoneEndAngle, 0), 180);

            if (zoneStartAngle > zoneEndAngle)
            {
                double tempVal = zoneStartAngle;
                zoneStartAngle = zoneEndAngle;
                zoneEndAngle = tempVal;
            }

            _centerPosition = centerPosition;
            _direction = direction;
            _direction.Normalize();
            _circularRadius = circularRadius;
            _directionalRadius = directionalRadius;
            _zoneStartAngle = zoneStartAngle;
            _zoneEndAngle = zoneEndAngle;
            _circularSegments = circularSegments;
            _directionalSegments = directionalSegments;
        }

        private void CreateSphericalZoneGeometry()
        {
            // z is the direction
            // y calculate at the end

            // calculate surface normals manually (surface normals are not calculated in Geometry.Freeze() method - for better performance)
            // see: http://blogs.msdn.com/b/wpf3d/archive/2007/05/09/orientation-sensitive-meshes.aspx for more info

            int totalPointsCount = (_circularSegments + 1) * (_directionalSegments + 1);

            var positions = new Point3DCollection(totalPointsCount);
            var normals   = new Vector3DCollection(totalPointsCount);
            var texCoords = new System.Windows.Media.PointCollection(totalPointsCount);

            var triangleIndices = new Int32Collection(6 * _circularSegments * _directionalSegments);  // 2 triangles (6 indices) for each mesh segment

            Int32Collection polygonIndices;
            var createPolygonIndices = _createPolygonIndices == null ? MeshUtils.CreatePolygonIndicesByDefault : _createPolygonIndices.Value;
            if (createPolygonIndices)
                polygonIndices = new Int32Collection(4 * _circularSegments * _directionalSegments);  // 1 polygon (4 indices) for each mesh segment
            else
                polygonIndices = null;

            Vector3D normalX, normalZ;

            if (_upDirection != null)
            {
                normalX = _upDirection.Value;
                normalX.Normalize();

                var cvec = _direction;
                cvec.Normalize();

                normalZ = Vector3D.CrossProduct(cvec, normalX);
            }
            else
            {
                MathUtils.GetPerpendicularVectors(_direction, out normalX, out normalZ);
            }

            var circularSegmentAngle = 2 * Math.PI / _circularSegments;


            var directionalAngle = (_zoneEndAngle - _zoneStartAngle) * Math.PI / (180 * _directionalSegments);
            var currentDirectionalAngle = _zoneStartAngle * Math.PI / 180;

            // radius for ring of _circularSegments vertices
            for (int y = 0; y <= _directionalSegments; y++)
            {
                var cY = Math.Sin(currentDirectionalAngle);
                var cZ = Math.Cos(currentDirectionalAngle);

                var currentCircularAngle = 0d;
                for (int ti = 0; ti <= _circularSegments; ti++)
                {
                    var cX = Math.Sin(currentCircularAngle);

                    var crntSclCos = Math.Cos(currentCircularAngle) * normalX;
                    var crntScl = (crntSclCos - cX * normalZ) * cY;

                    var cTj = cZ * _direction;
                    var positionVector = crntScl - cTj;

                    positionVector.Normalize();

                    var position = _centerPosition + (crntScl * _circularRadius) - cTj * _directionalRadius;

                    positions.Add(position);
                    normals.Add(positionVector);

                    if (ti == _circularSegments)
                    {
                        texCoords.Add(new System.Windows.Point(0, 1 - currentDirectionalAngle / Math.PI));
                    }
                    else
                    {
                        texCoords.Add(new System.Windows.Point(1 - currentCircularAngle / (2 * Math.PI), 1 - currentDirectionalAngle / Math.PI));
                    }

                    if (ti == _circularSegments - 1)
                    {
                        currentCircularAngle = 0;
                    }
                    else
                    {
                        currentCircularAngle += circularSegmentAngle;
                    }
                }

                currentDirectionalAngle += directionalAngle;
            }

            // add triangle indices
            int pointsCountInRow = _circularSegments + 1;                    // one more because the first vertex is also at the end (to get the closed mesh)
            for (int y = 0; y < _directionalSegments; y++)
            {
                for (int i = 0; i < _circularSegments; i++)     // for each side
                {
                    int iCurrentSide = i;
                    int iNextSide = i + 1;
                    int currentIndexOffset = y * pointsCountInRow;
                    int nextIndexOffset = (y + 1) * pointsCountInRow;

                    triangleIndices.Add(iCurrentSide + currentIndexOffset);
                    triangleIndices.Add(iCurrentSide + nextIndexOffset);
                    triangleIndices.Add(iNextSide + currentIndexOffset);   

                    triangleIndices.Add(iNextSide + currentIndexOffset);
                    triangleIndices.Add(iCurrentSide + nextIndexOffset);
                    triangleIndices.Add(iNextSide + nextIndexOffset);

                    if (polygonIndices != null)
                    {
                        polygonIndices.Add(iCurrentSide + currentIndexOffset);
                        polygonIndices.Add(iCurrentSide + nextIndexOffset);
                        polygonIndices.Add(iNextSide + nextIndexOffset);
                        polygonIndices.Add(iNextSide + currentIndexOffset);
                        polygonIndices.Add(iCurrentSide + currentIndexOffset);
                    }
                }
            }


            _meshGeometry = new MeshGeometry3D();
            _meshGeometry.Positions = positions;
            _meshGeometry.TriangleIndices = triangleIndices;
            _meshGeometry.Normals = normals;
            _meshGeometry.TextureCoordinates = texCoords;

            if (polygonIndices != null)
                _meshGeometry.SetPolygonIndices(polygonIndices);
        }
    }
}
