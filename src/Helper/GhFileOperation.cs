using System;
using System.IO;
using Grasshopper.Kernel;

namespace Pancake.Helper
{
    internal static class GhFileOperation
    {
        /// <summary>
        /// Saves the document to path without dialogs. mayStillGood is true when saving failed but
        /// a file was still written there.
        /// </summary>
        public static bool QuickSaveGh(GH_Document doc, string path, out bool mayStillGood)
        {
            mayStillGood = false;
            try
            {
                if (new GH_DocumentIO(doc).SaveQuiet(path))
                    return true;
            }
            catch (Exception)
            {
                // reported through the result
            }

            mayStillGood = File.Exists(path);
            return false;
        }
    }
}
