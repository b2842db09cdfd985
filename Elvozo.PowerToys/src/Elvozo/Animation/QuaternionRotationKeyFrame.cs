using System.Globalization;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    /// <summary>
    /// QuaternionRotationKeyFrame keeps a FrameNumber and a Quaternion for a specific frame number
    /// </summary>
    /// <seealso cref="Animation.RotationKeyFrameBase" />
    public sealed class QuaternionRotationKeyFrame : RotationKeyFrameBase
    {
        /// <summary>
        /// Gets the rotation quaternion.
        /// </summary>
        public Quaternion RotationQuaternion;

        /// <summary>
        /// Constructor that sets the frame number
        /// </summary>
        /// <param name="frameNumber">frame number</param>
        public QuaternionRotationKeyFrame(double frameNumber)
            : base(frameNumber)
        {
        }

        /// <summary>
        /// Constructor that sets the frame number and rotation quaternion
        /// </summary>
        /// <param name="frameNumber">frame number</param>
        /// <param name="rotationQuaternion">rotation quaternion</param>
        public QuaternionRotationKeyFrame(double frameNumber, Quaternion rotationQuaternion)
            : base(frameNumber)
        {
            this.RotationQuaternion = rotationQuaternion;
        }

        /// <summary>
        /// GetRotationQuaternion
        /// </summary>
        /// <returns>Quaternion</returns>
        public override Quaternion GetRotationQuaternion()
        {
            return RotationQuaternion;
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: ({1}, {2}, {3}, {4})", this.FrameNumber, this.RotationQuaternion.X, this.RotationQuaternion.Y, this.RotationQuaternion.Z, this.RotationQuaternion.W);
        }
    }
}
