/*
 * Hands frames from any producing thread to one long-running consumer task that raises
 * FramesReceived for each in arrival order. GetFrames only queues; handlers run on the consumer
 * thread, and a frame consumed while no handler is attached is dropped.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class FrameSynchronizer<T> : IFrameGetable<T>, IFrameDeliverable<T>
    {
        private BlockingCollection<FrameReceivedEventArgs<T>> blockingCollection = new BlockingCollection<FrameReceivedEventArgs<T>>();
        
        private Task task;

        public FrameSynchronizer()
        {
            // Started in the constructor, so queued frames are delivered from the moment the
            // object exists.
            task = new Task(Run, TaskCreationOptions.LongRunning);
            task.Start();
        }

        private void Run()
        {
            foreach(var s in blockingCollection.GetConsumingEnumerable())
            {
                FramesReceived?.Invoke(this, s);
            }
        }


        #region IFrameDeliverable<T> Members

        public event FrameReceivedEventHandler<T> FramesReceived;

        #endregion

        public void GetFrames(object sender, FrameReceivedEventArgs<T> e)
        {
            blockingCollection.Add(e);
        }
    }
}
