/*
 * Counts the frames of one direction. Each batch is cut down to decorated data frames from the
 * chosen source, passed to the base counter and raised again on this class's own FramesReceived.
 */
using System.Collections.Generic;
using System.Linq;
using MPProject.CommunicationClassLibrary;
using MPProject.CommunicationClassLibrary.CommunicationStatistics;

namespace Calmelia.CanSnifferModel
{
    public class SourceFramesCounter : FramesCounter<FrameLLC>, IFrameDeliverable<FrameLLC>
    {
        private FrameSources source;

        public SourceFramesCounter(FrameSources source, int timeInterval = 1000) : base(timeInterval)
        {
            this.source = source;
        }

        public override void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            List<FrameCanData> receivedFrames = new List<FrameCanData>();

            foreach (var item in e.Frames)
            {
                // Only FrameCanDataDecorator items are kept; a plain FrameCanData is skipped even
                // when its source matches.
                FrameCanDataDecorator dec = item as FrameCanDataDecorator;
                if (dec != null)
                {
                    if (dec.FrameSource == source)
                    {
                        receivedFrames.Add(dec);
                    }
                }
            }

            // An empty result is neither counted nor raised.
            if (receivedFrames.Any())
            {
                base.GetFrames(sender, new FrameReceivedEventArgs<FrameLLC>(receivedFrames));
                FramesReceived(this, new FrameReceivedEventArgs<FrameLLC>(receivedFrames));
            }
        }

        /// <summary>
        /// Declared with new, so it hides the base event; subscribers through this type get the
        /// filtered batch.
        /// </summary>
        public new event FrameReceivedEventHandler<FrameLLC> FramesReceived = delegate { };
    }
}
