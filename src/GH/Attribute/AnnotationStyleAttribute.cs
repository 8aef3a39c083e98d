/*
 * Resolves an annotation (dimension) style into a Rhino document or 3dm file during export and
 * records the style's table index on the attribute. Instances come from AttributeCacheServer, by
 * name or by value. ApplyTo has two paths. A referenced attribute looks up its name in the active
 * document, or copies that style across by name. An unreferenced one constructs a new
 * DimensionStyle from its Value and adds it to the destination. Either way the result lands in
 * InDocumentIndex, which LazyAttribute.EnsureReferenceIndex checks after calling ApplyTo.
 */
using Pancake.Helper;
using Pancake.Interfaces;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Pancake.GH.Attribute
{
    public sealed class AnnotationStyleAttribute : LazyAttribute<VirtualAnnotationStyle>, System.IEquatable<AnnotationStyleAttribute>
    {
        public static AnnotationStyleAttribute FromName(string name)
        {
            return AttributeCacheServer<AnnotationStyleAttribute, VirtualAnnotationStyle>.FromName(name);
        }

        public static AnnotationStyleAttribute FromValue(VirtualAnnotationStyle value)
        {
            return AttributeCacheServer<AnnotationStyleAttribute, VirtualAnnotationStyle>.FromValue(value);
        }

        public override string TypeName => "AnnotationStyle";

        /// <summary>
        /// For a context type that matches no case, both switches fall through and InDocumentIndex
        /// keeps its previous value.
        /// </summary>
        public override void ApplyTo(IExportContext context)
        {
            int index = -1;

            if (this.IsReferenced)
            {
                switch (context.Type)
                {
                    case ExportContextType.ActiveRhinoDoc:
                        var currentStyle = context.ActiveRhinoDoc.DimStyles.FindName(this.ReferenceIdentifier);
                        // A missing name returns with InDocumentIndex unset, which
                        // EnsureReferenceIndex then reports as false.
                        if (currentStyle == null)
                            return;
                        InDocumentIndex = currentStyle.Index;
                        break;
                    case ExportContextType.RhinoDocToRhinoDoc:
                        // A name the target already has gives that style's index.
                        if (TryCopyAcross(context.ActiveRhinoDoc, context.TargetRhinoDoc, this.ReferenceIdentifier, out index))
                            InDocumentIndex = index;
                        // Returning here skips SetIndexIfValid, so a failed copy leaves the index
                        // as it was.
                        return;
                    case ExportContextType.RhinoDocToFile3dm:
                        if (TryCopyAcross(context.ActiveRhinoDoc, context.ActiveFile3dm, this.ReferenceIdentifier, out index))
                            InDocumentIndex = index;
                        return;
                }

                return;
            }

            switch (context.Type)
            {
                case ExportContextType.ActiveRhinoDoc:
                    // Each call constructs and adds a new style, so calling ApplyTo twice adds two
                    // copies; EnsureReferenceIndex calls it only while the index is null.
                    index = AddConstructedObjectTo(context.ActiveRhinoDoc, this.Value.Construct(context));
                    break;
                case ExportContextType.RhinoDocToRhinoDoc:
                    index = AddConstructedObjectTo(context.TargetRhinoDoc, this.Value.Construct(context));
                    break;
                case ExportContextType.RhinoDocToFile3dm:
                    index = AddConstructedObjectTo(context.ActiveFile3dm, this.Value.Construct(context));
                    break;
            }

            // index is still -1 when the type matched no case, and then nothing is recorded.
            SetIndexIfValid(index);
        }

        static int AddConstructedObjectTo(Rhino.RhinoDoc parent, DimensionStyle style)
        {
            return parent.DimStyles.Add(style, false);
        }

        /// <summary>
        /// The added style is taken to sit at the end of the table: with 3 styles before the add,
        /// Count becomes 4 and the index is 3.
        /// </summary>
        static int AddConstructedObjectTo(File3dm parent, DimensionStyle style)
        {
            parent.AllDimStyles.Add(style);
            return parent.AllDimStyles.Count - 1;
        }

        /// <summary>
        /// Copies a named style from the active document into the file unless the file already
        /// holds that name; returns false when the name is null or the source lacks the style.
        /// </summary>
        private static bool TryCopyAcross(Rhino.RhinoDoc from, File3dm to, string name, out int index)
        {
            index = -1;

            if (name == null) return false;

            var fromStyle = from.DimStyles.FindName(name);
            if (fromStyle == null)
                return false;

            var toStyle = to.AllDimStyles.FindName(name);
            // An existing style of the same name is the one to use.
            if (toStyle != null)
            {
                index = toStyle.Index;
                return true;
            }

            to.AllDimStyles.Add(fromStyle);
            index = to.AllDimStyles.Count - 1;
            return true;
        }
    
    
        /// <summary>
        /// Same steps as the 3dm overload, but the index comes from the target document's Add
        /// result.
        /// </summary>
        private static bool TryCopyAcross(Rhino.RhinoDoc from, Rhino.RhinoDoc to, string name, out int index)
        {
            index = -1;

            if (name == null) return false;

            var fromStyle = from.DimStyles.FindName(name);
            if (fromStyle == null)
                return false;

            var toStyle = to.DimStyles.FindName(name);
            if (toStyle != null)
            {
                index = toStyle.Index;
                return true;
            }

            index = to.DimStyles.Add(fromStyle, false);
            return true;
        }

        public bool Equals(AnnotationStyleAttribute other)
        {
            return base.Equals(other);
        }

        public override bool Equals(object obj)
        {
            return obj is AnnotationStyleAttribute attribute && this.Equals(attribute);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
