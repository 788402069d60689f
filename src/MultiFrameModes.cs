/*
 * Multi-frame handling modes: none, a defined header, or switched bytes.
 */

namespace Calmelia.CanSnifferModel
{
    public enum MultiFrameModes
    {
        None,
        DefinedHeader,
        SwitchBytes
    }
}
