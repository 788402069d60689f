/*
 * Tags each decorated frame with the FrameSource value current at decoration time, under the key
 * given to the constructor.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    [Obsolete]
    public class FrameSourceDecoratingModule : IFrameCanDataDecoratingModule
    {
        private string sourceProperty;

        public FrameSources FrameSource
        {
            get;
            set;
        }

        public FrameSourceDecoratingModule(string sourceProperty)
        {
            this.sourceProperty = sourceProperty;
        }

        public void Decorate(FrameCanDataDecorator decorator)
        {
            // TryAdd leaves an existing entry untouched, so a frame decorated twice keeps its
            // first source value.
            decorator.AdditionalProperties.TryAdd(sourceProperty, FrameSource);
        }
    }
}
