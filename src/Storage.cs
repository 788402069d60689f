/*
 * Buffers incoming frames and files them into pages of fixed size on a background loop, while
 * subclasses hold the page collection through AddPage, ClearPages, InitializePages and RemovePage.
 * GetFrames only enqueues, so producers never wait on the lock. Run drains the queue into a batch
 * and, under synchObject, appends each frame to the current page, opening a new page whenever the
 * current one is full. Every batch is delivered twice: NewFramesReceived gets all of it, and
 * FramesReceived gets the frames placed on the last page.
 */
using MPProject;
using MPProject.CommunicationClassLibrary;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public abstract class Storage<T> : IFrameGetable<T>, IFrameDeliverable<T>, INotifyPropertyChanged
    {
        public event EventHandler Cleared;
        public event EventHandler TransferStopped;
        public event EventHandler TransferStarted;
        public event EventHandler PageGot;

        protected void FireEvent(EventHandler handler)
        {
            if (handler == null)
                return;
            handler(this, new EventArgs());
        }

        /// <summary>
        /// Setting a page also registers it through AddPage and makes it the last index, so callers
        /// never call AddPage themselves.
        /// </summary>
        public virtual Page<T> CurrentPage 
        {
            get
            {
                return currentPage; 
            }

            protected set
            {
                currentPage = value;
                AddPage(currentPage);
                CurrentPageIndex = pages.Count() - 1;
                NotifyPropertyChange("CurrentPage");
            }
        }

        public IEnumerable<Page<T>> Pages 
        {
            get
            {
                return pages; 
            }
        }

        public int CurrentPageIndex
        {
            get
            {
                return currentPageIndex;
            }

            private set
            {
                currentPageIndex = value;
                NotifyPropertyChange("CurrentPageIndex");
            }
        }

        private int currentPageIndex;

        private int framesPerPage;

        /// <summary>
        /// Written by GetFrames on the producer's thread and read only by Run.
        /// </summary>
        private ConcurrentQueue<T> newFrames = new ConcurrentQueue<T>();

        private Task task;

        private Stopwatch stopwatch = Stopwatch.StartNew();

        protected object synchObject = new object();

        protected IEnumerable<Page<T>> pages;

        protected Page<T> currentPage;

        private int refrreshFrameNumberInterval;
        
        private bool stopTransfer;

        public Storage(int framesPerPage, int refrreshFrameNumberInterval = 250)
        {
            this.framesPerPage = framesPerPage;
            this.refrreshFrameNumberInterval = refrreshFrameNumberInterval;

            // InitializePages runs first so the subclass collection exists before AddPage. Because
            // it is called from the base constructor, it runs before the derived constructor body.
            InitializePages();
            currentPage = new Page<T>(); 
            AddPage(currentPage);
            task = new Task(Run);
            task.Start();
        }

        /// <summary>
        /// Frames gather in frameList while the queue has items, and the lock is taken only once
        /// the queue is empty. While transfer is stopped the batch keeps growing and is filed after
        /// StartTransfer, so paused frames are held, not dropped, unless Clear comes first.
        /// </summary>
        private void Run()
        {
            var frameList = new List<T>();
            var queue = newFrames;
            while (true)
            {
                if (queue.TryDequeue(out var f))
                    frameList.Add(f);
                else
                {
                    lock (synchObject)
                    {
                        // Clear replaced the queue: the batch taken from the old one is dropped
                        // with it.
                        if (queue != newFrames)
                        {
                            frameList.Clear();
                            queue = newFrames;
                        }
                        if (frameList.Any() && !stopTransfer)
                        {
                            var frames = new List<T>();
                            foreach (var frame in frameList)
                            {
                                // Example with framesPerPage 100, a page holding 95 frames and a
                                // batch of 10: five frames fill the old page, which is then ended,
                                // and a new page takes the other five. FramesReceived gets only
                                // those five.
                                if (currentPage.Data.Count >= framesPerPage)
                                {
                                    CurrentPage.EndPage();
                                    CurrentPage = new Page<T>();
                                    // Raised while synchObject is held, which is why
                                    // StorageRamSafer removes pages with RemoveWithoutLock.
                                    NotifyPropertyChange("PageAdded");
                                    NotifyPropertyChange("Pages");
                                    frames.Clear();
                                }
                                CurrentPage.Data.Add(frame);
                                frames.Add(frame);
                            }

                            DeliverNewFrames(frameList);
                            DeliverFrames(frames);
                            frameList.Clear();
                        }
                    }
                    // Sleeps only when the queue is empty, to avoid spinning.
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// An index out of range delivers the current page instead and returns false. PageGot fires
        /// in both cases.
        /// </summary>
        public virtual bool GetSelectedPage(int n)
        {
            bool ret;
            lock (synchObject)
            {
                if (n < pages.Count() && n >= 0)
                {
                    DeliverFrames(pages.ElementAt(n).Data);
                    ret = true;
                }
                else
                {
                    DeliverFrames(currentPage.Data);
                    ret = false;
                }
                FirePageGotEvent();
            }
            return ret;
        }

        public virtual bool Remove(Page<T> page)
        {
            bool ret;
            lock (synchObject)
            {
                ret = RemoveWithoutLock(page);
            }
            return ret;
        }

        /// <summary>
        /// The caller must already hold synchObject. Removing the current page puts a fresh page in
        /// its place, and the index moves to the last page.
        /// </summary>
        internal virtual bool RemoveWithoutLock(Page<T> page)
        {
            var res = RemovePage(page);
            if (res && page == currentPage)
                CurrentPage = new Page<T>();
            if (res)
            {
                CurrentPageIndex = pages.Count() - 1;
                NotifyPropertyChange("Pages");
            }
            return res;
        }

        public virtual void Clear()
        {
            lock (synchObject)
            {
                // Frames still waiting in the old queue, or taken from it into the loop's batch,
                // are discarded.
                newFrames = new ConcurrentQueue<T>();
                ClearPages();
                CurrentPage = new Page<T>();
                NotifyPropertyChange("Pages");
                FireClearedEvent();
            }
        }

        protected abstract void AddPage(Page<T> page);

        protected abstract void ClearPages();

        protected abstract void InitializePages();

        protected void FirePageGotEvent()
        {
            FireEvent(PageGot);
        }

        protected void FireClearedEvent()
        {
            FireEvent(Cleared);
        }

        protected abstract bool RemovePage(Page<T> page);

        public void GetFrames(object sender, FrameReceivedEventArgs<T> e)
        {
            foreach (var frame in e.Frames)
                newFrames.Enqueue(frame);
        }

        public event FrameReceivedEventHandler<T> FramesReceived;

        public event FrameReceivedEventHandler<T> NewFramesReceived;

        protected void DeliverFrames(IEnumerable<T> frames)
        {
            var handler = FramesReceived;
            if (handler == null)
                return;
            handler(this, new FrameReceivedEventArgs<T>(frames));
        }

        protected void DeliverNewFrames(IEnumerable<T> frames)
        {
            var handler = NewFramesReceived;
            if (handler == null)
                return;
            handler(this, new FrameReceivedEventArgs<T>(frames));
        }

        /// <summary>
        /// Only sets the flag that Run reads; GetFrames keeps queueing frames.
        /// </summary>
        public void StopTransfer()
        {
            lock (synchObject)
            {
                stopTransfer = true;
                FireEvent(TransferStopped);
            }
        }

        public void StartTransfer()
        {
            lock (synchObject)
            {
                stopTransfer = false;
                FireEvent(TransferStarted);
            }
        }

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
