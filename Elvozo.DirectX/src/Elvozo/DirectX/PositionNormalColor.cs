using System.Runtime.InteropServices;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Vertex with position, normal and color.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PositionNormalColor
    {
        /// <summary>
        /// Size of the struct in bytes.
        /// </summary>
        public const int SizeInBytes = 40;

        /// <summary>
        /// Position of the vertex.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// Normal of the vertex.
        /// </summary>
        public Vector3 Normal;

        /// <summary>
        /// Color of the vertex.
        /// </summary>
        public Color4 Color;

        /// <summary>
        /// Initializes a new instance of the PositionNormalColor struct.
        /// </summary>
        public PositionNormalColor(Vector3 position, Vector3 normal, Color4 color)
        {
            Position = position;
            Normal = normal;
            Color = color;
        }
    }
}
