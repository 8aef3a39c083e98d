using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Pancake.PancakeMgr;

namespace Pancake.Helper
{
    /// <summary>
    /// Clears a button object's private capture flag when the document editor is activated again,
    /// so a button left pressed after the mouse was released elsewhere stops holding the canvas.
    /// </summary>
    public class InteractionCaptureFix : Feature
    {
        public const string Name = "InteractionCaptureFix";
        private static bool _reflectionLoaded;

        private static FieldInfo _field;

        private bool _enabled;

        /// <summary>
        /// The field lookup is cached only when it succeeds. A missing field makes OnLoad fail, and
        /// the lookup is tried again on the next load.
        /// </summary>
        private static bool EnsureReflection()
        {
            if (_reflectionLoaded) return true;

            _field = typeof(GH_ButtonObjectAttributes).GetField("m_captured",
                BindingFlags.Instance | BindingFlags.NonPublic);

            if (_field == null) return false;

            _reflectionLoaded = true;
            return true;
        }

        /// <summary>
        /// Does nothing if the field was never found. Errors from setting it are swallowed so the
        /// activation handler never throws.
        /// </summary>
        private static void ReleaseButtonAttributeCapture(GH_ButtonObjectAttributes attributes)
        {
            if (_field == null) return;
            try
            {
                _field.SetValue(attributes, false);
            }
            catch
            {
            }
        }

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

        public override bool IsDefaultEnabled()
        {
            return false;
        }

        /// <summary>
        /// Without an editor window or the private field, nothing is hooked and IsEffective stays
        /// false.
        /// </summary>
        public override void OnLoad()
        {
            if (Instances.DocumentEditor == null)
                return;

            if (!EnsureReflection()) return;

            Instances.DocumentEditor.Activated += MonitorActiveObject;

            _enabled = true;
        }

        public override void OnUnload()
        {
            // Unhooks the same handler that OnLoad attached. Removing a handler that was never
            // added has no effect.
            if (Instances.DocumentEditor == null) return;
            Instances.DocumentEditor.Activated -= MonitorActiveObject;
            _enabled = false;
        }

        private void MonitorActiveObject(object sender, System.EventArgs e)
        {
            var cv = Instances.ActiveCanvas;
            if (cv == null) return;

            // This applies only when the active object is a button whose ButtonDown is still true.
            // Other active objects are left alone.
            if (cv.ActiveObject is GH_ButtonObject b && b.ButtonDown)
            {
                b.ButtonDown = false;

                if (b.Attributes is GH_ButtonObjectAttributes a) ReleaseButtonAttributeCapture(a);
                // Dropping the canvas's active object stops further mouse events from being routed
                // to the button.
                cv.ActiveObject = null;
            }
        }
    }
}
