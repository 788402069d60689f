/*
 * Starts its cyclic send only on the first MaxNumberOfHits starts. Later starts only hand over to
 * the next command.
 */
namespace Calmelia.CanSnifferModel
{
    public class LimitedHitLoopSendingCommand : LoopSendingCommand
    {
        public uint MaxNumberOfHits { get; private set; }

        private uint numberOfHits;

        public LimitedHitLoopSendingCommand(uint maxNumberOfHits, StandardSendRunner sendRunner, IScriptRunner scriptRunner)
            : base(sendRunner, scriptRunner)
        {
            this.MaxNumberOfHits = maxNumberOfHits;
        }

        public override void Start()
        {
            if (this.numberOfHits < this.MaxNumberOfHits)
            {
                this.numberOfHits++;

                base.Start();
            }
            else
            {
                this.HandOver();
            }
        }
    }
}
