using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Pancake.Dataset;

namespace Pancake.Helper
{
    /// <summary>
    /// Switches add-on libraries from COFF (byte array) loading to direct loading at the next start,
    /// and back. The switched libraries are kept by name in the config.
    /// </summary>
    internal static class StartupOptimizer
    {
        private const string DirectLoadKey = "StartupOptimizer.DirectLoad";
        private const string ChangedNamesKey = "StartupOptimizer.ChangedNames";

        private static List<string> Split(string text) => text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        private static List<string> DirectLoadNames => Split(Config.Read(DirectLoadKey, ""));

        /// <summary>
        /// Returns the names of the libraries whose mechanism this call changed.
        /// </summary>
        public static List<string> SetAllLoadMechanism()
        {
            var direct = DirectLoadNames;
            var changed = Instances.ComponentServer.Libraries
                .Where(l => !l.IsCoreLibrary && DependencyWalker.GetLoadingMechanism(l) == "COFF" && !direct.Contains(l.Name))
                .Select(l => l.Name).Distinct().ToList();
            Config.Write(DirectLoadKey, string.Join("\n", direct.Concat(changed)));
            return changed;
        }

        public static void WriteMechanismChangedNames(List<string> names) => Config.Write(ChangedNamesKey, string.Join("\n", names));

        public static List<string> ReadMechanismChangedNames() => Split(Config.Read(ChangedNamesKey, ""));

        public static void UnsetAllLoadMechanism(List<string> names)
        {
            Config.Write(DirectLoadKey, string.Join("\n", DirectLoadNames.Except(names)));
            Config.Write(ChangedNamesKey, "");
        }
    }
}
