/*
 * Builds configuration frames that set up, start or query scripts held in the device, on top of
 * FrameConfigurationBase. The type byte packs the script number into its high nibble and the
 * script kind into its low bits, with bit 3 marking a settings request. The command byte carries
 * bit 0 for applying settings and bit 1 for starting. The interval variant puts the interval in
 * the payload. The response variant ORs four more option bits into cfg_cmd after the base
 * constructor has run; this works because DataToBeSent reads cfg_cmd only when the frame is
 * serialised.
 */
using System;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Configuration frame used to set, start or request a script in the CAN device
    /// </summary>
    public class FrameScriptConfiguration : FrameConfigurationBase
    {
        /// <summary>
        /// Number of the script
        /// </summary>
        public byte ScriptNumber { get; private set; }

        /// <summary>
        /// Script is started
        /// </summary>
        public bool ScriptStart { get; private set; }

        /// <summary>
        /// Script settings are set
        /// </summary>
        public bool ScriptSetting { get; private set; }

        /// <summary>
        /// Type of the script
        /// </summary>
        public CommandTypes CommandType { get; private set; }

        /// <summary>
        /// Ctor used to set and/or start the script
        /// </summary>
        public FrameScriptConfiguration(byte[] data, CommandTypes scriptType, byte scriptNumber, bool scriptSetting, bool scriptStart)
            : base(data, (byte)((scriptNumber << 4) | (int)scriptType), (byte)((scriptSetting ? 1 : 0) | (scriptStart ? 1 << 1 : 0)))
        {
            // Only the low four bits of scriptNumber survive the shift and byte cast. Script 2
            // puts 0x20 into the type byte, while script 16 would contribute nothing.
            CommandType = scriptType;
            ScriptNumber = scriptNumber;
            ScriptSetting = scriptSetting;
            ScriptStart = scriptStart;
        }

        /// <summary>
        /// Ctor used to request the script settings from device
        /// </summary>
        public FrameScriptConfiguration(CommandTypes scriptType, byte scriptNumber)
            : base(new byte[] { }, (byte)((scriptNumber << 4) | (int)scriptType | (1 << 3)), 0x00)
        {
            // The request form records only the number; CommandType keeps its default value and
            // the flag properties stay false, whatever kind was requested.
            ScriptNumber = scriptNumber;
        }
    }

    /// <summary>
    /// Script configuration frame for interval sending
    /// </summary>
    public class FrameIntervalScriptConfiguration : FrameScriptConfiguration
    {
        /// <summary>
        /// Sending interval
        /// </summary>
        public uint Interval { get; private set; }

        /// <summary>
        /// Ctor
        /// </summary>
        public FrameIntervalScriptConfiguration(byte scriptNumber, bool setInterval, bool scriptStart, uint interval)
            : base(setInterval ? BitConverter.GetBytes(interval) : new byte[] { }, CommandTypes.IntervalSending, scriptNumber, setInterval, scriptStart)
        {
            // Interval is stored even when setInterval is false and no payload is sent. With
            // setInterval true, BitConverter writes it in machine byte order: 1000 becomes E8 03
            // 00 00 on a little-endian machine, and the flag becomes 0x44.
            Interval = interval;
        }

        /// <summary>
        /// Ctor used to request the script settings from device
        /// </summary>
        public FrameIntervalScriptConfiguration(byte scriptNumber)
            : base(CommandTypes.IntervalSending, scriptNumber)
        {

        }
    }

    /// <summary>
    /// Script configuration frame for response sending
    /// </summary>
    public class FrameResponseScriptConfiguration : FrameScriptConfiguration
    {
        public bool HeaderResponse { get; private set; }

        public bool DataResponse { get; private set; }

        public bool RemoteResponse { get; private set; }

        public bool DataMask { get; private set; }

        /// <summary>
        /// Ctor
        /// </summary>
        public FrameResponseScriptConfiguration(byte scriptNumber, bool scriptSetting, bool scriptStart, bool headerResponse, bool dataResponse, bool remoteResponse, bool dataMask)
            : base(new byte[] { }, CommandTypes.Response, scriptNumber, scriptSetting, scriptStart)
        {
            HeaderResponse = headerResponse;
            DataResponse = dataResponse;
            RemoteResponse = remoteResponse;
            DataMask = dataMask;

            // Adds bits 4 to 7 above the setting and start bits the base already set. For example,
            // scriptSetting, dataResponse and dataMask give 0x01 | 0x20 | 0x10 = 0x31. The frame
            // has no payload, so these bits are the only place the options travel.
            cfg_cmd = (byte)(cfg_cmd |
                             (headerResponse ? 1 << 6 : 0) |
                             (dataResponse ? 1 << 5 : 0) |
                             (remoteResponse ? 1 << 7 : 0) |
                             (dataMask ? 1 << 4 : 0));
        }

        /// <summary>
        /// Ctor used to request the script settings from device
        /// </summary>
        public FrameResponseScriptConfiguration(byte scriptNumber)
            : base(CommandTypes.Response, scriptNumber)
        {

        }
    }
}
