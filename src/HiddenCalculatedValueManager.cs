/*
 * Keeps a per-workbook list of hidden calculated values, each pairing a crossing string and a
 * table name with a formula. The list is persisted to a fixed block of columns on a hidden
 * worksheet, while the working copy of each formula is held in a scratch column. The base
 * HiddenWorksheetFormulaManager drives loading and saving through the overridden onLoadCache,
 * onSaveCache and nukeCacheOverflow hooks, and through the managed-count accessors stored on the
 * book model. The public add, remove, validate, convertCrossings and convert methods edit the
 * cached list between freeze() and thaw(oes, flag), passing true only when something may have
 * changed. Entries are matched with string CompareTo on both crossing and table name, and convert
 * pulls records out of per-table named ranges into this list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System.Reflection;
using SAS.FM.Common;
using Model = Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    /// <summary>
    /// Manage a hidden worksheet formula used by 'Analyze Cell Values' -- getting a mapped code
    /// link on a crossing for which no links have been mapped.
    /// </summary>
    /// <remarks>Refactored out of the TableController class.</remarks>
    public partial class HiddenCalculatedValueManager : HiddenWorksheetFormulaManager
    {
        /// <summary>
        /// Initialize a new instance of the HiddenCalculatedValueManager custom type.
        /// </summary>
        /// <param name="bookController">The BookController object managing the workbook.</param>
        public HiddenCalculatedValueManager(BookController bookController) : base(bookController)
        {
            // The tracking name labels this manager's COM reference counting below and appears in
            // the dump output.
            _refCtTrackingName = "HiddenCalculatedValueManager";
            // Scratch formulas for this manager are addressed from this starting column,
            // separately from the persisted column block.
            _scratchColumn = Constants.HiddenWorksheet_HiddenCalculatedValue_Scratch_Column_Start;

            _htCrossingInfo = new System.Collections.Hashtable();

            // Registers the application object for reference-count tracking under this manager's
            // tracking name.
            ApplicationController.AddRefComObject(_app, _refCtTrackingName);
        }

        protected override long getNumFormulasManaged()
        {
            // -1 signals that there is no workbook model; otherwise the count comes from the book
            // model's numHiddenCalculatedValues.
            if (_book == null) return -1;
            return _book.numHiddenCalculatedValues;
        }

        protected override void setNumFormulasManaged(long numFormulasManaged)
        {
            // Without a book model the new count is dropped silently.
            if (_book != null)
            {
                _book.numHiddenCalculatedValues = numFormulasManaged;
            }
        }

        protected override void purgeCache()
        {
            base.purgeCache();
        }

        /// <summary>
        /// Reads ct persisted rows and turns each into a cached entry. Within the block, column n
        /// is Start + n - 1, so with a start column of 10 the crossings come from column 10, the
        /// formulas from 11 and the table names from 13.
        /// </summary>
        protected override void onLoadCache(int ct, bool moveFormulasToScratch)
        {
            System.Collections.ArrayList al = getCache();
            string[] SA;
            string[] SAF;
            string[] SAT;

            // Any exception is swallowed; because entries are added only in the final loop, a
            // failed read leaves nothing new in the cache, while a failure inside the loop keeps
            // the entries added before it.
            try
            {
                SA = getRangeValueStrings(ct, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 1 - 1);
                SAF = getRangeFormulaStrings(ct, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 2 - 1);
                // When moving, the stored formulas are written into the scratch range in order, so
                // scratch row i+1 holds the formula of persisted row i; _formulaCellRow is set to
                // ct to match the rows filled, or reset to 0 otherwise.
                if (moveFormulasToScratch)
                {
                    _formulaCellRow = ct;
                    ApplicationController.setRangeFormulas(getRangeScratch(), SAF);
                }
                else
                    _formulaCellRow = 0;

                SAT = getRangeValueStrings(ct, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 4 - 1);

                for (int i = 0; i < ct; i++)
                {
                    HiddenCalculatedValue hcv = new HiddenCalculatedValue();
                    hcv.crossing = (string)SA[i];
                    // formulaCellRow is a one-based scratch row; -1 marks an entry whose formula
                    // was not copied to scratch, which onSaveCache and dump then report as
                    // missing.
                    if (moveFormulasToScratch)
                        hcv.formulaCellRow = i + 1;
                    else
                        hcv.formulaCellRow = -1;

                    hcv.tableName = (string)SAT[i];

                    al.Add(hcv);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the cache back in the same column layout that onLoadCache reads, taking each
        /// formula from its scratch row. The arrays are sized by ct, so ct is expected to equal the
        /// number of cached entries.
        /// </summary>
        protected override void onSaveCache(int ct, System.Collections.ArrayList cache, Microsoft.Office.Interop.Excel.Range rangeScratch)
        {
            string[] SA = new string[ct];
            string[] SAF = new string[ct];
            string[] CD_PAC = new string[ct];
            string[] CD_GAC = new string[ct];
            string[] SAT = new string[ct];

            int ctr = 0;
            foreach (HiddenCalculatedValue hcv in cache)
            {
                SA[ctr] = hcv.crossing;
                // The formula is read in invariant form from column 1 of the scratch range at the
                // entry's row; an entry with no scratch row is saved with an empty formula and a
                // debug message.
                if (hcv.formulaCellRow != -1)
                    SAF[ctr] = ((Microsoft.Office.Interop.Excel.Range)rangeScratch[hcv.formulaCellRow, 1]).getFormulaInvariantAsString();
                else
                {
                    SAF[ctr] = "";
                    Model.Global.DebugMessage("HCVM's saveCache -- Error -- HCV formula not stored in scratch area!", Model.Global.DebugMessageLevel.High);
                }

                // The third block column is written blank for every row, and CD_GAC is left at its
                // default values when written to the CDAPutCache column.
                CD_PAC[ctr] = "";
                SAT[ctr] = hcv.tableName;

                ctr++;
            }

            try
            {
                // Column order mirrors onLoadCache: 1 crossing values, 2 formulas, 3 blank
                // formulas, 4 table names; the CDAPutCache column is addressed directly rather
                // than relative to the block start.
                setRangeValueStrings(SA, ct, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 1 - 1);
                setRangeFormulaStrings(SAF, ct, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 2 - 1);
                setRangeFormulaStrings(CD_PAC, ct, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 3 - 1);
                setRangeValueStrings(SAT, ct, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 4 - 1);
                setRangeFormulaStrings(CD_GAC, ct, Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start);
            }
            catch { }
        }

        /// <summary>
        /// Clears rows left over after the list shrank, from row ct+1 up to the previous managed
        /// count. For example, going from 5 managed rows to ct = 3 clears rows 4 and 5 in the third
        /// block column, across the whole block, and in the CDAPutCache column. Failures are
        /// swallowed.
        /// </summary>
        protected override void nukeCacheOverflow(int ct)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Range rangeStart = _hiddenWorksheet.Cells[ct + 1, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 3 - 1];
                Microsoft.Office.Interop.Excel.Range rangeEnd = _hiddenWorksheet.Cells[_numFormulasManaged, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 3 - 1];
                Microsoft.Office.Interop.Excel.Range rangeC = _hiddenWorksheet.get_Range(rangeStart, rangeEnd);
                rangeC.Clear();

                rangeStart = _hiddenWorksheet.Cells[ct + 1, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start];
                rangeEnd = _hiddenWorksheet.Cells[_numFormulasManaged, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + Constants.HiddenWorksheet_HiddenCalculatedValue_Columns - 1];
                rangeC = _hiddenWorksheet.get_Range(rangeStart, rangeEnd);
                rangeC.Clear();

                rangeStart = _hiddenWorksheet.Cells[ct + 1, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
                rangeEnd = _hiddenWorksheet.Cells[_numFormulasManaged, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
                rangeC = _hiddenWorksheet.get_Range(rangeStart, rangeEnd);
                rangeC.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Adds a batch under a single freeze, thawing with refresh only if at least one entry was
        /// accepted.
        /// </summary>
        public void add(Com.Sas.Ses.OfficeIntegration.View.CalculatedValue[] cvs, TableController tc)
        {
            OriginalExcelSettings oes = freeze();

            bool refresh = false;
            foreach (Com.Sas.Ses.OfficeIntegration.View.CalculatedValue cv in cvs)
            {
                if (this.add(cv, tc))
                    refresh = true;
            }

            thaw(oes, refresh);
        }

        /// <summary>
        /// Returns false when the manager is not active (negative count), when cv is null, or when
        /// an entry with the same crossing and table already exists. Otherwise it returns true
        /// after the try block, even if storing the entry failed.
        /// </summary>
        private bool add(Com.Sas.Ses.OfficeIntegration.View.CalculatedValue cv, TableController tc)
        {
            if (_numFormulasManaged < 0) return false;
            if (cv == null) return false;

            // The calculated value is cast to Model.Crossing to read its crossing codes string;
            // the table name comes from the controller's view.
            string tn = tc.view.name;
            string cr = ((Model.Crossing)cv).crossingCodes;


            // The duplicate check runs only when both keys are non-null, so an entry with a null
            // crossing or table name is never rejected as a duplicate.
            if (cr != null && tn != null)
            {
                foreach (HiddenCalculatedValue h in getCache())
                {
                    if (h.crossing != null)
                    {
                        if (h.tableName != null)
                        {
                            if (h.crossing.CompareTo(cr) == 0 && h.tableName.CompareTo(tn) == 0)
                            {
                                // Cell map already exists for this crossing and table... 
                                // Don't add another one.
                                return false;
                            }
                        }
                    }
                }
            }
            try
            {
                HiddenCalculatedValue hcv = new HiddenCalculatedValue();

                hcv.crossing = cr;
                // moveFormula places cv's formula on the scratch area and returns its scratch row,
                // which later lookups and saves read through formulaCellRow.
                hcv.formulaCellRow = this.moveFormula(tc.getWorksheet(), cv.formula, false);
                hcv.tableName = tn;

                getCache().Add(hcv);
            }
            catch { }
            return true;
        }


        /// <summary>
        /// Returns one string per input value, in input order: the removed entry's formula text, or
        /// "" when nothing matched or the formula was not a string. Thaw refreshes if any entry was
        /// removed.
        /// </summary>
        public string[] remove(Com.Sas.Ses.OfficeIntegration.View.CalculatedValue[] cvs, TableController tc)
        {
            OriginalExcelSettings oes = freeze();

            System.Collections.ArrayList returnVal = new System.Collections.ArrayList();
            bool remove = false;
            bool removed;
            string rcv;
            foreach (Com.Sas.Ses.OfficeIntegration.View.CalculatedValue cv in cvs)
            {
                removed = false;
                rcv = this.remove(cv, tc, out removed);
                
                if(removed) remove = true;
                returnVal.Add(rcv);
            }

            thaw(oes, remove);

            return ((string[])returnVal.ToArray(typeof(string)));
        }

        /// <summary>
        /// Scans positions 1 to the managed count, with cache index i-1. Any exception for a
        /// position, including an index past the end of the cache, is swallowed and the scan
        /// continues.
        /// </summary>
        private string remove(Com.Sas.Ses.OfficeIntegration.View.CalculatedValue cv, TableController tc, out bool removed)
        {
            removed = false;
            if (_numFormulasManaged <= 0) return "";
            if (cv == null) return "";

            object o1, o2;
            object o = null;

            Microsoft.Office.Interop.Excel.Range rangeScratch = this.getRangeScratch();

            string cr = ((Model.Crossing)cv).crossingCodes;
            for (int i = 1; i <= _numFormulasManaged; i++)
            {
                try
                {
                    // Array is one-based...
                    HiddenCalculatedValue h = (HiddenCalculatedValue)getCache()[i - 1];

                    o1 = h.crossing;
                    o2 = h.tableName;

                    if (o1 == null) 
                        continue;

                    if (o2 == null) 
                        continue;

                    if (!(o1 is string)) 
                        continue;

                    if (!(o2 is string)) 
                        continue;

                    // Both crossing and table name must match. The formula is read from scratch
                    // through formulaCellRow before RemoveAt drops the entry, and only the first
                    // match is removed because the method returns right after.
                    if ((((string)o1).CompareTo(cr) == 0) && ((string)o2).CompareTo(tc.view.name) == 0)
                    {
                        // Found it.
                        if (rangeScratch != null)
                            o = ((Microsoft.Office.Interop.Excel.Range)rangeScratch[h.formulaCellRow, 1]).getFormulaInvariantAsObject();
                        else
                            o = null;

                        // removed is set before the RemoveAt and the return checks, so the caller
                        // still refreshes even if the formula value turns out to be null or not a
                        // string.
                        removed = true;

                        getCache().RemoveAt(i-1);

                        if (o == null) return "";
                        if (!(o is string)) return "";
                        return (string)o;
                    }
                }
                catch { }
            }
            return ""; 
        }

        /// <summary>
        /// Removes every cached entry whose table name equals the controller's view name, thawing
        /// with refresh only if at least one entry was removed.
        /// </summary>
        public void remove(TableController tc)
        {
            if (_numFormulasManaged <= 0) return;

            OriginalExcelSettings oes = freeze();

            bool removed = false;

            object o;

            // A snapshot array is iterated so that Remove on the live cache list does not shift
            // the positions still to be visited.
            HiddenCalculatedValue[] ahcv = (HiddenCalculatedValue[])getCache().ToArray(typeof(HiddenCalculatedValue));

            for (int i = 1; i <= _numFormulasManaged; i++)
            {
                try
                {
                    // Array is one-based...
                    HiddenCalculatedValue h = ahcv[i - 1];

                    o = h.tableName;

                    if (o == null) continue;

                    if (!(o is string)) continue;

                    if (((string)o).CompareTo(tc.view.name) == 0)
                    {
                        removed = true;

                        getCache().Remove(h);
                    }
                }
                catch { }
            }
            
            thaw(oes, removed);
        }

        /// <summary>
        /// Builds one range covering formula-column rows 1..N, CDAPutCache rows 1..N and the
        /// scratch range when it exists, merged by TableController.addToRange. With N = 3 this is
        /// rows 1 to 3 of both columns plus the scratch cells. Returns null when nothing is
        /// managed.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range getFormulaCells()
        {
            if (_numFormulasManaged <= 0) return null;

            Microsoft.Office.Interop.Excel.Range rangeStart = _hiddenWorksheet.Cells[1, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 2 - 1];
            Microsoft.Office.Interop.Excel.Range rangeEnd = _hiddenWorksheet.Cells[_numFormulasManaged, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 2 - 1];
            Microsoft.Office.Interop.Excel.Range rangeC = _hiddenWorksheet.get_Range(rangeStart, rangeEnd);
            rangeStart = _hiddenWorksheet.Cells[1, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
            rangeEnd = _hiddenWorksheet.Cells[_numFormulasManaged, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
            Microsoft.Office.Interop.Excel.Range rangeCD_PAC = _hiddenWorksheet.get_Range(rangeStart, rangeEnd);
            Microsoft.Office.Interop.Excel.Range rangeS = this.getRangeScratch();

            System.Collections.ArrayList al = new System.Collections.ArrayList();
            al.Add(rangeCD_PAC);
            if (rangeS != null)
                al.Add(rangeS);
            return TableController.addToRange(rangeC, al, _hiddenWorksheet);
        }

        /// <summary>
        /// Returns the persisted formula-column cell on hidden-worksheet row i for the first entry
        /// at cache position i-1 that matches cv's crossing and the table's name, or null if none
        /// matches.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range getFormulaCell(Com.Sas.Ses.OfficeIntegration.View.CalculatedValue cv, TableController tc)
        {
            if (_numFormulasManaged <= 0) return null;

            if (cv == null) return null;

            bool thawOnReturn = false;
            OriginalExcelSettings oes = null;
            // When getCache() yields null the method freezes and then thaws without refresh on
            // every exit; when a cache is already present it leaves the Excel settings untouched.
            if (getCache() == null)
            {
                oes = freeze();
                thawOnReturn = true;
            }
            
            string cr = ((Model.Crossing)cv).crossingCodes;
            for (int i = 1; i <= _numFormulasManaged; i++)
            {
                try
                {
                    // Array is one-based...
                    HiddenCalculatedValue h = (HiddenCalculatedValue)getCache()[i - 1];

                    string hcr = h.crossing;
                    string htn = h.tableName;

                    if (hcr == null) 
                        continue;

                    if (htn == null) 
                        continue;

                    if (hcr.CompareTo(cr) == 0 && htn.CompareTo(tc.view.name) == 0)
                    {
                        if (thawOnReturn)
                            thaw(oes, false);

                        return (Microsoft.Office.Interop.Excel.Range)_hiddenWorksheet.Cells[i, (int)Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + 2 - 1];
                    }
                }
                catch { }
            }

            if (thawOnReturn)
                thaw(oes, false);

            return null;
        }

        /// <summary>
        /// Drops entries whose table still exists as a TableController but whose crossing no longer
        /// matches any of that table's calculated values. Entries whose table is missing, is not a
        /// TableController, or has a blank crossing are kept. Despite their names, alValidHCVs and
        /// alValidIdx collect the entries to drop.
        /// </summary>
        public void validate()
        {
            if (_bookController == null) return;

            if (_numFormulasManaged <= 0) return;

            // Loading with false keeps formulas out of scratch, so every entry examined here has
            // formulaCellRow -1.
            this.loadCache(false);

            bool removed = false;
            // actl records calculated values already matched, so a second entry with the same
            // crossing for the same table finds its cv taken and is flagged. For example, two
            // entries with crossing X and one cv X leave the first kept and the second flagged.
            System.Collections.ArrayList actl = new System.Collections.ArrayList();

            object o;
            string cr = "";
            HiddenCalculatedValue h = null;

            System.Collections.ArrayList alValidHCVs = new System.Collections.ArrayList();
            System.Collections.ArrayList alValidIdx = new System.Collections.ArrayList();
            for (int i = 1; i <= _numFormulasManaged; i++)
            {
                o = null;

                try
                {
                    // Array is one-based...
                    h = (HiddenCalculatedValue)getCache()[i - 1];

                    o = h.tableName;
                }
                catch { }

                if (o != null)
                {
                    if (o is string)
                    {
                        ViewController vc = _bookController.getController((string)o);
                        if (vc != null)
                        {
                            // This HCV exists for a table.
                            if (vc is TableController)
                            {
                                // The HCV exists for a table which is there... 
                                Com.Sas.Ses.OfficeIntegration.View.Table t = (Com.Sas.Ses.OfficeIntegration.View.Table)((TableController)vc).view;
                                try
                                {
                                    cr = h.crossing;
                                    if (cr == null || cr.Length <= 0)
                                        continue;

                                    // A table with no calculated values left flags every entry
                                    // that names it.
                                    if (t.calculatedValues != null && t.calculatedValues.Length > 0)
                                    {
                                        bool exists = false;
                                        foreach(Com.Sas.Ses.OfficeIntegration.View.CalculatedValue cv in t.calculatedValues)
                                        {
                                            if (cr.CompareTo(((Model.Crossing)cv).crossingCodes) == 0)
                                            {
                                                // PLEASE NOTE -- There may by dups in the hcv table, and...
                                                // there may be dups hcv's between the cv table and the hcv table.
                                                if (actl.Contains(cv))
                                                    break;

                                                actl.Add(cv);
                                                exists = true;
                                                break;
                                            }
                                        }
                                        if (exists)
                                            continue;
                                    }

                                    // This HCV exists for a table which is there... 
                                    // but this crossing is no longer in the table cell maps.
                                    removed = true;
                                    alValidHCVs.Add(h);
                                    alValidIdx.Add(i - 1);
                                }
                                catch (System.Exception E)
                                {
                                    // An exception while checking an entry is traced, and that
                                    // entry is neither flagged nor removed.
                                    Model.Global.TraceException(E, string.Empty, Model.Global.DebugMessageLevel.None);
                                }
                            }
                        }
                    }
                }
            }

            // The cache loaded for inspection is discarded; removal happens only when something
            // was flagged, on the cache fetched again under a freeze.
            purgeCache();

            if (removed)
            {
                OriginalExcelSettings oes = freeze();

                System.Collections.ArrayList alC = getCache();

                // Iterating a snapshot keeps idx equal to each entry's original position while
                // entries are removed from the live list alC.
                HiddenCalculatedValue[] ahcvC = (HiddenCalculatedValue[])alC.ToArray(typeof(HiddenCalculatedValue));
                int idx = -1;
                foreach (HiddenCalculatedValue cv in ahcvC)
                {
                    idx++;
                    h = cv;
                    if (h.crossing != null)
                    {
                        if (h.tableName != null)
                        {
                            // HCV exists for this table...
                            // but for certain crossings no longer.
                            // We must remove the HCV of those crossings.
                            foreach (HiddenCalculatedValue hv in alValidHCVs)
                            {
                                if (hv.crossing != null)
                                {
                                    if (hv.tableName != null)
                                    {
                                        // The current HCV is one of those no longer mapped.
                                        if (alValidIdx.Contains(idx) && h.crossing.CompareTo(hv.crossing) == 0 && h.tableName.CompareTo(hv.tableName) == 0)
                                        {
                                            alC.Remove(h);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                thaw(oes, removed);
            }
        }

        /// <summary>
        /// Writes a debug trace of each cached entry, including its formula from the scratch row
        /// when the entry has one.
        /// </summary>
        private void dump(string originator)
        {
            System.Collections.ArrayList al = this.getCache();

            Model.Global.DebugMessage("+ + +HWSFM dump: Originator is " + originator, Model.Global.DebugMessageLevel.High);

            if (al == null)
            {
                Model.Global.DebugMessage("+ + +HWSFM dump: Cache not available.", Model.Global.DebugMessageLevel.High);
                return;
            }
            Model.Global.DebugMessage("+ + +HWSFM dump: " + al.Count.ToString() + " formulas being managed by " + _refCtTrackingName + ".", Model.Global.DebugMessageLevel.High);
            if (al.Count <= 0) return;

            int ctf = al.Count;

            Microsoft.Office.Interop.Excel.Range rangeScratch = this.getRangeScratch();

            string[] SA = new string[ctf];
            string[] SAF = new string[ctf];
            string[] CD_PAC = new string[ctf];
            string[] CD_GAC = new string[ctf];
            string[] SAT = new string[ctf];

            int ctr = 0;

            foreach (HiddenCalculatedValue hcv in al)
            {
                Model.Global.DebugMessage("+ + + + +HCVM dump: HCV found at crossing " + hcv.crossing + " at formula cell row of " + hcv.formulaCellRow + " for table name " + hcv.tableName + ".", Model.Global.DebugMessageLevel.High);
                SA[ctr] = hcv.crossing;

                if (hcv.formulaCellRow != -1)
                {
                    // Reading from scratch requires getRangeScratch() to have returned a range
                    // whenever an entry holds a scratch row.
                    SAF[ctr] = ((Microsoft.Office.Interop.Excel.Range)rangeScratch[hcv.formulaCellRow, 1]).getFormulaInvariantAsString();

                    Model.Global.DebugMessage("+ + + + + + +HCVM dump: formula is " + SAF[ctr] + ".", Model.Global.DebugMessageLevel.High);
                }
                else
                {
                    SAF[ctr] = "";

                    Model.Global.DebugMessage("+ + + + + + +HCVM dump: formula is not in scratch area (must be doing validation).", Model.Global.DebugMessageLevel.High);
                }

                CD_PAC[ctr] = "";
                Model.Global.DebugMessage("+ + + + + + +HCVM dump: cdaPut is " + CD_PAC[ctr] + ".", Model.Global.DebugMessageLevel.High);

                Model.Global.DebugMessage("+ + + + + + +HCVM dump: cdaGet is " + CD_GAC[ctr] + ".", Model.Global.DebugMessageLevel.High);

                SAT[ctr] = hcv.tableName;

                ctr++;
            }
        }

        /// <summary>
        /// Rewrites each entry's crossing string using the query of the Table view whose name
        /// matches the entry's table name. Entries without a matching Table view, or with a null
        /// key, are left unchanged. Thaw refreshes only if some crossing actually changed.
        /// </summary>
        public void convertCrossings(HiddenCalculatedValueManager.ConvertType convertType)
        {
            if (_book == null) return;
            if (_book.views == null || _book.views.Length <= 0) return;

            OriginalExcelSettings oes = freeze();

            bool converted = false;
            System.Collections.ArrayList al = getCache();

            if (al != null)
            {
                if (al.Count > 0)
                {
                    foreach (HiddenCalculatedValue hcv in getCache())
                    {
                        if (hcv.crossing != null)
                        {
                            if (hcv.tableName != null)
                            {
                                Model.Query q = null;

                                foreach (Com.Sas.Ses.OfficeIntegration.View.View v in this._book.views)
                                {
                                    if (v.name.CompareTo(hcv.tableName) == 0)
                                    {
                                        if (v is Com.Sas.Ses.OfficeIntegration.View.Table)
                                        {
                                            q = ((Com.Sas.Ses.OfficeIntegration.View.Table)v).getQuery();
                                            break;
                                        }
                                    }
                                }

                                if (q != null)
                                {
                                    string convCr;
                                    // IdToCode uses convertIdToCode and skips the entry when that
                                    // reports failure; Frequency always takes the convertFrequency
                                    // result.
                                    if (convertType == ConvertType.IdToCode)
                                    {
                                        convCr = null;
                                        if (!Model.CrossingConvert.convertIdToCode(hcv.crossing, q, Model.CrossingStringType.CodeCrossing, out convCr))
                                            continue;
                                    }
                                    else
                                        convCr = Model.CrossingConvert.convertFrequency(hcv.crossing, q, Model.CrossingStringType.CodeCrossing);

                                    // String.CompareTo returns a positive value for a null
                                    // argument, so a null conversion result counts as a change and
                                    // replaces the crossing.
                                    if (hcv.crossing.CompareTo(convCr) != 0)
                                    {
                                        hcv.crossing = convCr;
                                        converted = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            thaw(oes, converted);
        }

        /// <summary>
        /// Converts a 1.1 version of the hidden worksheet into 1.3 format.
        /// </summary>
        /// <remarks>In 1.1, a column was added at the beginning of the hidden worksheet, which changed the location of column Formula, etc.
        /// The version in BookController.WORKBOOK_VERSION was assigned to _book.workbookVersionOfSESWordIntegrationAssemblies, which was then
        /// used to determine if this conversion needed to take place!  Today, we ignore the built in model's attribute and count the number 
        /// of views instead.</remarks>
        public void convert()
        {
            // The count is reset first so that the list is rebuilt solely from the per-table named
            // ranges read below.
            this._numFormulasManaged = 0;

            if (this._book == null || this._book.views == null || this._book.views.Length <= 0)
                return;

            Microsoft.Office.Interop.Excel.Workbook wb = null;
            try
            {
                // The workbook is reached through the hidden worksheet's Parent; if that fails,
                // the method returns before freezing.
                wb = (Microsoft.Office.Interop.Excel.Workbook)this._hiddenWorksheet.Parent;
            }
            catch { }
            if (wb == null)
                return;

            OriginalExcelSettings oes = freeze();

            bool refresh = false;
            Microsoft.Office.Interop.Excel.Range rangeCV;
            string sTn;

            // We don't know how many tables were there... since we didn't have any clue it
            // should be conequential.
            // NOTE: We are not handling tables removed after upgrade to 1.1... That is 
            // we are not moving thos records to the end cells.
            foreach (Com.Sas.Ses.OfficeIntegration.View.View v in this._book.views)
            {
                if (v is Com.Sas.Ses.OfficeIntegration.View.Table)
                {
                    rangeCV = getCVRange((Com.Sas.Ses.OfficeIntegration.View.Table)v, wb);
                    if (rangeCV != null)
                    {
                        sTn = v.name;
                        // refresh becomes true as soon as any table has a named range, even if
                        // none of its rows are moved.
                        refresh = true;
                        bool allMoved = true;
                        // Rows are one-based; only rows whose first column holds a non-empty
                        // string are moved. Column 1 supplies the crossing and column 2 the
                        // formula.
                        for (int i = 1; i <= rangeCV.Rows.Count; i++)
                        {
                            object o = ExcelRangeHelper.getValue((Microsoft.Office.Interop.Excel.Range)rangeCV[i, 1]);
                            if (o != null)
                            {
                                if (o is string)
                                {
                                    string s = (string)o;
                                    if (s != null && s.Length > 0)
                                    {
                                        bool moved = false;
                                        try
                                        {
                                            HiddenCalculatedValue hcv = new HiddenCalculatedValue();
                                            hcv.crossing = (string)o;

                                            // The disposable wrapper exposes the range's
                                            // worksheet, which moveFormula takes along with the
                                            // invariant formula text from column 2.
                                            using (var excelObject = rangeCV.eoa_Worksheet())
                                            {
                                                hcv.formulaCellRow = moveFormula(excelObject.excelObject, ((Microsoft.Office.Interop.Excel.Range)rangeCV[i, 2]).getFormulaInvariantAsString(), false);
                                            }

                                            hcv.tableName = sTn;

                                            getCache().Add(hcv);
                                            moved = true;
                                        }
                                        catch { allMoved = false; }

                                        // The old cells are cleared only after the copy above
                                        // succeeded.
                                        if (moved) try
                                        {
                                            ((Microsoft.Office.Interop.Excel.Range)rangeCV[i, 3]).Clear();
                                            ((Microsoft.Office.Interop.Excel.Range)rangeCV[i, 1]).Clear();
                                            ((Microsoft.Office.Interop.Excel.Range)rangeCV[i, 2]).Clear();
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        // The range name is deleted only if no row failed, so after a partial
                        // failure the name remains and the unmoved rows keep their cells.
                        // deleteCVRange removes the name only, not the cells.
                        if (allMoved) deleteCVRange((Com.Sas.Ses.OfficeIntegration.View.Table)v, wb);
                    }
                }
            }

            // Releases the workbook COM reference obtained through Parent.
            Helper.ReleaseComObject("HiddenCalculatedValueManager convert - Excel.Workbook", wb);

            thaw(oes, refresh);
        }

        /// <summary>
        /// Gets the CV Range of a table.
        /// </summary>
        /// <param name="t">The table for which to retrieve CV Range.</param>
        /// <param name="wb">The Excel workbook containing this result collection.</param>
        /// <returns>The Excel Range containing CVs for this table.</returns>
        private Microsoft.Office.Interop.Excel.Range getCVRange(Com.Sas.Ses.OfficeIntegration.View.Table t, Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // The range name is the table name followed by CV_Table_Appender. Each worksheet is
            // tried in turn; a COMException when a sheet cannot resolve the name is swallowed, and
            // the first range found is returned.
            if (t == null || wb == null)
                return null;

            string name = t.name + Constants.CV_Table_Appender;

            using (var worksheets = wb.eoa_Worksheets())
            {
                foreach (Microsoft.Office.Interop.Excel.Worksheet hws in (COMObjectAccessIterator<Microsoft.Office.Interop.Excel.Worksheet>)worksheets)
                {
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range range = hws.get_Range(name, Missing.Value);
                        if (range != null)
                        {
                            return range;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    { }
                }
            }
            return null; 
        }

        /// <summary>
        /// Deletes the view's CV data range and attached range name.
        /// </summary>
        /// <param name="t">The table for which to delete the range.</param>
        /// <param name="wb">The Excel workbook containing that table.</param>
        private void deleteCVRange(Com.Sas.Ses.OfficeIntegration.View.Table t, Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // Removes every workbook name equal to the table name plus CV_Table_Appender; any
            // exception ends the scan silently.
            if (t == null || wb == null) return;

            try
            {
                Microsoft.Office.Interop.Excel.Names names = wb.Names;
                if (names != null)
                {
                    if (names.Count > 0)
                    {
                        for (int i = 0; i < names.Count; i++)
                        {
                            // Names.Item is one-based, hence i + 1 for the zero-based loop
                            // counter.
                            Microsoft.Office.Interop.Excel.Name name = names.Item(i + 1, Missing.Value, Missing.Value);
                            if (name.Name.CompareTo(t.name + Constants.CV_Table_Appender) == 0)
                            {
                                name.Delete();
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Represents an HCV object.
        /// </summary>
        /// <remarks>Each object represents a row in the hidden worksheet.</remarks>
        private partial class HiddenCalculatedValue
        {
            /// <summary>
            /// crossing and tableName together form the lookup key used by add, remove,
            /// getFormulaCell and validate.
            /// </summary>
            public string crossing = null;
            public string tableName = null;

            /// <summary>
            /// One-based row in the scratch range, or -1 when the formula is not held in scratch.
            /// </summary>
            public int formulaCellRow = -1;

            public HiddenCalculatedValue()
            {
                formulaCellRow = -1;
            }
        }

        private class CrossingInfo
        {
            public Model.AccountMember accountMember = null;
            public string tuplesStr = null;
            public string transformStr = null;
        }

        /// <summary>
        /// Selects the conversion in convertCrossings: Frequency calls convertFrequency and
        /// IdToCode calls convertIdToCode.
        /// </summary>
        public enum ConvertType
        {
            Frequency,
            IdToCode
        }

        private System.Collections.Hashtable _htCrossingInfo;
    }
}
