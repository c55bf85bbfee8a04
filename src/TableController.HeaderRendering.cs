/*
 * Renders one row-header chunk and one column-header chunk of a table into an Excel worksheet.
 * Each method follows the same steps. It applies the header style to the chunk's range, gives the
 * drillable style to cells whose view coordinate allows collapse or expand, and writes the chunk's
 * values. It then merges runs of blank cells with the cell before them along the header's nesting
 * direction. Last, it attaches input-message validation to calculated-member cells and records
 * those cells in _calculatedMemberValidationRanges. Row chunks also build a per-cell indent grid
 * and apply indentation in batches of sub-ranges grouped by indent value, and each phase is timed
 * by start/end pairs on shared timer fields.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace PririTor
{
    using System.Windows.Forms;
    using System.Drawing;
    using Microsoft.Office.Tools.Excel;
    using System.Reflection;

    using Com.Sas.Ses.OfficeIntegration.Model;
    using Com.Sas.Ses.OfficeIntegration.View;
    using Com.Sas.Ses.OfficeIntegration.Dialogs;
    using Com.Sas.Ses.OfficeIntegration.Service;

    using System.Windows.Controls;
    using System.Windows.Media;
    using Extensibility;
    using Microsoft.Office.Interop.Excel;

    using Style = Microsoft.Office.Interop.Excel.Style;
    using Constants_Model = Com.Sas.Ses.OfficeIntegration.Model.Constants;
    using Constants_View = Com.Sas.Ses.OfficeIntegration.View.Constants;
    using System.Runtime.CompilerServices;
    using System.Net.Security;
    using IFilter = Com.Sas.Ses.OfficeIntegration.Model.IFilter;
    using FilterDataItem = Com.Sas.Ses.OfficeIntegration.Model.FilterDataItem;
    using System.Timers;
    using FontStyle = System.Drawing.FontStyle;
    using Office = Microsoft.Office.Core;

    /** Helper class for rendering table. This class handles the
     *  Excel rendering aspect of tables
     */
    public partial class TableController : ViewController
    {
        /// <summary>
        /// Renders a row-header chunk into range. ch must be a HeaderChunk because its indent grid
        /// is read, and ch.value must be an object[,] of ch.height by ch.width. startRow and
        /// startColumn are the worksheet position of the table. Worksheet cells are addressed as
        /// startRow + ch.startRow - 1 and startColumn + ch.startColumn - 1, so a chunk whose
        /// startRow is 1 begins on startRow.
        /// </summary>
        private void renderRowChunk(
            Microsoft.Office.Interop.Excel.Workbook wb,
            Microsoft.Office.Interop.Excel.Worksheet ws,
            Microsoft.Office.Interop.Excel.Range range,
            RenderStyleClasses rsc, Chunk ch,
            Table table,
            int startColumn, int startRow)
        {
            // The header style goes on first, so the alignment and indent checks below see the
            // style's values.
            ApplicationController.setExcelStyle(wb, table.styleRowHeader, range);

            try
            {
                // Excel reports HorizontalAlignment as DBNull when the cells of the range do not
                // share one alignment, and the range is then forced to left.
                if (range.HorizontalAlignment == System.DBNull.Value)
                {
                    range.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
                }
                else
                {
                    Microsoft.Office.Interop.Excel.XlHAlign horizontalAlign = (Microsoft.Office.Interop.Excel.XlHAlign)range.HorizontalAlignment;
                    // Only distributed, left and right are kept. Any other alignment, such as
                    // center or general, becomes left.
                    if (horizontalAlign != Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignDistributed &&
                        horizontalAlign != Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft &&
                        horizontalAlign != Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight)
                    {
                        range.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
                    }
                }
            }
            catch(System.Exception ex)
            {
                // A failed cast or COM error only logs a warning, so rendering continues with
                // whatever alignment the range has.
                Global.TraceException(ex, "Rendering row chunk range's HorizontalAlignment property is null or not of type Excel.XlHalign.",
                    Global.DebugMessageLevel.WARNING);
            }

            // Resets indentation so the base and section indents set later start from zero.
            range.IndentLevel = 0;

            int chunkWidth = ch.width;
            int chunkHeight = ch.height;

            //Indent value
            const int defaultIndent = 1000;

            //Calculate Indent in 2D array, we need to get SubRange and calculate indent from user provided table header indentation
            //Any cell without value(empty string) will have the same indent as the cell same column and in row directly above it.

            int[,] rowHeaderIndent = null;
            ptRowDrillable.start();
            // The drillable marker grid is built only when cells are rendered and both drillable
            // style objects exist. Otherwise rowHeaderIndent stays null and only the table's own
            // indents are used.
            if (!table.hasNoRenderCells
                && table.styleRowDrillableHeader != null
                && rsc.rowStyleDrillable != null)
            {
                // Each entry becomes 0 or defaultIndent (1000). The marker is added to the real
                // indent later and removed again by subtracting 1000, which keeps the two apart as
                // long as real indents stay below 1000.
                rowHeaderIndent = new int[chunkHeight, chunkWidth];

                int rowStart = ch.startRow;
                int columnStart = ch.startColumn;

                for (int i = 0; i < ch.width; i++)
                {
                    int column = columnStart + i;
                    for (int k = 0; k < ch.height; k++)
                    {
                        // A cell whose value is not a non-empty string copies the entry above it,
                        // so blank cells under a drillable header share its marker. Row 0 is
                        // always checked directly.
                        if (string.IsNullOrEmpty(((object[,])ch.value)[k, i] as string) && k > 0)
                        {
                            rowHeaderIndent[k, i] = rowHeaderIndent[k - 1, i];
                        }
                        else
                        {
                            int row = rowStart + k;
                            ViewCoordinate vc = new ViewCoordinate(row, column);
                            // The check uses view coordinates (chunk start plus offset), not
                            // worksheet cells.
                            if (table.checkCollapseOrExpandEnabled(vc))
                            {
                                rowHeaderIndent[k, i] = defaultIndent;
                            }
                        }
                    }
                }
            }
            ptRowDrillable.end();

            ptRowIndent.start();
            // Values are written before any indent or drillable style is applied.
            ExcelRangeHelper.setValue(range, (object[,])(ch.value));
            // adjust to row height
            if (table.enablerowwrap)
            {
                range.WrapText = true;
            }
            int[,] tableHeaderIndent = ((HeaderChunk)ch).indent;
            if (rowHeaderIndent != null)
            {
                for (int rowIdx = 0; rowIdx < chunkHeight; rowIdx++)
                {
                    for (int colIdx = 0; colIdx < chunkWidth; colIdx++)
                    {
                        // Example: a drillable cell with table indent 2 becomes 1002, and a plain
                        // cell with indent 2 stays 2.
                        rowHeaderIndent[rowIdx, colIdx] += tableHeaderIndent[rowIdx, colIdx];
                    }
                }
            }
            else
            {
                // With no marker grid, the keys are the table's indents unchanged.
                rowHeaderIndent = tableHeaderIndent;
            }

            int maxIndent;
            // Groups cells of equal value into rectangular sections keyed by that value, and also
            // returns a value through maxIndent.
            Dictionary<int, System.Collections.Generic.List<CommonUtils.RenderChunkValue<int>>> subChunks = CommonUtils.chunk2DArrayByValue(rowHeaderIndent, out maxIndent);

            int minIndent = maxIndent;

            // Example: 1001 from the out value gives a base indent of 1, while 3 stays 3.
            if (minIndent >= defaultIndent)
            {
                minIndent -= defaultIndent;
            }

            if (minIndent != 0)
            {
                // The base indent is set on the whole range in one call, so plain sections at that
                // indent need no further calls.
                range.IndentLevel = (object)minIndent;
            }

            /* 
             * Because of how Excel caches values, it assumes that if one cell a range has a given indent,
             * then we would be fine if the cells next to it has the exact same indent by just applying the
             * indent to the entire range
             * 
             * but drillable cell would break it, so we uses the next best caching, that is reusing the sub-ranges
             * if they have the same indentation and that seems to work fairly well.
             */
            foreach (int indentKey in subChunks.Keys)
            {
                // note that as we get the isConvertedToDrillableSection and sectionIndent from same value
                // by subtracting defaultIndent, it will produce same value
                bool isConvertedToDrillableSection = (indentKey >= defaultIndent);
                // Example: key 1002 gives a drillable section with sectionIndent 2.
                int sectionIndent = indentKey;
                if (isConvertedToDrillableSection)
                {
                    sectionIndent -= defaultIndent;
                }
                // Plain sections at the base indent are skipped, because the whole-range indent
                // already covers them.
                if (isConvertedToDrillableSection || sectionIndent != minIndent)
                {
                    int appliedIndent = sectionIndent;
                    // Clamps the applied indent to 0 through Constants.Excel_MaxIndent. The
                    // comparisons above still use the unclamped sectionIndent.
                    if (appliedIndent > Constants.Excel_MaxIndent)
                    {
                        appliedIndent = Constants.Excel_MaxIndent;
                    }
                    else if (appliedIndent < 0)
                    {
                        appliedIndent = 0;
                    }
                    List<CommonUtils.RenderChunkValue<int>> sections = subChunks[indentKey];
                    List<Microsoft.Office.Interop.Excel.Range> rangeLists = new List<Microsoft.Office.Interop.Excel.Range>(sections.Count);
                    foreach (CommonUtils.RenderChunkValue<int> sec in sections)
                    {
                        ptRangeFetch.start();
                        // Section bounds are relative to the chunk, and getSubRange maps them onto
                        // the worksheet.
                        Microsoft.Office.Interop.Excel.Range drillableRange = range.getSubRange(ws, sec.row, sec.column, sec.erow, sec.ecolumn);
                        ptRangeFetch.end();
                        rangeLists.Add(drillableRange);
                    }
                    if (rangeLists.Count > 0)
                    {
                        // createRanges combines the sub-ranges, up to defaultLimitRangesToCombine
                        // at a time, so one COM call styles many sections.
                        foreach (Microsoft.Office.Interop.Excel.Range toRender in this.createRanges(rangeLists, defaultLimitRangesToCombine))
                        {
                            if (isConvertedToDrillableSection)
                            {
                                toRender.Style = rsc.rowStyleDrillable.Name;
                                // The base indent was applied to the whole range before this style
                                // assignment, so it is set again on these cells.
                                if (sectionIndent == minIndent) // apply same indentation as indentKey == defaultIndent but conversion had to be done
                                {
                                    toRender.IndentLevel = (object)appliedIndent;
                                }
                            }

                            // Drillable sections off the base indent also get their indent here,
                            // after their style is assigned.
                            if (sectionIndent != minIndent)
                            {
                                toRender.IndentLevel = (object)appliedIndent;
                            }
                        }
                    }
                }
            }

            ptRowIndent.end();

            if (table.enablerowwrap)
            {
                // Runs after values, styles and indents are set, so row heights are fitted to the
                // final content.
                range.EntireRow.AutoFit();
            }

            ptRowMerge.start();
            // Merging only happens for chunks wider than one column. Each column is scanned from
            // top to bottom.
            if (ch.width > 1)
            {
                const int indentToOffset = 2;
                // Keys are the column parity (0 or 1) plus an offset (0 or 2), giving at most four
                // buckets, 0 to 3.
                Dictionary<int, ArrayList> adjacentRanges = new Dictionary<int, ArrayList>(indentToOffset * 2);
                int rangeToRender = 0;
                int rangesWithMerge = 0;
                // Rows run inclusively from startRow + ch.startRow - 1 to startRow + ch.endRow -
                // 1. The column at startColumn + ch.endColumn - 1 is not scanned.
                for (int colToCheck = (startColumn + ch.startColumn - 1); colToCheck < (startColumn + ch.endColumn - 1); colToCheck++)
                {
                    int indent = colToCheck % indentToOffset;
                    Microsoft.Office.Interop.Excel.Range firstCell = (Microsoft.Office.Interop.Excel.Range)ws.Cells[startRow + ch.startRow - 1, colToCheck];
                    Microsoft.Office.Interop.Excel.Range lastCell = (Microsoft.Office.Interop.Excel.Range)ws.Cells[startRow + ch.endRow - 1, colToCheck];
                    Microsoft.Office.Interop.Excel.Range columnRange = ws.get_Range(firstCell, lastCell);
                    object[] columnValues;
                    // A single-cell range returns a scalar rather than an array, so it is wrapped
                    // in a one-element array.
                    if (ch.height == 1)
                    {
                        columnValues = new object[1];
                        columnValues[0] = ExcelRangeHelper.getValue(columnRange);
                    }
                    else
                    {
                        columnValues = ((object[,])(ExcelRangeHelper.getValue(columnRange))).toArray1D();
                    }
                    bool syncRequired = false;

                    int r;
                    for (r = 0; r < columnValues.Length; r++)
                    {
                        // A header cell holding a non-string value, such as a number, is read as
                        // its text.
                        string val = Convert.ToString(columnValues[r]);
                        // Convert.ToString returns null or "" only for empty cells or empty text,
                        // so those are treated as blank.
                        if (val == null || val.CompareTo("") == 0)

                        {
                            syncRequired = true;
                            // Missing.Value marks a blank, and the run scan below compares against
                            // it by reference.
                            columnValues[r] = Missing.Value;
                        }
                    }

                    if (syncRequired)
                    {
                        // The column is written back with its blank entries as Missing before its
                        // runs are collected.
                        ExcelRangeHelper.setValue(columnRange, toDoubleDimObjectArrayRow(columnValues));
                        // Fix for Defect #567223
                        // Find missing values and skip over them - don't attempt to combine empty cells.
                        PerfTimer pt = new PerfTimer("Merging of cells took {0}s.");

                        int iCount = 0;
                        // Example: A,blank,blank,B,C,blank gives rows 0–2 as one run. At i=3, j
                        // stops at C, so B is not queued. Rows 4–5 form another run, and the loop
                        // ends at i=6.
                        for (int i = 0; i < columnValues.Length; )
                        {
                            // The offset alternates 0,2 on every iteration, including ones that
                            // queue nothing. Together with column parity, this keeps ranges that
                            // share a key from touching each other.
                            int rangesOffset = ((iCount++ % indentToOffset) * indentToOffset);

                            int j = i + 1;

                            if (j < columnValues.Length)
                            {
                                object partialValue = columnValues[j];

                                while (j < columnValues.Length && partialValue == Missing.Value)
                                {
                                    j++;
                                    if (j < columnValues.Length)
                                    {
                                        partialValue = columnValues[j];
                                    }
                                }
                            }

                            // Only a cell followed by at least one blank forms a run. That run
                            // covers cell i through the last blank, j - 1.
                            if (j - i > 1)
                            {
                                ptRangeFetch.start();
                                // automatically fails if partialValue become equal to null
                                Microsoft.Office.Interop.Excel.Range subRangeToRender = ws.get_Range(
                                    ws.Cells[startRow + ch.startRow - 1 + i, colToCheck],
                                    ws.Cells[startRow + ch.startRow - 1 + (j - 1), colToCheck]);
                                ptRangeFetch.end();

                                int insertKey = indent + rangesOffset;
                                ArrayList arr = null;
                                if (!adjacentRanges.TryGetValue(insertKey, out arr))
                                {
                                    arr = new ArrayList();
                                    adjacentRanges.Add(insertKey, arr);
                                }
                                arr.Add(subRangeToRender);
                            }

                            i = j;
                        }
                        pt.display(Global.DebugMessageLevel.WARNING, 100);
                    }
                }

                // Each bucket is combined by createRanges and merged. rangeToRender counts Merge
                // calls and rangesWithMerge counts the individual runs.
                if (adjacentRanges.Count > 0)
                {
                    foreach (ArrayList ra in adjacentRanges.Values)
                    {
                        rangesWithMerge += ra.Count;
                        foreach (Microsoft.Office.Interop.Excel.Range mergeRange in this.createRanges(ra, defaultLimitRangesToCombine))
                        {
                            mergeRange.Merge(Missing.Value);
                            rangeToRender++;
                        }
                    }
                }

                Global.DebugMessage("Excel merge called " + rangeToRender + " times on combined ranges representing " + rangesWithMerge + " individual ranges during row merging.",
                   Global.DebugMessageLevel.WARNING);
            }
            ptRowMerge.end();

            // Calculated members of the row axis get an input message showing the member's formula
            // in the user's locale.
            ArrayList bundle = table.rowCalculatedMemberBundle;
            if (bundle.Count > 0)
            {
                // Arguments for setInputMessageValidation: the input-only validation type, a stop
                // alert, the between operator, and no formula.
                Object[] dataTypeParams = new object[] { Microsoft.Office.Interop.Excel.XlDVType.xlValidateInputOnly, Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop, Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween, Type.Missing };
                foreach (Table.CalculatedMemberBundle b in bundle)
                {
                    if (b.fmidxs != null)
                    {
                        string inputMessage = b.cm.formulaUserLocale;
                        // Fix for Defect #565723 - set validation for only the top field, leaving fields on 
                        // second tier open for rendering of totals.
                        foreach (int trow in b.fmidxs)
                        {
                            // The row is offset from the chunk start, but the column uses only
                            // startColumn plus hidx. Example: startRow 5, ch.startRow 3, trow 2
                            // gives row 9, and startColumn 2 with hidx 1 gives column 3.
                            Microsoft.Office.Interop.Excel.Range rt = (Microsoft.Office.Interop.Excel.Range)ws.Cells[startRow + ch.startRow + trow - 1, startColumn + b.hidx];
                            setInputMessageValidation(inputMessage, dataTypeParams, rt);
                            // Every validated cell is recorded in
                            // _calculatedMemberValidationRanges.
                            _calculatedMemberValidationRanges.Add(rt);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders a column-header chunk into range, with the same addressing as the row case.
        /// There is no indent grid and no alignment normalisation; merges run horizontally within
        /// each header row instead of down columns.
        /// </summary>
        private void renderColumnChunk(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Range range, RenderStyleClasses rsc, Chunk ch, Table table, int startColumn, int startRow)
        {
            ApplicationController.setExcelStyle(wb, table.styleColumnHeader, range);
            range.IndentLevel = 0;

            ptColumnDrillable.start();
            // Unlike the row case, this runs even when table.hasNoRenderCells is set.
            if (table.styleColumnDrillableHeader != null && rsc.columnStyleDrillable != null)
            {
                List<Microsoft.Office.Interop.Excel.Range> convertedDrillableRanges = new List<Microsoft.Office.Interop.Excel.Range>();
                for (int i = 0; i < ch.height; i++)
                {
                    for (int k = 0; k < ch.width; k++)
                    {
                        int rowIdx = ch.startRow + i;
                        int colIdx = ch.startColumn + k;
                        ViewCoordinate vc = new ViewCoordinate(rowIdx, colIdx);
                        {
                            if (table.checkCollapseOrExpandEnabled(vc))
                            {
                                ptRangeFetch.start();
                                // Range's indexer is 1-based and relative to its top-left cell, so
                                // i + 1 and k + 1 address the chunk cell.
                                Microsoft.Office.Interop.Excel.Range columnDrillableRange = (Microsoft.Office.Interop.Excel.Range)range[i + 1, k + 1];
                                ptRangeFetch.end();
                                convertedDrillableRanges.Add(columnDrillableRange);
                            }
                        }
                    }
                }

                if (convertedDrillableRanges.Count > 0)
                {
                    // The collected single cells are combined into fewer ranges before the style
                    // is assigned by name.
                    foreach (Microsoft.Office.Interop.Excel.Range toRender in this.createRanges(convertedDrillableRanges, defaultLimitRangesToCombine))
                    {
                        if (rsc.columnStyleDrillable != null)
                        {
                            toRender.Style = rsc.columnStyleDrillable.Name;
                        }
                    }
                }
            }
            ptColumnDrillable.end();

            // Values are written here after the drillable style, which is the reverse of the row
            // case.
            ExcelRangeHelper.setValue(range, (object[,])(ch.value));

            if (table.enablecloumnwrap)
            {
                range.WrapText = true;
                // AutoFit runs only when column wrapping is enabled, right after wrapping is
                // turned on.
                range.EntireRow.AutoFit();
            }
            ptColumnMerge.start();
            // Merging only happens for chunks taller than one row. The row at startRow + ch.endRow
            // - 1 is not scanned, while columns run inclusively to startColumn + ch.endColumn - 1.
            if (ch.height > 1)
            {
                for (int r = (startRow + ch.startRow - 1); r < (startRow + ch.endRow - 1); r++)
                {
                    Microsoft.Office.Interop.Excel.Range firstCell = (Microsoft.Office.Interop.Excel.Range)ws.Cells[r, startColumn + ch.startColumn - 1];
                    Microsoft.Office.Interop.Excel.Range lastCell = (Microsoft.Office.Interop.Excel.Range)ws.Cells[r, startColumn + ch.endColumn - 1];
                    Microsoft.Office.Interop.Excel.Range rowRange = ws.get_Range(firstCell, lastCell);
                    object[] rowValues;
                    if (ch.width == 1)
                    {
                        rowValues = new object[1];
                        // A single-cell range returns a scalar, so it is wrapped in a one-element
                        // array.
                        rowValues[0] = ExcelRangeHelper.getValue(rowRange);
                    }
                    else
                    {
                        rowValues = ((object[,])(ExcelRangeHelper.getValue(rowRange))).toArray1D();
                    }
                    bool syncRequired = false;

                    int j;
                    for (j = 0; j < rowValues.Length; j++)
                    {
                        // A header cell holding a non-string value, such as a number, is read as
                        // its text.
                        string val = Convert.ToString(rowValues[j]);
                        // Numbers convert to non-empty text, so only empty cells or empty text
                        // count as blank and become Missing.Value.
                        if (val == null || val.CompareTo("") == 0)
                        {
                            syncRequired = true;
                            rowValues[j] = Missing.Value;
                        }
                    }

                    if (syncRequired)
                    {
                        // The row is written back with its blank entries as Missing before runs
                        // are merged.
                        ExcelRangeHelper.setValue(rowRange, toDoubleDimObjectArrayColumn(rowValues));

                        // Same run scan as the row case. Example: X,blank,Y gives one merge of
                        // columns 0–1, and Y stays alone.
                        for (int i = 0; i < rowValues.Length; )
                        {
                            int j1 = i + 1;

                            if (j1 < rowValues.Length)
                            {
                                Object partialValue = rowValues[j1];

                                while (j1 < rowValues.Length && partialValue == Missing.Value)
                                {
                                    j1++;
                                    if (j1 < rowValues.Length)
                                    {
                                        partialValue = rowValues[j1];
                                    }
                                }
                            }

                            if (j1 - i > 1)
                            {
                                ptRangeFetch.start();
                                // automatically fails if partialValue becomes equals to null
                                Microsoft.Office.Interop.Excel.Range mergeRange = ws.get_Range(ws.Cells[r, startColumn + ch.startColumn - 1 + i], ws.Cells[r, startColumn + ch.startColumn - 1 + (j1 - 1)]);
                                ptRangeFetch.end();
                                // Each run is merged as soon as it is found, one COM call per run,
                                // with no bucketing or combining.
                                mergeRange.MergeCells = true;
                            }
                            i = j1;
                        }
                    }
                }
            }
            ptColumnMerge.end();

            ArrayList bundle = table.columnCalculatedMemberBundle;
            if (bundle.Count > 0)
            {
                Object[] dataTypeParams = new object[] { Microsoft.Office.Interop.Excel.XlDVType.xlValidateInputOnly, Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop, Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween, Type.Missing };
                foreach (Table.CalculatedMemberBundle b in bundle)
                {
                    if (b.fmidxs != null)
                    {
                        string inputMessage = b.cm.formulaUserLocale;

                        foreach (int tcol in b.fmidxs)
                        {
                            // Example: startRow 5, ch.startRow 1, hidx 2 gives row 7. The column
                            // is likewise offset by the chunk start plus tcol.
                            int r = startRow + ch.startRow - 1 + b.hidx;
                            int col = startColumn + ch.startColumn - 1 + tcol;
                            Microsoft.Office.Interop.Excel.Range rt = (Microsoft.Office.Interop.Excel.Range)ws.Cells[r, col];
                            setInputMessageValidation(inputMessage, dataTypeParams, rt);
                            _calculatedMemberValidationRanges.Add(rt);
                        }
                    }
                }
            }
        }
    }
}
