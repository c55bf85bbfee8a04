// Stand-in for Excel's part (host program): this console program is what Excel does for the add-in and no more.
// It creates the Excel stand-in (stubs/Office), loads the add-in shell as Excel loads a COM add-in
// (IDTExtensibility2.OnConnection, OnStartupComplete, at the end OnDisconnection), hands the add-in's worksheet
// functions to Excel's calculation, and then takes the user's actions as commands on standard input, one a line
// ("help" lists them). Its arguments are Excel's command line: workbooks to open and switches for the add-in
// (e.g. /FM_BATCHPUBLISH[:<settings file>]: publish the workbook at start, then quit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;

namespace PririTor.Start
{
    public static class Program
    {
        private const string Help =
@"Commands (one a line; <cell> and <range> are A1 references on the active sheet):
  new                          add a workbook
  open <file>                  open a workbook
  save [<file>]                save the active workbook (as <file>)
  close                        close the active workbook
  book <name>                  activate a workbook
  sheet <name>                 activate a worksheet of the active workbook
  addsheet                     add a worksheet
  select <range>               select a range
  type <cell> <value>          type a value or a formula (=...) into a cell
  calc                         recalculate
  print [<sheet>]              print the cells of a sheet (default: the active one)
  ribbon <id>                  click a ribbon control
  ribbonstate <id>             show a ribbon control's label, enabled, visible and screen tip
  menu [<id|tag|caption>]      list the add-in's menu, or click one of its items
  rightclick <cell> [<item>]   right-click a cell: list the context menu, or click an item (id, tag or caption)
  dblclick <cell>              double-click a cell
  shapes                       list the shapes of the active sheet
  shape <name>                 click a shape (button, drop-down, picture)
  api <member>[.<member>...] [<args>]   call the macro API (Connect.FMAddIn); a member may take (<args>)
  api <member> = <value>       set a property of the macro API
  api $<name> = <member>...    keep the result under $<name>: a later api line starts from it ($<name>.<member>)
                               or passes it as an argument; {a,b;c,d} is a 2-D array argument (rows by ;)
  dialog <form> <call>[; ...]  answer the next <form> dialog the add-in shows: run the calls on it (members of the
                               form, as with api), then press its OK button (or Cancel when the last call is cancel);
                               a WPF control hosted in a form is answered by its own type name; then the button
                               the last call names is pressed, or else its default (or cancel) button, or else the
                               button that gives OK (or Cancel); a modeless form open already, or opened by the next
                               command, is answered then; a message box an answer opens is answered by another dialog
                               (dialog MessageBoxForm ok)
  wait <seconds>               let Excel's message loop run (timers, modeless forms) for that long
  portal <server> <form> <user> <password> [template]   the portal of the server (host:port) hands a form over (by
                               its code, e.g. BUD_US) to the user, or with template its form set's template to design:
                               Excel opens it and the add-in logs on to it
  quit                         close Excel";

        private static ApplicationClass _xl;
        private static AddinConnect _shell;

        [STAThread]
        public static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            // The user's lines are read as they come, so that they are taken while Excel starts too (a dialog at start-up, as the
            // log on of a batch publish, is answered): one a tick of Excel's message loop.
            System.Collections.Concurrent.BlockingCollection<string> input = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() => { string read; while ((read = Console.ReadLine()) != null) input.Add(read); input.CompleteAdding(); }) { IsBackground = true }.Start();
            bool quit = false;
            using (System.Windows.Forms.Timer starting = new System.Windows.Forms.Timer { Interval = 50 })
            {
                starting.Tick += (o, e) => { string early; if (!quit && input.TryTake(out early)) quit = !command(early); };
                starting.Start();
                Start(args);
            }
            Console.WriteLine("Excel is ready (" + (_shell.Extension == null ? "no add-in loaded" : "add-in " + _shell.Extension.GetType().FullName) + "). Type help for the commands.");

