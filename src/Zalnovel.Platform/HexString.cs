/*
 * Hex helpers: parse a 0x-prefixed integer, turn a hex string into bytes, and check for an
 * even-length run of hex digits.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Zalnovel.Platform
{
    public static class HexString
    {
        public static bool TryConvertToInt(string s, out int value)
        {
            value = 0;
            // The prefix is case-insensitive and value is 0 on failure. 0x1F gives 31, and
            // 0xFFFFFFFF gives -1.
            return s != null && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                   int.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        public static byte[] ToByteArray(string hex)
        {
            // Two digits make one byte, so "A0FF" gives {0xA0, 0xFF}; an odd trailing digit is
            // ignored.
            var result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return result;
        }

        public static bool IsHexString(string s)
        {
            return !string.IsNullOrEmpty(s) && s.Length % 2 == 0 && s.All(Uri.IsHexDigit);
        }
    }
}
