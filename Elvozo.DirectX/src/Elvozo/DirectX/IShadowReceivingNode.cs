namespace Elvozo.DirectX
{
    /// <summary>
    /// IShadowReceivingNode is implemented by scene nodes that can receive shadows.
    /// </summary>
    public interface IShadowReceivingNode
    {
        /// <summary>
        /// Gets or sets a boolean that specifies if the node receives shadows.
        /// </summary>
        bool IsReceivingShadow { get; set; }
    }
}
