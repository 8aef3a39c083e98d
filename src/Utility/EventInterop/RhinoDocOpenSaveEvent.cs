/*
 * Relays Rhino's end-of-open and end-of-save document events, tagged Open or Save, to pcCurrentDoc
 * components through one shared instance, which the hub adds and enables.
 */
using Grasshopper.GUI.Canvas;
using Pancake.Component.EventComponent;
using Rhino;

namespace Pancake.Utility.EventInterop
{
    /// <summary>
    /// Broadcasts Rhino document open and save to the current-document components.
    /// </summary>
    public class RhinoDocOpenSaveEvent : EventBroadcaster
    {
        public enum EventType
        {
            None = 0,
            Open,
            Save
        }

        internal static readonly RhinoDocOpenSaveEvent Instance = new RhinoDocOpenSaveEvent();

        /// <summary>
        /// Each call attaches new handlers to the static Rhino events; the broadcasts only reach
        /// components once the instance is enabled.
        /// </summary>
        public static void RegisterEvents(GH_Canvas canvas)
        {
            RhinoDoc.EndOpenDocument += (sender, e) => Instance.Broadcast(EventType.Open);
            RhinoDoc.EndSaveDocument += (sender, e) => Instance.Broadcast(EventType.Save);
        }

        public override bool Accepts(object obj) => obj is pcCurrentDoc;
    }
}
