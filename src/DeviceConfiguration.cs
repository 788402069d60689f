/*
 * Holds the readable device settings that FrameConfiguration encodes into its payload, so they can
 * be read back without parsing bytes. The setters are internal, so only this assembly can change
 * them.
 */
namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Decorator of configuration data
    /// </summary>
    public struct DeviceConfiguration
    {
        /// <summary>
        /// Time validity
        /// </summary>
        public bool TimeValidity { get; internal set; }

        /// <summary>
        /// Can speed
        /// </summary>
        public CANSpeed CanSpeed { get; internal set;}

        /// <summary>
        /// Send returning
        /// </summary>
        public bool SentReturning { get; internal set; }

        /// <summary>
        /// No acknowledgment
        /// </summary>
        public bool Silent { get; internal set; }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="canSpeed"></param>
        /// <param name="timeValidity"></param>
        /// <param name="sentReturning"></param>
        /// <param name="silent"></param>
        internal  DeviceConfiguration(CANSpeed canSpeed, bool timeValidity, bool sentReturning, bool silent)
            : this()
        {
            // The this() call zero-initialises the struct first, which C# requires before
            // auto-property setters may be used in a struct constructor.
            TimeValidity = timeValidity;
            SentReturning = sentReturning;
            CanSpeed = canSpeed;
            Silent = silent;
        }
    }
}
