/*
 * Source of timed ticks whose Elapsed event carries TimeEventArgs, matching ISendRunner.Run as a
 * handler.
 */
using System;
using Calmelia.CanSnifferModel.Annotations;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Вид интерфейса контролирующего время
    /// </summary>
    public interface ITimeManagable
    {
        event EventHandler<TimeEventArgs> Elapsed;
    }
}
