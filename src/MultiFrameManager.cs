/*
 * Answers multi-frame CAN messages automatically. For each received CAN frame with exactly eight
 * data bytes whose first byte is 0x10, it sends one reply through the given sender. The reply's
 * data, and its header in DefinedHeader mode, come from MultiFrameSettings text. In the other
 * mode, the header is the received one with its first two bytes swapped. Settings are read on
 * every batch, so edits apply from the next frame on.
 */
using System;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class MultiFrameManager : IFrameGetable<FrameLLC>
    {
        private IFrameLLCSender frameLLCSender;

        public const byte MultiFrameMarker = 0x10;

        public MultiFrameSettings MultiFrameSettings
        {
            get;
            private set;
        }

        public MultiFrameManager(IFrameLLCSender frameLLCSender)
        {
            this.frameLLCSender = frameLLCSender;
            this.MultiFrameSettings = new MultiFrameSettings();
        }

        public MultiFrameManager(IFrameLLCSender frameLLCSender, MultiFrameSettings multiFrameSettings)
        {
            this.frameLLCSender = frameLLCSender;
            this.MultiFrameSettings = multiFrameSettings;
        }

        public void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {

            if (MultiFrameSettings.IsEnabled)
            {
                foreach (FrameLLC frame in e.Frames)
                {
                    if (frame is FrameCanData)
                    {
                        var canData = frame as FrameCanData;
                        if (canData.Data.Length == 8 && canData.Data[0] == MultiFrameMarker)
                        {
                            // With the default settings, "30 00 00" gives data {0x30, 0x00, 0x00}.
                            // "18 da 30 f1" has more than four digits, so it is parsed as a long
                            // header, {0xF1, 0x30, 0xDA, 0x18}. A null setting is treated as an
                            // empty string.
                            frameLLCSender.Send(new FrameCanData(StringConversionExtension.StringToByteArray(MultiFrameSettings.Data ?? string.Empty),
                                MultiFrameSettings.MultiFrameMode == MultiFrameModes.DefinedHeader ?
                                    StringConversionExtension.StringToByteArrayHeader(MultiFrameSettings.Header ?? string.Empty, ConstValues.LongHeaderFormat) :
                                    SwapTheLeastSignificantBytes(canData.Header), false));
                        }
                    }
                }
            }
        }
        private byte[] SwapTheLeastSignificantBytes(byte[] data)
        {
            byte[] swapped = new byte[data.Length];
            // Works on a copy, so the received frame's header is not changed. For example, {0xF1,
            // 0x30, 0xDA, 0x18} becomes {0x30, 0xF1, 0xDA, 0x18}, and arrays shorter than two
            // bytes come back unchanged.
            Array.Copy(data, swapped, data.Length);
            if (data.Length >= 2)
            {
                byte first = swapped[0];
                swapped[0] = swapped[1];
                swapped[1] = first;
            }
            return swapped;
        }
    }
}
