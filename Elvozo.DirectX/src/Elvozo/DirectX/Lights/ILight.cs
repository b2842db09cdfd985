namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// ILight is the base interface for all lights.
    /// </summary>
    public interface ILight
    {
        /// <summary>
        /// Gets or sets a bool value that specifies if this light is currently activated.
        /// </summary>
        bool IsEnabled { get; set; }
    }
}
