/*
 * Checks the conversions between text and bytes in StringConversion and its string extensions in
 * both directions, covering odd-length padding, digit width per base, CAN header sizing and the
 * eight-byte data limit.
 */
using Calmelia.CanSnifferModel;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    public class StringConversionTests
    {
        [Fact]
        public void HexTextAndBytesConvertBothWays()
        {
            // Odd-length text gets a leading zero digit, so "ABC" reads as 0A BC.
            Assert.Equal(new byte[] { 0x0A, 0xBC }, StringConversion.StringToByteArray("ABC"));
            Assert.Equal("0a ff", StringConversion.ByteArrayToString(new byte[] { 0x0A, 0xFF }, " ", 16));
            // Header bytes come out low byte first, so 0x123 gives 23 01.
            Assert.Equal(new byte[] { 0x23, 0x01 }, "123".StringToByteArrayHeader('l'));
            Assert.Equal(new byte[] { 1, 2 }, "01 02".StringToByteArray());
        }

        [Fact]
        public void BytesAreWrittenInFixedWidthPerBase()
        {
            // Each byte takes a fixed count of digits: eight in binary and three in octal.
            Assert.Equal("00000101|377", StringConversion.ByteArrayToString(new byte[] { 5 }, 2) + "|" + StringConversion.ByteArrayToString(new byte[] { 255 }, 8));
            Assert.Equal(string.Empty, StringConversion.ByteArrayToString(new byte[0], "-", 16));
            Assert.Throws<System.ArgumentException>(() => StringConversion.ByteArrayToString(new byte[] { 1 }, 10));
            Assert.Throws<System.FormatException>(() => StringConversion.StringToByteArray("G1"));
        }

        [Fact]
        public void HeaderTextPicksShortOrLongHeader()
        {
            Assert.Equal(new byte[] { 0xFF, 0x07 }, "7FF".StringToByteArrayHeader('l'));
            // 0x800 is above 0x7FF, so a four-byte header is produced, while 7FF still fits two
            // bytes.
            Assert.Equal(new byte[] { 0x00, 0x08, 0x00, 0x00 }, "800".StringToByteArrayHeader('l'));
            // An L prefix forces the four-byte form.
            Assert.Equal(new byte[] { 0xFF, 0x07, 0x00, 0x00 }, "L7FF".StringToByteArrayHeader('l'));
            Assert.Equal(new byte[] { 0xF1, 0x30, 0xDA, 0x18 }, "18 da 30 f1".StringToByteArrayHeader('l'));
            // The top three bits are dropped, so FFFFFFFF gives 1FFFFFFF.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0x1F }, "FFFFFFFF".StringToByteArrayHeader('l'));
            Assert.Equal(new byte[] { 0, 0 }, "".StringToByteArrayHeader('l'));
        }

        [Fact]
        public void DataTextIsCutToEightBytesAndBadDigitsReadAsZero()
        {
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, "01020304050607080910".StringToByteArray());
            Assert.Equal(new byte[] { 0xA0, 0x00 }, "axzz".StringToByteArray());
            // With the third argument true, the padding zero goes at the end instead.
            Assert.Equal(new byte[] { 0xAB, 0x0C }, StringConversionExtension.StringToByteArray("ABC", 16, true));
            Assert.Equal(new byte[] { 0x0A, 0xBC }, StringConversionExtension.StringToByteArray("ABC", 16));
            // Octal 777 is 511, which does not fit a byte, and it comes out as 0x00.
            Assert.Equal(new byte[] { 0x00, 0x05 }, StringConversionExtension.StringToByteArray("777 005", 8));
        }
    }
}
