/*
 * Writes timestamped log lines to a per-process file in the temp folder. The on/off switch and the
 * minimum level are read from Config once, when the type is first used, and written back when
 * changed. Logging is forced on under Rhino.Compute or in dev mode and forced off in untrusted
 * mode. Every level method goes through Log, which filters by level, opens the file on first use,
 * and writes and flushes each entry. A failure to open or write sets a flag that stops all later
 * logging.
 */
using System;
using System.IO;

using System.Diagnostics;


using Pancake.Dataset;


using Pancake.Attributes;

using Rhino;
using Rhino.Runtime;
using GH_IO.Serialization;

using Grasshopper.Kernel;
using Pancake.Interfaces;

using Grasshopper.Kernel.Types;

namespace Pancake.Utility
{
    internal static class LogUtility
    {
        private const string ConfigName = "EnableLog";
        private const string ConfigNameLevel = "MinimumLogLevel";
        private const bool ASYNC_FLUSH = false;

        /// <summary>
        /// Untrusted mode outranks enforcement, which outranks the stored setting. Only the initial
        /// value is decided here; the Enabled setter can change it later.
        /// </summary>
        private static bool _enabled = (IsLoggingEnforced() || Config.Read(ConfigName, false)) && IsLoggingAllowed();

        private static int _logLevel = GetConfigLogLevel();


        private static bool IsLoggingEnforced()
        {
            if (Config.CurrentEnvironment == RunningEnvironment.RhinoCompute)
                return true;

            if (Config.DevMode)
                return true;


            return false;
        }

        private static bool IsLoggingAllowed()
        {
            if (Config.IsInUntrustedMode)
                return false;

            return true;
        }

        /// <summary>
        /// Falls back to Warning when the stored text is not an integer or lies outside 0 to
        /// Critical. For example, "abc" or "-1" both yield Warning.
        /// </summary>
        private static int GetConfigLogLevel()
        {
            var succ = int.TryParse(Config.Read(ConfigNameLevel, ((int)LogLevel.Warning).ToString()), out var lv);
            if (lv < 0 || lv > (int)LogLevel.Critical)
                succ = false;

            return succ ? lv : (int)LogLevel.Warning;
        }



        public static bool Enabled
        {
            get => _enabled;
            set
            {
                // Config is written only on an actual change.
                if (value == _enabled)
                    return;

                _enabled = value;
                Config.Write(ConfigName, value);
            }
        }

        public static LogLevel MinimumLogLevel
        {
            get => (LogLevel)_logLevel;
            set
            {
                if (_logLevel == (int)value)
                    return;

                _logLevel = (int)value;
                Config.Write(ConfigNameLevel, _logLevel.ToString());
            }

        }



        /// <summary>
        /// The process id keeps concurrent Rhino instances in separate files, for example
        /// Pancake.1234.log.
        /// </summary>
        public static string GetLogPath() => Path.Combine(PathHelper.GetTempPath(), $"Pancake.{Process.GetCurrentProcess()?.Id ?? 0}.log");





        /* LOGGING */

        private static FileStream _stream;
        private static StreamWriter _writer;

        [Conditional("DEBUG")]
        public static void StrictDebug(string msg)
        {
        }

        public static void Debug(string msg) => Log(LogLevel.Debug, msg);

        public static void Information(string msg) => Log(LogLevel.Information, msg);

        public static void Warning(string msg) => Log(LogLevel.Warning, msg);

        public static void Error(string msg) => Log(LogLevel.Error, msg);

        public static void Critical(string msg) => Log(LogLevel.Critical, msg);


        public static void Log(LogLevel level, string entry)
        {
            // The level test is inclusive: with the minimum at Warning, Warning, Error and
            // Critical pass.
            if (!Enabled || !level.MoreSeriousThan(MinimumLogLevel))
                return;

            if (!EnsureLogFile())
                return;


            entry = $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] [{level.ToString()}]: {entry}";

            try
            {
                _writer.WriteLine(entry);
                // Each entry is flushed at once so the file stays current if the process ends
                // abruptly.
                _writer.Flush();
            }
            catch { _logFail = true; }
        }

        private static async void WriteAndFlushAsync(string entry)
        {
            await _writer.WriteLineAsync(entry);
            _writer.FlushAsync();
        }

        private static bool _logFail = false;
        public static bool FailToOpenLog => _logFail;

        /// <summary>
        /// Opens the file once and reuses it. Append mode keeps earlier text already in the file.
        /// Closing the stream is registered with ClrEndMonitor for runtime shutdown.
        /// </summary>
        private static bool EnsureLogFile()
        {
            if (_logFail)
                return false;

            if (_stream != null)
                return true;

            try
            {
                _stream = new FileStream(GetLogPath(), FileMode.Append, FileAccess.Write);
                _writer = new StreamWriter(_stream);

                ClrEndMonitor.AddClrEndAction(() => _stream?.Close());
                return true;
            }
            catch
            {
                _logFail = true;
                return false;
            }
        }

        /// <summary>
        /// Relies on the enum's numeric order rising with severity.
        /// </summary>
        public static bool MoreSeriousThan(this LogLevel toTest, LogLevel crit) => toTest >= crit;

        /// <summary>
        /// Any Grasshopper level other than Warning, Error and Remark maps to Debug.
        /// </summary>
        public static LogLevel ToLogLevel(this GH_RuntimeMessageLevel ghLevel) => ghLevel switch
        {
            GH_RuntimeMessageLevel.Warning => LogLevel.Warning,
            GH_RuntimeMessageLevel.Error => LogLevel.Error,
            GH_RuntimeMessageLevel.Remark => LogLevel.Information,
            _ => LogLevel.Debug,
        };

        /// <summary>
        /// Logged at Warning, so it is dropped if the minimum level is set above Warning.
        /// </summary>
        public static void RecordUnexpectedException(Exception ex) => Warning(ex.ToString());
    }
}
