using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Calmelia.CanSnifferModel;
using StandIns;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    /// <summary>
    /// These tests share the table behind the WMI stand-in, so they run one after another.
    /// </summary>
    public class DeviceScanTests : IDisposable
    {
        private readonly List<IDisposable> sniffers = new List<IDisposable>();

        /// <summary>
        /// How long a probe waits for an answer: long enough for a busy machine.
        /// </summary>
        private const int AnswerTimeout = 2000;

        /// <summary>
        /// xUnit builds a new instance for each test. Clearing here, as well as in Dispose, keeps
        /// rows or failing classes left by earlier code out of the test.
        /// </summary>
        public DeviceScanTests()
        {
            ManagementTable.Clear();
        }

        public void Dispose()
        {
            sniffers.ForEach(x => x.Dispose());
            // Clear drops the rows and the classes set by SetFailing, but not the started
            // watchers; only ManagementEventWatcher.Dispose removes those.
            ManagementTable.Clear();
        }

        private SnifferStandIn Sniffer(string port, SnifferDeviceTypes type, byte[] version, byte[] serialNumber = null)
        {
            var sniffer = new SnifferStandIn(port, type, version, CANSpeed.KBPS500, serialNumber);
            sniffers.Add(sniffer);
            return sniffer;
        }

        /// <summary>
        /// The caption puts the port name in brackets, so port COM41 gives "USB Serial Port
        /// (COM41)". Adding the row also raises any started creation watcher for Win32_PnPEntity.
        /// </summary>
        private static ManagementObject PlugAndPlay(string deviceId, string port)
        {
            return ManagementTable.Add("root\\CIMV2", "Win32_PnPEntity",
                new Dictionary<string, object> { { "PNPDeviceID", deviceId }, { "Caption", "USB Serial Port (" + port + ")" } });
        }

        /// <summary>
        /// The handler is attached before Scan so that changes made during the scan are caught. It
        /// reads IsScanning at the moment each event is raised, so a scan that finds devices gives
        /// IsScanning:True, COMs, IsScanning:False.
        /// </summary>
        private static List<string> Scan(IATMXDeviceScannner scanner)
        {
            var changes = new List<string>();
            scanner.PropertyChanged += (sender, e) => changes.Add(e.PropertyName + (e.PropertyName == "IsScanning" ? ":" + scanner.IsScanning : ""));
            scanner.Scan();
            return changes;
        }

        [Fact]
        public void ScanFindsTheSnifferBehindAPlugAndPlayPort()
        {
            Sniffer("COM41", SnifferDeviceTypes.SOLROVEL960, Encoding.ASCII.GetBytes("abc"));
            PlugAndPlay("FTDIBUS\\VID_0403+PID_6001+A1\\0000", "COM41");
            var scanner = new WMIATMXDeviceScanner(AnswerTimeout);

            var changes = Scan(scanner);

            // The scanner is expected to find the sniffer through the plug-and-play row alone. It
            // should report the sniffer as a SOLROVEL960DeviceSpec at 1000000 baud, with the ASCII
            // version bytes "abc" as its description.
            Assert.Equal(new[] { "IsScanning:True", "COMs", "IsScanning:False" }, changes);
            var device = Assert.IsType<SOLROVEL960DeviceSpec>(Assert.Single(scanner.COMs));
            Assert.Equal("COM41", device.COMName);
            Assert.Equal(1000000, device.BaudRate);
            Assert.Equal(SnifferDeviceTypes.SOLROVEL960, device.DeviceType);
            Assert.Equal("abc", device.VersionDescription);
        }

        [Fact]
        public void ScanTellsTheDeviceTypesApart()
        {
            // The serial bytes 0x12, 0x34, 0xAB are expected to appear as the hex text "1234AB".
            Sniffer("COM42", SnifferDeviceTypes.SOLROVEL965, new byte[] { 3, 1 }, new byte[] { 0x12, 0x34, 0xAB });
            Sniffer("COM43", SnifferDeviceTypes.PCICAN, new byte[] { 1, 2, 0x01, 0x2C });
            PlugAndPlay("USB\\VID_0483&PID_5740\\1", "COM42");
            PlugAndPlay("OXMF\\PCI_1", "COM43");
            var scanner = new WMIATMXDeviceScanner(AnswerTimeout);

            scanner.Scan();

            // Sorting by port name makes the indexes independent of the order in which the scanner
            // lists its devices.
            var devices = scanner.COMs.OrderBy(x => x.COMName).ToList();
            Assert.Equal(2, devices.Count);
            Assert.Equal(SnifferDeviceTypes.SOLROVEL965, devices[0].DeviceType);
            Assert.Equal("1234AB", devices[0].SerialNumber);
            Assert.Equal(1000000, devices[0].BaudRate);
            var pciCan = Assert.IsType<PCICANDeviceSpec>(devices[1]);
            // PCICAN is expected at 1500000 baud, while the other two types are expected at
            // 1000000.
            Assert.Equal(1500000, pciCan.BaudRate);
            Assert.Equal("1.2 / 2014-10-28", pciCan.VersionDescription);
        }

        [Fact]
        public void SerialNumberThatFollowsTheAcknowledgeLaterIsRead()
        {
            // The stand-in acknowledges as a PCICAN and sends no serial number of its own; the
            // probe is set to take it for a SOLROVEL965, so it waits for one.
            var sniffer = Sniffer("COM40", SnifferDeviceTypes.PCICAN, new byte[] { 3, 1 });
            // The probe is built directly for one port at baud 1000000, waits AnswerTimeout for an
            // answer, and is told to expect a SOLROVEL965.
            var probe = new ScannerModule("COM40", 1000000, AnswerTimeout, 3000, SnifferDeviceTypes.SOLROVEL965);

            probe.Start();
            Assert.True(Wait.Until(() => probe.Acknowledge));
            // After the acknowledge the probe must still be running, because no serial number has
            // come yet.
            Assert.False(probe.ScanningEnded);
            sniffer.Write(Bytes.WithCheckSum(0x63, 0x43, 0x18, 0x00, 0x12, 0x34, 0xAB));

            Assert.True(Wait.Until(() => probe.ScanningEnded));
            Assert.Equal("1234AB", probe.CalmeliaDeviceSpec.SerialNumber);
            Assert.Equal(SnifferDeviceTypes.SOLROVEL965, probe.CalmeliaDeviceSpec.DeviceType);
        }

        [Fact]
        public void PortsThatAnswerNothingGiveNoDevice()
        {
            // COM44 answers as None with no version, and COM45 has a row but no sniffer behind it.
            // The third row names COM1 under a different device id. None of them should yield a
            // device.
            Sniffer("COM44", SnifferDeviceTypes.None, new byte[0]);
            PlugAndPlay("FTDIBUS\\A", "COM44");
            PlugAndPlay("FTDIBUS\\B", "COM45");
            ManagementTable.Add("root\\CIMV2", "Win32_PnPEntity", new Dictionary<string, object> { { "PNPDeviceID", "ACPI\\PNP0501" }, { "Caption", "Port (COM1)" } });
            // Using 300 instead of AnswerTimeout shortens the wait on ports that stay silent.
            var scanner = new WMIATMXDeviceScanner(300);

            var changes = Scan(scanner);

            Assert.Empty(scanner.COMs);
            Assert.Equal("IsScanning:False", changes.Last());
        }

        [Fact]
        public void ScanFallsBackToSerialPortNamesAndThenToAllPorts()
        {
            Sniffer("COM46", SnifferDeviceTypes.SOLROVEL960, Encoding.ASCII.GetBytes("xyz"));
            // SetFailing with no exception makes the class throw ManagementException. The only row
            // left is then the MSSerial_PortName row under root\WMI, so finding COM46 shows that
            // the scanner turns to that class.
            ManagementTable.SetFailing("Win32_PnPEntity", true);
            ManagementTable.Add("root\\WMI", "MSSerial_PortName", new Dictionary<string, object> { { "InstanceName", "FTDIBUS\\VID_0403\\0" }, { "PortName", "COM46" } });
            var scanner = new WMIATMXDeviceScanner(AnswerTimeout);

            scanner.Scan();

            Assert.Equal("COM46", Assert.Single(scanner.COMs).COMName);

            ManagementTable.SetFailing("MSSerial_PortName", true);
            // With both classes failing, the result is expected to be empty, and COMs is still
            // expected between the two IsScanning changes.
            var changes = Scan(scanner);

            Assert.Empty(scanner.COMs);
            Assert.Equal(new[] { "IsScanning:True", "COMs", "IsScanning:False" }, changes);
#pragma warning disable CS0612
            // CS0612 is the compiler's warning for using a member marked obsolete. Both of these
            // scanners are expected to give the same three-step sequence and no device.
            foreach (IATMXDeviceScannner portsScanner in new IATMXDeviceScannner[] { new SOLROVELSnifferDevicesScanner(), new StubSOLROVELDeviceScanner() })
#pragma warning restore CS0612
            {
                Assert.Equal(new[] { "IsScanning:True", "COMs", "IsScanning:False" }, Scan(portsScanner));
                Assert.Empty(portsScanner.COMs);
            }
        }

        [Fact]
        public void ScanThatFailedCanRunAgain()
        {
            Sniffer("COM38", SnifferDeviceTypes.SOLROVEL960, Encoding.ASCII.GetBytes("abc"));
            PlugAndPlay("FTDIBUS\\A", "COM38");
            // The COMException is expected to pass out of Scan, and IsScanning is expected to be
            // false afterwards. Once the failure is lifted, the same scanner should find COM38.
            ManagementTable.SetFailing("Win32_PnPEntity", true, new COMException("The RPC server is unavailable"));
            var scanner = new WMIATMXDeviceScanner(AnswerTimeout);

            Assert.Throws<COMException>(() => scanner.Scan());
            Assert.False(scanner.IsScanning);

            ManagementTable.SetFailing("Win32_PnPEntity", false);
            scanner.Scan();
            Assert.Equal("COM38", Assert.Single(scanner.COMs).COMName);
        }

        [Fact]
        public void StoredDescriptionsFollowTheFoundDevices()
        {
            Sniffer("COM47", SnifferDeviceTypes.SOLROVEL960, Encoding.ASCII.GetBytes("abc"));
            Sniffer("COM48", SnifferDeviceTypes.SOLROVEL965, new byte[] { 3 }, new byte[] { 0x12, 0x34 });
            PlugAndPlay("FTDIBUS\\A", "COM47");
            PlugAndPlay("USB\\B", "COM48");
            var descriptions = new UserDevicesDescription();
            descriptions.Ports.Add(new UserDevicesDescription.DeviceInfo { COM = "COM47", Description = "bench" });
            descriptions.Ports.Add(new UserDevicesDescription.DeviceInfo { COM = "COM9", MAC = "1234", Description = "car" });
            var scanner = new WMIATMXDeviceScanner(AnswerTimeout);
            // The linker ties the stored descriptions to the scanner before the scan: COM47 is
            // stored by port, and COM9 carries MAC "1234".
            new UserDescriptionLinker(scanner, descriptions);

            scanner.Scan();

            var devices = scanner.COMs.OrderBy(x => x.COMName).ToList();
            // "car" lands on the COM48 device even though COM9 is stored for it; that device's
            // serial bytes 0x12, 0x34 give "1234", the stored MAC.
            Assert.Equal(new[] { "bench", "car" }, devices.Select(x => x.AdditionalDescription));
            devices[0].AdditionalDescription = "desk";
            devices[1].COMName = "COM49";
            devices[1].AdditionalDescription = "truck";
            // Description edits are expected to reach the stored entries, but the port change on
            // the second device leaves COM9 as it was stored.
            Assert.Equal(new[] { "COM47:desk:", "COM9:truck:1234" }, descriptions.Ports.Select(x => x.COM + ":" + x.Description + ":" + x.MAC));
            descriptions.Ports.Clear();
            devices[0].AdditionalDescription = "new";
            // With the stored list emptied, a description edit is expected to add a new entry with
            // the device's port and no MAC.
            Assert.Equal("COM47:new:", descriptions.Ports.Select(x => x.COM + ":" + x.Description + ":" + x.MAC).Single());
        }

        [Fact]
        public void DescriptionsAreSavedAndReadBack()
        {
            var saver = new UserDevicesDescriptionXMLSaver("Devices");
            saver.UserDeviceDescription.Ports.Add(new UserDevicesDescription.DeviceInfo { COM = "COM3", Description = "Bench" });
            saver.UserDeviceDescription.Ports.Add(new UserDevicesDescription.DeviceInfo { COM = "COM4", MAC = "1234", Description = "Car" });
            var settings = Xml.Write(saver.WriteXml);
            var withoutDescription = settings.OwnerDocument.CreateElement("Elem");
            withoutDescription.SetAttribute("com", "COM5");
            // The extra Elem has a com attribute but no description; the reader is expected to
            // skip it and return only the two saved entries.
            settings["Devices"].AppendChild(withoutDescription);

            var loaded = new UserDevicesDescriptionXMLSaver("Devices");
            loaded.ReadXml(settings);

            Assert.Equal(new[] { "COM3:Bench:", "COM4:Car:1234" }, loaded.UserDeviceDescription.Ports.Select(x => x.COM + ":" + x.Description + ":" + x.MAC));
        }

        [Fact]
        public void PluggingAndUnpluggingIsReported()
        {
            var informer = new WMIDeviceChangedInformer();
            int changes = 0;
            // ManagementTable.Raise calls watchers on the thread that adds or removes a row, so
            // the count can be checked right after each call.
            informer.DeviceChanged += (sender, e) => changes++;

            var row = PlugAndPlay("USB\\C", "COM50");
            ManagementTable.Remove(row);
            // One change is expected for the add and one for the remove.
            Assert.Equal(2, changes);

            informer.Dispose();
            ManagementTable.Remove(PlugAndPlay("USB\\D", "COM50"));
            // After informer.Dispose, plugging and unplugging again is expected to add nothing.
            Assert.Equal(2, changes);
        }
    }
}
