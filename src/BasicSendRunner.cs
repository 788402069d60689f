/*
 * Adds to SendRunner what time-driven senders share: the sender that frames go through, a
 * configurable interval, and a Stopwatch. It also keeps fields for accumulated time, offset and
 * difference, from which IsTimeToSend tells subclasses whether a send is due. It implements no Run
 * itself.
 */
using System.Diagnostics;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Abstract class - specifies generic methods for sending by time
    /// </summary>
    public abstract class BasicSendRunner : SendRunner
    {
        
        /// <summary>
        /// Time Interval
        /// </summary>
        protected float timeInterval = 100;

        /// <summary>
        /// Communication module
        /// </summary>
        protected IFrameLLCSender frameSender;

        /// <summary>
        /// StopWatch class (from System.Diagnostic)
        /// </summary>
        protected Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Time interval is accumulated time since last sending
        /// </summary>
        protected float last_time = 0;
        
        /// <summary>
        /// Affects next time of sending
        /// </summary>
        protected float offset = 0;

        /// <summary>
        /// Difference after each "Stopwatch" iteration
        /// </summary>
        protected float difference = 0;

        /// <summary>
        /// communication module should be passed
        /// </summary>
        public BasicSendRunner(IFrameLLCSender frameSender)
        {
            this.frameSender = frameSender;
        }

        /// <summary>
        /// Time between next sending
        /// </summary>
        public virtual float TimeInterval
        { 
            get { return timeInterval; } 
            set 
            { 
                // A positive value is stored as given, while zero or less becomes 1, so -5 gives
                // 1. The check compares the raw value, so setting 0 when the interval is already 1
                // still raises TimeInterval although nothing changed.
                if ( timeInterval != value) 
                {
                    if (value > 0)
                        timeInterval = value;
                    else
                        timeInterval = 1;
                    NotifyPropertyChange("TimeInterval"); 
                } 
            } 
        }

        /// <summary>
        /// Called by Run on each tick. True once TimeInterval ms have passed since the runner
        /// started or last sent; the time a send comes late is kept in offset and taken off the
        /// next wait, so the sends keep their period. While the runner is not running, the
        /// stopwatch is reset and nothing is due.
        /// </summary>
        protected bool IsTimeToSend()
        {
            if (!IsRunning)
            {
                stopwatch.Reset();
                return false;
            }
            if (!stopwatch.IsRunning)
            {
                last_time = 0;
                offset = 0;
            }
            difference = (float)stopwatch.Elapsed.TotalMilliseconds;
            stopwatch.Restart();
            last_time += difference;
            if (last_time + offset < timeInterval)
                return false;
            // Lateness of a whole interval or more is dropped, so a late tick never sends twice.
            offset = (last_time + offset - timeInterval) % timeInterval;
            last_time = 0;
            return true;
        }

    }
}
