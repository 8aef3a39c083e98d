using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Pancake.Dataset;

namespace Pancake.Utility
{
    /// <summary>
    /// Chooses the language of the plug-in's resources and finds its satellite resource
    /// assemblies beside the plug-in file.
    /// </summary>
    internal static class GlobalizationResolver
    {
        private const string ConfigAlwaysEnglish = "AlwaysEnglish";

        /// <summary>
        /// With "AlwaysEnglish" set the neutral (English) resources are used; otherwise the UI
        /// culture of the host decides.
        /// </summary>
        public static void ProcessUICulture()
        {
            if (Config.Read(ConfigAlwaysEnglish, false))
                Strings.Culture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// Names the language the resources in use are written in, as recorded by each object.
        /// </summary>
        public static string CurrentLanguageTraits => Strings.LanguageTraits;

        /// <summary>
        /// AssemblyResolve handler: loads "Pancake.resources" of a culture from the culture's
        /// sub-folder next to the plug-in.
        /// </summary>
        public static Assembly ResourceResolver(object sender, ResolveEventArgs args)
        {
            var own = typeof(GlobalizationResolver).Assembly;
            var name = new AssemblyName(args.Name);
            if (name.Name != own.GetName().Name + ".resources") return null;

            var culture = name.CultureInfo?.Name;
            if (string.IsNullOrEmpty(culture)) return null;

            var path = Path.Combine(Path.GetDirectoryName(own.Location) ?? string.Empty, culture, name.Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
