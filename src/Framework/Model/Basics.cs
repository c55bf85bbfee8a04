/*
 * Shows messages through an optional registered dialog provider or plain WinForms, builds a dialog
 * whose buttons have caller-supplied texts, and holds the running Excel version. It also parses
 * the parameters Excel was started with and derives a batch-publish request from them. Both parsed
 * objects are cached in statics: CommandLineArgs is rebuilt when the shell's Excel application
 * object changes. BatchPublishArgs is rebuilt whenever CommandLineArgs.Instance returns a
 * different object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>The framework's message box: shown through the registered dialog provider (commonDialog), else directly.</summary>
    public static class AppMessageBox
    {
        /// <summary>
        /// While this is null, every Show overload falls back to the WinForms MessageBox with the
        /// same arguments.
        /// </summary>
        public static ConfigurationsSettingsInterface commonDialog;

        public static DialogResult Show(string text) { return Show(text, string.Empty); }

        public static DialogResult Show(string text, string caption)
        {
            // Each overload logs caption and text at INFO before showing anything; a null caption
            // concatenates as empty.
            Global.DebugMessage("MessageBox: " + caption + ": " + text, Global.DebugMessageLevel.INFO);
            // A null caption is passed on as an empty string in both branches, so neither the
            // provider nor MessageBox receives null.
            return commonDialog != null ? commonDialog.CommonMessageBox(text, caption ?? string.Empty) : MessageBox.Show(text, caption ?? string.Empty);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            Global.DebugMessage("MessageBox: " + caption + ": " + text, Global.DebugMessageLevel.INFO);
            return commonDialog != null ? commonDialog.CommonMessageBox(text, caption ?? string.Empty, buttons) : MessageBox.Show(text, caption ?? string.Empty, buttons);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Global.DebugMessage("MessageBox: " + caption + ": " + text, Global.DebugMessageLevel.INFO);
            return commonDialog != null ? commonDialog.CommonMessageBox(text, caption ?? string.Empty, buttons, icon) : MessageBox.Show(text, caption ?? string.Empty, buttons, icon);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            Global.DebugMessage("MessageBox: " + caption + ": " + text, Global.DebugMessageLevel.INFO);
            return commonDialog != null ? commonDialog.CommonMessageBox(text, caption ?? string.Empty, buttons, icon, defaultButton) : MessageBox.Show(text, caption ?? string.Empty, buttons, icon, defaultButton);
        }
    }

    /// <summary>A message box with buttons of the caller's own texts; returns the index of the button clicked (-1 when closed).</summary>
    public static class CustomMessageBox
    {
        public static int Show(string text, string caption, List<string> buttons)
        {
            // Stays -1 when the dialog is closed from its title bar without a click, and always
            // when buttons is null or empty, since then there is nothing to click.
            int chosen = -1;
            using (Form f = new Form())
            {
                f.Text = caption ?? string.Empty;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = f.MaximizeBox = false;
                f.AutoSize = true;
                f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
                // A maximum height of 0 leaves the height unlimited, so long text wraps at 480
                // pixels wide and grows downward.
                layout.Controls.Add(new Label { Text = text ?? string.Empty, AutoSize = true, MaximumSize = new Size(480, 0) });
                var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
                for (int i = 0; buttons != null && i < buttons.Count; i++)
                {
                    // A for loop shares one variable across iterations, so a lambda capturing i
                    // would see buttons.Count after the loop; this copy gives each handler its own
                    // index.
                    int index = i;
                    var b = new Button { Text = buttons[i], AutoSize = true };
                    b.Click += (s, e) => { chosen = index; f.Close(); };
                    row.Controls.Add(b);
                }
                layout.Controls.Add(row);
                f.Controls.Add(layout);
                // Blocks until a button closes the form or the user does; the using block then
                // disposes the form before chosen is returned.
                f.ShowDialog();
            }
            return chosen;
        }
    }

    /// <summary>The Office programs the add-in runs in.</summary>
    public static class OfficeEnvironment
    {
        public static class Excel
        {
            /// <summary>
            /// Keeps Excel16 until setVersion parses a usable number.
            /// </summary>
            private static OfficeVersion _version = OfficeVersion.Excel16;

            /// <summary>The running Excel's version (set from Application.Version at start).</summary>
            public static OfficeVersion Version { get { return _version; } set { _version = value; } }

            /// <summary>Sets the version from Excel's version string ("16.0" etc.).</summary>
            public static void setVersion(string applicationVersion)
            {
                if (string.IsNullOrEmpty(applicationVersion)) return;
                // For "16.0" the part before the first dot is "16", which is cast to
                // OfficeVersion; a non-numeric major part leaves the version unchanged.
                string major = applicationVersion.Split('.')[0];
                if (int.TryParse(major, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) _version = (OfficeVersion)v;
            }
        }
    }

    /// <summary>The parameters Excel was started with: "name=value", "/name:value" or "-name value".</summary>
    public class CommandLineArgs
    {
        private static CommandLineArgs _instance;
        private static object _excel;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The parameters of the Excel the shell is connected to (read again when Excel is started again).</summary>
        public static CommandLineArgs Instance
        {
            get
            {
                object excel = SAS.FM.ExcelAddin.Singleton.Instance.xlApp;
                // Compares object references, so a newly started Excel yields a new application
                // object and the parameters are parsed again.
                if (_instance == null || _excel != excel)
                {
                    // Uses the process's own arguments when the application object is not an
                    // ApplicationClass or reports null; the first element is dropped either way.
                    string[] line = (excel as Microsoft.Office.Interop.Excel.ApplicationClass)?.CommandLineArgs ?? Environment.GetCommandLineArgs();
                    _instance = new CommandLineArgs(line.Skip(1).ToArray());
                    _excel = excel;
                }
                return _instance;
            }
        }

        public CommandLineArgs(string[] args)
        {
            for (int i = 0; args != null && i < args.Length; i++)
            {
                string a = args[i];
                if (string.IsNullOrEmpty(a)) continue;
                string name, value = string.Empty;
                int eq = a.IndexOf('=');
                // "/a:b" and "/a=b" split at the first ':' or '=', so "/a=b:c" gives name "a" and
                // value "b:c". "-a b" takes the next argument as its value unless that starts with
                // '-' or '/'. A bare "-a" gets an empty value.
                if (a[0] == '/' || a[0] == '-')
                {
                    string body = a.Substring(1);
                    int sep = body.IndexOfAny(new[] { ':', '=' });
                    if (sep >= 0) { name = body.Substring(0, sep); value = body.Substring(sep + 1); }
                    else if (a[0] == '-' && i + 1 < args.Length && !args[i + 1].StartsWith("-") && !args[i + 1].StartsWith("/")) { name = body; value = args[++i]; }
                    else name = body;
                }
                else if (eq > 0) { name = a.Substring(0, eq); value = a.Substring(eq + 1); }
                else continue;
                // A later occurrence of a name overwrites an earlier one, and surrounding double
                // quotes are trimmed from the value. Names keep their case because the dictionary
                // is ordinal.
                _values[name] = value.Trim('"');
            }
        }

        /// <summary>Names beginning with FM_ are the add-in's own and are not workbook parameters.</summary>
        public bool isFMReserved(string name)
        {
            return name != null && name.StartsWith("FM_", StringComparison.OrdinalIgnoreCase);
        }

        public string getParameterValue(string name, bool ignoreCase)
        {
            if (name == null) return null;
            // An exact match wins; otherwise the case-insensitive scan returns the first key that
            // matches in enumeration order.
            if (_values.TryGetValue(name, out string v)) return v;
            if (ignoreCase)
                foreach (var kv in _values)
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>
        /// A parameter given with an empty value, such as a bare "-name", still counts as present.
        /// </summary>
        public bool hasParameter(string name) { return getParameterValue(name, true) != null; }
    }

    /// <summary>
    /// A batch publish requested on the command line: FM_BATCHPUBLISH (settings embedded in the workbook) or
    /// FM_BATCHPUBLISH=&lt;settings file&gt; (settings in a file). complete() ends it.
    /// </summary>
    public class BatchPublishArgs
    {
        public enum BatchPublishType { BatchPublish_Embedded, BatchPublish_File }

        private static BatchPublishArgs _instance;
        private static CommandLineArgs _args;
        /// <summary>
        /// A rebuild here creates a fresh object from the command line, so a complete() on the
        /// earlier instance no longer applies.
        /// </summary>
        public static BatchPublishArgs Instance { get { return _instance != null && _args == CommandLineArgs.Instance ? _instance : (_instance = new BatchPublishArgs(_args = CommandLineArgs.Instance)); } }

        public bool performBatchPublish;
        public BatchPublishType type;
        public string settingsFile;

        public BatchPublishArgs(CommandLineArgs args)
        {
            // Given "-FM_BATCHPUBLISH" alone, v is "", so performBatchPublish is true,
            // settingsFile is null and the type is Embedded. Given "FM_BATCHPUBLISH=settings.xml",
            // settingsFile is "settings.xml" and the type is File.
            string v = args.getParameterValue("FM_BATCHPUBLISH", true);
            performBatchPublish = v != null;
            settingsFile = string.IsNullOrEmpty(v) ? null : v;
            type = settingsFile == null ? BatchPublishType.BatchPublish_Embedded : BatchPublishType.BatchPublish_File;
        }

        /// <summary>
        /// Only clears the flag on this cached object; settingsFile and type are left as they were.
        /// </summary>
        public void complete() { performBatchPublish = false; }
    }
}
