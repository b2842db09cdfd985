using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// ArrowMesh3D creates an arrow mesh from the start position to the end position: a cylinder with a cone (arrow head) at the end.
/// </summary>
public class ArrowMesh3D : IMesh3D
{
    private readonly LatheMesh3D _latheMesh;

    /// <summary>
    /// Gets the MeshGeometry3D of the arrow.
    /// </summary>
    public MeshGeometry3D Geometry => _latheMesh.Geometry;

    /// <summary>
    /// Initializes a new ArrowMesh3D.
    /// </summary>
    /// <param name="startPosition">start of the arrow</param>
    /// <param name="endPosition">end of the arrow (the tip of the arrow head)</param>
    /// <param name="radius">radius of the arrow line</param>
    /// <param name="arrowRadius">radius of the arrow head</param>
    /// <param name="arrowAngle">angle of the arrow head tip in degrees (the head length follows from it and arrowRadius)</param>
    /// <param name="segments">number of segments around the arrow</param>
    /// <param name="generateTextureCoordinates">true to generate texture coordinates</param>
    public ArrowMesh3D(Point3D startPosition, Point3D endPosition, double radius, double arrowRadius, double arrowAngle, int segments, bool generateTextureCoordinates)
    {
        double length = (endPosition - startPosition).Length;

        // Arrow head length from the tip angle; the head takes at most the whole arrow
        double arrowHeadLength = arrowRadius / Math.Tan(arrowAngle * Math.PI / 360.0);
        double arrowHeadOffset = length > 0 ? Math.Max(0, 1 - arrowHeadLength / length) : 0;

        var sections = new LatheSection[]
        {
            new LatheSection(0, radius, isSharpEdge: true),
            new LatheSection(arrowHeadOffset, radius, isSharpEdge: true),
            new LatheSection(arrowHeadOffset, arrowRadius, isSharpEdge: true),
            new LatheSection(1, 0, isSharpEdge: true)
        };

        _latheMesh = new LatheMesh3D(startPosition, endPosition, sections, segments, true, false, generateTextureCoordinates);
    }
}
