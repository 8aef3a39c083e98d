// Stand-in for Grasshopper: the special objects (groups, scribbles, panels, sliders, buttons, clusters and their hooks).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    internal static class FontIO
    {
        public static void Write(GH_IWriter writer, string name, Font font)
        {
            if (font == null) return;
            writer.SetString(name + "Family", font.FontFamily.Name);
            writer.SetSingle(name + "Size", font.Size);
            writer.SetInt32(name + "Style", (int) font.Style);
        }

        public static Font Read(GH_IReader reader, string name, Font fallback)
        {
            if (!reader.ItemExists(name + "Family")) return fallback;
            return new Font(reader.GetString(name + "Family"), reader.GetSingle(name + "Size"), (FontStyle) reader.GetInt32(name + "Style"));
        }
    }

    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }

        public override Guid ComponentGuid => new Guid("c552a431-af5b-46a9-a8a4-0fcbc27ef596");
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

        public void AddObject(Guid id)
        {
            if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id);
        }

        /// <summary>The grouped objects that are still in the document.</summary>
        public List<IGH_DocumentObject> Objects()
        {
            var doc = OnPingDocument();
            return doc == null ? new List<IGH_DocumentObject>() : ObjectIDs.Select(id => doc.FindObject(id, true)).Where(o => o != null).ToList();
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDrawingColor("Colour", Colour);
            writer.SetInt32("ID_Count", ObjectIDs.Count);
            for (int i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ID", i, ObjectIDs[i]);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Colour")) Colour = reader.GetDrawingColor("Colour");
            ObjectIDs.Clear();
            int count = 0;
            reader.TryGetInt32("ID_Count", ref count);
            for (int i = 0; i < count; i++) ObjectIDs.Add(reader.GetGuid("ID", i));
            return base.Read(reader);
        }
    }

    public class GH_Scribble : GH_DocumentObject
    {
        public GH_Scribble() : base("Scribble", "Scribble", "A quick note", "Params", "Util") { }

        public override Guid ComponentGuid => new Guid("7f5c6c55-f846-4a08-9c9a-cfdc285cc6fe");
        public string Text { get; set; } = "Double click to edit";
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 20f);

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("Text", Text);
            FontIO.Write(writer, "Font", Font);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            string text = null;
            if (reader.TryGetString("Text", ref text)) Text = text;
            Font = FontIO.Read(reader, "Font", Font);
            return base.Read(reader);
        }
    }

    public class GH_PanelProperties
    {
        private static readonly float[] FontSteps = { 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72 };

        public Font Font { get; set; } = GH_FontServer.NewFont(GH_FontServer.Console, GH_FontServer.Console.Size);
        public bool Multiline { get; set; } = true;

        public void IncreaseFont()
        {
            var size = FontSteps.FirstOrDefault(s => s > Font.SizeInPoints + 0.01f);
            Font = GH_FontServer.NewFont(Font, size == 0 ? FontSteps[FontSteps.Length - 1] : size);
        }

        public void DecreaseFont()
        {
            var size = FontSteps.LastOrDefault(s => s < Font.SizeInPoints - 0.01f);
            Font = GH_FontServer.NewFont(Font, size == 0 ? FontSteps[0] : size);
        }
    }

    /// <summary>Shows the data it receives; without sources it outputs its own text.</summary>
    public class GH_Panel : GH_Param<IGH_Goo>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("59e0b89a-e487-49f8-bab8-b5bab16be14c");
        public GH_PanelProperties Properties { get; } = new GH_PanelProperties();
        public string UserText { get; set; } = string.Empty;

        protected override void CollectVolatileData_Custom()
        {
            if (string.IsNullOrEmpty(UserText)) return;
            var lines = Properties.Multiline ? new[] { UserText } : UserText.Replace("\r\n", "\n").Split('\n');
            foreach (var line in lines) m_data.Append(new GH_String(line), new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("UserText", UserText);
            writer.SetBoolean("Multiline", Properties.Multiline);
            FontIO.Write(writer, "Font", Properties.Font);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            string text = null;
            bool multiline = true;
            if (reader.TryGetString("UserText", ref text)) UserText = text;
            if (reader.TryGetBoolean("Multiline", ref multiline)) Properties.Multiline = multiline;
            Properties.Font = FontIO.Read(reader, "Font", Properties.Font);
            return base.Read(reader);
        }
    }

    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("57da07bd-ecab-415d-9d86-af36d7073abc");
        /// <summary>
        /// The stub keeps only minimum, maximum and value. Read and the getter neither clamp the
        /// value to the range nor round it. Grasshopper's slider also has a slider type and a
        /// number of decimals that constrain its value.
        /// </summary>
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1m;
        public decimal CurrentValue { get; private set; } = 0.25m;

        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Number((double) CurrentValue), new GH_Path(0));

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("Slider", string.Join(";", Minimum, Maximum, CurrentValue));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            string text = null;
            if (reader.TryGetString("Slider", ref text))
            {
                var parts = text.Split(';').Select(decimal.Parse).ToArray();
                Minimum = parts[0];
                Maximum = parts[1];
                CurrentValue = parts[2];
            }
            return base.Read(reader);
        }
    }

    /// <summary>Outputs True while it is pressed.</summary>
    public class GH_ButtonObject : GH_Param<GH_Boolean>
    {
        public GH_ButtonObject() : base("Button", "Button", "Button object with two values", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("a8b97322-2d53-47cd-905e-b932c3ccd74e");
        public bool ButtonDown { get; set; }

        public override void CreateAttributes() => m_attributes = new GH_ButtonObjectAttributes(this);

        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Boolean(ButtonDown), new GH_Path(0));
    }

    /// <summary>m_captured tells whether the mouse holds the button (and so the canvas).</summary>
    public class GH_ButtonObjectAttributes : GH_FloatingParamAttributes
    {
        /// <summary>
        /// These attributes add no drawing or mouse handling to the floating-parameter attributes,
        /// so m_captured is never set and ButtonDown changes only when code sets it. In
        /// Grasshopper, the button attributes draw the button and press and release it with the
        /// mouse.
        /// </summary>
        private bool m_captured;

        public GH_ButtonObjectAttributes(GH_ButtonObject owner) : base(owner) { }
    }

    /// <summary>A parameter inside a cluster document that stands for one of the cluster's inputs or outputs.</summary>
    public abstract class GH_ClusterHook : GH_Param<IGH_Goo>
    {
        protected GH_ClusterHook(string name, string nickname, string description) : base(name, nickname, description, "Params", "Util") { }
    }

    public class GH_ClusterInputHook : GH_ClusterHook
    {
        private GH_Structure<IGH_Goo> _external;

        public GH_ClusterInputHook() : base("Cluster Input", "Input", "Represents a cluster input parameter") { }

        public override Guid ComponentGuid => new Guid("3a61f4a5-1b2f-4a6e-9d49-6a1e2e9b7c01");

        /// <summary>The data the cluster passes in from its input parameter.</summary>
        public void SetExternalData(GH_Structure<IGH_Goo> data)
        {
            _external = data;
            ExpireSolution(false);
        }

        protected override void CollectVolatileData_Custom()
        {
            if (_external != null) m_data.MergeStructure(_external);
        }
    }

    public class GH_ClusterOutputHook : GH_ClusterHook
    {
        public GH_ClusterOutputHook() : base("Cluster Output", "Output", "Represents a cluster output parameter") { }

        public override Guid ComponentGuid => new Guid("5c3b1e80-8d0e-4b44-a3a2-0f1d52c4b702");
    }

    /// <summary>
    /// A component that runs an inner document: each input hook gets an input parameter and each
    /// output hook an output parameter, matched by order.
    /// </summary>
    public class GH_Cluster : GH_Component, IGH_DocumentOwner
    {
        private GH_Document m_internalDocument;
        private readonly Dictionary<Guid, Guid> m_hookMap = new Dictionary<Guid, Guid>();

        public GH_Cluster() : base("Cluster", "Cluster", "Contains a cluster of Grasshopper components", "Params", "Util")
            => SetInternalDocument(new GH_Document());

        public override Guid ComponentGuid => new Guid("f31d8d7a-7536-4ac8-9c96-fde6ecda4d0a");

        /// <summary>Identifies the cluster definition; copies of one cluster share it.</summary>
        public Guid DocumentId { get; private set; }

        public GH_Synchronisation Synchronisation { get; set; } = GH_Synchronisation.syncinternal;

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        public void SetInternalDocument(GH_Document document)
        {
            if (m_internalDocument != null && !ReferenceEquals(m_internalDocument, document)) m_internalDocument.Owner = null;
            m_internalDocument = document;
            document.Owner = this;
            document.Nested = true;
            DocumentId = document.DocumentID;
            RebuildParameters();
        }

        /// <summary>Makes the parameters follow the hooks: new hooks get parameters, lost hooks lose theirs.</summary>
        private void RebuildParameters()
        {
            Sync(Params.Input, m_internalDocument.Objects.OfType<GH_ClusterInputHook>().ToList<GH_ClusterHook>(), true);
            Sync(Params.Output, m_internalDocument.Objects.OfType<GH_ClusterOutputHook>().ToList<GH_ClusterHook>(), false);
            Params.OnParametersChanged();
        }

        private void Sync(List<IGH_Param> list, List<GH_ClusterHook> hooks, bool input)
        {
            var byHook = list.Where(p => m_hookMap.ContainsKey(p.InstanceGuid)).ToDictionary(p => m_hookMap[p.InstanceGuid]);
            foreach (var param in list.Where(p => !m_hookMap.TryGetValue(p.InstanceGuid, out var hookId) || hooks.All(h => h.InstanceGuid != hookId)).ToList())
            {
                m_hookMap.Remove(param.InstanceGuid);
                if (input) Params.UnregisterInputParameter(param);
                else Params.UnregisterOutputParameter(param);
            }
            foreach (var hook in hooks)
            {
                if (byHook.ContainsKey(hook.InstanceGuid)) continue;
                var param = new Param_GenericObject { Name = hook.Name, NickName = hook.NickName, Description = hook.Description, Access = GH_ParamAccess.tree, Optional = true };
                m_hookMap[param.InstanceGuid] = hook.InstanceGuid;
                byHook[hook.InstanceGuid] = param;
                if (input) Params.RegisterInputParam(param);
                else Params.RegisterOutputParam(param);
            }
            var order = hooks.Select(h => byHook[h.InstanceGuid]).ToList();
            list.Sort((a, b) => order.IndexOf(a).CompareTo(order.IndexOf(b)));
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            for (int i = 0; i < Params.Input.Count; i++)
            {
                DA.GetDataTree(i, out GH_Structure<IGH_Goo> tree);
                if (m_internalDocument.FindObject(m_hookMap[Params.Input[i].InstanceGuid], true) is GH_ClusterInputHook hook)
                    hook.SetExternalData(tree);
            }
            m_internalDocument.NewSolution(false);
            for (int i = 0; i < Params.Output.Count; i++)
                if (m_internalDocument.FindObject(m_hookMap[Params.Output[i].InstanceGuid], true) is GH_ClusterOutputHook hook)
                    DA.SetDataTree(i, hook.VolatileData);
        }

        /// <summary>Call after the inner document changed: the parameters follow its hooks again.</summary>
        public void InternalDocumentModified() => RebuildParameters();

        public void DocumentModified(GH_Document document)
        {
            RebuildParameters();
            ExpireSolution(true);
        }

        public GH_Document OwnerDocument() => OnPingDocument();

        public override bool Write(GH_IWriter writer)
        {
            writer.SetGuid("DocumentId", DocumentId);
            m_internalDocument.Write(writer.CreateChunk("InternalDocument"));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var chunk = reader.FindChunk("InternalDocument");
            if (chunk != null)
            {
                var document = new GH_Document();
                document.Read(chunk);
                SetInternalDocument(document);
            }
            if (reader.ItemExists("DocumentId")) DocumentId = reader.GetGuid("DocumentId");
            var result = base.Read(reader);
            // Reading gives the parameters their saved ids; the hooks still pair with them by order.
            m_hookMap.Clear();
            var inputs = m_internalDocument.Objects.OfType<GH_ClusterInputHook>().ToList();
            var outputs = m_internalDocument.Objects.OfType<GH_ClusterOutputHook>().ToList();
            for (int i = 0; i < Params.Input.Count && i < inputs.Count; i++) m_hookMap[Params.Input[i].InstanceGuid] = inputs[i].InstanceGuid;
            for (int i = 0; i < Params.Output.Count && i < outputs.Count; i++) m_hookMap[Params.Output[i].InstanceGuid] = outputs[i].InstanceGuid;
            return result;
        }
    }
}
