/*
 * Source of timed ticks whose Elapsed event carries TimeEventArgs, matching ISendRunner.Run as a
 * handler.
 */
using System;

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
