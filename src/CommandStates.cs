/*
 * Run states for commands and script runners: idle, executing or pausing.
 */

namespace Calmelia.CanSnifferModel
{
    public enum CommandStates
    {
        None,
        Executing,
        Pausing
    }
}
