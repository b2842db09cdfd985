/*
 * Models one license record and converts it to and from a 21-byte layout. The layout is two
 * version bytes, one type byte, three three-byte dates (issue, expiry, support end), a flags byte
 * and an eight-byte owner code; when parsing, a '|' separator and a UTF-8 note may follow. The
 * byte and string constructors run ParseAndValidate and store its result in IsValid. The
 * parameterless constructor starts valid so a record can be filled in and serialized with ToBytes
 * or ToKeyString.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal class LicenseInfo {
    /// <summary>
    /// The number ranges carry meaning for the properties below: values under 10 count as trials,
    /// 10 to 19 as special, and 10 and up as commercial.
    /// </summary>
    public enum LicenseTypes {
        Undefined = 0,
        TrialLicense = 1,
        RegisteredTrialLicense = 2,
        ExtendedTrialLicense = 3,
        TimeLimitedCommercialLicense = 10,
        FreeNonCommercialLicense = 11,
        AcademicNonProfitLicense = 12,
        PersonalCommercialLicense = 20,
        StandardBusinessCommercialLicense = 21,
        BigBusinessCommercialLicense = 22
    };

    public const int MaxNameLength = 8;

    public int ProductId;

    public int ProductVersion;
    public LicenseTypes LicenseType;
    public DateTime IssueDate;
    public DateTime ExpiryDate;
    public DateTime SupportEndDate;
    public string OwnerCode;
    public string OwnerName;
    public byte Flags;
    public string Note;
    public bool IsValid;
    public bool IsTrial { get { return LicenseType > 0 && LicenseType < LicenseTypes.TimeLimitedCommercialLicense; } }
    public bool IsSpecialLicense { get { return LicenseType >= LicenseTypes.TimeLimitedCommercialLicense && LicenseType < LicenseTypes.PersonalCommercialLicense; } }
    /// <summary>
    /// Special licenses also count as commercial, so IsSpecialLicense and IsCommercial can both be
    /// true.
    /// </summary>
    public bool IsCommercial { get { return LicenseType >= LicenseTypes.TimeLimitedCommercialLicense; } }

    public LicenseInfo() { IsValid = true; }

    public LicenseInfo(int productId, string licenseString) {
        ProductId = productId;
        byte[] data = Encoding.ASCII.GetBytes(licenseString);
        IsValid = ParseAndValidate(data);
    }

    public LicenseInfo(int productId, byte[] licenseData) {
        ProductId = productId;
        IsValid = ParseAndValidate(licenseData);
    }

    public byte[] ToBytes() {
        var data = new List<byte>();
        data.AddRange(LicenseByteHelper.VersionToBytes(ProductVersion));
        data.Add((byte)LicenseType);
        data.AddRange(LicenseByteHelper.DateToBytes(IssueDate));
        data.AddRange(LicenseByteHelper.DateToBytes(ExpiryDate));
        data.AddRange(LicenseByteHelper.DateToBytes(SupportEndDate));
        data.Add(Flags);

        // When OwnerName is set, each serialization overwrites OwnerCode with the sanitized name;
        // OwnerCode is used as given only when OwnerName is null.
        if (OwnerName != null)
            OwnerCode = SanitizeName(OwnerName, MaxNameLength);

        data.AddRange(LicenseByteHelper.ToFixedBytes(OwnerCode, MaxNameLength));
        return data.ToArray();
    }

    /// <summary>
    /// Each byte maps to the char with the same code, so bytes above 127 give non-ASCII chars,
    /// which the ASCII string constructor turns back into '?'.
    /// </summary>
    public string ToKeyString() {
        byte[] data = ToBytes();
        string str = "";
        for (int i = 0; i < data.Length; i++) {
            str += ((char)data[i]).ToString();
        }

        return str;
    }

    public bool ParseAndValidate(byte[] data) {
        bool hasError = false;
        // Fifteen bytes only reach the first owner byte; ReadString sets hasError when the full
        // eight are missing, so records under 21 bytes fail.
        if (data == null || data.Length < 15) return false;

        ProductVersion = LicenseByteHelper.ReadVersion(data, 0, ref hasError);
        LicenseType = ReadLicenseType(data, 2, ref hasError);
        IssueDate = LicenseByteHelper.ReadDate(data, 3, false, ref hasError);
        ExpiryDate = LicenseByteHelper.ReadDate(data, 6, true, ref hasError);
        SupportEndDate = LicenseByteHelper.ReadDate(data, 9, true, ref hasError);
        // Read directly because the length check above guarantees that index 12 exists.
        Flags = data[12];
        OwnerCode = LicenseByteHelper.ReadString(data, 13, MaxNameLength, ref hasError);
        // Scanning starts just past the owner code's characters, so a '|' (byte 124) inside the
        // name is skipped, while one in the zero padding or after the 21 bytes is found.
        int searchStart = 13;
        if (OwnerCode != null) searchStart += OwnerCode.Length;
        int separatorPos = -1;
        for (int i = searchStart; i < data.Length; i++) {
            if (data[i] == 124) {
                separatorPos = i;
                break;
            }
        }
        // A note needs at least two bytes after the separator; with only one, Note stays null.
        if (separatorPos != -1 && separatorPos + 2 < data.Length)
            Note = Encoding.UTF8.GetString(data, separatorPos + 1, data.Length - separatorPos - 1);
        else
            Note = null;

        // Field values are checked only after all reads: version 1000 to 3000, type 1 to 100,
        // issue year 2009 or later, and a non-empty owner code. An empty issue date reads as year
        // 1, so it fails.
        hasError |= ProductVersion < 1000 || ProductVersion > 3000 || LicenseType <= LicenseTypes.Undefined || LicenseType > (LicenseTypes)100 || IssueDate.Year < 2009 || OwnerCode == null || OwnerCode.Length == 0;
        return !hasError;
    }

    public static string SanitizeName(string name) => SanitizeName(name, MaxNameLength);
    /// <summary>
    /// Keeps at most maxLength characters: uppercase ASCII is lowered, space and codes 97 to 133
    /// are kept, and all else is dropped, so "Ab-Cd E" becomes "abcd e".
    /// </summary>
    static string SanitizeName(string name, int maxLength) {
        if (string.IsNullOrEmpty(name))
            return name;

        string text = "";

        for (int i = 0; i < name.Length; i++) {
            // The cast keeps only the low eight bits, so U+0141 is tested as 0x41 and becomes 'a'.
            byte ch = (byte)name[i];

            if (ch >= 65 && ch <= 90) // upper case
                text += ((char)(ch + 32)).ToString();
            else if (ch == 32 || ch >= 97 && ch <= 133) // space, lower case, non ACsII - keep the same character
                text += ((char)ch).ToString();

            if (text.Length >= maxLength) break;
        }

        return text;
    }

    /// <summary>
    /// Returns license type from data at position pos.
    /// If data is not long enough - then hasError is set and Undefined is returned.
    /// </summary>
    public static LicenseTypes ReadLicenseType(byte[] data, int pos, ref bool hasError) {
        if (data.Length <= pos) {
            hasError = true;
            return LicenseTypes.Undefined;
        }

        // Any byte value passes through, including numbers with no named member; the range check
        // is left to ParseAndValidate.
        return (LicenseTypes)data[pos];
    }
}
