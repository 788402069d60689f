//****************************************************************************
//
//  File Name:       SoftwareFiltersSaving.cs
//  Class/Namespace: SoftwareFiltersSaving / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      Saver of software filters manager
//
//****************************************************************************

using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Saver of software filters manager
    /// </summary>
    public class SoftwareFiltersSaving
    {
        /// <summary>
        /// Plain-text counterpart of the XML saver: it stores one FilterForm per line and nothing
        /// else.
        /// </summary>
        private SoftwareFiltersManager softwareFiltersManager;

        public SoftwareFiltersSaving(SoftwareFiltersManager softwareFiltersManager)
        {
            this.softwareFiltersManager = softwareFiltersManager;
        }

        /// <summary>
        /// Save Filters to filename
        /// </summary>
        /// <param name="fileName">clear filename</param>
        public void Save(string fileName)
        {
            // Overwrites the file using ASCII, so any non-ASCII character is written as '?'.
            // Comment and IsUsed are not written, so a round trip through Load loses them.
            // The using block closes the file even when a write fails.
            using (StreamWriter fSw = new StreamWriter(fileName, false, Encoding.ASCII))
            {
                foreach (var filter in softwareFiltersManager.Filters)
                {
                    fSw.WriteLine(filter.FilterForm);
                }
                fSw.Close();
            }
        }

        /// <summary>
        /// Load Filters from filename
        /// </summary>
        /// <param name="fileName">clear filename</param>
        public void Load(string fileName)
        {
            // The reader is opened before Clear, so a missing file throws and leaves the current
            // filters as they were.
            using (StreamReader fSr = new StreamReader(fileName, Encoding.ASCII))
            {
                softwareFiltersManager.Clear();

                // Every line becomes a filter, blank lines included, each with an empty comment
                // and IsUsed false. Loaded filters therefore take no part in filtering until they
                // are switched on.
                while (!fSr.EndOfStream)
                    softwareFiltersManager.Add(new Filter() { FilterForm = fSr.ReadLine() });
            }
        }
    }
}
