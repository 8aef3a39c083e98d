/*
 * Places a material into the active Rhino document, a second Rhino document or a 3dm file, and
 * records its index there. A referenced attribute resolves a material by its ReferenceIdentifier
 * name, looking it up in place or copying it across. An unreferenced one builds a new material
 * from its VirtualMaterial value and adds it. Exports to a file first call AddDefaultIfNecessary,
 * which guarantees at least one material; the file copy path relies on that when it maps Rhino's
 * default material to index 0. ByLayer, ByParent and ByRef are shared instances that take the
 * material from a source rather than a name.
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
    public sealed class MaterialAttribute
        : LazyAttributeWithSource<VirtualMaterial, ObjectMaterialSource>, IEquatable<MaterialAttribute>
    {
        public bool Equals(MaterialAttribute another) => base.Equals(another);


        /// <summary>
        /// Both factories delegate to AttributeCacheServer, parameterised by this class and
        /// VirtualMaterial.
        /// </summary>
        public static MaterialAttribute FromName(string name) => AttributeCacheServer<MaterialAttribute, VirtualMaterial>.FromName(name);

        public static MaterialAttribute FromValue(VirtualMaterial value) => AttributeCacheServer<MaterialAttribute, VirtualMaterial>.FromValue(value);

        /// <summary>
        /// Shared source-only instances; each use of ByLayer is the same object.
        /// </summary>
        public static readonly MaterialAttribute ByLayer = new MaterialAttribute() { RawSource = UniversalSourceParameter.FromLayer };
        public static readonly MaterialAttribute ByParent = new MaterialAttribute() { RawSource = UniversalSourceParameter.FromParent };
        public static readonly MaterialAttribute ByRef = new MaterialAttribute() { RawSource = UniversalSourceParameter.FromReferenceAttribute };

        public override string TypeName => "Material";

        private const bool CHECK_DUPLICATED_IN_FILE3DM = true;

        public override void ApplyTo(IExportContext context)
        {
            // Starts at -1, so an unmatched context type passes an invalid index to
            // SetIndexIfValid.
            int newValidIndex = -1;
            if (this.IsReferenced)
            {
                switch (context.Type)
                {
                    case ExportContextType.ActiveRhinoDoc:
                        {
                            // The true argument makes Find skip deleted materials. A negative
                            // result means no match and leaves InDocumentIndex alone.
                            newValidIndex = context.ActiveRhinoDoc.Materials.Find(this.ReferenceIdentifier, true);
                            if (newValidIndex >= 0)
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }

                    case ExportContextType.RhinoDocToRhinoDoc:
                        {
                            if (MaterialAttribute.TryCopyAcross(context.ActiveRhinoDoc, context.TargetRhinoDoc, this.ReferenceIdentifier, out newValidIndex))
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }
                    case ExportContextType.RhinoDocToFile3dm:
                        {
                            // Seeding must come before the copy: TryCopyAcross may answer index 0
                            // for the default material, and this call makes sure slot 0 exists.
                            MaterialAttribute.AddDefaultIfNecessary(context.ActiveFile3dm);
                            if (MaterialAttribute.TryCopyAcross(context.ActiveRhinoDoc, context.ActiveFile3dm, this.ReferenceIdentifier, out newValidIndex))
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }
                }
                // The referenced path returns here without SetIndexIfValid; only its successful
                // cases wrote an index.
                return;
            }
            else
            {
                switch (context.Type)
                {
                    case ExportContextType.ActiveRhinoDoc:
                        {
                            newValidIndex = MaterialAttribute.AddConstructedObjectTo(context.ActiveRhinoDoc, this.Value.Construct(context));
                            break;
                        }
                    case ExportContextType.RhinoDocToRhinoDoc:
                        {
                            newValidIndex = MaterialAttribute.AddConstructedObjectTo(context.TargetRhinoDoc, this.Value.Construct(context));
                            break;
                        }
                    case ExportContextType.RhinoDocToFile3dm:
                        {
                            // A constructed material also goes into a seeded file, so in an empty
                            // file it lands at index 1, after the default.
                            MaterialAttribute.AddDefaultIfNecessary(context.ActiveFile3dm);
                            newValidIndex = MaterialAttribute.AddConstructedObjectTo(context.ActiveFile3dm, this.Value.Construct(context));
                            break;
                        }
                }
            }
            this.SetIndexIfValid(newValidIndex);
        }

        /// <summary>
        /// Adds one default material under a fixed name, and only when the file holds no materials;
        /// any existing entry suppresses it.
        /// </summary>
        private static void AddDefaultIfNecessary(File3dm fileDoc)
        {
            if (fileDoc.AllMaterials.Count > 0)
            {
                return;
            }
            var useThis = new Material();
            useThis.Default();
            useThis.Name = "PancakeDefault";
            fileDoc.AllMaterials.Add(useThis);
        }

        private static int AddConstructedObjectTo(RhinoDoc parent, Material material) => parent.Materials.Add(material);

        private static int AddConstructedObjectTo(File3dm parent, Material material)
        {
            // The index is read as the last slot after adding: with three materials present the
            // new one is at 3.
            parent.AllMaterials.Add(material);
            return parent.AllMaterials.Count - 1;
        }

        private static bool TryCopyAcross(RhinoDoc from, File3dm to, string name, out int index)
        {
            index = -1;
            if (name == null) { return false; }
            // The source lookup skips deleted materials and gives an index; the material object is
            // then fetched by that index.
            var found_index = from.Materials.Find(name, true);
            if (found_index < 0) { return false; }
            var found = from.Materials[found_index];
            // Rhino's default material is never copied. Index 0 is answered instead, and ApplyTo's
            // earlier seeding keeps that slot filled.
            if (found.IsDefaultMaterial)
            {
                index = 0;
                return true;
            }
            // The file table is scanned directly, skipping deleted entries and matching the name
            // with an exact, case-sensitive string comparison.
            foreach (var mat in to.AllMaterials)
            {
                if (!mat.IsDeleted && mat.Name == name)
                {
                    // A live material with the same name is reused.
                    index = mat.Index;
                    return true;
                }
            }
            // When nothing matches, the source material is appended and its index read back as the
            // last slot.
            to.AllMaterials.Add(found);
            index = to.AllMaterials.Count - 1;
            return true;
        }

        private static bool TryCopyAcross(RhinoDoc from, RhinoDoc to, string name, out int index)
        {
            index = -1;
            if (name == null) { return false; }
            int from_idx = from.Materials.Find(name, true);
            if (from_idx < 0) { return false; }
            var old_mat = from.Materials[from_idx];
            // The target lookup also skips deleted materials. A hit is reused; otherwise Add's
            // return value becomes the index. This overload has no default-material special case.
            int new_idx = to.Materials.Find(name, true);
            if (new_idx >= 0) { index = new_idx; return true; }
            index = to.Materials.Add(old_mat);
            return true;
        }

        public MaterialAttribute() : base() { }
    }
}
