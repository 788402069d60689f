/*
 * Passes frame batches on, either whole or cut down to the data frames from the chosen direction.
 * GetFrames handles an upstream FramesReceived event and raises the result on this class's own
 * FramesReceived, so filters can be chained.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class SourceFilter : IFrameDeliverable<FrameLLC>, IFrameGetable<FrameLLC>, INotifyPropertyChanged
    {
        private string propertyName;

        public FrameSources FrameSource
        {
            get
            {
                return frameSource;
            }
            set
            {
                frameSource = value;
                NotifyPropertyChange("FrameSource");
            }
        }

        /// <summary>
        /// Starts at All, so every frame passes until a direction is chosen; the setter raises
        /// PropertyChanged.
        /// </summary>
        private FrameSources frameSource = FrameSources.All;
        

        public SourceFilter(string propertyName)
        {
            this.propertyName = propertyName;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event FrameReceivedEventHandler<FrameLLC> FramesReceived = delegate { };

        public void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            if (FrameSource != FrameSources.All)
            {
                List<FrameLLC> receivedFrames = new List<FrameLLC>();
                foreach (var item in e.Frames)
                {
                    // Only FrameCanData items can match, so acknowledge and configuration frames
                    // are dropped once a direction is set.
                    if (item is FrameCanData && (item as FrameCanData).FrameSource == FrameSource)
                    {
                        receivedFrames.Add(item);
                    }
                }

                // Raised even when nothing matched, with an empty list.
                FramesReceived(this, new FrameReceivedEventArgs<FrameLLC>(receivedFrames));
            }
            else
            {
                // With All, the incoming event args are forwarded unchanged.
                FramesReceived(this, e);
            }
        }
    }
}
