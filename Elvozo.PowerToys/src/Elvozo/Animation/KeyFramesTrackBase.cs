/*
 * Shared base for key-frame tracks: it holds the key list, reports the first and last key frames,
 * carries a track-wide easing that remaps frame numbers, and produces debug dumps. Derived tracks
 * read Keys as if ordered by ascending FrameNumber; nothing here sorts the keys or checks that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    public abstract class KeyFramesTrackBase<T> where T : KeyFrameBase
    {
        public List<T> Keys { get; private set; }

        // Returns the list.Count
        public int KeysCount { get { return Keys.Count; } }

        /// <summary>
        /// An empty track reports 0 for both its first and last frame.
        /// </summary>
        public double FirstFrame
        {
            get
            {
                if (Keys == null || Keys.Count == 0)
                    return 0;

                return Keys[0].FrameNumber;
            }
        }

        public double LastFrame 
        {
            get
            {
                if (Keys == null || Keys.Count == 0)
                    return 0;

                return Keys[Keys.Count - 1].FrameNumber;
            } 
        }


        public Func<double, double> EasingFunction { get; set; }

        protected KeyFramesTrackBase()
        {
            this.Keys = new List<T>();
        }

        /// <summary>
        /// Only keys already in the list get the easing; keys added later keep their own value.
        /// </summary>
        public void SetEasingFunctionToAllKeys(Func<double, double> easingFunction)
        {
            foreach (var key in Keys)
                key.EasingFunction = easingFunction;
        }

        /// <summary>
        /// Scales the frame to a fraction of the last key's frame, eases it and scales it back:
        /// last frame 100, frame 50 and QuadraticEaseInFunction give 25.
        /// </summary>
        protected double InterpolateFrameNumber(double frameNumber)
        {
            if (EasingFunction == null)
                return frameNumber;

            var lastFrame = this.LastFrame;

            var fraction = frameNumber / lastFrame;

            fraction = EasingFunction(fraction);

            return fraction * lastFrame;
        }

        public void Dump()
        {
            Elvozo.Utilities.Dumper.WriteDebug(GetDumpString());
        }

        public virtual string GetDumpString()
        {
            var sb = new StringBuilder();

            sb.Append(this.GetType().Name)
                .AppendLine(" with keys:");

            foreach (var key in Keys)
            {
                sb.AppendLine(key.ToString());
            }

            return sb.ToString();
        }
    }
}
