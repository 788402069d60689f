/*
 * Starts a cyclic send and hands over to the next command at once, so the frame goes on going out
 * every interval of its StandardSendRunner while the script runs on. Stop stops the runner.
 */
namespace Calmelia.CanSnifferModel
{
    public class LoopSendingCommand : ScriptCommand
    {
        public StandardSendRunner SendRunner { get; private set; }

        public LoopSendingCommand(StandardSendRunner sendRunner, IScriptRunner scriptRunner)
            : base(scriptRunner)
        {
            this.SendRunner = sendRunner;
        }

        public override void Start()
        {
            base.Start();

            this.SendRunner.IsRunning = true;

            this.HandOver();
        }

        /// <summary>
        /// The hand-over order of a finished send: prepare the next command, mark this one done,
        /// then start the next.
        /// </summary>
        protected void HandOver()
        {
            this.scriptRunner.PrepareNextCommand(this);
            this.CommandState = CommandStates.None;
            this.scriptRunner.StartNextCommand(this);
        }

        public override void Stop()
        {
            this.SendRunner.IsRunning = false;

            base.Stop();
        }
    }
}
