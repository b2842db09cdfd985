using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IVertexScalesMaterial is implemented by materials that define a scale (size) for each vertex.
    /// </summary>
    public interface IVertexScalesMaterial
    {
        /// <summary>
        /// Gets the binding of the vertex buffer with vertex scales.
        /// </summary>
        VertexBufferBinding VertexScalesVertexBufferBinding { get; }
    }
}
