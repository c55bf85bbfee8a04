using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Service;
using Xunit;

namespace PririTor.Tests
{
    public class TemplatesTests
    {

        /// <summary>The texts of the message boxes the commands showed (Excel's own MessageBox, not the shell's),
        /// each closed with OK as the user would.</summary>
        private static string messageBoxes(Session s, params string[] lines)
        {
            string texts = "";
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (o, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
                    {
                        texts += f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) + "\n";
                        f.DialogResult = DialogResult.OK;
                    }
                };
                timer.Start();
                string traced = s.Output(lines);
                return texts + traced;
            }
        }

        [Fact]
        public void ValidateForWebPassesABookWithoutTablesAndFlagsCdaFormulas()
        {
            using (Session s = new Session())
            {
                s.LogOn();
                Assert.Contains("The workbook is valid for the web.", messageBoxes(s, "ribbon FMSMenuItemValidateForWeb"));
                s.Do("type F11 =CDAName(\"PLAN\",\"ACCOUNT\",\"SALES\")", "calc");
                Assert.Contains("CDA formulas are not supported here.", messageBoxes(s, "ribbon FMSMenuItemValidateForWeb"));
            }
        }

        [Fact]
        public void ValidateForWebPassesAPlainTableAndChecksABookOfTwo()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                Assert.Contains("The workbook is valid for the web.", messageBoxes(s, "ribbon FMSMenuItemValidateForWeb"));
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME)", "select B20", "ribbon FMSMenuItemCreateTable");
                Assert.Contains("The workbook is valid for the web.", messageBoxes(s, "ribbon FMSMenuItemValidateForWeb"));
            }
        }

        [Fact]
        public void CreateIMapStoresTheMapOnceOnTheServer()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string create = "dialog PublishDlg setFileName(PlanMap14); tbDescription.Text = Accounts by year";
                Assert.Contains("The information map was created.", s.Output(create, "select C6", "ribbon FMSMenuItemCreateIMap"));
                Assert.Contains("The information map could not be created.", s.Output(create, "select C6", "ribbon FMSMenuItemCreateIMap"));
            }
        }

        /// <summary>The server's service, in a session of the planner's own (to read what the server holds).</summary>
        internal static FMExcelServiceInterface server()
        {
            FMAuthenticationService auth = FMServer.Instance.getFMAuthenticationService();
            var r = auth.logon(new FMAuthenticationService.logonRequest { userName = "planner", password = "plan2026" });
            return auth.getSession(r.ticket).getFMExcelService();
        }

        private static bool contentExists(string path, string name, string type)
        {
            return server().contentExists(new contentExistsRequest { contentPath = path, fileName = name, documentType = type }).contentExists;
        }

        [Fact]
        public void PublishUploadsTheReportToTheContentStore()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                s.Output("dialog PublishDlg tbFolder.Text = Reports14; setFileName(Plan14)", "ribbon FMSMenuItemPublish");
                Assert.True(contentExists("Reports14", "Plan14", "xls"));
                // A refreshable report is published without its numbers: the copy's data cells are cleared.
                string file = new System.Net.WebClient().DownloadString("http://127.0.0.1:" + Session.Port + "/dav/Reports14/Plan14.xls");
                // published before the workbook's first save, it keeps its table
                Assert.DoesNotContain("<views />", file);
                Assert.Contains("6,2\tNet income", file);
                Assert.DoesNotContain("6,3\t" + s.Cell("C6"), file);
            }
            // a table without numbers, first in the book, leaves the next table's numbers to be cleared as well
            using (Session s = new Session())
            {
                s.LogOn();
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,FRANCE); setMembers(ACCOUNT,HEADCOUNT)",
                     "select B2", "ribbon FMSMenuItemCreateTable",
                     "dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US)",
                     "select B20", "ribbon FMSMenuItemCreateTable",
                     "dialog PublishDlg tbFolder.Text = Reports14; setFileName(Plan14b)", "ribbon FMSMenuItemPublish");
                string file = new System.Net.WebClient().DownloadString("http://127.0.0.1:" + Session.Port + "/dav/Reports14/Plan14b.xls");
                Assert.Contains("24,2\tNet income", file);
                Assert.DoesNotContain("24,3\t" + s.Cell("C24"), file);
            }
        }

        [Fact]
        public void BatchPublishAtStartPublishesTheWorkbookOfExcelsCommandLine()
        {
            string book = Path.Combine(Path.GetTempPath(), "j34batch.xls"), settings = Path.Combine(Path.GetTempPath(), "j34batch.xml");
            using (Session s = new Session())
            {
                s.LogOn();
                s.Do("dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(TIME); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US;GERMANY)",
                     "select B2", "ribbon FMSMenuItemCreateTable", "save " + book);
            }
            File.WriteAllText(settings, "<BatchPublish contentPath=\"Batch23\" fileName=\"Plan23\" documentType=\"xls\"><slicerSets><string>ORGANIZATION=GERMANY</string></slicerSets></BatchPublish>");
            // Excel started with the workbook and the switch, in a start of its own (nobody logged on before): the user
            // answers the log on, the add-in publishes the workbook as the settings say and Excel quits.
            typeof(SAS.FM.Common.ServerConnection).GetField("_password", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(SAS.FM.Common.Addin.Server(), null);
            PririTor.Start.Program.run("dialog LogonDialog _server.Text = 127.0.0.1:" + Session.Port + "; _user.Text = planner; _password.Text = plan2026");
            using (Session s = new Session(book, "/FM_BATCHPUBLISH:" + settings))
            {
                string file = new System.Net.WebClient().DownloadString("http://127.0.0.1:" + Session.Port + "/dav/Batch23/Plan23_GERMANY.xls");
                Assert.Contains("6,2\tNet income", file);
                Assert.Contains("2,3\tGermany", file);
                Assert.True(s.Excel.Quitted);
            }
        }

        [Fact]
        public void SaveUserFormUploadsTheFormWorkbook()
        {
            using (Session s = Session.OpenForm())
            {
                Assert.Contains("The form was saved.", messageBoxes(s, "ribbon FMSMenuItemSaveUserForm"));
                // The user's form template is named by its form set, in the form set's folder.
                Assert.True(contentExists("BUDGET2026", "1", "xls"));
            }
        }

        [Fact]
        public void ValueTypedOfflineReachesTheServerWhenLogOnChecksTheFormIn()
        {
            using (Session s = Session.OpenForm("SALES", "2026_Q2;2026_04"))
            {
                s.Do("save " + Path.GetFullPath("j37form.xls"));
                object total = s.Cell("C7");
                // The save dialog's suggestion: the form set's name and a dash before the workbook's name.
                File.Delete("Budget 2026-j37form.xls");
                s.Do("dialog DialogForm Text", "ribbon FMSMenuItemGoOffline");
                Assert.Equal("planner", server().getForm(new getFormRequest { formId = 11 }).form.checkoutUser);
                // Opened again it draws from its local store; a value typed there is kept with the saved workbook.
                string open = "open " + Path.GetFullPath("Budget 2026-j37form.xls");
                s.Do(open, "type D7 37", "save", "close", open);
                Assert.Equal(total, s.Cell("C7"));
                Assert.Equal(37.0, s.Cell("D7"));
                Assert.NotEqual(37.0, Session.ServerCell("SALES", "2026_04").value);
                // Logging on asks to go online, checks the form in and sends the value.
                Assert.Contains("Check it in and go back online? -> Yes", s.Output("api Login 127.0.0.1:" + Session.Port + " planner plan2026"));
                Assert.Null(server().getForm(new getFormRequest { formId = 11 }).form.checkoutUser);
                Assert.Equal(37.0, Session.ServerCell("SALES", "2026_04").value);
                Assert.Equal(37.0, s.Cell("D7"));
                // Go Offline's own close of the workbook was no closing save: Save Form still asks
                Assert.Contains("Save the form", messageBoxes(s, "ribbon FMSMenuItemSaveUserForm"));
            }
        }

        /// <summary>The form set's template designed and saved (the workbook and its web template): the next hand-over of
        /// a form opens it with its tables.</summary>
        [Fact]
        public void SaveTemplateUploadsTheTemplateThatTheNextHandOverOpens()
        {
            using (Session s = Session.OpenForm("SALES", "2026_Q1", budgetMode: "create"))
            {
                // the documents folder of a user named first.last
                SAS.FM.Common.CommonGlobal.ConfigSettings["DefaultDocumentsFolder"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "first.last")).FullName;
                try
                {
                    try { Assert.Contains("The template was saved.", messageBoxes(s, "ribbon FMSMenuItemSaveTemplate")); }
                    finally { SAS.FM.Common.CommonGlobal.ConfigSettings["DefaultDocumentsFolder"] = null; }
                    Assert.True(s.Excel.EnableEvents);
                    Assert.True(contentExists("BUDGET2026", "21_web", "xml"));
                    s.Do("save " + Path.Combine(Path.GetTempPath(), "j19design.xls"), "close");
                    Assert.Contains("opened BUD_US.xls", s.Output("portal 127.0.0.1:" + Session.Port + " BUD_US planner plan2026"));
                    Assert.Equal("Sales", s.Cell("B7"));
                    Assert.Equal(Session.ServerCell("SALES", "2026_Q1").value, s.Cell("C7"));
                }
                finally
                {
                    server().deleteContent(new deleteContentRequest { contentPath = "BUDGET2026", fileName = "21", documentType = "xls" });
                }
            }
        }

        [Fact]
        public void ForecastAndOpRiskWizardsShowTheServersPromptsAndTheTablesModel()
        {
            using (Session s = Session.OpenForm("SALES", "2026_01;2026_02;2026_03"))
            {
                string text = s.Output("select C7", "dialog ForecastWizard promptValues.ContainsKey(Sales); _boxes.Item(Periods).Text = 1",
                                       "dialog PublishDlg tbFolder.Text = Forecasts23; setFileName(Plan23)", "ribbon FMSMenuItemForecast",
                                       "dialog OpRiskWizard dimensions.Items.Item(0); dimensions.Items.Item(1)", "ribbon FMSMenuItemOpRisk");
                Assert.Contains("True\n1\n", text.Replace("\r", ""));
                Assert.Contains("clicked Forecast\nACCOUNT - Account\nORGANIZATION - Organization\nclicked Operational Risk", text.Replace("\r", ""));
                // the forecast published: the trend of the table's sales over its three months, for April
                double a = (double)s.Cell("C7"), c = (double)s.Cell("E7"), mean = (a + (double)s.Cell("D7") + c) / 3;
                string output = new System.Net.WebClient().DownloadString("http://127.0.0.1:" + Session.Port + "/dav/Forecasts23/Plan23");
                Assert.Contains("SALES\t2026_04\t" + (mean + c - a).ToString(System.Globalization.CultureInfo.InvariantCulture), output);
            }
        }

        [Fact]
        public void AboutShowsTheAddinVersionAndTheServer()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string text = s.Output("dialog HelpAboutDlg label2.Text", "ribbon FMSMenuItemAbout", "ribbon FMSMenuItemAboutCommon");
                Assert.Contains("Version 5.6.2", text);
                Assert.Contains("Server: 127.0.0.1:" + Session.Port, text);
                Assert.Contains("Server: 127.0.0.1\nPort: " + Session.Port, s.Output("ribbon SASSESFMSDisplayServerInfo"));
                // Help reaches the Windows help viewer's call (not here) where the UI culture is the invariant one
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                Assert.Contains("hhctrl", s.Output("ribbon FMSMenuItemHelp"));
            }
        }
    }
}
