// Client framework, dialogs part: the small dialogs (progress, about, publish, missing models, supplemental
// detail, multi-server).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    /// <summary>
    /// A progress window shown while a long server call runs; the server provider hands it out.
    /// </summary>
    public class ProgressBarWrapper : Form, ProgressBarWrapperIterface
    {
        /// <summary>
        /// Shown and hidden by StartAndShow and StopAndClose.
        /// </summary>
        public ProgressBar progressBar;
        public Label messageLabel;
        /// <summary>The code of the operation being shown (e.g. publishing an IMAP).</summary>
        public int progressCode;

        /// <summary>
        /// A fixed dialog without a control box and kept off the taskbar, so the user cannot close
        /// it; only StopAndClose hides it.
        /// </summary>
        public ProgressBarWrapper()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 70);
            messageLabel = new Label { Location = new Point(10, 8), Size = new Size(340, 20) };
            progressBar = new ProgressBar { Location = new Point(10, 34), Size = new Size(340, 20) };
            Controls.Add(messageLabel);
            Controls.Add(progressBar);
        }

        /// <summary>
        /// Sets title, message and style, then shows the window modelessly; Refresh paints it at
        /// once, as the calling thread goes on with the long call.
        /// </summary>
        public void StartAndShow(int progressCode, ProgressBarStyle style, int value, string title, string message)
        {
            this.progressCode = progressCode;
            Text = title;
            messageLabel.Text = message;
            progressBar.Style = style;
            // Marquee bars ignore the value; other styles get the range 0 to max(100, value), so
            // 250 gives maximum 250 and value 250, and -5 gives maximum 100 and value 0.
            if (style != ProgressBarStyle.Marquee)
            {
                progressBar.Minimum = 0;
                progressBar.Maximum = Math.Max(100, value);
                progressBar.Value = Math.Max(0, Math.Min(value, progressBar.Maximum));
            }
            Show();
            Refresh();
        }

        /// <summary>
        /// Hides rather than closes, so the same window can be shown again by a later StartAndShow.
        /// </summary>
        public void StopAndClose()
        {
            Hide();
        }
    }

    /// <summary>
    /// Lets the user point the models of tables whose model is gone at a model the server still has. The
    /// chosen models are set on the tables' queries, and the map of old to new model ids is filled for the
    /// cell rules.
    /// </summary>
    public class MissingModels : Form
    {
        public Table[] badTables;
        public Cube[] availableCubes;
        public Cube missingCube;
        public string missingCubeName;
        /// <summary>
        /// The caller's map from an old model id to the new model ids chosen for it; apply adds to
        /// it in place, and with null no mapping is recorded.
        /// </summary>
        public Dictionary<int, List<int>> cellRuleVCube;
        /// <summary>One combo per table, listing the available models.</summary>
        public ComboBox[] modelChoices;

        /// <summary>
        /// Builds one model combo per table, each preselecting the first available model; the form
        /// grows 50 pixels per table, so three tables give a height of 270.
        /// </summary>
        public MissingModels(Table[] badTables, Cube[] currentCubeList, Cube missingCube, string missingCubeName, Dictionary<int, List<int>> cellRuleVCube)
        {
            this.badTables = badTables ?? new Table[0];
            this.availableCubes = currentCubeList ?? new Cube[0];
            this.missingCube = missingCube;
            this.missingCubeName = missingCubeName;
            this.cellRuleVCube = cellRuleVCube;

            Text = "Missing models";
            ClientSize = new Size(420, 120 + 50 * this.badTables.Length);
            DialogLayout.AddOkCancel(this, apply);
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            body.Controls.Add(new Label { Text = "The model of these tables is not available. Choose a model for each table.", AutoSize = true, MaximumSize = new Size(390, 0) });
            modelChoices = new ComboBox[this.badTables.Length];
            for (int i = 0; i < this.badTables.Length; i++)
            {
                Table t = this.badTables[i];
                Query q = t.getQuery();
                // The label names the old model by the query's model code, else the query's stored
                // model code, else missingCubeName.
                string oldModel = (q != null && q.cube != null) ? q.cube.Code : (q != null && q.cubeCode != null ? q.cubeCode : missingCubeName);
                ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
                foreach (Cube c in availableCubes)
                    cb.Items.Add(new ListItem<Cube>(c, c.Code));
                if (cb.Items.Count > 0)
                    cb.SelectedIndex = 0;
                modelChoices[i] = DialogLayout.AddField(body, t.name + " (" + oldModel + ")", cb);
            }
        }

        /// <summary>
        /// For each table with a chosen model and a query, records the move from the old model to
        /// the chosen one, then sets the chosen model on the query; it never rejects OK.
        /// </summary>
        private bool apply()
        {
            for (int i = 0; i < badTables.Length; i++)
            {
                ListItem<Cube> chosen = modelChoices[i].SelectedItem as ListItem<Cube>;
                if (chosen == null)
                    continue;
                Query q = badTables[i].getQuery();
                if (q == null)
                    continue;
                // A query without a model is treated as having been on missingCube.
                Cube oldCube = q.cube ?? missingCube;
                // Nothing is recorded when the model does not change; two tables moved from model
                // 7 to 12 give cellRuleVCube[7] = [12], and moving one to 15 as well gives [12,
                // 15].
                if (oldCube != null && cellRuleVCube != null && oldCube.Id != chosen.value.Id)
                {
                    List<int> newIds;
                    if (!cellRuleVCube.TryGetValue(oldCube.Id, out newIds))
                    {
                        newIds = new List<int>();
                        cellRuleVCube[oldCube.Id] = newIds;
                    }
                    if (!newIds.Contains(chosen.value.Id))
                        newIds.Add(chosen.value.Id);
                }
                q.cube = chosen.value;
            }
            return true;
        }
    }

    /// <summary>
    /// Renames a newly added supplemental detail member or changes its description.
    /// </summary>
    public class EditSupplementalDetailDialog : Form
    {
        public TextBox tbCode;
        public TextBox tbName;
        public TextBox tbDescription;
        /// <summary>
        /// Null originals become empty strings, so nameChanged and desChanged compare with ""
        /// rather than null.
        /// </summary>
        private readonly string _origName;
        private readonly string _origDesc;

        /// <summary>
        /// The code box is read-only; the OK callback rejects a blank name.
        /// </summary>
        public EditSupplementalDetailDialog(string code, string name, string description, bool isHCM, bool isBuiltInFMProvider, Book book)
        {
            _origName = name ?? "";
            _origDesc = description ?? "";
            Text = "Edit detail";
            ClientSize = new Size(360, 210);
            DialogLayout.AddOkCancel(this, () =>
            {
                // The check also runs when the name box is read-only, so an original blank name
                // keeps OK from closing the dialog.
                if (tbName.Text.Trim().Length == 0)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show("The name cannot be empty.", Text);
                    return false;
                }
                return true;
            });
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            tbCode = DialogLayout.AddField(body, "Code", new TextBox { Text = code ?? "", ReadOnly = true, Width = 320 });
            tbName = DialogLayout.AddField(body, "Name", new TextBox { Text = _origName, Width = 320 });
            tbDescription = DialogLayout.AddField(body, "Description", new TextBox { Text = _origDesc, Width = 320 });
            // A detail of the built-in provider keeps its name; only its description can change.
            tbName.ReadOnly = isBuiltInFMProvider && !isHCM;
        }

        /// <summary>
        /// Trimmed, as are the texts compared in nameChanged and desChanged.
        /// </summary>
        public string getNewName()
        {
            return tbName.Text.Trim();
        }

        public string getNewDesc()
        {
            return tbDescription.Text.Trim();
        }

        /// <summary>
        /// Compares the trimmed new text with the original as it was passed, null counting as "".
        /// </summary>
        public bool nameChanged()
        {
            return getNewName() != _origName;
        }

        public bool desChanged()
        {
            return getNewDesc() != _origDesc;
        }
    }

    /// <summary>A list or combo entry that shows a caption and carries an object.</summary>
    public class ListItem<T>
    {
        /// <summary>
        /// The object the entry stands for; only the caption is shown.
        /// </summary>
        public T value;
        public string caption;

        public ListItem(T value, string caption)
        {
            this.value = value;
            this.caption = caption;
        }

        /// <summary>
        /// List and combo boxes show ToString when no display member is set, so the caption is what
        /// the user sees.
        /// </summary>
        public override string ToString()
        {
            return caption;
        }
    }
}

