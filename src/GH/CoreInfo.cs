/*
 * Registers the plug-in with Grasshopper and drives its startup. PancakeInfo supplies the library
 * metadata, and PancakePriority.PriorityLoad does the work at load time. It registers the hooks
 * needed in every mode, stops early in untrusted mode, checks for duplicate assembly copies and
 * loads features. It then wires handlers that run once a canvas exists, either from CanvasCreated
 * or directly through DelayedStart when a canvas is already active. Load errors are gathered in a
 * static list and reported through Tracing.Assert when the document editor's Shown event fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Pancake.Block;
using Pancake.Dataset;
using Pancake.GH.Tweaks;
using Pancake.Helper;
using Pancake.PancakeMgr;
using Pancake.UI;
using Pancake.Utility;
using Pancake.Utility.EventInterop;
using static Pancake.PancakeMgr.FeatureManager;

namespace Pancake.GH
{
    /// <summary>
    /// Undo record that blocks undoing: when undo reaches it, it shows a minor error naming the
    /// action and leaves the document unchanged, while redo does nothing.
    /// </summary>
    internal class UndoBlocker : IGH_UndoAction
    {
        /// <summary>
        /// Action label inserted into the error message; only the constructor sets it.
        /// </summary>
        private readonly string _name;

        public UndoBlocker(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Write and Read persist nothing and report success, so the record round-trips as empty.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            return true;
        }

        public void Undo(GH_Document doc)
        {
            UiHelper.MinorError("Pancake.Core.UndoBlocker", string.Format(Strings.UndoBlocker_Message, _name));
        }

        public void Redo(GH_Document doc)
        {
        }

        /// <summary>
        /// Neither undo nor redo touches the document, so no solution or display refresh is
        /// requested; State is the enum's default value.
        /// </summary>
        public bool ExpiresSolution => false;
        public bool ExpiresDisplay => false;
        public GH_UndoState State => default;
    }
}

namespace Pancake
{
    /// <summary>
    /// Metadata Grasshopper shows for the library; Version formats the updater's core version with
    /// four fields, e.g. 1.2.3.4.
    /// </summary>
    public class PancakeInfo : GH_AssemblyInfo
    {
        public static readonly Guid PancakeGuid = new Guid("c6c19589-ab63-4b60-8d7c-2c1b6d60fac7");

        public override string Name => "Pancake";

        public override Bitmap Icon => ComponentIcon.PancakeLogoLarge;

        public override string Description =>
            "Exchange files easily across versions, people & computers. Import/export JSON, XML, STL & any Rhino-supported format. And much more!";

        public override Guid Id => PancakeGuid;
        public override string AuthorName => "Example Author";
        public override string AuthorContact => "contact@author.example";

        public override string Version => Updater.CoreVersion.ToString(4);

        public override GH_LibraryLicense License => GH_LibraryLicense.commercial;
    }

    public class PancakePriority : GH_AssemblyPriority
    {
        /// <summary>
        /// Persisted switch, false when unset; when true, PriorityLoad returns Abort on its normal
        /// path. The setter stores the bool as text.
        /// </summary>
        internal static bool DisableComponents
        {
            get => Config.Read(ConfigDisableComponents, false);
            set => Config.Write(ConfigDisableComponents, value.ToString());
        }

        private const string ConfigDisableComponents = "DisableComponents";

        private const string UiTextIssue = "Pancake Load Issue";


        /// <summary>
        /// Built in PriorityLoad and attached to the UI in LoadNecessaryStartupHooks; stays null in
        /// untrusted mode or if loading throws first.
        /// </summary>
        internal static CoreMenu Menu = null;

        /// <summary>
        /// Set when the canvas-time hooks run, or at once in untrusted mode, where no hooks load.
        /// </summary>
        internal static bool StartupEventsProcessed { get; private set; } = false;
        /// <summary>
        /// True once DelayedStart has passed its untrusted-mode check.
        /// </summary>
        internal static bool DelayedStartup { get; private set; } = false;
        /// <summary>
        /// Milliseconds PriorityLoad took; stays -1 if it returned early or threw.
        /// </summary>
        internal static int LoadTime = -1;
        /// <summary>
        /// Created lazily by AppendLoadErrorMessage; null means nothing was recorded.
        /// </summary>
        private static List<string> _errorMsg = null;
        /// <summary>
        /// Fixed id under which every load-error report is raised.
        /// </summary>
        private static readonly Guid PancakeLoadErrorGuid = new Guid("{DDB44C11-39C6-4749-A76C-C929A33ACDBC}");

        /// <summary>
        /// Order matters. Hooks needed in every mode come first. Untrusted mode then returns before
        /// anything else. The duplicate check and the Shift key both decide safe mode before
        /// features load and before optional hooks are skipped. Any exception is queued for the
        /// error window and Proceed is returned, so components still load.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            var loadWatch = Stopwatch.StartNew();
            try
            {
                LoadAbsolutelyNeededHooks();

                // Untrusted mode skips everything else, including the DisableComponents check, so
                // it always returns Proceed.
                if (Config.IsInUntrustedMode)
                {
                    StartupEventsProcessed = true;
                    return GH_LoadingInstruction.Proceed;
                }

                // A duplicate copy forces safe mode; the matching message is already queued by the
                // check.
                if (!UiCheckDuplicatedAssembly())
                    Config.SafeMode = true; // disable stuffs to avoid further breaking

                CheckDotNetCoreRuntime();

                Menu = new CoreMenu();

                // Holding Shift during load turns on safe mode unless it is already on.
                if (!Config.SafeMode)
                    Config.SafeMode = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;

                GlobalizationResolver.ProcessUICulture();

                // register events
                Instances.CanvasCreated += LoadNecessaryStartupHooks;


                // Features get the PreUI stage now. Their UI stage runs later in
                // LoadNecessaryStartupHooks, which is subscribed to CanvasCreated just above.
                Config.Features = new FeatureManager();
                Config.Features.LoadFeatures();
                Config.Features.ProcessStartupHook(LoadStage.PreUI);


                // In safe mode the resource resolver and postponed tasks are not hooked, but the
                // menu and error window still are.
                if (!Config.SafeMode)
                {
                    RegisterI18NResolver();
                    AddStartupHook();
                    Instances.CanvasCreated += GhAction.PostponedStart;
                }

                // An existing canvas means CanvasCreated will not fire for it, so the canvas-time
                // startup is run directly.
                if (Instances.ActiveCanvas != null)
                {
                    // in case we are loaded after the canvas has already been created
                    DelayedStart();
                }

                Instances.ComponentServer.AddCategoryIcon("Pancake", ComponentIcon.PancakeLogoLarge);
                Instances.ComponentServer.AddCategorySymbolName("Pancake", 'P');

                LoadTime = (int)loadWatch.ElapsedMilliseconds;
                // DisableComponents only applies here; the catch path always returns Proceed.
                return DisableComponents ? GH_LoadingInstruction.Abort : GH_LoadingInstruction.Proceed;
            }
            catch (Exception e)
            {
                AppendLoadErrorMessage(
                    "Pancake failed to load. Some features may not work. Please send the attached information to the author." +
                    "\r\n\r\n" + e);
                return GH_LoadingInstruction.Proceed; // continue
            }
        }

        private static void LoadAbsolutelyNeededHooks()
        {
            VolatileState.RegisterEvents();
        }

        /// <summary>
        /// Outside dev mode nothing happens; in dev mode the property is read and its value
        /// discarded.
        /// </summary>
        private static void CheckDotNetCoreRuntime()
        {
            if (!Config.DevMode)
                return;

            _ = Config.IsNewNetRuntime;
        }


        /// <summary>
        /// Load important hooks after UI creation
        /// </summary>
        private static void LoadNecessaryStartupHooks(GH_Canvas canvas)
        {
            // Runs either from CanvasCreated or from DelayedStart, in safe mode too; both paths register
            // the load-error window and the menu.
            StartupEventsProcessed = true;
            RegisterPancakeErrorWindow(canvas);
            // The UI stage follows the PreUI stage from PriorityLoad, once a canvas exists.
            Config.Features.ProcessStartupHook(LoadStage.UI);

            // The menu built during PriorityLoad is attached only now that the UI exists.
            Menu.RegisterMenu();
        }

        private static void RegisterI18NResolver()
        {
            // Lets GlobalizationResolver answer failed assembly loads for localized resources;
            // skipped in safe mode.
            AppDomain.CurrentDomain.AssemblyResolve += GlobalizationResolver.ResourceResolver;
        }

        /// <summary>
        /// Performs the canvas-time startup against the active canvas when CanvasCreated has
        /// already passed. Untrusted mode only marks startup as processed, and safe mode skips the
        /// postponed tasks, as in PriorityLoad.
        /// </summary>
        internal static void DelayedStart()
        {
            if (Config.IsInUntrustedMode)
            {
                StartupEventsProcessed = true;
                return;
            }

            DelayedStartup = true;

            var canvas = Instances.ActiveCanvas;
            LoadNecessaryStartupHooks(canvas);
            if (!Config.SafeMode)
                GhAction.PostponedStart(canvas);
        }

        /// <summary>
        /// Fills GhAction's two task lists: the update check goes into PostponedStartTasks and the
        /// canvas-bound handlers into PostponedStartTasksUi. Called only outside safe mode, before
        /// PostponedStart is subscribed.
        /// </summary>
        private void AddStartupHook()
        {
            GhAction.PostponedStartTasks += Updater.CheckNewerVersion;

            // On Mac, Unblock.OnCanvasCreated is not registered.
            if (!Config.IsMac)
                // Mac doesn't like component enumeration
                GhAction.PostponedStartTasksUi += Unblock.OnCanvasCreated;

            GhAction.PostponedStartTasksUi += HangDetector.RegisterUiThread;
            GhAction.PostponedStartTasksUi += VersionTrack.RegisterChangeEvent;
            GhAction.PostponedStartTasksUi += HighlightManager.RegisterSharedHighlightArtist;
            GhAction.PostponedStartTasksUi += LocalizationHelper.RegisterDocumentEvents;


            GhAction.PostponedStartTasksUi += LoadExtensionManager;
            GhAction.PostponedStartTasksUi += UserObjectLoader.LoadExtraFolders;

            GhAction.PostponedStartTasksUi += EventBroadcasterHub.SetUp;
            GhAction.PostponedStartTasksUi += RhinoDocOpenSaveEvent.RegisterEvents;
            GhAction.PostponedStartTasksUi +=
                BlockDefinitionInDoc.RegisterEvents;
        }

        private static void RegisterPancakeErrorWindow(GH_Canvas obj)
        {
            // Without a document editor no window is subscribed, so queued errors are not shown.
            if (!Instances.IsDocumentEditor) return;

            Instances.DocumentEditor.Shown += ThrowOnPancakeLoadError;
        }

        private static void AppendLoadErrorMessage(string msg)
        {
            if (_errorMsg == null)
                _errorMsg = new List<string>();

            _errorMsg.Add(msg);
        }

        /// <summary>
        /// Joins the queued messages with a blank line between each pair, so two messages give "A",
        /// an empty line, then "B". Does nothing when the list is null or empty.
        /// </summary>
        private static void ThrowOnPancakeLoadError(object sender, EventArgs args)
        {
            if (_errorMsg == null || _errorMsg.Count == 0)
                return;

            var msg = string.Join(Environment.NewLine + Environment.NewLine, _errorMsg);
            Tracing.Assert(PancakeLoadErrorGuid, "Pancake runs into load error." + Environment.NewLine + msg);
        }

        private void LoadExtensionManager(GH_Canvas canvas)
        {
            ExtensionManager.EnsureDefaultManager();
        }

        /// <summary>
        /// Returns true when one copy is loaded. Otherwise it queues a message that depends on
        /// whether the versions differ and returns false, which makes PriorityLoad enter safe mode.
        /// </summary>
        private static bool UiCheckDuplicatedAssembly()
        {
            if (!HasDuplicatedPancakeInstance(out var versionMismatch))
                return true;

            if (versionMismatch)
            {
                AppendLoadErrorMessage(
                    "Two versions of Pancake are loaded at the same time. This WILL cause issues. Please check and remove duplicated files.\r\n" +
                    "This is usually caused by duplicated files in different locations.");
            }
            else
            {
                AppendLoadErrorMessage(
                    "Pancake are loaded multiple times. This WILL cause issues. Please check and remove duplicated files.\r\n" +
                    "This may be caused by Pancake extensions loaded before the Pancake itself, try removing all Pancake extensions.\r\n" +
                    "Do not drag Pancake into Grasshopper again if Pancake is already loaded.");
            }

            return false;
        }

        /// <summary>
        /// Counts loaded assemblies sharing this assembly's simple name; two or more means
        /// duplicates. For example, copies at 1.0 and 1.1 give count 2 with versionMismatch true,
        /// and two 1.0 copies give count 2 with it false.
        /// </summary>
        private static bool HasDuplicatedPancakeInstance(out bool versionMismatch)
        {
            var name = typeof(PancakePriority).Assembly.GetName();
            var thisName = name.Name;
            var thisVersion = name.Version;
            var count = 0;
            versionMismatch = false;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = assembly.GetName();
                if (n.Name != thisName) continue;

                count++;
                if (n.Version != thisVersion) versionMismatch = true;
            }

            return count >= 2;
        }

        [Conditional("DEBUG")]
        private void DebugTask()
        {
            Console.WriteLine(WIPHelper.IsHatchBasePointAvailable);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }
    }
}
