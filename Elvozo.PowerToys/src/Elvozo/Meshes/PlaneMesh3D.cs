/*
 * Builds a flat rectangular grid mesh in a MeshGeometry3D, where a center point, a normal and a
 * height direction define the plane and the width axis is derived as their cross product. Geometry
 * builds the mesh lazily on first read and caches it, and setting CreatePolygonIndices to a new
 * value drops that cache so the next read rebuilds it. AppendPlaneGeometry3D does the actual work
 * and can also add the grid to a mesh that already holds vertices, offsetting its indices past the
 * existing ones. StandardPlaneMeshGeometry3D keeps one shared, frozen unit plane on XY.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// PlaneMesh3D
/// </summary>
public class PlaneMesh3D : IMesh3D
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Point3D _centerPosition;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Vector3D _planeNormal;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Vector3D _planeHeightDirection;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Size _size;

    /// <summary>
    /// Holds the number of points per row, one more than the width segments passed to the
    /// constructor; each step and quad count below subtracts 1 to get back the segment count.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _widthSegments;

    /// <summary>
    /// Holds the points per column, derived the same way as _widthSegments.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _heightSegments;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private MeshGeometry3D? _geometry;

    /// <summary>
    /// Null means MeshUtils.CreatePolygonIndicesByDefault decides when the mesh is built.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool? _createPolygonIndices;

    public bool? CreatePolygonIndices
    {
        get => _createPolygonIndices;
        set
        {
            // Skipping an equal value keeps the cached mesh; any real change clears _geometry so
            // Geometry rebuilds it with or without polygon indices.
            if (_createPolygonIndices == value)
                return;

            _createPolygonIndices = value;
            _geometry = null;
        }
    }

    /// <summary>
    /// Gets a frozen standard plane mesh that has width (x) of 1, height (y) of 1 and is lying on the XY plane with normal vector facing towards positive z axis
    /// </summary>
    public static MeshGeometry3D StandardPlaneMeshGeometry3D
    {
        get
        {
            // Built on first read only; later reads return the same instance.
            if (_standardPlaneMeshGeometry3D is null)
            {
                // plane is created on XY plane with z = 0
                _standardPlaneMeshGeometry3D = new PlaneMesh3D(centerPosition: new Point3D(0, 0, 0),
                                                               planeNormal: new Vector3D(0, 0, 1),      // facing towards positive z
                                                               planeHeightDirection: new Vector3D(0, 1, 0), // height is along the y axis
                                                               size: new Size(1, 1),
                                                               widthSegments: 1,  // the plane can have more that 1 segments - this can be useful for nice illumination or to add a custom 3D deformation on this plane
                                                               heightSegments: 1).Geometry;
                // Freezing makes the shared mesh read-only, so no caller can alter the plane that
                // every other caller of this property receives.
                _standardPlaneMeshGeometry3D.Freeze();
            }

            return _standardPlaneMeshGeometry3D;
        }
    }
    private static MeshGeometry3D? _standardPlaneMeshGeometry3D;


    public MeshGeometry3D Geometry
    {
        get
        {
            if (_geometry is null)
                CreateGeometry();

            return _geometry;
        }
    }

    public PlaneMesh3D(Point3D centerPosition, Vector3D planeNormal, Vector3D planeHeightDirection, Size size, int widthSegments, int heightSegments)
    {
        _centerPosition        = centerPosition;
        _planeNormal           = planeNormal;
        _planeHeightDirection  = planeHeightDirection;
        _size                  = size;
        _widthSegments         = widthSegments  + 1; // add 1 because if width is 2 then we have 2 quads but 3 rows of points
        _heightSegments        = heightSegments + 1;
    }

    private void CreateGeometry()
    {
        _geometry = new MeshGeometry3D();
        AppendPlaneGeometry3D(_geometry);
    }

    /// <summary>
    /// AppendPlaneGeometry3D
    /// </summary>
    public void AppendPlaneGeometry3D(MeshGeometry3D geometry)
    {
        // Normalizes the stored vectors in place so that localX and localY below are distances in
        // the size units; repeat calls leave them unchanged.
        _planeNormal.Normalize();
        _planeHeightDirection.Normalize();

        // With the standard inputs, height (0,1,0) × normal (0,0,1) gives (1,0,0), so width runs
        // along +X.
        var widthDirection = Vector3D.CrossProduct(_planeHeightDirection, _planeNormal);

        Point3D pos1;

        // For 2 width segments on a width of 1, _widthSegments is 3 and the step is 0.5, giving
        // points at -0.5, 0 and 0.5.
        double widthStep  = _size.Width  / (double)(_widthSegments - 1);
        double heightStep = _size.Height / (double)(_heightSegments - 1);
        
        int pointsCount = _widthSegments * _heightSegments;
        
        double localX, localY;
        int posIndex;

        Point3DCollection         positions;
        Vector3DCollection        normals;
        PointCollection           textures;
        Int32Collection           triangleIndices;
        Int32Collection?          polygonIndices;
        bool                      isNewMesh;

        // When the target already has vertices, the new points and indices are added to its own
        // collections in place, and polygon indices are added only if it already carries some.
        if (geometry.Positions.Count > 0)
        {
            // reuse existing
            positions       = geometry.Positions;
            normals         = geometry.Normals;
            textures        = geometry.TextureCoordinates;
            triangleIndices = geometry.TriangleIndices;

            polygonIndices = geometry.GetPolygonIndices();
            isNewMesh = false;
        }
        else
        {
            // create new collections
            positions       = new Point3DCollection(pointsCount);
            normals         = new Vector3DCollection(pointsCount);
            textures        = new PointCollection(pointsCount);
            // Six indices per quad: two triangles of three.
            triangleIndices = new Int32Collection((_widthSegments - 1) * (_heightSegments - 1) * 6);
            
            // Polygon indices are used to rendering borders around plane triangles.
            // We initialize polygonIndices only if CreatePolygonIndices (or MeshUtils.CreatePolygonIndicesByDefault when not set) is true otherwise we keep it to null
            if (CreatePolygonIndices ?? Elvozo.Utilities.MeshUtils.CreatePolygonIndicesByDefault)
            {
                polygonIndices    = new Int32Collection();
            }
            else
            {
                polygonIndices = null;
            }
            
            isNewMesh = true;
        }

        // Index of the first new point: zero for a new mesh, otherwise the existing vertex count,
        // so the grid's indices do not collide with earlier ones.
        posIndex = positions.Count;
    
        // Rows go from the bottom edge (-height/2) upward along the height direction, and each row
        // goes from the left edge rightward along widthDirection.
        localY = -_size.Height / 2.0;
        for (int yi = 0; yi < _heightSegments; yi++)
        {
            // start at left corner
            localX = -_size.Width / 2.0;

            for (int xi = 0; xi < _widthSegments; xi++)
            {
                pos1 = _centerPosition + (widthDirection * localX) + (_planeHeightDirection * localY);
                
                localX += widthStep; // move to right for next position

                positions.Add(pos1);
                // U runs 0 to 1 left to right; V is flipped so the first (bottom) row gets 1 and
                // the top row 0, since WPF texture V grows downward.
                textures.Add(new Point(xi / (double)(_widthSegments - 1), 1 - yi / (double)(_heightSegments - 1)));
                normals.Add(_planeNormal);
            }

            localY += heightStep;
        }

        for (int yi = 0; yi < _heightSegments - 1; yi++)
        {
            // Points are stored row by row, so row yi starts _widthSegments * yi points after
            // posIndex.
            var rowOffset = _widthSegments * yi;
            var nextRowOffset = _widthSegments * (yi + 1);

            for (int xi = 0; xi < _widthSegments - 1; xi++)
            {
                var calculatedIndex = posIndex + xi;

                // For one segment each way (2×2 points, posIndex 0) this gives triangles (0,1,3)
                // and (0,3,2), counterclockwise when seen from the normal side.
                triangleIndices.Add(calculatedIndex + rowOffset);
                triangleIndices.Add(calculatedIndex + 1 + rowOffset);
                triangleIndices.Add(calculatedIndex + 1 + nextRowOffset);

                triangleIndices.Add(calculatedIndex + rowOffset);
                triangleIndices.Add(calculatedIndex + 1 + nextRowOffset);
                triangleIndices.Add(calculatedIndex + nextRowOffset);


                if (polygonIndices is not null)
                {
                    // Each quad outline is written as a closed loop of five indices that repeats
                    // its first corner, for example 0,1,3,2,0.
                    polygonIndices.Add(calculatedIndex + rowOffset);
                    polygonIndices.Add(calculatedIndex + 1 + rowOffset);
                    polygonIndices.Add(calculatedIndex + 1 + nextRowOffset);
                    polygonIndices.Add(calculatedIndex + nextRowOffset);
                    polygonIndices.Add(calculatedIndex + rowOffset);
                }
            }
        }

        // Only a new mesh needs its collections assigned; reused ones were filled in place.
        if (isNewMesh)
        {
            geometry.Positions       = positions;
            geometry.TriangleIndices = triangleIndices;
            geometry.Normals         = normals;
            geometry.TextureCoordinates = textures;

            if (polygonIndices is not null)
                geometry.SetPolygonIndices(polygonIndices);
        }
    }

}
