/*
 * Passes on only CAN data frames that are not configuration responses. Each received batch is
 * filtered into a new list and raised again through FramesReceived.
 */
using System.Collections.Generic;
using MPProject.CommunicationClassLibrary;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    public class OnlyCanDataFrameFilter : IFrameGetable<FrameLLC>, IFrameDeliverable<FrameLLC>
    {
        public void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            List<FrameLLC> filteredList = new List<FrameLLC>(e.Frames.Where(x => x is FrameCanData && !(x as FrameCanData).ConfigurationResponse));

            var handler = this.FramesReceived;

            // The event is raised even when no frame passes, so subscribers can receive an empty
            // batch.
            if (handler != null)
                handler(this, new FrameReceivedEventArgs<FrameLLC>(filteredList));
        }

        public event FrameReceivedEventHandler<FrameLLC> FramesReceived;
    }
}
