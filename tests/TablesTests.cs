/*
 * Builds tables and then reshapes them through the same start commands that a user's clicks would
 * run, reading the drawn cells back to check each step. Tables come either from LogOnWithTable or
 * from a DemoWizard script given before "ribbon FMSMenuItemCreateTable" and its sibling commands.
 * Each "dialog" step is always given before the command that opens that dialog, and carries the
 * settings it applies. Row labels sit in column B and values in column C, with the first data row
 * on row 6.
 */
using System.Linq;
using Xunit;

namespace PririTor.Tests
{
    /// <summary>Building and shaping tables, each through the start's commands.</summary>
    public class TablesTests
    {
        private static double V(Session s, string address) { return System.Convert.ToDouble(s.Cell(address)); }

        [Fact]
        public void ExpandDrillDownDrillUpCollapseAndHideMemberReshapeTheRows()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // Kept so that, once net income is hidden, the row that moves up to row 6 can be
                // shown to carry headcount's value.
                object headcount = s.Cell("C7");
                s.Do("select B6", "ribbon FMSMenuItemExpand");
                // B10 being empty shows that expanding inserted exactly two rows under net income,
                // pushing headcount down from row 7 to row 9.
                Assert.Equal(new object[] { "Net income", "Gross margin", "Operating expenses", "Headcount", null },
                    new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8"), s.Cell("B9"), s.Cell("B10") });
                // The last argument is the precision, six decimal places, since the server's sums
                // are doubles.
                Assert.Equal(V(s, "C7") - V(s, "C8"), V(s, "C6"), 6);   // net income: gross margin less operating expenses
                Assert.Null(s.Cell("C10"));
                s.Do("select B6", "ribbon FMSMenuItemCollapse");
                Assert.Equal(new object[] { "Net income", "Headcount", null }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8") });
                s.Do("select B6", "ribbon FMSMenuItemExpandAll");
                // Expand all also opens gross margin, whose children land at rows 8 and 9 directly
                // under it.
                Assert.Equal(new object[] { "Sales", "Cost of goods sold" }, new[] { s.Cell("B8"), s.Cell("B9") });
                Assert.Equal(V(s, "C8") - V(s, "C9"), V(s, "C7"), 6);
                // The table is collapsed first, so the drill down starts again from the two-row
                // table.
                s.Do("select B6", "ribbon FMSMenuItemCollapse", "rightclick B6 FMSMenuItemDrillDown");   // the cell menu's view items run as the ribbon's
                Assert.Equal(new object[] { "Gross margin", "Operating expenses", "Headcount" }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8") });
                // B7 holds operating expenses after the drill down, and drilling up from it brings
                // back its parent, net income.
                s.Do("select B7", "ribbon FMSMenuItemDrillUp");
                Assert.Equal(new object[] { "Net income", "Headcount", null }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8") });
                // Hiding net income removes its row, so headcount moves up from row 7 to row 6.
                s.Do("rightclick B6 FMSMenuItemHideMember");
                Assert.Equal("Headcount", s.Cell("B6"));
                Assert.Equal(headcount, s.Cell("C6"));
            }
        }

        [Fact]
        public void DoubleClickOnAMemberHeaderExpandsOrCollapsesIt()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                s.Do("dblclick B6");
                Assert.Equal("Gross margin", s.Cell("B7"));
                // A second double-click on the same header collapses what the first one expanded.
                s.Do("dblclick B6");
                Assert.Equal("Headcount", s.Cell("B7"));
                Assert.False(s.Excel.DoubleClick(s.Sheet.get_Range("C6")));   // a data cell is left to Excel's editing
            }
        }

