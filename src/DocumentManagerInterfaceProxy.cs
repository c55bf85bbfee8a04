/*
 * Implements DocumentManagerInterface by forwarding calls to one PublishDlg, created for the OTHER
 * dialog type when the proxy is constructed. The setters change that same dialog instance, so they
 * shape what showDialog displays. The getters read its state after it closes. repository and
 * fileName return empty strings instead of dialog data. Saving and path checks go straight to the
 * static Publish helpers rather than through the dialog.
 */
using SAS.FM.Common;
using System.Windows.Forms;
using SAS.FM.Images;


namespace PririTor
{

    public class DocumentManagerInterfaceProxy : Com.Sas.Ses.OfficeIntegration.Dialogs.DocumentManagerInterface
    {
        /// <summary>
        /// The one dialog instance all members share; its state persists across calls to
        /// showDialog.
        /// </summary>
        PublishDlg _publishDlg = new PublishDlg(PublishDialogType.OTHER);

        /// <summary>
        /// Adjusts the dialog for report publishing: an OK button instead of Save, a publish-report
        /// title, and no allow-refresh checkbox.
        /// </summary>
        public DocumentManagerInterfaceProxy()
        {
            _publishDlg.changeSaveToOK();
            _publishDlg.changeTitleToPublishReport();
            _publishDlg.removeCheckAllowRefresh();
        }
        public void showDialog()
        {
            // Shown modally; the result is read afterwards through closeReason and the getters.
            _publishDlg.ShowDialog();
        }

        public string getFileName()
        {
            return _publishDlg.getFileName();
        }

        public void setFileName(string fileName)
        {
            _publishDlg.setFileName(fileName);
        }

        public bool validateFileName(string fileName, bool displayAlertMessage)
        {
            return _publishDlg.validateFileName(fileName, displayAlertMessage);
        }

        public string fileNameWithFolderPath()
        {
            return _publishDlg.fileNameWithFolderPath();
        }


        public string folderPath()
        {
            return _publishDlg.folderPath();
        }

        public string defaultFolder()
        {
            return _publishDlg.defaultFolder();
        }

        public string getParentFolderId()
        {
            return _publishDlg.parentFolderID;
        }

        public string contentType()
        {
            return _publishDlg.contentType;
        }

        /// <summary>
        /// Returns the dialog's DialogResult, which reflects how it was last closed.
        /// </summary>
        public DialogResult closeReason()
        {
            return _publishDlg.DialogResult;
        }

        /// <summary>
        /// Always an empty string; the dialog is not consulted.
        /// </summary>
        public string repository()
        {
            return "";
        }

        /// <summary>
        /// Always empty; the chosen name is available through getFileName instead.
        /// </summary>
        public string fileName()
        {
            return "";
        }

        public string description()
        {
            return _publishDlg.description();
        }


        /// <summary>
        /// Forwards every argument to Publish.addToDocManagerPushToDav; sbipURL is whatever that
        /// call outputs.
        /// </summary>
        public bool saveDocument(string fileName, string destFileName, string contentType, string parentFolderId, string description, bool displayPromptIfDuplicateFound, string fullPathOfFile, out string sbipURL)
        {
            return SAS.FM.Common.Publish.addToDocManagerPushToDav(fileName, destFileName, contentType, parentFolderId, description, displayPromptIfDuplicateFound, fullPathOfFile, out sbipURL);
        }

        /// <summary>
        /// Converts each PathData into a ContentPathInfo, in the same order. A null or empty
        /// validation result gives an empty array, never null.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.Dialogs.ContentPathInfo[] verifyContentServerPaths(string[] paths, string[] contentTypes)
        {
            System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Dialogs.ContentPathInfo> contentInformation = new System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Dialogs.ContentPathInfo>();

            Publish.PathData[] data = Publish.validateMetadataPaths(paths, contentTypes);
            if (data != null && data.Length > 0)
            {
                foreach (Publish.PathData item in data)
                {
                    Com.Sas.Ses.OfficeIntegration.Dialogs.ContentPathInfo info = new Com.Sas.Ses.OfficeIntegration.Dialogs.ContentPathInfo(item.pathString, item.parentFolderId, item.documentId, item.docType);
                    contentInformation.Add(info);
                }
            }

            return contentInformation.ToArray();
        }

        /// <summary>
        /// This and the following setters only configure the shared dialog; they have no effect
        /// until it is shown.
        /// </summary>
        public void setFileFormat(int fileFormat)
        {
            _publishDlg.setFileFormat(fileFormat);
        }

        public void setExcelDynamicReport()
        {
            _publishDlg.setDynamicReport();
        }

        public void setSrxReport()
        {
            _publishDlg.setSrxReport();
        }

        public void setPdfReport()
        {
            _publishDlg.setPdfReport();
        }

        public void setExcelStaticReport()
        {
            _publishDlg.setExcelStaticReport();
        }

        public void setValidExtension(string validExtension)
        {
            _publishDlg.setValidExtension(validExtension);
        }

        public void overwritePrompt(bool promptForOverwrite)
        {
            _publishDlg.overwritePrompt(promptForOverwrite);
        }
    }
}
