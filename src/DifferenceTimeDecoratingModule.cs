/*
 * Adds to each frame the time since the frame decorated just before it, whatever its header. Each
 * call measures against the frame remembered from the previous call and then remembers the new
 * one, so frames must arrive in capture order and Clear must be called when a new capture starts.
 * The gap comes from the device timestamps when both frames carry valid ones, otherwise from the
 * elapsed times another module stored under timeKey, which must therefore run earlier.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class DifferenceTimeDecoratingModule : IFrameCanDataDecoratingModule
    {
        private FrameCanDataDecorator lastFrameCanDecorator;
        private string differenceTimeProperty;

        private string timeKey;
        private string countKey;
        /// <summary>
        /// Width of the accepted running-number window; zero, or a null countKey from the
        /// two-argument constructor, turns the window check off.
        /// </summary>
        private int framesPerPage;

        public DifferenceTimeDecoratingModule(string timeKey, string differenceTimeProperty)
        {
            this.timeKey = timeKey;
            this.differenceTimeProperty = differenceTimeProperty;
        }

        public DifferenceTimeDecoratingModule(string timeKey, string countKey, string differenceTimeProperty, int framesPerPage) :
            this(timeKey, differenceTimeProperty)
        {
            this.countKey = countKey;
            this.framesPerPage = framesPerPage;
        }

        #region IFrameCanDataDecoratingModule Members

        public void Decorate(FrameCanDataDecorator decorator)
        {
            TimeSpan differenceTime = new TimeSpan(0);
            if (lastFrameCanDecorator != null)
            {
                object lastCountValue, countValue;
                if (countKey != null && framesPerPage > 0 &&
                    decorator.AdditionalProperties.TryGetValue(countKey, out countValue) && countValue is long &&
                    lastFrameCanDecorator.AdditionalProperties.TryGetValue(countKey, out lastCountValue) && lastCountValue is long)
                {
                    // Frames whose running number does not follow closely on the previous one
                    // start a new sequence: with last 10 and framesPerPage 100, numbers 11 to 110
                    // are measured, while 10 or 111 only become the new reference and get no
                    // property.
                    if ((long)countValue <= (long)lastCountValue ||
                        (long)countValue > (long)lastCountValue + framesPerPage)
                    {
                        lastFrameCanDecorator = decorator;
                        return;
                    }
                }

                if (decorator.TimeValid && lastFrameCanDecorator.TimeValid)
                {
                    // The cast keeps the low 16 bits, so a counter that wrapped still gives the
                    // forward gap: 5 after 65530 yields 11, which at 1000 ticks per unit is 1.1
                    // ms.
                    ushort value = (ushort)(decorator.TimeStamp - lastFrameCanDecorator.TimeStamp);
                    differenceTime = new TimeSpan(value * ConstLLCSettings.TimeStampMultiplier);
                }
                else
                {
                    object lastValue, value;
                    if (lastFrameCanDecorator.AdditionalProperties.TryGetValue(timeKey, out lastValue) && lastValue is TimeSpan &&
                        decorator.AdditionalProperties.TryGetValue(timeKey, out value) && value is TimeSpan)
                    {
                        TimeSpan lastTimeValue = (TimeSpan)lastValue;
                        TimeSpan timeValue = (TimeSpan)value;
                        // An elapsed time that did not grow leaves the gap at zero rather than
                        // negative.
                        if (timeValue > lastTimeValue)
                        {
                            differenceTime = timeValue - lastTimeValue;
                        }
                    }
                }
            }
            // A value already present on the very first frame is kept; in every other case any old
            // value is removed so the new gap takes its place.
            if (!(lastFrameCanDecorator == null &&
                decorator.AdditionalProperties.ContainsKey(differenceTimeProperty)))
            {
                //lastFrameCanDecorator == null -> PCMessages take their time from their first analized decorated CAN messages
                //AdditionalProperties.ContainsKey(differenceTimeProperty)-> PCMessages take their time from their second decorated CAN message multiplexed part  
                if (decorator.AdditionalProperties.ContainsKey(differenceTimeProperty))
                {
                    object obj;
                    decorator.AdditionalProperties.TryRemove(differenceTimeProperty, out obj);
                }
                decorator.AdditionalProperties.TryAdd(differenceTimeProperty, differenceTime);
            }
            lastFrameCanDecorator = decorator;
        }

        public void Clear()
        {
            lastFrameCanDecorator = null;
        }

        #endregion
    }
}
