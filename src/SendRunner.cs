/*
 * Base class for sending loops. A subclass implements Run, which a timing source calls with
 * TimeEventArgs, and uses IsRunning to decide whether to send. This class supplies change
 * notification for IsRunning and SendingNumber. Its dispose path stops the runner before detaching
 * listeners.
 */
using System;
using System.Linq;
using MPProject.CommunicationClassLibrary;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Classes implementing this interface, provides a CAN (and other protocol) sending according to the parameters 
    /// set in classes TimerSender, MessageSenderEvent...
    /// </summary>
    public abstract class SendRunner : ISendRunner, INotifyPropertyChanged, IDisposable
    {
        protected bool isRunning;

        /// <summary>
        /// Indicated object has been already disposed
        /// </summary>
        protected bool disposed = false;

        /// <summary>
        /// if the periodic boolean in AutoReason==true, this a number of sending
        /// </summary>
        protected int sendingNumber;

        /// <summary>
        ///  Runs the sending frames process (FrameLLC) from SendingManager if this.IsRunning == true, and meets the given resons (Time,MessageReceived,Periodicity..)
        /// </summary>
        public abstract void Run(object sender, TimeEventArgs e);

        /// <summary>
        /// ctor
        /// </summary>
        public SendRunner()
        {
        }

        /// <summary>
        /// If this bool==true, the corresponding sendings will be sent if they meets the SendingManager settings in reasons (Time,MessageReceived,Periodicity..)
        /// </summary>
        public virtual bool IsRunning
        {
            get { return isRunning; }
            set
            {
                // The old value is read through the virtual getter, so a subclass override of the
                // getter takes part in the comparison. The notification fires only when the value
                // actually changes.
                bool oldIsRunning = IsRunning;
                isRunning = value;
                if (oldIsRunning != value)
                {
                    NotifyPropertyChange("IsRunning");
                }
            }
        }

        /// <summary>
        /// if the periodic boolean in AutoReason==true, this a number of sending
        /// </summary>
        public int SendingNumber { get { return sendingNumber; } protected set { sendingNumber = value; NotifyPropertyChange("SendingNumber"); } }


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


        public override string ToString()
        {
            return "Running:" + isRunning.ToString();
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so the stop and detach happen only once; Dispose(false)
            // only marks the object as disposed.
            if (disposed)
                return;
            if (disposing)
            {
                // Stopping goes through the property first, so listeners still hear IsRunning turn
                // false and any subclass override of the setter runs. Only then are all
                // PropertyChanged handlers dropped, after which no notification reaches anyone.
                IsRunning = false;
                PropertyChanged = null;
            }
            disposed = true;
            }


        #endregion
        }

    }
