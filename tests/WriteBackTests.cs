using System;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.Service;
using SAS.FM.Common;
using Xunit;

namespace PririTor.Tests
{
    /// <summary>Enter data into a data entry table of the US budget form and write it back.</summary>
    public class WriteBackTests
    {



        private static double Server(string account, string time, string organization = "US") { return Session.ServerCell(1, new[] { 1, 2, 3, 4, 5 }, account, organization, time, "USD", "AMOUNT").value; }

        private static int Rules(string account, string time) { return Session.ServerCell(account, time).ruleLevel; }

        /// <summary>Session.OpenForm's US budget form, its data entry table at B2 on the rolling plan (which has a frequency dimension).</summary>
        private static Session OpenRollingForm(string organization = "US")
        {
            return Session.OpenForm("SALES", model: "ROLLING", organization: organization, targetHierarchyId: 21);
        }

        /// <summary>The rolling plan's USD/AMOUNT/PTD value of an account of an organization (US by default) in a period, as another user reads it.</summary>
        private static double Rolling(string account, string time, string organization = "US")
        {
            return Session.ServerCell(3, new[] { 1, 2, 3, 4, 5, 7 }, account, organization, time, "USD", "AMOUNT", "PTD").value;
        }

        [Fact]
        public void SpreadWritesTheTotalOverThePeriodsByPattern()
        {
            using (Session s = OpenRollingForm())
            {
                double total = (double)s.Cell("C7");
                Assert.Contains("Select more than one cell to spread over.", s.Output("select D7", "rightclick D7 FMSMenuItemRMBSpread"));
                // 4-4-5 pattern; the months hold values, so they are replaced.
                s.Do("select C7:F7", "dialog SpreadsDialog cbPattern.SelectedIndex = 1; cbReplaceExisting.Checked = true", "rightclick C7 FMSMenuItemRMBSpread", "ribbon FMSMenuItemRefresh");
                Assert.Equal(total * 4 / 13, Rolling("SALES", "2026_01"), 6);
                Assert.Equal(total * 4 / 13, Rolling("SALES", "2026_02"), 6);
                Assert.Equal(total * 5 / 13, Rolling("SALES", "2026_03"), 6);
                Assert.Equal(total, (double)s.Cell("C7"), 6);
            }
        }

        [Fact]
        public void EvenSpreadWritesWhatItsPreviewShows()
        {
            using (Session s = OpenRollingForm())
            {
                double total = (double)s.Cell("C7");
                // Even, replacing the months' values: the preview first (its grid's values row), then OK.
                string output = s.Output("select C7:F7", "dialog PreviewSpreadDialog dataGridView1.Rows(1).Cells(1).Value; dataGridView1.Rows(1).Cells(3).Value",
                    "dialog SpreadsDialog cbPattern.SelectedIndex = 0; cbReplaceExisting.Checked = true; btnPreview.PerformClick()", "rightclick C7 FMSMenuItemRMBSpread", "ribbon FMSMenuItemRefresh");
                Assert.Contains((total / 3).ToString() + "\n" + (total / 3).ToString(), output.Replace("\r", ""));
                Assert.Equal(total / 3, Rolling("SALES", "2026_01"), 6);
                Assert.Equal(total / 3, Rolling("SALES", "2026_03"), 6);
                Assert.Equal(total / 3, (double)s.Cell("E7"), 6);
            }
        }

        [Fact]
        public void EvenSpreadKeepsAHeldMonth()
        {
            using (Session s = OpenRollingForm())
            {
                double total = (double)s.Cell("C7"), february = Rolling("SALES", "2026_02");
                s.Do("rightclick E7 FMSMenuItemRMBHoldCell", "select C7:F7", "dialog SpreadsDialog cbPattern.SelectedIndex = 0; cbReplaceExisting.Checked = true", "rightclick C7 FMSMenuItemRMBSpread", "ribbon FMSMenuItemRefresh", "select E7", "rightclick E7 FMSMenuItemRMBUnHoldCell");
                Assert.Equal(february, Rolling("SALES", "2026_02"));
                Assert.Equal((total - february) / 2, Rolling("SALES", "2026_01"), 6);
                Assert.Equal((total - february) / 2, Rolling("SALES", "2026_03"), 6);
            }
        }

