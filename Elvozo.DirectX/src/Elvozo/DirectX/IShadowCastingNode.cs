namespace Elvozo.DirectX
{
    /// <summary>
    /// IShadowCastingNode is implemented by scene nodes that can cast shadows.
    /// </summary>
    public interface IShadowCastingNode
    {
        /// <summary>
        /// Gets or sets a boolean that specifies if the node casts shadows.
        /// </summary>
        bool IsCastingShadow { get; set; }
    }
}
