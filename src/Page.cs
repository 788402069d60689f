/*
 * Holds the frames of one page, the time it was opened and, once EndPage runs, the time it was
 * closed and its frame count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MPProject;

namespace Calmelia.CanSnifferModel
{
    [Serializable]
    public class Page<T> : INotifyPropertyChanged
    {
        DateTime beginningTime;

        /// <summary>
        /// Returns the live list, which Storage appends to directly.
        /// </summary>
        public List<T> Data 
        {
            get
            {
                return list; 
            }
        }

        public DateTime BeginningTime
        {
            get
            {
                return beginningTime;
            }

            set
            {
                beginningTime = value;
            }
        }

        public DateTime EndingTime
        {
            get
            {
                return endingTime;
            }

            set
            {
                endingTime = value;
                NotifyPropertyChange("EndingTime");
            }
        }

        /// <summary>
        /// A snapshot rather than a live count: it changes only in EndPage or RefreshFramesNumber.
        /// </summary>
        public int FramesNumber
        {
            get;
            protected set;
        }

        private List<T> list = new List<T>();

        private DateTime endingTime;

        public Page()
        {
            // The start time is the moment of construction, so creating a page marks its
            // beginning.
            beginningTime = DateTime.Now;
        }

        public void EndPage()
        {
            EndingTime = DateTime.Now;
            FramesNumber = list.Count;
            NotifyPropertyChange("FramesNumber");
        }

        public void RefreshFramesNumber()
        {
            FramesNumber = list.Count;
            NotifyPropertyChange("FramesNumber");
        }


        /// <summary>
        /// NonSerialized keeps subscribers out of a serialized page.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
                return;
            handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
