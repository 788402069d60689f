/*
 * Holds what a scan learned about one device: port, baud rate, device type, raw version bytes,
 * serial number and a free-text description. Every setter except DeviceType raises PropertyChanged
 * for UI binding. Each subclass fixes the reported device type and turns the raw version bytes
 * into display text in its own way.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Calmelia.CanSnifferModel
{
    public abstract class CalmeliaSnifferDeviceSpec : INotifyPropertyChanged
    {
        private string comName;
        private string additionalDescription;
        private int baudRate;
        private byte[] versionID;

        private SnifferDeviceTypes deviceType;

        private string serialNumber;

        /// <summary>
        /// Subclasses derive this from VersionID. It is read by ToString and is not raised through
        /// PropertyChanged.
        /// </summary>
        public abstract string VersionDescription
        {
            get;
        }

        public string COMName
        {
            get
            {
                return comName;
            }
            set
            {
                comName = value;
                NotifyPropertyChange("COMName");
            }
        }

        public int BaudRate
        {
            get
            {
                return baudRate;
            }
            set
            {
                baudRate = value;
                NotifyPropertyChange("BaudRate");
            }
        }

        public string AdditionalDescription
        {
            get
            {
                return additionalDescription;
            }
            set
            {
                // Unlike the other setters, assigning the same text again raises no notification.
                if (value != additionalDescription)
                {
                    additionalDescription = value;
                    NotifyPropertyChange("AdditionalDescription");
                }
            }
        }

        public SnifferDeviceTypes DeviceType
        {
            get
            {
                return deviceType;
            }
            // Internal and silent: the scanner changes it after construction to relabel an
            // SOLROVEL960 spec as another device type.
            internal set
            {
                deviceType = value;
            }
        }

        public byte[] VersionID
        {
            get
            {
                return versionID;
            }
            set
            {
                versionID = value;
                NotifyPropertyChange("VersionID");
            }
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
                NotifyPropertyChange("SerialNumber");
            }
        }

        /// <summary>
        /// Fields are set directly, so building a spec raises no PropertyChanged events.
        /// </summary>
        public CalmeliaSnifferDeviceSpec(string comName, int baudRate,SnifferDeviceTypes deviceType, byte[] version, string additionalDescription)
        {
            this.comName = comName;
            this.baudRate = baudRate;
            this.additionalDescription = additionalDescription;
            versionID = version;
            this.deviceType = deviceType;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            var copyPropertyChangedEvent = PropertyChanged;
            if (copyPropertyChangedEvent != null)
            {
                copyPropertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public override string ToString()
        {
            return "COM: " + comName + " DeviceType: " + deviceType + " Version: " + VersionDescription;
        }
    }

    public class SOLROVEL960DeviceSpec : CalmeliaSnifferDeviceSpec
    {
        public override string VersionDescription
        {
            get
            {
                if (VersionID != null)
                {
                    // The version bytes are shown as ASCII text. For example, bytes 'a','b','c'
                    // give "abc".
                    return Encoding.ASCII.GetString(VersionID);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public SOLROVEL960DeviceSpec(string comName, int baudRate, byte[] version, string additionalDescription)
            : base(comName, baudRate, SnifferDeviceTypes.SOLROVEL960,version, additionalDescription)
        {

        }
    }

    public class PCICANDeviceSpec : CalmeliaSnifferDeviceSpec
    {

        public override string VersionDescription
        {
            get
            {
                // Fewer than four bytes, or none, give an empty string rather than an exception.
                if (VersionID != null && VersionID.Length >= 4)
                {
                    // The first two bytes form "major.minor". Reversing the array and reading a
                    // UInt16 at offset 0 on a little-endian machine gives VersionID[n-2]*256 +
                    // VersionID[n-1]. For example, {1,2,0x01,0x2C} gives "1.2 / " followed by the
                    // fixed base date plus 300 days, written as yyyy-MM-dd.
                    return VersionID[0] + "." + VersionID[1] + " / " +
                        new DateTime(2014, 1, 1).AddDays(BitConverter.ToUInt16(VersionID.Reverse().ToArray(), 0)).ToString("yyyy-MM-dd");
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        public PCICANDeviceSpec(string comName, int baudRate,byte[] version,string additionalDescription)
            : base(comName, baudRate, SnifferDeviceTypes.PCICAN, version,additionalDescription)
        {
        }
    }
}
