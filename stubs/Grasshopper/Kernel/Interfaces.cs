// Stand-in for Grasshopper: kernel enums, event arguments and interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using GH_IO;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    [Flags]
    public enum GH_Exposure
    {
        hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 65536,
    }

    public enum GH_GetterResult { success, cancel }
    public enum GH_ObjectEventType { Layout, Sources, PersistentData, DataMapping, Enabled }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_ParamKind { unknown, floating, input, output }
    public enum GH_ProcessStep { PreProcess, Process, PostProcess }
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    public enum GH_Synchronisation { unset, syncinternal, syncreferenced }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }

    public class GH_SolutionEventArgs : EventArgs
    {
        public GH_SolutionEventArgs(GH_Document document) => Document = document;
        public GH_Document Document { get; }
        public double Duration { get; internal set; }
    }

    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(GH_Document document, IEnumerable<IGH_DocumentObject> objects)
        {
            Document = document;
            Objects = new List<IGH_DocumentObject>(objects);
        }

        public GH_Document Document { get; }
        public IList<IGH_DocumentObject> Objects { get; }
    }

    public class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(IGH_DocumentObject sender, GH_ObjectEventType type)
        {
            Sender = sender;
            Type = type;
        }

        public IGH_DocumentObject Sender { get; }
        public GH_ObjectEventType Type { get; }
    }

    public delegate void ObjectChangedEventHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e);

    public class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(RhinoViewport viewport, DisplayPipeline pipeline, Color color, int thickness)
        {
            Viewport = viewport;
            Pipeline = pipeline;
            Color = color;
            Thickness = thickness;
        }

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }

    public class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(RhinoViewport viewport, DisplayPipeline pipeline, DisplayMaterial material, MeshingParameters meshing)
        {
            Viewport = viewport;
            Pipeline = pipeline;
            Material = material;
            MeshingParameters = meshing;
        }

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
        public MeshingParameters MeshingParameters { get; }
    }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        Guid ComponentGuid { get; }
        Bitmap Icon_24x24 { get; }
        GH_Exposure Exposure { get; }
        bool Obsolete { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void IsolateObject();
        void NewInstanceGuid();
        void OnObjectChanged(GH_ObjectEventType eventType);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamKind Kind { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        int SourceCount { get; }
        IList<IGH_Param> Recipients { get; }
        GH_DataMapping DataMapping { get; set; }
        bool Reverse { get; set; }
        bool Simplify { get; set; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void ReplaceSource(IGH_Param oldSource, IGH_Param newSource);
        bool AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable list);
        void AddVolatileDataTree(IGH_Structure tree);
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public interface IGH_Attributes : GH_ISerializable
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        bool Selected { get; set; }
        bool HasInputGrip { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        void ExpireLayout();
        void PerformLayout();
    }

    public interface IGH_DocumentOwner
    {
        GH_Document OwnerDocument();
    }

    public interface IGH_PreviewArgs
    {
        RhinoViewport Viewport { get; }
        DisplayPipeline Display { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
        DisplayMaterial ShadeMaterial { get; }
        DisplayMaterial ShadeMaterial_Selected { get; }
        int DefaultCurveThickness { get; }
        MeshingParameters MeshingParameters { get; }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewData
    {
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public interface IGH_PreviewMeshData
    {
        Mesh[] GetPreviewMeshes();
        void DestroyPreviewMeshes();
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids);
        void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids);
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    /// <summary>
    /// This stub declares only index-based access. Grasshopper's IGH_DataAccess also lets a
    /// component get and set data by parameter name and reports the current Iteration.
    /// </summary>
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
    }
}
