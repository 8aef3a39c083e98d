using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Pancake.Dataset;
using Pancake.Utility;

namespace Pancake.Helper
{
    /// <summary>
    /// Extra folders to load user objects (.ghuser) from, kept in the config.
    /// </summary>
    internal static class UserObjectLoader
    {
        private const string ConfigKey = "ExtraUserObjectFolders";

        public static IEnumerable<string> ExtraFolders
            => Config.Read(ConfigKey, "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Stores the folders and loads the user objects of the folders that were not there before.
        /// </summary>
        public static void SetExtraFolders(IEnumerable<string> folders)
        {
            var previous = ExtraFolders.ToList();
            var list = folders.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToList();
            Config.Write(ConfigKey, string.Join("\n", list));
            LoadUserObjects(list.Except(previous));
        }

        /// <summary>
        /// Start-up task (UI stage): loads the user objects of the saved folders.
        /// </summary>
        public static void LoadExtraFolders(GH_Canvas canvas) => LoadUserObjects(ExtraFolders);

        private static void LoadUserObjects(IEnumerable<string> folders)
        {
            foreach (var folder in folders.Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(folder, "*.ghuser"))
                    ReflectionHelper.InvokeForeignMethod(Instances.ComponentServer, "LoadExternalFile",
                        new object[] { new GH_ExternalFile(file) }, false, false);
        }
    }
}
