using Elvozo.Common.Models;

namespace Elvozo.Visuals
{
    /// <summary>
    /// ILineCapVisual3D
    /// </summary>
    public interface ILineCapVisual3D
    {
        /// <summary>
        /// Gets or sets the StartLineCap.
        /// </summary>
        /// <value>The StartLineCap.</value>
        LineCap StartLineCap { get; set; }

        /// <summary>
        /// Gets or sets the EndLineCap.
        /// </summary>
        /// <value>The EndLineCap.</value>
        LineCap EndLineCap { get; set; }
    }
}
