// Stand-in for Office (host program): Microsoft.Office.Core command bars and their controls (with Click events a
// driver raises through Execute), custom document properties and the Mso* enums with Office's own values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2, msoLanguageIDHelp = 3 }
    public enum MsoAutoShapeType { msoShapeRectangle = 1, msoShapeFlowchartExtract = 81, msoShapeFlowchartMerge = 82 }
    public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4, msoBarPopup = 5 }
    public enum MsoButtonState { msoButtonUp = 0, msoButtonDown = -1, msoButtonMixed = 2 }
    public enum MsoButtonStyle { msoButtonAutomatic = 0, msoButtonIcon = 1, msoButtonCaption = 2, msoButtonIconAndCaption = 3 }
    public enum MsoControlType { msoControlCustom = 0, msoControlButton = 1, msoControlEdit = 2, msoControlDropdown = 3, msoControlComboBox = 4, msoControlPopup = 10 }
    public enum MsoCTPDockPositionRestrict { msoCTPDockPositionRestrictNone = 0, msoCTPDockPositionRestrictNoChange = 1, msoCTPDockPositionRestrictNoHorizontal = 2, msoCTPDockPositionRestrictNoVertical = 3 }
    public enum MsoDocProperties { msoPropertyTypeNumber = 1, msoPropertyTypeBoolean = 2, msoPropertyTypeDate = 3, msoPropertyTypeString = 4, msoPropertyTypeFloat = 5 }
    public enum MsoTriState { msoTrue = -1, msoFalse = 0, msoCTrue = 1, msoTriStateMixed = -2, msoTriStateToggle = -3 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public interface CommandBars : IEnumerable
    {
        int Count { get; }
        CommandBar this[object Index] { get; }
        CommandBar Add(object Name = null, object Position = null, object MenuBar = null, object Temporary = null);
        CommandBarControl FindControl(object Type = null, object Id = null, object Tag = null, object Visible = null);
    }

    public sealed class CommandBarsImpl : CommandBars
    {
        private readonly List<CommandBarImpl> list = new List<CommandBarImpl>();

        /// <summary>Excel's built-in bars the add-in uses: the menu bar (with File > Open, Id 23) and the cell context menu "Cell".</summary>
        internal CommandBarsImpl()
        {
            // Only these two built-in bars and their five controls exist in this stub, unlike
            // Excel, which exposes many built-in command bars and controls.
            CommandBarImpl menu = (CommandBarImpl)Add("Worksheet Menu Bar", MsoBarPosition.msoBarTop, true, false);
            var file = (CommandBarPopup)menu.Controls.Add(MsoControlType.msoControlPopup, 30002);
            file.Caption = "&File";
            file.Controls.Add(MsoControlType.msoControlButton, 23).Caption = "&Open...";
            var cell = (CommandBarImpl)Add("Cell", MsoBarPosition.msoBarPopup, false, false);
            cell.Controls.Add(MsoControlType.msoControlButton, 21).Caption = "Cu&t";
            cell.Controls.Add(MsoControlType.msoControlButton, 19).Caption = "&Copy";
            cell.Controls.Add(MsoControlType.msoControlButton, 22).Caption = "&Paste";
        }

        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public CommandBar this[object Index] => Index is string s
            ? list.FirstOrDefault(b => string.Equals(b.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No command bar " + s)
            : (CommandBar)list[Convert.ToInt32(Index) - 1];

        public CommandBar Add(object Name = null, object Position = null, object MenuBar = null, object Temporary = null)
        {
            // A duplicate name is accepted here, and MenuBar and Temporary are ignored, unlike
            // Office, which raises an error when a bar with that name already exists.
            var b = new CommandBarImpl(this, Name as string ?? "Custom " + (list.Count + 1)) { Position = Position is MsoBarPosition p ? p : MsoBarPosition.msoBarFloating };
            list.Add(b);
            return b;
        }

        internal void remove(CommandBarImpl b) => list.Remove(b);

        public CommandBarControl FindControl(object Type = null, object Id = null, object Tag = null, object Visible = null) =>
            list.Select(b => b.FindControl(Type, Id, Tag, Visible, true)).FirstOrDefault(c => c != null);
    }

    public interface CommandBar
    {
        string Name { get; set; }
        bool Visible { get; set; }
        bool Enabled { get; set; }
        MsoBarPosition Position { get; set; }
        CommandBarControls Controls { get; }
        CommandBarControl FindControl(object Type = null, object Id = null, object Tag = null, object Visible = null, object Recursive = null);
        void Delete();
        /// <summary>Shows the bar as a context menu (Office's ShowPopup); a driver then clicks a control with Execute.</summary>
        void ShowPopup(object x = null, object y = null);
    }

    public sealed class CommandBarImpl : CommandBar
    {
        private readonly CommandBarsImpl owner;
        internal CommandBarImpl(CommandBarsImpl owner, string name) { this.owner = owner; Name = name; Controls = new CommandBarControlsImpl(this); }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; } = true;
        public MsoBarPosition Position { get; set; }
        public CommandBarControls Controls { get; }
        public void Delete() => owner.remove(this);
        /// <summary>
        /// This only sets Visible and returns at once, ignoring x and y, unlike Office, where
        /// ShowPopup shows the menu at that position and waits until the user picks an item or
        /// dismisses it.
        /// </summary>
        public void ShowPopup(object x = null, object y = null) { Visible = true; }
        public override string ToString() => Name;

        public CommandBarControl FindControl(object Type = null, object Id = null, object Tag = null, object Visible = null, object Recursive = null) =>
            ((CommandBarControlsImpl)Controls).find(Type, Id, Tag, Visible, Recursive is bool r && r);
    }

    public interface CommandBarControls : IEnumerable
    {
        int Count { get; }
        CommandBarControl this[object Index] { get; }
        CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null);
    }

    public sealed class CommandBarControlsImpl : CommandBarControls
    {
        internal readonly object parent;
        internal readonly List<CommandBarControlImpl> list = new List<CommandBarControlImpl>();
        internal CommandBarControlsImpl(object parent) { this.parent = parent; }
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public CommandBarControl this[object Index] => Index is string s
            ? list.FirstOrDefault(c => string.Equals(c.Caption.Replace("&", ""), s.Replace("&", ""), StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No control " + s)
            : (CommandBarControl)list[Convert.ToInt32(Index) - 1];

        private static bool given(object o) => o != null && !(o is Missing);

        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            var type = given(Type) ? (MsoControlType)Convert.ToInt32(Type) : MsoControlType.msoControlButton;
            // A control added with a built-in Id gets no built-in caption, face or behaviour here,
            // unlike Office, which takes them from the built-in control; the constructor of
            // CommandBarsImpl sets the captions of its controls by hand.
            CommandBarControlImpl c = type == MsoControlType.msoControlPopup ? new CommandBarPopupImpl(this) : new CommandBarButtonImpl(this);
            c.Type = type;
            c.Id = given(Id) ? Convert.ToInt32(Id) : 1;
            c.Parameter = given(Parameter) ? Parameter.ToString() : "";
            int at = given(Before) ? Math.Min(list.Count, Math.Max(0, Convert.ToInt32(Before) - 1)) : list.Count;
            list.Insert(at, c);
            return c;
        }

        internal CommandBarControl find(object Type, object Id, object Tag, object Visible, bool recursive)
        {
            foreach (CommandBarControlImpl c in list)
            {
                if ((!given(Type) || Convert.ToInt32(Type) == (int)c.Type) && (!given(Id) || Convert.ToInt32(Id) == c.Id)
                    && (!given(Tag) || Tag.ToString() == c.Tag) && (!given(Visible) || (bool)Visible == c.Visible))
                    return c;
                if (recursive && c is CommandBarPopupImpl p)
                {
                    CommandBarControl inner = ((CommandBarControlsImpl)p.Controls).find(Type, Id, Tag, Visible, true);
                    if (inner != null) return inner;
                }
            }
            return null;
        }
    }

    public interface CommandBarControl
    {
        int Id { get; }
        MsoControlType Type { get; }
        string Caption { get; set; }
        string Tag { get; set; }
        string Parameter { get; set; }
        string TooltipText { get; set; }
        bool BeginGroup { get; set; }
        bool Visible { get; set; }
        bool Enabled { get; set; }
        int Index { get; }
        dynamic Parent { get; }
        dynamic Application { get; }
        void Delete(object Temporary = null);
        /// <summary>Clicks the control, as the user does.</summary>
        void Execute();
    }

    public abstract class CommandBarControlImpl : CommandBarControl
    {
        private readonly CommandBarControlsImpl owner;
        protected CommandBarControlImpl(CommandBarControlsImpl owner) { this.owner = owner; }
        public int Id { get; internal set; }
        public MsoControlType Type { get; internal set; }
        public string Caption { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Parameter { get; set; } = "";
        public string TooltipText { get; set; } = "";
        public bool BeginGroup { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public int Index => owner.list.IndexOf(this) + 1;
        public dynamic Parent => owner.parent;
        public dynamic Application { get; set; }
        public void Delete(object Temporary = null) => owner.list.Remove(this);
        public abstract void Execute();
        public override string ToString() => Caption;
    }

    public interface CommandBarButton : CommandBarControl
    {
        MsoButtonState State { get; set; }
        MsoButtonStyle Style { get; set; }
        int FaceId { get; set; }
        event _CommandBarButtonEvents_ClickEventHandler Click;
    }

    public sealed class CommandBarButtonImpl : CommandBarControlImpl, CommandBarButton
    {
        internal CommandBarButtonImpl(CommandBarControlsImpl owner) : base(owner) { }
        public MsoButtonState State { get; set; }
        public MsoButtonStyle Style { get; set; }
        public int FaceId { get; set; }
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public override void Execute()
        {
            if (!Enabled) return;
            bool cancel = false;
            // Only handlers attached to Click run, and the CancelDefault they set is discarded, so
            // no built-in action ever follows, unlike Office, where executing a built-in control
            // such as File > Open carries out its command.
            Click?.Invoke(this, ref cancel);
        }
    }

    public interface CommandBarPopup : CommandBarControl
    {
        CommandBarControls Controls { get; }
    }

    public sealed class CommandBarPopupImpl : CommandBarControlImpl, CommandBarPopup
    {
        internal CommandBarPopupImpl(CommandBarControlsImpl owner) : base(owner) { Controls = new CommandBarControlsImpl(this); }
        public CommandBarControls Controls { get; }
        public override void Execute() { }
    }

    public interface DocumentProperties : IEnumerable
    {
        int Count { get; }
        DocumentProperty this[object Index] { get; }
        DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null);
    }

    public sealed class DocumentPropertiesImpl : DocumentProperties
    {
        internal readonly List<DocumentProperty> list = new List<DocumentProperty>();
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public DocumentProperty this[object Index] => Index is string s
            ? list.FirstOrDefault(p => string.Equals(p.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No document property " + s)
            : list[Convert.ToInt32(Index) - 1];

        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            if (list.Any(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new System.Runtime.InteropServices.COMException("A property named " + Name + " already exists");
            var d = new DocumentProperty(this, Name, Type is MsoDocProperties t ? t : (MsoDocProperties)Convert.ToInt32(Type ?? 4), Value);
            list.Add(d);
            return d;
        }
    }

    public class DocumentProperty
    {
        private readonly DocumentPropertiesImpl owner;
        internal DocumentProperty(DocumentPropertiesImpl owner, string name, MsoDocProperties type, object value) { this.owner = owner; Name = name; Type = type; Value = value; }
        public string Name { get; }
        public MsoDocProperties Type { get; }
        public dynamic Value { get; set; }
        public void Delete() => owner.list.Remove(this);
    }
}
