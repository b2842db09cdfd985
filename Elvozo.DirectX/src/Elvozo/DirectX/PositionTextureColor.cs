using System.Runtime.InteropServices;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Vertex with position, texture coordinate and color.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PositionTextureColor
    {
        /// <summary>
        /// Size of the struct in bytes.
        /// </summary>
        public const int SizeInBytes = 36;

        /// <summary>
        /// Position of the vertex.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// Texture coordinate of the vertex.
        /// </summary>
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Color of the vertex.
        /// </summary>
        public Color4 Color;

        /// <summary>
        /// Initializes a new instance of the PositionTextureColor struct.
        /// </summary>
        public PositionTextureColor(Vector3 position, Vector2 textureCoordinate, Color4 color)
        {
            Position = position;
            TextureCoordinate = textureCoordinate;
            Color = color;
        }

        /// <summary>
        /// Initializes a new instance of the PositionTextureColor struct from position and texture coordinate values.
        /// </summary>
        public PositionTextureColor(float x, float y, float z, float u, float v, Color4 color)
            : this(new Vector3(x, y, z), new Vector2(u, v), color)
        {
        }
    }
}
