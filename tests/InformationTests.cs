/*
 * Integration tests that drive Excel with the add-in loaded through Session command lines
 * ("rightclick", "ribbon", "dialog", "type", "api", "calc") and then check cell values, traced
 * output, sheet shapes and the comments the server stores. Each test opens its own Session and
 * disposes it. The comment tests reach the WPF comments pane by reflection and then use dynamic
 * member access on it. They read the server's comments back through a separate viewer logon. The
 * one test that changes a global config setting restores it in a finally block.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Common;
using Xunit;
using Book = Com.Sas.Ses.OfficeIntegration.View.Book;

namespace PririTor.Tests
{
    /// <summary>Cell information, details, actions, comments, member browser, CDA formulas and tables.</summary>
    public class InformationTests
    {
        /// <summary>
        /// Argument pairs for a CDAGet of rent in Germany for January 2026 in EUR; the formula
        /// built from them in F10 is expected to give 80.
        /// </summary>
        private const string GermanyRent = "\"ACCOUNT\",\"RENT\",\"ORGANIZATION\",\"GERMANY\",\"TIME\",\"2026_01\",\"CURRENCY\",\"EUR\",\"MEASURE\",\"AMOUNT\"";



        [Fact]
        public void CellInformationExplainsTheCell()
        {
            // The form's rows are GROSS_MARGIN (6), SALES (7) and COGS (8), and its columns are
            // 2026_Q1 (C) and 2026_01 (D). D7 is therefore SALES in January and can be written,
            // while C6 is the gross margin quarter and cannot.
            using (Session s = Session.OpenForm("SALES;COGS", "2026_Q1;2026_01"))
            {
                Assert.Contains("The cell can be written to.\nThe data was read.", s.Output("rightclick D7 FMSMenuItemRMBCellInformation"));
                Assert.Contains("The cell cannot be written to.\nThe data was read.", s.Output("rightclick C6 FMSMenuItemRMBCellInformation"));
                // Holding D7 and protecting D8 changes the text each cell's information gives.
                s.Do("rightclick D7 FMSMenuItemRMBHoldCell", "rightclick D8 FMSMenuItemRMBProtectCell");
                Assert.Contains("The cell can be written to.\nThe value is held on this form.", s.Output("rightclick D7 FMSMenuItemRMBCellInformation"));
                Assert.Contains("The cell is protected by a rule of the form.\nThe data was read.", s.Output("rightclick D8 FMSMenuItemRMBCellInformation"));
            }
        }

        [Fact]
        public void ShowDetailsListsTheLeafFacts()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The details go to a new workbook: headers in row 1, one fact in row 2, row 3
                // empty and the total in row 4.
                s.Do("rightclick C7 FMSMenuItemRMBShowDetails");
                Assert.NotEqual("Book1", s.Excel.ActiveWorkbook.Name);
                Assert.Equal("Sheet3", s.Sheet.Name);
                Assert.Equal("ACCOUNT", s.Cell("A1"));
                Assert.Equal("Author", s.Cell("H1"));
                Assert.Equal("HEADCOUNT", s.Cell("A2"));
                Assert.Equal("2026_01", s.Cell("C2"));
                Assert.Equal("planner", s.Cell("H2"));
                Assert.Equal(12.0, s.Cell("J2"));
                Assert.Null(s.Cell("A3"));
                Assert.Equal("Total", s.Cell("J4"));
            }
        }

        [Fact]
        public void DetailsDrillToTheSupplementalLinesForAUserWhoTrustsTheServerToSaveThem()
        {
            // This is a process-wide setting, so the finally block puts "Trusted" back for the
            // tests that follow.
            CommonGlobal.ConfigSettings["TrustRating"] = "SAVE_SUPPLEMENTAL";
            try
            {
                using (Session s = new Session())
                {
                    s.LogOn();
                    s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US); setMembers(ACCOUNT,RENT)",
                         "select B2", "ribbon FMSMenuItemCreateTable", "rightclick C6 FMSMenuItemRMBShowDetails");
                    Assert.Equal("supplemental", s.Cell("F4"));
                    // Each line of the "shapes" output is tab-separated with the shape name first;
                    // the line naming FMSUPPDETAIL gives the button to click.
                    string button = s.Output("shapes").Split('\n').First(l => l.Contains("FMSUPPDETAIL")).Split('\t')[0];
                    // Clicking the button writes the supplemental lines over the detail column,
                    // LINE_1 and LINE_2 in F2:F3.
                    s.Do("shape " + button);
                    Assert.Equal("LINE_1", s.Cell("F2"));
                    Assert.Equal("LINE_2", s.Cell("F3"));
                }
            }
            finally
            {
                CommonGlobal.ConfigSettings["TrustRating"] = "Trusted";
            }
        }

        [Fact]
        public void CustomActionRunsOnTheClickedCell()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string labelMenu = s.Output("rightclick B6");   // a label: only the action that runs on labels is offered
                Assert.Contains("Explain how a total is built", labelMenu);
                Assert.DoesNotContain("Open the source system", labelMenu);
                // The action's URL points at the test server's port.
                Assert.Contains(":" + Session.Port + "/actions/ExplainTotal", s.Output("rightclick B6 Explain how a total is built"));
                string text = s.Output("rightclick C7 Open the source system for the cell");
                // The query string carries the cube and each dimension's member at C7.
                Assert.Contains("/actions/ShowSource?cube=PLAN&ACCOUNT=HEADCOUNT&ORGANIZATION=US&TIME=FY2026&CURRENCY=USD&MEASURE=AMOUNT", text);
            }
        }

        /// <summary>The comments task pane (WPF: reached by reflection, the tests don't reference WPF).</summary>
        private static dynamic Pane()
        {
            // The result is typed dynamic, so names such as threads, newComment and addComment
            // resolve only at run time.
            return typeof(CommentController).GetMethod("getCommentUserControl").Invoke(CommentController.Instance(), null);
        }

        private static string Threads(dynamic pane)
        {
            // Each thread's Content is followed by "||", so two threads give "a||b||" and an empty
            // list gives "".
            string ret = "";
            foreach (dynamic item in pane.threads.Items)
                ret += item.Content + "||";
            return ret;
        }

        /// <summary>The texts of the comments the server holds at COGS, US, February 2026, USD, amount (thread order).</summary>
        private static string[] CogsFebruaryComments()
        {
            var session = Session.Viewer();
            var comments = session.getFMExcelService().getComments(new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.getCommentsRequest
                { vcubeId = 1, formSetId = 1, dimensionIds = new[] { 1, 2, 3, 4, 5 }, memberIds = new[] { 104, 202, 304, 401, 501 } }).comments;
            // The viewer is logged off before the texts are returned.
            session.logoff();
            // A null list counts as no comments, and ordering by id puts the thread before its
            // replies in the order they were created.
            return (comments ?? new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.CommentDTO[0]).OrderBy(c => c.id).Select(c => c.text).ToArray();
        }

        private static bool HasShapeAt(Session s, string address, string namePrefix = "")
        {
            // A shape matches when its top-left cell's absolute address equals the one given (for
            // example "$D$7") and its name starts with the prefix; the default empty prefix
            // matches any name.
            foreach (Microsoft.Office.Interop.Excel.Shape shape in s.Sheet.Shapes)
                if (shape.TopLeftCell.get_Address() == address && shape.Name.StartsWith(namePrefix))
                    return true;
            return false;
        }

        [Fact]
        public void CommentsAreAddedRepliedEditedAndRemoved()
        {
            // Columns C, D and E hold Q1, January and February, and rows 7 and 8 hold SALES and
            // COGS. E8 is therefore the COGS February crossing that CogsFebruaryComments reads,
            // and D7 already carries a comment from the server.
            using (Session s = Session.OpenForm("SALES;COGS", "2026_Q1;2026_01;2026_02"))
            {
                Assert.True(HasShapeAt(s, "$D$7"));
                s.Do("select D7");
                ((RibbonManager)Addin.Menu).OnAction("FMSMenuItemComments");   // the ribbon reports Comments hidden (see report)
                dynamic pane = Pane();
                Assert.Contains("Includes the January promotion.", Threads(pane));
                s.Do("ribbon FMSMenuItemRefresh", "select D7");   // the thread fetched again is listed once
                // The first and last positions match only when the text appears once.
                Assert.Equal(Threads(pane).IndexOf("January promotion"), Threads(pane).LastIndexOf("January promotion"));

                s.Do("select E8");
                pane.newComment.Text = "Check freight";
                pane.addComment();
                Assert.Equal(new[] { "Check freight" }, CogsFebruaryComments());
                s.Do("ribbon FMSMenuItemRefresh");
                // The indicator shape for the new comment shows up at E8 after a refresh.
                Assert.True(HasShapeAt(s, "$E$8"));

                // Replying to the first thread adds a second comment under it on the server.
                pane.threads.SelectedIndex = 0;
                pane.newComment.Text = "Freight is in COGS";
                pane.reply();
                Assert.Equal(new[] { "Check freight", "Freight is in COGS" }, CogsFebruaryComments());

                // Editing the selected reply replaces its text in place.
                pane.replies.SelectedIndex = 0;
                pane.newComment.Text = "Freight and duty are in COGS";
                pane.editSelected();
                Assert.Equal(new[] { "Check freight", "Freight and duty are in COGS" }, CogsFebruaryComments());
                pane.replies.SelectedIndex = 0;
                pane.deleteSelectedReply();
                // Deleting the reply leaves the thread.
                Assert.Equal(new[] { "Check freight" }, CogsFebruaryComments());

                pane.threads.SelectedIndex = 0;
                pane.deleteSelected();
                // Deleting the thread removes its comment from the server and its indicator from
                // the sheet.
                Assert.Empty(CogsFebruaryComments());
                Assert.False(HasShapeAt(s, "$E$8"));
            }
        }

        [Fact]
        public void ContributingCommentsAreListedAtTheTotalAboveTheCommentedCells()
        {
            // Rows 7 to 9 hold OPEX, SALARIES and RENT. C7 (OPEX, Q1) stands above D8 (salaries,
            // January) and D9 (rent, January), where the comments are added.
            using (Session s = Session.OpenForm("OPEX;SALARIES;RENT", "2026_Q1;2026_01"))
            {
                s.Do("select D9", "ribbon FMSMenuItemComments");
                dynamic pane = Pane();
                pane.newComment.Text = "Rent rises";
                pane.addComment();
                s.Do("select D8");
                pane.newComment.Text = "Two hires";
                pane.addComment();
                // The "api" line ticks the pane's Contributing box, so selecting the total lists
                // the comments on the cells below it.
                s.Do("api BookController._appController._commentController.getCommentUserControl().cbContributing.IsChecked = true", "select C7");
                Assert.True(HasShapeAt(s, "$C$7"));   // OPEX Q1
                Assert.Equal("Contributing: [Rent / January 2026] Rent rises||Contributing: [Salaries / January 2026] Two hires||", Threads(pane));
                pane.threads.SelectedIndex = 0;
                pane.deleteSelected();
                // Selecting C7 again reloads the list after the rent comment is deleted.
                s.Do("select C7");
                Assert.Equal("Contributing: [Salaries / January 2026] Two hires||", Threads(pane));
                s.Do("select D8");   // PLAN has no frequency dimension
                Assert.True(pane.btnAdd.IsEnabled);
                // Removes the remaining comment so that the server is left without it.
                pane.threads.SelectedIndex = 0;
                pane.deleteSelected();
            }
        }

        /// <summary>A cell's own comment indicator and its contributing comment indicator stand at the same place: deleting one leaves the other.</summary>
        [Fact]
        public void DeletingACommentKeepsTheCellsOtherIndicator()
        {
            using (Session s = Session.OpenForm("OPEX;SALARIES;RENT", "2026_Q1;2026_01"))
            {
                s.Do("select D9", "ribbon FMSMenuItemComments");
                dynamic pane = Pane();
                pane.newComment.Text = "Rent rises";
                pane.addComment();
                // C7 and C9 also get comments of their own, so each ends up with both an own
                // indicator and a contributing one.
                foreach (string cell in new[] { "C7", "C9" })
                {
                    s.Do("select " + cell);
                    pane.newComment.Text = "Holds";
                    pane.addComment();
                }
                s.Do("api BookController._appController._commentController.getCommentUserControl().cbContributing.IsChecked = true", "select C7");
                // At C7 the first thread is its own comment; deleting it drops the Comment_ shape
                // and keeps the ContributingComment_ one.
                pane.threads.SelectedIndex = 0;
                pane.deleteSelected();
                Assert.False(HasShapeAt(s, "$C$7", "Comment_"));
                Assert.True(HasShapeAt(s, "$C$7", "ContributingComment_"));
                s.Do("select C9");
                pane.threads.SelectedIndex = 1;   // Rent rises, contributing
                pane.deleteSelected();
                Assert.False(HasShapeAt(s, "$C$9", "ContributingComment_"));
                Assert.True(HasShapeAt(s, "$C$9", "Comment_"));
                s.Do("select C9");
                // Removes C9's own comment.
                pane.threads.SelectedIndex = 0;
                pane.deleteSelected();
            }
        }

        [Fact]
        public void MemberBrowserWritesMemberLabelsDownFromTheActiveCell()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The dialog line comes before the ribbon command that shows the dialog. It picks
                // members 2 and 3 of the first hierarchy, writes them with direction 0 and closes
                // the dialog.
                s.Do("select F2",
                     "dialog MemberBrowser hierarchyList.SelectedIndex = 0; memberList.SetSelected(2,true); memberList.SetSelected(3,true); direction.SelectedIndex = 0; postSelected(); Close()",
                     "ribbon FMSMenuItemMemberBrowser");
                Assert.Equal("SALES", s.Cell("F2"));
                Assert.Equal("COGS", s.Cell("F3"));
                // F4 stays empty, so only the two selected labels were written.
                Assert.Null(s.Cell("F4"));
            }
        }

        [Fact]
        public void TableIsExportedAndFormulaConvertedAndCdaTableCreated()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // Exports C6 as a CDA formula at H12, then replaces the references in E10's SUM
                // with CDAGet calls.
                s.Do("dialog CopyAsCDA Controls(textBoxGetTablePosition).Text = H12",
                     "rightclick C6 FMSMenuItemRMBExportToCDA",
                     "type E10 =SUM(C6,C7)",
                     "rightclick E10 FMSMenuItemRMBConvertToCDA",
                     "calc");
                string at = "\"TIME\", \"FY2026\", \"ORGANIZATION\", \"US\", \"CURRENCY\", \"USD\", \"MEASURE\", \"AMOUNT\")";
                // Net income and headcount are the table's C6 and C7 crossings, and both share the
                // same slicer members.
                string netIncome = "CDAGet(\"PLAN\", \"ACCOUNT\", \"NET_INCOME\", " + at, headcount = "CDAGet(\"PLAN\", \"ACCOUNT\", \"HEADCOUNT\", " + at;
                Assert.Equal("=" + netIncome, ((string)s.Sheet.get_Range("H12").Formula).TrimEnd());   // the add-in ends the formula with a line feed
                // The CDAGet at H12 gives the same value as the table cell it was exported from.
                Assert.Equal(s.Cell("C6"), s.Cell("H12"));
                Assert.Equal("=SUM(" + netIncome + "," + headcount + ")", s.Sheet.get_Range("E10").Formula);

                object tableValue = s.Cell("C6");
                s.Do("addsheet", "select B2",
                     "dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US)",
                     "ribbon FMSMenuItemCreateCDATable", "calc");
                // The CDA table puts its scale at B2:D2. Its formulas multiply each value by $D$4
                // and by that scale.
                Assert.Equal("Scale", s.Cell("B2"));
                Assert.Equal(1.0, s.Cell("D2"));
                Assert.Equal("PLAN", s.Cell("C5"));
                Assert.Equal("NET_INCOME", s.Cell("B16"));
                Assert.Equal("Net income", s.Cell("C16"));
                Assert.Equal("Fiscal year 2026", s.Cell("D15"));
                // each slicer in the formulas, its cell offering the members of the hidden row below it
                Assert.Equal("=CDAGet($C$5, $C$12, D$14, $C$13, $B16, $C$6, $D$6, $C$8, $D$8, $C$10, $D$10)*$D$4*$D$2", s.Sheet.get_Range("D16").Formula);
                Assert.Equal(tableValue, s.Cell("D16"));   // the table's own value (US, USD)
                // The D6 slicer offers its members through a validation list read from D7, which
                // is hidden.
                Assert.Equal("=$D$7", s.Sheet.get_Range("D6").Validation.Formula1);
                Assert.True((bool)s.Sheet.get_Range("D7").EntireRow.Hidden);
            }
        }

        [Fact]
        public void CdaFunctionsRecalculateToServerValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The table's scale is set to 1000 and credits are made negative, and the named
                // value Region is set to West. Each function is then typed into a cell from F10 to
                // F23 before recalculating.
                s.Do("api Table(Table1).ScaleValue = 1000",
                     "api Table(Table1).Credit = Negative",
                     "api SetNamedValue Region West",
                     "type F10 =CDAGet(\"PLAN\"," + GermanyRent + ")",
                     "type F11 =CDAName(\"PLAN\",\"ACCOUNT\",\"SALES\")",
                     "type F12 =CDADesc(\"PLAN\",\"ACCOUNT\",\"SALES\")",
                     "type F13 =CDAProperty(\"PLAN\",\"ORGANIZATION\",\"FRANCE\",\"FunctionalCurrency\")",
                     "type F14 =CDARate(\"PLAN\",\"AVG\",\"EUR\",\"SALES\",\"2026_01\")",
                     "type F15 =CDAXRate(\"PLAN\",\"AVG\",\"EUR\",\"USD\",\"SALES\",\"2026_02\")",
                     "type F16 =CDACXRate(\"PLAN\",\"END\",\"RATE\",\"EUR\",\"USD\",\"SALES\",\"2026_03\")",
                     "type F17 =CDAComment(\"PLAN\",1,0,\"USER\",\"ACCOUNT\",\"SALES\",\"ORGANIZATION\",\"US\",\"TIME\",\"2026_01\",\"CURRENCY\",\"USD\",\"MEASURE\",\"AMOUNT\")",
                     "type F18 =TableScale(\"Table1\")",
                     "type F19 =TableCreditNeg(\"Table1\")",
                     "type F20 =TableDebitPos(\"Table1\")",
                     "type F21 =GetNamedValue(\"Region\")",
                     "type F22 =CDAGet(\"PLAN\",\"ACCOUNT\",\"NO_SUCH\",\"ORGANIZATION\",\"US\",\"TIME\",\"2026_01\",\"CURRENCY\",\"USD\",\"MEASURE\",\"AMOUNT\")",
                     "type F23 =CDAName(\"PLAN\",\"ACCOUNT\",NoSheet!A1)",
                     "calc");
                Assert.Equal(80.0, s.Cell("F10"));
                Assert.Equal("Sales", s.Cell("F11"));
                Assert.Equal("Revenue from sales", s.Cell("F12"));
                Assert.Equal("EUR", s.Cell("F13"));
                Assert.Equal(1.08, s.Cell("F14"));
                Assert.Equal(1.10, s.Cell("F15"));
                Assert.Equal(1.13, s.Cell("F16"));
                Assert.Equal("planner", s.Cell("F17"));
                // TableScale returns the 1000 set above; TableCreditNeg gives -1 because credits
                // were made negative, and TableDebitPos gives 1.
                Assert.Equal(1000.0, s.Cell("F18"));
                Assert.Equal(-1.0, s.Cell("F19"));
                Assert.Equal(1.0, s.Cell("F20"));
                Assert.Equal("West", s.Cell("F21"));
                // NaN from the add-in: Excel shows #NUM!.
                Assert.Equal((int)Microsoft.Office.Interop.Excel.XlCVError.xlErrNum | unchecked((int)0x800A0000), s.Cell("F22"));
                // F23 refers to a sheet the workbook does not have.
                Assert.Equal((int)Microsoft.Office.Interop.Excel.XlCVError.xlErrRef | unchecked((int)0x800A0000), s.Cell("F23"));   // a bad reference
            }
        }
    }
}
