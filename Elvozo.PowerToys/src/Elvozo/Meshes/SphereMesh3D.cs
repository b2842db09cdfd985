using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// SphereMesh3D is used to create a spheres (balls) with defined center position and radius.
/// </summary>
public class SphereMesh3D : IMesh3D
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Point3D _centerPosition;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _radius;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _segments;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _generateTextureCoordinates;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private MeshGeometry3D? _geometry;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool? _createPolygonIndices;

    public bool? CreatePolygonIndices
    {
        get => _createPolygonIndices;
        set
        {
            if (_createPolygonIndices == value)
                return;

            _createPolygonIndices = value;
            _geometry = null;
        }
    }
        
    /// <summary>
    /// Gets the <see cref="MeshGeometry3D"/> that can be used to create Object3D objects of any type, including GeometryModel3D, ScreenSpaceLineMesh3DModel, ...
    /// </summary>
    public MeshGeometry3D Geometry
    {
        get
        {
            if (_geometry is null)
            {
                if (_generateTextureCoordinates)
                    CreateGeometryWithTextureCoordinates();
                else
                    CreateGeometryWithNormalVectorsForTextureCoordinates();
            }

            return _geometry;
        }
    }

    /// <summary>
    /// Creates a new SphereMesh3D with _generateTextureCoordinates set to true
    /// </summary>
    /// <param name="centerPosition">position of the center of the sphere</param>
    /// <param name="radius">radius of the sphere</param>
    /// <param name="segments">number of segments</param>
    /// <exception cref="ArgumentException">segments is less than 3 or radius is not bigger than 0</exception>
    public SphereMesh3D(Point3D centerPosition, double radius, int segments)
        : this(centerPosition, radius, segments, generateTextureCoordinates: true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SphereMesh3D"/> class.
    /// </summary>
    public SphereMesh3D(Point3D centerPosition, double radius, int segments, bool generateTextureCoordinates)
    {
        if (segments < 3)
            throw new ArgumentException(StringRes.SphereMesh3D_SegmentsMin, nameof(segments));
        if (radius <= 0)
            throw new ArgumentException(StringRes.SphereMesh3D_RadiusMustNotBe0, nameof(radius));

        _centerPosition = centerPosition;
        _radius = radius;
        _segments = segments;
        _generateTextureCoordinates = generateTextureCoordinates;
    }

    private void CreateGeometryWithTextureCoordinates()
    {
        var n = (_segments + 1) * (_segments + 1);

        Int32Collection triangleIndices;
        var positions = new Point3DCollection(n);
        var normals = new Vector3DCollection(n);
        var textures = new PointCollection(n);
        triangleIndices = new Int32Collection((_segments - 2) * _segments * 6 + 6 * _segments);

        Int32Collection? polygonIndices;
        var createPolygonIndices = CreatePolygonIndices ?? Elvozo.Utilities.MeshUtils.CreatePolygonIndicesByDefault;
            
        if (createPolygonIndices) //CreatePolygonIndices are used to rendering borders around plane triangles.
            polygonIndices = new Int32Collection((_segments - 2) * _segments * 5 + 8 * _segments);
        else
            polygonIndices = null;

        var uStep = Math.PI * 2 / _segments; //longitude
        var vStep = Math.PI / _segments;     //latitude

        Vector3D normal;
        Point3D position;
        double y, c;
        var v = 0.0;

        y = 0;
        c = 0;
        for (var k = 0; k <= _segments; k++)
        {
            if (k > 0 && k < _segments)
            {
                y = Math.Sin(v);
                c = Math.Cos(v);
            }

            var u = 0.0;
            for (var i = 0; i <= _segments; i++)
            {
                if (k == 0)
                {
                    normal = Elvozo.Common.Constants.UpVector;
                    position = new Point3D(_centerPosition.X, _centerPosition.Y + _radius, _centerPosition.Z);
                }
                else if (k == _segments)
                {
                    normal = Elvozo.Common.Constants.DownVector;
                    position = new Point3D(_centerPosition.X, _centerPosition.Y - _radius, _centerPosition.Z);
                }
                else
                {
                    normal = new Vector3D(Math.Sin(u) * y, c, Math.Cos(u) * y);

                    position = new Point3D(_centerPosition.X + (normal.X * _radius),
                                           _centerPosition.Y + (normal.Y * _radius),
                                           _centerPosition.Z + (normal.Z * _radius));
                }

                positions.Add(position);
                normals.Add(normal);

                if (i == _segments) // last
                {
                    textures.Add(new Point(1, v / Math.PI));
                }
                else if (k == 0 || k == _segments) // first or last
                {
                    // to improve sphere look, we add half of uStep
                    textures.Add(new Point(((u + (uStep * 0.5)) / (Math.PI * 2)), v / Math.PI));
                }
                else
                {
                    textures.Add(new Point(u / (Math.PI * 2), v / Math.PI));
                }

                if (i == _segments - 1)
                    u = 0;
                else
                    u += uStep;
            }

            v += vStep;
        }

        var ind0 = (_segments + 1);
        for (var k = 0; k < _segments; k++)
        {
            var k2 = k + _segments + 1;
            var k3 = k + _segments + 2;

            triangleIndices.Add(k);
            triangleIndices.Add(k2);
            triangleIndices.Add(k3);

            if (createPolygonIndices)
            {
                polygonIndices.Add(k);
                polygonIndices.Add(k2);
                polygonIndices.Add(k3);
                polygonIndices.Add(k);
            }
        }
        for (var k1 = 1; k1 < _segments - 1; k1++)
        {
            for (var k2 = 0; k2 < _segments; k2++)
            {
                int i1 = k2, i2 = k2 + 1, i3 = k1 * ind0, i4 = (k1 + 1) * ind0;

                triangleIndices.Add(i1 + i3);
                triangleIndices.Add(i1 + i4);
                triangleIndices.Add(i2 + i3);

                triangleIndices.Add(i2 + i3);
                triangleIndices.Add(i1 + i4);
                triangleIndices.Add(i2 + i4);

                if (createPolygonIndices)
                {
                    polygonIndices.Add(i1 + i3);
                    polygonIndices.Add(i1 + i4);
                    polygonIndices.Add(i2 + i4);
                    polygonIndices.Add(i2 + i3);
                    polygonIndices.Add(i1 + i3);
                }
            }
        }
        var k11 = _segments * ind0;
        var k21 = (_segments - 1) * ind0;
        for (var k = 0; k < _segments; k++)
        {
            var k2 = k11 + k;
            var k3 = k21 + k + 1;
            var k4 = k21 + k;

            triangleIndices.Add(k2);
            triangleIndices.Add(k3);
            triangleIndices.Add(k4);

            if (createPolygonIndices)
            {
                polygonIndices.Add(k2);
                polygonIndices.Add(k3);
                polygonIndices.Add(k4);
                polygonIndices.Add(k2);
            }
        }

        _geometry = new MeshGeometry3D();
        _geometry.Positions = positions;
        _geometry.TriangleIndices = triangleIndices;
        _geometry.Normals = normals;
        _geometry.TextureCoordinates = textures;

        if (createPolygonIndices)
        {
            _geometry.SetPolygonIndices(polygonIndices);
        }
    }

    private void CreateGeometryWithNormalVectorsForTextureCoordinates()
    {
        // When _generateTextureCoordinates is false we generate sphere that does not look good when texture is applied (for example worlds or coordinates) but is faster to generate

        int pointsCount = 2 + (_segments - 1) * _segments;
        var triangleIndices = new Int32Collection((_segments - 2) * _segments * 6 + 6 * _segments);

        var positions      = new Point3DCollection(pointsCount);
        var normals        = new Vector3DCollection(pointsCount);
        var textureCoords  = new PointCollection(pointsCount); // texture coordinates are left empty


        // create all points

        var segments360Step = Math.PI * 2 / _segments;
        var segments180Step = Math.PI / _segments;

        var zenithAngle = 0.0; // north-south
        var azimuthAngle = 0.0; // west-east

        double xSinYSin, yCos;

        Vector3D normal;

        // first point is in the center top position
        positions.Add(new Point3D(_centerPosition.X, _centerPosition.Y + _radius, _centerPosition.Z));
        normals.Add(Elvozo.Common.Constants.UpVector);

        zenithAngle += segments180Step; // move from top (+Y axis) in _segments steps towards bottom (-Y axis)

        var i = 0;

        // first create all middle points
        for (int zenithAngleIndex = 1; zenithAngleIndex < _segments; zenithAngleIndex++)
        {
            xSinYSin = Math.Sin(zenithAngle);
            yCos = Math.Cos(zenithAngle);

            azimuthAngle = 0;
            
            // then iterate all azimuth angles (west-east)
            for (int azimuthAngleIndex = 0; azimuthAngleIndex < _segments; azimuthAngleIndex++)
            {
                //NOTE: x = r * sin(φ) * sin(θ), z = r * sin(φ) * cos(θ), y = r * cos(φ), φ є [0; π], θ є [0; 2π]), where φ is zenith angle (north to south) and θ is azimuth angle (east to west)
                normal = new Vector3D(Math.Sin(azimuthAngle) * xSinYSin, // x
                                      yCos,                              // y
                                      Math.Cos(azimuthAngle) * xSinYSin);// z

                positions.Add(new Point3D(_centerPosition.X + (normal.X * _radius),
                                          _centerPosition.Y + (normal.Y * _radius),
                                          _centerPosition.Z + (normal.Z * _radius)));

                normals.Add(normal);

                if (azimuthAngleIndex == _segments - 1) // when last
                    azimuthAngle = 0;
                else
                    azimuthAngle += segments360Step;
            }

            zenithAngle += segments180Step;
        }

        // add last point in the center bottom position
        positions.Add(new Point3D(_centerPosition.X, _centerPosition.Y - _radius, _centerPosition.Z));
        normals.Add(Elvozo.Common.Constants.DownVector);


        //Triangles:
        // first segment ring - faces to north-west
        for (i = 1; i < _segments; i++)
        {
            triangleIndices.Add(0);        // first point
            triangleIndices.Add(i);        // i_th point
            triangleIndices.Add(i + 1); // next point
        }

        triangleIndices.Add(0);
        triangleIndices.Add(_segments); // last points in ring
        triangleIndices.Add(1);      // first point in ring

        //NOW WE HAVE TO ADD THE REST OF THE RING SEGMENTS
        for (int ringSegmentIndex = 0; ringSegmentIndex < _segments - 2; ringSegmentIndex++)
        {
            for (i = 0; i < _segments - 1; i++)
            {
                var index1 = i;
                var index2 = i + 1;
                var index3 = 1 + ringSegmentIndex * _segments;      // 1 is offset for firstPoint
                var index4 = 1 + (ringSegmentIndex + 1) * _segments;

                triangleIndices.Add(index1 + index3);
                triangleIndices.Add(index1 + index4);
                triangleIndices.Add(index2 + index3);

                triangleIndices.Add(index2 + index3);
                triangleIndices.Add(index1 + index4);
                triangleIndices.Add(index2 + index4);
            }

            // two more triangles to close the ring
            var last = _segments - 1;
            var first = 0;
            var ringStartIndex = 1 + ringSegmentIndex * _segments;           // 1 is offset for firstPoint
            var nextRingStartIndex = 1 + (ringSegmentIndex + 1) * _segments;

            triangleIndices.Add(last + ringStartIndex);
            triangleIndices.Add(last + nextRingStartIndex);
            triangleIndices.Add(first + ringStartIndex);

            triangleIndices.Add(first + ringStartIndex);
            triangleIndices.Add(last + nextRingStartIndex);
            triangleIndices.Add(first + nextRingStartIndex);
        }

        var lastIndex = positions.Count - 1;
        var lastRingStartIndex = lastIndex - _segments;
        for (i = 0; i < _segments - 1; i++)
        {
            triangleIndices.Add(lastIndex);
            triangleIndices.Add(lastRingStartIndex + i + 1);
            triangleIndices.Add(lastRingStartIndex + i);
        }

        // last triangle for faces to south-west
        triangleIndices.Add(lastIndex);
        triangleIndices.Add(lastRingStartIndex);  // first point in last ring
        triangleIndices.Add(lastIndex - 1);       // last point in last ring

        _geometry = new MeshGeometry3D();
        _geometry.Positions = positions;
        _geometry.TriangleIndices = triangleIndices;
        _geometry.Normals = normals;
        _geometry.TextureCoordinates = textureCoords;
    }
}
