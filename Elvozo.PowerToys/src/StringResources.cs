// Stand-in: the shipped build hid its strings behind StringResources.Lookup("", N). The string table
// is not part of this source and is not decoded here. Lookup returns a placeholder made from N
// ("#S" + N), distinct for each N, so code that depends on the hidden text (OBJ keywords, cursor
// resource names, dependency property names) does not work as shipped.
internal static class StringResources
{
    /// <summary>
    /// Returns the placeholder for the hidden string with the given number.
    /// </summary>
    internal static string Lookup(string resource, int number)
    {
        return "#S" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
