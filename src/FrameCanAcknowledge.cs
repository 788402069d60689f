/*
 * Represents the device's answer to a configuration request. It holds the CAN speed, the version
 * bytes, the device type and, in the amended layout, three option bits. One constructor parses
 * received data in either the amended or the older layout. The other builds an answer from a speed
 * and a version for sending, and DataToBeSent encodes it into eight bytes with a lead-in that
 * depends on the device type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    [Serializable]
    public class FrameCanAcknowledge : FrameLLC
    {
        #region public properties

        public byte[] VersionId { get; private set; }

        private DeviceConfiguration deviceConfiguration;
        public DeviceConfiguration DeviceConfiguration
        {
            get { return deviceConfiguration; }
        }

        public SnifferDeviceTypes DeviceType {get; private set;}
        #endregion public properties

        #region public const variables
		public const byte FirstDataByte = 0x6f;
		public const byte SecondDataByte = 0x6b;
		#endregion public const variables

        #region public methods
        public FrameCanAcknowledge(byte flag, byte[] data, SnifferDeviceTypes deviceType, bool amended = false)
            : base(flag, data)
        {
            this.DeviceType = deviceType;

            // Amended layout: byte 0 is the raw speed, byte 1 holds the option bits, and every
            // later byte is version. Example: data {s, 0x05, a, b} gives TimeValidity and Silent
            // true, SentReturning false, and VersionId {a, b}.
            if (amended)
            {
                if (data.Length >= 1)
                    deviceConfiguration.CanSpeed = (CANSpeed)data[0];

                if (data.Length >= 2)
                {
                    deviceConfiguration.TimeValidity = ((data[1] & 1) == 1);
                    deviceConfiguration.SentReturning = ((data[1] & 2) == 2);
                    deviceConfiguration.Silent = ((data[1] & 4) == 4);
                }

                if (data.Length > 2)
                {
                    this.VersionId = new byte[data.Length - 2];
                    Buffer.BlockCopy(data, 2, this.VersionId, 0, this.VersionId.Length);
                }
                else
                {
                    this.VersionId = new byte[0];
                }
            }
            else
            {
                // Older layout, matching GenerateData: byte 0 is 0x40 plus the speed, bytes 1 and
                // 2 are the two fixed bytes, and the version starts at byte 3.
                if (data.Length > 0)
                    deviceConfiguration.CanSpeed = (CANSpeed)(data[0] - 0x40);
                switch (this.DeviceType)
                {
                    case SnifferDeviceTypes.PCICAN:
                        // PCICAN carries four version bytes and the other types three. A shorter
                        // message leaves the version as zeros instead of failing.
                        VersionId = new byte[4];
                        if (data.Length >= 7)
                            Buffer.BlockCopy(data, 3, VersionId, 0, 4);
                        break;
                    case SnifferDeviceTypes.SOLROVEL960:
                    default:
                        VersionId = new byte[3];
                        if (data.Length >= 6)
                            Buffer.BlockCopy(data, 3, VersionId, 0, 3);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds an answer for sending. The flag and the first data byte are both 0x40 plus the
        /// speed, and VersionId shares the caller's array.
        /// </summary>
        public FrameCanAcknowledge(CANSpeed canSpeed, byte[] versionID, SnifferDeviceTypes deviceType)
            : base((byte)(0x40 + (byte)canSpeed), GenerateData(versionID, canSpeed))
        {
            deviceConfiguration.CanSpeed = canSpeed;
            DeviceType = deviceType;
            this.VersionId = versionID;
        }

        private static byte[] GenerateData(byte[] versionID, CANSpeed canSpeed)
        {
            var list = new List<byte>() { (byte)(0x40 + (byte)canSpeed), FirstDataByte, SecondDataByte };
            list.AddRange(versionID);
            return list.ToArray();
        }

        public override string ToString()
        {
            return "Configuration Acknowledge / VersionId: " + StringConversion.ByteArrayToString(VersionId, 16) + " CanSpeed: " + deviceConfiguration.CanSpeed + " Device_Type: " + DeviceType;
        }

        public override byte[] DataToBeSent
        {
            get
            {
                // Eight bytes: for SOLROVEL960 an extra leading synch, then the response synch, 0x40
                // plus the speed, and the two fixed bytes. This leaves three bytes for the version
                // on SOLROVEL960 and four otherwise.
                byte[] result = new byte[8];
                int i = 0;

                if (DeviceType == SnifferDeviceTypes.SOLROVEL960)
                    result[i++] = StrangeSynchForSOLROVEL960;
                result[i++] = SynchForInterfaceResponse;

                result[i++] = (byte)(0x40 + (byte)deviceConfiguration.CanSpeed);
                result[i++] = FirstDataByte;
                result[i++] = SecondDataByte;

                // The version is copied only when it fills all remaining bytes, and any extra
                // bytes are cut off. A shorter version leaves the tail as zeros. Example: PCICAN
                // with a 4-byte version fills bytes 4 to 7.
                if (VersionId.Length >= 8 - i)
                    System.Buffer.BlockCopy(VersionId, 0, result, i, 8 - i);

                return result;
            }
        }

        #endregion public methods
    }
}
