/*
 * Holds the helpers the window tests share, and the tests. EtoTestPlatform installs an Eto
 * platform once; every handler is a proxy that only stores property values, so Eto windows can be
 * created and read without a real UI. Ui clicks main menu items by text, reads private fields by
 * reflection, answers modal WinForms dialogs from a timer and swaps the active canvas document.
 * Each test drives one menu feature or settings page through these helpers and checks the window's
 * controls and the state it changes. Shared state such as the active document, settings folders
 * and open forms is put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Pancake.Component;
using Pancake.Dataset;
using Pancake.GH.Settings;
using Pancake.GH.Tweaks;
using Pancake.Helper;
using Pancake.Modules.TransferSetting;
using Pancake.UI;
using Pancake.UI.EtoForms;
using Rhino.Display;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>
    /// An Eto platform whose handlers keep what they are given and do nothing else, so the plug-in's
    /// Eto windows can be built, shown and read back here. It is current only inside Run, on that thread.
    /// </summary>
    internal sealed class EtoTestPlatform : Eto.Platform
    {
        /// <summary>
        /// Transparent proxy for one Eto handler interface. Setters store their value under the
        /// property name, and getters return it. Close and ShowModal raise Closed on the window
        /// stored as Widget. Any other call returns its value type's default, or null.
        /// </summary>
        private sealed class Handler : RealProxy
        {
            /// <summary>
            /// Enabled and Visible start true so widgets read as enabled and shown before anything
            /// sets them. Other unset properties read as null or default.
            /// </summary>
            private readonly Dictionary<string, object> _values = new Dictionary<string, object> { ["Enabled"] = true, ["Visible"] = true };

            public Handler(Type type) : base(type) { }

            public override IMessage Invoke(IMessage msg)
            {
                // Only method calls reach the proxy. The MethodBase is cast to MethodInfo for its
                // name and return type.
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                object result = null;
                // Example: set_Text("OK") stores "OK" under Text, and a later get_Text returns it.
                // ShowModal raises Closed at once, so a modal Eto dialog returns straight away
                // without any button clicked.
                if (method.Name.StartsWith("set_") && call.ArgCount == 1) _values[method.Name.Substring(4)] = call.Args[0];
                else if (method.Name.StartsWith("get_") && call.ArgCount == 0 && _values.TryGetValue(method.Name.Substring(4), out var value)) result = value;
                else if ((method.Name == "Close" || method.Name == "ShowModal") && _values.TryGetValue("Widget", out var widget) && widget is Eto.Forms.Window window) RaiseClosed(window);
                else if (method.ReturnType.IsValueType && method.ReturnType != typeof(void)) result = Activator.CreateInstance(method.ReturnType);
                // Returns the result with no out arguments.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Built once, on first use. It registers a proxy factory for every nested interface named
        /// IHandler in the Eto assembly. It then creates the Eto Application inside the platform's
        /// context, so Application.Instance exists for later runs.
        /// </summary>
        private static readonly Lazy<EtoTestPlatform> Installed = new Lazy<EtoTestPlatform>(() =>
        {
            var platform = new EtoTestPlatform();
            foreach (var type in typeof(Eto.Platform).Assembly.GetTypes().Where(t => t.IsInterface && t.IsNested && t.Name == "IHandler"))
                platform.Add(type, () => new Handler(type).GetTransparentProxy());
            using (platform.Context)
                new Eto.Forms.Application(platform);
            return platform;
        });

        /// <summary>
        /// A desktop platform with no optional features.
        /// </summary>
        public override string ID => "test";
        public override bool IsDesktop => true;
        public override Eto.PlatformFeatures SupportedFeatures => 0;

        /// <summary>Runs the action with this platform as the current one (on this thread only).</summary>
        public static void Run(Action action)
        {
            using (Installed.Value.Context)
                action();
        }

        /// <summary>The Eto windows of type T that <paramref name="action"/> shows.</summary>
        public static List<T> WindowsShownBy<T>(Action action) where T : Eto.Forms.Window
        {
            // Only windows of type T absent before the action count, so a window that was already
            // open is not returned again.
            var shown = new List<T>();
            Run(() =>
            {
                var before = Eto.Forms.Application.Instance.Windows.ToList();
                action();
                shown.AddRange(Eto.Forms.Application.Instance.Windows.OfType<T>().Except(before.OfType<T>()));
            });
            return shown;
        }

        /// <summary>
        /// OnClosed is protected, so it is called by reflection under the test platform and the
        /// window's Closed handlers run as if a user closed it.
        /// </summary>
        public static void RaiseClosed(Eto.Forms.Window window) => Run(() =>
            typeof(Eto.Forms.Window).GetMethod("OnClosed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { EventArgs.Empty }));
    }

    /// <summary>
    /// Drives the Grasshopper editor and WinForms as a user would, and reads private fields by
    /// reflection.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Looks up an instance field, public or not, on the object's runtime type. A private field
        /// declared on a base class is not found, and the cast throws if the field's type differs.
        /// </summary>
        public static T Field<T>(object owner, string name)
            => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        /// <summary>
        /// Clicks the first menu item whose text matches exactly, anywhere under the editor's main
        /// menu. When nothing matches, Find returns null and the click throws.
        /// </summary>
        public static void Click(string text) => Find(Instances.DocumentEditor.MainMenuStrip.Items, text).PerformClick();

        /// <summary>
        /// Depth-first in menu order: an item is compared before its submenu is searched, and
        /// separators and other non-menu items are skipped.
        /// </summary>
        private static ToolStripMenuItem Find(ToolStripItemCollection items, string text)
        {
            foreach (var item in items.OfType<ToolStripMenuItem>())
            {
                if (item.Text == text) return item;
                var inner = Find(item.DropDownItems, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Runs the action; each modal dialog it opens is handed to <paramref name="answer"/> (or closed) and its
        /// message is returned.
        /// </summary>
        public static List<string> AnswerDialogs(Action action, Action<Form> answer = null)
        {
            var messages = new List<string>();
            // A WinForms timer ticks on the UI thread every 30 ms. It reaches dialogs while the
            // action sits inside their modal loop.
            var timer = new Timer { Interval = 30 };
            timer.Tick += (sender, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.IsDisposed).ToArray())
                {
                    // The timer stops while a dialog is handled, so a dialog opened by answer is
                    // not seen twice mid-handling; it restarts afterwards.
                    timer.Stop();
                    // Forms with a private msgbox_text field give that text; other forms give
                    // their title.
                    messages.Add(form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string ?? form.Text);
                    // Closing the modal form ends its modal loop, so control goes back to the
                    // action.
                    if (answer == null) form.Close();
                    else answer(form);
                    timer.Start();
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Disposing also stops the timer if the action throws, so later tests see no stray
                // ticks.
                timer.Dispose();
            }
            return messages;
        }

        /// <summary>
        /// Column 0 is the item's own text; other columns come from its subitems.
        /// </summary>
        public static string[] Texts(ListView list, int column = 0)
            => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray();

        /// <summary>Makes <paramref name="doc"/> the active document while the action runs.</summary>
        public static void WithActiveDocument(GH_Document doc, Action action)
        {
            var previous = Instances.ActiveCanvas.Document;
            Instances.ActiveCanvas.Document = doc;
            try
            {
                action();
            }
            finally
            {
                // Runs in finally, so a failing assertion inside does not leave doc active for
                // later tests.
                Instances.ActiveCanvas.Document = previous;
            }
        }
    }

    [Collection("Host")]
    public class WindowTests
    {
        public WindowTests(HostFixture host)
        {
        }

        [Fact]
        public void ManageAddonsListsTheLoadedLibrariesAndFiltersThem()
        {
            Ui.Click(Strings.CoreMenu_AddMenuFeatures_ManageAddons);
            var form = Application.OpenForms.OfType<FormPluginManager>().Single();
            try
            {
                // A second click while the manager is open must not open another one.
                Ui.Click(Strings.CoreMenu_AddMenuFeatures_ManageAddons);
                Assert.Single(Application.OpenForms.OfType<FormPluginManager>());

                // listView1 lists the loaded libraries, and textBox1 filters it on each change of
                // text.
                var libraries = Ui.Field<ListView>(form, "listView1");
                var search = Ui.Field<TextBox>(form, "textBox1");
                Assert.Contains("Pancake", Ui.Texts(libraries));
                Assert.Contains("Grasshopper", Ui.Texts(libraries));
                // Column 2 holds the library's author.
                Assert.Equal("Example Author", libraries.Items.Cast<ListViewItem>().Single(i => i.Text == "Pancake").SubItems[2].Text);

                // Each query below is followed by the libraries it must leave listed. A field name
                // before a colon narrows the match, and =, !=, [ or ] before the value change how
                // it is compared.
                search.Text = "=grasshopper";
                Assert.Equal(new[] { "Grasshopper" }, Ui.Texts(libraries));
                search.Text = "!=grasshopper";
                Assert.DoesNotContain("Grasshopper", Ui.Texts(libraries));
                Assert.Contains("Pancake", Ui.Texts(libraries));
                search.Text = "author:[example";
                Assert.Equal(new[] { "Pancake" }, Ui.Texts(libraries));
                search.Text = "obj:get document environment";
                Assert.Equal(new[] { "Pancake" }, Ui.Texts(libraries));
                search.Text = "file:]pancake.dll";
                Assert.Equal(new[] { "Pancake" }, Ui.Texts(libraries));
                search.Text = "info:=core library:=true";
                Assert.Equal(new[] { "Grasshopper" }, Ui.Texts(libraries));
                // A field no library has leaves the list empty.
                search.Text = "nothing:like this";
                Assert.Empty(Ui.Texts(libraries));
                search.Text = "";
                Assert.Contains("Pancake", Ui.Texts(libraries));

                // Commands run once, however many add-ons are listed.
                Assert.Single(Ui.AnswerDialogs(() => search.Text = "debug:loadtime"));
                Assert.Single(Ui.AnswerDialogs(() => search.Text = "guidlist:"));
                // A command clears the search box after it runs.
                Assert.Equal("", search.Text);
                // A bare library is added so the optimizer commands have a name to record; it is
                // removed again in finally.
                var coff = new GH_AssemblyInfo();
                Instances.ComponentServer.Libraries.Add(coff);
                try
                {
                    search.Text = "optimizer:setall";
                    // setall stores the added library's name in the config, and unsetall leaves
                    // DirectLoad empty.
                    Assert.Equal(coff.Name, Config.Read("StartupOptimizer.ChangedNames", ""));
                    search.Text = "optimizer:unsetall";
                    Assert.Equal("", Config.Read("StartupOptimizer.DirectLoad", ""));
                }
                finally
                {
                    Instances.ComponentServer.Libraries.Remove(coff);
                    search.Text = "";
                }

                // Selecting a library fills the detail lists. listView3 gets its files, listView4
                // its objects and listView2 its information in column 1.
                libraries.Items.Cast<ListViewItem>().Single(i => i.Text == "Pancake").Selected = true;
                Assert.Contains("Pancake.dll", Ui.Texts(Ui.Field<ListView>(form, "listView3")));
                Assert.Contains("Eto.dll", Ui.Texts(Ui.Field<ListView>(form, "listView3")));
                Assert.Contains("Get Document Environment", Ui.Texts(Ui.Field<ListView>(form, "listView4")));
                Assert.Contains("Example Author", Ui.Texts(Ui.Field<ListView>(form, "listView2"), 1));

                Application.DoEvents();
                Ui.Field<TabControl>(form, "tabControl1").SelectedTab = Ui.Field<TabPage>(form, "tabPage2");
                var files = Ui.Field<ListView>(form, "listView3");
                // OnColumnClick is protected, so it is invoked to act as a header click on column
                // 0. The first click sorts ascending and the second descending, ignoring case
                // under the current culture.
                var columnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                columnClick.Invoke(files, new object[] { new ColumnClickEventArgs(0) });
                Assert.Equal(Ui.Texts(files).OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase), Ui.Texts(files));
                columnClick.Invoke(files, new object[] { new ColumnClickEventArgs(0) });
                Assert.Equal(Ui.Texts(files).OrderByDescending(t => t, StringComparer.CurrentCultureIgnoreCase), Ui.Texts(files));
            }
            finally
            {
                form.Close();
            }
            // The presenter drops its static reference when the form closes, so the next menu
            // click builds a new manager.
            Assert.Null(typeof(Presenter).GetField("_pluginManager", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        [Fact]
        public void UndoHistoryShowsTheDocumentsUndoAndRedoRecords()
        {
            var doc = new GH_Document();
            Ui.WithActiveDocument(doc, () =>
            {
                // With no records, the menu item shows a message instead of the window.
                var messages = Ui.AnswerDialogs(() => Ui.Click(Strings.CoreMenu_AddMenuFeatures_Undo_history));
                Assert.Equal(new[] { Strings.UndoRedoHistoryEmpty }, messages);

                // Three records are pushed, then one undo takes Third back, leaving Second as the
                // current record.
                foreach (var name in new[] { "First", "Second", "Third" })
                {
                    var panel = new GH_Panel();
                    doc.AddObject(panel, false);
                    doc.UndoServer.PushUndoRecord(name, new GH_AddObjectAction(panel));
                }
                doc.UndoServer.Undo();

                Ui.Click(Strings.CoreMenu_AddMenuFeatures_Undo_history);
            });
            // The history window is modeless, so it is still open after WithActiveDocument
            // returns.
            var form = Application.OpenForms.OfType<FormUndoHistory>().Single();
            try
            {
                var records = Ui.Field<ListView>(form, "_listRecords");
                // Records are listed newest first, and the current one is selected and bold.
                Assert.Equal(new[] { "Third", "Second", "First" }, Ui.Texts(records));
                var current = records.SelectedItems.Cast<ListViewItem>().Single();
                Assert.Equal("Second", current.Text);
                Assert.True(current.Font.Bold);
                var details = Ui.Field<ListView>(form, "_listDetails");
                // Column 1 of the details shows the record's Guid and its state; each
                // GH_UndoRecord rides on its item's Tag.
                Assert.Contains(((GH_UndoRecord)current.Tag).Guid.ToString(), Ui.Texts(details, 1));
                Assert.Contains(Strings.Undone, Ui.Texts(details, 1));

                // Selecting the top row redraws the details for Third.
                records.Items[0].Selected = true;
                Assert.Contains("Third", Ui.Texts(details, 1));
                Assert.Contains(Strings.Redone, Ui.Texts(details, 1));
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void UnblockRemovesTheZoneMarkOfTheChosenFilesAndReports()
        {
            var folder = Folders.DefaultAssemblyFolder;
            // Random names keep these files apart from real ones in the default assembly folder.
            // managed is a real assembly copied from GH_IO, and native and kept are plain text.
            var managed = Path.Combine(folder, "UnblockManaged" + Guid.NewGuid().ToString("N") + ".dll");
            var native = Path.Combine(folder, "UnblockNative" + Guid.NewGuid().ToString("N") + ".gha");
            var kept = Path.Combine(folder, "UnblockKept" + Guid.NewGuid().ToString("N") + ".dll");
            File.Copy(typeof(GH_IO.Serialization.GH_IWriter).Assembly.Location, managed);
            File.WriteAllText(native, "not an assembly");
            File.WriteAllText(kept, "not an assembly");
            // Each file gets a Zone.Identifier stream next to it, while unmarked gets none. The
            // scan must list only marked files.
            foreach (var file in new[] { managed, native, kept }) File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\nZoneId=3");
            var unmarked = Path.Combine(folder, "Unmarked" + Guid.NewGuid().ToString("N") + ".dll");
            File.WriteAllText(unmarked, "");

            var blocked = Unblock.CheckBlockedFilesInFolder(folder);
            Assert.Contains(managed, blocked);
            Assert.DoesNotContain(unmarked, blocked);

            // CheckGhaPath shows UnblockUi under the test platform. Its private _files entries
            // expose Name, Value (the path) and Selected, read here by reflection.
            var dialog = EtoTestPlatform.WindowsShownBy<UnblockUi>(Unblock.CheckGhaPath).Single();
            var files = Ui.Field<System.Collections.IEnumerable>(dialog, "_files").Cast<object>().ToList();
            var names = files.Select(f => (string)f.GetType().GetProperty("Name").GetValue(f)).ToList();
            // managed's entry names the assembly it contains, GH_IO.
            Assert.Contains(names, n => n.Contains(Path.GetFileName(managed)) && n.Contains("GH_IO"));
            Assert.Contains(names, n => n.Contains(Path.GetFileName(native)));
            // Every entry except kept is ticked, so kept must keep its mark.
            foreach (var file in files.Where(f => (string)f.GetType().GetProperty("Value").GetValue(f) != kept))
                file.GetType().GetProperty("Selected").SetValue(file, true);

            // OnUnblock is the dialog's private handler. Calling it removes the ticked marks and
            // shows a ReportUi.
            var report = EtoTestPlatform.WindowsShownBy<ReportUi>(() =>
                typeof(UnblockUi).GetMethod("OnUnblock", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, new object[] { null, EventArgs.Empty }))
                .Single();
            Assert.False(File.Exists(managed + ":Zone.Identifier"));
            Assert.False(File.Exists(native + ":Zone.Identifier"));
            Assert.True(File.Exists(kept + ":Zone.Identifier"));

            var text = Ui.Field<Eto.Forms.TextArea>(report, "_text");
            Assert.True(text.ReadOnly);
            // Each report line is a heading, four spaces and a path. native does not load as an
            // assembly, so it lands under the failed-load heading, and kept is absent.
            Assert.StartsWith(Strings.Unblock_GenerateUnblockReport_SuccesfulUnblock + "    " + managed, text.Text);
            Assert.Contains(Strings.Unblock_GenerateUnblockReport_FailLoad + "    " + native, text.Text);
            Assert.DoesNotContain(kept, text.Text);
            File.Delete(kept + ":Zone.Identifier");
        }

        [Fact]
        public void ShowVersionHistoryItemReportsTheWatermarkHistory()
        {
            // Before the watermark is enabled, the history report begins with the no-information
            // text.
            var empty = EtoTestPlatform.WindowsShownBy<ReportUi>(() => Ui.Click(Strings.CoreMenu_AddMenuFeatures_ShowVersionHistory)).Single();
            Assert.StartsWith(Strings.VersionTrack_ShowVersionHistory_NoVerInfoFound, Ui.Field<Eto.Forms.TextArea>(empty, "_text").Text);

            Ui.Click(Strings.CoreMenu_AddMenuFeatures_EnableVersionWatermarkInGH);
            try
            {
                var report = EtoTestPlatform.WindowsShownBy<ReportUi>(() => Ui.Click(Strings.CoreMenu_AddMenuFeatures_ShowVersionHistory)).Single();
                var text = Ui.Field<Eto.Forms.TextArea>(report, "_text").Text;
                Assert.StartsWith(Strings.VersionTrack_ShowVersionHistory_HistoryGH, text);
                Assert.Contains(ProjectHelper.Author, text);
            }
            finally
            {
                // Removal may ask through a dialog, so it runs under AnswerDialogs, which closes
                // whatever opens.
                Ui.AnswerDialogs(() => Ui.Click(Strings.CoreMenu_AddMenuFeatures_RemoveVersionWatermarkInGH));
            }
        }

        [Fact]
        public void AdjustFontSizesWindowIsKeptOnceAndItsButtonsResizeThePanels()
        {
            var doc = new GH_Document();
            var panel = new GH_Panel();
            doc.AddObject(panel, false);
            Ui.WithActiveDocument(doc, () =>
            {
                var windows = EtoTestPlatform.WindowsShownBy<AdjustSizeUi>(() =>
                {
                    // Two clicks must give one window, because the open window is reused.
                    Ui.Click(Strings.AdjustFontSizes);
                    Ui.Click(Strings.AdjustFontSizes);
                });
                var window = Assert.Single(windows);
                // The content is one StackLayout of buttons, keyed here by caption: +, - and
                // Reset.
                var buttons = ((Eto.Forms.StackLayout)window.Content).Items.Select(i => (Eto.Forms.Button)i.Control).ToDictionary(b => b.Text);

                var size = panel.Properties.Font.SizeInPoints;
                buttons["+"].PerformClick();
                Assert.True(panel.Properties.Font.SizeInPoints > size);
                buttons["-"].PerformClick();
                // Two steps down from one step up leave the font below its start size.
                buttons["-"].PerformClick();
                Assert.True(panel.Properties.Font.SizeInPoints < size);
                buttons["Reset"].PerformClick();
                // Reset sets 8 points divided by the system scale, compared to 3 decimals. At
                // scale 1 that is 8 points, and at scale 2 it is 4.
                Assert.Equal(8 / UiHelper.GetSystemScale(), panel.Properties.Font.SizeInPoints, 3);

                EtoTestPlatform.RaiseClosed(window);
                // Once the first window has closed, a click builds a new instance.
                var reopened = Assert.Single(EtoTestPlatform.WindowsShownBy<AdjustSizeUi>(() => Ui.Click(Strings.AdjustFontSizes)));
                Assert.NotSame(window, reopened);
                EtoTestPlatform.RaiseClosed(reopened);
            });
        }

        [Fact]
        public void TransferSettingsSavesTheTickedProvidersToABundleAndLoadsThemIntoFreshFolders()
        {
            // The whole test builds Eto forms directly, so it runs under the test platform.
            EtoTestPlatform.Run(() =>
            {
                Base[] settings = { new ConfigProvider(), new GrasshopperProvider(), new GrasshopperLibProvider() };
                // ShowModal on the proxy closes at once, so with no button clicked the window
                // reports Cancelled and gives no settings.
                Assert.Equal(Presenter.TransferWindowResult.Cancelled, Presenter.ShowTransferWindow(settings, out var none));
                Assert.Null(none);

                var form = new FormTransferSetting();
                form.AddSettings(settings);
                // _list holds one check box per provider, in AddSettings order and captioned with
                // the provider's name.
                var boxes = Ui.Field<Eto.Forms.StackLayout>(form, "_list").Items.Select(i => (Eto.Forms.CheckBox)i.Control).ToList();
                Assert.Equal(settings.Select(s => s.Name), boxes.Select(b => b.Text));
                boxes[1].Checked = true;
                // The second row of the content is the button row: the first button saves to a
                // file and the second loads from one.
                var buttons = ((Eto.Forms.StackLayout)((Eto.Forms.StackLayout)form.Content).Items[1].Control).Items.Select(i => (Eto.Forms.Button)i.Control).ToList();
                buttons[0].PerformClick();
                Assert.Equal(Presenter.TransferWindowResult.SaveToFile, form.Result);
                // Only ticked providers are returned, here just the second.
                Assert.Equal(new[] { settings[1] }, form.GetSelectedSettings());
                // With the other two ticked as well, all three providers go into the bundle below.
                boxes[0].Checked = boxes[2].Checked = true;
                buttons[1].PerformClick();
                Assert.Equal(Presenter.TransferWindowResult.LoadFromFile, form.Result);

                // Known values are placed in the config, the preview point style and the default
                // assembly folder before they are bundled.
                Config.Write("TransferTest", "kept");
                CentralSettings.PreviewPointStyle = PointStyle.X;
                var library = Path.GetFileName(HostFixture.TempFile("Transfer.gha"));
                File.WriteAllText(Path.Combine(Folders.DefaultAssemblyFolder, library), "library");
                var bundle = HostFixture.TempFile("settings.zip");
                Bundle.Save(bundle, form.GetSelectedSettings());

                var settingsDir = Environment.GetEnvironmentVariable("PANCAKE_SETTINGS_DIR");
                // The settings directory and the Grasshopper settings root now point at empty
                // temporary folders, and the config is reloaded. Values seen after loading can
                // only come from the bundle.
                Environment.SetEnvironmentVariable("PANCAKE_SETTINGS_DIR", HostFixture.TempFile("settings"));
                Folders.SettingsRoot = HostFixture.TempFile("grasshopper");
                Config.Reload();
                try
                {
                    Assert.Null(Config.Read("TransferTest", null));
                    Assert.True(Bundle.Load(bundle, settings));
                    Assert.Equal("kept", Config.Read("TransferTest", null));
                    Assert.Equal(PointStyle.X, CentralSettings.PreviewPointStyle);
                    Assert.Equal("library", File.ReadAllText(Path.Combine(Folders.DefaultAssemblyFolder, library)));
                    // The library file now exists, and a second load refuses to overwrite it with
                    // an IOException.
                    var refused = Assert.Throws<IOException>(() => Bundle.Load(bundle, settings));
                    Assert.Equal(Strings.GrasshopperLibProvider_LoadFromByteArray_CannotOverride, refused.Message);
                }
                finally
                {
                    // Puts back the variable, the settings root, the config and the default point
                    // style, even when an assertion fails.
                    Environment.SetEnvironmentVariable("PANCAKE_SETTINGS_DIR", settingsDir);
                    Folders.SettingsRoot = null;
                    Config.Reload();
                    CentralSettings.PreviewPointStyle = default(PointStyle);
                }
            });
        }

        [Fact]
        public void ExtraUserObjectPageAddsAndRemovesFoldersAndLoaderKeepsAndLoadsThem()
        {
            // The page is one of the component server's settings pages and sits under the
            // plug-in's category.
            var page = Instances.ComponentServer.SettingFrontends.OfType<ExtraUserObjectSetting>().Single();
            Assert.Equal("Pancake", page.Category);
            var old = Directory.CreateDirectory(HostFixture.TempFile("old")).FullName;
            var added = Directory.CreateDirectory(HostFixture.TempFile("added")).FullName;
            // Writes a .ghuser archive for a pcGetDocEnv component. A UserObject node holds the
            // component Guid, the given name as name, nickname, category and description, and the
            // serialized object in an Object chunk.
            void WriteUserObject(string folder, string name)
            {
                var archive = new GH_Archive();
                var chunk = archive.CreateTopLevelNode("UserObject");
                var obj = new pcGetDocEnv();
                chunk.SetGuid("ComponentGuid", obj.ComponentGuid);
                foreach (var item in new[] { "Name", "NickName", "Category", "Description" }) chunk.SetString(item, name);
                obj.Write(chunk.CreateChunk("Object"));
                archive.WriteToFile(Path.Combine(folder, name + ".ghuser"), true, false);
            }
            UserObjectLoader.SetExtraFolders(new[] { old });
            // A user object put in a saved folder loads with the UI-stage start-up tasks.
            WriteUserObject(old, "Saved Tool");
            // The loader's start-up work is queued on GhAction's private PostponedStartTasksUi
            // delegate. Only the tasks UserObjectLoader declares run here, with the active canvas.
            var startup = (Action<GH_Canvas>)typeof(GhAction).GetField("PostponedStartTasksUi", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            foreach (var task in startup.GetInvocationList().Where(t => t.Method.DeclaringType == typeof(UserObjectLoader)))
                task.DynamicInvoke(Instances.ActiveCanvas);
            Assert.IsType<pcGetDocEnv>(Instances.ComponentServer.EmitObject("Saved Tool"));
            // Added Tool lives in a folder the loader does not know yet, so it can load only once
            // the page adds that folder.
            WriteUserObject(added, "Added Tool");

            // The settings control is hosted in a shown form so its controls are created and
            // respond to clicks.
            var host = new Form();
            var control = page.SettingsUI();
            host.Controls.Add(control);
            host.Show();
            var list = Ui.Field<ListView>(control, "listView1");
            Assert.Equal(new[] { old }, Ui.Texts(list));

            // button2 opens a folder browser. The dialog form's private owner field gives the
            // FolderBrowserDialog, whose path is set before accepting.
            var messages = Ui.AnswerDialogs(Ui.Field<Button>(control, "button2").PerformClick, dialog =>
            {
                var browser = (FolderBrowserDialog)typeof(CommonDialog).Assembly.GetType("System.Windows.Forms.CommonDialog+DialogForm")
                    .GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
                browser.SelectedPath = added;
                dialog.AcceptButton.PerformClick();
            });
            Assert.Single(messages);
            Assert.Equal(new[] { old, added }, Ui.Texts(list));
            // Selecting the first row and pressing button1 removes old from the list.
            list.Items[0].Selected = true;
            Ui.Field<Button>(control, "button1").PerformClick();
            Assert.Equal(new[] { added }, Ui.Texts(list));
            host.Close();
            // After the host closes, the loader keeps only added, and the user object found there
            // can be made by name.
            Assert.Equal(new[] { added }, UserObjectLoader.ExtraFolders);
            Assert.IsType<pcGetDocEnv>(Instances.ComponentServer.EmitObject("Added Tool"));
        }
    }
}
