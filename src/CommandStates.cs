/*
 * Run states for commands and script runners: idle, executing or pausing.
 */
using Calmelia.CanSnifferModel.Annotations;

namespace Calmelia.CanSnifferModel
{
    public enum CommandStates
    {
        None,
        Executing,
        Pausing
    }
}
