/*
 * Defines how block content is listed. IBlockContent yields geometry wrapped as Grasshopper goo,
 * and the structs pair geometry, a nested block instance or goo with the id it has inside its
 * definition and a loosely typed attributes object.
 */
using System;
using System.Collections.Generic;

namespace Pancake.Block
{
    public enum FilterResult
    {
        Ignore,
        Keep,
        DigInto,
    }

    public interface IBlockContent
    {
        IEnumerable<RhinoGeometryGoo> GetGeometricGoos(bool recursive = false);
        /// <summary>
        /// One callback judges each geometry and the other each nested block instance, and each
        /// returns a FilterResult.
        /// </summary>
        IEnumerable<RhinoGeometryGoo> FilterGetGeometricGoos(bool recursive, Func<Rhino.Geometry.GeometryBase, FilterResult> filterGeo, Func<BlockInstance, FilterResult> filterBlk);
    }

    public struct InBlockGeometry
    {
        public Rhino.Geometry.GeometryBase Geometry;
        public Guid InDefinitionGuid;
        public object Attributes;
    }

    public struct InBlockNestedBlock
    {
        public BlockInstance NestedBlock;
        public Guid InDefinitionGuid;
        public object Attributes;
    }

    public enum PreviewMode
    {
        NoPreview,
        ShadedMesh,
        ShadedMeshWithWireframes,
    }

    public struct RhinoGeometryGoo
    {
        public Grasshopper.Kernel.Types.IGH_GeometricGoo GeometricGoo;
        public Guid InDefinitionGuid;
        public object Attributes;
    }
}
