using System;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Animation
{
    /// <summary>
    /// Vector3DTrack keeps a list of Vector3DKeyFrames, which are sorted by their frame number.
    /// The GetVectorForFrame() method returns the Vector3D for the specified frame number by using linear interpolation.
    /// </summary>
    /// <seealso cref="Animation.KeyFramesTrackBase{Animation.Vector3DKeyFrame}" />
    public class Vector3DTrack : KeyFramesTrackBase<Vector3DKeyFrame>
    {
        /// <summary>
        /// GetVectorForFrame
        /// </summary>
        /// <param name="frameNumber">frame number</param>
        /// <returns>Vector3D</returns>
        /// <exception cref="Animation.AnimationException">Vector3DTrack.GetVectorForFrame can be only called if Vector3DTrack contains keys</exception>
        public Vector3D GetVectorForFrame(double frameNumber)
        {
            if (this.Keys == null || this.Keys.Count == 0)
                throw new AnimationException("Vector3DTrack.GetVectorForFrame can be only called if Vector3DTrack contains keys");

            if (frameNumber <= this.Keys[0].FrameNumber || this.Keys.Count == 1)
                return this.Keys[0].Vector;

            double lastFrameValue = this.Keys[this.Keys.Count - 1].FrameNumber;

            if (frameNumber >= lastFrameValue)
                return this.Keys[this.Keys.Count - 1].Vector;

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

            double x = key1.Vector.X + (key2.Vector.X - key1.Vector.X) * normalizedValue;
            double y = key1.Vector.Y + (key2.Vector.Y - key1.Vector.Y) * normalizedValue;
            double z = key1.Vector.Z + (key2.Vector.Z - key1.Vector.Z) * normalizedValue;

            return new Vector3D(x, y, z);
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
                output[0] = new[] { "FrameNumber", "Vector", "EasingFunction" };
                for (int i = 0; i < Keys.Count; i++)
                {
                    var key = Keys[i];
                    output[i + 1] = new[] { key.FrameNumber.ToString(CultureInfo.InvariantCulture), key.Vector.ToString(CultureInfo.InvariantCulture), key.EasingFunction == null ? null : key.EasingFunction.Method.Name };
                }

                var outputString = Dumper.FormatTable(output, 0, "Keys", '-', "", " | ", false); // no strings are aligned to right
                s += outputString;
            }

            return s;
        }
    }
}
