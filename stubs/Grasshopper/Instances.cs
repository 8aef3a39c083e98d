// Stand-in for Grasshopper: the application-wide instances, settings and folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino.Display;

namespace Grasshopper
{
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    public static class Instances
    {
        private static GH_ComponentServer _componentServer;
        private static GH_DocumentServer _documentServer;

        public static GH_ComponentServer ComponentServer => _componentServer ?? (_componentServer = new GH_ComponentServer());
        public static GH_DocumentServer DocumentServer => _documentServer ?? (_documentServer = new GH_DocumentServer());

        public static GH_DocumentEditor DocumentEditor { get; private set; }
        public static GH_Canvas ActiveCanvas { get; private set; }
        public static bool IsDocumentEditor => DocumentEditor != null && !DocumentEditor.IsDisposed;

        public static event CanvasCreatedEventHandler CanvasCreated;

        /// <summary>Creates the editor window with its canvas (once), and raises CanvasCreated.</summary>
        public static GH_DocumentEditor CreateDocumentEditor()
        {
            if (IsDocumentEditor) return DocumentEditor;
            DocumentEditor = new GH_DocumentEditor();
            ActiveCanvas = DocumentEditor.Canvas;
            CanvasCreated?.Invoke(ActiveCanvas);
            return DocumentEditor;
        }

        public static void RedrawCanvas() => ActiveCanvas?.Invalidate();
    }

    /// <summary>
    /// Keeps only the preview point style, while Grasshopper's CentralSettings has many more
    /// settings.
    /// </summary>
    public static class CentralSettings
    {
        private static readonly GH_SettingsFile Settings = new GH_SettingsFile("grasshopper_kernel.xml");

        public static PointStyle PreviewPointStyle
        {
            get => Enum.TryParse(Settings.GetValue("Preview.PointStyle", null), out PointStyle style) ? style : default(PointStyle);
            set => Settings.SetValue("Preview.PointStyle", value.ToString());
        }
    }

    /// <summary>A settings file in <see cref="Folders.SettingsFolder"/>, of "key=value" lines in place of Grasshopper's XML.</summary>
    internal sealed class GH_SettingsFile
    {
        private readonly string _fileName;
        private Dictionary<string, string> _values;
        private string _loadedFrom;

        public GH_SettingsFile(string fileName) => _fileName = fileName;

        private string FilePath => Path.Combine(Folders.SettingsFolder, _fileName);

        private Dictionary<string, string> Values
        {
            get
            {
                var path = FilePath;
                if (_values != null && _loadedFrom == path) return _values;
                _loadedFrom = path;
                _values = new Dictionary<string, string>();
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var split = line.IndexOf('=');
                        if (split > 0) _values[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                return _values;
            }
        }

        public string GetValue(string key, string @default) => Values.TryGetValue(key, out var value) ? value : @default;

        public void SetValue(string key, string value)
        {
            Values[key] = value;
            File.WriteAllLines(FilePath, _values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    public static class Folders
    {
        public const string SettingsRootVariable = "GRASSHOPPER_SETTINGS_ROOT";
        private static string _settingsRoot;

        /// <summary>Root of all settings folders: this setting, else the environment variable, else the user's application data.</summary>
        public static string SettingsRoot
        {
            get
            {
                if (!string.IsNullOrEmpty(_settingsRoot)) return _settingsRoot;
                var variable = Environment.GetEnvironmentVariable(SettingsRootVariable);
                return !string.IsNullOrEmpty(variable)
                    ? variable
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper-standin");
            }
            set => _settingsRoot = value;
        }

        public static string SettingsFolder => Ensure(SettingsRoot);
        public static string DefaultAssemblyFolder => Ensure(Path.Combine(SettingsRoot, "Libraries")) + Path.DirectorySeparatorChar;
        public static string AutoSaveFolder => Ensure(Path.Combine(SettingsRoot, "AutoSave"));

        private static string Ensure(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
