namespace PririTor {
    using System;
    using System.Collections;
    using System.Windows.Forms;

    using System.Resources;
    using Microsoft.Office.Interop.Excel;
    using Excel = Microsoft.Office.Interop.Excel;
    using PririTor;

    using Model = Com.Sas.Ses.OfficeIntegration.Model;
    using Com.Sas.Ses.OfficeIntegration.Model;


    //-------------------------------------------------------------------------------
    // 23 Apr 2012 - CalculationMemberManager
    // a little class to track formulas generated for calculated members associated
    // back to any drag-and-drops performed; primarily used for two reasons:
    //  - ability to delete selected rows as well as just all rows
    //  - hold the formulas during the validation step because either a) all the
    //    dims and CMs cannot be extracted from an olap source using virtual addins
    //    or b) a large number of auxillary queries would have to be performed to
    //    validate that the source data -- all the dims and CMs -- has not changed
    //-------------------------------------------------------------------------------
    //
    public class CalculatedMemberManager : HiddenWorksheetFormulaManager {
        //*** class constructor
        public CalculatedMemberManager(BookController bookController)
            : base(bookController) {
            // Name used for COM reference tracking and in the debug dump.
            _refCtTrackingName = "CalculatedMemberManager";
            // Per-template formulas sit in this scratch column; a template's templateCellRow
            // indexes rows in it.
            _scratchColumn = Constants.HiddenWorksheet_CalculatedMember_Scratch_Column_Start;

            ApplicationController.AddRefComObject(_app, "CalculatedMemberManager");
        }

        //------------ shared public methods ------------

        //*** retrieve a range in the WorksheetManager.HIDDEN_WORKSHEET_FM_NAME worksheet that is to be used for
        // validation; very simply -- the validation routines are formula specific, and this
        // routine is simple a means to (generically) retrieve 
        //  the range for those validation routines
        // 
        public Microsoft.Office.Interop.Excel.Range getValidationCell() {
            Microsoft.Office.Interop.Excel.Range rv;

            // Shared validation cell; it is cleared on every call so no earlier formula or value
            // remains in it.
            rv = (Excel.Range)_hiddenWorksheet.Cells[Constants.HiddenWorksheet_Validation_CalculatedMember_Formula_Row,
                    Constants.HiddenWorksheet_Validation_Column];
            rv.Clear();

            return rv;
        }

        //------------------------- protected abstract methods from HiddenWorksheetFormulaManager ------------------------
        //   see abstract base class for a partial description of each method

        // get number of managed formulas from _book Manager
        protected override long getNumFormulasManaged() {

            if (_book == null) {
                // -1 signals "no book"; add and getCalculatedMemberTemplate bail out on a negative
                // count.
                return -1;
            }

            return _book.numCalculatedMemberTemplates;

        }

        // set number of managed formulas on _book Manager
        protected override void setNumFormulasManaged(long numFormulasManaged) {

            if (_book != null) {
                _book.numCalculatedMemberTemplates = numFormulasManaged;
            }
        }

