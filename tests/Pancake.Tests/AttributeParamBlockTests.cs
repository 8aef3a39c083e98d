/*
 * Tests Pancake's Grasshopper parameters for object attributes, table references, blocks,
 * extrusions and user dictionaries against the in-memory Rhino host. Every test shares
 * RhinoDoc.ActiveDoc, so names go through Unique and cannot clash with tables filled by earlier
 * tests. Most values enter a parameter through Cast, which puts the parameter in a fresh
 * Grasshopper document, sets its persistent data, solves and reads back the volatile data. Exports
 * go either to a second headless document or to a File3dm, chosen by the TargetContext passed in.
 * RoundTrip checks serialization by writing an object to a GH archive as XML and reading it into
 * another instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Pancake.Block;
using Pancake.Geometry;
using Pancake.GH.Attribute;
using Pancake.GH.Params;
using Pancake.Helper;
using Pancake.Interfaces;
using Pancake.Utility;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>
    /// The collection shares one HostFixture, and xUnit does not run tests of one collection in
    /// parallel, which these tests need because they all change the same active document.
    /// </summary>
    [Collection("Host")]
    public class AttributeParamBlockTests
    {
        public AttributeParamBlockTests(HostFixture host) => Assert.True(host.Loaded);

        /// <summary>
        /// Read on every access, so it follows whatever document is active at that moment.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>
        /// Export context for the tests: the source is always the active document, and Type is
        /// RhinoDocToFile3dm when a file is given and RhinoDocToRhinoDoc otherwise. No error host
        /// is provided, so failures must surface some other way, for example as the exception
        /// asserted in ObjectAttributesResolveReferencesInTargetDocument.
        /// </summary>
        private sealed class TargetContext : IExportContext
        {
            public TargetContext(RhinoDoc target, File3dm file = null, ConflictResolvingStrategy strategy = ConflictResolvingStrategy.UseExisting)
            {
                TargetRhinoDoc = target;
                ActiveFile3dm = file;
                ConflictStrategy = strategy;
            }

            public ExportContextType Type => ActiveFile3dm != null ? ExportContextType.RhinoDocToFile3dm : ExportContextType.RhinoDocToRhinoDoc;
            public RhinoDoc ActiveRhinoDoc => Doc;
            public RhinoDoc TargetRhinoDoc { get; }
            public File3dm ActiveFile3dm { get; }
            public ConflictResolvingStrategy ConflictStrategy { get; }
            /// <summary>
            /// Each instance draws its own id, so two contexts on the same target differ here; the
            /// second-export check builds a new context for that reason.
            /// </summary>
            public ulong UniqueRuntimeId { get; } = RandomNameGenerator.GenerateUniqueRuntimeId();
            public IExportErrorHost ErrorHost => null;
        }

        /// <summary>
        /// SetPersistentData is found by reflection with an object[] signature so one helper serves
        /// any parameter type; the values array is wrapped in another array so that it arrives as
        /// that single argument. NewSolution(true) recomputes the document, which fills
        /// VolatileData from the persistent data, and AllData(true) skips null items. The final
        /// Cast&lt;T&gt; throws if an item is not of type T.
        /// </summary>
        private static List<T> Cast<T>(IGH_Param param, params object[] values)
        {
            new GH_Document().AddObject(param, false);
            param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }).Invoke(param, new object[] { values });
            param.OnPingDocument().NewSolution(true);
            return param.VolatileData.AllData(true).Cast<T>().ToList();
        }

        /// <summary>
        /// Gives ReadObject's result, so a false return means the target refused what the source
        /// wrote; ExtrusionParamCastsByReferenceOrCopyBakesAndKeepsReferences relies on that for a
        /// goo that is not referenced.
        /// </summary>
        private static bool RoundTrip(GH_ISerializable source, GH_ISerializable target)
        {
            var archive = new GH_Archive();
            archive.WriteObject("item", source);
            var read = new GH_Archive();
            read.Deserialize_Xml(archive.Serialize_Xml());
            return read.ReadObject("item", target);
        }

        /// <summary>
        /// For example "Walls" becomes "tc Walls " followed by six hex digits of a new Guid.
        /// LayerTable.Add and the linetype, hatch and style tables refuse a name that is already
        /// live, so a fixed name would fail on a second run against the same document.
        /// </summary>
        private static string Unique(string name) => "tc " + name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        [Fact]
        public void ObjectAttributesFromDocumentAndValuesAreExportedAndKeptThrough3dm()
        {
            string walls = Unique("Walls"), brick = Unique("Brick"), dashed = Unique("Dashed"), newLayer = Unique("FromGh"), dots = Unique("Dots");
            // The layer's red color is asserted later in the written file, so the export has to
            // copy the layer with its color and not just its name.
            var layer = Doc.Layers.Add(new Layer { Name = walls, Color = Color.Red });
            var material = Doc.Materials.Add(new Material { Name = brick });
            var linetype = Doc.Linetypes.Add(new Linetype { Name = dashed });
            var attributes = new ObjectAttributes
            {
                LayerIndex = layer, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = material,
                LinetypeSource = ObjectLinetypeSource.LinetypeFromObject, LinetypeIndex = linetype,
                ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Green, Name = "tc obj",
            };
            attributes.SetUserString("k", "v");
            attributes.UserDictionary.Set("n", 3.5);
            var id = Doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(1, 2, 3)), attributes);

            // This object sits on the "Default" layer, which every RhinoDoc creates in its
            // constructor, so the test also covers a reference to a layer that exists in every
            // document.
            var onDefault = Doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(0, 1, 0)), new ObjectAttributes
            {
                LayerIndex = Doc.Layers.FindByFullPath("Default", -1), Name = "tc default", ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Yellow,
            });
            // Casting a GH_Guid makes the parameter read the attributes of that document object.
            var fromDefault = Cast<GhObjAttr>(new ParamAttribute(), new GH_Guid(onDefault)).Single();
            var fromDoc = Cast<GhObjAttr>(new ParamAttribute(), new GH_Guid(id)).Single();
            // A layer is compared by full path, while material and linetype are compared by their
            // reference identifier, which here equals the document names.
            Assert.Equal((walls, brick, dashed), (fromDoc.Layer.FullPath, fromDoc.Material.ReferenceIdentifier, fromDoc.Linetype.ReferenceIdentifier));
            Assert.Equal(Color.Green, fromDoc.ObjectColor.Value);
            Assert.Equal(3.5, fromDoc.UserDictionary.GetNamedValues().Single(p => p.Key == "n").Value);

            // fromValues names none of the document's tables: its layer, material and linetype
            // come from virtual values that the export has to create in the file.
            var userDict = new GhAssoc();
            userDict.Add("depth", 2);
            var fromValues = new GhObjAttr
            {
                Layer = LayerAttribute.FromValue(new VirtualLayer { Name = newLayer }),
                Material = MaterialAttribute.FromValue(new VirtualMaterial { Name = "tc Glass" }),
                Linetype = LinetypeAttribute.FromValue(new VirtualLineType { Name = dots }),
                ObjectColor = new ObjectColorAttribute { Value = Color.Blue },
                UserDictionary = userDict,
            };

            // The document also holds a linetype named like the one made from a value, so the file
            // already has it when the reference is resolved.
            Doc.Linetypes.Add(new Linetype { Name = dots });
            var dotsByName = new GhObjAttr { Linetype = LinetypeAttribute.FromName(dots) };

            // HostFixture.Solve sets the named inputs and returns the outputs by name; the
            // component is looked up in the component server by its id.
            var path = HostFixture.TempFile("attr.3dm");
            var export = (IGH_Component)Instances.ComponentServer.EmitObject(new Guid("24042ba4-51b9-42d6-a264-2eb6e701c115"));
            new GH_Document().AddObject(export, false);
            // Four points are paired in order with four attribute items, so objects[i] in the
            // written file carries the i-th attributes: document-derived, value-built, Default
            // layer and linetype by name.
            var result = HostFixture.Solve(export, ("Geometry", new object[] { new GH_Point(new Point3d(0, 0, 0)), new GH_Point(new Point3d(5, 0, 0)), new GH_Point(new Point3d(0, 1, 0)), new GH_Point(new Point3d(0, 2, 0)) }),
                ("Attributes", new object[] { fromDoc, fromValues, fromDefault, dotsByName }), ("File Location", new object[] { path }), ("Export", new object[] { true }));
            Assert.True(((GH_Boolean)result["OK"].Single()).Value);

            var file = File3dm.Read(path);
            var objects = file.Objects.ToList();
            // One object is written per point.
            Assert.Equal(4, objects.Count);
            var a0 = objects[0].Attributes;
            Assert.Equal("tc obj", objects[0].Name);
            Assert.Equal((walls, Color.Red.ToArgb()), (file.AllLayers[a0.LayerIndex].Name, file.AllLayers[a0.LayerIndex].Color.ToArgb()));
            Assert.Equal(brick, file.AllMaterials[a0.MaterialIndex].Name);
            Assert.Equal(dashed, file.AllLinetypes[a0.LinetypeIndex].Name);
            Assert.Equal((ObjectColorSource.ColorFromObject, Color.Green.ToArgb()), (a0.ColorSource, a0.ObjectColor.ToArgb()));
            Assert.Equal("v", a0.GetUserString("k"));
            Assert.Equal(3.5, a0.UserDictionary["n"]);
            var a1 = objects[1].Attributes;
            Assert.Equal(newLayer, file.AllLayers[a1.LayerIndex].Name);
            Assert.Equal("tc Glass", file.AllMaterials[a1.MaterialIndex].Name);
            Assert.Equal(dots, file.AllLinetypes[a1.LinetypeIndex].Name);
            Assert.Equal(Color.Blue.ToArgb(), a1.ObjectColor.ToArgb());
            Assert.Equal(2, a1.UserDictionary["depth"]);
            var a2 = objects[2].Attributes;
            Assert.Equal(("tc default", "Default", Color.Yellow.ToArgb()), (a2.Name, file.AllLayers[a2.LayerIndex].Name, a2.ObjectColor.ToArgb()));
            // The name-only reference resolves to the same file linetype as the value made with
            // the same name.
            Assert.Equal((ObjectLinetypeSource.LinetypeFromObject, a1.LinetypeIndex), (objects[3].Attributes.LinetypeSource, objects[3].Attributes.LinetypeIndex));
            // Only one linetype with that name ends up in the file, so the value and the name
            // reference share one entry instead of adding a duplicate.
            Assert.Single(file.AllLinetypes, l => l.Name == dots);
        }

        [Fact]
        public void ObjectAttributesResolveReferencesInTargetDocument()
        {
            string site = Unique("Site"), missing = Unique("Missing"), dashed = Unique("Dashed");
            var parent = Doc.Layers.Add(new Layer { Name = site, Color = Color.Orange });
            Doc.Layers.Add(new Layer { Name = "Sub", Color = Color.Teal, ParentLayerId = Doc.Layers[parent].Id });
            Doc.Linetypes.Add(new Linetype { Name = dashed });
            // A fresh headless document holds only the Default layer and Default dimension style
            // and does not become the active one.
            var target = RhinoDoc.CreateHeadless(null);
            var context = new TargetContext(target);

            var copied = new GhObjAttr { Layer = LayerAttribute.FromName(site) }.Construct(context);
            // The source layer is copied into the target together with its color.
            Assert.Equal((site, Color.Orange.ToArgb()), (target.Layers[copied.LayerIndex].FullPath, target.Layers[copied.LayerIndex].Color.ToArgb()));
            // A second Construct finds the layer copied by the first one and does not add another.
            Assert.Equal(copied.LayerIndex, new GhObjAttr { Layer = LayerAttribute.FromName(site) }.Construct(context).LayerIndex);
            // A second export into the same target reuses the layer and linetype the first one copied.
            var onDashed = new GhObjAttr { Layer = LayerAttribute.FromName(site), Linetype = LinetypeAttribute.FromName(dashed) };
            var first = onDashed.Construct(context);
            var second = onDashed.Construct(new TargetContext(target));
            Assert.Equal((copied.LayerIndex, first.LinetypeIndex), (second.LayerIndex, second.LinetypeIndex));
            Assert.Equal(dashed, target.Linetypes[second.LinetypeIndex].Name);
            // The parent is missing from both documents. LayerTable.Add refuses names containing
            // "::", so a full path like this can exist only when each level is added as its own
            // layer.
            var created = new GhObjAttr { Layer = LayerAttribute.FromName(missing + "::Child") }.Construct(context);
            Assert.Equal(missing + "::Child", target.Layers[created.LayerIndex].FullPath);
            // No linetype was given, so the attributes take it from the layer.
            Assert.Equal(ObjectLinetypeSource.LinetypeFromLayer, created.LinetypeSource);
            Assert.Equal(ObjectMaterialSource.MaterialFromParent,
                new GhObjAttr { Material = MaterialAttribute.ByParent, Layer = LayerAttribute.FromName(site) }.Construct(context).MaterialSource);

            // A linetype name found in neither document throws, unlike the missing layer above,
            // which is created.
            var error = Assert.Throws<InvalidOperationException>(() =>
                new GhObjAttr { Linetype = LinetypeAttribute.FromName(missing) }.Construct(new TargetContext(target)));
            Assert.Contains("Linetype", error.Message);
            var assoc = ToAssoc(new GhObjAttr { Name = "n1", Layer = LayerAttribute.FromName(site) });
            // The keys come back in this order, and Color appears even though the attributes set
            // no color.
            Assert.Equal(new[] { "Name", "Layer", "Color" }, assoc.GetNamedValues().Select(p => p.Key));

            static GhAssoc ToAssoc(GhObjAttr attr) => attr.CastTo(out GhAssoc a) ? a : null;
        }

        [Fact]
        public void ObjectAttributesParamKeepsValuesThroughDocumentWriteAndRead()
        {
            // A child path under a unique root, so the whole hierarchy is missing from the fresh
            // target and must be created after the read.
            string layer = Unique("Roof") + "::Tiles", glass = Unique("Glass");
            Doc.Materials.Add(new Material { Name = glass });
            var userDict = new GhAssoc();
            userDict.Add("depth", 2);
            var param = new ParamAttribute();
            var ghDoc = new GH_Document();
            ghDoc.AddObject(param, false);
            // All parts are set on the persistent data so that each one must survive the .ghx save
            // and reopen below.
            param.SetPersistentData(new GhObjAttr
            {
                Name = "tc kept", Layer = LayerAttribute.FromName(layer), Material = MaterialAttribute.FromName(glass),
                ObjectColor = new ObjectColorAttribute { Value = Color.Purple }, UserDictionary = userDict,
                UserStrings = new List<KeyValuePair<string, string>> { new("k", "v") },
            });
            var path = HostFixture.TempFile("attr.ghx");
            Assert.True(new GH_DocumentIO(ghDoc).SaveQuiet(path));

            // A separate GH_DocumentIO is used, so the values come from the file and not from the
            // objects still held in memory.
            var io = new GH_DocumentIO();
            Assert.True(io.Open(path));
            var read = io.Document.Objects.OfType<ParamAttribute>().Single().PersistentData.AllData(true).Cast<GhObjAttr>().Single();
            var target = RhinoDoc.CreateHeadless(null);
            // The material exists only in the active document, so Construct has to copy it into
            // the target by name.
            var attr = read.Construct(new TargetContext(target));
            Assert.Equal(("tc kept", ObjectMaterialSource.MaterialFromObject), (attr.Name, attr.MaterialSource));
            Assert.Equal((layer, glass), (target.Layers[attr.LayerIndex].FullPath, target.Materials[attr.MaterialIndex].Name));
            Assert.Equal((ObjectColorSource.ColorFromObject, Color.Purple.ToArgb()), (attr.ColorSource, attr.ObjectColor.ToArgb()));
            Assert.Equal(ObjectLinetypeSource.LinetypeFromLayer, attr.LinetypeSource);
            Assert.Equal(("v", 2), (attr.GetUserString("k"), attr.UserDictionary["depth"]));
        }

        [Fact]
        public void TableReferenceParamsResolveByNameOrCreateByValue()
        {
            string dashed = Unique("Dashed"), grid = Unique("Grid");
            var dashedIndex = Doc.Linetypes.Add(new Linetype { Name = dashed });
            var gridIndex = Doc.HatchPatterns.Add(new HatchPattern { Name = grid });
            var dots = new VirtualLineType { Name = Unique("Dots") };

            // The four inputs are a document name, a lower-case keyword, a virtual value and a
            // GH_String keyword. Text keeps the input as written and is null for the value.
            var linetypes = Cast<RefAttributeGoo<LinetypeAttribute>>(new ParamLinetype(), dashed, "bylayer", dots, new GH_String("ByParent"));
            Assert.Equal(new[] { dashed, "bylayer", null, "ByParent" }, linetypes.Select(g => g.Text));
            // The keyword is matched regardless of case and maps to the shared ByLayer instance.
            Assert.Same(LinetypeAttribute.ByLayer, linetypes[1].Value);
            Assert.Same(LinetypeAttribute.ByParent, linetypes[3].Value);
            // FromName gives the same instance for the same name, so a name reference can be
            // compared by identity.
            Assert.Same(LinetypeAttribute.FromName(dashed), linetypes[0].Value);
            Assert.Same(dots, linetypes[2].Value.Value);

            var inDoc = GeneralBakeExportContextHelper.InstanceOfDocument(Doc);
            Assert.True(linetypes[0].Value.EnsureReferenceIndex(inDoc));
            Assert.Equal(dashedIndex, linetypes[0].Value.InDocumentIndex);
            // A name missing from the document cannot be resolved, and EnsureReferenceIndex
            // returns false instead of throwing.
            Assert.False(LinetypeAttribute.FromName(Unique("Missing")).EnsureReferenceIndex(inDoc));

            var file = new File3dm();
            var toFile = new TargetContext(null, file);
            Assert.True(linetypes[0].Value.EnsureReferenceIndex(toFile));
            Assert.True(linetypes[2].Value.EnsureReferenceIndex(toFile));
            // Both the name reference and the value end up in the file, after the "PancakeDefault"
            // entry that comes first.
            Assert.Equal(new[] { "PancakeDefault", dashed, dots.Name }, file.AllLinetypes.Select(l => l.Name));

            var cross = Unique("Cross");
            var hatch = Cast<RefAttributeGoo<HatchPatternAttribute>>(new ParamHatchPattern(), grid, new VirtualHatchPattern { Name = cross });
            Assert.True(hatch[0].Value.EnsureReferenceIndex(inDoc));
            Assert.Equal(gridIndex, hatch[0].Value.InDocumentIndex);
            Assert.True(hatch[1].Value.EnsureReferenceIndex(toFile));
            Assert.True(hatch[0].Value.EnsureReferenceIndex(toFile));
            // Hatch patterns are listed in the order they were ensured into the file: first the
            // value, then the document pattern.
            Assert.Equal(new[] { cross, grid }, file.AllHatchPatterns.Select(h => h.Name));
            // A document pattern or material named as one the file already holds gives that one.
            Doc.HatchPatterns.Add(new HatchPattern { Name = cross });
            Assert.True(HatchPatternAttribute.FromName(cross).EnsureReferenceIndex(toFile));
            // The name resolves to the index of the pattern already built from the value, not to a
            // second copy.
            Assert.Equal(hatch[1].Value.InDocumentIndex, HatchPatternAttribute.FromName(cross).InDocumentIndex);
            var glass = MaterialAttribute.FromValue(new VirtualMaterial { Name = Unique("Glass") });
            Assert.True(glass.EnsureReferenceIndex(toFile));
            Doc.Materials.Add(new Material { Name = glass.Value.Name });
            Assert.True(MaterialAttribute.FromName(glass.Value.Name).EnsureReferenceIndex(toFile));
            // The same holds for materials: the name reference reuses the file entry made from the
            // value.
            Assert.Equal(glass.InDocumentIndex, MaterialAttribute.FromName(glass.Value.Name).InDocumentIndex);

            var target = RhinoDoc.CreateHeadless(null);
            var arch = Unique("Arch");
            // "Default" resolves in both the source and the target, because every RhinoDoc adds a
            // Default dimension style in its constructor.
            var styles = Cast<RefAttributeGoo<AnnotationStyleAttribute>>(new ParamAnnoStyle(), "Default", new VirtualAnnotationStyle { Name = arch });
            Assert.True(styles[0].Value.EnsureReferenceIndex(inDoc));
            Assert.True(styles[1].Value.EnsureReferenceIndex(new TargetContext(target)));
            // InDocumentIndex is nullable; after a successful EnsureReferenceIndex it holds the
            // index in the target.
            Assert.Equal(arch, target.DimStyles[styles[1].Value.InDocumentIndex.Value].Name);
            // A referenced style the target already holds gives that style: the target's Default,
            // and in the file the style made from a value of the same name as the document's.
            Assert.True(styles[0].Value.EnsureReferenceIndex(new TargetContext(target)));
            Assert.Equal("Default", target.DimStyles[styles[0].Value.InDocumentIndex.Value].Name);
            Doc.DimStyles.Add(new DimensionStyle { Name = arch }, false);
            Assert.True(styles[1].Value.EnsureReferenceIndex(toFile));
            Assert.True(AnnotationStyleAttribute.FromName(arch).EnsureReferenceIndex(toFile));
            // The file holds only the style made from the value, because the "Default" reference
            // was never ensured into the file.
            Assert.Equal(new[] { arch }, file.AllDimStyles.Select(d => d.Name));
            Assert.Equal(styles[1].Value.InDocumentIndex, AnnotationStyleAttribute.FromName(arch).InDocumentIndex);

            var param = new ParamLinetype();
            // The parameter itself is round-tripped, so this call only fills its persistent data;
            // its result is not needed.
            Cast<RefAttributeGoo<LinetypeAttribute>>(param, dashed, "ByLayer");
            var read = new ParamLinetype();
            Assert.True(RoundTrip(param, read));
            // After the read, the name reference compares equal to FromName(dashed) and the
            // keyword still maps to ByLayer.
            Assert.Equal(new[] { LinetypeAttribute.FromName(dashed), LinetypeAttribute.ByLayer }, read.PersistentData.AllData(true).Cast<RefAttributeGoo<LinetypeAttribute>>().Select(g => g.Value));
        }

        [Fact]
        public void BlockParamsCastDocumentDefinitionsAndBakeTransformedInstances()
        {
            var name = Unique("Chair");
            // The definition holds one line from (0,0,0) to (1,0,0), and the reference places it
            // 10 units along x.
            var defIndex = Doc.InstanceDefinitions.Add(name, "", Point3d.Origin, new GeometryBase[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)) });
            var refId = Doc.Objects.AddInstanceObject(defIndex, Transform.Translation(10, 0, 0), null);

            var byName = Cast<BlockDefinitionGoo>(new ParamBlockDefinition(), name).Single();
            Assert.IsType<BlockDefinitionInDoc>(byName.Value);
            Assert.Equal(name, byName.Value.Name);
            var instance = Cast<BlockInstanceGoo>(new ParamBlockInstance(), new GH_Guid(refId)).Single();
            Assert.Equal(refId, instance.Value.ReferenceId);
            // Casting the instance to a definition gives the same cached definition object that
            // the name gave.
            Assert.Same(byName.Value, Cast<BlockDefinitionGoo>(new ParamBlockDefinition(), instance).Single().Value);
            // missing is fed by a string parameter holding a name that matches no block, while
            // named sits in the same Grasshopper document and holds a valid name.
            var (text, missing, named) = (new Param_String(), new ParamBlockDefinition(), new ParamBlockDefinition());
            text.SetPersistentData("NoSuchBlock");
            missing.AddSource(text);
            Cast<BlockDefinitionGoo>(named, name);
            named.OnPingDocument().AddObject(missing, false, 0);
            named.OnPingDocument().NewSolution(true);
            // The unknown name becomes an error message on that parameter, and the other parameter
            // still holds its one item after the same solution.
            Assert.Contains("NoSuchBlock not found.", missing.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            Assert.Single(named.VolatileData.AllData(true));
            // ParamBlock takes both kinds: the instance goo passes through unchanged, and the name
            // becomes a definition goo.
            var either = Cast<IGH_Goo>(new ParamBlock(), instance, name);
            Assert.Same(instance, either[0]);
            Assert.Same(byName.Value, ((BlockDefinitionGoo)either[1]).Value);

            // Transforming gives a new goo that is no longer tied to the document object, while
            // the original keeps its reference id.
            var moved = (BlockInstanceGoo)instance.Transform(Transform.Translation(0, 5, 0));
            Assert.Null(moved.Value.ReferenceId);
            Assert.Equal(refId, instance.Value.ReferenceId);
            // The line spans x 0 to 1; with the 10 from the placement and 5 along y added, the box
            // runs from (10,5,0) to (11,5,0).
            Assert.Equal(new Point3d(10, 5, 0), moved.Value.GetBoundingBox().Min);
            Assert.Equal(new Point3d(11, 5, 0), moved.Value.GetBoundingBox().Max);

            var param = new ParamBlockInstance();
            // The second item places the same definition scaled by 2 about the origin.
            Cast<BlockInstanceGoo>(param, moved, new BlockInstanceGoo { Value = BlockInstance.CreateFrom(byName.Value, Transform.Scale(Point3d.Origin, 2)) });
            var ids = new List<Guid>();
            param.BakeGeometry(Doc, ids);
            Assert.Equal(2, ids.Count);
            var baked = ids.Select(i => (InstanceObject)Doc.Objects.FindId(i)).ToList();
            Assert.All(baked, b => Assert.Equal(name, b.InstanceDefinition.Name));
            // The baked insertion point is the combined translation: 10 along x from the document
            // reference plus 5 along y.
            Assert.Equal(new Point3d(10, 5, 0), baked[0].InsertionPoint);
            // A scale of 2 about the origin maps the line's end (1,0,0) to (2,0,0).
            Assert.Equal(new Point3d(2, 0, 0), baked[1].InstanceXform * new Point3d(1, 0, 0));

            // A host whose data structure the accessor cannot reach still clears the data.
            var shown = param.VolatileData.AllData(true).Cast<BlockInstanceGoo>().First();
            // The private method is called to create preview contents, so there is something for
            // ClearData to drop.
            typeof(BlockInstanceGoo).GetMethod("EnsurePreviewContentObject", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(shown, null);
            Assert.NotNull(CorePlumbingTests.Field(shown, "_previewContents"));
            var accessor = typeof(ParamBlockInstance).GetField("_internalDataAccessor", BindingFlags.NonPublic | BindingFlags.Static);
            var saved = accessor.GetValue(null);
            // The static accessor is set to null and restored in finally; it is shared by every
            // ParamBlockInstance, so leaving it null would affect other tests.
            accessor.SetValue(null, null);
            try { param.ClearData(); }
            finally { accessor.SetValue(null, saved); }
            Assert.True(param.VolatileData.IsEmpty);
            Assert.Null(CorePlumbingTests.Field(shown, "_previewContents"));
        }

        [Fact]
        public void VirtualBlockDefinitionsBakeWithNameConflictStrategies()
        {
            var name = Unique("Table");
            var existing = Doc.InstanceDefinitions.Add(name, "", Point3d.Origin, new GeometryBase[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)) });

            // Builds a virtual definition holding one point at (1,2,3); a null name leaves it
            // unnamed.
            BlockDefinitionVirtual Virtual(string defName)
            {
                var def = BlockDefinitionVirtual.Create(new List<IGH_GeometricGoo> { new GH_Point(new Point3d(1, 2, 3)) }, null);
                if (defName != null) def.SetName(defName);
                return def;
            }

            // The strategy is a static default shared by every export, and the try/finally below
            // restores it. The method gives the definition the baked instance uses, or null when
            // the bake fails.
            InstanceDefinition Bake(ConflictResolvingStrategy strategy, string defName)
            {
                ExportContextUtility.DefaultConflictStrategy = strategy;
                var goo = new BlockInstanceGoo { Value = BlockInstance.CreateFrom(Virtual(defName), Transform.Identity) };
                return goo.BakeGeometry(Doc, null, out var id) ? ((InstanceObject)Doc.Objects.FindId(id)).InstanceDefinition : null;
            }

            try
            {
                // Rename picks the next free name; the table formats the counter with two digits,
                // so the first try is the name plus " 01".
                Assert.Equal(name + " 01", Bake(ConflictResolvingStrategy.Rename, name).Name);
                var reused = Bake(ConflictResolvingStrategy.UseExisting, name);
                // UseExisting keeps the existing definition and its one line instead of the
                // virtual point.
                Assert.Equal((existing, 1), (reused.Index, reused.GetObjects().Length));
                Assert.IsType<LineCurve>(reused.GetObjects()[0].Geometry);
                // Neither Ignore nor Abort bakes anything when the name is taken.
                Assert.Null(Bake(ConflictResolvingStrategy.Ignore, name));
                Assert.Null(Bake(ConflictResolvingStrategy.Abort, name));
                var current = Doc.Layers.CurrentLayerIndex;
                Doc.Layers.SetCurrentLayerIndex(Doc.Layers.Add(new Layer { Name = Unique("Current") }), true);
                var added = Bake(ConflictResolvingStrategy.Rename, name);
                var overwritten = Bake(ConflictResolvingStrategy.Overwrite, name);
                Doc.Layers.SetCurrentLayerIndex(current, true);
                Assert.Equal(existing, overwritten.Index);
                // Overwrite keeps the existing index but replaces its line with the virtual point.
                Assert.IsType<Rhino.Geometry.Point>(Doc.InstanceDefinitions[existing].GetObjects().Single().Geometry);
                Assert.Equal(added.GetObjects().Single().Attributes.LayerIndex, overwritten.GetObjects().Single().Attributes.LayerIndex);
                // A definition without a name is baked under a generated name with the anonymous
                // prefix.
                Assert.StartsWith(BlockDefinitionVirtual.AnonymousBlockNamePrefix, Bake(ConflictResolvingStrategy.UseExisting, null).Name);
            }
            finally
            {
                ExportContextUtility.DefaultConflictStrategy = ConflictResolvingStrategy.UseExisting;
            }

            var file = new File3dm();
            var outer = BlockDefinitionVirtual.Create(new List<IGH_GeometricGoo>
            {
                new BlockInstanceGoo { Value = BlockInstance.CreateFrom(Virtual("tc Inner"), Transform.Translation(0, 0, 1)) },
            }, null);
            outer.SetName("tc Outer");
            var outerGoo = new BlockInstanceGoo { Value = BlockInstance.CreateFrom(outer, Transform.Identity) };
            Assert.True(outerGoo.BakeGeometry(new TargetContext(null, file), null, out _));
            // The nested definition is written to the file before the outer one that refers to it.
            Assert.Equal(new[] { "tc Inner", "tc Outer" }, file.AllInstanceDefinitions.Select(d => d.Name));
            // Baking a definition of the same name again into the same file fails under Overwrite.
            Assert.False(new BlockInstanceGoo { Value = BlockInstance.CreateFrom(Virtual("tc Inner"), Transform.Identity) }
                .BakeGeometry(new TargetContext(null, file, ConflictResolvingStrategy.Overwrite), null, out _));
        }

        [Fact]
        public void InDocumentDefinitionCacheExpiresOnTableChanges()
        {
            // The cache must already be listening to the instance definition table events that
            // Add, ModifyGeometry and Delete raise.
            Assert.True(InDocBlockInfoCache.EventSubscribed);
            var defIndex = Doc.InstanceDefinitions.Add(Unique("Lamp"), "", Point3d.Origin, new GeometryBase[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)) });
            var idef = Doc.InstanceDefinitions[defIndex];
            var cached = BlockDefinitionInDoc.GetInDocumentDefinition(idef);
            // The lookup by definition and the lookup by id give the same cached object.
            Assert.Same(cached, BlockDefinitionInDoc.GetInDocumentDefinition(idef.Id));
            Assert.Single(cached.GetInsideGeometry());
            Assert.Equal(new Point3d(1, 0, 0), cached.BoundingBox.Max);

            // ModifyGeometry raises a Modified event, after which the already-held cached object
            // reports the two new points, so its bounding box max becomes (0,1,0).
            Doc.InstanceDefinitions.ModifyGeometry(defIndex, new GeometryBase[] { new Rhino.Geometry.Point(Point3d.Origin), new Rhino.Geometry.Point(new Point3d(0, 1, 0)) }, null);
            Assert.Equal(2, cached.GetInsideGeometry().Count());
            Assert.Equal(new Point3d(0, 1, 0), cached.BoundingBox.Max);
            Assert.Equal(new Point3d(0, 1, 0), BlockInstance.CreateFrom(cached, Transform.Identity).GetBoundingBox().Max);
            Assert.Contains(idef.Name, BlockDefinitionInDoc.CachedBlockNames);

            // Delete raises a Deleted event, after which the cached definition reports itself
            // invalid and empty.
            Doc.InstanceDefinitions.Delete(idef);
            Assert.False(cached.IsValidInDoc(Doc));
            Assert.Empty(cached.GetInsideGeometry());
            Assert.Empty(cached.GetGeometricGoos(true));
            Assert.Empty(cached.GetGeometricGoos());
        }

        [Fact]
        public void ExtrusionParamCastsByReferenceOrCopyBakesAndKeepsReferences()
        {
            // A closed triangular profile extruded 5 units, so the box reaches z = 5.
            var profile = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 1, 0), new Point3d(0, 0, 0) });
            var extrusion = Extrusion.Create(profile, 5, true);
            var id = Doc.Objects.AddExtrusion(extrusion, null);

            // The first input references the document object by id, and the second is the
            // extrusion itself, held as a copy with no reference.
            var goos = Cast<ExtrusionGoo>(new ParamExtrusion(), new GH_Guid(id), extrusion);
            Assert.True(goos[0].IsReferencedGeometry);
            Assert.Equal(id, goos[0].ReferenceID);
            // Even the referenced goo holds its own geometry and not the object stored in the
            // document.
            Assert.NotSame(Doc.Objects.FindId(id).Geometry, goos[0].Value);
            Assert.False(goos[1].IsReferencedGeometry);
            Assert.Equal(5, goos[0].Boundingbox.Max.Z, 6);

            // Moving it 10 along z gives a top at 15 and drops the reference.
            var moved = (ExtrusionGoo)goos[0].Transform(Transform.Translation(0, 0, 10));
            Assert.False(moved.IsReferencedGeometry);
            Assert.Equal(15, moved.Boundingbox.Max.Z, 6);
            var shown = new ParamExtrusion();
            Cast<ExtrusionGoo>(shown, extrusion);
            Assert.Equal(5, shown.ClippingBox.Max.Z, 6);
            shown.SetPersistentData(moved);
            shown.OnPingDocument().NewSolution(true);
            // After new data and a new solution the clipping box follows, going from 5 to 15.
            Assert.Equal(15, shown.ClippingBox.Max.Z, 6);

            var read = new ExtrusionGoo();
            Assert.True(RoundTrip(goos[0], read));
            Assert.Equal(id, read.ReferenceID);
            Assert.NotNull(read.Value);
            // A goo without a reference does not read back, so RoundTrip returns false.
            Assert.False(RoundTrip(goos[1], new ExtrusionGoo()));

            var param = new ParamExtrusion();
            Cast<ExtrusionGoo>(param, new GH_Guid(id), moved);
            var ids = new List<Guid>();
            param.BakeGeometry(Doc, ids);
            Assert.Equal(2, ids.Count);
            // The second item is the moved copy, so its baked top is at z = 15.
            Assert.Equal(15, Doc.Objects.FindId(ids[1]).Geometry.GetBoundingBox(true).Max.Z, 6);
        }

        [Fact]
        public void UserDictionaryConvertsToAndFromAssoc()
        {
            var inner = new GhAssoc();
            inner.Add("flag", true);
            var assoc = new GhAssoc();
            assoc.Add("text", "hello");
            assoc.Add("count", 3);
            assoc.Add("pt", new Point3d(1, 2, 3));
            assoc.Add("nested", inner);
            assoc.Add("list", new GhAtomList(new object[] { 1.5, 2.5 }));

            var dict = new ArchivableDictionary();
            assoc.WriteTo(dict);
            // A list of doubles is stored in the dictionary as a plain double array.
            Assert.Equal(new[] { 1.5, 2.5 }, dict["list"]);
            var back = dict.ReadToAssoc().GetNamedValues().ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal(("hello", 3, new Point3d(1, 2, 3)), (back["text"], back["count"], back["pt"]));
            Assert.Equal(true, ((GhAssoc)back["nested"]).GetNamedValues().Single().Value);
            Assert.Equal(new[] { 1.5, 2.5 }, ((GhAtomList)back["list"]).ToArray<double>());

            // A null value, a list mixing numbers and text, and a list of geometry all throw
            // NotSupportedException; a DateTime throws InvalidOperationException instead.
            Assert.Throws<NotSupportedException>(() => Single("x", null).WriteTo(new ArchivableDictionary()));
            Assert.Throws<NotSupportedException>(() => Single("x", new GhAtomList(new object[] { 1.0, "a" })).WriteTo(new ArchivableDictionary()));
            Assert.Throws<NotSupportedException>(() => Single("x", new GhAtomList(new object[] { new LineCurve(Point3d.Origin, new Point3d(1, 0, 0)) })).WriteTo(new ArchivableDictionary()));
            Assert.Throws<InvalidOperationException>(() => Single("x", DateTime.Now).WriteTo(new ArchivableDictionary()));

            // Kept in document data: host geometry reads back, any other serializable type does not.
            var stored = Single("shape", new LineCurve(Point3d.Origin, new Point3d(1, 0, 0)));
            stored.Add("table", new Dictionary<string, int> { ["a"] = 1 });
            var read = new GhAssoc();
            Assert.True(RoundTrip(stored, read));
            var values = read.GetNamedValues().ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal(new Point3d(1, 0, 0), Assert.IsType<LineCurve>(values["shape"]).PointAtEnd);
            // The dictionary of ints reads back as null, while the line reads back as a LineCurve.
            Assert.Null(values["table"]);

            // Builds an assoc with one key, for the checks that need a single value.
            static GhAssoc Single(string key, object value)
            {
                var a = new GhAssoc();
                a.Add(key, value);
                return a;
            }
        }
    }
}
