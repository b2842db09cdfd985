using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// BoxMesh3D creates a box mesh from six planes (PlaneMesh3D); each side is divided into the specified number of segments.
/// </summary>
public class BoxMesh3D : IMesh3D
{
    private readonly Point3D _centerPosition;
    private readonly Size3D _size;
    private readonly int _xSegments;
    private readonly int _ySegments;
    private readonly int _zSegments;

    private MeshGeometry3D _geometry;

    /// <summary>
    /// Gets the MeshGeometry3D of the box.
    /// </summary>
    public MeshGeometry3D Geometry
    {
        get
        {
            if (_geometry == null)
                _geometry = CreateGeometry();

            return _geometry;
        }
    }

    /// <summary>
    /// Initializes a new BoxMesh3D.
    /// </summary>
    /// <param name="centerPosition">center of the box</param>
    /// <param name="size">size of the box</param>
    /// <param name="xSegments">number of segments along the X axis</param>
    /// <param name="ySegments">number of segments along the Y axis</param>
    /// <param name="zSegments">number of segments along the Z axis</param>
    public BoxMesh3D(Point3D centerPosition, Size3D size, int xSegments, int ySegments, int zSegments)
    {
        _centerPosition = centerPosition;
        _size = size;
        _xSegments = xSegments;
        _ySegments = ySegments;
        _zSegments = zSegments;
    }

    private MeshGeometry3D CreateGeometry()
    {
        var geometry = new MeshGeometry3D();

        var up = new Vector3D(0, 1, 0);
        double halfX = _size.X / 2;
        double halfY = _size.Y / 2;
        double halfZ = _size.Z / 2;

        // front and back (Z)
        AppendSide(geometry, new Vector3D(0, 0, halfZ), new Vector3D(0, 0, 1), up, new Size(_size.X, _size.Y), _xSegments, _ySegments);
        AppendSide(geometry, new Vector3D(0, 0, -halfZ), new Vector3D(0, 0, -1), up, new Size(_size.X, _size.Y), _xSegments, _ySegments);

        // right and left (X)
        AppendSide(geometry, new Vector3D(halfX, 0, 0), new Vector3D(1, 0, 0), up, new Size(_size.Z, _size.Y), _zSegments, _ySegments);
        AppendSide(geometry, new Vector3D(-halfX, 0, 0), new Vector3D(-1, 0, 0), up, new Size(_size.Z, _size.Y), _zSegments, _ySegments);

        // top and bottom (Y)
        AppendSide(geometry, new Vector3D(0, halfY, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, -1), new Size(_size.X, _size.Z), _xSegments, _zSegments);
        AppendSide(geometry, new Vector3D(0, -halfY, 0), new Vector3D(0, -1, 0), new Vector3D(0, 0, 1), new Size(_size.X, _size.Z), _xSegments, _zSegments);

        return geometry;
    }

    private void AppendSide(MeshGeometry3D geometry, Vector3D offset, Vector3D normal, Vector3D heightDirection, Size size, int widthSegments, int heightSegments)
    {
        var planeMesh3D = new PlaneMesh3D(_centerPosition + offset, normal, heightDirection, size, widthSegments, heightSegments);
        planeMesh3D.AppendPlaneGeometry3D(geometry);
    }
}
