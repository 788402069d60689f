//****************************************************************************
//
//  File Name:       Filter.cs
//  Class/Namespace: Filter / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      Object contains filter messages and options.
//
//****************************************************************************

using System;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// One filter entry. FilterForm is the pattern text given to the comparer factory, Comment is
    /// free text, and IsUsed decides whether the pattern takes part in filtering. Every setter
    /// raises PropertyChanged even when the value does not change, and each raise makes a
    /// subscribed manager rebuild all its comparers.
    /// </summary>
    public class Filter : IDisposable, INotifyPropertyChanged
    {
        #region Members

        public string FilterForm
        {
            get { return filter; }

            set
            {
                filter = value;
                NotifyPropertyChange("FilterForm");
            }
        }

        public string Comment
        {
            get { return comment; }

            set
            {
                comment = value;
                NotifyPropertyChange("Comment");
            }
        }

        public bool IsUsed
        {
            get { return isUsed; }

            set 
            {
                isUsed = value;
                NotifyPropertyChange("IsUsed");
            }
        }

        protected string filter;
        protected bool isUsed;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Form and comment start empty, and IsUsed starts false, so a new filter does nothing
        /// until it is switched on.
        /// </summary>
        public Filter()
            : this(String.Empty, String.Empty)
        {
        }

        /// <summary>
        /// The fields are set directly, so no PropertyChanged is raised, and IsUsed stays false.
        /// </summary>
        public Filter(string filter, string comment)
        {
            this.filter = filter;
            this.comment= comment;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IDisposable Members

        private bool alreadyDisposed = false;
        
        protected string comment;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs only once. With disposing true it drops every PropertyChanged subscriber, so a
        /// disposed filter notifies no one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(alreadyDisposed)
                return;

            if (disposing)
            {
                PropertyChanged = null;
            }

            alreadyDisposed = true;
        }

        #endregion
    }
}
