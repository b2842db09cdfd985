// RenderingContext.cs and ScreenSpaceAmbientOcclusionRenderingProvider.cs import Elvozo.DirectX.Controls but use no type from it;
// the controls (DXView, DXViewportView) live in Elvozo.DirectX.Wpf under the same namespace. This declares the namespace in the engine.
namespace Elvozo.DirectX.Controls
{
}
