using System.Globalization;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    /// <summary>
    /// Vector3DKeyFrame keeps a FrameNumber and a Vector3D for a specific frame number.
    /// </summary>
    /// <seealso cref="Animation.KeyFrameBase" />
    public sealed class Vector3DKeyFrame : KeyFrameBase
    {
        /// <summary>
        /// Vector property
        /// </summary>
        public Vector3D Vector;

        /// <summary>
        /// Constructor that sets the frame number
        /// </summary>
        /// <param name="frameNumber">frame number</param>
        public Vector3DKeyFrame(double frameNumber)
            : base(frameNumber)
        {
        }

        /// <summary>
        /// Constructor that sets the frame number and vector
        /// </summary>
        /// <param name="frameNumber">frame number</param>
        /// <param name="vector">vector</param>
        public Vector3DKeyFrame(double frameNumber, Vector3D vector)
            : base(frameNumber)
        {
            this.Vector = vector;
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", FrameNumber, Vector);
        }
    }
}
