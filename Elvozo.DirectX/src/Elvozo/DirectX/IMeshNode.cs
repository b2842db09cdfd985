namespace Elvozo.DirectX
{
    /// <summary>
    /// IMeshNode is implemented by scene nodes that render a mesh.
    /// </summary>
    public interface IMeshNode
    {
        /// <summary>
        /// Returns the mesh that is rendered by this node.
        /// </summary>
        MeshBase GetMesh();
    }
}
