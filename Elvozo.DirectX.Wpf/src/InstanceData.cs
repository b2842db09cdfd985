using System.Runtime.InteropServices;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// InstanceData is the per-instance data of instanced rendering: the world matrix (input elements WORLD 0..3) and the diffuse color (COLOR at offset 64).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct InstanceData
    {
        public Matrix World;

        public Color4 DiffuseColor;

        public InstanceData(Matrix world, Color4 diffuseColor)
        {
            World = world;
            DiffuseColor = diffuseColor;
        }

        /// <summary>
        /// Creates InstanceData with identity World matrix and the specified color.
        /// </summary>
        public InstanceData(Color4 diffuseColor)
            : this(Matrix.Identity, diffuseColor)
        {
        }
    }
}
