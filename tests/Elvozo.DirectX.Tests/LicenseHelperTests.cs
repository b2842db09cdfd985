using System;
using System.Linq;
using Elvozo.Licensing.DXEngine;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // LicenseHelper.SetLicense keeps the license that the application sets (it can be set only once per process); DXScene checks it.
    public class LicenseHelperTests
    {
        [Theory]
        [InlineData(null, "SingleDeveloperLicense", "key", "licenseOwner")]
        [InlineData("Owner", null, "key", "licenseType")]
        [InlineData("Owner", "SingleDeveloperLicense", null, "license")]
        public void SetLicense_RejectsNullArguments(string licenseOwner, string licenseType, string license, string parameterName)
        {
            var exception = Assert.Throws<ArgumentNullException>(() => LicenseHelper.SetLicense(licenseOwner, licenseType, license));
            Assert.Equal(parameterName, exception.ParamName);
        }

        [Fact]
        public void SetLicense_RejectsUnknownLicenseTypes_AcceptsAKnownOne_AndCanBeCalledOnlyOnce()
        {
            // The type must contain one of the listed names (compared case-sensitively).
            Assert.Throws<ArgumentException>(() => LicenseHelper.SetLicense("Owner", "", "key"));
            Assert.Throws<ArgumentException>(() => LicenseHelper.SetLicense("Owner", "DeveloperLicense", "key"));
            Assert.Throws<ArgumentException>(() => LicenseHelper.SetLicense("Owner", "teamdeveloperlicense", "key"));

            LicenseHelper.SetLicense("Owner", "TeamDeveloperLicense", "key");

            Assert.Throws<InvalidOperationException>(() => LicenseHelper.SetLicense("Owner", "TeamDeveloperLicense", "key"));
            Assert.Throws<InvalidOperationException>(() => LicenseHelper.SetLicense("Other", "SiteDeveloperLicense", "other"));

            // The key that was set is verified when a DXScene is initialized: a made-up key does not pass, so the engine runs as a trial.
            LicenseValidator.ValidateDXEngine(new DXScene(new DXDevice(new DXDeviceConfiguration())));
            Assert.True(LicenseStatus.Trial.IsActivated);
        }

        [Fact]
        public void TrialSprite_Has128x64PixelsOfWhichSomeCanBeSeen()
        {
            // DXScene draws this B8G8R8A8 sprite (128x64, 512 bytes a row) over the scene while the engine runs as a trial.
            using (var stream = typeof(DXScene).Assembly.GetManifestResourceStream("Elvozo.DirectX.Resources.DXEngineTrial.dat"))
            {
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);

                Assert.Equal(128 * 64 * 4, bytes.Length);
                Assert.True(Enumerable.Range(0, 128 * 64).Any(pixel => bytes[pixel * 4 + 3] != 0)); // alpha
            }
        }
    }
}
