using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Pancake.ExportUtility
{
    /// <summary>
    /// Carries layer settings and object attributes from a document over to a File3dm, turning
    /// the document's material and linetype indices into indices of the file.
    /// </summary>
    public static class AttributeCopier
    {
        /// <summary>
        /// The destination keeps its own name, parent and id.
        /// </summary>
        public static void CopyLayerSettings(Layer src, Layer dst, RhinoDoc srcDoc, File3dm dstFile)
        {
            if (src == null || dst == null) return;
            var name = dst.Name;
            var parent = dst.ParentLayerId;
            var id = dst.Id;
            dst.CopyAttributesFrom(src);
            dst.Name = name;
            dst.ParentLayerId = parent;
            dst.Id = id;
            dst.LinetypeIndex = MapLinetype(srcDoc, dstFile, src.LinetypeIndex, true);
            dst.RenderMaterialIndex = MapMaterial(srcDoc, dstFile, src.RenderMaterialIndex, true);
        }

        /// <summary>
        /// Material and linetype taken from the object are looked up by name in the file; with
        /// copyDefinitions a missing one is copied from the document. What cannot be resolved falls
        /// back to the layer's.
        /// </summary>
        public static void Polish(ObjectAttributes attr, RhinoDoc doc, File3dm file, bool copyDefinitions)
        {
            if (attr.MaterialSource == ObjectMaterialSource.MaterialFromObject)
            {
                var index = MapMaterial(doc, file, attr.MaterialIndex, copyDefinitions);
                if (index < 0) attr.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
                else attr.MaterialIndex = index;
            }

            if (attr.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject)
            {
                var index = MapLinetype(doc, file, attr.LinetypeIndex, copyDefinitions);
                if (index < 0) attr.LinetypeSource = ObjectLinetypeSource.LinetypeFromLayer;
                else attr.LinetypeIndex = index;
            }
        }

        private static int MapMaterial(RhinoDoc doc, File3dm file, int index, bool copy)
        {
            if (doc == null || index < 0 || index >= doc.Materials.Count) return -1;
            var material = doc.Materials[index];
            var found = IndexOfName(file.AllMaterials, material.Name, m => m.Name);
            if (found >= 0 || !copy) return found;
            file.AllMaterials.Add(material);
            return file.AllMaterials.Count - 1;
        }

        private static int MapLinetype(RhinoDoc doc, File3dm file, int index, bool copy)
        {
            if (doc == null || index < 0 || index >= doc.Linetypes.Count) return -1;
            var linetype = doc.Linetypes[index];
            var found = IndexOfName(file.AllLinetypes, linetype.Name, l => l.Name);
            if (found >= 0 || !copy) return found;
            file.AllLinetypes.Add(linetype);
            return file.AllLinetypes.Count - 1;
        }

        private static int IndexOfName<T>(IEnumerable<T> table, string name, Func<T, string> getName)
        {
            var i = 0;
            foreach (var item in table)
            {
                if (getName(item) == name) return i;
                i++;
            }
            return -1;
        }
    }
}
