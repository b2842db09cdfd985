/*
 * Packs strings, dates and version numbers into short fixed byte runs and reads them back. The
 * readers report short or out-of-range input through a shared hasError flag instead of throwing. A
 * date is three bytes: the year offset from 2000, the month and the day, and a zero year byte
 * means no date.
 */
using System;

internal static class LicenseByteHelper {
    private const int BaseYear = 2000;

    public static byte[] ToFixedBytes(string str, int length) {
        byte[] bytes = new byte[length];
        if (string.IsNullOrEmpty(str))
            return bytes;

        int count = System.Math.Min(length, str.Length);
        for (int i = 0; i < count; i++) {
            // Each char is cut to its low byte; unused slots stay zero and act as padding.
            bytes[i] = (byte)str[i];
        }

        return bytes;
    }

    public static byte[] DateToBytes(DateTime date) {
        byte[] bytes = new byte[3];
        // Dates before 2000 encode as three zeros, which ReadDate turns back into
        // DateTime.MinValue.
        if (date.Year < BaseYear) bytes[0] = bytes[1] = bytes[2] = 0;
        else {
            bytes[0] = (byte)(date.Year - BaseYear);
            bytes[1] = (byte)date.Month;
            bytes[2] = (byte)date.Day;
        }

        return bytes;
    }

    public static byte[] VersionToBytes(int num) {
        byte[] bytes = new byte[2];
        if (num < 0) return bytes;

        // Splits by hundreds: 1203 becomes 12 and 3.
        bytes[0] = (byte)(num / 100);
        bytes[1] = (byte)(num % 100);

        return bytes;
    }

    public static DateTime ReadDate(byte[] data, int pos, bool endOfDay, ref bool hasError) {
        // Needs bytes pos to pos+2, so a length of exactly pos+3 is the shortest accepted.
        if (data.Length <= pos + 2) {
            hasError = true;
            return DateTime.MinValue;
        }
        // A zero year byte is the empty-date marker and returns MinValue without setting hasError.
        if (data[pos] == 0) return DateTime.MinValue;

        int year = data[pos + 0];
        int month = data[pos + 1];
        int day = data[pos + 2];

        // A month or day of 0, or a day past the end of its month, passes this check, but then the
        // DateTime constructor throws instead of setting hasError.
        if (year < 0 || year > 100 || month < 0 || month > 12 || day < 0 || day > 31) {
            hasError = true;
            return DateTime.MinValue;
        }
        year += BaseYear;
        DateTime date;

        if (endOfDay)
            date = new DateTime(year, month, day, 23, 59, 59);
        else
            date = new DateTime(year, month, day);

        return date;
    }

    public static int ReadVersion(byte[] data, int pos, ref bool hasError) {
        if (data.Length <= pos + 1) {
            hasError = true;
            return -1;
        }

        // Inverse of VersionToBytes: bytes 12 and 3 give 1203.
        return (data[pos] * 100 + data[pos + 1]);
    }

    public static string ReadString(byte[] data, int pos, int length, ref bool hasError) {
        if (data.Length < pos + length) {
            hasError = true;
            return null;
        }

        string str = "";
        for (int i = 0; i < length; i++) {
            char c = (char)data[pos + i];
            // A zero byte ends the string early, so a padded name reads back at its real length.
            if (c == '\0') break;
            str += c.ToString();
        }

        return str;
    }
}
