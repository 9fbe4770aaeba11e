/*
 * Converts strings, integers and decimals into code page 437 byte arrays for fixed-width export
 * fields, and validates text against a whitelist of encoded byte values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    class Utility
    {
        /// <summary>
        /// CheckString compares each code page 437 encoded byte of the text against this table.
        /// </summary>
        static readonly byte[] AllowedChars = { 0x15, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x29, 0x2a, 0x2b, 0x2c, 0x2d, 0x2e, 0x2f, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x3b, 0x3c, 0x3d, 0x3e, 0x3f, 0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x4b, 0x4c, 0x4d, 0x4e, 0x4f, 0x50, 0x51, 0x52, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x5f, 0x60, 0x61, 0x62, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x6b, 0x6c, 0x6d, 0x6e, 0x6f, 0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x81, 0x84, 0x8e, 0x94, 0x99, 0x9a, 0xe1, 0xfa, 0xfe };

        /// <summary>
        /// The result is space-filled to length and then overwritten from index 0, so shorter
        /// values end in spaces; a value encoding to more than length bytes makes CopyTo throw.
        /// </summary>
        public static byte[] PadString(string value, int length)
        {
            var returnValue = new byte[length];
            for (int i = 0; i < length; i++)
            {
                returnValue[i] = 0x20;
            }

            Encoding.GetEncoding(437).GetBytes(value).CopyTo(returnValue, 0);

            return returnValue;
        }

        public static byte[] PadInteger(int value, int length)
        {
            var padding = string.Empty;
            for (int i = 0; i < length; i++)
            {
                padding += "0";
            }

            // Length 3 gives format "000": 7 becomes "007". Longer numbers are not cut (12345
            // stays "12345"), and negatives keep a leading '-'.
            return value.ToString(padding).ToCharArray().Select(item => (byte)item).ToArray();
        }

        public static byte[] ConvertDecimal(decimal value, int precission)
        {
            // The sign is dropped and extra digits are floored: -12.345 with precission 2 gives
            // 1234.5, floored to "1234". Results beyond int range throw OverflowException.
            return ConvertString(
                ((int)(Math.Floor(Math.Abs(value) * (decimal)Math.Pow(10, precission)))).ToString(CultureInfo.InvariantCulture)
            );
        }

        public static byte[] ConvertString(string value)
        {
            return Encoding.GetEncoding(437).GetBytes(value);
        }

        public static bool IsNumber(string text)
        {
            // An empty string counts as a number.
            return !new Regex(@"[^\d]").IsMatch(text);
        }

        public static bool CheckString(string text)
        {
            return !Encoding.GetEncoding(437).GetBytes(text)
                .Where(item => !AllowedChars.Contains(item)).Any();
        }
    }
}
