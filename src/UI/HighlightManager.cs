using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Pancake.UI
{
    /// <summary>
    /// Marks objects on the canvas with a coloured frame (for example the ones a command changed).
    /// The marks of a tag stay until the same tag is highlighted again or the canvas shows another
    /// document.
    /// </summary>
    internal static class HighlightManager
    {
        private static readonly Dictionary<string, List<IGH_DocumentObject>> Highlights = new Dictionary<string, List<IGH_DocumentObject>>();

        public static void RegisterSharedHighlightArtist(GH_Canvas canvas)
        {
            canvas.CanvasPostPaintObjects += DrawHighlights;
            canvas.DocumentChanged += (sender, e) => Highlights.Clear();
        }

        public static void AddHighlight(List<IGH_DocumentObject> objects, string tag)
        {
            Highlights[tag] = objects.ToList();
            Instances.RedrawCanvas();
        }

        private static void DrawHighlights(GH_Canvas canvas)
        {
            if (Highlights.Count == 0 || canvas.Document == null) return;
            using (var pen = new Pen(Color.DeepSkyBlue, 3))
            {
                foreach (var obj in Highlights.Values.SelectMany(list => list))
                {
                    // Objects since deleted or in another document are skipped.
                    if (obj.OnPingDocument() != canvas.Document) continue;
                    var bounds = obj.Attributes.Bounds;
                    bounds.Inflate(4, 4);
                    canvas.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                }
            }
        }
    }
}
