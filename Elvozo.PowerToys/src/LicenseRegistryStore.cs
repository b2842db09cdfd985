/*
 * Reads license values from the Windows registry at Software\vendor\product. It tries the
 * current-user hive first, then the 64-bit and 32-bit local-machine views. It keeps an evaluation
 * record as a Base64 string value in the current-user hive: 13 bytes holding a major and a minor
 * version byte, a two-byte big-endian build, and three three-byte dates for install, evaluation
 * end and last evaluation. The hive where a value is first found can be cached so later reads look
 * only there; LoadLicenseValues clears that cache. Being a struct, each copy has its own cache and
 * evaluation bytes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

internal struct LicenseRegistryStore {
    /// <summary>
    /// Only ever null or a RegistryKey hive; ReadValue casts it back.
    /// </summary>
    private object cachedRootKey;
    private string cachedBaseKeyName;

    private string vendorKeyName;
    private string productKeyName;
    private byte[] evaluationData;

    private const string SubkCurrentUserC = "Software";
    private const string SubkLocalMachine64 = "SOFTWARE";
    private const string SubkLocalMachine32 = "SOFTWARE\\Wow6432Node";
    private const string LicS = "License";

    private const string LicensePublisherK = "LicenseKey";
    private const string LicenseOwnerK = "LicenseOwner";
    private const string LicenseTypeK = "LicenseType";
    private const string EvaluationRecordK = "EvaluationData";
    
    private const int EvalDataLen = 4;
    private const int LicKeyLen = 7;
    private const int LicTypeK = 10;
    /// <summary>
    /// Four version bytes plus three three-byte dates.
    /// </summary>
    private const int EvaluationDataLen = 13;

    public LicenseRegistryStore(string vendorKeyName, string productKeyName) {
        this.vendorKeyName = vendorKeyName;
        this.productKeyName = productKeyName;
        cachedRootKey = null;
        cachedBaseKeyName = null;
        evaluationData = null;
    }

    public void LoadLicenseValues(ref string[] licenseValues) {
        // These reads may cache the hive where LicenseKey or LicenseType was found, which pins all
        // later reads to that hive.
        string licenseKey = ReadValue("LicenseKey", true, true, true);
        string licenseType = ReadValue("LicenseType", true, true, true);

        if (string.IsNullOrEmpty(licenseKey) && !string.IsNullOrEmpty(licenseType))
            licenseKey = ReadValue("LicenseKey", true, true, false);

        if (!string.IsNullOrEmpty(licenseKey)) {
            string licenseOwner = ReadValue("LicenseOwner", true, true, true);
            // Slot order here is type, owner, key, not LicenseHelper's owner, type, key. The array
            // is replaced only when a key was found, otherwise the caller's array is left
            // untouched.
            licenseValues = new string[3] { licenseType, licenseOwner, licenseKey };
        }

        // Clearing the cache lets the next lookup search all hives again.
        cachedRootKey = null;
        cachedBaseKeyName = null;
    }

    public bool TryReadLicense(out int major, out int minor, out int build, out DateTime installDate, out DateTime evaluationEndDate, out DateTime lastEvaluationDate) {
        // Kept in the field so UpdateEvaluationDate can patch these bytes without reading them
        // again.
        evaluationData = ReadEvaluationData();

        if (evaluationData == null || evaluationData.Length != EvaluationDataLen) {
            major = 0;
            minor = 0;
            build = 0;
            installDate = DateTime.MinValue;
            evaluationEndDate = DateTime.MinValue;
            lastEvaluationDate = DateTime.MinValue;
            return false;
        }

        bool isValid;

        try {
            major = evaluationData[0];
            minor = evaluationData[1];
            // Build is big-endian across bytes 2 and 3: 0x01 then 0x2C gives 300.
            build = (evaluationData[2] << 8) + evaluationData[3];

            // isValid first collects ReadDate's error flag and is inverted afterwards, so any date
            // error yields false.
            isValid = false;
            installDate = LicenseByteHelper.ReadDate(evaluationData, 4, false, ref isValid);
            evaluationEndDate = LicenseByteHelper.ReadDate(evaluationData, 7, true, ref isValid);
            lastEvaluationDate = LicenseByteHelper.ReadDate(evaluationData, 10, false, ref isValid);

            isValid = !isValid;
        }
        catch (Exception) {
            major = 0;
            minor = 0;
            build = 0;
            installDate = DateTime.MinValue;
            evaluationEndDate = DateTime.MinValue;
            lastEvaluationDate = DateTime.MinValue;
            isValid = false;
        }
        return isValid;
    }

    /// <summary>
    /// Version.Build is -1 when the build part is absent, and the clamp below turns it into 0.
    /// </summary>
    public bool SaveLicense(Version version, DateTime installDate, DateTime evaluationEndDate, DateTime lastEvaluationDate) => SaveLicense(version.Major, version.Minor, version.Build, installDate, evaluationEndDate, lastEvaluationDate);
    public bool SaveLicense(int major, int minor, int build, DateTime installDate, DateTime evaluationEndDate, DateTime lastEvaluationDate) {
        List<byte> list;
        list = new List<byte>();

        // Clamping keeps each value inside its byte width: major 300 is stored as 255 and build
        // 70000 as 65535.
        if (major < 0)
            major = 0;

        if (major > 255)
            major = 255;

        if (minor < 0)
            minor = 0;

        if (minor > 255)
            minor = 255;

        if (build < 0)
            build = 0;

        if (build > 65535)
            build = 65535;

        list.Add((byte)major);
        list.Add((byte)minor);
        list.Add((byte)(build >> 8));
        list.Add((byte)(build & 0xFF));
        list.AddRange(LicenseByteHelper.DateToBytes(installDate));
        list.AddRange(LicenseByteHelper.DateToBytes(evaluationEndDate));
        list.AddRange(LicenseByteHelper.DateToBytes(lastEvaluationDate));
        byte[] array = list.ToArray();
        bool result = WriteEvaluationData(array);
        // The cached bytes change only after the write succeeds.
        if (result) evaluationData = array;
        return result;
    }

    public bool UpdateEvaluationDate(DateTime lastEvaluationDate) {
        if (evaluationData == null) evaluationData = ReadEvaluationData();
        // With no record yet, a new one is written with version 1.0.0 and empty install and end
        // dates, carrying only the new date.
        if (evaluationData == null) return SaveLicense(1, 0, 0, DateTime.MinValue, DateTime.MinValue, lastEvaluationDate);
        byte[] array = LicenseByteHelper.DateToBytes(lastEvaluationDate);
        // Bytes 10 to 12 hold the last evaluation date, so this assumes the record has the full 13
        // bytes.
        evaluationData[10] = array[0];
        evaluationData[11] = array[1];
        evaluationData[12] = array[2];
        return WriteEvaluationData(evaluationData);
    }

    /// <summary>
    /// Searches the current user, then the local machine, or only the cached hive when one is set;
    /// it never sets the cache itself.
    /// </summary>
    public bool HasStoredLicense() => !string.IsNullOrEmpty(ReadValue("EvaluationData", true, true, false));

    byte[] ReadEvaluationData() {
        byte[] buf;

        var bufAsString = ReadValue(Registry.CurrentUser, "Software", EvaluationRecordK);

        // Malformed Base64 makes FromBase64String throw FormatException, which leaves this method
        // instead of giving null.
        if (bufAsString != null) buf = Convert.FromBase64String(bufAsString);
        else buf = null;

        return buf;
    }

    bool WriteEvaluationData(byte[] data) {
        string encodedData = Convert.ToBase64String(data);
        string subKey = SubkCurrentUserC + "\\" + vendorKeyName + "\\" + productKeyName;
        bool flag = false;
        RegistryKey registryKey = null;
        try {
            // Opened writable and created on the first save; any registry exception leaves flag
            // false.
            registryKey = Registry.CurrentUser.OpenSubKey(subKey, true);
            if (registryKey == null)
                registryKey = Registry.CurrentUser.CreateSubKey(subKey);

            if (registryKey != null) {
                registryKey.SetValue(EvaluationRecordK, encodedData);
                flag = true;
            }
        }
        catch (Exception) { }
        finally {
            if (registryKey != null) {
                registryKey.Dispose();
                registryKey = null;
            }
        }
        return flag;
    }

    string ReadValue(string valueName, bool searchCurrentUser, bool searchLocalMachine, bool cacheLocation) {
        string result;
        // Once a hive is cached, only that hive is searched, whatever the search flags say.
        if (cachedRootKey != null && cachedBaseKeyName != null)
            result = ReadValue((RegistryKey)cachedRootKey, cachedBaseKeyName, valueName);
        else {
            result = null;
            if (searchCurrentUser) {
                result = ReadValue(Registry.CurrentUser, SubkCurrentUserC, valueName);

                if (result != null && cacheLocation) {
                    cachedRootKey = Registry.CurrentUser;
                    cachedBaseKeyName = SubkCurrentUserC;
                }
            }

            if (result == null && searchLocalMachine) {
                result = ReadValue(Registry.LocalMachine, SubkLocalMachine64, valueName);
                if (result != null) {
                    if (cacheLocation) {
                        cachedRootKey = Registry.LocalMachine;
                        cachedBaseKeyName = SubkLocalMachine64;
                    }
                }
                else if (Environment.Is64BitProcess) {
                    result = ReadValue(Registry.LocalMachine, SubkLocalMachine32, valueName);
                    if (result != null && cacheLocation) {
                        cachedRootKey = Registry.LocalMachine;
                        cachedBaseKeyName = SubkLocalMachine32;
                    }
                }
            }
        }

        return result;
    }
    string ReadValue(RegistryKey rootKey, string baseKeyName, string valueName) {
        string result = null;
        string subKey = baseKeyName + "\\" + vendorKeyName + "\\" + productKeyName;
        RegistryKey registryKey = null;
        try {
            // Opened read-only. A missing key, a failed access or a value that is not a string all
            // give null.
            registryKey = rootKey.OpenSubKey(subKey, false);
            if (registryKey != null)
                result = registryKey.GetValue(valueName) as string;
        }
        catch (Exception) { }
        finally {
            if (registryKey != null) {
                registryKey.Dispose();
                registryKey = null;
            }
        }
        return result;
    }
}
