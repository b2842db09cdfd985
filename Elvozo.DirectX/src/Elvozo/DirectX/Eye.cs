namespace Elvozo.DirectX
{
    /// <summary>
    /// Defines the eye that is currently rendered in stereoscopic (virtual reality) rendering.
    /// </summary>
    public enum Eye
    {
        /// <summary>
        /// Left eye
        /// </summary>
        Left,

        /// <summary>
        /// Right eye
        /// </summary>
        Right
    }
}
