/*
 * Tracks whether the configuration has unsaved changes. The two handler methods match the
 * EventHandler signature, so they can be subscribed to change and save events. Each one sets the
 * flag, and setting the flag raises PropertyChanged.
 */
using System;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public class ConfigurationChangeTracker : INotifyPropertyChanged
    {
        private bool unsavedChanges;

        public bool UnsavedChanges
        {
            get
            {
                return unsavedChanges;
            }
            set
            {
                unsavedChanges = value;
                NotifyPropertyChange("UnsavedChanges");
            }
        }

        /// <summary>
        /// Raises PropertyChanged on every call, even when the flag is already true.
        /// </summary>
        public void OnConfigurationChanged(object sender, EventArgs e)
        {
            UnsavedChanges = true;
        }

        public void OnConfigurationSaved(object sender, EventArgs e)
        {
            UnsavedChanges = false;
        }

        #region INotifyPropertyChange block

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(String propertyName)
        {
            var eventHandler = this.PropertyChanged;

            if (eventHandler != null)
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
