/*
 * Sends one frame when its delay runs out, then hands control to the next command, or stops the
 * script if the send fails.
 */
using System;

namespace Calmelia.CanSnifferModel
{
    public class SendingCommand : TimeScriptCommand
    {
        public FrameCanData FrameCanData { get; protected set; }

        private IFrameLLCSender frameSender;

        public SendingCommand(IFrameLLCSender frameSender, FrameCanData frameCanData, ITimeManagerForCommand timeManager, int timeInterval, IScriptRunner scriptRunner)
            : base(timeManager, timeInterval, scriptRunner)
        {
            this.frameSender = frameSender;
            this.FrameCanData = frameCanData;
        }

        protected override void OnElapsed(object sender, EventArgs e)
        {
            // A tick that comes after the command has finished, with its state back at None, is
            // ignored.
            if (this.CommandState != CommandStates.None)
            {
                base.OnElapsed(sender, e);

                // The next command is prepared before the send, so a following receive command is
                // already subscribed and buffers a reply that comes at once.
                this.scriptRunner.PrepareNextCommand(this);

                bool result = this.frameSender.Send(this.FrameCanData);

                this.NotifyAction(Events.Finish);
                // Set before moving on, so a late tick for this command is ignored.
                this.CommandState = CommandStates.None;

                if (result)
                    this.scriptRunner.StartNextCommand(this);
                else
                    this.scriptRunner.Stop();
            }
        }

        public override string ToString()
        {
            return "TX " + this.FrameCanData.ToString();
        }
    }
}
