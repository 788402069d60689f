/*
 * Base for script commands that act when a delay runs out. Start loads the command's interval into
 * the time manager, hooks OnElapsed and starts the timer. OnElapsed unhooks itself, because the
 * factory gives every command the same time manager and the next command hooks on to it.
 */
using System;

namespace Calmelia.CanSnifferModel
{
    public abstract class TimeScriptCommand : ScriptCommand
    {
        public int Interval { get { return interval; } }

        protected ITimeManagerForCommand timeManager;

        protected int interval;

        public TimeScriptCommand(ITimeManagerForCommand timeManager, int interval, IScriptRunner scriptRunner)
            : base(scriptRunner)
        {
            this.timeManager = timeManager;
            this.interval = interval;
        }

        public override void Start()
        {
            base.Start();

            this.timeManager.Interval = this.interval;
            this.timeManager.Elapsed += this.OnElapsed;
            this.timeManager.Start();
        }

        /// <summary>
        /// Unhooks before stopping, so a tick that races with Stop does not call back into a
        /// stopped command.
        /// </summary>
        public override void Stop()
        {
            this.timeManager.Elapsed -= this.OnElapsed;
            this.timeManager.Stop();

            base.Stop();
        }

        public override void Pause()
        {
            this.timeManager.Pause();

            base.Pause();
        }

        protected virtual void OnElapsed(object sender, EventArgs e)
        {
            this.timeManager.Elapsed -= this.OnElapsed;
        }
    }
}
