using System.Drawing;
using Grasshopper.Kernel;

namespace Pancake.Utility
{
    internal static class DocObjectIconUtility
    {
        /// <summary>
        /// The icon to show for an object whose light-mode icon is given. Only the light-mode icon
        /// set is in use, so it is shown as it is, on the ribbon and on the canvas alike.
        /// </summary>
        public static Bitmap TranslateLightModeIcon(IGH_DocumentObject obj, Bitmap lightIcon, bool createdInRibbon)
            => lightIcon;
    }
}
