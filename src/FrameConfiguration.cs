/*
 * Builds the byte frames that configure the interface device. FrameConfigurationBase lays out
 * every frame as a fixed lead byte, the flag handed to FrameLLC (0x40 plus payload length), a type
 * byte, a command byte, the payload and a trailing checksum. FrameConfiguration fills the payload
 * with the CAN speed and option bits. It can also send an empty request with type 0x08, or 0x18
 * when the serial number is asked for. FrameBootloader sends an empty frame with type 0xff.
 * Subclasses only choose cfg_type, cfg_cmd and the payload; DataToBeSent reads those fields on
 * every call, so a later change to cfg_cmd still reaches the output.
 */
using System;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Class used for configuration of CAN device
    /// </summary>
    public class FrameConfigurationBase : FrameLLC
    {
        
        /// <summary>
        /// length of LLC header
        /// </summary>
        private readonly static int HeaderLength = 2;

        
        /// <summary>
        /// Flag of configuration
        /// </summary>
        private readonly static byte ConfFlag = 0x40;

        
        /// <summary>
        /// Command in configuration msg
        /// </summary>
        protected byte cfg_cmd;
        /// <summary>
        /// Type "flag" in configuration msg
        /// </summary>
        protected byte cfg_type;

        /// <summary>
        /// ctor
        /// </summary>
        public FrameConfigurationBase(byte[] data, byte cfg_type, byte cfg_cmd)
            : base((byte)(FrameConfigurationBase.ConfFlag + data.Length), data)
        {
            // The flag passed to FrameLLC grows with the payload: an empty payload gives 0x40 and
            // a two-byte one gives 0x42. A payload longer than 191 bytes would wrap past 0xFF in
            // the byte cast.
            this.cfg_type = cfg_type;
            this.cfg_cmd = cfg_cmd;
        }

        /// <summary>
        /// Prepared data for the communication module
        /// </summary>
        public override byte[] DataToBeSent
        {
            get
            {
                // The array is five fixed bytes plus the payload. For n = 2 it is 7 long: lead
                // byte at 0, flag at 1, type at 2, command at 3, payload at 4–5 and checksum at 6,
                // so every slot is written exactly once.
                byte[] result = new byte[1 + HeaderLength + Data.Length + 2]; // first byte - BreakLine

                int i = 0;
                // BreakLine
                for(; i < 1; i ++)
                {
                    // The loop runs once, so only index 0 gets the lead byte, and i leaves the
                    // loop at 1.
                    result[i] = Synch;
                }

                result[i++] = Flag;
                result[i++] = cfg_type;
                result[i++] = cfg_cmd;

                System.Buffer.BlockCopy(Data, 0, result, i, Data.Length);

                // The checksum covers every byte before it, the lead byte included, so it must be
                // computed after everything else is in place.
                result[result.Length - 1] = FrameLLC.CountCheckSum(result, 0, result.Length - 1);
                return result;
            }
            
        }
    }

    /// <summary>
    /// Class represents configuration frame used to configure CAN device
    /// </summary>
    /// Data:
    ///      1     -  speed of CAN, see CANSpeed
    ///      2 [0] -  time validity
    ///      2 [1] -  send returning
    ///      2 [2] -  no-acknowledgment
    ///      2 [3:8] - to by used in furure
    /// Flags:
    /// bit 0 = 0 - request to device to sent back current configuration
    ///       = 1 - request to device for set/save to flash configuration in data bytes
    public class FrameConfiguration : FrameConfigurationBase
    {
        private DeviceConfiguration deviceConfiguration;

        /// <summary>
        /// returns inside device configuration
        /// </summary>
        public DeviceConfiguration Deviceconfiguration
        {
            get { return deviceConfiguration; }

        }

        /// <summary>
        /// Ctor, which will allow to quickly configure the device (CanSpeed, TimeValidity, SentReturning and NoAcknowledgment)
        /// </summary>
        /// <param name="saveFlash">if true, the content of device configuration structure is stored in
        /// device's flash - valid for next new configuration of device</param>
        public FrameConfiguration(CANSpeed canSpeed, bool timeValidity, bool sentReturning,bool silent, bool saveFlash)
            : base(FrameConfiguration.CreateData(canSpeed,timeValidity,sentReturning,silent), 0x00, (byte)(saveFlash ? 1 :0))
        {
            // Keeps the settings in readable form so callers and ToString can use them without
            // parsing the payload bytes.
            deviceConfiguration = new DeviceConfiguration(canSpeed, timeValidity, sentReturning, silent);
        }

        /// <summary>
        /// Overloaded ctor. Requests serial number from device if input
        /// argument is true. Else it is used to request FW settings
        /// from device.
        /// </summary>
        public FrameConfiguration(bool serialNumber = false)
            : base(new byte[] { }, (byte)((serialNumber ? 1 << 4 : 0) | (1 << 3)), 0x00)
        {

        }

        /// <summary>
        /// Creates configuration data payload
        /// </summary>
        private static byte[] CreateData(CANSpeed canSpeed, bool timeValidity, bool sentReturning, bool silent)
        {
            byte[] b = new byte[2];
            b[0] = (byte)canSpeed;

            // Option bits are bit 0 for time validity, bit 1 for sent returning and bit 2 for
            // silent. For example, timeValidity and silent together give 0x05; the other five bits
            // stay zero.
            b[1] = (byte)((timeValidity ? 1 : 0) |
                         (sentReturning ? 1 << 1 : 0) |
                         (silent ? 1 << 2 : 0));
            return b;
        }

        /// <summary>
        /// ToString method 
        /// </summary>
        public override string ToString()
        {
            // For frames built by the request constructor, deviceConfiguration is never assigned,
            // so this reports the struct's default values.
            return "DeviceConfiguration / TimeStamp: " + deviceConfiguration.TimeValidity.ToString() + " CanSpeed: " + deviceConfiguration.CanSpeed.ToString();
        }
    }

    
    /// <summary>
    /// An empty payload, type 0xff and command 0 make a five-byte frame: lead byte, flag 0x40,
    /// 0xff, 0x00 and the checksum.
    /// </summary>
    public class FrameBootloader : FrameConfigurationBase
    {
        public FrameBootloader()
            : base(new byte[] { }, 0xff, 0)
        {

        }
    }
}
