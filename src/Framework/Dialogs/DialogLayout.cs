// Client framework, dialogs part: the plain layout the dialogs share (a panel of buttons at the bottom).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    internal static class DialogLayout
    {
        /// <summary>
        /// Sets a form up as a fixed dialog and adds OK and Cancel at its bottom. onOK runs first and may
        /// refuse the OK by returning false; otherwise the form closes with DialogResult.OK.
        /// </summary>
        internal static Button[] AddOkCancel(Form form, Func<bool> onOK)
        {
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 36,
                Padding = new Padding(4)
            };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
            Button ok = new Button { Text = "OK", Width = 80 };
            ok.Click += (s, e) =>
            {
                if (onOK == null || onOK())
                {
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            form.Controls.Add(buttons);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return new Button[] { ok, cancel };
        }

        /// <summary>Adds a label and a control beneath it in a top-down flow panel.</summary>
        internal static T AddField<T>(Control parent, string caption, T control) where T : Control
        {
            if (caption != null)
                parent.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>A top-down flow panel that fills the rest of the form.</summary>
        internal static FlowLayoutPanel AddBody(Form form)
        {
            FlowLayoutPanel body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(8)
            };
            form.Controls.Add(body);
            body.BringToFront();
            return body;
        }
    }
}
