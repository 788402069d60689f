/*
 * Creates a FrameLLC from a single line of text.
 */
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public interface IFrameLoader
    {
        FrameLLC CreateFrame(string line);
    }
}
