using System;
using System.Reflection;

/// <summary>
/// Reads the product information of a licensed assembly.
/// </summary>
internal static class AssemblyLicenseHelper
{
	/// <summary>
	/// Returns the product name of the assembly (its AssemblyProduct attribute, or the assembly name when the attribute is not set).
	/// </summary>
	public static string GetAssemblyName(Assembly assembly)
	{
		if (assembly == null)
			throw new ArgumentNullException("assembly");

		var productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));

		if (productAttribute != null && !string.IsNullOrEmpty(productAttribute.Product))
			return productAttribute.Product;

		return assembly.GetName().Name;
	}
}