        [Fact]
        public void CustomWeightsSpreadTheTotalInTheirProportions()
        {
            using (Session s = OpenRollingForm())
            {
                double total = (double)s.Cell("C7");
                // Custom weights 1, 2, 3 (separated by the user's list separator, here the comma).
                s.Do("select C7:F7", "dialog SpreadsDialog cbPattern.SelectedIndex = 4; tbWeights.Text = \"1,2,3\"; cbReplaceExisting.Checked = true", "rightclick C7 FMSMenuItemRMBSpread", "ribbon FMSMenuItemRefresh");
                Assert.Equal(total / 6, Rolling("SALES", "2026_01"), 6);
                Assert.Equal(total / 2, Rolling("SALES", "2026_03"), 6);
                Assert.Equal(total / 3, (double)s.Cell("E7"), 6);
            }
        }

        /// <summary>In the form's design the table's weighting model and the dimensions users may edit are chosen; the saved book keeps them.</summary>
        [Fact]
        public void AllocationWeightingKeepsTheChosenModelWithTheTable()
        {
            using (Session s = Session.OpenForm("SALES", organization: "EUROPE", budgetMode: "create", form: "BUD_EU", dataEntry: true))
            {
                // opened again, the dialog shows the kept choice, and OK keeps it
                string output = s.Output("dialog AllocationWeighting cbModel.Text; clbEditable.SetItemChecked(0, true)", "rightclick D7 FMSMenuItemRMBTableAllocWeighting",
                    "dialog AllocationWeighting clbEditable.GetItemChecked(0)", "rightclick D7 FMSMenuItemRMBTableAllocWeighting",
                    "save " + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "priritor-weighting.xlsx"));
                Assert.Contains("PLAN\n", output.Replace("\r", ""));
                Assert.Contains("True\n", output.Replace("\r", ""));
                Assert.Contains("<cubeCode>PLAN</cubeCode><editableDimTypeCodes><DimTypeCodeXml code=\"ORGANIZATION\" /></editableDimTypeCodes>", new HiddenWorksheet(s.Excel.ActiveWorkbook).FormString);
            }
        }

        [Fact]
        public void AllocateMovesTheParentsOwnAmountToItsChildren()
        {
            // Europe's own form: its children are within the user's target, so they may be written.
            using (Session s = Session.OpenForm("SALES", model: "ROLLING", organization: "EUROPE", targetHierarchyId: 21, form: "BUD_EU"))
            {
                double own = Rolling("SALES", "2026_01", "EUROPE_VC"), france = Rolling("SALES", "2026_01", "FRANCE"), germany = Rolling("SALES", "2026_01", "GERMANY");
                // Targets: EUROPE, FRANCE, GERMANY; each offsetting the source: 100 to France and Germany in proportion to their values (the table's model),
                // then what is left offered and given to both evenly.
                s.Do("dialog AllocationWizard tbValue.Text = 100; clbTargets.SetItemChecked(1,true); clbTargets.SetItemChecked(2,true); rbProportional.Checked = true", "rightclick D7 FMSMenuItemRMBTableAllocate");
                string output = s.Output("dialog AllocationWizard tbValue.Text; clbTargets.SetItemChecked(1,true); clbTargets.SetItemChecked(2,true)", "rightclick D7 FMSMenuItemRMBTableAllocate", "ribbon FMSMenuItemRefresh");
                Assert.StartsWith(own - 100 + "\n", output.Replace("\r", ""));
                Assert.Equal(0.0, Rolling("SALES", "2026_01", "EUROPE_VC"));
                Assert.Equal(france + 100 * france / (france + germany) + (own - 100) / 2, Rolling("SALES", "2026_01", "FRANCE"), 6);
                Assert.Equal(germany + 100 * germany / (france + germany) + (own - 100) / 2, Rolling("SALES", "2026_01", "GERMANY"), 6);
            }
        }

