using System;
using System.Collections;
using Com.Sas.Ses.OfficeIntegration.Model;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using SAS.FM.Common;

namespace PririTor
{
    #region class ExcelRangeHelper
    public class ExcelRangeHelper
    {
        /// <summary>
        /// Bit flags for Cells; combine with OR. Request_All (0x07) sets all three.
        /// </summary>
        public const int Request_None = 0x00;
        public const int Request_ECoord = 0x01;
        public const int Request_Range = 0x02;
        public const int Request_Worksheet = 0x04;
        public const int Request_All = 0x07;

        Excel.Range _range = null;
        /// <summary>
        /// Caches address strings per parameter set, because the underlying range never changes for
        /// this helper.
        /// </summary>
        System.Collections.Generic.Dictionary<string, string> _dictRangeAddressByGetAddressParmsKey = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Example: absolute row, relative column, A1 style, cell (2,3) gives "tfA1xx_2_3".
        /// </summary>
        const string addressKeyTemplate = "{0}{1}{2}xx_{3}_{4}";

        public ExcelRangeHelper(Excel.Range range)
        {
            _range = range;
        }

        public static object getValue(Excel.Range range)
        {
            return range.Value2;
        }

        public static void setValue(Excel.Range range, object val)
        {
            range.Value2 = val;
        }

        // =============================================================
        //  Misc Methods

        public static bool isContiguous(Excel.Range range)
        {
            // A multi-area selection such as "A1:B2,D4" has Areas.Count 2.
            return range.Areas.Count == 1;
        }

        //  Retrive range information for multiple cells in an Excel Range
        //  returnECoord - specifies whether to return the Excel Coordinate for each Cell in the Excel Range
        //      (Note: The coordinates will be *relative* to the start of the Excel Range)
        //  returnExcelRange - specifies whether to return an Excel Range object for each cell in the range
        public System.Collections.IEnumerable Cells(int flags = Request_All, bool processOnlyUniqueCells = true)
        {
            System.Collections.Generic.Dictionary<string, bool> uniqueCellAddresses = null;

            if (processOnlyUniqueCells)
            {
                uniqueCellAddresses = new System.Collections.Generic.Dictionary<string, bool>();
            }

            // Excel collections are 1-based, hence rangeIndex + 1.
            for (int rangeIndex = 0; rangeIndex < _range.Areas.Count; rangeIndex++)
            {
                Excel.Range theArea = _range.Areas[rangeIndex + 1];

                Excel.Worksheet ws = null;

                //  Check Worksheet Flags
                if ((flags & Request_Worksheet) == Request_Worksheet)
                {
                    // This can be a really expensive property call in terms of performance
                    // Pass in the worksheet so we don't have to search through the worksheets to
                    // find out the worksheet
                    ws = theArea.Worksheet;
                }

                string wsName = string.Empty;

                // The worksheet name goes into the dedupe key, so equal addresses on different
                // sheets stay distinct.
                if (processOnlyUniqueCells)
                {
                    //
                    // We need a unique key for every cell that touches other cells ... this includes
                    // the worksheet name and the absolute cell coords in that worksheet
                    //
                    if (ws == null)
                    {
                        // The wrapper is disposed so the temporary worksheet COM reference is
                        // released.
                        using (ExcelTypeWrapper<Excel.Worksheet> pws_etw = theArea.eoa_Worksheet())
                        {
                            wsName = pws_etw.excelObject.Name;
                        }
                    }
                    else
                    {
                        wsName = ws.Name;
                    }
                }

                //  Retrive Excel Coordinates
                int rows = theArea.Rows.Count;
                int cols = theArea.Columns.Count;

                //  Correct Row/Coumn Numbers:  Factor "Excel Coordinate Shift"
                //  Note: All caclulations are based on "Excel Coordinates" (rows and coulmns start with 1, not with 0)
                //        This is in contrast to most data structures using System.Array in .NET,
                //        where indexes always start with 0
                int yBase = theArea.Row;
                int xBase = theArea.Column;

                for (int y = 1; y <= rows; y++)
                {
                    for (int x = 1; x <= cols; x++)
                    {
                        // Converts area-relative 1-based offsets into sheet coordinates; for an
                        // area at C5, y=1, x=1 gives row 5, column 3.
                        int current_y = yBase + y - 1;
                        int current_x = xBase + x - 1;

                        // Overlapping areas such as "A1:B2,B2:C3" would yield B2 twice without
                        // this check; the first occurrence wins.
                        if (processOnlyUniqueCells)
                        {
                            string uniqueCellKey = wsName + "_" + current_y + "_" + current_x;

                            if (uniqueCellAddresses.ContainsKey(uniqueCellKey))
                            {
                                continue;
                            }

                            uniqueCellAddresses.Add(uniqueCellKey, true);
                        }

                        // Cretate Return Object
                        ExcelCoordinate ecoord;

                        if ((flags & Request_ECoord) == Request_ECoord)
                        {
                            // Coordinates are absolute sheet positions, not relative to the range
                            // as the header comment says.
                            ecoord = new ExcelCoordinate(current_y, current_x);
                        }
                        else
                        {
                            ecoord = ExcelCoordinate.Invalid;
                        }

                        Excel.Range targetRange = null;

                        if ((flags & Request_Range) == Request_Range)
                        {
                            // Cells takes the area-relative y and x, not current_y and current_x.
                            targetRange = (Excel.Range)theArea.Cells[y, x];
                        }

                        yield return new ExcelRangeWrapper(ecoord, targetRange, ws, rows, cols);
                    }
                }
            }
        }

