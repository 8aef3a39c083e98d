using System;

namespace Pancake.Helper
{
    internal static class ProjectHelper
    {
        /// <summary>
        /// Author stamped into version watermarks: the user name of the session.
        /// </summary>
        public static string Author => Environment.UserName;
    }
}
