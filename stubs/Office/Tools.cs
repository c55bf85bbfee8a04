// Stand-in for Office tools (host program): custom task panes (Microsoft.Office.Tools) and host controls on a
// worksheet (Microsoft.Office.Tools.Excel), kept in memory; a host button's click is raised by ApplicationClass.ClickShape.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        private bool visible;
        internal CustomTaskPane(System.Windows.Forms.UserControl control, string title, object window) { Control = control; Title = title; Window = window; }
        public System.Windows.Forms.UserControl Control { get; }
        public string Title { get; }
        public dynamic Window { get; }
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 300;
        public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }
        public event EventHandler VisibleChanged;

        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> list = new List<CustomTaskPane>();
        public int Count => list.Count;
        public CustomTaskPane this[int Index] => list[Index];
        public CustomTaskPane Add(System.Windows.Forms.UserControl control, string title) => Add(control, title, null);

        public CustomTaskPane Add(System.Windows.Forms.UserControl control, string title, object window)
        {
            var p = new CustomTaskPane(control, title, window);
            list.Add(p);
            return p;
        }

        public bool Remove(CustomTaskPane customTaskPane) => list.Remove(customTaskPane);
        public IEnumerator<CustomTaskPane> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Microsoft.Office.Tools.Excel
{
    using Microsoft.Office.Interop.Excel;

    /// <summary>Gives the host item (with its Controls) of a worksheet.</summary>
    public class ApplicationFactory
    {
        private readonly Dictionary<Interop.Excel.Worksheet, Worksheet> items = new Dictionary<Interop.Excel.Worksheet, Worksheet>();

        public Worksheet GetVstoObject(Interop.Excel.Worksheet worksheet)
        {
            if (!items.TryGetValue(worksheet, out var w))
                items[worksheet] = w = new Worksheet(worksheet);
            return w;
        }
    }

    public class Worksheet
    {
        internal Worksheet(Interop.Excel.Worksheet sheet) { InnerObject = sheet; Controls = new ControlCollection(sheet); }
        public Interop.Excel.Worksheet InnerObject { get; }
        public string Name => InnerObject.Name;
        public ControlCollection Controls { get; }
    }

    /// <summary>Windows Forms controls placed on a worksheet; each one is a shape of the sheet.</summary>
    public class ControlCollection : IEnumerable
    {
        private readonly Interop.Excel.Worksheet sheet;
        private readonly List<ControlSite> list = new List<ControlSite>();
        internal ControlCollection(Interop.Excel.Worksheet sheet) { this.sheet = sheet; }
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.Select(s => s.Control).ToList().GetEnumerator();

        public ControlSite AddControl(System.Windows.Forms.Control control, double left, double top, double width, double height, string name)
        {
            // A duplicate name gives an ArgumentException in this stub, whereas the Office tools
            // library throws ControlNameAlreadyExistsException.
            if (list.Any(s => s.Name == name))
                throw new ArgumentException("A control named " + name + " already exists");
            // This stub turns any control, whatever its type, into a button form control shape,
            // and only a Controls.Button gets its clicks; the Office tools library hosts the
            // Windows Forms control itself in an ActiveX container on the sheet.
            var shape = (ShapeImpl)sheet.Shapes.AddFormControl(XlFormControl.xlButtonControl, (int)left, (int)top, (int)width, (int)height);
            shape.Name = name;
            control.Name = name;
            shape.click = () => (control as Controls.Button)?.raiseClick();
            var site = new ControlSite(control, shape);
            list.Add(site);
            return site;
        }

        public void Remove(string name)
        {
            ControlSite s = list.FirstOrDefault(x => x.Name == name);
            if (s == null) return;
            s.shape.Delete();
            list.Remove(s);
        }
    }

    public class ControlSite
    {
        internal readonly ShapeImpl shape;
        internal ControlSite(System.Windows.Forms.Control control, ShapeImpl shape) { Control = control; this.shape = shape; }
        public System.Windows.Forms.Control Control { get; }
        public string Name => shape.Name;
        /// <summary>
        /// Shadow is only stored here and draws nothing, unlike the Office tools library, where it
        /// shows or hides the control's shadow.
        /// </summary>
        public bool Shadow { get; set; }
        public void Delete() => shape.Delete();
    }
}

namespace Microsoft.Office.Tools.Excel.Controls
{
    /// <summary>A Windows Forms button hosted on a worksheet.</summary>
    public class Button : System.Windows.Forms.Button
    {
        internal void raiseClick() => OnClick(EventArgs.Empty);
    }
}
