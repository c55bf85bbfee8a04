using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>The add-in's controller as the framework reaches it: logging shared with the shell, configuration settings.</summary>
    public interface IFMController
    {
        void DebugMessage(string msg, Global.DebugMessageLevel dbgMsgLvl);
        void TraceException(Exception ex, string message, Global.DebugMessageLevel dbgMsgLvl);
        string getConfigSetting(string key);
    }

    /// <summary>The dialog provider the add-in registers at start (Connect): the common message boxes.</summary>
    public interface ConfigurationsSettingsInterface
    {
        DialogResult CommonMessageBox(string text, string caption);
        DialogResult CommonMessageBox(string text, string caption, MessageBoxButtons buttons);
        DialogResult CommonMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
        DialogResult CommonMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton);
        int CommonMessageBox(string text, string caption, List<string> buttons);
    }

    /// <summary>
    /// Debug messages by level, exception traces and the registered settings provider.
    /// A message is written (System.Diagnostics.Trace) when its level is at or below the configured level
    /// (setting "DebugLevel", a number 0..5 or a level name; default: warnings).
    /// </summary>
    public static class Global
    {
        /// <summary>Message levels; the names of the code map onto six degrees: 0 errors .. 5 traces.</summary>
        public enum DebugMessageLevel
        {
            // 0: errors, always wanted
            OFF = 0, None = 0, NoErrorMessages = 0, DEBUG_MESSAGE_LEVEL_NONE = 0,
            ERROR = 0, Error = 0, error = 0, ERROR_MESSAGES = 0, SEVERE = 0, DEBUG_LEVEL_ERROR = 0, DEBUG_LEVEL_CRITICAL = 0,
            ALL_RELEASES = 0, PRODUCTION = 0, PRODUCTION_LEVEL = 0, DML_Prod = 0, TerseErrorMessages = 0, TERSE = 0,
            Level_0 = 0, LEVEL_0 = 0, Level0 = 0, MinimumLevel = 0, MinimumLogging = 0, Minimal = 0, QUIETRESTRICTED = 0,
            // 1: warnings
            WARNING = 1, WARNING_LEVEL = 1, WARNING_MESSAGES = 1, DEBUG_WARN = 1, RESTRICTED = 1, USER_LEVEL = 1,
            USER_LEVEL_LOW = 1, High = 1, HIGH = 1, high = 1, MESSAGE_LEVEL_HIGH = 1, DEBUG_MESSAGE_LEVEL_1 = 1, COM_LEVEL = 1,
            // 2: information
            INFO = 2, Info = 2, info = 2, INFORMATION = 2, INFORMATIONAL = 2, DEBUG_LEVEL_INFO = 2, NORMAL = 2, Normal = 2,
            Standard = 2, MEDIUM = 2, Medium = 2, MIDDLE = 2, MessageLevel_Medium = 2, DEBUG_MESSAGE_LEVEL_2 = 2, Level2 = 2,
            LESS_DEBUG_MESSAGES = 2, DEBUG_MESSAGES_LEVEL_MILD = 2, PrintIfDebug = 2,
            // 3: debug
            DEBUG = 3, DEBUG_LEVEL = 3, DEBUG_MEDIUM = 3, DEBUG_INFO3 = 3, Level_3 = 3, DEV = 3, LOW = 3, Low = 3,
            MessageLevel_Low = 3, LowDetail = 3, IO_DETAIL_MESSAGES = 3, MORE_DEBUG_MESSAGES = 3,
            // 4: detail
            DEBUG_HIGH = 4, DetailLogging = 4, HighDetail = 4, VERBOSE = 4, Verbose = 4, VerboseLevel = 4,
            DEBUG_LEVEL_VERBOSE = 4, HIGH_VERBOSITY = 4, DEBUG_MESSAGES_LEVEL_VERY_HIGH = 4, VERY_LOW = 4,
            // 5: traces
            TRACE = 5, SourceTrace = 5, VERBOSE_DEBUG = 5, DEBUG_METHODTRACE_VERBOSE = 5,
        }

        /// <summary>The add-in's controller (Connect registers itself): the configuration settings.</summary>
        public static IFMController configSettings;

        /// <summary>True while a table's cube query runs (diagnostics of the legacy table path).</summary>
        public static bool bTableCubeQuery;

        private static int? _level;
        private static bool _readingLevel;

        /// <summary>The configured level: setting "DebugLevel" (number or level name), else warnings.</summary>
        public static int Level
        {
            get
            {
                if (_level == null)
                {
                    int lvl = (int)DebugMessageLevel.WARNING;
                    // Reading the settings may log; meanwhile the default level answers.
                    if (_readingLevel) return lvl;
                    string s = null;
                    _readingLevel = true;
                    try { s = configSettings?.getConfigSetting("DebugLevel"); } catch (Exception) { } finally { _readingLevel = false; }
                    if (configSettings == null) return lvl;
                    if (!string.IsNullOrEmpty(s))
                    {
                        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) lvl = n;
                        else if (Enum.TryParse(s, true, out DebugMessageLevel e)) lvl = (int)e;
                    }
                    _level = lvl;
                }
                return _level.Value;
            }
            set { _level = value; }
        }

        public static bool isEnabled(DebugMessageLevel level) { return (int)level <= Level; }

        public static void DebugMessage(string message)
        {
            DebugMessage(message, DebugMessageLevel.DEBUG);
        }

        public static void DebugMessage(string message, DebugMessageLevel level)
        {
            if (!isEnabled(level)) return;
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] " + message);
        }

        public static void TraceException(Exception ex)
        {
            TraceException(ex, null, DebugMessageLevel.ERROR);
        }

        public static void TraceException(Exception ex, string message)
        {
            TraceException(ex, message, DebugMessageLevel.ERROR);
        }

        public static void TraceException(Exception ex, string message, DebugMessageLevel level)
        {
            if (!isEnabled(level)) return;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(message)) sb.Append(message).Append(": ");
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
                if (e.InnerException != null) sb.Append(" <- ");
            }
            if (ex != null && ex.StackTrace != null && (int)level <= Level) sb.Append(Environment.NewLine).Append(ex.StackTrace);
            DebugMessage(sb.ToString(), level);
        }
    }

    /// <summary>
    /// A stopwatch that sums the spans between start() and end() and reports them through Global.DebugMessage.
    /// The constructor's text is a format with {0} for the seconds.
    /// </summary>
    public class PerfTimer
    {
        private readonly string _format;
        private readonly Stopwatch _sw = new Stopwatch();
        private string _diagnostic;
        private int _count;

        public PerfTimer(string format) { _format = format ?? "{0}"; }

        public void start() { _count++; _sw.Start(); }

        public void start(string diagnostic) { _diagnostic = diagnostic; start(); }

        public void end() { _sw.Stop(); }

        public void reset() { _sw.Reset(); _count = 0; }

        public double getTotalTimeInSeconds() { return _sw.Elapsed.TotalSeconds; }

        public string fetchDiagnosticString() { return _diagnostic ?? _format; }

        public void display(Global.DebugMessageLevel level)
        {
            string secs = getTotalTimeInSeconds().ToString("0.000", CultureInfo.InvariantCulture);
            string text;
            try { text = string.Format(CultureInfo.InvariantCulture, _format, secs); }
            catch (FormatException) { text = _format + " " + secs; }
            if (_diagnostic != null) text += " (" + _diagnostic + ", " + _count + "x)";
            Global.DebugMessage(text, level);
        }

        /// <summary>Displays only when at least minMilliseconds were spent.</summary>
        public void display(Global.DebugMessageLevel level, long minMilliseconds)
        {
            if (_sw.ElapsedMilliseconds >= minMilliseconds) display(level);
        }
    }
}
