/*
 * Drops the oldest stored page when the estimated size of all pages passes a limit. The check runs
 * each time the storage opens a new page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    public class StorageRamSafer<T>
    {
        const int OnePageEstimatedSize = 100000000;
        PerformanceCounter ramCounter;
        Storage<T> storage;
        double removeCoeff;
        long totalBytes;
        Process currentProccess;

        public StorageRamSafer(Storage<T> storage, double removeCoeff = 1, int totalBytes = (int)500e6)
        {
            try
            {
                ramCounter = new PerformanceCounter("Memory", "Available MBytes");
            }
            catch
            {
                // totalBytes is kept only when the counter cannot be created, and then it is the
                // only limit.
                this.totalBytes = totalBytes;
            }
            currentProccess = Process.GetCurrentProcess();
            this.removeCoeff = removeCoeff;
            this.storage = storage;
            this.storage.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Runs on the storage's Run loop while it holds the lock. With the counter, the estimate
        /// in megabytes is compared with removeCoeff times the available megabytes. Example: five
        /// pages give 500 against 400 available, so the oldest page goes. At most one page is
        /// removed per new page, and one page always stays. Any exception is ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PageAdded")
            {
                try
                {
                    if ((ramCounter != null && storage.Pages.Count() * (long)OnePageEstimatedSize / 1e6 > removeCoeff * ramCounter.NextValue()) ||
                        (ramCounter == null && storage.Pages.Count() * (long)OnePageEstimatedSize > totalBytes))
                        if (storage.Pages.Count() > 1)
                            storage.RemoveWithoutLock(storage.Pages.First());
                }
                catch
                {
                }
            }
        }
    }
}
