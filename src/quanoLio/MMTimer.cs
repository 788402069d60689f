/*
 * Wraps the Windows multimedia timer so managed code gets an Elapsed event after a delay in
 * milliseconds, either once or repeatedly. Start asks winmm for a timer event with 1 ms
 * resolution. Winmm then calls CBFunc on its own thread, and CBFunc raises Elapsed there, so
 * handlers run off the caller's thread. The id field is the only link to the native timer. Start,
 * Stop and Dispose all reach it under one lock, and Start always kills any earlier event first, so
 * an instance owns at most one native timer.
 */
using System;
using System.Runtime.InteropServices;

namespace quanoLio
{
    /// <summary>
    /// MMTimer class derived from IDisposable
    /// </summary>
    public class MMTimer : IDisposable
    {
        /// <summary>
        /// timer event type [Flags]
        /// </summary>
        [Flags]
        public enum fuEvent : uint
        {
            /// <summary>
            /// These values match the winmm fuEvent flags. One-shot and function-callback are both
            /// zero, so passing only the periodic or one-shot value also selects a function
            /// callback.
            /// </summary>
            TIME_ONESHOT = 0,	/* program timer for single event */
            TIME_PERIODIC = 1,	/* program for continuous periodic event */
            TIME_CALLBACK_FUNCTION = 0,	/* callback is function */
        }

        /// <summary>
        /// private fields
        /// </summary>
        bool disposed = false;			// to detect redundant calls
        /// <summary>
        /// Zero means no native timer is running. Start relies on timeSetEvent never returning zero
        /// for a timer it created.
        /// </summary>
        uint id = 0;					// timer identifier
        object synchObject = new object();

        /// <summary>
        /// external methods - winmm.dll
        /// </summary>
        [DllImport("Winmm.dll")]
        private static extern uint timeSetEvent(uint uDelay,
          uint uResolution,
          TimerCallback lpTimeProc,
          UIntPtr dwUser,
          uint fuEvent);
        [DllImport("Winmm.dll")]
        private static extern uint timeKillEvent(uint uTimerID);

        /// <summary>
        /// private delegate for timer callback function
        /// </summary>
        private delegate void TimerCallback(uint uTimerID, uint uMsg,
          UIntPtr dwUser, UIntPtr dw1, UIntPtr dw2);
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable; a delegate
        /// created inline could be collected while winmm still calls it.
        /// </summary>
        private TimerCallback thisCB = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public MMTimer()
        {
            thisCB = new TimerCallback(CBFunc);
        }

        /// <summary>
        /// Start the timer
        /// </summary>
        /// <param name="ms">Timer interval in milliseconds</param>
        /// <param name="repeat">if True start a periodic timer</param>
        public void Start(uint ms, bool repeat)
        {
            fuEvent fe = repeat ? fuEvent.TIME_PERIODIC : fuEvent.TIME_ONESHOT;
            lock (synchObject)
            {
                // Kills any earlier event under the same lock, so restarting, even from two
                // threads at once, never leaves two native timers firing into the same handler.
                Stop();
                id = timeSetEvent(ms, 1, thisCB, UIntPtr.Zero, (uint)fe);
                // A zero id is how timeSetEvent reports that no timer was created.
                if (id == 0)
                    throw new Exception("timeSetEvent error");
            }
        }

        /// <summary>
        /// Stop the timer
        /// </summary>
        public void Stop()
        {
            lock (synchObject)
            {
                if (id != 0)
                    timeKillEvent(id);
                // Reset even when it is already zero, so a later Stop or Start finds no timer to
                // kill.
                id = 0;
            }
        }

        /// <summary>
        /// implement IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// must override finalize
        /// </summary>
        ~MMTimer()
        {
            Dispose(false);
        }

        /// <summary>
        /// implement IDisposable
        /// </summary>
        ///<param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The native timer is killed on both paths, so winmm never calls back into a
                // collected timer.
                Stop();
            }
            this.disposed = true;
        }

        /// <summary>
        /// declare event and raising method for Elapsed event
        /// </summary>
        public event EventHandler Elapsed;

        /// <summary>
        /// Raise Elapsed event
        /// </summary>
        protected virtual void OnTimer(EventArgs e)
        {
            if (Elapsed != null)
                Elapsed(this, e);
        }

        /// <summary>
        /// handle callback and raise OnTimer event
        /// </summary>
        private void CBFunc(uint uTimerID, uint uMsg,
          UIntPtr dwUser, UIntPtr dw1, UIntPtr dw2)
        {
            // Runs on the winmm callback thread, once for a one-shot timer and once per tick for a
            // periodic one.
            OnTimer(new EventArgs());
        }
    }
}
