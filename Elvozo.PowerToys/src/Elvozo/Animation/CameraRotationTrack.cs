/*
 * Samples a key-frame track of camera heading, attitude and bank angles at any frame number. A
 * frame at or before the first key, or any frame on a one-key track, returns the first key's
 * angles. A frame at or after the last key returns the last key's angles. A frame in between is
 * remapped by the track easing, bracketed by two keys and blended per angle.
 */
using System;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    public class CameraRotationTrack : KeyFramesTrackBase<CameraRotationKeyFrame>
    {
        /// <summary>
        /// Throws AnimationException on an empty track. Keys are read as if sorted by ascending
        /// FrameNumber, since the first and last entries are taken as the range ends.
        /// </summary>
        public void GetRotationForFrame(double frameNumber, out double heading, out double attitude, out double bank)
        {
            if (Keys == null || Keys.Count == 0)
                throw new AnimationException("No keys");

            double lastFrame = Keys[Keys.Count - 1].FrameNumber;

            // Set to before first frame
            if (frameNumber <= Keys[0].FrameNumber || Keys.Count == 1)
            {
                heading = Keys[0].Heading;
                attitude = Keys[0].Attitude;
                bank = Keys[0].Bank;

                return;
            }

            // Set to after last frame
            if (frameNumber >= lastFrame)
            {
                int lastIndex = Keys.Count - 1;
                heading = Keys[lastIndex].Heading;
                attitude = Keys[lastIndex].Attitude;
                bank = Keys[lastIndex].Bank;

                return;
            }

            // Interpolate framenumber using easing function - we want to move smoothly between SLERP moves!
            frameNumber = InterpolateFrameNumber(frameNumber);

            // Finds the first key whose frame lies after the remapped frame number, so Keys[i - 1]
            // and Keys[i] bracket it.
            int i = 1;
            for (; i < Keys.Count; i++)
            {
                if (Keys[i].FrameNumber > frameNumber)
                    break;
            }

            // Position within the bracketing pair, 0 at the earlier key and 1 at the later; keys
            // at 0 and 100 with frame 25 give 0.25.
            double fractionWithStep = (frameNumber - Keys[i - 1].FrameNumber) / (Keys[i].FrameNumber - Keys[i - 1].FrameNumber);

            Func<double, double> easingFunction = Keys[i].EasingFunction; // if null then use linear movement

            if (easingFunction != null)
                fractionWithStep = easingFunction(fractionWithStep);

            // Each angle is blended on its own as a plain number: headings 0 and 90 at fraction
            // 0.25 give 22.5.
            heading = Lerp(Keys[i - 1].Heading, Keys[i].Heading, fractionWithStep);
            attitude = Lerp(Keys[i - 1].Attitude, Keys[i].Attitude, fractionWithStep);
            bank = Lerp(Keys[i - 1].Bank, Keys[i].Bank, fractionWithStep);
        }
        
        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        public override string GetDumpString()
        {
            // The header names the type, the track-level easing method (empty when there is none)
            // and the key count; the table follows only when keys exist.
            var dumpString = string.Format("{0} (EasingFunction: {1}) with {2} keys:\r\n", GetType().Name,
                EasingFunction == null ? "" : string.Format("{0}", EasingFunction.Method.Name),
                Keys.Count);

            if (Keys.Count > 0)
            {
                var arrInfo = new string[Keys.Count + 1][];
                arrInfo[0] = new string[] { "FrameNumber", "Heading", "Attitude", "Bank", "EasingFunction" };

                for (var i = 0; i < Keys.Count; i++)
                {
                    var keyFrame = Keys[i];
                    arrInfo[i + 1] = new string[] { keyFrame.FrameNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), keyFrame.Heading.ToString(System.Globalization.CultureInfo.InvariantCulture), keyFrame.Attitude.ToString(System.Globalization.CultureInfo.InvariantCulture), keyFrame.Bank.ToString(System.Globalization.CultureInfo.InvariantCulture), keyFrame.EasingFunction == null ? null : keyFrame.EasingFunction.Method.Name };
                }

                var keysString = Utilities.Dumper.FormatTable(arrInfo, 0, "", '-', "", " ", false);

                dumpString += keysString;
            }

            return dumpString;
        }
    }
}
