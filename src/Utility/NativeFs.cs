using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Pancake.Utility
{
    /// <summary>
    /// File tests that also accept NTFS stream names such as "file.gha:Zone.Identifier", which the
    /// .NET Framework path checks reject. Elsewhere (e.g. Mono on Linux) such a name is an ordinary file.
    /// </summary>
    internal static class NativeFs
    {
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributes(string fileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string fileName);

        private const uint InvalidFileAttributes = 0xFFFFFFFF;

        public static bool CheckExists(string path)
        {
            if (IsWindows)
                return GetFileAttributes(path) != InvalidFileAttributes;
            return File.Exists(path);
        }

        /// <summary>
        /// True when the file is gone afterwards.
        /// </summary>
        public static bool Delete(string path)
        {
            if (IsWindows)
                return DeleteFile(path);
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                return false;
            }
            return !File.Exists(path);
        }
    }
}
