using System;
using System.Diagnostics;
using System.Threading;

namespace Calmelia.CanSnifferModel.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls until the condition holds or the time is up, and tells whether it held.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(5);
            }
            return true;
        }
    }
}
