/*
 * Finds .gha and .dll files in the Grasshopper libraries folder that still carry a Zone.Identifier
 * download mark, and removes the mark either automatically or after the user confirms in a form.
 * The static constructor reads the settings once, and the property setters persist them.
 * OnCanvasCreated hooks the editor's Shown event, which runs an optional startup scan and starts a
 * folder watcher whose Created events trigger rescans. Each scan feeds UnblockFiles, which runs
 * UnblockFile per path, sorts the outcomes into lists and shows the report built by
 * GenerateUnblockReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Label = System.Windows.Forms.Label;
using Control = System.Windows.Forms.Control;
using Pancake.Dataset;
using Pancake.Utility;
using Pancake.UI;
using DialogResult = System.Windows.Forms.DialogResult;

#pragma warning disable RCS1001
// ReSharper disable InconsistentNaming
// ReSharper disable RedundantIfElseBlock

namespace Pancake.Helper
{
    class Unblock
    {
        #region Unblock: bulk operation
        /// <summary>
        /// Name of the NTFS alternate data stream that marks a downloaded file; it is appended to
        /// the full path, so a.gha is probed as a.gha:Zone.Identifier.
        /// </summary>
        private const string ZoneFile = ":Zone.Identifier";
        private static bool _autoUnblock = false;
        private static bool _startupCheck = false;
        private static bool _unblockMonitor = false;
        private static string _componentPath;
        /// <summary>
        /// Kept in a static field so the watcher created in OnDocumentEditorShown stays referenced.
        /// </summary>
        private static GH_FileWatcher _watcher;
        /// <summary>
        /// True when ComponentServer exposes LoadExternalFile; without it UnblockFile never tries
        /// loading, and the report carries the cannot-load note instead of the restart hint.
        /// </summary>
        private static readonly bool External;

        static Unblock()
        {
            External = ReflectionHelper.IsForeignMethodAvailable(Instances.ComponentServer.GetType(), "LoadExternalFile", false);
            if (Config.IsMac) return;

            _autoUnblock = Config.Read("AutoUnblock", false, false);
            // When the stored UnblockMonitor value reads as "default", which is also the fallback
            // passed here, both the startup check and monitoring stay off; on Mac nothing is read
            // and all flags stay false.
            if (Config.Read("UnblockMonitor", "default", "false") == "default")
            {
                _startupCheck = false;
                _unblockMonitor = false;
                return;
            }
            // Both flags come from the same UnblockMonitor key and differ only in the fallback
            // value given to Config.Read.
            _startupCheck = Config.Read("UnblockMonitor", true, false);
            _unblockMonitor = Config.Read("UnblockMonitor", false, false);
        }

        /// <summary>
        /// Automatically remove Zone mark
        /// </summary>
        public static bool AutoUnblock
        {
            get { return _autoUnblock; }
            set
            {
                _autoUnblock = value;
                Config.Write("AutoUnblock", _autoUnblock.ToString());
            }
        }

        /// <summary>
        /// Check ghFiles after launch
        /// </summary>
        public static bool StartupCheck => _startupCheck;

        /// <summary>
        /// Monitor the GH Libraries folder
        /// </summary>
        public static bool UnblockMonitor
        {
            get { return _unblockMonitor; }
            set
            {
                // Switching monitoring off also switches AutoUnblock off through its setter, which
                // persists it too; switching monitoring on leaves AutoUnblock unchanged.
                _unblockMonitor = value;
                Config.Write("UnblockMonitor", _unblockMonitor.ToString());
                if (!value) AutoUnblock = false; // linked
            }
        }
        /// <summary>
        /// The path of Grasshopper Libraries
        /// </summary>
        public static string ComponentPath
        {
            get
            {
                if (string.IsNullOrEmpty(_componentPath))
                    _componentPath = Folders.DefaultAssemblyFolder;
                return _componentPath;
            }
        }

        /// <summary>
        /// Check whether a file has the zone identifier (:Zone.Identifier)
        /// </summary>
        public static bool CheckZoneIdentifier(string filepath) => NativeFs.CheckExists(filepath + ZoneFile);

        /// <summary>
        /// Remove the zone identifier (:Zone.Identifier)
        /// </summary>
        public static bool RemoveZoneIdentifier(string filepath) => NativeFs.Delete(filepath + ZoneFile);

        /// <summary>
        /// Check all the blocked files in a directory (top level only)
        /// </summary>
        /// <param name="filepath">The directory to check with</param>
        /// <returns>List of blocked 'gha' or 'dll' files</returns>
        public static List<string> CheckBlockedFilesInFolder(string filepath)
        {
            // Only top-level files count; the extension is lowercased, so A.GHA matches, and a
            // file qualifies only when its zone stream exists.
            var listFiles = new List<string>();
            FileSystem.WalkThroughDirectory(filepath, filename =>
            {
                var extension = Path.GetExtension(filename)?.ToLowerInvariant();
                if (extension == ".gha" || extension == ".dll")
                {
                    if (CheckZoneIdentifier(filename))
                    {
                        listFiles.Add(filename); // gha file being blocked
                    }
                }
            }); // top folder only
            return listFiles;
        }

        /// <summary>
        /// Check the GH Libraries folder and suggest unblock
        /// </summary>
        public static void CheckGhaPath()
        {
            var blockedFiles = CheckBlockedFilesInFolder(ComponentPath);
            var labelInfo = new List<string>();
            var validFiles = new List<string>();
            if (blockedFiles.Count == 0) return;

            // Any exception other than BadImageFormatException, such as an unreadable file, drops
            // the path from both lists, so it is neither shown nor unblocked.
            foreach (var filename in blockedFiles)
            {
                // GetAssemblyName reads the metadata without loading the file; the label shows the
                // assembly name and version and says whether a loaded library comes from the same
                // path, compared case-insensitively.
                try
                {
                    var res = AssemblyName.GetAssemblyName(filename);
#pragma warning restore RCS1075 // Avoid empty catch clause that catches System.Exception.
                    validFiles.Add(filename); // valid .Net assemblies to unblock

                    var loaded = false;
                    foreach (var library in Instances.ComponentServer.Libraries)
                    {
                        if (string.Equals(library.Location, filename, StringComparison.InvariantCultureIgnoreCase))
                        {
                            loaded = true;
                            break;
                        }
                    }
                    labelInfo.Add(loaded ? string.Format(Strings.Unblock_CheckGhaPath__COFFLoad, Path.GetFileName(filename), res.Name, res.Version)
                                         : string.Format(Strings.Unblock_CheckGhaPath__NotLoaded, Path.GetFileName(filename), res.Name, res.Version));
#pragma warning disable RCS1075 // Avoid empty catch clause that catches System.Exception.
                }
                catch (BadImageFormatException)
                {
                    // A BadImageFormatException means the file is not a managed assembly; it is
                    // still offered for unblocking, with a native label.
                    validFiles.Add(filename); // possibly plain .Net native assemblies to unblock
                    labelInfo.Add(string.Format(Strings.Unblock_CheckGhaPath__Native, Path.GetFileName(filename)));
                }
                catch (Exception) { /* ignored */ }
            }

            if (AutoUnblock)
            {
                UnblockFiles(validFiles);
                return;
            }

            // With AutoUnblock on, the labels are discarded and every valid file is unblocked
            // without asking; otherwise the form gets the labels and paths, plus UnblockFiles as
            // the unblock action and ConfigureAutoUnblock to persist the auto option.
            Presenter.ShowUnblockForm(labelInfo, validFiles, UnblockFiles, ConfigureAutoUnblock);
        }
        private static void ConfigureAutoUnblock(bool enabled) => AutoUnblock = enabled;

        /// <summary>
        /// Return a list of the app domain, for testing if certain library assembly already loaded.
        /// It does NOT care the file names behind an assembly, therefore should only used in Grasshopper.
        /// </summary>
        private static List<string> GetAssemblyFullnames()
        {
            // Each FullName is read inside its own try, so an assembly that throws is skipped
            // instead of aborting the list; empty names are skipped too.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var fullNames = new List<string>();
            foreach (var ass in assemblies)
            {
                try
                {
                    if (!string.IsNullOrEmpty(ass.FullName))
                        fullNames.Add(ass.FullName);
                }
                catch (Exception) { /* ignored */ }
            }
            return fullNames;
        }

        #endregion

        /// <summary>
        /// All three "Removed" values mean the zone stream is gone: RemovedLoaded adds that
        /// LoadExternalFile reported success, and RemovedLoadFailed adds that loading failed.
        /// </summary>
        private enum UnblockResult { Removed, RemovedLoaded, RemoveFailed, RemovedLoadFailed } // Loaded means .Net assembly that can auto-loaded by GH

        // Full unblock process for a path, including try-loading a .NET assembly
        private static UnblockResult UnblockFile(string path, bool ignoreLoad = false)
        {
            if (RemoveZoneIdentifier(path))
            {
                // Loading is attempted only for .gha files, and only when ignoreLoad is false and
                // External is true; a .dll returns Removed as soon as its stream is deleted, and
                // so does a library already loaded from this path.
                if (ignoreLoad || !External || Path.GetExtension(path)?.ToLowerInvariant() != ".gha")
                    return UnblockResult.Removed;

                var loaded = false; // check if the actual path for the currently loaded assembly matched

                foreach (var library in Instances.ComponentServer.Libraries)
                {
                    if (string.Equals(library.Location, path, StringComparison.InvariantCultureIgnoreCase))
                    {
                        loaded = true;
                        break;
                    }
                }

                if (loaded) return UnblockResult.Removed; // no need to try loading again

                var file = new GH_ExternalFile(path);
                try
                {
                    // Only a boxed true counts as success; false, a non-bool result such as null,
                    // or an exception all give RemovedLoadFailed.
                    var res = ReflectionHelper.InvokeForeignMethod(Instances.ComponentServer, "LoadExternalFile", new object[] { file }, false, false);

                    if (res is bool success)
                    {
                        if (!success)
                        {
                            return UnblockResult.RemovedLoadFailed;
                        }
                    }
                    else
                    {
                        return UnblockResult.RemovedLoadFailed;
                    }
                }
                catch (Exception) { return UnblockResult.RemovedLoadFailed; }
            }
            else { return UnblockResult.RemoveFailed; }
            return UnblockResult.RemovedLoaded; // try loading .Net once
        }

        private static void UnblockFiles(IList<string> paths)
        {
            var libsRemoved = new List<string>();
            var libsRemoveFailed = new List<string>();
            var libsLoadFailed = new List<string>();

            foreach (string path in paths)
            {
                switch (UnblockFile(path) )
                {
                    case UnblockResult.Removed: libsRemoved.Add(path); break;
                    case UnblockResult.RemovedLoaded: libsRemoved.Add(path); break;
                    case UnblockResult.RemovedLoadFailed: libsLoadFailed.Add(path); break;
                    case UnblockResult.RemoveFailed: libsRemoveFailed.Add(path); break;
                }
            }
            var report = GenerateUnblockReport(libsRemoved, libsRemoveFailed, libsLoadFailed, External);
            if (!string.IsNullOrEmpty(report))
            {
                Presenter.ShowReportWindow(report, false);
            }
        }

        /// <summary>
        /// Builds one section each for the removed, failed and load-failed lists, skipping empty
        /// ones, with each path indented four spaces and ended by CRLF; T only needs Count and
        /// enumeration.
        /// </summary>
        private static string GenerateUnblockReport<T>(T removed, T removeFailed, T loadFailed, bool parseGha)
            where T: ICollection<string>
        {
            string content = "";
            if (removed.Count != 0)
            {
                // 1. Add unblocking info
                content = content + Strings.Unblock_GenerateUnblockReport_SuccesfulUnblock;
                content = removed.Aggregate(content, (current, path) => current + "    " + path + "\r\n");
                content = content + "\r\n\r\n";
            }
            if (removeFailed.Count != 0)
            {
                content = content + Strings.Unblock_GenerateUnblockReport_FailUnblock;
                content = removeFailed.Aggregate(content, (current, path) => current + "    " + path + "\r\n");
                content = content + "\r\n\r\n";
            }
            // 2. Add load assembly info
            if (loadFailed.Count != 0)
            {
                content += Strings.Unblock_GenerateUnblockReport_FailLoad;
                content = loadFailed.Aggregate(content, (current, path) => current + "    " + path + "\r\n");
                content += "\r\n\r\n";
            }

            // 3. Add .gha unblocking info
            if (parseGha)
            {
                // check module unblock info
                if (loadFailed.Count <= removed.Count && removed.Count != 0)
                {
                    // Added when at least one file was unblocked and load failures do not
                    // outnumber removals: 2 removed with 1 load failure adds it, while 1 removed
                    // with 3 load failures does not.
                    content += Strings.Unblock_GenerateUnblockReport_You_may_need_to_restart_Rhinoceros_to_fully_enable_all_libraries_;
                }
            }
            else
            {
                // non-gha files release info
                content += Strings.Unblock_GenerateUnblockReport_CannotLoad;
            }

            // With parseGha true and all three lists empty, the result is empty, and UnblockFiles
            // then shows no window.
            return content;
        }

        /// <summary>
        /// Check the libraries folder once the editor is shown and start watching it.
        /// </summary>
        public static void OnDocumentEditorShown(object editor, EventArgs e)
        {
            // Unsubscribing first makes this handler run once per OnCanvasCreated subscription,
            // even if the editor is shown again.
            Instances.DocumentEditor.Shown -= OnDocumentEditorShown;

            if (_startupCheck) CheckGhaPath();

            // Safe mode creates no watcher, so new files are not rescanned there.
            if (!Config.SafeMode)
                // create dir watcher
                _watcher = GH_FileWatcher.CreateDirectoryWatcher(ComponentPath,
                    null,
                    GH_FileWatcherEvents.Created,
                    OnFileChangeSimple);
        }

        private static void OnFileChangeSimple(string filename)
        {
            // The file name is ignored: the whole folder is rescanned, and only while
            // UnblockMonitor is on, so toggling the property takes effect without recreating the
            // watcher.
            if (UnblockMonitor) CheckGhaPath();
        }

        public static void OnCanvasCreated(GH_Canvas canvas)
        {
            Instances.DocumentEditor.Shown += OnDocumentEditorShown;
        }
    }
}
