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
        private static FMExcelServiceInterface server()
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
                Assert.Contains("6,2\tNet income", file);
                Assert.DoesNotContain("6,3\t" + s.Cell("C6"), file);
            }
        }

        [Fact]
        public void BatchPublishAtStartPublishesTheWorkbookOfExcelsCommandLine()
        {
            string book = Path.Combine(Path.GetTempPath(), "j34batch.xls"), settings = Path.Combine(Path.GetTempPath(), "j34batch.xml");
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                s.Do("save " + book);
            }
            File.WriteAllText(settings, "<BatchPublish/>");
            // Excel started with the workbook and the switch: the add-in logs on again, publishes it and Excel quits.
            using (Session s = new Session(book, "/FM_BATCHPUBLISH:" + settings))
            {
                Assert.True(contentExists("Reports", "j34batch", "xls"));
                Assert.Contains("6,2\tNet income", new System.Net.WebClient().DownloadString("http://127.0.0.1:" + Session.Port + "/dav/Reports/j34batch.xls"));
                Assert.True(s.Excel.Quitted);
            }
        }

        /// <summary>Logs on with the table, and opens a copy of the workbook as the portal hands over a form or
        /// template (the user XML of the hidden sheet with the given budget), then logs on to it.</summary>
        private static void openWithUser(Session s, string fileName, string budget)
        {
            s.LogOnWithTable();
            string file = Path.Combine(Path.GetTempPath(), fileName);
            s.Do("save");
            new SAS.FM.Common.HiddenWorksheet(s.Excel.ActiveWorkbook).Save(null, "<User userId=\"planner\" lockName=\"planner\">" + budget + "</User>", null, null);
            s.Excel.ActiveWorkbook.SaveCopyAs(file);
            s.Do("open " + file, "api Login 127.0.0.1:" + Session.Port + " planner plan2026", "select C5");
        }

        [Fact]
        public void SaveUserFormUploadsTheFormWorkbook()
        {
            using (Session s = new Session())
            {
                openWithUser(s, "j14userform.xls", "<budget formId=\"11\" formSetId=\"1\" formTemplateId=\"21\" formSetName=\"Budget 2026\" targetMemberId=\"202\" mode=\"modify\" publishPath=\"Forms14\"/>");
                Assert.Contains("The form was saved.", messageBoxes(s, "ribbon FMSMenuItemSaveUserForm"));
                // The user's form template is named by its form set.
                Assert.True(contentExists("Forms14", "1", "xls"));
            }
        }

        [Fact]
        public void ValueTypedOfflineReachesTheServerWhenLogOnChecksTheFormIn()
        {
            using (Session s = Session.OpenForm("SALES", "2026_Q2;2026_04"))
            {
                s.Do("save " + Path.GetFullPath("j37form.xls"));
                object total = s.Cell("C7");
                // The save dialog's suggestion: the form set's name (none here) and a dash before the workbook's name.
                File.Delete("-j37form.xls");
                s.Do("dialog DialogForm Text", "ribbon FMSMenuItemGoOffline");
                Assert.Equal("planner", server().getForm(new getFormRequest { formId = 11 }).form.checkoutUser);
                // Opened again it draws from its local store; a value typed there is kept with the saved workbook.
                string open = "open " + Path.GetFullPath("-j37form.xls");
                s.Do(open, "type D7 37", "save", "close", open);
                Assert.Equal(total, s.Cell("C7"));
                Assert.Equal(37.0, s.Cell("D7"));
                Assert.NotEqual(37.0, Session.ServerCell("SALES", "2026_04").value);
                // Logging on asks to go online, checks the form in and sends the value.
                Assert.Contains("Check it in and go back online? -> Yes", s.Output("api Login 127.0.0.1:" + Session.Port + " planner plan2026"));
                Assert.Null(server().getForm(new getFormRequest { formId = 11 }).form.checkoutUser);
                Assert.Equal(37.0, Session.ServerCell("SALES", "2026_04").value);
                Assert.Equal(37.0, s.Cell("D7"));
            }
        }

        [Fact]
        public void SaveTemplateUploadsTheTemplateWorkbook()
        {
            using (Session s = new Session())
            {
                openWithUser(s, "j14template.xls", "<budget formSetId=\"1\" formTemplateId=\"21\" formSetName=\"Budget 2026\" mode=\"create\" publishPath=\"Templates14\"/>");
                Assert.Contains("The template was saved.", messageBoxes(s, "ribbon FMSMenuItemSaveTemplate"));
                Assert.True(contentExists("Templates14", "21", "xls"));
                Assert.True(contentExists("Templates14", "21_web", "xml"));
            }
        }

        [Fact]
        public void ForecastAndOpRiskWizardsShowTheServersPromptsAndTheTablesModel()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string text = s.Output("select C6", "dialog ForecastWizard promptValues.ContainsKey(Sales); Text", "ribbon FMSMenuItemForecast",
                                       "dialog OpRiskWizard dimensions.Items.Item(0); dimensions.Items.Item(1)", "ribbon FMSMenuItemOpRisk");
                Assert.Contains("True\nForecast", text.Replace("\r", ""));
                Assert.Contains("clicked Forecast\nACCOUNT - Account\nORGANIZATION - Organization\nclicked Operational Risk", text.Replace("\r", ""));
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
            }
        }
    }
}
