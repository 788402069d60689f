/*
 * Adapts a MicroLibrary MicroTimer to the command time manager interface as a one-shot timer.
 * OnElapsed stops the timer before raising Elapsed, so each Start yields one event, raised on the
 * MicroTimer's own thread. Pause uses StopAndWait, which waits for the timer thread to finish,
 * while Stop returns at once.
 */
using System;
using System.Timers;

namespace Calmelia.CanSnifferModel
{
    public class ScriptTimeManagerWithMicroTimer : ITimeManagerForCommand
    {
        public event EventHandler Elapsed;

        public ScriptTimeManagerWithMicroTimer()
        {
            this.microTimer = new MicroLibrary.MicroTimer();
            this.microTimer.MicroTimerElapsed += this.OnElapsed;
        }

        public void Start()
        {
            this.microTimer.Start();
        }

        private void OnElapsed(Object sender, MicroLibrary.MicroTimerEventArgs timerEventArgs)
        {
            // Stopping first keeps the periodic MicroTimer from firing again while handlers run.
            this.Stop();

            EventHandler handler = Elapsed;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Stop()
        {
            this.microTimer.Stop();
        }

        public void Pause()
        {
            this.microTimer.StopAndWait();
        }

        public bool IsEnabled { get { return this.microTimer.Enabled; } }

        public Int32 Interval
        {
            get
            {
                // MicroTimer counts in microseconds, so the getter divides by 1000 to report
                // milliseconds; 1000 µs reads as 1.
                return (Int32)this.microTimer.Interval / 1000;
            }
            set
            {
                if (value > 0)
                {
                    this.microTimer.Interval = value * 1000L;
                    this.microTimer.IgnoreEventIfLateBy = value * 500L;
                }
                else
                {
                    this.microTimer.Interval = 10;
                    this.microTimer.IgnoreEventIfLateBy = 5;
                }
            }
        }

        MicroLibrary.MicroTimer microTimer;
    }
}
