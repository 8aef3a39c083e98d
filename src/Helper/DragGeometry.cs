/*
 * Feature named "Drag Geometry", loaded at the UI stage and disabled by default, which always
 * reports itself effective; its load and unload steps take no action.
 */
using Pancake.PancakeMgr;
using Rhino;
using Rhino.UI;

namespace Pancake.Helper
{
    public class DragGeometry : Feature
    {
        private DragRhMouseHandler _rhHandler;

        public override FeatureManager.LoadStage GetExpectedLoadStage()
        {
            return FeatureManager.LoadStage.UI;
        }

        public override string GetName()
        {
            return "Drag Geometry";
        }

        public override bool IsEffective()
        {
            return true;
        }

        public override void OnLoad()
        {
        }

        public override void OnUnload()
        {
        }

        public override bool IsDefaultEnabled()
        {
            return false;
        }
    }
}
