/*
 * Reports the active Rhino document's name and path as two string outputs, and decides which
 * document open/save events should make it recompute. As an event component it registers with the
 * broadcaster hub while it sits in a Grasshopper document, and the hub asks
 * NotifyEventShouldExpireComponent about each event. A boolean setting, read and written through
 * GetValue/SetValue and switched from the context menu, decides whether Save events also count.
 */
using System;
using Grasshopper.Kernel;
using Pancake.GH.Params;
using Rhino;
using Rhino.Commands;
using Pancake.Attributes;
using Pancake.Dataset;
using Pancake.Utility;
using Grasshopper.Kernel.Parameters;
using System.Drawing;
using System.Windows.Forms;
using Pancake.Interfaces;
using EventInterop = Pancake.Utility.EventInterop;

namespace Pancake.Component.EventComponent
{
    [ComponentCategory("logic",0)]
    public class pcCurrentDoc : pcEventComponent
    {
        /// <summary>
        /// Key under which the save-event toggle is stored; the getter falls back to false when it
        /// is absent.
        /// </summary>
        private const string SettingAlsoOnSaveAs = "AlsoOnSaveAs";
        protected override bool DebugOnly => true;
        public override bool Obsecure => true;
        public override string LocalizedName => Strings.CurrentDocument;
        public override string LocalizedDescription => Strings.GetTheCurrentDocument;
        public override Guid ComponentGuid => new Guid("{EF8A8E3F-1472-4E57-8143-BCCCDFC8D1B5}");
        protected override void RegisterInputs()
        {

        }

        protected override void RegisterOutputs()
        {
            AddParam<Param_String>("docname", GH_ParamAccess.item);
            AddParam<Param_String>("docpath", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var rhinodoc = RhinoDocServer.ActiveDoc;
            if (rhinodoc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.CurrentLayerDoesnTExist);
                // Both outputs are set to empty strings rather than left unset, so downstream
                // components still receive a value.
                DA.SetData(0, string.Empty);
                DA.SetData(1, string.Empty);
                return;
            }

            // A null document name or path is replaced by an empty string.
            DA.SetData(0, rhinodoc.Name??string.Empty);
            DA.SetData(1, rhinodoc.Path??string.Empty);
        }

        protected override System.Drawing.Bitmap Icon => ComponentIcon.CurrentRhinoDoc;
        private bool AlsoTriggerOnSaveAs
        {
            get => GetValue(SettingAlsoOnSaveAs, false);
            set => SetValue(SettingAlsoOnSaveAs, value);
        }
        /// <summary>
        /// Filters events in order: non-EventType arguments are rejected, then the enum's default
        /// value, then Save unless the toggle is on, and anything else expires the component; for
        /// example, a Save event with the toggle off returns false.
        /// </summary>
        public override bool NotifyEventShouldExpireComponent(object args)
        {
            if (!(args is EventInterop.RhinoDocOpenSaveEvent.EventType type)) return false;
            if (type == default(EventInterop.RhinoDocOpenSaveEvent.EventType)) return false;
            if (!AlsoTriggerOnSaveAs && type == EventInterop.RhinoDocOpenSaveEvent.EventType.Save) return false;

            return true;
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // The item shows as checked when the toggle is on, and clicking flips it; only later
            // events see the new value.
            Menu_AppendItem(menu, Strings.RecomputeOnSaveAs, (sender, e) =>
            {
                AlsoTriggerOnSaveAs = !AlsoTriggerOnSaveAs;
            }, true, AlsoTriggerOnSaveAs);
            base.AppendAdditionalMenuItems(menu);
        }
    }
}
