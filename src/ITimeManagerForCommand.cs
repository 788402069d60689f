/*
 * Timer contract for commands: start, stop or pause it, read IsEnabled, and set the Interval
 * between Elapsed events.
 */
using System;


namespace Calmelia.CanSnifferModel
{
    public interface ITimeManagerForCommand
    {
        event EventHandler Elapsed;
        void Start();
        void Stop();
        void Pause();
        bool IsEnabled { get; }
        int Interval { get; set; }
    }
}
