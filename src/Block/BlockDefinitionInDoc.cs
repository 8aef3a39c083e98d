/*
 * Block definition backed by an instance definition in the active Rhino document, identified by
 * that definition's id, with its name captured at creation. Geometry, bounding box and preview
 * mesh are loaded lazily from the active document and kept until ExpireCache or Dispose releases
 * them. Preview curves, lines and points come from the definition's own geometry plus the
 * first-level nested instances, each moved by its instance transform. ApplyTo resolves the
 * definition in the export target: by id in the active document, and by name in another document
 * or a 3dm file. Static lookups go through InDocBlockInfoCache.
 */
using Grasshopper.GUI.Canvas;
using Pancake.Interfaces;
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Pancake.Block
{
    public sealed class BlockDefinitionInDoc
        : BlockDefinition, IDisposable, IEquatable<BlockDefinitionInDoc>
    {
        /// <summary>
        /// Id of the source definition in the active document. It is separate from the base
        /// _inDocGuid, which ApplyTo sets per export target.
        /// </summary>
        private Guid _inDocId;

        private BoundingBox? _bbox = null;

        private string _name = null;

        /// <summary>
        /// Lazily loaded contents. Null until CacheGeometry succeeds, and reset to null by
        /// ExpireCache.
        /// </summary>
        private CachedBlockGeometry _geometry = null;

        /// <summary>
        /// Hashing and equality use the export-target guid _inDocGuid, not _inDocId.
        /// </summary>
        public override int GetHashCode() => _inDocGuid.GetHashCode();

        public override bool Equals(object obj)
        {
            return (obj is BlockDefinitionInDoc bdef) && Equals(bdef);
        }

        public bool Equals(BlockDefinitionInDoc blkDef)
        {
            // Two objects whose ApplyTo has not yet set a guid both hold null and compare equal. A
            // null guid never equals a set one.
            var lhs = _inDocGuid; var rhs = blkDef._inDocGuid;
            if (lhs.HasValue != rhs.HasValue)
                return false;
            else if (!lhs.HasValue)
                return true;

            return lhs.Value == rhs.Value;
        }

        public Mesh PreviewMesh { get; set; }

        private BlockDefinitionInDoc() { }

        public Guid InDocumentGuid => _inDocId;

        internal static BlockDefinitionInDoc CreateNewFrom(Guid defId)
        {
            var idef = RhinoDocServer.ActiveDoc.InstanceDefinitions.FindId(defId);
            if (idef is null) return null;

            return CreateNewFrom(idef);
        }

        /// <summary>
        /// A null name becomes an empty string. The name is later used for lookups by name and as
        /// ReferenceIdentifier.
        /// </summary>
        internal static BlockDefinitionInDoc CreateNewFrom(InstanceDefinition idef)
        {
            return new BlockDefinitionInDoc
            {
                _inDocId = idef.Id,
                _name = idef.Name ?? string.Empty,
            };
        }

        public override BoundingBox BoundingBox => GetBoundingBoxHelper();

        /// <summary>
        /// Only a successfully computed box is cached. When the definition cannot be resolved,
        /// Unset is returned uncached, so later calls try again.
        /// </summary>
        private BoundingBox GetBoundingBoxHelper()
        {
            if (_bbox.HasValue)
                return _bbox.Value;

            if (_geometry == null)
            {
                CacheGeometry();
                if (_geometry == null)
                    return BoundingBox.Unset;
            }

            var newbbox = _geometry.BoundingBox;

            _bbox = newbbox;
            return newbbox;
        }

        /// <summary>
        /// Returns an empty sequence when the definition cannot be resolved, because
        /// GetGeometricGoos iterates this result directly.
        /// </summary>
        public override IEnumerable<InBlockGeometry> GetInsideGeometry()
        {
            if (!EnsureCachedGeometry())
                return Array.Empty<InBlockGeometry>();

            return _geometry.Geometry;
        }

        public override IEnumerable<InBlockNestedBlock> GetNestedBlocks()
        {
            if (!EnsureCachedGeometry())
                return Array.Empty<InBlockNestedBlock>();

            return _geometry.NestedBlocks;
        }

        private bool EnsureCachedGeometry()
        {
            if (_geometry == null)
            {
                CacheGeometry();
                if (_geometry == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Leaves _geometry null when there is no active document, or the definition is missing or
        /// deleted. That null is what EnsureCachedGeometry reports as false.
        /// </summary>
        private void CacheGeometry()
        {
            var doc = RhinoDocServer.ActiveDoc;
            if (doc == null) return;

            var idef = doc.InstanceDefinitions.Find(_inDocId, true);

            if (idef == null) { return; }
            if (idef.IsDeleted) { return; }

            _geometry = CachedBlockGeometry.CreateFrom(idef);
        }

        /// <summary>
        /// Checks the given document, not the active one, which the loaders use.
        /// </summary>
        public bool IsValidInDoc(RhinoDoc doc)
        {
            if (doc is null) return false;

            var def = doc.InstanceDefinitions.Find(_inDocId, true);
            if (def is null) { return false; }
            if (def.IsDeleted) { return false; }

            return true;
        }

        public override string Name => _name;

        /// <summary>
        /// A mesh already in PreviewMesh, including one assigned from outside, short-circuits the
        /// lookup. A null result is not stored, so it is retried on the next call.
        /// </summary>
        public override Mesh GetPreviewMesh()
        {
            if (PreviewMesh != null) return PreviewMesh;

            var doc = RhinoDocServer.ActiveDoc;
            var idef = doc?.InstanceDefinitions?.FindId(_inDocId);

            if (idef is null) return null;

            PreviewMesh = GetPreviewMeshesFromRhino(idef);
            return PreviewMesh;
        }

        private static Mesh GetPreviewMeshesFromRhino(InstanceDefinition idef)
        {
            // Render meshes of the definition's objects are collected, null meshes skipped, and
            // the rest merged into one mesh. No usable objects gives null.
            var rhObjs = RhinoObject.GetRenderMeshes(idef.GetObjects(), true, false);
            if (rhObjs is null) return null;
            if (rhObjs.Length == 0) return null;

            var meshes = new List<Mesh>(rhObjs.Length);
            foreach (var rhObj in rhObjs)
            {
                var m = rhObj.Mesh();
                if (m != null) meshes.Add(m);
            }

            return Conversion.MergeMeshes(meshes);
        }

        public override string ToString() => $"In-document Block Definition: {_name}";

        /// <summary>
        /// With disposing true, the stored name is not refreshed from the document; only the meshes,
        /// cached geometry and box are released. Afterwards the geometry is rebuilt lazily on next
        /// access.
        /// </summary>
        public void ExpireCache(bool disposing = false)
        {
            if (!disposing)
                RefreshInformation();

            PreviewMesh?.Dispose();
            PreviewMesh = null;

            _geometry?.Dispose();
            _geometry = null;
            _bbox = null;
        }

        /// <summary>
        /// Only the name is refreshed from the active document. A definition that is no longer
        /// found keeps the old name.
        /// </summary>
        private void RefreshInformation()
        {
            var doc = RhinoDocServer.ActiveDoc;
            var def = doc.InstanceDefinitions.FindId(_inDocId);

            if (def is null) return;

            _name = def.Name;
        }

        internal static void RegisterEvents(GH_Canvas canvas) => InDocBlockInfoCache.RegisterEvents(canvas);

        public static BlockDefinitionInDoc GetInDocumentDefinition(Guid defGuid)
            => InDocBlockInfoCache.GetInDocumentDefinition(defGuid);

        public static BlockDefinitionInDoc GetInDocumentDefinition(InstanceDefinition idef)
            => InDocBlockInfoCache.GetInDocumentDefinition(idef);

        internal static IEnumerable<string> CachedBlockNames => InDocBlockInfoCache.CachedBlockNames;

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Both Dispose and the finalizer call ExpireCache(true), so the name is not refreshed
        /// while meshes and geometry are released. disposedValue makes this happen at most once.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                ExpireCache(true);
                disposedValue = true;
            }
        }

        ~BlockDefinitionInDoc()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// The stored name is also the key ApplyTo uses to find the definition in another document
        /// or file.
        /// </summary>
        public override string ReferenceIdentifier => _name;

        public override bool IsReferenced => true;

        public override string TypeName => null;

        /// <summary>
        /// Returns empty content when the definition cannot be resolved. Nested instances
        /// contribute the extra preview objects of their own definitions, moved by each instance
        /// transform.
        /// </summary>
        public override PreviewContent GetPreviewContentObject()
        {
            var content = new PreviewContent();

            if (!EnsureCachedGeometry())
                return content;

            var crvList = default(List<Curve>);
            var linList = default(List<Line>);
            var ptsList = default(List<Point3d>);

            GetExtraPreviewObjects(out crvList, out linList, out ptsList);

            foreach (var nestInfo in _geometry.NestedBlocks)
            {
                var nestBlk = nestInfo.NestedBlock;
                var nc = default(List<Curve>);
                var nl = default(List<Line>);
                var np = default(List<Point3d>);

                nestBlk.Definition.GetExtraPreviewObjects(out nc, out nl, out np);

                // Curves are replaced by transformed copies, while the line and point lists are
                // transformed in place.
                nc = nc.CloneTransformed(nestBlk.Xform);
                nl.TransformDispatched(nestBlk.Xform);
                np.TransformDispatched(nestBlk.Xform);

                ListExtensions.LazyAddRange(ref crvList, nc);
                ListExtensions.LazyAddRange(ref linList, nl);
                ListExtensions.LazyAddRange(ref ptsList, np);
            }

            content.Curves = crvList.NullIfEmpty();
            content.Points = ptsList.NullIfEmpty();
            content.Lines = linList.NullIfEmpty();

            return content;
        }

        /// <summary>
        /// All three outputs start null and stay null when nothing matches. Only this definition's
        /// direct geometry is scanned; nested blocks are handled by GetPreviewContentObject.
        /// </summary>
        public override void GetExtraPreviewObjects
            (out List<Curve> listOfCrvs, out List<Line> listOfLines,
             out List<Point3d> listOfPts)
        {
            listOfCrvs = null;
            listOfLines = null;
            listOfPts = null;

            if (!EnsureCachedGeometry())
                return;

            foreach (var geom in _geometry.Geometry)
            {
                switch (geom.Geometry)
                {
                    // Case order matters: LineCurve is a Curve, so checking it before Curve sends
                    // straight segments to the line list. Geometry that is not a point or curve is
                    // skipped.
                    case Rhino.Geometry.Point point:
                        ListExtensions.LazyAdd(ref listOfPts, point.Location);
                        break;

                    case LineCurve line:
                        ListExtensions.LazyAdd(ref listOfLines, line.Line);
                        break;

                    case Curve curve:
                        ListExtensions.LazyAdd(ref listOfCrvs, (Curve)curve.DuplicateShallow());
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Baking reuses the existing definition found by id instead of building a new one.
        /// </summary>
        protected override InstanceDefinition ConstructForGeneralBaking(RhinoDoc doc)
        {
            return doc.InstanceDefinitions.Find(_inDocId, true);
        }

        /// <summary>
        /// Sets only the index. _inDocGuid keeps whatever value it had.
        /// </summary>
        internal void SetIndexInExternalDocument(int index) => _inDocIndex = index;

        /// <summary>
        /// An index is stored only when it is 0 or more. Example: the target has no definition with
        /// this name, so index stays null, GetValueOrDefault(-1) is -1, and _inDocIndex stays null;
        /// EnsureReferenceIndex then returns false. In the active-document case the guid is set
        /// even when the lookup fails.
        /// </summary>
        public override void ApplyTo(IExportContext context)
        {
            // In the active document the definition itself is used, by its id.
            int? index = null;
            switch (context.Type)
            {
                case Helper.ExportContextType.ActiveRhinoDoc:
                    _inDocGuid = InDocumentGuid;
                    index = context.ActiveRhinoDoc.InstanceDefinitions.Find(_inDocId, true)?.Index;
                    break;

                case Helper.ExportContextType.RhinoDocToRhinoDoc:
                    var idef = context.TargetRhinoDoc.InstanceDefinitions.Find(_name);
                    index = idef?.Index;
                    if (idef != null) _inDocGuid = idef.Id;
                    break;

                case Helper.ExportContextType.RhinoDocToFile3dm:
                    var def = context.ActiveFile3dm.AllInstanceDefinitions.FindName(_name);
                    index = def?.Index;
                    if (def != null) _inDocGuid = def.Id;
                    break;

                default:
                    break;
            }

            if (index.GetValueOrDefault(-1) >= 0)
                _inDocIndex = index;
        }

        /// <summary>
        /// Throws on an empty name, a missing UI document, or an unknown name. A found definition
        /// is returned through the shared cache rather than as a new object.
        /// </summary>
        public static BlockDefinitionInDoc FromCurrentUiDoc(string blockDefName)
        {
            if (string.IsNullOrEmpty(blockDefName))
                throw new ArgumentNullException(nameof(blockDefName), "Invalid block name.");

            var uiDoc = RhinoDocServer.ActiveUiDoc;
            if (uiDoc is null)
                throw new InvalidOperationException("Rhino document unavailable.");

            var idef = uiDoc.InstanceDefinitions.Find(blockDefName);

            if (idef is null)
                throw new ArgumentException($"{blockDefName} not found.");

            return GetInDocumentDefinition(idef);
        }
    }
}
