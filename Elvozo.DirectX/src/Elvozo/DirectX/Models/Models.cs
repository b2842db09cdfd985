// The namespace Elvozo.DirectX.Models is named by a using directive in RenderingStep, but none of its types is used
// by the code of this assembly (the scene node models are in the Elvozo.DirectX.Wpf assembly); this declaration keeps the using directive valid.
namespace Elvozo.DirectX.Models
{
}
