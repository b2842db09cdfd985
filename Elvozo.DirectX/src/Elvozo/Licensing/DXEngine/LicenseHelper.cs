using System;

namespace Elvozo.Licensing.DXEngine
{
	/// <summary>
	/// LicenseHelper class provides the SetLicense method for applications licensed with target "Elvozo.PowerToys/Elvozo.DXEngine/Elvozo.ReaderWmf/Elvozo.ReaderSvg/Elvozo.Reader3ds".
	/// </summary>
	public static class LicenseHelper
	{
		/// <summary>
		/// <para>SetLicense method sets the licensing information for an organization. </para>
		/// <para>This includes the license owner information, the license type and the license key.</para>
		/// <para>Application constructor (App.xaml.cs) is a good place to call this method.</para>
		/// </summary>
		/// <param name="licenseOwner">registred user or comapny name that matches the provided license key (must contain alphanumeric characters).</param>
		/// <param name="licenseType">"SingleDeveloperLicense", "TeamDeveloperLicense", "SiteDeveloperLicense" or "CorporateDeveloperLicense".</param>
		/// <param name="license">license key that matches the licenseOwner and licenseType parameters (can only contain letters - ignoring the case and digits).</param>
		/// <exception cref="System.ArgumentNullException">Thrown when one of the parameters is null.</exception>
		/// <exception cref="System.InvalidOperationException">will be thrown when SetLicense is called multiple times</exception>
		/// <exception cref="System.ArgumentException">licenseType is not one of the following values: "SingleDeveloperLicense", "TeamDeveloperLicense", "SiteDeveloperLicense" or "CorporateDeveloperLicense".</exception>
		public static void SetLicense(string licenseOwner, string licenseType, string license)
		{
			if (licenseOwner == null)
				throw new ArgumentNullException("licenseOwner");

			if (licenseType == null)
				throw new ArgumentNullException("licenseType");

			if (license == null)
				throw new ArgumentNullException("license");

			// Only the first registration is kept. Any later call throws, even with the same
			// values.
			if (__licenseInfoFromCode != null)
				throw new InvalidOperationException("SetLicense method can be called only once");

			// The found name of the string value will ultimate be more complete than the string given. 
			// If one desired the string given to exactly match the LicenseTypes item, then a conversion from the 
			// string parameter needs to be done.
			var licenseTypeIndex = GetLicenseTypeIndex(licenseType);
			// GetLicenseTypeIndex accepts any string that contains a listed name. The value stored
			// is licenseType exactly as passed, not the list entry.
			if (licenseTypeIndex == -1) // not found
				throw new ArgumentException("'" + licenseType + "' is not a valid value for licenseType parameter");

			// Array order is owner, license type, key.
			var licenseInfo = new string[3] { licenseOwner, licenseType, license };

			lock (_setLicenseLock)
			{
				__licenseInfoFromCode = licenseInfo;
			}
		}

		internal static string[] GetLicenseData()
		{
			lock (_setLicenseLock)
				return __licenseInfoFromCode;
		}

		private static int GetLicenseTypeIndex(string licenseType)
		{
			if (String.IsNullOrEmpty(licenseType))
				return -1;

			int finishIndex = -1;

			// The first listed name found inside licenseType wins, in list order.
			for (int i = 0; i < _licenseTypes.Length; i++)
			{
				if (licenseType.Contains(_licenseTypes[i]))
				{
					finishIndex = i;
					break;
				}
			}

			return finishIndex;
		}

		/// <summary>
		/// Hidden from debugger variable windows.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private static string[] __licenseInfoFromCode;

		private static object _setLicenseLock = new object();

		private static readonly string[] _licenseTypes = new string[]
		{
			"SingleDeveloperLicense",
			"TeamDeveloperLicense",
			"SiteDeveloperLicense",
			"CorporateDeveloperLicense"
		};
	}
}
