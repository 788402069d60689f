/*
 * Checks the CAN sniffer's byte coding in both directions. Frames built by the library are turned
 * into bytes with DataToBeSent, and byte streams, some written by hand with Bytes.WithCheckSum,
 * are fed through a FrameParser to see which frame types and field values come back. Every parsing
 * test goes through the Parse helper, and the last test pins the exact bytes each outgoing frame
 * type produces.
 */
using System.Collections.Generic;
using System.Linq;
using Calmelia.CanSnifferModel;
using MPProject.CommunicationClassLibrary;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    public class FrameCodingTests
    {
        /// <summary>
        /// Feeds the chunks to one parser in turn, so a frame cut between chunks has to be joined
        /// from the parser's buffer. The list is returned as soon as the last GetBytes call ends,
        /// so the tests rely on FramesReceived being raised inside GetBytes.
        /// </summary>
        private static List<FrameLLC> Parse(params byte[][] chunks)
        {
            var parser = new FrameParser<FrameLLC>(new CanFrameFactory());
            var frames = new List<FrameLLC>();
            parser.FramesReceived += (sender, e) => frames.AddRange(e.Frames);
            foreach (var chunk in chunks)
                parser.GetBytes(null, new BytesTransferedEventArgs(chunk));
            return frames;
        }

        [Fact]
        public void StreamOfTheLibrarysOwnFramesDecodesBackIntoThem()
        {
            // The four frames go in as one array, so the parser must find where each one ends. The
            // first data frame has a two-byte header and the remote one a four-byte header.
            // FrameCanData takes the data before the header.
            var stream = new FrameCanData(new byte[] { 1, 2, 3 }, new byte[] { 0x23, 0x01 }).DataToBeSent
                .Concat(new FrameCanData(new byte[0], new byte[] { 0xF1, 0x30, 0xDA, 0x18 }, true).DataToBeSent)
                .Concat(new FrameConfiguration(CANSpeed.KBPS250, true, false, true, true).DataToBeSent)
                .Concat(new FrameCanAcknowledge(CANSpeed.KBPS500, new byte[] { 1, 2, 0x01, 0x2C }, SnifferDeviceTypes.PCICAN).DataToBeSent)
                .ToArray();

            var frames = Parse(stream);

            Assert.Equal(4, frames.Count);
            var data = Assert.IsType<FrameCanData>(frames[0]);
            Assert.Equal(new byte[] { 0x23, 0x01 }, data.Header);
            Assert.Equal(new byte[] { 1, 2, 3 }, data.Data);
            // This frame was built here for sending, and its header bytes carry no direction bit,
            // so it reads back as outgoing.
            Assert.Equal(FrameSources.Out, data.FrameSource);
            Assert.False(data.Remote);
            var remote = Assert.IsType<FrameCanData>(frames[1]);
            Assert.Equal(new byte[] { 0xF1, 0x30, 0xDA, 0x18 }, remote.Header);
            Assert.True(remote.Remote);
            var configuration = Assert.IsType<FrameConfiguration>(frames[2]).Deviceconfiguration;
            Assert.Equal(CANSpeed.KBPS250, configuration.CanSpeed);
            Assert.True(configuration.TimeValidity);
            Assert.False(configuration.SentReturning);
            Assert.True(configuration.Silent);
            // The acknowledge is decoded even though its bytes end without a checksum, as the last
            // test shows.
            var acknowledge = Assert.IsType<FrameCanAcknowledge>(frames[3]);
            Assert.Equal(SnifferDeviceTypes.PCICAN, acknowledge.DeviceType);
            Assert.Equal(CANSpeed.KBPS500, acknowledge.DeviceConfiguration.CanSpeed);
            Assert.Equal(new byte[] { 1, 2, 0x01, 0x2C }, acknowledge.VersionId);
        }

        [Fact]
        public void WrongCheckSumDropsOnlyThatFrame()
        {
            var good = new FrameCanData(new byte[] { 0xAA }, new byte[] { 0xFF, 0x07 }).DataToBeSent;
            // Clone gives a separate array, so changing the copy leaves the good frame as it was.
            // Adding one to the last byte spoils the checksum; a byte of 0xFF would wrap to 0x00
            // and still differ.
            var bad = (byte[])good.Clone();
            bad[bad.Length - 1]++;

            // The bad copy comes first, so the good frame is found only if the parser recovers
            // after discarding a failed frame.
            var frames = Parse(bad.Concat(good).ToArray());

            Assert.Equal(new byte[] { 0xAA }, Assert.IsType<FrameCanData>(Assert.Single(frames)).Data);
        }

        [Fact]
        public void FrameSplitAcrossCallsIsJoined()
        {
            var bytes = new FrameCanData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new byte[] { 0x34, 0x12, 0, 0 }).DataToBeSent;

            // Each byte arrives in its own call, so the frame is complete only at the last call.
            var frames = Parse(bytes.Select(x => new[] { x }).ToArray());

            var frame = Assert.IsType<FrameCanData>(Assert.Single(frames));
            Assert.Equal(new byte[] { 0x34, 0x12, 0, 0 }, frame.Header);
            Assert.Equal(8, frame.Data.Length);
        }

        [Fact]
        public void TimeStampAndDirectionBitAreRead()
        {
            // Flag: long header, time stamp, two data bytes; stamp 0x1234; the top bit of the last
            // header byte marks an incoming frame, and a 0x63 lead a configuration response.
            var frames = Parse(Bytes.WithCheckSum(0x43, 0xA2, 0x12, 0x34, 0xF1, 0x30, 0xDA, 0x98, 0x11, 0x22),
                Bytes.WithCheckSum(0x63, 0x01, 0x23, 0x81, 0x55));

            var stamped = Assert.IsType<FrameCanData>(frames[0]);
            Assert.True(stamped.TimeValid);
            // The stamp bytes 0x12, 0x34 come out as 0x1234, high byte first. The header is stored
            // low byte first, and its last byte 0x98 loses its top bit and becomes 0x18.
            Assert.Equal(0x1234, stamped.TimeStamp);
            Assert.Equal(FrameSources.In, stamped.FrameSource);
            Assert.Equal(new byte[] { 0xF1, 0x30, 0xDA, 0x18 }, stamped.Header);
            Assert.Equal(new byte[] { 0x11, 0x22 }, stamped.Data);
            Assert.False(stamped.ConfigurationResponse);
            // The 0x63 frame has no stamp. Its header byte 0x81 still sets the direction bit, so
            // it reads as incoming.
            var response = Assert.IsType<FrameCanData>(frames[1]);
            Assert.False(response.TimeValid);
            Assert.Equal(FrameSources.In, response.FrameSource);
            Assert.True(response.ConfigurationResponse);
        }

        [Fact]
        public void AcknowledgesOfEachDeviceTypeAreRead()
        {
            // The first acknowledge comes from the library's encoder and the other two are written
            // by hand. The third has only four bytes after its first four and is read as a serial
            // number, not as a device acknowledge.
            var frames = Parse(new FrameCanAcknowledge(CANSpeed.KBPS1000, new byte[] { (byte)'a', (byte)'b', (byte)'c' }, SnifferDeviceTypes.SOLROVEL960).DataToBeSent,
                Bytes.WithCheckSum(0x63, 0x45, 0x08, 0x00, (byte)CANSpeed.KBPS125, 0x05, 3, 1, 7),
                Bytes.WithCheckSum(0x63, 0x44, 0x18, 0x00, 0x01, 0xAB, 0x00, 0xFF));

            var solrovel960 = Assert.IsType<FrameCanAcknowledge>(frames[0]);
            Assert.Equal(SnifferDeviceTypes.SOLROVEL960, solrovel960.DeviceType);
            Assert.Equal(CANSpeed.KBPS1000, solrovel960.DeviceConfiguration.CanSpeed);
            // The version bytes are the letters a, b and c, and the device spec turns them back
            // into text.
            Assert.Equal("abc", new SOLROVEL960DeviceSpec("COM1", 1000000, solrovel960.VersionId, "").VersionDescription);
            var amended = Assert.IsType<FrameCanAcknowledge>(frames[1]);
            Assert.Equal(SnifferDeviceTypes.SOLROVEL965, amended.DeviceType);
            Assert.Equal(CANSpeed.KBPS125, amended.DeviceConfiguration.CanSpeed);
            Assert.True(amended.DeviceConfiguration.TimeValidity);
            Assert.False(amended.DeviceConfiguration.SentReturning);
            Assert.True(amended.DeviceConfiguration.Silent);
            Assert.Equal(new byte[] { 3, 1, 7 }, amended.VersionId);
            // The serial bytes 01, AB, 00, FF are written as two hex digits each, in their order,
            // with leading zeros kept.
            Assert.Equal("01AB00FF", Assert.IsType<FrameCanSerialNumberAcknowledge>(frames[2]).SerialNumberText);
        }

        [Fact]
        public void ScriptConfigurationsAreRead()
        {
            var frames = Parse(Bytes.WithCheckSum(0x63, 0x44, 0x39, 0x03, 0xE8, 0x03, 0x00, 0x00),
                Bytes.WithCheckSum(0x63, 0x40, 0x29, 0x02),
                Bytes.WithCheckSum(0x63, 0x40, 0x1A, 0x61),
                Bytes.WithCheckSum(0x63, 0x40, 0x2A, 0x6B),
                Bytes.WithCheckSum(0x63, 0x40, 0x29, 0x02));

            var interval = Assert.IsType<FrameIntervalScriptConfiguration>(frames[0]);
            Assert.Equal(3, interval.ScriptNumber);
            Assert.True(interval.ScriptSetting);
            Assert.True(interval.ScriptStart);
            // The interval bytes E8 03 00 00 are read low byte first: 0x03E8 = 1000.
            Assert.Equal(1000u, interval.Interval);
            var withoutSettings = Assert.IsType<FrameIntervalScriptConfiguration>(frames[1]);
            Assert.Equal(2, withoutSettings.ScriptNumber);
            Assert.False(withoutSettings.ScriptSetting);
            Assert.True(withoutSettings.ScriptStart);
            var response = Assert.IsType<FrameResponseScriptConfiguration>(frames[2]);
            Assert.Equal(1, response.ScriptNumber);
            Assert.True(response.ScriptSetting && response.HeaderResponse && response.DataResponse);
            Assert.False(response.ScriptStart || response.RemoteResponse || response.DataMask);
            // A flags byte equal to the acknowledge's second marker byte still gives a script.
            var started = Assert.IsType<FrameResponseScriptConfiguration>(frames[3]);
            Assert.Equal(2, started.ScriptNumber);
            Assert.True(started.ScriptStart && started.HeaderResponse);
            // The fifth frame repeats the second byte for byte, and both are kept.
            Assert.Equal(5, frames.Count);
        }

        [Fact]
        public void FramesForTheDeviceHaveTheirLayout()
        {
            // Each checksum is the low byte of the sum of the bytes before it: 0x43 + 0x40 + 0x08
            // = 0x8B. For the bootloader, 0x43 + 0x40 + 0xFF = 0x182, which is kept as 0x82.
            Assert.Equal(new byte[] { 0x43, 0x40, 0x08, 0x00, 0x8B }, new FrameConfiguration().DataToBeSent);
            Assert.Equal(new byte[] { 0x43, 0x40, 0x18, 0x00, 0x9B }, new FrameConfiguration(true).DataToBeSent);
            Assert.Equal(Bytes.WithCheckSum(0x43, 0x42, 0x00, 0x01, 0x05, 0x06), new FrameConfiguration(CANSpeed.KBPS500, false, true, true, true).DataToBeSent);
            Assert.Equal(new byte[] { 0x43, 0x40, 0xFF, 0x00, 0x82 }, new FrameBootloader().DataToBeSent);
            Assert.Equal(Bytes.WithCheckSum(0x43, 0x40, 0x59, 0x00), new FrameScriptConfiguration(CommandTypes.IntervalSending, 5).DataToBeSent);
            Assert.Equal(Bytes.WithCheckSum(0x43, 0x40, 0x21, 0x00), new FrameScriptConfiguration(new byte[0], CommandTypes.IntervalSending, 2, false, false).DataToBeSent);
            // Built here, the interval frame's flags byte is 0x31. The one parsed above came in as
            // 0x39 under a 0x63 lead, and both carry script 3 and interval 1000.
            Assert.Equal(Bytes.WithCheckSum(0x43, 0x44, 0x31, 0x03, 0xE8, 0x03, 0x00, 0x00), new FrameIntervalScriptConfiguration(3, true, true, 1000).DataToBeSent);
            Assert.Equal(Bytes.WithCheckSum(0x43, 0x40, 0x12, 0xB1), new FrameResponseScriptConfiguration(1, true, false, false, true, true, true).DataToBeSent);
            // A remote frame carries no data, so the 9 given as data is not in the bytes.
            Assert.Equal(Bytes.WithCheckSum(0x43, 0x10, 0x23, 0x01), new FrameCanData(new byte[] { 9 }, new byte[] { 0x23, 0x01 }, true).DataToBeSent);
            // Only the first four version bytes are sent, so the 5 is cut. The acknowledge ends
            // without a checksum byte.
            Assert.Equal(new byte[] { 0x63, 0x45, 0x6F, 0x6B, 1, 2, 3, 4 }, new FrameCanAcknowledge(CANSpeed.KBPS500, new byte[] { 1, 2, 3, 4, 5 }, SnifferDeviceTypes.PCICAN).DataToBeSent);
        }
    }
}
