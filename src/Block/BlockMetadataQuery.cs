/*
 * Caches data read from Rhino block definitions. CachedBlockGeometry takes a snapshot of a
 * definition's objects, splitting them into plain geometry entries and nested block entries with a
 * union bounding box, and it owns the stored geometry for disposal. InDocBlockInfoCache maps
 * definition ids to BlockDefinitionInDoc objects, but it stores entries only after RegisterEvents
 * has hooked the canvas and Rhino's instance definition table. After that, modifying or deleting a
 * definition expires its cached object, and a solution start that sees a different active Rhino
 * document clears the whole map.
 */
using System.Linq;

using Grasshopper.Kernel.Types;

using Pancake.Block;
using Pancake.Utility;

namespace Pancake.Block
{	
    public sealed class CachedBlockGeometry : System.IDisposable
    {
        public System.Collections.Generic.List<InBlockGeometry> Geometry { get; private set; } = new System.Collections.Generic.List<InBlockGeometry>();
        public System.Collections.Generic.List<InBlockNestedBlock> NestedBlocks { get; private set; } = new System.Collections.Generic.List<InBlockNestedBlock>();
        /// <summary>
        /// Stays Unset for an instance from CreateEmpty; only CreateFrom assigns a computed box.
        /// </summary>
        public Rhino.Geometry.BoundingBox BoundingBox { get; private set; } = Rhino.Geometry.BoundingBox.Unset;
        
        private CachedBlockGeometry()
        { }

        public static CachedBlockGeometry CreateEmpty()
            => new CachedBlockGeometry();

        public static CachedBlockGeometry CreateFrom(Rhino.DocObjects.InstanceDefinition def)
        {
            // Grows by union with each object's box.
            var cachedBB = Rhino.Geometry.BoundingBox.Empty;
            var res = CachedBlockGeometry.CreateEmpty();
            foreach (Rhino.DocObjects.RhinoObject obj in def.GetObjects())
            {
                var bb = obj.Geometry.GetBoundingBox(false);
                // Objects whose geometry gives an invalid box add nothing to the union but are
                // still listed below.
                if (bb.IsValid)
                    cachedBB.Union(bb);

                // Block instances inside the definition become nested entries wrapped by
                // BlockInstance.CreateFrom, and every other object is kept as raw geometry.
                // Attributes stay null in both cases and the id is the object's id in the
                // document.
                if (obj is Rhino.DocObjects.InstanceObject blkInstObj)
                {
                    res.NestedBlocks.Add(new InBlockNestedBlock()
                    {
                        NestedBlock = BlockInstance.CreateFrom(blkInstObj),
                        Attributes = null,
                        InDefinitionGuid = blkInstObj.Id,
                    });
                }
                else
                {
                    res.Geometry.Add(new InBlockGeometry()
                    {
                        Geometry = obj.Geometry,
                        Attributes = null,
                        InDefinitionGuid = obj.Id,
                    });
                }
            }

            res.BoundingBox = cachedBB;
            return res;
        }
        private bool disposedValue;
        /// <summary>
        /// The disposedValue flag makes repeat calls do nothing. Stored geometry is disposed on
        /// both the explicit and the finalizer path. Only explicit disposal empties the lists and
        /// sets Geometry and NestedBlocks to null, so both properties read as null afterwards.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                for (int i = 0; i < Geometry.Count; i++)
                {
                    this.Geometry[i].Geometry.Dispose();
                }
                if (disposing)
                {
                    this.Geometry.Clear();
                    this.NestedBlocks.Clear();
                    this.Geometry = null;
                    this.NestedBlocks = null;
                }
                
