/*
 * Handles Excel worksheet events for one workbook and keeps a per-sheet cache of formula-cell
 * ranges. Events from sheets whose parent is not this workbook are ignored, as checked by isOwner.
 * OnChange maps each edited cell to the view controller covering it and passes the new value and
 * formula to that controller. Each affected view gets its own write-back transaction, and table
 * refreshes are held until the edited area has been applied. After dispatch, OnChange calls
 * refreshFormulaCellsProperty, which rebuilds the _formulaCells array; with selective updating on,
 * it rescans only the sheets marked in _dictWorksheetNeedsFormulaCellRangeUpdate. onCreate and
 * onDestroy add controllers to and remove them from the viewControllers array that every handler
 * searches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;

using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Reflection;

using SAS.FM.Common;

namespace PririTor
{
    public partial class BookController : Controller, ViewEventInterface
        , LocaleInterface
        , CalculatedMemberInterface
        , RefreshActiveInterface
        , ScreenInterface
    {
        #region Markup worksheets as containing formula cells needing an update
        /// <summary>
        /// Mark a worksheet as being in need of an update of its formula cells (should been called from .OnChange, .refreshAllTables etc)
        /// </summary>
        /// <param name="wsName">The name of the relevant worksheet</param>
        private void markWorksheetForFomulaCellsUpdate(string wsName)
        {
            // With selective updating off, no marks are kept, and refreshFormulaCellsProperty
            // rescans every ordinary sheet on each call.
            if (!this._selectiveFormulaCellRangeUpdating) return;

            // The dictionary works as a set of sheet names, and only the presence of a key is ever
            // tested. Marking a sheet that is already marked does nothing, so the Add cannot hit a
            // duplicate key.
            if (!_dictWorksheetNeedsFormulaCellRangeUpdate.ContainsKey(wsName))
            {
                _dictWorksheetNeedsFormulaCellRangeUpdate.Add(wsName, true);
                Global.DebugMessage("Adding worksheet " + wsName + " to list of worksheets seeking a formula cells update.", Global.DebugMessageLevel.SEVERE);
            }
        }
        #endregion Markup worksheets as containing formula cells needing an update

        /// <summary>
        /// A CDA failure is treated as a possible change to the sheet's formulas, so the sheet is
        /// marked and its formula cells are rescanned on the next refreshFormulaCellsProperty call.
        /// </summary>
        internal void handleCDAFailure(string wsName)
        {
            markWorksheetForFomulaCellsUpdate(wsName);
        }

        /// <summary>
        /// Applies a cell edit to the views it touches. Each area of the edited range is scanned
        /// cell by cell, and every cell inside a controller that is not refreshing goes to
        /// vc.change. That call fills dicByView and viewsRanges and adds results to the shared
        /// WriteBackResponseHandler. Afterwards the method ends all open transactions, releases the
        /// table holds, fits columns, refreshes the formula-cell cache, refreshes calculated values
        /// and clears the cell and name comments.
        /// </summary>
        public void OnChange(Excel.Worksheet ws, Excel.Range range)
        {
            // The returns inside the try exit before the timer display and notifyTimerThread at
            // the end of the method. Those two steps run only when the body finishes or throws.
            PerfTimer pt = new PerfTimer("*****************BookController OnChange Time:  {0}");
            pt.start();
            try
            {
                if (!isOwner(ws))
                {
                    return;
                }

                // The name is read through the _Worksheet interface, and it is used both for the
                // hidden-sheet check and for marking.
                string wsName = ((Excel._Worksheet)ws).Name;

                // Edits on the two hidden sheets are not dispatched to views.
                // refreshFormulaCellsProperty takes their formula ranges from the calculated-value
                // and calculated-member managers instead of a sheet scan.
                if ((wsName.CompareTo(Constants.FMSConstantWorksheetFMSSheetHidden) == 0)
                    || (wsName.CompareTo(HiddenWorksheet.SheetName) == 0))
                {
                    return;
                }

                // The mark is set before the writingCDATable check. An edit made while a CDA table
                // is being written therefore still schedules a formula rescan, even though nothing
                // is dispatched to a view.
                markWorksheetForFomulaCellsUpdate(wsName);
                if(writingCDATable)
                    return;

                // dicByView and viewsRanges are handed to every vc.change call and filled there.
                // viewTransactions records which views already have an open transaction, so
                // beginTransaction runs once per view.
                Dictionary<View, Dictionary<string, bool>> dicByView = new Dictionary<View, Dictionary<string, bool>>();
                Dictionary<View, List<Excel.Range>> viewsRanges = new Dictionary<View, List<Excel.Range>>();
                Dictionary<View, bool> viewTransactions = new Dictionary<View, bool>();

                // android becomes true if any controller's view is refreshing. In that case
                // dispatch, column fitting and the formula-cell refresh are all skipped for this
                // event.
                bool android = false;

                if (viewControllers != null && viewControllers.Length > 0)
                {
                    foreach (ViewController vc in viewControllers)
                    {
                        if (vc.view.isRefreshing)
                        {
                            android = true;
                        }
                    }
                }
                else
                {
                    // With no controllers there is nothing to dispatch, and the post-processing
                    // below is skipped as well.
                    return;
                }

                if (!book.isRefreshing && !android)
                {
                    // Controllers are validated before any cell is mapped to them, because
                    // getController is called for each cell below.
                    validateViewControllers();

                    //Figure out if the range being edited is already in a view (editAND dimensions expansion).
                    System.Collections.ArrayList rangesForRelocations = new System.Collections.ArrayList();

                    bool isSingleCell = false;
                    // For a single cell, Value is null when the cell is empty. For a multi-cell
                    // range it is a two-dimensional array and never null here, so the CountA test
                    // below decides that case.
                    object ro = (object)range.get_Value(Type.Missing);

                    if (ro == null)
                    {
                        isSingleCell = true;
                    }
                    else
                    using (ExcelTypeWrapper<Excel.Application> appWrapper = ws.eoa_Application())
                    {
                        // The Excel app Cell.value call returns a typed value as string if the value is a string.
                        // It returns a double if it is a double.  The matching _.WS.CountA version only counts strings.
                        Excel.Application app = appWrapper.excelObject;
                        // CountA counts the non-empty cells. A result of 0 means the whole edited
                        // range is empty, as after clearing contents.
                        double rangeCounts = app.WorksheetFunction.CountA(range, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        // isSingleCell therefore marks a cleared edit, not a one-cell range. For
                        // example, clearing A1:C3 gives an array from Value, CountA returns 0, and
                        // isSingleCell becomes true. The cells are then dispatched with a null
                        // value, and the entire-table test below applies.
                        if (rangeCounts == 0)
                        {
                            isSingleCell = true;
                        }
                    }

                    // An edit that spans every column of the sheet is a whole-row edit. The
                    // handler leaves without dispatching anything.
                    if (range.Columns.Count == ApplicationController.getWorkbookMaxColumns(workbook))
                    {
                        Global.DebugMessage("On Change event but was changing an entire row... bail", Global.DebugMessageLevel.SEVERE);
                        return;
                    }

                    WriteBackResponseHandler wbrh = new WriteBackResponseHandler();
                    // Excel's Areas collection is 1-based, so area k of this loop is Areas[k + 1].
                    for (int k = 0; k < range.Areas.Count; ++k)
                    {
                        Excel.Range area = range.Areas[k + 1];
                        int rowCount = area.Rows.Count;
                        // For a whole-column edit, scanning every row would be far too costly. The
                        // row count is cut to the greatest bottom edge among the views, taken as
                        // max(vc.row + vc.height). For example, views at row 5 with height 10 and
                        // at row 30 with height 4 give 15 and 34, so 34 rows are scanned starting
                        // at the area's top row.
                        if (rowCount >= ApplicationController.getWorkbookMaxRows(workbook))
                        {
                            //Then need to process change to input range to just the dimension run #tableHeight
                            int viewHeight = -1;
                            foreach (ViewController vc in viewControllers)
                            {
                                int thisTop = vc.row + vc.height;
                                if (thisTop > viewHeight)
                                    viewHeight = thisTop;
                            }

                            rowCount = viewHeight;
                        }

                        if (viewControllers != null && viewControllers.Length > 0)
                        {
                            int colCount = area.Columns.Count;
                            int top = area.Row;
                            int left = area.Column;

                            // The grid caches the controller of each cell, so the second pass does
                            // not call getController again. The grid has rowCount by colCount
                            // cells, with each index one less than its 1-based row or column
                            // offset.
                            ViewController[,] vcs = new ViewController[rowCount, colCount];
                            bool foundController = false;

                            for (int j = 1; j <= rowCount; ++j)
                            {
                                for (int i = 1; i <= colCount; ++i)
                                {
                                    int row = top + j - 1;
                                    int column = left + i - 1;
                                    ExcelCoordinate ec = new ExcelCoordinate(row, column);
                                    ViewController vc = getController(ec, ws, false);
                                    vcs[j - 1, i - 1] = vc;

                                    // Each table touched for the first time in this event gets
                                    // holdRefreshOnChange set and is added once to
                                    // rangesForRelocations. Refreshes it asks for while the area
                                    // is being applied are deferred until the release block below.
                                    if (vc != null && !vc.view.isRefreshing)
                                    {
                                        foundController = true;
                                        if (vc is TableController)
                                        {
                                            Table t = (Table)vc.view;
                                            if (!t.holdRefreshOnChange)
                                            {
                                                if (!rangesForRelocations.Contains(vc))
                                                {
                                                    rangesForRelocations.Add(vc);
                                                    t.holdRefreshOnChange = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (foundController)
                            {
                                try
                                {
                                    if(viewControllers != null && viewControllers.Length > 0)
                                    {
                                        // Every table controller, not just the touched ones, has
                                        // dragDropFinished reset before the changes are applied.
                                        foreach(ViewController vc2 in viewControllers)
                                        {
                                            if(vc2 is TableController)
                                            {
                                                ((TableController)vc2).dragDropFinished = false;
                                            }
                                        }
                                    }

                                    // The entire-table test runs at most once per controller per
                                    // area. Its result is cached here and reused for every other
                                    // cell of the same controller.
                                    Dictionary<ViewController, bool> isEntireTableSelectedDic = new Dictionary<ViewController, bool>();
                                    for (int j = 1; j <= rowCount; ++j)
                                    {
                                        for (int i = 1; i <= colCount; ++i)
                                        {
                                            ViewController vc = vcs[j - 1, i - 1];
                                            if (vc != null && !vc.view.isRefreshing)
                                            {
                                                // Indexing a Range with [j, i] is relative to the
                                                // area's top-left cell and 1-based, which matches
                                                // the loop bounds.
                                                Excel.Range cell = (Excel.Range)area[j, i];
                                                int row = top + j - 1;
                                                int column = left + i - 1;
                                                ExcelCoordinate ec = new ExcelCoordinate(row, column);

                                                ViewCoordinate vcoord = ec.toViewCoordinate(vc);

                                                if (vc.view is Com.Sas.Ses.OfficeIntegration.View.Table)
                                                {
                                                    Com.Sas.Ses.OfficeIntegration.View.Table viewTable =
                                                        (Com.Sas.Ses.OfficeIntegration.View.Table)vc.view;

                                                    // Autofit tables are flagged through
                                                    // book.viewNeedsRefresh as well as receiving the
                                                    // cell change.
                                                    if (viewTable.tableAction == Com.Sas.Ses.OfficeIntegration.View.Table.TableActionType.autofit)
                                                    {
                                                        book.viewNeedsRefresh(viewTable.name);
                                                    }
                                                }

                                                // Only the first cell of a view opens its
                                                // transaction. All of them are closed together after
                                                // the loop with the same handler wbrh.
                                                if (!viewTransactions.ContainsKey(vc.view))
                                                {
                                                    book.beginTransaction((WriteBackConsumerInterface)vc.view, vc.view);
                                                    viewTransactions.Add(vc.view, false);
                                                }

                                                object value = null;
                                                object formula = null;

                                                // For a cleared edit the value stays null, and only
                                                // the formula is read from the cell.
                                                if (!isSingleCell)
                                                {
                                                    value = ExcelRangeHelper.getValue(cell);
                                                }
                                                formula = cell.getFormulaInvariantAsObject();

                                                bool isEntireTableSelected;
                                                if (!isEntireTableSelectedDic.TryGetValue(vc, out isEntireTableSelected))
                                                {
                                                    //first time through - calculate and store
                                                    isEntireTableSelected = false;
                                                    // When content is cleared and the selection covers a
                                                    // whole table, no cell of that table is passed to
                                                    // vc.change. The table does not receive one change
                                                    // per cell for the clear.
                                                    if (isSingleCell && vc is TableController)
                                                    {
                                                        TableController tc = (TableController)vc;
                                                        isEntireTableSelected = 
                                                            tc.entireTableOnSelectedRange();
                                                    }
                                                    isEntireTableSelectedDic.Add(vc, isEntireTableSelected);
                                                }
                                                if(!isEntireTableSelected)
                                                    vc.change(vcoord, value, formula, dicByView, viewsRanges, wbrh, range);
                                            }
                                        }
                                    }

                                    // For each view, the ranges collected by vc.change are
                                    // combined by createRanges, with 30 passed, and the resulting
                                    // ranges are unmerged. The cast assumes every view in
                                    // viewsRanges is owned by a TableController.
                                    foreach (View v in viewsRanges.Keys)
                                    {
                                        if (viewsRanges[v] != null && viewsRanges[v].Count > 0)
                                        {
                                            Excel.Range[] rangeArray =
                                                ((TableController)getController(v)).
                                                createRanges(viewsRanges[v], 30);

                                            if (rangeArray != null)
                                            {
                                                foreach (Excel.Range r in rangeArray)
                                                {
                                                    r.MergeCells = false;
                                                }
                                            }
                                        }
                                    }

                                    // Transactions are ended only after every cell of the area has
                                    // been dispatched, so each view receives the area's changes as
                                    // one batch.
                                    foreach (View v in viewTransactions.Keys)
                                    {
                                        book.endTransaction((WriteBackConsumerInterface)v, wbrh);
                                    }

                                    if (viewTransactions != null)
                                    {
                                        // Because the dictionary is replaced after each area, an
                                        // edit spanning several areas opens and ends a new
                                        // transaction per view for each area.
                                        viewTransactions = new Dictionary<View, bool>();
                                    }
                                }
                                catch (System.Runtime.InteropServices.COMException e)
                                {
                                    // On a COM error the open transactions are still ended and the
                                    // dictionary is reset, so no view is left inside a
                                    // transaction. Other exceptions are only traced.
                                    Global.TraceException(e, e.Message);
                                    foreach (View v in viewTransactions.Keys)
                                    {
                                        book.endTransaction((WriteBackConsumerInterface)v, wbrh);
                                    }
                                    viewTransactions = new Dictionary<View, bool>();
                                }
                                catch (Exception e)
                                {
                                    Global.TraceException(e, e.Message);
                                }
                            }
                        }

                        // This runs after each area. Every held table has its hold cleared, and
                        // refresh(true) runs at most once, however many tables set
                        // refreshAfterOnChangeHold.
                        if (rangesForRelocations.Count > 0)
                        {
                            bool refreshNeeded = false;
                            // Every table's hold is cleared, and a single refresh runs if any
                            // table asked for one.
                            foreach (ViewController vc in rangesForRelocations)
                            {
                                Table t = (Table)((TableController)vc).view;
                                t.holdRefreshOnChange = false;
                                if (t.refreshAfterOnChangeHold)
                                {
                                    refreshNeeded = true;
                                }
                            }

                            if (refreshNeeded)
                            {
                                refresh(true);
                            }
                        }
                    }
                }
                // Column fitting and the formula-cell refresh follow the same condition as
                // dispatch: nothing is refreshing, and no view is refreshing.
                if (viewControllers != null && viewControllers.Length > 0)
                {
                    if (!book.isRefreshing && !android)
                    {
                        fitTableColumns();
                    }
                }

                if (viewControllers != null && viewControllers.Length > 0)
                {
                    if (!book.isRefreshing && !android)
                    {
                        // The no-argument overload passes null, so every sheet is a candidate for
                        // the rescan. In selective mode only the marked and never-scanned sheets
                        // are actually scanned.
                        refreshFormulaCellsProperty();
                    }
                }

                // Calculated values are refreshed for every table controller, even while the book
                // or a view is refreshing.
                if (viewControllers != null && viewControllers.Length > 0)
                {
                    foreach (ViewController vc in viewControllers)
                    {
                        if (vc is TableController)
                        {
                            ((TableController)vc).refreshCalculatedValueValues();
                        }
                    }
                }

                // Cell and name comments are cleared after every owned edit that gets this far.
                CommentController commentController = CommentController.Instance();
                if (commentController != null)
                {
                    commentController.clearComments(CommentType.cell);
                    commentController.clearComments(CommentType.name);
                }
            }
            catch (Exception e)
            {
                Global.TraceException(e, string.Empty);
            }

            // The write-back timer thread is notified only when the try body completes or throws.
            writebackTimerInterface.notifyTimerThread(this, false);
            pt.end();
            pt.display(Global.DebugMessageLevel.SEVERE, 100);
        }

        public bool anyViewControllersExist()
        {
            if(viewControllers != null && viewControllers.Length > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Counts as logged off only when a server provider exists and is neither logged in nor
        /// offline. A missing book or provider returns false, so the selection handler goes on.
        /// </summary>
        public bool isLoggedOff()
        {
            if (book == null || book.serverProvider == null)
                return false;
            if (!book.serverProvider.isLoggedIn() && !book.serverProvider.isOffline())
                return true;
            return false;
        }

        /// <summary>
        /// Routes a selection change to the controller under the selection's top-left cell, and
        /// tells the comment controller what is selected. It does nothing for other workbooks,
        /// during a book refresh or when logged off.
        /// </summary>
        public void OnSelectionChange(Excel.Worksheet ws, Excel.Range r)
        {
            if (!isOwner(ws))
            {
                return;
            }

            if (book.isRefreshing)
            {
                return;
            }

            if (isLoggedOff())
            {
                return;
            }
            ViewController vc = getController(new ExcelCoordinate(r.Row, r.Column), ws);

            //some cells like pieces of the calculation tree or context tree have their own
            //views and shouldn't be considered part of the parent table when finding
            //drag sources etc

            TableController tc = null;
            // Only table controllers are handled. Any other controller is treated like an empty
            // cell, and (-1, -1) is sent to the comment controller below.
            if (vc != null && vc is TableController)
            {
                tc = (TableController)vc;
                tc.resetDragSource();
            }

            CommentController commentController = CommentController.Instance();

            if (tc != null)
            {
                ExcelCoordinate ec = new ExcelCoordinate(r.Row, r.Column);
                ViewCoordinate vcoord = ec.toViewCoordinate(vc);
                
                // The table only sees the top-left coordinate of the selection, even when several
                // cells are selected.
                vc.selectionChange(vcoord);

                if(commentController != null)
                {
                    // For a multi-cell selection, coordinates are built only if the whole range
                    // fits inside one table. Otherwise the comment controller is told that nothing
                    // is selected, using (-1, -1). The table found by getVcoordsForRange is the
                    // first one containing the range, which can differ from tc.
                    if (r.Count > 1)
                    {
                        TableController tableController;
                        List<ViewCoordinate> vcoords = getVcoordsForRange(r, out tableController);
                        if (vcoords != null && vcoords.Count > 0)
                        {
                            commentController.cellsSelected(this, tableController, vcoords);
                        }
                        else
                        {
                            commentController.cellSelection(this, null, new ViewCoordinate(-1, -1));
                        }
                    }
                    else
                    {
                        commentController.cellSelection(this, tc, vcoord);
                    }
                }
            }
            else
            {
                if (commentController != null)
                {
                    commentController.cellSelection(this, null, new ViewCoordinate(-1, -1));
                }
            }
        }

        public void OnBeforeDoubleClick(Excel.Worksheet ws, Excel.Range r, ref bool cancel)
        {
            // The default false lets Excel carry out its own double-click action, such as editing
            // the cell, unless a controller cancels it below.
            cancel = false;

            if (!isOwner(ws))
            {
                return;
            }

            using (ExcelTypeWrapper<Excel.Application> appWrapper = workbook.eoa_Application())
            {
                Excel.Application app = appWrapper.excelObject;

                ExcelCoordinate ec = new ExcelCoordinate(r.Row, r.Column);

                ViewController vc = getController(ec, ws);

                if (vc != null)
                {
                    ViewCoordinate vcoord = ec.toViewCoordinate(vc);

                    StateProvider sp = null;

                    Excel.Workbook wb = this.workbook;
                    // The workbook reference is kept by AddRefComObject while ClientState is built
                    // from it, and released right after the state provider is created.
                    ApplicationController.AddRefComObject(wb, "DC_wb");

                    Excel.Range selectedRange = (Excel.Range)app.Selection;

                    ClientState cs = new ClientState(wb.Server(), this, ec, selectedRange, wb.Server().isFMSInstalled);
                    sp = StateProvider.createStateProvider(cs);

                    ApplicationController.ReleaseComObject(wb, "DC_wb");

                    // The controller decides first whether to cancel, using a state provider that
                    // carries the current selection.
                    cancel = vc.beforeDoubleClick(vcoord, sp);
                    // A single-cell double-click on a controller's anchor cell, its row and
                    // column, selects the whole view. It always cancels Excel's in-cell edit,
                    // overriding the result from beforeDoubleClick.
                    if ((vc.row == r.Row) && (vc.column == r.Column) && ((r.Rows.Count == 1) && (r.Columns.Count == 1)))
                    {
                        vc.select();

                        cancel = true;
                    }
                }
            }

        }

        /// <summary>
        /// Returns one view coordinate per cell, row by row, when the range lies entirely within
        /// one table. Otherwise it returns an empty list with tc null. For example, B2:C3 inside a
        /// table anchored at A1 gives four coordinates in the order B2, C2, B3, C3, each converted
        /// relative to that table.
        /// </summary>
        public List<ViewCoordinate> getVcoordsForRange(Excel.Range r, out TableController tc)
        {
            List<ViewCoordinate> vcoords = new List<ViewCoordinate>();

            //1. see if entire range occurs inside a table managed by a Table TableController
            if (isRangeInSingleTable(r, out tc))
            {
                for (int j = r.Row; j < r.Row + r.Rows.Count; j++)
                {
                    for (int i = r.Column; i < r.Column + r.Columns.Count; i++)
                    {
                        ExcelCoordinate ec = new ExcelCoordinate(j, i);
                        ViewCoordinate vcoord = ec.toViewCoordinate(tc);
                        vcoords.Add(vcoord);
                    }
                }
            }

            return vcoords;
        }

        /// <summary>
        /// Finds the first table controller on the same sheet whose inclusive bounds hold the whole
        /// range. The sheet is matched by an exact, case-sensitive name comparison.
        /// </summary>
        private bool isRangeInSingleTable(Excel.Range range, out TableController tc)
        {
            bool retval = false;

            tc = null;

            if (viewControllers != null && viewControllers.Length > 0)
            {
                foreach (ViewController vc in viewControllers)
                {
                    if (vc is TableController)
                    {
                        TableController cvc = (TableController)vc;

                        int Startcolumn = cvc.column;
                        int StartRow = cvc.row;
                        // The end edges are inclusive. A table at row 5 with height 3 covers rows
                        // 5 to 7, so a range over rows 6 to 7 fits, and one over rows 6 to 8 does
                        // not.
                        int Endcolumn = cvc.column + cvc.width - 1;
                        int EndRow = cvc.row + cvc.height - 1;

                        if (string.Equals(cvc.getSheet(), range.Worksheet.Name))
                            if ((range.Column >= Startcolumn) &&
                                (range.Row >= StartRow) &&
                                ((range.Column + range.Columns.Count - 1) <= Endcolumn) &&
                                ((range.Row + range.Rows.Count - 1) <= EndRow))
                            {
                                retval = true;
                                tc = cvc;
                                break;
                            }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// A null sheet is never owned. Otherwise the sheet's parent is compared with this.workbook
        /// as object references.
        /// </summary>
        private bool isOwner(Excel.Worksheet ws)
        {
            if (ws == null)
            {
                return false;
            }
            using (ExcelTypeWrapper<object> parentWrapper = (ExcelTypeWrapper<object>)ws.eoa_Parent())
            {
                object parent = parentWrapper.excelObject;
                return (parent == this.workbook);
            }
        }

        //do not deleteCommandButtons outside of the view controller or you will double delete
        internal void cleanRMBMenus()
        {
            /*
             * Remove the RMB menu
             */

            if (_commandButtonControlAL != null)
            {
                // Click handlers are detached only when _clickEventHandler is set, but the list of
                // buttons is cleared in every case.
                if (this._clickEventHandler != null)
                {
                    foreach (Office.CommandBarControl[] commandButtonControlArray in _commandButtonControlAL)
                    {
                        if (commandButtonControlArray != null && commandButtonControlArray.Length > 0)
                        {
                            foreach (Office.CommandBarControl buttonControl in commandButtonControlArray)
                            {
                                if (buttonControl != null)
                                {
                                    if (buttonControl is Office.CommandBarButton)
                                    {
                                        ((Office.CommandBarButton)buttonControl).Click -= _clickEventHandler;
                                    }
                                }
                            }
                        }
                    }
                }

                _commandButtonControlAL.Clear();
            }

            using (ExcelTypeWrapper<Excel.Application> appWrapper = workbook.eoa_Application())
            {
                Excel.Application app = appWrapper.excelObject;

                Office.CommandBar m_commandBar =
                    app.CommandBars[Constants.FMSConstantExcelWorksheetCellMenu];
            }

            // Each controller deletes its own buttons. An exception from one controller is
            // discarded, so the remaining controllers still run.
            if (viewControllers != null && viewControllers.Length > 0)
            {
                foreach (ViewController vc in viewControllers)
                {
                    try
                    {
                        vc.deleteCommandButtons();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Cached formula-cell range of one worksheet. _formulaCells holds at most one of these per
        /// sheet name, as updateFormulaCells keeps that rule.
        /// </summary>
        public class FormulaCellRange
        {
            /** The name of the worksheet which holds all the formula cells  */
            public string wsName;

            /** The range which describes all cells with formulas in the worksheet */
            public Excel.Range formulaCells = null;

            /// <summary>
            /// Both stay -1 until updateFormulaCells finds the sheet's last used row and column.
            /// That happens only when a formula range exists and the Find calls succeed.
            /// </summary>
            public int lastrow = -1;
            public int lastcolumn = -1;
        }

        /// <summary>
        /// Linear lookup by exact, case-sensitive sheet name. It returns null when the cache is
        /// empty, when the name is null or when no entry matches. An entry with a null range still
        /// counts as a match.
        /// </summary>
        public FormulaCellRange getFormulaCells(string worksheetName)
        {
            if (_formulaCells != null && _formulaCells.Length > 0)
            {
                if (worksheetName == null)
                {
                    return null;
                }
                foreach (FormulaCellRange formulaCells in _formulaCells)
                {
                    if (worksheetName.CompareTo(formulaCells.wsName) == 0)
                    {
                        return formulaCells; 
                    }
                }
            }
            return null;
        }

        /**
         *Stores the range of formula cells for the given worksheet and records the sheet's last used row and column
         *@param ws the worksheet the formula cells belong to
         *@param fs range that contains all formula cells, or null if none exist
         */
        private void updateFormulaCells(Excel.Worksheet ws, Excel.Range fs)
        {
            // Copies the cache into a list. An existing entry for the sheet is updated in place,
            // and a new entry is appended. The array is replaced only at the end.
            ArrayList al = null;
            string n = null;
            FormulaCellRange newFCR = null;
            if (_formulaCells == null || _formulaCells.Length <= 0)
            {
                al = new ArrayList();
            }
            else
            {
                al = new ArrayList(_formulaCells);
                foreach (FormulaCellRange fcr in _formulaCells)
                {
                    n = (ws).Name;
                    if (n.CompareTo(fcr.wsName) == 0)
                    {
                        newFCR = fcr;
                        break;
                    }
                }
            }
            if (newFCR == null)
            {
                newFCR = new FormulaCellRange();
                // A null fs is still stored as an entry. In selective mode, getFormulaCells then
                // reports the sheet as done, so it is skipped until it is marked again.
                newFCR.formulaCells = null;
                newFCR.wsName = (ws).Name;
                al.Add(newFCR);
            }
            try
            {
                newFCR.formulaCells = fs;
            }
            catch (Exception)
            {
            }
            _ptFindCells.start();
            try
            {
                if (fs != null)
                {
                    Excel.Range wsCells = ws.Cells;
                    // Searching for "*" backwards wraps from the first cell to the last used one,
                    // first by rows and then by columns. For example, content that ends at row 120
                    // and in column F gives a lastrow of 120 and a lastcolumn of 6.
                    newFCR.lastrow = wsCells.Find("*", Type.Missing, Type.Missing, Type.Missing, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlPrevious, Type.Missing, Type.Missing, Type.Missing).Row;
                    newFCR.lastcolumn = wsCells.Find("*", Type.Missing, Type.Missing, Type.Missing, Excel.XlSearchOrder.xlByColumns, Excel.XlSearchDirection.xlPrevious, Type.Missing, Type.Missing, Type.Missing).Column;

                    Global.DebugMessage("Find on Cells (" + newFCR.lastrow + "r, " + newFCR.lastcolumn + "c, " + (newFCR.lastrow * newFCR.lastcolumn) + " cells).", Global.DebugMessageLevel.SEVERE);
                }
            }
            catch (Exception)
            {
            }
            _ptFindCells.end();
            // Replacing the array, rather than editing it, lets a new entry appear. Entries that
            // already existed are shared objects and have been changed in place.
            _formulaCells = (FormulaCellRange[])al.ToArray(typeof(FormulaCellRange));
        }

        /**
         * 
         * Client needs to know what cells contain formulas, so we must create a property
         * to store these cells in the workbook.  This function takes snapshot of all
         * the current cells that contain formulas and adds the range to the property 
         * consisting of ranges. 
         * 
         */
        private void refreshFormulaCellsProperty()
        {
            // Null means no single sheet is requested, and every worksheet is considered.
            refreshFormulaCellsProperty(null);
        }
        private void refreshFormulaCellsProperty(string wsNameToRefresh)
        {
            // During a book refresh, formula cells are fetched only when the book allows it.
            if (book != null && book.inBookRefresh && !book.allowFormulaCellsFetch)
                return;

            if (book != null && book.ptFormulaCells != null)
            {
                book.ptFormulaCells.start();
            }

            Excel.Sheets sheets = null;

            try
            {
                sheets = workbook.Worksheets;
                if (sheets == null)
                {
                    return;
                }

                PerfTimer ptUsedRange = new PerfTimer("{0}s spent in UsedRange.SpecialCells.");
                PerfTimer ptGetWorkbookMaxRows = new PerfTimer("{0}s spent in getWorkbookMaxRows.");
                PerfTimer ptUpdateFormulaCells = new PerfTimer("{0}s spent in updateFormulaCells.");
                // _ptFindCells is recreated on each call, so the Find timing shown at the end
                // covers only this refresh.
                _ptFindCells = new PerfTimer("   -- {0}s spent in updateFormulaCells doing Find on Cells.");
                foreach (object wso in sheets)
                {
                    Excel.Worksheet ws = (Excel.Worksheet)wso;
                    string wsName = ((Excel._Worksheet)ws).Name;

                    // With a sheet name given, only the sheet of that name is processed.
                    if (wsNameToRefresh == null || wsNameToRefresh.CompareTo(wsName) == 0)
                    {
                        // The hidden sheets take their formula ranges from the managers instead of
                        // a SpecialCells scan. Each call replaces the sheet's entry, so when both
                        // managers exist the entry ends up holding the range from
                        // getCalculatedMemberManager.
                        if ((wsName.CompareTo(Constants.FMSConstantWorksheetFMSSheetHidden) == 0)
                            || (wsName.CompareTo(HiddenWorksheet.SheetName) == 0))
                        {
                            HiddenCalculatedValueManager hcvm = this.getHiddenCalculatedValueManager();
                            if (hcvm != null)
                            {
                                try
                                {
                                    Excel.Range fs = hcvm.getFormulaCells();
                                    updateFormulaCells(ws, fs);
                                }
                                catch
                                {
                                }
                            }

                            CalculatedMemberManager cmm = this.getCalculatedMemberManager();
                            if (cmm != null)
                            {
                                try
                                {
                                    Excel.Range fs = cmm.getFormulaCells();
                                    updateFormulaCells(ws, fs);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        else
                        {
                            // In selective mode a sheet already in the cache is skipped unless it
                            // is marked. A marked sheet is unmarked and then rescanned. For
                            // example, the first call caches Sheet1, an edit marks it, and the
                            // next call rescans Sheet1 while leaving unmarked cached sheets alone.
                            if (_selectiveFormulaCellRangeUpdating)
                            {
                                bool flag = (getFormulaCells(wsName) != null);
                                bool mark = _dictWorksheetNeedsFormulaCellRangeUpdate.ContainsKey(wsName);

                                if ((flag) && !mark)
                                {
                                    //its already done
                                    continue;
                                }
                                if (mark)
                                {
                                    _dictWorksheetNeedsFormulaCellRangeUpdate.Remove(wsName);
                                }
                            }

                            Global.DebugMessage("Attempting to refresh formula cells for sheet " + wsName, Global.DebugMessageLevel.SEVERE);
                            try
                            {
                                Excel.Range fs = null;
                                OriginalExcelSettings origExcelSettings = null;
                                ptUsedRange.start();
                                try
                                {
                                    // Events are disabled while SpecialCells runs, and thaw
                                    // restores the original settings in the finally block. If
                                    // freeze failed, nothing is restored.
                                    RequestedExcelSettings req = new RequestedExcelSettings();
                                    req.enableEvents = false;
                                    req.excelSettingsChangeFlag = Constants.ExcelSettingsChange_EnableEvents;
                                    origExcelSettings = freeze(req);

                                    SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = true;
                                    fs = ws.UsedRange.SpecialCells(Excel.XlCellType.xlCellTypeFormulas, Type.Missing);
                                }
                                catch (System.Runtime.InteropServices.COMException e)
                                {
                                    // Only a COMException with this one error code is absorbed,
                                    // leaving fs null, which is then stored as an empty formula
                                    // range. Any other error goes to the outer catch, and the
                                    // sheet's entry stays unchanged.
                                    if (e.ErrorCode != -2146827284)
                                        throw;
                                }
                                finally
                                {
                                    SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = false;
                                    if (origExcelSettings != null)
                                    {
                                        thaw(origExcelSettings);
                                    }
                                }
                                ptUsedRange.end();

                                try
                                {
                                    if (fs != null)
                                    {
                                        Global.DebugMessage(wsName + " has " + fs.Cells.Count + " formula cells.", Global.DebugMessageLevel.SEVERE);
                                    }
                                }
                                    catch
                                {
                                }
                                ptGetWorkbookMaxRows.start();
                                // A single formula area that spans the full sheet in both
                                // directions is not cached, and the loop moves on to the next
                                // sheet.
                                if (fs != null && fs.Areas.Count == 1)
                                {
                                    Excel.Range fscells = fs.Areas[1];
                                    if (fscells.Rows.Count >= ApplicationController.getWorkbookMaxRows(workbook) &&
                                        fscells.Columns.Count >= ApplicationController.getWorkbookMaxColumns(workbook))
                                    {
                                        //this is the one in 25M rows!!!
                                        continue;
                                    }
                                }
                                ptGetWorkbookMaxRows.end();

                                ptUpdateFormulaCells.start();
                                updateFormulaCells(ws, fs);
                                ptUpdateFormulaCells.end();
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                ptUsedRange.display(Global.DebugMessageLevel.SEVERE, 100);
                ptGetWorkbookMaxRows.display(Global.DebugMessageLevel.SEVERE, 100);
                ptUpdateFormulaCells.display(Global.DebugMessageLevel.SEVERE, 100);
                _ptFindCells.display(Global.DebugMessageLevel.SEVERE, 100);
            }
            catch
            {
            }
            finally
            {
                // The Sheets collection is released even when the loop throws.
                Helper.ReleaseComObject("BookController refreshFormulaCellsProperty - Excel.Sheets", sheets);
            }

            if (book != null && book.ptFormulaCells != null)
            {
                book.ptFormulaCells.end();
            }
        }

        /**
         * Siginificance of this function is to get called when an actual intended view is
         * being created, not some intermidiate state of a view before it becomes a view
         * that we god to keep    .
         * @param view pf interface type View
         */
        public virtual void onCreate(View v)
        {
            // The new controller is added to a copy of the array, and the array is replaced.
            // vc.onCreate runs only after the new array, with the controller in it, is installed.
            ViewController vc = createViewController(v, true);
            ArrayList al;
            if (viewControllers != null && viewControllers.Length > 0)
            {
                al = new ArrayList(viewControllers);
            }
            else
            {
                al = new ArrayList();
            }
            al.Add(vc);
            viewControllers = (ViewController[])al.ToArray(typeof(ViewController));

            vc.onCreate(v);
        }

        /**
         * @param view of interface type View
         */
        public virtual void onDestroy(View v)
        {
            if (v == null)
            {
                return;
            }

            if (viewControllers == null || viewControllers.Length <= 0)
            {
                return;
            }
            
            // Nothing happens when the view has no controller. Otherwise the controller's own
            // onDestroy runs before it is removed from the array.
            ViewController vc = getController(v);
            if (vc == null)
            {
                return;
            }
            vc.onDestroy(v);

            ArrayList al = new ArrayList(viewControllers);
            // ArrayList.Remove takes out the first matching entry, and a new array without it
            // replaces the old one.
            al.Remove(vc);
            viewControllers = (ViewController[])al.ToArray(typeof(ViewController));
        }
        
        public void refreshAllTables()
        {
            refreshAllTables(null);
        }
    }
}
