/*
 * Stamps each frame with a running long number under idProperty, starting at 0; Clear restarts the
 * numbering.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class FrameIDDecoratingModule : IFrameCanDataDecoratingModule
    {
        private long id;
        private string idProperty;

        public FrameIDDecoratingModule(string idProperty)
        {
            this.idProperty = idProperty;
        }

        public void Decorate(FrameCanDataDecorator decorator)
        {
            // Post-increment: the first frame gets 0, the next 1.
            decorator.AdditionalProperties.TryAdd(idProperty, id++);
        }

        public void Clear()
        {
            id = 0;
        }
    }
}
