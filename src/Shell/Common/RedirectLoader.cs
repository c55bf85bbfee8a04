using System.IO;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.Service;
using Microsoft.Office.Interop.Excel;
using Book = Com.Sas.Ses.OfficeIntegration.View.Book;

namespace SAS.FM.Common
{
    /// <summary>
    /// The portal's hand-over of a form: the portal log on as its user, the form asked of the server by its code, the
    /// form's template workbook (the one Save template stored in the content store, under the form set's code) or
    /// else a new workbook, given the form's book and user in its hidden sheet; then the add-ins log on to it. While it
    /// runs it is Addin.Excel.RedirectLoader: Success while the workbook opens (the user is the hand-over's),
    /// FileFinishedLoading while the add-ins log on to LoadedWorkbook, Failed when the server or an add-in refused.
    /// </summary>
    public class RedirectLoader
    {
        public enum LoadStateEnum { None, Loading, Success, FileFinishedLoading, Failed }

        public LoadStateEnum LoadState;
        /// <summary>The user XML of the handed-over form.</summary>
        public string UserString;
        /// <summary>The workbook that the hand-over opened.</summary>
        public Workbook LoadedWorkbook;

        /// <summary>Hands the form of the code over to the user on the server ("host:port", empty: the settings'); with
        /// template, its form set's template to design (create mode). False when the log on, the form or the add-ins'
        /// log on failed.</summary>
        public bool Load(string environment, string formCode, string userName, string password, bool template)
        {
            ServerConnection server = Addin.Server();
            Addin.Excel.RedirectLoader = this;
            LoadState = LoadStateEnum.Loading;
            server.quitPortalLogOn = false;
            try
            {
                if (!server.LogOn(environment, userName, password, false))
                {
                    AppMessageBox.Show(server.lastError, null);
                    LoadState = LoadStateEnum.Failed;
                    return false;
                }
                FMServerSession session = FMServer.Instance.findSession(server.ServerInformation.getOnlyTicketPortionOfTicketGrantingTicket());
                FMExcelServiceInterface fm = session.getFMExcelService();
                FormDTO form = fm.getForm(new getFormRequest { formCode = formCode }).form;
                FormSetDTO formSet = fm.getFormSet(new getFormSetRequest { formSetId = form.formSetId }).formSet;
                // the form's template: its target member's where that is the form's, else the form set's
                FormTemplateDTO stored = fm.getFormTemplate(new getFormTemplateRequest { formSetId = form.formSetId, targetMemberId = new MemberID { id = form.targetMemberId } }).response;
                if (stored == null || stored.id != form.templateId)
                    stored = fm.getFormTemplate(new getFormTemplateRequest { formSetId = form.formSetId }).response;
                User user = new User { userId = userName, lockName = form.code };
                user.budget = new User.Budget
                {
                    // the template's design is of no form (its locks are counted apart from the form's)
                    formId = template ? -1 : form.id, formSetId = form.formSetId, formTemplateId = form.templateId, formSetName = formSet.name,
                    targetDimensionId = formSet.targetDimensionId, targetMemberId = form.targetMemberId, publishPath = formSet.code,
                    targetHierarchyId = session.getODCS().getHierarchies(new getHierarchiesRequest { dimensionId = formSet.targetDimensionId }).First(h => h.isDefault).ID,
                    mode = template ? "create" : "modify",
                    // a form handed over to modify overlays its form set: its holds are the form's own
                    budgetMode = template ? Com.Sas.Ses.OfficeIntegration.Model.Constants.BudgetMode.FORM : Com.Sas.Ses.OfficeIntegration.Model.Constants.BudgetMode.Overlay,
                };
                UserString = user.toXML(false);
                LoadState = LoadStateEnum.Success;
                Workbook wb;
                if (stored != null && fm.contentExists(new contentExistsRequest { contentPath = formSet.code, fileName = stored.name, documentType = "xls" }).contentExists)
                {
                    string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), form.code + ".xls");
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, new DavRequest(server.ServerInformation).newDownloadFromDav(stored.name, formSet.code, "xls"));
                    wb = SAS.FM.ExcelAddin.Singleton.Instance.xlApp.Workbooks.Open(file);
                }
                else
                    wb = SAS.FM.ExcelAddin.Singleton.Instance.xlApp.Workbooks.Add();
                HiddenWorksheet hidden = new HiddenWorksheet(wb);
                Book book = hidden.FormString.Length > 0 ? hidden.FormString.fromXML<Book>() : new Book(Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version, Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_String, null);
                book.formId = form.id;
                book.formSetId = form.formSetId;
                book.formTargetMemberId = form.targetMemberId;
                hidden.Create();
                hidden.Save(book.toXML(false), UserString, null, null);
                LoadedWorkbook = wb;
                LoadState = LoadStateEnum.FileFinishedLoading;
                // An add-in that finds the form unusable ends the portal log on (quitPortalLogOn).
                bool ok = Addin.Events.raiseAfterLogOn() && !server.quitPortalLogOn;
                if (server.quitPortalLogOn)
                    Addin.Menu.LogOff();
                LoadState = ok ? LoadStateEnum.Success : LoadStateEnum.Failed;
                return ok;
            }
            finally
            {
                Addin.Excel.RedirectLoader = null;
            }
        }
    }
}
