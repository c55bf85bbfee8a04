/*
 * Implements the supplemental-table saving side of the table controller and a set of table
 * commands run from the worksheet. For a supplemental table, it reads the non-allocated and totals
 * cell ranges back from the sheet. It warns when non-allocated values carry the wrong sign, then
 * hands the totals to the supplemental table model to stage them for saving. Actual server saves
 * and unsaved-record checks are delegated to the book controller. The command methods chart a
 * table through a hidden data-table view and pivot table, copy a table onto a new sheet with a
 * cloned query, open the forecast and OpRisk wizards, export the selection as CDA formulas or a
 * CDA table, and record selected cells' formatting into the table's format cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Resources;
using Microsoft.Office.Interop.Excel;

using SAS.Shared.MSOffice;
using SAS.FM.Common;

using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;

namespace PririTor
{
    public partial class TableController : ViewController, ITableController, CalculatedValueInterface, 
    CalculatedMemberHelperInterface, CalculatedMemberRenderInterface,
    CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, 
    ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
    {
        #region SupplementalSaverInterface

        /// <summary>
        /// Shows one warning when a top-down supplemental table holds a sheet value whose sign
        /// contradicts the sign kept in its non-allocated chunk model. Tables that are not
        /// top-down, or that have no registered controller, are left unchecked. Scanning stops at
        /// the first mismatch, so the message appears at most once per call.
        /// </summary>
        public void checkNonAllocatedAmounts(SupplementalTable supplementalTable)
        {
            if (supplementalTable.topDown == false)
            {
                return;
            }
            // Looks up the controller that owns the supplemental table, which need not be this
            // one. Its row and column give the sheet cell where the table starts.
            ViewController vc = getBookController().getController(supplementalTable);
            if (vc == null)
            {
                return;
            }
            TableController tc = (TableController)vc;
            int r0 = tc.row;
            int c0 = tc.column;

            Range range0;
            Range range1;
            Worksheet ws = tc.getWorksheet();
            Chunk nonAllocatedChunk = null;

            if (supplementalTable.topDown == true)
            {
                nonAllocatedChunk = supplementalTable.getExistingChunk(Chunk.ChunkType.NonAllocatedChunkResult);
                
                // Chunk rows and columns are counted from 1 inside the table, hence the -1.
                // Example: a table at sheet row 5 with chunk startRow 3 reads from sheet row 5 + 3
                // - 1 = 7.
                range0 = (Range)ws.Cells[r0 + nonAllocatedChunk.startRow - 1, c0 + nonAllocatedChunk.startColumn - 1];
                range1 = (Range)ws.Cells[r0 + nonAllocatedChunk.endRow - 1, c0 + nonAllocatedChunk.endColumn - 1];

                // A multi-cell range comes back as a 2-D array. Any other result is treated as the
                // single value of a one-cell chunk and wrapped into a 1x1 array below.
                object values0 = ExcelRangeHelper.getValue(ws.get_Range(range0, range1));

                object[,] valuesOA = null;
                if (values0 is object[,])
                {
                    valuesOA = (object[,])values0;
                }
                else
                {
                    // this should be a 1x1 chunk
                    valuesOA = new object[1, 1] { { values0 } };
                }

                bool someNonAllocatedValueInvalid = false;

                //--Iterate through the non-allocated chunk of the topDown table
                for (var r = valuesOA.GetLowerBound(0); r <= valuesOA.GetUpperBound(0) && someNonAllocatedValueInvalid == false; r++)
                {
                    // The sheet array's column c is matched to model column c - 1, while c == 0
                    // covers the 0-based 1x1 wrapper. Example: a sheet array starting at index 1
                    // maps c = 1 to model [0,0], and the wrapper maps c = 0 to [0,0] as well. Only
                    // row 0 of the model is read, so every sheet row in a column is checked
                    // against the same entry.
                    for (var c = valuesOA.GetLowerBound(1); c <= valuesOA.GetUpperBound(1) && someNonAllocatedValueInvalid == false; c++)
                    {
                        double[] nA = null;
                        if (c == 0)
                        {
                            // this should be a 1x1 chunk
                            nA = (double[])((object[,])nonAllocatedChunk.value)[0, 0];
                        }
                        else
                        {
                            nA = (double[])((object[,])nonAllocatedChunk.value)[0, c - 1];
                        }

                        // Columns with no model entry are not checked.
                        if (nA == null)
                        {
                            continue;
                        }

                        // Element 2 of the model entry is the sign reference. Only whether it is
                        // zero, negative or positive matters here.
                        double nonAllocatedSign = nA[2];
                        bool valid = true;

                        if (valuesOA[r, c] is double)
                        {
                            double d0 = (double)valuesOA[r, c];

                            // A zero reference demands an exact zero. Any nonzero cell, even a
                            // tiny one, sets the flag, and break leaves the inner loop while the
                            // outer loop condition stops the outer one.
                            if (nonAllocatedSign == 0d)
                            {
                                //--If the nonAllocated is 0, the value should also be zero
                                if (d0 != 0d)
                                {
                                    someNonAllocatedValueInvalid = true;
                                    break;
                                }

                                continue;
                            }
                            else if ((nonAllocatedSign < 0d && d0 > 0d) || (nonAllocatedSign > 0d && d0 < 0d))
                            {
                                valid = false;
                            }
                        }
                        else if (valuesOA[r, c] is decimal)
                        {
                            // Same rules as the double branch, applied to cells whose value
                            // arrives as decimal.
                            decimal d0 = (decimal)valuesOA[r, c];

                            if (nonAllocatedSign == 0d)
                            {
                                //--If the nonAllocated is 0, the value should also be zero
                                if (d0 != decimal.Zero)
                                {
                                    someNonAllocatedValueInvalid = true;
                                    break;
                                }

                                continue;
                            }
                            else if ((nonAllocatedSign < 0d && d0 > decimal.Zero) || (nonAllocatedSign > 0d && d0 < decimal.Zero))
                            {
                                valid = false;
                            }
                        }

                        if (valid == false)
                        {
                            someNonAllocatedValueInvalid = true;
                            break;
                        }
                    }
                }

                if (someNonAllocatedValueInvalid == true)
                {
                    // The warning text comes from the resource manager under the key shown. The
                    // method only warns and does not block the caller.
                    SAS.FM.Common.AppMessageBox.Show(_rmT.GetString("FMSSuppTableNonAllocLessThanZeroWarning"), null, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
            }
        }

        public void scrapeTotalsAndReplacementCMsToSave(SupplementalTable supplementalTable, bool forceSaveAll)
        {
            // Convenience overload that always keeps the writable check.
            scrapeTotalsAndReplacementCMsToSave(supplementalTable, forceSaveAll, false);
        }

        /// <summary>
        /// Reads the totals row from the sheet and passes it to the supplemental table model. The
        /// non-allocated sign check runs first, but its outcome does not stop the scrape.
        /// </summary>
        public void scrapeTotalsAndReplacementCMsToSave(SupplementalTable supplementalTable,
            bool forceSaveAll, bool bypassWritableCheck)
        {
            // With no chunks there is no totals chunk to locate, so nothing is staged.
            if (supplementalTable.chunks.isNullOrEmpty())
            {
                // Very unusual, name the excel table same as a supplemental table in the model
                return;
            }
            
            checkNonAllocatedAmounts(supplementalTable);
            ViewController vc = getBookController().getController(supplementalTable);
            if (vc == null)
            {
                return;
            }
            TableController tc = (TableController)vc;
            int r0 = tc.row;
            int c0 = tc.column;
            Worksheet ws = tc.getWorksheet();

            Range range0;
            Range range1;
            Chunk totalsChunk = null;

            totalsChunk = supplementalTable.getExistingChunk(Chunk.ChunkType.TotalChunkResult);

            // The extra + 1 reads one sheet row below the rows stored for the totals chunk.
            // Example: a table at row 10 with a totals chunk at startRow 4 reads sheet row 10 + 4
            // - 1 + 1 = 14.
            range0 = (Range)ws.Cells[r0 + totalsChunk.startRow - 1 + 1, c0 + totalsChunk.startColumn - 1];
            range1 = (Range)ws.Cells[r0 + totalsChunk.endRow - 1 + 1, c0 + totalsChunk.endColumn - 1];
            object totalValues = ExcelRangeHelper.getValue(ws.get_Range(range0, range1));

            //compare the totals row of the excel table
            //with the totals associated with measures in the CM

            object[,] totalValuesOA = null;
            // Same shape handling as the non-allocated read: a single-cell range becomes a 1x1
            // array, so the model always receives object[,].
            if (totalValues is object[,])
            {
                totalValuesOA = (object[,])totalValues;
            }
            else
            {
                // this should be a 1x1 chunk
                totalValuesOA = new object[1, 1] { { totalValues } };
            }

            // The model decides which totals and replacement CMs are pending. forceSaveAll and
            // bypassWritableCheck are passed through unchanged.
            supplementalTable.scrapeTotalsAndReplacementCMsToSave(totalValuesOA, forceSaveAll, bypassWritableCheck);
        }


        /// <summary>
        /// Save supplemental to server, this includes Total Row and Replacement CMs
        /// scrapeTotalsAndReplacementCMsToSave.
        /// </summary>
        /// <param name="forceSaveAll">true to save value even if it's actively edited.</param>
        /// <param name="bypassWritableCheck">true to bypass writableCheck</param>
        /// <returns>null if it is successfully saved.</returns>
        /// <exception cref="System.Exception">Thrown when failed.</exception>
        private string SaveSupplemental(bool forceSaveAll, bool bypassWritableCheck)
        {
            // Delegates to the book controller, restricted to the record group named by
            // WBM_SuppAndItsDependencies, and returns its result unchanged.
            return getBookController().SavePendingRecords(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_SuppAndItsDependencies, forceSaveAll, bypassWritableCheck);
        }

        /// <summary>
        /// Save supplemental to server, this includes Total Row and Replacement CMs
        /// scrapeTotalsAndReplacementCMsToSave.
        /// </summary>
        /// <returns>null if it is successfully saved.</returns>
        /// <exception cref="System.Exception">Thrown when failed.</exception>
        public string SaveSupplemental(bool forceSaveAll)
        {
            // The public overload always keeps the writable check.
            return SaveSupplemental(forceSaveAll, false);
        }

        /// <summary>
        /// Check for unsaved supplementals.
        /// </summary>
        /// <exception cref="SavingSupplementalException">Thrown when there are unsaved supplementals.</exception>
        public void checkForUnsavedSupplemental()
        {
            // Delegates to the book controller for the same record group used when saving.
            getBookController().checkForUnsavedPendingRecords(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_SuppAndItsDependencies);
        }
        #endregion
        
        #region ITableController
        /// <summary>
        /// Adds a 3-D column chart near the active cell, fed by a pivot table on a hidden sheet
        /// that is built over a data-table view of this table. Sheet, view and pivot table are
        /// reused when they already exist. Excel state is frozen during the work and thawed in the
        /// finally block. Any exception is swallowed, so a failed attempt may leave a partial chart
        /// setup.
        /// </summary>
        public void CreateChart(int row_View, int column_View, object userInfo)
        {
            BookController bc = getBookController();
            BookController.OriginalExcelSettings stateInfo = null;
            try
            {
                if(bc != null)
                {
                    stateInfo = bc.freeze();
                }

                // All three names derive from the view name, so repeated charting of the same
                // table finds the same hidden sheet, data-table view and pivot table.
                String dataTableViewName = view.name + Com.Sas.Ses.OfficeIntegration.View.Constants.ViewNameExtension_DataTable;
                String dataTableWorksheetName = dataTableViewName + Constants.WorksheetNameExtension_DataTable;
                String pivotTableName = view.name + Constants.PivotTableNameExtension_DataTable;

                Worksheet ws = getWorksheet();
                Workbook theWorkbook = bc.workbook;

                GenericHiddenWorkSheet ghws = new GenericHiddenWorkSheet(bc.workbook, dataTableWorksheetName);
                if (ghws.Exists == false)
                {
                    ghws.createSheet();
                }
                Worksheet ghwsWS = ghws.Worksheet;
                DataTable dataTable;

                // A data-table view is created only when no controller is registered under its
                // name. It starts at cell 1,1 of the hidden sheet with a 2x2 placeholder size.
                ViewController vc0 = bc.getController(dataTableViewName);
                if (vc0 == null)
                {
                    dataTable = new DataTable();
                    dataTable.sourceViewName = view.name;
                    dataTable.sheet = ghwsWS.Name;
                    dataTable.row = 1;
                    dataTable.column = 1;
                    dataTable.height = 2;
                    dataTable.width = 2;
                    dataTable.name = dataTableViewName;
                    view.book.addView(dataTable);
                }
                else
                {
                    dataTable = (DataTable)vc0.view;
                }

                Range rangeForPivot;
                // Looks up a workbook range by the data-table view's name. A missing name throws,
                // and the outer catch absorbs it.
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> appWrapper = theWorkbook.eoa_Application())
                {
                    //eh let it throw an exception if this isn't found
                    rangeForPivot = appWrapper.excelObject.get_Range(dataTable.name);
                }

                PivotTable pivotTable = null;
                try
                {
                    // PivotTables(name) throws when no such pivot table exists, so the catch block
                    // doubles as the creation path.
                    pivotTable = (PivotTable)ghwsWS.PivotTables(pivotTableName);
                }
                catch (Exception)
                {
                    //if we cannot grab the PT, it doesn't exist
                    PivotCache pivotCache = theWorkbook.PivotCaches().Create(XlPivotTableSourceType.xlDatabase, rangeForPivot);
                    PivotTables pivotTables = (PivotTables)ghwsWS.PivotTables();

                    // The pivot table goes below the data table, 10 rows plus the slicer count
                    // further down. Example: height 2 with two slicers places it at row 2 + 12 =
                    // 14. With no slicers getNumSlicers returns -1, giving row 2 + 9 = 11.
                    int offset = 10 + getNumSlicers();

                    pivotTable = pivotTables.Add(pivotCache, ghwsWS.Cells[dataTable.height + offset, 1], pivotTableName);
                }

                ChartObjects chartObjects = (ChartObjects)ws.ChartObjects();

                Range theActiveCell;
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> appWrapper = theWorkbook.eoa_Application())
                {
                    theActiveCell = appWrapper.excelObject.ActiveCell;
                }

                // The chart is 600 by 300 points, offset 20 points right and down from the active
                // cell.
                float f0 = Convert.ToSingle(theActiveCell.Left) + 20f;
                float f1 = Convert.ToSingle(theActiveCell.Top) + 20f;
                ChartObject chartObject = chartObjects.Add(f0, f1, 600d, 300d);
                Chart chart = chartObject.Chart;

                chart.SetSourceData(pivotTable.TableRange2);
                chart.ChartType = XlChartType.xl3DColumn;

                //--Refreshing the dataTable will run the pivot table
                if (dataTable.book != null)
                {
                    // Refresh is skipped when the data-table view is not attached to a book.
                    dataTable.viewNeedsRefresh(false, false, false, false);
                    dataTable.book.refresh();
                }

                // Reactivates the table's own sheet after the work on the hidden sheet.
                ws.Activate();
            }
            catch(Exception)
            {
                //just let this fail
            }
            finally
            {
                // Thaw runs only when freeze produced state, which needs a book controller.
                if (stateInfo != null)
                {
                    bc.thaw(stateInfo);
                }
            }
        }

        /// <summary>
        /// Returns the slicer hierarchy count of the table's query. It returns -1, not 0, when
        /// there is no view, the view is not a Table, there is no query or the query has no
        /// slicers, so callers that add the result must allow for -1.
        /// </summary>
        public int getNumSlicers()
        {
            if (view == null)
            {
                return -1;
            }
            if (!(view is Table))
            {
                return -1;
            }
            Query q = ((Table)view).getQuery();
            if (q == null)
            {
                return -1;
            }
            if (q.hasSlicers == false)
            {
                return -1;
            }
            return q.slicerQueryChunk.hierarchies.Length;
        }

        /// <summary>
        /// Fetches forecast prompt values for the table's cube from the server and builds the
        /// forecast wizard. The dialog is shown only when the wizard's constructor sets showDialog.
        /// All failures are traced and not rethrown.
        /// </summary>
        public void RunForecast(int row_View, int column_View, object userInfo, IApplicationController appControlIntf)
        {
            try
            {
                ServerProviderInterface server = getBookController().book.serverProvider;

                getForecastPromptValsXMLRequest request = new getForecastPromptValsXMLRequest();
                // the prompts of the table's model
                request.vcubeId = ((Table)view).getQuery().cube.Id;
                ForecastResponse response = server.getFMExcelService().getForecastPromptValsXML(request).forecastResponse;

                bool showDialog;
                DocumentManagerInterfaceProxy documentManager = new DocumentManagerInterfaceProxy();

                ForecastWizard wizard = new ForecastWizard((Table)view, response.promptValsXML, server, appControlIntf, out showDialog, documentManager, getBookController()._workbookName);

                if (showDialog)
                {
                    wizard.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.PRODUCTION);
            }
        }


        /// <summary>
        /// Copies the current table onto a freshly added worksheet. It deep-copies the query and
        /// the table, renames both from one new unique table name, places the table at cell 1,1
        /// with a 2x2 starting size and registers both with the book. Only OlapTable and
        /// SupplementalTable views are cloned; for other view types no table is added. Failures are
        /// traced, not rethrown.
        /// </summary>
        public void CopyTable(int row_View, int column_View, object userInfo)
        {
            try
            {
                string worksheetName;
                // The new sheet's name is captured inside the nested using blocks, before the
                // wrappers around the workbook, its sheet collection and the new sheet are
                // disposed.
                using (ExcelTypeWrapper<object> parentWrapper = this.getWorksheet().eoa_Parent())
                using (ExcelCollection<Worksheet> worksheetCollection = ((Workbook)parentWrapper.excelObject).eoa_Worksheets())
                using (ExcelTypeWrapper<Worksheet> copyworksheet = worksheetCollection.eoa_Add())
                {
                    worksheetName = copyworksheet.excelObject.Name;
                }

                Book tmpb = view.book;
                // One unique name serves as table id and name, and with the query suffix as query
                // name and id. This is how the copied table's queryId points to the copied query.
                String copyTableName = tmpb.getNextUniqueTableName();

                String newTableName = copyTableName;
                String newTableSheet = worksheetName;
                int newTableRow = 1;
                int newTableColumn = 1;
                int newTableHeight = 2;
                int newTableWidth = 2;
                String queryIdOfCopiedTable = copyTableName + Com.Sas.Ses.OfficeIntegration.View.Constants.Create_Table_QuerySuffix;
                String queryName = queryIdOfCopiedTable;

                // The deep copy keeps later edits away from the source query. The copy is then
                // bound to this book as its server and cube provider.
                Query copyQuery = ((Table)view).getQuery().deepCopyViaXML<Query>();
                copyQuery.name = queryName;
                copyQuery.serverProvider = tmpb.serverProvider;
                copyQuery.cubeProvider = tmpb;

                ArrayList queryList;
                // The queries array is rebuilt through a list to append the copy. A null or empty
                // array starts a new list.
                if ((tmpb.queries != null) && (tmpb.queries.Length > 0))
                {
                    queryList = new ArrayList(tmpb.queries);
                }
                else
                {
                    queryList = new ArrayList();
                }
                queryList.Add(copyQuery);

                tmpb.queries = (Query[])queryList.ToArray(typeof(Query));

                Table copiedTable = null;

                if (view is OlapTable)
                {
                    copiedTable = ((OlapTable)view).deepCopyViaXML<OlapTable>();
                }
                else if (view is SupplementalTable)
                {
                    copiedTable = ((SupplementalTable)view).deepCopyViaXML<SupplementalTable>();
                }

                if (copiedTable != null)
                {
                    copiedTable.id = copyTableName;
                    copiedTable.name = newTableName;
                    copiedTable.userName = newTableName;
                    copiedTable.clientName = newTableName;
                    copiedTable.sheet = newTableSheet;
                    copiedTable.row = newTableRow;
                    copiedTable.column = newTableColumn;
                    copiedTable.height = newTableHeight;
                    copiedTable.width = newTableWidth;
                    copiedTable.queryId = queryIdOfCopiedTable;
                    copiedTable.book = tmpb;
                    // Calculated values are cleared so the copy does not carry the source table's
                    // entries.
                    copiedTable.calculatedValues = null;
                }

                //save the table
                if (copiedTable != null)
                {
                    tmpb.addView(copiedTable);
                }

            }
            catch (Exception ex)
            {
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.PRODUCTION);
            }
        }

        public void RunOpRisk(int row_View, int column_View, object userInfo, IApplicationController appControlIntf)
        {
            // Saves Excel's cursor before the wizard so it can be restored afterwards.
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> appWrapper = getWorksheet().eoa_Application("RunOpRisk"))
            {
                XlMousePointer xlMousePtr = appWrapper.excelObject.Cursor;
            
                try
                {
                    bool showDialog;

                    // The wizard's constructor sets showDialog, and the dialog opens only when it
                    // is true.
                    OpRiskWizard wizard = new OpRiskWizard((Table)view, getBookController().book.serverProvider, appControlIntf, out showDialog);

                    if (showDialog)
                    {
                        wizard.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.PRODUCTION);
                }
                
                // Restores the saved cursor. This runs even when the wizard fails, because
                // exceptions are caught and traced above.
                appWrapper.excelObject.Cursor = xlMousePtr;
            }
        }

        /// <summary>
        /// Asks for a destination through the CopyAsCDA dialog and exports on OK. If the selection
        /// is exactly this table's full range, it creates a CDA table at the destination after
        /// checking the size. Otherwise it writes a CDA formula for each selected table cell at the
        /// same relative position from the destination. holdCDA stays true while exporting and is
        /// cleared before the book refresh.
        /// </summary>
        public void ExportToCDA(int row_View, int column_View, object userInfo)
        {
            CopyAsCDA newCDA = new CopyAsCDA();
            newCDA.ShowDialog();
            if (newCDA.DialogResult == DialogResult.OK)
            {
                Range selection;
                Range cdaLocation;
                BookController bookController;
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> appWrapper = this.getWorksheet().eoa_Application())
                {
                    selection = (Range)appWrapper.excelObject.Selection;
                    string tablePosition = newCDA.tablePosition;
                    try
                    {
                        // An invalid destination address throws COMException. The user is told,
                        // and the method returns before holdCDA is set.
                        cdaLocation = appWrapper.excelObject.get_Range(tablePosition);
                    }
                    catch (System.Runtime.InteropServices.COMException comEx)
                    {
                        Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(_rmT.GetString("FMSMessageCopyAsCDAFailed"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                        Global.TraceException(comEx, string.Empty, Global.DebugMessageLevel.PRODUCTION);
                        return;
                    }
                }

                bookController = this.getBookController();
                bookController.holdCDA = true;

                //--check for the situation where we have copied this same exact table from here to somewhere over below...
                //--or selected the same table to copy from to the current table's location
                //--which we do this by checking if the queries have the same name and the formats match exactly
                //--highly unlikely that this additional check fails but succeeds, but it is possible the reverse could happen
                bool exportSameTable = false;
                using (ExcelTypeWrapper<Worksheet> wMask = selection.eoa_Worksheet())
                {
                    Worksheet wks = wMask.excelObject;
                    // Requires one area on this sheet that matches the view's position and size.
                    // Example: a view at row 3, column 2, 10 high and 5 wide needs exactly B3
                    // spanning 10 rows by 5 columns.
                    if (selection.Areas.Count == 1 && wks == getWorksheet() && selection.Row == this.view.row && selection.Column == this.view.column && selection.Rows.Count == this.view.height && selection.Columns.Count == this.view.width)
                    {
                        exportSameTable = true;
                    }
                }

                if (exportSameTable == true)
                {
                    TableVerification tableVerifier = new CDATableVerification(cdaLocation.Row, cdaLocation.Column, ApplicationController.getWorkbookMaxRows(bookController.workbook), ApplicationController.getWorkbookMaxColumns(bookController.workbook));
                    Table tableToBeExported = (Table)this.view;
                    ArrayList badRowBreaks1 = new ArrayList();
                    // Row breaks are the first top-header chunk's width followed by a 1 for each
                    // further header row. Example: a top header 4 wide and 3 high gives [4, 1, 1].
                    foreach (Chunk c in tableToBeExported.chunks)
                    {
                        if (c.type == Chunk.ChunkType.GridHeaderTopChunk)
                        {
                            badRowBreaks1.Add(c.width);
                            for (int i = 2; i <= c.height; i++)
                            {
                                badRowBreaks1.Add(1);
                            }
                            break;
                        }
                    }

                    //--colheaders
                    ArrayList badColumnBreaks1 = new ArrayList();
                    // Column breaks mirror the row breaks, using the first left-header chunk's
                    // height followed by a 1 for each further header column.
                    foreach (Chunk c in tableToBeExported.chunks)
                    {
                        if (c.type == Chunk.ChunkType.GridHeaderLeftChunk)
                        {
                            badColumnBreaks1.Add(c.height);
                            for (int i = 2; i <= c.width; i++)
                            {
                                badColumnBreaks1.Add(1);
                            }
                            break;
                        }
                    }
                    // Here an absent or empty slicer set counts as 0, unlike getNumSlicers, which
                    // returns -1.
                    int numberOfSlicers = 0;
                    Query q = tableToBeExported.getQuery();
                    if (q != null &&
                        q.hasSlicers &&
                        q.slicerQueryChunk != null &&
                        q.slicerQueryChunk.hierarchies != null)
                    {
                        numberOfSlicers = q.slicerQueryChunk.hierarchies.Length;
                    }

                    String newMessage2 = "";
                    // The verifier was built from the destination cell and the workbook's maximum
                    // rows and columns. If the export would not fit, its message is shown and
                    // nothing is created.
                    if (tableVerifier.isSizeValid(numberOfSlicers, false, (int[])badRowBreaks1.ToArray(typeof(int)), (int[])badColumnBreaks1.ToArray(typeof(int)), out newMessage2) == false)
                    {
                        Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(newMessage2, null);
                    }
                    else
                    {
                        //create the CDA table using the somewhat new mechanisms...
                        using (ExcelTypeWrapper<Worksheet> wm0 = cdaLocation.eoa_Worksheet())
                        {
                            Worksheet cdaSheet = wm0.excelObject;
                            bookController.createCDATableFromTable((Table) this.view, cdaSheet, new ExcelCoordinate(cdaLocation.Row, cdaLocation.Column), null);
                        }
                    }
                }
                else
                {
                    // rowSelect collects the smallest column and colSelect the smallest row across
                    // all selected areas. Example: areas starting at C5 and B8 give rowSelect = 2
                    // and colSelect = 5.
                    int rowSelect = -1;
                    int colSelect = -1;

                    foreach (Range anArea in new ExcelRangeHelper(selection).Areas())
                    {
                        if (rowSelect == -1 || anArea.Column < rowSelect)
                        {
                            rowSelect = anArea.Column;
                        }
                        if (colSelect == -1 || anArea.Row < colSelect)
                        {
                            colSelect = anArea.Row;
                        }
                    }

                    // Each cell keeps its position relative to the selection's top-left corner.
                    // Example: a destination of E10 with the corner above gives colOffset 3 and
                    // rowOffset 5, so cell C5 is written to F10.
                    int colOffset = cdaLocation.Column - rowSelect;
                    int rowOffset = cdaLocation.Row - colSelect;

                    Dictionary<ExcelRangeWrapper, TableController> tc = getTableControllerByERWFromSelectedRange(0);//0->retrieve tables
                    foreach (ExcelRangeWrapper erw in tc.Keys)
                    {
                        ExcelCoordinate ecoord = erw.ecoord;

                        TableController tC = tc[erw];
                        String cdaString = ((Table)tC.view).getCDAString(ecoord.toViewCoordinate(tC), Com.Sas.Ses.OfficeIntegration.View.Constants.ApplyTableStylesSetting.NO);

                        // Cells for which the table returns no CDA string are skipped.
                        if (cdaString != null)
                        {
                            // Each formula is built as the prefix constant, then the CDA string,
                            // then a trailing newline.
                            String cdaString0 = Constants.FMSConstantExcelFormulaPrefix + cdaString + "\n";

                            // if the workbook does not have VBE enabled, successfully applying formula for a case
                            // which has a big cartesian crossing (like the new virtual cube) will generate a pop up,
                            // which is not desirable. The valuesId and measuresId have already been resolved.
                            // suppress the pop up.
                            Reflector.SuppressExceptionReporting = true;
                            try
                            {
                                ((Range)cdaLocation.Worksheet.Cells[ecoord.row + rowOffset, ecoord.column + colOffset]).setFormulaInvariantAsString(cdaString0);
                            }
                            finally
                            {
                                // The finally block resets the suppression flag even when the
                                // formula assignment throws.
                                Reflector.SuppressExceptionReporting = false;
                            }
                        }
                    }
                }

                // holdCDA is cleared before the refresh so the refresh runs with the hold off.
                bookController.holdCDA = false;
                bookController.book.refresh();
            }
        }

        /// <summary>
        /// For each selected cell (mode 2) that falls in a data chunk, reads the cell's Excel
        /// formatting against the style that cell would normally carry. The result is stored as the
        /// display setting of the FormatCell for that cell's full crossing. An existing FormatCell
        /// with an equal crossing is reused, otherwise a new one is appended.
        /// </summary>
        public void SaveModifications(int row_View, int column_View, object userInfo)
        {
            Dictionary<ExcelRangeWrapper, TableController> tc = getTableControllerByERWFromSelectedRange(2);
            foreach (ExcelRangeWrapper erw in tc.Keys)
            {
                ExcelCoordinate ecoord = erw.ecoord;
                Range r = erw.range;
                TableController tC = tc[erw];

                Table t = (Table)tC.view;
                Query q = t.getQuery();
                Cube c = q.cube;

                //--Figure out the table coordinate
                ViewCoordinate vcoord = ecoord.toViewCoordinate(tC);

                Chunk vc = t.getChunk(vcoord);

                if (vc is DataChunk)
                {
                    DataChunk dc = (DataChunk)vc;
                    DataChunkCoordinate dcoord = vcoord.toDataChunkCoordinate(dc);

                    String readableStyle = "";
                    // When the view is not read-only, the base style is chosen in this order:
                    // writable, protected, read-protected member, supplemented member, otherwise
                    // read-only. A read-only view uses styleData.
                    if (((Table)view).readOnly == false)
                    {
                        if (dc.attributeMap.isWritable(dcoord) == true)
                        {
                            readableStyle = t.styleEntryDataWriteable;
                        }
                        else if (dc.attributeMap.isProtected(dcoord) == true)
                        {
                            readableStyle = t.styleEntryDataProtectedMember;
                        }
                        else if (dc.attributeMap.isReadProtectedMember(dcoord) == true)
                        {
                            readableStyle = t.styleEntryDataReadProtectedMember;
                        }
                        else if (dc.attributeMap.isSupplementedMember(dcoord) == true)
                        {
                            readableStyle = t.styleEntryDataSupplementedMember;
                        }
                        else
                        {
                            readableStyle = t.styleEntryDataReadOnly;
                        }
                    }
                    else
                    {
                        readableStyle = t.styleData;
                    }
                    //--Is the current cell an error cell?
                    if (Double.IsNaN((double)((object[,])dc.value)[dcoord.row, dcoord.column]))
                    {
                        readableStyle = t.styleErrorCell;
                    }

                    // Formatting is read relative to the base style. A null result leaves the
                    // table's formats untouched.
                    LocationDisplaySetting currentEntry = DisplaySettingExcelMapper.getLocationDisplaySettingFromRange(r, readableStyle);
                    if (currentEntry != null)
                    {
                        //--get crossing for new formatting
                        TupleHM[] newCrossing = t.getReadCompleteCrossing(vcoord, false);

                        FormatCell newFormatCell = null;

                        //--retrieve the existing format cells
                        ArrayList currentFormatCells;
                        if (t.formats != null && t.formats.Length > 0)
                        {
                            currentFormatCells = new ArrayList(t.formats);

                            Crossing cAtThisViewCoord = new Crossing(newCrossing, q);

                            foreach (FormatCell fc in currentFormatCells)
                            {
                                // The first FormatCell with an equal crossing is reused rather
                                // than adding a second entry for the same cell.
                                if (fc.equals(cAtThisViewCoord, q))
                                {
                                    newFormatCell = fc;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            currentFormatCells = new ArrayList();
                        }

                        //--check if the current format cell has been initialized (if not, do it)
                        if (newFormatCell == null)
                        {
                            newFormatCell = new FormatCell(newCrossing, q);
                            currentFormatCells.Add(newFormatCell);
                        }

                        //--update the current format cell's display setting
                        newFormatCell.locationDisplaySetting = currentEntry;
                        // The formats array is reassigned from the list even when only an existing
                        // entry changed.
                        t.formats = (FormatCell[])currentFormatCells.ToArray(typeof(FormatCell));
                    }
                }
            }
        }
        #endregion ITableController
    }
}
