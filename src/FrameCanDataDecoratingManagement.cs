/*
 * Works as a stage in the chain of frame handlers. GetFrames receives a batch and wraps every CAN
 * data frame in a FrameCanDataDecorator unless it already is one. Each registered module then adds
 * properties, in registration order, and FramesReceived is raised with the whole batch. Non-CAN
 * frames pass through unchanged, and the output keeps the input order.
 */
using MPProject.CommunicationClassLibrary;
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Class decorates CAN frame with aditional information
    /// </summary>
    public class FrameCanDataDecoratingManagement : IFrameGetable<FrameLLC>, IFrameDeliverable<FrameLLC>
    {
        /// <summary>
        /// Raised with the processed frames
        /// </summary>
        public event FrameReceivedEventHandler<FrameLLC> FramesReceived;

        List<IFrameCanDataDecoratingModule> decoratingModules = new List<IFrameCanDataDecoratingModule>();

        public IEnumerable<IFrameCanDataDecoratingModule> DecoratingModules
        {
            get { return decoratingModules; }
        }
        
        public void AddDecoratingModules(IFrameCanDataDecoratingModule decoratingModule)
        {
            decoratingModules.Add(decoratingModule);
        }

        /// <summary>
        /// This method accepts the frames, which could potentialy be decorated. This decoration process
        /// uses submodules.
        /// </summary>
        public void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            List<FrameLLC> frames = new List<FrameLLC>();

            // decorate the frames 
            foreach (FrameLLC frame in e.Frames)
            {
                if (frame is FrameCanData)
                {
                    FrameCanDataDecorator frameDecotated;
                    // The decorator is itself a FrameCanData, so this test must come first.
                    // Reusing an existing decorator keeps properties an earlier stage attached
                    // instead of starting a new bag.
                    if (frame is FrameCanDataDecorator)
                    {
                        frameDecotated = frame as FrameCanDataDecorator;
                    }
                    else
                    {
                        frameDecotated = new FrameCanDataDecorator(frame as FrameCanData);
                    }

                    // Modules run on the same object in the order they were added, so a later
                    // module sees what earlier ones stored.
                    foreach (var decoratingModule in decoratingModules)
                    {
                        decoratingModule.Decorate(frameDecotated);
                    }

                    frames.Add(frameDecotated);
                }
                else
                {
                    frames.Add(frame);
                }
            }

            // With no subscriber, the processed batch is dropped.
            if (FramesReceived != null)
                FramesReceived(this, new FrameReceivedEventArgs<FrameLLC>(frames));
        }
    }
}
