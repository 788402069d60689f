/*
 * Analyzer device kinds, each with a display label. SOLROVEL965 is the kind the description linker
 * matches by serial number before port name.
 */
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public enum SnifferDeviceTypes
    {
        [Description("Undefined")]
        None,
        [Description("SOLROVEL960")]
        SOLROVEL960,
        [Description("PCI-CAN")]
        PCICAN,
        [Description("SOLROVEL965Bt")]        
        SOLROVEL965Bt,
        [Description("SOLROVEL965")]
        SOLROVEL965
    }
}
