/*
 * Sends one FrameLLC or many, with each call returning success. It exposes the PreviewFramesSent
 * and FramesSent events, and CanSend, together with PropertyChanged, tells whether sending is
 * possible.
 */
using MPProject.CommunicationClassLibrary;
using System.Collections.Generic;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public interface IFrameLLCSender : INotifyPropertyChanged
    {
        bool Send(FrameLLC frameLLC);
        bool Send(IEnumerable<FrameLLC> frames);
        event FrameReceivedEventHandler<FrameLLC> PreviewFramesSent;
        event FrameReceivedEventHandler<FrameLLC> FramesSent;
        bool CanSend { get; }
        
    }
}