        // 
        protected override void onLoadCache(int ct, bool moveFormulasToScratch) {
            ArrayList cache;
            CalculatedMemberManager.CalculatedMemberTemplate cmt;
            string[] rangeCodes;
            string[] rangeDimTypeCodes;
            string[] rangeFormulas;
            string[] rangeCubeCode;       // G04

            int i;

            cache = getCache();
            rangeCodes = null;
            rangeDimTypeCodes = null;
            rangeFormulas = null;
            rangeCubeCode = null;

            try {
                // Hidden sheet layout per row: column start holds code, +1 dimTypeCode, +2
                // formula, +3 cubeCode; the "+ n - 1" form gives the 1-based column n of the
                // block.
                rangeCodes = getRangeValueStrings(ct, Constants.HiddenWorksheet_CalculatedMember_Column_Start + 1 - 1);
                rangeDimTypeCodes = getRangeValueStrings(ct,
                    Constants.HiddenWorksheet_CalculatedMember_Column_Start + 2 - 1);
                rangeFormulas = getRangeFormulaStrings(ct,
                    Constants.HiddenWorksheet_CalculatedMember_Column_Start + 3 - 1);

                // With scratch in use, the formulas are copied to the scratch column in the same
                // order, so cache entry i maps to scratch row i+1 (e.g. the third template goes to
                // row 3).
                if (moveFormulasToScratch) {
                    _formulaCellRow = ct;
                    ApplicationController.setRangeFormulas(getRangeScratch(), rangeFormulas);
                } else {
                    // Row 0 marks that formulas were not moved, which makes getFormulaScratchCell
                    // return null.
                    _formulaCellRow = 0;
                }

                rangeCubeCode = getRangeValueStrings(ct,
                    Constants.HiddenWorksheet_CalculatedMember_Column_Start + 4 - 1);

                for (i = 0; i < ct; i++) {

                    cmt = new CalculatedMemberManager.CalculatedMemberTemplate();
                    cmt.code = rangeCodes[i];
                    cmt.dimTypeCode = rangeDimTypeCodes[i];
                    cmt.cubeCode = rangeCubeCode[i];

                    if (moveFormulasToScratch) {
                        cmt.templateCellRow = (i + 1);
                    } else {
                        // -1 means the formula was not copied to scratch; onSaveCache then writes
                        // an empty formula for it.
                        cmt.templateCellRow = -1;
                    }

                    cache.Add(cmt);
                }
            } catch {
            }
        }

        // save cache slat
        protected override void onSaveCache(int ct, ArrayList cache, Microsoft.Office.Interop.Excel.Range rangeScratch) {
            // Written back in cache order, so row i of the sheet always matches cache entry i
            // after a save.
            string[] codes;
            string[] dimTypeCodes;
            string[] formulas;
            string[] cubeCodes;

            int i = 0;
            codes = new string[ct];
            dimTypeCodes = new string[ct];
            formulas = new string[ct];
            cubeCodes = new string[ct];

            foreach (CalculatedMemberManager.CalculatedMemberTemplate cmt in cache) {
                codes[i] = cmt.code;
                dimTypeCodes[i] = cmt.dimTypeCode;

                if (cmt.templateCellRow != -1) {
                    // The formula is read in invariant form so it is stored independently of the
                    // user's locale.
                    formulas[i] = ((Excel.Range)rangeScratch[cmt.templateCellRow, 1]).getFormulaInvariantAsString();
                } else {
                    formulas[i] = "";
                    Model.Global.DebugMessage("CMM's saveCache -- Error -- CMT formula not stored in scratch area!", Model.Global.DebugMessageLevel.High);
                }

                cubeCodes[i] = cmt.cubeCode;
                i++;
            }

            try {
                setRangeValueStrings(codes, ct, Constants.HiddenWorksheet_CalculatedMember_Column_Start + 1 - 1);
                setRangeValueStrings(dimTypeCodes, ct,
                    Constants.HiddenWorksheet_CalculatedMember_Column_Start + 2 - 1);
                setRangeFormulaStrings(formulas, ct, Constants.HiddenWorksheet_CalculatedMember_Column_Start + 3 - 1);
                setRangeValueStrings(cubeCodes, ct,
                    Constants.HiddenWorksheet_CalculatedMember_Column_Start + 4 - 1);
            } catch {
            }
        }

