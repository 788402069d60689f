/*
 * Estimates the data frame rate and exposes it as Counter. Each data frame is counted against a
 * reference frame. Once at least one second separates them, the count is divided by the elapsed
 * time and published, and the newer frame becomes the reference. Elapsed time comes from hardware
 * timestamps when both frames have valid ones. Otherwise it comes from the TimeSpan stored under
 * timeProperty by TimeLoaderDecorator. A timer sets Counter to zero when no data frame arrived
 * between ticks.
 */
using System;
using System.ComponentModel;
using System.Timers;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class TimeFramesCounter : IFrameGetable<FrameLLC>, IClearable, INotifyPropertyChanged
    {
        /// <summary>
        /// Frame that elapsed time is measured from; null until the first data frame and after
        /// Clear.
        /// </summary>
        public FrameCanData lastFrame;
        private int counter = 0;
        private int latchCounter = 0;
        private static readonly int TimeDivider = 10000000 / ConstLLCSettings.TimeStampMultiplier;
        private bool anyReceived = false; 

        public int Counter
        {
            get
            {
                return latchCounter;
            }
            set
            {
                latchCounter = value;
                NotifyPropertyChange("Counter");
            }
        }

        private Timer timer = new Timer();

        private string timeProperty;

        public TimeFramesCounter(string timeProperty)
        {
            this.timeProperty = timeProperty;
            timer.Elapsed += new ElapsedEventHandler(OnELapsed);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so PropertyChanged can
            // come from there.
            timer.Interval = 1300;
            timer.Start();
        }

        private void OnELapsed(object sender, ElapsedEventArgs e)
        {
            // The flag is cleared on every tick, so each 1300 ms window must see a data frame or
            // the rate drops to zero.
            if (!anyReceived)
            {
                Counter = 0;
            }

            anyReceived = false;
        }

        public void Clear()
        {
            lastFrame = null;
            counter = 0;
            Counter = 0;
        }

        public void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            foreach (FrameLLC item in e.Frames)
            {
                FrameCanData itemData = item as FrameCanData;
                if (itemData != null)
                {
                    anyReceived = true;

                    // The first frame only becomes the reference and is not counted.
                    if (lastFrame == null)
                    {
                        lastFrame = itemData;
                    }
                    else if (itemData.TimeValid && lastFrame.TimeValid)
                    {
                        counter++;
                        // The UInt16 cast keeps the difference modulo 65536, so a timestamp that
                        // wrapped still gives a small positive span. The integer division lets the
                        // branch run once the span reaches TimeDivider units.
                        if ((UInt16)(itemData.TimeStamp - lastFrame.TimeStamp) / TimeDivider >= 1)
                        {
                            int result = (int)Math.Round(counter / ((float)(UInt16)(itemData.TimeStamp - lastFrame.TimeStamp) / TimeDivider));
                            counter = 0;
                            Counter = result > 0 ? result : 1;
                            lastFrame = itemData;
                        }
                    }
                    else if (lastFrame is FrameCanDataDecorator && itemData is FrameCanDataDecorator)
                    {
                        object lastFrameTime;
                        object currFrameTime;
                        bool hasProperty = (lastFrame as FrameCanDataDecorator).AdditionalProperties.TryGetValue(timeProperty, out lastFrameTime);
                        hasProperty &= (itemData as FrameCanDataDecorator).AdditionalProperties.TryGetValue(timeProperty, out currFrameTime);

                        if (hasProperty)
                        {
                            // Both stored values must be TimeSpan for these casts to succeed.
                            TimeSpan span = (TimeSpan)currFrameTime;
                            double timeMilis = span.TotalMilliseconds - ((TimeSpan)lastFrameTime).TotalMilliseconds;
                            // A negative span is skipped and the frame is not counted.
                            if (timeMilis >= 0)
                            {
                                counter++;
                                if (timeMilis >= 1000)
                                {
                                    // Example: 25 frames over 1250 ms gives round(25 / 1250 *
                                    // 1000) = 20, and the result is clamped to at least 1.
                                    int result = (int)Math.Round((counter / timeMilis) * 1000);
                                    counter = 0;
                                    Counter = result > 0 ? result : 1;
                                    lastFrame = itemData;
                                }
                            }
                        }
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
