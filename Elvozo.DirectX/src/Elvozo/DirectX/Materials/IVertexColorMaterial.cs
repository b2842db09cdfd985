using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IVertexColorMaterial is implemented by materials that define a color for each vertex.
    /// </summary>
    public interface IVertexColorMaterial
    {
        /// <summary>
        /// Gets the binding of the vertex buffer with vertex colors.
        /// </summary>
        VertexBufferBinding VertexColorsVertexBufferBinding { get; }
    }
}