namespace SAS.FM.Common
{
    /// <summary>
    /// The about box: its two labels are filled by the caller.
    /// </summary>
    public class HelpAboutDlg : Form
    {
        public Label label1;
        public Label label2;

        /// <summary>
        /// The single OK button is both accept and cancel button with result OK, so Enter and Esc
        /// both close the box with OK.
        /// </summary>
        public HelpAboutDlg()
        {
            ClientSize = new Size(380, 130);
            label1 = new Label { Location = new Point(12, 12), Size = new Size(356, 40) };
            label2 = new Label { Location = new Point(12, 56), Size = new Size(356, 30) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(293, 96), Width = 75 };
            Controls.AddRange(new Control[] { label1, label2, ok });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            AcceptButton = ok;
            CancelButton = ok;
        }
    }

    /// <summary>What the publish dialog is opened for.</summary>
    public enum PublishDialogType
    {
        OTHER,
        PDT_IMAP
    }

    /// <summary>
    /// Asks where to publish a document: folder, file name, description and the kind of report.
    /// </summary>
    public class PublishDlg : Form
    {
        public TextBox tbFolder;
        public TextBox tbFileName;
        public TextBox tbDescription;
        public CheckBox cbAllowRefresh;
        public Button btnOK;

        /// <summary>
        /// Stored from the constructor; nothing in this class reads it.
        /// </summary>
        public PublishDialogType dialogType;
        /// <summary>
        /// Set by the caller or the set methods below and read by the caller after the dialog
        /// closes; fileFormat starts at -1 and contentType at "".
        /// </summary>
        public string parentFolderID = "";
        public string contentType = "";
        public int fileFormat = -1;
        public bool promptForOverwrite = true;
        /// <summary>
        /// Null or empty means any extension is accepted; setSrxReport and setPdfReport set it.
        /// </summary>
        private string _validExtension = null;

