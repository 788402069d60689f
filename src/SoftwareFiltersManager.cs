//****************************************************************************
//
//  File Name:       SoftwareFiltersManager.cs
//  Class/Namespace: SoftwareFiltersManager / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      Software filters are used to reject or select frames to be displayed
//
//****************************************************************************

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Abstract stage between a frame source and its listeners: GetFrames takes a batch, and
    /// FramesReceived passes on either the same batch or only the frames that pass the active
    /// filters. Derived classes own the filters field and must assign it before Add, Remove, Clear
    /// or any filter edit, because all of these read it.
    /// </summary>
    public abstract class SoftwareFiltersManager
        : IFrameDeliverable<FrameLLC>, IFrameGetable<FrameLLC>, INotifyPropertyChanged
    {
        public event EventHandler<FilterEventArgs> FilterAdded;

        public event EventHandler<FilterEventArgs> FilterRemoved;

        public event EventHandler FiltersCleared;

        /// <summary>
        /// Protected raisers for the filter events. This class never calls them, so a derived class
        /// decides when listeners hear that a filter was added or removed or that the list was
        /// cleared.
        /// </summary>
        protected void OnAddFilter(Filter filter)
        {
            if (FilterAdded != null)
                FilterAdded(this, new FilterEventArgs(filter));
        }

        protected void OnRemoveFilter(Filter filter)
        {
            if (FilterRemoved != null)
                FilterRemoved(this, new FilterEventArgs(filter));
        }

        protected void OnClearFilters()
        {
            if (FiltersCleared != null)
                FiltersCleared(this, EventArgs.Empty);
        }
        
        #region Members

        /// <summary>
        /// Chooses how GetFrames treats a batch. None forwards the batch untouched, RejectSelected
        /// drops matching frames, and any other value keeps only the matching frames.
        /// </summary>
        public FilterTypes FilterType
        {
            get { return filterType; }
            set
            {
                filterType = value;
                NotifyPropertyChange("FilterType");
            }
        }

        public IEnumerable<Filter> Filters { get { return filters; } }

        /// <summary>
        /// Every comparer rebuild uses this factory, so it must not be null once a filter is added
        /// or changed.
        /// </summary>
        public IComparerFactory ComparerFactory { get; set; }

        protected IEnumerable<Filter> filters;
        protected FilterTypes filterType;
        /// <summary>
        /// Holds comparers built from the used filters only. It starts empty, and while it is empty
        /// Filter lets every frame through.
        /// </summary>
        private IEnumerable<IComparer> comparers = new List<IComparer>(0);

        #endregion

        #region Constructor

        public SoftwareFiltersManager(IComparerFactory comparerFactory)
        {
            ComparerFactory = comparerFactory;
        }

        #endregion

        #region MPProject.CommunicationClassLibrary.IFrameDeliverable<FrameLLC> Members

        public event FrameReceivedEventHandler<FrameLLC> FramesReceived;

        protected void DeliverFrames(IEnumerable<FrameLLC> frames)
        {
            if (FramesReceived != null)
                FramesReceived(this, new FrameReceivedEventArgs<FrameLLC>(frames));
        }

        protected void DeliverFrames(FrameReceivedEventArgs<FrameLLC> e)
        {
            if (FramesReceived != null)
                FramesReceived(this, e);
        }

        #endregion

        #region MPProject.CommunicationClassLibrary.IFrameGetable<FrameLLC> Members

        /// <summary>
        /// With None, the incoming event args are passed on as they are. Otherwise a new args
        /// object wraps the filtered sequence.
        /// </summary>
        public void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            if (filterType == FilterTypes.None)
                DeliverFrames(e);
            else
                DeliverFrames(Filter(e.Frames));
        }

        #endregion

        #region Methods

        public IEnumerable<FrameLLC> Filter(IEnumerable<FrameLLC> frames)
        {
            List<FrameLLC> filteredFrames = new List<FrameLLC>(16);
            // With no comparers, the input sequence is returned unchanged even in AllowSelected mode.
            // So an active mode with no used filters filters nothing.
            if (comparers.Any())
            {
                foreach (var frame in frames)
                    if (FilterFrame(frame))
                        filteredFrames.Add(frame);

                return filteredFrames;
            }
            else
            {
                return frames;
            }
        }

        public bool FilterFrame(FrameLLC frame)
        {
            bool isEqual = false;
            foreach (var comparer in comparers)
            {
                // A frame that is not a FrameCanData never matches. The loop stops at the first
                // comparer that matches the header.
                isEqual = isEqual || (frame is FrameCanData && comparer.Compare((frame as FrameCanData).Header));
                if (isEqual)
                    break;
            }

            // The XOR turns a match into a keep-or-drop decision. In AllowSelected a matching frame
            // gives true ^ false = true and is kept. In RejectSelected it gives true ^ true =
            // false and is dropped. A non-data frame is therefore kept only under RejectSelected.
            return isEqual ^ (filterType == FilterTypes.RejectSelected);
        }

        protected IEnumerable<IComparer> CreateComparersFromFilters(IEnumerable<Filter> filters)
        {
            // Unused filters are skipped, and a null FilterForm is passed as an empty string.
            // ToList fixes the result, so it changes only when a rebuild runs.
            return filters.Where(x => x.IsUsed).
                Select(x => ComparerFactory.CreateComparer(x.FilterForm ?? String.Empty)).ToList();
        }

        #endregion

        #region Filters Manipulation

        /// <summary>
        /// Subscribes to the filter so later edits rebuild the comparers. The filters field itself
        /// is not changed here; the comparers are rebuilt from a copy that includes the new filter.
        /// </summary>
        public virtual void Add(Filter filter)
        {
            List<Filter> tempFilters = new List<Filter>(filters);
            tempFilters.Add(filter);

            filter.PropertyChanged += OnFilterChanged;

            comparers = CreateComparersFromFilters(tempFilters);
        }

        public virtual bool Remove(Filter filter)
        {
            List<Filter> tempFilters = new List<Filter>(filters);
            // If the filter is not in the list, Remove returns false and leaves the filter
            // untouched. Otherwise the filter is unsubscribed before Dispose, and Dispose also
            // clears all of the filter's own PropertyChanged subscribers.
            if (tempFilters.Remove(filter))
            {
                filter.PropertyChanged -= OnFilterChanged;
                filter.Dispose();
                comparers = CreateComparersFromFilters(tempFilters);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes every filter and empties the comparers without disposing any filter. Until
        /// the comparers are rebuilt, every frame passes.
        /// </summary>
        public virtual void Clear()
        {
            foreach (var filter in filters)
                filter.PropertyChanged -= OnFilterChanged;

            comparers = new List<IComparer>();
        }

        /// <summary>
        /// Any property change rebuilds all comparers from the current filters, including a change
        /// to Comment alone.
        /// </summary>
        private void OnFilterChanged(object sender, PropertyChangedEventArgs e)
        {
            comparers = CreateComparersFromFilters(filters);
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
    }
}
