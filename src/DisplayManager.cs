/*
 * Base for display buffers that take frames from event handlers on any thread and hand them to a
 * derived class on one background task. Frames and control commands share one blocking queue, so a
 * clear or update command always acts at its place in the frame order. The task, started in the
 * constructor, drains the queue, batches frames of type T, runs the command hooks and raises the
 * matching events. It then sleeps one millisecond and repeats until Dispose sets the stop flag.
 * Every abstract hook except InitializeData runs on that task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MPProject.CommunicationClassLibrary;
using System.Collections.Concurrent;

namespace Calmelia.CanSnifferModel
{
    public abstract class DisplayManager<T> : IFrameGetable<T>, IDisposable, INotifyPropertyChanged where T : class
    {
        #region Enums

        protected enum Commands { StopUpdate, StartUpdate, Clear, HardClear }

        #endregion

        #region Fields

        /// <summary>
        /// Holds both T frames and Commands values. Run skips anything else placed here.
        /// </summary>
        protected BlockingCollection<Object> framesCollection = new BlockingCollection<Object>();
        public event EventHandler UpdateStarted;
        public event EventHandler UpdateStopped;
        public event EventHandler Cleared;
        public event EventHandler Reseted;
        
        private Task task;
        private bool alreadyDisposed;

        #endregion

        #region Constructors

        /// <summary>
        /// InitializeData runs before the task starts, so the first drain sees initialized data. It
        /// also runs before the derived constructor body, so it cannot rely on state that body
        /// sets.
        /// </summary>
        public DisplayManager()
        {
            InitializeData();
            task = new Task(Run);
            task.Start();
        }

        #endregion

        #region Implementation

        private void Run()
        {
            while (!alreadyDisposed)
            {
                if (framesCollection.Any())
                {
                    Object obj;
                    List<Object> buffer = new List<object>();
                    // TryTake keeps going until it finds the queue empty, so frames added during
                    // the drain join this pass.
                    while (framesCollection.TryTake(out obj))
                    {
                        if (obj is T)
                            buffer.Add(obj as T);
                        else if (obj is Commands)
                        {
                            switch ((Commands)obj)
                            {
                                // Clear and HardClear drop the frames buffered earlier in this
                                // pass before they reach AddFrames. For the queue [f1, f2, Clear,
                                // f3], only f3 is added, and that happens after Cleared has fired.
                                case Commands.Clear:
                                    ClearData();
                                    FireEvent(this.Cleared);
                                    buffer.Clear();
                                    break;
                                case Commands.HardClear:
                                    ResetData();
                                    FireEvent(this.Reseted);
                                    buffer.Clear();                                    
                                    break;

                                // Buffered frames are handed over before EndBatch, so the batch
                                // closes with everything queued ahead of the command.
                                case Commands.StartUpdate:
                                    AddFrames(buffer);
                                    buffer.Clear();                                
                                    EndBatch();
                                    FireEvent(this.UpdateStarted);
                                    break;
                                // The buffer is kept here. For the queue [f1, StopUpdate, f2],
                                // BatchUpdate runs first and AddFrames then receives both f1 and
                                // f2 at the end of the pass.
                                case Commands.StopUpdate:
                                    BatchUpdate();
                                    FireEvent(this.UpdateStopped);
                                    break;
                                
                            }
                        }

                        
                    }

                    // Called with whatever is left, which may be an empty list, so AddFrames must
                    // accept one.
                    AddFrames(buffer);
                }
                // The loop polls rather than blocking on the queue, so the stop flag is checked
                // again after each pass plus one millisecond.
                Thread.Sleep(1);
                
            }
        }

        /// <summary>
        /// Each of the four control methods only enqueues a command. Its effect and its event
        /// happen later on the background task.
        /// </summary>
        public void StartUpdate()
        {
            framesCollection.Add(Commands.StartUpdate);
        }

        public void Clear()
        {
            framesCollection.Add(Commands.Clear);
        }

        public void StopUpdate()
        {
            framesCollection.Add(Commands.StopUpdate);
        }

        public void Reset()
        {
            framesCollection.Add(Commands.HardClear);
        }

        #endregion
        #region Virtual members

        protected virtual void ResetData()
        {
            ClearData();
        }

        /// <summary>
        /// Handlers run on the background task's thread, not on the thread that sent the command.
        /// </summary>
        protected void FireEvent(EventHandler handler)
        {
            if (handler != null)
                handler(this, new EventArgs());
        }
        #endregion

        #region Abstract members
        public abstract IEnumerable<T> Data 
        {
            get;
        }
        
        protected abstract void AddFrames(List<Object> values);
        protected abstract void ClearData();
        protected abstract void EndBatch();
        protected abstract void BatchUpdate();

        protected abstract void InitializeData();
        #endregion

        #region IFrameGetable implementation

        /// <summary>
        /// Matches the frame event handler signature, so it can be subscribed to a frame source.
        /// Each frame is queued on the caller's thread and handed to AddFrames later.
        /// </summary>
        public void GetFrames(object sender, FrameReceivedEventArgs<T> e)
        {
            foreach(T frame in e.Frames)
                framesCollection.Add(frame);
        }

        #endregion

        #region INotifyPropertyChange Block

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(String propertyName)
        {
            var eventHandler = this.PropertyChanged;

            if (eventHandler != null)
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only sets the stop flag, and the loop exits at its next check. Repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (alreadyDisposed)
                return;

            alreadyDisposed = true;
        }

        #endregion
    }
}
