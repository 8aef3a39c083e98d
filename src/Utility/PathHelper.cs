/*
 * Uses "/tmp/" as the temporary folder on Mac and the system temp path elsewhere.
 */
using System.IO;

using Pancake.Dataset;

namespace Pancake.Utility
{
    internal static class PathHelper
    {
        public static string GetTempPath() => Config.IsMac ? "/tmp/" : Path.GetTempPath();
        public static string GetTempPathForLogging() => GetTempPath();
    }
}
