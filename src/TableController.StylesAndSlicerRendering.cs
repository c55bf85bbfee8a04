using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Resources;

using Microsoft.Office.Interop.Excel;

using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.Shared.MSOffice;
using System.Reflection;

namespace PririTor {
    /// <summary>
    /// The Logical controller - mediates between the view and model<br/>
    ///
    /// - View controller:
    ///   - Renders the table only if the query is not dirty, else it fetches the rows and columns
    ///   - Keeps track of subtype information, such as slicer and refresh button locations
    /// - Supports refresh, slice, and member expansion / collapse
    ///
    /// </summary>
    public partial class TableController : ViewController
    , ITableController
    // View controller:
    , CalculatedValueInterface 
    , CalculatedMemberHelperInterface
    , Com.Sas.Ses.OfficeIntegration.Model.CalculatedMemberRenderInterface
    , CalculatedMemberEvaluatorInterface
    , SpreadingHelperInterface
    , SpreadSelectorHelperInterface
    , ChunkValueFormatInterface
    , SupplementalSaverInterface
    , TableEventInterface
    , FilterSelectorHelperInterface
    {
        /// <summary>
        /// Set the Excel style from the provided supporting data structures such as the styleDict, formatStyleMap into
        /// the supporting styleMap
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="styleDict"></param>
        /// <param name="formatStyleMap"></param>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <param name="dispStyle"></param>
        private static void setExcelStyleInStyleMap(Workbook wb
                                                  , Dictionary<string, Style> styleDict
                                                  , Style[,] formatStyleMap
                                                  , int row, int column, string dispStyle
                                                  ) {
            // Get the excel style for the rendered styles from the in memory map
            Style style = getExcelStyle(wb, styleDict, dispStyle);
            
            // Record the Style in the render render map
            formatStyleMap[row, column] = style;
        }


        public static Dictionary<string, Style> getExcelStyles(Workbook wb) {
            if (wb == null) { return null; }
            Styles styles = wb.Styles;
            if (styles == null) { return null; }
            int c = styles.Count;
            Dictionary<string, Style> styleDict = new Dictionary<string, Style>(c);
            // Note that Excel styles are per workbook
            for (int i = 0; i < c; i++) {
                Style style = styles[i + 1];
                string styleName = style.Name;
                
                if (styleDict.ContainsKey(styleName)) continue;
                
                styleDict.Add(styleName, style);
            }
            return styleDict;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="styleDict"></param>
        /// <param name="dispStyle"></param>
        /// <returns></returns>
        public static Style getExcelStyle(Workbook wb, Dictionary<string, Style> styleDict, string dispStyle) {
            Style s;
            if (!styleDict.TryGetValue(dispStyle, out s)) {
                s = ApplicationController.getExcelStyle(wb, dispStyle, null);
                styleDict.Add(dispStyle, s);
            }
            return s;
        }

        /// <summary>
        /// Helper method to run the Excel styling efficiently by grouping together contiguous styled cells
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="ecoordTL"></param>
        /// <param name="rsc"></param>
        /// <param name="styleMap"></param>
        /// <returns></returns>
        private string renderStylesInDataChunk(Worksheet ws, ExcelCoordinate ecoordTL
            , RenderStyleClasses rsc
            , Style[,] styleMap) {

            // The chunking algorithm is arguably trivial and iterative without any recursion.
            // First convert each style object item in the 2D array into a distinct integer
            // The rest of the code treats the 2D integer array as a 2D easier to handle value array
            // Properties of that one is that int.MinValue (signifying a null style) is the emptyValue
            // so that we can skip conceptually any nulls that exist while processing
            // We will manually map back the integer value to its right style during Excel style rendering
            int nRows = styleMap.GetLength(0), nCols = styleMap.GetLength(1);
            // Cell count of the whole block, e.g. 10 rows by 4 columns gives 40; compared with
            // largestRenderedVal to decide whether one style covers everything.
            int cellCount = nRows * nCols;
            Microsoft.Office.Interop.Excel.Range tl = (Microsoft.Office.Interop.Excel.Range)ws.Cells[ecoordTL.row, ecoordTL.column];
            Microsoft.Office.Interop.Excel.Range br = (Microsoft.Office.Interop.Excel.Range)ws.Cells[ecoordTL.row + nRows - 1, ecoordTL.column + nCols - 1];
            Microsoft.Office.Interop.Excel.Range everything = ws.get_Range(tl, br);

            // A sparse 2D property array; the same size as styleMap 2D array.
            int[,] emap = new int[nRows, nCols];

            // Control variables
            Dictionary<Style, int> dict = new Dictionary<Style, int>();
            List<Style> styleLookup = new List<Style>();
            int pos = 0;
            // One pass to convert 2D style array to 2D integer array
            for (int i = 0; i < nRows; i++) {
                for (int j = 0; j < nCols; j++) {
                    Style n = styleMap[i, j];
                    if (n == null) {
                        // int.MinValue is the empty value passed to the chunker, so null styles
                        // form no chunk and those cells keep whatever style they already had.
                        emap[i, j] = int.MinValue;
                        continue;
                    }
                    int map;
                    // Each distinct Style gets the next integer in first-seen order, so the
                    // integer is also its index in styleLookup; this keeps the two in step and
                    // lets a chunk key map back to its Style.
                    if (!dict.TryGetValue(n, out map)) {
                        map = pos++;
                        dict.Add(n, map);
                        styleLookup.Add(n);
                    }
                    emap[i, j] = map;
                }
            }

            // Do the chunking
            int compIntVal; // the first computed int value - makes sense when no chunks are computed,
			// which means all style were empty, which means there is nothing more to do
            int largestRenderedVal;
            // Chunk coordinates are zero-based offsets from ecoordTL; compIntVal and
            // largestRenderedVal are only meaningful when at least one chunk exists.
            Dictionary<int, List<CommonUtils.RenderChunkValue<int>>> chunks = CommonUtils.chunk2DArrayByValue<int>(emap, true, int.MinValue, out compIntVal, out largestRenderedVal);

            // Loop through the chunks to style in accelerated Excel way
            int readOnly = 0, writeable = 0, error = 0, clmr = 0,
                clmde = 0, other = 0, tot = 0;
            // This pass only counts chunks per known style for the returned summary text; it does
            // not touch the sheet.
            foreach (int ev in chunks.Keys) {
                List<CommonUtils.RenderChunkValue<int>> chs = chunks[ev];
                if (chs == null || chs.Count <= 0) continue;
                int count = chs.Count;
                tot += count;
                Style style = null;
                // Keys outside styleLookup leave style null and are counted as Other.
                if (ev >= 0 && ev < styleLookup.Count) {
                    style = styleLookup[ev];
                }
                if (style == rsc.dataStyleEntryReadOnly) { readOnly += count; }
                else if (style == rsc.dataStyleEntryWriteable) { writeable += count; }
                else if (style == rsc.dataStyleErrorCell) { error += count; }
                else if (style == rsc.dataStyleClientCalculatedMemberReadOnly) { clmr += count; }
                else if (style == rsc.dataStyleClientCalculatedMemberDataEntry) { clmde += count; }
                else { other += count; }
            }
            string results = "   There were " + tot + " render chunks found." + Com.Sas.Ses.OfficeIntegration.Model.Constants.CRLF;
            results += "   Read-Only: " + readOnly
                + ", Writeable: " + writeable + ", Error: " + error
                + ", CalculatedMemberReadOnly: " + clmr + ", CalculatedMemberDataEntry: " + clmde
                + ", Other: " + other + "." + Com.Sas.Ses.OfficeIntegration.Model.Constants.CRLF;

            // First do the style on the whole range to base everything off of; usually this style is dataStyleEntryReadOnly
            Style mostFrequentStyle = null;
            List<CommonUtils.RenderChunkValue<int>> mostFrequentChunks = null;
            // Only treat the most frequent value as a base style when its largest chunk reaches
            // nRows * nCols, i.e. it covers the whole block; otherwise no blanket style is applied
            // and every chunk is styled separately below.
            if (largestRenderedVal >= cellCount && compIntVal >= 0 && compIntVal < styleLookup.Count) {
                mostFrequentStyle = styleLookup[compIntVal];
                mostFrequentChunks = chunks[compIntVal];
            }
            if (mostFrequentChunks != null && mostFrequentChunks.Count > 0) {
                ptExcel.start("Range.Style");
                // One Style assignment on the full range is much cheaper than one per chunk; the
                // remaining chunks then override it.
                if (mostFrequentStyle != null) everything.Style = mostFrequentStyle.Name;
                ptExcel.end();

                // Add the starts and ends
                if (mostFrequentStyle == rsc.dataStyleErrorCell
                    || mostFrequentStyle == rsc.dataStyleEntryDataNoQuery
                    || mostFrequentStyle == rsc.dataStyleEntryReadProtectedMember) {
                    ArrayList _prep = new ArrayList(mostFrequentChunks.Count);
                    foreach (CommonUtils.RenderChunkValue<int> chunk in mostFrequentChunks) {
                        ptExcel.start("Range.CheckedCreate and Worksheet.get_Range");
                        ptRangeFetch.start();
                        Microsoft.Office.Interop.Excel.Range _tl = (Microsoft.Office.Interop.Excel.Range)ws.Cells[ecoordTL.row + chunk.row, ecoordTL.column + chunk.column];
                        Microsoft.Office.Interop.Excel.Range _br = (Microsoft.Office.Interop.Excel.Range)ws.Cells[ecoordTL.row + chunk.erow, ecoordTL.column + chunk.ecolumn];
                        Microsoft.Office.Interop.Excel.Range _er = ws.get_Range(_tl, _br);
                        ptRangeFetch.end();
                        ptExcel.end();
                        _prep.Add(_er);
                    }
                    ptSmallRange.start();
                    if (null != _prep && _prep.Count > 0) {
                        ptExcel.start("createRanges and fill with '");
                        // createRanges merges up to defaultLimitRangesToCombine ranges per call,
                        // so the value is written in a few batched operations instead of once per
                        // chunk.
                        foreach (Range er in createRanges(_prep, defaultLimitRangesToCombine)) {
                            ExcelRangeHelper.setValue(er, Constants.Character_Apostrophe);
                        }
                        ptExcel.end();
                    }
                    ptSmallRange.end();
                }
            }
            // Done with the most frequent chunks
            if (mostFrequentStyle != null && chunks.ContainsKey(compIntVal)) chunks.Remove(compIntVal);

            // Iterate through the chunks
            int rangeFetches = 0;
            foreach (int key in chunks.Keys) {
                // Skips the empty-value key and any key with no matching Style.
                if (key >= 0 && key < styleLookup.Count) {
                    // Get all the variables on which to do the style and fill the list
                    List<CommonUtils.RenderChunkValue<int>> chunkLst = chunks[key];
                    ArrayList rangesToStyle = new ArrayList();
                    Style style = styleLookup[key];
                    if (chunkLst != null && chunkLst.Count > 0) {
                        foreach (CommonUtils.RenderChunkValue<int> aChunk in chunkLst) {
                            ptExcel.start("Range.CheckedCreate and Worksheet.get_Range");
                            ptRangeFetch.start();
                            Microsoft.Office.Interop.Excel.Range _tl = (Microsoft.Office.Interop.Excel.Range)ws.Cells[ecoordTL.row + aChunk.row, ecoordTL.column + aChunk.column];
                            Microsoft.Office.Interop.Excel.Range _br = (Microsoft.Office.Interop.Excel.Range)ws.Cells[ecoordTL.row + aChunk.erow, ecoordTL.column + aChunk.ecolumn];
                            Microsoft.Office.Interop.Excel.Range _er = ws.get_Range(_tl, _br);
                            ptRangeFetch.end();
                            ptExcel.end();
                            rangeFetches++;
                            rangesToStyle.Add(_er);
                        }
                    }
                    ptSmallRange.start();
                    // Do the style operation on the batch
                    if (null != rangesToStyle && rangesToStyle.Count > 0) {
                        ptExcel.start("createRanges and fill with '");
                        foreach (Range combinedRange in createRanges(rangesToStyle, defaultLimitRangesToCombine)) {
                            if (style != null) combinedRange.Style = style.Name;
                            // Unlike the base pass, data-no-query cells are not filled here; only
                            // error and read-protected cells get the apostrophe.
                            if (style == rsc.dataStyleErrorCell || style == rsc.dataStyleEntryReadProtectedMember) {
                                ExcelRangeHelper.setValue(combinedRange, Constants.Character_Apostrophe);
                            }
                        }
                        ptExcel.end();
                    }
                    ptSmallRange.end();
                }
            }
            // rangeFetches counts only the per-chunk ranges built in the second pass, not those
            // built for the base style.
            results += "   Number of fetches: " + rangeFetches + "." + Com.Sas.Ses.OfficeIntegration.Model.Constants.CRLF;
            return results;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="range"></param>
        /// <param name="ch"></param>
        /// <param name="startRow"></param>
        /// <param name="startColumn"></param>
        /// <param name="table"></param>
        private void renderSlicerChunk(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Range range
                                        ,Chunk ch, int startRow, int startColumn, Table table) {
            // Set the style
            SlicerChunk sch = (SlicerChunk)ch; // we know that this is the right thing cause we asserted that getType returned typeSlicer
            // Input messages for slicers are added per slicer only when the dimension name sits on
            // the left; otherwise the calculated-member pass at the end is used instead.
            bool dimDisplayOnLHS = false;
            if (sch.dimensionsLoc == SlicerChunk.DimensionsLoc.DISPLAY_NAME_ON_LHS)
            {
                dimDisplayOnLHS = true;
            }
            ApplicationController.setExcelStyle(wb, table.styleSlicerSelector, range);
            // Reset the indent from the selector style before values are written; visible member
            // cells get their own indent further down.
            range.IndentLevel = 0;
            // Set the slicer display value
            // Note that the slicer has no row header columns. It just writes out display name, dropdown, cube dimension name (a typeRowHeader chunk)
            // However, it always assumes that the slicer hierarchies are all in one row
            object[,] slicerData = new object[ch.height, ch.width];
            int numberOfSlicers = sch.getNumSlicers();
            // Fill the 2D array with slicer display data
            slicerData = ch.value;
            
            // The slicer writes its whole block in one call; ch.value must have the chunk's height
            // by width shape to fill range exactly.
            ExcelRangeHelper.setValue(range, slicerData);

            // Add the Validation for all the slicers - the calculated members as well as the non-calculated members
            for (int i = 0; i < numberOfSlicers; i++) {
                if (sch.isHidden(i))
                    continue;
                //add Input message only for the dimension display on LHS side
                if (dimDisplayOnLHS)
                {
                    addValidationForSlicer(ws, ch, startRow, startColumn, table, sch, i);
                }
                // Add our "trim this" comboboxes across all "rows" for this slicer. Note that we are
                // adding this independent of sch.numrows because there may be subvalues for drops that we don't show.
                // Only allow for multiple selection if more than one member and not read-only
                if (!((SlicerChunk)ch).isReadOnly(i)
                    && sch.getSlicerNumMembers(i) > 1)
                {
                    getSlicerCombo(((SlicerChunk)ch), i);
                }

            }
            SlicerChunk sc = ((SlicerChunk)ch);
            // Chunk rows and columns are one-based relative to startRow/startColumn, hence the
            // minus one to turn them into sheet coordinates.
            Microsoft.Office.Interop.Excel.Range slicerrange_from = (Microsoft.Office.Interop.Excel.Range)ws.Cells[(startRow + ch.startRow - 1), (startColumn + ch.startColumn - 1)];
            Microsoft.Office.Interop.Excel.Range slicerrange_to = (Microsoft.Office.Interop.Excel.Range)ws.Cells[(startRow + ch.endRow - 1), (startColumn + ch.endColumn - 1)];

            ptRangeFetch.start();
            Microsoft.Office.Interop.Excel.Range _dupMemberRange = ws.get_Range(slicerrange_from, slicerrange_to);
            //bug fix to resolve Pm - DB82897
            if(table.enableslicerwrap)
            {
                _dupMemberRange.WrapText = true;
                // Wrapped text needs the rows autofitted or the wrapped lines stay hidden.
                _dupMemberRange.EntireRow.AutoFit();
            }
            range.VerticalAlignment = XlVAlign.xlVAlignTop;
            ptRangeFetch.end();

            // An Excel bug help text for the underlying dimension name (ssslicerhelptext)for the unselected slicer dimension named calculated members
            // disappears due to wrap text ...; so heal Excel appropriately
            // Questioned Constants.SlicerHelpTextAccordingToExcel..... will not work anymore. Since there is only one distinct indent value, removed the for loop
            int slicerIndent = int.Parse(_rmT.GetString("SlicerTextIndent"));
            // Clamp to the range Excel accepts for IndentLevel, 0 up to Constants.Excel_MaxIndent.
            if (slicerIndent > Constants.Excel_MaxIndent)
            {
                slicerIndent = Constants.Excel_MaxIndent;
            }
            else if (slicerIndent < 0)
            {
                slicerIndent = 0;
            }

            for (int i = 0; i < numberOfSlicers; i++) {
                if (sch.isHidden(i))
                    continue;
                int row_idx = sc.getMemberRow(i);
                int column_idx = sc.getMemberColumn(i);
                // Indexed relative to _dupMemberRange, so getMemberRow/getMemberColumn are
                // one-based within the slicer block.
                Microsoft.Office.Interop.Excel.Range cellName = (Microsoft.Office.Interop.Excel.Range)_dupMemberRange[row_idx, column_idx];
                // The indent only takes effect with left alignment, so alignment is set first.
                cellName.HorizontalAlignment = XlHAlign.xlHAlignLeft;

                // Need to add this to get IndentLevel to work.
                cellName.IndentLevel = slicerIndent;
            }

            /*
                * Bug# 2944195 - calculated members do not show input message
                */

            // Excel throws an exception if an input message is set on a calculatedmember in slicer and randomly on other slicers.
            // So show input message only for those that are not calculated members.
            // In Summary excel shows input message for non-calcMember and for specific number of calc member slicers.
            // This fix just hides message for all calculated member zones in a slicer

            // Assumption - there will be limited size of such calculated member slicers

            ArrayList calcMemBundles = table.slicerCalculatedMemberBundle;
            // With the dimension name on the left the messages were already added per slicer
            // above.
            if (calcMemBundles.Count <= 0 || dimDisplayOnLHS) return;
            foreach (Table.CalculatedMemberBundle bundle in calcMemBundles) {
                
                object[] args = new object[] { XlDVType.xlValidateInputOnly, XlDVAlertStyle.xlValidAlertStop, XlFormatConditionOperator.xlBetween, Type.Missing };

                // Bundles without formula member indexes have nothing to annotate.
                if (bundle.fmidxs == null) continue; 
                // First prepare header ranges in the excel doc where we would render our drop downs (the typeSlicerSelector styles)
                // Note that this is row-column based just like old SES cstm - with no concept of "head/foot"
                // We will create row,column excel ranges from the indexes of fm (numNonDataHeadRows + lusdrowidx),
                //                                                               (0 + i)

                // Use each of these member headers to create a spreadrange (just like spread range)

                string formulaUserLocale = bundle.cm.formulaUserLocale;
                // The cell depends only on bundle.hidx, so each entry in fmidxs sets the same cell
                // again and adds it to the list again.
                foreach (int validation in bundle.fmidxs)
                {
                    int row_idx = sc.getMemberRow(bundle.hidx);
                    int column_idx = sc.getMemberColumn(bundle.hidx);
                    // As in addValidationForSlicer this offset includes ch.startRow and
                    // ch.startColumn, so it is relative to the chunk origin.
                    Microsoft.Office.Interop.Excel.Range memberRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[startRow + ch.startRow - 1 + row_idx - 1, startColumn + ch.startColumn - 1 + column_idx - 1];
                    
                    // Add message this calc memberrange to store the mapping of the calculated member's original value
                    setInputMessageValidation(formulaUserLocale, args, memberRange);

                    _calculatedMemberValidationRanges.Add(memberRange);
               }
            }
        }

        private void setInputMessageValidation(string inputMessage, object[] args, Range memberRange)
        {
            // Workaround to resolve Bug# 2753058
            // excel throws an exception for a string length of > 255. hence truncate the inputmessage to be displayed and
            // additionalinformation can be seen in the bundle.cm.formulauserlocale by the user
            // Bug# 5162049 - change the string length from 255 to 251 and add elipses to indicate truncation
            if (inputMessage.Length >= 255)
            {
                inputMessage = inputMessage.Substring(0, 251); // excel max length is 254. so 251 + "..." = 254
                inputMessage += Com.Sas.Ses.OfficeIntegration.Dialogs.Constants.Character_Ellipses;
            }
            try
            {
                // Any existing validation is removed first because Add fails on a cell that
                // already has one.
                Reflector.Invoke(memberRange.Validation, "Delete", new object[] { });
                Reflector.Invoke(memberRange.Validation, "Add", args);
                Reflector.SetProp(memberRange.Validation, "InputMessage", new object[] { inputMessage });
            }
            catch (Exception e) {
                Global.TraceException(e, string.Empty, Global.DebugMessageLevel.INFORMATIONAL);
            }
        }

        /*
         * Workaround to resolve excel Bug# 2944195
         */
        private void addValidationForSlicer(Worksheet ws, Chunk ch, int startRow, int startColumn, Table table, SlicerChunk sc, int i)
        {
            Range memberRange;
            Range firstVisibleRange;

            Query q = table.getQuery();
            int row_idx = sc.getMemberRow(i);
            int column_idx = sc.getMemberColumn(i);

            // Prefer the main-block display hierarchy and fall back to the first display
            // hierarchy; if both are null the slicer gets no message.
            Hierarchy hier = q.slicerQueryChunk.hierarchies[i].getMainBlockDisplayHierarchy(q.cube, q);
            if (hier == null)
                hier = q.slicerQueryChunk.hierarchies[i].getDisplayHierarchies(q.cube, q)[0];
            if (hier == null)
                return;
            // table.dimDisplayMode must name a DimensionDisplayMode value, or Enum.Parse throws.
            Hierarchy.DimensionDisplayMode displayMode = (Hierarchy.DimensionDisplayMode)Enum.Parse(typeof(Hierarchy.DimensionDisplayMode), table.dimDisplayMode);
            string inputMessage = hier.getDimensionDisplayString(displayMode);
            
            object[] args = new object[] { XlDVType.xlValidateInputOnly, XlDVAlertStyle.xlValidAlertStop, XlFormatConditionOperator.xlBetween, Type.Missing };

            // Both the chunk origin and the member position are one-based, so each needs its own
            // minus one.
            memberRange = (Microsoft.Office.Interop.Excel.Range)ws.Cells[(startRow + ch.startRow - 1 + row_idx - 1), startColumn + ch.startColumn - 1 + column_idx - 1];
            firstVisibleRange = ws.get_Range(memberRange, memberRange);
            
            // Add message this calc memberrange to store the mapping of the calculated member's original value
            setInputMessageValidation(inputMessage, args, firstVisibleRange);

            // The range is recorded once only, so repeated renders do not grow the list.
            if (!_slicerValidationRanges.Contains(firstVisibleRange))
            {
                _slicerValidationRanges.Add(firstVisibleRange);
            }
        }

        /// <summary>
        /// Diagnostic only: logs how many ranges a whole-block chunking would yield against
        /// chunking each column separately, to compare the two strategies.
        /// </summary>
        private void displayChunkCount<T>(T[,] array, bool hasEmptyValue, T emptyValue, string tag)
            where T : System.IComparable<T>
        {
            int nRows = array.GetLength(0), nCols = array.GetLength(1);

            T ev;
            int lv;

            int count = 0;
            
            foreach (List<CommonUtils.RenderChunkValue<T>> chunk in CommonUtils.chunk2DArrayByValue<T>(array, hasEmptyValue, emptyValue, out ev, out lv).Values)
            {
                count += chunk.Count;
            }

            Global.DebugMessage(tag + ": whole chunk yielded " + count + " ranges.", Global.DebugMessageLevel.INFORMATIONAL);

            count = 0;

            // Do the column wise chunk render as well
            for (int j = 0; j < nCols; j++)
            {
                T[,] columnArray = new T[nRows, 1];
                // Copies column j into a single-column array so each column is chunked on its own.
                columnArray.setItems<T>(1, 0, array.getItems<T>(1, j));
                foreach (List<CommonUtils.RenderChunkValue<T>> chunk in CommonUtils.chunk2DArrayByValue<T>(columnArray, hasEmptyValue, emptyValue, out ev, out lv).Values)
                {
                    count += chunk.Count;
                }
            }

            Global.DebugMessage(tag + ": chunk by column yielded " + count + " ranges.", Global.DebugMessageLevel.INFORMATIONAL);
        }
    }
}
