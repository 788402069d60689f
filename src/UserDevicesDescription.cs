/*
 * Copies user descriptions onto detected devices. SOLROVEL965 devices are matched by serial number
 * first; any device is otherwise matched by port name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    public class UserDevicesDescription
    {
        List<DeviceInfo> ports = new List<DeviceInfo>();
        public List<DeviceInfo> Ports
        {
            get
            {
                return ports;
            }
        }

        /// <summary>
        /// On a port match for an SOLROVEL965 device, a non-empty serial number is copied into the
        /// entry's MAC, so the device is found by serial next time, even on another port. With no
        /// match, AdditionalDescription is left unchanged.
        /// </summary>
        public void CheckDevice(CalmeliaSnifferDeviceSpec deviceSpec)
        {
            if (deviceSpec.DeviceType == SnifferDeviceTypes.SOLROVEL965)
            {
                var item = ports.FirstOrDefault(x => x.MAC == deviceSpec.SerialNumber);
                if (item != null)
                {
                    deviceSpec.AdditionalDescription = item.Description;
                    return;
                }
            }
            var res = ports.FirstOrDefault(x => x.COM == deviceSpec.COMName);
            if (res != null)
            {
                deviceSpec.AdditionalDescription = res.Description;
                if (deviceSpec.DeviceType == SnifferDeviceTypes.SOLROVEL965 && deviceSpec.SerialNumber != null && deviceSpec.SerialNumber != string.Empty && deviceSpec.SerialNumber != res.MAC)
                    res.MAC = deviceSpec.SerialNumber;
            }
        }

        public class DeviceInfo
        {
            public string COM { get; set; }
            public string MAC { get; set; }
            public string Description { get; set; }
        }
    }
}
