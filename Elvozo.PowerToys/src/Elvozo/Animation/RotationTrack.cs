using System;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Animation
{
    /// <summary>
    /// RotationTrack keeps a list of RotationKeyFrameBase objects which can be of the type QuaternionRotationKeyFrame.
    /// The GetQuaternionForFrame() method returns the Quaternion for the specified frame number by using linear interpolation.
    /// </summary>
    /// <seealso cref="Animation.KeyFramesTrackBase{Animation.RotationKeyFrameBase}" />
    public class RotationTrack : KeyFramesTrackBase<RotationKeyFrameBase>
    {
        /// <summary>
        /// GetQuaternionForFrame
        /// </summary>
        /// <param name="frameNumber">frame number</param>
        /// <returns>Quaternion</returns>
        /// <exception cref="Animation.AnimationException">RotationTrack.GetQuaternionForFrame can be only called if RotationTrack contains keys</exception>
        public Quaternion GetQuaternionForFrame(double frameNumber)
        {
            if (this.Keys == null || this.Keys.Count == 0)
                throw new AnimationException("RotationTrack.GetQuaternionForFrame can be only called if RotationTrack contains keys");

            if (frameNumber <= this.Keys[0].FrameNumber || this.Keys.Count == 1)
                return this.Keys[0].GetRotationQuaternion();

            double lastFrameValue = this.Keys[this.Keys.Count - 1].FrameNumber;

            if (frameNumber >= lastFrameValue)
                return this.Keys[this.Keys.Count - 1].GetRotationQuaternion();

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


            var keyQuaternion  = key1.GetRotationQuaternion();
            var otherQuaternion = key2.GetRotationQuaternion();

            return Quaternion.Slerp(keyQuaternion, otherQuaternion, normalizedValue);
        }
    }
}