        protected override void nukeCacheOverflow(int ct) {
            Microsoft.Office.Interop.Excel.Range rangeStart;
            Microsoft.Office.Interop.Excel.Range rangeEnd;

            try {

                // Clears rows from ct+1 up to the old managed count across all template columns,
                // removing leftovers after the cache shrinks; if ct is not below the old count the
                // range runs backwards and the failure is swallowed.
                rangeStart = (Excel.Range)_hiddenWorksheet.Cells[ct + 1, Constants.HiddenWorksheet_CalculatedMember_Column_Start];
                rangeEnd = (Excel.Range)_hiddenWorksheet.Cells[_numFormulasManaged,
                    Constants.HiddenWorksheet_CalculatedMember_Column_Start + Constants.HiddenWorksheet_CalculatedMember_Columns - 1];
                _hiddenWorksheet.get_Range(rangeStart, rangeEnd).Clear();
            } catch {
            }
        }
        //---------------------------- public methods ----------------------------
        //*** add calculated members to HIDDEN_WORKSHEET_FM_NAME if they are not already presented
        //    there
        //
        public void add(Model.CalculatedMember[] cms, Microsoft.Office.Interop.Excel.Worksheet wsSource) {
            // freeze/thaw wrap the batch so the hidden sheet is rewritten once; thaw gets dirty
            // only if some member was really added.
            OriginalExcelSettings oes = freeze();
            bool dirty = false;

            foreach (Model.CalculatedMember cm in cms) {
                if (add(cm, wsSource))
                    dirty = true;
            }

            thaw(oes, dirty);
        }

        //G14  add with single cm  changed to private
        //*** add calculated member to HIDDEN_WORKSHEET_FM_NAME
        //
        private bool add(Model.CalculatedMember cm, Microsoft.Office.Interop.Excel.Worksheet wsSource) {
            // A negative count means no book is available; nothing is added.
            if (_numFormulasManaged < 0)
                return false;

            //function calculates last ct row in hidden worksheet and sets
            //cache if necesssary
            if (cm.code != null && cm.dimTypeCode != null && cm.cubeCode != null) {
                foreach (CalculatedMemberManager.CalculatedMemberTemplate cmt in getCache()) {
                    if (cmt.code != null && cmt.dimTypeCode != null && cmt.cubeCode != null && cmt.code.CompareTo(cm.code)  == 0 && 
                        cmt.dimTypeCode.CompareTo(cm.dimTypeCode)  == 0 && cmt.cubeCode.CompareTo(cm.cubeCode)  == 0) {
                        //cm has been found to already exist in cache -- return false and don't change cache
                        return false;
                    }
                }
            }

            try {
                CalculatedMemberManager.CalculatedMemberTemplate cmt = new CalculatedMemberManager.CalculatedMemberTemplate();

                cmt.code = cm.code;
                cmt.dimTypeCode = cm.dimTypeCode;
                // An empty formula reserves a scratch row for this template; its real formula is
                // set later by setFormulaTemplate.
                cmt.templateCellRow = moveFormula(wsSource, "", false);
                cmt.cubeCode = cm.cubeCode;

                //cache code to hold the calculated member templates
                getCache().Add(cmt);
            } catch {
            }
            // Returns true even if building the template threw, so the caller still marks the
            // sheet dirty.
            return true;
        }

        //*** remove calculation member templates from HIDDEN_WORKSHEET_FM_NAME
        //
        public string[] remove(Model.CalculatedMember[] cms) {
            // Returns one entry per input member, in order; a member not found yields "".
            OriginalExcelSettings oes = freeze();
            ArrayList returnCol = new ArrayList();
            bool dirty = false;

            foreach (Model.CalculatedMember cm in cms) {
                bool removed = false;
                string formula = remove(cm, out removed);
                if (removed)
                    dirty = true;
                // The formula is collected even when nothing was removed, keeping the result
                // aligned with the input array.
                returnCol.Add(formula);
            }

            thaw(oes, dirty);

            return (string[])returnCol.ToArray(typeof(string));
        }

