/*
 * Drives the add-in end to end through a Session, which starts Excel with the add-in, logs on and
 * runs command strings such as "ribbon …", "api …", "save …" and "portal …" through Do and Output.
 * Cell values and locks are checked against a second, independent server session that otherUser
 * opens, so each assertion compares what the add-in drew with what the server itself holds. Each
 * test disposes its Session with using, even when an assertion fails. Most tests need a log on,
 * plain or with a table, before their commands.
 */
using System;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.Service;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using Xunit;

namespace PririTor.Tests
{
    /// <summary>The session: start, log on, tables, refresh, save and reopen, log off, the ribbon.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Dimension ids sent with every server read and write; each crossing gives one member id
        /// per dimension in this order, so every crossing here has five entries.
        /// </summary>
        private static readonly int[] dimensions = { 1, 2, 3, 4, 5 };
        /// <summary>Net income, US, FY2026, USD, amount: the table's C6.</summary>
        private static readonly int[] netIncome = { 101, 202, 301, 401, 501 };

        /// <summary>Another user's session on the server.</summary>
        private static FMServerSession otherUser()
        {
            // Logs on by name and password and turns the returned ticket into a session; every
            // caller logs that session off itself.
            FMAuthenticationService auth = FMServer.Instance.getFMAuthenticationService();
            return auth.getSession(auth.logon(new FMAuthenticationService.logonRequest { userName = "planner", password = "plan2026" }).ticket);
        }

        /// <summary>
        /// Reads one cell of the server's cube in a separate session and takes the first, and only,
        /// value returned, so tests compare the add-in's cell with the server's current value, not
        /// with anything the add-in holds.
        /// </summary>
        private static double serverValue(int[] crossing)
        {
            FMServerSession other = otherUser();
            double v = other.getODCS().getCellValues(new getCellValuesRequest { vcubeId = 1, dimensionIds = dimensions, crossings = new[] { crossing } })[0].value;
            other.logoff();
            return v;
        }

        /// <summary>Another user adds to RENT for the US in February 2026 straight on the server.</summary>
        private static void addRentOnServer(double amount)
        {
            // The write sets the cell's value rather than adding to it, so the current value is
            // read first; an empty cell comes back as NaN and counts as zero, so adding 50 to it
            // stores 50, and adding 50 to 30 stores 80.
            int[] rent = { 107, 202, 304, 401, 501 };
            double old = serverValue(rent);
            FMServerSession other = otherUser();
            other.getODCS().writeCells(new writeCellsRequest
            {
                vcubeId = 1, factSetId = 1, dimensionIds = dimensions,
                crossings = new[] { rent }, values = new[] { (double.IsNaN(old) ? 0 : old) + amount }
            });
            // The write went through the other user's session, so the add-in's open table knows
            // nothing of it until it refreshes.
            other.logoff();
        }

        [Fact]
        public void StartLoadsTheAddInAndItsRibbonFollowsTheLogOn()
        {
            using (Session s = new Session())
            {
                // The cast is needed because GetLabel and GetEnabled are called on RibbonManager.
                RibbonManager ribbon = (RibbonManager)Addin.Menu;
                Assert.IsType<Connect>(PririTor.Start.Program.Extension);
                Assert.Equal("Create Table", ribbon.GetLabel("FMSMenuItemCreateTable"));
                // Table commands stay disabled until a log on succeeds.
                Assert.False(ribbon.GetEnabled("FMSMenuItemCreateTable"));
                s.LogOn();
                Assert.True(ribbon.GetEnabled("FMSMenuItemCreateTable"));
                // the shell's Insert menu holds the table verbs, in the ribbon's state
                Assert.Contains(Addin.Menu.InsertMenu.Controls.Cast<Microsoft.Office.Core.CommandBarControl>(), c => c.Tag == "FMSMenuItemCreateTable" && c.Enabled);
            }
        }

        [Fact]
        public void WrongPasswordOrUnknownHostIsRefused()
        {
            using (Session s = new Session())
            {
                // A refused log on does not throw, so the test checks the server state instead.
                s.LogOn("planner", "wrong");
                Assert.False(Addin.Server().IsLoggedOn());
                Assert.Throws<InvalidOperationException>(() => s.Do("ribbon FMSMenuItemCreateTable"));
                // The .invalid domain is reserved and never resolves, so this log on fails for the
                // host, not for the password.
                s.Do("api Login nosuchhost.invalid:" + Session.Port + " planner plan2026");
                Assert.False(Addin.Server().IsLoggedOn());
            }
        }

