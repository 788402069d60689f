/*
 * Stand-in for MicroLibrary.MicroTimer, which is on no registry: a timer with a period in
 * microseconds. Start runs a thread that raises MicroTimerElapsed every Interval microseconds,
 * skipping an event that comes later than IgnoreEventIfLateBy. Stop returns at once and may be
 * called from the handler; StopAndWait also waits for the timer thread to end.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace MicroLibrary
{
    public class MicroTimerEventArgs : EventArgs
    {
    }

    public class MicroTimer
    {
        /// <summary>
        /// One run of the timer thread; Stop marks only the run it belongs to, so a Start made
        /// from the handler gets a run of its own.
        /// </summary>
        private class TimerRun
        {
            public volatile bool Stopped;
            public Thread Thread;
        }

        private TimerRun current;
        private object synchObject = new object();

        public event EventHandler<MicroTimerEventArgs> MicroTimerElapsed;

        public long Interval { get; set; } = 1000;

        public long IgnoreEventIfLateBy { get; set; } = long.MaxValue;

        public bool Enabled
        {
            get
            {
                TimerRun run = current;
                return run != null && !run.Stopped;
            }
        }

        public void Start()
        {
            lock (synchObject)
            {
                if (Enabled)
                    return;
                TimerRun run = new TimerRun();
                run.Thread = new Thread(() => Run(run)) { IsBackground = true, Priority = ThreadPriority.Highest };
                current = run;
                run.Thread.Start();
            }
        }

        public void Stop()
        {
            TimerRun run = current;
            if (run != null)
                run.Stopped = true;
        }

        public void StopAndWait()
        {
            TimerRun run = current;
            Stop();
            if (run != null && run.Thread != Thread.CurrentThread)
                run.Thread.Join();
        }

        private void Run(TimerRun run)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            long ticksPerMicrosecond = Stopwatch.Frequency / 1000000;
            long next = Interval;
            while (!run.Stopped)
            {
                long now = stopwatch.ElapsedTicks / ticksPerMicrosecond;
                if (now < next)
                {
                    // Sleeps while far from the next event, and spins close to it.
                    if (next - now > 2000)
                        Thread.Sleep(1);
                    else
                        Thread.SpinWait(20);
                    continue;
                }
                long lateBy = now - next;
                next += Interval;
                if (lateBy <= IgnoreEventIfLateBy && !run.Stopped)
                    MicroTimerElapsed?.Invoke(this, new MicroTimerEventArgs());
            }
        }
    }
}
