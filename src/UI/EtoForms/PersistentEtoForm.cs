using System;
using Eto.Forms;

namespace Pancake.UI.EtoForms
{
    /// <summary>
    /// Keeps one open window per form type: an open one is brought to front, otherwise a new one
    /// is created, initialised and shown.
    /// </summary>
    internal static class PersistentEtoForm<TForm> where TForm : Form, new()
    {
        private static TForm _instance;

        public static void Show(Window owner, Action<TForm> init)
        {
            if (_instance != null)
            {
                _instance.BringToFront();
                return;
            }

            var form = _instance = new TForm();
            form.Closed += (sender, e) => _instance = null;
            form.Owner = owner ?? EtoExtensions.GetGrasshopperWindowAsEto();
            init?.Invoke(form);
            form.Show();
        }
    }
}
