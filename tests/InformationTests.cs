using System;
using System.Diagnostics;
using System.IO;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Common;
using Xunit;
using Book = Com.Sas.Ses.OfficeIntegration.View.Book;

namespace PririTor.Tests
{
    /// <summary>Jobs 26-32: cell information, details, actions, comments, member browser, CDA formulas and tables.</summary>
    public class InformationTests
    {
        private const string GermanyRent = "\"ACCOUNT\",\"RENT\",\"ORGANIZATION\",\"GERMANY\",\"TIME\",\"2026_01\",\"CURRENCY\",\"EUR\",\"MEASURE\",\"AMOUNT\"";

        /// <summary>What the commands printed and traced (the add-in's messages go to the trace while message boxes are off).</summary>
        private static string output(Session s, params string[] lines)
        {
            StringWriter w = new StringWriter();
            TextWriter console = Console.Out;
            TextWriterTraceListener listener = new TextWriterTraceListener(w);
            Trace.Listeners.Add(listener);
            Console.SetOut(w);
            try
            {
                s.Do(lines);
            }
            finally
            {
                Console.SetOut(console);
                Trace.Listeners.Remove(listener);
            }
            return w.ToString();
        }

        /// <summary>The US budget form's workbook (its hidden sheet holds the form's user), logged on, with a data entry
        /// table at B2: rows 6.. GROSS_MARGIN, SALES; columns C Q1, D January 2026.</summary>
        private static Session OpenForm()
        {
            Session s = new Session();
            HiddenWorksheet hidden = new HiddenWorksheet(s.Excel.ActiveWorkbook);
            hidden.Create();
            User user = new User { lockName = "BUD_US" };
            user.budget.formId = 11;
            user.budget.formSetId = 1;
            user.budget.formTemplateId = 21;
            user.budget.targetDimensionId = 2;
            user.budget.targetMemberId = 202;
            hidden.Save(new Book(Constants.XML_Book_Version, Constants.XML_Book_Version_String, null).toXML(false), user.toXML(false), "", null);
            s.LogOn();
            s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US); setMembers(ACCOUNT,\"GROSS_MARGIN;SALES\"); setMembers(TIME,\"2026_Q1;2026_01\")",
                 "select B2",
                 "ribbon FMSMenuItemInsertDataEntryTable");
            return s;
        }

        [Fact]
        public void CellInformationExplainsTheCell()
        {
            using (Session s = OpenForm())
            {
                Assert.Contains("The cell can be written to.\nThe data was read.", output(s, "rightclick D7 FMSMenuItemRMBCellInformation"));
                Assert.Contains("The cell cannot be written to.\nThe data was read.", output(s, "rightclick C6 FMSMenuItemRMBCellInformation"));
            }
        }

        [Fact]
        public void ShowDetailsListsTheLeafFacts()
        {
            using (Session s = new Session())
            {
                s.Excel.SheetsInNewWorkbook = 3;   // the details go on the third sheet of a new workbook
                s.LogOnWithTable();
                s.Do("rightclick C7 FMSMenuItemRMBShowDetails");
                Assert.NotEqual("Book1", s.Excel.ActiveWorkbook.Name);
                Assert.Equal("Sheet3", s.Sheet.Name);
                Assert.Equal("Account", s.Cell("A1"));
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
        public void CustomActionRunsOnTheClickedCell()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string text = output(s, "rightclick C7 Open the source system for the cell");
                Assert.Contains("/actions/ShowSource?cube=PLAN&ACCOUNT=HEADCOUNT&ORGANIZATION=US&TIME=FY2026&CURRENCY=USD&MEASURE=AMOUNT", text);
            }
        }

        [Fact]
        public void CdaFunctionsRecalculateToServerValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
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
                     "calc");
                Assert.Equal(80.0, s.Cell("F10"));
                Assert.Equal("Sales", s.Cell("F11"));
                Assert.Equal("Revenue from sales", s.Cell("F12"));
                Assert.Equal("EUR", s.Cell("F13"));
                Assert.Equal(1.08, s.Cell("F14"));
                Assert.Equal(1.10, s.Cell("F15"));
                Assert.Equal(1.13, s.Cell("F16"));
                Assert.Equal("planner", s.Cell("F17"));
                Assert.Equal(1000.0, s.Cell("F18"));
                Assert.Equal(-1.0, s.Cell("F19"));
                Assert.Equal(1.0, s.Cell("F20"));
                Assert.Equal("West", s.Cell("F21"));
                // NaN from the add-in: Excel shows #NUM!.
                Assert.Equal((int)Microsoft.Office.Interop.Excel.XlCVError.xlErrNum | unchecked((int)0x800A0000), s.Cell("F22"));
            }
        }
    }
}
