/*
 * Gives Pancake a document whether or not Rhino runs with a UI. When headless, ActiveDoc returns a
 * compensation document made by CreateHeadlessActiveDoc and ActiveUiDoc returns null. With a UI,
 * both return RhinoDoc.ActiveDoc. Creating and dropping both do nothing outside headless mode or
 * on Rhino 6.
 */
using Rhino;

using Pancake.Helper;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Pancake.Utility
{
    /// <summary>
    /// This is a wrapper class for RhinoDoc for standard Pancake uses. 
    /// </summary>
    public static class RhinoDocServer
    {
        /// <summary>
        /// Captured once, when the type is first used.
        /// </summary>
        private static bool? _headless = RhinoApp.IsRunningHeadless;
        private static RhinoDoc _compensationDoc = null;


        private const string PancakeCreatedDocString = "PancakeCreated";


        private static RhinoDoc GetHeadlessHelper()
        {
            if (_compensationDoc != null)
            {
                return _compensationDoc;
            }
            return null;
        }


        /// <summary>
        /// When headless, this is null until CreateHeadlessActiveDoc has run.
        /// </summary>
        public static RhinoDoc ActiveDoc => _headless.Value ? GetHeadlessHelper() : RhinoDoc.ActiveDoc;

        public static RhinoDoc ActiveUiDoc
        {
            get
            {
                if (_headless.Value)
                {
                    return null;
                }
                return RhinoDoc.ActiveDoc;
            }
        }

        private static void EnsureCompensationDoc()
        {
            if (_compensationDoc == null)
            {
                _compensationDoc = WIPHelper.CreateHeadlessDoc();
                // The tag marks the document as created here, and DropHeadlessActiveDocIfRequired
                // disposes only a tagged document.
                _compensationDoc.Strings.SetString(PancakeCreatedDocString, "yes");
            }
        }

        internal static void CreateHeadlessActiveDoc()
        {
            if (!RhinoApp.IsRunningHeadless)
            {
                return;
            }
            if (RhinoApp.ExeVersion == 6)
            {
                return;
            }
            EnsureCompensationDoc();
        }

        internal static void DropHeadlessActiveDocIfRequired()
        {
            if (!RhinoApp.IsRunningHeadless)
            {
                return;
            }
            if (RhinoApp.ExeVersion == 6)
            {
                return;
            }
            if (_compensationDoc == null)
            {
                return;
            }
            if (_compensationDoc.Strings.GetValue(PancakeCreatedDocString) == null)
            {
                return;
            }

            WIPHelper.DisposeDoc(_compensationDoc);
            // Cleared so the next CreateHeadlessActiveDoc builds a fresh document.
            _compensationDoc = null;
        }
    }
}
