using System;

namespace Elvozo.Animation
{
    // Base class that defines that frame has FrameNumber property
    public abstract class KeyFrameBase
    {
        public readonly double FrameNumber;

        public Func<double, double> EasingFunction;

        protected KeyFrameBase(double frameNumber)
        {
            FrameNumber = frameNumber;
        }
    }
}
