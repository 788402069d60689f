/*
 * A command that can be started, paused and stopped, exposes its CommandStates value and raises an
 * event for each of these plus Finished.
 */
using System;

namespace Calmelia.CanSnifferModel
{
    public interface ICommand
    {
        void Start();
        void Pause();
        void Stop();

        CommandStates CommandState { get; }

        event EventHandler Started;
        event EventHandler Paused;
        event EventHandler Stoppped;
        event EventHandler Finished;
    }
}
