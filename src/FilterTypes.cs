/*
 * Frame filter modes: off, allow only the selected frames, or reject the selected frames.
 */
using Calmelia.CanSnifferModel.Annotations;

namespace Calmelia.CanSnifferModel
{
    public enum FilterTypes
    {
        None,
        AllowSelected,
        RejectSelected
    }
}
