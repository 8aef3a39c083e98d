/*
 * Converts between Pancake block objects and Grasshopper goo, writes block content listings to
 * component outputs, and turns geometric goo into meshes for preview. ApplyToOutput splits
 * RhinoGeometryGoo records into up to three parallel output lists. CreateMesh chooses a meshing
 * route by goo type, and MergeMeshes joins the partial meshes that Brep meshing returns.
 * GlobalOptions holds process-wide drawing flags.
 */
using System.Xml.Linq;

namespace Pancake.Block
{
    public static class Conversion
    {
        /// <summary>
        /// Unwraps instance or definition goo to its value. Any other object, including null, gives
        /// null.
        /// </summary>
        public static IBlockContent ToBlockContent(object goo)
        {
            if (goo is GH.Params.BlockInstanceGoo blkInstGoo)
            {
                return blkInstGoo.Value;
            }
            if (goo is GH.Params.BlockDefinitionGoo blkDefGoo)
            {
                return blkDefGoo.Value;
            }
            return null;
        }
        public static Grasshopper.Kernel.Types.IGH_GeometricGoo ToGoo(BlockInstance blkInst)
        {
            var res = new GH.Params.BlockInstanceGoo();
            res.Value = blkInst;
            return res;
        }

        public static Grasshopper.Kernel.Types.IGH_GeometricGoo ToGoo(Rhino.Geometry.GeometryBase geo)
            => Grasshopper.Kernel.GH_Convert.ToGeometricGoo(geo);

        public static void ApplyToOutput(this System.Collections.Generic.IEnumerable<RhinoGeometryGoo> list,
            Grasshopper.Kernel.IGH_DataAccess DA, int geoIndex, int idIndex, int attrIndex)
        {
            // -1 marks an unknown length, for example a lazy LINQ sequence. A collection of 10
            // items presizes each list to capacity 10.
            int count = -1;
            if (list is System.Collections.Generic.ICollection<RhinoGeometryGoo> col)
                count = col.Count;

            System.Collections.Generic.List<Grasshopper.Kernel.Types.IGH_GeometricGoo> goos = null;
            System.Collections.Generic.List<Grasshopper.Kernel.Types.GH_Guid> ids = null;
            System.Collections.Generic.List<object> attrs = null;
            // A negative index turns that output off: no list is built, nothing is added and
            // nothing is set. Enabled lists stay aligned, so the i-th goo, id and attribute all
            // come from the same record.
            if (geoIndex >= 0)
            {
                goos = count == -1 ? new System.Collections.Generic.List<Grasshopper.Kernel.Types.IGH_GeometricGoo>() : new System.Collections.Generic.List<Grasshopper.Kernel.Types.IGH_GeometricGoo>(count);
            }
            if (idIndex >= 0)
            {
                ids = count == -1 ? new System.Collections.Generic.List<Grasshopper.Kernel.Types.GH_Guid>() : new System.Collections.Generic.List<Grasshopper.Kernel.Types.GH_Guid>(count);
            }
            if (attrIndex >= 0)
            {
                attrs = count == -1 ? new System.Collections.Generic.List<object>() : new System.Collections.Generic.List<object>(count);
            }
            foreach (var obj in list)
            {
                if (geoIndex >= 0)
                    goos.Add(obj.GeometricGoo);
                if (idIndex >= 0)
                    ids.Add(new Grasshopper.Kernel.Types.GH_Guid(obj.InDefinitionGuid));
                if (attrIndex >= 0)
                    attrs.Add(obj.Attributes);
            }
            
            if (geoIndex >= 0)
            DA.SetDataList(geoIndex, goos);
            if (idIndex >= 0)
                DA.SetDataList(idIndex, ids);
            if (attrIndex >= 0)
                DA.SetDataList(attrIndex, attrs);
        }

