using System;

namespace Pancake.Utility
{
    internal static class ClrEndMonitor
    {
        /// <summary>
        /// Runs the action when the process exits.
        /// </summary>
        public static void AddClrEndAction(Action action)
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => action();
        }
    }
}
