/*
 * Scriptable module with a settable script number and enabled flag, a write-only maximum script
 * number, and a method to send its configuration frame.
 */

namespace Calmelia.CanSnifferModel
{
    public interface IModuleSnifferScriptable: ISnifferScriptable
    {
        byte ScriptNumber { get; set; }
        bool IsEnabled { get; set; }
        byte MaxScriptNumber { set; }
        void SendConfigurationFrame();
    }
}
