/*
 * Easing curves that reshape a fraction t, used by the tracks and key frames to bend linear motion
 * between keys. In variants start slow, Out variants start fast, and InOut variants split t at 0.5
 * and join an in-curve to a mirrored out-curve. Most map 0 to 0 and 1 to 1; the exponential curves
 * only come within 2^-10 of those ends.
 */
using System;

namespace Elvozo.Animation
{
    public static class EasingFunctions
    {
        public static double QuadraticEaseInFunction(double t)
        {
            return t * t;
        }

        public static double QuadraticEaseOutFunction(double t)
        {
            // Equal to t * (2 - t); t = 0.5 gives 0.75.
            return -1.0 * t * (t - 2);
        }

        public static double QuadraticEaseInOutFunction(double t)
        {
            t *= 2;

            if (t < 1)
                return t * t * 0.5;

            // Second half, mirrored: t = 0.75 doubles to 1.5 and gives -0.5 * (0.5 * -1.5 - 1) =
            // 0.875.
            return -0.5 * ((t - 1) * (t - 3) - 1);
        }

        public static double CubicEaseInFunction(double t)
        {
            return t * t * t;
        }

        public static double CubicEaseOutFunction(double t)
        {
            t -= 1;

            return t * t * t + 1;
        }

        public static double CubicEaseInOutFunction(double t)
        {
            t *= 2;

            if (t < 1)
                return t * t * t * 0.5;

            t -= 2;

            return 0.5 * (t * t * t + 2);
        }

        public static double ExponentialEaseInFunction(double t)
        {
            return Math.Pow(2, 10 * (t - 1));
        }

        public static double ExponentialEaseOutFunction(double t)
        {
            return 1.0 - Math.Pow(2, -10 * t);
        }

        public static double ExponentialEaseInOutFunction(double t)
        {
            t *= 2;

            if (t < 1)
                return 0.5 * Math.Pow(2, 10 * (t - 1));

            return 1.0 - 0.5 * Math.Pow(2, -10 * (t - 1));
        }

        public static double SinusoidalEaseInFunction(double t)
        {
            return -Math.Cos(t * Math.PI * 0.5) + 1;
        }

        public static double SinusoidalEaseOutFunction(double t)
        {
            return Math.Sin(t * Math.PI * 0.5);
        }

        public static double SinusoidalEaseInOutFunction(double t)
        {
            return -0.5 * (Math.Cos(t * Math.PI) - 1);
        }
    }
}
