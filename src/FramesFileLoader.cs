/*
 * Reads a frame log line by line and turns each line into a frame with an IFrameLoader. The frames
 * are delivered through FramesReceived in batches of frameNumberForLoading, so a large file
 * reaches subscribers in pieces. Lines for which CreateFrame returns null are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using MPProject.CommunicationClassLibrary;
using System.IO;

namespace Calmelia.CanSnifferModel
{
    public class FramesFileLoader : IFrameDeliverable<FrameLLC>
    {
        private IFrameLoader frameLoader;
        private int frameNumberForLoading;

        public FramesFileLoader(IFrameLoader frameLoader, int frameNumberForLoading)
        {
            this.frameLoader = frameLoader;
            this.frameNumberForLoading = frameNumberForLoading;
        }

        /// <summary>
        /// Blocks until the whole file has been read and always returns true when it finishes. A
        /// missing or unreadable file surfaces as an exception from StreamReader.
        /// </summary>
        public bool Load(string fileName)
        {
            var list = new List<FrameLLC>();

            FrameLLC frame;
            using (StreamReader streamReader = new StreamReader(fileName))
            {
                while (!streamReader.EndOfStream)
                {
                    frame = frameLoader.CreateFrame(streamReader.ReadLine());
                    if (frame != null)
                        list.Add(frame);

                    // The batch size is checked after every line, so with frameNumberForLoading at
                    // zero or below an event is raised for every line, even when the list is
                    // empty.
                    if (list.Count >= this.frameNumberForLoading)
                    {
                        FrameReceivedEventHandler<FrameLLC> handler = FramesReceived;
                        if (handler != null)
                            handler(this, new FrameReceivedEventArgs<FrameLLC>(list));
                        // A fresh list for each batch lets subscribers keep the list they
                        // received.
                        list = new List<FrameLLC>();
                    }
                }
            }

            // Sends the remainder: for example, 250 frames with a batch size of 100 arrive as 100,
            // 100 and 50.
            if (list.Any())
            {
                FrameReceivedEventHandler<FrameLLC> handler = FramesReceived;
                if (handler != null)
                    handler(this, new FrameReceivedEventArgs<FrameLLC>(list));
                list = new List<FrameLLC>();
            }

            return true;
        }

        #region IFrameDeliverable<FrameLLC> メンバ

        public event FrameReceivedEventHandler<FrameLLC> FramesReceived;

        #endregion
    }
}
