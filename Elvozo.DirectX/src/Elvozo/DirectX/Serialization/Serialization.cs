// The namespace Elvozo.DirectX.Serialization is named by using directives in StandardMaterial and PixelMaterial,
// but none of its types is used by the code of this assembly; this declaration keeps the using directives valid.
namespace Elvozo.DirectX.Serialization
{
}
