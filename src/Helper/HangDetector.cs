/*
 * Protects open Grasshopper documents when the UI thread stops responding by watching that thread
 * and saving a copy of the top-level document, plus an optional text report, once a hang is
 * detected. RegisterUiThread runs first: it records the calling thread, hooks document-open
 * warnings and starts a ThreadMonitor whose callback is EmergencySave. Save folders come from a
 * strategy that is read from Config in the static constructor and written back by the property
 * setters. File names carry the PancakeEmergency signature, which DocServerAddEvent later uses to
 * recognise recovery files when they are reopened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Pancake.UI;
using Grasshopper.Kernel.Special;
using Pancake.Dataset;
using Pancake.GH.Tweaks;
using Pancake.Utility;

namespace Pancake.Helper
{
    internal static class HangDetector
    {
        /// <summary>
        /// Set when this environment cannot host the detector; once true, InitHangDetector and
        /// ChangeState do nothing.
        /// </summary>
        internal static bool _internalDisabled = false;
        static Thread _ghuiThread = null;
        internal static ThreadMonitor _monitor;

        private const string ConfigForceIdling = "HangDetector:ForceIdlingApproach";
        
        /// <summary>
        /// Null means the setting has not been read yet; the getter loads it from Config once and
        /// caches it.
        /// </summary>
        internal static bool? _forceIdlingApproach;
        public static bool ForceIdlingApproach
        {
            get
            {
                if (_forceIdlingApproach == null)
                {
                    bool b = Config.Read(ConfigForceIdling, false, false);
                    _forceIdlingApproach = b;
                    return b;
                }

                return (bool)_forceIdlingApproach;
            }
            set
            {
                // A null cache never equals a bool, so the first assignment always persists the
                // value.
                if(_forceIdlingApproach == value) return;
                _forceIdlingApproach = value;
                Config.Write(ConfigForceIdling, value);
            }
        }

        /// <summary>
        /// Read once in the static constructor and has no public setter, so a changed setting only
        /// takes effect in a later session.
        /// </summary>
        public static bool Enabled { get; private set; } = false;
        
        #region Config

        const string FilenameSignature = "PancakeEmergency";
        
        const string ConfigAlternativeFolder = "HangAltFolder";
        const string ConfigSaveLocation = "HangSaveLocation";
        const string ConfigAlsoSaveHangInfo = "HangSaveDiagInfo";
        const string ConfigWarnWhenOpenRecoveryFile = "WarnIfOpenRecovery";
        
        static string _alternativeFolder;
        static SaveLocationStrategy _saveLocation;
        static bool _saveHangInfo;
        static bool _warnWhenOpenRecoveryFile;
        
        public enum SaveLocationStrategy
        {
            OriginalLocation = 0,
            DesignatedLocation = 1,
            SubFolder = 2,
        }
        
        /// <summary>
        /// Loads every persisted setting before first use. A stored save location that does not
        /// parse or lies outside 0..2 falls back to OriginalLocation; for example "5" becomes 0.
        /// </summary>
        static HangDetector()
        {
            _alternativeFolder = Config.Read(ConfigAlternativeFolder, "", "");
            _saveHangInfo = Config.Read(ConfigAlsoSaveHangInfo, true, true);
            _warnWhenOpenRecoveryFile = Config.Read(ConfigWarnWhenOpenRecoveryFile, true, false);
            Enabled = Config.Read("EnableHangProtection", true, false);
            if (!int.TryParse(Config.Read(ConfigSaveLocation, "0", ""), out int loc) || loc < 0 || loc > 2)
                loc = 0;
            _saveLocation = (SaveLocationStrategy)loc;
        }
        #endregion
        
        #region Public Method
        
        /// <summary>
        /// Must be called on the thread that is to be watched, because Thread.CurrentThread is
        /// captured as the UI thread. A second call returns at once, so registration and monitor
        /// start happen once per session.
        /// </summary>
        internal static void RegisterUiThread(GH_Canvas canvas)
        {
            if(_ghuiThread != null)
                return;
            
            // Forcing idle approach with Rhino.Inside
            if(ForceIdlingApproach && !Config.IsInRhino)
            {
                if(Config.IsInteractive)
                    UiHelper.Information("Hang Protection is configured to work with the Idling approach which is not supported with Rhino.Inside.\r\n" +
                                         "Reverted back to the normal approach.\r\n" +
                                         "If you don't understand this message, something is wrong. Please contact the author.");
                
                // Idling approach doesn't work on Mac
                if(Config.IsMac)
                {
                    // On Mac the detector is switched off for the session instead of falling back.
                    _internalDisabled = true;
                    return;
                }

                // Resets only the cached value and does not persist it, so the stored setting
                // stays forced; this call then returns without capturing the thread or starting
                // the monitor.
                _forceIdlingApproach = false;
                return;
            }
            if (Config.CurrentEnvironment == RunningEnvironment.RhinoCompute)
            {
                LogUtility.Information("Hang Protection is disabled in rhino.compute sessions.");
                _internalDisabled = true;
            }
            // Without a document editor or in safe mode there is no canvas to protect, so the
            // detector is disabled and nothing is hooked.
            if (Instances.DocumentEditor == null || Config.SafeMode)
            {
                _internalDisabled = true;
                return;
            }
            
            try
            {
                _ghuiThread = Thread.CurrentThread;
            }
            catch(Exception ex)
            {
                LogUtility.Error("HangDetector fail to start. "+ex);
                _internalDisabled = true;
            }
            
            // The open-warning hook is attached before the monitor starts, and even when thread
            // capture failed above.
            RegisterDocServerAddMonitor();
            
            InitHangDetector();
        }

        static void RegisterDocServerAddMonitor()
        {
            // Recovery file shouldn't be here anymore
            Instances.DocumentServer.DocumentAdded += DocServerAddEvent;
        }
        
        /// <summary>
        /// Fires for every document added to the server. It only asks the user when warnings are
        /// on, the document is top-level, its saved path contains the recovery signature and
        /// solutions are still enabled.
        /// </summary>
        static void DocServerAddEvent(GH_DocumentServer sender, GH_Document doc)
        {
            if(!WarnIfOpenRecovery) return;
            // Having owner is a signature that it is not in top-level of usage
            if(doc.Owner != null) return;
            if(string.IsNullOrEmpty(doc.FilePath)) return;
            if(doc.FilePath.IndexOf(FilenameSignature) < 0) return;
            if(!GH_Document.EnableSolutions) return;
            
            // Such file has been opened
            // GH_Document.EnableSolutions is a necessary criterion unless something weird has been changed
            if(UiHelper.AskYesNo(Strings.DocServerAddEvent_OpenRecoveryWarning))
            {
                // Disables solving globally so the reopened recovery file does not rerun whatever
                // caused the hang.
                GH_Document.EnableSolutions = false; // Directly suppressed the event, we will solve by ourselves
            }
        }
        
        /// <summary>
        /// Success reading the ACL is taken as write access. A null path yields false; on Windows a
        /// missing path throws and yields false too.
        /// </summary>
        internal static bool HasWriteAccessToFolder(string folderPath)
        {
            if(Config.IsMac || Environment.OSVersion.Platform == PlatformID.Unix) return folderPath != null; // Mac and Mono elsewhere don't have the get-able ACL yet.
            
            try
            {
                Directory.GetAccessControl(folderPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        public static bool AlsoSaveDiagnosticInfo
        {
            get => _saveHangInfo;
            set
            {
                _saveHangInfo = value;
                Config.Write(ConfigAlsoSaveHangInfo, value);
            }
        }
        
        public static bool WarnIfOpenRecovery
        {
            get => _warnWhenOpenRecoveryFile;
            set
            {
                _warnWhenOpenRecoveryFile = value;
                Config.Write(ConfigWarnWhenOpenRecoveryFile, value);
            }
        }
        
        public static SaveLocationStrategy SaveLocation
        {
            get => _saveLocation;
            set
            {
                _saveLocation = value;
                Config.Write(ConfigSaveLocation, ((int)_saveLocation).ToString());
            }
        }
        
        /// <summary>
        /// An empty stored folder is reported as null, so callers can test for one case only.
        /// </summary>
        internal static string AlternativeFolder
        {
            get
            {
                if(string.IsNullOrEmpty(_alternativeFolder))
                    return null;
                return _alternativeFolder;
            }
            set
            {
                _alternativeFolder = value;
                if(string.IsNullOrEmpty(_alternativeFolder))
                {
                    Config.Write(ConfigAlternativeFolder, "");
                    return;
                }
                Config.Write(ConfigAlternativeFolder, _alternativeFolder);
            }
        }
        
        /// <summary>
        /// Chooses where a save goes under the configured strategy and falls back to the given
        /// folder whenever the target is unusable. DesignatedLocation with no alternative folder
        /// set passes null to HasWriteAccessToFolder, which yields false, so the input folder is
        /// kept. SubFolder turns "C:\Temp" into "C:\Temp\EmergencySave", creating it on demand.
        /// </summary>
        internal static string WrapFolderIfRequired(string folder)
        {
            switch(SaveLocation)
            {
                case SaveLocationStrategy.OriginalLocation:
                    return folder;
                case SaveLocationStrategy.DesignatedLocation:
                    if (!HasWriteAccessToFolder(AlternativeFolder))
                        return folder;
                    
                    return AlternativeFolder;
                case SaveLocationStrategy.SubFolder:
                    try
                    {
                        string newFolder = Path.Combine(folder, SubfolderName);
                        if (!Directory.Exists(newFolder) && Directory.CreateDirectory(newFolder) == null)
                            return folder;
                        if (!HasWriteAccessToFolder(newFolder))
                            return folder;
                        return newFolder;
                    }
                    catch
                    {
                        // Any I/O or permission error while creating the subfolder keeps the
                        // original folder, so the save itself can still be attempted.
                        return folder;
                    }
                default:
                    return folder;
            }
            
        }
        
        /// <summary>
        /// Only the extension is changed, so the timestamp is inserted before it: an existing
        /// "plan_PancakeEmergency.gh" becomes "plan_PancakeEmergency.yy_MM_dd_HH_mm_ss.gh" with the
        /// current UTC time filled in.
        /// </summary>
        internal static string ResolveCollision(string filepath)
        {
            if(!File.Exists(filepath)) return filepath;
            
            string supplement = DateTime.UtcNow.ToString("yy_MM_dd_HH_mm_ss");
            return Path.ChangeExtension(filepath, supplement + Path.GetExtension(filepath));
        }
        
        /// <summary>
        /// Builds a timestamped .gh and .txt pair in the temp folder. doNotWrap skips the strategy
        /// folder, and the emergency path uses it as the last fallback once a wrapped location has
        /// failed.
        /// </summary>
        internal static void GenerateTempPath(out string filePath, out string reportPath, bool doNotWrap = false)
        {
            string tempfolder = PathHelper.GetTempPath();
            if(!doNotWrap)
                tempfolder = WrapFolderIfRequired(tempfolder);
            filePath = Path.Combine(tempfolder, FilenameSignature+"_" + DateTime.UtcNow.ToString("yy_MM_dd_HH_mm_ss") + ".gh");
            reportPath = Path.Combine(tempfolder, FilenameSignature+"_" + DateTime.UtcNow.ToString("yy_MM_dd_HH_mm_ss") + ".txt");
        }
        
        /// <summary>
        /// Writes a last-resort copy with the ".pancake_catastrophic" suffix appended after ".gh".
        /// It walks up through owner documents first, so a cluster's content is saved as part of
        /// its top-level file.
        /// </summary>
        internal static void CatastrophicSave()
        {
            var doc = Instances.ActiveCanvas?.Document;
            if(doc == null) return;
            
            // Finding the top most doc
            const int limit = 100;
            int i = limit;
            while (doc.Owner != null && i>0)
            {
                doc = doc.Owner.OwnerDocument();
                if (doc == null) return;
                i--;
            }
            // More than 100 owner levels is treated as a loop, and nothing is saved.
            if (i <= 0) return;
        
            GenerateTempPath(out string filePath, out string reportPath);
            CustomizedDocSaver.CatastrophicSave(doc, filePath+".pancake_catastrophic");
        }
        
        /// <summary>
        /// Passed to ThreadMonitor as its callback together with a stack trace. It saves next to
        /// the document when it has a path in a writable folder; otherwise, or after a failed save,
        /// it saves to the temp folder.
        /// </summary>
        internal static void EmergencySave(StackTrace stacktrace)
        {
            var doc = Instances.ActiveCanvas?.Document;
            if(doc == null) return;
            
            // Finding the top most doc
            const int limit = 100;
            int i = limit;
            while (doc.Owner != null && i>0)
            {
                doc = doc.Owner.OwnerDocument();
                if (doc == null) return;
                i--;
            }
            if(i <= 0)
            {
                LogUtility.Error("HangDetector: Cluster too deep. Possible self-looping. Emergency save aborted.");
                return;
            }
            
            // Unsaved documents have no FilePath, and a folder that fails the ACL read cannot be
            // used, so both go to the temp folder.
            string filePath = "", reportPath = "";
            if(string.IsNullOrEmpty(doc.FilePath) || !HasWriteAccessToFolder(Path.GetDirectoryName(doc.FilePath)))
            {
                GenerateTempPath(out filePath, out reportPath);
            }
            else
            {
                string savefolder = WrapFolderIfRequired(Path.GetDirectoryName(doc.FilePath));
                filePath = Path.Combine(savefolder, Path.GetFileNameWithoutExtension(doc.FilePath)+ "_"+FilenameSignature +".gh");
                reportPath = Path.Combine(savefolder, Path.GetFileNameWithoutExtension(doc.FilePath)+ "_"+FilenameSignature +".txt");

                // An exception while checking for existing files falls back to unwrapped temp
                // names.
                try // In case user hack the api
                {
                    filePath = ResolveCollision(filePath);
                    reportPath = ResolveCollision(reportPath);
                }
                catch
                {
                    GenerateTempPath(out filePath, out reportPath, true);
                }
            }
            
            try
            {
                bool fail = false, mayStillGood = false;
                // A failed first save is retried once in the unwrapped temp folder; fail records
                // that both attempts failed.
                if (!GhFileOperation.QuickSaveGh(doc, filePath, out mayStillGood))
                {
                    GenerateTempPath(out filePath, out reportPath, true);
                    if (!GhFileOperation.QuickSaveGh(doc, filePath, out mayStillGood))
                    {
                        fail = true;
                    }
                }
                
                // The report is written only when the save reported mayStillGood as false and
                // diagnostics are enabled; any error while writing it is swallowed so it cannot
                // affect the saved file.
                if(!mayStillGood && AlsoSaveDiagnosticInfo)
                try
                {
                    string reportContent = "";
                    if (fail)
                        reportContent += "**FAIL TO SAVE YOUR FILE** A catastrophe-failsafe file may be available.\r\n";

                    reportContent += Strings.HangDetector_EmergencySave_LostResponsiveness;
                    
                    // Stack analysis is skipped under the Idling approach or on the newer .NET
                    // runtime; only the fallback message is appended.
                    if (_monitor.IsIdlingApproach || Config.IsNewNetRuntime)
                    {
                        if(Config.IsNewNetRuntime)
                            reportContent += "Detailed information is not supported with .NET 6+.";
                        else if(Config.IsMac)
                            reportContent += "Detailed information is not supported on macOS.";
                        else
                            reportContent += "Detailed information is not supported with the Idling approach.";
                    }
                    else
                    {
                        var frames = stacktrace?.GetFrames();
                        if (frames == null || frames.Length == 0)
                        {
                            reportContent += Strings.HangDetector_EmergencySave_EmptyStacktrace;
                        }
                        else
                        {
                            // Frame 0 is the innermost call, which is looked up in the known-hang
                            // table by method and type name.
                            MethodBase method = frames[0].GetMethod();
                            if (method != null)
                            {
                                string info = HangInfo.QueryHangInfo(method.Name, method.DeclaringType?.Name);
                                if (!string.IsNullOrEmpty(info))
                                {
                                    reportContent += info + "\r\n";
                                }
                            }

                            // Assume what bring lost responsiveness
                            string guessedReason = string.Empty;
                            // Find all GH_Component in the stack trace
                            foreach (StackFrame frame in frames)
                            {
                                Type declareInType = frame.GetMethod().DeclaringType;
                                if(declareInType == null) continue;
                                if (frame.GetMethod().IsStatic) continue;
                                if (!ReflectionHelper.IsSubclassOfRawGeneric(typeof(GH_Component), declareInType)) continue;
                                
                                guessedReason += string.Format(Strings.HangDetector_EmergencySave_PossibleCause,
                                    declareInType.Name, declareInType.Assembly.FullName);
                                break;
                            }

                            if (string.IsNullOrEmpty(guessedReason))
                            {
                                guessedReason = Strings.HangDetector_EmergencySave_NoPossible;
                            }

                            reportContent += guessedReason;
                        }
                        reportContent += Strings.HangDetector_EmergencySave_StackTraceDiag + stacktrace;
                    }
                    if (!string.IsNullOrEmpty(reportContent))
                    {
                        File.WriteAllText(reportPath, reportContent);
                    }
                }
                catch (Exception)
                {
                    /* ignore */
                }
            }
            catch (Exception)
            {
                // Reached if the save path throws; Grasshopper's own backup is tried instead, and
                // its errors are ignored because nothing further can be done.
                try
                {
                    new GH_DocumentIO(doc).SaveBackup();
                }
                catch(Exception)
                {
                    //ignore
                }
            }
        }
        #endregion
        
        /// <summary>
        /// Creates and starts the monitor only when the environment allows it and the user setting
        /// is on.
        /// </summary>
        internal static void InitHangDetector()
        {
            if (_internalDisabled || !Enabled) return;
            _monitor = new ThreadMonitor(_ghuiThread, EmergencySave);
            _monitor.Run();
        }

        /// <summary>
        /// Returns true when the monitor is already in the requested state or cannot exist, and
        /// otherwise the result of Run or Cancel. Turning off with no monitor is a successful
        /// no-op; turning on lazily creates one.
        /// </summary>
        internal static bool ChangeState(bool Switch)
        {
            if(_internalDisabled) return true;
            if(_monitor == null)
            {
                if(Switch)
                    _monitor = new ThreadMonitor(_ghuiThread, EmergencySave);
                else
                    return true;
            }
            if(_monitor.IsRunning == Switch) return true;
            return Switch ? _monitor.Run() : _monitor.Cancel();
        }
        
        const string SubfolderName = "EmergencySave";
    }
}
