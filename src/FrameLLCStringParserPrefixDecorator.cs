/*
 * Wraps another string parser and puts Prefix in front of each line it produces;
 * FrameCanDecoratorParser, for instance, uses it to mark each frame group.
 */
namespace Calmelia.CanSnifferModel
{
    public class FrameLLCStringParserPrefixDecorator : IFrameLLCStringParser
    {
        private IFrameLLCStringParser frameStringParser;

        public string Prefix { get; set; }

        public IFrameLLCStringParser FrameLLCStringParser
        {
            get {
                return this.frameStringParser;
            }
            set {
                this.frameStringParser = value;
            }
        }

        public FrameLLCStringParserPrefixDecorator(IFrameLLCStringParser frameLLCStringParser, string prefix)
        {
            this.frameStringParser = frameLLCStringParser;
            Prefix = prefix;
        }

        #region IFrameLLCStringParser メンバ

        /// <summary>
        /// When the inner parser rejects the frame, false is returned and dataString is left as the
        /// inner parser set it. Both Prefix and the inner parser can be replaced after
        /// construction.
        /// </summary>
        public bool TryParse(FrameLLC frame, out string dataString)
        {
            if (frameStringParser.TryParse(frame, out dataString))
            {
                dataString = Prefix + dataString;
                return true;
            }

            return false;
        }

        #endregion
    }
}
