using System;

namespace Elvozo.Common
{
    /// <summary>
    /// EventArgs for ModelScaled event
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ModelScaledEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the required scale along the X axis.
        /// </summary>
        public double ScaleX { get; private set; }

        /// <summary>
        /// Gets the required scale along the Y axis.
        /// </summary>
        public double ScaleY { get; private set; }

        /// <summary>
        /// Gets the required scale along the Z axis.
        /// </summary>
        public double ScaleZ { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelScaledEventArgs"/> class.
        /// </summary>
        /// <param name="scaleX">The scale x.</param>
        /// <param name="scaleY">The scale y.</param>
        /// <param name="scaleZ">The scale z.</param>
        public ModelScaledEventArgs(double scaleX, double scaleY, double scaleZ)
        {
            ScaleX = scaleX;
            ScaleY = scaleY;
            ScaleZ = scaleZ;
        }

        /// <summary>
        /// Updates the scale.
        /// </summary>
        /// <param name="scaleX">The scale x.</param>
        /// <param name="scaleY">The scale y.</param>
        /// <param name="scaleZ">The scale z.</param>
        internal void SetScale(double scaleX, double scaleY, double scaleZ)
        {
            ScaleX = scaleX;
            ScaleY = scaleY;
            ScaleZ = scaleZ;
        }
    }
}
