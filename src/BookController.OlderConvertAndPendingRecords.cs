/*
 * Builds formula-driven CDA-style grids on a worksheet from a table's query. It also brings a
 * loaded book up to the current file format, orders the view controllers and prepares supplemental
 * tables before the first queries, and writes back pending supplemental records. preInitialQueries
 * drives startup in a fixed order: convert, then validateViewControllers, then
 * getSortedViewControllers, then each controller's own preInitialQueries, then supplemental
 * provider setup and synchronization. SavePendingRecords scrapes supplemental tables and then
 * synchronizes committed transactions in stages. checkForUnsavedPendingRecords either calls it or
 * discards the pending work. The writingCDATable flag is raised around every worksheet write in
 * createCDATableFromTable and cleared in finally blocks. protectionMapDialog holds the one
 * modeless dialog that editProtectionRules opens and checkProtectionMapDialog closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.View.Common;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity;
using SAS.FM.Common;
using SAS.Shared.MSOffice;


namespace PririTor
{
    //*******************************************************************************
    //  BookController
    //*******************************************************************************
    public partial class BookController
        : Controller, ViewEventInterface, LocaleInterface, CalculatedMemberInterface,
            RefreshActiveInterface, ScreenInterface
    {
        #region Instance methods

        /// <summary>
        /// The grid is built in two layers: plain text is written first and then replaced by
        /// formulas. First the table's CDA header array is written at ecoord. Directly below it
        /// goes the query's CDA text grid, which is used for its cell layout and raw member values.
        /// Then the header, row-header and data cells of the lookup block are rebuilt as formulas
        /// that reference the anchor, code and member cells by address. The block is written in one
        /// invariant-formula call. refreshFormulaCellsProperty runs at the end even if the formula
        /// stage failed.
        /// </summary>
        public void createCDATableFromTable(Com.Sas.Ses.OfficeIntegration.View.Table table, Worksheet ws, ExcelCoordinate ecoord, String[] cdaSlicerDimCodes)
        {
            // With no query there is nothing to lay out, so the sheet is left untouched, including
            // the header.
            Query q = table.getQuery();
            if (q == null)
            {
                // Cannot support TableStyleCDA without an associated query.
                return;
            }

            // Populate default header
            object[,] arOut = table.getCDAStyleHeader();
            // The header range is sized from the header array's dimensions. For example, a 3x4
            // header at row 5, column 2 spans rows 5-7 and columns 2-5. The method later reads
            // cells of this same range (rng) for the debit, credit and scale addresses.
            Range rngFirst = (Range)ws.Cells[ecoord.row, ecoord.column];
            Range rngLast = (Range)ws.Cells[ecoord.row + arOut.GetLength(0) - 1, ecoord.column + arOut.GetLength(1) - 1];
            Range rng = ws.get_Range(rngFirst, rngLast);
            try
            {
                writingCDATable = true;
                // If the header write fails, the exception is swallowed and the CDA body is still
                // built below where the header should be.
                ExcelRangeHelper.setValue(rng, arOut);
            }
            catch (Exception)
            {
                // give it a shot, oh well
            }
            finally
            {
                writingCDATable = false;
            }

            // Get CDA-style table
            ArrayList emptyRowsToHide = new ArrayList();
            ArrayList emptyColumnsToHide = new ArrayList();
            int[] slicerDimDisplayStatus;
            // getCDATable returns the text grid and the row and column indices whose data cells
            // must be skipped. It also returns one display status per slicer, which the slicer
            // loop below reads: 1 hides the row, 2 adds a list validation, and any other value
            // just adds arguments.
            String[,] cdaTable = q.getCDATable(out emptyColumnsToHide, out emptyRowsToHide, out slicerDimDisplayStatus, cdaSlicerDimCodes);

            // Add leading apostrophe to prevent accidental automatic conversion to numeric.
            // But only to cells that have an actual value.
            for (int srow = 0; srow < cdaTable.GetLength(0); srow++)
            {
                for (int scol = 0; scol < cdaTable.GetLength(1); scol++)
                {
                    // Only non-empty cells get the prefix, so blank cells stay blank instead of
                    // becoming a lone apostrophe.
                    if (cdaTable[srow, scol].CompareTo("") != 0)
                    {
                        cdaTable[srow, scol] = Constants.Character_Apostrophe + cdaTable[srow, scol];
                    }
                }
            }

            // Show it
            Range rngFirst_2 = (Range)ws.Cells[(ecoord.row + arOut.GetLength(0)), ecoord.column];
            Range rngLast_2 = (Range)ws.Cells[(ecoord.row + arOut.GetLength(0) + cdaTable.GetLength(0) - 1), (ecoord.column + cdaTable.GetLength(1) - 1)];
            Range rng_2 = ws.get_Range(rngFirst_2, rngLast_2);
            try
            {
                writingCDATable = true;
                ExcelRangeHelper.setValue(rng_2, cdaTable);
            }
            catch (Exception)
            {
                // give it a shot, oh well
            }
            finally
            {
                writingCDATable = false;
            }

            // Positions of the anchor, the slicer codes and the hierarchy codes
            int anchorRow = 0;
            // All positions here are zero-based offsets inside rng_2. The anchor sits at row 0,
            // column 1. The code cells use column 1, and the slicer member cells use column 2.
            int anchorCol = 1;
            int slicerPad = 1;
            // The rows stack as follows: anchor row, one row per slicer status, one row per column
            // hierarchy code, then one row per row hierarchy code. For example, 2 slicers, 1
            // column hierarchy and 2 row hierarchies give slicerFirstRow 1, colCodeFirstRow 3 and
            // rowCodeFirstRow 4.
            int slicerFirstRow = anchorRow + slicerPad;
            int slicerCodeCol = 1;
            int slicerCols = 0;
            if (q.hasSlicers)
            {
                slicerCols = slicerDimDisplayStatus.Length;
            }

            QueryChunk columnqc = q.columnQueryChunk;
            int colCodeFirstRow = slicerFirstRow + slicerCols;
            int colCodeCol = 1;
            int colhierarchies = 0;
            if (columnqc != null && columnqc.numHierarchies > 0)
            {
                colhierarchies = columnqc.numHierarchies;
            }
            QueryChunk rowqc = q.rowQueryChunk;
            int rowCodeFirstRow = colCodeFirstRow + colhierarchies;
            int rowCodeCol = 1;
            int rowhierarchies = 0;
            if (rowqc != null && rowqc.numHierarchies > 0)
            {
                rowhierarchies = rowqc.numHierarchies;
            }

            // Layout of the lookup table
            int lookupTableFirstRow = rowCodeFirstRow + rowhierarchies + columnqc.numHierarchies;
            // The block starts numRowHierarchies columns in. Each row header formula reads the raw
            // value in the column that many places to its left.
            int lookupTableFirstCol = rowqc.numHierarchies;
            // The block holds header rows plus data rows, and header columns plus data columns.
            // For example, 1 column hierarchy with 10 row tuples gives 11 rows, and 2 row
            // hierarchies with 5 column tuples give 7 columns.
            int lookupRows          = columnqc.numHierarchies + rowqc.numTuples;
            int lookupCols          = rowqc.numHierarchies + columnqc.numTuples;
            int rowTuplesFirstRow   = lookupTableFirstRow + columnqc.numHierarchies;
            int rowHeaderFirstCol   = lookupTableFirstCol;
            int numRowTuples        = rowqc.numTuples;
            int numRowHierarchies   = rowqc.numHierarchies;
            int colHeaderFirstRow   = lookupTableFirstRow;
            // Data columns begin right after the row header columns, so the data area's top-left
            // corner is offset by both header counts.
            int colTuplesFirstCol   = lookupTableFirstCol + rowqc.numHierarchies;
            int numColHierarchies   = columnqc.numHierarchies;
            int numColTuples        = columnqc.numTuples;

            try
            {
                // rvaddr turns one-based indices inside rng_2 into sheet addresses, which is why
                // every zero-based offset below is passed with +1.
                ExcelRangeHelper rvaddr = new ExcelRangeHelper(rng_2);
                // The argument separator comes from the invariant locale to match the final
                // setFormulaInvariantAsObjectArray2D write, which interprets formulas in invariant
                // syntax.
                String sc = getArgumentSeparatorInvariant();
                // This array is the only thing written in the formula stage. cdaTable is reused as
                // scratch to build each formula before it is copied here. Cells that are skipped
                // stay null.
                object[,] lookupTableCells = new object[lookupRows, lookupCols];
                // With anchorRow 0 and anchorCol 1, this resolves to the second cell of the body's
                // first row.
                String anchorAddr = rvaddr.getAddress(anchorRow + 1, anchorCol + 1, true, true, XlReferenceStyle.xlA1);

                // Column header members
                for (int cd = colHeaderFirstRow; cd < colHeaderFirstRow + numColHierarchies; cd++)
                {
                    // Header rows map one-to-one onto the column query chunk's hierarchies in
                    // order. Row cd uses hierarchy cd - colHeaderFirstRow.
                    QueryHierarchy hierarchy = columnqc.hierarchies[cd - colHeaderFirstRow];
                    for (int tcount = colTuplesFirstCol; tcount < colTuplesFirstCol + numColTuples; tcount++)
                    {
                        // ts is the code cell for this column hierarchy, in column 1 of the
                        // column-code rows.
                        String ts = rvaddr.getAddress(colCodeFirstRow + (cd - colHeaderFirstRow) + 1,
                                                      colCodeCol + 1, true, true, XlReferenceStyle.xlA1);
                        // ti points numColHierarchies rows above the header cell, in the same
                        // column: the raw member value that getCDATable put into the skipped rows.
                        String ti = rvaddr.getAddress(cd - numColHierarchies + 1, tcount + 1, true, false, XlReferenceStyle.xlA1);

                        // sss is the argument pair "code cell, member cell", joined with the
                        // invariant separator and a space.
                        String sss = ts + sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + ti;
                        // Hierarchies that show both name and description, in either order, use
                        // the description lookup signature. Every other display mode uses the name
                        // lookup.
                        if (((hierarchy.displayModeEnum == DisplayMode.NameDesc) ||
                             (hierarchy.displayModeEnum == DisplayMode.DescName)))
                        {
                            cdaTable[cd, tcount] = Constants.FMSConstantExcelFormulaPrefix + String.Format(
                                Com.Sas.Ses.OfficeIntegration.View.Constants.CDADesc_Method_Signature_NQ, anchorAddr, sss, sc);
                        }
                        else
                        {
                            cdaTable[cd, tcount] = Constants.FMSConstantExcelFormulaPrefix + String.Format(
                                Com.Sas.Ses.OfficeIntegration.View.Constants.CDAName_Method_Signature_NQ, anchorAddr, sss, sc);
                        }
                        // Column header formulas fill the top numColHierarchies rows of the lookup
                        // block, shifted right past the row header columns.
                        lookupTableCells[cd - colHeaderFirstRow, tcount - colTuplesFirstCol + numRowHierarchies] = cdaTable[cd, tcount];
                    }
                }

                // Row header members
                for (int rd = rowTuplesFirstRow; rd < rowTuplesFirstRow + numRowTuples; rd++)
                {
                    // Each row tuple gets one formula per row hierarchy, placed in the row header
                    // columns of the lookup block.
                    for (int hd = rowHeaderFirstCol; hd < rowHeaderFirstCol + numRowHierarchies; hd++)
                    {
                        // ts is the code cell for this row hierarchy, in column 1 of the row-code
                        // rows.
                        String ts = rvaddr.getAddress(rowCodeFirstRow + (hd - rowHeaderFirstCol) + 1,
                                                      rowCodeCol + 1, true, true, XlReferenceStyle.xlA1);
                        // ti is the cell numRowHierarchies columns to the left on the same row,
                        // which holds the raw member value.
                        String ti = rvaddr.getAddress(rd + 1, hd - numRowHierarchies + 1, false, true, XlReferenceStyle.xlA1);

                        String sss = ts + sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + ti;
                        QueryHierarchy hierarchy = rowqc.hierarchies[hd - rowHeaderFirstCol];
                        if (((hierarchy.displayModeEnum == DisplayMode.NameDesc) ||
                             (hierarchy.displayModeEnum == DisplayMode.DescName)))
                        {
                            cdaTable[rd, hd] = Constants.FMSConstantExcelFormulaPrefix + String.Format(
                                Com.Sas.Ses.OfficeIntegration.View.Constants.CDADesc_Method_Signature_NQ, anchorAddr, sss, sc);
                        }
                        else
                        {
                            cdaTable[rd, hd] = Constants.FMSConstantExcelFormulaPrefix + String.Format(
                                Com.Sas.Ses.OfficeIntegration.View.Constants.CDAName_Method_Signature_NQ, anchorAddr, sss, sc);
                        }
                        // Row header formulas go below the column header rows and start at the
                        // block's first column.
                        lookupTableCells[rd - rowTuplesFirstRow + numColHierarchies, hd - rowHeaderFirstCol] = cdaTable[rd, hd];
                    }
                }

                // rowArgs collects one "source, member" pair per visible slicer. It is appended
                // unchanged to every data-cell formula, so every crossing is filtered by the same
                // slicers.
                String rowArgs = "";

                // Do the slicers
                if (slicerCols > 0)
                {
                    // Slicer rows are walked in status order. Status-1 rows that follow a status-2
                    // row are both hidden here and used as that slicer's list source.
                    for (int slcount = slicerFirstRow; slcount < slicerFirstRow + slicerCols; slcount++)
                    {
                        // A status-1 row is only hidden; it contributes no arguments to the data
                        // formulas.
                        if (slicerDimDisplayStatus[slcount - slicerFirstRow] == 1)
                        {
                            // Hide 'em
                            ((Range)rng_2[slcount + 1, slicerCodeCol + 1 + 1]).EntireRow.Hidden = true;
                        }
                        else
                        {
                            // sourceAddr is the slicer's code cell in column 1, and memberAddr is
                            // its selected member in column 2, both on the same row.
                            String sourceAddr = rvaddr.getAddress(slcount + 1, slicerCodeCol + 1, true, true, XlReferenceStyle.xlA1);
                            String memberAddr = rvaddr.getAddress(slcount + 1, slicerCodeCol + 1 + 1, true, true, XlReferenceStyle.xlA1);

                            // Set up the validation, if there is more than one slicer part
                            if (slicerDimDisplayStatus[slcount - slicerFirstRow] == 2)
                            {
                                // rng_2 indexing is one-based, so [slcount + 1, slicerCodeCol + 2]
                                // is the same cell as memberAddr. listFirst is the member cell one
                                // row lower.
                                Range dataRng = (Range)rng_2[slcount + 1, slicerCodeCol + 1 + 1];
                                Range listFirst = (Range)rng_2[slcount + 2, slicerCodeCol + 1 + 1];
                                int nextSlicer = 1;
                                // For example, with statuses [2, 1, 1, 0] and slicerFirstRow 1,
                                // slcount is 1. The scan passes two status-1 entries, so
                                // listLastRow goes from 2 to 4. The list then covers rng_2 rows
                                // 3-4, which are the two hidden rows.
                                int listLastRow = slcount + 1;
                                // This scans forward over the consecutive status-1 rows that
                                // follow this slicer. listLastRow ends on the last of them.
                                for (; slcount - slicerFirstRow + nextSlicer < slicerDimDisplayStatus.Length &&
                                       slicerDimDisplayStatus[slcount - slicerFirstRow + nextSlicer] == 1; nextSlicer++)
                                {
                                    listLastRow++;
                                }
                                Range listLast = (Range)rng_2[listLastRow, slicerCodeCol + 1 + 1];

                                // The arguments follow Validation.Add's order: list type, stop
                                // alert, between operator, and the list source formula built from
                                // the list range's absolute A1 address.
                                object[] validationArgs = new Object[4];
                                validationArgs[0] = XlDVType.xlValidateList;
                                validationArgs[1] = XlDVAlertStyle.xlValidAlertStop;
                                validationArgs[2] = XlFormatConditionOperator.xlBetween;
                                validationArgs[3] = Constants.FMSConstantExcelFormulaPrefix +
                                    ws.get_Range(listFirst, listLast).get_Address(true, true, XlReferenceStyle.xlA1,
                                        System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                                try
                                {
                                    // The late-bound call means a failed validation is only
                                    // traced. The slicer's pair is still added to rowArgs below.
                                    Reflector.Invoke(dataRng.Validation, "Add", validationArgs);
                                }
                                catch (Exception e)
                                {
                                    Global.TraceException(e);
                                }
                            }

                            // Each visible slicer adds its source and member addresses after a
                            // leading separator. For that reason, crossingArgs needs no separator
                            // before rowArgs.
                            rowArgs = rowArgs + sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + sourceAddr +
                                      sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + memberAddr;
                        }
                    }
                }

                // Data body crossings
                String debitFlipAddr = ((Range)rng[2, 3]).get_Address(true, true, XlReferenceStyle.xlA1,
                    System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                // The flip and scale inputs are read from fixed cells of the header range, using
                // one-based indexing inside rng. Debit is row 2, column 3; credit is row 3, column
                // 3; scale is row 1, column 3.
                String creditFlipAddr = ((Range)rng[3, 3]).get_Address(true, true, XlReferenceStyle.xlA1,
                    System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                String scaleAddr = ((Range)rng[1, 3]).get_Address(true, true, XlReferenceStyle.xlA1,
                    System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                // Rows and columns listed by getCDATable as empty get no formula. Their text stays
                // on the sheet, and their lookup cells stay null.
                for (int drow = rowTuplesFirstRow; drow < rowTuplesFirstRow + numRowTuples; drow++)
                {
                    if (!emptyRowsToHide.Contains(drow))
                    {
                        for (int dcol = colTuplesFirstCol; dcol < colTuplesFirstCol + numColTuples; dcol++)
                        {
                            String crossingArgs = "";
                            if (!emptyColumnsToHide.Contains(dcol))
                            {
                                // Arguments are ordered as all column hierarchy pairs, then all
                                // row hierarchy pairs, then the slicer pairs. Each pair is a code
                                // cell followed by the raw member cell for this data cell's column
                                // or row.
                                for (int cd = colHeaderFirstRow; cd < colHeaderFirstRow + numColHierarchies; cd++)
                                {
                                    String ts = rvaddr.getAddress(colCodeFirstRow + (cd - colHeaderFirstRow) + 1,
                                                                  colCodeCol + 1, true, true, XlReferenceStyle.xlA1);
                                    String ti = rvaddr.getAddress(cd - numColHierarchies + 1, dcol + 1, true, false, XlReferenceStyle.xlA1);
                                    crossingArgs = crossingArgs + sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + ts +
                                                   sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + ti;
                                }
                                for (int hd = rowHeaderFirstCol; hd < rowHeaderFirstCol + numRowHierarchies; hd++)
                                {
                                    String ts = rvaddr.getAddress(rowCodeFirstRow + (hd - rowHeaderFirstCol) + 1,
                                                                  rowCodeCol + 1, true, true, XlReferenceStyle.xlA1);
                                    String ti = rvaddr.getAddress(drow + 1, hd - numRowHierarchies + 1, false, true, XlReferenceStyle.xlA1);
                                    crossingArgs = crossingArgs + sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + ts +
                                                   sc + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + ti;
                                }
                                crossingArgs += rowArgs;

                                // The first format builds the bare lookup call from the anchor and
                                // the argument list. The flip and scale parts are wrapped around
                                // it below.
                                cdaTable[drow, dcol] = String.Format(
                                    Com.Sas.Ses.OfficeIntegration.View.Constants.CDAGet_Method_Signature_NQ, anchorAddr, crossingArgs);

                                // The coordinate is converted back to zero-based tuple indices,
                                // because the query's balance and statistical checks are indexed
                                // by tuple rather than by sheet position.
                                QueryCoordinate coord = new QueryCoordinate(drow - rowTuplesFirstRow, dcol - colTuplesFirstCol);
                                // Debit crossings reference the debit flip cell, and credit
                                // crossings reference the credit flip cell. Any other balance type
                                // gets no flip term.
                                Query.balanceType balance = q.getCrossingBalanceType(coord);
                                String flip = "";
                                if (balance == Query.balanceType.Debit)
                                {
                                    flip = String.Format(Com.Sas.Ses.OfficeIntegration.View.Constants.CDAGet_Method_Flip_String_Cell_Ref, debitFlipAddr);
                                }
                                else if (balance == Query.balanceType.Credit)
                                {
                                    flip = String.Format(Com.Sas.Ses.OfficeIntegration.View.Constants.CDAGet_Method_Flip_String_Cell_Ref, creditFlipAddr);
                                }

                                String scale = "";
                                // The scale term is added only when the crossing is not a
                                // statistical balance.
                                if (!q.isStatisticalBalance(coord))
                                {
                                    scale = String.Format(Com.Sas.Ses.OfficeIntegration.View.Constants.CDAGet_Method_Scale_String, scaleAddr);
                                }

                                cdaTable[drow, dcol] = String.Format(
                                    Com.Sas.Ses.OfficeIntegration.View.Constants.CDAGet_Method_Flip_No_Parens, cdaTable[drow, dcol], flip, scale);
                                // The formula prefix is added last, after both formats, so that
                                // neither format string has to carry it.
                                cdaTable[drow, dcol] = Constants.FMSConstantExcelFormulaPrefix + cdaTable[drow, dcol];
                                lookupTableCells[drow - rowTuplesFirstRow + numColHierarchies, dcol - colTuplesFirstCol + numRowHierarchies] = cdaTable[drow, dcol];
                            }
                        }
                    }
                }

                // rng_2.Row is one-based and the offsets are zero-based, so adding them lands
                // exactly on the block. For example, a body starting at row 8 with
                // lookupTableFirstRow 7 puts the block at sheet row 15.
                Range lookupFirst = (Range)ws.Cells[rng_2.Row + lookupTableFirstRow, rng_2.Column + lookupTableFirstCol];
                Range lookupLast = (Range)ws.Cells[rng_2.Row + lookupTableFirstRow + lookupRows - 1, rng_2.Column + lookupTableFirstCol + lookupCols - 1];
                Range lookupRng = ws.get_Range(lookupFirst, lookupLast);

                // The flag stays up through the invariant write and is cleared by the outer
                // finally, whether or not the write succeeds.
                writingCDATable = true;
                // The reset runs even if the invariant formula write throws.
                Reflector.SuppressExceptionReporting = true;
                try
                {
                    // The whole lookup block, header and data formulas alike, is written in one
                    // call. Null entries come from skipped data cells.
                    lookupRng.setFormulaInvariantAsObjectArray2D(lookupTableCells);
                }
                finally
                {
                    Reflector.SuppressExceptionReporting = false;
                }
            }
            catch (Exception e)
            {
                // Any failure in the formula stage is traced and not rethrown. The sheet then
                // keeps whatever text and formulas were already written.
                Global.TraceException(e);
            }
            finally
            {
                writingCDATable = false;
            }

            // This runs on every path past the query check, including after a traced failure.
            refreshFormulaCellsProperty();
        }

        //---------------------------------------------
        //  convert
        //---------------------------------------------
        private void convert()
        {
            // The flags are computed from the file version read before any conversion runs. Each
            // later step is then chosen by the version the book had at this point.
            bool frequencyInsteadOfSystem              = false;
            bool codeInsteadOfName                     = false;
            bool idInsteadOfCode                       = false;
            bool memberPropMSRPFR                      = false;
            bool suppDepsOnCode                        = false;
            bool runningSum_GTE_3_2                    = false;

            // Version 1 books get the hidden calculated value manager's own conversion before
            // anything else.
            if (book != null && book.getFileVersion() == 1)
            {
                HiddenCalculatedValueManager hcvm = getHiddenCalculatedValueManager();
                if (hcvm != null)
                {
                    hcvm.convert();
                }
            }

            if (book != null)
            {
                int xmlVersion = book.getFileVersion();

                // Equality tests select exact versions. The range tests further down depend on the
                // numeric ordering of the version constants. A book at XML_Book_Version_42 sets
                // codeInsteadOfName but not frequencyInsteadOfSystem.
                if (xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_40 ||
                    xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_40x ||
                    xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_41)
                {
                    frequencyInsteadOfSystem = true;
                }

                if (xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_40 ||
                    xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_40x ||
                    xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_41 ||
                    xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_42)
                {
                    codeInsteadOfName = true;
                }

                if (xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_43 ||
                    xmlVersion == Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_44)
                {
                    idInsteadOfCode = true;
                }

                // Both bounds are inclusive, so XML_Book_Version_43 and XML_Book_Version_52R
                // themselves get the member property conversion.
                if (xmlVersion >= Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_43 &&
                    xmlVersion <= Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_52R)
                {
                    memberPropMSRPFR = true;
                }

                if (xmlVersion <= Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_52R)
                {
                    suppDepsOnCode = true;
                }

                if (xmlVersion <= Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_53)
                {
                    runningSum_GTE_3_2 = true;
                }
            }


            // Do all the generic model conversions
            Conversion.convert(book);
            // The generic conversions run for the book and then the user model, before any of the
            // version-specific steps that follow.
            Conversion.convert(user);

            if (book != null)
            {
                // Cube references are switched from id to code for any loaded book, whatever its
                // version.
                book.convertQueryCubeIdToCode();
            }

            // For the frequency change, crossings are converted in the hidden calculated value
            // manager first, and then in the book.
            if (frequencyInsteadOfSystem)
            {
                HiddenCalculatedValueManager hcvm = getHiddenCalculatedValueManager();
                if (hcvm != null)
                {
                    hcvm.convertCrossings(HiddenCalculatedValueManager.ConvertType.Frequency);
                }

                if (book != null)
                {
                    book.convertFrequencyFromClientToServerDimension();
                }
            }

            // XML conversions... these are done after the models (which work
            // by dimension code) convert themselves from dimension ID to dimension
            // Code.  These user-defined members are represented
            // by dimension ID, dimension member ID, and dimension member name - only
            // the name is present if the dimension is based on a stored hierarchy table.
            // So we cannot always convert to code for those user-defined members because
            // the code is not yet known.  We convert to name first, and then here
            // we convert to code - by that time the dimension code is in position.
            // This will not work for lower version files if they contain spreadsheet
            // location references to dimension ID.  That works for Table-Style formats,
            // but does not work for CDA formats.
            if (codeInsteadOfName)
            {
                HiddenCalculatedValueManager hcvm = getHiddenCalculatedValueManager();
                if (hcvm != null)
                {
                    hcvm.convertCrossings(HiddenCalculatedValueManager.ConvertType.IdToCode);
                }

                if (book != null)
                {
                    book.convertIdToCode();
                }
            }

            // A failure here is only logged, so the remaining conversions still run.
            if (idInsteadOfCode)
            {
                try
                {
                    if (book != null)
                    {
                        book.convertMemberAttributeHierarchyNameToCode();
                    }
                }
                catch (Exception)
                {
                    Global.DebugMessage("Conversion of member attribute code from name to code dependency failed.");
                }

            }

            // As with the step above, a failure is logged and conversion continues.
            if (memberPropMSRPFR)
            {
                try
                {
                    if (book != null)
                    {
                        book.convertMemberPropertyMSRsToSourcePFRs();
                    }
                }

                catch (Exception)
                {
                    Global.DebugMessage("Conversion of member property hierarchy MSRs to server hierarchy PFRs failed.");
                }
            }

            // Screen updating is turned off through freeze, whose returned settings must be passed
            // to thaw to restore Excel's state. The protected-member workbook style is then
            // created from the default display setting.
            if (suppDepsOnCode)
            {
                BookController.RequestedExcelSettings reqExcelSettings =
                    new BookController.RequestedExcelSettings();
                reqExcelSettings.excelSettingsChangeFlag = Constants.ExcelSettingsChange_ScreenUpdating;
                reqExcelSettings.screenUpdating = false;
                BookController.OriginalExcelSettings origExcelSettings;
                origExcelSettings = freeze(reqExcelSettings);

                DisplaySetting dispSetting = DisplaySetting.getDefaultDisplaySetting();
                DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting(_workbook,
                    Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataProtectedMember,
                    dispSetting.entryDataProtectedMemberDisplaySetting, true);

                thaw(origExcelSettings);
            }

            // Books up to XML_Book_Version_53 get their floating time rules adjusted.
            if (runningSum_GTE_3_2)
            {
                if (book != null)
                {
                    book.convertFloatingTimeRulesToPreventOverlap();
                }
            }
        }

        //-------------------------------------------------------------------------------
        //	getSortedViewControllers - 
        //-------------------------------------------------------------------------------
        private ViewController[] getSortedViewControllers()
        {
            // The result has three buckets: controllers without shared slicers (including
            // non-table views), then tables with shared slicers, then supplemental tables. Each
            // bucket keeps its original order. Each list is sized to the full count, so adding to
            // it never grows it.
            int numViewControllers = viewControllers.Length;
            List<ViewController> noSlicersList  = new List<ViewController>                 (numViewControllers);
            List<ViewController> slicersList    = new List<ViewController>(numViewControllers);
            List<ViewController> suppTablesList = new List<ViewController>(numViewControllers);

            foreach(ViewController viewCntrlr in viewControllers)
            {
                if (!(viewCntrlr is TableController))
                {
                    noSlicersList.Add(viewCntrlr);
                    continue;
                }

                TableController tblCntrlr = (TableController) viewCntrlr;
                // A TableController whose view is not a Table is treated like a view without
                // slicers.
                if (!(tblCntrlr.view is Com.Sas.Ses.OfficeIntegration.View.Table))
                {
                    noSlicersList.Add(viewCntrlr);
                    continue;
                }

                Com.Sas.Ses.OfficeIntegration.View.Table tbl =
                    (Com.Sas.Ses.OfficeIntegration.View.Table) tblCntrlr.view;

                // Supplemental tables are bucketed before the slicer check, so they always come
                // last, even if they have shared slicers.
                if (tbl is SupplementalTable)
                {
                    suppTablesList.Add(viewCntrlr);
                    continue;
                }

                SharedSlicer[] slicers = tbl.getSharedSlicers();
                if (slicers != null && slicers.Length > 0)
                {
                    slicersList.Add(viewCntrlr);
                    continue;
                }
                else
                {
                    noSlicersList.Add(viewCntrlr);
                    continue;
                }
            }

            // noSlicersList is reused as the result, with the other two buckets appended in order.
            noSlicersList.AddRange(slicersList);
            noSlicersList.AddRange(suppTablesList);

            return noSlicersList.ToArray();
        }

        //--------------------------------------------------
        //  preInitialQueries
        //--------------------------------------------------
        public void preInitialQueries()
        {
            // Make current book conform to latest instance of its class
            // formats.  Some meta data visual properties have been removed
            // from persistent storage to the class format.  So must convert
            // book to the latest class format.
            convert();

            // Perform validations on user-specified properties.  Currently only validate
            // Table-Style properties.
            validateViewControllers();

            // View controllers can be null if there were no views (no spreadsheet tables)
            // to instantiate.
            if (viewControllers == null || viewControllers.Length <= 0)
            {
                // Returning here also skips the savedQueryHierarchySubsets update and all
                // supplemental table setup.
                return;
            }

            // The controllers run in sorted order, so those with shared slicers prefetch after the
            // plain views, and supplemental tables run last.
            ViewController[] sortedViewControllers = getSortedViewControllers();

            // Check for shared slicers - prefetch results
            foreach (ViewController viewCntrlr in sortedViewControllers)
            {
                viewCntrlr.preInitialQueries();
            }


            // If Saved Query Hierarchy Subset Was previously false but has been set
            // to true due to "getSavedMemberSubsetsForAllTables",
            // set savedQueryHierarchySubset back to true
            if (book.setSavedQueryHierarchySubsetsToTrue)
            {
                // The flag is applied only after every controller's preInitialQueries has run.
                book.savedQueryHierarchySubsets = true;
            }

            // Initialize the supplemental table(s) (if any)
            foreach (ViewController viewCntrlr in viewControllers)
            {
                // This loop goes over the unsorted controllers and acts only on supplemental table
                // views.
                if (viewCntrlr.view == null || !(viewCntrlr.view is SupplementalTable))
                {
                    continue;
                }

                // If the server provider has no offline interface yet, the book itself is
                // registered as one before the provider is created.
                if (book.serverProvider != null)
                {
                    OfflineInterface offLineInterface = book.serverProvider.getOfflineInterface();
                    if (offLineInterface == null)
                    {
                        book.serverProvider.setOfflineInterface(book);
                    }
                }

                SupplementalTable suppTable = (SupplementalTable)viewCntrlr.view;
                String suppTableProvCode = suppTable.supplementalDataProviderCode;
                SupplementalDataProviderInterface suppTableProv = null;

                // The Excel application wrapper is disposed as soon as the provider has been
                // created from it.
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> app = workbook.eoa_Application())
                {
                    Microsoft.Office.Interop.Excel.Application excelApp = app.excelObject;
                    suppTableProv = book.createSupplementalDataProvider(suppTableProvCode, excelApp);
                }


                // A table whose provider code yields no provider is logged and left without a
                // provider; the other tables are still set up.
                if (suppTableProv == null)
                {
                    Global.DebugMessage("!!! Could not create SupplementalDataProviderInterface for Supplemental Table " +
                        suppTable.name + ", supplemental data provider code is " + suppTableProvCode + "!");
                    continue;
                }

                // "false" for do not synchronize dimension of record, just leave it as is
                suppTable.setSupplementalDataProviderInterface(suppTableProv, false);
            }


            // Synchronize dimensions with supplemental data provider
            synchronizeSupplementalTablesWithProviders();

            // Initialize the validation on measures on the on supplemental tables
            initSupplementalTableMeasureValidation();

            // Synchronize the supplemented crossings with the source crossings
            synchronizeSupplementedCrossingsWithSources();
        }

        /// <summary>
        /// Asks each Table view of the book to audit its own shared slicers. Non-table views are
        /// ignored, and a book with no views does nothing.
        /// </summary>
        internal void auditSharedSlicers()
        {
            if (book == null || book.views == null || book.views.Length <= 0)
            {
                return;
            }

            foreach (View v in book.views)
            {
                if (v is Com.Sas.Ses.OfficeIntegration.View.Table)
                {
                    Com.Sas.Ses.OfficeIntegration.View.Table t = (
                        Com.Sas.Ses.OfficeIntegration.View.Table) v;
                    t.auditSharedSlicers();
                }
            }
        }

        //--------------------------------------------------
        //  SavePendingRecords
        //--------------------------------------------------
        public String SavePendingRecords(int wbdsToBeSynced, bool forceSaveAll)
        {
            // Same as the three-argument overload with bypassWritableCheck false.
            return SavePendingRecords(wbdsToBeSynced, forceSaveAll, false);
        }
        //--------------------------------------------------
        //  SavePendingRecords
        //--------------------------------------------------
        public String SavePendingRecords(int wbdsToBeSynced, bool forceSaveAll, bool bypassWritableCheck)
        {
            if (this == null)
            {
                return "";
            }

            // Only supplemental tables that have been refreshed at least once are scraped for
            // changed data. The scrape fills the write-back data, which the synchronize calls
            // below then send.
            foreach (ViewController viewCntrlr in viewControllers)
            {
                if (viewCntrlr is TableController &&
                    viewCntrlr.view is SupplementalTable)
                {
                    SupplementalTable sTable = (SupplementalTable)viewCntrlr.view;

                    if (sTable.viewHasBeenRefreshedAtLeastOnce())
                    {
                        // Get all the changed data and calculated members into
                        // Data and Calc vectors - will have to look at the cached
                        // formats, too to decide what has changed from a base format.
                        ((TableController) viewCntrlr)
                            .scrapeTotalsAndReplacementCMsToSave(sTable, forceSaveAll, bypassWritableCheck);
                    }
                }
            }


            // Actually do the write-back
            bool offline = false;
            {

                String message = "";
                // One response handler is shared by all synchronize calls that follow.
                Com.Sas.Ses.OfficeIntegration.Model.WriteBackResponseHandler WBR =
                    new Com.Sas.Ses.OfficeIntegration.Model.WriteBackResponseHandler();
                // The non-supplemental work is synchronized first. If it fails, the method stops
                // before any supplemental sync. Every path of this method returns an empty string.
                if (!book.synchronizeCommittedTransactions(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_NoSupp, WBR, out message, out offline))
                {
                    return "";
                }

                // Still need to sync dependencies, as well as the suppplements
                bool suppSyncOk = false;

                // Only do this if the whole WB is requested
                if (Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.optionSet(wbdsToBeSynced, Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_SuppAndItsDependencies))
                {
                    // Dependencies are synchronized before the supplements themselves, and the
                    // supplements run only if the dependency sync succeeded.
                    suppSyncOk = book.synchronizeCommittedTransactions(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_suppdependencies, WBR, out message, out offline);

                    if (suppSyncOk)
                    {
                        try
                        {
                            // If it fails, this will get rid of transient data.  After the "retry" refresh below,
                            // user will have to do a supplemental revert.
                            book.destroyTransientData = true;

                            // destroyTransientData is true only for the supplemental sync and is
                            // reset in the finally block even if that sync throws.
                            suppSyncOk = book.synchronizeCommittedTransactions(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_supp, WBR, out message, out offline);
                        }
                        finally
                        {
                            book.destroyTransientData = false;
                        }

                        // On failure, the message is built from the resource strings, with the
                        // returned error text inserted when it is not blank. The user is asked
                        // whether to discard the changes.
                        if (!suppSyncOk)
                        {
                            String failMessage = _rmT.GetString("FMSFailedSupplementalWriteback");
                            // Add in the actual error string that was returned
                            if (message != null && !message.Trim().Equals(""))
                            {
                                failMessage = String.Format(failMessage, message);
                            }

                            // Now tell them it was discarded
                            failMessage = failMessage + "\n\r" + _rmT.GetString("FMSFailedSupplementalWritebackInconsistent");

                            //now tell them that the changes will be discarded (from the supplements perspective)
                            // if they do not cancel
                            failMessage = failMessage + "\n\r\n\r" + _rmT.GetString("FMSFailedSupplementalWritebackDiscardQuestion");

                            System.Windows.Forms.DialogResult res = SAS.FM.Common.AppMessageBox.Show(
                                    failMessage, null,
                                    System.Windows.Forms.MessageBoxButtons.YesNo,
                                    System.Windows.Forms.MessageBoxIcon.Hand);

                            // Yes removes the committed items for the requested write-back sets
                            // and refreshes the whole book. No leaves them pending.
                            if (res == System.Windows.Forms.DialogResult.Yes)
                            {
                                book.writeBackManager.removeCommittedItems(wbdsToBeSynced);
                                book.refresh(true);
                            }
                        }
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// If the book is online and has committed work for wbdsToBeSynced, the user is asked
        /// whether to save it. Offline books are left untouched, and their pending work is kept.
        /// </summary>
        public void checkForUnsavedPendingRecords(int wbdsToBeSynced)
        {
            if (book == null)
                return;

            bool anyRecordsToBeSynced = book.writeBackManager.anyCommittedWorkToBeSynced(wbdsToBeSynced);

            if (!book.offline)
            {
                if (anyRecordsToBeSynced)
                {
                    String message = _rmT.GetString("FMSUnsavedSupplmentalRecordsQuestion");
                    String dialogTitle = _rmT.GetString("FMSUnsavedSupplmentalRecordsCaption");

                    System.Windows.Forms.DialogResult result =
                        System.Windows.Forms.MessageBox.Show(message, dialogTitle,
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question);

                    if (result == System.Windows.Forms.DialogResult.Yes)
                    {
                        // Yes saves through SavePendingRecords without forcing all records. The
                        // method then returns, because nothing is left to discard.
                        SavePendingRecords(wbdsToBeSynced, false);
                        // Therefore, when the book closed, there are no more
                        // records to be saved, so do nothing
                        return;
                    }

                    // Otherwise make sure all the pending records are cleared out
                    book.writeBackManager.removeCommittedItems(wbdsToBeSynced);

                    // No discards the committed items, revalidates the controllers, and requeries
                    // each supplemental table. The tables then show server data rather than the
                    // discarded edits.
                    validateViewControllers();
                    RefreshOptions refreshOptions =
                        new RefreshOptions(Com.Sas.Ses.OfficeIntegration.View.Constants.RefreshParms_Requery,
                        RefreshOptions.Refresh_Reason_Unknown);
                    foreach (ViewController vc in viewControllers)
                    {
                        if (vc is TableController &&
                            vc.view is SupplementalTable)
                        {
                            SupplementalTable sTable = (SupplementalTable)vc.view;
                            sTable.refresh(refreshOptions);
                        }
                    }

                }
            }
        }

        //-------------------------------------------------------------------------------
        //  updateComments
        //-------------------------------------------------------------------------------
        public void updateComments(TableController tableController, bool wasDirty, CommentThread[] commentThreadsAr)
        {
            // The cast throws InvalidCastException if the controller's view is not a Table.
            // Storing the comments is left to the book.
            Com.Sas.Ses.OfficeIntegration.View.Table view = (Com.Sas.Ses.OfficeIntegration.View.Table)tableController.view;
            book.updateComments(view, wasDirty, commentThreadsAr);
        }

        //-------------------------------------------------------------------------------
        //  editProtectionRules
        //-------------------------------------------------------------------------------
        public void editProtectionRules(Cube cube,
                                        Dictionary<String, TreeMemberObject> defaultHierDict,
                                        Dictionary<int, CellMetadataHandler.RuleObject> rules,
                                        ProtectionMapDialogInterface pmdc, bool readOnly,
                                        Hierarchy.DimensionDisplayMode hierDispMode,
                                        Dictionary<String, Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode> memberModeDict,
                                        ProductState pState, int protType
                                        )
        {
            // Every call creates a new dialog and replaces the stored reference.
            // checkProtectionMapDialog closes only the dialog currently stored.
            protectionMapDialog = new ProtectionMapDialog(
                                        cube, defaultHierDict,
                                        rules, pmdc,
                                        readOnly, hierDispMode,
                                        memberModeDict,
                                        pState, protType);

            // start a new modeless dialog
            protectionMapDialog.Show();
            // The dialog is modeless, so this returns at once, and the dialog stays open until
            // checkProtectionMapDialog closes it.
            protectionMapDialog.BringToFront();
        }

        //--------------------------------
        //  checkProtectionMapDialog
        //--------------------------------
        public void checkProtectionMapDialog()
        {
            // The stored dialog is closed and the reference cleared, so a second call does
            // nothing.
            if (protectionMapDialog != null)
            {
                protectionMapDialog.closeProtectionMapDialog();

                // reset the dialog to nothing
                protectionMapDialog = null;
            }
        }

        #endregion
    }
}
