using System;
using System.Data;
using System.IO;
using System.Collections;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;
using SAS.FM.Common;
using System.Runtime.Remoting.Lifetime;

using System.Xml.Serialization;

using Microsoft.Office.Interop.Excel;

using Office = Microsoft.Office.Core;

using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
using DialogsConstants = Com.Sas.Ses.OfficeIntegration.Dialogs.Constants;
using View = Com.Sas.Ses.OfficeIntegration.View.View;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    /// <summary>This class managages the application-wide actions and resources.<para>




    /// 1. This class reponds to system-wide Excel activities and messages.


    /// 2. This class listens to all SES workbooks and call their BookControllers as needed.


    /// 3. It takes all of the commands from the custom Add-in user interface and


    ///    performs whatever that command asks for.</para></summary>


    /// <remarks>This class should not have any GUI to eliminate multiple thread concerns.


    /// This class must listen to all SES workbooks.</remarks>


    public partial class ApplicationController : IApplicationController, QueryEventInterface, SOAPServiceInterface, WritebackTimerInterface
    {
        /// <summary>This method will be called when a new table is created.  It calls some built-in Excel functionality to help the user and then gets the info we need and calls Book.addView.</summary>


        /// <param name="ecoord">The excel coordinate of the active cell</param>


        /// <param name="launchReason">The reason the table wizard is launched</param>


        private void createTable(ExcelCoordinate ecoord, DialogsConstants.CTWLaunchReason launchReason)
        {
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> wbWrapper = this.applicationExcel.eoa_ActiveWorkbook(null))
            {
                Microsoft.Office.Interop.Excel.Workbook wb = wbWrapper.excelObject;
                BookController bc = controllerFromWorkbook(wb);
                if (bc == null)
                {
                    //no opened report/form, just return
                    return;
                }
                // Minus one means nothing is preselected, so the wizard opens with no hierarchy or
                // member chosen.
                int preSelectHierarchyID = -1;
                int preSelectMemberID = -1;
                Product launchProduct;

                ServerConnection server = Addin.Server(wb);
                launchProduct = Product.SES_Product;
                Microsoft.Office.Interop.Excel.Range ec_selection = (Microsoft.Office.Interop.Excel.Range)this.applicationExcel.Selection;
                ClientState clientState = new ClientState(server, bc, ecoord, ec_selection, server.isFMSInstalled);
                ProductState startingState = clientState.getProductState();
                SESWizards.DemoWizard newTableDialog = new SESWizards.DemoWizard(bc.book, launchReason, preSelectHierarchyID, launchProduct, preSelectMemberID, startingState);
                //add table row and column and worksheet to the dialog box class, so that validation can occur
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> excelApplication = wb.eoa_Application(null))
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Range> activeCell = excelApplication.excelObject.eoa_ActiveCell(null))
                {
                    Microsoft.Office.Interop.Excel.Range myActiveCell = activeCell.excelObject;
                    // The active cell's position and the workbook's row and column limits are
                    // given to the wizard before it opens, so it can check that a table placed
                    // there fits on the sheet.
                    newTableDialog.ITableVerification = new TableVerification(myActiveCell.Row, myActiveCell.Column, getWorkbookMaxRows(wb), getWorkbookMaxColumns(wb));
                }

                newTableDialog.ShowDialog();

                // Brings the workbook back to the front after the modal wizard closes, so that the
                // ActiveCell read below comes from this workbook and not from whatever window had
                // focus.
                wb.Activate();

                if (newTableDialog.DialogResult == DialogResult.OK)
                {
                    Table myTable = newTableDialog.table;

                    if (myTable == null)
                    {
                        AppMessageBox.Show(_rmT.GetString("FMSMessageCreateTableFailed"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                        return;
                    }
                    Microsoft.Office.Interop.Excel.Range activeCell = this.applicationExcel.ActiveCell;
                    // Ensure that Web Area is the correct size no matter what its being created with.
                    myTable.column = activeCell.Column;
                    myTable.row = activeCell.Row;
                    myTable.sheet = activeCell.Worksheet.Name;
                    myTable.height = 2;
                    myTable.width = 2;
                    try
                    {
                        // A failure while adding the view is only traced. The user sees no message
                        // and the wizard's result is dropped.
                        bc.book.addView(myTable);
                    }

                    catch (Exception e)
                    {
                        Global.TraceException(e, "within addView", Global.DebugMessageLevel.DML_Prod);
                    }
                }
            }
        }

        /// <summary>Displays the member browser.</summary>


        /// <remarks>No other workbooks may be saved, closed, of have data committed to the web area while the memberbrowser, or any descendent window, is open</remarks>


        public void memberBrowser(int row_Excel, int column_Excel, object userInfo)
        {
            BookController bc = getActiveBookController();
            if (bc == null)
                return;
            Book book = bc.book;

            // Only one member browser is tracked at a time. An open one is always brought forward.
            // When its _mbCheck flag is set, it is kept and no second browser opens. Otherwise a
            // new browser replaces the stored reference.
            if (_mbDlg != null)
            {
                // Don't open modal memberBrowser if a modal outer memberBrowser is open.
                _mbDlg.BringToFront();
                if (_mbDlg._mbCheck)
                    return;
            }

            MemberLabelsController mlc = new MemberLabelsController(this);
            _mbDlg = new MemberBrowser(book, mlc);
            _mbDlg.Show();
            _mbDlg.BringToFront();
        }


        private string getDefaultFolderPath()
        {
            return CommonGlobal.DefaultDocumentsFolder;
        }

        public void saveUserForm(int row_Excel, int column_Excel, object userInfo)
        {
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> wbWrapper = this.applicationExcel.eoa_ActiveWorkbook(null))
            {
                Microsoft.Office.Interop.Excel.Workbook wb = wbWrapper.excelObject;
                if (wb == null)
                    return;
                BookController bc = controllerFromWorkbook(wb);
                if (bc == null)
                    return;
                // Pending record changes in every web area are dealt with before the workbook is
                // saved, so the uploaded copy holds the current state.
                bc.checkForUnsavedPendingRecords(ModelConstants.WBM_All);

                string ufTemplateName = "";
                // The form set name is used only outside create mode. In create mode, the prompt
                // shows an empty name.
                if (bc.user != null && bc.user.budget != null && !bc.user.budget.isModeCreate())
                    ufTemplateName = bc.user.budget.formSetName;

                if (bc.book.serverProvider.isLoggedIn())
                {
                    DialogResult result;
                    // While closing, the save goes ahead without asking the user.
                    if (isClosing)
                        result = DialogResult.Yes;
                    else
                        result = AppMessageBox.Show(String.Format(_rmT.GetString("FMSMessageSaveUserForm"), ufTemplateName), _rmT.GetString("FMSCaptionSaveUserForm"),
                                                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1);



                    if (result == DialogResult.Yes)
                    {


                        try
                        {
                            // Export the XML of the base object for use in comparison later. This cannot occur after workbook purge.
                            string baseXMLPath = null;
                            try
                            {
                                // The base XML is exported from the live workbook before any save
                                // or purge. If the export fails, the path is set to null and the
                                // upload goes ahead without a base for comparison.
                                baseXMLPath = this.getDefaultFolderPath() + Path.DirectorySeparatorChar + wb.Name + Constants.DAV_WebTemplate_Extension + Constants.Temp_Extension;
                                ExportWorkbookToXML(baseXMLPath, wb);
                            }
                            catch (Exception e)
                            {
                                baseXMLPath = null;
                                CommonGlobal.TraceException(e, e.Message, CommonGlobal.DebugMessageLevel.DML_Prod);
                            }
                            FMExcelServiceInterface client = bc.book.serverProvider.getFMExcelService();
                            // Get the form template that the current user's budget points at.
                            int ufTemplateID = bc.user.budget.formSetId;
                            MemberID userMemID = new MemberID();
                            userMemID.id = bc.user.budget.targetMemberId;
                            FormTemplateDTO ufTemplate = client.getFormTemplate(new getFormTemplateRequest { formSetId = ufTemplateID, targetMemberId = userMemID }).response;

                            // Make sure the form template is non-null. If it is null, create it and since the user is
                            // looking at the template they just used, don't pick a new one.
                            bool ufTemplateIsNew = false;
                            if (ufTemplate == null)
                            {
                                ufTemplateIsNew = true;
                                ufTemplate = new FormTemplateDTO();
                                ufTemplate.description = "";
                                ufTemplate.name = Constants.FinanceDTO_No_Name;
                                ufTemplate.formSetId = bc.user.budget.formSetId;

                                ufTemplate.targetMemberID = new MemberID();
                                ufTemplate.targetMemberID.id = bc.user.budget.targetMemberId;
                                ufTemplate = client.createFormTemplate(new createFormTemplateRequest { formTemplate = ufTemplate }).formTemplate;
                                //must be done since this could be -1
                                ufTemplate.name = "" + ufTemplate.formSetId;
                            }

                            //must save before saving as, otherwise new tables on Excel write into the currently open workbook
                            wb.Save();
                            string extWebArchivePath = this.getDefaultFolderPath() + Path.DirectorySeparatorChar + wb.Name + Constants.Temp_Extension;
                            // Saves a copy to the documents folder under the workbook name plus
                            // the temp extension. The open workbook keeps its own path, so the
                            // upload works on the copy.
                            wb.SaveCopyAs(extWebArchivePath);

                            string davTypeFromWorkbook;
                            davTypeFromWorkbook = getDavTypeFromWorkbook(extWebArchivePath);
                            // Upload the user form template. Pick the path that the current template points at.
                            int uploadAnswer = uploadWorkbook(extWebArchivePath, "" + ufTemplate.formSetId, bc.user.budget.publishPath, bc.book.serverProvider,
                                _rmT.GetString("FMSMessageTemplateExists"), _rmT.GetString("FMSCaptionTemplateExists"), false, baseXMLPath, davTypeFromWorkbook);
                            try
                            {
                                File.Delete(extWebArchivePath);
                                File.Delete(baseXMLPath);
                            }
                            catch (Exception e)
                            {
                                CommonGlobal.TraceException(e, e.Message, CommonGlobal.DebugMessageLevel.DML_Prod);
                            }

                            // uploadWorkbook results: 0 or 2 means failure, -1 means the user
                            // cancelled, and any other value means success. On failure, a form
                            // template created above is removed on the server.
                            if (uploadAnswer == 0 || uploadAnswer == 2)
                            {
                                // Upload failed, remove newly created database entry and display error message.
                                Global.DebugMessage("Error saving user form: DAV must be down", Global.DebugMessageLevel.None);
                                if (ufTemplateIsNew)
                                    client.removeFormTemplate(new removeFormTemplateRequest { formTemplateId = ufTemplate.formSetId });
                                AppMessageBox.Show(_rmT.GetString("FMSMessageSaveTemplateFailed"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                                return;
                            }
                            else if (uploadAnswer == -1)
                            {
                                // User cancelled action.
                                return;
                            }
                            else
                            {
                                // Upload worked, register the new UF with the system.
                                if (ufTemplateIsNew)
                                {
                                    client.updateFormTemplate(new updateFormTemplateRequest { formTemplate = ufTemplate });
                                }
                            }
                            MessageBox.Show(_rmT.GetString("FMSMessageSaveFormSucceeded"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                        }
                        catch (Exception e)
                        {
                            AppMessageBox.Show(_rmT.GetString("FMSMessageSaveTemplateFailed"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                            Global.TraceException(e, string.Empty, Global.DebugMessageLevel.DML_Prod);
                        }
                        // Runs after both success and a caught failure, but not after the early
                        // returns for upload failure or cancel.
                        SetProperty("WebDocument", "1");
                    }

                }
            }
        }


        /**
         * This function is called right before saving a dav web template to DAV.  Here we try to determine what the true
         * DAV type is from the Workbook that we will be sending to DAV.  
         * 
         * A form that was created for xls will be type="0003F300-0000-0000-C000-000000000046" while forms that were 
         * created with 12 for N64 will be type="0003F400-0000-0000-C000-000000000046".  The purged workbook here is in
         * .xls format, but will have a FormatXlsb member that contains the original file format.
         */
        private string getDavTypeFromWorkbook(string workbookName)
        {
            string davType;

            //open it up
            using (ExcelCollection<Microsoft.Office.Interop.Excel.Workbook> theWorkbooks = this.applicationExcel.eoa_Workbooks(null))
            {
                // Opens the saved copy as a second workbook only to read its file format. It is
                // closed again before returning.
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> byTemplateWorkbook = theWorkbooks.eoa_Open(workbookName, false, false, null))
                {
                    Microsoft.Office.Interop.Excel.Workbook purgedWB = byTemplateWorkbook.excelObject;

                    davType=getDavTypeFromWorkbook(purgedWB);

                    //close it
                    purgedWB.Close(true, Missing.Value, Missing.Value);

                }
            }
            return davType;
        }

        /**
         * This function is called right before saving a dav web template to DAV.  Here we try to determine what the true
         * DAV type is from the Workbook that we will be sending to DAV.  
         * 
         * A form that was created for xls will be type="0003F300-0000-0000-C000-000000000046" while forms that were 
         * created with 12 for N64 will be type="0003F400-0000-0000-C000-000000000046".  The purged workbook here is in
         * .xls format, but will have a FormatXlsb member that contains the original file format.
         */
        private static string getDavTypeFromWorkbook(Microsoft.Office.Interop.Excel.Workbook purgedWB)
        {
            string davType;

            double ofm = DialogsConstants.EXCEL_2003_FILE_FORMAT_xls_C;

            // Always overwrites the starting value. Only the binary 2007 format maps to the 2007
            // DAV type, and every other format, including a failed read, gives the default type.
            ofm=getOriginalFileFormat(purgedWB);

            if(ofm==DialogsConstants.EXCEL_2007_FILE_FORMAT_xlsB_C) { davType=Constants.DAV_Type2007; }
            else { davType=Constants.DAV_Type; }

            return davType;
        }

        private static double getOriginalFileFormat(Microsoft.Office.Interop.Excel.Workbook purgedWB)
        {
            double ofm = DialogsConstants.EXCEL_2003_FILE_FORMAT_xls_C;

            try
            {
                // FileFormat is read by late binding. Any failure leaves the xls constant in
                // place, so the caller falls back to the default DAV type.
                ofm = Convert.ToDouble(
                                       purgedWB.GetType().
                                       InvokeMember
                                       (
                                        "FileFormat",
                                        BindingFlags.GetProperty,
                                        null,
                                        purgedWB,
                                        null
                                       )
                                      );

            }
            catch (Exception)
            { /*do nothing*/}

            return ofm;
        }



        public void saveTemplate(int row_Excel, int column_Excel, object userInfo)
        {
            BookController bc = getActiveBookController();
            if (bc == null)
                return;
            bc.checkForUnsavedPendingRecords(ModelConstants.WBM_All);
            saveFMTemplate(row_Excel, column_Excel, userInfo, bc);

            // For any tables that have been using supplemental member dialog, update their queryVersion to match Excel's (if different).
            if (bc.viewControllers != null)
                foreach (ViewController viewcontroller in bc.viewControllers)
                {
                    // Only dirty tables get their query version updated, and only after the
                    // template save above has run.
                    if (viewcontroller is TableController && ((TableController)viewcontroller).hasDirtyTable())
                        ((TableController)viewcontroller).updateQueryVersion();
                }
        }


        private bool sideBySideTablesExist()
        {
            Book b = this.getActiveBookController().book;
            // Every pair of views on the same sheet is compared in both orders. Because of this,
            // checking only the second view's first and last rows against the first view's range
            // still catches full containment. For example, with v at rows 5–7 (row 5, height 3)
            // and vtemp at rows 7–8, vtemp's first row 7 falls inside v, so the result is true.
            foreach (View v in b.views)
            {
                string ws = v.sheet;
                foreach (View vtemp in b.views)
                { // start checking from top of the list
                    if (!vtemp.Equals(v) && (vtemp.sheet.CompareTo(ws) == 0))
                    { // avoid checking self and different ws
                        int row1min = v.row;
                        int row1max = v.row + v.height - 1;
                        int row2min = vtemp.row;
                        int row2max = vtemp.row + vtemp.height - 1;
                        if ((row2min >= row1min && row2min <= row1max) || (row2max >= row1min && row2max <= row1max))
                            return true;
                    }
                }
            }
            return false;
        }

        private void saveFMTemplate(int row_Excel, int column_Excel, object userInfo, BookController bcFound)
        {
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> wbWrapper = this.applicationExcel.eoa_ActiveWorkbook(null))
            {
                Microsoft.Office.Interop.Excel.Workbook wb = wbWrapper.excelObject;
                if (wb == null)
                {
                    //no opened report/form, just return
                    return;
                }
                // Minus one means the budget is not in create mode, so the whole save below is
                // skipped.
                int templateID = -1;
                string fmTemplateName = "";
                if (bcFound.user != null && bcFound.user.budget != null && bcFound.user.budget.isModeCreate())
                {
                    // purposely do not update bcFound.user.formTemplateId.
                    templateID = bcFound.user.budget.formTemplateId;
                    fmTemplateName = bcFound.user.budget.formSetName;
                }
                if (bcFound.book.serverProvider.isLoggedIn() && templateID != -1)
                {
                    DialogResult result = DialogResult.No;
                    Microsoft.Office.Interop.Excel.Range myRange = (Microsoft.Office.Interop.Excel.Range)this.applicationExcel.Selection;
                    ExcelCoordinate ec = new ExcelCoordinate(row_Excel, column_Excel);
                    ClientState cs = new ClientState(Addin.Server(wb), bcFound, ec, myRange, Addin.Server(wb).isFMSInstalled);
                    // make sure we have a budget, and and hence, a targetMemberId
                    FMExcelServiceInterface client = bcFound.book.serverProvider.getFMExcelService();
                    // Target members with their own template overrides for this form set. When
                    // there are any, the user is always asked, even while closing.
                    int[] targetMemberIds = client.getUserFormTemplateMemberIds(new getUserFormTemplateMemberIdsRequest { formSetId = bcFound.user.budget.formSetId });
                    if (targetMemberIds != null && targetMemberIds.Length > 0) // there are Template overrides
                    {
                        string[] targetMemberIdStrings = null;
                        // get member names from member ids
                        Cube[] cubeBacking = bcFound.book.getCubes(true);
                        if (cubeBacking != null && cubeBacking.Length > 0)
                        { // BackingCubes won't be null unless situation-specific
                            // Get any target hierarchy from the array of cubes and use it to fill in the string list for target member Ids.
                            Hierarchy targetHier = null;
                            // The first cube that has a target hierarchy supplies the member
                            // names.
                            foreach (Cube cube in cubeBacking)
                            {
                                targetHier = cube.getTargetHierarchy();
                                if (targetHier != null)
                                    break;
                            }
                            if (targetHier != null)
                            {
                                ArrayList targetMemberIdList = new ArrayList();
                                foreach (int id in targetMemberIds)
                                {
                                    // Each override id is resolved through the target hierarchy to
                                    // its name.
                                    targetMemberIdList.Add(targetHier.getMember(id).getDisplayString(Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode.DM_NameOnly, true));
                                }
                                targetMemberIdStrings = (string[])targetMemberIdList.ToArray(typeof(string));
                            }
                        }

                        string combinedList = "";
                        // Builds the list shown in the prompt. A name is used only when there is
                        // one name per id and that name is non-empty; otherwise the id is shown.
                        // Entries are joined with the comma-space constant. For example, ids [12,
                        // 15] with names ["East", ""] give "East" + separator + "15".
                        for (int j = 0; j < targetMemberIds.Length; j++)
                        {
                            if (targetMemberIdStrings != null && (targetMemberIdStrings.Length == targetMemberIds.Length) &&
                                (targetMemberIdStrings[j] != null) && (targetMemberIdStrings[j].CompareTo("") != 0))
                                combinedList += targetMemberIdStrings[j];
                            else combinedList += targetMemberIds[j];
                            if (j < targetMemberIds.Length - 1)
                                combinedList += ModelConstants.Character_CommaSpace;
                        }
                        String message = String.Format(_rmT.GetString("FMSMessageSaveTemplateOverrides"), fmTemplateName, combinedList);

                        cs.shouldHideVersionDialog();
                        result = AppMessageBox.Show(message, _rmT.GetString("FMSCaptionSaveTemplate"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                    }
                    else if (isClosing)
                        result = DialogResult.Yes;
                    else
                        result = AppMessageBox.Show(String.Format(_rmT.GetString("FMSMessageSaveTemplate"), fmTemplateName), _rmT.GetString("FMSCaptionSaveTemplate"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1);

                    if (result == DialogResult.Yes)
                    {
                        // double-check the user hasn't deleted the template with which this wb is associated.
                        ProductService myService = new ProductService(bcFound.book.serverProvider, true);
                        // The save stops silently if the user no longer holds the lock on this
                        // template.
                        if (!myService.userHasTemplateLocked(templateID))
                        {
                            return;
                        }

                        try
                        {
                            // Export the XML of the base object for use in comparison later. This cannot occur after workbook purge.
                            string baseXMLPath = null;
                            try
                            {
                                baseXMLPath = this.getDefaultFolderPath() + Path.DirectorySeparatorChar + wb.Name + Constants.DAV_WebTemplate_Extension + Constants.Temp_Extension;
                                ExportWorkbookToXML(baseXMLPath, wb);
                            }
                            catch (Exception e)
                            {
                                baseXMLPath = null;
                                CommonGlobal.TraceException(e, e.Message, CommonGlobal.DebugMessageLevel.DML_Prod);
                            }
                            bool itemid_cancelled_refreshdata = false;
                            // Runs the add-in's own before-save handling by hand before the copy
                            // is made, because SaveCopyAs alone does not go through it.
                            OnWorkbookBeforeSave(wb, false, ref  itemid_cancelled_refreshdata);
                            string extWebArchivePath = this.getDefaultFolderPath() + Path.DirectorySeparatorChar + wb.Name + Constants.Temp_Extension;
                            wb.SaveCopyAs(extWebArchivePath);

                            // Clear out any table contents that existed before the save occurred.
                            purgeTableContents(extWebArchivePath, bcFound);

                            // Turn off alerts to prevent a popup asking if the user wants to overwrite anything.
                            this.applicationExcel.DisplayAlerts = false;
                            FormTemplateDTO formTemplate = new FormTemplateDTO();
                            string tempDesc = fmTemplateName;
                            // An empty or null template name falls back to the template id as the
                            // description.
                            if (tempDesc == null || tempDesc.CompareTo("") == 0)
                                tempDesc = "" + templateID;
                            formTemplate.description = tempDesc;

                            formTemplate.id = templateID;
                            formTemplate.name = "" + templateID;
                            formTemplate.formSetId = bcFound.user.budget.formSetId;
                            string davTypeFromWorkbook;
                            davTypeFromWorkbook = getDavTypeFromWorkbook(extWebArchivePath);
                            int uploadAnswer = uploadWorkbook(extWebArchivePath, "" + templateID, bcFound.user.budget.publishPath, bcFound.book.serverProvider,
                                _rmT.GetString("FMSMessageTemplateExists"), _rmT.GetString("FMSCaptionTemplateExists"), false, baseXMLPath, davTypeFromWorkbook);
                            try
                            {
                                File.Delete(extWebArchivePath);
                                File.Delete(baseXMLPath);
                            }
                            catch (Exception e)
                            {
                                CommonGlobal.TraceException(e, e.Message, CommonGlobal.DebugMessageLevel.DML_Prod);
                            }

                            updateFormTemplateRequest request = new updateFormTemplateRequest();
                            if (uploadAnswer == 0)
                            {
                                // Upload failed, display error message.
                                AppMessageBox.Show(_rmT.GetString("FMSMessageSaveTemplateFailed"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                                return;
                            }
                            else if (uploadAnswer == -1)
                            {
                                // User cancelled action.
                                return;
                            }
                            else if (uploadAnswer == 2)
                            {
                                Global.DebugMessage("Error saving template: DAV must be down", Global.DebugMessageLevel.None);
                                formTemplate.name = Constants.UNINITIALIZED_TEMPLATE;
                                request.formTemplate = formTemplate;
                                client.updateFormTemplate(request);
                                AppMessageBox.Show(_rmT.GetString("FMSMessageSaveTemplateFailed"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                                return;
                            }
                            else
                            {
                                // Upload worked, register the new WT with the system.
                                request.formTemplate = formTemplate;
                                client.updateFormTemplate(request);
                                // we don't really need the server's version of form data, but we still need to register these supplmental tables
                                // with their providers now that we've created a new WT.
                                bcFound.synchronizeSupplementalTablesWithProviders();
                            }
                            MessageBox.Show(_rmT.GetString("FMSMessageSaveTemplateSucceeded"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                        }
                        catch (Exception saveException)
                        {
                            AppMessageBox.Show(_rmT.GetString("FMSMessageSaveTemplateFailed"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                            Global.TraceException(saveException, string.Empty, Global.DebugMessageLevel.DML_Prod);
                        }
                        finally
                        {
                            SetProperty("WebDocument", "1");
                            // Turn back on.
                            this.applicationExcel.DisplayAlerts = true;
                        }
                    }
                }
            }
        }

        public void showSaveTemplateDialog(int row_Excel, int column_Excel, object userInfo)
        {
            // We should show hide save template version dialog on Ribbon.
            // so, set the registry key to false
            FMSRegistryAccess.setValue("HideSaveTemplateVersionDialog", false);

            // Since this is direct call, need to fool the event by setting some sheet as deactivated and same sheet reactive.
            Microsoft.Office.Interop.Excel.Worksheet currentSheet = (Microsoft.Office.Interop.Excel.Worksheet)this.applicationExcel.ActiveSheet;
            Microsoft.Office.Interop.Excel.Range currentCell = this.applicationExcel.ActiveCell;

            if (currentCell != null)
                m_EventHelper.SheetSelectionChange(currentSheet, currentCell);
        }


        private void CreateIMap(int row_View, int column_View, object userInfo)
        {
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> wbWrapper = this.applicationExcel.eoa_ActiveWorkbook(null))
            {
                Microsoft.Office.Interop.Excel.Workbook wb = wbWrapper.excelObject;
                if (wb == null)
                    return;

                BookController bc;
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> activeWorksheet = wb.eoa_ActiveSheet(null))
                {
                    bc = getBookControllerFromCaller(activeWorksheet.excelObject, false);
                }

                if (bc == null || bc.book == null || bc.book.serverProvider == null)
                    return;

                PublishDlg publish = new PublishDlg(PublishDialogType.PDT_IMAP);
                publish.setIMAPReport(_rmT.GetString("IMAPDialogTitle"));
                publish.ShowDialog();

                if (publish.DialogResult != DialogResult.OK)
                    return;


                string xmlContent = getXmlFromWorkbook(wb);
                if (xmlContent == null)
                    return;

                Book book = bc.book;
                // Stays -1 if the call throws, so any exception ends in the failure message below.
                int resultVal = -1;
                ProgressBarWrapperIterface pbw = book.serverProvider.getProgressBarWrapper();
                try
                {
                    // Creation parameters.
                    String folderPath = "SBIP://Foundation";
                    folderPath += Constants.Character_ForwardSlash;
                    folderPath += publish.getFilePath();
                    folderPath += "(folder)";
                    // The map name is the text after the last '/'. With no '/', LastIndexOf
                    // returns -1, and -1 + 1 = 0 keeps the whole string. For example, "Plans/Q1"
                    // gives "Q1".
                    String mapName = publish.fileNameWithFolderPath().Substring(publish.fileNameWithFolderPath().LastIndexOf("/") + 1);

                    FMExcelServiceInterface client = book.serverProvider.getFMExcelService();

                    // This may take some time, so show a progress bar with IPE_PERIODIC setting.
                    string title = _rmT.GetString("IMAProgressTitle");
                    string message = _rmT.GetString("IMAPProgressMessage");
                    pbw.StartAndShow((int)CaptureProgressCodes.PUBLISH_IMAP, ProgressBarStyle.Marquee, 0, title, message);
                    resultVal = client.createIMAP(new createIMAPRequest { metadataFolder = folderPath, imapName = mapName, description = publish.description(), modelCode = string.Empty, queryString = xmlContent }).status;
                }
                catch (Exception e)
                {
                    Global.TraceException(e, "Exception thrown when attempting to create IMAP.", Global.DebugMessageLevel.DML_Prod);
                }
                finally
                {
                    // The progress bar is closed whether the call succeeds or throws.
                    pbw.StopAndClose();
                }
                if (resultVal != (int)Constants.IMAPCreationResult.FM_IMAP_SUCCESS)
                {
                    // An error occurred with IMAP creation, display it.
                    AppMessageBox.Show(_rmT.GetString("IMAPFailure"), null);
                }
                else
                {
                    // IMAP creation worked fine.
                    AppMessageBox.Show(_rmT.GetString("IMAPCreated"), null);
                }
            }
        }
        /// <summary>Removes the hold on all widgetized cells in the active book.</summary>



        private void UnholdAllCells(int row_View, int column_View, object userInfo)
        {
            BookController bc = getActiveBookController();
            if (bc == null || bc.user == null)
                return;

            // The held cell type defaults to form set holds. It switches to form holds only when
            // the budget mode is BM_WITH_FORM.
            int heldCellType = ModelConstants.CELL_HELD_FORM_SET;
            if (bc.user.getBudgetMode() == ModelConstants.BudgetMode.BM_WITH_FORM)
                heldCellType = ModelConstants.CELL_HELD_FORM;

            unsetAllCells(heldCellType);
        }

        /// <summary>
        /// The book of the workbook as XML (the web template), or null when the workbook has no book.
        /// </summary>
        private string getXmlFromWorkbook(Workbook wb)
        {
            BookController bc = controllerFromWorkbook(wb);
            if (bc == null || bc.book == null)
                return null;
            return bc.book.toXML(true);
        }

        private void ExportWorkbookToXML(string path, Workbook wb)
        {
            File.WriteAllText(path, getXmlFromWorkbook(wb));
        }
    }
}
