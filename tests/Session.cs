// Test helper: plays Excel's part through the start (stubs/Start) and reads the stand-in's cells.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.Service;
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
        /// <summary>Starts Excel (with the given command line: workbooks to open, switches) and the add-in.</summary>
        public Session(params string[] excelCommandLine)
        {
            Program.Start(excelCommandLine);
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

        /// <summary>
        /// The US budget form (or the form given) as the portal hands it over to the user (portal BUD_US; budgetMode "create": its form set's
        /// template to design), then a data entry table (in the design: a table, unless dataEntry) at B2: slicers B2:C4, columns C5.. (the
        /// periods given), rows 6.. (GROSS_MARGIN, then the accounts given); the book's write-back delay set by a macro. The target hierarchy is the one the portal gives (the target dimension's default, 21).
        /// </summary>
        public static Session OpenForm(string accounts = "SALES;COGS", string times = "2026_Q1;2026_01;2026_02;2026_03", int writebackSeconds = 30, string userName = "planner", string password = "plan2026",
            string model = "PLAN", string organization = "US", int targetHierarchyId = 0, string budgetMode = null, string form = "BUD_US", bool dataEntry = false)
        {
            Session s = new Session();
            s.Do("portal 127.0.0.1:" + Session.Port + " " + form + " " + userName + " " + password + (budgetMode == "create" ? " template" : ""),
                 "dialog DemoWizard selectModel(" + model + "); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION," + organization + "); setMembers(ACCOUNT,\"GROSS_MARGIN;" + accounts + "\"); setMembers(TIME,\"" + times + "\")",
                 "select B2",
                 budgetMode == "create" && !dataEntry ? "ribbon FMSMenuItemCreateTable" : "ribbon FMSMenuItemInsertDataEntryTable");
            if (writebackSeconds != 30)
                s.Do("api BookController.book.intellWritebackTimeInSecs = " + writebackSeconds);
            return s;
        }

        /// <summary>What the commands printed and traced (the add-in's messages go to the trace while message boxes are off).</summary>
        public string Output(params string[] lines)
        {
            StringWriter w = new StringWriter();
            TextWriter console = Console.Out;
            TextWriterTraceListener listener = new TextWriterTraceListener(w);
            Trace.Listeners.Add(listener);
            Console.SetOut(w);
            try
            {
                Do(lines);
            }
            finally
            {
                Console.SetOut(console);
                Trace.Listeners.Remove(listener);
            }
            return w.ToString();
        }

        /// <summary>The server as another, read-only, user sees it.</summary>
        public static FMServerSession Viewer()
        {
            FMAuthenticationService auth = FMServer.Instance.getFMAuthenticationService();
            return auth.getSession(auth.logon(new FMAuthenticationService.logonRequest { userName = "viewer", password = "view2026" }).ticket);
        }

        /// <summary>The server's cell of a US/USD/AMOUNT crossing of the plan (an account and a period by code), with the
        /// rules of the US budget form, as another user reads it.</summary>
        public static CellValueDTO ServerCell(string account, string time)
        {
            return ServerCell(1, new[] { 1, 2, 3, 4, 5 }, account, "US", time, "USD", "AMOUNT");
        }

        /// <summary>The server's cell of a model's crossing (members by code, in the order of the dimensions given), with the
        /// rules of the US budget form, as another user reads it.</summary>
        public static CellValueDTO ServerCell(int vcubeId, int[] dimensionIds, params string[] memberCodes)
        {
            ODCSWebServiceInterface odcs = Viewer().getODCS();
            int[] ids = memberCodes.Select(code => odcs.getMembers(new getMembersRequest { memberCodes = new[] { code } })[0].ID).ToArray();
            return odcs.getCellValues(new getCellValuesRequest { vcubeId = vcubeId, formSetId = 1, formId = 11, dimensionIds = dimensionIds, crossings = new[] { ids } })[0];
        }

        public void Dispose()
        {
            _watchdog.Stop();
            Program.Stop();
        }
    }
}
