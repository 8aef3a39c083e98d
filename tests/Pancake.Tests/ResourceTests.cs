/*
 * Checks that the plug-in's resources load from the built assembly: a formatted string, a
 * generated Strings property for every resource key, and two icons. It also builds four
 * designer-made WinForms controls. Each must have children, some text and captioned nested buttons
 * before it is disposed.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Pancake.GH.Settings;
using Pancake.UI;
using Xunit;

namespace Pancake.Tests
{
    [Collection("Host")]
    public class ResourceTests
    {
        public ResourceTests(HostFixture host)
        {
        }

        /// <summary>
        /// Gathers the text of the control and of all its descendants, depth-first, dropping null
        /// and empty ones. A form titled T holding a button B gives T, B.
        /// </summary>
        private static string[] Texts(Control control)
            => new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts)).Where(t => !string.IsNullOrEmpty(t)).ToArray();

        [Fact]
        public void StringsIconsAndDesignerFormsLoadFromTheBuiltAssembly()
        {
            Assert.False(string.IsNullOrEmpty(string.Format(Strings.Presenter_UpdateVersionItemDispatch_New_version__0__is_available_, "9.9")));
            Assert.Contains("9.9", string.Format(Strings.Presenter_UpdateVersionItemDispatch_New_version__0__is_available_, "9.9"));
            var keys = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true).Cast<DictionaryEntry>().Select(e => (string)e.Key);
            // A resource key without a static non-public Strings property of the same name fails
            // here.
            Assert.All(keys, key => Assert.NotNull(typeof(Strings).GetProperty(key, BindingFlags.Static | BindingFlags.NonPublic)));
            Assert.NotNull(ComponentIcon.PancakeLogo);
            Assert.NotNull(ComponentIcon.BlkDef);

            Control[] controls = { new FormUnblock(), new FormPluginManager(), new ExtraUserObjectControl(), new HangDetectorControl() };
            foreach (var control in controls)
                using (control)
                {
                    Assert.True(control.Controls.Count > 0, control.Name);
                    Assert.True(Texts(control).Length > 1, control.Name);
                    Assert.All(control.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<ButtonBase>(),
                        b => Assert.False(string.IsNullOrEmpty(b.Text), control.Name + "." + b.Name));
                }
        }
    }
}
