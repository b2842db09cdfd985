using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ITriangularMesh is implemented by meshes that are defined by triangles.
    /// </summary>
    public interface ITriangularMesh
    {
        /// <summary>
        /// Gets the positions of the triangle with the specified index.
        /// </summary>
        void GetTrianglePositions(int triangleIndex, out Vector3 p1, out Vector3 p2, out Vector3 p3);
    }
}
