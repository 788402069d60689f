/*
 * Wraps another string parser and marks each line with the direction of its CAN frame: PrefixIn
 * for frames received and PrefixOut for frames sent.
 */
namespace Calmelia.CanSnifferModel
{
    public class FrameStringParserSourceDecorator : IFrameLLCStringParser
    {
        private IFrameLLCStringParser frameStringParser;

        public string PrefixIn { get; set; }
        public string PrefixOut { get; set; }

        public IFrameLLCStringParser FrameLLCStringParser
        {
            get
            {
                return this.frameStringParser;
            }

            set
            {
                this.frameStringParser = value;
            }
        }

        public FrameStringParserSourceDecorator(IFrameLLCStringParser frameLLCStringParser, string prefixIn, string prefixOut)
        {
            this.frameStringParser = frameLLCStringParser;
            PrefixIn = prefixIn;
            PrefixOut = prefixOut;
        }

        #region IFrameLLCStringParser メンバ

        /// <summary>
        /// Only FrameCanData frames get a prefix. Any other frame the inner parser accepts, and any
        /// FrameSource other than In or Out, passes through unchanged and still returns true.
        /// FrameCanData takes the direction from the top bit of the last header byte, and frames
        /// built for sending are always Out.
        /// </summary>
        public bool TryParse(FrameLLC frame, out string dataString)
        {
            if (frameStringParser.TryParse(frame, out dataString))
            {
                if (frame is FrameCanData)
                {
                    switch ((frame as FrameCanData).FrameSource)
                    {
                        case FrameSources.In:
                            dataString = PrefixIn + dataString;
                            break;
                        case FrameSources.Out:
                            dataString = PrefixOut + dataString;
                            break;
                        default:
                            break;
                    }
                }

                return true;
            }

            return false;
        }

        #endregion
    }
}
