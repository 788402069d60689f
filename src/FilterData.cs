/*
 * Builds and runs frame filters. A factory turns the user's filter text into a comparer whose
 * Compare tests one frame's header or data bytes. Plain hexadecimal text without masks becomes an
 * exact byte comparison. Text with mask characters, or ending with the binary mark, becomes a
 * regular expression matched against the bytes written out in hexadecimal or binary.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Calmelia.CanSnifferModel
{
    #region Implementations of specific versions of the class IComparer

    /// <summary>
    /// Matches only when the stored bytes and the given bytes have the same length and are equal in
    /// every position.
    /// </summary>
    public class StandardComparer : IComparer
    {
        private byte[] data;

        public StandardComparer(byte[] data)
        {
            this.data = data;
        }

        #region IComparer Members

        public bool Compare(byte[] data)
        {
            return this.data.SequenceEqual(data);
        }

        #endregion
    }

    public class SophiscticatedHeaderComparer : IComparer
    {
        private Regex regex;
        private NumberSystems numberSystem;
        private bool headerType;

        public SophiscticatedHeaderComparer(Regex regex, NumberSystems numberSystem, bool headerType)
        {
            this.regex = regex;
            this.numberSystem = numberSystem;
            this.headerType = headerType;
        }

        #region IComparer Members

        public bool Compare(byte[] data)
        {
            // When headerType is true, only 4-byte headers are accepted; when false, only 2-byte
            // ones. Any other length fails without running the regex.
            if ((headerType && data.Length == 4) || (!headerType && data.Length == 2))
            {
                if (numberSystem == NumberSystems.Hexadecimal)
                    return regex.IsMatch(StringConversion.ByteArrayToString(data.Reverse().ToArray(), 16));
                else
                    return regex.IsMatch(StringConversion.ByteArrayToString(data.Reverse().ToArray(), 2));
            }

            return false;
        }

        #endregion
    }

    public class SophisticatedDataComparer : IComparer
    {
        private Regex regex;
        private NumberSystems numberSystem;

        public SophisticatedDataComparer(Regex regex, NumberSystems numberSystem)
        {
            this.regex = regex;
            this.numberSystem = numberSystem;
        }

        #region IComparer Members

        /// <summary>
        /// Unlike the header comparer, this checks no length and keeps the bytes in their given
        /// order.
        /// </summary>
        public bool Compare(byte[] data)
        {
            return regex.IsMatch(
                StringConversion.ByteArrayToString(data, numberSystem == NumberSystems.Hexadecimal ? 16 : 2));
        }

        #endregion
    }
    #endregion

    #region Factories creating specific versions of the class IComparer

    public class StandardComparerFactory : IComparerFactory
    {
        protected char longHeaderSign;
        protected char upperLongHeaderSign;
        
        public StandardComparerFactory(char longHeaderSign)
        {
            this.longHeaderSign = longHeaderSign;
            this.upperLongHeaderSign = Char.ToUpper(this.longHeaderSign);
        }

        public virtual IComparer CreateComparer(string filterForm, params object[] additionalInfo)
        {
            // Null filter text becomes an empty string before conversion, and the long header mark
            // is passed on to the conversion.
            return new StandardComparer((filterForm ?? "").StringToByteArrayHeader(longHeaderSign));
        }
    }

    public class SophisticatedHeaderComparerFactory : StandardComparerFactory
    {
        private String digitMask;
        private String chainOfDigitMask;
        private char binarySign;

        public SophisticatedHeaderComparerFactory(String digitMask, String chainOfDigitMask, char binarySign, char longHeaderSign)
            : base (longHeaderSign)
        {
            this.digitMask = digitMask;
            this.chainOfDigitMask = chainOfDigitMask;
            this.binarySign = binarySign;
        }

        public override IComparer CreateComparer(string filterForm, params object[] additionalInfo)
        {
            int length;            
            bool headerType = false;
            // Spaces are removed first, so "1 2%" and "12%" give the same pattern.
            filterForm = (filterForm ?? "").Replace(" ", "");
            // A trailing binary mark selects binary digits and is then cut off. Any other text is
            // treated as hexadecimal.
            NumberSystems numberSystem = filterForm.Any() && filterForm.Last() == binarySign ? NumberSystems.Binary : NumberSystems.Hexadecimal;

            if (numberSystem == NumberSystems.Binary)
                filterForm = filterForm.Remove(filterForm.Length - 1);

            // Hexadecimal text with no mask falls back to the exact byte comparer, so only masked
            // or binary filters use a regex.
            if (numberSystem != NumberSystems.Binary &&
                !filterForm.Contains(this.digitMask) &&
                !filterForm.Contains(this.chainOfDigitMask))
                return base.CreateComparer(filterForm, new object[0]);

            // A filter counts as a long (4-byte) header when any of these holds: it starts with
            // the long mark in either case; it has more digits than a short header holds; in
            // hexadecimal it is 4 characters with a non-'0' first or an 8–F second character; or
            // in hexadecimal it is 3 characters with an 8–F first. The last two cases are patterns
            // at 0x800 or above, so "8%%" is long and "7%%" is short.
            if (filterForm.Any()
                && (filterForm[0] == this.longHeaderSign
                    || filterForm[0] == this.upperLongHeaderSign
                    || filterForm.Length > 2 * (numberSystem == NumberSystems.Binary ? 8 : 2)
                    || (numberSystem != NumberSystems.Binary && filterForm.Length == 4 && (filterForm[0] != '0' || filterForm[1] >= '8' && filterForm[1] <= '9' || filterForm.ToUpper()[1] >= 'A' && filterForm.ToUpper()[1] <= 'F'))
                    || (numberSystem != NumberSystems.Binary && filterForm.Length == 3 && (filterForm[0] >= '8' && filterForm[0] <= '9' || filterForm.ToUpper()[0] >= 'A' && filterForm.ToUpper()[0] <= 'F'))))
            {
                headerType = true;
                // Long headers expect 32 binary or 8 hexadecimal digits, and short ones 16 or 4.
                length = 4 * (numberSystem == NumberSystems.Binary ? 8 : 2);
                if (filterForm[0] == this.longHeaderSign || filterForm[0] == this.upperLongHeaderSign)
                    filterForm = filterForm.Substring(1);
            }
            else
            {
                length = 2 * (numberSystem == NumberSystems.Binary ? 8 : 2);
            }

            // With a chain mask the digit count is open, so the pattern is not padded to full
            // width. Instead it gets a fixed zero prefix: 3 or 5 zeros in binary, and in
            // hexadecimal a single zero only for short patterns under four characters.
            if (filterForm.Contains(chainOfDigitMask))
            {
                if (numberSystem == NumberSystems.Binary)
                    filterForm = headerType ? "000" + filterForm : "00000" + filterForm;
                else
                {
                    if (!headerType && filterForm.Length < 4)
                        filterForm = '0' + filterForm;
                }
            }
            else if (filterForm.Length < length)
                filterForm = new String('0', length - filterForm.Length) + filterForm;

            // The chain mask becomes \w* and the digit mask becomes \w, inside word boundaries, so
            // "001%" becomes \b001\w\b. IgnoreCase lets hexadecimal letters match in either case.
            filterForm = @"\b" + filterForm.Replace(chainOfDigitMask, @"\w*").Replace(digitMask, @"\w") + @"\b";

            return new SophiscticatedHeaderComparer(new Regex(filterForm, RegexOptions.IgnoreCase), numberSystem, headerType);
        }
    }

    #endregion
}
