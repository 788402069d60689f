/*
 * Scriptable module that can also check a set of frames and return whether they pass.
 */
using MPProject.CommunicationClassLibrary;
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    public interface ISnifferSciptableWithValidation:IModuleSnifferScriptable
    {
        bool Validate(IEnumerable<FrameLLC> frames);
    }
}
