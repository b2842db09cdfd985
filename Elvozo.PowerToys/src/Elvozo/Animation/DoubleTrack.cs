/*
 * Samples a track of plain double values at any frame number. It clamps to the first key's value
 * at or before the first key or on a one-key track, and to the last key's value at or after the
 * last key. Otherwise it remaps the frame through the track easing, brackets it between two keys
 * and blends linearly using the later key's easing. GetDumpString lists the keys as a table.
 */
using System;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    public class DoubleTrack : KeyFramesTrackBase<DoubleKeyFrame>
    {
        public double GetDoubleValueForFrame(double frameNumber)
        {
            // Throws AnimationException on an empty track; keys are assumed to be in ascending
            // FrameNumber order.
            if (Keys == null || Keys.Count == 0)
                throw new AnimationException("No keys");

            double lastFrame = Keys[Keys.Count - 1].FrameNumber;

            double double_value;

            // Set to before first frame
            if (frameNumber <= Keys[0].FrameNumber || Keys.Count == 1)
            {
                double_value = Keys[0].DoubleValue;
            }
            // Set to after last frame
            else if (frameNumber >= lastFrame)
            {
                int last_index = Keys.Count - 1;
                double_value = Keys[last_index].DoubleValue;
            }
            else
            {
                // Interpolate framenumber using easing function - we want to move smoothly between SLERP moves!
                frameNumber = InterpolateFrameNumber(frameNumber);
            
                int i = 1;
                for (; i < Keys.Count; i++)
                {
                    if (Keys[i].FrameNumber > frameNumber)
                        break;
                }

                // Fraction through the bracketing segment: keys at 10 and 30 with frame 15 give
                // (15 - 10) / 20 = 0.25.
                double fractionWithStep = (frameNumber - Keys[i - 1].FrameNumber) / (Keys[i].FrameNumber - Keys[i - 1].FrameNumber);

                Func<double, double> easingFunction = Keys[i].EasingFunction; // if null then use linear movement

                if (easingFunction != null)
                    fractionWithStep = easingFunction(fractionWithStep);

                double prevValue = Keys[i - 1].DoubleValue;
                double nextValue = Keys[i].DoubleValue;

                // Linear blend: values 4 and 12 at fraction 0.25 give 4 + 8 * 0.25 = 6.
                double_value = prevValue + (nextValue - prevValue) * fractionWithStep;
            }

            return double_value;
        }
        
        public override string GetDumpString()
        {
            var dumpString = string.Format("{0} (EasingFunction: {1}) with {2} keys:\r\n", GetType().Name,
                EasingFunction == null ? "" : string.Format("{0}", EasingFunction.Method.Name),
                Keys.Count);

            if (Keys.Count > 0)
            {
                var arrInfo = new string[Keys.Count + 1][];
                arrInfo[0] = new string[] { "FrameNumber", "DoubleValue", "EasingFunction" };

                for (var i = 0; i < Keys.Count; i++)
                {
                    var keyFrame = Keys[i];
                    // Each row holds the frame, the value and the key's easing method name, or
                    // null when the key has none; numbers use the invariant culture.
                    arrInfo[i + 1] = new string[] { keyFrame.FrameNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), keyFrame.DoubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture), keyFrame.EasingFunction == null ? null : keyFrame.EasingFunction.Method.Name };
                }

                var keysString = Utilities.Dumper.FormatTable(arrInfo, 0, "", '-', "", " ", false);

                dumpString += keysString;
            }

            return dumpString;
        }
    }
}