        //G14  remove with single cm  changed to private
        //*** remove calculation member template from HIDDEN_WORKSHEET_FM_NAME
        //
        private string remove(Model.CalculatedMember cm, out bool removed) {
            removed = false;

            // A count of zero or less means nothing is managed, so there is nothing to remove.
            if (_numFormulasManaged <= 0) {
                return "";
            }

            object code;
            object dimTypeCode;
            object cubeCode;
            object formula = null;

            Microsoft.Office.Interop.Excel.Range rangeScratch = getRangeScratch();

            // Loops to the saved count, not cache.Count; indexing past the cache end throws and is
            // swallowed, so those iterations are skipped.
            for (int i = 1; i <= _numFormulasManaged; i++) {
                try {
                    CalculatedMemberManager.CalculatedMemberTemplate cmt =
                        (CalculatedMemberManager.CalculatedMemberTemplate)getCache()[i - 1];

                    code = cmt.code;
                    dimTypeCode = cmt.dimTypeCode;
                    cubeCode = cmt.cubeCode;
                    if (code == null || dimTypeCode == null || cubeCode == null) {
                        continue;
                    }
                    if (!(code is string) || !(dimTypeCode is string) || !(cubeCode is string)) {
                        continue;
                    }
                    if (((string)code).CompareTo(cm.code) == 0 && ((string)dimTypeCode).CompareTo(cm.dimTypeCode) == 0 && ((string)cubeCode).CompareTo(cm.cubeCode) == 0) {
                        if (rangeScratch != null) {
                            // The formula is read from the scratch copy before the cache entry is
                            // dropped, since templateCellRow is lost once the entry is removed.
                            formula = ((Excel.Range)rangeScratch[cmt.templateCellRow, 1]).getFormulaInvariantAsObject();
                        } else {
                            formula = null;
                        }

                        removed = true;
                        // Only the first matching template is removed; the method returns right
                        // after.
                        getCache().RemoveAt(i - 1);

                        if (formula == null || !(formula is string)) {
                            return "";
                        } else {
                            return (string)formula;
                        }
                    }
                } catch {
                }
            }
            return "";
        }

        //*** remove calculation member template from HIDDEN_WORKSHEET_FM_NAME
        //
        public void remove(Model.Cube c) {
            if (_numFormulasManaged <= 0)
                return;

            if (c == null)
                return;

            OriginalExcelSettings oes = freeze();
            bool removed = false;

            Object cubeCode;

            // Iterates over a snapshot because entries are removed from the live cache inside the
            // loop.
            CalculatedMemberManager.CalculatedMemberTemplate[] cmts = (CalculatedMemberManager.CalculatedMemberTemplate[])getCache()
                    .ToArray(typeof(CalculatedMemberManager.CalculatedMemberTemplate));

            // Every template with this cube code is removed, not just the first.
            for (int i = 1; i <= _numFormulasManaged; i++) {
                try {
                    CalculatedMemberManager.CalculatedMemberTemplate cmt = cmts[i - 1];

                    cubeCode = cmt.cubeCode;
                    if (cubeCode == null) { continue; }
                    if (!(cubeCode is string)) { continue; }
                    if (((string)cubeCode).CompareTo(c.Code) == 0) {
                        removed = true;
                        getCache().Remove(cmt);
                    }
                } catch {
                }
            }

            thaw(oes, removed);
        }

        // get range of formula cells in WorksheetManager.HIDDEN_WORKSHEET_FM_NAME spreadsheet
        public Microsoft.Office.Interop.Excel.Range getFormulaCells() {
            Microsoft.Office.Interop.Excel.Range rangeFormula;

            if (_numFormulasManaged <= 0) {
                return null;
            }

            // column offset follows the reorganization of hidden worksheet column ordering
            rangeFormula = (Excel.Range)_hiddenWorksheet.Cells[1, Constants.HiddenWorksheet_CalculatedMember_Column_Start + 3 - 1];
            Microsoft.Office.Interop.Excel.Range rangeEnd = (Excel.Range)_hiddenWorksheet.Cells[_numFormulasManaged, Constants.HiddenWorksheet_CalculatedMember_Column_Start + 3 - 1];
            Microsoft.Office.Interop.Excel.Range rangeA = _hiddenWorksheet.get_Range(rangeFormula, rangeEnd);
            Microsoft.Office.Interop.Excel.Range rangeB = getRangeScratch();

            ArrayList ranges = new ArrayList();
            if (rangeB != null) {
                ranges.Add(rangeB);
            }

            if (ranges.Count > 0) {
                // When a scratch area exists, the result also covers the scratch copies, so
                // callers see both stored and working formulas.
                return TableController.addToRange(rangeA, ranges, _hiddenWorksheet);
            }

            return rangeA;

        }

