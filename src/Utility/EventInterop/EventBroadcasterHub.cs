/*
 * Connects event components to broadcasters that expire them when a Rhino event fires. The hub
 * keeps one static list of broadcasters, filled once by SetUp, and one static list of components.
 * Each component goes to every broadcaster whose Accepts takes it, whether it was added before or
 * after SetUp. A broadcaster that is enabled and not paused expires each of its components that
 * asks for the event, then starts one new solution per document they belong to. Pause and Unpause
 * switch all broadcasters together.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Pancake.Utility.EventInterop
{
    /// <summary>
    /// Holds the broadcasters and the event components on canvases; each broadcaster gets the
    /// components it accepts.
    /// </summary>
    public static class EventBroadcasterHub
    {
        private static readonly List<IEventComponentBroadcaster> Broadcasters = new List<IEventComponentBroadcaster>();
        private static readonly List<IEventComponent> Components = new List<IEventComponent>();

        public static void SetUp(GH_Canvas canvas)
        {
            // Guard so that repeated calls neither add the broadcasters twice nor hand the
            // components over again.
            if (Broadcasters.Count != 0) return;

            Broadcasters.Add(RhinoDocOpenSaveEvent.Instance);
            Broadcasters.Add(new RhinoLayerEventHandler());
            foreach (var broadcaster in Broadcasters)
            {
                broadcaster.Enable();
                // Components added before the set-up are handed over now.
                foreach (var component in Components.Where(broadcaster.Accepts))
                    broadcaster.AddMonitorComponent(component);
            }
        }

        public static void AddMonitorComponent(IEventComponent component)
        {
            // A component already listed is ignored, so calling this twice does not register it
            // twice with a broadcaster.
            if (Components.Contains(component)) return;
            Components.Add(component);
            foreach (var broadcaster in Broadcasters.Where(b => b.Accepts(component)))
                broadcaster.AddMonitorComponent(component);
        }

        public static void RemoveMonitorComponent(IEventComponent component)
        {
            // Removal is sent to every broadcaster, not just those that accepted the component; a
            // broadcaster that never held it is left unchanged.
            Components.Remove(component);
            foreach (var broadcaster in Broadcasters)
                broadcaster.RemoveMonitorComponent(component);
        }

        /// <summary>
        /// Whether a broadcaster of this type has any component to notify.
        /// </summary>
        public static bool ExistsMonitorComponent<TBroadcaster>() where TBroadcaster : IEventComponentBroadcaster
        {
            return Broadcasters.OfType<TBroadcaster>().Any(b => b.ExistsMonitorComponent());
        }

        public static void Pause()
        {
            foreach (var broadcaster in Broadcasters)
                broadcaster.Pause();
        }

        public static void Unpause()
        {
            foreach (var broadcaster in Broadcasters)
                broadcaster.Unpause();
        }
    }

    /// <summary>
    /// Broadcaster that expires its components when its event happens, unless disabled or paused.
    /// </summary>
    public abstract class EventBroadcaster : IEventComponentBroadcaster
    {
        private readonly List<IEventComponent> _components = new List<IEventComponent>();
        /// <summary>
        /// Set by Pause; while true, Broadcast returns at once, so events that arrive then are
        /// dropped rather than queued.
        /// </summary>
        private bool _paused;

        public bool Enabled { get; private set; }

        public virtual void Enable() => Enabled = true;

        public virtual void Disable() => Enabled = false;

        public void Pause() => _paused = true;

        public void Unpause() => _paused = false;

        public bool ExistsMonitorComponent() => _components.Count != 0;

        public abstract bool Accepts(object obj);

        public void AddMonitorComponent(object component)
        {
            if (component is IEventComponent c && !_components.Contains(c))
                _components.Add(c);
        }

        public void RemoveMonitorComponent(object component)
        {
            if (component is IEventComponent c)
                _components.Remove(c);
        }

        /// <summary>
        /// Expires every component that wants this event, then solves each touched document once.
        /// </summary>
        protected void Broadcast(object args)
        {
            if (!Enabled || _paused) return;

            // Each document is solved once however many of its components expired, e.g. three
            // components in two documents give two new solutions.
            var docs = new HashSet<GH_Document>();
            // Iterates over a copy, so a component that adds or removes itself while being expired
            // does not break the loop.
            foreach (var component in _components.ToArray())
            {
                if (!component.NotifyEventShouldExpireComponent(args)) continue;
                // Only components that are Grasshopper document objects can be expired; others are
                // passed over even when they asked.
                if (!(component is GH_DocumentObject obj)) continue;
                obj.ExpireSolution(false);
                var doc = obj.OnPingDocument();
                if (doc != null) docs.Add(doc);
            }

            foreach (var doc in docs)
                doc.NewSolution(false);
        }
    }
}
