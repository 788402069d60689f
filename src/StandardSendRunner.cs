/*
 * Sends one CAN frame, held as hex text, through the frame sender on the ticks of a cyclic timer
 * (MMTimerManager): once TimeInterval ms have passed, and again every TimeInterval ms while Loop is
 * on. With Loop off it sends once and stops. The header text is written most significant byte
 * first, as the script factory makes it.
 */
namespace Calmelia.CanSnifferModel
{
    public class StandardSendRunner : BasicSendRunner
    {
        private string header;
        private string data;
        private bool loop;

        public StandardSendRunner(IFrameLLCSender frameSender)
            : base(frameSender)
        {
        }

        public string Header
        {
            get { return header; }
            set
            {
                header = value;
                NotifyPropertyChange("Header");
            }
        }

        public string Data
        {
            get { return data; }
            set
            {
                data = value;
                NotifyPropertyChange("Data");
            }
        }

        public bool Loop
        {
            get { return loop; }
            set
            {
                loop = value;
                NotifyPropertyChange("Loop");
            }
        }

        public override void Run(object sender, TimeEventArgs e)
        {
            if (!IsTimeToSend())
                return;

            if (frameSender.Send(new FrameCanData(data.StringToByteArray(), header.StringToByteArrayHeader(ConstValues.LongHeaderFormat))))
                SendingNumber++;

            if (!loop)
                IsRunning = false;
        }
    }
}
