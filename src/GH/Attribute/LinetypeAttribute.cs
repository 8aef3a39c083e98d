/*
 * Places a linetype into the active Rhino document, a second Rhino document or a 3dm file, and
 * records its index there. ApplyTo resolves an existing linetype by the ReferenceIdentifier name,
 * looking it up or copying it across when the target differs. Otherwise it builds a new linetype
 * from its VirtualLineType value. Before anything reaches a 3dm file, AddDefaultIfNecessary makes
 * sure the file's linetype table is not empty. The type also carries a source, with shared
 * ByLayer, ByParent and ByRef instances for a linetype taken from the layer, the parent or a
 * reference.
 */
using System;
using System.Linq;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Pancake.Helper;
using Pancake.Interfaces;
using Pancake.Utility;

namespace Pancake.GH.Attribute
{
    public sealed class LinetypeAttribute
        : LazyAttributeWithSource<VirtualLineType, ObjectLinetypeSource>, IEquatable<LinetypeAttribute>
    {
        public bool Equals(LinetypeAttribute another) => base.Equals(another);


        /// <summary>
        /// Both factories delegate to AttributeCacheServer, parameterised by this class and
        /// VirtualLineType: one by name, one by value.
        /// </summary>
        public static LinetypeAttribute FromName(string name) => AttributeCacheServer<LinetypeAttribute, VirtualLineType>.FromName(name);

        public static LinetypeAttribute FromValue(VirtualLineType value) => AttributeCacheServer<LinetypeAttribute, VirtualLineType>.FromValue(value);

        /// <summary>
        /// Shared instances preset to a source instead of a named linetype; every use of ByLayer
        /// refers to this same object.
        /// </summary>
        public static readonly LinetypeAttribute ByLayer = new LinetypeAttribute() { RawSource = UniversalSourceParameter.FromLayer };
        public static readonly LinetypeAttribute ByParent = new LinetypeAttribute() { RawSource = UniversalSourceParameter.FromParent };
        public static readonly LinetypeAttribute ByRef = new LinetypeAttribute() { RawSource = UniversalSourceParameter.FromReferenceAttribute };

        public override string TypeName => "Linetype";

        public override void ApplyTo(IExportContext context)
        {
            // Starts at -1, so a context type that matches no case passes an invalid index on.
            int newValidIndex = -1;
            if (this.IsReferenced)
            {
                switch (context.Type)
                {
                    case ExportContextType.ActiveRhinoDoc:
                        {
                            // Find gives a negative index when the name is absent; only a
                            // non-negative result is stored.
                            newValidIndex = context.ActiveRhinoDoc.Linetypes.Find(this.ReferenceIdentifier);
                            if (newValidIndex >= 0)
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }

                    case ExportContextType.RhinoDocToRhinoDoc:
                        {
                            if (LinetypeAttribute.TryCopyAcross(context.ActiveRhinoDoc, context.TargetRhinoDoc, this.ReferenceIdentifier, out newValidIndex))
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }
                    case ExportContextType.RhinoDocToFile3dm:
                        {
                            // The file is seeded before copying. In an empty file the default
                            // therefore takes index 0, and a copied linetype with another name
                            // lands at 1.
                            LinetypeAttribute.AddDefaultIfNecessary(context.ActiveFile3dm);
                            if (LinetypeAttribute.TryCopyAcross(context.ActiveRhinoDoc, context.ActiveFile3dm, this.ReferenceIdentifier, out newValidIndex))
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }
                }
                // The referenced path returns without SetIndexIfValid; its index was written
                // directly in the successful cases above.
                return;
            }
            else
            {
                switch (context.Type)
                {
                    case ExportContextType.ActiveRhinoDoc:
                        {
                            newValidIndex = LinetypeAttribute.AddConstructedObjectTo(context.ActiveRhinoDoc, this.Value.Construct(context));
                            break;
                        }
                    case ExportContextType.RhinoDocToRhinoDoc:
                        {
                            newValidIndex = LinetypeAttribute.AddConstructedObjectTo(context.TargetRhinoDoc, this.Value.Construct(context));
                            break;
                        }
                    case ExportContextType.RhinoDocToFile3dm:
                        {
                            // The same seeding order applies to a newly built linetype, so it
                            // never becomes the only entry of an empty file.
                            LinetypeAttribute.AddDefaultIfNecessary(context.ActiveFile3dm);
                            newValidIndex = LinetypeAttribute.AddConstructedObjectTo(context.ActiveFile3dm, this.Value.Construct(context));
                            break;
                        }
                }
            }
            this.SetIndexIfValid(newValidIndex);
        }

        /// <summary>
        /// Adds a single default linetype under a fixed name, and only when the file has no
        /// linetypes at all; a file with any entry is left unchanged.
        /// </summary>
        private static void AddDefaultIfNecessary(File3dm fileDoc)
        {
            if (fileDoc.AllLinetypes.Count > 0)
            {
                return;
            }
            var useThis = new Linetype();
            // Default() resets the new linetype's settings before the name is set, so only the
            // name sets it apart.
            useThis.Default();
            useThis.Name = "PancakeDefault";
            fileDoc.AllLinetypes.Add(useThis);
        }

        private static int AddConstructedObjectTo(RhinoDoc parent, Linetype linetype) => parent.Linetypes.Add(linetype);

        private static int AddConstructedObjectTo(File3dm parent, Linetype linetype)
        {
            // The index is read as the last slot after adding: a file with two linetypes puts the
            // new one at 2.
            parent.AllLinetypes.Add(linetype);
            return parent.AllLinetypes.Count - 1;
        }

        /// <summary>
        /// Fails when the name is null or missing from the source; a linetype of that name already
        /// in the target is reused and its index returned.
        /// </summary>
        private static bool TryCopyAcross(RhinoDoc from, File3dm to, string name, out int index)
        {
            index = -1;
            if (name == null) { return false; }
            // The source lookup gives an index, and the linetype object is then fetched from the
            // source table by that index.
            var ttIndex = from.Linetypes.Find(name);
            if (ttIndex < 0) { return false; }
            var lType = from.Linetypes[ttIndex];
            // A linetype of that name already in the file is reused, so repeated exports do not
            // pile up copies.
            var toType = to.AllLinetypes.FindName(name);
            if (toType != null) { index = toType.Index; return true; }
            to.AllLinetypes.Add(lType);
            index = to.AllLinetypes.Count - 1;
            return true;
        }

        private static bool TryCopyAcross(RhinoDoc from, RhinoDoc to, string name, out int index)
        {
            index = -1;
            if (name == null) { return false; }
            var from_idx = from.Linetypes.Find(name);
            if (from_idx < 0) { return false; }
            var lType = from.Linetypes[from_idx];
            var toType = to.Linetypes.FindName(name);
            if (toType != null) { index = toType.Index; return true; }
            // The new index is read back as the last slot of the target table, so a document with
            // four linetypes puts the copy at 4.
            to.Linetypes.Add(lType);
            index = to.Linetypes.Count - 1;
            return true;
        }

        public LinetypeAttribute() : base() { }
    }
}
