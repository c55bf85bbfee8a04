// Stand-in for Excel (host program): worksheets and their in-memory cells, row heights, column widths,
// merges, protection, shapes, names and the formula calculation (+ - * /, references and calls of the add-in's worksheet functions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Keeps each sheet's cells, formats, sizes, merges, protection, shapes and names in memory,
    /// and recalculates formulas with a small parser of its own. Excel's engine also evaluates its
    /// built-in functions, comparisons, ^, &amp; and %. Here a formula using any of these is left
    /// with its old value.
    /// </summary>
    public interface _Worksheet
    {
        string Name { get; set; }
        dynamic Parent { get; }
        Application Application { get; }
        Range Cells { get; }
        void Activate();
        dynamic Evaluate(object Name);
    }

    public interface Worksheet : _Worksheet
    {
        int Index { get; }
        RangeIndexer Range { get; }
        Range get_Range(object Cell1, object Cell2 = null);
        Range Rows { get; }
        Range Columns { get; }
        Range UsedRange { get; }
        Shapes Shapes { get; }
        Names Names { get; }
        XlSheetVisibility Visible { get; set; }
        bool ProtectContents { get; }
        bool ProtectDrawingObjects { get; }
        bool ProtectScenarios { get; }
        bool ProtectionMode { get; }
        bool AutoFilterMode { get; set; }
        void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null);
        void Unprotect(object Password = null);
        dynamic PivotTables(object Index = null);
        dynamic ChartObjects(object Index = null);
        void Select(object Replace = null);
        void Paste(object Destination = null, object Link = null);
        void Calculate();
        void Delete();
    }

    /// <summary>A cell's stored state.</summary>
    internal sealed class Cell
    {
        public object Value;
        public string Formula;
        public Dictionary<string, object> Fmt;
        public CommentImpl Comment;
        public Validation.Data Validation;
        public Cell Copy() => new Cell { Value = Value, Formula = Formula, Fmt = Fmt == null ? null : new Dictionary<string, object>(Fmt), Comment = Comment, Validation = Validation };
    }

    /// <summary>A rectangle of cells, 1-based and inclusive.</summary>
    public struct Rect
    {
        public int R1, C1, R2, C2;
        public Rect(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public long Size => (long)Rows * Cols;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool Overlaps(Rect o) => o.R1 <= R2 && o.R2 >= R1 && o.C1 <= C2 && o.C2 >= C1;
        public bool EntireRows => C1 == 1 && C2 == WorksheetImpl.MaxCols;
        public bool EntireCols => R1 == 1 && R2 == WorksheetImpl.MaxRows;
    }

    public sealed class WorksheetImpl : Worksheet
    {
        internal const int MaxRows = 1048576, MaxCols = 16384;
        /// <summary>
        /// These sizes are fixed here, while Excel derives the default row height and column width
        /// from the font of the Normal style.
        /// </summary>
        internal const double DefaultRowHeight = 15, DefaultColumnWidth = 8.43;
        internal readonly WorkbookImpl book;
        internal readonly Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
        /// <summary>Formats set on whole rows/columns/sheet, applied in order under the cells' own.</summary>
        internal readonly List<KeyValuePair<Rect, Dictionary<string, object>>> bands = new List<KeyValuePair<Rect, Dictionary<string, object>>>();
        internal readonly Dictionary<int, double> rowHeights = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> colWidths = new Dictionary<int, double>();
        internal readonly HashSet<int> hiddenRows = new HashSet<int>(), hiddenCols = new HashSet<int>();
        internal readonly List<Rect> merges = new List<Rect>();
        internal readonly ShapesImpl shapes;
        internal readonly NamesImpl names;
        internal readonly List<PivotTable> pivotTables = new List<PivotTable>();
        internal readonly ChartObjects chartObjects = new ChartObjects();
        internal RangeImpl selection, activeCell;
        /// <summary>A selected shape replaces the range as the Selection.</summary>
        internal ShapeImpl selectedShape;
        private string name;

        internal WorksheetImpl(WorkbookImpl book, string name)
        {
            this.book = book;
            this.name = name;
            shapes = new ShapesImpl(this);
            names = new NamesImpl(book);
            selection = activeCell = new RangeImpl(this, new Rect(1, 1, 1, 1));
        }

        internal static long key(int r, int c) => ((long)r << 16) | (uint)c;
        internal Cell peek(int r, int c) => cells.TryGetValue(key(r, c), out var x) ? x : null;
        internal Cell cell(int r, int c)
        {
            if (!cells.TryGetValue(key(r, c), out var x))
                cells[key(r, c)] = x = new Cell();
            return x;
        }
        internal IEnumerable<KeyValuePair<long, Cell>> cellsIn(Rect a) =>
            a.Size <= cells.Count ? Enumerable.Range(a.R1, a.Rows).SelectMany(r => Enumerable.Range(a.C1, a.Cols).Select(c => key(r, c)))
                .Where(cells.ContainsKey).Select(k => new KeyValuePair<long, Cell>(k, cells[k])).ToList()
            : cells.Where(kv => a.Contains(row(kv.Key), col(kv.Key))).ToList();
        internal static int row(long k) => (int)(k >> 16);
        internal static int col(long k) => (int)(k & 0xFFFF);

        public string Name
        {
            get => name;
            set
            {
                // Only a duplicate name is refused here. Excel also rejects an empty name, one
                // longer than 31 characters, and one containing : \ / ? * [ or ].
                if (book.sheets.list.Any(s => s != this && string.Equals(s.name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("Cannot rename a sheet to the same name as another sheet");
                name = value;
            }
        }
        public int Index => book.sheets.list.IndexOf(this) + 1;
        public dynamic Parent => book;
        public Application Application => book.app;
        public Range Cells => new RangeImpl(this, new Rect(1, 1, MaxRows, MaxCols));
        public Range Rows => new RangeImpl(this, new List<Rect> { new Rect(1, 1, MaxRows, MaxCols) }, 1);
        public Range Columns => new RangeImpl(this, new List<Rect> { new Rect(1, 1, MaxRows, MaxCols) }, 2);
        public RangeIndexer Range => new RangeIndexer((a, b) => get_Range(a, b));
        public Shapes Shapes => shapes;
        public Names Names => names;
        /// <summary>
        /// Any value is accepted here, whereas Excel refuses to hide the last visible sheet of a
        /// workbook.
        /// </summary>
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public bool ProtectContents { get; private set; }
        public bool ProtectDrawingObjects { get; private set; }
        public bool ProtectScenarios { get; private set; }
        public bool ProtectionMode { get; private set; }
        public bool AutoFilterMode { get; set; }
        internal string password;
        public override string ToString() => name;

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            RangeImpl a = resolve(Cell1);
            if (Cell2 == null || Cell2 is Missing)
                return a;
            RangeImpl b = resolve(Cell2);
            Rect x = a.areas[0], y = b.areas[0];
            return new RangeImpl(this, new Rect(Math.Min(x.R1, y.R1), Math.Min(x.C1, y.C1), Math.Max(x.R2, y.R2), Math.Max(x.C2, y.C2)));
        }

        private RangeImpl resolve(object o)
        {
            if (o is RangeImpl r)
                return r;
            string s = o as string ?? throw new ArgumentException("A range is given by a Range or an address");
            var areas = new List<Rect>();
            WorksheetImpl target = this;
            foreach (string part in RefParser.SplitAreas(s))
            {
                if (RefParser.TryParse(part, out string sheet, out Rect rect))
                {
                    if (sheet != null)
                        target = book.sheets.find(sheet) ?? throw new System.Runtime.InteropServices.COMException("No sheet " + sheet, unchecked((int)0x800A03EC));
                    areas.Add(rect);
                }
                else
                {
                    NameImpl n = names.find(part) ?? book.names.find(part) ?? throw new System.Runtime.InteropServices.COMException("Not a reference or name: " + part, unchecked((int)0x800A03EC));
                    RangeImpl nr = (RangeImpl)n.RefersToRange;
                    // as in Excel, a sheet's Range gives a name only where it refers to that sheet
                    if (nr.ws != this)
                        throw new System.Runtime.InteropServices.COMException("The name " + part + " refers to another sheet", unchecked((int)0x800A03EC));
                    target = nr.ws;
                    areas.AddRange(nr.areas);
                }
            }
            return new RangeImpl(target, areas);
        }

        /// <summary>
        /// A hidden sheet is activated here without complaint, whereas Excel raises an error when a
        /// sheet that is not visible is activated.
        /// </summary>
        public void Activate()
        {
            book.Activate();
            if (book.activeSheet == this)
                return;
            if (book.activeSheet != null)
                book.raiseSheet("SheetDeactivate", book.activeSheet, null);
            book.activeSheet = this;
            book.raiseSheet("SheetActivate", this, null);
        }

        /// <summary>
        /// Replace is ignored and the sheet is simply activated. In Excel, Replace false extends
        /// the current sheet selection to include this sheet instead of replacing it.
        /// </summary>
        public void Select(object Replace = null) => Activate();

        public Range UsedRange
        {
            get
            {
                var keys = cells.Where(kv => kv.Value.Value != null || kv.Value.Formula != null || kv.Value.Fmt != null).Select(kv => kv.Key).ToList();
                if (keys.Count == 0)
                    return new RangeImpl(this, new Rect(1, 1, 1, 1));
                return new RangeImpl(this, new Rect(keys.Min(row), keys.Min(col), keys.Max(row), keys.Max(col)));
            }
        }

        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            // Only the password and the four protection flags are kept. The Allow arguments are
            // dropped, while Excel records them in the sheet's Protection settings.
            password = Password as string;
            ProtectDrawingObjects = flag(DrawingObjects, true);
            ProtectContents = flag(Contents, true);
            ProtectScenarios = flag(Scenarios, true);
            ProtectionMode = flag(UserInterfaceOnly, false);
        }

        private static bool flag(object o, bool dflt) => o is bool b ? b : dflt;

        public void Unprotect(object Password = null)
        {
            if (password != null && password != (Password as string))
                throw new System.Runtime.InteropServices.COMException("The password you supplied is not correct.");
            ProtectContents = ProtectDrawingObjects = ProtectScenarios = ProtectionMode = false;
            password = null;
        }

        /// <summary>Throws when a change is refused because the cells are locked on a protected sheet (as Excel does for the user).</summary>
        internal void checkWritable(RangeImpl r, bool user = false)
        {
            if (ProtectContents && (user || !ProtectionMode) && r.cellsInAreas().Any(p => true.Equals(getFmt(p.Item1, p.Item2, "Locked"))))
                throw new System.Runtime.InteropServices.COMException("The cell or chart you're trying to change is on a protected sheet.");
        }

        public dynamic PivotTables(object Index = null)
        {
            if (Index == null || Index is Missing)
                return new PivotTables(this);
            // An unknown name or an out-of-range number throws ArgumentException or
            // ArgumentOutOfRangeException here, where Excel raises a COMException.
            if (Index is string s)
                return pivotTables.FirstOrDefault(p => p.Name == s) ?? throw new ArgumentException("No pivot table " + s);
            return pivotTables[Convert.ToInt32(Index) - 1];
        }

        internal PivotTable addPivot(PivotCache cache, Range dest, string name)
        {
            var p = new PivotTable(name ?? "PivotTable" + (pivotTables.Count + 1), cache, dest);
            pivotTables.Add(p);
            return p;
        }

        public dynamic ChartObjects(object Index = null) =>
            Index == null || Index is Missing ? chartObjects : (dynamic)chartObjects.list[Convert.ToInt32(Index) - 1];

        public void Paste(object Destination = null, object Link = null)
        {
            var clip = book.app.clipboard;
            // With nothing on the clipboard this returns quietly, while Excel's Worksheet.Paste
            // raises an error.
            if (clip == null)
                return;
            RangeImpl dest = Destination as RangeImpl ?? selection;
            clip.Item1.copyTo(dest, clip.Item2);
            // The clipboard is emptied after every paste here. Excel empties it after pasting a
            // cut, but keeps a copied range available for further pastes.
            book.app.clipboard = null;
        }

        public void Calculate()
        {
            if (calculate(null))
                book.raiseSheet("SheetCalculate", this, null);
        }

        /// <summary>
        /// Removes the sheet with no prompt and no check. Excel asks for confirmation while
        /// DisplayAlerts is on, and refuses to delete the last visible sheet.
        /// </summary>
        public void Delete()
        {
            book.sheets.list.Remove(this);
            if (book.activeSheet == this)
                book.activeSheet = book.sheets.list.FirstOrDefault();
        }

        /// <summary>
        /// Excel's Evaluate accepts any expression its engine knows. Here an expression that is not
        /// a range, not one the small calculator handles, and not a quoted string, number or
        /// TRUE/FALSE gives #NAME?, even where Excel would compute a value.
        /// </summary>
        public dynamic Evaluate(object Name)
        {
            string s = Name.ToString().Trim();
            if (s.StartsWith("="))
                s = s.Substring(1);
            try { return get_Range(s); } catch (ArgumentException) { }
            if (Calc.TryEvaluate(this, 1, 1, s, out object v))
                return v;
            if (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"") && !s.Substring(1, s.Length - 2).Replace("\"\"", "").Contains("\""))
                return s.Substring(1, s.Length - 2).Replace("\"\"", "\"");
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            if (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return s.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            return Calc.Error(XlCVError.xlErrName);
        }

        // ---- formats

        internal object getFmt(int r, int c, string k)
        {
            Cell x = peek(r, c);
            if (x?.Fmt != null && x.Fmt.TryGetValue(k, out object v))
                return v;
            for (int i = bands.Count - 1; i >= 0; i--)
                if (bands[i].Key.Contains(r, c) && bands[i].Value.TryGetValue(k, out v))
                    return v;
            if (k == "Style")
                return "Normal";
            StyleImpl st = book.styles.find(getFmt(r, c, "Style") as string);
            if (st != null && st.fmt.TryGetValue(k, out v))
                return v;
            return Fmt.Default(k);
        }

        internal void setFmt(Rect a, string k, object v)
        {
            if (a.Size > 100000)
            {
                foreach (var kv in cellsIn(a))
                    kv.Value.Fmt?.Remove(k);
                bands.Add(new KeyValuePair<Rect, Dictionary<string, object>>(a, new Dictionary<string, object> { { k, v } }));
                return;
            }
            for (int r = a.R1; r <= a.R2; r++)
                for (int c = a.C1; c <= a.C2; c++)
                {
                    Cell x = cell(r, c);
                    if (k == "Style")
                        x.Fmt = null;
                    (x.Fmt ?? (x.Fmt = new Dictionary<string, object>()))[k] = v;
                }
        }

        internal double rowHeight(int r) => hiddenRows.Contains(r) ? 0 : rowHeights.TryGetValue(r, out double h) ? h : DefaultRowHeight;
        internal double colWidth(int c) => colWidths.TryGetValue(c, out double w) ? w : DefaultColumnWidth;
        internal double colPoints(int c) => hiddenCols.Contains(c) ? 0 : colWidth(c) * 5.25 + 3.75;
        internal double top(int r) => Enumerable.Range(1, r - 1).Sum(i => rowHeight(i));
        internal double left(int c) => Enumerable.Range(1, c - 1).Sum(i => colPoints(i));

        /// <summary>The cell under a point (in points from the sheet's top left).</summary>
        internal RangeImpl cellAt(double x, double y)
        {
            int r = 1, c = 1;
            // a shape's position is a float: the edges are compared as floats, or a shape at an edge names the cell before it
            for (double t = rowHeight(1); (float)t <= (float)y && r < MaxRows; t += rowHeight(++r)) { }
            for (double l = colPoints(1); (float)l <= (float)x && c < MaxCols; l += colPoints(++c)) { }
            return new RangeImpl(this, new Rect(r, c, r, c));
        }

        // ---- moving cells

        /// <summary>Moves the cells of the band (rows r1.. or columns c1.. within the other bounds) by dr/dc; cells moved
        /// onto are overwritten, cells moved out of the sheet are dropped.</summary>
        internal void shift(Rect band, int dr, int dc)
        {
            var moved = cells.Where(kv => band.Contains(row(kv.Key), col(kv.Key))).ToList();
            foreach (var kv in moved)
                cells.Remove(kv.Key);
            foreach (var kv in moved)
            {
                int r = row(kv.Key) + dr, c = col(kv.Key) + dc;
                if (r >= 1 && r <= MaxRows && c >= 1 && c <= MaxCols)
                    cells[key(r, c)] = kv.Value;
            }
            if (band.EntireRows && dr != 0)
            {
                shiftIndex(rowHeights, band.R1, dr);
                shiftSet(hiddenRows, band.R1, dr);
            }
            if (band.EntireCols && dc != 0)
            {
                shiftIndex(colWidths, band.C1, dc);
                shiftSet(hiddenCols, band.C1, dc);
            }
            for (int i = 0; i < merges.Count; i++)
                if (band.Contains(merges[i].R1, merges[i].C1))
                    merges[i] = new Rect(merges[i].R1 + dr, merges[i].C1 + dc, merges[i].R2 + dr, merges[i].C2 + dc);
            // references to the moved cells follow them, as in Excel; references to deleted cells become #REF!
            foreach (WorksheetImpl w in book.sheets.list)
                foreach (Cell x in w.cells.Values.Where(x => x.Formula != null))
                    x.Formula = RefParser.Adjust(x.Formula, n => n == null ? w == this : book.sheets.find(n) == this, band, dr, dc);
            foreach (NameImpl n in book.names.list.Where(n => n.RefersTo != null))
                n.RefersTo = RefParser.Adjust(n.RefersTo, x => x != null && book.sheets.find(x) == this, band, dr, dc);
        }

        /// <summary>Moves the entries from "from" on by "by"; a negative move first drops the entries it deletes.</summary>
        private static void shiftIndex(Dictionary<int, double> d, int from, int by)
        {
            foreach (int k in d.Keys.Where(k => k >= from + by && k < from).ToList()) d.Remove(k);
            var moved = d.Where(kv => kv.Key >= from).ToList();
            foreach (var kv in moved) d.Remove(kv.Key);
            foreach (var kv in moved) d[kv.Key + by] = kv.Value;
        }

        private static void shiftSet(HashSet<int> s, int from, int by)
        {
            s.RemoveWhere(i => i >= from + by && i < from);
            var moved = s.Where(i => i >= from).ToList();
            foreach (int i in moved) s.Remove(i);
            foreach (int i in moved) s.Add(i + by);
        }

        internal void copyTo(WorksheetImpl c)
        {
            foreach (var kv in cells) c.cells[kv.Key] = kv.Value.Copy();
            c.bands.AddRange(bands);
            foreach (var kv in rowHeights) c.rowHeights[kv.Key] = kv.Value;
            foreach (var kv in colWidths) c.colWidths[kv.Key] = kv.Value;
            c.hiddenRows.UnionWith(hiddenRows);
            c.hiddenCols.UnionWith(hiddenCols);
            c.merges.AddRange(merges);
            c.Visible = Visible;
            c.ProtectContents = ProtectContents; c.ProtectDrawingObjects = ProtectDrawingObjects;
            c.ProtectScenarios = ProtectScenarios; c.ProtectionMode = ProtectionMode; c.password = password;
            foreach (ShapeImpl s in shapes.list) c.shapes.list.Add(s.copyTo(c));
        }

        // ---- events and calculation

        /// <summary>After cell contents changed (by the user or through the object model, as in Excel): raises SheetChange and,
        /// in automatic mode, calculates the formulas that use the cells.</summary>
        internal void raiseChange(RangeImpl target)
        {
            book.raiseSheet("SheetChange", this, target);
            if (book.app.Calculation == XlCalculation.xlCalculationAutomatic)
                book.calculate((w, r, c) => Calc.References(w, w.peek(r, c)?.Formula ?? "")
                    .Any(x => x.Item1 == this && target.areas.Any(a => a.Overlaps(x.Item2))));
        }

        /// <summary>Calculates this sheet's formula cells (those passing the filter); true if any was calculated.</summary>
        internal bool calculate(Func<WorksheetImpl, int, int, bool> filter)
        {
            bool any = false;
            foreach (var kv in cells.Where(kv => kv.Value.Formula != null).ToList())
            {
                int r = row(kv.Key), c = col(kv.Key);
                if (filter != null && !filter(this, r, c))
                    continue;
                any = true;
                if (Calc.TryEvaluate(this, r, c, kv.Value.Formula, out object v))
                    kv.Value.Value = v;
            }
            return any;
        }
    }

    /// <summary>Reads and writes A1 references.</summary>
    internal static class RefParser
    {
        private static readonly Regex cellRef = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$|^\$?([A-Za-z]{1,3})$|^\$?(\d+)$");

        internal static IEnumerable<string> SplitAreas(string s)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char ch in s)
            {
                if (ch == '\'') quoted = !quoted;
                if (ch == ',' && !quoted) { parts.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(ch);
            }
            parts.Add(sb.ToString().Trim());
            return parts;
        }

        internal static bool TryParse(string s, out string sheet, out Rect rect)
        {
            sheet = null;
            rect = default(Rect);
            int bang = s.LastIndexOf('!');
            if (bang >= 0)
            {
                sheet = s.Substring(0, bang).Trim('\'').Replace("''", "'");
                int close = sheet.IndexOf(']');
                if (close >= 0) sheet = sheet.Substring(close + 1);
                s = s.Substring(bang + 1);
            }
            string[] ends = s.Split(':');
            if (ends.Length > 2 || !point(ends[0], out int r1, out int c1, out int k1))
                return false;
            int r2 = r1, c2 = c1, k2 = k1;
            if (ends.Length == 2 && !point(ends[1], out r2, out c2, out k2))
                return false;
            if (k1 != k2)
                return false;
            if (k1 == 1) { c1 = 1; c2 = WorksheetImpl.MaxCols; }
            if (k1 == 2) { r1 = 1; r2 = WorksheetImpl.MaxRows; }
            if (k1 != 0 && ends.Length == 1)
                return false;
            rect = new Rect(r1, c1, r2, c2);
            return true;
        }

        /// <summary>kind 0 = cell, 1 = row number only, 2 = column letters only.</summary>
        private static bool point(string s, out int r, out int c, out int kind)
        {
            r = c = kind = 0;
            Match m = cellRef.Match(s.Trim());
            if (!m.Success) return false;
            if (m.Groups[1].Success) { c = ColumnNumber(m.Groups[1].Value); r = int.Parse(m.Groups[2].Value); }
            else if (m.Groups[3].Success) { c = ColumnNumber(m.Groups[3].Value); kind = 2; }
            else { r = int.Parse(m.Groups[4].Value); kind = 1; }
            return r <= WorksheetImpl.MaxRows && c <= WorksheetImpl.MaxCols;
        }

        internal static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        internal static string ColumnLetters(int c)
        {
            string s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        internal static string Quote(string sheet) =>
            Regex.IsMatch(sheet, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? sheet : "'" + sheet.Replace("'", "''") + "'";

        internal static string A1(Rect a, bool rowAbs, bool colAbs)
        {
            string R(int r) => (rowAbs ? "$" : "") + r;
            string C(int c) => (colAbs ? "$" : "") + ColumnLetters(c);
            if (a.EntireRows && !a.EntireCols) return R(a.R1) + ":" + R(a.R2);
            if (a.EntireCols && !a.EntireRows) return C(a.C1) + ":" + C(a.C2);
            string one = C(a.C1) + R(a.R1);
            return a.Rows == 1 && a.Cols == 1 ? one : one + ":" + C(a.C2) + R(a.R2);
        }

        internal static string R1C1(Rect a, bool rowAbs, bool colAbs, int baseRow, int baseCol)
        {
            string R(int r) => "R" + (rowAbs ? r.ToString() : r == baseRow ? "" : "[" + (r - baseRow) + "]");
            string C(int c) => "C" + (colAbs ? c.ToString() : c == baseCol ? "" : "[" + (c - baseCol) + "]");
            if (a.EntireRows && !a.EntireCols) return a.Rows == 1 ? R(a.R1) : R(a.R1) + ":" + R(a.R2);
            if (a.EntireCols && !a.EntireRows) return a.Cols == 1 ? C(a.C1) : C(a.C1) + ":" + C(a.C2);
            string one = R(a.R1) + C(a.C1);
            return a.Rows == 1 && a.Cols == 1 ? one : one + ":" + R(a.R2) + C(a.C2);
        }

        private static readonly Regex a1InFormula = new Regex(@"(?<![A-Za-z0-9_.""])(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(])");
        private static readonly Regex r1c1InFormula = new Regex(@"(?<![A-Za-z0-9_.""])[Rr](\[-?\d+\]|\d+)?[Cc](\[-?\d+\]|\d+)?(?![A-Za-z0-9_(])");

        /// <summary>Applies f to the parts of a formula outside string literals.</summary>
        private static string outsideStrings(string formula, Func<string, string> f)
        {
            string[] parts = formula.Split('"');
            for (int i = 0; i < parts.Length; i += 2) parts[i] = f(parts[i]);
            return string.Join("\"", parts);
        }

        private static readonly Regex refInFormula = new Regex(@"(?<![A-Za-z0-9_.""])((?:'(?:[^']|'')+'|[A-Za-z0-9_.\[\]]+)!)?(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?::(\$?)([A-Za-z]{1,3})(\$?)(\d+))?(?![A-Za-z0-9_(])");

        /// <summary>Moves the references of a formula that point into the band (on a sheet the predicate accepts, given the
        /// sheet name or null for none) by dr/dc; references into cells deleted by a negative move become #REF!.</summary>
        internal static string Adjust(string formula, Func<string, bool> onSheet, Rect band, int dr, int dc) => outsideStrings(formula, s => refInFormula.Replace(s, m =>
        {
            string sheet = m.Groups[1].Success ? m.Groups[1].Value.TrimEnd('!').Trim('\'').Replace("''", "'") : null;
            if (sheet != null && sheet.Contains("]")) sheet = sheet.Substring(sheet.IndexOf(']') + 1);
            if (!onSheet(sheet)) return m.Value;
            int r1 = int.Parse(m.Groups[5].Value), c1 = ColumnNumber(m.Groups[3].Value);
            bool range = m.Groups[9].Success;
            int r2 = range ? int.Parse(m.Groups[9].Value) : r1, c2 = range ? ColumnNumber(m.Groups[7].Value) : c1;
            // the deleted cells lie just before the band
            var gone = dr < 0 ? new Rect(band.R1 + dr, band.C1, band.R1 - 1, band.C2) : dc < 0 ? new Rect(band.R1, band.C1 + dc, band.R2, band.C1 - 1) : new Rect(0, 0, -1, -1);
            bool g1 = (dr < 0 || dc < 0) && gone.Contains(r1, c1), g2 = (dr < 0 || dc < 0) && gone.Contains(r2, c2);
            if (g1 && g2) return m.Groups[1].Value + "#REF!";
            if (band.Contains(r1, c1)) { r1 += dr; c1 += dc; } else if (g1) { r1 = dr < 0 ? gone.R1 : r1; c1 = dc < 0 ? gone.C1 : c1; }
            if (band.Contains(r2, c2)) { r2 += dr; c2 += dc; } else if (g2) { r2 = dr < 0 ? gone.R1 - 1 : r2; c2 = dc < 0 ? gone.C1 - 1 : c2; }
            string one = m.Groups[2].Value + ColumnLetters(c1) + m.Groups[4].Value + r1;
            return m.Groups[1].Value + (range ? one + ":" + m.Groups[6].Value + ColumnLetters(c2) + m.Groups[8].Value + r2 : one);
        }));

        /// <summary>The formula with the references that name no sheet qualified with the sheet's name: cells cut to another
        /// sheet keep pointing at the cells they pointed at.</summary>
        internal static string Qualify(string formula, string sheet) => outsideStrings(formula, s => refInFormula.Replace(s, m =>
            m.Groups[1].Success ? m.Value : (Regex.IsMatch(sheet, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? sheet : "'" + sheet.Replace("'", "''") + "'") + "!" + m.Value));

        internal static string A1ToR1C1(string formula, int row, int col) => outsideStrings(formula, s => a1InFormula.Replace(s, m =>
        {
            int c = ColumnNumber(m.Groups[2].Value), r = int.Parse(m.Groups[4].Value);
            if (c > WorksheetImpl.MaxCols) return m.Value;
            return "R" + (m.Groups[3].Value == "$" ? r.ToString() : r == row ? "" : "[" + (r - row) + "]")
                 + "C" + (m.Groups[1].Value == "$" ? c.ToString() : c == col ? "" : "[" + (c - col) + "]");
        }));

        internal static string R1C1ToA1(string formula, int row, int col) => outsideStrings(formula, s => r1c1InFormula.Replace(s, m =>
        {
            string rs = m.Groups[1].Value, cs = m.Groups[2].Value;
            bool rAbs = rs.Length > 0 && rs[0] != '[', cAbs = cs.Length > 0 && cs[0] != '[';
            int r = rAbs ? int.Parse(rs) : row + (rs.Length == 0 ? 0 : int.Parse(rs.Trim('[', ']')));
            int c = cAbs ? int.Parse(cs) : col + (cs.Length == 0 ? 0 : int.Parse(cs.Trim('[', ']')));
            if (r < 1 || c < 1) return "#REF!";   // moved off the sheet
            return (cAbs ? "$" : "") + ColumnLetters(c) + (rAbs ? "$" : "") + r;
        }));
    }

    /// <summary>Calculates a formula of + - * / with parentheses over numbers, cell references and calls of the registered
    /// add-in's worksheet functions (with literal, cell-reference and nested-call arguments). Other formulas are not
    /// calculated (they keep their value).</summary>
    internal static class Calc
    {
        internal static int Error(XlCVError e) => unchecked((int)0x800A0000) + (int)e;

        internal static string ErrorText(int v)
        {
            switch (v - unchecked((int)0x800A0000))
            {
                case 2000: return "#NULL!";
                case 2007: return "#DIV/0!";
                case 2015: return "#VALUE!";
                case 2023: return "#REF!";
                case 2029: return "#NAME?";
                case 2036: return "#NUM!";
                case 2042: return "#N/A";
            }
            return null;
        }

        internal static bool IsError(object v) => v is int i && ErrorText(i) != null;

        private static readonly Regex reference = new Regex(@"(?:('(?:[^']|'')+'|[A-Za-z0-9_.\[\]]+)!)?\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?");

        /// <summary>The cell references in a formula (outside string literals).</summary>
        internal static IEnumerable<Tuple<WorksheetImpl, Rect>> References(WorksheetImpl ws, string formula)
        {
            string[] parts = formula.Split('"');
            for (int i = 0; i < parts.Length; i += 2)
                foreach (Match m in reference.Matches(parts[i]))
                    if (RefParser.TryParse(m.Value, out string sheet, out Rect rect))
                    {
                        WorksheetImpl target = sheet == null ? ws : ws.book.sheets.find(sheet);
                        if (target != null)
                            yield return Tuple.Create(target, rect);
                    }
        }

        internal static bool TryEvaluate(WorksheetImpl ws, int row, int col, string formula, out object value)
        {
            value = null;
            var p = new Parser { ws = ws, s = formula.Trim(), row = row, col = col };
            if (p.s.StartsWith("=")) p.pos = 1;
            try
            {
                value = p.expr();
                p.skip();
                if (p.pos != p.s.Length)
                    return false;
            }
            catch (NotAFunction) { return false; }
            catch (Exception e) when (e is ErrorArgument || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                value = e is ErrorArgument a ? a.error : Error(XlCVError.xlErrValue);
                return true;
            }
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d)))
                value = Error(XlCVError.xlErrNum);
            return true;
        }

        private sealed class NotAFunction : Exception { }

        private sealed class Parser
        {
            internal WorksheetImpl ws;
            internal string s;
            internal int pos, row, col;

            internal void skip() { while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++; }

            private static readonly Regex numeral = new Regex(@"\G(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");

            /// <summary>Terms joined by + and -.</summary>
            internal object expr()
            {
                object v = term();
                for (skip(); pos < s.Length && (s[pos] == '+' || s[pos] == '-'); skip())
                    v = arith(s[pos++], v, term());
                return v;
            }

            private object term()
            {
                object v = factor();
                for (skip(); pos < s.Length && (s[pos] == '*' || s[pos] == '/'); skip())
                    v = arith(s[pos++], v, factor());
                return v;
            }

            /// <summary>A signed factor, a parenthesis, a string, a call, a number or a cell's value.</summary>
            private object factor()
            {
                skip();
                if (pos >= s.Length) throw new NotAFunction();
                char ch = s[pos];
                if (ch == '-' || ch == '+') { pos++; return arith(ch, 0.0, factor()); }
                if (ch == '"' || string.CompareOrdinal(s, pos, "#REF!", 0, 5) == 0) return argument();
                if (ch == '(')
                {
                    pos++;
                    object v = expr();
                    skip();
                    if (pos >= s.Length || s[pos++] != ')') throw new NotAFunction();
                    return v;
                }
                if (call(out object value)) return value;
                Match m = numeral.Match(s, pos);
                if (!m.Success) m = reference.Match(s, pos);
                if (!m.Success || m.Index != pos) throw new NotAFunction();
                pos += m.Length;
                if (char.IsDigit(ch) || ch == '.') return double.Parse(m.Value, CultureInfo.InvariantCulture);
                RangeImpl r;
                try { r = (RangeImpl)ws.get_Range(m.Value); }
                catch (System.Runtime.InteropServices.COMException) { return Error(XlCVError.xlErrRef); }
                // A formula that is only a reference to an empty cell yields null here, where
                // Excel shows 0. Inside arithmetic the empty cell still counts as 0 through
                // number.
                return r.areas.Count == 1 && r.areas[0].Size == 1 ? r.ws.peek(r.areas[0].R1, r.areas[0].C1)?.Value : Error(XlCVError.xlErrValue);
            }

            private static object arith(char op, object a, object b)
            {
                if (IsError(a)) return a;
                if (IsError(b)) return b;
                double x, y;
                if (!number(a, out x) || !number(b, out y)) return Error(XlCVError.xlErrValue);
                if (op == '/' && y == 0) return Error(XlCVError.xlErrDiv0);
                return op == '+' ? x + y : op == '-' ? x - y : op == '*' ? x * y : x / y;
            }

            /// <summary>A value as Excel's arithmetic reads it: empty is 0, TRUE 1, a string of a number that number.</summary>
            private static bool number(object v, out double d)
            {
                d = v is bool b ? (b ? 1 : 0) : 0;
                if (v == null || v is bool) return true;
                if (v is string str) return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                return true;
            }

            /// <summary>Parses "[prefix!]Name(args)" and calls the function.</summary>
            internal bool call(out object value)
            {
                value = null;
                skip();
                int start = pos;
                if (pos < s.Length && s[pos] == '\'')
                {
                    int end = s.IndexOf("'!", pos + 1, StringComparison.Ordinal);
                    if (end < 0) return false;
                    pos = end + 2;
                }
                int nameStart = pos;
                while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '_' || s[pos] == '.' || s[pos] == '!'))
                {
                    if (s[pos] == '!') nameStart = pos + 1;
                    pos++;
                }
                string name = s.Substring(nameStart, pos - nameStart);
                name = name.Substring(name.LastIndexOf('.') + 1);
                skip();
                if (name.Length == 0 || pos >= s.Length || s[pos] != '(') { pos = start; return false; }
                pos++;
                var args = new List<object>();
                skip();
                if (s[pos] == ')') pos++;
                else
                    while (true)
                    {
                        args.Add(argument());
                        skip();
                        char ch = s[pos++];
                        if (ch == ')') break;
                        if (ch != ',') throw new NotAFunction();
                    }
                value = invoke(name, args);
                return true;
            }

            private object argument()
            {
                skip();
                char ch = s[pos];
                if (ch == '"')
                {
                    var sb = new StringBuilder();
                    for (pos++; ; pos++)
                    {
                        if (s[pos] == '"')
                        {
                            if (pos + 1 < s.Length && s[pos + 1] == '"') { sb.Append('"'); pos++; }
                            else { pos++; break; }
                        }
                        else sb.Append(s[pos]);
                    }
                    return sb.ToString();
                }
                if (ch == ',' || ch == ')')
                    return Missing.Value;
                int save = pos;
                if (call(out object v))
                    return v;
                pos = save;
                int depth = 0, start = pos;
                bool quoted = false;
                for (; pos < s.Length; pos++)
                {
                    char c = s[pos];
                    if (c == '\'') quoted = !quoted;
                    if (quoted) continue;
                    if (c == '(') depth++;
                    if ((c == ',' || c == ')') && depth-- == 0) break;
                }
                string text = s.Substring(start, pos - start).Trim();
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    return d;
                if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
                if (text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
                try
                {
                    var r = (RangeImpl)ws.get_Range(text);
                    if (r.areas.Count == 1 && r.areas[0].Size == 1)
                        return r.ws.peek(r.areas[0].R1, r.areas[0].C1)?.Value;
                    return r.cellsInAreas().Select(p => r.ws.peek(p.Item1, p.Item2)?.Value).ToArray();
                }
                catch (ArgumentException) { throw new NotAFunction(); }
                catch (System.Runtime.InteropServices.COMException) { return Error(XlCVError.xlErrRef); }   // no such cell or sheet
            }

            private object invoke(string name, List<object> args)
            {
                ApplicationClass app = ws.book.app;
                MethodInfo m = app.findFunction(name, out object target);
                if (m == null)
                    throw new NotAFunction();
                ParameterInfo[] ps = m.GetParameters();
                var call = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    Type t = ps[i].ParameterType;
                    if (t.IsArray && i == ps.Length - 1)
                    {
                        var rest = args.Skip(i).SelectMany(a => a is object[] arr ? arr : new[] { a }).Where(a => !(a is Missing)).ToList();
                        Array arr2 = Array.CreateInstance(t.GetElementType(), rest.Count);
                        for (int j = 0; j < rest.Count; j++) arr2.SetValue(convert(rest[j], t.GetElementType()), j);
                        call[i] = arr2;
                    }
                    else
                    {
                        object a = i < args.Count ? args[i] : Missing.Value;
                        if (a is object[] arr) a = arr.FirstOrDefault();
                        call[i] = a is Missing ? (ps[i].HasDefaultValue ? ps[i].DefaultValue : convert(null, t)) : convert(a, t);
                    }
                }
                object oldCaller = app.caller;
                app.caller = new RangeImpl(ws, new Rect(row, col, row, col));
                try { return m.Invoke(target, call) ?? 0.0; }
                catch (TargetInvocationException) { return Error(XlCVError.xlErrValue); }
                finally { app.caller = oldCaller; }
            }

            private static object convert(object v, Type t)
            {
                if (IsError(v)) throw new ErrorArgument((int)v);
                if (t == typeof(string))
                    return v == null ? "" : v is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(v, CultureInfo.InvariantCulture);
                if (t == typeof(object))
                    return v;
                if (v == null || "".Equals(v))
                    return Activator.CreateInstance(t);
                return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            }
        }

        private sealed class ErrorArgument : Exception { internal readonly int error; internal ErrorArgument(int e) { error = e; } }
    }
}
