/*
 * Drives USB DFU firmware flashing for the UI. ScanDevices lists matching DFU devices through the
 * finder. BootProgram parses the file in FileName and starts an update on the chosen device path.
 * The progress events raised by the firmware updater then become bindable CurrentState,
 * Percentage, LoadError and Success values. The Loading flag, guarded by synch, lets only one
 * update run at a time. It is set when an update starts and cleared only by a progress event that
 * reports failure or reaches 100.
 */
using System.Collections.Generic;
using System.ComponentModel;
using DFU_Example;

namespace Calmelia.CanSnifferModel
{
    public class BootLoaderManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Guards the check-and-set of loading, shared by BootProgram and the progress handler.
        /// </summary>
        object synch = new object();

        IFirmwareUpdate firmwareUpdate;
        IFirmwareUpdateDevicesFindable firmwareUpdateDevicesFinder;

        private string fileName;
        private string currentState;
        private float percentage;
        private bool loadError;
        private bool loading;
        private IEnumerable<DFUDevice> dfuDevices;
        private bool success;

        public IFirmwareUpdate FirmwareUpdate
        {
            get
            {
                return firmwareUpdate;
            }
        }

        public IFirmwareUpdateDevicesFindable FirmwareUpdateDevicesFinder
        {
            get
            {
                return firmwareUpdateDevicesFinder;
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
                NotifyPropertyChange("FileName");
            }
        }

        public bool Loading
        {
            get
            {
                return loading;
            }
            private set
            {
                loading = value;
                NotifyPropertyChange("Loading");
            }
        }

        public bool Success
        {
            get
            {
                return success;
            }
            private set
            {
                success = value;
                NotifyPropertyChange("Success");
            }
        }

        public string CurrentState
        {
            get
            {
                return currentState;
            }
            private set
            {
                currentState = value;
                NotifyPropertyChange("CurrentState");
            }
        }

        public float Percentage
        {
            get
            {
                return percentage;
            }
            private set
            {
                percentage = value;
                NotifyPropertyChange("Percentage");
            }
        }

        public bool LoadError
        {
            get
            {
                return loadError;
            }
            private set
            {
                loadError = value;
                NotifyPropertyChange("LoadError");
            }
        }

        public IEnumerable<DFUDevice> DFUDevices
        {
            get
            {
                return dfuDevices;
            }
            private set
            {
                dfuDevices = value;
                NotifyPropertyChange("DFUDevices");
            }
        }


        public BootLoaderManager(IFirmwareUpdate firmwareUpdate, IFirmwareUpdateDevicesFindable finder)
        {
            this.firmwareUpdate = firmwareUpdate;
            this.firmwareUpdateDevicesFinder = finder;
            // Subscribed once for the manager's lifetime, so every update started through this
            // firmwareUpdate reports here.
            this.firmwareUpdate.OnFirmwareUpdateProgress += new FirmwareUpdateProgressEventHandler(OnFirmwareUpdateProggress);
        }

        /// <summary>
        /// FileName must be set first, because it is used both to parse the file and as the image
        /// to flash.
        /// </summary>
        public void BootProgram(string devicePath)
        {
            ushort fw_ver, hw_id, revision;
            lock (synch)
            {
                // A call made while an update is running is ignored; it is not queued.
                if (!loading)
                {
                    // State from the previous run is cleared before the new one starts, so Success
                    // and LoadError describe only the current update.
                    Loading = true;
                    Success = false;
                    LoadError = false;
                    CurrentState = string.Empty;
                    // The parsed firmware version, hardware id and revision are thrown away here.
                    firmwareUpdate.ParseDFU_File(fileName, out fw_ver, out hw_id, out revision);
                    firmwareUpdate.UpdateFirmware(devicePath, fileName, false);
                }
            }
        }

        public void ScanDevices()
        {
            // Replaces the whole device list using the two fixed ids of ConstValues, and notifies
            // DFUDevices.
            DFUDevices = firmwareUpdateDevicesFinder.FindDFU_Devices(ConstValues.FDU_VID, ConstValues.FDU_PID);
        }

        private void OnFirmwareUpdateProggress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            CurrentState = e.Message;
            Percentage = e.Percentage;
            LoadError = e.Failed;
            // Success needs exactly 100 with no failure. For example, a failed event that also
            // reports 100 sets LoadError but not Success.
            if (!e.Failed && e.Percentage == 100)
            {
                Success = true;
            }
            lock (synch)
            {
                // Either ending clears Loading, and that lets the next BootProgram call start.
                if (e.Failed || e.Percentage == 100)
                {
                    Loading = false;
                }
            }
        }

        #region Implementacja interfejsu INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            var copyPropertyChangedEvent = PropertyChanged;
            if (copyPropertyChangedEvent != null)
            {
                copyPropertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

    }
}
