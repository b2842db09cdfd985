namespace Elvozo.DirectX
{
    /// <summary>
    /// IOctTreeMesh is implemented by meshes that can use a <see cref="MeshOctTree"/> to speed up hit testing.
    /// </summary>
    public interface IOctTreeMesh
    {
        /// <summary>
        /// Gets or sets the MeshOctTree that is used for hit testing (null when not created).
        /// </summary>
        MeshOctTree OctTree { get; set; }

        /// <summary>
        /// Creates a new MeshOctTree from the mesh data.
        /// </summary>
        MeshOctTree CreateOctTree(int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f);
    }
}
