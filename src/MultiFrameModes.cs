/*
 * Multi-frame handling modes: none, a defined header, or switched bytes.
 */
using Calmelia.CanSnifferModel.Annotations;

namespace Calmelia.CanSnifferModel
{
    public enum MultiFrameModes
    {
        None,
        DefinedHeader,
        SwitchBytes
    }
}
