/*
 * Key frame holding one double at a frame number; the one-argument constructor leaves the value at
 * 0, and ToString formats both numbers with the invariant culture.
 */
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    public sealed class DoubleKeyFrame : KeyFrameBase
    {
        public double DoubleValue;

        public DoubleKeyFrame(double frameNumber) : base(frameNumber) { }

        public DoubleKeyFrame(double frameNumber, double doubleValue) : base(frameNumber)
        {
            DoubleValue = doubleValue;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "FrameNumber: {0}; DoubleValue: {1}", FrameNumber, DoubleValue);
        }
    }
}