        public PublishDlg(PublishDialogType type)
        {
            dialogType = type;
            Text = "Save";
            ClientSize = new Size(400, 250);
            // The OK callback validates the name box's text and shows the reason on failure,
            // keeping OK from succeeding with an invalid name.
            Button[] okCancel = DialogLayout.AddOkCancel(this, () => validateFileName(tbFileName.Text, true));
            btnOK = okCancel[0];
            btnOK.Text = "Save";
            FlowLayoutPanel body = DialogLayout.AddBody(this);
            tbFolder = DialogLayout.AddField(body, "Folder", new TextBox { Text = defaultFolder(), Width = 360 });
            tbFileName = DialogLayout.AddField(body, "Name", new TextBox { Width = 360 });
            tbDescription = DialogLayout.AddField(body, "Description", new TextBox { Width = 360 });
            cbAllowRefresh = DialogLayout.AddField(body, null, new CheckBox { Text = "Allow refresh", AutoSize = true, Checked = true });
        }

        public void changeSaveToOK()
        {
            btnOK.Text = "OK";
        }

        public void changeTitleToPublishReport()
        {
            Text = "Publish report";
        }

        /// <summary>
        /// Unchecking as well as hiding makes a caller reading the box see false.
        /// </summary>
        public void removeCheckAllowRefresh()
        {
            cbAllowRefresh.Visible = false;
            cbAllowRefresh.Checked = false;
        }

        /// <summary>
        /// Sets the given title and the IMAP content type, and hides the refresh option.
        /// </summary>
        public void setIMAPReport(string title)
        {
            Text = title;
            contentType = "IMAP";
            removeCheckAllowRefresh();
        }

