using System.Runtime.InteropServices;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Vertex with position, normal and texture coordinate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PositionNormalTexture
    {
        /// <summary>
        /// Size of the struct in bytes.
        /// </summary>
        public const int SizeInBytes = 32;

        /// <summary>
        /// Position of the vertex.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// Normal of the vertex.
        /// </summary>
        public Vector3 Normal;

        /// <summary>
        /// Texture coordinate of the vertex.
        /// </summary>
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Initializes a new instance of the PositionNormalTexture struct.
        /// </summary>
        public PositionNormalTexture(Vector3 position, Vector3 normal, Vector2 textureCoordinate)
        {
            Position = position;
            Normal = normal;
            TextureCoordinate = textureCoordinate;
        }

        /// <summary>
        /// Initializes a new instance of the PositionNormalTexture struct from position, normal and texture coordinate values.
        /// </summary>
        public PositionNormalTexture(float x, float y, float z, float nx, float ny, float nz, float u, float v)
            : this(new Vector3(x, y, z), new Vector3(nx, ny, nz), new Vector2(u, v))
        {
        }
    }
}
