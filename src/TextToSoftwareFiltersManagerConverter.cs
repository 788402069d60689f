//****************************************************************************
//
//  File Name:       TextToSoftwareFiltersManagerConverter.cs
//  Class/Namespace: TextToSoftwareFiltersManagerConverter / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      Converter from editable text to software filter manager. After text changed, software filter manager is updated
//
//****************************************************************************

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Calmelia.CanSnifferModel;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Converter from editable text to software filter manager. After text 
    /// changed, software filter manager is updated
    /// </summary>
    public class TextToSoftwareFiltersManagerConverter : INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// Only UpdateText and Update set this, and each assignment raises PropertyChanged.
        /// </summary>
        public string Text
        {
            get { return text; }
            protected set
            {
                text = value;
                NotifyPropertyChange("Text");
            }
        }

        private SoftwareFiltersManager softwareFiltersManager;
        /// <summary>
        /// Serves two roles: as the first character of a line it marks a disabled filter, and
        /// inside a line it starts the comment. Defaults to ';'.
        /// </summary>
        private char commentSign;
        private string text;

        #endregion

        #region Constructors/Destructors

        public TextToSoftwareFiltersManagerConverter(SoftwareFiltersManager softwareFiltersManager, char commentSign = ';')
        {
            this.commentSign = commentSign;
            this.softwareFiltersManager = softwareFiltersManager;
        }

        #endregion

        #region Methods

        public void OnUpdate(object sender, StringEventArgs e)
        {
            Update(e.Text);
        }

        /// <summary>
        /// Rebuilds Text from the filters, one line per filter ending in "\r\n". An unused filter
        /// starts with the comment sign, and a non-empty Comment follows after another sign. With
        /// ';', a used "123" with comment "engine" gives "123;engine", and an unused "7FF" with no
        /// comment gives ";7FF".
        /// </summary>
        public void UpdateText()
        {
            StringBuilder stringBuilder = new StringBuilder();

            foreach (var filter in softwareFiltersManager.Filters)
                stringBuilder.Append(
                     (filter.IsUsed   ? String.Empty : commentSign.ToString()) + filter.FilterForm +
                    (filter.Comment != null && filter.Comment != String.Empty ? commentSign.ToString() : String.Empty) +
                     filter.Comment + "\r\n");

            Text = stringBuilder.ToString();
        }

        /// <summary>
        /// Update software filter manager
        /// </summary>
        /// <param name="text">Updating text</param>
        public void Update(string text)
        {
            // text must not be null, because Replace is called on it. Carriage returns are removed
            // and empty lines dropped, so each remaining line is matched against the filter at the
            // same position.
            Text = text;
            var lines = text.Replace("\r", "").Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            var filtersEnumerator = softwareFiltersManager.Filters.GetEnumerator();
            bool needAddNew = false;
            foreach (var line in lines)
            {
                if (line != String.Empty)
                {
                    String filterForm = String.Empty,
                           comment = String.Empty;

                    int formStart = 0;
                    bool isUsed = true;
                    // A leading comment sign marks the filter as unused and is skipped before the
                    // rest of the line is parsed.
                    if (line[0] == commentSign)
                    {
                        formStart = 1;
                        isUsed = false;
                    }

                    // The form runs up to the next comment sign, and the comment is everything
                    // after that sign. So ";7FF;abs" gives IsUsed false, form "7FF" and comment
                    // "abs", while "123" gives form "123" and an empty comment.
                    filterForm = new String(line.Substring(formStart).TakeWhile(x => (x != commentSign)).ToArray());
                    comment = new String(line.Substring(formStart).SkipWhile(x => (x != commentSign)).ToArray());

                    if (comment.Any())
                    {
                        comment = comment.Substring(1);
                    }

                    // Once the existing filters run out, needAddNew stays true. Every remaining
                    // line is then added as a new filter without touching the enumerator again.
                    if (needAddNew || !filtersEnumerator.MoveNext())
                    {
                        needAddNew = true;
                        softwareFiltersManager.Add(new Filter(filterForm, comment) { IsUsed = isUsed });
                    }
                    else
                    {
                        // Only values that differ are assigned, because each assignment raises
                        // PropertyChanged and makes the manager rebuild all its comparers.
                        if (isUsed ^ filtersEnumerator.Current.IsUsed)
                            filtersEnumerator.Current.IsUsed = isUsed;

                        if (filterForm != filtersEnumerator.Current.FilterForm)
                            filtersEnumerator.Current.FilterForm = filterForm;

                        if (comment != filtersEnumerator.Current.Comment)
                            filtersEnumerator.Current.Comment = comment;
                    }
                }
            }

            // If no filter was added, any filters beyond the last line are surplus; with three
            // filters and two lines, the third is removed. They are collected first so that Remove
            // runs only after the enumeration has finished.
            if (!needAddNew)
            {
                List<Filter> surplusFilters = new List<Filter>();
                while (filtersEnumerator.MoveNext())
                    surplusFilters.Add(filtersEnumerator.Current);

                foreach (var surplusFilter in surplusFilters)
                    softwareFiltersManager.Remove(surplusFilter);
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
