/*
 * Holds a Grasshopper-side description of Rhino object attributes and moves it in three
 * directions. Construct builds a new ObjectAttributes for an export target, turning layer,
 * material and linetype into table indices through an IExportContext. ReadFromComplete goes the
 * other way, turning table indices of an existing ObjectAttributes back into names. CastFrom,
 * CastTo and ScriptVariable route Grasshopper casts through these two paths using the active UI
 * document. Read and Write persist the same fields through GH_IO, with table entries kept as names
 * or source keywords. Equality and hashing rest only on a per-instance runtime id, not on field
 * values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO;
using GH_IO.Serialization;
using Pancake.GH.Params;
using Pancake.GH.Tweaks;
using Pancake.Helper;
using Pancake.Interfaces;
using Pancake.Utility;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Pancake.GH.Attribute {
    /// <summary>
    /// Goo type describing object attributes that can be applied to Rhino objects.
    /// </summary>
    public sealed class GhObjAttr : IGH_Goo, GH_ISerializable, INodeQueryReadCapable, IKeepGooWrapped,
        IEquatable<GhObjAttr>, ICloneable {
        /// <summary>
        /// Sentinel for GroupId: new instances start with it, and Construct calls AddToGroup only
        /// when GroupId differs from it.
        /// </summary>
        internal const int NOT_IN_GROUP = -1;

        /// <summary>
        /// An unwrapped <see cref="GhObjAttr"/> instance holding default values.
        /// </summary>
        public static readonly GhObjAttr Default = new GhObjAttr();

        /// <summary>
        /// Remembers the document last read from without keeping it alive; ParentDocument returns
        /// null when it was never set or the document has been collected.
        /// </summary>
        private readonly WeakReference<RhinoDoc> _parentDoc = new WeakReference<RhinoDoc>(null);

        /// <summary>
        /// Static cache filled by GetByLayerName, so every request for the same layer name gets one
        /// shared instance. Names are compared case-sensitively, since the dictionary uses the
        /// default string comparer.
        /// </summary>
        private static readonly Dictionary<string, GhObjAttr>
            LayerObjectAttributeCache = new Dictionary<string, GhObjAttr>();

        /// <summary>
        /// Gets an identifier for this GhObjAttr instance created at runtime.
        /// </summary>
        public ulong UniqueRuntimeId { get; } = RandomNameGenerator.GenerateUniqueRuntimeId();

        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets whether the object should cast shadows.
        /// </summary>
        public bool CastShadows { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the object should receive shadows.
        /// </summary>
        public bool ReceiveShadows { get; set; } = true;

        /// <summary>
        /// Gets or sets the <see cref="Rhino.DocObjects.ObjectMode"/> for the object, such as locked or hidden.
        /// </summary>
        public ObjectMode ObjectMode { get; set; }

        /// <summary>
        /// Group index in the target document, or NOT_IN_GROUP when the object should not be
        /// grouped.
        /// </summary>
        internal int GroupId { get; set; } = NOT_IN_GROUP;

        /// <summary>
        /// Gets or sets the color attribute to use for the object.
        /// </summary>
        public ObjectColorAttribute ObjectColor { get; set; } = ObjectColorAttribute.ByLayer;

        /// <summary>
        /// Gets or sets the print color attribute to use for the object.
        /// </summary>
        public PlotColorAttribute PlotColor { get; set; } = PlotColorAttribute.ByLayer;

        /// <summary>
        /// Gets or sets the print weight attribute to use for the object.
        /// </summary>
        public PlotWeightAttribute PlotWeight { get; set; } = PlotWeightAttribute.ByLayer;

        /// <summary>
        /// Gets or sets the layer attribute to use for the layer this object belongs to.
        /// </summary>
        public LayerAttribute Layer { get; set; } = LayerAttribute.Default;

        /// <summary>
        /// Gets or sets the material attribute to use for the object.
        /// </summary>
        public MaterialAttribute Material { get; set; } = MaterialAttribute.ByLayer;

        /// <summary>
        /// Gets or sets the linetype attribute to use for the object.
        /// </summary>
        public LinetypeAttribute Linetype { get; set; } = LinetypeAttribute.ByLayer;

        /// <summary>
        /// Gets or sets a list of user strings.
        /// </summary>
        public List<KeyValuePair<string, string>> UserStrings { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="Pancake.GH.Params.GhAssoc"/> to be transcribed to Rhino's <see cref="ArchivableDictionary"/>.
        /// </summary>
        public GhAssoc UserDictionary { get; set; }

        /// <summary>
        /// True only for a non-null, non-empty list; Write and the deep Clone use it to skip empty
        /// collections.
        /// </summary>
        public bool HasUserStrings => UserStrings != null && UserStrings.Count > 0;

        /// <summary>
        /// Same rule for the dictionary: null and zero-length both count as absent.
        /// </summary>
        public bool HasUserDictionary => UserDictionary != null && UserDictionary.Length > 0;

        /// <summary>
        /// The caller owns the returned attributes. Plain fields are copied directly, and each
        /// source-based attribute sets its source first, writing an explicit value only when it
        /// does not defer to that source. Material and linetype (when object-specific) and the
        /// layer (always) must resolve to an index in the target, or an InvalidOperationException
        /// is thrown.
        /// </summary>
        public ObjectAttributes Construct(IExportContext context) {
            ObjectAttributes result = null;

            try {
                // Created before anything that can fail, so the catch block below can dispose it.
                result = new ObjectAttributes {
                    Name = Name,
                    CastsShadows = CastShadows,
                    ReceivesShadows = ReceiveShadows,
                    Mode = ObjectMode
                };

                // GroupId is an index in the target document, so only a real index is passed to
                // AddToGroup.
                if (GroupId != NOT_IN_GROUP) {
                    result.AddToGroup(GroupId);
                }

                // For by-layer or by-parent sources the explicit color is left unset, and Rhino
                // takes it from that source.
                result.ColorSource = ObjectColor.Source;
                if (!ObjectColor.ShouldUseSource) {
                    result.ObjectColor = ObjectColor.Value;
                }

                result.PlotColorSource = PlotColor.Source;
                if (!PlotColor.ShouldUseSource) {
                    result.PlotColor = PlotColor.Value;
                }

                result.PlotWeightSource = PlotWeight.Source;
                if (!PlotWeight.ShouldUseSource) {
                    result.PlotWeight = PlotWeight.Value;
                }

                result.MaterialSource = Material.Source;
                if (!Material.ShouldUseSource) {
                    // EnsureReferenceIndex must succeed before InDocumentIndex.Value is read,
                    // since it resolves the index for this context; CheckEnsureIndex throws first
                    // if it could not.
                    CheckEnsureIndex(Material.TypeName, Material.EnsureReferenceIndex(context));

                    result.MaterialIndex = Material.InDocumentIndex.Value;
                }

                result.LinetypeSource = Linetype.Source;
                if (!Linetype.ShouldUseSource) {
                    CheckEnsureIndex(Linetype.TypeName, Linetype.EnsureReferenceIndex(context));

                    result.LinetypeIndex = Linetype.InDocumentIndex.Value;
                }

                // The layer has no "use source" case, so it is always resolved, and construction
                // fails when no layer index can be produced.
                CheckEnsureIndex(Layer.TypeName, Layer.EnsureReferenceIndex(context));
                result.LayerIndex = Layer.InDocumentIndex.Value;

                if (UserStrings != null && UserStrings.Count > 0) {
                    // Pairs are set in list order, so a repeated key ends with the value of its
                    // last occurrence.
                    foreach (var str in UserStrings) {
                        result.SetUserString(str.Key, str.Value);
                    }
                }

                if (UserDictionary != null && UserDictionary.Length > 0) {
                    // The GhAssoc writes its entries into the attributes' own
                    // ArchivableDictionary.
                    UserDictionary.WriteTo(result.UserDictionary);
                }

                return result;
            }
            catch {
                // Disposes the half-built native object before rethrowing, so a failed Construct
                // hands nothing back to the caller.
                if (result != null && !result.Disposed) {
                    result.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Turns a failed index resolution into an exception naming the attribute type, such as
        /// "Layer cannot be resolved in the export target."
        /// </summary>
        private void CheckEnsureIndex(string parameter, bool result) {
            if (!result)
                throw new InvalidOperationException($"{parameter} cannot be resolved in the export target.");
        }

        /// <summary>
        /// Object-specific colors and plot weight keep their values; otherwise only the source is
        /// kept, converted with ToUniversal. Material, linetype and layer indices become names
        /// through doc's tables. When doc is null or an index is out of range, the property keeps
        /// whatever value it already had, which is its default on a fresh instance. User strings
        /// and the dictionary are replaced only when present, so empty ones leave earlier values in
        /// place.
        /// </summary>
        private void ReadFromComplete(RhinoDoc doc, ObjectAttributes attr) {
            Name = attr.Name;

            ObjectColor = (attr.ColorSource == ObjectColorSource.ColorFromObject)
                ? new ObjectColorAttribute { Value = attr.ObjectColor }
                : new ObjectColorAttribute { RawSource = ((int)attr.ColorSource).ToUniversal() };

            PlotColor = (attr.PlotColorSource == ObjectPlotColorSource.PlotColorFromObject)
                ? new PlotColorAttribute { Value = attr.PlotColor }
            : new PlotColorAttribute { RawSource = ((int)attr.PlotColorSource).ToUniversal() };

            PlotWeight = (attr.PlotWeightSource == ObjectPlotWeightSource.PlotWeightFromObject)
                ? new PlotWeightAttribute { Value = attr.PlotWeight }
            : new PlotWeightAttribute { RawSource = ((int)attr.PlotWeightSource).ToUniversal() };

            ObjectMode = attr.Mode;
            CastShadows = attr.CastsShadows;
            ReceiveShadows = attr.ReceivesShadows;

            if (attr.MaterialSource == ObjectMaterialSource.MaterialFromObject) {
                if (doc != null) {
                    int materialIndex = attr.MaterialIndex;
                    MaterialTable materialTable = doc.Materials;
                    // The range check skips stale or negative indices; for example, index 5 in a
                    // table of 3 materials leaves Material unchanged.
                    if (materialIndex >= 0 && materialIndex < materialTable.Count) {
                        Material = MaterialAttribute.FromName(materialTable[materialIndex].Name);
                    }
                }
                //else Use the default material
            } else Material = attr.MaterialSource == ObjectMaterialSource.MaterialFromParent ? MaterialAttribute.ByParent : MaterialAttribute.ByLayer;

            if (attr.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject) {
                if (doc != null) {
                    int linetypeIndex = attr.LinetypeIndex;
                    LinetypeTable linetypeTable = doc.Linetypes;
                    if (linetypeIndex >= 0 && linetypeIndex < linetypeTable.Count) {
                        Linetype = LinetypeAttribute.FromName(linetypeTable[linetypeIndex].Name);
                    }
                }
                //else Use the default linetype
            } else Linetype = attr.LinetypeSource == ObjectLinetypeSource.LinetypeFromParent ? LinetypeAttribute.ByParent : LinetypeAttribute.ByLayer;

            if (doc != null) {
                int layerIndex = attr.LayerIndex;
                LayerTable layerTable = doc.Layers;
                if (layerIndex >= 0 && layerIndex < layerTable.Count) {
                    // The FullPath is stored rather than the short name, so a nested layer is
                    // found again by its whole path.
                    Layer = LayerAttribute.FromName(layerTable[layerIndex].FullPath);
                }
            }
            //else layer to default value.

            if (attr.UserStringCount > 0) {
                // Capacity comes from UserStringCount, and pairs are copied in the order
                // GetUserStrings returns them.
                UserStrings = new List<KeyValuePair<string, string>>(attr.UserStringCount);
                NameValueCollection strs = attr.GetUserStrings();
                int count = strs.Count;
                for (int i = 0; i < count; i++) {
                    string key = strs.GetKey(i);
                    string value = strs[i];
                    UserStrings.Add(new KeyValuePair<string, string>(key, value));
                }
            }

            // UserDictionary may be null here, so the count falls back to 0 and nothing is read.
            if ((attr.UserDictionary?.Count ?? 0) > 0) {
                UserDictionary = attr.UserDictionary.ReadToAssoc();
            }
        }

        /// <summary>
        /// Null or empty names return the shared Default instead of a cached entry. Other names
        /// return the cached instance, which is shared by every caller asking for that name.
        /// </summary>
        internal static GhObjAttr GetByLayerName(string layerName) {
            if (string.IsNullOrEmpty(layerName)) return Default;

            if (LayerObjectAttributeCache.TryGetValue(layerName, out var objAttr)) {
                return objAttr;
            }

            objAttr = new GhObjAttr { Layer = LayerAttribute.FromName(layerName) };
            return LayerObjectAttributeCache[layerName] = objAttr;
        }

        public RhinoDoc ParentDocument {
            // Also null when the target was never set or the document has since been collected.
            get => _parentDoc.TryGetTarget(out var ret) ? ret : null;
            private set => _parentDoc.SetTarget(value);
        }

        public bool IsValid => true;
        public string IsValidWhyNot => string.Empty;

        public string TypeName => "Object Attributes";
        public string TypeDescription => "Describes object attributes that can be applied to Rhino objects.";

        /// <summary>
        /// Two instances with identical fields are unequal unless one is a MemberwiseClone of the
        /// other, because the clone copies the id.
        /// </summary>
        public override int GetHashCode() {
            return UniqueRuntimeId.GetHashCode();
        }

        public override bool Equals(object obj) {
            return obj is GhObjAttr attr && Equals(attr);
        }

        public bool Equals(GhObjAttr other) {
            return UniqueRuntimeId == other.UniqueRuntimeId;
        }

        /// <summary>
        /// The keys exposed to node queries and the GhAssoc cast; GetAttributeNames, GetAttributes
        /// and TryGetContent all work from this list.
        /// </summary>
        private readonly string[] BuiltInNames = new[] {
            NameName, NameLayer, NameColor
        };

        /// <summary>
        /// The color key is "Color", while the property it reads is ObjectColor.
        /// </summary>
        private const string
            NameName = nameof(Name),
            NameLayer = nameof(Layer),
            NameColor = "Color";

        public GhObjAttr() {
        }

        /// <summary>
        /// Uses doc for table lookups and records it as ParentDocument.
        /// </summary>
        public GhObjAttr(RhinoDoc doc, ObjectAttributes attr) {
            ReadFrom(doc, attr);
        }

        /// <summary>
        /// Entry point for casts: it refuses null or disposed attributes, and it needs an active UI
        /// document for table lookups. The result says whether reading happened.
        /// </summary>
        private bool ReadFrom(ObjectAttributes attr) {
            if (attr == null || attr.Disposed) return false;

            var doc = RhinoDocServer.ActiveUiDoc;
            if (doc == null) return false;

            ReadFrom(doc, attr);
            return true;
        }

        private void ReadFrom(RhinoDoc doc, ObjectAttributes attr) {
            ParentDocument = doc;
            ReadFromComplete(doc, attr);
        }

        /// <summary>
        /// Tries, in order, an ObjectAttributes, a RhinoObject's attributes, a Guid, and the
        /// reference id of referenced geometry. Ids are looked up in the active UI document. The
        /// first kind that matches decides the result, so a failed read returns false without
        /// trying later kinds.
        /// </summary>
        public bool CastFrom(object source) {
            if (GooHelper.TryGetOrCastToInstance(source, out ObjectAttributes attr)) {
                return ReadFrom(attr);
            }

            if (GooHelper.TryGetOrCastToInstance(source, out RhinoObject obj)) {
                return ReadFrom(obj.Attributes);
            }

            if (GooHelper.TryGetOrCastToInstance(source, out Guid id)) {
                return ReadFromGuid(id);
            }

            if (source is IGH_GeometricGoo geo && geo.IsReferencedGeometry) {
                return ReadFromGuid(geo.ReferenceID);
            }

            return false;
        }

        private bool ReadFromGuid(Guid guid) {
            // False when no document is active, the id is not found, or the object has no
            // attributes.
            var attr = RhinoDocServer.ActiveUiDoc?.Objects.FindId(guid)?.Attributes;
            if (attr == null) return false;

            return ReadFrom(attr);
        }

        /// <summary>
        /// Two targets build fresh attributes for the active UI document, and any exception from
        /// Construct propagates. GhAssoc receives only the built-in entries whose content counts as
        /// present. Any other type yields default and false.
        /// </summary>
        public bool CastTo<T>(out T target) {
            if (typeof(T) == typeof(ObjectAttributes)) {
                // Fails when no document is active.
                target = (T)(object)ConstructFromActiveUiDoc();
                return target != null;
            }

            if (typeof(T) == typeof(GH_ObjectWrapper)) {
                // Fails when no document is active, as above.
                var attr = ConstructFromActiveUiDoc();
                target = attr == null ? default : (T)(object)new GH_ObjectWrapper(attr);
                return attr != null;
            }

            if (typeof(T) == typeof(GhAssoc)) {
                // all accessible attributes
                var assoc = new GhAssoc(BuiltInNames.Length);
                foreach (var kvp in GetAttributes()) {
                    assoc.Add(kvp.Key, kvp.Value);
                }

                target = (T)(object)assoc;
                return true;
            }

            target = default;
            return false;
        }

        /// <summary>
        /// Returns null without an active UI document. Otherwise it builds through that document's
        /// export context and throws whenever Construct does.
        /// </summary>
        public ObjectAttributes ConstructFromActiveUiDoc() {
            RhinoDoc uiDoc = RhinoDocServer.ActiveUiDoc;
            if (uiDoc == null) return null;

            var context = GeneralBakeExportContextHelper.InstanceOfDocument(uiDoc);
            return Construct(context);
        }

        public GhObjAttr Clone(bool deepCopyList = false) {
            // MemberwiseClone copies every field, including UniqueRuntimeId and the same
            // WeakReference object. The clone therefore equals the original, and setting
            // ParentDocument on either one changes it for both.
            var attr = MemberwiseClone() as GhObjAttr;

            // Without deepCopyList the clone and the original share one user string list and one
            // dictionary.
            if (deepCopyList) {
                if (attr.HasUserStrings) {
                    attr.UserStrings = new List<KeyValuePair<string, string>>(attr.UserStrings);
                }

                if (attr.HasUserDictionary) {
                    attr.UserDictionary = attr.UserDictionary.Duplicate() as GhAssoc;
                }
            }

            return attr;
        }

        /// <summary>
        /// The ICloneable path always duplicates the collections.
        /// </summary>
        object ICloneable.Clone() {
            return Clone(true);
        }

        public IGH_Goo Duplicate() {
            // Returns the same instance, not a copy, so every holder of the returned goo shares
            // one mutable object.
            return this;
        }

        public IGH_GooProxy EmitProxy() {
            return null;
        }

        public IEnumerable<string> GetAttributeNames() {
            for (int i = 0; i < BuiltInNames.Length; i++) {
                string currentName = BuiltInNames[i];
                // A name is listed only when TryGetContent reports content for it.
                if (TryGetContent(currentName, out _)) {
                    yield return currentName;
                }
            }
        }

        public IEnumerable<KeyValuePair<string, object>> GetAttributes() {
            for (int i = 0; i < BuiltInNames.Length; i++) {
                string currentName = BuiltInNames[i];
                if (TryGetContent(currentName, out object content)) {
                    yield return new KeyValuePair<string, object>(currentName, content);
                }
            }
        }

        /// <summary>
        /// Name and layer count as present only when non-empty, while the color is always present.
        /// Unknown names give null and false, and matching is case-sensitive, as the switch
        /// compares strings exactly.
        /// </summary>
        public bool TryGetContent(string attributeName, out object content) {
            switch (attributeName) {
                case NameName: {
                    content = Name;
                    return !string.IsNullOrEmpty(Name);
                }

                case NameColor: {
                    content = ObjectColor;
                    return true;
                }

                case NameLayer: {
                    // A referenced layer yields its stored path, and a virtual layer yields its
                    // VirtualLayer name.
                    content = Layer.FullPath;
                    return !string.IsNullOrEmpty((string)content);
                }

                default: {
                    content = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// No child nodes: for node queries this object is a leaf.
        /// </summary>
        public IEnumerable<string> GetNodeNames() {
            return Enumerable.Empty<string>();
        }

        public IEnumerable<KeyValuePair<string, INodeQueryReadCapable>> GetNodes() {
            return Enumerable.Empty<KeyValuePair<string, INodeQueryReadCapable>>();
        }

        /// <summary>
        /// Reverses Write under the same keys and always returns true. Name, layer, material and
        /// linetype are optional items; a missing table entry keeps its current value, while a
        /// missing name becomes null. Shadows, mode, and the source plus value of each color and
        /// the plot weight are read unconditionally. GroupId is neither read nor written.
        /// </summary>
        public bool Read(GH_IReader reader) {
            Name = reader.ItemExists(nameof(Name)) ? reader.GetString(nameof(Name)) : null;
            CastShadows = reader.GetBoolean(nameof(CastShadows));
            ReceiveShadows = reader.GetBoolean(nameof(ReceiveShadows));
            ObjectMode = (ObjectMode)reader.GetInt32(nameof(ObjectMode));

            if (reader.ItemExists(nameof(Layer))) Layer = LayerAttribute.FromName(reader.GetString(nameof(Layer)));
            // Material and linetype text can be a source keyword as well as a name, so FromText
            // decides which one it is.
            if (reader.ItemExists(nameof(Material))) Material = FromText(reader.GetString(nameof(Material)), MaterialAttribute.FromName, MaterialAttribute.ByLayer, MaterialAttribute.ByParent);
            if (reader.ItemExists(nameof(Linetype))) Linetype = FromText(reader.GetString(nameof(Linetype)), LinetypeAttribute.FromName, LinetypeAttribute.ByLayer, LinetypeAttribute.ByParent);

            ObjectColor = new ObjectColorAttribute { RawSource = (UniversalSourceParameter)reader.GetInt32(nameof(ObjectColor) + "Source"), Value = reader.GetDrawingColor(nameof(ObjectColor)) };
            PlotColor = new PlotColorAttribute { RawSource = (UniversalSourceParameter)reader.GetInt32(nameof(PlotColor) + "Source"), Value = reader.GetDrawingColor(nameof(PlotColor)) };
            PlotWeight = new PlotWeightAttribute { RawSource = (UniversalSourceParameter)reader.GetInt32(nameof(PlotWeight) + "Source"), Value = reader.GetDouble(nameof(PlotWeight)) };

            // Cleared first, so a missing chunk reads back as null rather than keeping earlier
            // strings.
            UserStrings = null;
            var strings = reader.FindChunk(nameof(UserStrings));
            if (strings != null) {
                // "Count" gives the number of indexed "Item" chunks, each holding a "Key" and a
                // "Value".
                int count = strings.GetInt32("Count");
                UserStrings = new List<KeyValuePair<string, string>>(count);
                for (int i = 0; i < count; i++) {
                    var item = strings.FindChunk("Item", i);
                    UserStrings.Add(new KeyValuePair<string, string>(item.GetString("Key"), item.GetString("Value")));
                }
            }

            var dictionary = reader.FindChunk(nameof(UserDictionary));
            // A fresh GhAssoc exists only when the chunk does, and it then fills itself from that
            // chunk.
            UserDictionary = dictionary == null ? null : new GhAssoc();
            UserDictionary?.Read(dictionary);

            return true;
        }

        // Table entries are kept as RefAttributeGoo keeps them: the reference name (layer full
        // path) or the "ByLayer"/"ByParent" source. A definition made only inside Grasshopper
        // (virtual) is not saved, so it reads back as the default.
        private static string ToText(UniversalSourceParameter source, string name) =>
            source == UniversalSourceParameter.FromParent || source == UniversalSourceParameter.FromLayer ? source.ToFriendlyString() : name;

        /// <summary>
        /// Trimmed text equal, ignoring case, to FromParent's friendly string gives byParent, and
        /// to FromLayer's gives byLayer. Any other text goes untrimmed to fromName, so surrounding
        /// spaces stay part of the name.
        /// </summary>
        private static TAttr FromText<TAttr>(string text, Func<string, TAttr> fromName, TAttr byLayer, TAttr byParent) {
            var keyword = text.Trim();
            if (string.Equals(keyword, UniversalSourceParameter.FromParent.ToFriendlyString(), StringComparison.OrdinalIgnoreCase))
                return byParent;
            return string.Equals(keyword, UniversalSourceParameter.FromLayer.ToFriendlyString(), StringComparison.OrdinalIgnoreCase) ? byLayer : fromName(text);
        }

        private static void SetIfNotNull(GH_IWriter writer, string name, string text) {
            // Null leaves the item out, which Read then treats as absent.
            if (text != null) writer.SetString(name, text);
        }

        public object ScriptVariable() {
            // Scripts get freshly built attributes for the active document, or null when none is
            // active.
            return ConstructFromActiveUiDoc();
        }

        public bool TryGetNode(string name, out INodeQueryReadCapable node) {
            node = null;
            return false;
        }

        /// <summary>
        /// Colors and plot weight are stored as a source integer plus a value, so both parts
        /// round-trip even when the value is unused. Empty user strings and dictionaries write no
        /// chunk, which Read turns back into null.
        /// </summary>
        public bool Write(GH_IWriter writer) {
            SetIfNotNull(writer, nameof(Name), Name);
            writer.SetBoolean(nameof(CastShadows), CastShadows);
            writer.SetBoolean(nameof(ReceiveShadows), ReceiveShadows);
            writer.SetInt32(nameof(ObjectMode), (int)ObjectMode);

            // The layer is stored only by its reference identifier, with no source keyword,
            // matching how Read passes it straight to FromName.
            SetIfNotNull(writer, nameof(Layer), Layer.ReferenceIdentifier);
            SetIfNotNull(writer, nameof(Material), ToText(Material.RawSource, Material.ReferenceIdentifier));
            SetIfNotNull(writer, nameof(Linetype), ToText(Linetype.RawSource, Linetype.ReferenceIdentifier));

            writer.SetInt32(nameof(ObjectColor) + "Source", (int)ObjectColor.RawSource);
            writer.SetDrawingColor(nameof(ObjectColor), ObjectColor.Value);
            writer.SetInt32(nameof(PlotColor) + "Source", (int)PlotColor.RawSource);
            writer.SetDrawingColor(nameof(PlotColor), PlotColor.Value);
            writer.SetInt32(nameof(PlotWeight) + "Source", (int)PlotWeight.RawSource);
            writer.SetDouble(nameof(PlotWeight), PlotWeight.Value);

            if (HasUserStrings) {
                var strings = writer.CreateChunk(nameof(UserStrings));
                strings.SetInt32("Count", UserStrings.Count);
                for (int i = 0; i < UserStrings.Count; i++) {
                    var item = strings.CreateChunk("Item", i);
                    item.SetString("Key", UserStrings[i].Key);
                    item.SetString("Value", UserStrings[i].Value);
                }
            }

            if (HasUserDictionary) {
                UserDictionary.Write(writer.CreateChunk(nameof(UserDictionary)));
            }

            return true;
        }

        public override string ToString() {
            if (Name != null)
                return "Pancake Attribute for " + Name;
            return "Pancake Attribute";
        }
    }
}
