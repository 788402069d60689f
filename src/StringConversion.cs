/*
 * Converts hex text to byte arrays, and formats bytes as binary, octal or hex digit strings with
 * an optional separator. Both directions work on whole bytes with fixed-width digit groups.
 * Invalid arguments raise exceptions instead of being corrected.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    ///  Converts strings to byte arrays and vice versa
    /// </summary>
    public static class StringConversion
    {
        /// <summary>
        /// Returns byte array represenation of the given string
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string hex)
        {
            if (hex == null)
            {
                throw new System.ArgumentNullException("hex", "Argument 'hex' cannot be null");
            }

            // An odd digit count is fixed with a leading zero, so "ABC" is read as 0A BC, and an
            // empty string gives an empty array. Characters are not filtered, so a pair such as
            // "G1" makes Convert.ToByte throw FormatException.
            if (hex.Length % 2 == 1)
            {
                hex = "0" + hex;
            }

            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;

        }

        /// <summary>
        /// Assign number of digits for given number system
        /// </summary>
        private  readonly static Dictionary<int, int> NumberOfDigits = new Dictionary<int, int>()
        {
            {2,8}, 
            {8,3},
            {16,2}
        };

        /// <summary>
        /// Returns string represenation of the given byte array
        /// </summary>
        /// <param name="data">Byte array</param>
        /// <param name="numberSystem">Number system used while assembling the string, possible values: 2,8,16</param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] data, int numberSystem = 16)
        {
            // Delegates with an empty separator, so the bytes run together: {0x0A, 0xFF} gives
            // "0aff".
            return ByteArrayToString(data, string.Empty, numberSystem);
        }

        /// <summary>
        /// Returns string represenation of the given byte array
        /// </summary>
        /// <param name="data"> Byte array</param>
        /// <param name="divideSign">Character used to divide single bytes</param>
        /// <param name="numberSystem">Number system used while assembling the string, possible values: 2,8,16</param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] data, string divideSign, int numberSystem = 16)
        {
            string hexString = string.Empty;

            if (data == null)
            {
                throw new System.ArgumentNullException("data", "Argument 'data' cannot be null.");
            }

            if (divideSign == null)
            {
                throw new System.ArgumentNullException("divideSign", "Argument 'divideSign' cannot be null.");
            }

            int digits;

            // Digits per byte are the width of 255 in each base: 8 in binary, 3 in octal and 2 in
            // hex. Any other base is rejected here.
            if (!NumberOfDigits.TryGetValue(numberSystem, out digits))
            {
                throw new ArgumentException("The provided number system is not supported by current implementation", "numberSystem");
            }


            for (int i = 0; i < data.Length; i++)
            {
                // Convert.ToString drops leading zeros and writes hex in lower case, so padding
                // restores the fixed width: 5 in binary becomes "00000101". The separator goes
                // only between bytes, and an empty array returns an empty string.
                hexString += Convert.ToString(data[i], numberSystem).PadLeft(digits, '0');
                if (i < data.Length - 1)
                {
                    hexString += divideSign;
                }
            }

            return hexString;
        }
    }

}
