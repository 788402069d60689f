/*
 * Identifies a device offered for firmware update by its device path and serial number, both fixed
 * at construction. It also defines when two such devices count as equal.
 */
using System;

namespace DFU_Example
{
    public class DFUDevice : IEquatable<DFUDevice>
    {
        #region Private Fields

        private string serialNumber;
        private string devicePath;

        #endregion Private Fields

        #region Public Properties

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
        }

        public string DevicePath
        {
            get
            {
                return devicePath;
            }
        }

        #endregion Public Properties

        #region Public Constructor

        public DFUDevice(string devicePath, string serialNumber)
        {
            this.devicePath = devicePath;
            this.serialNumber = serialNumber;
        }

        #endregion Public Constructor

        #region Public Methods

        /// <summary>
        /// Two devices are equal when their device paths match. The serial number plays no part, so
        /// the same path with a different serial number still counts as equal.
        /// </summary>
        public bool Equals(DFUDevice other)
        {
            return (other != null) && (devicePath == other.devicePath);
        }

        public override bool Equals(object other)
        {
            if (Object.ReferenceEquals(other, null))
                return false;

            if (Object.ReferenceEquals(other, this))
                return true;

            // The exact type comparison means an instance of a derived type never equals a plain
            // DFUDevice, even when the paths match.
            if (other.GetType() != this.GetType())
                return false;

            return this.Equals(other as DFUDevice);
        }

        #endregion Public Methods
    }
}
