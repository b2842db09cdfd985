using System;
using Elvozo.Common.DXEngine;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Validates the DXEngine license when a DXScene is initialized: the data given to LicenseHelper.SetLicense is checked
    /// with the toolkit's LicenseChecker (LicenseVerifier). Without a valid license the engine runs as a trial
    /// (the trial info is shown over the rendered scene and the not-licensed dialog is shown when a scene is first shown).
    /// </summary>
    internal static class LicenseValidator
    {
        public static void ValidateDXEngine(DXScene dxScene)
        {
            if (dxScene == null)
                throw new ArgumentNullException("dxScene");

            if (!LicenseChecker.IsValidLicense(Elvozo.Licensing.DXEngine.LicenseHelper.GetLicenseData(), DateTime.Now))
                LicenseStatus.Trial.Activate();
        }
    }

    /// <summary>
    /// License state of the DXEngine.
    /// </summary>
    internal static class LicenseStatus
    {
        internal static class Trial
        {
            private static volatile bool _isActivated;

            /// <summary>
            /// true when the engine runs without a valid license.
            /// </summary>
            public static bool IsActivated
            {
                get { return _isActivated; }
            }

            internal static void Activate()
            {
                _isActivated = true;
            }

            /// <summary>
            /// Reports the missing license (see LicenseManager) when the engine runs as a trial.
            /// </summary>
            public static void CheckLicense()
            {
                if (_isActivated)
                    LicenseManager.SetLicense(typeof(DXScene));
            }
        }
    }
}
