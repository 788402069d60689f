/*
 * Narrows the header match so the frame's data bytes must also equal the expected data exactly,
 * length included.
 */
using System.Linq;
using MPProject.CommunicationClassLibrary;
using System;

namespace Calmelia.CanSnifferModel
{
    public class ReceiveHeaderAndDataCommand : ReceiveHeaderCommand
    {
        public byte[] Data { get { return data.ToArray(); } }

        private byte[] data;

        public ReceiveHeaderAndDataCommand(byte[] header, byte[] data, FrameParser<FrameLLC> frameParser,
            ITimeManagerForCommand timeManagerForCommand, int interval, IScriptRunner scriptRunner)
                : base(header, frameParser, timeManagerForCommand, interval, scriptRunner)
        {
            this.data = data;
        }

        protected override bool Compare(FrameLLC frame)
        {
            // The base check runs first and fails for anything but FrameCanData, so the cast here
            // always yields a frame when the data is compared.
            return base.Compare(frame) && this.data.SequenceEqual((frame as FrameCanData).Data);
        }

        public override string ToString()
        {
            return base.ToString() + " " + StringConversion.ByteArrayToString(data, 16);
        }
    }
}
