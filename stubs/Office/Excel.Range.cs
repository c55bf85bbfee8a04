// Stand-in for Excel (host program): Range and the cell-format objects (Font, Interior, Borders, Style,
// Validation, Comment, Names), reading and writing the worksheet's in-memory cells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A parameterized property such as Range.Offset[r, c], Range.Resize[r, c] or Worksheet.Range["A1"].</summary>
    public sealed class RangeIndexer
    {
        private readonly Func<object, object, Range> get;
        internal RangeIndexer(Func<object, object, Range> get) { this.get = get; }
        public Range this[object A, object B = null] => get(A, B is Missing ? null : B);
    }

    public interface Range : IEnumerable
    {
        /// <summary>A cell or row/column of the range (dynamic, as Excel's default member); setting it sets the value.</summary>
        dynamic this[object RowIndex, object ColumnIndex = null] { get; set; }
        Application Application { get; }
        Worksheet Worksheet { get; }
        dynamic Parent { get; }
        int Row { get; }
        int Column { get; }
        int Count { get; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range EntireRow { get; }
        Range EntireColumn { get; }
        Areas Areas { get; }
        RangeIndexer Offset { get; }
        RangeIndexer Resize { get; }
        RangeIndexer Range { get; }
        Range MergeArea { get; }
        string Address { get; }
        string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null);
        dynamic Value { get; set; }
        dynamic get_Value(object RangeValueDataType = null);
        void set_Value(object RangeValueDataType = null, object value = null);
        dynamic Value2 { get; set; }
        dynamic Formula { get; set; }
        dynamic FormulaR1C1 { get; set; }
        dynamic FormulaLocal { get; set; }
        dynamic HasFormula { get; }
        dynamic Text { get; }
        dynamic NumberFormat { get; set; }
        dynamic NumberFormatLocal { get; set; }
        dynamic Style { get; set; }
        object HorizontalAlignment { get; set; }
        dynamic VerticalAlignment { get; set; }
        dynamic WrapText { get; set; }
        dynamic IndentLevel { get; set; }
        dynamic Locked { get; set; }
        dynamic FormulaHidden { get; set; }
        dynamic Hidden { get; set; }
        dynamic MergeCells { get; set; }
        dynamic ColumnWidth { get; set; }
        dynamic RowHeight { get; set; }
        dynamic Left { get; }
        dynamic Top { get; }
        dynamic Width { get; }
        dynamic Height { get; }
        dynamic Name { get; set; }
        Font Font { get; }
        Interior Interior { get; }
        Borders Borders { get; }
        Validation Validation { get; }
        Comment Comment { get; }
        Comment AddComment(object Text = null);
        void ClearComments();
        void Clear();
        void ClearContents();
        void ClearFormats();
        void Select();
        void Activate();
        void Merge(object Across = null);
        void UnMerge();
        void AutoFit();
        void Calculate();
        void Insert(object Shift = null, object CopyOrigin = null);
        void Delete(object Shift = null);
        void Cut(object Destination = null);
        void Copy(object Destination = null);
        void AutoFilter(object Field = null, object Criteria1 = null, XlAutoFilterOperator Operator = XlAutoFilterOperator.xlAnd, object Criteria2 = null, object VisibleDropDown = null);
        Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
            XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null);
        Range SpecialCells(XlCellType Type, object Value = null);
    }

    public sealed class RangeImpl : Range
    {
        internal readonly WorksheetImpl ws;
        internal readonly List<Rect> areas;
        /// <summary>0: cells, 1: the range's rows (Range.Rows), 2: its columns.</summary>
        private readonly int mode;

        internal RangeImpl(WorksheetImpl ws, Rect a) : this(ws, new List<Rect> { a }) { }
        internal RangeImpl(WorksheetImpl ws, List<Rect> areas, int mode = 0) { this.ws = ws; this.areas = areas; this.mode = mode; }
        private Rect A => areas[0];
        private bool single => areas.Count == 1 && A.Size == 1;
        public override string ToString() => ws.Name + "!" + Address;
        public override bool Equals(object o) => o is RangeImpl r && r.ws == ws && r.areas.SequenceEqual(areas);
        public override int GetHashCode() => ws.GetHashCode() ^ A.GetHashCode();

        internal IEnumerable<Tuple<int, int>> cellsInAreas() =>
            areas.SelectMany(a => Enumerable.Range(a.R1, a.Rows).SelectMany(r => Enumerable.Range(a.C1, a.Cols).Select(c => Tuple.Create(r, c))));

        private RangeImpl at(int r, int c) => new RangeImpl(ws, new Rect(r, c, r, c));

        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => item(RowIndex, ColumnIndex);
            set => item(RowIndex, ColumnIndex).Value = value;
        }

        private RangeImpl item(object RowIndex, object ColumnIndex)
        {
            if (ColumnIndex == null || ColumnIndex is Missing)
            {
                if (RowIndex is string s)
                    return (RangeImpl)Range[s];
                int i = Convert.ToInt32(RowIndex) - 1;
                if (mode == 1) return new RangeImpl(ws, new Rect(A.R1 + i, A.C1, A.R1 + i, A.C2));
                if (mode == 2) return new RangeImpl(ws, new Rect(A.R1, A.C1 + i, A.R2, A.C1 + i));
                return at(A.R1 + i / A.Cols, A.C1 + i % A.Cols);
            }
            int col = ColumnIndex is string letters ? RefParser.ColumnNumber(letters) : Convert.ToInt32(ColumnIndex);
            return at(A.R1 + Convert.ToInt32(RowIndex) - 1, A.C1 + col - 1);
        }

        public IEnumerator GetEnumerator()
        {
            if (mode == 1) return areas.SelectMany(a => Enumerable.Range(a.R1, a.Rows).Select(r => (Range)new RangeImpl(ws, new Rect(r, a.C1, r, a.C2)))).GetEnumerator();
            if (mode == 2) return areas.SelectMany(a => Enumerable.Range(a.C1, a.Cols).Select(c => (Range)new RangeImpl(ws, new Rect(a.R1, c, a.R2, c)))).GetEnumerator();
            return cellsInAreas().Select(p => (Range)at(p.Item1, p.Item2)).GetEnumerator();
        }

        public Application Application => ws.book.app;
        public Worksheet Worksheet => ws;
        public dynamic Parent => ws;
        public int Row => A.R1;
        public int Column => A.C1;
        /// <summary>
        /// Counts above int.MaxValue are clamped here. Excel instead raises an overflow error when
        /// Count is read on a range with more cells than its 32-bit result can hold, and offers
        /// CountLarge for such ranges.
        /// </summary>
        public int Count => mode == 1 ? A.Rows : mode == 2 ? A.Cols : (int)Math.Min(int.MaxValue, areas.Sum(a => a.Size));
        public Range Cells => new RangeImpl(ws, areas);
        public Range Rows => new RangeImpl(ws, areas, 1);
        public Range Columns => new RangeImpl(ws, areas, 2);
        public Range EntireRow => new RangeImpl(ws, areas.Select(a => new Rect(a.R1, 1, a.R2, WorksheetImpl.MaxCols)).ToList(), 1);
        public Range EntireColumn => new RangeImpl(ws, areas.Select(a => new Rect(1, a.C1, WorksheetImpl.MaxRows, a.C2)).ToList(), 2);
        public Areas Areas => new Areas(areas.Select(a => (Range)new RangeImpl(ws, a)).ToList());
        public RangeIndexer Offset => new RangeIndexer((r, c) => new RangeImpl(ws, areas.Select(a => new Rect(a.R1 + num(r), a.C1 + num(c), a.R2 + num(r), a.C2 + num(c))).ToList()));
        public RangeIndexer Resize => new RangeIndexer((r, c) => new RangeImpl(ws, new Rect(A.R1, A.C1, A.R1 + (r == null ? A.Rows : num(r)) - 1, A.C1 + (c == null ? A.Cols : num(c)) - 1)));
        public RangeIndexer Range => new RangeIndexer((a, b) =>
        {
            var r = (RangeImpl)ws.get_Range(a, b);
            return new RangeImpl(ws, r.areas.Select(x => new Rect(x.R1 + A.R1 - 1, x.C1 + A.C1 - 1, x.R2 + A.R1 - 1, x.C2 + A.C1 - 1)).ToList());
        });
        private static int num(object o) => o == null ? 0 : Convert.ToInt32(o);

        internal RangeImpl Intersect(RangeImpl o)
        {
            var list = new List<Rect>();
            foreach (Rect a in areas)
                foreach (Rect b in o.areas)
                    if (a.Overlaps(b))
                        list.Add(new Rect(Math.Max(a.R1, b.R1), Math.Max(a.C1, b.C1), Math.Min(a.R2, b.R2), Math.Min(a.C2, b.C2)));
            return list.Count == 0 ? null : new RangeImpl(ws, list);
        }

        // ---- addresses

        /// <summary>The address; a late-bound caller may read it with arguments too (Address[RowAbsolute, ColumnAbsolute, ReferenceStyle]).</summary>
        public AddressProperty Address => new AddressProperty(this);
        string Range.Address => get_Address();

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool ra = !(RowAbsolute is bool b1) || b1, ca = !(ColumnAbsolute is bool b2) || b2;
            var rel = RelativeTo as RangeImpl;
            string text = string.Join(",", areas.Select(a => ReferenceStyle == XlReferenceStyle.xlR1C1
                ? RefParser.R1C1(a, ra, ca, rel?.Row ?? 1, rel?.Column ?? 1) : RefParser.A1(a, ra, ca)));
            if (External is bool ext && ext)
                text = (RefParser.Quote(ws.book.Name + ws.Name).StartsWith("'") ? "'[" + ws.book.Name + "]" + ws.Name.Replace("'", "''") + "'" : "[" + ws.book.Name + "]" + ws.Name) + "!" + text;
            return text;
        }

        // ---- values and formulas

        internal static bool isEmpty(Cell c) => c == null || (c.Value == null && c.Formula == null);

        private object each(Func<int, int, object> f)
        {
            if (single)
                return f(A.R1, A.C1);
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { A.Rows, A.Cols }, new[] { 1, 1 });
            for (int r = 0; r < A.Rows; r++)
                for (int c = 0; c < A.Cols; c++)
                    arr[r + 1, c + 1] = f(A.R1 + r, A.C1 + c);
            return arr;
        }

        /// <summary>Writes a scalar into every cell, or an array (1- or 2-dimensional, any lower bounds) cell by cell.</summary>
        private void put(object v, Action<int, int, object> f)
        {
            ws.checkWritable(this);
            ws.book.Saved = false;
            if (v is Array arr && arr.Rank == 2)
            {
                int lr = arr.GetLowerBound(0), lc = arr.GetLowerBound(1);
                foreach (Rect a in areas)
                    for (int r = 0; r < a.Rows; r++)
                        for (int c = 0; c < a.Cols; c++)
                            f(a.R1 + r, a.C1 + c, r < arr.GetLength(0) && c < arr.GetLength(1) ? arr.GetValue(lr + r, lc + c) : Calc.Error(XlCVError.xlErrNA));
            }
            else if (v is Array one && one.Rank == 1)
            {
                int l = one.GetLowerBound(0);
                foreach (Rect a in areas)
                    for (int r = 0; r < a.Rows; r++)
                        for (int c = 0; c < a.Cols; c++)
                            f(a.R1 + r, a.C1 + c, c < one.Length ? one.GetValue(l + c) : Calc.Error(XlCVError.xlErrNA));
            }
            else
                foreach (var p in cellsInAreas())
                    f(p.Item1, p.Item2, v);
            ws.raiseChange(this);
        }

        private object value2(int r, int c)
        {
            object v = ws.peek(r, c)?.Value;
            return v is DateTime d ? d.ToOADate() : v;
        }

        /// <summary>Stores what Excel stores when a value is entered: numbers as double, numeric text as a number
        /// (unless the cell is formatted as text), "=..." as a formula, "" as empty.</summary>
        private void setValue(int r, int c, object v)
        {
            // Only invariant-culture numbers are turned from text into doubles here. Excel also
            // converts text that looks like a date, time, percentage or currency amount when it is
            // written through Value; this stub stores such text as a string.
            if (v is string s)
            {
                if (s.StartsWith("=") && s.Length > 1) { setFormula(r, c, s); return; }
                if (s.StartsWith("'")) v = s.Substring(1);
                else if (s.Length == 0) v = null;
                else if (!"@".Equals(ws.getFmt(r, c, "NumberFormat")) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) v = d;
            }
            else if (v is Missing || v is DBNull) v = null;
            else if (v != null && !(v is bool) && !(v is DateTime) && !(v is int i && Calc.IsError(i)) && v.GetType().IsPrimitive || v is decimal)
                v = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (v == null && ws.peek(r, c) == null)
                return;
            Cell x = ws.cell(r, c);
            x.Value = v;
            x.Formula = null;
        }

        private void setFormula(int r, int c, object f)
        {
            string s = f as string;
            if (s == null || !s.StartsWith("=") || s.Length == 1) { setValue(r, c, f); return; }
            Cell x = ws.cell(r, c);
            x.Formula = s;
            if (Calc.TryEvaluate(ws, r, c, s, out object v))
                x.Value = v;
        }

        private static string formulaText(Cell x)
        {
            if (x == null) return "";
            if (x.Formula != null) return x.Formula;
            object v = x.Value;
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is int e && Calc.IsError(e)) return Calc.ErrorText(e);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public dynamic Value { get => get_Value(); set => set_Value(null, value); }
        /// <summary>
        /// RangeValueDataType is ignored by both get_Value and set_Value in this stub. Excel
        /// accepts it to read or write the range as XML spreadsheet data.
        /// </summary>
        public dynamic get_Value(object RangeValueDataType = null) => each((r, c) => ws.peek(r, c)?.Value);
        public void set_Value(object RangeValueDataType = null, object value = null) => put(value, setValue);
        public dynamic Value2 { get => each(value2); set => put((object)value, setValue); }

        public dynamic Formula
        {
            get => each((r, c) => formulaText(ws.peek(r, c)));
            set
            {
                object v = value;
                if (v is string s && s.StartsWith("=") && !single)
                {
                    string r1c1 = RefParser.A1ToR1C1(s, A.R1, A.C1);
                    put(v, (r, c, x) => setFormula(r, c, RefParser.R1C1ToA1(r1c1, r, c)));
                }
                else
                    put(v, setFormula);
            }
        }

        public dynamic FormulaR1C1
        {
            get => each((r, c) => RefParser.A1ToR1C1(formulaText(ws.peek(r, c)), r, c));
            set => put((object)value, (r, c, x) => setFormula(r, c, x is string s ? RefParser.R1C1ToA1(s, r, c) : x));
        }

        /// <summary>
        /// This property simply forwards to Formula in this stub. Excel reads and writes
        /// FormulaLocal in the user's language, with localized function names and list separators.
        /// </summary>
        public dynamic FormulaLocal { get => Formula; set => Formula = value; }
        public dynamic HasFormula => same(p => ws.peek(p.Item1, p.Item2)?.Formula != null);

        public dynamic Text => same(p => text(p.Item1, p.Item2));

        /// <summary>The cell's value as Excel shows it, after its number format.</summary>
        internal string text(int r, int c)
        {
            object v = ws.peek(r, c)?.Value;
            if (v == null) return "";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is int e && Calc.IsError(e)) return Calc.ErrorText(e);
            if (v is DateTime dt) v = dt.ToOADate();
            if (!(v is double d)) return v.ToString();
            // Number formats are rendered with .NET format strings, which only partly match
            // Excel's format codes. The column width is never checked either, so a number too wide
            // for its column never shows as #### the way Excel displays it.
            string f = ws.getFmt(r, c, "NumberFormat") as string ?? "General";
            if (f == "General" || f == "@") return d.ToString("0.#########", CultureInfo.CurrentCulture);
            f = Regex.Replace(f, @"\[[^\]]*\]|_.|\*.", "");
            try
            {
                if (Regex.IsMatch(f, "[dy]", RegexOptions.IgnoreCase))
                    return DateTime.FromOADate(d).ToString(Regex.Replace(f, "m", "M"), CultureInfo.CurrentCulture);
                return d.ToString(f, CultureInfo.CurrentCulture);
            }
            catch (FormatException) { return d.ToString(CultureInfo.CurrentCulture); }
        }

        /// <summary>The common value of the cells, or DBNull when they differ (as Excel gives for mixed ranges).</summary>
        private object same(Func<Tuple<int, int>, object> f)
        {
            object first = null;
            bool any = false;
            // Ranges of more than 100000 cells are judged by their first cell alone here, so a
            // large mixed range reports that cell's value. Excel checks every cell and gives Null
            // when they differ.
            foreach (var p in areas.Sum(a => a.Size) > 100000 ? cellsInAreas().Take(1) : cellsInAreas())
            {
                object v = f(p);
                if (!any) { first = v; any = true; }
                else if (!Equals(first, v)) return DBNull.Value;
            }
            return first;
        }

        // ---- formats

        internal object fmt(string k) => same(p => ws.getFmt(p.Item1, p.Item2, k));
        internal void fmt(string k, object v) { foreach (Rect a in areas) ws.setFmt(a, k, Fmt.Norm(v)); }

        public dynamic NumberFormat { get => fmt("NumberFormat"); set => fmt("NumberFormat", (object)value); }
        /// <summary>
        /// This property is the same as NumberFormat in this stub. Excel translates
        /// NumberFormatLocal into the user's locale, including its decimal and thousands symbols.
        /// </summary>
        public dynamic NumberFormatLocal { get => fmt("NumberFormat"); set => fmt("NumberFormat", (object)value); }
        public object HorizontalAlignment { get => fmt("HorizontalAlignment"); set => fmt("HorizontalAlignment", value); }
        public dynamic VerticalAlignment { get => fmt("VerticalAlignment"); set => fmt("VerticalAlignment", (object)value); }
        public dynamic WrapText { get => fmt("WrapText"); set => fmt("WrapText", (object)value); }
        public dynamic IndentLevel { get => fmt("IndentLevel"); set => fmt("IndentLevel", Convert.ToInt32(value)); }
        public dynamic Locked { get => fmt("Locked"); set => fmt("Locked", (object)value); }
        public dynamic FormulaHidden { get => fmt("FormulaHidden"); set => fmt("FormulaHidden", (object)value); }

        /// <summary>Gets the cells' Style object; takes a Style or a style's name.</summary>
        public dynamic Style
        {
            get
            {
                object name = fmt("Style");
                return name is string s ? ws.book.styles.find(s) : null;
            }
            set
            {
                object v = value;
                string name = v is Style st ? st.Name : (string)v;
                if (ws.book.styles.find(name) == null)
                    throw new System.Runtime.InteropServices.COMException("No style " + name);
                fmt("Style", name);
            }
        }

        public Font Font => new Font(k => fmt(k), (k, v) => fmt(k, v));
        public Interior Interior => new Interior(k => fmt(k), (k, v) => fmt(k, v));
        public Borders Borders => new Borders(edgeGet, edgeSet);

        /// <summary>Borders are stored per cell edge; an inside border is the bottom/right edge of the inner cells.</summary>
        private IEnumerable<Rect> edges(int index, out int stored)
        {
            stored = index;
            switch ((XlBordersIndex)index)
            {
                case XlBordersIndex.xlEdgeTop: return areas.Select(a => new Rect(a.R1, a.C1, a.R1, a.C2));
                case XlBordersIndex.xlEdgeBottom: return areas.Select(a => new Rect(a.R2, a.C1, a.R2, a.C2));
                case XlBordersIndex.xlEdgeLeft: return areas.Select(a => new Rect(a.R1, a.C1, a.R2, a.C1));
                case XlBordersIndex.xlEdgeRight: return areas.Select(a => new Rect(a.R1, a.C2, a.R2, a.C2));
                case XlBordersIndex.xlInsideHorizontal: stored = (int)XlBordersIndex.xlEdgeBottom; return areas.Where(a => a.Rows > 1).Select(a => new Rect(a.R1, a.C1, a.R2 - 1, a.C2));
                case XlBordersIndex.xlInsideVertical: stored = (int)XlBordersIndex.xlEdgeRight; return areas.Where(a => a.Cols > 1).Select(a => new Rect(a.R1, a.C1, a.R2, a.C2 - 1));
            }
            return areas;
        }

        private object edgeGet(int index, string k)
        {
            var rects = edges(index, out int stored).ToList();
            return rects.Count == 0 ? null : new RangeImpl(ws, rects).fmt("Border" + stored + "." + k);
        }

        private void edgeSet(int index, string k, object v)
        {
            foreach (Rect a in edges(index, out int stored))
                ws.setFmt(a, "Border" + stored + "." + k, v);
        }

        // ---- rows, columns, sizes

        public dynamic ColumnWidth
        {
            get => sameOf(Enumerable.Range(A.C1, A.Cols).Select(c => (object)ws.colWidth(c)));
            // Widths are stored as given with no range check. Excel rejects column widths above
            // 255 and row heights above 409 points.
            set { foreach (Rect a in areas) for (int c = a.C1; c <= a.C2; c++) ws.colWidths[c] = Convert.ToDouble(value); }
        }

        public dynamic RowHeight
        {
            get => sameOf(Enumerable.Range(A.R1, A.Rows).Select(r => (object)ws.rowHeight(r)));
            set { foreach (Rect a in areas) for (int r = a.R1; r <= a.R2; r++) ws.rowHeights[r] = Convert.ToDouble(value); }
        }

        private static object sameOf(IEnumerable<object> values)
        {
            var l = values.Take(100000).Distinct().ToList();
            return l.Count == 1 ? l[0] : DBNull.Value;
        }

        /// <summary>Hidden applies to entire rows or columns (Excel refuses it on other ranges).</summary>
        public dynamic Hidden
        {
            get => A.EntireCols ? (object)ws.hiddenCols.Contains(A.C1) : ws.hiddenRows.Contains(A.R1);
            set
            {
                bool h = (bool)value;
                foreach (Rect a in areas)
                {
                    if (!a.EntireRows && !a.EntireCols)
                        throw new System.Runtime.InteropServices.COMException("Unable to set the Hidden property of the Range class");
                    if (a.EntireCols && !a.EntireRows)
                        for (int c = a.C1; c <= a.C2; c++) { if (h) ws.hiddenCols.Add(c); else ws.hiddenCols.Remove(c); }
                    else
                        for (int r = a.R1; r <= a.R2; r++) { if (h) ws.hiddenRows.Add(r); else ws.hiddenRows.Remove(r); }
                }
            }
        }

        public dynamic Left => ws.left(A.C1);
        public dynamic Top => ws.top(A.R1);
        /// <summary>
        /// Width sums at most 1000 columns and Height at most 100000 rows in this stub. Excel
        /// measures the whole range.
        /// </summary>
        public dynamic Width => Enumerable.Range(A.C1, Math.Min(A.Cols, 1000)).Sum(c => ws.colPoints(c));
        public dynamic Height => Enumerable.Range(A.R1, Math.Min(A.Rows, 100000)).Sum(r => ws.rowHeight(r));

        /// <summary>Sets columns to their widest text and rows to their number of lines.</summary>
        public void AutoFit()
        {
            // Sizes come from character and line counts rather than font metrics, so they only
            // approximate what Excel's AutoFit produces.
            foreach (Rect a in areas)
            {
                var content = ws.cellsIn(a).Select(kv => new { r = WorksheetImpl.row(kv.Key), c = WorksheetImpl.col(kv.Key) }).ToList();
                if (mode == 1 || a.EntireRows)
                    foreach (var g in content.GroupBy(x => x.r))
                        ws.rowHeights[g.Key] = WorksheetImpl.DefaultRowHeight * g.Max(x => text(x.r, x.c).Split('\n').Length);
                else
                    foreach (var g in content.GroupBy(x => x.c))
                        ws.colWidths[g.Key] = Math.Max(1, g.Max(x => text(x.r, x.c).Split('\n').Max(l => l.Length)) + 1);
            }
        }

        // ---- merges

        public dynamic MergeCells
        {
            get => same(p => ws.merges.Any(m => m.Contains(p.Item1, p.Item2)));
            set { if ((bool)value) Merge(); else UnMerge(); }
        }

        public void Merge(object Across = null)
        {
            var rects = Across is bool across && across ? areas.SelectMany(a => Enumerable.Range(a.R1, a.Rows).Select(r => new Rect(r, a.C1, r, a.C2))).ToList() : areas;
            foreach (Rect a in rects)
            {
                ws.merges.RemoveAll(m => m.Overlaps(a));
                foreach (var kv in ws.cellsIn(a).Where(kv => kv.Key != WorksheetImpl.key(a.R1, a.C1)))
                {
                    kv.Value.Value = null;
                    kv.Value.Formula = null;
                }
                if (a.Size > 1)
                    ws.merges.Add(a);
            }
        }

        public void UnMerge() { foreach (Rect a in areas) ws.merges.RemoveAll(m => m.Overlaps(a)); }

        public Range MergeArea
        {
            get
            {
                foreach (Rect m in ws.merges)
                    if (m.Contains(A.R1, A.C1)) return new RangeImpl(ws, m);
                return at(A.R1, A.C1);
            }
        }

        // ---- names, comments, validation

        public dynamic Name
        {
            get => ws.book.names.list.FirstOrDefault(n => Equals(n.RefersToRange, this));
            set => ws.book.names.Add((string)value, this);
        }

        public Comment Comment => ws.peek(A.R1, A.C1)?.Comment;

        public Comment AddComment(object Text = null)
        {
            if (Comment != null)
                throw new System.Runtime.InteropServices.COMException("The cell already has a comment");
            var c = new CommentImpl(ws, A.R1, A.C1);
            ws.cell(A.R1, A.C1).Comment = c;
            if (Text is string s) c.Text(s);
            return c;
        }

        public void ClearComments() { foreach (Rect a in areas) foreach (var kv in ws.cellsIn(a)) kv.Value.Comment = null; }

        public Validation Validation => new Validation(this);

        // ---- clearing

        public void Clear()
        {
            clear();
            ws.raiseChange(this);
        }

        private void clear()
        {
            ws.checkWritable(this);
            UnMerge();
            foreach (Rect a in areas)
            {
                foreach (var kv in ws.cellsIn(a)) ws.cells.Remove(kv.Key);
                ws.bands.RemoveAll(b => a.Contains(b.Key.R1, b.Key.C1) && a.Contains(b.Key.R2, b.Key.C2));
            }
        }

        public void ClearContents()
        {
            ws.checkWritable(this);
            foreach (Rect a in areas)
                foreach (var kv in ws.cellsIn(a)) { kv.Value.Value = null; kv.Value.Formula = null; }
            ws.raiseChange(this);
        }

        public void ClearFormats()
        {
            // Unlike Clear and ClearContents, this skips the sheet-protection check. Formats are
            // therefore cleared on a protected sheet, where Excel would raise an error.
            foreach (Rect a in areas)
            {
                foreach (var kv in ws.cellsIn(a)) kv.Value.Fmt = null;
                ws.bands.RemoveAll(b => a.Contains(b.Key.R1, b.Key.C1) && a.Contains(b.Key.R2, b.Key.C2));
            }
        }

        // ---- selection

        /// <summary>Selects the range on its sheet; raises SheetSelectionChange when the sheet is the active one.</summary>
        public void Select()
        {
            // Selecting a range on a sheet that is not active succeeds here. Excel raises an error
            // when Select is called on a range of an inactive sheet.
            ws.selectedShape = null;
            ws.selection = this;
            ws.activeCell = at(A.R1, A.C1);
            if (ws.book.activeSheet == ws && ws.book.app.books.active == ws.book)
                ws.book.raiseSheet("SheetSelectionChange", ws, this);
        }

        public void Activate()
        {
            if (single && ws.selection != null && ws.selection.Intersect(this) != null)
            {
                ws.activeCell = this;
                return;
            }
            Select();
        }

        public void Calculate()
        {
            ws.calculate((w, r, c) => areas.Any(a => a.Contains(r, c)));
        }

        // ---- moving cells

        public void Insert(object Shift = null, object CopyOrigin = null)
        {
            bool right = Shift is XlInsertShiftDirection d ? d == XlInsertShiftDirection.xlShiftToRight : (Shift == null || Shift is Missing) && A.EntireCols && !A.EntireRows;
            if (right)
                ws.shift(new Rect(A.R1, A.C1, A.R2, WorksheetImpl.MaxCols), 0, A.Cols);
            else
                ws.shift(new Rect(A.R1, A.C1, WorksheetImpl.MaxRows, A.C2), A.Rows, 0);
            ws.raiseChange(this);
        }

        public void Delete(object Shift = null)
        {
            bool left = Shift is XlDeleteShiftDirection d ? d == XlDeleteShiftDirection.xlShiftToLeft : (Shift == null || Shift is Missing) && A.EntireCols && !A.EntireRows;
            clear();
            if (left)
                ws.shift(new Rect(A.R1, A.C2 + 1, A.R2, WorksheetImpl.MaxCols), 0, -A.Cols);
            else
                ws.shift(new Rect(A.R2 + 1, A.C1, WorksheetImpl.MaxRows, A.C2), -A.Rows, 0);
            ws.raiseChange(this);
        }

        public void Cut(object Destination = null)
        {
            if (Destination is RangeImpl d) copyTo(d, true);
            else ws.book.app.clipboard = Tuple.Create(this, true);
        }

        public void Copy(object Destination = null)
        {
            if (Destination is RangeImpl d) copyTo(d, false);
            else ws.book.app.clipboard = Tuple.Create(this, false);
        }

        /// <summary>Copies (or moves) the cells of the first area to the destination's top-left.</summary>
        internal void copyTo(RangeImpl dest, bool cut)
        {
            var moved = ws.cellsIn(A).Select(kv => new { r = WorksheetImpl.row(kv.Key) - A.R1, c = WorksheetImpl.col(kv.Key) - A.C1, cell = kv.Value.Copy() }).ToList();
            if (cut)
                clear();
            foreach (var m in moved)
            {
                int r = dest.Row + m.r, c = dest.Column + m.c;
                // a copy shifts the references, a cut keeps them on the cells they pointed at (qualified on another sheet)
                if (m.cell.Formula != null && !cut)
                    m.cell.Formula = RefParser.R1C1ToA1(RefParser.A1ToR1C1(m.cell.Formula, A.R1 + m.r, A.C1 + m.c), r, c);
                else if (m.cell.Formula != null && dest.ws != ws)
                    m.cell.Formula = RefParser.Qualify(m.cell.Formula, ws.Name);
                dest.ws.cells[WorksheetImpl.key(r, c)] = m.cell;
            }
            dest.ws.raiseChange(dest);
        }

        /// <summary>
        /// Only exact, case-insensitive text matches on a single column are supported. Operator,
        /// Criteria2 and VisibleDropDown are ignored, and wildcards or comparisons such as &gt;5
        /// are compared as plain text. Rows hidden by earlier calls stay hidden. A call without a
        /// field always turns filtering on, whereas Excel toggles the filter arrows.
        /// </summary>
        public void AutoFilter(object Field = null, object Criteria1 = null, XlAutoFilterOperator Operator = XlAutoFilterOperator.xlAnd, object Criteria2 = null, object VisibleDropDown = null)
        {
            ws.AutoFilterMode = true;
            if (Field == null || Field is Missing || Criteria1 == null || Criteria1 is Missing)
                return;
            int col = A.C1 + Convert.ToInt32(Field) - 1;
            string crit = Criteria1.ToString().TrimStart('=');
            for (int r = A.R1 + 1; r <= A.R2; r++)
                if (!text(r, col).Equals(crit, StringComparison.OrdinalIgnoreCase)) ws.hiddenRows.Add(r);
        }

        // ---- searching

        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
            XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            // Each call here starts from fixed defaults: formulas, partial match and
            // case-insensitive. Excel instead keeps LookIn, LookAt, SearchOrder and MatchCase from
            // the previous search when they are omitted. MatchByte and SearchFormat are ignored,
            // and ~ does not escape * or ? as it does in Excel.
            bool whole = LookAt is int la && la == 1 || LookAt is Enum e && Convert.ToInt32(e) == 1;
            bool values = LookIn != null && !(LookIn is Missing) && Convert.ToInt32(LookIn) == -4163;
            bool caseSensitive = MatchCase is bool mc && mc;
            bool byCols = SearchOrder is XlSearchOrder so && so == XlSearchOrder.xlByColumns;
            string pattern = Regex.Escape(What.ToString()).Replace(@"\*", ".*").Replace(@"\?", ".");
            var re = new Regex(whole ? "^" + pattern + "$" : pattern, (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Singleline);
            Func<int, int, long> order = (r, c) => byCols ? ((long)c << 21) | (uint)r : ((long)r << 16) | (uint)c;
            var found = areas.SelectMany(a => ws.cellsIn(a)).Where(kv => !isEmpty(kv.Value))
                .Select(kv => new { r = WorksheetImpl.row(kv.Key), c = WorksheetImpl.col(kv.Key) })
                .Where(p => re.IsMatch(values ? text(p.r, p.c) : formulaText(ws.peek(p.r, p.c))))
                .OrderBy(p => order(p.r, p.c)).ToList();
            if (found.Count == 0)
                return null;
            var after = After as RangeImpl ?? at(A.R1, A.C1);
            long start = order(after.Row, after.Column);
            var hit = SearchDirection == XlSearchDirection.xlPrevious
                ? found.LastOrDefault(p => order(p.r, p.c) < start) ?? found.Last()
                : found.FirstOrDefault(p => order(p.r, p.c) > start) ?? found.First();
            return at(hit.r, hit.c);
        }

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            // The search covers only this range's own cells, even when the range is a single cell.
            // In that case Excel searches the whole used range. Cell types other than formulas,
            // constants, blanks and visible cells all return the used range's last cell here,
            // rather than the matching cells Excel finds.
            int which = Value is XlSpecialCellsValue sv ? (int)sv : Value is int iv ? iv : 1 | 2 | 4 | 16;
            Func<Cell, bool> ok;
            IEnumerable<Tuple<int, int>> cand;
            switch (Type)
            {
                case XlCellType.xlCellTypeFormulas:
                case XlCellType.xlCellTypeConstants:
                    bool formulas = Type == XlCellType.xlCellTypeFormulas;
                    ok = x => x != null && (formulas ? x.Formula != null : x.Formula == null && x.Value != null) && (kind(x.Value) & which) != 0;
                    cand = areas.SelectMany(a => ws.cellsIn(a)).Select(kv => Tuple.Create(WorksheetImpl.row(kv.Key), WorksheetImpl.col(kv.Key)));
                    break;
                case XlCellType.xlCellTypeBlanks:
                    ok = isEmpty;
                    var used = ((RangeImpl)ws.UsedRange).A;
                    cand = new RangeImpl(ws, areas.Where(a => a.Overlaps(used)).Select(a => new Rect(Math.Max(a.R1, used.R1), Math.Max(a.C1, used.C1), Math.Min(a.R2, used.R2), Math.Min(a.C2, used.C2))).ToList()).cellsInAreas();
                    break;
                case XlCellType.xlCellTypeVisible:
                    ok = x => true;
                    cand = cellsInAreas().Where(p => !ws.hiddenRows.Contains(p.Item1) && !ws.hiddenCols.Contains(p.Item2));
                    break;
                default:
                    var u = ((RangeImpl)ws.UsedRange).A;
                    return at(u.R2, u.C2);
            }
            var cells = cand.Where(p => ok(ws.peek(p.Item1, p.Item2))).OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToList();
            if (cells.Count == 0)
                throw new System.Runtime.InteropServices.COMException("No cells were found.");
            // row runs, then runs of equal column span in consecutive rows joined into rectangles
            var runs = new List<Rect>();
            foreach (var p in cells)
            {
                int i = runs.Count - 1;
                if (i >= 0 && runs[i].R1 == p.Item1 && runs[i].C2 == p.Item2 - 1) runs[i] = new Rect(p.Item1, runs[i].C1, p.Item1, p.Item2);
                else runs.Add(new Rect(p.Item1, p.Item2, p.Item1, p.Item2));
            }
            var rects = new List<Rect>();
            foreach (Rect r in runs)
            {
                int j = rects.FindIndex(x => x.C1 == r.C1 && x.C2 == r.C2 && x.R2 == r.R1 - 1);
                if (j >= 0) rects[j] = new Rect(rects[j].R1, r.C1, r.R2, r.C2);
                else rects.Add(r);
            }
            return new RangeImpl(ws, rects);
        }

        private static int kind(object v) => v is double ? 1 : v is string ? 2 : v is bool ? 4 : Calc.IsError(v) ? 16 : v is DateTime ? 1 : 0;
    }

    public class Areas : IEnumerable
    {
        private readonly List<Range> list;
        internal Areas(List<Range> list) { this.list = list; }
        public int Count => list.Count;
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[int Index] => list[Index - 1];
        public Range get_Item(int Index) => list[Index - 1];
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    /// <summary>Format defaults and the base of the property-bag format objects.</summary>
    public class Fmt
    {
        private readonly Func<string, object> get;
        private readonly Action<string, object> set;
        private readonly string prefix;
        internal Fmt(string prefix, Func<string, object> get, Action<string, object> set) { this.prefix = prefix; this.get = get; this.set = set; }
        protected object this[string k] { get => get(prefix + k); set => set(prefix + k, value); }

        internal static object Default(string k)
        {
            if (k.StartsWith("Border")) k = k.Substring(k.IndexOf('.') + 1);
            switch (k)
            {
                case "NumberFormat": return "General";
                case "HorizontalAlignment": return (int)XlHAlign.xlHAlignGeneral;
                case "VerticalAlignment": return (int)XlVAlign.xlVAlignBottom;
                case "WrapText": case "FormulaHidden": return false;
                case "Locked": return true;
                case "IndentLevel": return 0;
                case "Font.Name": return "Calibri";
                case "Font.Size": return 11.0;
                case "Font.Bold": case "Font.Italic": case "Font.Strikethrough": case "Font.Superscript": case "Font.Subscript": return false;
                case "Font.Underline": return (int)XlUnderlineStyle.xlUnderlineStyleNone;
                case "Font.ColorIndex": case "PatternColorIndex": case "ColorIndex": return -4105;
                case "Font.Color": return 0.0;
                case "Interior.ColorIndex": return -4142;
                case "Interior.Pattern": return (int)XlPattern.xlPatternNone;
                case "Interior.PatternColorIndex": return -4105;
                case "Interior.Color": return 16777215.0;
                case "LineStyle": return (int)XlLineStyle.xlLineStyleNone;
                case "Weight": return (int)XlBorderWeight.xlThin;
                case "Color": return 0.0;
            }
            return null;
        }

        /// <summary>Enum values are stored as their numbers, as Excel gives them back.</summary>
        internal static object Norm(object v) => v is Enum ? Convert.ToInt32(v) : v is float f ? (double)f : v;
    }

    public class Font : Fmt
    {
        internal Font(Func<string, object> get, Action<string, object> set) : base("Font.", get, set) { }
        public dynamic Name { get => this["Name"]; set => this["Name"] = (object)value; }
        public dynamic Size { get => this["Size"]; set => this["Size"] = Convert.ToDouble(value); }
        public dynamic Bold { get => this["Bold"]; set => this["Bold"] = (object)value; }
        public dynamic Italic { get => this["Italic"]; set => this["Italic"] = (object)value; }
        public dynamic Underline { get => this["Underline"]; set => this["Underline"] = Convert.ToInt32(value); }
        public dynamic Strikethrough { get => this["Strikethrough"]; set => this["Strikethrough"] = (object)value; }
        public dynamic Superscript { get => this["Superscript"]; set => this["Superscript"] = (object)value; }
        public dynamic Subscript { get => this["Subscript"]; set => this["Subscript"] = (object)value; }
        public dynamic ColorIndex { get => this["ColorIndex"]; set => this["ColorIndex"] = Convert.ToInt32(value); }
        public dynamic Color { get => this["Color"]; set => this["Color"] = Convert.ToDouble(value); }
    }

    public class Interior : Fmt
    {
        internal Interior(Func<string, object> get, Action<string, object> set) : base("Interior.", get, set) { }
        public dynamic ColorIndex { get => this["ColorIndex"]; set => this["ColorIndex"] = Convert.ToInt32(value); }
        public dynamic Color { get => this["Color"]; set => this["Color"] = Convert.ToDouble(value); }
        public dynamic Pattern { get => this["Pattern"]; set => this["Pattern"] = Convert.ToInt32(value); }
        public dynamic PatternColorIndex { get => this["PatternColorIndex"]; set => this["PatternColorIndex"] = Convert.ToInt32(value); }
    }

    public class Border : Fmt
    {
        internal Border(Func<string, object> get, Action<string, object> set) : base("", get, set) { }
        public dynamic LineStyle { get => this["LineStyle"]; set => this["LineStyle"] = Convert.ToInt32(value); }
        public dynamic Weight { get => this["Weight"]; set => this["Weight"] = Convert.ToInt32(value); }
        public dynamic ColorIndex { get => this["ColorIndex"]; set => this["ColorIndex"] = Convert.ToInt32(value); }
        public dynamic Color { get => this["Color"]; set => this["Color"] = Convert.ToDouble(value); }
    }

    public class Borders : IEnumerable
    {
        private static readonly int[] all = { 7, 8, 9, 10, 5, 6 };
        private readonly Func<int, string, object> get;
        private readonly Action<int, string, object> set;
        internal Borders(Func<int, string, object> get, Action<int, string, object> set) { this.get = get; this.set = set; }
        public Border this[XlBordersIndex Index] => new Border(k => get((int)Index, k), (k, v) => set((int)Index, k, v));
        public int Count => all.Length;
        public IEnumerator GetEnumerator() => all.Select(i => this[(XlBordersIndex)i]).GetEnumerator();
        public dynamic LineStyle { get => this[XlBordersIndex.xlEdgeTop].LineStyle; set { foreach (Border b in this) b.LineStyle = value; } }
        public dynamic Weight { get => this[XlBordersIndex.xlEdgeTop].Weight; set { foreach (Border b in this) b.Weight = value; } }
        public dynamic ColorIndex { get => this[XlBordersIndex.xlEdgeTop].ColorIndex; set { foreach (Border b in this) b.ColorIndex = value; } }
    }

    public interface Style
    {
        string Name { get; }
        string NameLocal { get; }
        bool BuiltIn { get; }
        Font Font { get; }
        Interior Interior { get; }
        Borders Borders { get; }
        dynamic NumberFormat { get; set; }
        object HorizontalAlignment { get; set; }
        dynamic VerticalAlignment { get; set; }
        dynamic WrapText { get; set; }
        dynamic IndentLevel { get; set; }
        dynamic Locked { get; set; }
        dynamic FormulaHidden { get; set; }
        bool IncludeNumber { get; set; }
        bool IncludeFont { get; set; }
        bool IncludeAlignment { get; set; }
        bool IncludeBorder { get; set; }
        bool IncludePatterns { get; set; }
        bool IncludeProtection { get; set; }
        void Delete();
    }

    public sealed class StyleImpl : Style
    {
        private readonly StylesImpl owner;
        internal readonly Dictionary<string, object> fmt = new Dictionary<string, object>();
        internal StyleImpl(StylesImpl owner, string name, bool builtIn) { this.owner = owner; Name = name; BuiltIn = builtIn; }
        public string Name { get; }
        public string NameLocal => Name;
        public bool BuiltIn { get; }
        public override string ToString() => Name;
        private object get(string k) => fmt.TryGetValue(k, out object v) ? v : Fmt.Default(k);
        private void set(string k, object v) => fmt[k] = Fmt.Norm(v);
        public Font Font => new Font(get, set);
        public Interior Interior => new Interior(get, set);
        public Borders Borders => new Borders((i, k) => get("Border" + i + "." + k), (i, k, v) => set("Border" + i + "." + k, v));
        public dynamic NumberFormat { get => get("NumberFormat"); set => set("NumberFormat", (object)value); }
        public dynamic HorizontalAlignment { get => get("HorizontalAlignment"); set => set("HorizontalAlignment", (object)value); }
        public dynamic VerticalAlignment { get => get("VerticalAlignment"); set => set("VerticalAlignment", (object)value); }
        public dynamic WrapText { get => get("WrapText"); set => set("WrapText", (object)value); }
        public dynamic IndentLevel { get => get("IndentLevel"); set => set("IndentLevel", (object)value); }
        public dynamic Locked { get => get("Locked"); set => set("Locked", (object)value); }
        public dynamic FormulaHidden { get => get("FormulaHidden"); set => set("FormulaHidden", (object)value); }
        public bool IncludeNumber { get; set; } = true;
        public bool IncludeFont { get; set; } = true;
        public bool IncludeAlignment { get; set; } = true;
        public bool IncludeBorder { get; set; } = true;
        public bool IncludePatterns { get; set; } = true;
        public bool IncludeProtection { get; set; } = true;
        public void Delete() { if (!BuiltIn) owner.list.Remove(this); }
        internal void copyFrom(StyleImpl s) { foreach (var kv in s.fmt) fmt[kv.Key] = kv.Value; }
    }

    public interface Styles : IEnumerable
    {
        int Count { get; }
        Style this[object Index] { get; }
        Style Add(string Name, object BasedOn = null);
        void Merge(object Workbook);
    }

    public sealed class StylesImpl : Styles
    {
        internal readonly List<StyleImpl> list = new List<StyleImpl>();
        internal StylesImpl(WorkbookImpl book)
        {
            // Only these six built-in styles exist in this stub. Excel also provides many others,
            // such as Good, Bad, Neutral and the Heading styles.
            foreach (string n in new[] { "Normal", "Comma", "Comma [0]", "Currency", "Currency [0]", "Percent" })
                list.Add(new StyleImpl(this, n, true));
        }
        internal StyleImpl find(string name) => name == null ? null : list.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
        public Style this[object Index] => Index is string s ? (Style)find(s) ?? throw new ArgumentException("No style " + s) : list[Convert.ToInt32(Index) - 1];

        /// <summary>Adds a style with the formats of BasedOn (a Range or a style), or those of Normal.</summary>
        public Style Add(string Name, object BasedOn = null)
        {
            if (find(Name) != null)
                throw new System.Runtime.InteropServices.COMException("A style named " + Name + " already exists");
            var s = new StyleImpl(this, Name, false);
            StyleImpl basis = BasedOn is RangeImpl r ? (StyleImpl)r.Style : BasedOn as StyleImpl ?? find("Normal");
            if (basis != null) s.copyFrom(basis);
            list.Add(s);
            return s;
        }

        /// <summary>Copies the styles of another workbook into this one (same names are replaced).</summary>
        public void Merge(object Workbook)
        {
            foreach (StyleImpl s in ((WorkbookImpl)Workbook).styles.list)
                (find(s.Name) ?? (StyleImpl)Add(s.Name)).copyFrom(s);
        }
    }

    /// <summary>Range.Address as late binding sees it: the address text, or, with arguments, get_Address(arguments).</summary>
    public sealed class AddressProperty
    {
        private readonly RangeImpl range;
        internal AddressProperty(RangeImpl range) { this.range = range; }
        public string this[object RowAbsolute, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null]
            => range.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);
        public static implicit operator string(AddressProperty a) => a.ToString();
        public override string ToString() => range.get_Address();
    }

    public interface Name
    {
        string Name { get; set; }
        string NameLocal { get; }
        string RefersTo { get; set; }
        Range RefersToRange { get; }
        bool Visible { get; set; }
        dynamic Value { get; set; }
        void Delete();
    }

    public sealed class NameImpl : Name
    {
        private readonly NamesImpl owner;
        internal NameImpl(NamesImpl owner) { this.owner = owner; }
        public string Name { get; set; }
        public string NameLocal => Name;
        public string RefersTo { get; set; }
        public bool Visible { get; set; } = true;
        public dynamic Value { get => RefersTo; set => RefersTo = (string)value; }
        public override string ToString() => Name;

        public Range RefersToRange
        {
            get
            {
                string r = RefersTo.TrimStart('=');
                if (!RefParser.TryParse(r, out string sheet, out Rect rect))
                    throw new System.Runtime.InteropServices.COMException("The name does not refer to a range");
                WorksheetImpl ws = sheet == null ? owner.book.activeSheet : owner.book.sheets.find(sheet);
                return new RangeImpl(ws ?? throw new System.Runtime.InteropServices.COMException("#REF!"), rect);
            }
        }

        public void Delete() => owner.list.Remove(this);
    }

    public interface Names : IEnumerable
    {
        int Count { get; }
        Name Item(object Index = null, object IndexLocal = null, object RefersTo = null);
        Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null,
            object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null);
    }

    public sealed class NamesImpl : Names
    {
        internal readonly WorkbookImpl book;
        internal readonly List<NameImpl> list = new List<NameImpl>();
        internal NamesImpl(WorkbookImpl book) { this.book = book; }
        internal NameImpl find(string n) => list.FirstOrDefault(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase));
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            object key = Index is Missing || Index == null ? IndexLocal : Index;
            if (key is string s) return find(s) ?? throw new ArgumentException("No name " + s);
            if (RefersTo is string r) return list.FirstOrDefault(x => x.RefersTo == r) ?? throw new ArgumentException("No name refers to " + r);
            return list[Convert.ToInt32(key) - 1];
        }

        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null,
            object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            string name = Name as string ?? NameLocal as string;
            string refersTo = RefersTo is RangeImpl rr ? "=" + RefParser.Quote(rr.ws.Name) + "!" + rr.Address
                : RefersTo as string ?? RefersToLocal as string;
            if (refersTo == null && RefersToR1C1 is string r1c1)
                refersTo = RefParser.R1C1ToA1(r1c1, 1, 1);
            if (refersTo != null && !refersTo.StartsWith("=")) refersTo = "=" + refersTo;
            NameImpl n = find(name);
            if (n == null) list.Add(n = new NameImpl(this) { Name = name });
            n.RefersTo = refersTo;
            n.Visible = !(Visible is bool v) || v;
            return n;
        }
    }

    public interface Comment
    {
        string Text(object Text = null, object Start = null, object Overwrite = null);
        bool Visible { get; set; }
        string Author { get; }
        void Delete();
    }

    public sealed class CommentImpl : Comment
    {
        private readonly WorksheetImpl ws;
        private readonly int row, col;
        private string text = "";
        internal CommentImpl(WorksheetImpl ws, int row, int col) { this.ws = ws; this.row = row; this.col = col; }
        public bool Visible { get; set; }
        /// <summary>
        /// The author is taken from the operating-system user name here. Excel takes a comment's
        /// author from Application.UserName.
        /// </summary>
        public string Author => Environment.UserName;

        /// <summary>Sets the text (replacing from Start, or inserting there when Overwrite is false) and returns it.</summary>
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            if (Text is string s)
            {
                int start = Start == null || Start is Missing ? 1 : Convert.ToInt32(Start);
                bool overwrite = !(Overwrite is bool o) || o;
                string head = text.Substring(0, Math.Min(text.Length, start - 1));
                text = overwrite ? head + s : head + s + text.Substring(head.Length);
            }
            return text;
        }

        public void Delete() { Cell c = ws.peek(row, col); if (c != null) c.Comment = null; }
    }

    /// <summary>The data validation of a range's cells (read from its first cell).</summary>
    public class Validation
    {
        internal sealed class Data
        {
            public int Type, AlertStyle = 1, Operator = 1;
            public string Formula1, Formula2, InputTitle = "", InputMessage = "", ErrorTitle = "", ErrorMessage = "";
            public bool IgnoreBlank = true, InCellDropdown = true, ShowInput = true, ShowError = true;
        }

        private readonly RangeImpl range;
        internal Validation(RangeImpl range) { this.range = range; }
        private IEnumerable<Cell> cells => range.cellsInAreas().Select(p => range.ws.cell(p.Item1, p.Item2));
        private Data first => range.ws.peek(range.Row, range.Column)?.Validation
            ?? throw new System.Runtime.InteropServices.COMException("The range has no validation");
        private void each(Action<Data> f) { foreach (Data d in cells.Select(c => c.Validation).Where(d => d != null).Distinct()) f(d); }

        public void Add(object Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            if (cells.Any(c => c.Validation != null))
                throw new System.Runtime.InteropServices.COMException("The range already has validation");
            var d = new Data
            {
                Type = Convert.ToInt32(Type),
                AlertStyle = AlertStyle == null || AlertStyle is Missing ? 1 : Convert.ToInt32(AlertStyle),
                Operator = Operator == null || Operator is Missing ? 1 : Convert.ToInt32(Operator),
                Formula1 = Formula1 as string ?? (Formula1 == null || Formula1 is Missing ? null : Convert.ToString(Formula1, CultureInfo.InvariantCulture)),
                Formula2 = Formula2 as string ?? (Formula2 == null || Formula2 is Missing ? null : Convert.ToString(Formula2, CultureInfo.InvariantCulture)),
            };
            foreach (Cell c in cells) c.Validation = d;
        }

        public void Modify(object Type = null, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            foreach (Cell c in cells) c.Validation = null;
            Add(Type, AlertStyle, Operator, Formula1, Formula2);
        }

        public void Delete() { foreach (Cell c in cells) c.Validation = null; }

        public int Type => first.Type;
        public int AlertStyle => first.AlertStyle;
        public int Operator => first.Operator;
        public string Formula1 => first.Formula1;
        public string Formula2 => first.Formula2;
        public string InputTitle { get => first.InputTitle; set => each(d => d.InputTitle = value); }
        public string InputMessage { get => first.InputMessage; set => each(d => d.InputMessage = value); }
        public string ErrorTitle { get => first.ErrorTitle; set => each(d => d.ErrorTitle = value); }
        public string ErrorMessage { get => first.ErrorMessage; set => each(d => d.ErrorMessage = value); }
        public bool IgnoreBlank { get => first.IgnoreBlank; set => each(d => d.IgnoreBlank = value); }
        public bool InCellDropdown { get => first.InCellDropdown; set => each(d => d.InCellDropdown = value); }
        public bool ShowInput { get => first.ShowInput; set => each(d => d.ShowInput = value); }
        public bool ShowError { get => first.ShowError; set => each(d => d.ShowError = value); }
    }
}
