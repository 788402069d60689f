/*
 * Announces through a single event that the device has changed.
 */
using System;

namespace Calmelia.CanSnifferModel
{
    public interface IDeviceChangedInformable
    {
        event EventHandler DeviceChanged;
    }
}
