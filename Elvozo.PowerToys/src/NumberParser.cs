/*
 * Parses decimal integers and floats from a slice of a string or char array, given a start index
 * and a length. The ParseInt overloads build the value digit by digit. The ParseFloat overloads
 * try ParseFloat2a first and reparse the slice with Single.Parse under the invariant culture if it
 * throws.
 */
using System;
using System.Globalization;

internal static class NumberParser {
    // ----------------------------------------------------------------------------
    // ParseInt
    // ----------------------------------------------------------------------------
    public static int ParseInt(ref string s, int start, int length) {
        bool isNeg;
        // A leading '-' is consumed by moving start forward and shrinking length, so the loop
        // below sees only the digits.
        if (s[start] == '-') {
            isNeg = true;
            start++;
            length--;
        }
        else {
            isNeg = false;
        }

        int ret = 0;
        int i = start;
        int end = start + length;
        while (i < end) {
            // Subtracting 48, the code of '0', gives each digit's value; "-42" accumulates 4, then
            // 42, and is negated to -42.
            ret = ret * 10 + (s[i] - 48);
            i++;
        }

        if (isNeg) {
            ret = -ret;
        }

        return ret;
    }


    // ----------------------------------------------------------------------------
    // ParseInt
    // ----------------------------------------------------------------------------
    public static int ParseInt(char[] s, int start, int length) {
        bool isNeg;
        if (s[start] == '-') {
            isNeg = true;
            start++;
            length--;
        }
        else {
            isNeg = false;
        }

        int ret = 0;
        int i = start;
        int end = start + length;
        while (i < end) {
            ret = ret * 10 + (s[i] - 48);
            i++;
        }

        if (isNeg) {
            ret = -ret;
        }

        return ret;
    }

    // ----------------------------------------------------------------------------
    // ParseFloat
    // ----------------------------------------------------------------------------
    public static float ParseFloat(ref string s, int start, int length) {
        try {
            return ParseFloat2a(s.ToCharArray(), start, length);
        }
        catch (Exception) {
            // Any exception from the fast parser sends the same slice to Single.Parse, which
            // throws if it also cannot read the text.
            return Single.Parse(s.Substring(start, length), CultureInfo.InvariantCulture);
        }
    }


    // ----------------------------------------------------------------------------
    // ParseFloat
    // ----------------------------------------------------------------------------
    public static float ParseFloat(char[] s, int start, int length) {
        try {
            return ParseFloat2a(s, start, length);
        }
        catch (Exception) {
            return Single.Parse(new string(s).Substring(start, length), CultureInfo.InvariantCulture);
        }
    }

    private static float ParseFloat2a(char[] s, int start, int length) {
        // end is the index of the slice's last character; end1 starts one past it, meaning no
        // decimal point, so every digit counts as whole.
        int end = (length + start - 1);
        int end1 = end + 1;

        // find the decimal point
        for (int i = length - 1 + start; i >= start; i--) {
            char c = s[i];
            if (c == '.') {
                end1 = i;
                break;
            }

            if (c == 'e' || c == 'E') {
                string tmp = new string(s);
                return Single.Parse(tmp.Substring(start, length), CultureInfo.InvariantCulture);
            }
        }

        // dec counts the digits after the point; for "3.25" at start 0, end is 3, end1 is 1 and
        // dec is 2.
        int dec = end - end1;


        bool isNeg;
        if (s[start] == '-') {
            isNeg = true;
            start++;
        }
        else {
            isNeg = false;
        }

        int whole_ret = 0;

        for (int i = start; i < end1; i++) {
            whole_ret = whole_ret * 10 + (s[i] - 48);
        }

        float ret;
        if (dec > 0) {
            // Up to eight fractional digits keep mul within int range at 10^8; "3.25" gives
            // dec_ret 25 and mul 100, so 3 + 0.25.
            if (dec < 9) {
                int dec_ret = 0;
                int mul = 1;

                for (int i = end1 + 1; i <= end; i++) {
                    dec_ret = dec_ret * 10 + (s[i] - 48);

                    mul *= 10;
                }

                ret = whole_ret + ((float) dec_ret / (float) (mul));
            }
            else {
                // dec is greater then the maximum dec. we can store.
                // use the float arithmetic to handle the overflow.
                float dec_ret = 0;
                // Longer fractions weight each digit by a shrinking float power of ten, so no int
                // can overflow.
                float mul = (1.0f / 10.0f);

                for (int i = end1 + 1; i <= end; i++) {
                    dec_ret += (s[i] - 48) * mul;

                    mul *= (1.0f / 10.0f);
                }

                ret = whole_ret + dec_ret;
            }
        }
        else {
            ret = whole_ret;
        }

        // The sign is applied last, after the whole and fractional parts are added as positive
        // values.
        if (isNeg) {
            ret = -ret;
        }

        return ret;
    }
}
