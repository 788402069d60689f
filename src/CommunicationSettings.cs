/*
 * Holds the bus connection settings. Setting the CAN speed, time stamp, silent mode or
 * sent-returning value through its property raises PropertyChanged, even when the new value equals
 * the old one. Bluetooth scanning and the two WithoutNotify setters change state without raising
 * any event.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Calmelia.CanSnifferModel
{
    public class CommunicationSettings : INotifyPropertyChanged
    {
        private CANSpeed canSpeed;
        private bool timeStamp;
        private bool sentReturning;
        private bool scanBluetoothDevices;
        private bool silentMode;

        public CANSpeed CANSpeed
        {
            get
            {
                return this.canSpeed;
            }
            set
            {
                canSpeed = value;
                NotifyPropertyChange("CANSpeed");
            }
        }

        public bool TimeStamp
        {
            get { return this.timeStamp; }
            set
            {
                this.timeStamp = value;
                NotifyPropertyChange("TimeStamp");
            }
        }

        public bool SilentMode
        {
            get
            {
                return silentMode;
            }
            set
            {
                silentMode = value;
                NotifyPropertyChange("SilentMode");
            }
        }

        /// <summary>
        /// This is write-only and excluded from XML serialization. It stores the time stamp without
        /// raising PropertyChanged.
        /// </summary>
        [XmlIgnore]
        public bool TimeStampWithoutNotify { set { this.timeStamp = value; } }

        [XmlIgnore]
        public bool SilentModeWithoutNotify { set { this.silentMode = value; } }

        /// <summary>
        /// XmlSerializer leaves this out of its output, unlike CANSpeed, TimeStamp and SilentMode.
        /// </summary>
        [XmlIgnore]
        public bool SentReturning
        {
            get { return this.sentReturning; }
            set
            {
                this.sentReturning = value;
                NotifyPropertyChange("SentReturning");
            }
        }

        /// <summary>
        /// Setting this raises no PropertyChanged event.
        /// </summary>
        public bool BlueTooth
        {
            get { return scanBluetoothDevices; }
            set { scanBluetoothDevices = value; }
        }

        /// <summary>
        /// Defaults to the KBPS500 speed. Both constructors set the field directly, so no event is
        /// raised during construction.
        /// </summary>
        public CommunicationSettings() : this(CANSpeed.KBPS500) { }

        public CommunicationSettings(CANSpeed canSpeed)
        {
            this.canSpeed = canSpeed;
        }



        #region INotifyPropertyChange block

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(String propertyName)
        {
            // Copying the delegate first means that if a handler is removed on another thread
            // between the null check and the call, no NullReferenceException follows.
            var eventHandler = this.PropertyChanged;

            if (eventHandler != null)
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
