/*
 * A command with a separate Prepare step, signalled through the Prepared event.
 */
using System;

namespace Calmelia.CanSnifferModel
{
    public interface IScriptCommand: ICommand
    {
        void Prepare();
        event EventHandler Prepared;
    }
}
