/*
 * Models a placed block as a definition plus a transform, optionally tied to a document
 * InstanceObject through a weak reference. The factories build an instance from a definition and
 * transform, from a document id, or from an InstanceObject; the InstanceObject path also seeds a
 * cached bounding box from the object's geometry. Preview meshes come from the referenced object's
 * render meshes when they exist, otherwise from the definition's mesh placed by Xform.
 * Transforming drops the document reference and either moves or discards the cached box, which
 * GetBoundingBox and EnsureAccurateBoundingbox rebuild on demand. Geometry enumeration walks the
 * definition's inside geometry and nested blocks, either flattening them recursively under
 * combined transforms or returning them as transformed nested instances, with optional filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.DocObjects;
using Eto.Forms;
using Eto.Drawing;
using Pancake.Utility;

namespace Pancake.Block
{
    using TransX = Rhino.Geometry.Transform;

    /// <summary>
    /// Represents a block instance with transformation and definition.
    /// </summary>
    public sealed class BlockInstance : IBlockContent
    {
        /// <summary>
        /// Private, so instances come only from the CreateFrom factories, CreateFromWeak and
        /// Duplicate.
        /// </summary>
        private BlockInstance() { }

        #region Fields

        /// <summary>
        /// World-space box cache; null means it must be recomputed. CreateFromWeak seeds it with a
        /// non-accurate box, translations move it, and any other transform clears it.
        /// </summary>
        private BoundingBox? _builtInBbox;
        private TransX _xform = TransX.Identity;
        private const bool UseInstanceObjectMeshFirst = true;

        #endregion

        #region Properties

        /// <summary>
        /// Transformation matrix applied to the block definition
        /// </summary>
        public TransX Xform
        {
            get => _xform;
            private set => _xform = value;
        }

        /// <summary>
        /// Set true only by EnsureAccurateBoundingbox and reset only by a non-translation
        /// transform; a translation moves the box exactly, so the flag survives it.
        /// </summary>
        internal bool _isBboxAccurate { get; private set; }
        public BlockDefinition Definition { get; private set; }
        /// <summary>
        /// Kept in step with _instanceObj by SetReferenceTarget, and cleared together with it
        /// whenever the instance is transformed.
        /// </summary>
        public Guid? ReferenceId { get; private set; }

        /// <summary>
        /// Being weak, it does not keep the document object alive; once the target is gone,
        /// IsReferenced is false and the preview and bounding box paths fall back to the
        /// definition.
        /// </summary>
        private WeakReference<InstanceObject> _instanceObj;

        /// <summary>
        /// Whether this instance references an actual Rhino document object
        /// </summary>
        public bool IsReferenced => _instanceObj != null && _instanceObj.TryGetTarget(out _);

        /// <summary>
        /// Safely attempts to get the referenced InstanceObject
        /// </summary>
        private bool TryGetInstanceObject(out InstanceObject iobj)
        {
            // Null both before any reference is set and after a transform has dropped it.
            if (_instanceObj == null)
            {
                iobj = null;
                return false;
            }

            return _instanceObj.TryGetTarget(out iobj);
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// The result has no document reference and no cached box; GetBoundingBox fills the cache
        /// lazily from the definition's box.
        /// </summary>
        public static BlockInstance CreateFrom(BlockDefinition def, TransX xform)
        {
            return new BlockInstance
            {
                Definition = def,
                Xform = xform
            };
        }

        /// <summary>
        /// Returns null when there is no active document, the id is not found, or the object found
        /// is not an instance.
        /// </summary>
        public static BlockInstance CreateFrom(Guid guid)
        {
            if (RhinoDocServer.ActiveDoc?.Objects.FindId(guid) is InstanceObject iobj)
            {
                return CreateFrom(iobj);
            }
            return null;
        }

        /// <summary>
        /// Same as CreateFromWeak but also links the result to obj; returns null when the
        /// definition is not registered in the document.
        /// </summary>
        public static BlockInstance CreateFrom(InstanceObject obj)
        {
            var result = CreateFromWeak(obj);
            result?.SetReferenceTarget(obj);
            return result;
        }

        /// <summary>
        /// The box comes from GetBoundingBox(false) on the object's geometry, so _isBboxAccurate
        /// stays false until EnsureAccurateBoundingbox runs.
        /// </summary>
        public static BlockInstance CreateFromWeak(InstanceObject obj, bool tryGetPreview = false)
        {
            var definitionInDoc = BlockDefinitionInDoc.GetInDocumentDefinition(obj.InstanceDefinition.Id);
            if (definitionInDoc == null)
            {
                return null;
            }

            var result = new BlockInstance
            {
                _builtInBbox = obj.Geometry.GetBoundingBox(false),
                Definition = definitionInDoc,
                Xform = obj.InstanceXform
            };

            return result;
        }

        /// <summary>
        /// A null argument clears both the weak reference and ReferenceId.
        /// </summary>
        private void SetReferenceTarget(InstanceObject iobj)
        {
            if (iobj == null)
            {
                _instanceObj = null;
                ReferenceId = null;
                return;
            }

            _instanceObj = new WeakReference<InstanceObject>(iobj);
            ReferenceId = iobj.Id;
        }

        #endregion

        #region Performance Monitoring Helper (Disabled/No-op)


        private static void AddTimingMs(long t) { }



        #endregion

        #region Geometry Generation

        /// <summary>
        /// Prefers the referenced object's merged render meshes, then falls back to the
        /// definition's preview mesh placed by Xform.
        /// </summary>
        public Mesh GetPreviewMesh()
        {
            if (TryGetInstanceObject(out var iobj))
            {
                var meshes = iobj.GetMeshes(MeshType.Render);

                if (meshes != null && meshes.Length > 0)
                {
                    return Conversion.MergeMeshes(meshes);
                }
            }

            // Identity is tested first so the cheapest copy is chosen; a translation that is not
            // identity takes the middle branch.
            bool isTranslation = _xform.IsTranslation(out bool isIdentity);

            // Fast path: shallow copy is enough
            if (isIdentity)
            {
                // No geometry change is needed, so a shallow duplicate avoids copying mesh data.
                return Definition.GetPreviewMesh()?.DuplicateShallow() as Mesh;
            }
            else if (isTranslation)
            {
                // A deep copy is required because Translate modifies the mesh, and the
                // definition's mesh must stay unchanged.
                var mesh = Definition.GetPreviewMesh()?.DuplicateMesh();
                // We move it
                mesh?.Translate(_xform.ToTranslationVector());
                return mesh;
            }
            else
            {
                // General transform
                var mesh = Definition.GetPreviewMesh()?.DuplicateMesh();
                // Any remaining transform, such as a rotation or scale, is applied as a full
                // matrix.
                mesh?.Transform(Xform);
                return mesh;
            }
        }

        #endregion



        /// <summary>
        /// MemberwiseClone copies Xform, Definition, the cached box and the accuracy flag, but it
        /// would also share the WeakReference object. SetReferenceTarget gives the copy its own
        /// WeakReference, so SetTarget(null) in one instance's TransformWithXformInfo cannot sever
        /// the other's link.
        /// </summary>
        public BlockInstance Duplicate()
        {
            var ret = (BlockInstance)MemberwiseClone();

            if (TryGetInstanceObject(out var iobj))
            {
                // Keep the reference to the same InstanceObject
                ret.SetReferenceTarget(iobj);
            }
            else
            {
                // Also clears the copied ReferenceId, so a dead link never leaves a stale id
                // behind.
                ret.SetReferenceTarget(null);
            }

            return ret;
        }

        /// <summary>
        /// isTranslation must describe xform; Transform computes it once and passes it in. A
        /// translated axis-aligned box is still exact, so the cache is moved. Other transforms
        /// would only give a loose box, so the cache is dropped.
        /// </summary>
        internal void TransformWithXformInfo(TransX xform, bool isTranslation)
        {
            Xform = Xform.CombineTransform(xform);

            // Invalidate instance object when transformed
            _instanceObj?.SetTarget(null);
            // The geometry no longer matches the document object, so the preview and bounding box
            // code must stop using it.
            _instanceObj = null;
            ReferenceId = null;

            if (isTranslation)
            {
                if (_builtInBbox != null)
                {
                    _builtInBbox = xform.TransformBoundingBox(_builtInBbox.Value);
                }
            }
            else
            {
                _isBboxAccurate = false;
                _builtInBbox = null;
            }
        }

        /// <summary>
        /// An identity transform returns early, so the document reference and the cached box are
        /// kept.
        /// </summary>
        public void Transform(TransX xform)
        {
            var isTranslation = xform.IsTranslation(out var isIdentity);
            if (isIdentity) return;
            TransformWithXformInfo(xform, isTranslation);
        }

        /// <summary>
        /// The lazily filled box is the definition box transformed corner by corner, which can be
        /// loose. For example, a 0..1 square rotated 45° about the origin yields x from about
        /// -0.707 to 0.707, wider than the true shape.
        /// </summary>
        public BoundingBox GetBoundingBox()
        {
            if (_builtInBbox == null)
            {
                var bbox = GetBoundingBoxIdentity();
                _builtInBbox = bbox;
                return bbox;
            }

            return _builtInBbox.Value;
        }

        /// <summary>
        /// Neither reads nor updates the cache; it combines Xform with additional and transforms
        /// the definition's box.
        /// </summary>
        public BoundingBox GetBoundingBox(TransX additional)
        {
            var defBbox = Definition.BoundingBox;
            var xform = Xform.CombineTransform(additional);
            return xform.TransformBoundingBox(defBbox);
        }

        private BoundingBox GetBoundingBoxIdentity()
        {
            var defBbox = Definition.BoundingBox;
            return Xform.TransformBoundingBox(defBbox);
        }

        #region IBlockContent
        /// <summary>
        /// Uses the same identity, translation and general split as GetPreviewMesh to place the
        /// definition's preview content.
        /// </summary>
        private PreviewContent GetTranslatedPreviewContentBase()
        {
            var result = Definition.GetPreviewContentObject();

            var isTranslation = _xform.IsTranslation(out var isIdentity);
            if (!isIdentity)
            {
                if (isTranslation)
                {
                    result.Translate(_xform.ToTranslationVector());
                }
                else
                {
                    result.Transform(Xform);
                }
            }

            return result;
        }

        public PreviewContent GetPreviewContentObject()
        {
            var res = GetTranslatedPreviewContentBase();
            var mesh = GetPreviewMesh();
            // Replaces the combined mesh with GetPreviewMesh, which can use the referenced
            // object's render meshes.
            res.CombinedMesh = mesh;
            return res;
        }


        /// <summary>
        /// Each inside geometry is duplicated before Transform so the definition's own geometry is
        /// never modified. Recursive mode flattens nested blocks into plain geometry; otherwise
        /// each nested block is returned as a duplicated, transformed instance.
        /// </summary>
        public IEnumerable<RhinoGeometryGoo> GetGeometricGoos(bool recursive = false)
        {
            foreach (var inBlockGeometry in Definition.GetInsideGeometry())
            {
                var goo = inBlockGeometry.Geometry.Duplicate();
                goo.Transform(Xform);
                yield return new RhinoGeometryGoo
                {
                    GeometricGoo = Conversion.ToGoo(goo),
                    InDefinitionGuid = inBlockGeometry.InDefinitionGuid,
                    Attributes = inBlockGeometry.Attributes,
                };
            }
            if (recursive)
            {
                foreach (var nestedBlock in Definition.GetNestedBlocks())
                {
                    // Passes this instance's Xform down, so each level applies its own transform
                    // combined with its parents'.
                    foreach (var goo in nestedBlock.NestedBlock.GetGoosInternalL2(Xform))
                    {
                        yield return goo;
                    }
                }
            }
            else
            {
                foreach (var nestedBlock in Definition.GetNestedBlocks())
                {
                    var inst = nestedBlock.NestedBlock.Duplicate();
                    inst.Transform(Xform);
                    yield return new RhinoGeometryGoo
                    {
                        GeometricGoo = Conversion.ToGoo(inst),
                        InDefinitionGuid = nestedBlock.InDefinitionGuid,
                        Attributes = nestedBlock.Attributes,
                    };
                }
            }
        }

        /// <summary>
        /// Combines this level's Xform with the accumulated parent transform and hands the result
        /// to the next level, so arbitrarily deep nesting places geometry in the top-level space.
        /// </summary>
        private IEnumerable<RhinoGeometryGoo> GetGoosInternalL2(TransX additional)
        {
            var xform = Xform.CombineTransform(additional);
            foreach (var inBlockGeometry in Definition.GetInsideGeometry())
            {
                var goo = inBlockGeometry.Geometry.Duplicate();
                goo.Transform(xform);
                yield return new RhinoGeometryGoo
                {
                    GeometricGoo = Conversion.ToGoo(goo),
                    InDefinitionGuid = inBlockGeometry.InDefinitionGuid,
                    Attributes = inBlockGeometry.Attributes,
                };
            }
            foreach (var nestedBlock in Definition.GetNestedBlocks())
            {
                foreach (var goo in nestedBlock.NestedBlock.GetGoosInternalL2(xform))
                {
                    yield return goo;
                }
            }
        }

        /// <summary>
        /// Geometry is skipped only when filterGeo returns Ignore. In non-recursive mode, any
        /// non-Ignore block result, DigInto included, yields the nested block as one instance.
        /// </summary>
        public IEnumerable<RhinoGeometryGoo> FilterGetGeometricGoos(bool recursive, Func<GeometryBase, FilterResult> filterGeo, Func<BlockInstance, FilterResult> filterBlk)
        {
            foreach (var inBlockGeometry in Definition.GetInsideGeometry())
            {
                if (filterGeo(inBlockGeometry.Geometry) == FilterResult.Ignore) continue;

                var goo = inBlockGeometry.Geometry.Duplicate();
                goo.Transform(Xform);
                yield return new RhinoGeometryGoo
                {
                    GeometricGoo = Conversion.ToGoo(goo),
                    InDefinitionGuid = inBlockGeometry.InDefinitionGuid,
                    Attributes = inBlockGeometry.Attributes,
                };
            }
            if (recursive)
            {
                foreach (var nestedBlock in Definition.GetNestedBlocks())
                {
                    var filtered = filterBlk(nestedBlock.NestedBlock);
                    if (filtered == FilterResult.Ignore) continue;
                    // At the top level only DigInto descends into a nested block. Any other
                    // non-Ignore result keeps the block as a single placed instance.
                    if (filtered == FilterResult.DigInto)
                    {
                        foreach (var goo in nestedBlock.NestedBlock.FilterGetGoosInternalL2(Xform, filterGeo, filterBlk))
                        {
                            yield return goo;
                        }
                        continue;
                    }

                    var inst = nestedBlock.NestedBlock.Duplicate();
                    inst.Transform(Xform);
                    yield return new RhinoGeometryGoo
                    {
                        GeometricGoo = Conversion.ToGoo(inst),
                        InDefinitionGuid = nestedBlock.InDefinitionGuid,
                        Attributes = nestedBlock.Attributes,
                    };
                }
            }
            else
            {
                foreach (var nestedBlock in Definition.GetNestedBlocks())
                {
                    var filtered = filterBlk(nestedBlock.NestedBlock);
                    if (filtered == FilterResult.Ignore) continue;

                    var inst = nestedBlock.NestedBlock.Duplicate();
                    inst.Transform(Xform);
                    yield return new RhinoGeometryGoo
                    {
                        GeometricGoo = Conversion.ToGoo(inst),
                        InDefinitionGuid = nestedBlock.InDefinitionGuid,
                        Attributes = nestedBlock.Attributes,
                    };
                }
            }
        }

        /// <summary>
        /// Applies both filters at every depth, using the accumulated transform for the geometry
        /// and instances it returns.
        /// </summary>
        private IEnumerable<RhinoGeometryGoo> FilterGetGoosInternalL2(TransX additional, Func<GeometryBase, FilterResult> filterGeo, Func<BlockInstance, FilterResult> filterBlk)
        {
            var xform = Xform.CombineTransform(additional);
            foreach (var inBlockGeometry in Definition.GetInsideGeometry())
            {
                if (filterGeo(inBlockGeometry.Geometry) == FilterResult.Ignore) continue;

                var goo = inBlockGeometry.Geometry.Duplicate();
                goo.Transform(xform);
                yield return new RhinoGeometryGoo
                {
                    GeometricGoo = Conversion.ToGoo(goo),
                    InDefinitionGuid = inBlockGeometry.InDefinitionGuid,
                    Attributes = inBlockGeometry.Attributes,
                };
            }
            foreach (var nestedBlock in Definition.GetNestedBlocks())
            {
                var filtered = filterBlk(nestedBlock.NestedBlock);
                if (filtered == FilterResult.Ignore) continue;
                // At nested levels only Keep returns the block as an instance. Every other
                // non-Ignore result, including DigInto, descends further.
                if (filtered == FilterResult.Keep)
                {
                    var inst = nestedBlock.NestedBlock.Duplicate();
                    inst.Transform(xform);
                    yield return new RhinoGeometryGoo
                    {
                        GeometricGoo = Conversion.ToGoo(inst),
                        InDefinitionGuid = nestedBlock.InDefinitionGuid,
                        Attributes = nestedBlock.Attributes,
                    };
                    continue;
                }

                foreach (var goo in nestedBlock.NestedBlock.FilterGetGoosInternalL2(xform, filterGeo, filterBlk))
                {
                    yield return goo;
                }
            }
        }
        #endregion


        /// <summary>
        /// Does nothing once the flag is set; a later non-translation transform resets it. With a
        /// live reference, the document geometry's accurate box is used directly.
        /// </summary>
        public void EnsureAccurateBoundingbox()
        {
            if (_isBboxAccurate) return;

            if (TryGetInstanceObject(out var iobj))
            {
                _builtInBbox = iobj.Geometry.GetBoundingBox(true);
                _isBboxAccurate = true;
            }
            else
            {
                // No document reference: compute from inside geometry under current transform
                _builtInBbox = ComputeAccurateBbox();
                _isBboxAccurate = true;
            }
        }

        /// <summary>
        /// Starts Unset, so the first union takes the first box; with no geometry and no nested
        /// blocks the result stays Unset.
        /// </summary>
        private BoundingBox ComputeAccurateBbox()
        {
            var bbox = BoundingBox.Unset;

            // Direct geometry
            foreach (var inBlockGeometry in Definition.GetInsideGeometry())
            {
                var geos = inBlockGeometry.Geometry;
                // Bounding the geometry under the transform gives a tighter box than transforming
                // the definition box.
                bbox.Union(geos.GetBoundingBox(_xform));
            }

            // Nested blocks (apply recursively by duplicating and transforming)
            foreach (var nestedBlock in Definition.GetNestedBlocks())
            {
                // Duplicated so that Transform does not modify the instance stored in the
                // definition; recursion follows the nesting depth through
                // EnsureAccurateBoundingbox.
                var nested = nestedBlock.NestedBlock.Duplicate();
                // Apply this instance's transform to nested instance
                nested.Transform(_xform);
                // Ensure nested accurate, then fetch its bbox
                nested.EnsureAccurateBoundingbox();
                bbox.Union(nested.GetBoundingBox());
            }

            return bbox;
        }

    }


}
