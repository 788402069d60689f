/*
 * Finds sniffer devices by probing every serial port once for each listed baud rate, and then once
 * more at the Bluetooth rate if that option is on. Each pass starts one ScannerModule per port
 * that no earlier pass identified. It then waits, blocking the calling thread, until every module
 * reports ScanningEnded. The modules that got an acknowledgement add their device spec to the
 * result list. When all passes are done, the finished list replaces COMs in one step, and
 * IsScanning and COMs raise PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Class is deprecated
    /// </summary>
    [Obsolete]
    public class SOLROVELSnifferDevicesScanner : IATMXDeviceScannner, INotifyPropertyChanged
    {
        /// <summary>
        /// The passes run in array order, so 1500000 is tried before 1000000. Each Key is the baud
        /// rate given to every probe in that pass.
        /// </summary>
        private static readonly KeyValuePair<int, string>[] AvailableComSpeeds = new[]
                                                                                     {
                                                                                         new KeyValuePair<int, string>(
                                                                                             1500000, "PCI"),
                                                                                         new KeyValuePair<int, string>(
                                                                                            1000000, "SOLROVEL960")
                                                                                     };

        private static readonly int BlueToothComSpeed = 115200;
        /// <summary>
        /// Milliseconds a probe may spend opening its port before its connection timer disposes it.
        /// The Bluetooth pass allows 20000 instead.
        /// </summary>
        private static readonly int NormalDeviceConnectionTimeout = 1000;
        private static readonly int BlueToothDeviceConnectionTimeout = 20000;

        private bool scanning;
        /// <summary>
        /// Milliseconds each probe waits for an acknowledgement after sending its configuration
        /// frames. The default is 300.
        /// </summary>
        private int timeout;
        private bool bluetooth;


        public IEnumerable<CalmeliaSnifferDeviceSpec> COMs
        {
            get { return devices; }
        }

        public bool IsScanning
        {
            get
            {
                return scanning;
            }
            private set
            {
                scanning = value;
                NotifyPropertyChange("IsScanning");
            }
        }

        public bool BlueTooth
        {
            get
            {
                return bluetooth;
            }
            set
            {
                bluetooth = value;
                NotifyPropertyChange("BlueTooth");
            }
        }

        /// <summary>
        /// Replaced as a whole at the end of Scan, so COMs keeps returning the previous result
        /// while a scan runs.
        /// </summary>
        private List<CalmeliaSnifferDeviceSpec> devices = new List<CalmeliaSnifferDeviceSpec>();
        private object synchObject = new object();

        public SOLROVELSnifferDevicesScanner(int timeout = 300)
        {
            this.timeout = timeout;
        }

        public void Scan()
        {
            // Serializes scans: a second caller blocks until the first one finishes and then runs
            // a full scan of its own.
            lock (synchObject)
            {
                IsScanning = true;
                List<CalmeliaSnifferDeviceSpec> coms = new List<CalmeliaSnifferDeviceSpec>();
                string[] comPorts = SerialPort.GetPortNames();

                foreach (var comSpeed in AvailableComSpeeds)
                {
                    // Ports already acknowledged are skipped. A port that answered at 1500000 is
                    // not reopened at 1000000, so it keeps its first spec.
                    var scanners = comPorts.Where(x => !coms.Exists(y => y.COMName == x))
                                        .Select(x => new ScannerModule(x, comSpeed.Key, timeout, NormalDeviceConnectionTimeout, SnifferDeviceTypes.None)).ToList();
                    scanners.ForEach(x => x.Start());

                    // Polls every millisecond until each probe has either failed, timed out or
                    // finished identifying its device.
                    while (scanners.Any(x => !x.ScanningEnded))
                    {
                        Thread.Sleep(1);
                    }

                    coms.AddRange(scanners.Where(x=>x.Acknowledge).Select(x => x.CalmeliaDeviceSpec));
                }

                // Uses the same exclusion, so only ports still silent after the normal passes are
                // retried with the longer Bluetooth connection timeout.
                if (bluetooth)
                {
                    var scanners = comPorts.Where(x => !coms.Exists(y => y.COMName == x))
                                    .Select(x => new ScannerModule(x, BlueToothComSpeed, timeout, BlueToothDeviceConnectionTimeout, SnifferDeviceTypes.None)).ToList();
                    scanners.ForEach(x => x.Start());

                    while (scanners.Any(x => !x.ScanningEnded))
                    {
                        Thread.Sleep(1);
                    }

                    coms.AddRange(scanners.Where(x => x.Acknowledge).Select(x => x.CalmeliaDeviceSpec));
                }

                devices = coms;
                NotifyPropertyChange("COMs");
                IsScanning = false;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            var copyPropertyChangedEvent = PropertyChanged;
            if (copyPropertyChangedEvent != null)
            {
                copyPropertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
