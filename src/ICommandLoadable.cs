/*
 * Takes a sequence of script commands and returns whether loading succeeded.
 */
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    public interface ICommandLoadable
    {
        bool LoadCommands(IEnumerable<IScriptCommand> commands);
    }
}
