/*
 * Exercises Pancake's shared plumbing inside a loaded Grasshopper host: component and param
 * metadata, the localization refresh when a document is shown, param registration by table key,
 * beta and dev visibility rules, the settings file, the feature manager, the per-solution volatile
 * cache and hex colour parsing. Private state is reached through reflection, mostly via Field.
 * Several tests change global config or the active canvas and put it back in finally blocks,
 * because every test in the Host collection shares them. Modal dialogs raised during a call are
 * answered by Answer, which polls for open modal forms on a timer while the call runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Pancake.Component;
using Pancake.Component.EventComponent;
using Pancake.Dataset;
using Pancake.GH.Params;
using Pancake.Helper;
using Pancake.PancakeMgr;
using Pancake.Utility;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>
    /// Joining the Host collection makes xUnit run these tests one at a time against one shared
    /// HostFixture, which matters because they change process-wide settings and the active canvas.
    /// </summary>
    [Collection("Host")]
    public class CorePlumbingTests
    {
        /// <summary>
        /// Construction fails, and with it every test in the class, if the fixture could not load
        /// the host.
        /// </summary>
        public CorePlumbingTests(HostFixture host) => Assert.True(host.Loaded);

        /// <summary>
        /// Looks first on the runtime type, which finds its own fields and inherited public ones,
        /// then on the direct base type for a private field declared there; it goes no further up.
        /// Returns null when neither type declares the name or the value is null, so callers use as
        /// or compare with expected values.
        /// </summary>
        internal static object Field(object target, string name)
            => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(target)
               ?? target.GetType().BaseType?.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(target);

        [Fact]
        public void ComponentAndParamFromServerShowLocalizedNamesIconsAndParams()
        {
            // Place builds the object from its display name, so the checks below cover what the
            // component server and the string tables serve, not just the class.
            var component = HostFixture.Place("Get Document Environment");
            Assert.IsType<pcGetDocEnv>(component);
            Assert.Equal("Get Document Environment", component.Name);
            Assert.Equal("pcGetDocEnv", component.NickName);
            Assert.StartsWith("Gather information", component.Description);
            Assert.Equal("Pancake", component.Category);
            Assert.Equal(Strings.Output, component.SubCategory);
            Assert.Equal(GH_Exposure.primary, component.Exposure);
            Assert.NotNull(component.Icon_24x24);
            Assert.Equal(new[] { "Refresh" }, component.Params.Input.Select(p => p.Name));
            Assert.Equal(new[] { "Env" }, component.Params.Output.Select(p => p.NickName));
            // A freshly created component records the current language traits as its save
            // localization; the next test relies on a differing value to detect documents saved
            // under another language.
            Assert.Equal(GlobalizationResolver.CurrentLanguageTraits, ((PancakeComponent)component).LastSaveLocalization);

            // EmitObject creates a new instance by id through the component server, so the param's
            // registration and metadata are checked along that path as well.
            var param = (IGH_Param)Instances.ComponentServer.EmitObject(new Guid("{684DA57F-94D5-4649-B063-CBF060A4FAB3}"));
            Assert.IsType<ParamAttribute>(param);
            Assert.Equal(("Attribute", "ObjAttr", "Pancake"), (param.Name, param.NickName, param.Category));
            Assert.Equal("Represents attributes that can be applied to Rhino geometry", param.Description);
            Assert.NotNull(param.Icon_24x24);
            Assert.Equal(GH_Exposure.primary, param.Exposure);
        }

        /// <summary>
        /// Runs action on this thread while a 20 ms WinForms timer answers every modal form it
        /// finds, returning the text of each answered form in order. ShowDialog keeps pumping
        /// messages, so Tick still fires while action is blocked inside a dialog; without the timer
        /// such a call would never return.
        /// </summary>
        private static List<string> Answer(Action action, DialogResult answer)
        {
            var texts = new List<string>();
            using (var timer = new Timer { Interval = 20 })
            {
                timer.Tick += (s, e) =>
                {
                    // The open forms are copied to a list before any of them is answered, since
                    // answered dialogs close.
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        // A form that has a msgbox_text field reports that text; any other form
                        // reports its caption.
                        texts.Add(Field(form, "msgbox_text") as string ?? form.Text);
                        form.DialogResult = answer;
                    }
                };
                // The timer has to be running before action starts, because action may not return
                // until its dialogs are dismissed; disposing it afterwards stops the ticks.
                timer.Start();
                action();
            }
            return texts;
        }

        [Fact]
        public void NamesSavedInAnotherLanguageAreRefreshedAfterAsking()
        {
            // Builds a document whose objects claim to have been saved under a culture tag unlike
            // the current one, with Name overwritten so that a refresh can be seen.
            GH_Document Foreign(params GH_DocumentObject[] objects)
            {
                var doc = new GH_Document();
                foreach (var obj in objects)
                {
                    obj.SetValue("LastSaveLocalization", "xx-XX");
                    obj.Name = "Old";
                    doc.AddObject(obj, false);
                }
                return doc;
            }

            var canvas = Instances.ActiveCanvas;
            var previous = canvas.Document;
            try
            {
                var component = new pcGetDocEnv();
                var param = new ParamAttribute();
                var doc = Foreign(component, param);
                // Showing the document on the canvas raises exactly one question; answering Yes
                // restores the localized names of both the component and the param.
                Assert.Equal(new[] { Strings.RefreshLocalizedNamesYesNo }, Answer(() => canvas.Document = doc, DialogResult.Yes));
                Assert.Equal(("Get Document Environment", "Attribute"), (component.Name, param.Name));

                // Once refreshed, the objects count as current: showing the same document again
                // asks nothing, and the name set by hand stays.
                component.Name = "Old";
                canvas.Document = previous;
                Assert.Empty(Answer(() => canvas.Document = doc, DialogResult.Yes));
                Assert.Equal("Old", component.Name);

                var declined = new pcGetDocEnv();
                // Answering No still counts as one question but leaves the stale name, and an
                // empty document raises no question at all.
                Assert.Single(Answer(() => canvas.Document = Foreign(declined), DialogResult.No));
                Assert.Equal("Old", declined.Name);
                Assert.Empty(Answer(() => canvas.Document = new GH_Document(), DialogResult.Yes));
            }
            finally
            {
                // The original document is put back so later tests find the canvas they expect.
                canvas.Document = previous;
            }
        }

        [Fact]
        public void AddParamTakesNamesFromTableAndReturnsIndices()
        {
            // Names, nicknames and descriptions all come from the param table, in registration
            // order.
            var export = new pcExport3DM();
            Assert.Equal(new[] { "Geometry", "Attributes", "File Location", "Overwrite", "Version", "Export Settings", "Export" },
                export.Params.Input.Select(p => p.Name));
            Assert.Equal(new[] { "G", "A", "F", "O", "V", "S", "E" }, export.Params.Input.Select(p => p.NickName));
            Assert.Equal(Strings.TheGeometryYouWantToExport, export.Params.Input[0].Description);
            Assert.Equal(new[] { "OK", "Log" }, export.Params.Output.Select(p => p.Name));
            // Field returns object, so the expected indices are boxed ints. Inputs are numbered
            // from 0 in registration order and outputs start again at 0: inpIndOK is 6 as the
            // seventh input, and outIndLog is 1 as the second output.
            Assert.Equal(new object[] { 0, 1, 2, 3, 4, 5, 6, 0, 1 },
                new[] { "inpIndGeometry", "inpIndAttr", "inpIndFile", "inpIndOverwrite", "inpIndVersion", "inpIndOption", "inpIndOK", "outIndOK", "outIndLog" }
                    .Select(f => Field(export, f)));
            Assert.Equal(GH_ParamAccess.list, export.Params.Input[0].Access);
            Assert.True(export.Params.Input[1].Optional);
            Assert.IsType<Param_String>(export.Params.Input[2]);
            // Overwrite defaults to false and Version to 0, each held as a single persistent item.
            Assert.False(((Param_Boolean)export.Params.Input[3]).PersistentData.AllData(true).Cast<GH_Boolean>().Single().Value);
            Assert.Equal(0, ((Param_Integer)export.Params.Input[4]).PersistentData.AllData(true).Cast<GH_Integer>().Single().Value);
            // An unknown key describes itself by its own text as name and nickname, with an empty
            // description, and does not throw.
            Assert.Equal(("unknownkey", "unknownkey", ""), ParamIdentifiers.Describe("unknownkey"));
        }

        [Fact]
        public void BetaDebugAndGeometrySectionRulesDecideVisibilityAndSuffix()
        {
            try
            {
                // With both switches off, the beta component keeps its plain name and is hidden,
                // as are a block definition param and a current-document component, while the
                // extrusion param stays visible.
                Config.Write("EnableBetaFeatures", false);
                Config.Write("DevMode", false);
                var export = new pcExport3DM();
                Assert.Equal(Strings.Export3DM, export.Name);
                Assert.Equal(GH_Exposure.hidden, export.Exposure);
                Assert.Equal(GH_Exposure.hidden, new ParamBlockDefinition().Exposure);
                Assert.NotEqual(GH_Exposure.hidden, new ParamExtrusion().Exposure);
                Assert.Equal(GH_Exposure.hidden, new pcCurrentDoc().Exposure);

                // With both switches on, a newly built component gains the " (beta)" suffix and
                // moves to secondary, and the objects hidden above become visible.
                Config.Write("EnableBetaFeatures", true);
                Config.Write("DevMode", true);
                export = new pcExport3DM();
                Assert.Equal(Strings.Export3DM + " (beta)", export.Name);
                Assert.Equal(GH_Exposure.secondary, export.Exposure);
                Assert.Equal(GH_Exposure.primary, new ParamBlockDefinition().Exposure);
                Assert.NotEqual(GH_Exposure.hidden, new pcCurrentDoc().Exposure);
            }
            finally
            {
                // Both switches are reset whatever the outcome, since Config writes go to the
                // shared settings file.
                Config.Write("EnableBetaFeatures", false);
                Config.Write("DevMode", false);
            }
        }

        [Fact]
        public void ConfigValuesPersistAcrossRereadOfSettingsFile()
        {
            // The value mixes a real newline, a literal backslash-n, an equals sign, a carriage
            // return and a trailing backslash, so the round trip exercises the escaping a
            // key=value line needs.
            const string text = "line1\nline2 \\n a=b\r\\";
            Config.Write("Test:Text", text);
            Config.Write("Test:Flag", true);
            Config.Write("Test:NotBool", "maybe");
            var path = Path.Combine(Environment.GetEnvironmentVariable("PANCAKE_SETTINGS_DIR"), "settings.txt");
            // A boolean is written as True, with the whole pair on one line of settings.txt in the
            // folder named by PANCAKE_SETTINGS_DIR.
            Assert.Contains("Test:Flag=True", File.ReadAllLines(path));

            // Clearing the private cache makes the next Read load from disk, so the checks below
            // test what was persisted, not what is held in memory.
            typeof(Config).GetField("_values", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Assert.Equal(text, Config.Read("Test:Text", "def"));
            Assert.True(Config.Read("Test:Flag", false));
            // A stored value that is not a boolean gives back the caller's default, true here, and
            // a missing key gives back its default too.
            Assert.True(Config.Read("Test:NotBool", true));
            Assert.Equal("def", Config.Read("Test:Missing", "def"));

            // In safe mode the third argument overrides any stored value; once safe mode is off,
            // the stored True is returned again.
            Config.SafeMode = true;
            try
            {
                Assert.Equal("safe", Config.Read("Test:Text", "def", "safe"));
                Assert.False(Config.Read("Test:Flag", false, false));
            }
            finally
            {
                Config.SafeMode = false;
            }
            Assert.True(Config.Read("Test:Flag", false, false));
        }

        [Fact]
        public void FeatureManagerLoadsFeatureClassesAndRunsEnabledOnesAtTheirStage()
        {
            // Config.Features holds the features loaded at startup: with default settings the
            // cluster monitor is active and the capture fix is not.
            var startup = (List<Feature>)Field(Config.Features, "_features");
            Assert.True(startup.OfType<ClusterParamNameMonitor>().Single().IsEffective());
            Assert.False(startup.OfType<InteractionCaptureFix>().Single().IsEffective());

            // A second manager loads its own instances, so switching features on here leaves the
            // startup ones untouched.
            var manager = new FeatureManager();
            manager.LoadFeatures();
            var features = (List<Feature>)Field(manager, "_features");
            // Sorting ordinally makes the check independent of the order in which feature classes
            // are found.
            Assert.Equal(new[] { "ClusterParamNameMonitor", "Drag Geometry", "InteractionCaptureFix", "ProgressiveAutosave" },
                features.Select(f => f.GetName()).OrderBy(n => n, StringComparer.Ordinal));
            try
            {
                Config.Write("Feature:" + ClusterParamNameMonitor.Name, false);
                Config.Write("Feature:" + InteractionCaptureFix.Name, true);
                // The capture fix is enabled in config but only takes effect at the UI stage, not
                // at PreUI, while the monitor, disabled in config, stays off.
                manager.ProcessStartupHook(FeatureManager.LoadStage.PreUI);
                Assert.False(features.OfType<InteractionCaptureFix>().Single().IsEffective());
                manager.ProcessStartupHook(FeatureManager.LoadStage.UI);
                Assert.True(features.OfType<InteractionCaptureFix>().Single().IsEffective());
                Assert.False(features.OfType<ClusterParamNameMonitor>().Single().IsEffective());

                // A button left pressed (the mouse went up outside the canvas) is released when the editor is activated again.
                var button = new GH_ButtonObject { ButtonDown = true };
                // m_captured is the private flag on the button's attributes; setting it along with
                // ButtonDown reproduces a button stuck in the pressed state.
                var captured = typeof(GH_ButtonObjectAttributes).GetField("m_captured", BindingFlags.Instance | BindingFlags.NonPublic);
                captured.SetValue(button.Attributes, true);
                Instances.ActiveCanvas.ActiveObject = button;
                // OnActivated is protected, so it is invoked by reflection to raise the editor's
                // Activated event as a real activation would.
                typeof(Form).GetMethod("OnActivated", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Instances.DocumentEditor, new object[] { EventArgs.Empty });
                Assert.False(button.ButtonDown || (bool)captured.GetValue(button.Attributes));
                Assert.Null(Instances.ActiveCanvas.ActiveObject);
            }
            finally
            {
                // Only what this manager switched on is unloaded, then both feature settings go
                // back to their defaults.
                foreach (var f in features.Where(f => f.IsEffective())) f.OnUnload();
                Config.Write("Feature:" + ClusterParamNameMonitor.Name, true);
                Config.Write("Feature:" + InteractionCaptureFix.Name, false);
            }
        }

        [Fact]
        public void VolatileCacheExpiresOnSolutionStart()
        {
            // A cached value lasts until the document's next solution starts; the helper reports
            // IsForwarded until MarkAsCurrent is called and again after each new solution.
            Assert.True(VolatileState.Enabled);
            var doc = Instances.DocumentServer.AddNewDocument();
            try
            {
                var cache = new VolatileCache<int> { Value = 42 };
                var helper = new VolatileStateHelper();
                Assert.True(helper.IsForwarded);
                helper.MarkAsCurrent();
                Assert.Equal(42, cache.Value);
                Assert.False(helper.IsForwarded);

                // Starting a solution on a document held by the server clears the cache, after
                // which a new value can be stored.
                doc.NewSolution(false);
                Assert.Null(cache.Value);
                Assert.True(helper.IsForwarded);
                cache.Value = 7;
                Assert.Equal(7, cache.Value);
            }
            finally
            {
                Instances.DocumentServer.RemoveDocument(doc);
            }
            // Once the document is removed from the server, its solutions no longer advance
            // Generation.
            var generation = VolatileState.Generation;
            doc.NewSolution(false);
            Assert.Equal(generation, VolatileState.Generation);
        }

        [Fact]
        public void HexColourWithAlphaAtEitherEndParses()
        {
            // Both eight-digit forms are accepted, with alpha at the end or at the start, and
            // FF102030 read either way gives the same opaque colour.
            var opaque = System.Drawing.Color.FromArgb(255, 0x10, 0x20, 0x30).ToArgb();
            Assert.True(GooHelper.TryParseColor("#102030FF", out var alphaLast));
            Assert.True(GooHelper.TryParseColor("#FF102030", out var alphaFirst));
            Assert.Equal((opaque, opaque), (alphaLast.Value.ToArgb(), alphaFirst.Value.ToArgb()));
        }
    }
}
