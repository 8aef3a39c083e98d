using Eto.Drawing;
using Eto.Forms;

namespace Pancake.UI.EtoForms
{
    /// <summary>
    /// Shows a text report that can be read and copied but not edited.
    /// </summary>
    internal class ReportUi : Form
    {
        private readonly TextArea _text = new TextArea { ReadOnly = true };

        public ReportUi()
        {
            Title = "Pancake";
            ClientSize = new Size(600, 400);
            Padding = new Padding(10);
            Content = _text;
        }

        public void SetContent(string text, bool wrap)
        {
            _text.Wrap = wrap;
            _text.Text = text;
        }
    }
}
