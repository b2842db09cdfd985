using System;
using Elvozo.Licensing.PowerToys;

/// <summary>
/// LicenseChecker checks the license that was given to LicenseHelper.SetLicense: the key must be decoded and its signature
/// verified by LicenseVerifier, and the decoded LicenseInfo must be valid, of the given license type and not expired.
/// When the check fails, the license status message is shown (once).
/// </summary>
internal sealed class LicenseChecker
{
    internal static readonly LicenseChecker Instance = new LicenseChecker();

    private readonly object _lockObject = new object();
    private bool _isChecked;
    private bool _isLicensed;

    internal bool IsLicensed => _isLicensed;

    internal void CheckLicense()
    {
        lock (_lockObject)
        {
            if (_isChecked)
                return;

            _isChecked = true;
            _isLicensed = IsValidLicense(LicenseHelper.GetLicenseData(), DateTime.Now);
        }

        if (!_isLicensed)
            Notifier.ShowStatus(exitOnClose: false);
    }

    /// <summary>
    /// Returns true when licenseData (owner, license type, license key) holds a key that LicenseVerifier verifies and that is valid at the specified time.
    /// </summary>
    internal static bool IsValidLicense(string[] licenseData, DateTime now)
    {
        if (licenseData == null || licenseData.Length < 3)
            return false;

        if (!LicenseVerifier.TryDecodeKey(licenseData[2], out int productId, out byte[] keyData))
            return false;

        var licenseInfo = new LicenseInfo(productId, keyData);
        if (!licenseInfo.IsValid)
            return false;

        LicenseKeyParser.ParseLicenseKey(licenseData[1], out _, out var licenseType);
        if (licenseType != LicenseInfo.LicenseTypes.Undefined && licenseType != licenseInfo.LicenseType)
            return false;

        return licenseInfo.ExpiryDate == DateTime.MinValue || licenseInfo.ExpiryDate >= now;
    }
}