        /// <summary>
        /// Extrusions are meshed through their surface and boxes with one face per side (1,1,1
        /// divisions). Breps and surfaces use default meshing parameters, and their per-face meshes
        /// are merged. Mesh goo returns its Value as is. Curve, line, arc, point, rectangle and
        /// plane goo have no surface, so they give null.
        /// </summary>
        public static Rhino.Geometry.Mesh CreateMesh(Grasshopper.Kernel.Types.IGH_GeometricGoo geoGoo)
        {
            switch (geoGoo)
            {   
                case Geometry.ExtrusionGoo gooExtrusion:
                    return Rhino.Geometry.Mesh.CreateFromSurface(gooExtrusion.Value);
                case Grasshopper.Kernel.Types.GH_Box gooBox:
                    return Rhino.Geometry.Mesh.CreateFromBox(gooBox.Value, 1, 1, 1);

                case Grasshopper.Kernel.Types.GH_Brep gooBrep:
                    return Rhino.Geometry.Mesh.CreateFromBrep(gooBrep.Value, Rhino.Geometry.MeshingParameters.Default).MergeMeshes();

                case Grasshopper.Kernel.Types.GH_Mesh gooMesh:
                    return (gooMesh.Value);

                case Grasshopper.Kernel.Types.GH_Surface gooSurface:
                    return Rhino.Geometry.Mesh.CreateFromBrep(gooSurface.Value, Rhino.Geometry.MeshingParameters.Default).MergeMeshes();

                case Grasshopper.Kernel.Types.GH_Arc            gooArc:
                case Grasshopper.Kernel.Types.GH_Line           gooLine:
                case Grasshopper.Kernel.Types.GH_Curve          gooCurve:
                case Grasshopper.Kernel.Types.GH_Point          gooPoint:
                case Grasshopper.Kernel.Types.GH_Rectangle      gooRec:
                case Grasshopper.Kernel.Types.GH_Plane          gooPlan:
                    return null;
            }
            // subD is not exposed
            if (geoGoo.GetType().Name == "GH_SubD")
            {
                Rhino.Geometry.Mesh m = null;
                if (Grasshopper.Kernel.GH_Convert.ToMesh_Secondary(geoGoo, ref m))
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// An empty list gives null, and a single mesh is returned itself without a copy. For more,
        /// the first mesh is duplicated, the rest are appended and the result is compacted, so
        /// three inputs give one new mesh made of [0], [1] and [2] while the inputs are left
        /// unchanged.
        /// </summary>
        public static Rhino.Geometry.Mesh MergeMeshes(this System.Collections.Generic.List<Rhino.Geometry.Mesh> meshes)
        {
            if (meshes.Count == 0)
                return null;
            if (meshes.Count == 1)
                return meshes[0];
            
            Rhino.Geometry.Mesh res = meshes[0].DuplicateMesh();
            for (int i = 1; i < meshes.Count; i++)
            {
                res.Append(meshes[i]);
            }
            res.Compact();
            return res;
        }

        /// <summary>
        /// Array form of the same rule, used directly on the arrays returned by
        /// Mesh.CreateFromBrep.
        /// </summary>
        public static Rhino.Geometry.Mesh MergeMeshes(this Rhino.Geometry.Mesh[] meshes)
        {
            if (meshes.Length == 0)
                return null;
            if (meshes.Length == 1)
                return meshes[0];
            
            Rhino.Geometry.Mesh res = meshes[0].DuplicateMesh();
            for (int i = 1; i < meshes.Length; i++)
            {
                res.Append(meshes[i]);
            }
            res.Compact();
            return res;
        }
    }
    /// <summary>
    /// Static flags shared by every caller in the process. None is initialised, so each starts
    /// false.
    /// </summary>
    public static class GlobalOptions
    {
        public static bool DrawMeshWireframes { get; set; }
        public static bool DrawNotMeshableObject { get; set; }
        public static bool DrawNotMeshableObjectManuallyAdjusted { get; set; }
    }
}
