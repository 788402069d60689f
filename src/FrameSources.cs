/*
 * Frame direction choices: none, outgoing, incoming, or all.
 */
using Calmelia.CanSnifferModel.Annotations;

namespace Calmelia.CanSnifferModel
{
    public enum FrameSources
    {
        None,
        Out,
        In,
        All
    }
}
