/*
 * Wraps a block instance as Grasshopper geometry with viewport preview, transforms, baking and
 * persistence. A bounding box is cached in _clippingBox and preview geometry in _previewContents,
 * both built lazily on first use. Identity and pure translation carry these caches across, while
 * other transforms drop them. Accurate boxes are opt-in: EnsureAccurateBoundingBox switches
 * GetBoundingBox onto the slower path that measures the contained objects. Baking resolves the
 * definition's index in the target before adding an instance object, and serialisation stores only
 * a referenced object's GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Pancake.Attributes;
using Pancake.Block;
using Pancake.Helper;
using Pancake.Interfaces;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Pancake.GH.Attribute;
using Pancake.Utility;
using RhinoExtensions = Pancake.Utility.Extensions;
using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;

namespace Pancake.GH.Params
{
	public sealed class BlockInstanceGoo : GH_GeometricGoo<BlockInstance>, IGH_PreviewData,
		IGH_PreviewMeshData, IGH_BakeAwareData, IMayContainLazyObject, IBakableWithContext, IMayContainObjAttr
	{
		/// <summary>
		/// When true, GetBoundingBox(xform) measures the contained objects instead of asking the
		/// instance for its box. EnsureAccurateBoundingBox sets it, and a non-translation Transform
		/// clears it on the copy.
		/// </summary>
		public bool AccurateBboxOnGetBoundingBox { get; set; } = false;

		public override BoundingBox Boundingbox => ClippingBox;
		public override string TypeName => "Block Instance";

		public override string TypeDescription => "Geometry of a block definition";


		/// <summary>
		/// Box of the current instance, computed once and cached. Boundingbox and the preview
		/// culling checks both read it.
		/// </summary>
		public BoundingBox ClippingBox
		{
			get
			{
				if (_clippingBox.HasValue) return _clippingBox.Value;

				var bb = Value.GetBoundingBox();
				_clippingBox = bb;
				return bb;
			}
		}

		public bool DisablePreview { get; set; } = false;

		private void EnsurePreviewContentObject()
		{
			if (_previewContents != null || DisablePreview) return;

			_previewContents = Value.GetPreviewContentObject();
		}

		public void EnsureAccurateBoundingBox()
		{
			// Runs at most once per goo. A copy made by a non-translation Transform starts with
			// the flag cleared again.
			if (HasAccurateBoundingbox) return;

			AccurateBboxOnGetBoundingBox = true;
			Value.EnsureAccurateBoundingbox();
			// The cached box is replaced, so later culling uses the accurate extent.
			_clippingBox = Value.GetBoundingBox();
			HasAccurateBoundingbox = true;
		}

		public override IGH_GeometricGoo DuplicateGeometry() => Duplicate(true);

		private BlockInstanceGoo Duplicate(bool keepPreview)
		{
			// MemberwiseClone copies the cache fields and flags. The value and the preview
			// contents are then replaced by the results of their own Duplicate calls.
			var dup = (BlockInstanceGoo) MemberwiseClone();
			dup.m_value = m_value.Duplicate();
			if (keepPreview)
				dup._previewContents = _previewContents?.Duplicate();
			else
				dup._previewContents = null;

			return dup;
		}

		public override IGH_Goo Duplicate() => DuplicateGeometry();

		public override BoundingBox GetBoundingBox(Transform xform)
		{
			if (AccurateBboxOnGetBoundingBox) return CalculateAccurateBboxWithXform(xform);

			return m_value.GetBoundingBox(xform);
		}

		private BoundingBox CalculateAccurateBboxWithXform(Transform xform)
		{
			// test if we really need to calculate true bbox of objects inside
			if (RhinoExtensions.IsTranslation(ref xform, out var isIdentity))
			{
				// For an identity or a pure translation, the accurate box of the untransformed
				// instance is enough. Translating an axis-aligned box keeps it exact, so only the
				// box is moved.
				Value.EnsureAccurateBoundingbox();
				var bb = Value.GetBoundingBox();
				return isIdentity ? bb : xform.TransformBoundingBox(bb);
			}
			
			// Any other transform can change the extent unevenly, so a clone is transformed and
			// then measured.
			var clone = Value.Duplicate();
			// the xform is applied to the clone, which then calculates its true bbox.
			clone.TransformWithXformInfo(xform, false);
			clone.EnsureAccurateBoundingbox();
			return clone.GetBoundingBox();
		}

		public override IGH_GeometricGoo Morph(SpaceMorph xmorph) =>
			throw new NotSupportedException("Block instances cannot be morphed.");

		public override string ToString()
		{
			var defName = Value.Definition.Name ?? "<unknown>";
			return Value.ReferenceId == null
				? "Block instance of " + defName
				: "Referenced block instance of " + defName;
		}

		public override IGH_GeometricGoo Transform(Transform xform)
		{
			var isTranslation = RhinoExtensions.IsTranslation(ref xform, out var isIdentity);
			if (isIdentity) return this;
			if (isTranslation)
			{
				// A pure translation keeps every cache: the cached box and the preview geometry
				// are moved by the same vector instead of being rebuilt.
				var v = RhinoExtensions.ToTranslationVector(ref xform);
				var dup = Duplicate(true);
				dup.m_value.TransformWithXformInfo(xform, true);
				if (dup._clippingBox.HasValue) dup._clippingBox = xform.TransformBoundingBox(dup._clippingBox.Value);
				dup._previewContents?.Translate(v);
				return dup;
			}
			else
			{
				var dup = Duplicate(true);
				dup.m_value.TransformWithXformInfo(xform, false);
				// A general transform invalidates the box and the accuracy state, so both are
				// recomputed on demand. The preview geometry is still transformed in place.
				dup.HasAccurateBoundingbox = false;
				dup.AccurateBboxOnGetBoundingBox = false;
				dup._clippingBox = null;
				dup._previewContents?.Transform(xform);
				return dup;
			}
		}

		public override bool CastFrom(object source)
		{
			// in case source is from BlockDef
			if (source is BlockDefinitionGoo defGoo)
			{
				// A definition becomes an instance placed with the identity transform, at the
				// definition's own coordinates.
				m_value = BlockInstance.CreateFrom(defGoo.Value, Rhino.Geometry.Transform.Identity);
				return true;
			}

			if (source is BlockInstance inst)
			{
				m_value = inst;
				return true;
			}

			// in case source is just a guid
			if (GooHelper.TryGetGuid(source, out var guid))
			{
				// A GUID extracted from the source is resolved to an instance, and a failed lookup
				// rejects the cast.
				var created = BlockInstance.CreateFrom(guid);
				if (created is null) return false;
				m_value = created;
				return true;
			}

			if (source is IGH_Goo geoGoo && geoGoo.CastTo<InstanceReferenceGeometry>(out var igeo) && igeo != null &&
			    igeo.IsValid)
			{
				// Native instance geometry gets a new definition built from its parent definition
				// id and keeps its own transform.
				var def = BlockDefinitionInDoc.CreateNewFrom(igeo.ParentIdefId);
				if (def is null) return false;
				m_value = BlockInstance.CreateFrom(def, igeo.Xform);
				return true;
			}

			return base.CastFrom(source);
		}

		public override void ClearCaches()
		{
			base.ClearCaches();

			ClearPreviewMeshCache();
		}

		private void ClearPreviewMeshCache()
		{
			_previewContents?.Clear();
			_previewContents = null;
		}

		public void DrawViewportWires(GH_PreviewWireArgs args)
		{
			// Any exception while building or drawing the preview is swallowed, so this item
			// simply draws nothing for that pass.
			try
			{
				EnsurePreviewContentObject();

				var hasLine = _previewContents?.Lines != null;
				var hasCurve = _previewContents?.Curves != null;
				var hasPoint = _previewContents?.Points != null;
				
				if (!(hasCurve || hasPoint || hasLine)) return;

				var box = ClippingBox;
				if (box.IsValid == false) return;
				// Culling uses the cached box, so drawing is skipped when that box is invalid or
				// outside the view.
				if (!args.Pipeline.IsVisible(ClippingBox)) return;

				if (hasCurve)
				{
#pragma warning disable 8602					
					foreach (var curve in _previewContents.Curves)
						args.Pipeline.DrawCurve(curve, args.Color, args.Thickness);
#pragma warning restore 8602
				}

				if (hasLine)
				{
#pragma warning disable 8602
					foreach (var line in _previewContents.Lines)
						args.Pipeline.DrawLine(line, args.Color, args.Thickness);
#pragma warning restore 8602
				}

				if (hasPoint)
				{
					var style = CentralSettings.PreviewPointStyle;
					var scale = style == (PointStyle) 4 ? 3 : 5;
#pragma warning disable 8602
					foreach (var point in _previewContents.Points)
						args.Pipeline.DrawPoint(point, style, scale, args.Color);
#pragma warning restore 8602
				}
			}
			catch (Exception)
			{
			}
		}

		public void DrawViewportMeshes(GH_PreviewMeshArgs args)
		{
			try
			{
				// Shaded meshes are drawn only by pipelines that support shading, and a disposed
				// mesh is skipped.
				if (!args.Pipeline.SupportsShading) return;
				EnsurePreviewContentObject();
#pragma warning disable 8602				
				var mesh = _previewContents?.CombinedMesh;
#pragma warning restore 8602
				if (mesh is null) return;
				if (mesh.Disposed) return;
				if (ClippingBox.IsValid == false) return;
				if (!args.Pipeline.IsVisible(ClippingBox)) return;

				args.Pipeline.DrawMeshShaded(mesh, args.Material);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Yields the combined preview mesh only if it is already built, otherwise an empty array.
		/// This property never builds the preview itself.
		/// </summary>
		public Mesh[] GetPreviewMeshes() => _previewContents?.CombinedMesh is not null
			? new[] { _previewContents?.CombinedMesh }
			: Array.Empty<Mesh>();

		public void DestroyPreviewMeshes()
		{
			ClearPreviewMeshCache();
		}
		
		public bool BakeGeometry(Rhino.RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
		{
			// The temporary bake context lives until the method returns, so it covers both the
			// definition lookup and the object insert.
			using var onBake = new GeneralBakeTemporaryContext(doc);
			// A negative index means the definition couldn't be placed in the document, so baking
			// fails with an empty GUID.
			var documentIndex = Value.Definition.GetInDocIndexForGeneralBaking(doc);
			if (documentIndex < 0)
			{
				obj_guid = default;
				return false;
			}
			
			obj_guid = doc.Objects.AddInstanceObject(documentIndex, Value.Xform, att ?? doc.CreateDefaultAttributes());
			return obj_guid != Guid.Empty;
		}

		public bool BakeGeometry(IExportContext context, ObjectAttributes att, out Guid obj_guid)
		{
			var theDef = Value.Definition;
			// The definition must first get a reference index for this export target. Only then is
			// InDocumentIndex read, with null treated as -1.
			if (!theDef.EnsureReferenceIndex(context))
			{
				obj_guid = default;
				return false;
			}

			var inDocIndex = theDef.InDocumentIndex ?? -1;
			if (inDocIndex < 0)
			{
				obj_guid = default;
				return false;
			}
			// A file receives the instance with blank attributes by default, while a document uses
			// its own default attributes. Any context type other than these three fails.
			if (context.Type == ExportContextType.RhinoDocToFile3dm)
			{
				obj_guid = context.ActiveFile3dm.Objects.AddInstanceObject(inDocIndex, Value.Xform, att ?? new ObjectAttributes());
				return obj_guid != Guid.Empty;
			}

			if (context.Type == ExportContextType.ActiveRhinoDoc || context.Type == ExportContextType.RhinoDocToRhinoDoc)
			{
				var exportDoc = context.Type == ExportContextType.ActiveRhinoDoc
					? context.ActiveRhinoDoc
					: context.TargetRhinoDoc;
				obj_guid = exportDoc.Objects.AddInstanceObject(inDocIndex, Value.Xform, att ?? exportDoc.CreateDefaultAttributes());
				return obj_guid != Guid.Empty;
			}

			obj_guid = default;
			return false;
		}

		public ILazyAttribute? GetLazyAttributeIfAvailable()
		{
			// Only virtual definitions carry lazy attributes. Any other definition, or a missing
			// value, returns null.
			return Value?.Definition is BlockDefinitionVirtual blkVirtual ? blkVirtual : null;
		}

		private const string StorageRefId = "InstanceObjectId";

		public override bool Read(GH_IO.Serialization.GH_IReader reader)
		{
			var guid = default(Guid);
			// Read needs the GUID that Write stores only when ReferenceId is set. It fails if the
			// key is absent or the GUID can't be resolved.
			if (!reader.TryGetGuid(StorageRefId, ref guid)) return false;

			var created = BlockInstance.CreateFrom(guid);
			if (created is null) return false;
			Value = created;
			return true;
		}

		public override bool Write(GH_IO.Serialization.GH_IWriter writer)
		{
			if (Value.ReferenceId != null)
			{
				writer.SetGuid(StorageRefId, Value.ReferenceId.Value);
			}

			return true;
		}

		public IEnumerable<GhObjAttr>? GetNestedObjectAttributes()
		{
			if (Value.Definition is BlockDefinitionVirtual blkVirtual)
			{
				// Geometry attributes come first, followed by nested block attributes. A
				// non-virtual definition returns null.
				return blkVirtual.GeometryAttributes.Concat(blkVirtual.NestedBlockAttributes);
			}
			
			return null;
		}

		public const bool ClearPreviewContentsAfterXform = false;

		private PreviewContent? _previewContents = null;
		private bool HasAccurateBoundingbox = false;
		private BoundingBox? _clippingBox = null;
	}
}
