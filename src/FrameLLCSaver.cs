/*
 * Writes frames to a file as text lines through an IFrameLLCStringParser, leaving out the frames
 * the parser rejects.
 */
using System.Collections.Generic;
using System.IO;

namespace Calmelia.CanSnifferModel
{
    public class FrameLLCSaver
    {
        #region private variables

        private IFrameLLCStringParser frameStringParser;

        #endregion private variables

        public FrameLLCSaver(IFrameLLCStringParser frameStringParser)
        {
            this.frameStringParser = frameStringParser;
        }
       
        /// <summary>
        /// The whole write is inside the try, so any failure to open, write or parse ends with
        /// false. Lines written before the failure stay in the file.
        /// </summary>
        public bool Save(string fileName, IEnumerable<FrameLLC> frames, bool append = false)
        {
            string line;
            try
            {
                using (StreamWriter streamWriter = new StreamWriter(fileName, append))
                {
                    foreach (FrameLLC frame in frames)
                        if (frameStringParser.TryParse(frame, out line))
                            streamWriter.WriteLine(line);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Save(string fileName, IEnumerable<Page<FrameLLC>> pages)
        {
            int count = 0;
            // Every page passes through the decorating management before any page is written, so
            // the modules see all pages in order.
            var decoratingManagement = new FrameCanDataDecoratingManagement();
            decoratingManagement.AddDecoratingModules(
                new DifferenceTimeDecoratingModule(ConstValues.TimeDecoratingProperty, ConstValues.DifferenceTimeDecoratingProperty)
                );

            foreach (var page in pages)
            {
                decoratingManagement.GetFrames(null, new MPProject.CommunicationClassLibrary.FrameReceivedEventArgs<FrameLLC>(page.Data));
            }

            foreach (var page in pages)
            {
                // The first page replaces the file and later pages are appended. The first page
                // that fails stops the save with false. With no pages, nothing is written and true
                // is returned.
                if (!Save(fileName, page.Data, count++ != 0))
                    return false;
            }

            return true;
        }
    }
}