            string line;
            while (!quit && !_xl.Quitted && input.TryTake(out line, -1) && command(line))
            {
            }
            Stop();
            return 0;
        }

        /// <summary>Takes one line of the user's: false for quit.</summary>
        private static bool command(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                return true;
            Console.WriteLine("> " + line);
            if (line == "quit")
                return false;
            try
            {
                run(line);
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                Console.WriteLine("error: " + ex.GetType().Name + ": " + ex.Message);
            }
            return true;
        }

        /// <summary>The add-in the shell loaded.</summary>
        public static object Extension { get { return _shell.Extension; } }

        /// <summary>The Excel that the start plays.</summary>
        public static ApplicationClass Excel { get { return _xl; } }

        /// <summary>Starts Excel with the given command line (workbooks to open, switches) and loads the add-in shell as
        /// Excel does; without a workbook to open Excel starts with a new one.</summary>
        public static void Start(params string[] commandLine)
        {
            // WPF can't be had under Mono: its stand-in answers for it.
            PririTor.WpfStandIn.Loader.Register();
            _xl = new ApplicationClass();
            _xl.CommandLineArgs = new[] { _xl.CommandLineArgs[0] }.Concat(commandLine).ToArray();
            foreach (string arg in commandLine)
                if (!arg.StartsWith("-") && !arg.StartsWith("/") || System.IO.File.Exists(arg))
                    _xl.Workbooks.Open(arg);
            _shell = new AddinConnect();
            Array custom = new object[0];
            _shell.OnConnection(_xl, ext_ConnectMode.ext_cm_Startup, _shell, ref custom);
            if (_shell.Extension != null)
                _xl.RegisterFunctions(_shell.Extension);
            if (_xl.Workbooks.Count == 0)
                _xl.Workbooks.Add();
            _shell.OnStartupComplete(ref custom);
        }

        /// <summary>Unloads the add-in and closes Excel.</summary>
        public static void Stop()
        {
            Array custom = new object[0];
            _shell.OnBeginShutdown(ref custom);
            _shell.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            _xl.Quit();
            // The dialog timer ticks only on the thread that made it: the next start (maybe on another thread) makes its own.
            if (_dialogTimer != null)
                _dialogTimer.Dispose();
            _dialogTimer = null;
            _answers.Clear();
            _kept.Clear();
        }

        /// <summary>Carries out one command line.</summary>
        public static void run(string line)
        {
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Length == 0 ? new string[0] : rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "new":
                    Console.WriteLine(_xl.Workbooks.Add().Name);
                    break;
                case "open":
                    Console.WriteLine(_xl.Workbooks.Open(rest).Name);
                    break;
                case "save":
                    if (rest.Length == 0)
                        activeBook().Save();
                    else
                        activeBook().SaveAs(rest);
                    Console.WriteLine(activeBook().FullName);
                    break;
                case "close":
                    activeBook().Close();
                    break;
                case "book":
                    _xl.Workbooks[rest].Activate();
                    break;
                case "sheet":
                    ((Worksheet)activeBook().Worksheets[rest]).Activate();
                    break;
                case "addsheet":
                    Console.WriteLine(((Worksheet)activeBook().Worksheets.Add()).Name);
                    break;
                case "select":
                    activeSheet().get_Range(rest).Select();
                    break;
                case "type":
                    _xl.TypeInto(activeSheet().get_Range(words[0]), value(rest.Substring(words[0].Length).Trim()));
                    break;
                case "calc":
                    _xl.Calculate();
                    break;
                case "print":
                    print(rest.Length == 0 ? activeSheet() : (Worksheet)activeBook().Worksheets[rest]);
                    break;
                case "ribbon":
                    // Excel does not let a disabled control be clicked.
                    if (!ribbon().GetEnabled(rest) || !ribbon().GetVisible(rest))
                        throw new InvalidOperationException("The ribbon control " + rest + " is disabled or hidden.");
                    ribbon().OnAction(rest);
                    Console.WriteLine("clicked " + ribbon().GetLabel(rest));
                    break;
                case "ribbonstate":
                    Console.WriteLine("label: " + ribbon().GetLabel(rest) + "; enabled: " + ribbon().GetEnabled(rest)
                        + "; visible: " + ribbon().GetVisible(rest) + "; screen tip: " + ribbon().GetScreentip(rest));
                    break;
                case "menu":
                    if (rest.Length == 0)
                        list(Addin.Menu.Controls, "");
                    else
                        click(Addin.Menu.Controls, rest);
                    break;
                case "rightclick":
                    rightClick(words);
                    break;
                case "dblclick":
                    Console.WriteLine(_xl.DoubleClick(activeSheet().get_Range(rest)) ? "cancelled" : "done");
                    break;
                case "shapes":
                    foreach (Shape shape in activeSheet().Shapes)
                        Console.WriteLine(shape.Name + "\t" + shape.TopLeftCell.Address + "\t" + shape.OnAction);
                    break;
                case "shape":
                    Console.WriteLine(show(_xl.ClickShape(activeSheet().Shapes.Item(rest))));
                    break;
                case "api":
                    Console.WriteLine(show(api(rest)));
                    break;
                case "dialog":
                    _answers.Add(new KeyValuePair<string, string>(words[0], rest.Substring(words[0].Length).Trim()));
                    if (_dialogTimer == null)
                    {
                        _dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
                        _dialogTimer.Tick += answerDialogs;
                        _dialogTimer.Start();
                    }
                    answerDialogs(null, EventArgs.Empty);
                    break;
                case "wait":
                    for (DateTime end = DateTime.Now.AddSeconds(double.Parse(rest, CultureInfo.InvariantCulture)); DateTime.Now < end; System.Threading.Thread.Sleep(20))
                        System.Windows.Forms.Application.DoEvents();
                    break;
                case "portal":
                    RedirectLoader loader = new RedirectLoader();
                    Console.WriteLine(loader.Load(words[0], words[1], words[2], words[3], words.Length > 4 && words[4] == "template") ? "opened " + loader.LoadedWorkbook.Name : "not opened");
                    break;
                default:
                    Console.WriteLine("unknown command (help lists them)");
                    break;
            }
            // a modeless form the command opened waits on Excel's message loop: answered now
            if (_answers.Count > 0 && command != "dialog")
                answerDialogs(null, EventArgs.Empty);
        }

        private static Workbook activeBook()
        {
            return _xl.ActiveWorkbook ?? throw new InvalidOperationException("No workbook is open.");
        }

        private static Worksheet activeSheet()
        {
            return (object)activeBook().ActiveSheet as Worksheet ?? throw new InvalidOperationException("The active sheet is not a worksheet.");
        }

        private static RibbonManager ribbon()
        {
            return Addin.Menu as RibbonManager ?? throw new InvalidOperationException("The shell has no ribbon.");
        }

        /// <summary>What the user typed: a number, TRUE/FALSE, or text (a formula when it starts with "=").</summary>
        private static object value(string text)
        {
            double d;
            // Only a number in invariant-culture form, TRUE or FALSE (in any case) become values;
            // anything else is kept as text. When a user types into a cell, Excel reads numbers by
            // the regional settings and also turns percentages, dates, times and currency amounts
            // into numbers. This stub leaves such input as text, so "5%" goes into the cell as a
            // string rather than 0.05.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase))
                return false;
            return text;
        }

        private static void print(Worksheet ws)
        {
            Console.WriteLine("[" + ws.Name + "]");
            foreach (Range cell in ws.UsedRange)
            {
                object v = cell.Value2;
                string formula = cell.HasFormula is bool f && f ? "\t" + cell.Formula : "";
                if (v != null || formula.Length > 0)
                    Console.WriteLine(cell.get_Address(false, false) + "\t" + show(v) + formula);
            }
        }

        private static void rightClick(string[] words)
        {
            CommandBar bar = _xl.RightClick(activeSheet().get_Range(words[0]));
            if (bar == null)
            {
                Console.WriteLine("no context menu (the right-click was handled)");
                return;
            }
            if (words.Length == 1)
                list(bar.Controls, "");
            else
                click(bar.Controls, string.Join(" ", words.Skip(1)));
        }

        private static void list(CommandBarControls controls, string indent)
        {
            if (controls == null)
                return;
            foreach (CommandBarControl c in controls)
            {
                if (!c.Visible)
                    continue;
                Console.WriteLine(indent + c.Caption.Replace("&", "") + "\t[id " + c.Parameter + (c.Tag.Length > 0 ? ", tag " + c.Tag : "")
                    + (c.Enabled ? "" : ", disabled") + "]");
                if (c is CommandBarPopup)
                    list(((CommandBarPopup)c).Controls, indent + "  ");
            }
        }

        /// <summary>Clicks the control whose Parameter (id), Tag or caption is item, searching the popups too.</summary>
        private static void click(CommandBarControls controls, string item)
        {
            CommandBarControl c = find(controls, item);
            if (c == null)
                throw new ArgumentException("No menu item " + item);
            if (!c.Enabled)
                throw new InvalidOperationException("The menu item " + item + " is disabled.");
            c.Execute();
            Console.WriteLine("clicked " + c.Caption.Replace("&", ""));
        }

        private static CommandBarControl find(CommandBarControls controls, string item)
        {
            if (controls == null)
                return null;
            foreach (CommandBarControl c in controls)
            {
                if (c.Parameter == item || c.Tag == item || string.Equals(c.Caption.Replace("&", ""), item, StringComparison.OrdinalIgnoreCase))
                    return c;
                if (c is CommandBarPopup)
                {
                    CommandBarControl inner = find(((CommandBarPopup)c).Controls, item);
                    if (inner != null)
                        return inner;
                }
            }
            return null;
        }

        // ---- the macro API: what a macro does with Connect.FMAddIn, by reflection ----

        /// <summary>Evaluates "Member(args).Member args" or "Member = value" from Connect.FMAddIn.</summary>
        private static object api(string expression)
        {
            if (_shell.Extension == null)
                throw new InvalidOperationException("No add-in is loaded.");
            object addIn = _shell.Extension.GetType().GetProperty("FMAddIn").GetValue(_shell.Extension, null);
            int eq = topLevelIndex(expression, '=');
            string name = eq < 0 ? "" : expression.Substring(0, eq).Trim();
            if (name.StartsWith("$") && name.IndexOf('.') < 0)
                return _kept[name] = evaluate(addIn, expression.Substring(eq + 1).Trim());
            return evaluate(addIn, expression);
        }

        /// <summary>The results kept by api lines ($name = ...), by name.</summary>
        private static readonly Dictionary<string, object> _kept = new Dictionary<string, object>();

        private static readonly List<KeyValuePair<string, string>> _answers = new List<KeyValuePair<string, string>>();
        private static System.Windows.Forms.Timer _dialogTimer;

        /// <summary>Answers a dialog the add-in shows, as the user would (the dialog command).</summary>
        private static void answerDialogs(object sender, EventArgs e)
        {
            foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
            {
                // a WPF window is shown in a form standing for it: the form's Tag is the window, which is answered
                object target = form.Tag is System.Windows.Window ? form.Tag : form;
                // a WPF control hosted in a form (ElementHost) is answered by the control's type name
                System.Windows.UIElement hosted = form.Controls.OfType<System.Windows.Forms.Integration.ElementHost>().Select(h => h.Child).FirstOrDefault();
                if (hosted != null && target == form && _answers.Any(a => a.Key == hosted.GetType().Name))
                    target = hosted;
                int index = _answers.FindIndex(a => a.Key == target.GetType().Name);
                if (index < 0 || !form.Visible)
                    continue;
                string calls = _answers[index].Value;
                _answers.RemoveAt(index);
                List<string> parts = splitTopLevel(calls, ';').Where(c => c.Length > 0).ToList();
                bool cancel = parts.Count > 0 && parts[parts.Count - 1] == "cancel";
                object last = null;
                // a call may open a dialog of its own inside this tick, which (under Mono) this timer won't tick into: another answers it
                System.Windows.Forms.Timer outer = _dialogTimer;
                _dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
                _dialogTimer.Tick += answerDialogs;
                _dialogTimer.Start();
                try
                {
                    foreach (string call in parts.Where(c => c != "cancel" && c != "ok"))
                        Console.WriteLine(show(last = evaluate(target, call)));
                    System.Windows.Forms.DialogResult result = cancel ? System.Windows.Forms.DialogResult.Cancel : System.Windows.Forms.DialogResult.OK;
                    System.Windows.Forms.IButtonControl button = (cancel ? form.CancelButton : form.AcceptButton) ?? resultButton(form, result);
                    System.Windows.Controls.Button wpf = target != hosted ? null : last as System.Windows.Controls.Button ?? wpfButton(hosted, !cancel);
                    if (wpf != null)
                        clickWpf(wpf);
                    else if (button != null)
                        button.PerformClick();
                    else
                        form.DialogResult = result;
                }
                finally
                {
                    _dialogTimer.Dispose();
                    _dialogTimer = outer;
                }
            }
        }

        /// <summary>As the user's click: WPF raises Click from the button's OnClick (a toggle button toggles first).</summary>
        private static void clickWpf(object button)
        {
            typeof(System.Windows.Controls.Primitives.ButtonBase).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, null);
        }

        /// <summary>The button of a form that gives the result (a form whose OK button is not its default one).</summary>
        private static System.Windows.Forms.Button resultButton(System.Windows.Forms.Control c, System.Windows.Forms.DialogResult result)
        {
            foreach (System.Windows.Forms.Control child in c.Controls)
            {
                System.Windows.Forms.Button b = child as System.Windows.Forms.Button;
                if (b != null && b.DialogResult == result || (b = resultButton(child, result)) != null)
                    return b;
            }
            return null;
        }

        /// <summary>The default (or cancel) button of a WPF element's tree.</summary>
        private static System.Windows.Controls.Button wpfButton(object e, bool isDefault)
        {
            System.Windows.Controls.Button b = e as System.Windows.Controls.Button;
            if (b != null && (isDefault ? b.IsDefault : b.IsCancel))
                return b;
            IEnumerable children = e is System.Windows.Controls.Panel ? (IEnumerable)((System.Windows.Controls.Panel)e).Children
                : e is System.Windows.Controls.ContentControl ? new[] { ((System.Windows.Controls.ContentControl)e).Content } : new object[0];
            foreach (object c in children)
                if ((b = wpfButton(c, isDefault)) != null)
                    return b;
            return null;
        }

        /// <summary>Evaluates member[.member...] [args] or member = value on the target.</summary>
        private static object evaluate(object target, string expression)
        {
            string assigned = null;
            int eq = topLevelIndex(expression, '=');
            if (eq >= 0)
            {
                assigned = expression.Substring(eq + 1).Trim();
                expression = expression.Substring(0, eq).Trim();
            }
            string trailing = "";
            int space = topLevelIndex(expression, ' ');
            if (space >= 0)
            {
                trailing = expression.Substring(space + 1).Trim();
                expression = expression.Substring(0, space);
            }

            List<string> segments = splitTopLevel(expression, '.');
            for (int i = 0; i < segments.Count; i++)
            {
                string segment = segments[i];
                if (i == 0 && _kept.ContainsKey(segment))
                {
                    target = _kept[segment];
                    continue;
                }
                bool last = i == segments.Count - 1;
                List<string> args = new List<string>();
                int open = segment.IndexOf('(');
                string name = open < 0 ? segment : segment.Substring(0, open);
                if (open >= 0)
                    args.AddRange(splitTopLevel(segment.Substring(open + 1, segment.LastIndexOf(')') - open - 1), ','));
                if (last && trailing.Length > 0)
                    args.AddRange(splitWords(trailing));
                args.RemoveAll(a => a.Length == 0);
                if (last && assigned != null)
                {
                    PropertyInfo p = target.GetType().GetProperty(name);
                    if (p == null)
                    {
                        FieldInfo f = target.GetType().GetField(name);
                        f.SetValue(target, convert(assigned, f.FieldType));
                        return f.GetValue(target);
                    }
                    object value = convert(assigned, p.PropertyType);
                    // a check box ticked or cleared as the user does: its click toggles it and raises Click
                    if (target is System.Windows.Controls.Primitives.ToggleButton && name == "IsChecked" && !Equals(value, p.GetValue(target, null)))
                        clickWpf(target);
                    else
                        p.SetValue(target, value, null);
                    return p.GetValue(target, null);
                }
                target = member(target, name, args);
            }
            return target;
        }

        private static object member(object target, string name, List<string> args)
        {
            Type t = target.GetType();
            foreach (MethodInfo m in t.GetMethods().Where(x => x.Name == name))
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < args.Count || ps.Skip(args.Count).Any(p => !p.IsOptional))
                    continue;
                object[] values = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    values[i] = i < args.Count ? convert(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
                return m.Invoke(target, values);
            }
            PropertyInfo prop = t.GetProperties().FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == args.Count);
            if (prop != null)
            {
                ParameterInfo[] ps = prop.GetIndexParameters();
                return prop.GetValue(target, ps.Select((p, i) => convert(args[i], p.ParameterType)).ToArray());
            }
            PropertyInfo plain = t.GetProperty(name, Type.EmptyTypes);
            if (plain != null)
            {
                object o = plain.GetValue(target, null);
                // A collection property with arguments: its item.
                return args.Count == 0 ? o : member(o, "Item", args);
            }
            // a form's controls are named by their fields, private ones too (as the user sees every control)
            FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
                return args.Count == 0 ? field.GetValue(target) : member(field.GetValue(target), "Item", args);
            throw new MissingMemberException(t.Name, name);
        }

        private static object convert(string text, Type type)
        {
            text = text.Trim();
            if (_kept.ContainsKey(text))
                return _kept[text];
            if (text.StartsWith("{") && text.EndsWith("}"))
            {
                string[][] rows = text.Substring(1, text.Length - 2).Split(';').Select(r => r.Split(',')).ToArray();
                string[,] array = new string[rows.Length, rows[0].Length];
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                        array[r, c] = rows[r][c].Trim();
                return array;
            }
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                text = text.Substring(1, text.Length - 2);
            if (type.IsByRef)
                type = type.GetElementType();
            // a bool? (a check box's IsChecked) takes its bool
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return text;
            // a whole number goes as an int, as a macro passes it
            if (type == typeof(object))
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole) ? (object)whole : double.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(string[]))
                return text.Split(';');
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static int topLevelIndex(string s, char c)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (s[i] == '(' || s[i] == '{') depth++;
                else if (s[i] == ')' || s[i] == '}') depth--;
                else if (s[i] == c && depth == 0) return i;
            }
            return -1;
        }

        private static List<string> splitTopLevel(string s, char separator)
        {
            List<string> parts = new List<string>();
            int index;
            while ((index = topLevelIndex(s, separator)) >= 0)
            {
                parts.Add(s.Substring(0, index).Trim());
                s = s.Substring(index + 1);
            }
            parts.Add(s.Trim());
            return parts;
        }

        private static List<string> splitWords(string s)
        {
            return splitTopLevel(s, ' ').Where(w => w.Length > 0).ToList();
        }

        /// <summary>A value as text; a collection shows its items.</summary>
        private static string show(object v)
        {
            if (v == null)
                return "(nothing)";
            if (v is string || v.GetType().IsPrimitive || v is Enum)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            if (v is IEnumerable)
            {
                StringBuilder sb = new StringBuilder();
                foreach (object item in (IEnumerable)v)
                    sb.Append(sb.Length == 0 ? "" : "; ").Append(show(item));
                return "[" + sb + "]";
            }
            return v.ToString();
        }
    }
}
