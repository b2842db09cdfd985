namespace Elvozo.DirectX
{
    /// <summary>
    /// IDXResource is the base interface for all resources: each has a unique Id and an optional Name.
    /// </summary>
    public interface IDXResource
    {
        /// <summary>
        /// Gets the unique identification of the resource.
        /// </summary>
        long Id { get; }

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        string Name { get; set; }
    }
}
