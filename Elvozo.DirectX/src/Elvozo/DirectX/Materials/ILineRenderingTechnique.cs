namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// ILineRenderingTechnique is implemented by line materials that can choose the technique to render 3D lines.
    /// </summary>
    public interface ILineRenderingTechnique
    {
        /// <summary>
        /// Gets a nullable boolean that specifies if geometry shader is used to render 3D lines (null uses the default).
        /// </summary>
        bool? UseGeometryShaderFor3DLines { get; }

        /// <summary>
        /// Gets a nullable boolean that specifies if 3D lines are antialiased (null uses the default).
        /// </summary>
        bool? RenderAntialiased3DLines { get; }
    }
}
