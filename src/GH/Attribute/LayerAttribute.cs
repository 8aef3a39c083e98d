/*
 * Represents a layer either by full path or as a VirtualLayer defined in Grasshopper, and resolves
 * it to a layer index in an export target. ApplyTo picks the target by the context type. A
 * referenced path is found or created in the active document, or copied with its attributes into
 * another document or a File3dm. A virtual layer is constructed and added as a new layer.
 * Instances come from AttributeCacheServer through FromName and FromValue, and equality and
 * hashing defer to the base class.
 */
using System;
using Pancake.Helper;
using Pancake.Interfaces;
using Pancake.Utility;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Pancake.GH.Attribute {
    public sealed class LayerAttribute : LazyAttribute<VirtualLayer>, IEquatable<LayerAttribute> {
        public bool Equals(LayerAttribute another) {
            return base.Equals(another);
        }

        public static LayerAttribute FromName(string name) => AttributeCacheServer<LayerAttribute, VirtualLayer>.FromName(name);
        public static LayerAttribute FromValue(VirtualLayer value) => AttributeCacheServer<LayerAttribute, VirtualLayer>.FromValue(value);

        public override string TypeName => "Layer";

        public string FullPath =>
            IsReferenced
                ? ReferenceIdentifier
                : Value.Name;

        /// <summary>
        /// A referenced layer that ApplyTo creates in the target by path when it is not there yet.
        /// </summary>
        public static readonly LayerAttribute Default = FromName("PancakeDefault");

        /// <summary>
        /// For a referenced layer, InDocumentIndex is set only when resolution succeeds and
        /// otherwise keeps its earlier value. For a virtual layer the index stays -1 for unhandled
        /// context types and goes through SetIndexIfValid.
        /// </summary>
        public override void ApplyTo(IExportContext context) {
            int index = -1;
            if (IsReferenced) {
                switch (context.Type) {
                    case ExportContextType.ActiveRhinoDoc: {
                        // Finds the path in the active document, creating it when absent.
                        if (!TryGetFromActive(context.ActiveRhinoDoc, ReferenceIdentifier, out index)) break;
                        InDocumentIndex = index;
                        break;
                    }

                    case ExportContextType.RhinoDocToRhinoDoc: {
                        if (!TryCopyAcross(context.ActiveRhinoDoc, context.TargetRhinoDoc, ReferenceIdentifier, out index)) break;
                        InDocumentIndex = index;
                        break;
                    }

                    case ExportContextType.RhinoDocToFile3dm: {
                        if (!TryCopyAcross(context.ActiveRhinoDoc, context.ActiveFile3dm, ReferenceIdentifier, out index)) break;
                        InDocumentIndex = index;
                        break;
                    }

                }

                return;
            }

            switch (context.Type) {
                case ExportContextType.ActiveRhinoDoc: {
                    index = AddConstructedObjectTo(context.ActiveRhinoDoc, Value.Construct(context));
                    break;
                }

                case ExportContextType.RhinoDocToRhinoDoc: {
                    index = AddConstructedObjectTo(context.TargetRhinoDoc, Value.Construct(context));
                    break;
                }

                case ExportContextType.RhinoDocToFile3dm: {
                    index = AddConstructedObjectTo(context.ActiveFile3dm, Value.Construct(context));
                    break;
                }
            }

            SetIndexIfValid(index);
        }

        /// <summary>
        /// The document's layer table returns the index of the added layer.
        /// </summary>
        private static int AddConstructedObjectTo(RhinoDoc parent, Layer layer) => parent.Layers.Add(layer);

        /// <summary>
        /// The File3dm layer table returns no index here, so the last position after adding is
        /// taken as the new layer's index.
        /// </summary>
        private static int AddConstructedObjectTo(File3dm parent, Layer layer) {
            parent.AllLayers.Add(layer);
            return parent.AllLayers.Count - 1;
        }

        
        private static int CreateLayer(RhinoDoc parent, string name) {
            // Paths are split on "::", and an empty Guid signals failure, which maps to -1.
            var guid = RhinoUtility.FindOrCreateLayer(parent, name, out var layer, false, "::");
            if (guid == Guid.Empty) return -1;
            return layer.Index;
        }

        private static int CreateLayer(File3dm parent, string name) {
            var guid = RhinoUtility.FindOrCreateLayer(parent, name, out var layer, false, "::");
            if (guid == Guid.Empty) return -1;
            return layer.Index;
        }

        private static bool TryGetFromActive(RhinoDoc from, string name, out int index) {
            index = CreateLayer(from, name);
            return index != -1;
        }

        /// <summary>
        /// A null path fails, and a path missing from the source is created directly in the target.
        /// A path already in the target reuses that layer; otherwise a new layer copies the source
        /// layer's attributes and is appended.
        /// </summary>
        private static bool TryCopyAcross(RhinoDoc from, File3dm to, string name, out int index) {
            index = -1;
            if (name == null) {
                return false;
            }

            // With -1 as the not-found value, any negative result means the source has no such
            // path.
            int layerIndex = from.Layers.FindByFullPath(name, -1);
            if (layerIndex < 0) {
                // Nothing to copy, but we should still give something to the part.
                index = CreateLayer(to, name);
                return index != -1;
            }

            Layer srcLayer = from.Layers[layerIndex];

            // Check if layer exists in document
            Guid existingLayerId = RhinoUtility.FindByFullPath(to.AllLayers, name, true);
            // If the target already has the path, that layer is the one to use.
            if (existingLayerId != Guid.Empty) {
                index = to.AllLayers.FindId(existingLayerId).Index;
                return true;
            }

            // We want a new layer
            Layer dstLayer = new Layer();
            dstLayer.CopyAttributesFrom(srcLayer);

            to.AllLayers.Add(dstLayer);
            index = to.AllLayers.Count - 1;
            return true;
        }

        /// <summary>
        /// Same order as the File3dm overload, but the layer index is taken from the document's own
        /// tables and Add.
        /// </summary>
        private static bool TryCopyAcross(RhinoDoc from, RhinoDoc to, string name, out int index) {
            index = -1;
            if (name == null) {
                return false;
            }

            int layerIndex = from.Layers.FindByFullPath(name, -1);
            if (layerIndex < 0) {
                // Nothing to copy, but we should still give something to the part.
                index = CreateLayer(to, name);
                return index != -1;
            }

            Layer srcLayer = from.Layers[layerIndex];

            // Check if layer exists in document
            int existingLayerIndex = to.Layers.FindByFullPath(name, -1);
            if (existingLayerIndex >= 0) {
                index = existingLayerIndex;
                return true;
            }

            // We want a new layer
            Layer dstLayer = new Layer();
            dstLayer.CopyAttributesFrom(srcLayer);

            index = to.Layers.Add(dstLayer);
            return true;
        }

        /// <summary>
        /// Only another LayerAttribute can be equal, and the comparison itself is the base class's.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is LayerAttribute attr && Equals(attr);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }
}
