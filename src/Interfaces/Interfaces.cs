/*
 * Declares contracts shared across the plugin. They cover named values that keep their raw source,
 * baking into an export context, attributes created later during export, setting hosts and
 * factories, key-value metadata storage, module loading and type processing, tree-shaped node
 * queries, localized document objects and timing. IExportContext is the shared state passed
 * through export: source and target documents or file, conflict strategy, a runtime id and an
 * error host that collects problems.
 */
using System;
using System.Collections.Generic;

namespace Pancake.Interfaces
{
    public interface INameCapable
    {
        string TypeName { get; }
    }

    public interface IAttributeWithSource<T> : INameCapable
    {
        T Value { get; set; }
        Pancake.Utility.UniversalSourceParameter RawSource { get; set; }
    }

    public interface IBakableWithContext
    {
        /// <summary>
        /// Returns whether baking succeeded and gives the new object's id through obj_guid.
        /// </summary>
        bool BakeGeometry(IExportContext context, Rhino.DocObjects.ObjectAttributes att, out Guid obj_guid);
    }

    public interface IContainLazyAttribute
    {
        ILazyAttribute AttributeToBeCreated { get; }
    }

    public interface IExportContext
    {
        Pancake.Helper.ExportContextType Type { get; }
        Rhino.RhinoDoc ActiveRhinoDoc { get; }
        Rhino.RhinoDoc TargetRhinoDoc { get; }
        Rhino.FileIO.File3dm ActiveFile3dm { get; }
        Pancake.Helper.ConflictResolvingStrategy ConflictStrategy { get; }
        ulong UniqueRuntimeId { get; }
        IExportErrorHost ErrorHost { get; }
    }

    /// <summary>
    /// Name conflicts report the strategy actually applied, while unresolvable ones report the
    /// strategy that was intended together with the reason it could not be applied.
    /// </summary>
    public interface IExportErrorHost
    {
        void ReportNameConflict(string category, string name, Pancake.Helper.ConflictResolvingStrategy effective);
        void ReportUnresolvableNameConflict(string category, string name, Pancake.Helper.ConflictResolvingStrategy anticipated, string reason);
        void ReportInvalidDefinition(Pancake.Block.BlockDefinition def);
        void ReportInvalidGeometryObject(object obj);
        void ReportOther(string message);
    }

    public interface IExtensibleSettingAware
    {
        IExtensibleSettingHost SettingHost { get; }
    }

    public interface IExtensibleSettingFactory
    {
        /// <summary>
        /// Builds a settings object from a component's inputs, with the mapper turning names into
        /// input indices.
        /// </summary>
        object CreateSettingObject(Grasshopper.Kernel.IGH_DataAccess DA, IMappedIndex mapper);
    }

    /// <summary>
    /// Each lookup takes a parameter index and returns that parameter's identifier, its setting
    /// entries or its factory.
    /// </summary>
    public interface IExtensibleSettingHost
    {
        string GetIdentifierAt(int paramIndex);
        IList<Pancake.Utility.ExtensibleSetting.SettingEntry> GetSettingsAt(int paramIndex);
        IExtensibleSettingFactory GetSettingFactoryAt(int paramIndex);
    }

    public interface IExtensibleSettingPostInit
    {
        void PostInit();
    }

    /// <summary>
    /// InDocumentIndex is nullable, so an attribute with no document index reads as null.
    /// EnsureReferenceIndex and ApplyTo both take the export context they act on.
    /// </summary>
    public interface ILazyAttribute : INameCapable
    {
        string ReferenceIdentifier { get; }
        int? InDocumentIndex { get; }
        bool EnsureReferenceIndex(IExportContext context);
        bool IsReferenced { get; }
        void ApplyTo(IExportContext context);
    }

    public interface IMayContainLazyObject
    {
        ILazyAttribute GetLazyAttributeIfAvailable();
    }

    public interface IMayContainObjAttr
    {
        IEnumerable<Pancake.GH.Attribute.GhObjAttr> GetNestedObjectAttributes();
    }

