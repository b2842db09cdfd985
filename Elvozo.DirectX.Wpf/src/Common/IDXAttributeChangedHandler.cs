namespace Elvozo.DirectX.Common
{
    /// <summary>
    /// Implemented by objects that subscribe to a DXAttributeCollection to be told when an attribute value changes.
    /// </summary>
    public interface IDXAttributeChangedHandler
    {
        void OnDXAttributeChanged(DXAttributeType attributeType);
    }
}
