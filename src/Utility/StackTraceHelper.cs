using System.Diagnostics;
using System.Threading;

namespace Pancake.Utility
{
    internal static class StackTraceHelper
    {
        /// <summary>
        /// Stack trace of another thread; the thread must be suspended (.NET Framework only).
        /// </summary>
        public static StackTrace Create(Thread thread)
        {
#pragma warning disable 618
            return new StackTrace(thread, false);
#pragma warning restore 618
        }
    }
}
