using System;
using System.Windows.Media.Media3D;

namespace Elvozo.Common
{
    /// <summary>
    /// EventArgs for ModelRotated event
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ModelRotatedEventArgs : EventArgs
    {
        /// <summary>
        /// Specifies the angle that is used to rotate the model.
        /// </summary>
        public double RotationAngle { get; internal set; }

        /// <summary>
        /// Specifies the axis around which the model is rotated.
        /// </summary>
        public Vector3D RotationAxis { get; private set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="ModelRotatedEventArgs"/> class.
        /// </summary>
        /// <param name="rotationAngle">The angle that is used to rotate the model.</param>
        /// <param name="rotationAxis">The axis around which the model is rotated.</param>
        public ModelRotatedEventArgs(double rotationAngle, Vector3D rotationAxis)
        {
            RotationAngle = rotationAngle;
            RotationAxis = rotationAxis;
        }
    }
}
