using System;
using System.IO;

namespace Pancake.Utility
{
    internal static class FileSystem
    {
        /// <summary>
        /// Calls onFile for each file in the folder itself (subfolders are not entered). A missing
        /// folder gives no calls.
        /// </summary>
        public static void WalkThroughDirectory(string folder, Action<string> onFile)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder))
                onFile(file);
        }
    }
}
