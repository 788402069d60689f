/*
 * Raises Elapsed with a running millisecond count driven by an MMTimer that the constructor starts
 * with a one-millisecond tick. Each timer callback adds the tick to the count and passes the count
 * to subscribers. Dispose stops the timer.
 */
using System;

using quanoLio;

namespace Calmelia.CanSnifferModel
{
    public class TimeEventArgs : EventArgs
    {
        public long Time { get; private set; }
        public TimeEventArgs(long time)
        {
            Time = time;
        }
    }

    public class MMTimerManager : ITimeManagable, IDisposable
    {
        private MMTimer mmTimer;
        private bool disposed = false;

        public event EventHandler<TimeEventArgs> Elapsed;

        private uint tick = 1;//ms

        public MMTimerManager()
        {
            mmTimer = new MMTimer();
            mmTimer.Elapsed += new EventHandler(OnElapsed);
            mmTimer.Start(tick, true);
        }

        /// <summary>
        /// This value grows by tick on every callback, so it counts callbacks times the tick rather
        /// than reading a clock: after 250 callbacks, subscribers receive 250.
        /// </summary>
        private long time;

        private void OnElapsed(object sender, EventArgs e)
        {
            time += tick;
            // one thread safe version
            EventHandler<TimeEventArgs> handler = Elapsed;
            if (handler != null)
                handler(this, new TimeEventArgs(time));
        }

        #region IDisposable メンバ

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// The disposed flag makes this run only once. The timer is disposed only on the explicit
        /// Dispose path; the finalizer path only marks the object as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing) // managedResource 
            {
                mmTimer.Dispose();
            }

            disposed = true;
        }

        ~MMTimerManager()
        {
            Dispose(false);
        }
    }
}
