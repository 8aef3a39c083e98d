/*
 * Dialog that lists settings providers as checkboxes and closes with the user's choice of save,
 * load or cancel. The caller adds the providers, shows the dialog, then reads its result and the
 * ticked providers.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Pancake.UI.EtoForms
{
    /// <summary>
    /// Lets the user tick settings providers and choose to save them to or load them from a file.
    /// </summary>
    internal class FormTransferSetting : Dialog<Presenter.TransferWindowResult>
    {
        /// <summary>
        /// Keeps each provider with its checkbox, so the ticks can be mapped back to providers
        /// after the dialog closes.
        /// </summary>
        private readonly List<(Modules.TransferSetting.Base Setting, CheckBox Box)> _settings =
            new List<(Modules.TransferSetting.Base, CheckBox)>();
        private readonly StackLayout _list = new StackLayout { Spacing = 5 };

        public FormTransferSetting()
        {
            Title = "Transfer settings";
            ClientSize = new Size(400, 300);
            var save = new Button { Text = "Save to file" };
            var load = new Button { Text = "Load from file" };
            var cancel = new Button { Text = "Cancel" };
            save.Click += (sender, e) => Finish(Presenter.TransferWindowResult.SaveToFile);
            load.Click += (sender, e) => Finish(Presenter.TransferWindowResult.LoadFromFile);
            cancel.Click += (sender, e) => Finish(Presenter.TransferWindowResult.Cancelled);
            // Escape triggers the cancel button, which sets the Cancelled result like a click
            // does.
            AbortButton = cancel;

            var buttons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5, Items = { save, load, cancel } };
            Content = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { new StackLayoutItem(new Scrollable { Content = _list }, true), buttons }
            };
        }

        private void Finish(Presenter.TransferWindowResult result)
        {
            // The result is set before Close, so it is in place when the dialog returns.
            Result = result;
            Close();
        }

        public void AddSettings(IEnumerable<Modules.TransferSetting.Base> settings)
        {
            foreach (var setting in settings)
            {
                var box = new CheckBox { Text = setting.Name };
                _settings.Add((setting, box));
                _list.Items.Add(box);
            }
        }

        /// <summary>
        /// Checked is a nullable bool; comparing with true skips unticked and undetermined boxes.
        /// </summary>
        public IEnumerable<Modules.TransferSetting.Base> GetSelectedSettings()
            => _settings.Where(s => s.Box.Checked == true).Select(s => s.Setting);
    }
}
