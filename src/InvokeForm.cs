/*
 * Declares a form with no controls or handlers, 104 by 0 client pixels, placed manually at
 * -500,-500, above and left of the primary screen's origin.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace PririTor
{
    public class InvokeForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.Container components;

        public InvokeForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// The designer container is disposed only on the disposing path, not from finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            //
            // InvokeForm
            //
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(104, 0);
            this.Location = new System.Drawing.Point(-500, -500);
            this.Name = "InvokeForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "InvokeForm";
        }
    }
}
