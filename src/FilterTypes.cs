/*
 * Frame filter modes: off, allow only the selected frames, or reject the selected frames.
 */

namespace Calmelia.CanSnifferModel
{
    public enum FilterTypes
    {
        None,
        AllowSelected,
        RejectSelected
    }
}
