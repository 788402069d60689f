//****************************************************************************
//
//  File Name:       SoftwareFiltersManagerWithBoolFilterType.cs
//  Class/Namespace: SoftwareFiltersManagerWithBoolFilterType / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      Bool connector to filters manager
//
//****************************************************************************

using System.ComponentModel;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Maps a boolean mode switch onto the manager's FilterTypes: true means RejectSelected and
    /// false means AllowSelected. While no filter is in use, the manager is kept at None.
    /// </summary>
    public class SoftwareFiltersManagerWithBoolFilterType : INotifyPropertyChanged
    {
        #region Members

        public bool FilterType
        {
            get { return filterType; }
            set
            {
                filterType = value;

                // The choice reaches the manager only when at least one filter is used. Otherwise
                // it is only stored, and a later Update applies it.
                if (softwareFilterManager.Filters.Any(x => x.IsUsed))
                    softwareFilterManager.FilterType =
                        filterType ?
                        FilterTypes.RejectSelected : FilterTypes.AllowSelected;

                NotifyPropertyChange("FilterType");
            }
        }

        private SoftwareFiltersManager softwareFilterManager;
        /// <summary>
        /// Defaults to true, so the first activation through Update puts the manager in
        /// RejectSelected.
        /// </summary>
        private bool filterType = true;

        #endregion

        #region Constructors/Destructors

        public SoftwareFiltersManagerWithBoolFilterType(SoftwareFiltersManager softwareFilterManager)
        {
            this.softwareFilterManager = softwareFilterManager;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Brings the manager's mode in line with its filters. If at least one filter is used and
        /// the mode is None, the stored choice is applied. If no filter is used, the mode is reset
        /// to None. An already active AllowSelected or RejectSelected mode is left unchanged.
        /// </summary>
        public void Update()
        {
            if (softwareFilterManager.Filters.Any(x => x.IsUsed))
            {
                if (softwareFilterManager.FilterType == FilterTypes.None)
                {
                    softwareFilterManager.FilterType =
                        filterType ?
                        FilterTypes.RejectSelected : FilterTypes.AllowSelected;

                }
            }
            else
            {
                if (softwareFilterManager.FilterType != FilterTypes.None)
                    softwareFilterManager.FilterType = FilterTypes.None;
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
