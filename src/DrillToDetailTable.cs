/*
 * Lays out one batch of drill-to-detail results on an Excel sheet: a header row of column names
 * plus a value heading, then one row per crossing with its value beside it, then a footer row
 * further down. The constructor creates header, data and error workbook styles from the default
 * display settings and draws at once. draw is public and can be called again with a further DTO. A
 * later draw finds the shape named by _name through getNextAvailable, deletes it and starts the
 * new rows at that shape's row without repeating the headers. When the rows would reach the
 * workbook's row limit, a new sheet is inserted before the active one and the table restarts at
 * row 1. The footer holds either a total label with a SUM formula, when the DTO reports complete,
 * or a Next button.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Interop.Excel;
using Shape = Microsoft.Office.Interop.Excel.Shape;
using Style = Microsoft.Office.Interop.Excel.Style;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace PririTor
{
    /// <summary>
    /// Keeps _name fixed for its lifetime, so every draw of one instance searches for the same
    /// shape.
    /// </summary>
    public class DrillToDetailTable
    {
        #region Fields

        private string _name;        // is the name of the shape associated with the form control
        /// <summary>
        /// Supplies the shape name, the value-column heading, the total label, the button text and
        /// the button width and height, which draw parses as floats.
        /// </summary>
        private ResourceManager _rmT;
        /// <summary>
        /// The three styles are fetched by name once in the constructor and assigned whole to
        /// ranges in draw: header cells and the total label, data cells, and NaN value cells
        /// respectively.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Style _headerStyle;
        private Microsoft.Office.Interop.Excel.Style _dataStyle;
        private Microsoft.Office.Interop.Excel.Style _errorStyle;
        /// <summary>
        /// Set once in the constructor; draw works from its parameter, not from this field.
        /// </summary>
        private CellDetailsDTO _cellDetailsDTO;
        /// <summary>
        /// Passed to each ExcelFormControlButton that draw creates.
        /// </summary>
        private TableController _tableController;

        #endregion

        #region Properties

        public string name
        {
            get => _name;
            set { _name = value; }
        }

        #endregion

        /// <summary>
        /// Constructor.  Used to create new DrillToDetailTable
        /// </summary>
        /// <param name="tableController"></param>
        /// <param name="wb"></param>
        /// <param name="cellDetailsDTO"></param>
        public DrillToDetailTable(TableController tableController, Workbook wb, CellDetailsDTO cellDetailsDTO)
        {
            // Translated strings come from the PririTor.Translate resources of this assembly.
            _rmT = new ResourceManager("PririTor.Translate", GetType().Assembly);
            _name = _rmT.GetString("ExcelFormControlNextName");
            _tableController = tableController;
            // Data Style
            DisplaySetting defaultDisplaySetting = DisplaySetting.getDefaultDisplaySetting();
            // The styles are built in the workbook before they are looked up, so the getExcelStyle
            // calls below can find them under the same View constant names.
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting(wb, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ColumnHeader,
                defaultDisplaySetting.columnHeaderDisplaySetting);
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting(wb, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_Data,
                defaultDisplaySetting.dataDisplaySetting);
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting(wb, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ErrorCell,
                defaultDisplaySetting.errorCellDisplaySetting);
            _headerStyle = ApplicationController.getExcelStyle(wb, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ColumnHeader);
            _dataStyle = ApplicationController.getExcelStyle(wb, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_Data);
            _errorStyle = ApplicationController.getExcelStyle(wb, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ErrorCell);
            _cellDetailsDTO = cellDetailsDTO;

            // Draw table
            draw(wb, _cellDetailsDTO);
        }

        /// <summary>
        /// Reports the row of the top-left cell of the shape named _name, left by an earlier draw;
        /// with no such shape row is 0, which draw takes to mean the sheet has no earlier table.
        /// </summary>
        private Shape getNextAvailable(Worksheet ws, out int row)
        {
            Shape shape = TableController.getExcelShape(ws, _name);
            if (shape == null)
            {
                row = 0;
                return null;
            }

            row = shape.TopLeftCell.Row;
            return shape;
        }

        /// <summary>
        /// Draw 
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="cellDetailsDTO"></param>
        public void draw(Workbook wb, CellDetailsDTO cellDetailsDTO)
        {
            // Crossings are a flat row-major array of rowCount × colCount labels; e.g. 3 headers
            // and 12 crossings give 4 rows. colCount must be non-zero, and this division runs
            // before the try.
            int colCount = cellDetailsDTO.columnHeaders.Length;
            int rowCount = cellDetailsDTO.crossings.Length / colCount; // crossings matrix
            // Two slots more than the headers; index colCount receives the translated value-column
            // heading, and the header row written below spans colCount + 1 cells.
            string[] columnHeaders = new string[cellDetailsDTO.columnHeaders.Length + 2];
            string[,] crossings = new string[rowCount, colCount];
            double[,] values = new double[rowCount, 2];
            Range fromCell = null, toCell = null, fromToRange = null;
            bool bOverwriteHeaders = false;

            // Fewer crossings than headers give rowCount 0 by integer division, and nothing is
            // drawn.
            if (rowCount < 1)
            {
                // no rows
                return;
            }

            int drawRow = 1;

            int numRowsExistingSubset = 0;
            try
            {
                Worksheet ws_rt = null;
                Worksheet displayWorksheet = null;
                if (wb != null)
                {
                    displayWorksheet = (Worksheet) wb.ActiveSheet;
                    // drawRow becomes the old shape's row, or 0 when there is none;
                    // numRowsExistingSubset is that row plus the new row count and fixes the
                    // footer row further down.
                    Shape shape = getNextAvailable(displayWorksheet, out drawRow);
                    numRowsExistingSubset = drawRow + rowCount;
                    // First page: row 0 is raised to 1 so the header lands on row 1.
                    if (drawRow == 0)
                    {
                        drawRow++;
                    }

                    // An existing shape means an earlier page is on this sheet: its headers are
                    // kept and the shape is removed so the new rows can take its row.
                    if (shape != null)
                    {
                        bOverwriteHeaders = true;
                        shape.Delete();
                    }

                    Sheets ws_array = wb.Worksheets;
                    int wsCount = ws_array.Count;

                    // MaxRows is version-dependent 1048576 and 65536 resp.
                    try
                    {
                        // If the footer area would reach the workbook's row limit, or the workbook
                        // reports no sheets, a new sheet is inserted before the active one and
                        // drawing restarts at row 1 with fresh headers.
                        if (numRowsExistingSubset >= ApplicationController.getWorkbookMaxRows(wb)
                            || ws_array.Count < 1)
                        {
                            object before = Missing.Value;
                            if (displayWorksheet != null)
                            {
                                before = displayWorksheet;
                            }

                            ws_rt = (Worksheet) ws_array.Add(Missing.Value, before, Missing.Value, Missing.Value);
                            drawRow = 1;
                            numRowsExistingSubset = drawRow + rowCount;
                            bOverwriteHeaders = false;
                        }
                        else
                        {
                            ws_rt = displayWorksheet;
                        }
                    }
                    catch (Exception ws_ecp)
                    {
                        // A failure here is only traced; ws_rt then stays null.
                        Global.TraceException(ws_ecp, String.Empty);
                    }
                }

                // Column headers
                columnHeaders[cellDetailsDTO.columnHeaders.Length] = _rmT.GetString("FMSColumnHeaderValue");
                // CopyTo fills indexes 0 to colCount - 1 and leaves the heading just written at
                // index colCount in place.
                cellDetailsDTO.columnHeaders.CopyTo(columnHeaders, 0);

                // Row and column headers
                bool error = false;
                ArrayList errArray = new ArrayList();
                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        // Row i, column j reads element i * colCount + j; e.g. with 3 columns, row
                        // 1 column 2 is element 5.
                        crossings[i, j] = cellDetailsDTO.crossings[(i * colCount) + j];
                    }
                    values[i, 0] = cellDetailsDTO.values[i];
                    // A NaN value marks the batch as having an error; the row index is kept so
                    // that value cell can be blanked and styled below.
                    if (double.IsNaN(values[i, 0]))
                    {
                        error = true;
                        errArray.Add(i);
                    }
                }

                //we need to remove the column header val if the table is not empty
                if (bOverwriteHeaders)
                {
                    // With headers kept, stepping back one row makes the first data row (drawRow +
                    // 1) fall on the deleted shape's row.
                    drawRow--;
                }
                else if (ws_rt != null)
                {
                    // The header row spans columns 1 to colCount + 1, so the value heading sits
                    // above the value column.
                    fromCell = (Range) ws_rt.Cells[drawRow, 1];
                    toCell = (Range) ws_rt.Cells[drawRow, colCount + 1];
                    fromToRange = ws_rt.get_Range(fromCell, toCell);

                    ExcelRangeHelper.setValue(fromToRange, columnHeaders);
                    fromToRange.Style = _headerStyle;
                }

                // Crossings
                if (ws_rt != null)
                {
                    // Crossings fill rows drawRow + 1 to drawRow + rowCount in columns 1 to
                    // colCount.
                    fromCell = (Range) ws_rt.Cells[drawRow + 1, 1];
                    toCell = (Range) ws_rt.Cells[drawRow + rowCount, colCount];
                    fromToRange = ws_rt.get_Range(fromCell, toCell);
                }

                ExcelRangeHelper.setValue(fromToRange, crossings);
                fromToRange.Style = _dataStyle;

                // Values take the single column colCount + 1 beside the crossings, on the same
                // rows.
                if (ws_rt != null)
                {
                    // Values
                    fromCell = (Range) ws_rt.Cells[drawRow + 1, colCount + 1];
                    toCell = (Range) ws_rt.Cells[drawRow + rowCount, colCount + 1];
                }

                fromToRange = ws_rt.get_Range(fromCell, toCell);
                ExcelRangeHelper.setValue(fromToRange, values);
                fromToRange.Style = _dataStyle;

                if (error)
                {
                    //Flag an error for cell NaN
                    // Iterator through errArray to find the index
                    foreach (int i in errArray)
                    {
                        if (ws_rt != null)
                        {
                            // Batch row i sits at sheet row drawRow + 1 + i; e.g. with drawRow 1,
                            // i = 2 is row 4.
                            fromCell = (Range) ws_rt.Cells[drawRow + 1 + i, colCount + 1];
                            toCell = (Range) ws_rt.Cells[drawRow + 1 + i, colCount + 1];
                            fromToRange = ws_rt.get_Range(fromCell, toCell);

                            ExcelRangeHelper.setValue(fromToRange, "");
                            fromToRange.Style = _errorStyle;
                        }
                    }
                }

                // Next link only if there are more crossings to get
                bool showMoreDetails = cellDetailsDTO.complete;
                // The footer row is numRowsExistingSubset + 3: on a first page of 5 rows the data
                // fills rows 2–6 and the footer is row 8. When complete is true a total label goes
                // in column colCount; otherwise a Next form-control button is created at that cell
                // and resized from the resource width and height.
                if (ws_rt != null)
                {
                    // Populate the labels
                    fromCell = (Range) ws_rt.Cells[numRowsExistingSubset + 3, colCount];
                    toCell = (Range) ws_rt.Cells[numRowsExistingSubset + 3, colCount];
                    fromToRange = ws_rt.get_Range(fromCell, toCell);
                    if (showMoreDetails)
                    {
                        ExcelRangeHelper.setValue(fromToRange, _rmT.GetString("FMSShowDetailsTotal"));
                        fromToRange.Style = _headerStyle;
                    }
                    else
                    {
                        // create next button form control
                        var namedRange = new ExcelFormControlButton(_tableController, ws_rt, fromToRange.Row,
                            fromToRange.Column, _rmT.GetString("ExcelFormControlNextText"), true, false);
                        namedRange.resize(ws_rt, fromToRange.Row, fromToRange.Column,
                            float.Parse(_rmT.GetString("ExcelFormControlNextButtonWidth")),
                            float.Parse(_rmT.GetString("ExcelFormControlButtonHeight")));
                    }
                }

                // Populate the values
                if (ws_rt != null)
                {
                    fromCell = (Range) ws_rt.Cells[numRowsExistingSubset + 3, colCount + 1];
                    toCell = (Range) ws_rt.Cells[numRowsExistingSubset + 3, colCount + 1];
                }

                fromToRange = ws_rt.get_Range(fromCell, toCell);
                if (showMoreDetails)
                {
                    if (!error)
                    {
                        // The total is SUM(R[-(numRowsExistingSubset + 1)]C:R[-2]C), which always
                        // starts at sheet row 2 and ends two rows above the footer; e.g. footer
                        // row 8 with numRowsExistingSubset 5 gives SUM(R[-6]C:R[-2]C), rows 2–6,
                        // so later pages still total from row 2.
                        string xAxis = String.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "R[{0}]C",
                            (-1 * (numRowsExistingSubset + 1)).ToString(System.Globalization.NumberFormatInfo
                                .InvariantInfo));
                        string yAxis = String.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "R[{0}]C",
                            (-1 * (2)).ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                        string sumFormula = String.Format("SUM({0}:{1})", xAxis, yAxis);
                        // The formula prefix constant is prepended and the text is written through
                        // the R1C1 extension, which traces a failure and returns false.
                        string formula = String.Concat(Constants.FMSConstantExcelFormulaPrefix, sumFormula);
                        fromToRange.setFormulaR1C1InvariantAsString(formula);
                        fromToRange.Style = _dataStyle;
                    }
                    else
                    {
                        // A NaN anywhere in this batch leaves the total blank with the error
                        // style.
                        ExcelRangeHelper.setValue(fromToRange, "");
                        fromToRange.Style = _errorStyle;
                    }
                }

                // Apply Autofilter
                fromToRange = ws_rt.get_Range("a1", "a1");
                // Filters on field 1 with the drop-down shown; from the single cell A1 Excel takes
                // the current region, which is the table starting on row 1.
                fromToRange.AutoFilter(1, Missing.Value, XlAutoFilterOperator.xlAnd, Missing.Value, true);

                // Autofit
                if (ws_rt != null)
                {
                    fromCell = (Range) ws_rt.Cells[1, 1];
                    // Columns are fitted from A1 down to the last data row, across the value
                    // column.
                    toCell = (Range) ws_rt.Cells[drawRow + rowCount, colCount + 1];
                }

                fromToRange = ws_rt.get_Range(fromCell, toCell);
                fromToRange.Columns.AutoFit();

                // Activate the sheet
                ws_rt?.Activate();

            }
            catch (Exception exc)
            {
                // Any failure is traced and swallowed; cells written before it stay on the sheet.
                Global.TraceException(exc, "DrillToDetailTable.draw ");
            }
        }
        
    }
}
