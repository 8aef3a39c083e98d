using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace Pancake.Utility
{
    /// <summary>
    /// Snapshot of a document's layers and current layer, taken before an export bakes into it.
    /// RestoreState ("Clean up layers") makes the old current layer current again and removes the
    /// layers added since the snapshot.
    /// </summary>
    public sealed class RhinoDocState
    {
        private readonly RhinoDoc _doc;
        private readonly HashSet<Guid> _layerIds;
        private readonly Guid _currentLayerId;

        private RhinoDocState(RhinoDoc doc)
        {
            _doc = doc;
            _layerIds = new HashSet<Guid>(doc.Layers.Select(l => l.Id));
            _currentLayerId = doc.Layers.CurrentLayer?.Id ?? Guid.Empty;
        }

        public static RhinoDocState Create(RhinoDoc doc)
        {
            return new RhinoDocState(doc);
        }

        /// <summary>
        /// Children are removed before their parents. Returns false when a layer could not be
        /// removed, for example because objects are still on it.
        /// </summary>
        public bool RestoreState()
        {
            var current = _doc.Layers.FindId(_currentLayerId);
            if (current != null && !current.IsDeleted)
                _doc.Layers.SetCurrentLayerIndex(current.Index, true);

            var result = true;
            var added = _doc.Layers.Where(l => !l.IsDeleted && !_layerIds.Contains(l.Id))
                .OrderByDescending(l => l.Index).Select(l => l.Index).ToList();
            foreach (var index in added)
            {
                if (!_doc.Layers.Delete(index, true))
                    result = false;
            }
            return result;
        }
    }
}