        //*** retrieve the range of cells associated with the calculated member
        //
        public Microsoft.Office.Interop.Excel.Range getFormulaCell(Model.CalculatedMember cm) {
            OriginalExcelSettings oes = null;
            bool manualFreeze = false;

            if (_numFormulasManaged <= 0)
                return null;

            // Without a cache, freeze loads one just for this lookup; manualFreeze makes sure it
            // is released on every exit path.
            if (getCache() == null) {
                //when there's no dropped cms, there's no cache; instantiate and destroy the
                //cache within this call to tease the cache; if there's no cache, or the
                //original selection is requested then nothing will be in the scratch area
                oes = freeze();
                manualFreeze = true;
            }

            for (int i = 1; i <= _numFormulasManaged; i++) {
                try {
                    //The cache is not properly nuked on delete/replay; as a result, there's
                    //orphaned cache on a delete-and-record-macro.  The workaround here is
                    //to catch the cast exception.
                    CalculatedMemberManager.CalculatedMemberTemplate cmt =
                        (CalculatedMemberManager.CalculatedMemberTemplate)getCache()[i - 1];

                    string senrCode = cmt.code;
                    string senrTypeCode = cmt.dimTypeCode;
                    string cubeCode = cmt.cubeCode;
                    if (senrCode == null || senrTypeCode == null || cubeCode == null) {
                        continue;
                    }

                    if (senrCode.CompareTo(cm.code) == 0 && senrTypeCode.CompareTo(cm.dimTypeCode) == 0 && cubeCode.CompareTo(cm.cubeCode) == 0) {
                        // Thaw with false: a lookup changes nothing that needs to be written back.
                        if (manualFreeze) {
                            thaw(oes, false);
                        }

                        //store led to formula cell in WorksheetManager.HIDDEN_WORKSHEET_FM_NAME
                        //column offset follows the reorganization of hidden worksheet column ordering
                        return (Excel.Range)_hiddenWorksheet.Cells[i, Constants.HiddenWorksheet_CalculatedMember_Column_Start + 3 - 1];
                    }
                } catch {
                }
            }

            if (manualFreeze) {
                thaw(oes, false);
            }

            return null;
        }

        //*** validate against the current cube arrays in the BookManager custom document information
        //
        public void validate() {

            //validation must not kick out before the cache can be loaded
            if (_bookController == null) {
                return;
            }

            if (_numFormulasManaged <= 0) {
                return;
            }

            // Loads without moving formulas to scratch, so every template gets templateCellRow -1.
            loadCache(false);
            bool removed = false;

            ArrayList hiddenCubes = new ArrayList();        //the hidden cube names
            object cubeCode;
            CalculatedMemberManager.CalculatedMemberTemplate cmt = null;

            for (int i = 1; i <= _numFormulasManaged; i++) {
                cubeCode = null;

                try {
                    cmt = (CalculatedMemberManager.CalculatedMemberTemplate)getCache()[i - 1];

                    cubeCode = cmt.cubeCode;
                } catch {
                }
            }

            // The cache is purged right after the scan; removed is never set in the loop, so the
            // block below does not run.
            purgeCache();

            if (removed) {
                OriginalExcelSettings oes = freeze();

                ArrayList cache = getCache();
                CalculatedMemberManager.CalculatedMemberTemplate[] valids = (CalculatedMemberManager.CalculatedMemberTemplate[])cache.ToArray(typeof(CalculatedMemberManager.CalculatedMemberTemplate));

                foreach (CalculatedMemberManager.CalculatedMemberTemplate cmtItem in valids) {
                    cmt = cmtItem;
                    if (cmt.code != null && cmt.dimTypeCode != null && cmt.cubeCode != null) {
                        foreach (CalculatedMemberManager.CalculatedMemberTemplate cmtHiddenItem in hiddenCubes) {
                            if (cmtHiddenItem.code != null && cmtHiddenItem.dimTypeCode != null && cmtHiddenItem.cubeCode != null && cmt.code.CompareTo(cmtHiddenItem.code) == 0 && cmt.dimTypeCode.CompareTo(cmtHiddenItem.dimTypeCode)  == 0 && cmt.cubeCode.CompareTo(cmtHiddenItem.cubeCode)  == 0) {
                                cache.Remove(cmt);
                                break;
                            }
                        }
                    }
                }

                thaw(oes, removed);
            }
        }

