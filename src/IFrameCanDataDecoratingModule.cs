/*
 * A module that is given a FrameCanDataDecorator to act on in Decorate.
 */

namespace Calmelia.CanSnifferModel
{
    public interface IFrameCanDataDecoratingModule
    {
        void Decorate(FrameCanDataDecorator decorator);
    }
}
