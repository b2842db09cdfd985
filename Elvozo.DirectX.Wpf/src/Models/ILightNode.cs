using Elvozo.DirectX.Lights;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Implemented by SceneNodes that add a DXEngine light to the DXScene.
    /// </summary>
    public interface ILightNode
    {
        ILight Light { get; }
    }
}
