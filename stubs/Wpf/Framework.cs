// Stand-in for WPF (PresentationFramework, PresentationCore, WindowsFormsIntegration) under Mono, where WPF can't be
// had: the PresentationFramework part (framework elements, controls, panels, the window and the message box), plain
// in-memory: properties store their values, collections hold their items, events are raised by the members WPF
// raises them from (OnClick, OnMouseDoubleClick); nothing is drawn, laid out or waited for.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace System.Windows
{
    /// <summary>
    /// Imitates WPF's framework classes in memory under Mono: properties only store their values,
    /// and clicks, check changes and selection changes happen only when code calls the members that
    /// raise them. A dialog is an empty WinForms form whose OK and Cancel buttons click the
    /// window's default or cancel button through RaiseClick.
    /// </summary>
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum WindowStartupLocation
    {
        Manual,
        CenterScreen,
        CenterOwner
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>
    /// A window; a dialog is shown modally as an empty WinForms form standing for it (the form's Tag is the window),
    /// whose OK and Cancel press the window's default and cancel buttons (IsDefault, IsCancel).
    /// </summary>
    public class Window : ContentControl
    {
        public string Title { get; set; }
        public WindowStartupLocation WindowStartupLocation { get; set; }
        private System.Windows.Forms.Form _host;

        public bool? ShowDialog()
        {
            using (_host = new System.Windows.Forms.Form { Text = Title, Tag = this, ShowInTaskbar = false })
            {
                System.Windows.Forms.Button ok = new System.Windows.Forms.Button(), cancel = new System.Windows.Forms.Button();
                ok.Click += (s, e) => press(true);
                cancel.Click += (s, e) => press(false);
                _host.Controls.Add(ok);
                _host.Controls.Add(cancel);
                _host.AcceptButton = ok;
                _host.CancelButton = cancel;
                bool result = _host.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                _host = null;
                return result;
            }
        }

        private void press(bool ok)
        {
            Controls.Button b = find(Content, ok);
            // The WinForms result is set before the button's Click runs, so the default button
            // always ends the dialog as accepted whatever its handler does; in WPF, IsDefault
            // alone closes nothing, and only a handler that sets DialogResult to true ends the
            // dialog as accepted.
            _host.DialogResult = ok ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel;
            if (b != null)
                b.RaiseClick();
        }

        private static Controls.Button find(object e, bool isDefault)
        {
            Controls.Button b = e as Controls.Button;
            if (b != null && (isDefault ? b.IsDefault : b.IsCancel))
                return b;
            IEnumerable children = e is Controls.Panel ? (IEnumerable)((Controls.Panel)e).Children : e is ContentControl ? new[] { ((ContentControl)e).Content } : new object[0];
            foreach (object c in children)
                if ((b = find(c, isDefault)) != null)
                    return b;
            return null;
        }

        public void Close()
        {
            if (_host != null)
                _host.Close();
        }
    }

    /// <summary>A message box; nothing is shown: the message goes to the trace and the answer is OK.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            Trace.WriteLine("MessageBox: " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Input;

    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    public enum Dock
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs { }

    public class Control : FrameworkElement
    {
        public event MouseButtonEventHandler MouseDoubleClick;

        protected virtual void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            MouseDoubleClick?.Invoke(this, e);
        }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public class HeaderedContentControl : ContentControl
    {
        public object Header { get; set; }
    }

    public class TabItem : HeaderedContentControl
    {
    }

    public class ListBoxItem : ContentControl
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
    }

    public class TextBox : Primitives.TextBoxBase
    {
        public string Text { get; set; } = "";
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
    }

    public class Button : Primitives.ButtonBase
    {
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }

    public class CheckBox : Primitives.ToggleButton
    {
    }

    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new ItemCollection(this);
        }

        public ItemCollection Items { get; }

        internal virtual void OnItemsChanged()
        {
        }
    }

    /// <summary>The items of an items control.</summary>
    public sealed class ItemCollection : IEnumerable
    {
        private readonly List<object> _items = new List<object>();
        private readonly ItemsControl _owner;

        internal ItemCollection(ItemsControl owner)
        {
            _owner = owner;
        }

        public int Count => _items.Count;
        public object this[int index] => _items[index];

        public int Add(object newItem)
        {
            _items.Add(newItem);
            _owner.OnItemsChanged();
            return _items.Count - 1;
        }

        public void Remove(object removeItem)
        {
            _items.Remove(removeItem);
            _owner.OnItemsChanged();
        }

        public void Clear()
        {
            _items.Clear();
            _owner.OnItemsChanged();
        }

        public int IndexOf(object item) => item == null ? -1 : _items.IndexOf(item);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ListBox : Primitives.Selector
    {
    }

    public class ComboBox : Primitives.Selector
    {
    }

    public class TabControl : Primitives.Selector
    {
    }

    public abstract class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
    }

    /// <summary>The child elements of a panel.</summary>
    public class UIElementCollection : IEnumerable
    {
        private readonly List<UIElement> _items = new List<UIElement>();

        public int Count => _items.Count;
        public UIElement this[int index] => _items[index];

        public int Add(UIElement element)
        {
            // Null is stored like any other element here, while WPF's UIElementCollection.Add
            // throws ArgumentNullException.
            _items.Add(element);
            return _items.Count - 1;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; } = Orientation.Vertical;
    }

    public class DockPanel : Panel
    {
        private static readonly ConditionalWeakTable<UIElement, object> _docks = new ConditionalWeakTable<UIElement, object>();

        public static void SetDock(UIElement element, Dock dock)
        {
            _docks.Remove(element);
            _docks.Add(element, dock);
        }

        public static Dock GetDock(UIElement element)
        {
            object dock;
            return _docks.TryGetValue(element, out dock) ? (Dock)dock : Dock.Left;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class TextBoxBase : Control
    {
        public bool AcceptsReturn { get; set; }
    }

    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>What a click by the user does: raises Click.</summary>
        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }

        internal void RaiseClick()
        {
            OnClick();
        }
    }

    public class ToggleButton : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;

        /// <summary>A click toggles the check, then raises Click.</summary>
        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    /// <summary>An items control with one selected item; the selection follows the items.</summary>
    public abstract class Selector : ItemsControl
    {
        public event Controls.SelectionChangedEventHandler SelectionChanged;

        private object _selectedItem;
        private int _selectedIndex = -1;

        public object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                object was = _selectedItem;
                _selectedIndex = Items.IndexOf(value);
                _selectedItem = _selectedIndex < 0 ? null : value;
                // The event arguments here list no added or removed items, unlike WPF's
                // SelectionChangedEventArgs, which carry AddedItems and RemovedItems.
                if (was != _selectedItem && SelectionChanged != null)
                    SelectionChanged(this, new Controls.SelectionChangedEventArgs());
            }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { SelectedItem = value >= 0 && value < Items.Count ? Items[value] : null; }
        }

        internal override void OnItemsChanged()
        {
            SelectedItem = _selectedItem;
        }
    }
}
