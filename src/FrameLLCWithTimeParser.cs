/*
 * Puts a time value in front of the line made by an inner parser, rounded to the chosen precision.
 * The time comes from a TimeSpan stored under a named property of a FrameCanDataDecorator. Frames
 * that lack that property, or whose value is not a TimeSpan, keep the inner line unchanged.
 */
using System;
using System.Globalization;

namespace Calmelia.CanSnifferModel
{
    public class FrameLLCWithTimeParser : IFrameLLCStringParser
    {
        private IFrameLLCStringParser internalParser;
        private string propertyName;

        #region public properties

        private TimePrecisions timePrecision;
        public TimePrecisions TimePrecision
        {
            get
            {
                return timePrecision;
            }

            set
            {
                timePrecision = value;
            }
        }

        #endregion public properties

        public FrameLLCWithTimeParser(IFrameLLCStringParser internalParser, string propertyName, TimePrecisions timePrecision = TimePrecisions.OneOfTenMs)
        {
            this.propertyName = propertyName;

            this.internalParser = internalParser;
            this.timePrecision = timePrecision;
        }

        #region IFrameLLCStringParser メンバ

        public bool TryParse(FrameLLC frame, out string dataString)
        {
            // Returns false only when the inner parser does, so the time never decides whether a
            // line is written.
            if (!internalParser.TryParse(frame, out dataString))
                return false;

            if (frame is FrameCanDataDecorator)
            {
                FrameCanDataDecorator frameCanDataDecorator = frame as FrameCanDataDecorator;

                object objectTimeSpan;

                if (frameCanDataDecorator.AdditionalProperties.TryGetValue(this.propertyName, out objectTimeSpan))
                {
                    if (objectTimeSpan is TimeSpan)
                    {
                        switch (timePrecision)
                        {
                            case TimePrecisions.OneOfTenMs:
                                // Example: 1234.56 ms gives "1234.6 : " followed by the inner
                                // line. InvariantCulture keeps a point as the decimal separator.
                                dataString = ((TimeSpan)objectTimeSpan).TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture) + " : " + dataString;
                                break;
                            case TimePrecisions.OneMs:
                                // Rounded to whole milliseconds, formatted with the current
                                // culture.
                                dataString = ((TimeSpan)objectTimeSpan).TotalMilliseconds.ToString("F0") + " : " + dataString;
                                break;
                            case TimePrecisions.TenMs:
                                // Rounded to the nearest ten with Math.Round's default
                                // round-to-even rule: 1234.56 ms gives 1230, 1235 gives 1240 and
                                // 1225 gives 1220.
                                dataString = Math.Round(((TimeSpan)objectTimeSpan).TotalMilliseconds / 10.0) * 10.0 + " : " + dataString;
                                break;
                            case TimePrecisions.HundredMs:
                                // The same rule applied at hundreds: 1250 ms gives 1200 and 1350
                                // gives 1400.
                                dataString = Math.Round(((TimeSpan)objectTimeSpan).TotalMilliseconds / 100) * 100 + " : " + dataString;
                                break;
                            default:
                                break;
                        }
                    }
                }

            }

            return true;
        }

        #endregion
    }
}
