// Test helper: plays Excel's part through the start (stubs/Start) and reads the stand-in's cells.
using System;
using System.Runtime.CompilerServices;
using Microsoft.Office.Interop.Excel;
using PririTor.Start;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace PririTor.Tests
{
    internal static class WpfFallback
    {
        // WPF can't be had under Mono: its stand-in answers before any test names a WPF type.
        [ModuleInitializer]
        internal static void Init() { PririTor.WpfStandIn.Loader.Register(); }
    }

    /// <summary>Excel with the add-in loaded, driven by the start's commands.</summary>
    public sealed class Session : IDisposable
    {
        public Session()
        {
            Program.Start();
            Do("api MessageBoxEnabled = false");
            _watchdog = new System.Windows.Forms.Timer { Interval = 500 };
            _watchdog.Tick += cancelForgottenDialogs;
            _watchdog.Start();
        }

        /// <summary>Dialogs the add-in showed that no test answered: closed after a few seconds so that a test fails, not hangs.</summary>
        public static readonly System.Collections.Generic.List<string> Unanswered = new System.Collections.Generic.List<string>();

        private readonly System.Windows.Forms.Timer _watchdog;
        private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.Form, DateTime> _seen = new System.Collections.Generic.Dictionary<System.Windows.Forms.Form, DateTime>();

        private void cancelForgottenDialogs(object sender, EventArgs e)
        {
            foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
            {
                if (!form.Visible || !form.Modal)
                    continue;
                DateTime first;
                if (!_seen.TryGetValue(form, out first))
                    _seen[form] = DateTime.Now;
                else if ((DateTime.Now - first).TotalSeconds > 5)
                {
                    Unanswered.Add(form.GetType().Name + ": " + form.Text);
                    form.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    return;
                }
            }
        }

        public ApplicationClass Excel { get { return Program.Excel; } }

        public Worksheet Sheet { get { return (Worksheet)Excel.ActiveSheet; } }

        public void Do(params string[] lines)
        {
            foreach (string line in lines)
                Program.run(line);
        }

        /// <summary>The port of the server's HTTP endpoint on this machine (PRIRITOR_TEST_PORT, else the settings' 8561).</summary>
        public static string Port { get { return Environment.GetEnvironmentVariable("PRIRITOR_TEST_PORT") ?? "8561"; } }

        public void LogOn(string user = "planner", string password = "plan2026")
        {
            Do("api Login 127.0.0.1:" + Port + " " + user + " " + password);
        }

        /// <summary>Logs on as the planner and creates a table of accounts by year for the US at B2.</summary>
        public void LogOnWithTable(string columns = "TIME")
        {
            LogOn();
            Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(" + columns + "); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US)",
               "select B2",
               "ribbon FMSMenuItemCreateTable");
        }

        public object Cell(string address) { return Sheet.get_Range(address).Value2; }

        public void Dispose()
        {
            _watchdog.Stop();
            Program.Stop();
        }
    }
}
