using Pancake.Component.EventComponent;
using Rhino;
using Rhino.DocObjects.Tables;

namespace Pancake.Utility.EventInterop
{
    /// <summary>
    /// Broadcasts Rhino layer table changes (including a new current layer) to the current-layer
    /// components while enabled.
    /// </summary>
    public class RhinoLayerEventHandler : EventBroadcaster
    {
        public override void Enable()
        {
            if (!Enabled) RhinoDoc.LayerTableEvent += OnLayerTableEvent;
            base.Enable();
        }

        public override void Disable()
        {
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
            base.Disable();
        }

        private void OnLayerTableEvent(object sender, LayerTableEventArgs e) => Broadcast(e);

        public override bool Accepts(object obj) => obj is pcCurrentLayer;
    }
}
