using System;

namespace Elvozo.Common.DXEngine
{
    /// <summary>
    /// LicenseManager checks the license of a licensed component (see LicenseInstaller).
    /// The license given to LicenseHelper.SetLicense is checked with LicenseChecker (LicenseVerifier); without a valid license the first check shows the
    /// not-licensed MessageDialog, and closing it reports a SecurityException (see MessageDialog and ExceptionReporter).
    /// </summary>
    internal static class LicenseManager
    {
        private static readonly object _syncRoot = new object();
        private static bool _isNotLicensedReported;

        public static void SetLicense(object licensedObject)
        {
            if (licensedObject == null)
                throw new ArgumentNullException("licensedObject");

            if (LicenseChecker.IsValidLicense(Elvozo.Licensing.DXEngine.LicenseHelper.GetLicenseData(), DateTime.Now))
                return;

            lock (_syncRoot)
            {
                // One dialog is shown for all licensed components of the application.
                if (_isNotLicensedReported)
                    return;

                _isNotLicensedReported = true;
            }

            var messageDialog = new MessageDialog()
            {
                WindowTitle = ProductInfo.ProductName,
                Heading = ProductInfo.ProductName + " is not licensed",
                Message = string.Format("{0} ({1}) is used without a valid license.\r\nLicenses can be purchased on {2}", ProductInfo.ProductName, (licensedObject as Type ?? licensedObject.GetType()).Name, ProductInfo.PurchaseLink),
                ShowCancelButton = false,
                ExitOnClose = true
            };

            messageDialog.ShowLicensingWindow(false);
        }
    }
}
