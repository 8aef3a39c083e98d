/*
 * Collects the files each loaded Grasshopper library depends on and passes them, with each
 * library's details and objects, to the plug-in manager window. ShowPluginManager first creates
 * every object the component server knows to learn its library, then for each library walks the
 * references recursively from the library's folder through WalkThroughAssemblyDependency. A shared
 * HashSet of paths both gathers the result and stops repeated walks. Libraries that throw while
 * being gathered are left out and named together in one error message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Pancake.UI;

namespace Pancake.Helper
{
    /// <summary>
    /// Finds the files a library needs and lists the loaded libraries in the add-on manager.
    /// </summary>
    internal static class DependencyWalker
    {
        /// <summary>
        /// Adds the referenced assemblies that lie beside <paramref name="asm"/>, and theirs in
        /// turn. Framework and host assemblies live elsewhere and are left out.
        /// </summary>
        public static void WalkThroughAssemblyDependency(Assembly asm, HashSet<string> filePaths)
        {
            // Dynamic assemblies and those loaded from bytes have no file location, so there is no
            // folder to search.
            if (asm == null || asm.IsDynamic || string.IsNullOrEmpty(asm.Location)) return;
            // CodeBase is where the file was loaded from, also when the runtime shadow-copies it.
            var dir = Path.GetDirectoryName(new Uri(asm.CodeBase).LocalPath);
            foreach (var reference in asm.GetReferencedAssemblies())
            {
                // Only a file named after the reference with a .dll extension, in the same folder,
                // is tried.
                var path = Path.Combine(dir, reference.Name + ".dll");
                // Add returns false for a path already present, which stops cycles: if A
                // references B and B references A, walking B finds A's path already in the set.
                if (!File.Exists(path) || !filePaths.Add(path)) continue;
                // An assembly already loaded from that path is preferred; otherwise the file is
                // loaded reflection-only to read its references without running its code.
                var dependency = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => !a.IsDynamic && string.Equals(a.Location, path, StringComparison.OrdinalIgnoreCase));
                try
                {
                    WalkThroughAssemblyDependency(dependency ?? Assembly.ReflectionOnlyLoadFrom(path), filePaths);
                }
                catch (Exception)
                {
                    // A native or unreadable file is listed but not walked further.
                }
            }
        }

        /// <summary>
        /// A library with a null assembly or an empty location reads as "COFF"; StartupOptimizer
        /// switches such libraries to direct loading.
        /// </summary>
        public static string GetLoadingMechanism(GH_AssemblyInfo library)
            => string.IsNullOrEmpty(library.Assembly?.Location) ? "COFF" : "Direct";

        /// <summary>
        /// Gathers every loaded library with its info, files and objects from the component server.
        /// </summary>
        public static void ShowPluginManager()
        {
            var server = Instances.ComponentServer;
            var objects = new Dictionary<GH_AssemblyInfo, List<KeyValuePair<string, string>>>();
            foreach (var id in server.ObjectIds)
            {
                // Emitting an instance is how the server is asked for an object's library; objects
                // that cannot be emitted or mapped are skipped.
                var obj = server.EmitObject(id);
                var library = obj == null ? null : server.FindAssemblyByObject(obj);
                if (library == null) continue;
                if (!objects.TryGetValue(library, out var list)) objects[library] = list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>(obj.Name, id.ToString()));
            }

            var names = new List<string>();
            var icons = new List<Bitmap>();
            var infos = new List<List<KeyValuePair<string, string>>>();
            var files = new List<List<KeyValuePair<string, string>>>();
            var objs = new List<List<KeyValuePair<string, string>>>();
            var versions = new List<string>();
            var authors = new List<string>();
            var failed = new List<string>();

            // The lists are filled together, one entry per library that did not throw, so that
            // index i describes the same library in each.
            foreach (var library in server.Libraries)
            {
                try
                {
                    var info = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>(Strings.Name, library.Name),
                        new KeyValuePair<string, string>(Strings.Version, library.Version),
                        new KeyValuePair<string, string>(Strings.Author, library.AuthorName),
                        new KeyValuePair<string, string>(Strings.Description, library.Description),
                        new KeyValuePair<string, string>(Strings.Location, library.Location),
                        new KeyValuePair<string, string>(Strings.Guid, library.Id.ToString()),
                        new KeyValuePair<string, string>(Strings.CoreLibrary, library.IsCoreLibrary ? "true" : "false"),
                        new KeyValuePair<string, string>(Strings.LoadingMechanism, GetLoadingMechanism(library))
                    };

                    var paths = new HashSet<string>();
                    // The library's own file goes in first, so a dependency that references the
                    // library back does not walk it again.
                    if (File.Exists(library.Location)) paths.Add(library.Location);
                    WalkThroughAssemblyDependency(library.Assembly, paths);

                    icons.Add(library.Icon);
                    infos.Add(info);
                    files.Add(paths.Select(p => new KeyValuePair<string, string>(Path.GetFileName(p), p)).ToList());
                    // A library with no emitted objects gets an empty list instead of none.
                    objs.Add(objects.TryGetValue(library, out var list) ? list : new List<KeyValuePair<string, string>>());
                    names.Add(library.Name);
                    versions.Add(library.Version ?? "");
                    authors.Add(library.AuthorName ?? "");
                }
                catch (Exception)
                {
                    // The name is used when the location is null.
                    failed.Add(library.Location ?? library.Name);
                }
            }

            if (failed.Count > 0)
                UiHelper.MinorError("Pancake.DependencyWalker.ShowPluginManager",
                    string.Format(Strings.DependencyWalker_ShowPluginManager__0__failed, string.Join(", ", failed)));

            Presenter.ShowPluginManagerWindow(names, names, icons, infos, files, objs, versions, authors);
        }
    }
}
