using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using Extensibility;
using System.Timers;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    /// <summary>
    /// This class implements the controller for the SES Table view.
    /// The controller handles user input and turns user input into
    /// calls to methods on the View being controlled, and calls on
    /// the Model.
    /// On the excel side, the Table corresponds to a rectangular
    /// block of cells on a worksheet.
    /// </summary>
    public partial class TableController : ViewController, ITableController
    {
        #region testing UnAssign

        /// <summary>
        /// This method is called by the Unassign context menu.
        /// </summary>
        /// <param name="row_View">Note that this value is always zero if the query is not an Hyperion query.</param>
        /// <param name="column_View">-1 means "don't care" -- use row_View as column.</param>
        /// <param name="userInfo"></param>
        public void Unassign(int row_View, int column_View, object userInfo)
        {
            // get the worksheet needed to work with the active cell
            Microsoft.Office.Interop.Excel.Worksheet worksheet = getWorksheet();

            double sum = 0;
            Microsoft.Office.Interop.Excel.Range activeCell;
            Microsoft.Office.Interop.Excel.Range selectedRange;
            // provides access to selectedRange through an enumerator. each "Area" is actually a range
            // [1-based indexing]
            using (var eoa = worksheet.eoa_Application())
            {
                Microsoft.Office.Interop.Excel.Application application = eoa.excelObject;
                activeCell = application.ActiveCell;

                selectedRange = application.Selection;
            }

            // the request must be a 2-d range
            if (!isSingleRowOrColumn(selectedRange))
            {
                AppMessageBox.Show(_rmT.GetString("FMSUnassign2D"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                return;
            }

            int aRow = activeCell.Row;
            int aCol = activeCell.Column;
            Worksheet aCellWorksheet = activeCell.Worksheet;

            // parallel ArrayLists with assignable cells from Selection
            ArrayList temp = new ArrayList();

            ArrayList exRows   = new System.Collections.ArrayList();
            ArrayList exCols   = new System.Collections.ArrayList();
            ArrayList exSheets = new System.Collections.ArrayList();

            BookController bookController = getBookController();
            TableController tableController = null;

            bookController.validateViewControllers();

            // Excel's Areas collection is 1-based, so area i + 1 is read for loop index i; a
            // multi-area selection is walked one rectangle at a time.
            for (int i = 0; i < selectedRange.Areas.Count; i++)
            {
                Microsoft.Office.Interop.Excel.Range area = selectedRange.Areas[i + 1];

                // get the range values
                int rowCountX = area.Rows.Count;
                int colCountX = area.Columns.Count;

                int startRow = area.Row;
                int startColumn = area.Column;
                Microsoft.Office.Interop.Excel.Worksheet worksheetX = area.Worksheet;

                for (int r = 1; r <= rowCountX; r++)
                {
                    for (int c = 1; c <= colCountX; c++)
                    {
                        int row = startRow + r - 1;
                        int column = startColumn + c - 1;
                        ExcelCoordinate excelCoord = new ExcelCoordinate(row, column);

                        // A cell that falls in two overlapping areas is seen twice; the parallel
                        // exRows/exCols/exSheets lists stop it from being counted into the sum or
                        // written back a second time.
                        bool excluded = false;
                        for (int xx = 0; xx < exRows.Count; xx++)
                        {
                            if ((int)exRows[xx] == row && (int)exCols[xx] == column &&
                                (Microsoft.Office.Interop.Excel.Worksheet)exSheets[xx] == worksheetX)
                            {
                                excluded = true;
                                break;
                            }
                        }

                        if (!excluded)
                        {
                            ViewController viewController = bookController.getController(excelCoord, worksheetX, false);
                            if ((viewController != null) && (viewController is TableController))
                            {
                                // The first table found under the selection becomes the only table
                                // the operation works on; cells belonging to any other table are
                                // skipped.
                                if (tableController == null)
                                    tableController = (TableController)viewController;
                                if (tableController == (TableController)viewController)
                                {
                                    Com.Sas.Ses.OfficeIntegration.View.Table myTable = (Com.Sas.Ses.OfficeIntegration.View.Table)viewController.view;
                                    ViewCoordinate vCoord = excelCoord.toViewCoordinate(viewController);
                                    Chunk chunk = myTable.getChunk(vCoord);
                                    if ((chunk != null) && (chunk.type == ChunkType.Data))
                                    {
                                        if (myTable.isCellSpreadable(vCoord))
                                        {
                                            double myValue = myTable.getQueryResultValue(vCoord);
                                            // an empty cell (NaN in the query's result) counts as Excel's empty cell: zero
                                            if (double.IsNaN(myValue))
                                                myValue = 0;
                                            // Zero cells are dropped because clearing them changes
                                            // nothing, but the active cell is always kept since it
                                            // is where the total is written.
                                            if (myValue != 0 || 
                                                ((row == aRow) && (column == aCol) && (worksheetX == aCellWorksheet)))
                                            {
                                                Microsoft.Office.Interop.Excel.Range area0 = (Microsoft.Office.Interop.Excel.Range)area[r, c];
                                                temp.Add(area0);
                                                exRows.Add(row);
                                                exCols.Add(column);
                                                exSheets.Add(worksheetX);

                                                Com.Sas.Ses.OfficeIntegration.Model.Query.balanceType cell_balance_type = myTable.getCrossingBalanceType(vCoord);

                                                // The summed value is the display form after balance
                                                // type and statistical adjustment, so the total
                                                // written to the active cell matches what the user
                                                // sees rather than the raw query value.
                                                myValue = myTable.getValueForDisplay(myValue, cell_balance_type, myTable.isStatisticalBalance(vCoord));
                                                sum += myValue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // release any remaining excel objects in the current xl pass
            Helper.ReleaseComObject("Unassign - Excel.Worksheet", aCellWorksheet);

            // With one cell or none there is nothing to move, since the single kept cell would
            // just receive its own value; at least two spreadable cells are required.
            if (temp.Count <= 1)
            {
                AppMessageBox.Show(_rmT.GetString("FMSUnassignNoSource"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                return;
            }

            int count = temp.Count;


            // If no table was found, temp is empty and the method has already returned above, so
            // originatingTable is set whenever the code below runs.
            Com.Sas.Ses.OfficeIntegration.View.Table originatingTable = null;
            if (tableController != null)
                originatingTable = (Com.Sas.Ses.OfficeIntegration.View.Table)tableController.view;

            DataChunk chunkX = originatingTable.getDataChunk();
            bool wasError = false;
            // doingSpread stays true for the whole write loop and is cleared in the outer finally,
            // so every exit path, including early returns, resets it.
            originatingTable.doingSpread = true;

            UnassignWriteBackResponseHandler wbrh = new UnassignWriteBackResponseHandler();

            try
            {
                // All writes share one transaction opened here and closed in the outer finally,
                // with wasError telling endTransaction whether to treat the batch as failed.
                originatingTable.book.beginTransaction(originatingTable, originatingTable);

                for (int i = 0; i < count; ++i)
                {
                    // call write back on each of the selected cells
                    try
                    {
                        if (originatingTable != null)
                        {
                            // The writeability check is bypassed just for this write and restored
                            // in the inner finally, so an exception or early return never leaves
                            // it switched off.
                            originatingTable.getQuery().skipMemberWriteabilityCheckOnIsWriteable = true;
                            Microsoft.Office.Interop.Excel.Range area1 = (Microsoft.Office.Interop.Excel.Range)temp[i];

                            // Every kept cell except the active one is written as 0 and the active
                            // cell gets the total; for example cells of 10, 20 and 0 (active) end
                            // as 0, 0 and 30.
                            object valueX = null;

                            // unassign request - should only be called for leaves!
                            if ((area1.Row == activeCell.Row) && (area1.Column == activeCell.Column) && (area1.Worksheet == activeCell.Worksheet))
                                valueX = sum; // Note that the sum of one value is that value 
                            else
                                valueX = (double)0;

                            ExcelCoordinate excelCoord = new ExcelCoordinate(area1.Row, area1.Column);
                            Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate myCoord = excelCoord.toViewCoordinate(originatingTable);
                            DataChunkCoordinate dChunkCoord = myCoord.toDataChunkCoordinate(chunkX);

                            Crossing crossing = new Crossing(originatingTable.getQueriedCrossing(myCoord, false), originatingTable.getQuery());
                            QueryWriteBack writebackData = new QueryWriteBack(originatingTable.book, wbrh, originatingTable,
                                                                              dChunkCoord, originatingTable.getQuery().cubeCode, crossing, valueX);

                            originatingTable.book.write(originatingTable, wbrh, writebackData);  // don't close the transaction here

                            // The first preprocessing failure stops the loop; returning from
                            // inside the try still runs both finally blocks, so the transaction
                            // ends with wasError set.
                            if (wbrh.atLeastOnePreprocessingFailure())
                            {
                                wasError = true;
                                return;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Global.TraceException(exc, string.Empty);
                        wasError = true;
                        return;
                    }
                    finally
                    {
                        // reset this value
                        originatingTable.getQuery().skipMemberWriteabilityCheckOnIsWriteable = false;
                    }
                }
            }
            finally // end transaction regardless
            {
                // The transaction is ended and doingSpread cleared before the timer thread is
                // notified, so the notification happens outside the transaction.
                originatingTable.book.endTransaction(originatingTable, wbrh, wasError);
                originatingTable.doingSpread = false;
                // notify outside of critical section
                bookController.writebackTimerInterface.notifyTimerThread(bookController);
            }
        }

        #endregion testing UnAssign


        #region testing allocation weighting

        /// <summary>
        /// This method is called by reallocation weighting...
        /// </summary>
        /// <param name="row_View">Note that this value is always zero if the query is not an Hyperion query.</param>
        /// <param name="column_View">-1 means "don't care" -- use row_View as column.</param>
        /// <param name="userinfo"></param>
        public void AllocationWeighting(int row_View, int column_View, object userinfo)
        {
            Table myTable = (Table)this.view;

            try
            {
                BookController bookController = getBookController();
                bool modeCreate = false;
                // Any missing link in the controller, user or budget chain leaves modeCreate false
                // instead of throwing.
                if ((bookController != null) && (bookController.user != null) && (bookController.user.budget != null))
                {
                    modeCreate = bookController.user.budget.isModeCreate();
                }

                AllocationWeights aw = new AllocationWeights(myTable, modeCreate);
                aw.processRequest();
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "Exception thrown during allocation weighting dialog.");
            }
        }

        #region allocation

        /// <summary>
        /// Writes back each roll-up cell's current value so the server reallocates it; only nonzero
        /// data cells whose writeability is RollUpAllowed are sent. A null or empty list does
        /// nothing.
        /// </summary>
        private void processReallocationVcoords(WriteBackResponseHandler wbrh, List<ViewCoordinate> vList)
        {
            if (vList == null || vList.Count <= 0)
                return;

            BookController bookController = getBookController();
            if (bookController == null)
                return;

            // push anyway regardless, because we couldn't have gotten here if we wouldn't be able to submit...
            bookController.iApplicationController.pushPendingRecordsForCurrentBookController();

            Com.Sas.Ses.OfficeIntegration.View.Table myTable = (Com.Sas.Ses.OfficeIntegration.View.Table)this.view;

            int requestCounter = 0;
            WriteBackTransactionCookie tCookie = null;

            foreach (ViewCoordinate vCoord in vList)
            {
                Chunk chunk = myTable.getChunk(vCoord);

                // chunk is not checked for null, so every coordinate in vList must lie inside a
                // chunk of this table.
                if (chunk.type == ChunkType.Data)
                {
                    DataChunk dataChunk = (DataChunk)chunk;

                    DataChunkCoordinate dcCoord = vCoord.toDataChunkCoordinate(dataChunk);

                    // Coordinates outside the data chunk, or roll-ups flagged as not writable, are
                    // skipped before the value array is indexed.
                    if (dcCoord.isValid() && !dataChunk.attributeMap.isWritableRollUpNotWritable(dcCoord))
                    {
                        object value = ((object[,])dataChunk.value)[dcCoord.row, dcCoord.column];
                        // Only numeric cells take part; a non-double value such as text or an
                        // empty cell is passed over.
                        if (value is double)
                        {
                            double dvalue = (double)value;
                            if (dvalue != 0.0 && myTable.getCellWriteability(vCoord) == Constants.MemberWriteability.RollUpAllowed)
                            {
                                // The transaction is opened lazily on the first qualifying cell,
                                // so a list with no qualifying cells never opens or ends a
                                // transaction.
                                if (tCookie == null)
                                {
                                    tCookie = myTable.book.beginTransaction(myTable, myTable);  // don't close the transaction here
                                }

                                requestCounter++;

                                Crossing crossing = new Crossing(myTable.getQueriedCrossing(vCoord, false), myTable.getQuery());
                                QueryWriteBack writebackData = new QueryWriteBack(myTable.book, wbrh, myTable,
                                                                                  dcCoord, myTable.getQuery().cubeCode, crossing, value);

                                myTable.book.write(myTable, wbrh, writebackData);  // don't close the transaction here
                            }
                        }
                    }
                }
            }

            // endTransaction and the timer notification run only if a transaction was opened; no
            // try/finally guards this, so an exception from write leaves the transaction open.
            if (tCookie != null)
            {
                Global.DebugMessage("Reallocation request for " + requestCounter + " cells out of a possible " + vList.Count + " cells.", Global.DebugMessageLevel.TerseErrorMessages);

                myTable.book.endTransaction(myTable, wbrh);  // close the transaction here
                bookController.writebackTimerInterface.notifyTimerThread(bookController);
            }
        }


        /// <summary>
        /// This method is called by the reallocate context menu.
        /// This is a copy of UnDoCustomWriteBack with Reallocate logic calling into the ODCS ReallocateTable service
        /// REQUIRES CONTEXT OF TABLE -> need to gather search constraints for the query
        /// </summary>
        /// <param name="row_View">Note that this value is always zero if the query is not an Hyperion query.</param>
        /// <param name="column_View">A value of -1 means "don't care" -- use row as the column.</param>
        /// <param name="userinfo"></param>
        public void Reallocate(int row_View, int column_View, object userinfo)
        {
            List<ViewCoordinate>vCoords = null;

            TableController.ReallocateWriteBackResponseHandler wbrh;
            // When called with a response handler as userinfo, only the one given coordinate is
            // reallocated under that handler; otherwise the current selection is used with a new
            // handler.
            if (userinfo != null && userinfo is WriteBackResponseHandler)
            {
                // The check tests for WriteBackResponseHandler but the cast is to
                // ReallocateWriteBackResponseHandler, so the cast throws for any other handler
                // subtype.
                wbrh = (ReallocateWriteBackResponseHandler)userinfo;
                vCoords = new List<ViewCoordinate>(new ViewCoordinate[] { new ViewCoordinate(row_View,column_View) });
            }
            else
            {
                wbrh = new TableController.ReallocateWriteBackResponseHandler();
                vCoords = getSelectedCellCoords();
            }

            processReallocationVcoords(wbrh, vCoords);
        }

        /// <summary>
        /// This method is called by the RealLocateTable context menu
        /// It makes a single server call to reallocate a table
        /// and refresh the table and display the failure cells.
        /// 
        /// For OEM composer - the goal is to make a single call to ODCS
        /// A key assumption is that the Table will NEVER contain multiple writeable cubes
        /// otherwise how do you respect the write back context? and association with allocation weights
        /// therefore - dimensions enumeration and total dimension count essentially identifies the cube
        /// for which reallocation should take place - this differentiator is absent from the compose call
        /// were we are reallocating the complete spaced set of selected cells. This diff/delta calls for extracting
        /// the target cube for reallocation
        /// </summary>      
        public void ReallocateTable(int row_View, int column_View, object userinfo)
        {
            // make sure the coordinate lies in a chunk of the table
            Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vCoord = new ViewCoordinate(row_View, column_View);
            Com.Sas.Ses.OfficeIntegration.View.Table srcTable = this.view as Com.Sas.Ses.OfficeIntegration.View.Table;
            if (srcTable == null)
                return;
            // Nothing happens unless the clicked coordinate lies in a chunk of this table; the
            // coordinate itself is not used any further.
            if (srcTable.getChunk(vCoord) == null)
                return;
            // Passing null userinfo marks an interactive call, which later allows the failure
            // dialog and navigation to the failed cell.
            ReallocateTable(null);
        }

        internal void ReallocateTable(object userinfo)
        {
            Com.Sas.Ses.OfficeIntegration.View.Table originatingTable = (Com.Sas.Ses.OfficeIntegration.View.Table)this.view;
            Com.Sas.Ses.OfficeIntegration.View.Book book = originatingTable.book;
            Com.Sas.Ses.OfficeIntegration.Model.ServerProviderInterface spi = book.serverProvider;
            if (spi == null)
                return;

            BookController bookController = getBookController();
            if (bookController == null)
                return;

            // push anyway regardless, because we couldn't have gotten here if we wouldn't be able to submit...
            bookController.iApplicationController.pushPendingRecordsForCurrentBookController();

            System.Diagnostics.Stopwatch totalSW = new System.Diagnostics.Stopwatch();
            try
            {
                totalSW.Start();
                Global.DebugMessage("Reallocate table has been called.", Global.DebugMessageLevel.TerseErrorMessages);

                //  get the cube and the source fact set from the cell
                Cube cube = originatingTable.getQuery().cube;

                List<string> tablesForAttributeInteraction = new List<string>();
                tablesForAttributeInteraction.Add(originatingTable.name);
                // Data protection tokens must be in place on the server before the request, since
                // the request carries the table's protection query.
                if (!book.setDataProtectionInfoInMidtierIfNeeded(tablesForAttributeInteraction))
                    throw new Exception("Software failure when attempting to set tokens in the server.");

                // Reconcile rules decide both the reconcileOn flag and how server result codes are
                // mapped to write-back return values.
                bool fireFormulaEvents = (originatingTable.reconcileRulesInfo != null && originatingTable.reconcileRulesInfo.enabled);

                // get the write back context
                string count = string.Empty;
                int tokenId = -1;
                int formTargetDimensionId = -1;
                int formTargetMemberId = -1;
                // Defaults of -1 and an empty array are what the request carries when the table
                // has no write-back context.
                int[] excludedMemberIds = new int[0];

                WriteBackContext writeBackContext = originatingTable.getWriteBackContext();
                if (writeBackContext != null)
                {
                    tokenId = writeBackContext.getEntityTokenId();
                    formTargetDimensionId = writeBackContext.getTargetDimensionId();
                    formTargetMemberId = writeBackContext.getTargetMemberId();
                    count = writeBackContext.getAppTypeStr();
                    string excludedMembersKeys = writeBackContext.getExcludedMembers();
                    if (!string.IsNullOrEmpty(excludedMembersKeys))
                        excludedMemberIds = CommonUtils.uncompressStringToIntArray(excludedMembersKeys);
                }

                // The crossing at data cell 0,0 is used only to learn which dimensions, and in
                // which order, the table spans.
                DataChunkCoordinate dcCoord = new DataChunkCoordinate(0, 0); /* use 0,0 for the crossing computation */
                TupleHM[] cTuples = originatingTable.getQuery().getCrossing(dcCoord.toQueryCoordinate(originatingTable), Constants.CrossingQueryMode.FlagWriteable);

                int formSetId = -1;
                int writebackCurrencyId = -1;

                TargetProviderInterface tpi = spi.getTPI();
                if (tpi != null)
                {
                    formSetId = tpi.getFormSetId();
                    TupleHM[] wbCrossing = originatingTable.getQuery().getCrossing(dcCoord.toQueryCoordinate(originatingTable), Constants.CrossingQueryMode.WritableCheck);
                    writebackCurrencyId = tpi.getWritebackCurrency(wbCrossing);
                }

                // dimension enumeration field
                int[] dimensionEnumeration = new int[cTuples.Length];
                int[] readMemberIds = new int[cTuples.Length];
                
                // dimensionEnumeration and readMemberIds stay index-aligned: position i in both
                // refers to the same crossing tuple.
                int index = 0;
                foreach (TupleHM crossingTupleJ in cTuples)
                {
                    dimensionEnumeration[index] = crossingTupleJ.hierarchy.dimensionDTO.ID;
                    readMemberIds[index] = crossingTupleJ.member.Id;
                    index++;
                }

                int[] requestDimensions = WriteBackDataAllocation.resolveReadMembers(originatingTable.getDimensionsOffTheTable(dimensionEnumeration),
                    dimensionEnumeration.ToList(), readMemberIds.ToList());

                // BACK END NOTIFICATION IF SENDING MULTIPLE CELLS ON A TABLE WHEN YOU ARE LET GO/DONT KNOW THE CUBES
                //for any given table there can be more than one writeable cube
                //between these 2 calls we are simply guessing that you want to allocate the target from the first...
                TableReallocationRequest pTableReallocationRequest = new TableReallocationRequest();
                pTableReallocationRequest.appId = count;
                pTableReallocationRequest.applyVisibilityRules = originatingTable.applyNonTableVisibilityRules;
                pTableReallocationRequest.calculatedFmObjectId = Com.Sas.Ses.OfficeIntegration.View.Table.getCalculatedFmObjectId(formSetId);
                // handle dimension ordering, so they are explicit
                pTableReallocationRequest.dimensionIds = dimensionEnumeration;
                pTableReallocationRequest.dataProtectionQuery = originatingTable.getProtectionInformation().convertToDPQ();
                pTableReallocationRequest.excludedMemberIds = excludedMemberIds; // 1-based ids
                pTableReallocationRequest.factSetId = cube.writeableFactSetID;  // work around that formula evaluation is not reading from factset 0
                pTableReallocationRequest.formTargetDimensionId = formTargetDimensionId;
                pTableReallocationRequest.formTargetMemberId = formTargetMemberId;
                pTableReallocationRequest.formulaFactSetId = cube.writeableFactSetID;  // work around that formula evaluation is not reading from factset 0
                // The server is allowed at most one error in this request.
                pTableReallocationRequest.maxErrorAllowed = 1;  // this should be user configurable per DQS
                pTableReallocationRequest.readMemberIds = requestDimensions;// -1 so that the server can resolve exactly which reads are needed
                pTableReallocationRequest.reconcileOn = fireFormulaEvents;
                // report name
                pTableReallocationRequest.tableId = originatingTable.name;
                pTableReallocationRequest.targetCurrencyMemberId = writebackCurrencyId;
                pTableReallocationRequest.token = tokenId;
                // Weights default to none with cube id -1 and are replaced below only when the
                // table supplies automated allocation weights for these dimensions.
                pTableReallocationRequest.weights = new int[0];  //assume insufficient context at this point
                pTableReallocationRequest.weightVCubeId = -1;    //assume insufficient context at this point

                // If Table supports Allocation weighting
                int wCubeId = -1;
                int[] manualWeights;
                if (originatingTable.getAutomatedAllocationWeights(dimensionEnumeration, out wCubeId, out manualWeights))
                {
                    pTableReallocationRequest.weights = manualWeights;
                    pTableReallocationRequest.weightVCubeId = wCubeId;
                }

                TableReallocationResult reallocateTableResult = null;

                // progressBarWrapper is checked for null only in the finally block; StartAndShow
                // on a null wrapper throws, is traced and ends the operation.
                ProgressBarWrapperIterface progressBarWrapper = spi.getProgressBarWrapper();
                try
                {
                    string title = _rmT.GetString("ReallocateTableProgressTitle");
                    string message = _rmT.GetString("GenericProgressMessage");

                    progressBarWrapper.StartAndShow(5, ProgressBarStyle.Marquee, 0, title, message);

                    reallocateTableRequest pReallocateTableRequest = new reallocateTableRequest();
                    pReallocateTableRequest.request = pTableReallocationRequest;
                    reallocateTableResult = spi.getFMExcelService().reallocateTable(pReallocateTableRequest).tableReallocationResult;
                }
                catch (Exception exc)
                {
                    Global.TraceException(exc, "Software failure during reallocate table server call.");
                    return;
                }
                finally
                {
                    if (progressBarWrapper != null)
                    {
                        progressBarWrapper.StopAndClose();
                    }
                }

                if (reallocateTableResult != null)
                {
                    // is this an Reallocate selection, with a WriteBackResponseHandler
                    // that needs hints as to the the write back results
                    Dictionary<CommonUtils.WriteBackReturn, int> writeBackFailureCounts = null;
                    // A caller may pass its own dictionary to collect result counts; any other or
                    // null userinfo gets a local one that is discarded.
                    if (userinfo != null && userinfo is Dictionary<CommonUtils.WriteBackReturn, int>)
                        writeBackFailureCounts = (Dictionary<CommonUtils.WriteBackReturn, int>)userinfo;
                    else
                        writeBackFailureCounts = new Dictionary<CommonUtils.WriteBackReturn, int>();

                    // Success is recorded as a single eSuccess entry; Add throws if the caller's
                    // dictionary already holds eSuccess.
                    if (!reallocateTableResult.hasError) // number of failure cells is (numTotalCells - numSuccessCells)
                    {
                        if (writeBackFailureCounts != null)
                            writeBackFailureCounts.Add(Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn.eSuccess, 1);
                    }
                    else
                    {
                        // severity becomes the first non-success code in result order, not the
                        // most serious one; it stays eSuccess only if every result is a success.
                        CommonUtils.WriteBackReturn severity = CommonUtils.WriteBackReturn.eSuccess;
                        foreach (int resultCodeJ in reallocateTableResult.results)
                        {
                            Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn mcrj =
                                ODCSDataProvider.getErrorCode(resultCodeJ, fireFormulaEvents);

                            if (!writeBackFailureCounts.ContainsKey(mcrj))
                                writeBackFailureCounts.Add(mcrj, 0);

                            writeBackFailureCounts[mcrj]++;
                            if (severity == CommonUtils.WriteBackReturn.eSuccess && mcrj != CommonUtils.WriteBackReturn.eSuccess)
                                severity = mcrj;
                        }

                        string failureString = Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.getWriteBackFailureString(severity);
                        // The extra line is added only when the reported severity occurred more
                        // than once, e.g. three results of the same code add a line for 3.
                        if (writeBackFailureCounts[severity] > 1)
                        {
                            failureString += "\n" + Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.getMoreThanOneFailureString(writeBackFailureCounts[severity]);
                        }

                        Global.DebugMessage(failureString, Global.DebugMessageLevel.NoErrorMessages);

                        // Only an interactive call, with null userinfo, offers the dialog and
                        // navigation; callers passing a dictionary just receive the counts.
                        if (userinfo == null)
                        {
                            bool navigateToFailedCell = false;

                            // Navigation is offered only when the server returned both failure
                            // dimensions and their compressed members; otherwise no dialog is
                            // shown here.
                            if ((reallocateTableResult.failureDimensionIds != null && reallocateTableResult.failureDimensionIds.Length != 0) &&
                                (reallocateTableResult.compressedFailureMemberIds != null && reallocateTableResult.compressedFailureMemberIds.Length != 0))
                            {
                                if (WriteBackResponseHandler.displayTwoButtonMessage(failureString))
                                    navigateToFailedCell = true;
                            }

                            if (navigateToFailedCell)
                            {
                                // build up write back results array for this origin, dimension enumeration, and list of uncompressed members NOTE!!!!!"
                                Dictionary<int, List<int>> leafWritebackResults = new Dictionary<int, List<int>>();
                                List<int> leafTarget = new List<int>(reallocateTableResult.failureDimensionIds.Length);
                                int dimOriginCounter = 0;
                                // failureDimensionIds and compressedFailureMemberIds are parallel
                                // arrays; each dimension's list is decompressed and its first
                                // member chosen, so the target is the first failed leaf.
                                foreach (int originatingDimension in reallocateTableResult.failureDimensionIds)
                                {
                                    int[] writebackMembers = Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.uncompressStringToIntArray(reallocateTableResult.compressedFailureMemberIds[dimOriginCounter++]);

                                    leafWritebackResults.Add(originatingDimension, writebackMembers.ToList());
                                    leafTarget.Add(leafWritebackResults[originatingDimension][0]);
                                }

                                // getTuples may return null when the leaf cannot be resolved in
                                // the cube, in which case no navigation happens.
                                TupleHM[] crossing = cube.getTuples(reallocateTableResult.failureDimensionIds, leafTarget.ToArray());

                                if (crossing != null)
                                {
                                    Crossing leafCrossing = new Crossing(crossing, cube);

                                    // don't try the navigationResult(same as data servers) on a failed inline write back, unless we use
                                    // the same leaf search algorithm
                                    originatingTable.navigateToCrossing(leafCrossing,
                                                                        Constants.CrossingQueryMode.FlagWriteable,
                                                                        true);
                                }
                            }
                        }
                    }

                    Global.DebugMessage("Reallocate table total cells: " + reallocateTableResult.numTotalCells + ", number of failures: " + reallocateTableResult.numFailureCells, Global.DebugMessageLevel.TerseErrorMessages);

                    // Bumping the cube's write-back version before refresh marks earlier cached
                    // data for this cube as outdated.
                    book.writebackVersionsByCubeId.newVersion(cube.Id);
                    // need for sap which does not have info on reallocated data
                    originatingTable.refresh(true, false);
                }
            }
            finally
            {
                totalSW.Stop();
                Global.DebugMessage(BaseUtils.formatStopWatchTime("Reallocate Table operation", totalSW.ElapsedMilliseconds), Global.DebugMessageLevel.TerseErrorMessages);
            }
        }

        #endregion allocation

        #endregion testing allocation weighting
    }
}
