/*
 * Builds a four-sided pyramid mesh whose rectangular base lies parallel to the XZ plane at the
 * given bottom center and whose apex sits size.Y above it. Geometry builds the mesh lazily on
 * first read and caches it, and changing CreatePolygonIndices clears that cache. The apex and each
 * base corner are stored several times so every face has its own vertices, which gives 16
 * positions for 6 triangles.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// PyramidMesh3D
/// </summary>
public class PyramidMesh3D : IMesh3D
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Point3D _bottomCenterPosition;

    /// <summary>
    /// X and Z are the base extents; Y is the height from base to apex.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Size3D _size;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private MeshGeometry3D? _geometry;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool? _createPolygonIndices;

    public bool? CreatePolygonIndices
    {
        get => _createPolygonIndices;
        set
        {
            // Only a changed value clears the cached mesh, so the next Geometry read rebuilds it.
            if (_createPolygonIndices == value)
                return;

            _createPolygonIndices = value;
            _geometry = null;
        }
    }

    public MeshGeometry3D Geometry
    {
        get
        {
            if (_geometry is null)
                CreateGeometry();

            return _geometry;
        }
    }

    public PyramidMesh3D(Point3D bottomCenterPosition, Size3D size)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _size = size;
    }

    private void CreateGeometry()
    {
        _geometry = new MeshGeometry3D();

        double halfX, halfZ;

        var positions = new Point3DCollection(16);
        var textures = new PointCollection(16);

        halfX = _size.X / 2;
        halfZ = _size.Z / 2;

        // The apex is stored four times, one copy per side face (indices 0 to 3), and all copies
        // map to the texture center.
        var pos = new Point3D(_bottomCenterPosition.X, _bottomCenterPosition.Y + _size.Y, _bottomCenterPosition.Z);
        positions.Add(pos);                     // 0
        positions.Add(pos);                     // 1
        positions.Add(pos);                     // 2
        positions.Add(pos);                     // 3
            
        textures.Add(new Point(0.5, 0.5));
        textures.Add(new Point(0.5, 0.5));
        textures.Add(new Point(0.5, 0.5));
        textures.Add(new Point(0.5, 0.5));

        // Each base corner gets three copies: two for the side faces that meet there and one for
        // the bottom. This corner, at -X/-Z, uses indices 4 to 6 and maps to texture (0,0), so the
        // texture is projected straight down onto the base.
        pos = new Point3D(_bottomCenterPosition.X - halfX, _bottomCenterPosition.Y, _bottomCenterPosition.Z - halfZ);
        positions.Add(pos); // 4
        positions.Add(pos);
        positions.Add(pos);
        textures.Add(new Point(0, 0));
        textures.Add(new Point(0, 0));
        textures.Add(new Point(0, 0));

        // Corner +X/-Z uses indices 7 to 9.
        pos = new Point3D(_bottomCenterPosition.X + halfX, _bottomCenterPosition.Y, _bottomCenterPosition.Z - halfZ);
        positions.Add(pos); // 7
        positions.Add(pos);
        positions.Add(pos);
        textures.Add(new Point(1, 0));
        textures.Add(new Point(1, 0));
        textures.Add(new Point(1, 0));

        // Corner +X/+Z uses indices 10 to 12.
        pos = new Point3D(_bottomCenterPosition.X + halfX, _bottomCenterPosition.Y, _bottomCenterPosition.Z + halfZ);
        positions.Add(pos);
        positions.Add(pos);
        positions.Add(pos);
        textures.Add(new Point(1, 1));
        textures.Add(new Point(1, 1));
        textures.Add(new Point(1, 1));

        // Corner -X/+Z uses indices 13 to 15.
        pos = new Point3D(_bottomCenterPosition.X - halfX, _bottomCenterPosition.Y, _bottomCenterPosition.Z + halfZ);
        positions.Add(pos);
        positions.Add(pos);
        positions.Add(pos);
        textures.Add(new Point(0, 1));
        textures.Add(new Point(0, 1));
        textures.Add(new Point(0, 1));

        _geometry.Positions = positions;
        _geometry.TextureCoordinates = textures;

        // Side (0,7,4) joins apex copy 0 with corners +X/-Z and -X/-Z, and the next sides go on
        // around the base. The bottom is split into triangles (6,9,15) and (9,12,15) along the
        // diagonal from +X/-Z to -X/+Z.
        _geometry.TriangleIndices = new Int32Collection(new[]
                                                        {
                                                            // sides
                                                            0, 7, 4,
                                                            1, 10, 8,
                                                            2, 13, 11,
                                                            3, 5, 14,
                                                            // bottom
                                                            6, 9, 15,
                                                            9, 12, 15
                                                        });

        var createPolygonIndices = CreatePolygonIndices ?? Elvozo.Utilities.MeshUtils.CreatePolygonIndicesByDefault;
            
        // CreatePolygonIndices are used to rendering borders around plane triangles.
        if (createPolygonIndices)
        {
            // Each side outline is a closed loop that repeats its first index; the bottom is one
            // four-corner loop rather than its two triangles.
            _geometry.SetPolygonIndices(new Int32Collection(
                                            new[]
                                            {
                                                // sides
                                                0, 7, 4, 0,
                                                1, 10, 8, 1,
                                                2, 13, 11, 2,
                                                3, 5, 14, 3,
                                                // bottom
                                                6, 9, 12, 15, 6
                                            }));
        }
    }
}
