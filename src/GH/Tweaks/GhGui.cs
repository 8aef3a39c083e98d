using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;

namespace Pancake.GH.Tweaks
{
    /// <summary>
    /// Canvas actions on a set of objects of the active document.
    /// </summary>
    internal static class GhGui
    {
        /// <summary>
        /// Selects exactly these objects.
        /// </summary>
        public static void SelectObjects(List<IGH_DocumentObject> objects)
        {
            var doc = Instances.ActiveCanvas?.Document;
            if (doc == null) return;
            foreach (var obj in doc.Objects)
                obj.Attributes.Selected = false;
            foreach (var obj in objects)
                obj.Attributes.Selected = true;
            Instances.RedrawCanvas();
        }

        /// <summary>
        /// Centres the canvas on the objects and zooms so that they all fit, with a margin.
        /// </summary>
        public static void ZoomToObjects(List<IGH_DocumentObject> objects)
        {
            var canvas = Instances.ActiveCanvas;
            if (canvas == null || objects.Count == 0) return;

            var bounds = objects.Select(o => o.Attributes.Bounds).Aggregate(RectangleF.Union);
            bounds.Inflate(20, 20);
            var zoom = Math.Min(canvas.Width / bounds.Width, canvas.Height / bounds.Height);
            canvas.Viewport.Zoom = Math.Max(0.1f, Math.Min(2.0f, zoom));
            canvas.Viewport.MidPoint = new PointF(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            canvas.Refresh();
        }
    }
}
