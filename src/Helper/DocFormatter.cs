/*
 * Changes the font size of every GH_Panel in a Grasshopper document. GetAllPanels falls back to
 * the active canvas's document and throws if neither is available. Each operation sets a panel's
 * font, expires that panel's layout so its size is recomputed, and then invalidates the canvas
 * once after the loop. ShowPanelFontSizeAdjuster only opens the presenter's size form.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Pancake.UI;


namespace Pancake.Helper
{
    internal static class DocFormatter
    {
        public static void ShowPanelFontSizeAdjuster()
        {
            Pancake.UI.Presenter.ShowFormAdjustSize();
        }
        /// <summary>
        /// GetAllPanels is not an iterator, so the null check runs at call time. OfType is lazy,
        /// however, so the document's objects are read when the result is enumerated.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<GH_Panel> GetAllPanels(GH_Document doc = null)
        {
            var document = doc ?? Instances.ActiveCanvas?.Document;
            if (document == null)
                throw new ArgumentNullException(nameof(doc));
            return document.Objects.OfType<GH_Panel>();
        }

        public static void MultiplyPanelSizes(GH_Document doc, double scale)
        {
            // Scales within 0.0001 of 1 are skipped; for example, 1.00005 changes nothing.
            if (Math.Abs(scale - 1) < 0.0001)
                return;
            foreach (var panel in GetAllPanels(doc))
            {
                // The new size is the old size times the scale; for example, an 8 pt font with a
                // scale of 1.5 becomes 12 pt.
                panel.Properties.Font = GH_FontServer.NewFont(panel.Properties.Font, Convert.ToSingle(panel.Properties.Font.SizeInPoints * scale));
                panel.Attributes.ExpireLayout();
            }
            Instances.ActiveCanvas?.Invalidate();
        }

        public static void AdjustSize(Pancake.UI.Presenter.AdjustSizeOperation operation)
        {
            // An operation value not listed here matches no case and does nothing.
            switch (operation)
            {
                case Presenter.AdjustSizeOperation.Decrease:
                    foreach (var panel in GetAllPanels())
                    {
                        panel.Properties.DecreaseFont();
                        panel.Attributes.ExpireLayout();
                    }
                    Instances.ActiveCanvas?.Invalidate();
                    return;
                case Presenter.AdjustSizeOperation.Reset:
                    // The reset size is 8 divided by the system scale; for example, a scale of
                    // 1.25 gives 6.4 pt.
                    var defaultFont = GH_FontServer.NewFont(GH_FontServer.Console.FontFamily, Convert.ToSingle(8 / UiHelper.GetSystemScale()));
                    
                    try
                    {
                        foreach (var panel in GetAllPanels())
                        {
                            // Each panel gets its own clone because the shared defaultFont is
                            // disposed in the finally block.
                            panel.Properties.Font = (Font)defaultFont.Clone();
                            panel.Attributes.ExpireLayout();
                        }
                    }
                    finally
                    {
                        defaultFont?.Dispose();
                    }
                    Instances.ActiveCanvas?.Invalidate();
                    return;
                case Presenter.AdjustSizeOperation.Increase:
                    foreach (var panel in GetAllPanels())
                    {
                        panel.Properties.IncreaseFont();
                        panel.Attributes.ExpireLayout();
                    }
                    Instances.ActiveCanvas?.Invalidate();
                    return;
            }
        }
    }
}
