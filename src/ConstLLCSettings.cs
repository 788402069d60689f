/*
 * Holds the shared factor that turns one unit of a device timestamp difference into TimeSpan
 * ticks.
 */
namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// A class that contains a set of constants for use in class CALMELIA_CAN_SNIFFER_PROTOCOL
    /// </summary>
	//DON'T CHANGE THE LOCATION OF THIS CLASS!!!
    public class ConstLLCSettings
    {
        public ConstLLCSettings()
        {
        }

        public static readonly int TimeStampMultiplier = 1000;
    }
}