        /// <summary>
        /// Calls ws.Name on each cell, so the Request_All flags are required; without the worksheet
        /// flag ws would be null.
        /// </summary>
        public void debug()
        {
            Global.DebugMessage("With duplicates:", Global.DebugMessageLevel.USER_LEVEL_LOW);

            foreach (ExcelRangeWrapper excelCell in Cells(Request_All, false))
            {
                Global.DebugMessage("   Cell[" + excelCell.ecoord.row + ", " +
                                     excelCell.ecoord.column +
                                     ", " + excelCell.ws.Name + "] is " +
                                     getValue(excelCell.range) + ".",
                                     Global.DebugMessageLevel.USER_LEVEL_LOW);
            }

            Global.DebugMessage("Without duplicates:", Global.DebugMessageLevel.USER_LEVEL_LOW);
            foreach (ExcelRangeWrapper excelCell in Cells(Request_All, true))
            {
                Global.DebugMessage("   Cell[" + excelCell.ecoord.row + ", " +
                                     excelCell.ecoord.column +
                                     ", " + excelCell.ws.Name + "] is " +
                                     getValue(excelCell.range) + ".",
                                     Global.DebugMessageLevel.USER_LEVEL_LOW);
            }
        }

        //  Retrieve targer ranges for a range provided in "Excel Coordinates" (Excel Range)
        //  Note: All caclulations are based on "Excel Coordinates" (rows and coulmns start with 1, not with 0)
        //        This is in contrast to most data structures using System.Array in .NET,
        //        where indexes always start with 0
        public System.Collections.IEnumerable Areas()
        {
            for (int idx = 0; idx < _range.Areas.Count; idx++)
            {
                yield return _range.Areas[idx + 1];
            }
        }

        /// <summary>
        /// Deduplicates by default, because the default unique flag of Cells applies.
        /// </summary>
        public System.Collections.IEnumerable ExcelCoordinates()
        {
            foreach (ExcelRangeWrapper w in Cells(ExcelRangeHelper.Request_ECoord))
                yield return w.ecoord;
        }

        public System.Collections.IEnumerable CellRanges()
        {
            return Cells(ExcelRangeHelper.Request_Range);
        }

        internal string getAddress(int row, int column, bool rowAbsolute,
            bool columnAbsolute, Excel.XlReferenceStyle referenceStyle)
        {
            string a = string.Empty;

            // With no range, an empty string is returned and nothing is cached.
            if (_range == null)
            {
                return a;
            }

            // Verified that if we cache the range object we don't need to cache the range addresses, but here we do
            string dictKey = String.Format(addressKeyTemplate,
                rowAbsolute ? "t" : "f",
                columnAbsolute ? "t" : "f",
                referenceStyle == Excel.XlReferenceStyle.xlA1 ? "A1" : "R1C1",
                row,
                column);

            if (!_dictRangeAddressByGetAddressParmsKey.TryGetValue(dictKey, out a))
            {
                // The row and column are relative to _range, and Excel resolves them through
                // Cells.
                a = _range.Cells[row, column].Address[rowAbsolute, columnAbsolute, referenceStyle];

                _dictRangeAddressByGetAddressParmsKey.Add(dictKey, a);
            }

            return a;
        }
    }
    #endregion

}
