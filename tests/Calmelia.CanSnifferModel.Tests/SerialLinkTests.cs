/*
 * Checks the serial path between FrameLLCSender, the port and FrameParser against a PCICAN sniffer
 * object set to 250 kbps. Frames go out byte for byte, and the sniffer answers with an acknowledge
 * that carries its speed and version. Bus traffic comes back as CAN frames with a time stamp and a
 * direction. Sending is refused while the sender is silent or the port is disconnected.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Calmelia.CanSnifferModel;
using MPProject.CommunicationClassLibrary;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    public class SerialLinkTests
    {
        /// <summary>
        /// The version bytes the sniffer reports; the acknowledge must carry the same bytes.
        /// </summary>
        private static readonly byte[] Version = { 1, 2, 0x01, 0x2C };

        /// <summary>
        /// A link to a PCICAN stand-in, with the frames the parser finds collected in Answers.
        /// </summary>
        private class AnsweredLink : Link
        {
            public BlockingCollection<FrameLLC> Answers = new BlockingCollection<FrameLLC>();

            public AnsweredLink(string port)
                : base(port, SnifferDeviceTypes.PCICAN, Version, CANSpeed.KBPS250)
            {
                // Parser output goes into a blocking collection, so a test can wait for a frame
                // with a timeout.
                Parser.FramesReceived += (sender, e) => { foreach (var frame in e.Frames) Answers.Add(frame); };
            }
        }

        [Fact]
        public void FramesReachTheSnifferAndItsAcknowledgeComesBack()
        {
            using (var link = new AnsweredLink("COM31"))
            {
                var previewed = new List<FrameLLC>();
                var sent = new List<FrameLLC>();
                link.Sender.PreviewFramesSent += (sender, e) => previewed.AddRange(e.Frames);
                link.Sender.FramesSent += (sender, e) => sent.AddRange(e.Frames);
                var data = new FrameCanData(new byte[] { 1, 2 }, new byte[] { 0x23, 0x01 });
                var request = new FrameConfiguration();
                var batch = new FrameLLC[] { new FrameCanData(new byte[] { 3 }, new byte[] { 0xF1, 0x30, 0xDA, 0x18 }), data };

                Assert.True(link.Sender.Send(data));
                Assert.True(link.Sender.Send(request));
                // A batch goes out in its given order, and the same frame object may appear in it
                // twice.
                Assert.True(link.Sender.Send(batch));

                // The sniffer gets the DataToBeSent bytes of all four frames back to back, with
                // nothing between them.
                var expected = data.DataToBeSent.Concat(request.DataToBeSent).Concat(batch[0].DataToBeSent).Concat(data.DataToBeSent).ToArray();
                Assert.True(Wait.Until(() => link.Sniffer.ReceivedBytes.Length >= expected.Length));
                Assert.Equal(expected, link.Sniffer.ReceivedBytes);
                Assert.Equal(new[] { data, request, batch[0], data }, previewed);
                // PreviewFramesSent and FramesSent see the same frames in the same order.
                Assert.Equal(previewed, sent);
                Assert.True(link.Answers.TryTake(out var answer, 5000));
                var acknowledge = Assert.IsType<FrameCanAcknowledge>(answer);
                Assert.Equal(CANSpeed.KBPS250, acknowledge.DeviceConfiguration.CanSpeed);
                Assert.Equal(Version, acknowledge.VersionId);
            }
        }

        [Fact]
        public void BusTrafficFromTheSnifferArrivesAsCanFrames()
        {
            using (var link = new AnsweredLink("COM32"))
            {
                // The checksum in the last byte covers every byte before it.
                byte[] incoming = { 0x43, 0xA1, 0x01, 0x02, 0xF1, 0x30, 0xDA, 0x98, 0x55, 0 };
                incoming[incoming.Length - 1] = FrameLLC.CountCheckSum(incoming, 0, incoming.Length - 2);

                link.Sniffer.Write(incoming.Concat(new FrameCanData(new byte[] { 7 }, new byte[] { 0xFF, 0x07 }).DataToBeSent).ToArray());

                Assert.True(link.Answers.TryTake(out var first, 5000));
                var frame = Assert.IsType<FrameCanData>(first);
                // The top bit of the last header byte, 0x98, is cleared in Header and shows as
                // FrameSources.In, and bytes 2 and 3 give TimeStamp 0x0102.
                Assert.Equal(new byte[] { 0xF1, 0x30, 0xDA, 0x18 }, frame.Header);
                Assert.Equal(new byte[] { 0x55 }, frame.Data);
                Assert.Equal(0x0102, frame.TimeStamp);
                Assert.Equal(FrameSources.In, frame.FrameSource);
                Assert.True(link.Answers.TryTake(out var second, 5000));
                // A frame taken straight from DataToBeSent has no incoming bit, so it reads as
                // Out.
                Assert.Equal(FrameSources.Out, Assert.IsType<FrameCanData>(second).FrameSource);
            }
        }

        [Fact]
        public void NothingIsSentWhenSilentOrDisconnected()
        {
            using (var link = new AnsweredLink("COM33"))
            {
                var changes = new List<string>();
                link.Sender.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
                var frame = new FrameCanData(new byte[] { 1 }, new byte[] { 1, 0 });

                var previewed = new List<FrameLLC>();
                link.Sender.PreviewFramesSent += (sender, e) => previewed.AddRange(e.Frames);

                // Silent blocks sending: CanSend is false and both Send overloads return false.
                link.Sender.Silent = true;
                Assert.False(link.Sender.CanSend);
                Assert.False(link.Sender.Send(frame));
                Assert.False(link.Sender.Send(new FrameLLC[] { frame }));
                link.Sender.Silent = false;
                Assert.True(link.Sender.CanSend);
                // Disposing the port raises an IsConnected change and also blocks sending.
                link.Communication.Dispose();

                Assert.False(link.Sender.CanSend);
                Assert.False(link.Sender.Send(frame));
                Assert.False(link.Sender.Send(new FrameLLC[] { frame }));
                Assert.Contains("IsConnected", changes);
                // A refused send raises no preview event, and nothing reaches the sniffer.
                Assert.Empty(previewed);
                Assert.Empty(link.Sniffer.Received);
            }
        }

        [Fact]
        public void PortWithNothingBehindItDoesNotOpen()
        {
            using (var communication = new CommonSerialPortCommunication(8000))
            {
                // With nothing behind the port, EstablishCommunication returns false and
                // IsConnected stays false.
                Assert.False(communication.EstablishCommunication("COM39", 1500000));
                Assert.False(communication.IsConnected);
            }
        }
    }
}
