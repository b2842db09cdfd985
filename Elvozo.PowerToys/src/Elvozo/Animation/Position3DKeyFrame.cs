/*
 * Key frame holding a 3D point at a frame number; the one-argument constructor leaves Position at
 * the default Point3D, and ToString formats with the invariant culture.
 */
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    public sealed class Position3DKeyFrame : KeyFrameBase
    {
        public Point3D Position;

        public Position3DKeyFrame(double frameNumber) : base(frameNumber) { }

        public Position3DKeyFrame(double frameNumber, Point3D position) : base(frameNumber)
        {
            Position = position;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "FrameNumber: {0}; Position: {1}", FrameNumber, Position);
        }
    }
}
