/*
 * Registers the extra-folders panel as a Grasshopper settings page under the Pancake category,
 * found by the listed keywords; each SettingsUI call builds a new ExtraUserObjectControl.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace Pancake.GH.Settings
{
    public class ExtraUserObjectSetting : IGH_SettingFrontend
    {
        public string Category => "Pancake";
        public string Name => Strings.ExtraLocations;
        public IEnumerable<string> Keywords => new[] { "userobject", "cluster", "extra", "custom" };

        public Control SettingsUI()
        {
            return new ExtraUserObjectControl();
        }
    }
}
