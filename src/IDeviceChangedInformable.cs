/*
 * Announces through a single event that the device has changed.
 */
using System;
using Calmelia.CanSnifferModel.Annotations;

namespace Calmelia.CanSnifferModel
{
    public interface IDeviceChangedInformable
    {
        event EventHandler DeviceChanged;
    }
}
