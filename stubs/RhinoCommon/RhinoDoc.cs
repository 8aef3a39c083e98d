// Stand-in for Rhino (RhinoCommon): an in-memory RhinoDoc, RhinoApp and the document events.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino
{
    public enum UnitSystem
    {
        /// <summary>
        /// Three members only, against RhinoCommon's longer list of unit systems; the values given
        /// match RhinoCommon's.
        /// </summary>
        Millimeters = 2, Inches = 8, Feet = 9,
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc) : base(doc) { }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc) : base(doc) { }
    }

    public class RhinoDoc : IDisposable
    {
        private static uint _serial;
        private string _name;

        private RhinoDoc()
        {
            RuntimeSerialNumber = ++_serial;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable(this);
            Linetypes = new LinetypeTable(this);
            HatchPatterns = new HatchPatternTable(this);
            DimStyles = new DimStyleTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Strings = new StringTable();
            Layers.Add(new Layer { Name = "Default" });
            DimStyles.Add(new DimensionStyle { Name = "Default" }, false);
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;

        internal static void RaiseLayerEvent(RhinoDoc doc) => LayerTableEvent?.Invoke(doc, new LayerTableEventArgs());

        internal static void RaiseInstanceDefinitionEvent(RhinoDoc doc, InstanceDefinitionTableEventType type, InstanceDefinition newState) =>
            InstanceDefinitionTableEvent?.Invoke(doc, new InstanceDefinitionTableEventArgs(type, newState));

        /// <summary>Creates a document, makes it the active one and raises NewDocument.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = CreateHeadless(modelTemplateFileName);
            ActiveDoc = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        /// <summary>Creates a document that is not the active one; a template file's content is loaded into it.</summary>
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath)
        {
            var doc = new RhinoDoc();
            if (!string.IsNullOrEmpty(file3dmTemplatePath))
                File3dm.Read(file3dmTemplatePath)?.MergeInto(doc, true);
            return doc;
        }

        /// <summary>Opens a file written by File3dm as the new active document, raising the open events.</summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = ActiveDoc != null && string.Equals(ActiveDoc.Path, filePath, StringComparison.OrdinalIgnoreCase);
            if (wasAlreadyOpen) return ActiveDoc;
            var doc = new RhinoDoc();
            var file = File3dm.Read(filePath);
            if (file == null) return null;
            file.MergeInto(doc, true);
            doc.Path = filePath;
            ActiveDoc = doc;
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc));
            return doc;
        }

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public LinetypeTable Linetypes { get; }
        public HatchPatternTable HatchPatterns { get; }
        public DimStyleTable DimStyles { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public StringTable Strings { get; }

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public double ModelRelativeTolerance { get; set; } = 0.0;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        public string Path { get; private set; }
        public string Name => _name ?? (Path == null ? null : System.IO.Path.GetFileName(Path));
        public bool IsDisposed { get; private set; }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        /// <summary>Writes the whole document to the path, raising the save events, and takes the path as its own.</summary>
        public bool SaveAs(string file3dmPath)
        {
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this));
            if (!File3dm.FromDocument(this, false).Write(file3dmPath, 7)) return false;
            Path = file3dmPath;
            _name = null;
            EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this));
            return true;
        }

        public bool Export(string filePath) => File3dm.FromDocument(this, false).Write(filePath, 7);

        public bool Import(string filePath)
        {
            var file = File3dm.Read(filePath);
            if (file == null) return false;
            file.MergeInto(this, false);
            return true;
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            if (ActiveDoc == this) ActiveDoc = null;
        }
    }

    public static class RhinoApp
    {
        /// <summary>
        /// Settable here and 7 unless set; in Rhino both this and IsRunningHeadless are read-only
        /// and report on the running host.
        /// </summary>
        public static int ExeVersion { get; set; } = 7;
        public static bool IsRunningHeadless { get; set; }

        /// <summary>
        /// Empty here; in Rhino it lets pending window messages be processed.
        /// </summary>
        public static void Wait() { }

        /// <summary>
        /// Carries out _-Export "file" ... (the active document's selected objects are written as File3dm does; a
        /// trailing _Delete removes them) and _-Import "file" ... (the file's objects are added). Other scripts fail.
        /// </summary>
        public static bool RunScript(string script, string mruDisplayString, bool echo)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || script == null) return false;
            var m = Regex.Match(script, "^\\s*_?-_?(Export|Import)\\b[^\"]*\"([^\"]*)\"(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return false;
            var file = m.Groups[2].Value;
            if (m.Groups[1].Value.Equals("Import", StringComparison.OrdinalIgnoreCase))
                return doc.Import(file);
            var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
            if (selected.Count == 0 || !File3dm.FromDocument(doc, true).Write(file, 7)) return false;
            if (Regex.IsMatch(m.Groups[3].Value, "\\b_?Delete\\b", RegexOptions.IgnoreCase))
                doc.Objects.Delete(selected.Select(o => o.Id), true);
            return true;
        }
    }
}

namespace Rhino.Commands
{

    public abstract class Command
    {
        /// <summary>Scripts run synchronously here, so no command is ever still running.</summary>
        public static bool InCommand() => false;
        /// <summary>
        /// Always false here; in Rhino it is true while a script runner command such as RunScript
        /// is active.
        /// </summary>
        public static bool InScriptRunnerCommand() => false;
    }
}