        [Fact]
        public void CreateTableOffersTheServersModelsOnceTheBookHasATable()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The second table is placed at B20, below the first, so both tables share one
                // sheet.
                s.Do("dialog DemoWizard selectModel(DRIVERS); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(MEASURE)", "select B20", "ribbon FMSMenuItemCreateTable");
                // the drivers model has no currency; its world headcount is 10 + 6 + 4
                Assert.Equal(new object[] { "Organization", "Measure", "Headcount", 20.0 }, new[] { s.Cell("B20"), s.Cell("B21"), s.Cell("B24"), s.Cell("C24") });
            }
        }

        [Fact]
        public void PivotClearsWhatNoChunkCoversAndALabelClearedToPivotWritesNothing()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // After the pivot, organization moves from the slicers to the rows.
                s.Do("dialog Pivot move(ORGANIZATION,Rows)", "rightclick B6 FMSMenuItemRMBPivot");
                // the third slicer's line is now the corner above the row labels
                Assert.Equal(new object[] { "Measure", null, null, "United States" }, new[] { s.Cell("B3"), s.Cell("B4"), s.Cell("C4"), s.Cell("C6") });
                // clearing an organization label takes the organization off the rows: its cell is now a data cell, not written to
                Assert.DoesNotContain("not written", s.Output("type C6 "));
                Assert.Equal(new object[] { "Headcount", 12.0 }, new[] { s.Cell("B6"), s.Cell("C6") });
            }
        }

        [Fact]
        public void PivotSwapsRowsAndColumns()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // Values captured before the pivot, so the swap can be checked to move them, not
                // change them.
                object[] values = { s.Cell("C6"), s.Cell("C7") };
                s.Do("dialog Pivot move(TIME,Rows); move(ACCOUNT,Columns)", "rightclick B6 FMSMenuItemRMBPivot");
                Assert.Equal(new object[] { "Net income", "Headcount" }, new[] { s.Cell("C5"), s.Cell("D5") });
                Assert.Equal("Fiscal year 2026", s.Cell("B6"));
                // With accounts on the columns, net income's value now sits in C6 and headcount's
                // in D6.
                Assert.Equal(values, new[] { s.Cell("C6"), s.Cell("D6") });
            }
        }

        [Fact]
        public void SlicerButtonChangesThePage()
        {
            using (Session s = new Session())
            {
                s.LogOn();
                // Two organizations and euros are chosen, so the organization slicer has a second
                // member to switch to.
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US;GERMANY); setMembers(CURRENCY,EUR)",
                     "select B2", "ribbon FMSMenuItemCreateTable");
                Assert.Equal("United States", s.Cell("C2"));
                // The dialog picks the second member of the first slicer, and the shape step
                // clicks that slicer's button, which opens the dialog.
                s.Do("dialog SelectSlicerMembers memberChoices.GetValue(0).SelectedIndex = 1", "shape Table1_Slicer_0");
                Assert.Equal("Germany", s.Cell("C2"));
                Assert.Equal(520.0, s.Cell("C6"));   // sales 600 less rent 80, in euros
            }
        }

        [Fact]
        public void SupplementalTableOnAnotherSheetShowsItsSlicersAndFollowsTheSourcesPage()
        {
            using (Session s = new Session())
            {
                s.LogOn();
                // The new sheet becomes the active sheet, so the supplemental table is drawn away
                // from its source.
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US;GERMANY); setMembers(CURRENCY,EUR)",
                     "select B2", "ribbon FMSMenuItemCreateTable", "addsheet");
                // The detail sheet's name is kept so the test can come back to it.
                string detail = s.Sheet.Name;
                s.Do("dialog SupplementalTableWizard cbDetailHierarchy.SelectedIndex = 0; cbMeasureHierarchy.SelectedIndex = 4", "select B2", "ribbon FMSMenuItemInsertSupplementalTable");
                // C6 holds an empty string here, not a number.
                Assert.Equal(new object[] { "Organization", "United States", "Net income", "" }, new[] { s.Cell("B2"), s.Cell("C2"), s.Cell("B6"), s.Cell("C6") });
                // The page is changed on the source's sheet; the detail table is then read on its
                // own sheet to show it followed.
                s.Do("sheet Sheet1", "dialog SelectSlicerMembers memberChoices.GetValue(0).SelectedIndex = 1", "shape Table1_Slicer_0", "sheet " + detail);
                Assert.Equal(new object[] { "Germany", 520.0 }, new[] { s.Cell("C2"), s.Cell("C6") });
            }
        }

        [Fact]
        public void TablePropertiesScaleTheValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // Values read before the change, so the scaled cells can be compared with them.
                double netIncome = V(s, "C6"), headcount = V(s, "C7");
                s.Do("dialog TableProperties cbScale.SelectedIndex = 1", "rightclick C6 FMSMenuItemRMBTableProperties");
                // Scale index 1 divides the shown values by 1000, so 250000 would show as 250.
                Assert.Equal(netIncome / 1000, V(s, "C6"), 6);
                Assert.Equal(headcount / 1000, V(s, "C7"), 6);
            }
        }
        [Fact]
        public void InsertDataEntryTableDrawsAnEntryTable()
        {
            using (Session s = new Session())
            {
                s.LogOn();
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US); setMembers(ACCOUNT,SALES;COGS); setMembers(TIME,2026_01)",
                     "select B2", "ribbon FMSMenuItemInsertDataEntryTable");
                Assert.Equal(new object[] { "January 2026", "Sales", "Cost of goods sold" }, new[] { s.Cell("C5"), s.Cell("B6"), s.Cell("B7") });
                // a data-entry table draws its cells in the entry styles (a report table as plain data); without a
                // form to write to, they stay read only
                Assert.Equal("FM Entry Data Read Only", ((Microsoft.Office.Interop.Excel.Style)s.Sheet.get_Range("C6").Style).Name);
            }
        }

        [Fact]
        public void CopyTableDrawsTheCopyOnANewSheet()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                object[] values = { s.Cell("C6"), s.Cell("C7") };
                // The copy goes to a new sheet, which becomes active, and starts at column A
                // rather than B.
                s.Do("rightclick C6 FMSMenuItemRMBCopyTable");
                Assert.NotEqual("Sheet1", s.Sheet.Name);
                Assert.Equal(new object[] { "Net income", values[0], "Headcount", values[1] }, new[] { s.Cell("A5"), s.Cell("B5"), s.Cell("A6"), s.Cell("B6") });
                s.Do("sheet Sheet1");
                // The source table on Sheet1 is left as it was.
                Assert.Equal(new object[] { "Net income", values[0] }, new[] { s.Cell("B6"), s.Cell("C6") });
            }
        }

        [Fact]
        public void ShowMembersThenFilterAndUnfilterAMember()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // the members list is in hierarchy order: net income 0, gross margin 1, sales 2 ... rent 6, headcount 7
                s.Do("dialog ShowMemberDialog members.SetItemChecked(0,false); members.SetItemChecked(7,false); members.SetItemChecked(2,true); members.SetItemChecked(5,true); members.SetItemChecked(6,true)",
                     "rightclick B6 FMSMenuItemRMBTableShowMembers");
                // Only the three checked members remain, in hierarchy order, with nothing drawn
                // after them.
                Assert.Equal(new object[] { "Sales", "Salaries", "Rent", null }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8"), s.Cell("B9") });
                object salaries = s.Cell("C7"), rent = s.Cell("C8");
                // Filtering from B7 removes salaries, the member on that row.
                s.Do("rightclick B7 FMSMenuItemRMBTableFilterMembers");
                Assert.Equal(new object[] { "Sales", "Rent", rent, null }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("C7"), s.Cell("B8") });
                // Unchecking the first entry of the filter list and unfiltering brings salaries
                // back, with its old value.
                s.Do("dialog FilterMembers filterList.SetItemChecked(0,false)", "rightclick B7 FMSMenuItemRMBTableUnfilterMembers");
                Assert.Equal(new object[] { "Sales", "Salaries", salaries, "Rent" }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("C7"), s.Cell("B8") });
            }
        }

        [Fact]
        public void SortOrdersTheRowsByTheColumnValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // Sorting is done on the expanded table, so four rows take part.
                s.Do("select B6", "ribbon FMSMenuItemExpand", "rightclick C6 FMSMenuItemRMBTableSortAscending");
                double[] up = { V(s, "C6"), V(s, "C7"), V(s, "C8"), V(s, "C9") };
                // The drawn values must already be in ascending order.
                Assert.Equal(up.OrderBy(v => v), up);
                object smallest = s.Cell("B6");
                s.Do("rightclick C6 FMSMenuItemRMBTableSortDescending");
                Assert.Equal(up.Reverse(), new[] { V(s, "C6"), V(s, "C7"), V(s, "C8"), V(s, "C9") });
                // The row that was smallest after the ascending sort is last after the descending
                // one.
                Assert.Equal(smallest, s.Cell("B9"));
                s.Do("rightclick C6 FMSMenuItemRMBTableSortNone");
                // No sort brings back the hierarchy order.
                Assert.Equal(new object[] { "Net income", "Gross margin" }, new[] { s.Cell("B6"), s.Cell("B7") });
            }
        }
            [Fact]
        public void FormulaTypedIntoATableCellSurvivesRefresh()
        {
            // the US budget form handed over by the portal, so the data-entry table is writable
            using (Session s = Session.OpenForm("SALARIES;RENT", "2026_01"))
            {
                // The form opens with salaries and rent only, so salaries is on row 7.
                Assert.Equal("Salaries", s.Cell("B7"));
                // The formula is typed and then the table is refreshed, so the check below shows
                // the refresh keeps it.
                s.Do("type C7 =C6*3", "ribbon FMSMenuItemRefresh");
                Assert.Equal("=C6*3", s.Sheet.get_Range("C7").Formula);
                // The formula still computes from the refreshed C6, so 40 there gives 120.
                Assert.Equal(3 * (double)s.Cell("C6"), s.Cell("C7"));
                Assert.Contains("=Sheet1!C6*3", s.Output("print FMHiddenBook"));   // the kept formula still points at C6
            }
        }
            [Fact]
        public void SavedCellFormattingSurvivesRefreshUntilRemoved()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The cell is formatted directly in Excel, outside the add-in's commands.
                s.Sheet.get_Range("C6").Font.Bold = true;   // the user formats a data cell
                // Saving the modifications keeps the bold through the refresh that would otherwise
                // redraw the cell.
                s.Do("select C6", "rightclick C6 FMSMenuItemRMBSaveModifications", "ribbon FMSMenuItemRefresh");
                Assert.True((bool)s.Sheet.get_Range("C6").Font.Bold);
                // Once the modifications are removed, the next refresh draws the cell in its plain
                // style again.
                s.Do("select C6", "rightclick C6 FMSMenuItemRMBRemoveModifications", "ribbon FMSMenuItemRefresh");
                Assert.False((bool)s.Sheet.get_Range("C6").Font.Bold);
            }
        }
            [Fact]
        public void FormatMembersStylesTheRowsOfTheChosenMembers()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // Show members opened again checks the rows the table shows: OK keeps them
                s.Do("select B6", "ribbon FMSMenuItemExpand", "dialog ShowMemberDialog", "rightclick B6 FMSMenuItemRMBTableShowMembers");
                // The expanded rows survive the dialog unchanged.
                Assert.Equal(new object[] { "Gross margin", "Headcount" }, new[] { s.Cell("B7"), s.Cell("B9") });
                // style 5 of the workbook is Percent; members 0 and 4 of the list are net income and operating expenses (rows 1 and 3)
                s.Do("dialog FormatMemberDialog styles.SelectedIndex = 5; members.SetItemChecked(0,true); members.SetItemChecked(4,true)", "rightclick B6 FMSMenuItemRMBTableFormatMembers");
                // Rows 6 and 8 take the style; gross margin on row 7 does not.
                Assert.Equal(new[] { true, false, true }, new[] { "C6", "C7", "C8" }.Select(a => ((Microsoft.Office.Interop.Excel.Style)s.Sheet.get_Range(a).Style).Name == "Percent"));
            }
        }
    
        [Fact]
        public void InsertSupplementalTableDrawsADetailTableBesideItsSource()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // details by account (dimension 0 of the model), measures (dimension 4) on the columns, at B10
                s.Do("dialog SupplementalTableWizard cbDetailHierarchy.SelectedIndex = 0; cbMeasureHierarchy.SelectedIndex = 4",
                     "select B10", "ribbon FMSMenuItemInsertSupplementalTable");
                // on the source's sheet its slicers are hidden (B10:C12); the total line is the source's focused account
                Assert.Equal(new object[] { null, "Amount", "Net income" }, new[] { s.Cell("B10"), s.Cell("C13"), s.Cell("B14") });
                // The source table itself is left unchanged.
                Assert.Equal(new object[] { "Net income", "Headcount" }, new[] { s.Cell("B6"), s.Cell("B7") });
            }
        }

        [Fact]
        public void RankKeepsTheRowsWithTheLargestValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                s.Do("select B6", "ribbon FMSMenuItemExpand");
                // Rows are sorted by value, largest first, so the top two can be predicted before
                // ranking.
                var rows = new[] { 6, 7, 8, 9 }.Select(r => new { name = s.Cell("B" + r), value = V(s, "C" + r) }).OrderByDescending(x => x.value).ToArray();
                // the WPF rank wizard: the two rows with the largest values of the selected column
                s.Do("dialog DataFilterWizard dfInfo.rankCount = 2", "select C6", "ribbon FMSMenuItemRankCreate");
                // The third row is empty, so only two rows are kept.
                Assert.Equal(new object[] { rows[0].name, rows[0].value, rows[1].name, null }, new[] { s.Cell("B6"), s.Cell("C6"), s.Cell("B7"), s.Cell("B8") });
                // Removing the rank brings back all four expanded rows in hierarchy order.
                s.Do("select C6", "ribbon FMSMenuItemRemoveRank");
                Assert.Equal(new object[] { "Net income", "Gross margin", "Operating expenses", "Headcount" }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8"), s.Cell("B9") });
            }
        }

        [Fact]
        public void RankFilterAndSortFromTheSecondColumnJudgeThatColumn()
        {
            using (Session s = new Session())
            {
                s.LogOn();
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US); setMembers(ACCOUNT,SALES;COGS;SALARIES;RENT); setMembers(TIME,2026_Q1;2026_02)",
                     "select B2", "ribbon FMSMenuItemCreateTable");
                // February (column D, a child of the quarter in C) has values for some of the rows only (as the tests before leave the server)
                var rows = new[] { 6, 7, 8, 9 }.Select(r => new { name = s.Cell("B" + r), feb = s.Cell("D" + r) as double? }).Where(r => r.feb.HasValue).ToArray();
                // Returns the first n labels from row 6 down.
                System.Func<int, object[]> names = n => Enumerable.Range(6, n).Select(r => s.Cell("B" + r)).ToArray();
                s.Do("dialog DataFilterWizard dfInfo.rankCount = 3", "select D6", "ribbon FMSMenuItemRankCreate");
                // Three nulls are appended before taking three, so when only two rows have
                // February values the expected labels are the top two and then an empty row.
                Assert.Equal(rows.OrderByDescending(r => r.feb).Select(r => r.name).Concat(new object[3]).Take(3), names(3));
                // The rank is removed first, so the filter works on all four rows again.
                s.Do("select D6", "ribbon FMSMenuItemRemoveRank", "dialog DataFilterDialog cbComparison.SelectedIndex = 0; tbValue.Text = 500", "select D6", "ribbon FMSMenuItemFilter");
                // One null is appended so the check also needs the row after the kept ones to be
                // empty.
                object[] kept = rows.Where(r => r.feb > 500).Select(r => r.name).Concat(new object[1]).ToArray();
                Assert.Equal(kept, names(kept.Length));
                // The filter is cleared before the sort, so the sort sees every row.
                s.Do("dialog DataFilterDialog btnClear", "select D6", "ribbon FMSMenuItemFilter", "rightclick D6 FMSMenuItemRMBTableSortAscending");
                // Ascending order puts the rows with February values first, and only those are
                // compared.
                Assert.Equal(rows.OrderBy(r => r.feb).Select(r => r.name), names(rows.Length));
                // The sort indicator is listed at D5, the header of the sorted column.
                Assert.Contains("SortIndicator_Table1\t$D$5", s.Output("shapes"));
            }
        }

        [Fact]
        public void CalculatedMemberShowsAsARowWithItsComputedValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                // The new member's code is its label, and its formula subtracts headcount from net
                // income.
                s.Do("dialog CalculatedMembersDialog newMember()", "dialog CalculatedMemberWizard tbCode.Text = NI_AGAIN; tbFormula.Text = =fmValue(\"NET_INCOME\")-fmValue(\"HEADCOUNT\")",
                     "rightclick B6 FMSMenuItemRMBTableShowCalculatedMembers");
                // the new row, below the server's rows, holds the formula the member's template resolves to
                Assert.Equal(new object[] { "Net income", "Headcount", "NI_AGAIN" }, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8") });
                Assert.StartsWith("=CDAGet(", (string)s.Sheet.get_Range("C8").Formula);
                // The computed value must equal net income less headcount as drawn.
                Assert.Equal((double)s.Cell("C6") - (double)s.Cell("C7"), s.Cell("C8"));
                // its formula edited in its properties
                s.Do("dialog CalculatedMembersDialog editSelected()", "dialog CalculatedMemberProperties tbFormula.Text = =fmValue(\"HEADCOUNT\")",
                     "rightclick B6 FMSMenuItemRMBTableShowCalculatedMembers");
                // After the edit, the formula returns headcount alone, so row 8 matches row 7.
                Assert.Equal(s.Cell("C7"), s.Cell("C8"));
            }
        }

        [Fact]
        public void CalculatedMemberWithANumericCodeIsMergedInATwoLevelRowHeader()
        {
            using (Session s = new Session())
            {
                s.LogOn();
                // Currency is the second row level, so each account spans one row per currency.
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnRows(CURRENCY); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US)",
                     "select B2", "ribbon FMSMenuItemCreateTable",
                     "dialog CalculatedMembersDialog newMember()", "dialog CalculatedMemberWizard tbCode.Text = 2027; tbFormula.Text = =fmValue(\"HEADCOUNT\")",
                     "rightclick B5 FMSMenuItemRMBTableShowCalculatedMembers");
                // the label Excel reads back as a number spans both currencies of the member, like the accounts above it
                Assert.Equal(2027.0, s.Cell("B9"));
                // Euro is the second currency under the new member.
                Assert.Equal("Euro", s.Cell("C10"));
                // The two header cells of the member are merged, like the account headers above
                // them.
                Assert.True((bool)s.Sheet.get_Range("B9:B10").MergeCells);
            }
        }

        [Fact]
        public void CreateChartMakesAPivotChartOfTheTable()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                object netIncome = s.Cell("C6");
                // The chart is created from a data cell of the table.
                s.Do("rightclick C6 FMSMenuItemRMBCreateChart");
                // the chart sits on the table's sheet; its pivot reads the table's cells, one line a crossing, on the data sheet
                Assert.Equal("Sheet1", s.Sheet.Name);
                // Exactly one chart object sits on the table's sheet.
                Assert.Equal(1, ((Microsoft.Office.Interop.Excel.ChartObjects)s.Sheet.ChartObjects()).Count);
                Microsoft.Office.Interop.Excel.Worksheet data = (Microsoft.Office.Interop.Excel.Worksheet)s.Excel.ActiveWorkbook.Worksheets["Table1_DataTable_WS"];
                // Each line of the data sheet holds one crossing: account, time, then value.
                Assert.Equal(new object[] { "Net income", "Fiscal year 2026", netIncome, "Headcount" },
                    new[] { data.get_Range("C2").Value2, data.get_Range("D2").Value2, data.get_Range("E2").Value2, data.get_Range("C3").Value2 });
            }
        }

        [Fact]
        public void DataFilterKeepsTheRowsAboveTheThresholdUntilRemoved()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                s.Do("select B6", "ribbon FMSMenuItemExpand");
                // Labels and values are read before the filter, in the expanded table's order.
                var rows = new[] { 6, 7, 8, 9 }.Select(r => new { name = s.Cell("B" + r), value = V(s, "C" + r) }).ToArray();
                // The second smallest value is the threshold, so when all four values differ
                // exactly two rows lie above it.
                double threshold = rows.Select(r => r.value).OrderBy(v => v).ElementAt(1);
                // the WPF data filter dialog in its form: keep the rows whose value in the selected column is above the second smallest
                s.Do("dialog DataFilterDialog cbComparison.SelectedIndex = 0; tbValue.Text = " + threshold.ToString(System.Globalization.CultureInfo.InvariantCulture),
                     "select C6", "ribbon FMSMenuItemFilter");
                // These are the rows the filter should keep, in table order.
                var kept = rows.Where(r => r.value > threshold).ToArray();
                Assert.Equal(2, kept.Length);
                Assert.Equal(new object[] { kept[0].name, kept[0].value, kept[1].name, null }, new[] { s.Cell("B6"), s.Cell("C6"), s.Cell("B7"), s.Cell("B8") });
                s.Do("select C6", "ribbon FMSMenuItemRemoveFilters");
                // Removing the filters brings back all four rows in their old order.
                Assert.Equal(rows.Select(r => r.name).ToArray(), new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8"), s.Cell("B9") });
            }
        }

        [Fact]
        public void DataFilterDialogCancelledKeepsTheAppliedFilter()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                s.Do("select B6", "ribbon FMSMenuItemExpand");
                // Invariant culture keeps the decimal point in the typed value, whatever the
                // machine's locale.
                string netIncome = V(s, "C6").ToString(System.Globalization.CultureInfo.InvariantCulture);
                s.Do("dialog DataFilterDialog cbComparison.SelectedIndex = 3; tbValue.Text = " + netIncome, "select C6", "ribbon FMSMenuItemFilter");
                object[] filtered = new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8"), s.Cell("B9") };
                // The filter must keep net income, whose value equals the threshold.
                Assert.Contains("Net income", filtered);
                // the opposite comparison, then Cancel: the table keeps the filter it had
                s.Do("dialog DataFilterDialog cbComparison.SelectedIndex = 0; tbValue.Text = " + netIncome + "; cancel", "select C6", "ribbon FMSMenuItemFilter");
                // Cancelling the second dialog leaves the rows exactly as the first filter left
                // them.
                Assert.Equal(filtered, new[] { s.Cell("B6"), s.Cell("B7"), s.Cell("B8"), s.Cell("B9") });
            }
        }
}
}