        [Fact]
        public void LogOnAndCreateTableDrawsServerValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                Assert.Equal("United States", s.Cell("C2"));
                Assert.Equal("Fiscal year 2026", s.Cell("C5"));
                Assert.Equal("Net income", s.Cell("B6"));
                Assert.Equal(serverValue(netIncome), s.Cell("C6"));
            }
        }

        [Fact]
        public void RefreshShowsAValueChangedOnTheServer()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The table's value is taken before the other user writes, so the comparisons
                // below measure only the change that write made.
                double before = (double)s.Cell("C6");
                addRentOnServer(50);
                // Without a refresh the add-in keeps showing what it drew.
                Assert.Equal(before, s.Cell("C6"));
                s.Do("ribbon FMSMenuItemRefresh");
                // After the refresh, net income is expected to fall by exactly the rent added, so
                // 1000 becomes 950.
                Assert.Equal(before - 50, s.Cell("C6"));
            }
        }

        [Fact]
        public void SavedWorkbookKeepsItsTablesForTheNextLogOn()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "priritor-session.xlsx");
                // The book is closed and the add-in logged off before reopening, so the reopened
                // book's tables can only come from what the saved file holds.
                s.Do("save " + path, "close", "api Logoff", "open " + path);
                Assert.True(new HiddenWorksheet(s.Excel.ActiveWorkbook).Exists);
                s.LogOn();
                s.Do("ribbon FMSMenuItemRefresh");
                Assert.Equal("Net income", s.Cell("B6"));
                Assert.Equal(serverValue(netIncome), s.Cell("C6"));
            }
        }

        /// <summary>
        /// Selects the cell first so the right-click menu is built for that selection, then keeps
        /// only controls that carry a tag, dropping Excel's untagged items.
        /// </summary>
        private static string[] contextMenu(Session s, string cell)
        {
            s.Do("select " + cell);
            Microsoft.Office.Core.CommandBar bar = s.Excel.RightClick(s.Sheet.get_Range(cell));
            return bar.Controls.Cast<Microsoft.Office.Core.CommandBarControl>().Select(c => (string)c.Tag).Where(t => !string.IsNullOrEmpty(t)).ToArray();
        }

        [Fact]
        public void ContextMenuOffersTheTableCommandsOnlyInsideTheTable()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string[] inTable = contextMenu(s, "C6");
                Assert.Contains("FMSMenuItemRMBTableProperties", inTable);
                Assert.Contains("FMSMenuItemRMBConvertToCDA", inTable);
                // H20 lies outside the table drawn at B2, so the table items must be missing
                // there.
                Assert.DoesNotContain("FMSMenuItemRMBTableProperties", contextMenu(s, "H20"));
            }
        }

        [Fact]
        public void LogOffReleasesTheSessionAndDisablesTheCommands()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                RibbonManager ribbon = (RibbonManager)Addin.Menu;
                Assert.True(ribbon.GetEnabled("FMSMenuItemRefresh"));
                // C6 is selected before logging off so the cell menu checked below is the one
                // built for a table cell.
                s.Do("select C6", "api Logoff");
                Assert.False(Addin.Server().IsLoggedOn());
                Assert.False(ribbon.GetEnabled("FMSMenuItemRefresh"));
                // the cell menu of the cell selected at log off offers none of the add-in's items
                Assert.DoesNotContain(s.Excel.RightClick(s.Sheet.get_Range("C6")).Controls.Cast<Microsoft.Office.Core.CommandBarControl>(), c => c.Enabled && c.Parameter.Length > 0);
            }
        }

        /// <summary>The portal hands the US budget form over: refused with a wrong password; writable, its lock held,
        /// to the planner; read-only, with the server's refusal of the lock, to the viewer.</summary>
        [Fact]
        public void PortalHandsTheFormOverWritableToThePlannerAndReadOnlyToTheViewer()
        {
            using (Session s = new Session())
            {
                // A wrong password leaves no book open and reports that in the output.
                Assert.Contains("not opened", s.Output("portal 127.0.0.1:" + Session.Port + " BUD_US planner wrong"));
                Assert.Contains("opened Book2", s.Output("portal 127.0.0.1:" + Session.Port + " BUD_US planner plan2026"));
                Assert.Contains("False", s.Output("api BookController.book.readOnly"));
                // The lock is read through the viewer's own session, so it shows what the server
                // recorded, not the add-in's view of it.
                Assert.Equal("planner", Session.Viewer().getFMExcelService().getForm(new getFormRequest { formId = 11 }).form.lockedBy);
            }
            // A fresh Session, so the viewer's hand-over starts with no book left open by the
            // planner.
            using (Session s = new Session())
            {
                Assert.Contains("The user viewer may only read.", s.Output("portal 127.0.0.1:" + Session.Port + " BUD_US viewer view2026"));
                Assert.Contains("True", s.Output("api BookController.book.readOnly"));
            }
        }

        /// <summary>The form set's template designed and closed, then the US form handed over and logged off: no lock is
        /// left, and a new hand-over takes a new one.</summary>
        [Fact]
        public void DesignAndFormReleaseTheirLocks()
        {
            // The same hand-over command is used twice, before and after logging off.
            string portal = "portal 127.0.0.1:" + Session.Port + " BUD_US planner plan2026";
            // The template is opened for design; saving it and closing it must give up the
            // template lock before the form is handed over.
            using (Session s = Session.OpenForm(budgetMode: "create"))
            {
                s.Do("save " + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "priritor-design.xls"), "close", portal);
                // The entity token is kept so the second hand-over can be shown to take a new lock
                // instead of reusing this one.
                string token = s.Output("api BookController.book.entityToken");
                s.Do("api Logoff");
                FMServerSession planner = otherUser();
                // Checked after the log off, in a separate session, so a lock still held would
                // show here.
                Assert.False(planner.getFMExcelService().userHasTemplateLocked(new userHasTemplateLockedRequest { templateId = 21 }).locked);
                planner.logoff();
                Assert.Null(Session.Viewer().getFMExcelService().getForm(new getFormRequest { formId = 11 }).form.lockedBy);
                s.Do(portal);
                Assert.NotEqual(token, s.Output("api BookController.book.entityToken"));
            }
        }
    }
}
