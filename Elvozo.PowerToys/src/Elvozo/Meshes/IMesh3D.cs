using System.Windows.Media.Media3D;

namespace Elvozo.Meshes
{
    /// <summary>
    /// IMesh3D interface defines properties that are implemented by objects that manage MeshGeometry3D objects (like ObjectManipulator, SelectionRectangleMeshGenerator).
    /// </summary>
    public interface IMesh3D
    {
        /// <summary>
        /// Returns the MeshGeometry3D that this generator generated.
        /// </summary>
        MeshGeometry3D Geometry { get; }
    }
}
