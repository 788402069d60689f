/*
 * Holds the serial number reported by the device, both as raw bytes and as uppercase hex text.
 * This frame is only received, so DataToBeSent throws.
 */
using System;


namespace Calmelia.CanSnifferModel
{
    public class FrameCanSerialNumberAcknowledge : FrameLLC
    {
        public FrameCanSerialNumberAcknowledge(byte flag, byte[] serialNumber)
            : base(flag, serialNumber)
        {
            this.SerialNumber = serialNumber;
        }

        public override string ToString()
        {
            return "Serial Number: " + this.SerialNumberText;
        }

        public byte[] SerialNumber { get; private set; }
        /// <summary>
        /// Hex digits with no separators: bytes {0x01, 0xAB} give "01AB".
        /// </summary>
        public string SerialNumberText
        {
            get
            {
                return BitConverter.ToString(SerialNumber).Replace("-", "");
            }
        }

        public override byte[] DataToBeSent
        {
            get { throw new NotSupportedException(); }
        }
    }
}
