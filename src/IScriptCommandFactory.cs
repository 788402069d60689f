/*
 * Parses script text into the sequence of commands it describes.
 */
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    public interface IScriptCommandFactory
    {
        IEnumerable<IScriptCommand> CreateCommands(string text);
    }
}
