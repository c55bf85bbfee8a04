using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PririTor.Tests
{
    public class TemplatesTests
    {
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
            File.AppendAllText("/tmp/j14/out.txt", w.ToString());
            return w.ToString();
        }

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
                string traced = output(s, lines);
                File.AppendAllText("/tmp/j14/out.txt", "BOXES:" + texts);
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
        public void CreateIMapStoresTheMapOnceOnTheServer()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string create = "dialog PublishDlg setFileName(PlanMap14); tbDescription.Text = Accounts by year";
                Assert.Contains("The information map was created.", output(s, create, "select C6", "ribbon FMSMenuItemCreateIMap"));
                Assert.Contains("The information map could not be created.", output(s, create, "select C6", "ribbon FMSMenuItemCreateIMap"));
            }
        }

        [Fact]
        public void AboutShowsTheAddinVersionAndTheServer()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string text = output(s, "dialog HelpAboutDlg label2.Text", "ribbon FMSMenuItemAbout", "ribbon FMSMenuItemAboutCommon");
                Assert.Contains("Version 5.6.2", text);
                Assert.Contains("Server: 127.0.0.1:" + Session.Port, text);
            }
        }

        [Fact]
        public void RefreshAllUpdatesMetadata()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                string text = output(s, "ribbon FMSMenuItemRefreshAll");
                Assert.Equal(2060.0, s.Cell("C6"));
            }
        }
    }
}
