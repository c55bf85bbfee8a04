// Stand-in for Excel (host program): the Application, its workbooks and worksheets, kept in memory.
// It raises the application and workbook events (to C# event subscribers and to connection-point sinks),
// calculates formulas that call the registered add-in's worksheet functions, and has a few public methods a
// driver calls to act as the user (TypeInto, RightClick, DoubleClick, ClickShape, RegisterFunctions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Keeps Excel's application, workbooks and worksheets in memory so that a driver can play the
    /// user against the add-in. Events go through EventSource: the application and each workbook
    /// hold delegates by event name and connection-point sinks. Fire calls both only while
    /// EnableEvents is true, and handlers set Cancel in the argument array, which raiseSheet,
    /// beforeSave and Close read back. Saving keeps a copy in a static table, so that a later Open
    /// in the same process finds it, and writes a text listing to disk.
    /// </summary>
    public interface _Application
    {
        Range ActiveCell { get; }
        Workbooks Workbooks { get; }
        dynamic StatusBar { get; set; }
        Workbook ActiveWorkbook { get; }
    }

    public interface Application : _Application
    {
        bool EnableEvents { get; set; }
        bool DisplayAlerts { get; set; }
        bool ScreenUpdating { get; set; }
        int SheetsInNewWorkbook { get; set; }
        XlCalculation Calculation { get; set; }
        XlMousePointer Cursor { get; set; }
        dynamic CutCopyMode { get; set; }
        dynamic Selection { get; }
        dynamic ActiveSheet { get; }
        Window ActiveWindow { get; }
        Range Cells { get; }
        CommandBars CommandBars { get; }
        WorksheetFunction WorksheetFunction { get; }
        RangeIndexer Range { get; }
        void Calculate();
        void CalculateFull();
        dynamic get_Caller(object Index = null);
        dynamic get_International(object Index = null);
        Range get_Range(object Cell1, object Cell2 = null);
        Range Union(Range Arg1, Range Arg2, params object[] Args);
        void Goto(object Reference = null, object Scroll = null);
        void OnRepeat(string Text, string Procedure);
        dynamic Run(object Macro, params object[] Args);
        void Quit();
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        event AppEvents_WindowActivateEventHandler WindowActivate;
        event AppEvents_SheetActivateEventHandler SheetActivate;
        event AppEvents_SheetCalculateEventHandler SheetCalculate;
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        event AppEvents_SheetChangeEventHandler SheetChange;
        event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;
        event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick;
    }

    /// <summary>Holds event handlers by name and calls connection-point sinks by method name (as IDispatch would by DispId).</summary>
    public class EventSource : IConnectionPointContainer
    {
        private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
        private readonly Dictionary<Guid, Point> points = new Dictionary<Guid, Point>();
        internal Func<bool> enabled = () => true;

        protected void On(string name, Delegate d) { handlers.TryGetValue(name, out var x); handlers[name] = Delegate.Combine(x, d); }
        protected void Off(string name, Delegate d) { handlers.TryGetValue(name, out var x); handlers[name] = Delegate.Remove(x, d); }

        internal void AddEventInterface(Guid iid) { points[iid] = new Point(this, iid); }

        /// <summary>Raises an event; ref arguments (Cancel) are written back into args.</summary>
        internal void Fire(string name, object[] args)
        {
            if (!enabled())
                return;
            if (handlers.TryGetValue(name, out var d) && d != null)
                foreach (Delegate one in d.GetInvocationList())
                    call(() => one.DynamicInvoke(args), name);
            foreach (Point p in points.Values)
                foreach (object sink in p.sinks.Values.ToList())
                {
                    MethodInfo m = sink.GetType().GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
                    if (m != null)
                        call(() => m.Invoke(sink, args), name);
                }
        }

        /// <summary>As Excel, an exception thrown by an event handler does not stop Excel or the other handlers.</summary>
        private static void call(Action a, string evt)
        {
            try { a(); }
            catch (TargetInvocationException e) { System.Diagnostics.Trace.WriteLine("Excel stand-in: handler of " + evt + " threw " + e.InnerException); }
        }

        /// <summary>
        /// Enumerating connection points throws here, unlike a COM container, which hands out an
        /// enumerator; only FindConnectionPoint finds a point.
        /// </summary>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotSupportedException(); }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (!points.TryGetValue(riid, out var p))
                throw new ArgumentException("No such connection point: " + riid);
            ppCP = p;
        }

        private sealed class Point : IConnectionPoint
        {
            private readonly EventSource owner;
            private readonly Guid iid;
            internal readonly Dictionary<int, object> sinks = new Dictionary<int, object>();
            private int next = 1;
            internal Point(EventSource owner, Guid iid) { this.owner = owner; this.iid = iid; }
            public void GetConnectionInterface(out Guid pIID) { pIID = iid; }
            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = owner; }
            public void Advise(object pUnkSink, out int pdwCookie) { pdwCookie = next++; sinks[pdwCookie] = pUnkSink; }
            public void Unadvise(int dwCookie) { sinks.Remove(dwCookie); }
            public void EnumConnections(out IEnumConnections ppEnum) { throw new NotSupportedException(); }
        }
    }

    public class ApplicationClass : EventSource, Application
    {
        internal readonly WorkbooksImpl books;
        internal readonly List<object> functionObjects = new List<object>();
        internal object caller;
        internal Tuple<RangeImpl, bool> clipboard;
        private readonly CommandBarsImpl commandBars = new CommandBarsImpl();
        private int newBookNumber = 1;

        public ApplicationClass()
        {
            books = new WorkbooksImpl(this);
            enabled = () => EnableEvents;
            AddEventInterface(new Guid("00024413-0000-0000-C000-000000000046"));
        }

        internal string nextBookName() => "Book" + newBookNumber++;

        // ---- settings the add-in sets and reads
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        /// <summary>The number of worksheets a new workbook gets (Excel's option; 3 in the Excel the add-in targets, 1 since Excel 2013).</summary>
        public int SheetsInNewWorkbook { get; set; } = 3;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public XlMousePointer Cursor { get; set; } = XlMousePointer.xlDefault;
        public dynamic CutCopyMode { get; set; } = false;
        /// <summary>A string, or false when Excel shows its own text.</summary>
        public dynamic StatusBar { get; set; } = false;
        public bool Quitted { get; private set; }
        /// <summary>Excel's command line (its program, then its arguments): the process's, unless the start gave Excel another.</summary>
        public string[] CommandLineArgs { get; set; } = Environment.GetCommandLineArgs();

        // ---- active things
        public Workbooks Workbooks => books;
        public Workbook ActiveWorkbook => books.active;
        public dynamic ActiveSheet => books.active?.activeSheet;
        public Range ActiveCell => books.active?.activeSheet?.activeCell;
        public dynamic Selection => (object)books.active?.activeSheet?.selectedShape ?? books.active?.activeSheet?.selection;
        public Window ActiveWindow => books.active?.window;
        public Range Cells => ((WorksheetImpl)ActiveSheet)?.Cells;
        public RangeIndexer Range => new RangeIndexer((a, b) => get_Range(a, b));
        // as in Excel, the application's Range gives a name of the active workbook on whichever sheet it refers to
        public Range get_Range(object Cell1, object Cell2 = null) => Cell2 == null && Cell1 is string s && ((WorksheetImpl)ActiveSheet).book.names.find(s) is NameImpl n
            ? n.RefersToRange : ((WorksheetImpl)ActiveSheet).get_Range(Cell1, Cell2);
        public CommandBars CommandBars => commandBars;
        public WorksheetFunction WorksheetFunction => new WorksheetFunction();

        public dynamic get_Caller(object Index = null) => caller;

        /// <summary>
        /// Only the list, decimal and thousands separators are answered, and they come from the
        /// process's current culture. Any other index gives null, unlike Excel, which answers every
        /// XlApplicationInternational index from its own settings.
        /// </summary>
        public dynamic get_International(object Index = null)
        {
            var c = System.Globalization.CultureInfo.CurrentCulture;
            switch ((XlApplicationInternational)Convert.ToInt32(Index))
            {
                case XlApplicationInternational.xlListSeparator: return c.TextInfo.ListSeparator;
                case XlApplicationInternational.xlDecimalSeparator: return c.NumberFormat.NumberDecimalSeparator;
                case XlApplicationInternational.xlThousandsSeparator: return c.NumberFormat.NumberGroupSeparator;
            }
            return null;
        }

        public Range Union(Range Arg1, Range Arg2, params object[] Args)
        {
            var all = new List<Range> { Arg1, Arg2 };
            all.AddRange(Args.OfType<Range>());
            var first = (RangeImpl)Arg1;
            if (all.Any(r => ((RangeImpl)r).ws != first.ws))
                throw new ArgumentException("Union of ranges on different sheets");
            return new RangeImpl(first.ws, all.SelectMany(r => ((RangeImpl)r).areas).ToList());
        }

        /// <summary>
        /// Scroll is ignored, unlike Excel, which can scroll the window so that the target sits at
        /// its top left.
        /// </summary>
        public void Goto(object Reference = null, object Scroll = null)
        {
            RangeImpl r = Reference as RangeImpl ?? (Reference is string s ? (RangeImpl)get_Range(s) : null);
            if (r == null)
                return;
            r.ws.book.Activate();
            r.ws.Activate();
            r.Select();
        }

        public void OnRepeat(string Text, string Procedure) { RepeatText = Text; RepeatProcedure = Procedure; }
        public string RepeatText { get; private set; }
        public string RepeatProcedure { get; private set; }

        /// <summary>
        /// Each workbook closes without saving and without a prompt, whatever DisplayAlerts says.
        /// Excel instead asks about unsaved changes when alerts are on.
        /// </summary>
        public void Quit()
        {
            foreach (WorkbookImpl wb in books.list.ToList())
                wb.Close(false);
            Quitted = true;
        }

        // ---- worksheet functions and macros of the add-in

        /// <summary>Registers the object whose public methods Excel calls as worksheet functions and macros
        /// (the add-in's CDAInterfaces object, e.g. PririTor.Connect).</summary>
        public void RegisterFunctions(object functions)
        {
            if (!functionObjects.Contains(functions))
                functionObjects.Add(functions);
        }

        internal MethodInfo findFunction(string name, out object target)
        {
            foreach (object o in functionObjects)
            {
                MethodInfo m = o.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (m != null) { target = o; return m; }
            }
            target = null;
            return null;
        }

        /// <summary>Runs a macro ("Book.xla!Name" or "Name") on the registered add-in object.</summary>
        public dynamic Run(object Macro, params object[] Args)
        {
            string name = Macro.ToString();
            name = name.Substring(name.LastIndexOf('!') + 1);
            MethodInfo m = findFunction(name, out object target);
            if (m == null)
                throw new ArgumentException("Macro not found: " + Macro);
            try { return m.Invoke(target, Args.Take(m.GetParameters().Length).ToArray()); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public void Calculate() { foreach (WorkbookImpl wb in books.list.ToList()) wb.calculate(null); }
        public void CalculateFull() => Calculate();

        // ---- the user, as a driver plays it

        /// <summary>The user types text into a cell (a leading "=" makes it a formula); a locked cell of a protected sheet
        /// refuses it. As any change of cell contents, it raises SheetChange and, in automatic calculation, calculates
        /// the formulas that use the cell.</summary>
        public void TypeInto(Range cell, object value)
        {
            var r = (RangeImpl)cell;
            r.ws.book.Activate();
            r.ws.Activate();
            r.Select();
            r.ws.checkWritable(r, true);
            if (value is string s && s.StartsWith("="))
                r.Formula = s;
            else
                r.Value2 = value;
        }

        /// <summary>The user right-clicks a cell: selects it (if outside the selection), raises SheetBeforeRightClick;
        /// returns the "Cell" command bar that Excel would show, or null when a handler cancelled.</summary>
        public CommandBar RightClick(Range target)
        {
            var r = (RangeImpl)target;
            if (r.ws.selection == null || r.ws.selection.Intersect(r) == null)
                r.Select();
            bool cancel = r.ws.book.raiseSheet("SheetBeforeRightClick", r.ws, r);
            return cancel ? null : CommandBars["Cell"];
        }

        /// <summary>The user double-clicks a cell: raises SheetBeforeDoubleClick; returns Cancel.</summary>
        public bool DoubleClick(Range target)
        {
            var r = (RangeImpl)target;
            r.Select();
            return r.ws.book.raiseSheet("SheetBeforeDoubleClick", r.ws, r);
        }

        /// <summary>The user clicks a shape (button, drop-down, picture): runs its OnAction macro with
        /// Application.Caller set to the shape's name.</summary>
        public object ClickShape(Shape shape)
        {
            if (((ShapeImpl)shape).click != null)
            {
                ((ShapeImpl)shape).click();
                return null;
            }
            if (string.IsNullOrEmpty(shape.OnAction))
                return null;
            object old = caller;
            caller = shape.Name;
            try { return Run(shape.OnAction); }
            finally { caller = old; }
        }

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen { add { On("WorkbookOpen", value); } remove { Off("WorkbookOpen", value); } }
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate { add { On("WorkbookActivate", value); } remove { Off("WorkbookActivate", value); } }
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave { add { On("WorkbookBeforeSave", value); } remove { Off("WorkbookBeforeSave", value); } }
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose { add { On("WorkbookBeforeClose", value); } remove { Off("WorkbookBeforeClose", value); } }
        public event AppEvents_WindowActivateEventHandler WindowActivate { add { On("WindowActivate", value); } remove { Off("WindowActivate", value); } }
        public event AppEvents_SheetActivateEventHandler SheetActivate { add { On("SheetActivate", value); } remove { Off("SheetActivate", value); } }
        public event AppEvents_SheetCalculateEventHandler SheetCalculate { add { On("SheetCalculate", value); } remove { Off("SheetCalculate", value); } }
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange { add { On("SheetSelectionChange", value); } remove { Off("SheetSelectionChange", value); } }
        public event AppEvents_SheetChangeEventHandler SheetChange { add { On("SheetChange", value); } remove { Off("SheetChange", value); } }
        public event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick { add { On("SheetBeforeRightClick", value); } remove { Off("SheetBeforeRightClick", value); } }
        public event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick { add { On("SheetBeforeDoubleClick", value); } remove { Off("SheetBeforeDoubleClick", value); } }
    }

    public interface Workbooks : IEnumerable
    {
        int Count { get; }
        Workbook this[object Index] { get; }
        Workbook Add(object Template = null);
        Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null,
            object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null);
        void Close();
    }

    public sealed class WorkbooksImpl : Workbooks
    {
        private readonly ApplicationClass app;
        internal readonly List<WorkbookImpl> list = new List<WorkbookImpl>();
        internal WorkbookImpl active;
        /// <summary>Workbooks saved in this session, by full path, so that Open finds them again.</summary>
        internal static readonly Dictionary<string, WorkbookImpl> saved = new Dictionary<string, WorkbookImpl>(StringComparer.OrdinalIgnoreCase);

        internal WorkbooksImpl(ApplicationClass app) { this.app = app; }
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public Workbook this[object Index]
        {
            get
            {
                if (Index is string s)
                    return list.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("No workbook " + s);
                return list[Convert.ToInt32(Index) - 1];
            }
        }

        /// <summary>
        /// Template is ignored, so the book always gets SheetsInNewWorkbook blank worksheets (at
        /// least one). Excel instead builds the book from a template file, or makes a one-sheet
        /// book of a given XlWBATemplate type.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            var wb = new WorkbookImpl(app, app.nextBookName(), null);
            for (int i = 1; i <= Math.Max(1, app.SheetsInNewWorkbook); i++)
                wb.addSheet("Sheet" + i, null, false);
            list.Add(wb);
            app.Fire("NewWorkbook", new object[] { wb });
            wb.Activate();
            return wb;
        }

        /// <summary>
        /// Only Filename and ReadOnly are used; UpdateLinks, Password, Format and the other
        /// arguments are ignored, unlike Excel, which honours them.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null,
            object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string full = System.IO.Path.GetFullPath(Filename);
            WorkbookImpl wb = list.FirstOrDefault(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (wb != null)
            {
                wb.Activate();
                return wb;
            }
            if (saved.TryGetValue(full, out var copy))
                wb = copy.copyTo(app);
            else
            {
                if (!System.IO.File.Exists(full))
                    throw new System.IO.FileNotFoundException("Excel cannot find the file", full);
                wb = new WorkbookImpl(app, System.IO.Path.GetFileName(full), full);
                wb.read(full);
            }
            wb.ReadOnly = ReadOnly is bool b && b;
            open(wb);
            return wb;
        }

        private void open(WorkbookImpl wb)
        {
            list.Add(wb);
            wb.Saved = true;
            // While its Open events run, the workbook opening is Excel's active one; its Activate events follow.
            WorkbookImpl before = active;
            active = wb;
            wb.Fire("Open", new object[0]);
            app.Fire("WorkbookOpen", new object[] { wb });
            if (active == wb)
                active = before;
            wb.Activate();
        }

        internal void remove(WorkbookImpl wb)
        {
            list.Remove(wb);
            if (active == wb)
            {
                active = null;
                list.LastOrDefault()?.Activate();
            }
        }

        public void Close() { foreach (WorkbookImpl wb in list.ToList()) wb.Close(); }
    }

    public interface _Workbook
    {
        string Name { get; }
        Sheets Worksheets { get; }
        dynamic CustomDocumentProperties { get; }
        void Activate();
    }

    public interface Workbook : _Workbook
    {
        Application Application { get; }
        string FullName { get; }
        string Path { get; }
        Sheets Sheets { get; }
        dynamic ActiveSheet { get; }
        Names Names { get; }
        Styles Styles { get; }
        bool ReadOnly { get; }
        bool Saved { get; set; }
        Window[] Windows { get; }
        PivotCaches PivotCaches();
        void Save();
        void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null);
        void SaveCopyAs(object Filename = null);
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
        void set_Colors(object Index, object RHS);
        object get_Colors(object Index = null);
        event WorkbookEvents_OpenEventHandler Open;
        event WorkbookEvents_DeactivateEventHandler Deactivate;
        event WorkbookEvents_BeforeSaveEventHandler BeforeSave;
        event WorkbookEvents_BeforeCloseEventHandler BeforeClose;
        event WorkbookEvents_SheetActivateEventHandler SheetActivate;
        event WorkbookEvents_SheetCalculateEventHandler SheetCalculate;
        event WorkbookEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        event WorkbookEvents_SheetChangeEventHandler SheetChange;
        event WorkbookEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;
        event WorkbookEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick;
    }

    public sealed class WorkbookImpl : EventSource, Workbook
    {
        internal readonly ApplicationClass app;
        internal readonly SheetsImpl sheets;
        internal readonly NamesImpl names;
        internal readonly StylesImpl styles;
        internal readonly DocumentPropertiesImpl properties = new DocumentPropertiesImpl();
        internal readonly Dictionary<int, int> colors = new Dictionary<int, int>();
        internal readonly Window window;
        internal WorksheetImpl activeSheet;
        private string name;
        private string fullName;

        internal WorkbookImpl(ApplicationClass app, string name, string fullName)
        {
            this.app = app;
            this.name = name;
            this.fullName = fullName;
            sheets = new SheetsImpl(this);
            names = new NamesImpl(this);
            styles = new StylesImpl(this);
            window = new Window(app, this);
            enabled = () => app.EnableEvents;
            AddEventInterface(new Guid("00024412-0000-0000-C000-000000000046"));
        }

        public Application Application => app;
        public string Name => name;
        public string FullName => fullName ?? name;
        public string Path => fullName == null ? "" : System.IO.Path.GetDirectoryName(fullName);
        public Sheets Worksheets => sheets;
        public Sheets Sheets => sheets;
        public dynamic ActiveSheet => activeSheet;
        public Names Names => names;
        public Styles Styles => styles;
        public dynamic CustomDocumentProperties => properties;
        public bool ReadOnly { get; internal set; }
        public bool Saved { get; set; } = true;
        public Window[] Windows => new[] { window };
        public PivotCaches PivotCaches() => new PivotCaches();
        public override string ToString() => name;

        internal WorksheetImpl addSheet(string sheetName, WorksheetImpl after, bool raise)
        {
            if (sheetName == null)
            {
                int i = sheets.list.Count + 1;
                while (sheets.find("Sheet" + i) != null) i++;
                sheetName = "Sheet" + i;
            }
            var ws = new WorksheetImpl(this, sheetName);
            int at = after == null ? sheets.list.Count : sheets.list.IndexOf(after) + 1;
            sheets.list.Insert(at, ws);
            Saved = false;
            if (activeSheet == null)
                activeSheet = ws;
            else if (raise)
                ws.Activate();
            return ws;
        }

        public void Activate()
        {
            if (app.books.active == this)
                return;
            WorkbookImpl old = app.books.active;
            app.books.active = this;
            if (old != null)
            {
                old.Fire("Deactivate", new object[0]);
                app.Fire("WorkbookDeactivate", new object[] { old });
            }
            Fire("Activate", new object[0]);
            app.Fire("WorkbookActivate", new object[] { this });
            app.Fire("WindowActivate", new object[] { this, window });
        }

        /// <summary>Raises a sheet event on the workbook and then on the application; returns Cancel.</summary>
        internal bool raiseSheet(string evt, WorksheetImpl ws, RangeImpl target)
        {
            object[] args = target == null ? new object[] { ws } : evt.Contains("Before") ? new object[] { ws, target, false } : new object[] { ws, target };
            Fire(evt, args);
            if (args.Length == 3 && (bool)args[2])
                return true;
            app.Fire(evt, args);
            return args.Length == 3 && (bool)args[2];
        }

        public void Save()
        {
            if (!beforeSave(fullName == null))
                return;
            if (fullName != null)
                store(fullName, copyTo(null));
            Saved = true;
        }

        /// <summary>Keeps the saved copy (what a later Open finds) and writes the file, as Excel does: here a plain
        /// listing of the sheets' cells (value, then formula), which other programs can read or upload.</summary>
        private static void store(string full, WorkbookImpl copy)
        {
            WorkbooksImpl.saved[full] = copy;
            var sb = new System.Text.StringBuilder();
            foreach (WorksheetImpl ws in copy.sheets.list)
            {
                sb.Append('[').Append(ws.Name).Append(']').Append(ws.Visible == XlSheetVisibility.xlSheetVisible ? "" : "\t" + (int)ws.Visible).AppendLine();
                foreach (var kv in ws.cells.OrderBy(kv => kv.Key))
                    if (kv.Value.Value != null || kv.Value.Formula != null)
                        sb.Append(WorksheetImpl.row(kv.Key)).Append(',').Append(WorksheetImpl.col(kv.Key)).Append('\t')
                          .Append(Convert.ToString(kv.Value.Value, System.Globalization.CultureInfo.InvariantCulture)).Append('\t').Append(kv.Value.Formula).AppendLine();
            }
            System.IO.File.WriteAllText(full, sb.ToString());
        }

        /// <summary>Reads back the listing that store wrote (a sheet per "[name]" line, then "row,column\tvalue\tformula"
        /// lines); a file that is no listing opens as an empty Sheet1.</summary>
        internal void read(string full)
        {
            WorksheetImpl ws = null;
            foreach (string line in System.IO.File.ReadAllLines(full))
            {
                string[] parts = line.Split(new[] { '\t' }, 3);
                if (line.StartsWith("[") && parts[0].EndsWith("]"))
                {
                    ws = addSheet(parts[0].Substring(1, parts[0].Length - 2), null, false);
                    if (parts.Length > 1)
                        ws.Visible = (XlSheetVisibility)int.Parse(parts[1]);
                }
                else if (ws != null && parts.Length == 3)
                {
                    string[] rc = parts[0].Split(',');
                    Cell c = ws.cell(int.Parse(rc[0]), int.Parse(rc[1]));
                    c.Value = double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d
                        : bool.TryParse(parts[1], out bool b) ? b : (object)(parts[1].Length == 0 ? null : parts[1]);
                    c.Formula = parts[2].Length == 0 ? null : parts[2];
                }
            }
            if (sheets.list.Count == 0)
                addSheet("Sheet1", null, false);
        }

        private bool beforeSave(bool saveAsUI)
        {
            object[] args = { saveAsUI, false };
            Fire("BeforeSave", args);
            if ((bool)args[1]) return false;
            object[] appArgs = { this, saveAsUI, false };
            app.Fire("WorkbookBeforeSave", appArgs);
            return !(bool)appArgs[2];
        }

        /// <summary>
        /// FileFormat, Password and the other save options are ignored, so the file is always the
        /// text listing that store writes. Excel instead writes the format asked for.
        /// </summary>
        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            if (!beforeSave(false))
                return;
            if (Filename is string f && f.Length > 0)
            {
                fullName = System.IO.Path.GetFullPath(f);
                name = System.IO.Path.GetFileName(fullName);
            }
            if (fullName != null)
                store(fullName, copyTo(null));
            ReadOnly = false;
            Saved = true;
        }

        public void SaveCopyAs(object Filename = null)
        {
            // The copy is the file at Filename: opened, it has that file's name and path.
            WorkbookImpl copy = copyTo(null);
            copy.fullName = System.IO.Path.GetFullPath((string)Filename);
            copy.name = System.IO.Path.GetFileName(copy.fullName);
            store(copy.fullName, copy);
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (!app.books.list.Contains(this))
                return;
            object[] args = { false };
            Fire("BeforeClose", args);
            if ((bool)args[0]) return;
            object[] appArgs = { this, false };
            app.Fire("WorkbookBeforeClose", appArgs);
            if ((bool)appArgs[1]) return;
            // When SaveChanges is omitted, unsaved changes are dropped without a prompt, unlike
            // Excel, which asks the user when alerts are on.
            if (SaveChanges is bool save && save)
            {
                if (Filename is string f && f.Length > 0) SaveAs(f); else Save();
            }
            if (app.books.active == this)
                Fire("Deactivate", new object[0]);
            app.books.remove(this);
        }

        public void set_Colors(object Index, object RHS) { colors[Convert.ToInt32(Index)] = Convert.ToInt32(RHS); }
        /// <summary>
        /// An index never set gives 0, and so does a call without an index. Excel instead starts
        /// from a default 56-colour palette and returns the whole palette as an array when Index is
        /// omitted.
        /// </summary>
        public object get_Colors(object Index = null) => colors.TryGetValue(Convert.ToInt32(Index), out int c) ? c : 0;

        /// <summary>A copy of the workbook's content (the saved file), or, given an application, a workbook opened from it.</summary>
        internal WorkbookImpl copyTo(ApplicationClass target)
        {
            var wb = new WorkbookImpl(target ?? app, name, fullName);
            foreach (WorksheetImpl ws in sheets.list)
            {
                WorksheetImpl c = wb.addSheet(ws.Name, null, false);
                ws.copyTo(c);
            }
            foreach (StyleImpl s in styles.list)
                (wb.styles.find(s.Name) ?? (StyleImpl)wb.styles.Add(s.Name)).copyFrom(s);
            foreach (NameImpl n in names.list)
                wb.names.Add(n.Name, n.RefersTo, n.Visible);
            foreach (DocumentProperty p in properties.list)
                wb.properties.Add(p.Name, false, p.Type, p.Value);
            foreach (var kv in colors)
                wb.colors[kv.Key] = kv.Value;
            if (activeSheet != null)
                wb.activeSheet = wb.sheets.find(activeSheet.Name);
            return wb;
        }

        /// <summary>Calculates the formula cells of all sheets, or of those passing the filter.</summary>
        internal void calculate(Func<WorksheetImpl, int, int, bool> filter)
        {
            foreach (WorksheetImpl ws in sheets.list.ToList())
                if (ws.calculate(filter))
                    raiseSheet("SheetCalculate", ws, null);
        }

        public event WorkbookEvents_OpenEventHandler Open { add { On("Open", value); } remove { Off("Open", value); } }
        public event WorkbookEvents_DeactivateEventHandler Deactivate { add { On("Deactivate", value); } remove { Off("Deactivate", value); } }
        public event WorkbookEvents_BeforeSaveEventHandler BeforeSave { add { On("BeforeSave", value); } remove { Off("BeforeSave", value); } }
        public event WorkbookEvents_BeforeCloseEventHandler BeforeClose { add { On("BeforeClose", value); } remove { Off("BeforeClose", value); } }
        public event WorkbookEvents_SheetActivateEventHandler SheetActivate { add { On("SheetActivate", value); } remove { Off("SheetActivate", value); } }
        public event WorkbookEvents_SheetCalculateEventHandler SheetCalculate { add { On("SheetCalculate", value); } remove { Off("SheetCalculate", value); } }
        public event WorkbookEvents_SheetSelectionChangeEventHandler SheetSelectionChange { add { On("SheetSelectionChange", value); } remove { Off("SheetSelectionChange", value); } }
        public event WorkbookEvents_SheetChangeEventHandler SheetChange { add { On("SheetChange", value); } remove { Off("SheetChange", value); } }
        public event WorkbookEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick { add { On("SheetBeforeRightClick", value); } remove { Off("SheetBeforeRightClick", value); } }
        public event WorkbookEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick { add { On("SheetBeforeDoubleClick", value); } remove { Off("SheetBeforeDoubleClick", value); } }
    }

    public class Window
    {
        private readonly ApplicationClass app;
        internal Window(ApplicationClass app, Workbook wb) { this.app = app; Workbook = wb; }
        public Application Application => app;
        public Workbook Workbook { get; }
        public string Caption => Workbook.Name;
        public dynamic ActiveSheet => Workbook.ActiveSheet;
    }

    public interface Sheets : IEnumerable
    {
        int Count { get; }
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        dynamic this[object Index] { get; }
        dynamic get_Item(object Index);
        dynamic Add(object Before = null, object After = null, object Count = null, object Type = null);
    }

    public sealed class SheetsImpl : Sheets
    {
        private readonly WorkbookImpl book;
        internal readonly List<WorksheetImpl> list = new List<WorksheetImpl>();
        internal SheetsImpl(WorkbookImpl book) { this.book = book; }
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
        internal WorksheetImpl find(string name) => list.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public dynamic this[object Index] => get_Item(Index);

        public dynamic get_Item(object Index)
        {
            if (Index is string s)
                return find(s) ?? throw new ArgumentException("No sheet " + s);
            return list[Convert.ToInt32(Index) - 1];
        }

        /// <summary>
        /// Count and Type are ignored, so exactly one worksheet is added, unlike Excel, which adds
        /// Count sheets of the given Type.
        /// </summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            WorksheetImpl after = After as WorksheetImpl;
            if (after == null && !(Before is WorksheetImpl))
                Before = book.activeSheet;   // Excel puts the new sheet before the active one
            if (after == null && Before is WorksheetImpl before)
                after = list.IndexOf(before) > 0 ? list[list.IndexOf(before) - 1] : null;
            WorksheetImpl ws = book.addSheet(null, after, false);
            if (after == null && Before is WorksheetImpl b2)
            {
                list.Remove(ws);
                list.Insert(list.IndexOf(b2), ws);
            }
            book.Fire("NewSheet", new object[] { ws });
            book.app.Fire("WorkbookNewSheet", new object[] { book, ws });
            ws.Activate();
            return ws;
        }
    }

    public class WorksheetFunction
    {
        /// <summary>Counts the cells that are not empty.</summary>
        public double CountA(params object[] args)
        {
            double n = 0;
            foreach (object a in args)
            {
                if (a is RangeImpl r)
                    n += r.cellsInAreas().Count(p => !RangeImpl.isEmpty(r.ws.peek(p.Item1, p.Item2)));
                else if (a != null && !(a is Missing))
                    n++;
            }
            return n;
        }
    }
}
