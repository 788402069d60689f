/*
 * Turns decorated CAN frames into text with a prefix chosen by one of the frame's additional
 * properties. Each Distinguisher names a property, the value that property must have, and a
 * prefix. The constructor wraps the shared inner parser in a FrameLLCStringParserPrefixDecorator
 * for each distinguisher, and TryParse uses the first one whose property matches.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    public class FrameCanDecoratorParser : IFrameLLCStringParser
    {
        public class Distinguisher
        {
            public string PropertyName { get; private set; }
            public object DesiredPropertyValue { get; set; }
            public string Prefix { get; private set; }

            public Distinguisher(string propertyName, string prefix, object desiredPropertyValue)
            {
                PropertyName = propertyName;
                Prefix = prefix;
                DesiredPropertyValue = desiredPropertyValue;
            }
        }

        private IFrameLLCStringParser internalParser;

        private List<KeyValuePair<Distinguisher, IFrameLLCStringParser>> internalParsers = new List<KeyValuePair<Distinguisher, IFrameLLCStringParser>>();

        public FrameCanDecoratorParser(IFrameLLCStringParser internalFrameLLCParser, IEnumerable<Distinguisher> distinguishers)
        {
            internalParser = internalFrameLLCParser;

            // The order of the distinguishers is kept, and it decides which prefix wins when a
            // frame matches several.
            foreach (Distinguisher distinguisher in distinguishers)
                internalParsers.Add(new KeyValuePair<Distinguisher, IFrameLLCStringParser>(distinguisher, new FrameLLCStringParserPrefixDecorator(internalParser, distinguisher.Prefix)));
        }

        #region IFrameLLCStringParser メンバ

        public bool TryParse(FrameLLC frame, out string dataString)
        {
            dataString = null;

            if (frame is FrameCanDataDecorator)
            {
                FrameCanDataDecorator frameCanDataDecorator = frame as FrameCanDataDecorator;

                foreach (KeyValuePair<Distinguisher, IFrameLLCStringParser> distinguisherParser in this.internalParsers)
                {
                    object actualPropertyValue;
                    // The property must exist and DesiredPropertyValue.Equals must accept the
                    // stored value. For boxed numbers the types must also match, so an int 1 does
                    // not match a stored long 1. A null DesiredPropertyValue throws when the
                    // property is present.
                    if (frameCanDataDecorator.AdditionalProperties.TryGetValue(distinguisherParser.Key.PropertyName, out actualPropertyValue) &&
                        distinguisherParser.Key.DesiredPropertyValue.Equals(actualPropertyValue))
                        return distinguisherParser.Value.TryParse(frame, out dataString);
                }

                // No distinguisher matched, so the frame yields no line and dataString stays null.
                return false;
            }
            return false;
        }

        #endregion
    }
}
