/*
 * Adds to each frame the time since the last earlier frame sharing its header, header length,
 * frame source and every listed special property, plus a running count of such frames. The header
 * bytes are folded into an int key whose list holds one remembered frame per distinct length,
 * source and special-property combination; the closure picks the matching entry and a measured
 * frame replaces it. Gaps come from device timestamps when both are valid, else from TimeSpans
 * stored under timeKey by an earlier module. Clear forgets every remembered frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class DifferenceTimeFromPreviousFrameWithTheSameHeaderAndHeaderNumberDecoratorModule : IFrameCanDataDecoratingModule
    {
        private string timeKey;

        private string differenceTimeProperty;
        private string sameHeaderFramesNumberProperty;
        /// <summary>
        /// Keyed by the folded header; several frames share a key when they differ only in length,
        /// source or special properties.
        /// </summary>
        private SortedList<int, List<FrameCanDataDecorator>> framesDictionary = new SortedList<int, List<FrameCanDataDecorator>>();
        /// <summary>
        /// Names of properties that must be present and equal on both frames for them to count as
        /// the same stream.
        /// </summary>
        private List<string> specialProperties=new List<string>();

        public DifferenceTimeFromPreviousFrameWithTheSameHeaderAndHeaderNumberDecoratorModule(string timeKey , string differenceTimeProperty, string sameHeaderFramesNumberProperty, params string [] specialProperties)
        {
            this.timeKey = timeKey;

            this.differenceTimeProperty = differenceTimeProperty;
            this.sameHeaderFramesNumberProperty = sameHeaderFramesNumberProperty;

            if(specialProperties!=null)
            {
                this.specialProperties.AddRange(specialProperties);
            }
        }

        #region IFrameCanDataDecoratingModule Members

        public void Decorate(FrameCanDataDecorator decorator)
        {
            int header;

            // Only the first four bytes are used, in machine byte order; a 1-byte header 0x05 and
            // a 2-byte header 05 00 on a little-endian machine both give key 5, which is why the
            // length is compared again in the closure.
            if (decorator.Header.Length >= 4)
            {
                header = BitConverter.ToInt32(decorator.Header, 0);
            }
            else if (decorator.Header.Length >= 2)
            {
                header = BitConverter.ToInt16(decorator.Header, 0);
            }
            else if (decorator.Header.Length == 1)
            {
                header = decorator.Header[0];
            }
            else
            {
                header = 0;
            }

            List<FrameCanDataDecorator> lastHeaderDecoratorList;

            //FindSameDecorator returns the first decorator of the list with the same header length, source and special properties, or null
            //closure method:
            Func<List<FrameCanDataDecorator>, FrameCanDataDecorator, FrameCanDataDecorator> FindSameDecorator = (headerDecoratorList, currentDecorator) =>
            {
                object currentValue, lastValue;
                bool output=true;

                foreach (FrameCanDataDecorator lastHeaderDecorator in headerDecoratorList)
                {
                    if (lastHeaderDecorator.Header.Length == currentDecorator.Header.Length &&
                        currentDecorator.FrameSource == lastHeaderDecorator.FrameSource)
                    {
                        output = true;
                        foreach (string specialProperty in specialProperties)
                        {
                            // A property missing on either frame counts as a mismatch, so a frame
                            // lacking a special property never matches a remembered one.
                            if (!(currentDecorator.AdditionalProperties.TryGetValue(specialProperty, out currentValue) &&
                               lastHeaderDecorator.AdditionalProperties.TryGetValue(specialProperty, out lastValue) &&
                                currentValue.Equals(lastValue)))
                            {
                                output = false;
                                break;
                            }
                        }

                        if (output) 
                        {
                            return lastHeaderDecorator;
                        }
                    }
                }
                return null;
            };

            FrameCanDataDecorator sameHeaderLastFrameCanDecorator = null;
            if (framesDictionary.TryGetValue(header, out lastHeaderDecoratorList))
            {
                sameHeaderLastFrameCanDecorator = FindSameDecorator(lastHeaderDecoratorList, decorator);

                if (sameHeaderLastFrameCanDecorator !=null)
                {
                    TimeSpan timeValue = new TimeSpan(0);
                    TimeSpan lastTimeValue = new TimeSpan(0);

                    if (sameHeaderLastFrameCanDecorator.TimeValid && decorator.TimeValid)
                    {
                        // The 16-bit cast gives the forward gap across a counter wrap, scaled into
                        // ticks by ConstLLCSettings.TimeStampMultiplier.
                        TimeSpan differenceTime = new TimeSpan((ushort)(decorator.TimeStamp - sameHeaderLastFrameCanDecorator.TimeStamp) *
                                                                ConstLLCSettings.TimeStampMultiplier);

                        decorator.AdditionalProperties.TryAdd(differenceTimeProperty, differenceTime);

                        // The matched frame is replaced by the current one so the next frame of
                        // this stream measures from here.
                        lastHeaderDecoratorList.Remove(sameHeaderLastFrameCanDecorator);
                        lastHeaderDecoratorList.Add(decorator);
                    }
                    else
                    {
                        object value, lastValue;

                        if (decorator.AdditionalProperties.TryGetValue(timeKey, out value) && value is TimeSpan &&
                           sameHeaderLastFrameCanDecorator.AdditionalProperties.TryGetValue(timeKey, out lastValue) && lastValue is TimeSpan)
                        {
                            // If either frame lacks a TimeSpan under timeKey both stay zero, so
                            // the gap written is zero and the current frame still becomes the
                            // reference.
                            timeValue = (TimeSpan)value;
                            lastTimeValue = (TimeSpan)lastValue;
                        }

                        // A time earlier than the remembered one writes no gap and keeps the older
                        // frame as reference; otherwise, for example, 2.5 s after 2.0 s writes 0.5
                        // s.
                        if (timeValue >= lastTimeValue)
                        {
                            decorator.AdditionalProperties.TryAdd(differenceTimeProperty, timeValue - lastTimeValue);

                            lastHeaderDecoratorList.Remove(sameHeaderLastFrameCanDecorator);
                            lastHeaderDecoratorList.Add(decorator);
                        }
                    }
                }
                else
                {
                    // First frame of a new length, source or special-property combination under an
                    // existing key: zero gap and a new list entry. A frame that lacks a special
                    // property can never be matched, so it is not kept.
                    decorator.AdditionalProperties.TryAdd(differenceTimeProperty, new TimeSpan(0));

                    if (specialProperties.TrueForAll(x => decorator.AdditionalProperties.ContainsKey(x)))
                    {
                        lastHeaderDecoratorList.Add(decorator);
                    }
                }
            }
            else
            {
                decorator.AdditionalProperties.TryAdd(differenceTimeProperty, new TimeSpan(0));
                framesDictionary.Add(header, new List<FrameCanDataDecorator> { decorator });
            }

            object sameHeaderLastFrameCanDecoratorPropertyValue;
            // The count continues from the matched frame's value, so three matching frames in a
            // row are numbered 1, 2, 3; a frame with no match gets 1.
            if (sameHeaderLastFrameCanDecorator !=null &&
                sameHeaderLastFrameCanDecorator.AdditionalProperties.TryGetValue(sameHeaderFramesNumberProperty, out sameHeaderLastFrameCanDecoratorPropertyValue) && sameHeaderLastFrameCanDecoratorPropertyValue is int)
            {
                decorator.AdditionalProperties.TryAdd(sameHeaderFramesNumberProperty, (int)sameHeaderLastFrameCanDecoratorPropertyValue + 1);
            }
            else
            {
                decorator.AdditionalProperties.TryAdd(sameHeaderFramesNumberProperty, 1);
            }
        }

        public void Clear()
        {
            // Only remembered frames are dropped; the property names given to the constructor
            // stay.
            framesDictionary.Clear();
        }
        #endregion
    }
}
