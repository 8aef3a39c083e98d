/*
 * Places a hatch pattern into one of three export targets (the active Rhino document, a second
 * Rhino document or a 3dm file) and records the index it ends up at. ApplyTo takes one of two
 * paths. A referenced attribute resolves an existing pattern by its ReferenceIdentifier name,
 * either by looking it up or by copying it across. An unreferenced attribute builds a new pattern
 * from its VirtualHatchPattern value and adds it. The private overloads hide how the index is
 * obtained: a RhinoDoc table's Add returns it, while for a File3dm table it is read as the last
 * slot after adding.
 */
using System;
using System.Linq;
using Pancake.Utility;
using Rhino;
using Rhino.FileIO;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Collections;
using Grasshopper.Kernel.Types;
using Pancake.Interfaces;
using Pancake.Helper;

namespace Pancake.GH.Attribute
{
    public sealed class HatchPatternAttribute
        : LazyAttribute<VirtualHatchPattern>, IEquatable<HatchPatternAttribute>
    {

        /// <summary>
        /// Delegates to AttributeCacheServer, parameterised by this class and its value type;
        /// FromValue below does the same from a VirtualHatchPattern instead of a name.
        /// </summary>
        public static HatchPatternAttribute FromName(string name) => AttributeCacheServer<HatchPatternAttribute, VirtualHatchPattern>.FromName(name);

        public static HatchPatternAttribute FromValue(VirtualHatchPattern value) => AttributeCacheServer<HatchPatternAttribute, VirtualHatchPattern>.FromValue(value);


        public override string TypeName => "HatchPattern";

        public override void ApplyTo(IExportContext context)
        {
            // Starts at -1, so a context type that matches no case hands an invalid index to
            // SetIndexIfValid.
            int newValidIndex = -1;
            if (this.IsReferenced)
            {
                switch (context.Type)
                {
                    case ExportContextType.ActiveRhinoDoc:
                        {
                            // In the active document nothing is copied; the pattern is only looked
                            // up by name. A missing name leaves InDocumentIndex as it was.
                            var hatchPattern = context.ActiveRhinoDoc.HatchPatterns.FindName(this.ReferenceIdentifier);
                            if (hatchPattern != null)
                            {
                                this.InDocumentIndex = hatchPattern.Index;
                            }
                            break;
                        }

                    case ExportContextType.RhinoDocToRhinoDoc:
                        {
                            if (HatchPatternAttribute.TryCopyAcross(context.ActiveRhinoDoc, context.TargetRhinoDoc, this.ReferenceIdentifier, out newValidIndex))
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }
                    case ExportContextType.RhinoDocToFile3dm:
                        {
                            if (HatchPatternAttribute.TryCopyAcross(context.ActiveRhinoDoc, context.ActiveFile3dm, this.ReferenceIdentifier, out newValidIndex))
                            {
                                this.InDocumentIndex = newValidIndex;
                            }
                            break;
                        }
                }
                // Referenced attributes return here and never reach SetIndexIfValid; their index
                // is written only inside the cases above, and only on success.
                return;
            }
            else
            {
                switch (context.Type)
                {
                    case ExportContextType.ActiveRhinoDoc:
                        {
                            // Each unreferenced case builds a new HatchPattern from Value for this
                            // call and adds it to the chosen target; the index from that add goes
                            // to SetIndexIfValid.
                            newValidIndex = HatchPatternAttribute.AddConstructedObjectTo(context.ActiveRhinoDoc, this.Value.Construct(context));
                            break;
                        }
                    case ExportContextType.RhinoDocToRhinoDoc:
                        {
                            newValidIndex = HatchPatternAttribute.AddConstructedObjectTo(context.TargetRhinoDoc, this.Value.Construct(context));
                            break;
                        }
                    case ExportContextType.RhinoDocToFile3dm:
                        {
                            newValidIndex = HatchPatternAttribute.AddConstructedObjectTo(context.ActiveFile3dm, this.Value.Construct(context));
                            break;
                        }
                }
            }
            this.SetIndexIfValid(newValidIndex);
        }

        private static int AddConstructedObjectTo(RhinoDoc parent, HatchPattern pattern) => parent.HatchPatterns.Add(pattern);

        private static int AddConstructedObjectTo(File3dm parent, HatchPattern pattern)
        {
            // The index is not taken from Add; the new pattern is taken to sit in the last slot,
            // so a file holding three patterns puts it at index 3.
            parent.AllHatchPatterns.Add(pattern);
            return parent.AllHatchPatterns.Count - 1;
        }

        /// <summary>
        /// Fails on a null name or a name missing from the source; a pattern of that name already in
        /// the target file is reused and its index returned.
        /// </summary>
        private static bool TryCopyAcross(RhinoDoc from, File3dm to, string name, out int index)
        {
            index = -1;
            if (name == null) { return false; }
            var hPattern = from.HatchPatterns.FindName(name);
            if (hPattern == null) { return false; }
            // Checking the target first makes repeated exports reuse the pattern already there
            // instead of adding a second one of the same name.
            var toPattern = to.AllHatchPatterns.FindName(name);
            if (toPattern != null) { index = toPattern.Index; return true; }
            // The source document's pattern is added to the file table, and its index is read back
            // as the last slot, as in AddConstructedObjectTo.
            to.AllHatchPatterns.Add(hPattern);
            index = to.AllHatchPatterns.Count - 1;
            return true;
        }

        private static bool TryCopyAcross(RhinoDoc from, RhinoDoc to, string name, out int index)
        {
            index = -1;
            if (name == null) { return false; }
            var hPattern = from.HatchPatterns.FindName(name);
            if(hPattern == null) { return false; }
            // The same name-based reuse as the file overload; the only difference is that the
            // document table's Add supplies the index directly.
            var toPattern = to.HatchPatterns.FindName(name);
            if (toPattern != null) { index = toPattern.Index; return true; }
            index = to.HatchPatterns.Add(hPattern);
            return true;
        }

        /// <summary>
        /// Equality and hashing all defer to the base class, so the object and typed overloads
        /// agree with GetHashCode.
        /// </summary>
        public override bool Equals(object obj) => obj is HatchPatternAttribute att && this.Equals(att);
        public bool Equals(HatchPatternAttribute other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();


        public HatchPatternAttribute() : base() { }
    }
}
