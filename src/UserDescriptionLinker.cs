/*
 * Keeps user-entered device descriptions in step with the devices the scanner finds. The
 * constructor subscribes to scanner property changes. When a scan starts, handlers are detached
 * from the current device list. When COMs is replaced, each device is passed to CheckDevice and
 * gets a handler attached. Later edits to a device's AdditionalDescription are written back into
 * the stored list.
 */
using System.ComponentModel;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    public class UserDescriptionLinker
    {
        private IATMXDeviceScannner deviceScanner;
        private UserDevicesDescription userDeviceDescriptions;

        public UserDescriptionLinker(IATMXDeviceScannner deviceScanner,
            UserDevicesDescription userDeviceDescriptions)
        {
            this.deviceScanner = deviceScanner;
            this.userDeviceDescriptions = userDeviceDescriptions;
            this.deviceScanner.PropertyChanged += OnDevicesChanged;
        }

        public void OnDevicesChanged(object sender, PropertyChangedEventArgs e)
        {
            // Detaching when a scan starts stops a device object that appears again after the
            // rescan from getting the handler twice, since the COMs branch below attaches it once
            // more.
            if (e.PropertyName == "IsScanning" && deviceScanner.IsScanning &&
                deviceScanner.COMs != null)
            {
                foreach (CalmeliaSnifferDeviceSpec port in deviceScanner.COMs)
                {
                    port.PropertyChanged -= OnDeviceSpecChanged;
                }
            }
            if (deviceScanner == sender && e.PropertyName == "COMs")
            {
                foreach (CalmeliaSnifferDeviceSpec port in deviceScanner.COMs)
                {
                    userDeviceDescriptions.CheckDevice(port);                    
                    port.PropertyChanged += OnDeviceSpecChanged;
                    
                }
            }
        }

        private void OnDeviceSpecChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AdditionalDescription")
            {
                CalmeliaSnifferDeviceSpec deviceSpec = sender as CalmeliaSnifferDeviceSpec;
                UserDevicesDescription.DeviceInfo info = null;
                // Only SOLROVEL965 devices are matched by serial number, which is stored as MAC.
                // Other types, or a serial with no entry, fall back to the port name.
                if (deviceSpec.DeviceType == SnifferDeviceTypes.SOLROVEL965)
                {
                    info = userDeviceDescriptions.Ports.FirstOrDefault(
                        x => x.MAC == deviceSpec.SerialNumber);
                }
                if (info == null)
                {
                    info = userDeviceDescriptions.Ports.FirstOrDefault(
                        x => x.COM == deviceSpec.COMName);
                }
                if (info!=null)
                {
                    info.Description = deviceSpec.AdditionalDescription;
                }
                else
                {
                    // With no matching entry, a new one records the port name, the description and
                    // the serial number.
                    userDeviceDescriptions.Ports.Add(new UserDevicesDescription.DeviceInfo() { COM = deviceSpec.COMName, Description = deviceSpec.AdditionalDescription, MAC = deviceSpec.SerialNumber });                    
                }
            }
        }
    }
}
