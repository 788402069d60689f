/*
 * Stamps each frame with the wall-clock time elapsed since the first frame after construction or
 * Clear; that first frame gets zero and starts the clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class FrameTimeDecoratingModule : IFrameCanDataDecoratingModule
    {
        private string timeProperty;
        private DateTime firstDateTime = new DateTime(0);

        public FrameTimeDecoratingModule(string timeProperty)
        {
            this.timeProperty = timeProperty;
        }

        #region IFrameCanDataDecoratingModule Members

        public void Decorate(FrameCanDataDecorator decorator)
        {
            // A zero tick count marks the clock as not started, which Clear restores; a frame
            // arriving 1.5 s after the first gets 00:00:01.5.
            if(firstDateTime.Ticks == 0)
            {
                decorator.AdditionalProperties.TryAdd(timeProperty, new TimeSpan(0));
                firstDateTime = DateTime.Now;
            }
            else
            {
                decorator.AdditionalProperties.TryAdd(timeProperty, DateTime.Now - firstDateTime);
            }
        }

        public void Clear()
        {
            firstDateTime = new DateTime(0);
        }
        #endregion
    }
}
