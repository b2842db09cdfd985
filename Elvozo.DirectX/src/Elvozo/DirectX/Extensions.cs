/*
 * Extension helpers for SharpDX color and matrix structs: clamping a Color4's channels to the 0–1
 * range, converting between three- and four-channel colors, and comparing matrices element by
 * element. Every method returns a new value and shares no state.
 */
using SharpDX;

namespace Elvozo.DirectX
{
    public static class Extensions
    {
        /// <summary>
        /// Saturate a color (all values are limited between 0 and 1)
        /// Limits color components in the range 0 and 1
        /// </summary>
        /// <param name="color">color to saturate</param>
        /// <returns>saturated color</returns>
        /// <unmanaged>Color4 Saturate()</unmanaged>
        public static Color4 Saturate(this Color4 color)
        {
            // Each channel is clamped on its own, so (1.5, -0.2, 0.4, 2) becomes (1, 0, 0.4, 1); a
            // NaN channel fails both comparisons and passes through unchanged.
            return new Color4(
                (color.Red < 0)
                    ? 0
                    : ((color.Red > 1) ? 1 : color.Red),
                (color.Green < 0)
                    ? + 0
                    : ((color.Green > 1) ? 1 : color.Green),
                (color.Blue < 0)
                    ? 0
                    : ((color.Blue > 1) ? 1 : color.Blue),
                (color.Alpha < 0) 
                    ? 0
                    : ((color.Alpha > 1) ? 1 : color.Alpha));
        }

        /// <summary>
        /// Converts a Color3 to Color4
        /// </summary>
        public static Color4 ToColor4(this Color3 color)
        {
            // Alpha is fixed at 1, so the result is fully opaque.
            return new Color4(color.Red, color.Green, color.Blue, 1);
        }

        public static Color4 ToColor4(this Color3 color, float alpha)
        {
            return new Color4(color.Red, color.Green, color.Blue, alpha);
        }


        public static Color3 ToColor3(this Color4 color)
        {
            // Alpha is discarded, so converting back to Color4 cannot restore it.
            return new Color3(color.Red, color.Green, color.Blue);
        }

        // This is faster then ==
        public static bool FastEquals(this Matrix m1, ref Matrix m2)
        {
            // Uses exact float equality and stops at the first mismatch, so -0 equals +0, and a
            // matrix holding NaN never equals itself.
            return (m2.M11 == m1.M11 && m2.M12 == m1.M12 && m2.M13 == m1.M13 && m2.M14 == m1.M14
                    && m2.M21 == m1.M21 && m2.M22 == m1.M22 && m2.M23 == m1.M23 && m2.M24 == m1.M24
                    && m2.M31 == m1.M31 && m2.M32 == m1.M32 && m2.M33 == m1.M33 && m2.M34 == m1.M34
                    && m2.M41 == m1.M41 && m2.M42 == m1.M42 && m2.M43 == m1.M43 && m2.M44 == m1.M44
            );
        }
    }
}
