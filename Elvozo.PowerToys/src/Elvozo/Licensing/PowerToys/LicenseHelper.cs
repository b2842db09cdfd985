/*
 * Holds one process-wide license record. SetLicense checks that all three strings are non-null and
 * that the type string contains one of the known names, then stores owner, type and key in a
 * three-element array. A second call throws. GetLicenseData returns that array under the same lock
 * SetLicense uses to store it.
 */
using System;
using System.Diagnostics;

namespace Elvozo.Licensing.PowerToys {

    public static class LicenseHelper {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string[] licData;

        public static void SetLicense(string licenseOwner, string licenseType, string license)
        {
            if (licenseOwner == null) throw new ArgumentNullException("licenseOwner");
            if (licenseType == null) throw new ArgumentNullException("licenseType");
            if (license == null) throw new ArgumentNullException("license");
            // Once set, the record stays for the life of the process, and any later call throws
            // here, even with identical arguments.
            if (licData != null) throw new InvalidOperationException("License data is already set and cannot be changed (call SetLicense and Activate only once at the start of the application)");


            // Matching is by substring, so a type such as "ProductionServer" is accepted as
            // Production (index 1).
            if (LicenseToNumber(licenseType) == -1) throw new ArgumentException("Unknown licenseType - " + licenseType + " is not registered");

            string[] newLicData = new string[3];
            newLicData[0] = licenseOwner;
            newLicData[1] = licenseType;
            newLicData[2] = license;

            lock (licDataLockO)
                licData = newLicData;
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, or null before SetLicense has run; slot
        /// order is owner, type, key.
        /// </summary>
        internal static string[] GetLicenseData() {
            lock (licDataLockO)
                return licData;
        }

        /// <summary>
        /// Returns the index of the first name from LicensedProduct_Licenses that is contained in the license string, or -1 when none is found.
        /// </summary>
        private static int LicenseToNumber(string license) {
            if (string.IsNullOrEmpty(license)) return -1;

            int index = -1;

            // List order decides overlaps: "TrialClient" returns 0 because Trial is checked before
            // Client.
            for (int n = 0; n < LicensedProduct_Licenses.Length; n++) {
                if (license.Contains(LicensedProduct_Licenses[n], StringComparison.OrdinalIgnoreCase)) {
                    index = n;
                    break;
                }
            }

            return index;
        }

        private static object licDataLockO = new object();

        static readonly string[] LicensedProduct_Licenses = { "Trial", "Production", "Client", "Academic" };
    }
}
