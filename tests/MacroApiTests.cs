/*
 * Drives the add-in's macro API against the in-process server through a Session's text commands,
 * reading each answer from what the command prints and checking it against sheet cells and against
 * the values the server holds. Most checks go through "api" expressions, while AddIn() reaches the
 * macro object itself through reflection so that tests can attach event handlers and call FMTable
 * or FMCube members directly. Each test opens its own Session in a using block. Handlers added to
 * the macro object are removed in finally blocks because that object is read from a static field
 * and is shared by later tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using PririTor.Start;
using SAS.FM.ExcelAddin;
using Xunit;
using Book = Com.Sas.Ses.OfficeIntegration.View.Book;

namespace PririTor.Tests
{
    /// <summary>The macro API (Connect.FMAddIn) against the server's replacement.</summary>
    public class MacroApiTests
    {
        /// <summary>What the start's api command answers (its last printed line).</summary>
        private static string Api(Session s, string expression)
        {
            // Standard output is swapped for a StringWriter for the span of the one command, so
            // only that command's printed lines are captured.
            StringWriter w = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(w);
            try
            {
                s.Do("api " + expression);
            }
            finally
            {
                // The original writer is restored in finally, so a throwing command does not leave
                // every later test printing into this test's buffer.
                Console.SetOut(console);
            }
            // The whole output is trimmed and split on '\n', and the last piece is trimmed of any
            // '\r'; for example, "logging\r\nTrue\r\n" becomes "True".
            return w.ToString().Trim().Split('\n').Last().Trim();
        }

        private static double Number(Session s, string expression)
        {
            // The answer is parsed with the invariant culture, so a dot is the decimal mark
            // whatever the machine's locale; an answer such as "(nothing)" throws FormatException
            // and fails the test.
            return double.Parse(Api(s, expression), CultureInfo.InvariantCulture);
        }

        /// <summary>The macro object as a macro gets it (Connect.FMAddIn of the extension Excel loaded).</summary>
        private static FMAddIn AddIn()
        {
            // Reads the private static field _shell of Program; GetValue is given null because the
            // field is static.
            AddinConnect shell = (AddinConnect)typeof(Program).GetField("_shell", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return ((Connect)shell.Extension).FMAddIn;
        }


        /// <summary>The value the server holds for a US/USD/AMOUNT crossing of the plan (0 when it holds none).</summary>
        private static double Server(string account, string time)
        {
            // Per CellValueDTO, NaN means nothing is stored under the crossing, so it is mapped to
            // 0 to keep sums such as Server(...) + 7 meaningful.
            double v = Session.ServerCell(account, time).value;
            return double.IsNaN(v) ? 0 : v;
        }

        [Fact]
        public void SessionAndDiscovery()
        {
            using (Session s = new Session())
            {
                // A wrong password answers False and leaves the book logged off.
                Assert.Equal("False", Api(s, "Login 127.0.0.1:" + Session.Port + " planner wrong"));
                Assert.Equal("False", Api(s, "IsLoggedIn"));
                s.LogOnWithTable();
                Assert.Equal("True", Api(s, "IsLoggedIn"));
                Assert.Equal("5.6.2", Api(s, "VersionID"));
                Assert.Equal("127.0.0.1", Api(s, "Server"));
                Assert.Equal(Session.Port, Api(s, "Port"));
                Assert.Equal("False", Api(s, "Secure"));
                // Secure is False, so the URL is the http scheme followed by the same server and
                // port as the answers above.
                Assert.Equal("http://127.0.0.1:" + Session.Port, Api(s, "URL"));
                Assert.Equal("planner", Api(s, "User.UserName"));
                Assert.Equal("1", Api(s, "Tables.Count"));
                // Row 6, column 3 (C6) lies inside the table, while 9,9 lies outside it and the
                // expression answers "(nothing)".
                Assert.Equal("Table1", Api(s, "findTable(Sheet1,6,3).Name"));
                Assert.Equal("(nothing)", Api(s, "findTable(Sheet1,9,9)"));
                Assert.Equal("Operating plan", Api(s, "Cube(PLAN).Name"));
                Assert.Equal("PLAN", Api(s, "Cubes.Item(PLAN).Code"));
                Assert.Equal("FailedNoValueChange", Api(s, "enumString fmWriteBackReturn 3"));
                Assert.Equal("True", Api(s, "SetNamedValue Region West"));
                Assert.Equal("West", Api(s, "GetNamedValue Region"));
                Assert.Equal("True", Api(s, "traceWrite hello"));
                // After Logoff, LoginSharedCredentials logs on again without being given a user or
                // password.
                Assert.Equal("True", Api(s, "Logoff"));
                Assert.Equal("False", Api(s, "IsLoggedIn"));
                Assert.Equal("True", Api(s, "LoginSharedCredentials"));
                Assert.Equal("True", Api(s, "IsLoggedIn"));
                // The crossing's value read through the macro API must equal what the sheet shows
                // at C6.
                Assert.Equal(s.Cell("C6"), Number(s, "findTable(Sheet1,6,3).Crossing(6,3).Value"));
            }
        }

        [Fact]
        public void EventsReachTheMacroHandlers()
        {
            using (Session s = new Session())
            {
                FMAddIn addIn = AddIn();
                List<string> seen = new List<string>();
                // Each handler records its event, so the final assertion checks the order of the
                // events as well as their presence.
                FMAddInDelegate on = () => seen.Add("logon"), off = () => seen.Add("logoff"), refresh = () => seen.Add("refresh");
                // Returning true lets the log-off go ahead; MacroRefusalKeepsTheBookLoggedOn
                // covers false.
                FMAddInDelegateCancel before = () => { seen.Add("before"); return true; };
                addIn.AfterLogOn += on;
                addIn.BeforeLogOff += before;
                addIn.AfterLogOff += off;
                addIn.AfterRefresh += refresh;
                try
                {
                    // The handlers are attached before logging on, which is why "logon" is the
                    // first entry recorded.
                    s.LogOnWithTable();
                    Assert.Equal("True", Api(s, "Refresh"));
                    Assert.Equal("True", Api(s, "Logoff"));
                    Assert.Equal(new[] { "logon", "refresh", "before", "logoff" }, seen);
                }
                finally
                {
                    addIn.AfterLogOn -= on;
                    addIn.BeforeLogOff -= before;
                    addIn.AfterLogOff -= off;
                    addIn.AfterRefresh -= refresh;
                }
            }
        }

        [Fact]
        public void TableLayoutReadAndShape()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string t = "findTable(Sheet1,6,3).";
                // The table spans rows 2 to 7 and columns B to C: slicers start at row 2, column
                // headers at row 5, row headers in column 2 and data at row 6.
                Assert.Equal(new[] { "2", "7", "2", "3" }, new[] { "startRow", "endRow", "startColumn", "endColumn" }.Select(p => Api(s, t + "Position Table " + p)));
                Assert.Equal("6", Api(s, t + "Position Data startRow"));
                Assert.Equal("5", Api(s, t + "Position Column startRow"));
                Assert.Equal("2", Api(s, t + "Position Row startColumn"));
                Assert.Equal("2", Api(s, t + "Position Slicer startRow"));
                Assert.Equal("PLAN", Api(s, t + "Model"));
                Assert.Equal("5", Api(s, t + "Hierarchies.Count"));
                Assert.Equal("2", Api(s, t + "Crossings.Count"));
                Assert.Equal(s.Cell("C6"), Number(s, t + "Crossing(6,3).Value"));
                Assert.Contains("NET_INCOME", Api(s, t + "Crossing(6,3).DimensionMembers"));
                // C7 is a data cell, while B7 holds a row header and is not.
                Assert.Equal("True", Api(s, t + "isDataArea Sheet1 7 3"));
                Assert.Equal("False", Api(s, t + "isDataArea Sheet1 7 2"));

                FMTable table = AddIn().findTable("Sheet1", 6, 3);
                FMMember netIncome = table.Hierarchies["ACCOUNT"].Members["NET_INCOME"];
                // a table crossing's member, looked up by its dimension
                Assert.Equal("Net income", table.Crossings[0].GetMember("ACCOUNT").Name);
                // Expanding Net income puts its child Gross margin right under it on row 7, and
                // collapsing brings Headcount back there.
                table.Expand(netIncome);
                Assert.Equal("Gross margin", s.Cell("B7"));
                table.Collapse(netIncome);
                Assert.Equal("Headcount", s.Cell("B7"));
                // After a refresh, Net income stays on row 6.
                table.Refresh(true);
                Assert.Equal("Net income", s.Cell("B6"));
            }
        }

        [Fact]
        public void TableSlicersMembersPivotAndBatchWriteFromTheStart()
        {
            using (Session s = new Session())
            {
                s.LogOn();
                // The wizard script builds a table with US and Germany as the organization
                // choices, EUR as currency and three accounts on rows starting at row 6.
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,\"US;GERMANY\"); setMembers(CURRENCY,EUR); setMembers(ACCOUNT,\"RENT;GROSS_MARGIN;SALARIES\")",
                     "select B2", "ribbon FMSMenuItemCreateTable");
                string t = "findTable(Sheet1,6,3).";
                // AvailableMembers counts the two organizations that were chosen, not every
                // organization of the dimension.
                Assert.Equal("2", Api(s, t + "Hierarchies.Item(ORGANIZATION).AvailableMembers.Count"));
                Assert.Equal("True", Api(s, t + "Hierarchies.Item(ORGANIZATION).ChangeSlicer GERMANY"));
                Assert.Equal("Germany", s.Cell("C2"));
                Assert.Equal(80.0, s.Cell("C6"));
                string account = t + "Hierarchies.Item(ACCOUNT).";
                Assert.Equal("3", Api(s, account + "DisplayedMembers.Count"));
                // GROSS_MARGIN is the second of the three accounts, so it sits on row 7 in column
                // B.
                Assert.Equal("7 2", Api(s, account + "Members.Item(GROSS_MARGIN).Row") + " " + Api(s, account + "Members.Item(GROSS_MARGIN).Column"));
                s.Do("api " + account + "Members.Item(GROSS_MARGIN).Expand");
                Assert.Equal("Sales", s.Cell("B8"));
                // every hierarchy is placed: none is left available
                for (int i = 0; i < 2; i++)
                {
                    // Moved to the columns, Germany shows as a column header at D5; moved back to
                    // the slicers, B2 shows the dimension's name.
                    Assert.Equal("True", Api(s, t + "Pivot ORGANIZATION Column 1"));
                    Assert.Equal("Germany", s.Cell("D5"));
                    Assert.Equal("True", Api(s, t + "Pivot ORGANIZATION Slicer 0"));
                    Assert.Equal("Organization", s.Cell("B2"));
                }
            }
            using (Session s = Session.OpenForm("RENT;SALARIES"))
            {
                // The server value is read before the write, and the new value is 7 more, so the
                // change can be seen on the server.
                double rent = Server("RENT", "2026_02") + 7;
                s.Do("api $t = findTable(Sheet1,7,5)", "api $t.TransactionBegin", "api $c = $t.Crossing(7,5)", "api $c.NewValue = " + rent.ToString(CultureInfo.InvariantCulture));
                // Inside TransactionBegin, setting NewValue does not reach the server; only
                // BatchWrite sends it.
                Assert.Equal(rent - 7, Server("RENT", "2026_02"));
                s.Do("api $t.BatchWrite");
                Assert.Equal(rent, Server("RENT", "2026_02"));
            }
        }

        /// <summary>A macro's Expand of a roll-up one of whose children is shown adds the children not shown.</summary>
        [Fact]
        public void MacroExpandAddsTheChildrenNotShown()
        {
            using (Session s = Session.OpenForm("SALES", "2026_Q1"))
            {
                s.Do("api findTable(Sheet1,6,3).Hierarchies.Item(ACCOUNT).Members.Item(GROSS_MARGIN).Expand");
                Assert.Equal(new object[] { "Gross margin", "Cost of goods sold", "Sales" }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8") });
            }
        }

        [Fact]
        public void TableWriteReturnCodes()
        {
            using (Session s = Session.OpenForm("RENT;SALARIES"))
            {
                string t = "findTable(Sheet1,7,5).";
                // The write adds 10 so the first write is a real change; writing the same value
                // again answers FailedNoValueChange.
                double rent = Server("RENT", "2026_02") + 10;
                Assert.Equal("Succeeded", Api(s, t + "Write 7 5 " + rent.ToString(CultureInfo.InvariantCulture)));
                Assert.Equal(rent, Server("RENT", "2026_02"));
                Assert.Equal("FailedNoValueChange", Api(s, t + "Write 7 5 " + rent.ToString(CultureInfo.InvariantCulture)));
                // NaN answers FailedNoValue, and a write on row 6 of the form is refused with
                // FailedCantUpdateForm.
                Assert.Equal("FailedNoValue", Api(s, t + "Write 7 5 NaN"));
                Assert.Equal("FailedCantUpdateForm", Api(s, t + "Write 6 5 1"));
            }
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The table that LogOnWithTable makes is not a form, so its cell is not writable
                // and a write is refused.
                Assert.Equal("False", Api(s, "findTable(Sheet1,6,3).Writeable 7 3"));
                Assert.Equal("FailedCantUpdateForm", Api(s, "findTable(Sheet1,6,3).Write 7 3 5"));
            }
        }

        [Fact]
        public void TableWriteRefusedByProtectionOrFormLock()
        {
            using (Session s = Session.OpenForm("RENT;SALARIES"))
            {
                double salaries = Server("SALARIES", "2026_01");
                // The protect rule is set through the cell's context menu; unprotecting in finally
                // keeps D8 from staying protected for later sessions on the same server data.
                s.Do("rightclick D8 FMSMenuItemRMBProtectCell");
                try
                {
                    // The refused write must leave the server value unchanged.
                    Assert.Equal("FailedReadOnly", Api(s, "findTable(Sheet1,8,4).Write 8 4 " + (salaries + 1).ToString(CultureInfo.InvariantCulture)));
                    Assert.Equal(salaries, Server("SALARIES", "2026_01"));
                }
                finally
                {
                    s.Do("rightclick D8 FMSMenuItemRMBUnprotectCell");
                }
            }
            using (Session s = OpenGermanForm())
            {
                // The add-in opens the locked form read-only: its table refuses, the server refuses a cube write.
                Assert.Equal("FailedCantUpdateForm", Api(s, "findTable(Sheet1,7,4).Write 7 4 90"));
                // Beyond the table, a write through the cube with a full five-dimension crossing
                // reaches the server, which answers FailedFormLocked for the locked form.
                FMCube cube = AddIn().Cube("PLAN");
                string[,] dims = { { "ACCOUNT", "RENT" }, { "ORGANIZATION", "GERMANY" }, { "TIME", "2026_01" }, { "CURRENCY", "EUR" }, { "MEASURE", "AMOUNT" } };
                Assert.Equal(FMAddIn.fmWriteBackReturn.FailedFormLocked, cube.Write(cube.Crossing(dims), 90));
            }
        }

        /// <summary>The German budget form (BUD_DE, locked on the server) handed over as Session.OpenForm hands over the US one, RENT on row 7.</summary>
        private static Session OpenGermanForm()
        {
            Session s = new Session();
            // Opens the BUD_DE form from the portal with a user and password, then builds a data
            // entry table from the wizard script at B2.
            s.Do("portal 127.0.0.1:" + Session.Port + " BUD_DE planner plan2026");
            s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,GERMANY); setMembers(CURRENCY,EUR); setMembers(ACCOUNT,\"GROSS_MARGIN;RENT\"); setMembers(TIME,\"2026_Q1;2026_01\")",
                 "select B2",
                 "ribbon FMSMenuItemInsertDataEntryTable");
            return s;
        }

        [Fact]
        public void MacroRefusalKeepsTheBookLoggedOn()
        {
            using (Session s = new Session())
            {
                FMAddIn addIn = AddIn();
                // Returning false from BeforeLogOff cancels the log-off.
                FMAddInDelegateCancel refuse = () => false;
                s.LogOnWithTable();
                addIn.BeforeLogOff += refuse;
                try
                {
                    Assert.Equal("False", Api(s, "Logoff"));
                    Assert.Equal("True", Api(s, "IsLoggedIn"));
                }
                finally
                {
                    addIn.BeforeLogOff -= refuse;
                }
                // Once the refusing handler is detached, the same Logoff succeeds.
                Assert.Equal("True", Api(s, "Logoff"));
            }
        }

        [Fact]
        public void CubeCrossingQueryAndWrite()
        {
            // The commands build a crossing on PLAN, add it to the cube's crossings and run the
            // query; the same list is reused by each session below.
            string[] query = { "api $cube = Cube(PLAN)", "api $x = $cube.Crossing {ACCOUNT,SALARIES;ORGANIZATION,US;TIME,2026_03;CURRENCY,USD;MEASURE,AMOUNT}", "api $cube.Crossings.Add $x", "api $cube.ExecuteQuery" };
            // The server value is read before any session writes, so each later check compares
            // against the starting value.
            double salaries = Server("SALARIES", "2026_03");
            using (Session s = Session.OpenForm("RENT;SALARIES"))
            {
                s.Do(query);
                Assert.Equal(salaries, Number(s, "$cube.getValue $x"));
                Assert.Equal("Succeeded", Api(s, "$cube.Write $x " + (salaries + 5).ToString(CultureInfo.InvariantCulture)));
            }
            // A fresh session reads the crossing back with salaries + 5, showing that the first
            // session's write was stored on the server.
            using (Session s = Session.OpenForm("RENT;SALARIES"))
            {
                s.Do(query);
                Assert.Equal(salaries + 5, Number(s, "$cube.getValue $x"));
            }
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                s.Do(query);
                // Without a form, a cube write answers FailedTemplateOrFormRequired.
                Assert.Equal("FailedTemplateOrFormRequired", Api(s, "$cube.Write $x 1"));
            }
        }

        [Fact]
        public void TableByIndexCountsTablesOnly()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // the chart's data table is a view of the book, not a table
                s.Do("rightclick C6 FMSMenuItemRMBCreateChart",
                     "dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US)",
                     "select B20", "ribbon FMSMenuItemCreateTable");
                // Item(1) and Table(1) both return the second table, Table2, because the chart's
                // data table is not counted among the tables.
                Assert.Equal("Table2", Api(s, "Tables.Item(1).Name"));
                Assert.Equal("Table2", Api(s, "Table(1).Name"));
                Assert.Equal("1", Api(s, "Table(1).Index"));
            }
        }

        [Fact]
        public void RefreshAllFromAChartsDataTableReachesTheMacrosAfterRefreshAll()
        {
            using (Session s = new Session())
            {
                int after = 0;
                FMAddInDelegate count = () => after++;
                s.LogOnWithTable();
                AddIn().AfterRefreshAll += count;
                try
                {
                    // the active cell on the chart's data table, a view that is not a table
                    s.Do("rightclick C6 FMSMenuItemRMBCreateChart", "sheet Table1_DataTable_WS", "select C2", "ribbon FMSMenuItemRefreshAll");
                }
                finally
                {
                    AddIn().AfterRefreshAll -= count;
                }
                // The macros' AfterRefreshAll must fire exactly once for that refresh.
                Assert.Equal(1, after);
            }
        }

        /// <summary>Removing the rule of a member that has none leaves the other members' rules.</summary>
        [Fact]
        public void RemovingAMissingQueryMemberKeepsTheOthers()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string account = "findTable(Sheet1,6,3).Hierarchies.Item(ACCOUNT).Members.";
                // SALES is given a rule first; COGS has none, and removing it must not clear the
                // SALES rule.
                s.Do("api " + account + "Item(SALES).SelectionRule = Member", "api " + account + "Item(COGS).removeQueryMember");
                Assert.Equal("Member", Api(s, account + "Item(SALES).SelectionRule"));
            }
        }
    }
}
