/*
 * A fixed-layout record of one 3D line's drawing settings: colour, thickness, strip and closed
 * flags, end caps, miter limit and an optional bounding box. The fields are laid out sequentially
 * with 4-byte packing, so their order must not change.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Elvozo.Common
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal class Line3DInfo
    {
        public const int DataModelVersion = 2;

        public uint LineColor;
        public double LineThickness;

        public int IsLineStrip;
        public int IsLineClosed;

        public int StartLineCap;
        public int EndLineCap;

        public float MiterLimit;

        public int IsBoundingBoxSet;
        public float BoundsX1;
        public float BoundsY1;
        public float BoundsZ1;
        public float BoundsX2;
        public float BoundsY2;
        public float BoundsZ2;

        public static uint ColorToUint(Color color)
        {
            // Packs the colour with R in the lowest byte and A in the highest. For example,
            // R=0x11, G=0x22, B=0x33, A=0xFF gives 0xFF332211.
            return ((uint)color.R | (((uint)color.G) << 8) | (((uint)color.B) << 16) | (((uint)color.A) << 24));
        }
    }
}
