using System;
using System.Collections.Generic;
using System.Linq;
using Calmelia.CanSnifferModel;
using MPProject.CommunicationClassLibrary;
using StandIns;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    /// <summary>
    /// A sniffer stand-in and the library's connection to it, joined as a caller joins them: the
    /// parser reads the port and the sender writes to it.
    /// </summary>
    internal class Link : IDisposable
    {
        public SnifferStandIn Sniffer;
        public CommonSerialPortCommunication Communication = new CommonSerialPortCommunication(8000);
        public FrameParser<FrameLLC> Parser = new FrameParser<FrameLLC>(new CanFrameFactory());
        public FrameLLCSender Sender;

        public Link(string port, SnifferDeviceTypes type, byte[] version, CANSpeed canSpeed = CANSpeed.KBPS500)
        {
            Sniffer = new SnifferStandIn(port, type, version, canSpeed);
            Assert.True(Communication.EstablishCommunication(port, 1000000));
            Communication.BytesReceivedDeliverer.BytesTransfered += Parser.GetBytes;
            Sender = new FrameLLCSender(Communication);
        }

        /// <summary>
        /// The frames the sniffer got, in order.
        /// </summary>
        public List<byte[]> Received
        {
            get { return Sniffer.Received.Select(x => x.Bytes).ToList(); }
        }

        public virtual void Dispose()
        {
            Communication.Dispose();
            Sniffer.Dispose();
        }
    }

    internal static class Bytes
    {
        /// <summary>
        /// The bytes followed by their checksum.
        /// </summary>
        public static byte[] WithCheckSum(params byte[] bytes)
        {
            return bytes.Concat(new[] { FrameLLC.CountCheckSum(bytes, 0, bytes.Length - 1) }).ToArray();
        }
    }
}
