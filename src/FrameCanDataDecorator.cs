/*
 * Wraps a received CAN frame in a subclass that carries a thread-safe name-to-value bag, so
 * decorating modules can attach extra data to the frame.
 */
using System;
using System.Collections.Concurrent;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Represents single CAN-LLC frame
    /// </summary>
    [Serializable]
    public class FrameCanDataDecorator : FrameCanData
    {
        /// <summary>
        /// Additional properties attached to the frame by decorating modules
        /// </summary>
        public ConcurrentDictionary<string, object> AdditionalProperties
        {
            get
            {
                return additionalProerties;
            }
        }
        /// <summary>
        /// The bag uses concurrency level 2 and initial capacity 6. It is created per instance, so
        /// every wrapped frame starts with an empty bag.
        /// </summary>
        protected ConcurrentDictionary<string, object> additionalProerties = new ConcurrentDictionary<string, object>(2,6);

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="frameCanData">The original frame</param>
        public FrameCanDataDecorator(FrameCanData frameCanData)
            : base(frameCanData.Flag, frameCanData.Data, frameCanData.Header, frameCanData.TimeStamp, frameCanData.ConfigurationResponse)
        {
            // FrameSource is not among the base constructor's arguments, so it is copied
            // separately; without this line the wrapper would lose the frame's source.
            this.FrameSource = frameCanData.FrameSource;
        }

        
    }
}