                disposedValue = true;
            }
        }

        // override finalizer only if 'Dispose(bool disposing)' has code to free unmanaged resources
        ~CachedBlockGeometry()
        {
            // Passes false so the finalizer disposes geometry but does not touch the managed
            // lists.
            this.Dispose(disposing: false);
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            // Geometry has already been released, so the finalizer is not needed.
            System.GC.SuppressFinalize(this);
        }
    }

    internal static class InDocBlockInfoCache
    {
        /// <summary>
        /// Keyed by instance definition id. The map is static, so every component shares it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<System.Guid, BlockDefinitionInDoc> _inDocDefCache = new System.Collections.Generic.Dictionary<System.Guid, BlockDefinitionInDoc>();
        private static bool _idefTableChanged = true;
        /// <summary>
        /// Starts at 0, so the first solution start with a nonzero document serial clears the cache
        /// and records that serial.
        /// </summary>
        private static uint _lastTimeSerial = 0;
        /// <summary>
        /// Projected lazily, so each enumeration reflects the cache as it is at that moment.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> CachedBlockNames => _inDocDefCache.Values.Select((def) => def.Name);

        public static bool EventSubscribed { get; private set; } = false;

        /// <summary>
        /// Must run before anything can be cached, because SaveToCache stores nothing until
        /// EventSubscribed is true.
        /// </summary>
        public static void RegisterEvents(Grasshopper.GUI.Canvas.GH_Canvas canvas)
        {
            EventSubscribed = true;
            canvas.DocumentChanged += Canvas_DocumentChanged;
            Rhino.RhinoDoc.InstanceDefinitionTableEvent += RhinoDoc_InstanceDefinitionTableEvent;
        }

        private static void RhinoDoc_InstanceDefinitionTableEvent(object sender, Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs e)
        {
            switch (e.EventType)
            {
                // Modified and Deleted both expire the cached definition in place and keep its
                // entry in the map. Other event types, events without a new state, and definitions
                // not in the cache are ignored.
                case Rhino.DocObjects.Tables.InstanceDefinitionTableEventType.Modified:
                case Rhino.DocObjects.Tables.InstanceDefinitionTableEventType.Deleted:
                    {
                        if (e.NewState is null)
                            break;
                        System.Guid guid = e.NewState.Id;
                        if (_inDocDefCache.TryGetValue(guid, out var def))
                        {
                            def.ExpireCache(false);
                            break;
                        }
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Moves the SolutionStart handler from the old canvas document to the new one, so only the
        /// document shown on the canvas triggers the serial check.
        /// </summary>
        private static void Canvas_DocumentChanged(Grasshopper.GUI.Canvas.GH_Canvas sender, Grasshopper.GUI.Canvas.GH_CanvasDocumentChangedEventArgs e)
        {
            if (e.OldDocument != null)
                e.OldDocument.SolutionStart -= Document_SolutionStart;
            if (e.NewDocument != null)
                e.NewDocument.SolutionStart += Document_SolutionStart;
        }

        private static void Document_SolutionStart(object sender, Grasshopper.Kernel.GH_SolutionEventArgs e)
        {
            // Disabled documents do not solve, so they are skipped.
            if (e.Document is null || e.Document.Enabled == false) return;
            uint sn = RhinoDocServer.ActiveDoc.RuntimeSerialNumber;
            // A different RuntimeSerialNumber means another Rhino document is active, for example
            // after opening a new model, so every cached definition belongs to the old document
            // and is dropped.
            if (sn != _lastTimeSerial)
            {
                ForceClearCache();
                _lastTimeSerial = sn;
                return;
            }
            if (_idefTableChanged == false)
                return;
            
            _idefTableChanged = false;
        }

        public static void ForceClearCache()
        {
            InDocBlockInfoCache._inDocDefCache.Clear();
        }

        /// <summary>
        /// Returns the cached entry or builds a new one from the id. A null result is never cached,
        /// so a later call for the same id tries again.
        /// </summary>
        public static BlockDefinitionInDoc GetInDocumentDefinition(System.Guid defGuid)
        {
            if (_inDocDefCache.TryGetValue(defGuid, out var def))
                return def;
            def = BlockDefinitionInDoc.CreateNewFrom(defGuid);
            if (def is null)
                return def;
            SaveToCache(defGuid, def);
            return def;
        }

        /// <summary>
        /// Same lookup, but the entry is built from the definition object itself when it is
        /// missing.
        /// </summary>
        public static BlockDefinitionInDoc GetInDocumentDefinition(Rhino.DocObjects.InstanceDefinition idef)
        {
            System.Guid defGuid = idef.Id;
            if (_inDocDefCache.TryGetValue(defGuid, out var def))
                return def;
            def = BlockDefinitionInDoc.CreateNewFrom(idef);
            if (def is null)
                return def;
            SaveToCache(defGuid, def);
            return def;
        }

        private static void SaveToCache(System.Guid defGuid, BlockDefinitionInDoc def)
        {
            // Without event subscriptions a cached entry could never be expired, so nothing is
            // stored and each lookup builds a fresh object.
            if (!EventSubscribed)
                return;
            _inDocDefCache[defGuid] = def;
        }
    }
}
