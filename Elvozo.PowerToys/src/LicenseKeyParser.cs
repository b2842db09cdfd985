/*
 * Splits a license key of the form type-product, such as "TrialLicense-Client", into two parts.
 * The type part is matched against the LicenseTypes enum names and the product part against the
 * same four names LicenseHelper uses, both ignoring case. An unmatched type comes back as
 * Undefined and an unmatched product as -1.
 */
using System;

internal static class LicenseKeyParser {
    static readonly string[] key = { "Trial", "Production", "Client", "Academic" };

    internal static string GetLicenseName(int index) {
        if (index < 0 || index >= key.Length) return "";

        return key[index];
    }

    internal static void ParseLicenseKey(string licenseKey, out int productIndex, out LicenseInfo.LicenseTypes licenseType) {
        if (string.IsNullOrEmpty(licenseKey)) {
            productIndex = -1;
            licenseType = LicenseInfo.LicenseTypes.Undefined;
            return;
        }

        // Only the first '-' splits, so "TrialLicense-Client-X" looks up the product "Client-X"
        // and finds none.
        int minusSignPos = licenseKey.IndexOf('-');

        if (minusSignPos == -1) {
            // Without a '-', the whole key is treated as a product name and the type stays
            // Undefined.
            productIndex = FindNameIndex(licenseKey);
            licenseType = LicenseInfo.LicenseTypes.Undefined;
        }
        else {
            string licType = licenseKey.Substring(0, minusSignPos);
            string licProduct = licenseKey.Substring(minusSignPos + 1);

            licenseType = ParseLicenseType(licType);
            productIndex = FindNameIndex(licProduct);
        }
    }

    internal static int FindNameIndex(string name) {
        if (string.IsNullOrEmpty(name)) return -1;
        int index = -1;

        for (int i = 0; i < key.Length; i++) {
            // Unlike LicenseHelper's substring test, this needs an exact match apart from case.
            if (key[i].Equals(name, StringComparison.OrdinalIgnoreCase)) {
                index = i;
                break;
            }
        }

        return index;
    }

    internal static LicenseInfo.LicenseTypes ParseLicenseType(string typeName) {
        LicenseInfo.LicenseTypes result = LicenseInfo.LicenseTypes.Undefined;

        if (string.IsNullOrEmpty(typeName)) return result;

        string[] names = Enum.GetNames(typeof(LicenseInfo.LicenseTypes));

        for (int i = 0; i < names.Length; i++) {
            if (names[i].Equals(typeName, StringComparison.OrdinalIgnoreCase)) {
                // Parsing the matched enum name rather than the input gives the exact enum
                // spelling whatever case was typed.
                result = (LicenseInfo.LicenseTypes)Enum.Parse(typeof(LicenseInfo.LicenseTypes), names[i]);
                break;
            }
        }

        return result;
    }
}
