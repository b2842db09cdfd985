using System;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Animation
{
    /// <summary>
    /// Position3DTrack keeps a list of Position3DKeyFrames, which are sorted by their frame number.
    /// The GetPositionForFrame() method returns the Point3D for the specified frame number by using linear interpolation.
    /// </summary>
    /// <seealso cref="Animation.KeyFramesTrackBase{Animation.Position3DKeyFrame}" />
    public class Position3DTrack : KeyFramesTrackBase<Position3DKeyFrame>
    {
        /// <summary>
        /// Gets the position for frame. The position is interpolated from the two closest keys.
        /// </summary>
        /// <param name="frameNumber">The frame number.</param>
        /// <returns>Point3D.</returns>
        /// <exception cref="Animation.AnimationException">Position3DTrack.GetPositionForFrame can be only called if Position3DTrack contains keys</exception>
        public Point3D GetPositionForFrame(double frameNumber)
        {
            if (this.Keys == null || this.Keys.Count == 0)
                throw new AnimationException("Position3DTrack.GetPositionForFrame can be only called if Position3DTrack contains keys");

            if (frameNumber <= this.Keys[0].FrameNumber || this.Keys.Count == 1)
                return this.Keys[0].Position;

            double lastFrameValue = this.Keys[this.Keys.Count - 1].FrameNumber;

            if (frameNumber >= lastFrameValue)
                return this.Keys[this.Keys.Count - 1].Position;

            frameNumber = InterpolateFrameNumber(frameNumber);

            // get two keys
            int anotherKeyIndex;
            for (anotherKeyIndex = 1; anotherKeyIndex < this.Keys.Count; anotherKeyIndex++)
            {
                if (this.Keys[anotherKeyIndex].FrameNumber > frameNumber)
                    break;
            }

            // normalized value is between 0 and 1 and defines how much is calculated from KeyFrame's value and how much is from anotherKeyFrameValue
            var key1   = this.Keys[anotherKeyIndex - 1];
            var key2   = this.Keys[anotherKeyIndex];
            var length = key2.FrameNumber - key1.FrameNumber;

            var normalizedValue = (frameNumber - key1.FrameNumber) / length;


            Func<double, double> easingFunction = this.Keys[anotherKeyIndex].EasingFunction;

            if (easingFunction != null)
                normalizedValue = easingFunction(normalizedValue);

            double x = key1.Position.X + (key2.Position.X - key1.Position.X) * normalizedValue;
            double y = key1.Position.Y + (key2.Position.Y - key1.Position.Y) * normalizedValue;
            double z = key1.Position.Z + (key2.Position.Z - key1.Position.Z) * normalizedValue;

            return new Point3D(x, y, z);
        }
        /// <summary>
        /// GetDumpString builds and returns a string that describes the current track.
        /// </summary>
        /// <returns>string</returns>
        public override string GetDumpString()
        {
            var s = string.Format("Track: {0}{1}; keys count: {2}", GetType().Name,
                                  EasingFunction == null ? "" : string.Format("; EasingFunction: {0}", EasingFunction.Method.Name),
                                  Keys.Count);

            if (Keys.Count > 0)
            {
                var output = new string[Keys.Count + 1][];
                output[0] = new[] { "FrameNumber", "Position", "EasingFunction" };
                for (int i = 0; i < Keys.Count; i++)
                {
                    var key = Keys[i];
                    output[i + 1] = new[] { key.FrameNumber.ToString(CultureInfo.InvariantCulture), key.Position.ToString(CultureInfo.InvariantCulture), key.EasingFunction == null ? null : key.EasingFunction.Method.Name };
                }

                var outputString = Dumper.FormatTable(output, 0, "Keys", '-', "", " | ", false); // no strings are aligned to right
                s += outputString;
            }

            return s;
        }
    }
}
