/*
 * Keeps settings in a dictionary loaded lazily from a UTF-8 key=value file and reports facts about
 * the host process and runtime. Reads and writes both go through Values while holding Lock. The
 * first access parses the file. Write updates the dictionary and rewrites the whole file. Reload
 * drops the dictionary so the next access parses the file again. Escaping lets backslashes and
 * line breaks survive the one-entry-per-line format. The environment is detected once and cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Pancake.PancakeMgr;
using Rhino;

namespace Pancake.Dataset
{
    /// <summary>
    /// Settings kept by key in a plain "key=value" file, Pancake/settings.txt under the roaming
    /// application data folder (or the folder PANCAKE_SETTINGS_DIR names), plus facts about the
    /// running host.
    /// </summary>
    public static class Config
    {
        const string SettingsFolderVariable = "PANCAKE_SETTINGS_DIR";
        const string SettingsFileName = "settings.txt";

        static readonly object Lock = new object();
        static Dictionary<string, string> _values;

        internal static string SettingsFilePath
        {
            get
            {
                // A set, non-empty variable takes precedence; otherwise the folder is Pancake
                // under roaming application data. The path is recomputed on every call, not
                // cached.
                var folder = Environment.GetEnvironmentVariable(SettingsFolderVariable);
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pancake");
                return Path.Combine(folder, SettingsFileName);
            }
        }

        static Dictionary<string, string> Values
        {
            get
            {
                // This getter takes no lock itself; TryGet and Write call it while holding Lock.
                if (_values != null) return _values;
                var values = new Dictionary<string, string>();
                var path = SettingsFilePath;
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        // The split is at the first '=', so values may contain '=' but keys
                        // cannot. For example, "a=b=c" gives key "a" and value "b=c".
                        var split = line.IndexOf('=');
                        // Lines without '=' and lines with an empty key (leading '=') are skipped.
                        // A repeated key keeps its last value.
                        if (split <= 0) continue;
                        values[line.Substring(0, split)] = Unescape(line.Substring(split + 1));
                    }
                }
                return _values = values;
            }
        }

        /// <summary>
        /// Forgets the values read, so the next read takes them from the settings file again.
        /// </summary>
        internal static void Reload()
        {
            lock (Lock)
                _values = null;
        }

        static bool TryGet(string key, out string value)
        {
            lock (Lock)
                return Values.TryGetValue(key, out value);
        }

        public static string Read(string key, string def) => TryGet(key, out var value) ? value : def;

        /// <summary>
        /// A stored value that bool.TryParse rejects falls back to def, just like a missing key.
        /// </summary>
        public static bool Read(string key, bool def) => TryGet(key, out var value) && bool.TryParse(value, out var b) ? b : def;

        /// <summary>
        /// In safe mode the stored value is ignored and <paramref name="safeModeValue"/> is returned.
        /// </summary>
        public static string Read(string key, string def, string safeModeValue) => SafeMode ? safeModeValue : Read(key, def);

        public static bool Read(string key, bool def, bool safeModeValue) => SafeMode ? safeModeValue : Read(key, def);

        public static void Write(string key, bool value) => Write(key, value.ToString());

        public static void Write(string key, string value)
        {
            lock (Lock)
            {
                // A null value is stored as an empty string, so the string Read later returns ""
                // rather than its default.
                Values[key] = value ?? string.Empty;
                var path = SettingsFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string>();
                foreach (var pair in Values)
                    lines.Add(pair.Key + "=" + Escape(pair.Value));
                // The file is regenerated from the dictionary in full and written without a
                // byte-order mark. Lines that were skipped on load are not carried over.
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes introduced for \r and \n are not
        /// doubled again. A value ending in a line break, such as "x" plus newline, is stored as
        /// x\n.
        /// </summary>
        static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");

        static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // A backslash followed by anything other than r or n yields that character as is,
                // so \\ gives one backslash. A lone trailing backslash is kept.
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    if (c == 'r') c = '\r';
                    else if (c == 'n') c = '\n';
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Set for this run only, at load time or when something goes wrong.
        /// </summary>
        public static bool SafeMode { get; set; }

        public static bool PreRelease { get; set; }

        public static FeatureManager Features { get; set; }

        /// <summary>
        /// These settings are looked up in the cached dictionary on each access, so they follow
        /// Write and Reload.
        /// </summary>
        public static bool DevMode => Read("DevMode", false);
        public static bool EnableBetaFeatures => Read("EnableBetaFeatures", false);
        public static bool PreventGeneratingSignature => Read("PreventGeneratingSignature", false);

        /// <summary>
        /// Holding Shift while invoking a command asks for its alternative behaviour.
        /// </summary>
        public static bool AlternativeMode => (Control.ModifierKeys & Keys.Shift) == Keys.Shift;

        /// <summary>
        /// The plug-in runs in a partially trusted (sandboxed) domain.
        /// </summary>
        public static bool IsInUntrustedMode => !AppDomain.CurrentDomain.IsFullyTrusted;

        public static bool IsMac => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// .NET Core or .NET 5+ rather than .NET Framework or Mono.
        /// </summary>
        public static bool IsNewNetRuntime
        {
            get
            {
                var description = RuntimeInformation.FrameworkDescription;
                // ".NET 6.0.0" passes both tests, while ".NET Framework 4.8.9032.0" fails the
                // second one.
                return description.StartsWith(".NET", StringComparison.Ordinal)
                       && !description.StartsWith(".NET Framework", StringComparison.Ordinal);
            }
        }

        public static bool IsInRhino => CurrentEnvironment == RunningEnvironment.Rhino;
        public static bool IsInteractive => !RhinoApp.IsRunningHeadless;

        static RunningEnvironment? _environment;

        /// <summary>
        /// Told by the host process's name.
        /// </summary>
        public static RunningEnvironment CurrentEnvironment => _environment ??= DetectEnvironment();

        static RunningEnvironment DetectEnvironment()
        {
            var process = Process.GetCurrentProcess().ProcessName;
            // The prefix check runs first, so a process name that starts with "Rhino" counts as
            // Rhino even if it also contains "Revit" or "compute".
            if (process.StartsWith("Rhino", StringComparison.OrdinalIgnoreCase))
                return RunningEnvironment.Rhino;
            if (process.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) >= 0)
                return RunningEnvironment.RhinoInsideRevit;
            if (process.IndexOf("compute", StringComparison.OrdinalIgnoreCase) >= 0)
                return RunningEnvironment.RhinoCompute;
            return RhinoApp.IsRunningHeadless ? RunningEnvironment.UnknownHeadless : RunningEnvironment.Unknown;
        }
    }
}
