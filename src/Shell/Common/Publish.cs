using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace SAS.FM.Common
{
    /// <summary>The capability names the server gives a user (CommonServerProvider.getCapabilities).</summary>
    public static class Constants
    {
        public const string CapFormAdmin = "CapFormAdmin";
        public const string CapSubmitForms = "CapSubmitForms";
        public const string CapExcelReporting = "CapExcelReporting";
    }

    /// <summary>
    /// Called around every call to the server's services: the add-in swaps Excel's message filter out for the call
    /// (preSOAPResponse) and back in afterwards (postSOAPResponse, with what preSOAPResponse returned).
    /// </summary>
    public interface SOAPServiceInterface
    {
        object preSOAPResponse();
        void postSOAPResponse(object o);
    }

    /// <summary>The server calls' side of the add-in's SOAPServiceInterface.</summary>
    public static class SOAPService
    {
        /// <summary>The add-in registers itself here at start and clears it at unload.</summary>
        public static SOAPServiceInterface _soapServiceInterface;
    }

    /// <summary>
    /// WebDAV transfers with the server's content store: {server}/dav/{path}/{name}.{type}, over HTTP on the server
    /// of the connection, with the session's ticket.
    /// </summary>
    public class DavRequest
    {
        private readonly CommonServerProvider _csp;

        public DavRequest(CommonServerProvider csp)
        {
            _csp = csp;
        }

        /// <summary>The address of a document in the store.</summary>
        public string davURL(string path, string name, string davType)
        {
            string file = name;
            if (!string.IsNullOrEmpty(davType) && !name.EndsWith("." + davType, StringComparison.OrdinalIgnoreCase))
                file = name + "." + davType;
            string folder = (path ?? "").Trim('/');
            return _csp.getBaseURL() + "/dav/" + (folder.Length == 0 ? "" : folder + "/") + Uri.EscapeDataString(file);
        }

        /// <summary>Puts the local file into the store; false when the server refuses it.</summary>
        public bool uploadToDav(string localFile, string name, string path, string davType)
        {
            try
            {
                using (WebClient client = newClient())
                    client.UploadFile(davURL(path, name, davType), "PUT", localFile);
                return true;
            }
            catch (WebException ex)
            {
                CommonGlobal.TraceException(ex, "uploadToDav " + name, CommonGlobal.DebugMessageLevel.ERROR);
                return false;
            }
        }

        /// <summary>The document's bytes; a missing document throws WebException.</summary>
        public byte[] newDownloadFromDav(string name, string path, string davType)
        {
            using (WebClient client = newClient())
                return client.DownloadData(davURL(path, name, davType));
        }

        private WebClient newClient()
        {
            WebClient client = new WebClient();
            string ticket = _csp == null ? null : _csp.getOnlyTicketPortionOfTicketGrantingTicket();
            if (ticket != null)
                client.Headers["X-Ticket"] = ticket;
            return client;
        }
    }

    /// <summary>
    /// Publishes the active workbook as a report to the server's content store: a copy is saved to a temporary
    /// file, the add-in takes the dynamic data out of it (a refreshable report keeps its tables, a static one is
    /// made plain: saveDynamicData / removeDynamicData) and the copy is uploaded.
    /// </summary>
    public class Publish
    {
        /// <summary>A content path checked against the store.</summary>
        public class PathData
        {
            public string pathString;
            public string parentFolderId;
            public string documentId;
            public string docType;
        }

        private readonly SOAPServiceInterface _controller;
        private readonly Microsoft.Office.Interop.Excel.Application _app;
        private static readonly ResourceManager _rm = new ResourceManager("PririTor.Translate", typeof(Publish).Assembly);

        public Publish(SOAPServiceInterface controller, Microsoft.Office.Interop.Excel.Application app)
        {
            _controller = controller;
            _app = app;
        }

        /// <summary>Asks where to publish (publish dialog) and publishes the active workbook there.</summary>
        public void publishReport()
        {
            Workbook wb = _app.ActiveWorkbook;
            if (wb == null)
                return;
            using (PublishDlg dlg = new PublishDlg(PublishDialogType.OTHER))
            {
                dlg.changeSaveToOK();
                dlg.changeTitleToPublishReport();
                dlg.setFileName(Path.GetFileNameWithoutExtension(wb.Name));
                dlg.ShowDialog();
                if (dlg.DialogResult != DialogResult.OK)
                    return;
                publish(wb, dlg.folderPath(), dlg.getFileName(), dlg.cbAllowRefresh.Checked);
            }
        }

        /// <summary>Publishes the active workbook as batch publishing asks, without a dialog: under the settings' file
        /// name (else their report name, else the workbook's own name), of their document type (else xls), into their
        /// content path (else the settings' folder, PublishFolder), as a refreshable report. With slicer sets, one publish a
        /// set: the tables' slicers show the set's members, and the name ends with their codes.</summary>
        public void publishReport(BatchPublish batchPublish)
        {
            Workbook wb = _app.ActiveWorkbook;
            if (wb == null || batchPublish == null)
                return;
            string folder = batchPublish.contentPath ?? CommonGlobal.ConfigSettings["PublishFolder"] ?? "";
            string name = batchPublish.fileName ?? batchPublish.reportName ?? Path.GetFileNameWithoutExtension(wb.Name);
            string documentType = batchPublish.documentType ?? "xls";
            if (batchPublish.slicerSets == null || batchPublish.slicerSets.Length == 0)
                publish(wb, folder, name, true, documentType);
            foreach (string set in batchPublish.slicerSets ?? new string[0])
            {
                Addin.Events.raiseApplySlicerSet(set);
                string codes = "";
                foreach (string pair in set.Split(';'))
                    codes += "_" + pair.Substring(pair.IndexOf('=') + 1).Trim();
                publish(wb, folder, name + codes, true, documentType);
            }
        }

        private void publish(Workbook wb, string folder, string name, bool dynamic, string documentType = "xls")
        {
            StringBuilder sb = new StringBuilder(name);
            replaceInvalidFileChars(sb);
            name = sb.ToString();
            string temp = Path.Combine(Path.GetTempPath(), name + "." + documentType);
            try
            {
                wb.SaveCopyAs(temp);
                if (dynamic)
                    Addin.Events.raiseSaveDynamicData(temp);
                else
                    Addin.Events.raiseRemoveDynamicData(temp);
                DavRequest dav = new DavRequest(Addin.Server().ServerInformation);
                if (!dav.uploadToDav(temp, name, folder, documentType))
                    AppMessageBox.Show(_rm.GetString("FMSMessagePublishFailed"), _rm.GetString("FMSMessageBoxCaptionPublish"));
            }
            finally
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        }

        /// <summary>Replaces the characters a file name cannot have with '_'.</summary>
        public static void replaceInvalidFileChars(StringBuilder sb)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                sb.Replace(c, '_');
        }

        /// <summary>Uploads a saved document into the store (document manager). sbipURL is its address.</summary>
        public static bool addToDocManagerPushToDav(string fileName, string destFileName, string contentType, string parentFolderId,
            string description, bool displayPromptIfDuplicateFound, string fullPathOfFile, out string sbipURL)
        {
            sbipURL = null;
            CommonServerProvider csp = Addin.Server().ServerInformation;
            if (csp == null)
                return false;
            DavRequest dav = new DavRequest(csp);
            string path = parentFolderId ?? "";
            string name = string.IsNullOrEmpty(destFileName) ? Path.GetFileName(fileName) : destFileName;
            if (displayPromptIfDuplicateFound && exists(dav.davURL(path, name, null))
                && AppMessageBox.Show(string.Format(_rm.GetString("FMSMessageDocumentExists"), name), description ?? name, MessageBoxButtons.YesNo) != DialogResult.Yes)
                return false;
            if (!dav.uploadToDav(fullPathOfFile ?? fileName, name, path, null))
                return false;
            sbipURL = dav.davURL(path, name, null);
            return true;
        }

        /// <summary>Checks content paths ("folder/name") against the store: one PathData per path, with the
        /// document id (its address) when the document exists and null otherwise.</summary>
        public static PathData[] validateMetadataPaths(string[] paths, string[] contentTypes)
        {
            List<PathData> result = new List<PathData>();
            CommonServerProvider csp = Addin.Server().ServerInformation;
            if (paths == null || csp == null)
                return result.ToArray();
            DavRequest dav = new DavRequest(csp);
            for (int i = 0; i < paths.Length; i++)
            {
                string p = paths[i] ?? "";
                int slash = p.LastIndexOf('/');
                string folder = slash < 0 ? "" : p.Substring(0, slash);
                string name = slash < 0 ? p : p.Substring(slash + 1);
                string type = contentTypes != null && i < contentTypes.Length ? contentTypes[i] : null;
                string url = dav.davURL(folder, name, null);
                result.Add(new PathData { pathString = p, parentFolderId = folder, documentId = exists(url) ? url : null, docType = type });
            }
            return result.ToArray();
        }

        private static bool exists(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                using (request.GetResponse())
                    return true;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
