using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Pancake.Dataset;
using Pancake.UI;
using Pancake.Utility;

namespace Pancake.PancakeMgr
{
    internal static class Updater
    {
        /// <summary>
        /// Config key naming where the newest version number is read: a file path or a URL. Empty
        /// means no check.
        /// </summary>
        private const string ConfigUpdateSource = "UpdateSource";

        public enum LocalVersionStatus
        {
            Latest,
            NeedToUpdate,
            Nightly
        }

        public static Version CoreVersion => typeof(Updater).Assembly.GetName().Version;

        /// <summary>
        /// Reads the newest version in the background and reports it to the menu item.
        /// </summary>
        public static void CheckNewerVersion()
        {
            var source = Config.Read(ConfigUpdateSource, "", "");
            if (string.IsNullOrWhiteSpace(source)) return;

            Task.Run(() =>
            {
                try
                {
                    var text = File.Exists(source) ? File.ReadAllText(source) : new WebClient().DownloadString(source);
                    var v = Version.Parse(text.Trim());
                    // "1.2.3" means 1.2.3.0, as the assembly version has four parts.
                    var newest = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
                    Presenter.UpdateVersionItem(Compare(CoreVersion, newest), newest.ToString());
                }
                catch (Exception e)
                {
                    LogUtility.Warning("Update check failed: " + e.Message);
                }
            });
        }

        /// <summary>
        /// A local version above the published one is a pre-release build.
        /// </summary>
        internal static LocalVersionStatus Compare(Version local, Version newest)
        {
            var order = local.CompareTo(newest);
            if (order < 0) return LocalVersionStatus.NeedToUpdate;
            return order == 0 ? LocalVersionStatus.Latest : LocalVersionStatus.Nightly;
        }
    }
}
