/*
 * Feature named ProgressiveAutosave, loaded at the UI stage, whose IsEffective reports the
 * _enabled field. When a canvas it is hooked to switches documents, docChanged hands the old
 * document to UnregisterDocEvent and the new one to RegisterDocEvent. Those two methods, OnLoad
 * and OnUnload have empty bodies.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Pancake.PancakeMgr;

namespace Pancake.Helper
{
    public class ProgressiveAutosave : Feature
    {
        private bool _enabled;
        public const string Name = "ProgressiveAutosave";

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

        private void RegisterCanvasEvent(GH_Canvas canvas)
        {
            canvas.DocumentChanged += docChanged;
        }

        private void RegisterDocEvent(GH_Document doc)
        {
        }

        private void UnregisterDocEvent(GH_Document doc)
        {
        }

        private void docChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            // Either document may be null, so each is checked separately; the old one is released
            // before the new one is taken up.
            if (e.OldDocument != null) UnregisterDocEvent(e.OldDocument);
            if (e.NewDocument != null) RegisterDocEvent(e.NewDocument);
        }

        public override void OnLoad()
        {
        }

        public override void OnUnload()
        {
        }
    }
}
