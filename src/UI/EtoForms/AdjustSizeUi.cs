/*
 * Builds a small fixed-size window with one button per entry of the operations table. Each button
 * hands its operation to DocFormatter.AdjustSize.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Pancake.Helper;

namespace Pancake.UI.EtoForms
{
    /// <summary>
    /// Three buttons for the panel font sizes of the active document.
    /// </summary>
    internal class AdjustSizeUi : Form
    {
        /// <summary>
        /// The order of the table is the order of the buttons, from left to right.
        /// </summary>
        private static readonly (string Text, Presenter.AdjustSizeOperation Operation)[] Operations =
        {
            ("-", Presenter.AdjustSizeOperation.Decrease),
            ("Reset", Presenter.AdjustSizeOperation.Reset),
            ("+", Presenter.AdjustSizeOperation.Increase)
        };

        public AdjustSizeUi()
        {
            Title = Strings.AdjustFontSizes;
            Resizable = false;
            var layout = new StackLayout { Orientation = Orientation.Horizontal, Padding = new Padding(10), Spacing = 5 };
            foreach (var (text, operation) in Operations)
            {
                var button = new Button { Text = text };
                // The foreach deconstruction gives each iteration its own operation, so each
                // button keeps its own value.
                button.Click += (sender, e) => DocFormatter.AdjustSize(operation);
                layout.Items.Add(button);
            }
            Content = layout;
        }
    }
}
