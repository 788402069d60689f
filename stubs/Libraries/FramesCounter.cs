/*
 * Stand-in for FramesCounter<T> of the maker's communication library
 * (MPProject.CommunicationClassLibrary.CommunicationStatistics): counts the frames it is given and,
 * every timeInterval milliseconds, publishes that count as Counter and starts again from zero.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace MPProject.CommunicationClassLibrary.CommunicationStatistics
{
    public class FramesCounter<T> : IFrameGetable<T>, IFrameDeliverable<T>, INotifyPropertyChanged
    {
        private int count;
        private int counter;
        private Timer timer;

        public FramesCounter(int timeInterval)
        {
            timer = new Timer(OnElapsed, null, timeInterval, timeInterval);
        }

        /// <summary>
        /// Frames counted in the last full timeInterval.
        /// </summary>
        public int Counter
        {
            get { return counter; }
            private set
            {
                counter = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Counter"));
            }
        }

        private void OnElapsed(object state)
        {
            Counter = Interlocked.Exchange(ref count, 0);
        }

        public virtual void GetFrames(object sender, FrameReceivedEventArgs<T> e)
        {
            Interlocked.Add(ref count, e.Frames.Count());
            FramesReceived?.Invoke(this, e);
        }

        public event FrameReceivedEventHandler<T> FramesReceived;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
