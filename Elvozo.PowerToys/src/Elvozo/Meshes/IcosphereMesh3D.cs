using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;

namespace Elvozo.Meshes;

/// <summary>
/// The Elvozo.Meshes.IcosphereMesh3D object is one of the two possibilities to create a sphere. The other option to create a sphere is with SphereMesh3D.
/// To create a Elvozo.Meshes.IcosphereMesh3D object, you have to define the following parameters:
/// <para>- CenterPosition: position of the sphere in 3D world</para>
/// <para>- Radius: defines the radius of the sphere</para>
/// <para>- Subdivisions: defines how many times each triangle of the initial icosahedron is subdivided into four triangles.</para>
/// </summary>
public class IcosphereMesh3D : IMesh3D
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private Point3D _centerPosition;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double _radius;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _subdivisions;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool _generateTextureCoordinates;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private MeshGeometry3D _geometry;

    /// <summary>
    /// Gets the mesh geometry of this object.
    /// </summary>
    /// <value>The mesh geometry.</value>
    public MeshGeometry3D Geometry
    {
        get
        {
            if (_geometry == null)
                _geometry = Create(_centerPosition, _radius, _subdivisions, _generateTextureCoordinates);

            return _geometry;
        }
    }

    /// <summary>
    /// Creates an IcosphereMesh3D object with the specified, position, radius and subdivisions.
    /// </summary>
    /// <param name="centerPosition">position of the sphere in 3D world (default value = 0,0,0)</param>
    /// <param name="radius">radius of the sphere (default value = 1)</param>
    /// <param name="subdivisions">subdivisions indicates how much each face of the inital polyhedron will be subdivided. Number of triangles = 20 * 4 ^ subdivisions</param>
    public IcosphereMesh3D(Point3D centerPosition, double radius, int subdivisions)
        : this(centerPosition, radius, subdivisions, true)
    {
    }

    /// <summary>
    /// Creates an IcosphereMesh3D object with the specified, position, radius and subdivisions and allows defintion
    /// whether TextureCoordinates should be created or not.
    /// </summary>
    /// <param name="centerPosition">position of the sphere in 3D world (default value = 0,0,0)</param>
    /// <param name="radius">radius of the sphere (default value = 1)</param>
    /// <param name="subdivisions">subdivisions indicates how much a face of the inital polyhedron will be subdivided.
    /// Number of triangles = 20 * 4 ^ subdivisions</param>
    /// <param name="generateTextureCoordinates">if true, TextureCoordinates will be generated</param>
    public IcosphereMesh3D(Point3D centerPosition, double radius, int subdivisions, bool generateTextureCoordinates)
    {
        if (subdivisions < 0)
            throw new ArgumentOutOfRangeException(nameof(subdivisions), "subdivisions cannot be lower than 0!");

        if (subdivisions > 8)
            throw new ArgumentOutOfRangeException(nameof(subdivisions), "subdivisions cannot be larger than 8.");

        if (radius <= 0)
            throw new ArgumentException("Radius must be possitive!", nameof(radius));

        _centerPosition = centerPosition;
        _radius = radius;
        _subdivisions = subdivisions;
        _generateTextureCoordinates = generateTextureCoordinates;
    }

    #region Private Methods
    private static MeshGeometry3D Create(Point3D centerPosition, double radius, int subDivisions, bool generateTextureCoordinates)
    {
        // Create a polyhedron
        var polyhedron = new SubdivisionBuilder(XYZ, Index);

        // Subdivide each face
        for (var i = 0; i < subDivisions; ++i)
            polyhedron.Subdivide();

        var vertices = polyhedron.Vertices;

        var positions = new Point3DCollection(vertices.Count);
        var normals   = new Vector3DCollection(vertices.Count);
        for (var i = 0; i < vertices.Count; ++i)
        {
            var v = vertices[i].ToVector3D();
            v.Normalize();
            normals.Add(v);

            var position = new Point3D(v.X * radius, v.Y * radius, v.Z * radius);
            positions.Add(position);
        }

        PointCollection texureCoordinates = null;

        if (generateTextureCoordinates)
        {
            var vLength = positions.Count;
            texureCoordinates = new PointCollection(vLength);

            for (var i = 0; i < vLength; i++)
            {
                var position = positions[i];

                var u = ArcTangent(-position.X, position.Z);
                var v = System.Math.Acos(position.Y / radius);

                var texCoord = new Point(u / (2 * System.Math.PI), v / System.Math.PI);
                texureCoordinates.Add(texCoord);
            }


            var tris       = polyhedron.TriangleIndices;
            var numTris    = tris.Count;

            for (var i = 0; i < numTris; i += 3)
            {
                for (var j = 0; j < 3; ++j)
                {
                    var ip = tris[i + j]; // ip = index of polyhedron vertex
                    var v = texureCoordinates[ip].Y;

                    //fix the mapping for the poles, connects the single vertex to all neighbours
                    if (System.Math.Abs(v) < 0.001 || System.Math.Abs(v - 1) < 0.001)
                    {
                        //ip = vA or vB, the neighbours
                        var ia = tris[i + ((j + 1) % 3)]; // ia = index of polyhedron neighbor a
                        var ib = tris[i + ((j + 2) % 3)]; // ib = index of polyhedron neighbor b
                        var u = (texureCoordinates[ia].X + texureCoordinates[ib].X) * .5;
                        var texCoord = new Point(u, v);
                        texureCoordinates[ip] = texCoord;
                        tris[i + j] = positions.Count;
                        positions.Add(positions[ip]);
                        normals.Add(normals[ip]);
                        texureCoordinates.Add(texCoord);
                    }
                }
            }


            // The endpoint formula does has some problems, in particular it chooses the wrong
            // direction when there is a large discrepancy in the start and end points of 
            // the texture coordinates. Hence, this is a slight adjusment to the sphere's triangles
            // that fixes this problem
            numTris = tris.Count;
            for (var i = 0; i < numTris; i += 3)
            {
                for (var j = 0; j < 3;++j )
                {
                    var jp1 = (j + 1) % 3;
                    var ip = tris[i + j];
                    var ipp1 = tris[i + jp1];
                    var tci = texureCoordinates[ip];
                    var tcip1 = texureCoordinates[ipp1];
                    if (System.Math.Abs(tci.X - tcip1.X) > 0.5)
                    {
                        int sharedIndex;
                        Point duplicatedCoord;
                        if (tci.X > tcip1.X)
                        {
                            sharedIndex = i + jp1;
                            ip = ipp1;
                            duplicatedCoord = new Point(tcip1.X + 1, tcip1.Y);
                        }
                        else
                        {
                            sharedIndex = i + j;
                            duplicatedCoord = new Point(tci.X + 1, tci.Y);
                        }
                        tris[sharedIndex] = positions.Count;
                        positions.Add(positions[ip]);
                        normals.Add(normals[ip]);
                        texureCoordinates.Add(duplicatedCoord);
                    }
                }
            }
        }

        // Move the sphere to its center position
        var centerOffset = (Vector3D)centerPosition;
        for (var i = 0; i < positions.Count; i++)
            positions[i] += centerOffset;

        // Return face
        var mg = new MeshGeometry3D
        {
            Positions = positions,
            Normals = normals,
            TriangleIndices = new Int32Collection(polyhedron.TriangleIndices)
        };

        if (texureCoordinates != null)
            mg.TextureCoordinates = texureCoordinates;

        return mg;
    }

    private static double ArcTangent(double a, double b)
    {
        //spikes in the sphere were caused because a was sometimes '-0'
        //therefore it's better to set these special cases to '0.00001'

        if (System.Math.Abs(a) < 1e-5)
        {
            a = 1e-5;
        }

        if (a > 0)
        {
            var atanRes = System.Math.Atan(b / a);
            if (atanRes < 0)
            {
                atanRes += 2 * System.Math.PI;
            }

            return atanRes;
        }

        return System.Math.Atan(b / a) + System.Math.PI;
    }

    #endregion

    #region Private Variables

    private static readonly Point3D[] XYZ = new Point3D[]
    {
        new Point3D(-47.315785075326 , 0, 76.558582031707),
        new Point3D(47.315785075326 , 0, 76.558582031707),
        new Point3D(-47.315785075326 , 0, -76.558582031707),
        new Point3D(47.315785075326 , 0, -76.558582031707),
        new Point3D(0 , 76.558582031707 , 47.315785075326),
        new Point3D(0 , 76.558582031707 , -47.315785075326),
        new Point3D(0 , -76.558582031707 , 47.315785075326),
        new Point3D(0 , -76.558582031707 , -47.315785075326),
        new Point3D(76.558582031707 , 47.315785075326 , 0),
        new Point3D(-76.558582031707 , 47.315785075326 , 0),
        new Point3D(76.558582031707 , -47.315785075326 , 0),
        new Point3D(-76.558582031707 , -47.315785075326 , 0)
    };


    /// <summary>
    /// 索引
    /// </summary>
    private static readonly int[] Index = new int[]
    {
        1, 4, 0,
        4, 9, 0,
        4, 5, 9,
        8, 5, 4,
        1, 8, 4,
        1, 10, 8,
        10, 3, 8,
        8, 3, 5,
        3, 2, 5,
        3, 7, 2,
        3, 10, 7,
        10, 6, 7,
        6, 11, 7,
        6, 0, 11,
        6, 1, 0,
        10, 1, 6,
        11, 0, 9,
        2, 11, 9,
        5, 2, 9,
        11, 2, 7
    };

    private static readonly Point[] TextureCoordinates = new Point[]
    {
        new Point(0.338104064372, 0.5),
        new Point(0.161895935628, 0.5),
        new Point(0.661895935628, 0.5),
        new Point(0.838104064372, 0.5),
        new Point(0.25, 0.496991392726),
        new Point(0.75, 0.496991392726),
        new Point(0.25, 0.503008607274),
        new Point(0.75, 0.503008607274),
        new Point(0, 0.498140596372),
        new Point(0.5, 0.498140596372),
        new Point(0, 0.501859403628),
        new Point(0.5, 0.501859403628),
    };

    #endregion


    #region SubdivisionBuilder
    // Holds the vertices and triangle indices of a polyhedron.
    // Each call to Subdivide replaces every triangle with four triangles by adding the middle points of its edges.
    private class SubdivisionBuilder
    {
        Dictionary<Tuple<int, int>, int> middlePointIndexCache;

        //
        //	Constructor
        //
        public SubdivisionBuilder(Point3D[] v, int[] t)
        {
            // Copy the vertices
            Vertices = new List<Point3D>(v);

            // Copy the triangles indices
            this.TriangleIndices = new List<int>(t);
        }

        //
        //	Subdivide
        //
        public void Subdivide()
        {
            middlePointIndexCache = new Dictionary<Tuple<int, int>, int>();

            var t = this.TriangleIndices;
            var newT = new List<int>();

            var numTrisX3 = t.Count;
            var numTris   = numTrisX3 / 3;

            for (var i = 0; i < numTris; ++i)
            {
                var i1 = t[i * 3];
                var i2 = t[i * 3 + 1];
                var i3 = t[i * 3 + 2];

                // Get the three middle points for each edge
                var a = GetMiddlePoint(i1, i2); // Edge ab
                var b = GetMiddlePoint(i2, i3); // Edge bc
                var c = GetMiddlePoint(i3, i1); // Edge ca

                // Replace a triangle with four other ones
                newT.AddRange(new int[]
                {
                    i1, a, c,
                    i2, b, a,
                    i3, c, b,
                    a, b, c
                });
            }

            this.TriangleIndices = newT;
        }

        //
        //	Get Middle Point
        //	Provide two indices, and this function will find the vertex in the middle of these two vertices.
        //	If it does not find one, it will add a new vertex between the two specified vertices.
        private int GetMiddlePoint(int p1, int p2)
        {
            var key = new Tuple<int, int>(p1, p2);
            var reverseKey = new Tuple<int, int>(p2, p1);

            int foundValue;
            if (middlePointIndexCache.TryGetValue(reverseKey, out foundValue))
                return foundValue;

            if (middlePointIndexCache.TryGetValue(key, out foundValue))
                return foundValue;

            // Not in Cache, calculate it
            var newP   = Vertices.Count;
            middlePointIndexCache.Add(key, newP);

            var point1 = this.Vertices[p1];
            var point2 = this.Vertices[p2];

            var newVertex = new Point3D((point1.X + point2.X) * 0.5,
                (point1.Y + point2.Y) * 0.5,
                (point1.Z + point2.Z) * 0.5);

            this.Vertices.Add(newVertex);

            return newP;
        }

        public List<Point3D> Vertices { get; private set; }
        public List<int> TriangleIndices { get; private set; }
    }
    #endregion
}
