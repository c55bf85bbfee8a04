/*
 * Redraws the table into its worksheet, either in full or as a quick render limited to the
 * bounding rectangle of data cells changed since the last refresh. It first clears comment
 * indicators, slicer combos, validation and the filter and rank indicator controls, then turns off
 * screen updating and events, activates the table's worksheet and calls the base refresh. Next it
 * checks that the chunk extents fit the sheet, resizes the table, renders calculated members and
 * renders each chunk by type, followed by sort icons, cell highlights, column fitting and the
 * comments pane. Excel's settings and the previously active sheet are restored in a finally block,
 * and the timer results are gathered into the diagnostics string.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Windows.Forms;
using WpfControlLibrary1;
using Microsoft.Office.Core;

using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using System.Diagnostics;
using SAS.Shared.MSOffice;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using SAS.FM.ExcelAddin;

namespace PririTor
{
    public partial class TableController : ViewController
                          , ITableController
                          , CalculatedValueInterface
                          , CalculatedMemberHelperInterface
                          , CalculatedMemberRenderInterface
                          , CalculatedMemberEvaluatorInterface
                          , SpreadingHelperInterface
                          , SpreadSelectorHelperInterface
                          , ChunkValueFormatInterface
                          , SupplementalSaverInterface
                          , TableEventInterface
                          , FilterSelectorHelperInterface
    {
        //********** Public Methods ********** 

        //
        // Called to bring the table controller up to date with the view by performing
        // all rendering activities (fonts, styles, borders, formats, data, etc.)
        //
        public override void onRefresh()
        {
            // Filled through the out parameter of renderDataChunk and appended to
            // _diagnosticsString after the total paint time. It stays empty when no data chunk is
            // rendered.
            string strRefreshDiagnosticsString = "";

            // Every timer added to this list is displayed and has its diagnostic text appended at
            // the end of the method, in the order it was added. The list order therefore sets the
            // order of the report lines.
            ArrayList arPerfTimers = new ArrayList();

            PerfTimer ptOnRefresh = new PerfTimer("   Of that, {0} seconds was spent in initial setup.");
            arPerfTimers.Add(ptOnRefresh);

            PerfTimer ptAddToRange = new PerfTimer("   Of that, {0} seconds was spent in addToRange.");
            arPerfTimers.Add(ptAddToRange);

            // ptRangeFetch and the timers assigned from here down without a declaration are fields
            // rather than locals. They are recreated on each refresh, so helper methods that time
            // into them report only this refresh.
            ptRangeFetch = new PerfTimer("   Of that, {0} seconds was spent fetching ranges.");
            arPerfTimers.Add(ptRangeFetch);

            PerfTimer ptResize = new PerfTimer("   Of that, {0} seconds was spent resizing the table.");
            arPerfTimers.Add(ptResize);

            PerfTimer ptResetPreviousRenderStyles = new PerfTimer("   Of that, {0} was spent resetting previous render styles.");
            arPerfTimers.Add(ptResetPreviousRenderStyles);

            PerfTimer ptUpdateCalculatedValues = new PerfTimer("   Of that, {0} was spent updating the calculated values.");
            arPerfTimers.Add(ptUpdateCalculatedValues);

            PerfTimer ptRowAxis = new PerfTimer("   Of that, {0} was spent dealing with the row axis.");
            arPerfTimers.Add(ptRowAxis);

            PerfTimer ptColumnAxis = new PerfTimer("   Of that, {0} was spent dealing with the column axis.");
            arPerfTimers.Add(ptColumnAxis);

            PerfTimer ptSlicerAxis = new PerfTimer("   Of that, {0} was spent dealing with the slicer axis.");
            arPerfTimers.Add(ptSlicerAxis);

            PerfTimer ptDataSlice = new PerfTimer("   Of that, {0} was spent dealing with the data slice.");
            arPerfTimers.Add(ptDataSlice);

            PerfTimer ptClearCalcMembers = new PerfTimer("   Of that, {0} was spent removing calculated values.");
            arPerfTimers.Add(ptClearCalcMembers);

            PerfTimer ptFitTableColumns = new PerfTimer("   Of that, {0} was spent fitting table columns.");
            arPerfTimers.Add(ptFitTableColumns);

            ptRowIndent = new PerfTimer("   Of that, {0} was spent dealing with indenting the row axis.");
            arPerfTimers.Add(ptRowIndent);

            ptRowDrillable = new PerfTimer("   Of that, {0} was spent setting drillable style on the row axis.");
            arPerfTimers.Add(ptRowDrillable);

            ptColumnDrillable = new PerfTimer("   Of that, {0} was spent setting drillable style on the column axis.");
            arPerfTimers.Add(ptColumnDrillable);

            ptCollapseEnabled = new PerfTimer("   Of that, {0} was spent figuring out if row members were collapsible.");
            arPerfTimers.Add(ptCollapseEnabled);

            ptExpandEnabled = new PerfTimer("   Of that, {0} was spent figuring out if row members were expandable.");
            arPerfTimers.Add(ptExpandEnabled);

            ptRowMerge = new PerfTimer("   Of that, {0} was spent merging the row axis.");
            arPerfTimers.Add(ptRowMerge);

            ptColumnMerge = new PerfTimer("   Of that, {0} was spent merging the column axis.");
            arPerfTimers.Add(ptColumnMerge);

            ptSmallRange = new PerfTimer("   Time to create number of smaller aggregate ranges and apply styles: {0} seconds.");
            arPerfTimers.Add(ptSmallRange);

            ptExcel = new PerfTimer("   Time spent in Excel: {0} seconds.");
            arPerfTimers.Add(ptExcel);

            ptFormatMemberStyleOrig = new PerfTimer("    Time to format member styles orig: {0} seconds.");
            arPerfTimers.Add(ptFormatMemberStyleOrig);

            ptFormatMemberStyle = new PerfTimer("    Time to format member styles: {0} seconds.");
            arPerfTimers.Add(ptFormatMemberStyle);

            long ltRefreshStartTime = DateTime.Now.Ticks;
            ptOnRefresh.start();

            Table table = (Table)this.view;

            // (-1, -1) marks "no bounds". These values are still passed to renderDataChunk when no
            // quick render happens.
            ViewCoordinate refreshStartViewCoordinate = new ViewCoordinate(-1, -1);
            ViewCoordinate refreshEndViewCoordinate = new ViewCoordinate(-1, -1);

            // A quick render needs both this flag from the view and at least one recorded changed
            // coordinate. It is also dropped when the changed area reaches outside the data chunk.
            Boolean quickRefresh = table.doesViewNeedQuickRender();
            Boolean usedQuickRender = false;
            if (quickRefresh)
            {
                Int32 changedVCoordsCount = this._changedVCoords.Count;
                if (changedVCoordsCount > 0)
                {
                    // With one changed cell, the start and end of the rectangle are the same cell.
                    if (changedVCoordsCount == 1)
                    {
                        refreshStartViewCoordinate = new ViewCoordinate(_changedVCoords[0].row, _changedVCoords[0].column);
                        refreshEndViewCoordinate = new ViewCoordinate(_changedVCoords[0].row, _changedVCoords[0].column);

                    }
                    else
                    {
                        // Builds the bounding rectangle of all changed cells. For example, changes
                        // at (row 3, column 5) and (row 7, column 2) give a start of (3, 2) and an
                        // end of (7, 5).
                        Int32 minColumn = Int32.MaxValue;
                        Int32 minRow = Int32.MaxValue;
                        Int32 maxColumn = Int32.MinValue;
                        Int32 maxRow = Int32.MinValue;

                        foreach (ViewCoordinate tableViewCoordinate in this._changedVCoords)
                        {
                            if (tableViewCoordinate.column < minColumn)
                            { minColumn = tableViewCoordinate.column; }
                            if (tableViewCoordinate.column > maxColumn)
                            { maxColumn = tableViewCoordinate.column; }

                            if (tableViewCoordinate.row < minRow)
                            { minRow = tableViewCoordinate.row; }
                            if (tableViewCoordinate.row > maxRow)
                            { maxRow = tableViewCoordinate.row; }
                        }

                        refreshStartViewCoordinate = new ViewCoordinate(minRow, minColumn);
                        refreshEndViewCoordinate = new ViewCoordinate(maxRow, maxColumn);
                    }

                    ViewCoordinate resultTopLeft;
                    ViewCoordinate resultBottomRight;

                    // Clips the rectangle to the data chunk's extent and returns the clipped
                    // corners.
                    trimToChunk(refreshStartViewCoordinate, refreshEndViewCoordinate,
                                table.getDataChunk(),
                                out resultTopLeft, out resultBottomRight);

                    // Quick render is used only when clipping changed nothing, which means the
                    // whole rectangle lies inside the data chunk. If any edge was trimmed, the
                    // full render path runs instead.
                    if (((refreshStartViewCoordinate.row == resultTopLeft.row)
                        && (refreshStartViewCoordinate.column == resultTopLeft.column)
                        && (refreshEndViewCoordinate.row == resultBottomRight.row)
                        && (refreshEndViewCoordinate.column == resultBottomRight.column)))
                    {
                        usedQuickRender = true;

                        Global.DebugMessage("TableController::onRefresh, quick refresh using bounds rectangle of " + getRectangleDebugString(refreshStartViewCoordinate, refreshEndViewCoordinate) + ".", Global.DebugMessageLevel.Medium);
                    }
                }
            }
            // Cleared on every refresh, whether quick or full, so the next refresh only sees
            // changes made after this one.
            _changedVCoords.Clear();

            //
            // cleanup comment indicators on sheet, if not doing a supplemental table
            //
            if (!(this.view is SupplementalTable))
            {
                // A quick render removes indicators only inside the changed rectangle, because the
                // rest of the sheet is not redrawn. A full render removes them everywhere.
                if (usedQuickRender)
                {
                    removeAllCommentIndicators(refreshStartViewCoordinate, refreshEndViewCoordinate);
                    removeAllContributingCommentIndicators(refreshStartViewCoordinate, refreshEndViewCoordinate);
                }
                else
                {
                    removeAllCommentIndicators();
                    removeAllContributingCommentIndicators();
                }
            }

            //
            // If we have dismissed the slicer chunk, cleanup current slicer combos.
            // 
            if (table.chunkShouldBeProcessed(Chunk.ChunkType.SLICERAXIS))
            {
                // Existing combos are cleaned up and dropped only when the slicer chunk will be
                // redrawn. Setting the field to null stops stale combos from surviving the
                // rebuild.
                if ((slicerCombos != null) && (slicerCombos.Length > 0))
                {
                    foreach (SlicerCombo sc in slicerCombos)
                    {
                        sc.cleanup();
                    }
                    slicerCombos = null;
                }

                // also remove any slicer value range validation on the worksheet
                clearValidation(this._slicerValidationRanges);
            }

            // remove calculated member validation regardless of table or supplemental table
            clearValidation(this._calculatedMemberValidationRanges);

            // remove the Filter and Rank indicator controls on the worksheet by name
            SAS.FM.ExcelAddin.ThisAddIn addin = SAS.FM.ExcelAddin.ThisAddIn.Instance;
            // Indicator controls are looked up by a name built from the view name, so each table
            // removes only its own. This step is skipped when no add-in instance is available.
            if (addin != null)
            {
                addin.RemoveControlFromWorksheet(string.Format("FilterIndicator_{0}", this.view.name));
                addin.RemoveControlFromWorksheet(string.Format("RankIndicator_{0}", this.view.name));
            }

            // Each validation range is cleared only if it was previously recorded.
            if (_filterValidationRange != null)
            {
                clearValidation(new List<Excel.Range> { this._filterValidationRange });
            }
            if (_rankValidationRange != null)
            {
                clearValidation(new List<Excel.Range>() { this._rankValidationRange });
            }

            Excel.Workbook workbook = this.getBookController().workbook;
            Excel.Worksheet worksheet = this.getWorksheet();
            Excel.Application appExcel2 = worksheet.Application;
            // Every AddRefComObject tag ("AA" here, "BB" below) is paired with a ReleaseComObject
            // call that uses the same tag, either on the early return or in the finally block.
            ApplicationController.AddRefComObject(appExcel2, "AA");

            // Screen updating and events are switched off only if they were on. The saved values
            // are written back on both exit paths, so the user's settings come back as they were.
            Boolean savedScreenUpdating = appExcel2.ScreenUpdating;
            if (savedScreenUpdating)
            {
                appExcel2.ScreenUpdating = false;
            }

            Boolean savedEnableEvents = appExcel2.EnableEvents;
            if (savedEnableEvents)
            {
                appExcel2.EnableEvents = false;
            }

            // The as cast yields null when the active sheet is not a worksheet, for example a
            // chart sheet. In that case there is nothing to reactivate later.
            Excel.Worksheet savedWorksheet = appExcel2.ActiveSheet as Excel.Worksheet;
            if (savedWorksheet != null)
            {
                ApplicationController.AddRefComObject(savedWorksheet, "BB");
            }

            // The table's worksheet is activated for the duration of the render. A failure is
            // traced at low level and the refresh carries on.
            try
            {
                worksheet.Activate();
            }
            catch (Exception e)
            {
                Global.TraceException(e, string.Empty, Global.DebugMessageLevel.Low);
            }


            // The CV range is seeded and scrubbed only once for the life of this controller, on
            // the first refresh.
            if (!this._seeded)
            {
                this._seeded = true;
                this.seedCVRange();
                this.scrubCVRange();
            }

            // The base refresh runs before the row and column check below, so that check sees
            // whatever position the controller holds after it.
            base.onRefresh();

            // The initial setup timer stops here, so it covers everything from the first statement
            // through the base refresh.
            ptOnRefresh.end();

            // With no valid position, nothing is drawn. The Excel settings are restored and the
            // application reference is released before returning.
            if (row == -1 || column == -1)
            {
                appExcel2.ScreenUpdating = savedScreenUpdating;
                appExcel2.EnableEvents = savedEnableEvents;
                ApplicationController.ReleaseComObject(appExcel2, "AA");
                return;
            }

            try
            {
                // Resize the table if necessary.
                Int32 verticalMargin = 0;
                // Both margins are zero, so the desired size is just the sum of the chunk extents.
                Int32 horizontalMargin = 0;
                Int32 desiredRows = 0;
                Int32 desiredColumns = 0;

                Int32 dataRows = 0;
                Int32 dataColumns = 0;
                Int32 rowRows = 0;
                Int32 columnRows = 0;
                Int32 slicerRows = 0;
                Int32 slicerColumns = 0;
                Int32 formatChunkRows = 0;
                Int32 rowHeaderRows = 0;
                Int32 selectorSpacerRows = 0;
                Int32 sliderRows = 0;
                Int32 rankRows = 0;

                // Chunk extents are inclusive, hence the + 1; for example, startRow 4 and endRow 9
                // span 6 rows. For ROWAXIS the count is taken from its columns. Slicer chunks
                // accumulate with +=, while every other type keeps the value of the last chunk of
                // that type.
                foreach (Chunk chunk in ((Table)this.view).chunks)
                {
                    switch (chunk.type)
                    {
                        case Chunk.ChunkType.COLUMNAXIS:
                            columnRows = (chunk.endRow - chunk.startRow) + 1;
                            break;
                        case Chunk.ChunkType.DATA:
                            dataRows = (chunk.endRow - chunk.startRow) + 1;
                            dataColumns = (chunk.endColumn - chunk.startColumn) + 1;
                            break;
                        case Chunk.ChunkType.ROWAXIS:
                            rowRows = (chunk.endColumn - chunk.startColumn) + 1;
                            break;

                        case Chunk.ChunkType.ROW_HEADER:
                            selectorSpacerRows = (chunk.endRow - chunk.startRow) + 1;
                            break;

                        case Chunk.ChunkType.COLUMN_HEADER:
                            rowHeaderRows = (chunk.endRow - chunk.startRow) + 1;
                            break;

                        case Chunk.ChunkType.SLICERAXIS:
                            slicerRows += (chunk.endRow - chunk.startRow) + 1;
                            slicerColumns += (chunk.endColumn - chunk.startColumn) + 1;
                            break;

                        case Chunk.ChunkType.RANKandFILTER:
                            sliderRows = (chunk.endRow - chunk.startRow) + 1;
                            break;

                        case Chunk.ChunkType.RANK:
                            rankRows = (chunk.endRow - chunk.startRow) + 1;
                            break;

                        case Chunk.ChunkType.DRILLPATH:
                            formatChunkRows = (chunk.endRow - chunk.startRow) + 1;
                            break;

                        default:
                            break;
                    }
                }

                // desiredColumns is the data columns plus the row axis columns, widened to the
                // slicer width when that is larger. For example, 10 data columns and 2 row axis
                // columns give 12, but 15 slicer columns raise it to 15.
                desiredRows = verticalMargin + dataRows + selectorSpacerRows + columnRows + slicerRows + rowHeaderRows + formatChunkRows + sliderRows + rankRows;
                desiredColumns = horizontalMargin + dataColumns + rowRows;
                if (slicerColumns > desiredColumns)
                {
                    desiredColumns = slicerColumns;
                }
                // Verification is based on the view's anchor cell and the workbook's maximum row
                // and column counts.
                TableVerification tableVerification = new TableVerification(view.row, view.column, ApplicationController.getWorkbookMaxRows(this.getBookController().workbook), ApplicationController.getWorkbookMaxColumns(this.getBookController().workbook));
                ArrayList colWidths = new ArrayList();
                // The column list starts with the data column count, followed by a 1 for each
                // column axis level beyond the first. For example, columnRows 3 gives
                // [dataColumns, 1, 1]. The row list below is built the same way from rowRows.
                colWidths.Add(dataColumns);
                //1 here is print_width
                for (int i = 2; i <= columnRows; i++)
                {
                    colWidths.Add(1);
                }
                ArrayList rowWidths = new ArrayList();
                rowWidths.Add(dataRows);
                for (int i = 2; i <= rowRows; ++i)
                {
                    rowWidths.Add(1);
                }
                string verificationMessage = "";
                // When the size is invalid, the message is shown to the user and then thrown. The
                // outer catch only traces it, so resizing and rendering are skipped while the
                // finally block still restores Excel.
                if (!tableVerification.isSizeValid(slicerRows,
                    (formatChunkRows > 0), (int[])colWidths.ToArray(typeof(int))
                    , (int[])rowWidths.ToArray(typeof(int)), out verificationMessage))
                {
                    AppMessageBox.Show(verificationMessage);
                    throw new Exception(verificationMessage);
                }

                ptResize.start();
                // The table is resized before anything is drawn, so the chunk ranges computed
                // below fall inside its new extent.
                this.resize(desiredRows, desiredColumns);

                ptResize.end();
                ptUpdateCalculatedValues.start();
                BookController bookController = this.getBookController();
                // Calculated values are refreshed through the book controller, which may be null.
                if (bookController != null)
                { bookController.updateTableControllerCalculatedValues(this); }
                ptUpdateCalculatedValues.end();

                Debug.Assert(this.view is Table);
                Table myTable = (Table)(this.view);

                Query referencedQuery = table.getQuery();

                Global.DebugMessage("Rendering calculated members.", Global.DebugMessageLevel.High);

                // performance testing
                PerfTimer ptRenderCalculatedMembers = new PerfTimer("{0}s spent in renderCalculatedMembers.");
                ptRenderCalculatedMembers.start();

                Chunk curChunk = myTable.getDataChunk();

                int myRow = row;
                int myColumn = column;
                // Chunk coordinates are 1-based offsets from the table's anchor cell. For example,
                // with the table at sheet row 5 and chunk startRow 3, the sheet row is 5 + 3 - 1 =
                // 7.
                Excel.Range r1 = (Excel.Range)worksheet.Cells[myRow + curChunk.startRow - 1, myColumn + curChunk.startColumn - 1];    //want left most range in all ranges (bound the other two)
                Excel.Range r2 = (Excel.Range)worksheet.Cells[myRow + curChunk.endRow - 1, myColumn + curChunk.endColumn - 1];          //want right most range in all ranges (bound the other two)

                Excel.Range allRange = worksheet.get_Range(r1, r2);
                // This field exposes the data chunk range to code reached during
                // renderCalculatedMembers. It is cleared right after the call so the range is not
                // kept beyond this step.
                _erhDataChunkRenderCalculatedMembers = new ExcelRangeHelper(allRange);
                myTable.renderCalculatedMembers();
                _erhDataChunkRenderCalculatedMembers = null;    //done use it, release it

                ptRenderCalculatedMembers.end();
                ptRenderCalculatedMembers.display(Global.DebugMessageLevel.Medium, 100);
                ptResetPreviousRenderStyles.start();

                clearNonChunkArea();

                // Render style classes are rebuilt on every full refresh, or when none exist yet.
                // A quick refresh reuses the existing ones.
                if (_rsc == null || !quickRefresh)
                {
                    _rsc = new TableController.RenderStyleClasses(myTable, workbook);
                }

                ptResetPreviousRenderStyles.end();
                Boolean hasCalculatedMember = myTable.hasCalculatedMembers();

                foreach (Chunk chunk in myTable.chunks)
                {
                    // A quick render redraws only the data chunk and leaves all other chunks as
                    // they are.
                    if (usedQuickRender && chunk.type != Chunk.ChunkType.DATA)
                    {
                        continue;
                    }
                    // Chunks the table marks as not needing processing are skipped entirely.
                    if (!myTable.chunkShouldBeProcessed(chunk.type))
                    {
                        continue;
                    }

                    Excel.Range rc1 = (Excel.Range)worksheet.Cells[myRow + chunk.startRow - 1, myColumn + chunk.startColumn - 1];
                    Excel.Range rc2 = (Excel.Range)worksheet.Cells[myRow + chunk.endRow - 1, myColumn + chunk.endColumn - 1];

                    ptRangeFetch.start();
                    Excel.Range chunkRange = worksheet.get_Range(rc1, rc2);
                    ptRangeFetch.end();

                    // A full render unmerges the whole chunk range before writing into it. A quick
                    // render leaves existing merges untouched.
                    if (!usedQuickRender)
                    {
                        chunkRange.MergeCells = false;
                    }

                    if (chunk.type == Chunk.ChunkType.DATA)
                    {
                        ptDataSlice.start();
                        // The refresh rectangle is passed along so the data renderer can limit its
                        // work. It is (-1, -1) when no quick render applies.
                        renderDataChunk(workbook, worksheet, chunkRange, _rsc, chunk,
                            myTable, referencedQuery, myRow, myColumn, hasCalculatedMember, out strRefreshDiagnosticsString,
                            refreshStartViewCoordinate, refreshEndViewCoordinate);
                        ptDataSlice.end();
                    }
                    else if (chunk.type == Chunk.ChunkType.SLICERAXIS)
                    {
                        ptSlicerAxis.start();
                        renderSlicerChunk(workbook, worksheet, chunkRange, chunk, myRow, myColumn, myTable);
                        ptSlicerAxis.end();
                    }
                    else if (chunk.type == Chunk.ChunkType.ROWAXIS)
                    {
                        ptRowAxis.start();
                        renderRowChunk(workbook, worksheet, chunkRange, _rsc, chunk, myTable, myColumn, myRow);
                        ptRowAxis.end();
                    }
                    else if (chunk.type == Chunk.ChunkType.COLUMNAXIS)
                    {
                        ptColumnAxis.start();
                        renderColumnChunk(workbook, worksheet, chunkRange, _rsc, chunk, myTable, myColumn, myRow);
                        ptColumnAxis.end();
                    }
                    else if (chunk.type == Chunk.ChunkType.SELECTOR)
                    {
                        // Not unmerging cells. ROW_HEADER will expand when it needs to and reset exterior borders.
                        ApplicationController.setExcelStyle(workbook, myTable.styleSlicerSelector, chunkRange);
                        chunkRange.IndentLevel = 0;
                        ExcelRangeHelper.setValue(chunkRange, (object[,])chunk.value);

                        getTableButton(chunk, 0);
                    }
                    else if (chunk.type == Chunk.ChunkType.ROW_HEADER)
                    {
                        // Not unmerging cells. ROW_HEADER will expand when it needs to and reset exterior borders.
                        ApplicationController.setExcelStyle(workbook, myTable.styleRowHeader, chunkRange);
                        chunkRange.IndentLevel = 0;
                        ExcelRangeHelper.setValue(chunkRange, (object[,])chunk.value);

                        // When row wrap is enabled, header text wraps and the entire rows are
                        // autofitted to the wrapped height.
                        if (myTable.enablerowwrap)
                        {
                            chunkRange.WrapText = true;
                            chunkRange.EntireRow.AutoFit();
                        }
                    }

                    else if (chunk.type == Chunk.ChunkType.COLUMN_HEADER)
                    {
                        // Not unmerging cells. COLUMN_HEADER will expand when it needs to and reset exterior borders.
                        ApplicationController.setExcelStyle(workbook, myTable.styleRowHeader, chunkRange);
                        chunkRange.IndentLevel = 0;
                        ExcelRangeHelper.setValue(chunkRange, (object[,])chunk.value);

                        if (myTable.enablerowwrap)
                        {
                            chunkRange.WrapText = true;
                            chunkRange.EntireRow.AutoFit();
                        }
                    }
                    else if (chunk.type == Chunk.ChunkType.DATASUPP)
                    {
                        // Not unmerging cells.
                        ApplicationController.setExcelStyle(workbook, myTable.styleEntryDataSupplementedMember, chunkRange);
                        chunkRange.IndentLevel = 0;
                        // The value is treated as a single row of double[] triples holding a start
                        // row offset, an end row offset and a multiplier. Length is the total
                        // element count, so this assumes a single row. Cells whose entry is null
                        // stay empty.
                        object[,] formulaData = new object[1, ((object[,])chunk.value).Length];

                        // The invariant number format keeps a period as the decimal separator,
                        // which matches the invariant R1C1 formula setter used below.
                        System.IFormatProvider culture = System.Globalization.NumberFormatInfo.InvariantInfo;
                        for (int i = 0; i < ((object[,])chunk.value).Length; ++i)
                        {
                            double[] sliceRowCols = (double[])((object[,])chunk.value)[0, i];
                            if (sliceRowCols != null)
                            {
                                double multiplier = sliceRowCols[2];
                                // Offsets are relative to each cell and stay in the same column.
                                // For example, the triple {-5, -2, 100} produces Character_Equals
                                // followed by 100-SUM(R[-5]C[0]:R[-2]C[0]).
                                string rangeStartLink = string.Format("R[{0}]C[{1}]", ((int)sliceRowCols[0]).ToString(culture), 0);
                                string rangeEndLink = string.Format("R[{0}]C[{1}]", ((int)sliceRowCols[1]).ToString(culture), 0);
                                formulaData[0, i] = Constants.Character_Equals + string.Format("{0}-SUM({1}:{2})", multiplier.ToString(culture), rangeStartLink, rangeEndLink);
                            }
                        }

                        try
                        {
                            // Existing data validation is deleted before the formulas are written,
                            // through a reflective call. Any failure is traced and the formulas
                            // are still written.
                            Reflector.Invoke(chunkRange.Validation, "Delete");
                        }
                        catch (Exception e)
                        {
                            Global.TraceException(e, string.Empty, Global.DebugMessageLevel.Medium);
                        }
                        ExcelRangeExtensions.setFormulaR1C1InvariantAsObjectArray2D(chunkRange, formulaData);
                    }
                    else if (chunk.type == Chunk.ChunkType.DATASLICE)
                    {
                        // Not unmerging cells.
                        ApplicationController.setExcelStyle(workbook, myTable.styleEntryDataSupplementedMember, chunkRange);
                        chunkRange.IndentLevel = 0;
                        // The output has the same shape as the value. Each column holds int[]
                        // row-offset pairs in row 1 and row 0, and the loop fills only those two
                        // rows.
                        object[,] formulaData = new object[((object[,])chunk.value).GetLength(0), ((object[,])chunk.value).GetLength(1)];

                        System.IFormatProvider culture = System.Globalization.NumberFormatInfo.InvariantInfo;
                        for (int i = 0; i < ((object[,])chunk.value).GetLength(1); ++i)
                        {
                            int[] sliceRowCols = null;
                            //Supp Count on top
                            sliceRowCols = (int[])((object[,])chunk.value)[1, i];
                            // Row 1 gets a SUM over its offset range. For example, {-4, -1}
                            // becomes SUM(R[-4]C[0]:R[-1]C[0]).
                            if (sliceRowCols != null)
                            {
                                string rangeStartLink = string.Format("R[{0}]C[{1}]", sliceRowCols[0].ToString(culture), 0);
                                string rangeEndLink = string.Format("R[{0}]C[{1}]", sliceRowCols[1].ToString(culture), 0);
                                formulaData[1, i] = Constants.Character_Equals + string.Format("SUM({0}:{1})", rangeStartLink, rangeEndLink);
                            }
                            sliceRowCols = (int[])((object[,])chunk.value)[0, i];
                            //supp percent is second
                            if (sliceRowCols != null)
                            {
                                string rangeStartLink = string.Format("R[{0}]C[{1}]", sliceRowCols[0].ToString(culture), 0);
                                string rangeEndLink = string.Format("R[{0}]C[{1}]", sliceRowCols[1].ToString(culture), 0);
                                formulaData[0, i] = Constants.Character_Equals + string.Format("IF(COUNT({0}:{1})>0,AVERAGE({0}:{1}),\"\")", rangeStartLink, rangeEndLink);
                            }

                        }
                        try
                        {
                            Reflector.Invoke(chunkRange.Validation, "Delete");
                        }
                        catch (Exception e)
                        {
                            Global.TraceException(e, string.Empty, Global.DebugMessageLevel.Medium);
                        }
                        ExcelRangeExtensions.setFormulaR1C1InvariantAsObjectArray2D(chunkRange, formulaData);
                    }
                    else if (chunk.type == Chunk.ChunkType.DRILLPATH)
                    {
                        ApplicationController.setExcelStyle(workbook, myTable.styleDrillPath, chunkRange);
                        chunkRange.IndentLevel = 0;
                        ExcelRangeHelper.setValue(chunkRange, (object[,])chunk.value);
                    }
                    else if (chunk.type == Chunk.ChunkType.RANKandFILTER)
                    {
                        // The range is fully cleared, both contents and formats, before the style
                        // and the rank or filter validation and icon are applied.
                        chunkRange.Clear();

                        ApplicationController.setExcelStyle(workbook, myTable.styleDrillPath, chunkRange);
                        chunkRange.IndentLevel = 0;
                        //Call set Rank Icon
                        setRankFilterValidationAndIcon(chunk, chunkRange);
                    }
                    else if (chunk.type == Chunk.ChunkType.RANK)
                    {
                        chunkRange.Clear();

                        ApplicationController.setExcelStyle(workbook, myTable.styleDrillPath, chunkRange);
                        chunkRange.IndentLevel = 0;
                        //Call set Rank Icon
                        setRankFilterValidationAndIcon(chunk, chunkRange);
                    }

                    else if (chunk.type == Chunk.ChunkType.CLEARMARKER)
                    {
                        chunkRange.Clear();

                        ApplicationController.setExcelStyle(workbook, myTable.styleDrillPath, chunkRange);
                        chunkRange.IndentLevel = 0;
                        ExcelRangeHelper.setValue(chunkRange, (object[,])chunk.value);
                    }
                    else
                    {
                        // Any other chunk type only gets its values written, with no style
                        // applied.
                        chunkRange.IndentLevel = 0;
                        ExcelRangeHelper.setValue(chunkRange, (object[,])chunk.value);
                    }
                }


                if (view != null)
                {
                    // The sort icon is set when sort information exists and removed otherwise, so
                    // a cleared sort does not leave a stale icon behind.
                    SortInformation sortInformation = ((view as Table).getSortInformation());

                    if (sortInformation != null)
                    {
                        this.setSortIcon(table, worksheet, sortInformation);
                    }
                    else
                    {
                        this.removeSortIcon();
                    }
                }

                this.cellHiliteInfoObjects.ForEach((cellHiliteInfo) =>
                {
                    // Colours are converted to the OLE integer form that Excel's Interior.Color
                    // expects.
                    var olecolor = System.Drawing.ColorTranslator.ToOle(cellHiliteInfo.hiliteColor);
                    cellHiliteInfo.crossings.ForEach((crossing) =>
                    {
                        // Only cells in data or slice chunks are highlighted for each crossing,
                        // and a crossing with no matching range is skipped.
                        Excel.Range[] rs = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.CHUNK_TYPE_DATA_OR_SLICE, false);
                        if (rs != null && rs.Length > 0)
                        {
                            rs.ToList().ForEach((r) =>
                            {
                                r.Interior.Color = olecolor;
                                // Replacing "Red" with "Black" in the number format stops
                                // format-driven red text from appearing on the highlighted fill.
                                r.NumberFormat = r.NumberFormat.ToString().Replace("Red", "Black");
                            });

                        }
                    });

                });


                // changed this so that the resizing was not done within the view, because it
                // needs to happen from the controller so the widths stay in sync....
                ptFitTableColumns.start();
                // Columns are fitted through the book controller rather than this table alone.
                this.getBookController().fitTableColumns();
                ptFitTableColumns.end();

                //Update comments
                CommentUserControl cuc = CustomTaskPaneManager.GetTab<CommentUserControl>(this.getBookController().workbook);
                // The comments pane is refreshed for the active cell only when the pane exists for
                // this workbook.
                if (cuc != null)
                {
                    var active_cell = this.getActiveCell();
                    cuc.updateComments(active_cell.Row, active_cell.Column);
                }

            }
            catch (Exception e)
            {
                // Any failure in the render, including the size verification exception, is traced
                // and not rethrown, so the caller sees a normal return.
                Global.TraceException(e, string.Empty, Global.DebugMessageLevel.Low);
            }
            finally
            {
                // The user's previously active sheet is reactivated and its reference released.
                // The saved screen updating and event settings are then restored, whether or not
                // rendering succeeded.
                if (savedWorksheet != null)
                {
                    savedWorksheet.Activate();
                    ApplicationController.ReleaseComObject(savedWorksheet, "BB");
                }

                appExcel2.ScreenUpdating = savedScreenUpdating;
                appExcel2.EnableEvents = savedEnableEvents;
                ApplicationController.ReleaseComObject(appExcel2, "AA");
            }

            long ltRefreshEndTime = DateTime.Now.Ticks;

            // Each timer reports through the debug channel, and then its text is appended to the
            // diagnostics below.
            foreach (PerfTimer pt in arPerfTimers)
            {
                pt.display(Global.DebugMessageLevel.Medium, 100);
            }

            // The diagnostics string is rebuilt from scratch on every refresh. It holds the total
            // paint time in seconds, then the data renderer's text, then each timer's text, then a
            // timestamp.
            _diagnosticsString = String.Format("Refresh (paint) was {0} seconds.", (ltRefreshEndTime - ltRefreshStartTime) / 10000000.0) + Com.Sas.Ses.OfficeIntegration.Model.Constants.CRLF;

            _diagnosticsString += strRefreshDiagnosticsString;

            foreach (PerfTimer pt in arPerfTimers)
            {
                this._diagnosticsString += pt.fetchDiagnosticString();
            }

            _diagnosticsString += "Performed on " + DateTime.Now.ToString() + ".";
        }



    } // end of class TableController
} // end of namespace
