/*
 * Tries to turn a FrameLLC into text and returns false when it cannot.
 */
namespace Calmelia.CanSnifferModel
{
    public interface IFrameLLCStringParser
    {
        bool TryParse(FrameLLC frame, out string dataString);
    }
}
