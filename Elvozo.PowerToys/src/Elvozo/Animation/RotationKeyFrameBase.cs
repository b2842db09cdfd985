using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    /// <summary>
    /// RotationKeyFrameBase
    /// </summary>
    /// <seealso cref="Animation.KeyFrameBase" />
    public abstract class RotationKeyFrameBase : KeyFrameBase
    {
        /// <summary>
        /// GetRotationQuaternion
        /// </summary>
        public abstract Quaternion GetRotationQuaternion();

        /// <summary>
        /// Constructor that sets the frame number
        /// </summary>
        /// <param name="frameNumber">frame number</param>
        protected RotationKeyFrameBase(double frameNumber)
            : base(frameNumber)
        {
        }
    }
}
