/*
 * Turns values into code page 437 bytes for the fixed-width header fields and the variable-length
 * tagged fields of the data files, and checks text against a set of permitted bytes. Fixed-width
 * fields are space-padded or zero-filled to a given width, while tagged numbers are written as
 * plain digit strings with an implied decimal point.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Torvarix.Crm.DatevInterface
{
    internal class Utility
    {
        private static readonly byte[] AllowedChars = {0x15, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x29, 0x2a, 0x2b, 0x2c, 0x2d, 0x2e, 0x2f, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x3b, 0x3c, 0x3d, 0x3e, 0x3f, 0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x4b, 0x4c, 0x4d, 0x4e, 0x4f, 0x50, 0x51, 0x52, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x5f, 0x60, 0x61, 0x62, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x6b, 0x6c, 0x6d, 0x6e, 0x6f, 0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x81, 0x84, 0x8e, 0x94, 0x99, 0x9a, 0xe1, 0xfa, 0xfe};

        /// <summary>
        /// Fills the buffer with spaces first, so shorter values stay space-padded; an empty value
        /// gives all spaces, and a value longer than the buffer makes CopyTo throw.
        /// </summary>
        public static byte[] PadString(string value, int length)
        {
            var buffer = new byte[length];
            for (int i = 0; i < length; i++)
            {
                buffer[i] = 0x20;
            }

            Encoding.GetEncoding(437).GetBytes(value).CopyTo(buffer, 0);
            return buffer;
        }
        /// <summary>
        /// Builds a format of that many zeros, e.g. 7 with length 3 gives "007"; each digit
        /// character is cast directly to its byte.
        /// </summary>
        public static byte[] PadInteger(int value, int length)
        {
            string formatString = string.Empty;
            for (int i = 0; i < length; i++)
            {
                formatString += "0";
            }
            return value.ToString(formatString).ToCharArray().Select(item => (byte) item).ToArray();
        }
        /// <summary>
        /// Drops the sign and truncates to an integer count of the smallest unit, e.g. 12.345 at
        /// precision 2 gives "1234"; callers write the sign separately, and a scaled value beyond
        /// int range makes the cast throw an OverflowException.
        /// </summary>
        public static byte[] ConvertDecimal(decimal value, int precission)
        {
            return ConvertString(((int)Math.Floor(Math.Abs(value) * (decimal)Math.Pow(10, precission))).ToString(CultureInfo.InvariantCulture));
        }

        public static byte[] ConvertString(string value)
        {
            return Encoding.GetEncoding(437).GetBytes(value);
        }

        /// <summary>
        /// True when the text has no non-digit character, so an empty string also counts as a
        /// number.
        /// </summary>
        public static bool IsNumber(string text)
        {
            var r = new Regex("[^\\d]");
            return !r.IsMatch(text);
        }
        public static bool CheckString(string text)
        {
            // Every character is checked as its code page 437 byte against AllowedChars.
            var nonAllowed = Encoding.GetEncoding(437).GetBytes(text)
                .Where(item => !AllowedChars.Contains(item));

            return !nonAllowed.Any();
        }

    }
}