        public string getFileName()
        {
            return tbFileName.Text.Trim();
        }

        public void setFileName(string fileName)
        {
            tbFileName.Text = fileName ?? "";
        }

        /// <summary>
        /// A name is valid when it is not empty, has no characters a file name can't have, and carries the
        /// required extension when one was set.
        /// </summary>
        public bool validateFileName(string fileName, bool displayAlertMessage)
        {
            string reason = null;
            string name = fileName == null ? "" : fileName.Trim();
            if (name.Length == 0)
                reason = "Enter a name.";
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                reason = "The name contains characters that are not allowed.";
            else if (!string.IsNullOrEmpty(_validExtension) && !name.EndsWith(_validExtension, StringComparison.OrdinalIgnoreCase))
                reason = "The name must end with " + _validExtension + ".";
            if (reason != null && displayAlertMessage)
                Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(reason, Text);
            return reason == null;
        }

        public string getFilePath()
        {
            return folderPath();
        }

        /// <summary>
        /// Trims spaces and every trailing slash, so "Reports//" becomes "Reports".
        /// </summary>
        public string folderPath()
        {
            return tbFolder.Text.Trim().TrimEnd('/');
        }

        /// <summary>
        /// "Reports/" and "q1" give "Reports/q1"; an empty folder gives just the name.
        /// </summary>
        public string fileNameWithFolderPath()
        {
            string folder = folderPath();
            return folder.Length == 0 ? getFileName() : folder + "/" + getFileName();
        }

        /// <summary>The folder reports are published to unless the user names another (setting PublishFolder).</summary>
        public string defaultFolder()
        {
            // A missing PublishFolder setting gives an empty folder.
            return CommonGlobal.ConfigSettings["PublishFolder"] ?? "";
        }

        public string description()
        {
            // Unlike the name and folder, returned untrimmed.
            return tbDescription.Text;
        }

        public void setFileFormat(int fileFormat)
        {
            this.fileFormat = fileFormat;
        }

        public void setDynamicReport()
        {
            contentType = "ExcelDynamicReport";
        }

        public void setSrxReport()
        {
            contentType = "SRX";
            setValidExtension(".srx");
        }

        public void setPdfReport()
        {
            contentType = "PDF";
            setValidExtension(".pdf");
        }

        public void setExcelStaticReport()
        {
            contentType = "ExcelStaticReport";
        }

        public void setValidExtension(string validExtension)
        {
            _validExtension = validExtension;
        }

        /// <summary>
        /// Only stores the flag for the caller; nothing here prompts.
        /// </summary>
        public void overwritePrompt(bool promptForOverwrite)
        {
            this.promptForOverwrite = promptForOverwrite;
        }
    }
}

namespace SAS.Shared.AddIn.MultiServer
{
    /// <summary>
    /// Chooses the server to connect to among the configured ones.
    /// </summary>
    public class MultiServerDialog : Form
    {
        public ListBox servers;

        /// <summary>
        /// OK succeeds only while a server is selected; the first name is preselected when any is
        /// given.
        /// </summary>
        public MultiServerDialog(string[] serverNames)
        {
            Text = "Servers";
            ClientSize = new Size(300, 220);
            Com.Sas.Ses.OfficeIntegration.Dialogs.DialogLayout.AddOkCancel(this, () => servers.SelectedItem != null);
            servers = new ListBox { Dock = DockStyle.Fill };
            if (serverNames != null)
                servers.Items.AddRange(serverNames);
            if (servers.Items.Count > 0)
                servers.SelectedIndex = 0;
            Controls.Add(servers);
            // The fill-docked list is brought to the front so that it is docked last and takes
            // only the space the other docked controls leave.
            servers.BringToFront();
        }

        public string selectedServer
        {
            // Null when nothing is selected.
            get { return servers.SelectedItem as string; }
        }

        public class Constants
        {
        }
    }
}
