/*
 * Starts its cyclic send only on the first MaxNumberOfHits starts. Later starts only hand over to
 * the next command.
 */
namespace Calmelia.CanSnifferModel
{
    public class LimitedHitLoopSendingCommand : LoopSendingCommand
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

        public LimitedHitLoopSendingCommand(uint maxNumberOfHits, StandardSendRunner sendRunner, IScriptRunner scriptRunner)
            : base(sendRunner, scriptRunner)
        {
            this.maxNumberOfHits = maxNumberOfHits;
        }

        public override void Start()
        {
            if (this.numberOfHits < this.maxNumberOfHits)
            {
                this.NumberOfHits++;

                base.Start();
            }
            else
            {
                this.HandOver();
            }
        }
    }
}
