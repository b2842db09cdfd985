/*
 * Decodes a hex license key into a product id and license bytes, then checks an RSA signature.
 * TryDecodeKey strips separators and DES-decrypts the whole key with the fixed key and IV. It
 * splits off a key part (the first or last keyDataLength bytes), zero-pads that part's first seven
 * bytes to eight and uses them as the IV for decrypting the rest. From that plaintext it reads a
 * 16-bit product id, the payload and an optional 16-bit checksum. SetPublicKey must run first to
 * supply the modulus, exponent and signature, and every failure returns false instead of throwing.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

internal class LicenseVerifier {
    static readonly byte[] desKey = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
    static readonly byte[] desIV = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

    /// <summary>
    /// Static, so one public key and one signature serve every call in the process.
    /// </summary>
    static RSAParameters rsaParameters;
    /// <summary>
    /// Checked against the SHA-1 hash of each key's padded key part.
    /// </summary>
    static byte[] signature;
    static int keyDataLength = 7;
    static bool useChecksum = false;

    public static bool TryDecodeKey(string licenseKey, out int productId, out byte[] licenseData) {
        productId = -1;
        licenseData = null;

        if (string.IsNullOrEmpty(licenseKey))
            return false;

        try {
            byte[] encodedData = FromHexWithNewline(licenseKey);

            DES compatibleDES = DES.Create();
            compatibleDES.Key = desKey;
            compatibleDES.IV = desIV;
            ICryptoTransform descryptor = compatibleDES.CreateDecryptor();
            byte[] decryptedData = descryptor.TransformFinalBlock(encodedData, 0, encodedData.Length);

            byte[] decryptedEncodedData = new byte[keyDataLength];
            // A decrypted buffer shorter than keyDataLength gives a negative array size here,
            // which throws and returns false.
            byte[] encryptedLicenseData = new byte[decryptedData.Length - keyDataLength];

            // Key parts under eight bytes sit at the front of the decrypted bytes, longer ones at
            // the end.
            if (keyDataLength < 8) {
                Array.Copy(decryptedData, 0, decryptedEncodedData, 0, keyDataLength);
                Array.Copy(decryptedData, keyDataLength, encryptedLicenseData, 0, encryptedLicenseData.Length);
            }
            else {
                Array.Copy(decryptedData, 0, encryptedLicenseData, 0, encryptedLicenseData.Length);
                Array.Copy(decryptedData, encryptedLicenseData.Length, decryptedEncodedData, 0, keyDataLength);
            }

            byte[] buffer = new byte[8];
            // Copies seven bytes, so a keyDataLength below 7 throws and fails the decode; the
            // eighth IV byte stays zero.
            Array.Copy(decryptedEncodedData, 0, buffer, 0, 7);

            RSACryptoServiceProvider rsaProvider = null;

            // Non-interactive sessions, and any case where the default provider cannot be created,
            // use the machine key store.
            if (Environment.UserInteractive) {
                try
                {
                    rsaProvider = new RSACryptoServiceProvider();
                }
                catch {
                }
            }
            
            if (rsaProvider == null) {
                var cspParameters = new CspParameters() { Flags = CspProviderFlags.UseMachineKeyStore };

                rsaProvider = new RSACryptoServiceProvider(cspParameters);
            }

            rsaProvider.ImportParameters(rsaParameters);
            // A seven-byte key part is zero-padded to eight before hashing; other lengths are
            // hashed as they are.
            byte[] hashValue = PadKey(decryptedEncodedData);

            compatibleDES.IV = buffer;
            ICryptoTransform cryptoTransform = compatibleDES.CreateDecryptor();
            byte[] decryptedLicensableLicenseData = cryptoTransform.TransformFinalBlock(encryptedLicenseData, 0,
                encryptedLicenseData.Length);

            int usedDataLength = (useChecksum ? 2 : 0);
            // The first two bytes hold the product id and, when useChecksum is on, the last two
            // hold a checksum, so a 20-byte plaintext leaves 16 bytes of license data.
            licenseData = new byte[decryptedLicensableLicenseData.Length - 2 - usedDataLength];
            Array.Copy(decryptedLicensableLicenseData, 2, licenseData, 0, licenseData.Length);
            productId = BitConverter.ToUInt16(decryptedLicensableLicenseData, 0);
            if (useChecksum) {
                ushort checkSum = BitConverter.ToUInt16(decryptedLicensableLicenseData, decryptedLicensableLicenseData.Length - usedDataLength);
                ushort checkSum2 = GetHashValue(licenseData);
                if (checkSum != checkSum2) return false;
            }

            SHA1 sha1 = SHA1.Create();
            byte[] actualHash = sha1.ComputeHash(hashValue);
            
            // The signature covers only the padded key part, not licenseData.
            return rsaProvider.VerifyHash(actualHash, null, signature);
        }
        catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// The defaults turn the checksum on and use a seven-byte key part, while before this call the
    /// fields leave the checksum off.
    /// </summary>
    public static void SetPublicKey(byte[] modulus, byte[] exponent, byte[] signatureData, bool checksumUsed = true, int dataLength = 7) {
        rsaParameters.Modulus = modulus;
        rsaParameters.Exponent = exponent;
        signature = signatureData;
        keyDataLength = dataLength;
        useChecksum = checksumUsed;
    }

    static byte[] PadKey(byte[] key) {
        if (key.Length == 7) {
            byte[] tempKey = new byte[8];
            Array.Copy(key, 0, tempKey, 0, key.Length);
            return tempKey;
        }
        
        return key;
    }

    static string RemoveChars(string text, string charsToRemove) {
        if (text == null) return null;
        var strBuild = new StringBuilder();

        foreach (var c in text)
            if (charsToRemove.IndexOf(c, 0) < 0) strBuild.Append(c);

        return strBuild.ToString();
    }

    static byte[] FromHex(string hex) {
        // Spaces, tabs, newlines, hyphens and underscores are ignored, so "0A-1B" reads as 0x0A,
        // 0x1B; an odd digit count throws FormatException.
        string text = RemoveChars(hex, " \t\n\r-_");
        if (text == null || text.Length % 2 != 0)
            throw new FormatException("str");

        byte[] array = new byte[text.Length / 2];
        int charIndex = 0;
        int byteIndex = 0;

        while (charIndex < text.Length) {
            string text2 = text.Substring(charIndex, 2);
            array[byteIndex] = byte.Parse(text2, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            charIndex += 2;
            byteIndex++;
        }

        return array;
    }

    static byte[] FromHexWithNewline(string str) {
        return FromHex(str);
    }

    /// <summary>
    /// Each step multiplies by 33 and XORs in the byte, then the total is reduced modulo 65535: {1}
    /// gives 5381*33 = 177573, XOR 1 gives 177572, and the remainder is 46502.
    /// </summary>
    static ushort GetHashValue(byte[] data) {
        int hash = 5381;
        int value;

        for (int i = 0; i < data.Length; i++) {
            value = data[i];
            hash = ((hash << 5) + hash) ^ value;
        }

        // An overflowed hash can be negative, % keeps the sign, and the ushort cast then wraps it,
        // so -1 becomes 65535.
        hash %= 65535;
        
        return (ushort)hash;
    }
}
