namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// Calculates the relative size and the length of a line cap from the line thickness.
    /// </summary>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="relativeSize">[OUT] relative size (width) of the cap</param>
    /// <param name="capLength">[OUT] length of the cap</param>
    public delegate void CalculateLineCapSizeDelegate(float lineThickness, out float relativeSize, out float capLength);
}
