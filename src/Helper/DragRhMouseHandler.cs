/*
 * Rhino mouse callback that passes a mouse-up on to base handling only when the Grasshopper editor
 * and canvas exist, the editor isn't minimized and the cursor lies over the canvas.
 */
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino.UI;

namespace Pancake.Helper
{
    public class DragRhMouseHandler : MouseCallback
    {
        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            var docEd = Instances.DocumentEditor;
            var ghCanvas = Instances.ActiveCanvas;
            if (docEd == null || ghCanvas == null) return;
            if (docEd.WindowState == FormWindowState.Minimized) return;

            // The screen cursor is converted into the parent's client space because a control's
            // Bounds are given in its parent's coordinates.
            var pt = ghCanvas.Parent.PointToClient(Control.MousePosition);

            if (!ghCanvas.Bounds.Contains(pt)) return;

            base.OnMouseUp(e);
        }
    }
}
