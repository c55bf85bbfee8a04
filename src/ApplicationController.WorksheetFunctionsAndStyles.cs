using _SystemRuntimeInteropServices = System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Common;
using SAS.Shared.MSOffice;
using Com.Sas.Ses.OfficeIntegration.View;
using System.Linq;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    public partial class ApplicationController : SAS.FM.Common.SOAPServiceInterface, Com.Sas.Ses.OfficeIntegration.View.IApplicationController,
        Com.Sas.Ses.OfficeIntegration.Model.QueryEventInterface, WritebackTimerInterface
    {
        ///////////////////////////////////////////////////////////////////////
        // Update the associated cda cache for this worksheet and the query
        // associated with it.
        private void updateCacheCDA(CDACache cdaCache, BookController bc1, string worksheetName)
        {
            // Screen updating is turned off for the whole batch and set back afterwards to the
            // value saved here.
            bool saveScreenUpdatingActive = (bool)applicationExcel.ScreenUpdating;
            applicationExcel.ScreenUpdating = false;
            ArrayList bookcontrollers = new ArrayList(new BookController[] { bc1 });

            foreach (BookController bc in bookcontrollers)
            {
                if (isValidBookController(bc) && !bc.holdCDA)
                {
                    if ((bc.book != null))
                    {
                        if (bc.book.serverProvider != null && bc.book.serverProvider.isLoggedIn())
                        {
                            // These timers only collect timings for the debug log and do not
                            // affect the query.
                            PerfTimer ptParseFormula = new PerfTimer("+++ parse took {0} seconds.");
                            PerfTimer ptGetFormulaCells = new PerfTimer("++++++ get formula cells took {0} seconds.");
                            PerfTimer ptParseFormulaEachCell = new PerfTimer("++++++ parse formula took {0} seconds.");
                            PerfTimer ptAddQueryEachCell = new PerfTimer("++++++ add query took {0} seconds.");
                            FormulaUtils.ptParseFormulaGetStrippedParm = new PerfTimer("+++++++++ parse formula getting stripped parms took {0} seconds.");
                            CDAGetQuery.ptAddQueryBaseAddQuery = new PerfTimer("+++++++++ calling base addQuery took {0} seconds.");
                            CDAGetQuery.ptAddQueryGetCube = new PerfTimer("+++++++++ getting cube took {0} seconds.");
                            CDAGetQuery.ptAddQueryGetHierarchies = new PerfTimer("+++++++++ getting hierarchies for cube took {0} seconds.");
                            CDAGetQuery.ptAddQueryGetIDs = new PerfTimer("+++++++++ getting dimension and hierarchy IDs took {0} seconds.");
                            CDAGetQuery.ptAddQueryGenerateTupleSignature = new PerfTimer("+++++++++ generating tuple signatures took {0} seconds.");
                            CDAGetQuery.ptAddQueryAddCDAGetToCubeQuery = new PerfTimer("+++++++++ adding CDAGets to cube query took {0} seconds.");
                            CDAGetQuery.ptAddQueryCreateKey = new PerfTimer("+++++++++ creating keys took {0} seconds.");
                            ptParseFormula.start();
                            // Exception reporting stays suppressed while formulas are parsed and
                            // queued. It is switched back on before execute() runs.
                            SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = true;
                            try
                            {
                                ptGetFormulaCells.start();
                                var cellRanges = bc.formulaCells;

                                // When a sheet name is given, only that sheet's formula cells are
                                // cached. If no per-sheet entry exists, the whole workbook's cells
                                // are used.
                                if (worksheetName != null)
                                {
                                    var fc = bc.getFormulaCells(worksheetName);
                                    if (fc != null)
                                    {
                                        cellRanges = new BookController.FormulaCellRange[] { fc };
                                    }
                                    else
                                    {
                                        Global.DebugMessage("Failed to find a per-Worksheet cache for " + worksheetName + ", caching the whole Workbook!",
                                            Global.DebugMessageLevel.MessageLevel_Low);
                                    }
                                }

                                ptGetFormulaCells.end();

                                // With no formula cells at all, this controller is skipped and
                                // execute() is never called for it.
                                if (cellRanges == null || cellRanges.Length == 0)
                                {
                                    SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = false;
                                    continue;
                                }

                                var addQueryRejections = new List<string[]>();
                                CDABaseQuery.MissingMembersFetcher mmf = new CDABaseQuery.MissingMembersFetcher();

                                foreach (var cellRange in cellRanges)
                                {
                                    var formulaCells = cellRange.formulaCells;


                                    try
                                    {
                                        if ((formulaCells == null))
                                        {
                                            continue;
                                        }
                                        if ((formulaCells.Areas == null))
                                        {
                                            continue;
                                        }

                                        //  Process the formulas in this area.
                                        for (int areaIndex = 0; (areaIndex < formulaCells.Areas.Count); areaIndex++)
                                        {
                                            //  Get the next formula range.
                                            Excel.Range formulaRange = formulaCells.Areas[(areaIndex + 1)];
                                            //  Make sure the formula is still in a worksheet in this book.
                                            using (ExcelTypeWrapper<Excel.Worksheet> _worksheetWrapper = formulaRange.eoa_Worksheet())
                                            {
                                                Excel.Worksheet formulaWorksheet = _worksheetWrapper.excelObject;
                                                string worksheetNameOfRange = formulaWorksheet.Name;

                                                using (var worksheetWrapper = (ExcelTypeWrapper<object>)formulaWorksheet.eoa_Parent())
                                                {
                                                    // Areas whose worksheet belongs to another workbook
                                                    // are skipped, so only formulas in this controller's
                                                    // workbook are queued.
                                                    if ((Excel.Workbook)worksheetWrapper.excelObject != bc.workbook)
                                                    {
                                                        continue;
                                                    }
                                                }

                                                object formulaCellValue = formulaRange.getFormulaInvariantAsObject();
                                                System.Array formulaCellValues;
                                                // A single-cell range returns its formula as a
                                                // scalar rather than an array. It is wrapped in a
                                                // 1x1 zero-based array so the same row/column loop
                                                // handles both cases.
                                                if (formulaCellValue is System.Array)
                                                {
                                                    formulaCellValues = ((System.Array)(formulaCellValue));
                                                }
                                                else
                                                {
                                                    //  Is the range containing just one cell.  There isn't an array to examine.
                                                    formulaCellValues = new object[1,1];
                                                    formulaCellValues.SetValue(formulaCellValue, 0, 0);
                                                }

                                                //  Examine the formulas in this range.  Each cell has a formula.
                                                //  Note:  The dimensions are not zero-based.
                                                for (int rowOffset = formulaCellValues.GetLowerBound(0); (rowOffset <= formulaCellValues.GetUpperBound(0)); rowOffset++)
                                                {
                                                    for (int columnOffset = formulaCellValues.GetLowerBound(1); (columnOffset <= formulaCellValues.GetUpperBound(1)); columnOffset++)
                                                    {
                                                        //  Get the formula for this cell.
                                                        string formula = ((string)(formulaCellValues.GetValue(rowOffset, columnOffset)));
                                                        ptParseFormulaEachCell.start();
                                                        string formulaMessage;
                                                        //  Get the parts of the formula.  For CDA the
                                                        //  parts are just function name, CDA queries name, and a list of the Excel style cell addresses for
                                                        //  the parameters to function.
                                                        ArrayList formulaParts = FormulaUtils.fastParseFormula(formula, cdaCache.functionName, bc, formulaWorksheet, out formulaMessage,worksheetNameOfRange);
                                                        ptParseFormulaEachCell.end();
                                                        if (((formulaParts != null) && (formulaParts.Count > 0)))
                                                        {
                                                            //  Examine all of the parts parsed out for a specific formula.
                                                            foreach (string[] functionParameters in formulaParts)
                                                            {
                                                                if (functionParameters != null)
                                                                {
                                                                    //  Adjust up any address parameters based on the function type.
                                                                    string[] functionParametersOfCDAGet = convertCDAParms(functionParameters, cdaCache.cacheType, bc);
                                                                    //  Add the CDA function to the Query object but hold off on actually executing the Query object.
                                                                    ptAddQueryEachCell.start();
                                                                    CDABaseQuery.MissingMembersInformation missingMemberInfo;
                                                                    // addCDAQuery returning false is treated as a
                                                                    // rejection. It is kept for a second pass only when
                                                                    // missing-member information comes back valid; any
                                                                    // other rejection is dropped.
                                                                    bool timeout = !cdaCache.cdaQuery.addCDAQuery(functionParametersOfCDAGet, true, out missingMemberInfo);
                                                                    ptAddQueryEachCell.end();
                                                                    if (timeout)
                                                                    {
                                                                        if (missingMemberInfo != null && missingMemberInfo.isValid())
                                                                        {
                                                                            addQueryRejections.Add(functionParametersOfCDAGet);
                                                                            mmf.add(missingMemberInfo);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else if (formula.ToUpper().IndexOf(cdaCache.functionName.ToUpper()) != -1)
                                                        {
                                                            Global.DebugMessage("Failed to parse " + formula + " for method " + cdaCache.functionName + ".",
                                                                Global.DebugMessageLevel.MessageLevel_Low);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Global.TraceException(e);
                                    }
                                }

                                // Rejected queries are retried only after every missing member
                                // gathered across all ranges has been fetched in one mmf.fetch()
                                // call, so the server is asked once rather than once per cell.
                                if (addQueryRejections.Count > 0)
                                {
                                    mmf.fetch();
                                    ptAddQueryEachCell.start();
                                    foreach (var functionParametersOfCDAGet in addQueryRejections)
                                    {
                                        // The retry uses the overload without the extra flag and
                                        // ignores its result, so a query rejected a second time is
                                        // not retried again.
                                        cdaCache.cdaQuery.addCDAQuery(functionParametersOfCDAGet);
                                    }
                                    ptAddQueryEachCell.end();
                                }
                            }
                            catch (_SystemRuntimeInteropServices.COMException e)
                            {
                                Global.TraceException(e);
                            }
                            SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = false;
                            ptParseFormula.end();
                            ptParseFormula.display(Global.DebugMessageLevel.MessageLevel_Low);
                            ptGetFormulaCells.display(Global.DebugMessageLevel.MessageLevel_Low);
                            ptParseFormulaEachCell.display(Global.DebugMessageLevel.MessageLevel_Low);
                            FormulaUtils.ptParseFormulaGetStrippedParm.display(Global.DebugMessageLevel.MessageLevel_Low);
                            ptAddQueryEachCell.display(Global.DebugMessageLevel.MessageLevel_Low);
                            CDAGetQuery.ptAddQueryBaseAddQuery.display(Global.DebugMessageLevel.MessageLevel_Low);
                            CDAGetQuery.ptAddQueryGetCube.display(Global.DebugMessageLevel.MessageLevel_Low);
                            CDAGetQuery.ptAddQueryGetHierarchies.display(Global.DebugMessageLevel.MessageLevel_Low);
                            CDAGetQuery.ptAddQueryGetIDs.display(Global.DebugMessageLevel.MessageLevel_Low);
                            CDAGetQuery.ptAddQueryGenerateTupleSignature.display(Global.DebugMessageLevel.MessageLevel_Low);
                            CDAGetQuery.ptAddQueryAddCDAGetToCubeQuery.display(Global.DebugMessageLevel.MessageLevel_Low);
                            CDAGetQuery.ptAddQueryCreateKey.display(Global.DebugMessageLevel.MessageLevel_Low);
                            PerfTimer ptExecute = new PerfTimer("+++ execute took {0} seconds.");
                            ptExecute.start();
                            try
                            {
                                //  Fetch the data in the Query object that has the CDA.
                                cdaCache.cdaQuery.execute();
                            }
                            catch (Exception e)
                            {
                                Global.TraceException(e);
                                ptExecute.end();
                                ptExecute.display(Global.DebugMessageLevel.MessageLevel_Low);
                                applicationExcel.ScreenUpdating = saveScreenUpdatingActive;
                                return;
                            }
                            ptExecute.end();
                            ptExecute.display(Global.DebugMessageLevel.MessageLevel_Low);
                        }
                    }
                }
            }
            applicationExcel.ScreenUpdating = saveScreenUpdatingActive;
        }
        //////////////////////////////////////////////////////////////////////
        private void SaveSupplemental(int row_ExcelORView, int column_ExcelORView, object userInfo)
        {
            SaveSupplemental();
        }

        public string SaveSupplemental()
        {
            using (var workbookWrapper = applicationExcel.eoa_ActiveWorkbook())
            {
                Excel.Workbook workbook = workbookWrapper.excelObject;
                if ((workbook == null))
                {
                    return string.Empty;
                }
                else
                {
                    BookController bc = this.controllerFromWorkbook(workbook);
                    // With no controller for the workbook there is nothing to save, so an empty
                    // message is returned.
                    if (bc == null)
                        return "";
                    string message = bc.SavePendingRecords(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_SuppAndItsDependencies);

                    using (var workSheetwrapper = workbook.eoa_ActiveSheet())
                    {
                        Excel.Worksheet ws = workSheetwrapper.excelObject;
                        // After saving, the menus and action state are rebuilt for the active cell
                        // so they reflect that nothing is pending.
                        OnSelectionChange(ws, applicationExcel.ActiveCell);
                    }

                    return message;
                }
            }
        }

        public static Excel.Shape getExcelShape(Excel.Worksheet ws, string name)
        {
            Excel.Shapes shapes = ws.Shapes;
            // A sheet without shapes returns null.
            if (shapes == null || shapes.Count <= 0)
                return null;

            int count = shapes.Count;
            for (int i = 1; i <= count; i++)
            {
                // Shapes are 1-based. The first shape whose name contains the given text
                // (case-sensitive) is returned, not only an exact match.
                Excel.Shape c = shapes.Item(i);
                if (c.Name.IndexOf(name) != -1)
                {
                    return c;
                }
            }
            return null;
        }
        public string Undo()
        {
            string result = "";

            bool va = (bool)applicationExcel.ScreenUpdating;
            if (va)
                applicationExcel.ScreenUpdating = false;
            try
            {
                //  Display the caller.
                AppMessageBox.Show(((((object)(applicationExcel.get_Caller(System.Reflection.Missing.Value))).GetType()).ToString()), _rmT.GetString("FMSMessageBoxCaptionProduct"));  //THIS MESSAGE IS NOT LOCALIZED <??>
                //  Put something in a worksheet cell so that the Undo can then be performed against something.
                using (var wrapper = applicationExcel.eoa_ActiveSheet())
                {
                    Excel.Worksheet sheet = wrapper.excelObject;
                    // The value 27 is written to A1 so Excel has an action to undo.
                    ExcelRangeHelper.setValue((Excel.Range)sheet.Cells[1, 1], 27);
                }
                //  Ask for a redo.  Only used until we know the caller so that we know what redo callback to use.
                //  This assumes that we are setting up for one use.  So this can only be done once until we get into Redo.
                applicationExcel.OnRepeat("Redo Add-in Test Command", Constants.FMSConstantRedoCallbackName);
            }
            catch (Exception e)
            {
                Global.TraceException(e);
            }
            finally
            {
                applicationExcel.ScreenUpdating = va;
            }
            return result;
        }
        public string Redo()
        {
            string returnValue;
            bool va = (bool)applicationExcel.ScreenUpdating;
            if (va)
                applicationExcel.ScreenUpdating = false;
            //  Status messages annotate the actual message dialog box.
            returnValue = "";
            try
            {
                //  Display the caller.
                AppMessageBox.Show(((((object)(this.applicationExcel.get_Caller(System.Reflection.Missing.Value))).GetType()).ToString()), _rmT.GetString("FMSMessageBoxCaptionProduct"));
            }   //  THIS MESSAGE IS NOT LOCALIZED <??>
            catch (Exception e)
            {
                Global.TraceException(e);
            }
            finally
            {
                applicationExcel.ScreenUpdating = va;
            }
            return (returnValue);
        }

        /// <summary>  
		/// Callback to handle Analytical Slicer selections 
		/// </summary>  
		/// <returns>blank on sucess ok to continue</returns>
		public string SlicerSelect()
        {
            //Let us find out what caller is asking for this callback
            object o = applicationExcel.get_Caller(System.Reflection.Missing.Value);
            Excel.Workbook workbook = applicationExcel.ActiveWorkbook;
            

            BookController bc = controllerFromWorkbook(workbook);
            // The workbook COM reference is released once the controller has been looked up, since
            // it is not used afterwards.
            Helper.ReleaseComObject("ApplicationController SlicerSelect - Excel.Workbook", workbook);


            if (bc == null)
                return "";
            bc.validateViewControllers();

            String name = o as string;
            if (name != null)
                Global.DebugMessage("ApplicationController::SlicerSelect(), caller is " + name + ".",
                    Global.DebugMessageLevel.MessageLevel_Medium);

            ViewController[] validviewcontrollers = bc.viewControllers;
            // Every table that has this slicer is updated, unlike TableSort, which stops at the
            // first match.
            foreach (ViewController vc in validviewcontrollers)
            {
                if (vc is TableController)
                {
                    //Ok we found a table controller,, now we just need to match 
                    //the slicer NAME with the CALLER NAME
                    if (((TableController)vc).hasSlicer(name))
                    {
                        try
                        {
                            // The slicer name is exempt from deletion only while slicerSelect
                            // runs. The finally block clears it even if the selection throws.
                            slicerNameToExemptFromDelete = name;
                            ((TableController)vc).slicerSelect(name);
                        }
                        finally
                        {
                            slicerNameToExemptFromDelete = null;
                        }
                    }
                }
            }

            return "";
        }
        /// <summary>  
		/// Callback to handle Analytical Slicer sorting
		/// </summary>  
		/// <returns>blank on sucess ok to continue</returns>
		public string TableSort()
        {
            //Let us find out what caller is asking for this callback
            string name = applicationExcel.get_Caller(System.Reflection.Missing.Value) as string;
            Excel.Workbook workbook = applicationExcel.ActiveWorkbook;
            BookController bc = controllerFromWorkbook(workbook);
            Helper.ReleaseComObject("ApplicationController SlicerSelect - Excel.Workbook", workbook);

            if ((bc == null) || (bc.book == null))
                return "";
            ViewController[] validviewcontrollers = bc.viewControllers;
            if ((validviewcontrollers == null) || (validviewcontrollers.Length == 0))
                return "";
            foreach (ViewController vc in validviewcontrollers)
            {
                if (vc is TableController)
                {
                    //Ok we found a table controller,, now we just to match 
                    //the slicer NAME with the CALLER NAME
                    if (((TableController)vc).hasSort(name))
                    {
                        ((TableController)vc).sortClick(true);
                        return "";
                    }
                }
            }
            return "";
        }
        //***************************Public Functions**********************************
        # region scale

        ////////////////////////////////////////////////////////////////////////////
        //Used to get the current value of the scale isVisuallyOn()
        public double TableScale(string tableName)
        {
            // 1 is the neutral multiplier, so a missing name, controller or table leaves values
            // unscaled.
            if ((tableName == null) || (tableName.Length <= 0) || (tableName.CompareTo("") == 0))
                return 1;

            BookController bc = getBookControllerFromCaller(true);
            if ((bc == null) || (bc.book == null))
                return 1;
            ViewController[] vc = bc.viewControllers;
            if ((vc == null) || (vc.Length == 0))
                return 1;
            foreach (ViewController view in vc)
            {
                if (view is TableController)
                {
                    // Table names are compared case-insensitively.
                    if (((Com.Sas.Ses.OfficeIntegration.View.FormElement)(view.view)).name.ToUpper().CompareTo(tableName.ToUpper()) == 0)
                        return ((Com.Sas.Ses.OfficeIntegration.View.Table)((TableController)view).view).scale;
                }
            }
            return 1;
        }

        ////////////////////////////////////////////////////////////////////////////
        //Used to get the current value of the scale isVisuallyOn()
        public double TableCreditNeg(string tableName)
        {
            if ((tableName == null) || (tableName.Length <= 0) || (tableName.CompareTo("") == 0))
                return 1;

            BookController bc = getBookControllerFromCaller(true);
            if ((bc == null) || (bc.book == null))
                return 1;
            ViewController[] vc = bc.viewControllers;
            if ((vc == null) || (vc.Length == 0))
                return 1;
            foreach (ViewController view in vc)
            {
                if (view is TableController)
                {
                    if (((Com.Sas.Ses.OfficeIntegration.View.FormElement)(view.view)).name.ToUpper().CompareTo(tableName.ToUpper()) == 0)
                        return ((Com.Sas.Ses.OfficeIntegration.View.Table)((TableController)view).view).flipCredits ? -1 : 1;
                }
            }
            return 1;
        }

        ////////////////////////////////////////////////////////////////////////////
        //Used to get the current value of the scale isVisuallyOn()
        public double TableDebitPos(string tableName)
        {
            if ((tableName == null) || (tableName.Length <= 0) || (tableName.CompareTo("") == 0))
                return 1;

            BookController bc = getBookControllerFromCaller(true);
            if ((bc == null) || (bc.book == null))
                return 1;
            ViewController[] vc = bc.viewControllers;
            if ((vc == null) || (vc.Length == 0))
                return 1;
            foreach (ViewController view in vc)
            {
                if (view is TableController)
                {
                    if (((Com.Sas.Ses.OfficeIntegration.View.FormElement)(view.view)).name.ToUpper().CompareTo(tableName.ToUpper()) == 0)
                        return ((Com.Sas.Ses.OfficeIntegration.View.Table)((TableController)view).view).flipDebits ? -1 : 1;
                }
            }
            return 1;
        }
        # endregion

        ///////////////////////////////////////////////////////////////////////
        public string GetNamedValue(string name)
        {
            return NamedValuesManager.getNamedValue(name, getBookControllerFromCaller(true));
        }			//end getNamedValue() method

        public void OnSheetBeforeRightClick(Excel.Worksheet Sh)
        {
            if ((Sh == null))
            {
                return;
            }
            if ((Sh == null))
            {
                return;
            }
            BookController bc = getActiveBookController();
            if (bc == null)
            {
                // With no active book controller, the cell right-click menu is reset to its plain
                // form.
                Office.CommandBar cb = ((applicationExcel.CommandBars)[Constants.FMSConstantExcelWorksheetCellMenu]);
                if ((cb != null))
                {
                    ResetFMRightMouseMenus(cb);
                }
            }
        }

        public void OnSelectionChange(Excel.Worksheet Sh, Excel.Range Target)
        {
            if (Sh == null)
            {
                return;
            }
            if ((Sh == null))
            {
                return;
            }
            // A null target becomes ExcelCoordinate.Invalid so the client state can still be
            // built.
            ExcelCoordinate cell = Target == null ? ExcelCoordinate.Invalid : new ExcelCoordinate(Target.Row, Target.Column);
            BookController bc = this.getActiveBookController();
            // now the state
            var state = StateProvider.createStateProvider(this.createClientState(cell));
            // The action menu and enabled states change only when a state provider was created.
            // The menu states below are always reset.
            if ((state != null))
            {
                this.BuildActionMenu(bc, state);
                this.updateEnabled(state, bc);
            }
            //The typical state changes for Tables/View and generic selection changes do not modify 
            //1) Data vs. Editable
            //2) Data vs. Pending
            //3) Online vs. Offline
            //That means we will not have to re-query the Server.  If we start updating on vetos or server events
            //then we will need to start doing that.
            MenuHelper.setMenuState(SAS.FM.Common.Addin.Menu.FileMenu);
            MenuHelper.setMenuState(SAS.FM.Common.Addin.Menu.ViewMenu);
            MenuHelper.setMenuState(SAS.FM.Common.Addin.Menu.EditMenu);
            MenuHelper.setMenuState(SAS.FM.Common.Addin.Menu.InsertMenu);
            MenuHelper.setMenuState(SAS.FM.Common.Addin.Menu.MembersMenu);
            MenuHelper.setMenuState(SAS.FM.Common.Addin.Menu.ToolsMenu);

        }//end OnSelectionChange() method

        ////////////////////////////////////////////////////////////////////////
        public void OnWorksheetActivate(Excel.Worksheet Sh)
        {
            // Only visible sheets are handled, and nothing happens while holdEnableUpdate is set.
            if (Sh.Visible == Excel.XlSheetVisibility.xlSheetVisible && !holdEnableUpdate)
            {
                OnSelectionChange(Sh, applicationExcel.ActiveCell);
                performRefreshIfNeeded();
            }
        }

        /// <summary>
        /// We moved the refresh here to be a last step before we display a worksheet.
        /// That is sufficient for the obvious case when the worksheet is already visible and then
        /// we refresh, and that refresh's changes are getting overwritten by the time the filter
        /// is also done and results in the worksheet being displayed again (and now refreshed again)
        /// and the user sees no changes.  We no longer have to worry about Chart because
        /// refresh itself will no longer refresh hidden things (including charts).  The other
        /// use-case was for syncronous filters where we want the final display to not have to
        /// perform a refresh (eg. this is a last minute, quick refresh that we can perform to
        /// make the final display be up-to-date).
        /// </summary>
        private void performRefreshIfNeeded()
        {
            try
            {
                BookController bc = getActiveBookController();
                if (bc == null || bc.book == null || bc.book.refreshManager == null)
                {
                    return;
                }
                //  Just refresh the book.  Skip the calculation.  The upcoming filters or unfilter
                //  will change the values again.
                bc.book.refreshManager.refreshNoRecalculation();
            }
            catch (Exception exc)
            {
                // A refresh failure is traced and swallowed so activating a worksheet still
                // completes.
                Global.TraceException(exc, "Failure on refresh if needed.");
            }
        }

        public void OnWindowActivate(Excel.Workbook wb)
        { }

        /// <summary>
        /// Go through each style in the workbook and build a StyleWrapper array out
        /// of them, each wrapper holding one name which will have a unique
        /// name and localized name (if the localized name is different).
        /// </summary>
        public static List<StyleWrapper> getExcelStyles(Excel.Workbook wb)
        {
            var wrappers = new List<StyleWrapper>();
            Excel.Styles styles = wb.Styles;
            for (int i = 0; i < styles.Count; i++)
            {
                // Excel's Styles collection is 1-based, hence i + 1.
                wrappers.Add(new StyleWrapper(styles[(i + 1)].Name, styles[(i + 1)].NameLocal));
            }
            return wrappers;
        }

        public static DavRequest getDAVInfo()
        {
            return new DavRequest(SAS.FM.Common.Addin.Server().ServerInformation);
        }

        /// <summary>
        /// Get the Style from the Excel Document based on the name of the Style and
        /// optionally a default style to use if that Style is not found.
        /// </summary>
        public static Excel.Style getExcelStyle(Excel.Workbook wb, string styleName, string defaultStyleName = null)
        {
            string[] d = null;
            if (defaultStyleName != null)
            {
                d = new string[] { defaultStyleName };
            }
            // A single name goes through the bulk lookup. An empty result yields null.
            var r = getExcelStyles(wb, new string[] { styleName }, d);
            if (r == null || r.Length == 0)
            {
                return null;
            }
            return r[0];
        }

        ///////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Bulk version of getExcelStyle to get more than one Style from the Excel
        /// document based on the names of the Styles and optionally the names of the
        /// default Styles to use if a Style is not found.  Returns null if an error
        /// occurred otherwise it returns an array of Styles that match the names of
        /// the input names with null stuffed into any entries that could not be
        /// found.  If the defaultStyleNames is specified, then the arrays must be
        /// the same syntax.
        /// </summary>
        public static Excel.Style[] getExcelStyles(Excel.Workbook wb, string[] styleNames, string[] defaultStyleNames = null)
        {
            if (styleNames == null || styleNames.Length == 0)
            {
                return null;
            }
            // The default-name array must be the same length as styleNames, because result i uses
            // default i. A mismatch returns null.
            if (defaultStyleNames != null && defaultStyleNames.Length != styleNames.Length)
            {
                return null;
            }
            Excel.Styles styles = wb.Styles;

            // Null and empty names are dropped and duplicates collapse to a single key. Each key
            // starts mapped to null, so a null value means "not found yet".
            var distinctNames = styleNames.Where((name) => !string.IsNullOrEmpty(name)).Distinct();
            var stylesDict = new Dictionary<string, Excel.Style>(distinctNames.Select((name) => name).ToDictionary((name) => name, (name) => (Excel.Style)null));

            Dictionary<string, Excel.Style> defaultStylesDict = null;
            if (defaultStyleNames != null)
            {
                var distinctDefaultStylesWithNames = defaultStyleNames.Where((name) => !string.IsNullOrEmpty(name)).ToList();
                if (distinctDefaultStylesWithNames.Count > 0)
                {
                    defaultStylesDict = new Dictionary<string, Excel.Style>(distinctDefaultStylesWithNames.Distinct().Select((name) => name).ToDictionary((name) => name, (name) => (Excel.Style)null));
                }
            }

            int count = 0, defaultCount = 0;
            // typically the names we need are in alphabetical order so we can save some
            // time perusing the whole set; so most of the time we won't cover all of it
            int stylesCount = styles.Count;
            for (int index = 0; index < stylesCount; index++)
            {
                var style = styles[(index + 1)];
                string name = style.Name, localName = null;

                Excel.Style existingStyle;
                // A style matches on its Name first and falls back to NameLocal. For example, a
                // request for a localized name still finds the style whose internal name differs.
                if (stylesDict.TryGetValue(name, out existingStyle))
                {
                    // Only the first matching style fills an entry, so count grows at most once
                    // per requested name.
                    if (existingStyle == null)
                    {
                        stylesDict[name] = style;
                        count++;
                    }
                }
                else
                {
                    localName = style.NameLocal;
                    if (stylesDict.TryGetValue(localName, out existingStyle) && existingStyle == null)
                    {
                        stylesDict[localName] = style;
                        count++;
                    }
                }

                // Once every requested name is found, the scan stops early. This check runs before
                // the default lookup for the current style.
                if (count == stylesDict.Count)
                {
                    // we've found all our styles; no need to look for more!
                    break;
                }
                if (defaultStylesDict != null && defaultCount != defaultStylesDict.Count)
                {
                    if (defaultStylesDict.TryGetValue(name, out existingStyle))
                    {
                        if (existingStyle == null)
                        {
                            defaultStylesDict[name] = style;
                            defaultCount++;
                        }
                    }
                    else
                    {
                        // NameLocal is read at most once per style and reused for both
                        // dictionaries.
                        if (localName == null)
                        {
                            localName = style.NameLocal;
                        }
                        if (defaultStylesDict.TryGetValue(localName, out existingStyle) && existingStyle == null)
                        {
                            defaultStylesDict[localName] = style;
                            defaultCount++;
                        }
                    }
                }
            }

            // Map the desired styles back to the search result
            var results = new Excel.Style[styleNames.Length];
            for (int i = 0; i < styleNames.Length; i++)
            {
                Excel.Style resultStyle;
                // A name that is not found falls back to its default style. If neither is found,
                // that entry stays null.
                if (styleNames[i] != null && stylesDict.TryGetValue(styleNames[i], out resultStyle) && resultStyle != null)
                {
                    results[i] = resultStyle;
                }
                else if (defaultStylesDict != null && defaultStyleNames[i] != null && defaultStylesDict.TryGetValue(defaultStyleNames[i], out resultStyle))
                {
                    results[i] = resultStyle;
                }
            }
            return results;
        }

        ///////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Get the Excel Style from the Workbook by name and then
        /// apply it to the range.  If it fails to
        /// locate the style, then return false;
        /// </summary>
        public static bool setExcelStyle(Excel.Workbook wb, string styleString, Excel.Range range)
        {
            //  Check for the style.
            if (getExcelStyle(wb, styleString, null) != null)
            {
                //  Current as of 4.2.  We have the style name.  So use it.
                range.Style = styleString;
                return true;
            }
            return false;
        }

        public static OfficeVersion getWorkbookVersion(Excel.Workbook wb)
        {
            string wbName = wb.Name;
            // The file extension decides first. Only a workbook with neither extension takes the
            // running Excel version.
            if (wbName.EndsWith(Constants.Excel2003_FileFormat))
            {
                return OfficeVersion.Excel11;
            }
            if (wbName.EndsWith(Constants.Excel2007_FileFormat) || wbName.EndsWith(Constants.Excel2007b_FileFormat))
            {
                return OfficeVersion.Excel12;
            }
            return OfficeEnvironment.Excel.Version;
        }

        /// <summary>
        /// Return the max rows in either 2003 or >2003 Excel
        /// </summary>
        public static int getWorkbookMaxRows(Excel.Workbook wb)
        {
            if (wb.Name.EndsWith(Constants.Excel2003_FileFormat) ||
                OfficeEnvironment.Excel.Version == OfficeVersion.Excel11)
            {
                // 65536 (2^16) rows applies to .xls workbooks or when running under Excel 2003.
                // Otherwise the limit is 1048576 (2^20).
                return 65536;
            }
            return 1048576;
        }

        /// <summary>
        /// Return the max columns in either 2003 or >2003 Excel
        /// </summary>
        public static int getWorkbookMaxColumns(Excel.Workbook wb)
        {
            if (wb.Name.EndsWith(Constants.Excel2003_FileFormat) ||
                OfficeEnvironment.Excel.Version == OfficeVersion.Excel11)
            {
                // 256 (2^8) columns for .xls or Excel 2003, otherwise 16384 (2^14).
                return 256;
            }
            return 16384;
        }

        /// <summary>
        /// Return the max name length in either 2003 or >2003 Excel.  Even though this is the same everywhere,
        /// this should remain a method in the rare case that Excel changes this.  Other Max methods were
        /// supporting things like "dynamic source functions" (prior to version 4.1) and that is no longer
        /// a requirement.
        /// </summary>
        public static int getWorkbookMaxNamedRangeLength(Excel.Workbook wb)
        {
            if (wb.Name.EndsWith(Constants.Excel2003_FileFormat) ||
              OfficeEnvironment.Excel.Version == OfficeVersion.Excel11)
            {
                // Both branches return 255, so the limit does not depend on the version.
                return 255;
            }
            return 255;
        }

        /// <summary>
        /// Return the Max filter function length.
        /// Dependency: behaviors care about the isExcel2003 method of
        /// determining if in Excel 2003 or not. See this method for
        /// the knowledge of what determines Excel 2003 for above behaviors.
        /// </summary>
        public static int getWorkbookMaxFormulaLength(Excel.Workbook wb)
        {
            if (wb.Name.EndsWith(Constants.Excel2003_FileFormat) || 
                OfficeEnvironment.Excel.Version == OfficeVersion.Excel11)
            {
                // 1024 characters for .xls or Excel 2003, otherwise 8192.
                return 1024;
            }
            return 8192;
        }
    }
}
