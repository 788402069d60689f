/*
 * Sends its frame only for the first MaxNumberOfHits starts. Later starts skip the send and pass
 * straight to the next command without waiting for the timer.
 */
namespace Calmelia.CanSnifferModel
{
    public class LimitedHitSendingCommand : SendingCommand
    {
        public uint MaxNumberOfHits { get { return this.maxNumberOfHits; } }

        public uint NumberOfHits
        {
            get
            {
                return this.numberOfHits;
            }
            protected set
            {
                this.numberOfHits = value;
                this.NotifyPropertyChange("NumberOfHits");
            }
        }

        private uint numberOfHits;
        private uint maxNumberOfHits;

        public LimitedHitSendingCommand(uint maxNumberOfHits, IFrameLLCSender frameSender, FrameCanData frameCanData,
            ITimeManagerForCommand timeManager, int timeInterval, IScriptRunner scriptRunner)
            : base(frameSender, frameCanData, timeManager, timeInterval, scriptRunner)
        {
            this.maxNumberOfHits = maxNumberOfHits;
        }

        public override void Start()
        {
            // With a maximum of 3, starts one to three send normally and the fourth skips. The
            // counter goes up through the property, so listeners see each change.
            if (this.numberOfHits < this.maxNumberOfHits)
            {
                this.NumberOfHits++;

                base.Start();
            }
            else
            {
                // Follows the same hand-over order as a finished send: prepare the next command,
                // mark this one done, then start the next.
                this.scriptRunner.PrepareNextCommand(this);
                this.CommandState = CommandStates.None;
                this.scriptRunner.StartNextCommand(this);
            }
        }

        public override string ToString()
        {
            // The maximum is shown after "TX", so a three-hit command reads "TX3 " followed by the
            // frame.
            return "TX" + this.maxNumberOfHits + " " + this.FrameCanData.ToString();
        }
    }
}
