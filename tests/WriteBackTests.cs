using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.Service;
using SAS.FM.Common;
using Xunit;
using Book = Com.Sas.Ses.OfficeIntegration.View.Book;

namespace PririTor.Tests
{
    /// <summary>Jobs 19-25: enter data into a data entry table of the US budget form and write it back.</summary>
    public class WriteBackTests
    {



        private static double Server(string account, string time) { return Session.ServerCell(account, time).value; }

        private static int Rules(string account, string time) { return Session.ServerCell(account, time).ruleLevel; }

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
            }
        }

        [Fact]
        public void HoldAndUnholdSetTheRuleOnTheServer()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                s.Do("rightclick E7 FMSMenuItemRMBHoldCell");
                Assert.NotEqual(0, Rules("SALARIES", "2026_02") & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET));
                s.Do("rightclick E7 FMSMenuItemRMBUnHoldCell");
                Assert.Equal(0, Rules("SALARIES", "2026_02") & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET));
            }
        }

        [Fact]
        public void ProtectedCellRefusesValuesUntilUnprotected()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT"))
            {
                double before = Server("RENT", "2026_02");
                s.Do("rightclick E8 FMSMenuItemRMBProtectCell");
                Assert.Equal(CellRuleBits.PROTECTION_FORM, Rules("RENT", "2026_02") & CellRuleBits.PROTECTION_FORM);
                // Refused by the add-in (the re-queried protection) or, when the table still shows it writable, by the server.
                Assert.Matches(@"Message \(\): The cell (cannot be updated|is protected)\.", s.Output("type E8 5", "ribbon FMSMenuItemRefresh"));
                Assert.Equal(before, Server("RENT", "2026_02"));
                s.Do("rightclick E8 FMSMenuItemRMBUnprotectCell");
                Assert.Equal(0, Rules("RENT", "2026_02") & CellRuleBits.PROTECTION_FORM);
                double typed = double.IsNaN(before) ? 5 : before + 5;
                s.Do("type E8 " + typed, "ribbon FMSMenuItemRefresh");
                Assert.Equal(typed, Server("RENT", "2026_02"));
            }
        }

        [Fact]
        public void UnassignMovesTheRowTotalIntoTheActiveCell()
        {
            using (Session s = Session.OpenForm("SALARIES;RENT", "2026_Q2;2026_04;2026_05;2026_06"))
            {
                s.Do("type D8 10", "type E8 20", "ribbon FMSMenuItemRefresh", "select D8:E8", "rightclick D8 FMSMenuItemRMBUnassign", "ribbon FMSMenuItemRefresh");
                Assert.Equal(30.0, Server("RENT", "2026_04"));
                Assert.Equal(0.0, Server("RENT", "2026_05"));
                Assert.Equal(30.0, s.Cell("D8"));
            }
        }
    }
}