        //*** write the managed calculated member templates to the debug log
        //
        private void dump(string originator) {
            ArrayList cache = getCache();

            Model.Global.DebugMessage("+ + +HWSFM dump: Originator is " + originator, Model.Global.DebugMessageLevel.Low);

            if (cache == null) {
                Model.Global.DebugMessage("+ + +HWSFM dump: Cache not available.", Model.Global.DebugMessageLevel.Low);
                return;
            }

            Model.Global.DebugMessage("+ + +HWSFM dump: " + cache.Count + " formulas being managed by " + _refCtTrackingName + ".", Model.Global.DebugMessageLevel.Low);
            if (cache.Count > 0) {
                int numManagedFormulas = cache.Count;
                Microsoft.Office.Interop.Excel.Range rangeScratch = getRangeScratch();

                string[] codes = new string[numManagedFormulas];
                string[] dimTypeCodes = new string[numManagedFormulas];
                string[] formulas = new string[numManagedFormulas];
                string[] cubeCodes = new string[numManagedFormulas];

                int i = 0;
                foreach (CalculatedMemberManager.CalculatedMemberTemplate cmt in cache) {
                    // Formulas are read from scratch only when templateCellRow is set; -1 means
                    // the cache was loaded without scratch (validation).
                    Model.Global.DebugMessage("+ + + + +CMM dump: CMT " + cmt.code + " + found for dimtype " + cmt.dimTypeCode + " at template cell row of " + cmt.templateCellRow + " for cube code " + cmt.cubeCode + ".", Model.Global.DebugMessageLevel.Low);
                    codes[i] = cmt.code;

                    if (cmt.templateCellRow != -1) {
                        formulas[i] = ((Excel.Range)rangeScratch[cmt.templateCellRow, 1]).getFormulaInvariantAsString();
                        Model.Global.DebugMessage("+ + + + + + +CMM dump: formula is " + formulas[i] + ".", Model.Global.DebugMessageLevel.Low);
                    } else {
                        formulas[i] = "";
                        Model.Global.DebugMessage("+ + + + + + +CMM dump: formula is not in scratch area (must be doing validation).", Model.Global.DebugMessageLevel.Low);
                    }

                    cubeCodes[i] = cmt.cubeCode;
                    i++;
                }
            }
        }

        // G04
        // retrieve a particular calculated member template out of the managed cache
        // 
        private CalculatedMemberManager.CalculatedMemberTemplate getCalculatedMemberTemplate(Model.CalculatedMember cm) {
            // Only a negative count (no book) bails out; with zero templates the cache scan simply
            // finds nothing.
            if (_numFormulasManaged < 0) {
                return null;
            }

            // Lookups with any null key never match, the same rule add uses for duplicates.
            if (cm.code != null && cm.dimTypeCode != null && cm.cubeCode != null) {
                foreach (CalculatedMemberManager.CalculatedMemberTemplate cmt in getCache()) {
                    if ((cmt.code != null) && (cmt.dimTypeCode != null) && (cmt.cubeCode != null) && 
                        (cmt.code.CompareTo(cm.code)) == 0 && (cmt.dimTypeCode.CompareTo(cm.dimTypeCode)) == 0 && 
                        (cmt.cubeCode.CompareTo(cm.cubeCode)) == 0) {
                        return cmt;
                    }
                }
            }

            return null;
        }

