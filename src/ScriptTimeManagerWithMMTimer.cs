/*
 * Adapts MMTimer to the command time manager interface. Each Start arms a one-shot winmm timer for
 * Interval milliseconds, and the tick is forwarded as Elapsed on the winmm callback thread.
 */
using System;
using System.Timers;
using quanoLio;

namespace Calmelia.CanSnifferModel
{
    public class ScriptTimeManagerWithMMTimer : ITimeManagerForCommand
    {
        public event EventHandler Elapsed;

        public ScriptTimeManagerWithMMTimer()
        {
            this.timer = new MMTimer();
            this.timer.Elapsed += onElapsed;
        }

        private void onElapsed(object sender, EventArgs e)
        {
            EventHandler handler = Elapsed;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void Start()
        {
            UInt32 interval = (UInt32)this.Interval;

            // A zero interval is raised to 1 ms, so a command with no delay still fires through
            // the timer.
            this.timer.Start(interval > 0 ? interval : 1, false);
        }

        public void Stop()
        {
            this.timer.Stop();
        }

        public void Pause()
        {
            // Pause kills the timer just as Stop does, so a later Start times the full interval
            // again.
            this.timer.Stop();
        }

        public bool IsEnabled { get { return true; } }

        public Int32 Interval { get; set; }

        MMTimer timer;
    }
}
