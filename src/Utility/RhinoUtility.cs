/*
 * Finds or creates layers by a separated path, in either a live document's layer table or a
 * File3dm's, through one shared walker, FindOrCreate. Each public overload feeds that walker its
 * table, an add delegate and its options, and differs only in the outputs it returns and in
 * whether case and separator can be chosen. FindByFullPath passes an add that always fails, so it
 * only looks up. AddGeometry writes one value into a File3dm, copying a referenced block
 * definition from the document into the file on first use and finding it again later by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Pancake.Utility
{
    /// <summary>
    /// Layer lookup and creation by full path ("Parent::Child") in a document or a File3dm, and
    /// geometry insertion into a File3dm.
    /// </summary>
    public static class RhinoUtility
    {
        private const string LayerSeparator = "::";

        public static Guid FindOrCreateLayer(RhinoDoc doc, string path)
        {
            // Case-sensitive and with the "::" separator; the layer found or made is dropped.
            return FindOrCreateLayer(doc, path, out _, false, LayerSeparator);
        }

        public static Guid FindOrCreateLayer(RhinoDoc doc, string path, out int layerIndex, out bool anyCreated,
            out Layer layer, bool ignoreCase)
        {
            var id = FindOrCreate(doc.Layers, l => AddToDoc(doc, l), path, ignoreCase, LayerSeparator,
                out anyCreated, out layer);
            // This is -1 when no layer was reached. When a later level fails, layer still holds
            // the last level found or made, so for "A::B" with A present and B refused, the index
            // is A's while the returned id is Guid.Empty.
            layerIndex = layer?.Index ?? -1;
            return id;
        }

        public static Guid FindOrCreateLayer(RhinoDoc doc, string path, out Layer layer, bool ignoreCase, string separator)
        {
            return FindOrCreate(doc.Layers, l => AddToDoc(doc, l), path, ignoreCase, separator, out _, out layer);
        }

        public static Guid FindOrCreateLayer(File3dm file, string path)
        {
            return FindOrCreateLayer(file, path, out _, false, LayerSeparator);
        }

        public static Guid FindOrCreateLayer(File3dm file, string path, out bool anyCreated, out Layer layer)
        {
            return FindOrCreate(file.AllLayers, l => AddToFile(file, l), path, false, LayerSeparator,
                out anyCreated, out layer);
        }

        public static Guid FindOrCreateLayer(File3dm file, string path, out Layer layer, bool ignoreCase, string separator)
        {
            return FindOrCreate(file.AllLayers, l => AddToFile(file, l), path, ignoreCase, separator, out _, out layer);
        }

        public static Guid FindByFullPath(IEnumerable<Layer> table, string path, bool ignoreCase)
        {
            // The add delegate returns null, so the first missing level ends the walk with
            // Guid.Empty and nothing is created; the separator here is always "::".
            return FindOrCreate(table, _ => null, path, ignoreCase, LayerSeparator, out _, out _);
        }

        private static Layer AddToDoc(RhinoDoc doc, Layer layer)
        {
            var index = doc.Layers.Add(layer);
            // The layer table gives a negative index when it refuses the layer; otherwise the
            // stored layer is read back so the walk continues from the table's own instance.
            return index < 0 ? null : doc.Layers[index];
        }

        private static Layer AddToFile(File3dm file, Layer layer)
        {
            file.AllLayers.Add(layer);
            // The layer is read back by the id given to it in FindOrCreate; null, when it was not
            // stored, makes the walk fail.
            return file.AllLayers.FindId(layer.Id);
        }

        /// <summary>
        /// Walks the path level by level and adds each missing level under its parent. Returns the
        /// id of the last level, or Guid.Empty when the path is empty or a level cannot be added.
        /// </summary>
        private static Guid FindOrCreate(IEnumerable<Layer> table, Func<Layer, Layer> add, string path, bool ignoreCase,
            string separator, out bool anyCreated, out Layer layer)
        {
            anyCreated = false;
            layer = null;
            if (string.IsNullOrEmpty(path)) return Guid.Empty;

            var parentId = Guid.Empty;
            // StringSplitOptions.None keeps empty segments, so "A::::B" or a trailing separator
            // fails at the next check instead of being read as "A::B".
            foreach (var name in path.Split(new[] { separator }, StringSplitOptions.None))
            {
                if (string.IsNullOrEmpty(name)) return Guid.Empty;
                var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                // A level matches only under the parent reached so far (Guid.Empty for the top
                // level), so equal names under different parents stay apart; deleted layers are
                // skipped, and the table is searched again for each level.
                var current = table.FirstOrDefault(l => l.ParentLayerId == parentId && !l.IsDeleted &&
                    string.Equals(l.Name, name, comparison));
                if (current == null)
                {
                    // A fresh id is set here because AddToFile finds the stored layer by it.
                    var newLayer = new Layer { Name = name, ParentLayerId = parentId, Id = Guid.NewGuid() };
                    current = add(newLayer);
                    if (current == null) return Guid.Empty;
                    anyCreated = true;
                }
                parentId = current.Id;
                layer = current;
            }
            return parentId;
        }

        /// <summary>
        /// Adds one input to the file. Points, lines, circles and other non-object values are
        /// converted to geometry first. A block instance from the document has its definition
        /// rebuilt in the file, with nested blocks exploded.
        /// </summary>
        public static bool AddGeometry(this File3dm file, object geometry, ObjectAttributes attr, RhinoDoc doc,
            out ICollection<Guid> added)
        {
            // added is a new list on every call, empty whenever false is returned, and holds at
            // most one id.
            added = new List<Guid>();
            if (geometry is InstanceReferenceGeometry instance)
            {
                // A block instance needs the document to find its definition; with doc null it
                // gives false.
                var definition = doc?.InstanceDefinitions.FindId(instance.ParentIdefId);
                if (definition == null) return false;
                var index = FindOrCopyDefinition(file, definition);
                if (index < 0) return false;
                var id = file.Objects.AddInstanceObject(index, instance.Xform, attr);
                if (id == Guid.Empty) return false;
                added.Add(id);
                return true;
            }

            var geo = geometry as GeometryBase ?? GH_Convert.ToGeometryBase(geometry);
            if (geo == null) return false;
            var guid = file.Objects.Add(geo, attr);
            if (guid == Guid.Empty) return false;
            added.Add(guid);
            return true;
        }

        private static int FindOrCopyDefinition(File3dm file, InstanceDefinition definition)
        {
            // A definition already in the file is reused when its name matches, whatever its
            // contents.
            var existing = file.AllInstanceDefinitions.FindName(definition.Name);
            if (existing != null) return existing.Index;

            var geometries = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();
            CollectExploded(definition, Transform.Identity, geometries, attributes);
            return file.AllInstanceDefinitions.Add(definition.Name, string.Empty, Point3d.Origin, geometries, attributes);
        }

        private static void CollectExploded(InstanceDefinition definition, Transform xform,
            List<GeometryBase> geometries, List<ObjectAttributes> attributes)
        {
            foreach (var obj in definition.GetObjects())
            {
                if (obj is InstanceObject nested)
                {
                    // For an instance placed by R that holds an instance placed by T, the inner
                    // geometry gets R*T: moved by T first, then by R.
                    CollectExploded(nested.InstanceDefinition, xform * nested.InstanceXform, geometries, attributes);
                    continue;
                }
                // Duplicated so that transforming it leaves the document's definition geometry
                // untouched.
                var geo = obj.Geometry.Duplicate();
                geo.Transform(xform);
                geometries.Add(geo);
                attributes.Add(obj.Attributes.Duplicate());
            }
        }
    }
}
