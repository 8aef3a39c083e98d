/*
 * Hidden diagnostic component that reads internal state from the hang detector, the quantity hook
 * and the load-priority helper. It outputs that state as nine values.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Pancake.Helper;

namespace Pancake.Component.Internal
{
    public class pcRoutineStatus : GH_Component
    {
        public pcRoutineStatus()
            : base("Pancake Routine Status", "pcRoutineStatus", "Check status of internal routine", "Pancake", "Internal")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are registered in the same order as the indices 0 to 8 used in
            // SolveInstance, so adding or reordering one means changing both places; display names
            // and descriptions are left empty.
            pManager.AddBooleanParameter("", "HangDetector_IsRunning", "", GH_ParamAccess.item);
            pManager.AddBooleanParameter("", "HangDetector_InternalRunning", "", GH_ParamAccess.item);
            pManager.AddIntegerParameter("", "HangDetector_ExitCode", "", GH_ParamAccess.item);
            pManager.AddBooleanParameter("", "HangDetector_InternalDisabled", "", GH_ParamAccess.item);
            pManager.AddBooleanParameter("", "HangDetector_Enabled", "", GH_ParamAccess.item);
            pManager.AddTextParameter("", "HangDetector_TaskStatus", "", GH_ParamAccess.item);
            pManager.AddTextParameter("", "HangDetector_TaskException", "", GH_ParamAccess.item);
            pManager.AddBooleanParameter("", "GhQuantity_HookEffective", "", GH_ParamAccess.item);
            pManager.AddIntegerParameter("", "Priority_LoadTime", "", GH_ParamAccess.item);
        }

        /// <summary>
        /// No inputs, so this runs once per solution and reads the current values at that moment.
        /// The hang monitor does not exist until hang protection has started, so its outputs are then empty.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Each null-conditional read gives null when the monitor has not been created, which
            // leaves that output empty.
            DA.SetData(0, HangDetector._monitor?.IsRunning);
            DA.SetData(1, HangDetector._monitor?.run.Value);
            DA.SetData(2, HangDetector._monitor?.ExitCode);
            DA.SetData(3, HangDetector._internalDisabled);
            DA.SetData(4, HangDetector.Enabled);
            // Status is converted to text only when the internal task exists, and the exception
            // text is null when the task has no exception.
            DA.SetData(5, HangDetector._monitor?.InternalTask?.Status.ToString());
            DA.SetData(6, HangDetector._monitor?.InternalTask?.Exception?.ToString());

            // These two values come from static members outside the hang detector and are read
            // even when no monitor exists.
            DA.SetData(7, GH.Params.GhQuantity.HookPlaced);
            DA.SetData(8, PancakePriority.LoadTime);
        }

        protected override Bitmap Icon => null;

        public override Guid ComponentGuid => new Guid("b30bf653-9691-4e10-8cb8-e92444ac0947");

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
    }
}