        // retrieve the scratch cell that holds the formula of the given template
        private Microsoft.Office.Interop.Excel.Range getFormulaScratchCell(CalculatedMemberManager.CalculatedMemberTemplate cmt) {
            if (cmt == null) {
                return null;
            }

            // A row of 0 or less means formulas were not moved to scratch, so the template has no
            // scratch cell.
            if (_formulaCellRow <= 0) {
                return null;
            }

            Microsoft.Office.Interop.Excel.Range range = null;
            try {
                Microsoft.Office.Interop.Excel.Range start = (Excel.Range)_hiddenWorksheet.Cells[cmt.templateCellRow, _scratchColumn];
                Microsoft.Office.Interop.Excel.Range end = (Excel.Range)_hiddenWorksheet.Cells[cmt.templateCellRow, _scratchColumn];
                range = _hiddenWorksheet.get_Range(start, end);
            } catch (Exception) {
            }
            return range;
        }

        //*** get the formula template out of HIDDEN_WORKSHEET_FM_NAME
        // 
        public string[] getFormulaTemplates(Model.CalculatedMember[] cms, bool useUserLocale) {
            if (cms == null || cms.Length == 0) {
                return new string[0];
            }

            // One freeze for the whole batch; lookups change nothing, so thaw gets false.
            OriginalExcelSettings oes = freeze();
            string[] retVal = new string[cms.Length];

            for (int i = 0; i < cms.Length; i++) {
                retVal[i] = getFormulaTemplate(cms[i], useUserLocale);
            }

            thaw(oes, false);

            return retVal;
        }

        /// <summary>
        /// Returns "" when the member is not found or the read fails; useUserLocale picks the
        /// user-locale formula text over the invariant form.
        /// </summary>
        public string getFormulaTemplate(Model.CalculatedMember cm, bool useUserLocale) {
            string retVal = "";

            try {
                Microsoft.Office.Interop.Excel.Range range = getFormulaCell(cm);
                if (range != null) {
                    if (useUserLocale) {
                        retVal = range.getFormulaUserLocaleAsString();
                    } else {
                        retVal = range.getFormulaInvariantAsString();
                    }
                }
            } catch (Exception) {
            }
            return retVal;
        }

        //*** modify the formula template of a dropped calculated mebmer in the WorksheetManager.HIDDEN_WORKSHEET_FM_NAME spreadsheet
        //
        public void setFormulaTemplate(Model.CalculatedMember cm, Microsoft.Office.Interop.Excel.Worksheet wsSource, string formulaTemplate, bool useUserLocale) {
            OriginalExcelSettings oes = freeze();
            bool dirty = false;

            CalculatedMemberManager.CalculatedMemberTemplate cmt = getCalculatedMemberTemplate(cm);
            // A member with no template is added first so that its formula can still be stored.
            if (cmt == null)            //probably never reached
            {
                if (add(cm, wsSource)) {
                    dirty = true;
                    cmt = getCalculatedMemberTemplate(cm);
                }
            }

            if (cmt != null) {
                // Marked dirty before the move, so the sheet is rewritten even if moveFormula
                // throws.
                dirty = true;
                try {
                    // The template points at the newly written scratch row; its old row is no
                    // longer referenced by this template.
                    cmt.templateCellRow = moveFormula(wsSource, formulaTemplate, useUserLocale);
                } catch (Exception) {
                }
            }

            thaw(oes, dirty);
        }

        //------------ internal state ------------
        // A CalculatedMemeberTemplate tracks the following data:
        //  code - unique identifier to a calculated member within a search name
        //  dimTypeCode - the dimension type code the calculcated member belongs to
        //  templateCellRow - the row in the scratch column (e.g., 40t) where
        //      the formula was, or is now, kept
        //
        //  created 20 Apr 2012
        private class CalculatedMemberTemplate {
            public string code;
            public string dimTypeCode;
            public string cubeCode;
            /// <summary>
            /// -1 means "not in scratch"; save, dump and remove all check for it.
            /// </summary>
            public int templateCellRow = -1;
        }

    }
}
