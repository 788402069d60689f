/*
 * Fakes a scan by reporting every serial port name the system lists as an SOLROVEL960 device at
 * 1000000 baud, without opening any port. Its version bytes are the ASCII letters "abc", so
 * VersionDescription shows "abc". It raises the same IsScanning and COMs notifications as the real
 * scanner, so it can stand in for it behind IATMXDeviceScannner.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;

namespace Calmelia.CanSnifferModel
{
    public class StubSOLROVELDeviceScanner : IATMXDeviceScannner, INotifyPropertyChanged
    {
        private bool isScanning;

        public IEnumerable<CalmeliaSnifferDeviceSpec> COMs
        {
            get;
            private set;
        }

        public bool IsScanning
        {
            get
            {
                return isScanning;
            }
            private set
            {
                isScanning = value;
                NotifyPropertyChange("IsScanning");
            }
        }
        public void Scan()
        {
            // The flag is checked without a lock. It only turns away a call made while this same
            // scan is still running, for example one made from a PropertyChanged handler.
            if (!isScanning)
            {
                IsScanning = true;
                List<CalmeliaSnifferDeviceSpec> devices = new List<CalmeliaSnifferDeviceSpec>();
                string[] comPorts = SerialPort.GetPortNames();

                foreach (string port in comPorts)
                {
                    devices.Add(new SOLROVEL960DeviceSpec(port, 1000000, new byte[] { (byte)'a', (byte)'b', (byte)'c' }, string.Empty));
                }

                // COMs stays null until the first Scan call completes.
                COMs = devices;
                NotifyPropertyChange("COMs");
                IsScanning = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            var copyPropertyChangedEvent = PropertyChanged;
            if (copyPropertyChangedEvent != null)
            {
                copyPropertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