        [Fact]
        public void AdjustWithoutAFrequencyAndAllocateWithoutAnOwnAmountAreRefused()
        {
            // The plan has no frequency dimension: adjusting its values is refused, nothing is written.
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                double before = Server("RENT", "2026_01");
                Assert.Contains("Values cannot be adjusted across members of different frequencies.", s.Output("select D8", "rightclick D8 FMSMenuItemRMBAdjustValues", "ribbon FMSMenuItemRefresh"));
                Assert.Equal(before, Server("RENT", "2026_01"));
                // the US form's template allocates nothing automatically: a total may be allocated, not weighted nor reallocated
                string menu = s.Output("rightclick C6");
                Assert.Contains("FMSMenuItemRMBTableAllocate]", menu);
                Assert.DoesNotMatch("AllocWeighting|Realloc", menu);
            }
            // Europe holds no amount of its own in February: there is nothing to allocate.
            using (Session s = OpenRollingForm("EUROPE"))
                Assert.Contains("There is no amount to allocate in the source cell.", s.Output("rightclick E7 FMSMenuItemRMBTableAllocate"));
        }

        [Fact]
        public void AdjustMultipliesTheSelectedValues()
        {
            using (Session s = OpenRollingForm())
            {
                double[] before = { Rolling("SALES", "2026_01"), Rolling("SALES", "2026_02") };
                // OK with text that is no number is refused by the OK button: nothing is written
                s.Do("select D7:E7", "dialog AdjustDialog tbMultiplier.Text = 110%", "rightclick D7 FMSMenuItemRMBAdjustValues");
                Assert.Equal(before[0], Rolling("SALES", "2026_01"));
                // by the plain number
                Assert.StartsWith("Multiply by\n", s.Output("select D7:E7", "dialog AdjustDialog rbMultiplier.Text; tbMultiplier.Text = 1.5", "rightclick D7 FMSMenuItemRMBAdjustValues", "ribbon FMSMenuItemRefresh").Replace("\r", ""));
                Assert.Equal(before[0] * 1.5, Rolling("SALES", "2026_01"), 6);
                Assert.Equal(before[1] * 1.5, Rolling("SALES", "2026_02"), 6);
            }
        }

        [Fact]
        public void AdjustAddsToTheSelectedValues()
        {
            using (Session s = OpenRollingForm())
            {
                double[] before = { Rolling("SALES", "2026_02"), Rolling("SALES", "2026_03") };
                s.Do("select E7:F7", "dialog AdjustDialog rbOffset.Checked = true; tbAdd.Text = 50", "rightclick E7 FMSMenuItemRMBAdjustValues", "ribbon FMSMenuItemRefresh");
                Assert.Equal(before[0] + 50, Rolling("SALES", "2026_02"), 6);
                Assert.Equal(before[1] + 50, Rolling("SALES", "2026_03"), 6);
                Assert.Equal(before[1] + 50, (double)s.Cell("F7"), 6);
            }
        }

        [Fact]
        public void ProportionalAdjustOfZerosIsRefused()
        {
            using (Session s = OpenRollingForm())
            {
                s.Do("type E7 0", "type F7 0", "ribbon FMSMenuItemRefresh");
                string output = s.Output("select E7:F7", "dialog AdjustDialog rbOffset.Checked = true; tbAdd.Text = 50; cbProportional.Checked = true", "rightclick E7 FMSMenuItemRMBAdjustValues", "ribbon FMSMenuItemRefresh");
                Assert.Contains("The values could not be adjusted.", output);
                Assert.Equal(0.0, Rolling("SALES", "2026_02"));
                Assert.Equal(0.0, Rolling("SALES", "2026_03"));
                // the proportional setting is remembered: the dialog still opens on the zeros, and adds evenly
                s.Do("select E7:F7", "dialog AdjustDialog cbProportional.Checked = false; tbAdd.Text = 50", "rightclick E7 FMSMenuItemRMBAdjustValues", "ribbon FMSMenuItemRefresh");
                Assert.Equal(50.0, Rolling("SALES", "2026_03"), 6);
            }
        }

        [Fact]
        public void TypedValuesAreWrittenBackAndParentsSumThem()
        {
            using (Session s = Session.OpenForm())
            {
                s.Do("type F8 310", "type E8 450", "ribbon FMSMenuItemRefresh");
                Assert.Equal(310.0, Server("COGS", "2026_03"));
                Assert.Equal(450.0, Server("COGS", "2026_02"));
                Assert.Equal(310.0, s.Cell("F8"));
                Assert.Equal((double)s.Cell("D8") + 450 + 310, s.Cell("C8"));
                Assert.Equal((double)s.Cell("F7") - 310, s.Cell("F6"));
            }
        }

        /// <summary>A table of the form's target dimension on rows, its member chosen: log on again re-reads it as the form's target, not the whole hierarchy.</summary>
        [Fact]
        public void ChosenMembersAreKeptAcrossLogOn()
        {
            using (Session s = Session.OpenForm())
            {
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ORGANIZATION); putOnColumns(TIME); putOnSlicers(ACCOUNT); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US); setMembers(TIME,2026_01)",
                     "select B12", "ribbon FMSMenuItemInsertDataEntryTable", "api Logoff");
                s.LogOn();
                s.Do("ribbon FMSMenuItemRefresh");
                Assert.Equal(new object[] { "United States", null }, new[] { s.Cell("B16"), s.Cell("B17") });
            }
        }

        [Fact]
        public void TypedValueIsWrittenBackAfterTheDelay()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT", writebackSeconds: 1))
            {
                s.Do("type F8 77");
                Assert.NotEqual(77.0, Server("RENT", "2026_03"));
                for (int i = 0; i < 50 && Server("RENT", "2026_03") != 77.0; i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Equal(77.0, Server("RENT", "2026_03"));
                // The delayed write is followed by a refresh: the parent shows the new sum.
                for (int i = 0; i < 50 && !Server("RENT", "2026_Q1").Equals(s.Cell("C8")); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Equal(Server("RENT", "2026_Q1"), s.Cell("C8"));
            }
        }

        [Fact]
        public void ValueTypedIntoATotalIsRefused()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                double total = (double)s.Cell("C7");
                Assert.Contains("The cell cannot be updated.", s.Output("type C7 99"));
                s.Do("ribbon FMSMenuItemRefresh");
                Assert.Equal(total, s.Cell("C7"));
                Assert.Equal(total, Server("SALARIES", "2026_Q1"));
            }
        }

        [Fact]
        public void ReadOnlyUserIsToldTheFormIsReadOnly()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT", userName: "viewer", password: "view2026"))
            {
                double before = Server("SALARIES", "2026_01");
                Assert.Contains("The form is read-only; the values were not written.", s.Output("type D7 1234", "ribbon FMSMenuItemRefresh"));
                Assert.Equal(before, Server("SALARIES", "2026_01"));
                // the planner who logs on next gets the lock and writes
                s.Do("api Logoff");
                s.LogOn();
                s.Do("type D7 1234", "ribbon FMSMenuItemRefresh");
                Assert.Equal(1234.0, Server("SALARIES", "2026_01"));
            }
        }

        [Fact]
        public void HoldAndUnholdSetTheRuleOnTheServer()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                Assert.Throws<System.InvalidOperationException>(() => s.Do("rightclick E7 FMSMenuItemRMBUnHoldCell"));   // nothing held: off
                s.Do("rightclick E7 FMSMenuItemRMBHoldCell");
                Assert.NotEqual(0, Rules("SALARIES", "2026_02") & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET));
                // the server refuses a value typed into the held cell, as held
                Assert.Contains("The cell is protected or held.", s.Output("type E7 5", "ribbon FMSMenuItemRefresh"));
                s.Do("rightclick E7 FMSMenuItemRMBUnHoldCell");
                Assert.Equal(0, Rules("SALARIES", "2026_02") & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET));
            }
        }

        [Fact]
        public void UnholdAllReleasesEveryHeldCell()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                s.Do("rightclick E7 FMSMenuItemRMBHoldCell", "rightclick E8 FMSMenuItemRMBHoldCell");
                Assert.Contains("held.\n2 cells failed for the same reason.", s.Output("type E7 21", "type E8 22", "ribbon FMSMenuItemRefresh").Replace("\r", ""));
                s.Do("ribbon FMSMenuItemRMBUnHoldAllCells", "type E7 21", "type E8 22", "ribbon FMSMenuItemRefresh");
                Assert.Equal(new[] { 21.0, 22.0 }, new[] { Server("SALARIES", "2026_02"), Server("RENT", "2026_02") });
            }
        }

        [Fact]
        public void ReportOffersNeitherHoldNorRepeatSpreadNorSpreadOnASlicer()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                Assert.Throws<System.ArgumentException>(() => s.Do("rightclick C6 FMSMenuItemRMBHoldCell"));   // no Hold menu: neither Hold nor Unhold
                Assert.Throws<System.InvalidOperationException>(() => s.Do("select C6", "ribbon FMSMenuItemRMBHoldCell"));   // the ribbon's are off too
                Assert.Throws<System.InvalidOperationException>(() => s.Do("ribbon FMSMenuItemRMBUnHoldCell"));
                Assert.Throws<System.ArgumentException>(() => s.Do("rightclick C6 FMSMenuItemRMBRepeatSpread"));   // not offered
                Assert.Throws<System.ArgumentException>(() => s.Do("rightclick C2 FMSMenuItemRMBSpread"));
            }
        }

        [Fact]
        public void ProtectedCellRefusesValuesUntilUnprotected()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                double before = Server("RENT", "2026_02");
                Assert.Throws<System.InvalidOperationException>(() => s.Do("rightclick E8 FMSMenuItemRMBUnprotectCell"));   // not protected: off
                s.Do("rightclick E8 FMSMenuItemRMBProtectCell");
                Assert.Equal(CellRuleBits.PROTECTION_FORM, Rules("RENT", "2026_02") & CellRuleBits.PROTECTION_FORM);
                // Refused by the add-in (the re-queried protection) or, when the table still shows it writable, by the server.
                Assert.Matches(@"Message \(\): The cell (cannot be updated|is protected or held)\.", s.Output("type E8 5", "ribbon FMSMenuItemRefresh"));
                Assert.Equal(before, Server("RENT", "2026_02"));
                s.Do("rightclick E8 FMSMenuItemRMBUnprotectCell");
                Assert.Equal(0, Rules("RENT", "2026_02") & CellRuleBits.PROTECTION_FORM);
                double typed = double.IsNaN(before) ? 5 : before + 5;
                s.Do("type E8 " + typed, "ribbon FMSMenuItemRefresh");
                Assert.Equal(typed, Server("RENT", "2026_02"));
            }
        }

        [Fact]
        public void ViewersProtectIsRefusedWithAMessage()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT", userName: "viewer", password: "view2026"))
            {
                // the cell menu offers no Protect on the read-only form; the protection map's Protect is refused by the server
                Assert.Throws<System.ArgumentException>(() => s.Do("rightclick E8 FMSMenuItemRMBProtectCell"));
                s.Do("select E8", "ribbon FMSMenuItemRMBEditProtectionMap");
                System.IO.StringWriter w = new System.IO.StringWriter();
                System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(w, "refusal"));
                ProtectionMapDialog map = System.Windows.Forms.Application.OpenForms.OfType<ProtectionMapDialog>().Single();
                map.btnProtect.PerformClick();
                map.Close();
                System.Diagnostics.Trace.Listeners.Remove("refusal");
                Assert.Contains("Access denied: you have no permission for this form.", w.ToString());
                Assert.Equal(0, Rules("RENT", "2026_02") & CellRuleBits.PROTECTION_FORM);
            }
        }

        /// <summary>The protection map and visibility rules of the form's model: the dialog's members, then Protect (Hide) and Remove.</summary>
        [Fact]
        public void ProtectionMapAndVisibilityRulesSetTheModelsRuleAtTheChosenCrossing()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                foreach (string verb in new[] { "FMSMenuItemRMBEditProtectionMap", "FMSMenuItemRMBVisibilityRules" })
                {
                    int bit = verb.EndsWith("Map") ? CellRuleBits.PROTECTION_FORM : CellRuleBits.VISIBILITY_NON_TABLE;
                    s.Do("select E8", "ribbon " + verb);
                    ProtectionMapDialog d = System.Windows.Forms.Application.OpenForms.OfType<ProtectionMapDialog>().Single();
                    foreach (string[] choice in new[] { new[] { "ACCOUNT", "RENT" }, new[] { "ORGANIZATION", "US" }, new[] { "TIME", "2026_02" } })
                        d.memberChoices[choice[0]].SelectedItem = d.memberChoices[choice[0]].Items.Cast<ListItem<Member>>().First(i => i.value.Code == choice[1]);
                    d.btnProtect.PerformClick();
                    Assert.Equal(bit, Rules("RENT", "2026_02") & bit);
                    d.btnRemove.PerformClick();
                    Assert.Equal(0, Rules("RENT", "2026_02") & bit);
                    d.Close();
                }
                // a rule in force is listed by its members
                s.Do("rightclick E8 FMSMenuItemRMBProtectCell", "select E8", "ribbon FMSMenuItemRMBEditProtectionMap", "rightclick E8 FMSMenuItemRMBUnprotectCell");
                ProtectionMapDialog map = System.Windows.Forms.Application.OpenForms.OfType<ProtectionMapDialog>().Single();
                Assert.Contains(map.lbRules.Items.Cast<string>(), r => r.Contains(": ACCOUNT=RENT, TIME=2026_02, ORGANIZATION=US"));
                map.Close();
            }
        }

        [Fact]
        public void UnassignMovesTheRowTotalIntoTheActiveCell()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT", "2026_Q2;2026_04;2026_05;2026_06"))
            {
                // June (F8) is empty
                s.Do("type D8 10", "type E8 20", "ribbon FMSMenuItemRefresh", "select D8:F8", "rightclick D8 FMSMenuItemRMBUnassign", "ribbon FMSMenuItemRefresh");
                Assert.Equal(30.0, Server("RENT", "2026_04"));
                Assert.Equal(0.0, Server("RENT", "2026_05"));
                Assert.Equal(30.0, s.Cell("D8"));
            }
        }

        [Fact]
        public void NewSupplementalDetailLineShowsUnderItsTotalLine()
        {
            using (Session s = Session.OpenForm("RENT", "2026_01"))
            {
                s.Do("dialog SupplementalTableWizard cbDetailHierarchy.SelectedIndex = 0; cbMeasureHierarchy.SelectedIndex = 4",
                     "select B10", "ribbon FMSMenuItemInsertSupplementalTable", "rightclick B14 FMSMenuItemRMBNew");
                // the total line (the source's focused account), then the new detail line under it
                Assert.Equal(new object[] { "Amount", "Gross margin", "GROSS_MARGIN_1" }, new[] { s.Cell("C13"), s.Cell("B14"), s.Cell("B15") });
            }
        }

        /// <summary>The rows of the form set's supplemental schedule of a code, as another user reads them.</summary>
        private static Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.SupplementalRowDTO[] ScheduleRows(string code)
        {
            Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.SupplementalScheduleDTO schedule = Session.Viewer().getFMExcelService().getSupplementalSchedules(new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.getSupplementalSchedulesRequest { formSetId = 1 })
                .schedules.FirstOrDefault(x => x.code == code);
            return schedule == null ? new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.SupplementalRowDTO[0] : schedule.rows;
        }

        /// <summary>
        /// Session.OpenForm's US budget form on one period with a supplemental table at B10 detailing the period (its own
        /// schedule, Table1_period): slicers hidden B10:C12, Amount at C13, the total line at row 14, the lines below.
        /// </summary>
        private static Session OpenSupplemental(string time)
        {
            Session s = Session.OpenForm("RENT", time);
            s.Do("dialog SupplementalTableWizard cbDetailHierarchy.SelectedIndex = 2; cbMeasureHierarchy.SelectedIndex = 4", "select B10", "ribbon FMSMenuItemInsertSupplementalTable");
            return s;
        }

        [Fact]
        public void SaveSupplementalStoresTheNewDetailLineOnTheServer()
        {
            using (Session s = OpenSupplemental("2026_01"))
                // the table's Save button in the sheet, over its corner
                s.Do("rightclick B14 FMSMenuItemRMBNew", "type C15 250", "shape Table2_Button_0");
            var row = ScheduleRows("Table1_2026_01").Single();
            Assert.Equal(new object[] { "2026_01_1", "GROSS_MARGIN,US,2026_01,USD,AMOUNT", 250.0 }, new object[] { row.detailMemberCode, string.Join(",", row.memberCodes), row.value });
            // a new workbook's table reads the line back, under the total line (the lines' sum)
            using (Session s = OpenSupplemental("2026_01"))
                Assert.Equal(new object[] { 250.0, "2026_01_1", 250.0 }, new[] { s.Cell("C14"), s.Cell("B15"), s.Cell("C15") });
        }

        /// <summary>The US budget form's template designed with OpenSupplemental's tables on April and saved: a detail line saved on the form handed over
        /// shows with its value when the form is handed over again, to the viewer and the planner, and in the workbook reopened.</summary>
        [Fact]
        public void SavedDetailLineShowsWhenTheFormIsHandedOverAgainAndReopened()
        {
            string portal = "portal 127.0.0.1:" + Session.Port + " BUD_US ", book = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "priritor-lines.xls");
            using (Session s = Session.OpenForm("RENT", "2026_04", budgetMode: "create", dataEntry: true))
            {
                try
                {
                    s.Do("dialog SupplementalTableWizard cbDetailHierarchy.SelectedIndex = 2; cbMeasureHierarchy.SelectedIndex = 4", "select B10", "ribbon FMSMenuItemInsertSupplementalTable", "dialog MessageBoxForm ok",
                         "ribbon FMSMenuItemSaveTemplate", "save " + book, "close", portal + "planner plan2026", "rightclick B14 FMSMenuItemRMBNew", "type C15 120", "ribbon FMSMenuItemSaveSupplementalTable", "save " + book);
                    // closed, the planner's form is saved to the server, which says so
                    foreach (string[] again in new[] { new[] { "close", "api Logoff", portal + "viewer view2026" }, new[] { "close", "api Logoff", portal + "planner plan2026" },
                        new[] { "dialog MessageBoxForm ok", "close", "api Logoff", "open " + book, "api Login 127.0.0.1:" + Session.Port + " planner plan2026" } })
                    {
                        s.Do(again);
                        Assert.Equal(new object[] { "2026_04_1", 120.0 }, new[] { s.Cell("B15"), s.Cell("C15") });
                    }
                }
                finally
                {
                    DeleteTemplate("21");
                }
            }
        }

        [Fact]
        public void SaveSupplementalWritesTheLinesTotalToTheSourceCell()
        {
            using (Session s = Session.OpenForm("COGS", "2026_06"))
            {
                // June's details of COGS only (the wizard's fourth account): the source's cell C7 is one the form writes
                s.Do("dialog SupplementalTableWizard cbDetailHierarchy.SelectedIndex = 2; cbMeasureHierarchy.SelectedIndex = 4; cbEverything.Checked = false; clbAccounts.SetItemChecked(3,true)",
                     "select B10", "ribbon FMSMenuItemInsertSupplementalTable", "rightclick B14 FMSMenuItemRMBNew", "rightclick B14 FMSMenuItemRMBNew",
                     "type C15 30", "type C16 45", "ribbon FMSMenuItemSaveSupplementalTable", "ribbon FMSMenuItemRefresh");
                Assert.Equal(75.0, Server("COGS", "2026_06"));
                Assert.Equal(new object[] { 75.0, 75.0 }, new[] { s.Cell("C7"), s.Cell("C14") });
            }
        }

        [Fact]
        public void EditSupplementalDetailSavesItsDescription()
        {
            using (Session s = OpenSupplemental("2026_05"))
            {
                s.Do("rightclick B14 FMSMenuItemRMBNew", "dialog EditSupplementalDetailDialog tbDescription.Text = \"Printer lease\"", "rightclick B15 FMSMenuItemRMBSuppEdit",
                     "type C15 40", "rightclick C15 FMSMenuItemSaveSupplementalTable", "ribbon FMSMenuItemRefresh");
                Assert.Equal(new object[] { "2026_05_1", 40.0 }, new[] { s.Cell("B15"), s.Cell("C15") });
            }
            Assert.Equal("Printer lease", ScheduleRows("Table1_2026_05").Single().detailMemberDescription);
        }

        [Fact]
        public void DeleteSupplementalDetailRemovesItsRowsFromTheServer()
        {
            using (Session s = OpenSupplemental("2026_03"))
            {
                s.Do("rightclick B14 FMSMenuItemRMBNew", "type C15 70", "rightclick C15 FMSMenuItemSaveSupplementalTable");
                Assert.Single(ScheduleRows("Table1_2026_03"));
                s.Do("rightclick B15 FMSMenuItemRMBDelete", "ribbon FMSMenuItemRefresh");
                Assert.Empty(ScheduleRows("Table1_2026_03"));
                Assert.Null(s.Cell("B15"));
            }
        }

        [Fact]
        public void PasteDetailsCopiesALinesValuesToAnotherLine()
        {
            using (Session s = OpenSupplemental("2026_Q2"))
            {
                s.Do("rightclick B14 FMSMenuItemRMBNew", "rightclick B14 FMSMenuItemRMBNew", "type C15 12", "select C15", "rightclick C15 FMSMenuItemRMBSuppCopy",
                     "select C16", "rightclick C16 FMSMenuItemRMBSuppPaste", "rightclick C16 FMSMenuItemSaveSupplementalTable", "ribbon FMSMenuItemRefresh");
                Assert.Equal(new object[] { "2026_Q2_2", 12.0 }, new[] { s.Cell("B16"), s.Cell("C16") });
            }
            Assert.Equal(new[] { 12.0, 12.0 }, ScheduleRows("Table1_2026_Q2").OrderBy(r => r.detailMemberCode).Select(r => r.value).ToArray());
        }

        [Fact]
        public void CopyDetailsTakesALineOnceWhateverCellsOfItAreSelected()
        {
            using (Session s = OpenSupplemental("2026_04"))
            {
                s.Do("rightclick B14 FMSMenuItemRMBNew", "rightclick B14 FMSMenuItemRMBNew", "rightclick B14 FMSMenuItemRMBNew", "type C15 12", "type C17 5",
                     "select B15:C15", "rightclick C15 FMSMenuItemRMBSuppCopy", "select C16", "rightclick C16 FMSMenuItemRMBSuppPaste");
                Assert.Equal(new object[] { 12.0, 5.0 }, new[] { s.Cell("C16"), s.Cell("C17") });
            }
        }

        [Fact]
        public void ReallocateTableReallocatesItsRollupsOverTheirLeavesInTheirProportions()
        {
            using (Session s = Session.OpenForm(organization: "EUROPE", form: "BUD_EU"))
            {
                // The gross margin is sales less cost of goods sold: each keeps its own amount.
                double sales = Server("SALES", "2026_01", "EUROPE"), cogs = Server("COGS", "2026_01", "EUROPE"), margin = (double)s.Cell("C6");
                string output = s.Output("rightclick D7 FMSMenuItemRMBTableRealloc", "ribbon FMSMenuItemRefresh");
                Assert.Matches(@"Reallocate table total cells: [1-9]\d*, number of failures: 0", output);
                Assert.Equal(sales, Server("SALES", "2026_01", "EUROPE"), 6);
                Assert.Equal(cogs, Server("COGS", "2026_01", "EUROPE"), 6);
                Assert.Equal(margin, (double)s.Cell("C6"), 6);
            }
        }

        /// <summary>The Europe budget form's template (BUD_EU's, which allocates automatically) designed with a data entry table of Europe's plan at B2 (the gross
        /// margin and sales in the first quarter and January) and its weighting model, and saved: the form handed over opens the table. DeleteTemplate("22") deletes it.</summary>
        private static Session OpenEuropeTemplate()
        {
            string portal = "portal 127.0.0.1:" + Session.Port + " BUD_EU planner plan2026";
            Session s = new Session();
            s.Do(portal + " template", "dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,EUROPE); setMembers(ACCOUNT,\"GROSS_MARGIN;SALES\"); setMembers(TIME,\"2026_Q1;2026_01\")",
                 "select B2", "ribbon FMSMenuItemInsertDataEntryTable", "dialog AllocationWeighting cbModel.Text", "rightclick D7 FMSMenuItemRMBTableAllocWeighting",
                 "dialog MessageBoxForm ok", "ribbon FMSMenuItemSaveTemplate", "save " + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "priritor-europe.xls"), "close", portal);
            return s;
        }

        /// <summary>Deletes a template a test saved (its workbook and its web template): the form handed over opens a new workbook again.</summary>
        private static void DeleteTemplate(string id)
        {
            foreach (string[] file in new[] { new[] { id, "xls" }, new[] { id + "_web", "xml" } })
                TemplatesTests.server().deleteContent(new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.deleteContentRequest { contentPath = "BUDGET2026", fileName = file[0], documentType = file[1] });
        }

        /// <summary>Reallocate of a cell writes the roll-up back, which the server spreads by the weighting model of the form's template, as Reallocate Table:
        /// the model's values as shares with each leaf's sign in the roll-up. The model being the table's own cube, the margin, its sales and its cost of goods
        /// sold keep their amounts, after the menu's Reallocate and after a macro's Reallocate and ReallocateTable.</summary>
        [Fact]
        public void ReallocateByMenuAndMacroSpreadsTheRollupByTheTemplatesModel()
        {
            using (Session s = OpenEuropeTemplate())
            {
                try
                {
                    double margin = (double)s.Cell("D6"), sales = (double)s.Cell("D7"), cogs = Server("COGS", "2026_01", "EUROPE"), france = Server("SALES", "2026_01", "FRANCE");
                    Assert.Equal(margin, sales - cogs, 6);
                    Action<double[], double[]> kept = (was, now) => Assert.Equal(was.Select(v => Math.Round(v, 6)), now.Select(v => Math.Round(v, 6)));
                    Assert.Contains("Reallocation request for 1 cells", s.Output("select D6", "rightclick D6 FMSMenuItemRMBCellRealloc", "ribbon FMSMenuItemRefresh"));
                    kept(new[] { margin, sales, cogs }, new[] { (double)s.Cell("D6"), (double)s.Cell("D7"), Server("COGS", "2026_01", "EUROPE") });
                    Assert.Matches("(?s)Succeeded\n.*Succeeded$", s.Output("api Table(Table1).Reallocate(6, 4)", "api Table(Table1).ReallocateTable").Replace("\r", "").Trim());
                    kept(new[] { margin, sales, cogs, france }, new[] { (double)s.Cell("D6"), Server("SALES", "2026_01", "EUROPE"), Server("COGS", "2026_01", "EUROPE"), Server("SALES", "2026_01", "FRANCE") });
                }
                finally
                {
                    DeleteTemplate("22");
                }
            }
        }

        /// <summary>A template in design (a new book): the protection map opens on a cell outside any table too, with no model's members.</summary>
        [Fact]
        public void ProtectionMapOpensOnANewBooksCellOutsideAnyTable()
        {
            using (Session s = Session.OpenForm("SALES", "2026_Q1", budgetMode: "create"))
            {
                Assert.Contains("Cell protection", s.Output("dialog ProtectionMapDialog Text", "select H20", "ribbon FMSMenuItemRMBEditProtectionMap"));
            }
        }
    }
}
