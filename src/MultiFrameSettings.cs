/*
 * Holds the options MultiFrameManager reads for each batch: whether replies are on, where the
 * reply header comes from, and the header and data text. Every setter raises PropertyChanged so a
 * bound view updates. Header and Data raise it only when the value changes, while MultiFrameMode
 * and IsEnabled raise it on every set.
 */
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public class MultiFrameSettings : INotifyPropertyChanged
    {
        private MultiFrameModes multiFrameMode = MultiFrameModes.DefinedHeader;
        private const string DefaultData = "30 00 00";
        private const string DefaultHeader = "18 da 30 f1";
        #region INotifyPropertyChanged
        /// <summary>
        /// Raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        public MultiFrameModes MultiFrameMode
        { 
            get
            {
                return multiFrameMode;
            }
            set
            {
                multiFrameMode = value;
                NotifyPropertyChange("MultiFrameMode");
            }
        }

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                isEnabled = value;
                NotifyPropertyChange("IsEnabled");
            }
        }
        /// <summary>
        /// Disabled by default, so no replies are sent until a caller turns them on.
        /// </summary>
        private bool isEnabled = false;

        public string Header
        {
            get
            {
                return header;
            }
            set
            {
                if (this.header != value)
                {
                    this.header = value;
                    NotifyPropertyChange("Header");
                }
            }
        }
        private string header;

        public string Data
        {
            get
            {
                return data;
            }
            set
            {
                if (this.data != value)
                {
                    this.data = value;
                    NotifyPropertyChange("Data");
                }
            }
        }
        private string data;

        public MultiFrameSettings()
        {
            // Fields are set directly, so no change notification fires during construction.
            data = DefaultData;
            header = DefaultHeader;
        }

        public void Clear()
        {
            // Resets through the setters, so subscribers always hear about IsEnabled and
            // MultiFrameMode. They hear about Header and Data only if these differed from the
            // defaults.
            IsEnabled = false;
            Header = DefaultHeader;
            Data = DefaultData;
            MultiFrameMode = MultiFrameModes.DefinedHeader;
        }
    }
}
