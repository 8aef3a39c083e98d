using System.Linq;
using Eto.Forms;
using Grasshopper;

namespace Pancake.UI.EtoForms
{
    internal static class EtoExtensions
    {
        /// <summary>
        /// The Eto window of the Grasshopper editor, or null when the Eto application does not
        /// know it (no owner is then set).
        /// </summary>
        public static Window GetGrasshopperWindowAsEto()
        {
            var editor = Instances.DocumentEditor;
            if (editor == null || Application.Instance == null) return null;
            var handle = editor.Handle;
            return Application.Instance.Windows.FirstOrDefault(w => w.NativeHandle == handle);
        }
    }
}
