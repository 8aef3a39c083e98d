/*
 * Base class for components that recompute in response to Rhino events. Each instance registers
 * with the broadcaster hub when added to a Grasshopper document and unregisters when removed.
 * Before every solve it warns if safe mode is on.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Pancake.Dataset;
using Pancake.GH.Params;
using Pancake.Utility;
using Pancake.Utility.EventInterop;
using Rhino;

namespace Pancake.Component.EventComponent
{
    public abstract class pcEventComponent : PancakeComponent, IEventComponent
    {
        /// <summary>
        /// Default filter accepts every event; subclasses override it to ignore some.
        /// </summary>
        public virtual bool NotifyEventShouldExpireComponent(object args)
        {
            return true;
        }

        public override void AddedToDocument(GH_Document document)
        {
            EventBroadcasterHub.AddMonitorComponent(this);
            base.AddedToDocument(document);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Unregistering here matches the registration in AddedToDocument, so the hub is not
            // left holding removed components.
            EventBroadcasterHub.RemoveMonitorComponent(this);
            base.RemovedFromDocument(document);
        }

        protected override void BeforeSolveInstance()
        {
            if(Config.SafeMode)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.PancakeIsSafeModeWillNotTriggerRecomputation);
            FailInUntrusted();
            base.BeforeSolveInstance();
        }
    }
}
