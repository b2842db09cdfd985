using System.Runtime.InteropServices;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Vertex with position and texture coordinate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PositionTexture
    {
        /// <summary>
        /// Size of the struct in bytes.
        /// </summary>
        public const int SizeInBytes = 20;

        /// <summary>
        /// Position of the vertex.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// Texture coordinate of the vertex.
        /// </summary>
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Initializes a new instance of the PositionTexture struct.
        /// </summary>
        public PositionTexture(Vector3 position, Vector2 textureCoordinate)
        {
            Position = position;
            TextureCoordinate = textureCoordinate;
        }
    }
}
