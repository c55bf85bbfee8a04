/*
 * Binds a model view to a named range in an Excel workbook and keeps the two in step. The range is
 * found through the name held in excelName. The cached worksheet is searched first, then every
 * worksheet, and the block's position and size stay cached until the next refreshRangeAndWorksheet
 * call; the row, column, height and width properties and getWorksheet all read through that cache.
 * setPosition and resize move, grow or shrink the named block through COM calls, and onDestroy
 * removes the name. Command-bar clicks and double-clicks run verbs taken from the view and from
 * this controller, with beforeDoVerb and afterDoVerb around each run, while preRefresh saves the
 * position that isMoving later compares against.
 */
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.FM.Common;
using SAS.FM.Images;
using SAS.Shared.MSOffice;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PririTor
{
    /// <summary>
    /// Controller for one view placed on a worksheet; its parent chain must lead to a
    /// BookController, because getBookController is used by almost every member to reach the
    /// workbook.
    /// </summary>
    public class ViewController : Controller, ViewEventInterface, ViewInterface
    {
        public View view { get { return _view; } set { _view = value; } }
        public string excelName { get { return _excelName; } set { _excelName = value; } }

        /// <summary>
        /// These four properties read through the cached range and return -1 when excelName cannot
        /// be resolved; a read with nothing cached can trigger a scan of every worksheet.
        /// </summary>
        public int row { get { return getRow(); } }
        public int column { get { return getColumn(); } }
        public int height { get { return getHeight(); } }
        public int width { get { return getWidth(); } }
        /// <summary>
        /// Non-null only between beforeDoVerb and afterDoVerb, that is while a verb started by a
        /// click or double-click is running.
        /// </summary>
        public Verb runningVerb { get { return _runningVerb; } }
        public string diagnosticsString { get { return _diagnosticsString; } }

        /// <summary>
        /// Each element is an array of command-bar controls; deleteCommandButtons unhooks and
        /// deletes them and then empties the list.
        /// </summary>
        ArrayList _commandButtonControlAL = new ArrayList();
        /// <summary>
        /// Position saved by preRefresh for isMoving; until the first save the row and column are
        /// -1 and the sheet is empty, so a placed view reads as moving.
        /// </summary>
        int _previousColumn = -1, _previousRow = -1;
        string _previousSheet = "";

        /// <summary>
        /// Gives the view the book model of the nearest BookController ancestor and then has the
        /// view link or unlink its relationships.
        /// </summary>
        public ViewController(View view, Controller parent) : base(parent)
        {
            this.view = view;
            view.book = getBookController().book;
            view.linkUnlinkViewRelationships();
        }

        public virtual void init() { }

        /// <summary>
        /// Returns origName with the replacement prefix when it has the shape of a cell reference
        /// (one to three letters followed only by digits, or only digits); any other name is
        /// returned as it is.
        /// </summary>
        private static string checkCellRef(string origName)
        {
            string validName = origName;
            int lastChar = 0, firstDigit = 0;
            // origName must be non-empty, because index 0 is read before any length check; a name
            // starting with an underscore skips all checks and is kept.
            char ch = origName[0];
            if (ch != '_')
            {
                // Counts leading letters, stopping at four, and records the index of the first
                // non-letter in firstDigit.
                for (int i = 0; i < origName.Length; ++i)
                {
                    ch = origName[i];
                    if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))
                    {
                        lastChar++;
                        if (lastChar >= 4) break;
                    }
                    else
                    {
                        firstDigit = i;
                        break;
                    }
                }

                // Example: "AB12" has two letters and firstDigit 2, and its tail "12" is all
                // digits, so it gets the prefix; "ABCD1" reaches four letters and is kept. "ABC"
                // leaves firstDigit at 0, so the digit check fails on its first letter and it is
                // kept.
                if (lastChar < 4)
                {
                    bool isName = true;
                    for (int i = firstDigit; i < origName.Length; ++i)
                    {
                        ch = origName[i];
                        if ((ch < '0') || (ch > '9'))
                        {
                            isName = false;
                            break;
                        }
                    }
                    if (isName)
                        validName = Constants.FMSConstantInvalidStringReplacement + origName;
                }
            }
            return validName;
        }

        /// <summary>
        /// Lazily resolves the named range; returns null when no worksheet holds excelName.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range getRange()
        {
            if (_range == null)
                refreshRangeAndWorksheet();
            return _range;
        }
        public void select()
        {
            Microsoft.Office.Interop.Excel.Range range = getRange();
            if (range == null) return;

            range.Select();
        }
        /// <summary>
        /// Makes excelName cover the height-by-width block whose top-left cell is (wsRow, wsColumn)
        /// on the given sheet, and does nothing if it already does.
        /// </summary>
        public void setPosition(int wsRow, int wsColumn, int height, int width, string sheet)
        {
            Microsoft.Office.Interop.Excel.Worksheet ws = getWorksheet();
            // With no cached worksheet, the sheet is matched by name without regard to case; if
            // several match, the last one wins, and an empty or null sheet name falls back to the
            // workbook's active sheet.
            if (ws == null)
            {
                if (sheet != null && sheet.Length > 0 && sheet.CompareTo("") != 0)
                {
                    Microsoft.Office.Interop.Excel.Sheets worksheets = getBookController().workbook.Worksheets;
                    foreach (object sheetObj in worksheets)
                    {
                        if (sheetObj is Microsoft.Office.Interop.Excel.Worksheet)
                        {
                            Microsoft.Office.Interop.Excel.Worksheet ws2 = (Microsoft.Office.Interop.Excel.Worksheet)sheetObj;
                            if (ws2.Name.ToUpper().CompareTo(sheet.ToUpper()) == 0)
                            {
                                ws = ws2;
                            }
                        }
                    }
                    // Releases the Sheets collection obtained above; the worksheet chosen from it
                    // is still used below.
                    Helper.ReleaseComObject("ViewController setPosition - Excel.Sheets", worksheets);
                }
                else
                    ws = getBookController().workbook.ActiveSheet;
            }
            if (ws == null)
                return;
            // A COM failure here only means the name does not resolve on this sheet; cRange stays
            // null and the name is created below.
            Microsoft.Office.Interop.Excel.Range cRange = null;
            try
            {
                Reflector.SuppressExceptionReporting = true;
                cRange = ws.get_Range(excelName, Type.Missing);
            }
            catch (System.Runtime.InteropServices.COMException) { }
            finally
            {
                Reflector.SuppressExceptionReporting = false;
            }

            // The name already covers exactly the requested block, so nothing is renamed.
            if (cRange != null && cRange.Row == (int)wsRow && cRange.Column == (int)wsColumn && cRange.Rows.Count == height && cRange.Columns.Count == width)
            {
                return;
            }

            // Example: wsRow 5, wsColumn 2, height 3, width 4 spans cells (5,2) through (7,5);
            // assigning Name points excelName at that block.
            Microsoft.Office.Interop.Excel.Range minRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[(int)wsRow, (int)wsColumn];
            Microsoft.Office.Interop.Excel.Range maxRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[(int)(wsRow + (height - 1)), (int)(wsColumn + (width - 1))];
            cRange = ws.get_Range(minRange, maxRange);
            cRange.Name = excelName;
        }
        /// <summary>
        /// Verbs contributed by this controller; the base returns null, which getAllVerbs treats as
        /// none.
        /// </summary>
        public virtual ControllerVerb[] getVerbs(StateProvider sp, bool menusAlwaysOn)
        {
            return null;
        }
        /// <summary>
        /// Wraps each view verb in a ControllerVerb and appends this controller's own verbs after
        /// them, so view verbs are searched first.
        /// </summary>
        public virtual ControllerVerb[] getAllVerbs(StateProvider sp, bool menusAlwaysOn)
        {
            ArrayList viewVerbs = new ArrayList();
            Verb[] verbs = view.getVerbs(sp, menusAlwaysOn);
            if (verbs != null && verbs.Length > 0)
            {
                foreach (Verb v in verbs)
                {
                    viewVerbs.Add(new ControllerVerb(v));
                }
            }
            ControllerVerb[] viewCVerbs = (ControllerVerb[])viewVerbs.ToArray(typeof(ControllerVerb));
            ControllerVerb[] myCVerbs = getVerbs(sp, menusAlwaysOn);

            int viewCVLength = (viewCVerbs != null ? viewCVerbs.Length : 0);
            int myCVLength = (myCVerbs != null ? myCVerbs.Length : 0);

            // Example: two view verbs and one controller verb give an array of three, with the
            // controller verb at index 2.
            ControllerVerb[] cVerbs = new ControllerVerb[viewCVLength + myCVLength];
            for (int i = 0; i < viewCVLength; i++)
            {
                cVerbs[i] = viewCVerbs[i];
            }
            for (int i = 0; i < myCVLength; i++)
            {
                cVerbs[i + viewCVLength] = myCVerbs[i];
            }

            return cVerbs;
        }
        /// <summary>
        /// Saves the current position and sheet so that isMoving can later tell whether the block
        /// has moved.
        /// </summary>
        public override void preRefresh()
        {
            _previousColumn = column;
            _previousRow = row;
            _previousSheet = getSheet();
        }
        public override void onRefresh()
        {
        }
        public override void postRefresh()
        {
            var formulaCells = this.getBookController().formulaCells;
        }

        /// <summary>
        /// Removes the view's command buttons, ignoring any failure, and then deletes every
        /// workbook name equal to excelName.
        /// </summary>
        public virtual void onDestroy(View v)
        {
            // clean up commandbuttons related to this view
            try
            {
                deleteCommandButtons();
            }
            catch { }

            BookController b = getBookController();
            if (b == null)
            {
                return;
            }

            // Names is a 1-based COM collection, hence i + 1; names are matched against excelName
            // with a case-sensitive string comparison.
            Microsoft.Office.Interop.Excel.Names allNames = b.workbook.Names;
            if (allNames != null && allNames.Count > 0)
            {
                for (int i = 0; i < allNames.Count; ++i)
                {
                    Microsoft.Office.Interop.Excel.Name n = allNames.Item(i + 1, Type.Missing, Type.Missing);
                    if (n.Name.CompareTo(this.excelName) == 0)
                    {
                        n.Delete();
                    }
                }
            }
        }

        public virtual void onCreate(View v) { }

        /// <summary>
        /// Returns null when excelName cannot be found on any worksheet.
        /// </summary>
        public virtual string getSheet()
        {
            Microsoft.Office.Interop.Excel.Worksheet ws = getWorksheet();
            if (ws == null)
                return null;
            return ws.Name;
        }

        /// <summary>
        /// Returns the cached top row, or -1 when the range cannot be resolved; getColumn,
        /// getHeight and getWidth follow the same pattern.
        /// </summary>
        public virtual int getRow()
        {
            if (getRange() == null)
                return -1;
            return this._row;
        }
        public virtual int getColumn()
        {
            if (getRange() == null)
                return -1;
            return this._column;
        }
        public virtual int getHeight()
        {
            if (getRange() == null)
                return -1;
            return this._height;
        }
        public virtual int getWidth()
        {
            if (getRange() == null)
                return -1;
            return this._width;
        }

        /// <summary>
        /// Delegates to the view; nothing here adds to or stores the setting.
        /// </summary>
        protected DisplaySetting getDisplaySetting()
        {
            return view.getDisplaySetting();
        }
        /// <summary>
        /// Walks up the parent links until it reaches a BookController; the loop has no other exit.
        /// </summary>
        protected BookController getBookController()
        {
            Controller parent = this;
            while (!(parent is BookController))
                parent = parent.parent;
            return (BookController)parent;
        }

        /// <summary>
        /// Re-resolves excelName and refills the cached range, worksheet, position and size.
        /// </summary>
        public void refreshRangeAndWorksheet()
        {
            // Clears the cache first, so a failed lookup leaves the range null and every number at
            // -1.
            this._range = null;
            this._row = -1;
            this._column = -1;
            this._height = -1;
            this._width = -1;

            BookController b = getBookController();
            if (b == null)
            {
                return;
            }

            // The cached worksheet is tried first, which avoids scanning every sheet when the name
            // has stayed on the same sheet.
            if (_worksheet != null)
            {
                Microsoft.Office.Interop.Excel.Range ws_range = null;
                try
                {
                    Reflector.SuppressExceptionReporting = true;
                    ws_range = _worksheet.get_Range(excelName, Type.Missing);
                    Reflector.SuppressExceptionReporting = false;
                    if (ws_range != null)
                    {
                        _range = ws_range;
                        _row = ws_range.Row;
                        _column = ws_range.Column;
                        _height = ws_range.Rows.Count;
                        _width = ws_range.Columns.Count;
                        return;
                    }
                }
                catch (System.Runtime.InteropServices.COMException) { }
                catch (Exception e)
                {
                    Global.TraceException(e);
                }
                finally
                {
                    Reflector.SuppressExceptionReporting = false;
                }
            }

            // Scans the worksheets in workbook order and takes the first one on which excelName
            // resolves; if none does, _worksheet stays null and later calls to getWorksheet will
            // scan again.
            this._worksheet = null;
            Microsoft.Office.Interop.Excel.Sheets worksheets = b.workbook.Worksheets;
            foreach (object sheetObj in worksheets)
            {
                try
                {
                    // A COM exception from get_Range only means the name is not on this sheet;
                    // other exceptions are traced and the scan moves on to the next sheet.
                    if (sheetObj is Microsoft.Office.Interop.Excel.Worksheet)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)sheetObj;
                        Microsoft.Office.Interop.Excel.Range ws_range = null;
                        Reflector.SuppressExceptionReporting = true;
                        ws_range = ws.get_Range(excelName, Type.Missing);
                        Reflector.SuppressExceptionReporting = false;
                        if (ws_range != null)
                        {
                            _range = ws_range;
                            _worksheet = ws;
                            _row = ws_range.Row;
                            _column = ws_range.Column;
                            _height = ws_range.Rows.Count;
                            _width = ws_range.Columns.Count;
                            break;
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException) { /* too many of these */ }
                catch (Exception e)
                {
                    Global.TraceException(e);
                }
                finally
                {
                    Reflector.SuppressExceptionReporting = false;
                }
            }

            Helper.ReleaseComObject("ViewController refreshRangeAndWorksheet - Excel.Sheets", worksheets);
            return;
        }

        /// <summary>
        /// Removes the view from its book when its named range can no longer be found; it does
        /// nothing while the view is being deleted or refreshed.
        /// </summary>
        public void validate()
        {
            if (view.isDeleting)
                return;
            if (view.isRefreshing)
                return;
            refreshRangeAndWorksheet();

            if (getWorksheet() != null)
                return;

            BookController b = getBookController();
            if (b == null || b.book == null)
            {
                return;
            }

            // No worksheet holds excelName any more, so the view is taken out of the book model.
            b.book.removeView(view);
        }

        public Microsoft.Office.Interop.Excel.Worksheet getWorksheet()
        {
            if (_worksheet == null)
            {
                refreshRangeAndWorksheet();
            }
            return this._worksheet;
        }
        /// <summary>
        /// True when ecoord falls inside the view's block on the worksheet ws; the worksheet check
        /// compares object references.
        /// </summary>
        public bool containsCell(ExcelCoordinate ecoord, Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            if (this.getWorksheet() != ws)
            {
                return false;
            }
            int myRow = row;
            int myColumn = column;

            if (myRow == -1 || myColumn == -1) { return false; }
            // Example: a block at row 3, column 2 with height 4 and width 2 accepts rows 3 to 6
            // and columns 2 to 3.
            if (ecoord.row < myRow || ecoord.row > (myRow + height - 1))
                return false;
            if (ecoord.column < myColumn || ecoord.column > (myColumn + width - 1))
                return false;

            return true;
        }

        /// <summary>
        /// Grows or shrinks the named block to height rows and width columns by deleting or
        /// inserting worksheet cells, with screen updating off and refreshing of this controller
        /// frozen in the book.
        /// </summary>
        protected void resize(int height, int width)
        {
            // Sets the view's refreshing flag for the whole resize, which makes validate return
            // early; the earlier value is put back afterwards, including on the early return
            // below.
            bool wasRefreshing = view.isRefreshing;
            view.isRefreshing = true;

            if (row == -1 || column == -1)
            {
                view.isRefreshing = wasRefreshing;
                return;
            }

            BookController b = getBookController();

            if (b != null)
            {
                // Freezing is matched by the unfreeze at the end, after positions have been
                // updated.
                b.freezeViewControllerRefreshing(this);
            }

            Microsoft.Office.Interop.Excel.Worksheet ws = this.getWorksheet();
            Microsoft.Office.Interop.Excel.Application app = ws.Application;
            ApplicationController.AddRefComObject(app, "LL");
            // Screen updating is switched off only if it was on, and the finally block restores
            // the saved value.
            bool appScreenUpdating = app.ScreenUpdating;
            if (appScreenUpdating)
            {
                app.ScreenUpdating = false;
            }

            int deleteRow, deleteColumn;
            // Asks a subclass where rows or columns should be deleted or inserted; the default -1
            // means the trailing edge of the block is used.
            getUIPoint(height, width, out deleteRow, out deleteColumn);
            try
            {
                // Refreshes so that this.height and this.width hold the current size; in this
                // method the parameters height and width are the target size.
                refreshRangeAndWorksheet();

                int srow = row;
                int scol = column;

                // Rows are shrunk first, then columns, and rows and columns are grown after that,
                // with a refresh after each step so the next step sees the new size.
                if (height < this.height)
                {
                    // Example: srow 10, current height 8, target 5 deletes rows 15 to 17; with
                    // deleteRow 12 the three rows deleted are 12 to 14 instead.
                    int dStart = srow + height, dEnd = srow + (this.height - 1);
                    if (deleteRow != -1 && deleteRow > srow && deleteRow <= dStart)
                    {
                        dStart = deleteRow;
                        dEnd = deleteRow + (this.height - height) - 1;
                    }

                    Microsoft.Office.Interop.Excel.Range delMinRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[dStart, scol];
                    Microsoft.Office.Interop.Excel.Range delMaxRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[dEnd, scol + (this.width - 1)];
                    Microsoft.Office.Interop.Excel.Range delRange = ws.get_Range(delMinRange, delMaxRange);
                    delRange.MergeCells = false;
                    // Whole worksheet rows are deleted, so content beside the view on those rows
                    // is removed as well.
                    delRange.EntireRow.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftUp);
                    refreshRangeAndWorksheet();
                }

                if (width < this.width)
                {
                    // Same pattern as the row case, but only the cells inside the view's rows are
                    // deleted and the rest of each row shifts left.
                    int dStart = scol + width, dEnd = scol + (this.width - 1);
                    if (deleteColumn != -1 && deleteColumn > scol && deleteColumn <= dStart)
                    {
                        dStart = deleteColumn;
                        dEnd = deleteColumn + (this.width - width) - 1;
                    }

                    Microsoft.Office.Interop.Excel.Range delMinRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[srow, dStart];
                    Microsoft.Office.Interop.Excel.Range delMaxRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[srow + (this.height - 1), dEnd];
                    Microsoft.Office.Interop.Excel.Range delRange = ws.get_Range(delMinRange, delMaxRange);
                    delRange.MergeCells = false;
                    delRange.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    refreshRangeAndWorksheet();
                }
                if (height > this.height)
                {
                    // Example: srow 10, current height 5, target 8 gives dStart 14 and dEnd 16;
                    // whole rows are inserted at the block's last row, so they land inside the
                    // named range and it grows by three.
                    int dStart = srow + this.height - 1, dEnd = srow + (this.height - 1 - 1) + (height - this.height);
                    Microsoft.Office.Interop.Excel.Range deletedRange = null;
                    // A deleteRow inside the block moves the insert point there, and the same
                    // count of rows is inserted.
                    if (deleteRow != -1 && deleteRow > srow)
                    {
                        if (deleteRow <= dStart)
                        {
                            dStart = deleteRow;
                            dEnd = deleteRow + (height - this.height) - 1;
                        }
                        else if (deleteRow == (dStart + 1))
                        {
                            // deleteRow is the row just below the block; inserting there alone
                            // would not grow the name. So the name is first stretched one row
                            // down, and after the insert it is reset to the stretched range minus
                            // its last row.
                            dStart = deleteRow;
                            dEnd = deleteRow + (height - this.height) - 1;
                            Microsoft.Office.Interop.Excel.Range delRangeMin = (Microsoft.Office.Interop.Excel.Range)ws.Cells[_range.Row, _range.Column];
                            Microsoft.Office.Interop.Excel.Range delRangeMax = (Microsoft.Office.Interop.Excel.Range)ws.Cells[_range.Row + (_range.Rows.Count - 1) + 1, _range.Column + (_range.Columns.Count - 1)];
                            deletedRange = ws.get_Range(delRangeMin, delRangeMax);
                            deletedRange.Name = excelName;
                        }
                    }
                    Microsoft.Office.Interop.Excel.Range insMinRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[dStart, scol];
                    Microsoft.Office.Interop.Excel.Range insMaxRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[dEnd, scol + (this.width - 1)];
                    Microsoft.Office.Interop.Excel.Range insRange = ws.get_Range(insMinRange, insMaxRange);

                    // Clears cut or copy mode so that the insert adds empty rows and does not
                    // place pending copied cells.
                    app.CutCopyMode = 0;
                    insRange.EntireRow.Insert(Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftDown, Type.Missing);

                    if (deletedRange != null)
                    {
                        Microsoft.Office.Interop.Excel.Range minRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[deletedRange.Row, deletedRange.Column];
                        Microsoft.Office.Interop.Excel.Range maxRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[deletedRange.Row + (deletedRange.Rows.Count - 1) - 1, deletedRange.Column + (deletedRange.Columns.Count - 1)];
                        deletedRange = ws.get_Range(minRange, maxRange);
                        deletedRange.Name = excelName;
                    }

                    refreshRangeAndWorksheet();
                }
                if (width > this.width)
                {
                    // Column version of the row growth above; cells are inserted only within the
                    // view's rows and shifted right, and the same deleteColumn handling applies.
                    int dStart = scol + this.width - 1, dEnd = scol + (this.width - 1 - 1) + (width - this.width);
                    Microsoft.Office.Interop.Excel.Range deletedRange = null;
                    if (deleteColumn != -1 && deleteColumn > scol)
                    {
                        if (deleteColumn <= dStart)
                        {
                            dStart = deleteColumn;
                            dEnd = deleteColumn + (width - this.width) - 1;
                        }
                        else if (deleteColumn == (dStart + 1))
                        {
                            dStart = deleteColumn;
                            dEnd = deleteColumn + (width - this.width) - 1;
                            Microsoft.Office.Interop.Excel.Range delRangeMin = (Microsoft.Office.Interop.Excel.Range)ws.Cells[_range.Row, _range.Column];
                            Microsoft.Office.Interop.Excel.Range delRangeMax = (Microsoft.Office.Interop.Excel.Range)ws.Cells[_range.Row + (_range.Rows.Count - 1), _range.Column + (_range.Columns.Count - 1) + 1];
                            deletedRange = ws.get_Range(delRangeMin, delRangeMax);
                            deletedRange.Name = excelName;
                        }
                    }
                    Microsoft.Office.Interop.Excel.Range insMinRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[srow, dStart];
                    Microsoft.Office.Interop.Excel.Range insMaxRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[srow + (this.height - 1), dEnd];
                    Microsoft.Office.Interop.Excel.Range insRange = ws.get_Range(insMinRange, insMaxRange);
                    insRange.Insert(Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftToRight, Type.Missing);

                    if (deletedRange != null)
                    {
                        Microsoft.Office.Interop.Excel.Range minRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[deletedRange.Row, deletedRange.Column];
                        Microsoft.Office.Interop.Excel.Range maxRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[deletedRange.Row + (deletedRange.Rows.Count - 1), deletedRange.Column + (deletedRange.Columns.Count - 1) - 1];
                        deletedRange = ws.get_Range(minRange, maxRange);
                        deletedRange.Name = excelName;
                    }

                    refreshRangeAndWorksheet();
                }
            }
            catch (Exception e)// catch any exception - this method want to report errors.
            {
                // Any failure during the resize is traced and not rethrown; the finally block
                // still restores screen updating and releases the application reference.
                Global.TraceException(e);
            }
            finally
            {
                app.ScreenUpdating = appScreenUpdating;
                ApplicationController.ReleaseComObject(app, "LL");
            }

            view.isRefreshing = wasRefreshing;

            if (b != null)
            {
                // The book updates the positions of its view controllers before refreshing of this
                // controller is unfrozen.
                b.updateViewControllerPositions(this);
            }

            if (b != null)
            {
                b.unfreezeViewControllerRefreshing(this);
            }

            return;
        }
        /// <summary>
        /// Handles a click on a command-bar button by running the verb whose id is the button's
        /// Parameter, if the active cell is inside this view.
        /// </summary>
        private void OnClick(Microsoft.Office.Core.CommandBarButton sender, ref bool bHandled)
        {
            // Parameter must hold integer text; int.Parse throws otherwise.
            int verbId = int.Parse(sender.Parameter);

            bHandled = false;
            Microsoft.Office.Interop.Excel.Application application = null;
            bool applicationHandled = false;
            object applicationObj = null;
            bool applicationObjHandled = false;
            Microsoft.Office.Interop.Excel.Range applicationSelection = null;
            try
            {
                // Preferred route to the application; its added reference is released at the end
                // through applicationHandled.
                application = this.getWorksheet().Application;
                applicationSelection = application.Selection;
                ApplicationController.AddRefComObject(application, "MM");
                applicationHandled = true;
            }
            catch
            {
                Global.DebugMessage("*** Failed to get Application object from the Worksheet; going to sender parameter to get it. ***");
                // Fallback when the worksheet cannot supply the application; this reference is
                // released right after the active cell is read.
                applicationObj = sender.Application;
                application = (Microsoft.Office.Interop.Excel.Application)applicationObj;
                applicationSelection = application.Selection;
                applicationObjHandled = true;
            }

            Microsoft.Office.Interop.Excel.Range range = application.ActiveCell;
            if (applicationObjHandled)
            {
                Helper.ReleaseComObject("ViewController OnClick - Excel.Application", applicationObj);
            }
            ExcelCoordinate ecoord = new ExcelCoordinate(range.Row, range.Column);
            BookController b = getBookController();
            Microsoft.Office.Interop.Excel.Worksheet ws = range.Worksheet;

            // A click with the active cell outside this view leaves bHandled false and runs
            // nothing.
            if (!containsCell(ecoord, ws))
            {
                Helper.ReleaseComObject("ViewController OnClick cWsh", ws);
                return;
            }
            Helper.ReleaseComObject("ViewController OnClick cWsh", ws);


            ViewCoordinate vcoord = ecoord.toViewCoordinate(this);
            ServerConnection conn = Addin.Server(b.workbook);
            // The state passed to the verbs holds the server connection, the book, the clicked
            // cell and the current selection.
            StateProvider sp = StateProvider.createStateProvider(new ClientState(conn, b, ecoord, applicationSelection, conn.isFMSInstalled));
            ControllerVerb[] verbs = getAllVerbs(sp, b.MenusAlwaysOn);
            // The first ControllerVerb that knows verbId wins; the before and after hooks run even
            // when canDoVerb refuses, and the click is then marked handled.
            foreach (ControllerVerb controllerVerb in verbs)
            {
                Verb v = controllerVerb.getVerb(verbId);
                if (v != null)
                {
                    beforeDoVerb(v);
                    if (canDoVerb(vcoord, v))
                    {
                        v.act(vcoord.row, vcoord.column, v.userInfo);
                    }
                    afterDoVerb(v);
                    bHandled = true;
                    break;
                }
            }

            if (applicationHandled)
            {
                ApplicationController.ReleaseComObject(application, "MM");
            }
            return;
        }

        /// <summary>
        /// The base passes only the coordinate, the new value and the response handler on to the
        /// view; the other arguments are for overrides.
        /// </summary>
        public virtual void change(ViewCoordinate vcoord, object newValue, object newFormula, Dictionary<View, Dictionary<String, Boolean>> selectedCoordDict, Dictionary<View, List<Microsoft.Office.Interop.Excel.Range>> rangeDict, WriteBackResponseHandler wbrh, Microsoft.Office.Interop.Excel.Range selectedRange = null)
        {
            this.view.change(vcoord, newValue, wbrh);
        }
        /// <summary>
        /// Runs the view's default verb at vcoord; it returns true whenever a default verb exists,
        /// even if canDoVerb stopped it from acting.
        /// </summary>
        public virtual bool beforeDoubleClick(ViewCoordinate vcoord, StateProvider sp)
        {
            Verb v = this.view.getDefaultVerb(sp);
            if (v != null)
            {
                beforeDoVerb(v);
                if (canDoVerb(vcoord, v))
                {
                    v.act(vcoord.row, vcoord.column, v.userInfo);
                }
                afterDoVerb(v);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The union of the two ranges; either may be null.
        /// </summary>
        protected Microsoft.Office.Interop.Excel.Range addToRange(Microsoft.Office.Interop.Excel.Range existing, Microsoft.Office.Interop.Excel.Range toAdd)
        {
            if (toAdd == null)
                return existing;
            if (existing == null)
                return toAdd;
            return existing.Application.Union(existing, toAdd);
        }

        /// <summary>
        /// Unhooks the click handler from each button and deletes every stored control, ignoring
        /// per-control failures.
        /// </summary>
        public void deleteCommandButtons()
        {
            if (_commandButtonControlAL != null)
            {
                if (_clickEventHandler != null)
                {
                    foreach (Microsoft.Office.Core.CommandBarControl[] cbcs in _commandButtonControlAL)
                    {
                        if (cbcs != null && cbcs.Length > 0)
                        {
                            foreach (Microsoft.Office.Core.CommandBarControl cbc in cbcs)
                            {
                                if (cbc != null)
                                {
                                    try
                                    {
                                        if (cbc is Microsoft.Office.Core.CommandBarButton)
                                        {
                                            ((Microsoft.Office.Core.CommandBarButton)cbc).Click -= _clickEventHandler;
                                        }
                                        cbc.Delete(true);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                // The list is emptied even when no handler is set, in which case its controls are
                // not deleted.
                this._commandButtonControlAL.Clear();
            }
        }
        public virtual void selectionChange(ViewCoordinate vcoord) { }
        /// <summary>
        /// Default of -1 for both outputs, which makes resize delete or insert at the trailing edge
        /// of the block.
        /// </summary>
        public virtual void getUIPoint(int height, int width, out int uiRow, out int uiColumn) { uiRow = -1; uiColumn = -1; }
        public virtual bool canDoVerb(ViewCoordinate vcoord, Verb v) { return true; }
        public virtual void beforeDoVerb(Verb v) { _runningVerb = v; }
        public virtual void afterDoVerb(Verb v) { _runningVerb = null; }
        public virtual void preInitialQueries() { }

        public bool forcedRefresh()
        {
            return getBookController().forcedRefresh;
        }

        /// <summary>
        /// Renames the workbook name matching excelName to clientName and returns the new name, or
        /// null when no name matches.
        /// </summary>
        public string updateClientName(string clientName)
        {
            string validName = null;

            Microsoft.Office.Interop.Excel.Application app = getWorksheet().Application;
            ApplicationController.AddRefComObject(app, "UVAN");
            // Uses the application's active workbook, not the BookController's workbook.
            Microsoft.Office.Interop.Excel.Workbook workbook = app.ActiveWorkbook;

            if (workbook.Names.Count > 0)
            {
                bool done = false;
                for (int i = 1; i <= workbook.Names.Count && !done; i++)
                {
                    Microsoft.Office.Interop.Excel.Name currentName = workbook.Names.Item(i, Type.Missing, Type.Missing);
                    if (currentName.NameLocal.Equals(this.excelName))
                    {
                        this.excelName = clientName;
                        validName = this.excelName;

                        // The rename adds clientName with the old name's RefersTo, replacing any
                        // existing clientName, and then deletes the old name.
                        workbook.Names.Add(validName, currentName.RefersTo,
                            true,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                        currentName.Delete();
                        done = true;
                    }
                }

            }

            Helper.ReleaseComObject("ViewController updateViewAppName - Excel.Workbook", workbook);
            ApplicationController.ReleaseComObject(app, "UVAN");

            return validName;
        }

        /// <summary>
        /// Tests whether Excel accepts clientName as a name by adding it as a hidden name and
        /// deleting it at once; any exception means the name is invalid.
        /// </summary>
        private bool validateNamedRange(string clientName)
        {
            bool retVal = true;
            Microsoft.Office.Interop.Excel.Application app = getWorksheet().Application;
            ApplicationController.AddRefComObject(app, "VVNAME");
            Microsoft.Office.Interop.Excel.Workbook workbook = app.ActiveWorkbook;

            try
            {
                workbook.Names.Add(clientName, "A1", false,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing).Delete();
            }
            catch (System.Exception)
            {
                retVal = false;
            }
            Helper.ReleaseComObject("ViewController validateViewName - Excel.Workbook", workbook);
            ApplicationController.ReleaseComObject(app, "VVNAME");

            return retVal;
        }

        /// <summary>
        /// Maps the probe result onto the view's return codes: an accepted name gives Okay and a
        /// rejected one gives UsernameUnknown.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.View.Constants.UserNameReturnCode clientNameValidation(string clientName)
        {
            if (!validateNamedRange(clientName))
            {
                return Com.Sas.Ses.OfficeIntegration.View.Constants.UserNameReturnCode.UsernameUnknown;
            }

            return Com.Sas.Ses.OfficeIntegration.View.Constants.UserNameReturnCode.Okay;
        }

        /// <summary>
        /// Checks whether the active cell lies on this view's worksheet within the view's own row,
        /// column, height and width; the using blocks dispose each wrapped COM object.
        /// </summary>
        public bool isSelected()
        {
            BookController bc = this.getBookController();

            int startRow = view.row, startCol = view.column, cellHeight = view.height, cellWidth = view.width;
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> appWrapper = bc.workbook.eoa_Application("ViewController::isSelected"))
            {
                Microsoft.Office.Interop.Excel.Application app = appWrapper.excelObject;
                int row, col;
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Range> acWrapper = app.eoa_ActiveCell())
                {
                    Microsoft.Office.Interop.Excel.Range ac = acWrapper.excelObject;
                    row = ac.Row;
                    col = ac.Column;
                }
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> wsWrapper = app.eoa_ActiveSheet())
                {
                    // Sheet identity is checked by comparing object references with the cached
                    // worksheet.
                    if (wsWrapper.excelObject == this.getWorksheet() && row >= startRow && row <= (startRow + cellHeight) && col >= startCol && col <= (startCol + cellWidth))
                        return true;
                }
                return false;
            }
        }

        public bool isMoving()
        {
            // getSheet returns null when the range is gone; the static compare accepts that.
            if (column != _previousColumn || row != _previousRow || !string.Equals(getSheet(), _previousSheet))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Turns a 1-based view coordinate into a worksheet coordinate, returning Invalid when the
        /// input is invalid or the result falls outside the block.
        /// </summary>
        public ExcelCoordinate getExcelCoordinate(ViewCoordinate vcoord)
        {
            if (!vcoord.isValid())
                return ExcelCoordinate.Invalid;
            // Example: a block at row 5, column 3 maps view cell (2,4) to worksheet cell (6,6),
            // and view cell (1,1) to the block's top-left cell.
            ExcelCoordinate ecoord = new ExcelCoordinate(row + (vcoord.row - 1), column + (vcoord.column - 1));
            if (!this.containsCell(ecoord, this.getWorksheet()))
                return ExcelCoordinate.Invalid;
            return ecoord;
        }

        /// <summary>
        /// Reads the values from (srow, scol) to (erow, ecol) into a zero-based array, optionally
        /// putting an apostrophe before each value as text.
        /// </summary>
        public object[,] getRangeValues(int srow, int scol, int erow, int ecol, bool prependApostrophe)
        {
            object[,] arrRet = null;
            Microsoft.Office.Interop.Excel.Worksheet ws = this.getWorksheet();
            try
            {
                Microsoft.Office.Interop.Excel.Range firstCell = (Microsoft.Office.Interop.Excel.Range)ws.Cells[srow, scol];
                Microsoft.Office.Interop.Excel.Range lastCell = (Microsoft.Office.Interop.Excel.Range)ws.Cells[erow, ecol];
                object rangeValue = ExcelRangeHelper.getValue(ws.get_Range(firstCell, lastCell));
                object[,] cellValues;
                // A single cell comes back as a plain value, so it is wrapped into a one-by-one
                // array.
                if (rangeValue is object[,])
                    cellValues = (object[,])rangeValue;
                else
                    cellValues = new object[,] { { rangeValue } };

                int rowCount = cellValues.GetLength(0), colCount = cellValues.GetLength(1);
                arrRet = new object[rowCount, colCount];
                // Excel value arrays are usually 1-based, so the lower bounds are read and each
                // index is shifted to fill a zero-based result.
                int rowBase = cellValues.GetLowerBound(0), colBase = cellValues.GetLowerBound(1);
                for (int r = 0; r < rowCount; r++)
                {
                    for (int c = 0; c < colCount; c++)
                    {
                        object cellValue = cellValues[r + rowBase, c + colBase];
                        // string.Concat turns a null cell into the apostrophe alone.
                        arrRet[r, c] = prependApostrophe ? string.Concat(Constants.Character_Apostrophe, cellValue) : cellValue;
                    }
                }
            }
            catch (Exception) { }
            // If a failure happens before the result array is allocated, null is returned.
            return arrRet;
        }

        Com.Sas.Ses.OfficeIntegration.View.View _view;
        string _excelName;
        /// <summary>
        /// Cache filled by refreshRangeAndWorksheet; -1 means the range could not be resolved.
        /// </summary>
        private int _row, _column, _height, _width;
        private Verb _runningVerb;
        protected string _diagnosticsString;

        /// <summary>
        /// Handler unhooked from each button by deleteCommandButtons; while it is null, stored
        /// controls are not deleted.
        /// </summary>
        private Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler _clickEventHandler;
        /// <summary>
        /// Cached named range and its worksheet; a null value makes the next getRange or
        /// getWorksheet call re-resolve them.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range _range;
        private Microsoft.Office.Interop.Excel.Worksheet _worksheet;
    }
}
