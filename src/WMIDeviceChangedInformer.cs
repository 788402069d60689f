/*
 * Reports devices being plugged in and unplugged by running two WMI event queries, one for created
 * and one for deleted Win32_PnPEntity instances. Both queries feed one handler, which raises
 * DeviceChanged. Dispose releases both watchers.
 */
using System;
using System.Management;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// a class responsible for subscribing to DeviceAdded and DeviceRemoved events thru WMI technology, and providing a corresponding event
    /// </summary>
    public class WMIDeviceChangedInformer : IDeviceChangedInformable, IDisposable
    {
        ManagementEventWatcher watcherAdded;
        ManagementEventWatcher watcherRemoved;
        bool alreadyDisposed = false;

        public WMIDeviceChangedInformer()
        {
            // WITHIN 5 makes WMI poll for changes every five seconds, so an event can arrive up to
            // that long after the device changes.
            watcherAdded = new ManagementEventWatcher("SELECT * FROM __InstanceCreationEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_PnPEntity'");
            watcherAdded.EventArrived += new EventArrivedEventHandler(DeviceChangeEventReceived);
            watcherRemoved = new ManagementEventWatcher("SELECT * FROM __InstanceDeletionEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_PnPEntity'");
            watcherRemoved.EventArrived += new EventArrivedEventHandler(DeviceChangeEventReceived);
            // An exception from Start is caught, so construction still succeeds; if watcherAdded
            // fails to start, watcherRemoved is not started either.
            try
            {
                watcherAdded.Start();
                watcherRemoved.Start();
            }
            catch(Exception)
            {

            }
        }

        private void DeviceChangeEventReceived(object sender, EventArrivedEventArgs e)
        {
            if (DeviceChanged != null)
            {
                // Forwards the watcher as sender and the EventArrivedEventArgs as arguments.
                // Handlers can tell an addition from a removal only through the sender or the
                // event data.
                DeviceChanged(sender, e);
            }
        }

        public event EventHandler DeviceChanged;

        /// <summary>
        /// IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// IDisposable implementation
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here, so the watchers are disposed only once.
            if (alreadyDisposed)
                return;

            if (disposing)
            {
                watcherAdded.Dispose();
                watcherRemoved.Dispose();
            }
            alreadyDisposed = true;
        }
    }
}
