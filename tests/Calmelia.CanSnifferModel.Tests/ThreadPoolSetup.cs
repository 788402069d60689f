using System.Runtime.CompilerServices;
using System.Threading;

namespace Calmelia.CanSnifferModel.Tests
{
    internal static class ThreadPoolSetup
    {
        /// <summary>
        /// The script runner, the storage and the display manager each hold a pool thread for
        /// their life, and System.IO.Ports on Linux finishes every write on a pool thread; with the
        /// pool at its minimum of one thread a core, writes wait for the pool to grow.
        /// </summary>
        [ModuleInitializer]
        internal static void RaiseMinimum()
        {
            ThreadPool.SetMinThreads(64, 64);
        }
    }
}
