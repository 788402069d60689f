/*
 * One-shot timer driven by a background thread that polls a Stopwatch about once a millisecond.
 * Start runs the stopwatch and arms the timer. When the elapsed ticks reach the interval, the
 * thread resets the stopwatch, disarms the timer and raises Elapsed on its own thread, so a
 * handler can call Start again to time the next interval from zero. Pause stops the stopwatch
 * without resetting it, so a later Start resumes the remaining time, while Stop resets it.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Calmelia.CanSnifferModel
{
    public class RunningThreadTimeManager : ITimeManagerForCommand, IDisposable
    {
        public event EventHandler Elapsed; //timer elapsed event

        public bool IsEnabled { get { return this.isEnabled; } }

        public int Interval { get; set; }

        public RunningThreadTimeManager()
        {
            this.thread = new Thread(Run);
            thread.IsBackground = true;
            this.thread.Start();
        }

        Stopwatch stopWatch = new Stopwatch();

        private void Run()
        {
            long ticksDifference;
            long stopWatchFrequency = Stopwatch.Frequency;

            while (!this.isDisposed)
            {
                ticksDifference = 0;

                if (this.isEnabled)
                {
                    // The interval in milliseconds is converted to stopwatch ticks. With a
                    // Frequency of 10,000,000, an Interval of 250 gives 2,500,000 ticks, and the
                    // difference turns non-negative once that many ticks have elapsed.
                    if ((ticksDifference = this.stopWatch.ElapsedTicks - stopWatchFrequency * this.Interval/1000) >= 0)
                    {
                        this.stopWatch.Reset();
                        this.isEnabled = false;

                        EventHandler handler = Elapsed;

                        if (handler != null)
                        {
                            handler(this, EventArgs.Empty);
                        }
                    }
                }

                // Sleeps while the timer is disarmed or not yet due. After a late tick (positive
                // difference), the loop goes round again without sleeping.
                if (ticksDifference <= 0)
                {
                    Thread.Sleep(1);
                }
            }
        }

        #region ITimeManagerForCommand members

        public void Start()
        {
            this.stopWatch.Start();
            this.isEnabled = true;
        }

        public void Stop()
        {
            this.stopWatch.Reset();
            this.isEnabled = false;
        }

        public void Pause()
        {
            this.stopWatch.Stop();
            this.isEnabled = false;
        }
        #endregion ITimeManagerForCommand members


        #region IDisposable members

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if (this.isDisposed)
            {
                return;
            }

            // Only the flag is set; the Run loop sees it and ends the background thread.
            this.isDisposed = true;
        }

        #endregion IDisposable members


        private Thread thread;
        private bool isEnabled;
        private bool isDisposed;
    }
}
