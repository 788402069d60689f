/*
 * Finds attached sniffers by listing candidate serial ports and probing each with a ScannerModule,
 * publishing the ports that answered through COMs and property-change notifications. The preferred
 * path asks WMI for all Plug and Play entities, matches their device id prefix against
 * AvailableDevices and pulls the COM name from the caption. If that query throws
 * ManagementException it asks the WMI serial port-name class instead, and if that throws too it
 * probes every port from SerialPort.GetPortNames at each baud rate of OldAvailableDevices in turn.
 * Scan blocks its caller until every probe ends, and the lock keeps two scans from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class WMIATMXDeviceScanner : IATMXDeviceScannner, INotifyPropertyChanged
    {
        /// <summary>
        /// One probe profile: the prefix a device id must start with, the baud rate and connection
        /// timeout passed to ScannerModule, and the device type reported for a port that answers.
        /// </summary>
        private struct DeviceInfo
        {
            public string deviceId;
            public int baudRate;
            public SnifferDeviceTypes deviceType;

            public int connectionTimeout;

            public DeviceInfo(int baudRate, string deviceId, SnifferDeviceTypes deviceType, int connectionTimeout)
            {
                this.baudRate = baudRate;
                this.deviceId = deviceId;
                this.deviceType = deviceType;
                this.connectionTimeout = connectionTimeout;
            }
        }

        /// <summary>
        /// Tried in this order for each Plug and Play entity and the first matching prefix wins, so
        /// reordering entries whose prefixes overlap changes the device type and baud rate chosen.
        /// </summary>
        private static readonly DeviceInfo[] AvailableDevices = new[]
        {
            new DeviceInfo(1500000,
                                    "OXMF", SnifferDeviceTypes.PCICAN, 3000),
            new DeviceInfo(1000000,
                "FTDIBUS", SnifferDeviceTypes.SOLROVEL960, 3000),
            new DeviceInfo(1000000,
                "USB", SnifferDeviceTypes.SOLROVEL965, 3000),
            new DeviceInfo(115200,
                "BTHENUM", SnifferDeviceTypes.SOLROVEL965Bt, 20000)
        };

        /// <summary>
        /// Matched against the port instance name; every matching entry adds its own probe, since
        /// this loop has no break.
        /// </summary>
        private static readonly DeviceInfo[] FallBackAvailableDevices = new[]
        {
            new DeviceInfo(1500000,
                                    "OXMF", SnifferDeviceTypes.PCICAN, 3000),
            new DeviceInfo(1000000,
                "FTDIBUS", SnifferDeviceTypes.SOLROVEL960, 3000),
            new DeviceInfo(1000000,
                "USB", SnifferDeviceTypes.SOLROVEL965, 3000),
            new DeviceInfo(115200,
                "BTHENUM", SnifferDeviceTypes.SOLROVEL965Bt, 20000)
        };

        /// <summary>
        /// Baud rates tried in this order over all ports; a port that answered at one rate is left
        /// out of the later rounds.
        /// </summary>
        private static readonly DeviceInfo[] OldAvailableDevices = new[]
        {
            new DeviceInfo(2000000, string.Empty, SnifferDeviceTypes.SOLROVEL965, 3000),
            new DeviceInfo(1500000, string.Empty, SnifferDeviceTypes.PCICAN, 3000),
            new DeviceInfo(1000000, string.Empty, SnifferDeviceTypes.SOLROVEL960, 3000),
            new DeviceInfo(115200, string.Empty, SnifferDeviceTypes.SOLROVEL965Bt, 20000)
        };

        private bool scanning = false;
        /// <summary>
        /// Passed to every ScannerModule together with the per-profile connection timeout.
        /// </summary>
        private int timeout;
        /// <summary>
        /// Replaced as a whole at the end of a scan, so an enumeration taken from COMs earlier
        /// keeps the previous result.
        /// </summary>
        private List<CalmeliaSnifferDeviceSpec> devices = new List<CalmeliaSnifferDeviceSpec>();
        private object synchObject = new object();

        public WMIATMXDeviceScanner(int timeout)
        {
            this.timeout = timeout;
        }

        #region DevicesScanner Members

        public IEnumerable<CalmeliaSnifferDeviceSpec> COMs
        {
            get { return devices; }
        }

        public bool IsScanning
        {
            get { return scanning; }
            private set
            {
                scanning = value;
                NotifyPropertyChange("IsScanning");
            }
        }

        public void Scan()
        {
            // A call made while a scan runs returns at once; callers that pass this check together
            // are queued by the lock and each then runs a full scan.
            if (!IsScanning)
            {
                try
                {
                    lock (synchObject)
                    {
                        IsScanning = true;
                                     

                        List<CalmeliaSnifferDeviceSpec> coms = new List<CalmeliaSnifferDeviceSpec>();
                        List<ScannerModule> scanners = new List<ScannerModule>();
                        // Takes the first COM name in the caption, so "Serial Port (COM7)" gives COM7.
                        Regex portRegex = new Regex(@"(COM\d+)");
                        try
                        {
                            ManagementObjectSearcher wSearcher = new ManagementObjectSearcher("root\\CIMV2",
                                                                                              "SELECT * FROM Win32_PnPEntity");
                            foreach (ManagementObject mObject in wSearcher.Get())
                            {
                                object deviceId = mObject["PNPDeviceID"];
                                if (deviceId != null)
                                {
                                    foreach (DeviceInfo di in AvailableDevices)
                                    {
                                        if (deviceId.ToString().StartsWith(di.deviceId))
                                        {
                                            object caption = mObject["Caption"];
                                            if (caption != null)
                                            {
                                                Match m = portRegex.Match(caption.ToString());
                                                if (m.Success)
                                                {
                                                    scanners.Add(new ScannerModule(m.Value, di.baudRate, timeout, di.connectionTimeout, di.deviceType));
                                                    // One probe per entity: later profiles are not
                                                    // checked once one matched and gave a port name.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (ManagementException)
                        {
                            // Reached only when the Plug and Play query throws ManagementException;
                            // modules collected before the throw stay in scanners.
                            try
                            {
                                ManagementObjectSearcher wSearcher = new ManagementObjectSearcher("root\\WMI",
                                                                                              "SELECT * FROM MSSerial_PortName");
                                foreach (ManagementObject mObject in wSearcher.Get())
                                {
                                    object deviceId = mObject["InstanceName"];
                                    if (deviceId != null)
                                    {
                                        foreach (DeviceInfo di in FallBackAvailableDevices)
                                        {
                                            if (deviceId.ToString().StartsWith(di.deviceId))
                                            {
                                                object portName = mObject["PortName"];
                                                if (portName != null)
                                                {
                                                    scanners.Add(new ScannerModule(portName.ToString(), di.baudRate, timeout, di.connectionTimeout, di.deviceType));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (ManagementException)
                            {
                                // Last resort without device ids: each round builds fresh modules for
                                // the ports not yet confirmed, starts them all and waits for them.
                                string[] ports = SerialPort.GetPortNames();
                                foreach (DeviceInfo di in OldAvailableDevices)
                                {
                                    scanners = ports.Where(x => !coms.Exists(y => y.COMName == x)).Select(x => new ScannerModule(x, di.baudRate, timeout, di.connectionTimeout, di.deviceType)).ToList();
                                    scanners.ForEach(x => x.Start());
                                    // Waits on this thread with 1 ms sleeps until every module reports
                                    // ScanningEnded.
                                    while (scanners.Any(x => !x.ScanningEnded))
                                    {
                                        Thread.Sleep(1);
                                    }
                                    coms.AddRange(scanners.Where(x => x.Acknowledge).Select(x => x.CalmeliaDeviceSpec));
                                }
                                // This path publishes its result and clears IsScanning itself,
                                // returning while still holding the lock.
                                devices = coms;
                                NotifyPropertyChange("COMs");
                                IsScanning = false;
                                return;
                            }
                        }

                        // All probes are started before waiting, and only modules that set Acknowledge
                        // contribute their CalmeliaDeviceSpec.
                        scanners.ForEach(x => x.Start());
                        while (scanners.Any(x => !x.ScanningEnded))
                        {
                            Thread.Sleep(1);
                        }
                        coms.AddRange(scanners.Where(x => x.Acknowledge).Select(x => x.CalmeliaDeviceSpec));
                        devices = coms;
                    }
                }
                catch
                {
                    // A failure other than ManagementException ends the scan too, so a later Scan
                    // runs again; the exception goes on to the caller.
                    IsScanning = false;
                    throw;
                }
                // Notifications go out after the lock is released, on the thread that called Scan.
                NotifyPropertyChange("COMs");
                IsScanning = false;
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on the calling thread; with no subscribers nothing happens.
        /// </summary>
        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
