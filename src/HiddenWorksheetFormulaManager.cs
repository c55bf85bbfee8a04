/*
 * Keeps a cache list tied to a book's hidden worksheet and stages formulas in a scratch column of
 * that sheet. Callers bracket their work with freeze and thaw. freeze records screen updating,
 * calculation mode, events and holdCDA, switches them off, then loads the cache. thaw saves or
 * drops the cache and puts those settings back. Subclasses supply the stored count and the load,
 * save and overflow hooks; the base count is -1 and the hooks do nothing. moveFormula fills
 * scratch rows 1.._formulaCellRow one at a time, and saveCache or purgeCache clears those rows and
 * resets the counter.
 */
using System;
using System.Resources;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using SAS.Shared.MSOffice;
using SAS.FM.Common;
using Excel = Microsoft.Office.Interop.Excel;
using CDA = Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    /// <summary>
    /// Description of HiddenWorksheetFormulaManager.
    /// </summary>
    public class HiddenWorksheetFormulaManager
    {
        /// <summary>
        /// Set by the constructor; every range read and write in this class goes to this sheet.
        /// </summary>
        protected Excel.Worksheet _hiddenWorksheet = null;
        protected Com.Sas.Ses.OfficeIntegration.View.Book _book = null;
        protected BookController _bookController = null;
        protected Excel.Application _app = null;
        /// <summary>
        /// freeze fills this through loadCache with a new list; saveCache, thaw with save false,
        /// and purgeCache set it back to null.
        /// </summary>
        protected ArrayList _cachedFormulas = null;
        /// <summary>
        /// Number of scratch rows filled so far, which is also the last used scratch row; 0 means
        /// none, and getRangeScratch then returns null.
        /// </summary>
        protected int _formulaCellRow = 0;
        protected int _scratchColumn = 0;
        /// <summary>
        /// Passed to ReleaseComObject and quoted in the reload debug message; nothing here assigns
        /// it, so it stays null unless a subclass sets it.
        /// </summary>
        protected String _refCtTrackingName = null;
        /// <summary>
        /// Routes through the virtual getter and setter, so the value lives wherever a subclass
        /// keeps it; the base reports -1 and ignores writes.
        /// </summary>
        protected long _numFormulasManaged
        {
            get { return getNumFormulasManaged(); }
            set { setNumFormulasManaged(value); }
        }

        /// <summary>
        /// Throws a plain Exception when the controller, its book, its hidden worksheet or that
        /// sheet's Application is null; _bookController is stored only after every check passes.
        /// </summary>
        public HiddenWorksheetFormulaManager(BookController bookController)
        {
            if (bookController == null)
            {
                throw new Exception();
            }
            _book = bookController.book;
            if (_book == null)
            {
                throw new Exception();
            }
            _hiddenWorksheet = bookController.getHiddenWorksheet();
            if (_hiddenWorksheet == null)
            {
                throw new Exception();
            }
            _app = _hiddenWorksheet.Application;
            if (_app == null)
            {
                throw new Exception();
            }
            _bookController = bookController;
        }

        /// <summary>
        /// Releases the Application COM reference from the finalizer unless
        /// releaseExcelApplicationObject has already done so.
        /// </summary>
        ~HiddenWorksheetFormulaManager()
        {
            releaseExcelApplicationObject();
        }

        public void releaseExcelApplicationObject()
        {
            // Nulling _app makes a second call a no-op; afterwards freeze returns null and thaw
            // skips restoring settings.
            if (_app != null)
            {
                ApplicationController.ReleaseComObject(_app, _refCtTrackingName);
                _app = null;
            }
        }

        /// <returns>0 or greater on success, less than 0 on failure</returns>
        protected virtual long getNumFormulasManaged()
        {
            // A count of -1 makes loadCache leave the cache empty without calling onLoadCache.
            return -1;
        }

        protected virtual void setNumFormulasManaged(long numFormulasManaged)
        {
        }

        /// <summary>
        /// Returns the settings to hand to thaw. It returns null when _app or _bookController is
        /// null or the current settings cannot be read, and in those cases nothing is changed and
        /// no cache is loaded.
        /// </summary>
        protected OriginalExcelSettings freeze()
        {
            if (_app == null || _bookController == null)
            {
                return null;
            }
            OriginalExcelSettings oes = null;
            try
            {
                oes = new OriginalExcelSettings();
                oes.enableEvents = _app.EnableEvents;
                oes.screenUpdating = _app.ScreenUpdating;
                oes.calculation = _app.Calculation;
                oes.holdCDA = _bookController.holdCDA;
            }
            catch
            {
                return null;
            }
            // Failures while switching settings off are ignored, so the cache is still loaded and
            // the captured settings are still returned.
            try
            {
                _app.ScreenUpdating = false;
                _app.Calculation = Excel.XlCalculation.xlCalculationManual;
                _app.EnableEvents = false;
                _bookController.holdCDA = true;
            }
            catch
            {
            }
            loadCache();
            return oes;
        }

        /// <summary>
        /// The cache is saved or dropped before the null checks, so a thaw after a failed freeze
        /// still clears _cachedFormulas.
        /// </summary>
        protected void thaw(OriginalExcelSettings oes, bool save)
        {
            if (save)
            {
                saveCache();
            }
            else
            {
                _cachedFormulas = null;
            }
            if (oes == null)
            {
                return;
            }
            if (_app == null)
            {
                return;
            }
            // Restores holdCDA first and ScreenUpdating last; a failure silently skips the
            // remaining assignments.
            try
            {
                _bookController.holdCDA = oes.holdCDA;
                _app.EnableEvents = oes.enableEvents;
                _app.Calculation = oes.calculation;
                _app.ScreenUpdating = oes.screenUpdating;
            }
            catch
            {
            }
        }

        protected ArrayList getCache()
        {
            return _cachedFormulas;
        }

        /// <summary>
        /// Example: with _formulaCellRow at 3 it clears contents and formats of rows 1 to 3 in the
        /// scratch column and resets the counter; with 0 only the list is dropped.
        /// </summary>
        protected virtual void purgeCache()
        {
            _cachedFormulas = null;
            if (_formulaCellRow > 0)
            {
                Excel.Range rFirstCell = (Excel.Range)_hiddenWorksheet.Cells[1, _scratchColumn];
                Excel.Range rLastCell = (Excel.Range)_hiddenWorksheet.Cells[_formulaCellRow, _scratchColumn];
                _hiddenWorksheet.Range[rFirstCell, rLastCell].Clear();
                _formulaCellRow = 0;
            }
        }

        private void loadCache()
        {
            loadCache(true);
        }

        /// <summary>
        /// A cache that is still loaded is only reported at VERBOSE level before being replaced, so
        /// its entries are lost.
        /// </summary>
        protected void loadCache(bool moveFormulasToScratch)
        {
            if (_cachedFormulas != null && _cachedFormulas.Count > 0)
            {
                CDA.Global.DebugMessage
                    ("Loading over already loaded " + _refCtTrackingName + " cache!!!",
                    CDA.Global.DebugMessageLevel.VERBOSE);
            }
            _cachedFormulas = new ArrayList();
            // The long count is narrowed to int; a count of zero or less, including the base -1,
            // leaves an empty list and skips onLoadCache.
            int ctFormulasNeeded = (int)_numFormulasManaged;
            if (ctFormulasNeeded <= 0)
            {
                return;
            }
            onLoadCache(ctFormulasNeeded, moveFormulasToScratch);
        }

        protected virtual void onLoadCache(int ct, bool moveFormulasToScratch)
        {
        }

        /// <summary>
        /// _cachedFormulas is nulled before the hooks run, so getCache inside onSaveCache returns
        /// null; the list is passed in as cache instead.
        /// </summary>
        protected virtual void saveCache()
        {
            ArrayList cache = getCache();
            _cachedFormulas = null;
            int ctFormulasToSave = 0;
            if (cache != null)
            {
                ctFormulasToSave = cache.Count;
            }
            // Taken before the scratch rows are cleared so onSaveCache can still read the moved
            // formulas; it is null when no formula was moved.
            Excel.Range rangeScratch = getRangeScratch();
            if (ctFormulasToSave > 0)
            {
                onSaveCache(ctFormulasToSave, cache, rangeScratch);
            }
            // Example: 5 stored and 3 cached calls nukeCacheOverflow(3) before the count is set to
            // 3; with the base getter's -1 this test is false.
            if (ctFormulasToSave < _numFormulasManaged)
            {
                nukeCacheOverflow(ctFormulasToSave);
            }
            _numFormulasManaged = ctFormulasToSave;
            if (rangeScratch != null)
            {
                rangeScratch.Clear();
            }
            _formulaCellRow = 0;
            var formulaCells = _bookController.formulaCells;
        }

        protected virtual void onSaveCache(int ct, ArrayList cache, Excel.Range rangeScratch)
        {
        }

        protected virtual void nukeCacheOverflow(int ct)
        {
        }

        protected Excel.Range getRangeScratch()
        {
            Excel.Range rangeScratch = null;
            if (_formulaCellRow > 0)
            {
                Excel.Range rFirstCell =
                    (Excel.Range)_hiddenWorksheet.Cells[1, _scratchColumn];
                Excel.Range rLastCell =
                    (Excel.Range)_hiddenWorksheet.Cells[_formulaCellRow, _scratchColumn];
                rangeScratch = (Excel.Range)_hiddenWorksheet.Range[rFirstCell, rLastCell];
            }
            return rangeScratch;
        }

        /// <summary>
        /// Reads rows 1 to ct of the column. A one-cell range yields a single value rather than a
        /// 2-D array, so ct == 1 is handled on its own.
        /// </summary>
        protected String[] getRangeValueStrings(int ct, int column)
        {
            String[] values = null;
            Excel.Range firstcell = (Excel.Range)_hiddenWorksheet.Cells[1, column];
            Excel.Range lastcell = (Excel.Range)_hiddenWorksheet.Cells[ct, column];
            Excel.Range range = _hiddenWorksheet.Range[firstcell, lastcell];
            if (ct == 1)
            {
                values = new String[1];
                values[0] = (String)ExcelRangeHelper.getValue(range);
            }
            else
            {
                values = ApplicationController.toSingleDimStringArray((Object[,])ExcelRangeHelper.getValue(range));
            }
            return values;
        }

        /// <summary>
        /// Adds an apostrophe to each non-null value that lacks one so Excel keeps it as text; for
        /// example "=A1" is written as "'=A1". The caller's array is changed in place.
        /// </summary>
        protected void setRangeValueStrings(String[] values, int ct, int column)
        {
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] != null && values[i].StartsWith(Constants.Character_Apostrophe) == false)
                    {
                        values[i] = Constants.Character_Apostrophe + values[i];
                    }
                }
            }
            Excel.Range firstcell = (Excel.Range)_hiddenWorksheet.Cells[1, column];
            Excel.Range lastcell = (Excel.Range)_hiddenWorksheet.Cells[ct, column];
            ExcelRangeHelper.setValue(_hiddenWorksheet.Range[firstcell, lastcell], ApplicationController.toDoubleDimObjectArray(values));
        }

        /// <summary>
        /// Same shape as getRangeValueStrings but returns the cells' formulas in invariant form.
        /// </summary>
        protected String[] getRangeFormulaStrings(int ct, int column)
        {
            String[] formulas = null;
            Excel.Range firstcell = (Excel.Range)_hiddenWorksheet.Cells[1, column];
            Excel.Range lastcell = (Excel.Range)_hiddenWorksheet.Cells[ct, column];
            Excel.Range range = _hiddenWorksheet.Range[firstcell, lastcell];
            if (ct == 1)
            {
                formulas = new String[1];
                formulas[0] = range.getFormulaInvariantAsString();
            }
            else
            {
                formulas = range.getFormulaInvariantAsStringArray1D();
            }
            return formulas;
        }

        protected void setRangeFormulaStrings(String[] formulas, int ct, int column)
        {
            Excel.Range firstcell = (Excel.Range)_hiddenWorksheet.Cells[1, column];
            Excel.Range lastcell = (Excel.Range)_hiddenWorksheet.Cells[ct, column];
            ApplicationController.setRangeFormulas(_hiddenWorksheet.Range[firstcell, lastcell], formulas);
        }

        /// <summary>
        /// Picks a cell of wsSource to receive a throwaway formula. Last row and last column are
        /// found by separate backward searches for any content, so they may belong to different
        /// cells. Example: content only in A5 and E2 gives row 5 and column 5; E5 is blank, so E5
        /// is returned. Content only in C3 gives C3, which is not blank, so A4 is returned.
        /// </summary>
        private Excel.Range getCutCell(Excel.Worksheet wsSource)
        {
            if (wsSource == null)
            {
                return null;
            }
            try
            {
                // On a sheet with no content Find returns null, reading Row then throws, and the
                // outer catch makes the method return null.
                int lastRow = wsSource.Cells.Find("*", System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlPrevious).Row;
                int lastCol = wsSource.Cells.Find("*", System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, Excel.XlSearchOrder.xlByColumns, Excel.XlSearchDirection.xlPrevious).Column;
                // SpecialCells raises a COM error when the used range has no blank cell; the cell
                // below the last used row is taken then.
                Excel.Range usedRange = null;
                try { usedRange = (Excel.Range)wsSource.Cells.SpecialCells(Excel.XlCellType.xlCellTypeBlanks); }
                catch (System.Runtime.InteropServices.COMException) { }
                if (usedRange != null && usedRange.Areas.Count > 0)
                {
                    for (int i = 0; i < usedRange.Areas.Count; i++)
                    {
                        // Areas is indexed from 1, hence i + 1.
                        Excel.Range r1 = usedRange.Areas[i + 1];
                        int RowN = r1.Rows.Count;
                        int ColN = r1.Columns.Count;
                        int StartRow = r1.Row;
                        int StartCol = r1.Column;
                        for (int jrow = 1; jrow <= RowN; jrow++)
                        {
                            for (int jcol = 1; jcol <= ColN; jcol++)
                            {
                                int checkRow = StartRow + jrow - 1;
                                int checkCol = StartCol + jcol - 1;
                                if (checkRow == lastRow && checkCol == lastCol)
                                {
                                    return (Excel.Range)wsSource.Cells[lastRow, lastCol];
                                }
                            }
                        }
                    }
                }
                // Both corners are the same cell: column A of the row below the last used row.
                Excel.Range rFirstCell = (Excel.Range)wsSource.Cells[lastRow + 1, 1];
                Excel.Range rLastCell = (Excel.Range)wsSource.Cells[lastRow + 1, 1];
                return (Excel.Range)wsSource.Range[rFirstCell, rLastCell];
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Writes the formula into a free cell of wsSource, then cuts and pastes it into the next
        /// scratch row. Cutting keeps its references pointing at the same cells. Returns that row,
        /// or -1 when no free cell is found; a formula that the sheet refuses, or a failed cut or
        /// paste, throws.
        /// </summary>
        protected int moveFormula(Excel.Worksheet wsSource, String formula, bool useUserLocale)
        {
            Excel.Range cell = getCutCell(wsSource);
            if (cell == null)
            {
                return -1;
            }
            Excel.Worksheet wsPrev = null;
            Object selection = null;
            Excel.Range activeCell = null;
            Excel.XlSheetVisibility ogVisibility = _hiddenWorksheet.Visible;
            using (var sheetContainer = _app.eoa_ActiveSheet())
            {
                Object worksheet = sheetContainer.excelObject;
                try
                {
                    // The counter advances before anything can fail, so a failed move leaves an
                    // empty row that still lies inside the range later cleared by saveCache or
                    // purgeCache.
                    _formulaCellRow++;
                    Excel.Range cellDest = (Excel.Range)_hiddenWorksheet.Cells[_formulaCellRow, _scratchColumn];
                    // The active sheet, selection and active cell are recorded so the finally
                    // block can restore the user's view.
                    wsPrev = (Excel.Worksheet)worksheet;
                    selection = _app.Selection;
                    activeCell = _app.ActiveCell;
                    // Reporting is suppressed only while the formula is entered, since a formula
                    // the sheet rejects throws here.
                    Reflector.SuppressExceptionReporting = true;
                    if (useUserLocale)
                    {
                        cell.setFormulaUserLocaleAsString(formula);
                    }
                    else
                    {
                        cell.setFormulaInvariantAsString(formula);
                    }
                    Reflector.SuppressExceptionReporting = false;
                    // ScreenUpdating is turned off here and not restored by this method; thaw puts
                    // back the value freeze recorded.
                    _app.ScreenUpdating = false;
                    cell.Cut(System.Reflection.Missing.Value);
                    // Excel will not activate or select a hidden sheet, so it is shown for the
                    // paste and its visibility is restored in finally.
                    _hiddenWorksheet.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                    _hiddenWorksheet.Activate();
                    _hiddenWorksheet.Select(System.Reflection.Missing.Value);
                    cellDest.Select();
                    _hiddenWorksheet.Paste();
                }
                catch
                {
                    // The scratch row holds no formula: the error goes on to the caller.
                    Reflector.SuppressExceptionReporting = false;
                    throw;
                }
                finally
                {
                    if (wsPrev != null)
                    {
                        wsPrev.Activate();
                    }
                    // A selection that is not a Range, such as a shape, is not reselected.
                    if (selection != null && selection is Excel.Range)
                    {
                        ((Excel.Range)selection).Select();
                    }
                    if (activeCell != null)
                    {
                        activeCell.Activate();
                    }
                    _hiddenWorksheet.Visible = ogVisibility;
                }
            }
            return _formulaCellRow;
        }

        /// <summary>
        /// Holds the four values that freeze reads and thaw writes back; its defaults are never
        /// applied, since freeze returns null when reading fails.
        /// </summary>
        protected class OriginalExcelSettings
        {
            public bool enableEvents = false;
            public bool screenUpdating = false;
            public Excel.XlCalculation calculation = 0;
            public bool holdCDA = false;
        }
    }
}
