/*
 * Extends BasicSendRunner with frame-count, payload-size and transfer-limit settings, each a
 * notifying property. It also keeps counters and a random source, which are reset whenever
 * IsRunning is set.
 */
using System;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public partial class TestSendRunner : BasicSendRunner
    {

        private int numberOfFramesPerPacket;

        private int dataSize;
        private int transferFixedNumber;
        private int numberOfTransmitted = 0;
        private Random random;

        private int headerCounter = 0;
        private bool limitedTransfer;
        
        private byte[][] data;
        private byte[][] header;
        private bool[] remote;
        private bool[] lengthCan;

        public TestSendRunner(IFrameLLCSender communicationModule)
            : base(communicationModule)
        {

        }

        public bool LimitedTransfer
        {
            get { return limitedTransfer; }
            set { limitedTransfer = value;
            NotifyPropertyChange("LimitedTransfer");
            }
        }

        public int DataSize
        {
            get { return dataSize; }
            set
            {
                // Values above 8 are capped at 8, so 12 becomes 8; lower values, including
                // negatives, are stored unchanged.
                if (value > 8)
                {
                    dataSize = 8;
                }
                else
                {
                    dataSize = value;
                }
                NotifyPropertyChange("DataSize");
            }
        }

        public int TransferFixedNumber
        {
            get { return transferFixedNumber; }
            set { transferFixedNumber = value;
            NotifyPropertyChange("TransferFixedNumber");
            }
        }

        public int NumberOfFramesPerPacket
        {
            get { return numberOfFramesPerPacket; }
            set { numberOfFramesPerPacket = value;
            NotifyPropertyChange("NumberOfFramesPerPacket");
            }
        }
        public override bool IsRunning
        {
            get
            {
                return base.IsRunning;
            }
            set
            {
                // Every set, even to the current value, clears both counters and creates a new
                // time-seeded Random, and this also happens when Dispose stops the runner. The
                // base setter then raises IsRunning only if the value changed.
                numberOfTransmitted = 0;
                headerCounter = 0;
                random = new Random();
                base.IsRunning = value;
            }
        }
    }
}
