/*
 * Builds a closed six-faced solid between two parallel rectangles, a bottom and a top, each
 * centered on its own point and spanned by the same width and height direction vectors. The
 * Geometry getter builds the mesh on first read and caches it in _meshGeometry, and changing
 * CreatePolygonIndices clears that cache so the next read rebuilds it. CreateTrapezoidGeometry
 * places three copies of each of the 8 corners, so every face gets its own vertex and texture
 * coordinate, then picks the triangle winding from the direction between the two centers,
 * reversing it through InvTriInd when needed.
 */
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
    public class TrapezoidMesh3D : IMesh3D
    {
        /// <summary>
        /// Null until Geometry is first read; only the CreatePolygonIndices setter resets it, since
        /// the shape fields have no setters.
        /// </summary>
        private MeshGeometry3D _meshGeometry;

        private Point3D _bottomCenterPosition;
        private Size    _bottomSize;
        private Point3D _topCenterPosition;
        private Size    _topSize;

        /// <summary>
        /// Corner offsets are half a size times these vectors, which are never normalized, so a
        /// vector of length 2 doubles that extent of both rectangles.
        /// </summary>
        private Vector3D _sizeWidthVector3D;
        private Vector3D _sizeHeightVector3D;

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
                // An unchanged value keeps the cached mesh; any other value, including null, drops
                // it so the next Geometry read rebuilds it.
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
                    CreateTrapezoidGeometry();

                return _meshGeometry;
            }
        }


        /// <summary>
        /// No validation is done; the sizes and vectors are stored as given and used only when the
        /// geometry is first built.
        /// </summary>
        public TrapezoidMesh3D(Point3D bottomCenterPosition, Size bottomSize, Point3D topCenterPosition, Size topSize, Vector3D sizeWidthVector3D, Vector3D sizeHeightVector3D)
        {
            _bottomCenterPosition = bottomCenterPosition;
            _bottomSize           = bottomSize;
            _topCenterPosition    = topCenterPosition;
            _topSize              = topSize;

            _sizeWidthVector3D = sizeWidthVector3D;
            _sizeHeightVector3D = sizeHeightVector3D;
        }


        /// <summary>
        /// Width runs along X and depth along Z, so the rectangles lie in XZ planes; v1 then works
        /// out to (0,1,0), and a top center above the bottom in Y keeps the winding unflipped.
        /// </summary>
        public TrapezoidMesh3D(Point3D bottomCenterPosition, Size bottomSize, Point3D topCenterPosition, Size topSize)
           : this(bottomCenterPosition, bottomSize, topCenterPosition, topSize, new Vector3D(1, 0, 0), new Vector3D(0, 0, 1))
        {
        }

        private void CreateTrapezoidGeometry()
        {
            var topCenterPosition  = _topCenterPosition;
            var bottomCenterPosition = _bottomCenterPosition;

            // Size.Height is used as the depth along the height vector, not as a vertical extent.
            var width  = _bottomSize.Width;
            var depth  = _bottomSize.Height;
            var topWidth = _topSize.Width;
            var topDepth = _topSize.Height;

            // we add incremental vertices, 3 of each.
            var meshGeometry = new MeshGeometry3D();
            // 24 slots are 8 corners times 3 copies; copy 0 of each corner serves its top or
            // bottom face and copies 1 and 2 serve its two side faces.
            var point3DCollection = new Point3DCollection(24);
            
            var textureCoordinates = new System.Windows.Media.PointCollection(24);
            // The four texture corners; each of the 24 vertices takes one of them, so one corner
            // can map to different texture points on different faces.
            var vertexA = new System.Windows.Point(0.0, 0.0);
            var vertexB = new System.Windows.Point(0.0, 1.0);
            var vertexC = new System.Windows.Point(1.0, 0.0);
            var vertexD = new System.Windows.Point(1.0, 1.0);

            Point3D position;

            // With width 10 and depth 4 the bottom corners sit 5 units along the width vector and
            // 2 along the height vector from the center.
            double halfWidth = width * 0.5;
            double halfDepth = depth * 0.5;
            

            // 1st trapezium vertex #1 - lower SW

            position = bottomCenterPosition - (halfWidth * _sizeWidthVector3D) - (halfDepth * _sizeHeightVector3D); // position - (0.5 width x vector width) - (0.5 depth x vector height)
            
            point3DCollection.Add(position);
            point3DCollection.Add(position);   // each corner is added 3 times - once for each side that uses it
            point3DCollection.Add(position);

            textureCoordinates.Add(vertexC);
            textureCoordinates.Add(vertexB);
            textureCoordinates.Add(vertexD);

            // 1nd trapezium vertex #2 - lower SE
            position = bottomCenterPosition + (halfWidth * _sizeWidthVector3D) - (halfDepth * _sizeHeightVector3D); 
            point3DCollection.Add(position);
            point3DCollection.Add(position);
            point3DCollection.Add(position);

            textureCoordinates.Add(vertexA);
            textureCoordinates.Add(vertexD);
            textureCoordinates.Add(vertexB);

            // 1st trapezium vertex #3 - upper SE
            position = bottomCenterPosition + (halfWidth * _sizeWidthVector3D) + (halfDepth * _sizeHeightVector3D); 
            point3DCollection.Add(position);
            point3DCollection.Add(position);
            point3DCollection.Add(position);

            textureCoordinates.Add(vertexB);
            textureCoordinates.Add(vertexD);
            textureCoordinates.Add(vertexB);

            // 1st trapezium vertex #4 - upper SW
            position = bottomCenterPosition - (halfWidth * _sizeWidthVector3D) + (halfDepth * _sizeHeightVector3D); 
            point3DCollection.Add(position);
            point3DCollection.Add(position);
            point3DCollection.Add(position);
            
            textureCoordinates.Add(vertexD);
            textureCoordinates.Add(vertexD);
            textureCoordinates.Add(vertexB);


            // 2st trapezium vertex #1 - lower SW
            halfWidth = topWidth * 0.5;
            halfDepth = topDepth * 0.5;
            // The top rectangle reuses the same direction vectors, so it is parallel to the
            // bottom; offsetting its center sideways gives slanted sides.
            position = topCenterPosition - (halfWidth * _sizeWidthVector3D) - (halfDepth * _sizeHeightVector3D);
            point3DCollection.Add(position);
            point3DCollection.Add(position);
            point3DCollection.Add(position);

            textureCoordinates.Add(vertexA);
            textureCoordinates.Add(vertexA);
            textureCoordinates.Add(vertexC);

            // 2nd trapezium vertex #2 - lower SE
            position = topCenterPosition + (halfWidth * _sizeWidthVector3D) - (halfDepth * _sizeHeightVector3D);

            point3DCollection.Add(position);
            point3DCollection.Add(position);
            point3DCollection.Add(position);

            textureCoordinates.Add(vertexC);
            textureCoordinates.Add(vertexC);
            textureCoordinates.Add(vertexA);

            // 2nd trapezium vertex #3 - upper SE
            position = topCenterPosition + (halfWidth * _sizeWidthVector3D) + (halfDepth * _sizeHeightVector3D); 
            point3DCollection.Add(position);
            point3DCollection.Add(position);
            point3DCollection.Add(position);

            textureCoordinates.Add(vertexD);
            textureCoordinates.Add(vertexC);
            textureCoordinates.Add(vertexA);

            // 2nd trapezium vertex #4 - upper SW
            position = topCenterPosition - (halfWidth * _sizeWidthVector3D) + (halfDepth * _sizeHeightVector3D); 
            point3DCollection.Add(position);
            point3DCollection.Add(position);
            point3DCollection.Add(position);

            textureCoordinates.Add(vertexB);
            textureCoordinates.Add(vertexC);
            textureCoordinates.Add(vertexA);

            int[] firstTriangleIndices;

            // The sides of the trapezoid are defined by Triangle Indices.
            // Each index references a position (and its texture coordinate) in the lists above.

            Int32Collection polygonIndices;

            // A null setting defers to the library-wide default.
            var createPolygonIndices = _createPolygonIndices == null ? MeshUtils.CreatePolygonIndicesByDefault : _createPolygonIndices.Value;
            if (createPolygonIndices)
            {
                // Six quads, one per face, each listed as four corners with the first repeated to
                // close the loop, giving 30 indices.
                polygonIndices = new Int32Collection(new[]
                                                     {
                                                        12, 15, 18, 21, 12,
                                                        0,  3,  6, 9,   0,
                                                        1, 10, 22, 13,  1,
                                                        11, 7, 19, 23, 11,
                                                        8, 4, 16, 20,   8,
                                                        5, 2, 14, 17,   5
                                                     });

                meshGeometry.SetPolygonIndices(polygonIndices);
            }


            // Twelve triangles, two per face: indices 12 to 23 form the top, 0 to 11 the bottom,
            // and the last four pairs the sides, e.g. 1, 10, 22, 13 join the second copies of the
            // bottom and top SW and NW corners.
            firstTriangleIndices = new[] { 12, 21, 18,
                                           12, 18, 15,

                                           
                                           0,   6,  9,
                                           0,   3,  6,
                                           

                                           1,   10,   13,
                                           
                                           10,   22,   13,
                                           
                                           11,   7, 23,
                                           7,   19, 23,
                                           
                                           8, 4, 20,
                                           4, 16, 20,
                                         
                                           5, 2, 17,
                                           2, 14, 17,};
            // Check orientation of the triangles
            var v1 = Vector3D.CrossProduct(_sizeHeightVector3D, _sizeWidthVector3D);

            // The winding follows the side of the rectangle plane the top center lies on; when the
            // centers coincide the product is zero and the listed order is kept.
            if (Vector3D.DotProduct((_topCenterPosition - _bottomCenterPosition), v1) < 0)
                firstTriangleIndices = InvTriInd(firstTriangleIndices);

            meshGeometry.Positions = point3DCollection;
            meshGeometry.TextureCoordinates = textureCoordinates;
            meshGeometry.TriangleIndices = new Int32Collection(firstTriangleIndices);
            // No Normals are assigned, so WPF derives them from the triangles; the separate vertex
            // copies per face keep those normals from blending across edges.
            _meshGeometry = meshGeometry;
        }

        // Inverts Triangle Indices if they are defined the wrong way
        private int[] InvTriInd(int[] a)
        {
            // The following Algorithm swaps the last two indices of each triangle (123 --> 132)
            var arrayOfIndexes = new int[a.Length];
            // Steps one triangle at a time, so the input length must be a multiple of 3; it
            // returns a new array and leaves the input unchanged, e.g. 12, 21, 18 becomes 12, 18,
            // 21.
            for (int i = 0; i < a.Length; i += 3)
            {
                // first index remains on place
                arrayOfIndexes[i] = a[i];

                arrayOfIndexes[i + 1] = a[i + 2];

                arrayOfIndexes[i + 2] = a[i + 1];
            }

            return arrayOfIndexes;
        }
    }
}
