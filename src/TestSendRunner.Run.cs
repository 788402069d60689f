/*
 * The sending part of TestSendRunner: on the ticks of a cyclic timer, every TimeInterval ms, it
 * sends one packet of NumberOfFramesPerPacket frames in one write. Each frame carries DataSize
 * random bytes under a header taken from a rising counter. With LimitedTransfer on it stops once
 * TransferFixedNumber frames have gone.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    public partial class TestSendRunner
    {
        /// <summary>
        /// Headers up to this value are short (11-bit); above it they are long (29-bit), up to
        /// MaxLongHeader, after which the counter starts again from 0.
        /// </summary>
        private const int MaxShortHeader = 0x7FF;
        private const int MaxLongHeader = 0x1FFFFFFF;

        public override void Run(object sender, TimeEventArgs e)
        {
            if (!IsTimeToSend())
                return;

            int framesNumber = numberOfFramesPerPacket;
            if (limitedTransfer)
                framesNumber = Math.Min(framesNumber, transferFixedNumber - numberOfTransmitted);

            data = new byte[framesNumber][];
            header = new byte[framesNumber][];
            remote = new bool[framesNumber];
            lengthCan = new bool[framesNumber];
            List<FrameLLC> frames = new List<FrameLLC>();
            for (int i = 0; i < framesNumber; i++)
            {
                data[i] = new byte[dataSize];
                random.NextBytes(data[i]);
                lengthCan[i] = headerCounter > MaxShortHeader;
                header[i] = lengthCan[i] ? BitConverter.GetBytes(headerCounter) : BitConverter.GetBytes((ushort)headerCounter);
                headerCounter = headerCounter < MaxLongHeader ? headerCounter + 1 : 0;
                frames.Add(new FrameCanData(data[i], header[i], remote[i]));
            }

            if (frames.Count > 0 && frameSender.Send(frames))
            {
                numberOfTransmitted += frames.Count;
                SendingNumber++;
            }

            if (limitedTransfer && numberOfTransmitted >= transferFixedNumber)
                IsRunning = false;
        }
    }
}
