/*
 * While loaded, this feature watches the active canvas for document switches and refreshes the
 * parameter names of clusters in the new document that refer to the previous document. OnLoad
 * subscribes to the event and sets _enabled, and OnUnload undoes both. The handler tests only the
 * first matching cluster for obsolete names, then refreshes all of them, clears the attribute
 * cache and redraws the canvas.
 */
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Pancake.PancakeMgr;

namespace Pancake.Helper
{
    public class ClusterParamNameMonitor : Feature
    {
        private bool _enabled = false;
        public static readonly string Name = "ClusterParamNameMonitor";
        public override FeatureManager.LoadStage GetExpectedLoadStage()
        {
            return FeatureManager.LoadStage.UI;
        }
        public override string GetName()
        {
            return Name;
        }
        public override bool IsEffective()
        {
            return _enabled;
        }
        public override void OnLoad()
        {
            Instances.ActiveCanvas.DocumentChanged += HandlerDocumentChanged;
            _enabled = true;
        }
        public override void OnUnload()
        {
            Instances.ActiveCanvas.DocumentChanged -= HandlerDocumentChanged;
            _enabled = false;
        }
        private void HandlerDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            if (!_enabled)
            {
                return;
            }
            if (e.OldDocument == null || e.NewDocument == null)
            {
                return;
            }
            // Collects clusters in the new document whose DocumentId equals the old document's
            // DocumentID.
            var clusters = e
              .NewDocument.Objects.OfType<GH_Cluster>()
              .Where(cluster => cluster.DocumentId == e.OldDocument.DocumentID).ToArray();
            if (clusters.Length == 0)
            {
                return;
            }
            // Only the first cluster is checked, and its result decides for every cluster in the
            // array.
            if (!ClusterOp.IsClusterParamNameObsolete(clusters.First()))
            {
                return;
            }
            foreach (var cluster in clusters)
            {
                ClusterOp.RefreshClusterParamName(cluster);
            }
            // Clearing the attribute cache and then redrawing lets the refreshed names appear on
            // the canvas.
            e.NewDocument.DestroyAttributeCache();
            Instances.RedrawCanvas();
        }
    }
}