    /// <summary>
    /// The capability flags say which of these members an implementation supports. Set methods
    /// report success, and TryGet methods follow the usual try pattern with an out value.
    /// </summary>
    public interface IMetadataStorage
    {
        bool IsMultiKeySupported { get; }
        bool IsBinaryBlobSupported { get; }
        bool IsUniqueIdSupported { get; }
        string UniqueId { get; }
        bool SetString(string key, string value);
        bool TryGetString(string key, out string value);
        bool SetBlob(string key, byte[] value);
        bool TryGetBlob(string key, out byte[] value);
        IEnumerable<string> GetKeyNames();
    }

    public interface IModule
    {
        string Name { get; }
        string Objective { get; }
    }

    public interface IModuleGuidCapable
    {
        Guid Identifier { get; }
    }

    /// <summary>
    /// The optional assembly parameters default to null.
    /// </summary>
    public interface IModuleManager
    {
        void AddModuleType(Type moduleType);
        void AddModule(object obj);
        void LoadTypesFrom(System.Reflection.Assembly assembly = null);
        void CreateInstances();
        void Clear();
        void ClearTypes();
        void ClearInstances();
        IEnumerable<IModule> InstancesAsModule { get; }
        IEnumerable<object> InstancesAsObject { get; }
        void LoadTypesAndCreate(System.Reflection.Assembly assembly = null);
    }

    /// <summary>
    /// Priority ranks processors, and CanProcessType screens a type before Process is called with
    /// an untyped object.
    /// </summary>
    public interface IModuleTypeCapable
    {
        Type ApplicableType { get; }
        int Priority { get; }
        bool CanProcessType(Type type);
        object Process(object obj);
    }

    public interface IModuleTypeCapable<ResultType, ParamType>
    {
        ResultType ProcessGeneric(ParamType obj);
    }

    /// <summary>
    /// Read side of a tree query: nodes are named children that can be queried further, and
    /// attributes are named values.
    /// </summary>
    public interface INodeQueryReadCapable
    {
        bool TryGetNode(string name, out INodeQueryReadCapable node);
        bool TryGetContent(string attributeName, out object content);
        IEnumerable<KeyValuePair<string, INodeQueryReadCapable>> GetNodes();
        IEnumerable<KeyValuePair<string, object>> GetAttributes();
        IEnumerable<string> GetNodeNames();
        IEnumerable<string> GetAttributeNames();
    }

    public interface INodeQueryWriteCapable
    {
        /// <summary>
        /// createIfNotExist lets a writer get a missing child node created instead of failing.
        /// SetContent and AddContent are separate write operations on a named attribute.
        /// </summary>
        bool TryGetNode(string name, out INodeQueryWriteCapable node, bool createIfNotExist);
        bool SetContent(string attributeName, object content);
        bool AddContent(string attributeName, object content);
    }

    internal interface IPancakeDocObject
    {
        string LocalizedName { get; }
        string LocalizedDescription { get; }
        string LocalizedNickname { get; }
        string LastSaveLocalization { get; }
        bool Obsecure { get; }
        Pancake.Utility.ILocalizedDocObjectHelper Helper { get; }
        void SaveCurrentLangIfNot();
    }

    public interface IPancakeGeometry : Grasshopper.Kernel.IGH_BakeAwareData
    {
        bool BakeGeometry(IExportContext context, Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, out Guid obj_guid);
    }

    /// <summary>
    /// Reports input processing, output processing and calculation times as separate long values.
    /// </summary>
    public interface IPerformanceProfiler
    {
        long GetInputProcessingTime();
        long GetOutputProcessingTime();
        long GetCalculationTime();
    }

    public interface IValueListInputAware
    {
        void RefurbishInputValueList();
    }

    /// <summary>
    /// A definition that exists only at runtime, identified by UniqueRuntimeId rather than a
    /// document id.
    /// </summary>
    public interface IVirtualDefinition
    {
        ulong UniqueRuntimeId { get; }
        string Name { get; }
    }
}
