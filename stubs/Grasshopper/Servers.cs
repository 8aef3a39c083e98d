// Stand-in for Grasshopper: the document server, document files, file watching, fonts, upgrades and tracing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public delegate void GH_DocumentServerEventHandler(GH_DocumentServer sender, GH_Document doc);

    /// <summary>The open documents, most recently added first.</summary>
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        public event GH_DocumentServerEventHandler DocumentAdded;
        public event GH_DocumentServerEventHandler DocumentRemoved;

        public GH_Document AddNewDocument()
        {
            var document = new GH_Document();
            AddDocument(document);
            return document;
        }

        public void AddDocument(GH_Document document)
        {
            if (document == null || _documents.Contains(document)) return;
            _documents.Insert(0, document);
            DocumentAdded?.Invoke(this, document);
        }

        public void RemoveDocument(GH_Document document)
        {
            if (!_documents.Remove(document)) return;
            DocumentRemoved?.Invoke(this, document);
        }

        public IEnumerator<GH_Document> GetEnumerator() => _documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Writes a document to (and reads it from) a GH_IO archive file in XML.</summary>
    public class GH_DocumentIO
    {
        public GH_DocumentIO() { }
        public GH_DocumentIO(GH_Document document) => Document = document;

        public GH_Document Document { get; set; }

        public bool SaveQuiet(string path)
        {
            if (Document == null || string.IsNullOrEmpty(path)) return false;
            var archive = new GH_Archive();
            if (!archive.WriteObject("Definition", Document)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return archive.WriteToFile(path, true, false);
        }

        /// <summary>Saves a copy in the auto-save folder, leaving the document's own file alone.</summary>
        public bool SaveBackup()
        {
            if (Document == null) return false;
            var name = Document.IsFilePathDefined ? Path.GetFileNameWithoutExtension(Document.FilePath) : Document.DocumentID.ToString("N");
            return SaveQuiet(Path.Combine(Folders.AutoSaveFolder, name + "_backup.ghx"));
        }

        public bool Open(string path)
        {
            var archive = new GH_Archive();
            if (!archive.ReadFromFile(path)) return false;
            var document = new GH_Document();
            if (!archive.ReadObject("Definition", document)) return false;
            document.FilePath = path;
            Document = document;
            return true;
        }
    }

    [Flags]
    public enum GH_FileWatcherEvents { Changed = 1, Created = 2, Deleted = 4, Renamed = 8 }

    public sealed class GH_FileWatcher : IDisposable
    {
        public delegate void FileChangedSimple(string filename);

        private readonly FileSystemWatcher _watcher;
        private readonly FileChangedSimple _handler;
        private readonly HashSet<string> _pending = new HashSet<string>();

        private GH_FileWatcher(string folder, string filter, GH_FileWatcherEvents events, FileChangedSimple handler)
        {
            _handler = handler;
            _watcher = new FileSystemWatcher(folder, string.IsNullOrEmpty(filter) ? "*" : filter);
            if (events.HasFlag(GH_FileWatcherEvents.Changed)) _watcher.Changed += OnEvent;
            if (events.HasFlag(GH_FileWatcherEvents.Created)) _watcher.Created += OnEvent;
            if (events.HasFlag(GH_FileWatcherEvents.Deleted)) _watcher.Deleted += OnEvent;
            if (events.HasFlag(GH_FileWatcherEvents.Renamed)) _watcher.Renamed += OnEvent;
            _watcher.EnableRaisingEvents = true;
        }

        public static GH_FileWatcher CreateDirectoryWatcher(string path, string filter, GH_FileWatcherEvents events, FileChangedSimple handler)
            => Directory.Exists(path) && handler != null ? new GH_FileWatcher(path, filter, events, handler) : null;

        public string Path => _watcher.Path;

        /// <summary>Raw events of a file that arrive before the editor's UI thread gets to it make one call there.</summary>
        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            lock (_pending)
                if (!_pending.Add(e.FullPath)) return;
            Instances.DocumentEditor.BeginInvoke((Action) (() =>
            {
                lock (_pending) _pending.Remove(e.FullPath);
                _handler(e.FullPath);
            }));
        }

        public void Dispose() => _watcher.Dispose();
    }

    public static class GH_FontServer
    {
        private static Font _console;

        public static Font Console => _console ?? (_console = new Font(FontFamily.GenericMonospace, 8f));

        public static Font NewFont(Font font, float size) => new Font(font.FontFamily, size, font.Style);
        public static Font NewFont(FontFamily family, float size) => new Font(family, size);
    }

    public static class GH_UpgradeUtil
    {
        /// <summary>
        /// This stub ignores copyParameterSettings. The other overload moves the old parameters
        /// themselves, so their settings come along either way, whereas in Grasshopper this
        /// argument decides whether parameter settings are copied.
        /// </summary>
        public static IGH_Component SwapComponents(IGH_Component oldComponent, Guid newComponentId, bool copyParameterSettings)
            => SwapComponents(oldComponent, newComponentId);

        /// <summary>
        /// Puts a new component of the given type where the old one is: same place in the document and
        /// on the canvas. The new component takes over the old one's parameters, with their data and
        /// wires (and so with their settings), so an upgrader adds the parameters the new version has beyond them.
        /// </summary>
        public static IGH_Component SwapComponents(IGH_Component oldComponent, Guid newComponentId)
        {
            if (oldComponent == null) return null;
            if (!(Instances.ComponentServer.EmitObject(newComponentId) is IGH_Component newComponent)) return null;
            if (newComponent.Attributes == null) newComponent.CreateAttributes();
            newComponent.Attributes.Pivot = oldComponent.Attributes?.Pivot ?? default;
            newComponent.Locked = oldComponent.Locked;

            foreach (var param in newComponent.Params.Input.ToList()) newComponent.Params.UnregisterInputParameter(param);
            foreach (var param in newComponent.Params.Output.ToList()) newComponent.Params.UnregisterOutputParameter(param);
            foreach (var param in oldComponent.Params.Input.ToList())
            {
                oldComponent.Params.UnregisterInputParameter(param, false);
                newComponent.Params.RegisterInputParam(param);
            }
            foreach (var param in oldComponent.Params.Output.ToList())
            {
                oldComponent.Params.UnregisterOutputParameter(param, false);
                newComponent.Params.RegisterOutputParam(param);
            }

            var document = oldComponent.OnPingDocument();
            if (document != null)
            {
                document.AddObject(newComponent, false, document.Objects.IndexOf(oldComponent));
                document.RemoveObject(oldComponent, false);
            }
            return newComponent;
        }
    }

    public static class Tracing
    {
        /// <summary>Writes the message to the error output and the trace listeners.</summary>
        public static void Assert(Guid id, string message)
        {
            var text = $"[Grasshopper {id:B}] {message}";
            System.Console.Error.WriteLine(text);
            System.Diagnostics.Trace.WriteLine(text);
        }
    }
}
