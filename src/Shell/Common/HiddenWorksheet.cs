using System;
using System.Text;
using Microsoft.Office.Interop.Excel;

namespace SAS.FM.Common
{
    /// <summary>
    /// A very hidden worksheet of a workbook that keeps long strings: a string is cut into cells of ChunkSize
    /// characters, down the rows of a column (text format, so Excel keeps the characters as they are). With
    /// spanColumns a string of more than MaxRows cells goes on in the next columns.
    /// </summary>
    public class GenericHiddenWorkSheet
    {
        public const int ChunkSize = 8000;
        public const int MaxRows = 1000;

        protected readonly Workbook _wb;
        protected readonly string _name;

        public GenericHiddenWorkSheet(Workbook wb, string name)
        {
            _wb = wb;
            _name = name;
        }

        /// <summary>The hidden sheet, or null when the workbook has none of that name.</summary>
        public Worksheet Worksheet
        {
            get
            {
                if (_wb == null)
                    return null;
                foreach (object sheet in _wb.Worksheets)
                {
                    Worksheet ws = sheet as Worksheet;
                    if (ws != null && string.Equals(ws.Name, _name, StringComparison.OrdinalIgnoreCase))
                        return ws;
                }
                return null;
            }
        }

        public bool Exists
        {
            get { return Worksheet != null; }
        }

        /// <summary>Adds the very hidden sheet at the end of the workbook, leaving the active sheet active.</summary>
        public void createSheet()
        {
            if (Exists)
                return;
            object active = _wb.ActiveSheet;
            Sheets sheets = _wb.Worksheets;
            Worksheet ws = (Worksheet)sheets.Add(Type.Missing, sheets[sheets.Count]);
            ws.Name = _name;
            ws.Cells.NumberFormat = "@";
            ws.Visible = XlSheetVisibility.xlSheetVeryHidden;
            Worksheet previous = active as Worksheet;
            if (previous != null)
                previous.Activate();
        }

        public void Delete()
        {
            Worksheet ws = Worksheet;
            if (ws == null)
                return;
            Application app = _wb.Application;
            bool alerts = app.DisplayAlerts;
            try
            {
                app.DisplayAlerts = false;
                ws.Visible = XlSheetVisibility.xlSheetVisible;
                ws.Delete();
            }
            finally
            {
                app.DisplayAlerts = alerts;
            }
        }

        public int writeString(int column, string s, out int last)
        {
            return writeString(column, s, out last, true);
        }

        /// <summary>
        /// Writes s from row 1 of column (the column's old cells are cleared first). Returns the number of cells
        /// written; last is the last column used (spanColumns) or the last row used.
        /// </summary>
        public int writeString(int column, string s, out int last, bool spanColumns)
        {
            Worksheet ws = Worksheet;
            if (ws == null)
                throw new InvalidOperationException("No hidden sheet " + _name);
            if (s == null)
                s = string.Empty;

            int cells = 0;
            int col = column;
            int row = 1;
            clearColumn(ws, col);
            for (int pos = 0; pos < s.Length; pos += ChunkSize)
            {
                if (row > MaxRows)
                {
                    if (!spanColumns)
                        throw new InvalidOperationException("String too long for one column of " + _name);
                    col++;
                    row = 1;
                    clearColumn(ws, col);
                }
                Range cell = (Range)ws.Cells[row, col];
                cell.NumberFormat = "@";
                cell.Value2 = s.Substring(pos, Math.Min(ChunkSize, s.Length - pos));
                row++;
                cells++;
            }
            last = spanColumns ? col : Math.Max(row - 1, 1);
            return cells;
        }

        public string ConcatenatedColumnString(int column, bool stopAtEmptyCell, out int last)
        {
            return ConcatenatedColumnString(column, stopAtEmptyCell, out last, true);
        }

        /// <summary>
        /// Reads back a string written with writeString: the cells of column from row 1, joined, to the first
        /// empty cell (stopAtEmptyCell) or over all MaxRows rows; with spanColumns a full column goes on in the next.
        /// last is the last column read (spanColumns) or the last row read.
        /// </summary>
        public string ConcatenatedColumnString(int column, bool stopAtEmptyCell, out int last, bool spanColumns)
        {
            Worksheet ws = Worksheet;
            if (ws == null)
                throw new InvalidOperationException("No hidden sheet " + _name);

            StringBuilder sb = new StringBuilder();
            int col = column;
            int row = 1;
            int lastRow = 0;
            while (true)
            {
                object value = ((Range)ws.Cells[row, col]).Value2;
                string text = value == null ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                if (text.Length == 0 && stopAtEmptyCell)
                    break;
                sb.Append(text);
                if (text.Length > 0)
                    lastRow = row;
                row++;
                if (row > MaxRows)
                {
                    if (!spanColumns || (stopAtEmptyCell && ((Range)ws.Cells[1, col + 1]).Value2 == null))
                        break;
                    col++;
                    row = 1;
                }
            }
            last = spanColumns ? col : Math.Max(lastRow, 1);
            return sb.ToString();
        }

        private static void clearColumn(Worksheet ws, int col)
        {
            for (int row = 1; row <= MaxRows; row++)
            {
                Range cell = (Range)ws.Cells[row, col];
                if (cell.Value2 == null)
                    break;
                cell.Value2 = null;
            }
        }
    }

    /// <summary>
    /// The hidden sheet that keeps a workbook's state as XML strings: the book (form), the user, the batch-publish
    /// settings and the cache metadata, one column each, plus the location of a book kept elsewhere (empty for a
    /// book kept in the workbook).
    /// </summary>
    public class HiddenWorksheet : GenericHiddenWorkSheet
    {
        public static string SheetName = "FMHiddenBook";

        private const int FormColumn = 1;
        private const int UserColumn = 2;
        private const int BatchPublishColumn = 3;
        private const int CacheMetadataColumn = 4;
        private const int LocationColumn = 5;

        public HiddenWorksheet(Workbook wb)
            : base(wb, SheetName)
        {
        }

        public void Create()
        {
            createSheet();
        }

        /// <summary>Stores the strings; a null string (one that could not be made) leaves its column as it was.</summary>
        public void Save(string form, string user, string batchPublish, string cacheMetadata)
        {
            int last;
            if (form != null)
                writeString(FormColumn, form, out last, false);
            if (user != null)
                writeString(UserColumn, user, out last, false);
            if (batchPublish != null)
                writeString(BatchPublishColumn, batchPublish, out last, false);
            if (cacheMetadata != null)
                writeString(CacheMetadataColumn, cacheMetadata, out last, false);
        }

        public string FormString { get { return read(FormColumn); } }
        public string UserString { get { return read(UserColumn); } }
        public string BatchPublishString { get { return read(BatchPublishColumn); } }
        public string CacheMetadataString { get { return read(CacheMetadataColumn); } }
        public string LocationString { get { return read(LocationColumn); } }

        private string read(int column)
        {
            if (!Exists)
                return string.Empty;
            int last;
            return ConcatenatedColumnString(column, true, out last, false);
        }
    }
}
