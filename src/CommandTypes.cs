/*
 * Command kinds with fixed numeric codes: Aknowledge is 8, SerialNumber is 24 and Bootloader is
 * 255.
 */

namespace Calmelia.CanSnifferModel
{
    public enum CommandTypes
    {
        None,
        IntervalSending,
        Response,
        Aknowledge=8,
        SerialNumber=24,
        Bootloader=0xff
    }
}
