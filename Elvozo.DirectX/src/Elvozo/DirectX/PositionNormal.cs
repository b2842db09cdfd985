using System.Runtime.InteropServices;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Vertex with position and normal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PositionNormal
    {
        /// <summary>
        /// Size of the struct in bytes.
        /// </summary>
        public const int SizeInBytes = 24;

        /// <summary>
        /// Position of the vertex.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// Normal of the vertex.
        /// </summary>
        public Vector3 Normal;

        /// <summary>
        /// Initializes a new instance of the PositionNormal struct.
        /// </summary>
        public PositionNormal(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }
    }
}
