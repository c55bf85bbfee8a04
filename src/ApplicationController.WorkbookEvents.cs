/*
 * Handles Excel workbook and sheet events for the add-in by mapping each Excel workbook to a
 * BookController held in _bcm and forwarding calculation, activation, save, close and open events
 * to it. controllerFromWorkbook is the common lookup: it first decides whether a running
 * close-last-workbook thread should be cancelled, then drops controllers whose workbooks are gone,
 * logging them out. Closing the only remaining controller's workbook starts a
 * CloseLastWorkbookThread, and closeLastWorkbook is queued through a hidden InvokeForm with
 * BeginInvoke; the two sides share a CLWData whose bKeepAlive flag either side can clear. Saving
 * writes the controller's serialized state into the workbook's HiddenWorksheet, and opening a
 * workbook rebuilds a controller only for offline books. Batch publish logs in, publishes, then
 * closes every workbook and quits Excel.
 */
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using SAS.Shared.MSOffice;
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    public partial class ApplicationController : IApplicationController, QueryEventInterface, SOAPServiceInterface, WritebackTimerInterface
    {
        /// <summary>
        /// Resolves the workbook behind a calculate event, which may be a Workbook or a Worksheet,
        /// and asks its controller to recalculate. Events raised while a call is already running
        /// are ignored.
        /// </summary>
        public void OnSheetCalculate(object o)
        {
            // Guards against re-entry, because bookController.onCalculate can change cells and
            // raise further calculate events.
            if (this._inCalculate)
            {
                return;
            }
            Workbook wb = (Workbook)null;
            // True only when wb came from ActiveWorkbook; that reference was obtained here, so
            // only it is released in the finally block.
            bool excelWorkbook = false;
            try
            {
                this._inCalculate = true;
                // A sheet's Parent is normally its workbook; otherwise every open workbook's
                // sheets are searched for the event's sheet.
                if (o is Workbook)
                    wb = (Workbook)o;
                else if (o is Worksheet)
                {
                    Worksheet worksheet = (Worksheet)o;
                    object Parent = ((_Worksheet)worksheet).Parent;
                    if (Parent is Workbook)
                        wb = (Workbook)Parent;
                    else
                    {
                        using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> excelApp = worksheet.eoa_Application())
                        {
                            Workbooks workbooks = ((_Application)excelApp.excelObject).Workbooks;
                            foreach (Workbook workbook in (ICollection)workbooks)
                            {
                                Sheets worksheets = ((_Workbook)workbook).Worksheets;
                                foreach (object sheet in (IEnumerable)worksheets)
                                {
                                    // Stops at the first sheet that matches o; the outer loop then
                                    // ends because wb is set.
                                    if ((Worksheet)sheet == o)
                                    {
                                        wb = workbook;
                                        break;
                                    }
                                }
                                Helper.ReleaseComObject("ApplicationController OnSheetController - Excel.Sheets", (object)worksheets);
                                if (wb != null)
                                    break;
                            }
                            Helper.ReleaseComObject("ApplicationController OnSheetCalculate - Excel.Workbooks", (object)workbooks);
                        }
                    }
                    Helper.ReleaseComObject("ApplicationController OnSheetCalculate - Excel.Workbook", Parent);
                }
                // Falls back to the active workbook when the sender could not be mapped to one.
                if (wb == null)
                {
                    excelWorkbook = true;
                    wb = this.applicationExcel.ActiveWorkbook;
                }
                // Every path resets _inCalculate, including the exception handler, so one failure
                // does not block all later calculate events.
                if (wb == null)
                {
                    this._inCalculate = false;
                }
                else
                {
                    BookController bookController = this.controllerFromWorkbook(wb);
                    if (bookController == null)
                    {
                        this._inCalculate = false;
                    }
                    else
                    {
                        bookController.onCalculate();
                        this._inCalculate = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.Normal);
                this._inCalculate = false;
            }
            finally
            {
                // Runs even after an exception, so the active-workbook reference obtained at the
                // fallback step is always released.
                if (excelWorkbook)
                    Helper.ReleaseComObject("ApplicationController OnSheetCalculate - Excel.Workbook", (object)wb);
            }
        }

        /// <summary>
        /// Gives a workbook a new hidden worksheet holding the XML of an empty Book. It does
        /// nothing when the hidden worksheet already exists, so existing state is never
        /// overwritten.
        /// </summary>
        private void prepareWorkbook(Workbook wb)
        {
            HiddenWorksheet hiddenWorksheet = new HiddenWorksheet(wb);
            if (hiddenWorksheet.Exists)
                return;
            CommentControlInterface ccMgr = (CommentControlInterface)CommentController.Instance();
            Com.Sas.Ses.OfficeIntegration.View.Book book = new Com.Sas.Ses.OfficeIntegration.View.Book(Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version, Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_String, ccMgr);
            hiddenWorksheet.Create();
            // The book XML is stored as the location string, with empty user and batch-publish
            // strings and a null form.
            string location = book.toXML(false);
            string user = "";
            string batchPublish = "";
            string form = null;
            hiddenWorksheet.Save(location, user, batchPublish, form);
        }

        public void setRefreshToolButton(bool enabled)
        {
        }

        /// <summary>
        /// Re-evaluates the three insert-table menu commands through setEnabled. It returns without
        /// work when enabled is false or when there is no state provider or active book controller.
        /// </summary>
        public void setInsertMenus(bool enabled)
        {
            bool firstEnabled = false;
            bool secondEnabled = false;
            bool thirdEnabled = false;
            if (!enabled)
                return;
            StateProvider stateProvider = this.createStateProvider();
            BookController activeBookController = this.getActiveBookController();
            if (stateProvider == null || activeBookController == null)
                return;
            this.setEnabled(Constants.FMS_MainMenu_InsertDataEntryTable_id, stateProvider, activeBookController, out firstEnabled, out bool _);
            this.setEnabled(Constants.FMS_MainMenu_CreateTable_id, stateProvider, activeBookController, out secondEnabled, out bool _);
            this.setEnabled(Constants.FMS_MainMenu_CreateCDATable_id, stateProvider, activeBookController, out thirdEnabled, out bool _);
        }

        /// <summary>
        /// Saves the template or user form while isClosing is set, so the save code can tell it is
        /// running as part of a close.
        /// </summary>
        public void saveChangesBeforeClose(bool Template)
        {
            this.isClosing = true;
            if (Template)
                this.saveTemplate(0, 0, null);
            else
                this.saveUserForm(0, 0, null);
            // the next save (of this workbook if the close is cancelled, or of another) asks again
            this.isClosing = false;
        }

        /// <summary>
        /// Adds a keyboard shortcut to a menu caption by placing '&amp;' before the first character
        /// not already in usedChars. That character is then added to usedChars, so captions built
        /// in sequence with the same list get distinct shortcuts. For example, "Save" with
        /// usedChars ['S'] becomes "S&amp;ave" and 'a' is recorded. The match is case-sensitive,
        /// and a caption whose characters are all used is returned unchanged.
        /// </summary>
        private string addShortcutToMenu(string menuTxt, ArrayList usedChars)
        {
            char[] charArray = menuTxt.ToCharArray();
            for (int i = 0; i < charArray.Length; ++i)
            {
                int insertAt = i;
                bool alreadyUsed = false;
                for (int j = 0; j < usedChars.Count; ++j)
                {
                    if (charArray[i].Equals((char)usedChars[j]))
                    {
                        alreadyUsed = true;
                        break;
                    }
                }
                if (!alreadyUsed)
                {
                    usedChars.Add((object)charArray[i]);
                    menuTxt = menuTxt.Insert(insertAt, "&");
                    break;
                }
            }
            return menuTxt;
        }

        /// <summary>
        /// Sets Excel's status bar through the workbook's application. Passing false hands the
        /// status bar back to Excel's default text.
        /// </summary>
        private void setApplicationStatusBar(Workbook wb, object status)
        {
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> excelTypeWrapper = wb.eoa_Application())
                ((_Application)excelTypeWrapper.excelObject).StatusBar = status;
        }

        /// <summary>
        /// Brings the add-in's view in line with a newly activated workbook: task pane, comment
        /// pane, selection state and server status bar.
        /// </summary>
        public void OnWorkbookActivate(Workbook wb)
        {
            // On Excel version 14 and earlier, the task pane is switched by workbook name.
            if ((int)OfficeEnvironment.Excel.Version <= 14)
                CustomTaskPaneManager.SwitchTaskPaneForWorkbook(((_Workbook)wb).Name);
            if (this._commentController != null)
            {
                BookController activeBookController = this.getActiveBookController();
                this._commentController.workbookActivate(activeBookController);
                // A workbook without a controller has no server state to show, so the status bar
                // is reset and the rest of the method is skipped.
                if (activeBookController == null)
                {
                    this.setApplicationStatusBar(wb, false);
                    return;
                }
                Microsoft.Office.Interop.Excel.Range activeCell = ((_Application)this.applicationExcel).ActiveCell;
                ViewController[] viewControllers = activeBookController.viewControllers;
                // The active cell's row and column are tested against each table view. The first
                // TableController containing the cell supplies the view coordinate passed to the
                // comment controller.
                ExcelCoordinate excelCoordinate = new ExcelCoordinate(((Range)activeCell).Row, ((Range)activeCell).Column);
                TableController cont = (TableController)null;
                ViewCoordinate vc = new ViewCoordinate(-1, -1);
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> excelTypeWrapper = this.applicationExcel.eoa_ActiveSheet())
                {
                    Microsoft.Office.Interop.Excel.Worksheet excelObject = excelTypeWrapper.excelObject;
                    if (viewControllers != null)
                    {
                        foreach (ViewController viewController in viewControllers)
                        {
                            if (viewController is TableController && viewController.containsCell(excelCoordinate, excelObject))
                            {
                                cont = (TableController)viewController;
                                vc = excelCoordinate.toViewCoordinate((ViewController)cont);
                                break;
                            }
                        }
                    }
                }
                if (cont != null)
                    this._commentController.cellSelection(activeBookController, cont, vc);
            }
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> excelTypeWrapper = wb.eoa_ActiveSheet())
            {
                Microsoft.Office.Interop.Excel.Worksheet excelObject = excelTypeWrapper.excelObject;
                try
                {
                    // The selection-change update is skipped while holdEnableUpdate is set. Its
                    // failures are traced so they cannot stop the status-bar update below.
                    if (!this.holdEnableUpdate)
                    {
                        using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Range> cellWrapper = this.applicationExcel.eoa_ActiveCell())
                        {
                            Microsoft.Office.Interop.Excel.Range activeCellRange = cellWrapper.excelObject;
                            this.OnSelectionChange(excelObject, activeCellRange);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.Normal);
                }
                try
                {
                    ServerConnection server = wb.Server();
                    if (server != null)
                    {
                        BookController bookControllerFromCaller = this.getBookControllerFromCaller(excelObject, false);
                        // The server host name is shown only for a controller that is still logged
                        // on, after the server's product is set from that controller. Otherwise
                        // the default status bar is restored.
                        if (bookControllerFromCaller != null && !bookControllerFromCaller.isLoggedOff())
                        {
                            server.ClientState.product = bookControllerFromCaller.getProduct();
                            this.setApplicationStatusBar(wb, server.ServerInformation.getHostName());
                        }
                        else
                            this.setApplicationStatusBar(wb, false);
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.Normal);
                }
            }
        }

        /// <summary>
        /// Rebuilds the menus and sets the login label if the file menu is not built yet. Otherwise
        /// it only relabels the login command for the current book.
        /// </summary>
        private void updateEnabled(StateProvider sp, BookController bc)
        {
            if (Addin.Menu.FileMenu == null || Addin.Menu.FileMenu.Controls == null)
            {
                Addin.Menu.UpdateMenus();
                this.setLabel(Constants.FMS_MainMenu_Login_id, sp);
            }
            else
            {
                CommandBarControls controls = Addin.Menu.Controls;
                int loginParameter = 10;
                // The login command is the control whose Parameter is "10". For an offline book
                // its caption becomes the check-in text; otherwise it becomes the login text.
                foreach (CommandBarControl commandBarControl in (IEnumerable)controls)
                {
                    if (commandBarControl.Parameter.CompareTo(loginParameter.ToString()) == 0 && bc != null && bc.book != null)
                    {
                        if (bc.book.offline)
                            commandBarControl.Caption = this._rmT.GetString("FMSMenuItemCheckInForm");
                        else
                            commandBarControl.Caption = this._rmT.GetString("FMSMenuItemLogin");
                    }
                }
            }
        }

        /// <summary>
        /// Writes a string custom document property to whichever workbook is active, replacing any
        /// property with the same name. Any failure is swallowed.
        /// </summary>
        private void SetProperty(string PropertyName, string PropertyValue)
        {
            using (ExcelTypeWrapper<Workbook> excelTypeWrapper = this.applicationExcel.eoa_ActiveWorkbook())
            {
                Workbook excelObject = excelTypeWrapper.excelObject;
                try
                {
                    DocumentProperties documentProperties = (DocumentProperties)((_Workbook)excelObject).CustomDocumentProperties;
                    try
                    {
                        // Deleting first lets Add succeed when the property already exists. When
                        // it does not, the lookup throws and the exception is ignored.
                        documentProperties[(object)PropertyName].Delete();
                    }
                    catch
                    {
                    }
                    documentProperties.Add(PropertyName, false, (object)MsoDocProperties.msoPropertyTypeString, (object)PropertyValue, Type.Missing);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Queues closeLastWorkbook on the thread that owns the hidden invoke form and returns at
        /// once, without waiting for it to run.
        /// </summary>
        public static void CloseLastWorkbook(ApplicationController.CLWData clwData)
        {
            ApplicationController.BeginInvoke((Delegate)new ApplicationController.closeLastWorkbookDelegate(ApplicationController.closeLastWorkbook), new object[1]
            {
        (object) clwData
            });
        }

        /// <summary>
        /// Decides, after the last tracked workbook closes, whether its controller must be logged
        /// out and removed. It reports through clwData.bKeepAlive: true only when the workbook is
        /// still open and active; every other path leaves it false.
        /// </summary>
        public static void closeLastWorkbook(ApplicationController.CLWData clwData)
        {
            try
            {
                BookController bookController = clwData.bc;
                ApplicationController appController = clwData.ac;
                bool keepAlive = false;
                try
                {
                    if (appController == null)
                        return;
                    if (bookController == null)
                        return;
                    // A controller that has lost its workbook is logged out and removed directly.
                    if (bookController.workbook == null)
                    {
                        appController.logout(bookController, true, false);
                        if (!appController._bcm.Contains(bookController))
                            return;
                        appController._bcm.Remove(bookController);
                    }
                    else
                    {
                        // If a different workbook is now active, nothing is done and bKeepAlive
                        // ends false.
                        using (ExcelTypeWrapper<Workbook> excelTypeWrapper = appController.applicationExcel.eoa_ActiveWorkbook())
                        {
                            Workbook excelObject = excelTypeWrapper.excelObject;
                            if (excelObject != null && bookController.workbook != excelObject)
                                return;
                        }
                        // The workbook counts as still open when the same object appears in
                        // Excel's Workbooks collection.
                        bool stillOpen = false;
                        using (ExcelCollection<Workbook> excelCollection = appController.applicationExcel.eoa_Workbooks())
                        {
                            foreach (Workbook workbook in excelCollection)
                            {
                                if (bookController.workbook == workbook)
                                {
                                    stillOpen = true;
                                    break;
                                }
                            }
                        }
                        if (!stillOpen)
                        {
                            appController.logout(bookController, true, false);
                            if (!appController._bcm.Contains(bookController))
                                return;
                            appController._bcm.Remove(bookController);
                        }
                        else
                            keepAlive = true;
                    }
                }
                finally
                {
                    // Set in finally, so the early returns above also report false.
                    clwData.bKeepAlive = keepAlive;
                }
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.Normal);
            }
        }

        /// <summary>
        /// Runs method asynchronously on the thread that created the invoke form, creating the form
        /// on first use. If no form can be created, the call is dropped.
        /// </summary>
        public static void BeginInvoke(Delegate method, object[] args)
        {
            if (ApplicationController._invokeForm == null)
                ApplicationController.startInvokeForm();
            if (ApplicationController._invokeForm == null)
                return;
            ApplicationController._invokeForm.BeginInvoke(method, args);
        }

        /// <summary>
        /// Control.BeginInvoke needs a window handle, so the form is shown once to create it and
        /// then hidden.
        /// </summary>
        private static void startInvokeForm()
        {
            if (ApplicationController._invokeForm != null)
                return;
            ApplicationController._invokeForm = new InvokeForm();
            ApplicationController._invokeForm.Show();
            ApplicationController._invokeForm.Visible = false;
        }

        /// <summary>
        /// Before a tracked workbook closes, pending records are checked and budget mode flags are
        /// stored as document properties. If it is the only controller left, a close-last-workbook
        /// thread is started.
        /// </summary>
        public void OnWorkbookBeforeClose(Workbook wb, ref bool cancel)
        {
            BookController bookController = this.controllerFromWorkbook(wb);
            if (bookController == null)
                return;
            bookController.checkForUnsavedPendingRecords(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_All);
            bookController.checkProtectionMapDialog();
            // Iterates a copy, because isValidBookController can remove controllers from _bcm
            // during the loop.
            ArrayList arrayList = new ArrayList((ICollection)this._bcm.BookControllers);
            foreach (BookController bc in arrayList)
            {
                if (this.isValidBookController(bc) && bookController == bc)
                {
                    bool createMode = false;
                    bool editMode = false;
                    // A budget in a writable book is in either create mode or edit mode. Without a
                    // user, budget or write access, both flags are written as "0".
                    if (bookController != null && bookController.user != null && (bookController.user.budget != null && !bookController.book.readOnly))
                    {
                        if (bookController.user.budget.isModeCreate())
                            createMode = true;
                        else
                            editMode = true;
                    }
                    this.SetProperty("BudgetCreateMode", createMode ? "1" : "0");
                    this.SetProperty("BudgetEditMode", editMode ? "1" : "0");
                    // Count is taken from the snapshot, before any stale controllers are removed
                    // in this loop.
                    if (arrayList.Count == 1)
                    {
                        // Any earlier thread is told to stop by clearing its bKeepAlive, and the
                        // references are dropped before a new thread and CLWData are created.
                        if (this._clwt != null)
                        {
                            this._clwt._clwData.bKeepAlive = false;
                            this._clwt = (ApplicationController.CloseLastWorkbookThread)null;
                            this._closeLastWorkbookThread = (Thread)null;
                        }
                        ApplicationController.CLWData clwData = new ApplicationController.CLWData();
                        clwData.ac = this;
                        clwData.bc = bc;
                        this._clwt = new ApplicationController.CloseLastWorkbookThread(clwData);
                        this._closeLastWorkbookThread = new Thread(new ThreadStart(this._clwt.start));
                        this._closeLastWorkbookThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Builds the right-click verbs for converting and exporting to CDA. Both are enabled, and
        /// a separator goes before the export verb.
        /// </summary>
        private ControllerVerb[] getRMBVerbs()
        {
            Verb convertVerb = new Verb();
            ControllerVerb convertControllerVerb = new ControllerVerb(convertVerb);
            convertVerb.name = this._rmT.GetString("FMSMenuItemRMBConvertToCDA");
            convertVerb.act = new verbFunction(this.ConvertToCDA);
            convertVerb.tag = Constants.FMSMenuItemRMBConvertToCDATag;
            convertVerb.id = Constants.BookController_Verb_ConvertToCDA_id;
            convertVerb.enabled = true;
            Verb exportVerb = new Verb();
            ControllerVerb exportControllerVerb = new ControllerVerb(exportVerb);
            exportVerb.name = this._rmT.GetString("FMSMenuItemRMBExportToCDA");
            exportVerb.act = new verbFunction(this.ExportToCDA);
            exportVerb.tag = Constants.FMSMenuItemRMBExportToCDATag;
            exportVerb.id = Constants.FMS_MainMenu_ExportToCDA_id;
            exportVerb.enabled = true;
            exportControllerVerb.separatorBefore = true;
            return new ArrayList()
      {
        (object) convertControllerVerb,
        (object) exportControllerVerb
      }.ToArray(typeof(ControllerVerb)) as ControllerVerb[];
        }

        /// <summary>
        /// Forwards the conversion to the active workbook's controller at the given Excel cell. It
        /// does nothing when there is none.
        /// </summary>
        public void ConvertToCDA(int row_Excel, int column_Excel, object userInfo)
        {

            BookController activeBookController = this.getActiveBookController();
            if (activeBookController == null)
                return;
            activeBookController.ConvertToCDA(row_Excel, column_Excel, userInfo);
        }

        /// <summary>
        /// Finds the table controller under the given Excel cell on the active sheet, converts the
        /// cell to that table's view coordinate and exports from there.
        /// </summary>
        public void ExportToCDA(int row_Excel, int column_Excel, object userInfo)
        {
            using (ExcelTypeWrapper<Workbook> excelTypeWrapper = this.applicationExcel.eoa_ActiveWorkbook())
            {
                Workbook excelObject = excelTypeWrapper.excelObject;
                if (excelObject == null)
                    return;
                BookController bookController = this.controllerFromWorkbook(excelObject);
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> sheetWrapper = excelObject.eoa_ActiveSheet())
                {
                    Microsoft.Office.Interop.Excel.Worksheet activeSheet = sheetWrapper.excelObject;
                    ExcelCoordinate toExcelCoordinate = new ExcelCoordinate(row_Excel, column_Excel);
                    // The cast assumes the controller found at this cell is a TableController.
                    TableController controller = (TableController)bookController.getController(toExcelCoordinate, activeSheet);
                    ViewCoordinate viewCoordinate = toExcelCoordinate.toViewCoordinate((ViewController)controller);
                    controller.ExportToCDA(viewCoordinate.row, viewCoordinate.column, userInfo);
                }
            }
        }

        /// <summary>
        /// Counts verbs shown on the menu, including their shown descendants at any depth. Children
        /// of a verb that is not shown are not counted. For example, a shown verb with two shown
        /// children gives 3.
        /// </summary>
        private int CountVerbs(ControllerVerb[] cv)
        {
            int count = 0;
            foreach (ControllerVerb controllerVerb in cv)
            {
                if (controllerVerb.exposeOnMenu)
                {
                    if (controllerVerb.childVerbs != null && controllerVerb.childVerbs.Length != 0)
                        count += this.CountVerbs(controllerVerb.childVerbs);
                    ++count;
                }
            }
            return count;
        }

        /// <summary>
        /// Creates and registers a BookController for a workbook that has a hidden worksheet with
        /// an empty location string. With checkOffline set, the controller is created only when the
        /// stored book is offline.
        /// </summary>
        public void createBookController(Workbook wb, bool checkOffline)
        {
            HiddenWorksheet hiddenWorksheet = new HiddenWorksheet(wb);
            if (!hiddenWorksheet.Exists)
                return;
            bool createController = true;
            if (hiddenWorksheet.LocationString.Length == 0)
            {
                string userLocation;
                // A successfully loaded redirect loader supplies the user string in place of the
                // one in the hidden worksheet.
                if (Addin.Excel.RedirectLoader != null && Addin.Excel.RedirectLoader.LoadState == RedirectLoader.LoadStateEnum.Success)
                    userLocation = Addin.Excel.RedirectLoader.UserString;
                else
                    userLocation = hiddenWorksheet.UserString;
                string batchPublishLocation = "";
                batchPublishLocation = hiddenWorksheet.BatchPublishString;
                string formLocation = hiddenWorksheet.FormString;
                string cacheMetadataLocation = hiddenWorksheet.CacheMetadataString;
                // The book is built only to read its offline flag; that result alone decides
                // whether a controller is created.
                if (checkOffline)
                {
                    createController = false;
                    User user = (User)null;
                    BatchPublish batchPublish;
                    CacheMetadata cacheMetadata;
                    Book bookController = BookController.buildBook(formLocation, userLocation, batchPublishLocation, cacheMetadataLocation, this._rmT, out user, out batchPublish, out cacheMetadata, wb.Server());
                    createController = bookController.offline;
                }
                if (createController)
                {
                    // The controller is added to _bcm before deserializing, so it is registered
                    // even if the book fails to load.
                    BookController book = new BookController(wb, (ApplicationController)this, (QueryEventInterface)this);
                    this._bcm.Add(book);
                    book.deserialize(formLocation, userLocation, batchPublishLocation, cacheMetadataLocation);
                    if (book.book != null)
                    {
                        // The book is read-only if the Excel file is, or if the user is marked
                        // read-only.
                        if (book.user == null)
                            book.book.readOnly = wb.ReadOnly;
                        else
                            book.book.readOnly = wb.ReadOnly || book.user.readOnly;
                        Microsoft.Office.Interop.Excel.Range selection = (Microsoft.Office.Interop.Excel.Range)this.applicationExcel.Selection;
                        // The client state is built at coordinate 0,0 with the current selection,
                        // and its product state is pushed to the server provider, which is created
                        // when missing.
                        ExcelCoordinate excelCoordinate = new ExcelCoordinate(0, 0);
                        ClientState clientState = new ClientState(wb.Server(), book, excelCoordinate, selection, wb.Server().isFMSInstalled);
                        if (book.book.serverProvider == null)
                        {
                            ServerProvider serverProvider = new ServerProvider(wb.Server().ServerInformation, this._odcslogconfigfileexists, this._odcslogconfigfilename, (ProgressBarWrapperIterface)new ProgressBarWrapper());
                            book.book.serverProvider = (ServerProviderInterface)serverProvider;
                        }
                        book.book.serverProvider.setProductState(clientState.getProductState());
                    }
                    // A non-null value in slot 1 of the workbook's ExcelStorage marks the
                    // controller as having logged-on details; a missing store or value leaves the
                    // flag unset.
                    ExcelStorage excelStorage = new ExcelStorage(wb, false);
                    try
                    {
                        if (!excelStorage.exists())
                            return;
                        string option = null;
                        if (!excelStorage.retrieve(1, out option) || option == null)
                            return;
                        book.isLoggedOnDetails = true;
                    }
                    catch (Exception ex)
                    {
                        Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.Normal);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on open. It creates a controller only for offline books and, if the offline data is
        /// found, rebuilds the offline session and refreshes every view.
        /// </summary>
        private void checkForOffline(Workbook wb)
        {
            this.createBookController(wb, true);
            BookController cont = this.controllerFromWorkbook(wb);
            if (cont == null || cont.book == null || !cont.book.offline)
                return;
            bool dataOnly = true;
            // The store is opened with dataOnly negated, so false is passed; the same false is
            // passed to OfflineData below.
            ApplicationController.ExcelWorksheetStore msos = new ApplicationController.ExcelWorksheetStore(wb, !dataOnly);
            // An offline book without its offline storage only raises a message; the controller
            // stays registered.
            if (!msos.offlineStorageExists())
            {
                AppMessageBox.Show(this._rmT.GetString("FMSOfflineFileNotFound"), this._rmT.GetString("FMSOfflineAnn"));
            }
            else
            {
                Com.Sas.Ses.OfficeIntegration.View.Book book = cont.book;
                // The offline data must be in place and the server provider assigned before
                // goOffline is called, and the hidden worksheet must exist before the initial
                // queries run.
                book.ofld = new OfflineData(cont.book.ldmFileName, (OfflineStorage)msos, !dataOnly);
                ServerProvider serverProvider = new ServerProvider(wb.Server().ServerInformation, this._odcslogconfigfileexists, this._odcslogconfigfilename, (ProgressBarWrapperIterface)new ProgressBarWrapper());
                serverProvider.setTPI((TargetProviderInterface)cont.user);
                book.serverProvider = (ServerProviderInterface)serverProvider;
                book.serverProvider.goOffline((OfflineInterface)cont.book, false);
                book.initializeCommentManager();
                this.prepareWorkbook(wb);
                cont.preInitialQueries();
                book.refreshAllViews();
            }
        }

        public void OnWorkbookOpen(Workbook wb)
        {
            this.checkForOffline(wb);
        }

        /// <summary>
        /// Runs only when batch publish was requested. It logs in, loads the publish settings from
        /// the book's controller or from a settings file, and publishes.
        /// </summary>
        private void handleBatchPublish(Workbook wb)
        {
            if (!BatchPublishArgs.Instance.performBatchPublish)
                return;
            try
            {
                this.login(wb);
                Publish publish = new Publish(this, this.applicationExcel);
                BatchPublish batchPublish = (BatchPublish)null;
                switch (BatchPublishArgs.Instance.type)
                {
                    case BatchPublishArgs.BatchPublishType.BatchPublish_Embedded:
                        Global.DebugMessage("Launching batch publish with embedded ", Global.DebugMessageLevel.Verbose);
                        batchPublish = this.controllerFromWorkbook(wb).batchPublish;
                        break;
                    case BatchPublishArgs.BatchPublishType.BatchPublish_File:
                        string settingsFile = BatchPublishArgs.Instance.settingsFile;
                        Global.DebugMessage("Launch file from batch " + settingsFile, Global.DebugMessageLevel.Verbose);
                        // The settings file's whole text is deserialized as a BatchPublish; a read
                        // or parse error lands in the catch block.
                        batchPublish = System.IO.File.ReadAllText(settingsFile).fromXML<BatchPublish>();
                        break;
                }
                // complete() is called here and again in finally, so the request is marked
                // complete even when an error occurs earlier.
                BatchPublishArgs.Instance.complete();
                if (batchPublish != null)
                    publish.publishReport(batchPublish);
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, "App Controller, Error handling batch publish", Global.DebugMessageLevel.Verbose);
            }
            finally
            {
                BatchPublishArgs.Instance.complete();
                this.logout();
                // Batch mode always ends the Excel session, even after an error. Alerts are turned
                // off so closing the workbooks raises no save prompts.
                this.applicationExcel.DisplayAlerts = false;
                this.applicationExcel.Workbooks.Close();
                this.applicationExcel.Quit();
                this.applicationExcel.DisplayAlerts = true;
            }
        }

        /// <summary>
        /// Writes the controller's state into the workbook before Excel saves it. Cancel is never
        /// changed, so the save always goes ahead.
        /// </summary>
        public void OnWorkbookBeforeSave(Workbook wb, bool SaveAsUI, ref bool Cancel)
        {
            BookController bookController = this.controllerFromWorkbook(wb);
            if (bookController == null)
                return;
            this.workbookSave(bookController);
        }

        /// <summary>
        /// Serializes a controller into its workbook's hidden worksheet. It returns early when
        /// there is no hidden worksheet, or when the book is neither logged in nor offline.
        /// </summary>
        private void workbookSave(BookController bc)
        {
            bc.checkForUnsavedPendingRecords(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_All);
            HiddenWorksheet hws = new HiddenWorksheet(bc.workbook);
            if (hws == null || !hws.Exists)
                return;
            // Calculated-value references are saved before the login check, so they are written
            // even when the rest of the state is not.
            bc.saveCalculatedValueReferences(hws, bc.workbook);
            if (!bc.book.serverProvider.isLoggedIn() && !bc.book.offline)
                return;
            // Cache metadata needs the server, so it is saved only in online mode.
            if (!bc.book.offline && bc.cacheMetadata != null)
                bc.cacheMetadata.save(bc.book.serverProvider);
            bc.serialize(out string location, out string user, out string batchPublish, out string form);
            try
            {
                hws.Save(location, user, batchPublish, form);
            }
            catch (OutOfMemoryException)
            {
                AppMessageBox.Show(this._rmT.GetString("FMSBookSaveFailure"), null);
                throw;
            }
        }

        /// <summary>
        /// Returns whether a controller's workbook is still open. A controller whose workbook is
        /// missing or closed is logged out and removed from _bcm.
        /// </summary>
        private bool isValidBookController(BookController bc)
        {
            if (bc == null)
                return false;
            if (bc.workbook == null)
            {
                this.logout(bc, true, false);
                this._bcm.Remove(bc);
                return false;
            }
            try
            {
                // The workbook is matched by object against Excel's open Workbooks.
                using (ExcelCollection<Workbook> excelCollection = this.applicationExcel.eoa_Workbooks())
                {
                    foreach (Workbook x in excelCollection)
                    {
                        if (bc.workbook == x)
                            return true;
                    }
                }
                this.logout(bc, true, false);
                this._bcm.Remove(bc);
                return false;
            }
            catch (Exception ex)
            {
                // If Excel cannot be enumerated, the controller is kept and treated as valid.
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.Normal);
            }
            return true;
        }

        /// <summary>
        /// Looks up the controller for a workbook after two housekeeping steps: cancelling a
        /// close-last-workbook thread that no longer applies, and pruning stale controllers. A null
        /// workbook returns null, but the pruning still runs.
        /// </summary>
        internal BookController controllerFromWorkbook(Workbook wb)
        {
            if (this._clwt != null)
            {
                try
                {
                    bool stopThread = false;
                    // The thread is stopped once its time limit, in seconds, has passed since its
                    // start, when more than one controller exists, or when a different workbook is
                    // being looked up.
                    if (DateTime.Now - this._clwt._clwData.dtStart > new TimeSpan(0, 0, 0, Constants.FMSCloseLastWorkbookThreadEnd))
                        stopThread = true;
                    if (this._bcm.Count > 1)
                        stopThread = true;
                    if (!stopThread && this._clwt._clwData.bc != null && wb != this._clwt._clwData.bc.workbook)
                        stopThread = true;
                    if (stopThread)
                    {
                        this._clwt._clwData.bKeepAlive = false;
                        this._closeLastWorkbookThread = (Thread)null;
                        this._clwt = (ApplicationController.CloseLastWorkbookThread)null;
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.Normal);
                }
            }
            // Validation runs over a copy, because invalid controllers are removed from _bcm as
            // they are found.
            foreach (BookController bc in new ArrayList((ICollection)this._bcm.BookControllers))
                this.isValidBookController(bc);
            return wb == null ? (BookController)null : this._bcm.FindController(wb);
        }
    }
}
