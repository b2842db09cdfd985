using System.Reflection;

/// <summary>
/// Product information of this assembly.
/// </summary>
internal static class ProductInfo
{
    /// <summary>
    /// Returns the product id of the assembly: its product name (AssemblyProductAttribute) or, when not set, its name.
    /// </summary>
    internal static string GetProductId(Assembly assembly)
    {
        var productAttribute = assembly.GetCustomAttribute<AssemblyProductAttribute>();
        if (productAttribute != null && !string.IsNullOrEmpty(productAttribute.Product))
            return productAttribute.Product;

        return assembly.GetName().Name;
    }
}
