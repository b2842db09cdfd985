/*
 * Each new instance hands itself to LicenseManager.SetLicense during construction.
 */
namespace Elvozo.Common.DXEngine
{
    public class LicenseInstaller
    {
        public LicenseInstaller()
        {
            LicenseManager.SetLicense(this);
        }
    }
}
