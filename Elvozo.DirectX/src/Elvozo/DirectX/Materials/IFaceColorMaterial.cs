using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IFaceColorMaterial is implemented by materials that define a color for each triangle (see FaceColorEffect).
    /// </summary>
    public interface IFaceColorMaterial
    {
        /// <summary>
        /// Gets the shader resource with the colors of the triangles.
        /// </summary>
        ShaderResourceView FaceColorsShaderResourceView { get; }
    }
}
