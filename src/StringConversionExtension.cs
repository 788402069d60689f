/*
 * Parses typed hex and other digit strings into byte arrays. It has three parsers: one for data
 * capped at eight bytes, a general one for bases 2, 8 and 16, and one for CAN headers.
 * StringToByteArrayHeader chooses a two-byte or four-byte header from a sign character or the
 * parsed value. It then hands the work to StringToByteArray(string, bool), which returns the
 * header bytes reversed, least significant first. Invalid digits never throw here: GetHexVal turns
 * them into 0, and the base parser stores 0 for a group it cannot convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Extended version of StringConversion. Extension adds methods used for IntervalSender and converts string to byte array of arbitrary length.
    /// </summary>
    public static class StringConversionExtension
    {
        /// <summary>
        /// Assign number of digits (numbers) for given number system
        /// </summary>
        private readonly static Dictionary<int, int> NumberOfDigits = new Dictionary<int, int>()
        {
            {2,8}, 
            {8,3},
            {16,2}
        };

        /// <summary>
        /// Returns byte array represenation of the given string. Extension causes the returned byte array is "up to 8" rather than "8".
        /// If the provided string length is bigger than 8 bytes, 8 bytes are returned representating then input argument. 
        /// string length < 8.   use defined size
        /// string length > 8.   return first 8 bytes
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(this string hex)
        {
            
            if (hex == null)
            {
                throw new System.ArgumentNullException("hex", "Argument 'hex' cannot be null");
            }
            // Spaces are removed before the odd-length check, so "1 23" becomes "123", then
            // "0123", giving {0x01, 0x23}.
            hex = hex.Replace(" ", "");
            int ByteArrayLength = 0;

            if (hex.Length % 2 == 1)
            {
                hex = '0' + hex;
            }

            // At most 16 digits are read from the start; with 20 digits, the last four are
            // ignored.
            if (hex.Length <= 8 * 2)
            {
                ByteArrayLength = hex.Length >> 1;
            }
            else      //stringLength >= maxLength - string length > 8 bytes
            {
                ByteArrayLength = 8;
            }

            byte[] bytes = new byte[ByteArrayLength];

            for (int i = 0; i < ByteArrayLength; i++)
            {
                    bytes[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return bytes;
        }

        /// <summary>
        /// Returns byte array represenation of the given string. 
        /// </summary>
        /// <param name="hex"> Input string</param>
        /// <param name="numberSystem"> Number system</param>
        /// <param name="direction">Input "false" means filling byte's zeroes from the beginning.
        /// Input "true"  means filling byte's zeroes from the end. </param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string hex, int numberSystem, bool direction = false)
        {
            // There is no null check here, so a null string makes Replace throw
            // NullReferenceException.
            hex = hex.Replace(" ", "");
            int numOfDigits;

            if (!NumberOfDigits.TryGetValue(numberSystem, out numOfDigits))
            {
                throw new ArgumentException("The provided number system is not supported by current implementation", "numberSystem");
            }

            int rest;

            if ((rest = hex.Length % numOfDigits) != 0)
            {
                // Take base 16 and "ABC". With direction false, the whole string is padded to
                // "0ABC", giving {0x0A, 0xBC}. With direction true, only the trailing partial
                // group is padded, "AB0C", giving {0xAB, 0x0C}.
                hex = !direction  ? (new string('0', numOfDigits - rest) + hex) :
                                    (hex.Substring(0, hex.Length - rest) + (new string('0', numOfDigits - rest) + hex.Substring(hex.Length - rest, rest))); 
            }

            int byteArrayLength = hex.Length / numOfDigits;
            byte[] data = new byte[byteArrayLength];

            for (int i = 0; i < byteArrayLength; i++)
            {
                try
                {
                    // A group that is outside the byte range or has digits invalid for the base
                    // becomes 0. For example, octal "777" is 511, which overflows, so its byte is
                    // 0.
                    data[i] = Convert.ToByte(hex.Substring(i * numOfDigits, numOfDigits), numberSystem);
                }
                catch
                {
                    data[i] = 0;
                }
            }
            return data;
        }

        /// <summary>
        /// Returns byte array represenation of the given string. This method is used to create hex based header
        /// </summary>
        /// <param name="hex">Input string</param>
        /// <param name="longHeaderSign">Sign marking a long header</param>
        /// <returns></returns>
        public static byte[] StringToByteArrayHeader(this string hex, char longHeaderSign)
        {
            // long header should be described with 4 bytes
            // short header should be described with 2 bytes
            hex = hex.Replace(" ", "");
            // An empty string skips the sign test and falls through to the short path, which
            // returns {0, 0}.
            if (hex != string.Empty)
            {
                // The sign matches in its given case or in upper case, for example 'l' or 'L'. The
                // text after it is always parsed as a four-byte header, whatever its value.
                if ((hex[0] == char.ToUpper(longHeaderSign)) || (hex[0] == longHeaderSign))
                {
                    return StringToByteArray(hex.Remove(0, 1), true);
                }
            }

            if (hex.Length <= 4)
            {
                byte[] forDecision = StringToByteArray(hex, false);
                // The short parse returns the least significant byte first, which BitConverter
                // reads back as the typed value on a little-endian machine. "7FF" gives 2047 and
                // stays two bytes; "800" gives 2048 and is parsed again as four bytes.
                if (BitConverter.ToUInt16(forDecision, 0) < 2048)
                {
                    return forDecision;
                }
                else
                {
                    return StringToByteArray(hex, true);
                }
            }
            else
            {
                // More than four digits cannot fit in two bytes, so they always go to the
                // four-byte form.
                return StringToByteArray(hex, true);
            }
            
        }

        /// <summary>
        /// Returns byte array represenation of the given string.
        /// If the Input value is odd, '0' is added in front for
        /// short Can frame header (byte count equals 2).
        ///   - if input count of bytes < 2, '0' is added to the front of the Byte Array
        ///   - if input count of bytes > 2, '0' is added to the bach of the Byte Array
        /// If the Input value is odd, '0' is added in front for
        /// long Can frame header (byte count equals 4). 
        ///   - if input count of bytes < 4, '0' is added to the front of the Byte Array
        ///   - if input count of bytes > 4, '0' is added to the bach of the Byte Array
        /// </summary>
        /// <param name="hex">Input string</param>
        /// <param name="longCan">Long (extended) header</param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string hex, bool longCan)
        {
            int numberOfBytes = 0; // number of bytes in the header
            if (longCan)
            {
                numberOfBytes = 4;
            }
            else
            {
                numberOfBytes = 2;
            }



            // An odd digit count gets a zero in front when the value is shorter than the header,
            // and at the end otherwise. For a short header, "123" becomes "0123"; a nine-digit
            // long header gets a trailing zero.
            if (hex.Length % 2 == 1)
            {
                if (hex.Length / 2 < numberOfBytes)
                {
                    hex = '0' + hex;
                }
                else
                {
                    hex = hex + '0';
                }
            }

            byte[] bytes = new byte[numberOfBytes];
            int paddingIndex = 0;
            // Right-aligns a short value inside the header; the offset is 0 when the value is too
            // long, and the loop then stops at the header size, dropping the extra trailing bytes.
            // For a long header, "7FF" becomes "07FF" and lands in slots 2 and 3, giving 00 00 07
            // FF before reversal.
            paddingIndex = (numberOfBytes - hex.Length / 2 < 0)? 0 : numberOfBytes - hex.Length / 2;

            int i = 0;
            for (i = 0; i < hex.Length >> 1 && i < numberOfBytes; i++)
            {
                bytes[i + paddingIndex] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            for (int j = 0; j < numberOfBytes - (hex.Length >> 1); j++)
            {
                bytes[j] = 0;
            }

            if (longCan)
            {
                // Keeps only the low five bits of the most significant byte, so a long header fits
                // in 29 bits: "FFFFFFFF" becomes 1F FF FF FF.
                bytes[0] = (byte)(bytes[0] & 31);  //extended CAN frame
            }

            // Reversal puts the least significant byte first: short "123" returns {0x23, 0x01},
            // and long "7FF" returns {0xFF, 0x07, 0x00, 0x00}.
            return bytes.Reverse().ToArray(); //reverse the header
        }

        /// <summary>
        /// Returns decimal value of given hex digit
        /// </summary>
        private static int GetHexVal(char hex)
        {

            int val = hex;
            // Any character that is not a hex digit is replaced by '0', so it counts as 0 instead
            // of throwing.
            val = ((val >= '0') && (val <= '9')) || ((val >= 'a') && (val <= 'f')) || ((val >= 'A') && (val <= 'F')) ? val : '0';
            // ':' follows '9', so digits subtract '0' (48). Upper-case letters subtract '7' (55),
            // making 'A' 10; lower-case letters subtract 'W' (87), making 'a' 10.
            return val - (val < ':' ? '0' : (val < 'a' ? '7' : 'W'));
        }
    }
}
