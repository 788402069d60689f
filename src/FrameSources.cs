/*
 * Frame direction choices: none, outgoing, incoming, or all.
 */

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
