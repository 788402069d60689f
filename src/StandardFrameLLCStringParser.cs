/*
 * Formats a CAN data frame as its header bytes in reverse order, a tab, then its data bytes
 * separated by spaces. Every other frame type is rejected, leaving an empty string.
 */
using System;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    public class StandardFrameLLCStringParser: IFrameLLCStringParser
    {
        #region IFrameLLCStringParser メンバ

        public virtual bool TryParse(FrameLLC frame, out string dataString)
        {
            dataString = string.Empty;

            if (frame is FrameCanData)
            {
                FrameCanData frameCanData = frame as FrameCanData;

                dataString = StringConversion.ByteArrayToString(frameCanData.Header.Reverse().ToArray(), 16) + "\t" +
                    StringConversion.ByteArrayToString(frameCanData.Data.ToArray(), " ", 16);
                return true;
            }

            return false;
        }

        #endregion
    }
}
