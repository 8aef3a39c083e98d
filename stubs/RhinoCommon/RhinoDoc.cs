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
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7,
        Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20,
        PrinterPicas = 21, NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255,
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc)
        {
            FileName = fileName; Merge = merge; Reference = reference;
        }
        public string FileName { get; }
        public bool Merge { get; }
        public bool Reference { get; }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string fileName, bool exportSelected) : base(doc)
        {
            FileName = fileName; ExportSelected = exportSelected;
        }
        public string FileName { get; }
        public bool ExportSelected { get; }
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
            Groups = new GroupTable(this);
            Strings = new StringTable(this);
            Layers.Add(new Layer { Name = "Default" });
            DimStyles.Add(new DimensionStyle { Name = "Default" }, false);
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;

        internal static void RaiseLayerEvent(RhinoDoc doc, LayerTableEventType type, int index, Layer newState, Layer oldState) =>
            LayerTableEvent?.Invoke(doc, new LayerTableEventArgs(doc, type, index, newState, oldState));

        internal static void RaiseInstanceDefinitionEvent(RhinoDoc doc, InstanceDefinitionTableEventType type, int index, InstanceDefinition newState, InstanceDefinition oldState) =>
            InstanceDefinitionTableEvent?.Invoke(doc, new InstanceDefinitionTableEventArgs(doc, type, index, newState, oldState));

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
            BeginOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, filePath, false, false));
            var file = File3dm.Read(filePath);
            if (file == null) return null;
            file.MergeInto(doc, true);
            doc.Path = filePath;
            ActiveDoc = doc;
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, filePath, false, false));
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
        public GroupTable Groups { get; }
        public StringTable Strings { get; }
        public string Notes { get; set; } = "";

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public double ModelAngleToleranceDegrees => ModelAngleToleranceRadians * 180.0 / Math.PI;
        public double ModelRelativeTolerance { get; set; } = 0.0;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        public string Path { get; private set; }
        public string Name => _name ?? (Path == null ? null : System.IO.Path.GetFileName(Path));
        public bool IsDisposed { get; private set; }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        /// <summary>Writes the whole document to the path, raising the save events, and takes the path as its own.</summary>
        public bool SaveAs(string file3dmPath)
        {
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, file3dmPath, false));
            if (!File3dm.FromDocument(this, false).Write(file3dmPath, 7)) return false;
            Path = file3dmPath;
            _name = null;
            EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, file3dmPath, false));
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
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            if (ActiveDoc == this) ActiveDoc = null;
        }
    }

    public static class RhinoApp
    {
        public static int ExeVersion { get; set; } = 7;
        public static int ExeServiceRelease { get; set; }
        public static bool IsRunningHeadless { get; set; }

        public static void Wait() { }
        public static void WriteLine(string message) => Console.WriteLine(message);

        public static bool RunScript(string script, bool echo) => RunScript(script, script, echo);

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
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public abstract class Command
    {
        /// <summary>Scripts run synchronously here, so no command is ever still running.</summary>
        public static bool InCommand() => false;
        public static bool InScriptRunnerCommand() => false;
    }
}
