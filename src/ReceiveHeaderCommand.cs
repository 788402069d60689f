/*
 * Accepts a frame only when it is an incoming CAN data frame whose header bytes equal the expected
 * header in the same order. Data bytes are ignored.
 */
using System.Linq;
using MPProject.CommunicationClassLibrary;
using System;

namespace Calmelia.CanSnifferModel
{
    public class ReceiveHeaderCommand : ReceiveCommand
    {
        /// <summary>
        /// Returns a copy, so callers cannot change the header the command matches on.
        /// </summary>
        public byte[] Header { get { return header.ToArray(); } }

        private byte[] header;

        public ReceiveHeaderCommand(byte[] header, FrameParser<FrameLLC> frameParser,
            ITimeManagerForCommand timeManagerForCommand, int interval, IScriptRunner scriptRunner)
            : base(frameParser, timeManagerForCommand, interval, scriptRunner)
        {
            this.header = header;
        }

        protected override bool Compare(FrameLLC frame)
        {
            return ((frame is FrameCanData) && ((frame as FrameCanData).FrameSource == FrameSources.In)
                && (frame as FrameCanData).Header.SequenceEqual(this.header));
        }

        public override string ToString()
        {
            // The header is shown in reversed byte order, the same reversal the factory applies
            // when it turns a header into text for send runners.
            return base.ToString() + StringConversion.ByteArrayToString(this.header.Reverse().ToArray(), 16);
        }
    }
}
