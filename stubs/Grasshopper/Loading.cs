// Stand-in for Grasshopper: loading of plug-in libraries and the registry of object types.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.GUI;

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_LibraryLicense { unset, commercial }

    /// <summary>Describes a library; a plug-in derives from it, the server fills in where it came from.</summary>
    public class GH_AssemblyInfo
    {
        public virtual string Name => Assembly?.GetName().Name ?? "Unnamed";
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string Version => Assembly?.GetName().Version?.ToString() ?? "0.0.0.0";
        public virtual GH_LibraryLicense License => GH_LibraryLicense.unset;

        public Assembly Assembly { get; internal set; }
        public string Location { get; internal set; }
        public bool IsCoreLibrary { get; internal set; }
    }

    /// <summary>Runs before a library's objects are registered; Abort keeps them out.</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_UpgradeObject
    {
        DateTime Version { get; }
        Guid UpgradeFrom { get; }
        Guid UpgradeTo { get; }
        IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document);
    }

    public class GH_ExternalFile
    {
        public GH_ExternalFile(string path) => FilePath = path;
        public string FilePath { get; }
    }

    public class GH_ComponentServer
    {
        private static readonly Guid CoreId = new Guid("{00000000-6A5E-4F1D-8D8B-C0DE0F0A5E11}");

        private sealed class ObjectEntry
        {
            public Type Type;
            public Guid Id;
            public string Name, NickName;
            public GH_AssemblyInfo Library;
            public GH_IReader Data;
        }

        private readonly List<ObjectEntry> _objects = new List<ObjectEntry>();
        private readonly List<ObjectEntry> _userObjects = new List<ObjectEntry>();
        private readonly Dictionary<Guid, ObjectEntry> _objectsById = new Dictionary<Guid, ObjectEntry>();
        private readonly Dictionary<Guid, IGH_UpgradeObject> _upgraders = new Dictionary<Guid, IGH_UpgradeObject>();
        private readonly List<IGH_SettingFrontend> _settingFrontends = new List<IGH_SettingFrontend>();
        private readonly Dictionary<string, Bitmap> _categoryIcons = new Dictionary<string, Bitmap>();
        private readonly Dictionary<string, char> _categorySymbols = new Dictionary<string, char>();

        public GH_ComponentServer()
        {
            _core = new CoreInfo { Assembly = typeof(GH_ComponentServer).Assembly, IsCoreLibrary = true };
            _core.Location = _core.Assembly.Location;
            Libraries.Add(_core);
        }

        private readonly GH_AssemblyInfo _core;
        private bool _coreRegistered;

        /// <summary>The host's own objects are registered on first look-up, so their constructors may use the server.</summary>
        private void EnsureCore()
        {
            if (_coreRegistered) return;
            _coreRegistered = true;
            RegisterTypes(_core);
        }

        private sealed class CoreInfo : GH_AssemblyInfo
        {
            public override string Name => "Grasshopper";
            public override Guid Id => CoreId;
        }

        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();
        public IEnumerable<IGH_SettingFrontend> SettingFrontends => _settingFrontends;
        public IEnumerable<Guid> ObjectIds
        {
            get
            {
                EnsureCore();
                return _objects.Select(o => o.Id).ToList();
            }
        }

        public void AddCategoryIcon(string category, Bitmap icon) => _categoryIcons[category] = icon;
        public void AddCategorySymbolName(string category, char symbol) => _categorySymbols[category] = symbol;

        /// <summary>Loads a library file (or a .ghuser user object) the way the host does at start-up; false when it does not load or aborts.</summary>
        public bool LoadExternalFile(GH_ExternalFile file)
            => file != null && (file.FilePath.EndsWith(".ghuser", StringComparison.OrdinalIgnoreCase) ? LoadUserObject(file.FilePath) : LoadLibrary(file.FilePath));

        /// <summary>
        /// A user object is an archive whose "UserObject" chunk holds the object's type id (ComponentGuid), its
        /// Name, NickName, Category and Description, and the object's own data in an "Object" chunk.
        /// </summary>
        private bool LoadUserObject(string path)
        {
            var archive = new GH_Archive();
            var chunk = archive.ReadFromFile(path) ? archive.GetRootNode.FindChunk("UserObject") : null;
            var type = chunk == null ? null : FindObjectType(chunk.GetGuid("ComponentGuid"));
            var data = chunk?.FindChunk("Object");
            if (type == null || data == null)
            {
                Tracing.Assert(new Guid("{3C8F6A20-5D1B-4E7A-9B2C-7A4E1D0F6B83}"), $"User object {path} could not be loaded");
                return false;
            }
            // Only the type, Name, NickName and saved data are kept, and Category and Description
            // are not used. Grasshopper, by contrast, files a loaded user object under its
            // category on the toolbar.
            _userObjects.Add(new ObjectEntry { Type = type, Name = chunk.GetString("Name"), NickName = chunk.GetString("NickName"), Data = data });
            return true;
        }

        public bool LoadLibrary(string path)
        {
            Assembly assembly;
            try
            {
                // LoadFrom hands back a library already loaded under the same name; a copy from another
                // file is loaded again, as a second assembly.
                assembly = Assembly.LoadFrom(path);
                if (assembly.Location != System.IO.Path.GetFullPath(path)) assembly = Assembly.LoadFile(System.IO.Path.GetFullPath(path));
            }
            catch (Exception ex)
            {
                Tracing.Assert(new Guid("{6B0C44DA-4B49-4C57-A6F2-55B8FD0F1E02}"), $"Library {path} could not be loaded: {ex.Message}");
                return false;
            }
            return LoadLibrary(assembly, path);
        }

        /// <summary>
        /// Creates the library's GH_AssemblyInfo, runs every GH_AssemblyPriority and, when all of them
        /// proceed, registers its object types, upgraders and setting pages.
        /// </summary>
        public bool LoadLibrary(Assembly assembly, string location = null)
        {
            if (Libraries.Any(l => l.Assembly == assembly)) return false;
            var types = ExportedTypes(assembly);

            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && Creatable(t));
            var info = infoType != null ? (GH_AssemblyInfo) Activator.CreateInstance(infoType) : new GH_AssemblyInfo();
            info.Assembly = assembly;
            info.Location = location ?? assembly.Location;

            foreach (var priorityType in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && Creatable(t)))
            {
                GH_LoadingInstruction instruction;
                try
                {
                    instruction = ((GH_AssemblyPriority) Activator.CreateInstance(priorityType)).PriorityLoad();
                }
                catch (Exception ex)
                {
                    Tracing.Assert(new Guid("{1E4F2C55-87A0-4B0B-9C6F-0E6C2B4F7A31}"), $"{priorityType.FullName}.PriorityLoad failed: {ex}");
                    instruction = GH_LoadingInstruction.Abort;
                }
                if (instruction == GH_LoadingInstruction.Abort) return false;
            }

            Libraries.Add(info);
            RegisterTypes(info);
            return true;
        }

        private void RegisterTypes(GH_AssemblyInfo library)
        {
            foreach (var type in ExportedTypes(library.Assembly).Where(Creatable))
            {
                try
                {
                    if (typeof(IGH_DocumentObject).IsAssignableFrom(type))
                    {
                        var obj = (IGH_DocumentObject) Activator.CreateInstance(type);
                        if (_objectsById.ContainsKey(obj.ComponentGuid)) continue;
                        var entry = new ObjectEntry { Type = type, Id = obj.ComponentGuid, Name = obj.Name, NickName = obj.NickName, Library = library };
                        _objects.Add(entry);
                        _objectsById[entry.Id] = entry;
                    }
                    else if (typeof(IGH_UpgradeObject).IsAssignableFrom(type))
                    {
                        var upgrader = (IGH_UpgradeObject) Activator.CreateInstance(type);
                        if (!_upgraders.TryGetValue(upgrader.UpgradeFrom, out var known) || known.Version < upgrader.Version)
                            _upgraders[upgrader.UpgradeFrom] = upgrader;
                    }
                    else if (typeof(IGH_SettingFrontend).IsAssignableFrom(type))
                    {
                        _settingFrontends.Add((IGH_SettingFrontend) Activator.CreateInstance(type));
                    }
                }
                catch (Exception ex)
                {
                    Tracing.Assert(new Guid("{9A7E1B3C-2F44-4E0E-8D6A-5C1B7E2A9F10}"), $"{type.FullName} could not be created: {ex.InnerException?.Message ?? ex.Message}");
                }
            }
        }

        private static Type[] ExportedTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null && t.IsPublic).ToArray();
            }
        }

        private static bool Creatable(Type type)
            => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && type.GetConstructor(Type.EmptyTypes) != null;

        public Type FindObjectType(Guid id)
        {
            EnsureCore();
            return _objectsById.TryGetValue(id, out var entry) ? entry.Type : null;
        }

        /// <summary>The type of the object with this name, else with this nickname (case is ignored).</summary>
        public Type FindObjectType(string name)
        {
            EnsureCore();
            return Find(_objects, name)?.Type;
        }

        private static ObjectEntry Find(List<ObjectEntry> entries, string name)
            => entries.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault(o => string.Equals(o.NickName, name, StringComparison.OrdinalIgnoreCase));

        public IGH_DocumentObject EmitObject(Guid id) => Create(FindObjectType(id));

        /// <summary>An object by name or nickname, else a user object by its name or nickname.</summary>
        public IGH_DocumentObject EmitObject(string name) => Create(FindObjectType(name)) ?? Create(Find(_userObjects, name));

        private static IGH_DocumentObject Create(Type type) => type == null ? null : (IGH_DocumentObject) Activator.CreateInstance(type);

        /// <summary>A copy of the user object's object: its type, read from the saved data, with an instance id of its own.</summary>
        private static IGH_DocumentObject Create(ObjectEntry userObject)
        {
            var obj = Create(userObject?.Type);
            obj?.Read(userObject.Data);
            obj?.NewInstanceGuid();
            return obj;
        }

        public IGH_UpgradeObject FindUpgrader(Guid upgradeFrom) => _upgraders.TryGetValue(upgradeFrom, out var upgrader) ? upgrader : null;

        public GH_AssemblyInfo FindAssembly(Guid id) => Libraries.FirstOrDefault(l => l.Id == id);

        public GH_AssemblyInfo FindAssemblyByObject(IGH_DocumentObject obj)
        {
            if (obj == null) return null;
            EnsureCore();
            if (_objectsById.TryGetValue(obj.ComponentGuid, out var entry)) return entry.Library;
            return Libraries.FirstOrDefault(l => l.Assembly == obj.GetType().Assembly);
        }
    }
}
