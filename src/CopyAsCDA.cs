/*
 * A fixed-size dialog that asks the user for a table position and exposes the typed text through
 * tablePosition. All layout and text come from the form's resources. OK and Cancel each set
 * DialogResult and close the form, and Help opens a help topic. _cdaCheck is true from
 * construction until Dispose begins.
 */
#region Namespaces/Constants

using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using SAS.FM.Common;
#endregion

namespace PririTor
{
	#region Class CopyAsCDA

	/// <summary>
	/// Summary description for CopyAsCDA.
	/// </summary>
	public class CopyAsCDA : System.Windows.Forms.Form
	{
		#region Members
		private System.Windows.Forms.Button buttonCopyAsCDAOK;
		private System.Windows.Forms.Button buttonCopyAsCDACancel;
		private System.Windows.Forms.TextBox textBoxGetTablePosition;
		private System.Windows.Forms.Label tablePosLabel;
        /// <summary>
        /// This variable is left public because the FMInfo super class code references it.
        /// </summary>
		public bool _cdaCheck;
        

        /// <summary>
        /// Gets tablePosition value.
        /// </summary>
		public string tablePosition { get { return textBoxGetTablePosition.Text; } }
		private System.Windows.Forms.Button buttonCopyAsCDAHelp;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		#endregion

		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public CopyAsCDA()
		{
			//
			// Required for Windows Form Designer support
			//
			_cdaCheck = true;
			// Creates the text box, so tablePosition can't be read before this call returns.
			InitializeComponent();
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Cleared before anything else, so the flag reads false as soon as disposal starts, on
			// both the disposing and the finalizer path.
			_cdaCheck = false;
			// Components are released only on explicit disposal, not from a finalizer.
			if( disposing ) { if(components != null) components.Dispose(); }
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(CopyAsCDA));
			this.tablePosLabel = new System.Windows.Forms.Label();
			this.textBoxGetTablePosition = new System.Windows.Forms.TextBox();
			this.buttonCopyAsCDAOK = new System.Windows.Forms.Button();
			this.buttonCopyAsCDACancel = new System.Windows.Forms.Button();
			this.buttonCopyAsCDAHelp = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// tablePosLabel
			// 
			this.tablePosLabel.AccessibleDescription = resources.GetString("tablePosLabel.AccessibleDescription");
			this.tablePosLabel.AccessibleName = resources.GetString("tablePosLabel.AccessibleName");
			this.tablePosLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("tablePosLabel.Anchor")));
			this.tablePosLabel.AutoSize = ((bool)(resources.GetObject("tablePosLabel.AutoSize")));
			this.tablePosLabel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("tablePosLabel.Dock")));
			this.tablePosLabel.Enabled = ((bool)(resources.GetObject("tablePosLabel.Enabled")));
			this.tablePosLabel.Font = ((System.Drawing.Font)(resources.GetObject("tablePosLabel.Font")));
			this.tablePosLabel.Image = ((System.Drawing.Image)(resources.GetObject("tablePosLabel.Image")));
			this.tablePosLabel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("tablePosLabel.ImageAlign")));
			this.tablePosLabel.ImageIndex = ((int)(resources.GetObject("tablePosLabel.ImageIndex")));
			this.tablePosLabel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("tablePosLabel.ImeMode")));
			this.tablePosLabel.Location = ((System.Drawing.Point)(resources.GetObject("tablePosLabel.Location")));
			this.tablePosLabel.Name = "tablePosLabel";
			this.tablePosLabel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("tablePosLabel.RightToLeft")));
			this.tablePosLabel.Size = ((System.Drawing.Size)(resources.GetObject("tablePosLabel.Size")));
			this.tablePosLabel.TabIndex = ((int)(resources.GetObject("tablePosLabel.TabIndex")));
			this.tablePosLabel.Text = resources.GetString("tablePosLabel.Text");
			this.tablePosLabel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("tablePosLabel.TextAlign")));
			this.tablePosLabel.Visible = ((bool)(resources.GetObject("tablePosLabel.Visible")));
			// 
			// textBoxGetTablePosition
			// 
			this.textBoxGetTablePosition.AccessibleDescription = resources.GetString("textBoxGetTablePosition.AccessibleDescription");
			this.textBoxGetTablePosition.AccessibleName = resources.GetString("textBoxGetTablePosition.AccessibleName");
			this.textBoxGetTablePosition.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("textBoxGetTablePosition.Anchor")));
			this.textBoxGetTablePosition.AutoSize = ((bool)(resources.GetObject("textBoxGetTablePosition.AutoSize")));
			this.textBoxGetTablePosition.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("textBoxGetTablePosition.BackgroundImage")));
			this.textBoxGetTablePosition.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("textBoxGetTablePosition.Dock")));
			this.textBoxGetTablePosition.Enabled = ((bool)(resources.GetObject("textBoxGetTablePosition.Enabled")));
			this.textBoxGetTablePosition.Font = ((System.Drawing.Font)(resources.GetObject("textBoxGetTablePosition.Font")));
			this.textBoxGetTablePosition.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("textBoxGetTablePosition.ImeMode")));
			this.textBoxGetTablePosition.Location = ((System.Drawing.Point)(resources.GetObject("textBoxGetTablePosition.Location")));
			this.textBoxGetTablePosition.MaxLength = ((int)(resources.GetObject("textBoxGetTablePosition.MaxLength")));
			this.textBoxGetTablePosition.Multiline = ((bool)(resources.GetObject("textBoxGetTablePosition.Multiline")));
			this.textBoxGetTablePosition.Name = "textBoxGetTablePosition";
			this.textBoxGetTablePosition.PasswordChar = ((char)(resources.GetObject("textBoxGetTablePosition.PasswordChar")));
			this.textBoxGetTablePosition.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("textBoxGetTablePosition.RightToLeft")));
			this.textBoxGetTablePosition.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("textBoxGetTablePosition.ScrollBars")));
			this.textBoxGetTablePosition.Size = ((System.Drawing.Size)(resources.GetObject("textBoxGetTablePosition.Size")));
			this.textBoxGetTablePosition.TabIndex = ((int)(resources.GetObject("textBoxGetTablePosition.TabIndex")));
			this.textBoxGetTablePosition.Text = resources.GetString("textBoxGetTablePosition.Text");
			this.textBoxGetTablePosition.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("textBoxGetTablePosition.TextAlign")));
			this.textBoxGetTablePosition.Visible = ((bool)(resources.GetObject("textBoxGetTablePosition.Visible")));
			this.textBoxGetTablePosition.WordWrap = ((bool)(resources.GetObject("textBoxGetTablePosition.WordWrap")));
			// 
			// buttonCopyAsCDAOK
			// 
			this.buttonCopyAsCDAOK.AccessibleDescription = resources.GetString("buttonCopyAsCDAOK.AccessibleDescription");
			this.buttonCopyAsCDAOK.AccessibleName = resources.GetString("buttonCopyAsCDAOK.AccessibleName");
			this.buttonCopyAsCDAOK.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonCopyAsCDAOK.Anchor")));
			this.buttonCopyAsCDAOK.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonCopyAsCDAOK.BackgroundImage")));
			this.buttonCopyAsCDAOK.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonCopyAsCDAOK.Dock")));
			this.buttonCopyAsCDAOK.Enabled = ((bool)(resources.GetObject("buttonCopyAsCDAOK.Enabled")));
			this.buttonCopyAsCDAOK.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonCopyAsCDAOK.FlatStyle")));
			this.buttonCopyAsCDAOK.Font = ((System.Drawing.Font)(resources.GetObject("buttonCopyAsCDAOK.Font")));
			this.buttonCopyAsCDAOK.Image = ((System.Drawing.Image)(resources.GetObject("buttonCopyAsCDAOK.Image")));
			this.buttonCopyAsCDAOK.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCopyAsCDAOK.ImageAlign")));
			this.buttonCopyAsCDAOK.ImageIndex = ((int)(resources.GetObject("buttonCopyAsCDAOK.ImageIndex")));
			this.buttonCopyAsCDAOK.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonCopyAsCDAOK.ImeMode")));
			this.buttonCopyAsCDAOK.Location = ((System.Drawing.Point)(resources.GetObject("buttonCopyAsCDAOK.Location")));
			this.buttonCopyAsCDAOK.Name = "buttonCopyAsCDAOK";
			this.buttonCopyAsCDAOK.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonCopyAsCDAOK.RightToLeft")));
			this.buttonCopyAsCDAOK.Size = ((System.Drawing.Size)(resources.GetObject("buttonCopyAsCDAOK.Size")));
			this.buttonCopyAsCDAOK.TabIndex = ((int)(resources.GetObject("buttonCopyAsCDAOK.TabIndex")));
			this.buttonCopyAsCDAOK.Text = resources.GetString("buttonCopyAsCDAOK.Text");
			this.buttonCopyAsCDAOK.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCopyAsCDAOK.TextAlign")));
			this.buttonCopyAsCDAOK.Visible = ((bool)(resources.GetObject("buttonCopyAsCDAOK.Visible")));
			this.buttonCopyAsCDAOK.Click += new System.EventHandler(this.buttonCopyAsCDAOK_Click);
			// 
			// buttonCopyAsCDACancel
			// 
			this.buttonCopyAsCDACancel.AccessibleDescription = resources.GetString("buttonCopyAsCDACancel.AccessibleDescription");
			this.buttonCopyAsCDACancel.AccessibleName = resources.GetString("buttonCopyAsCDACancel.AccessibleName");
			this.buttonCopyAsCDACancel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonCopyAsCDACancel.Anchor")));
			this.buttonCopyAsCDACancel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonCopyAsCDACancel.BackgroundImage")));
			this.buttonCopyAsCDACancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCopyAsCDACancel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonCopyAsCDACancel.Dock")));
			this.buttonCopyAsCDACancel.Enabled = ((bool)(resources.GetObject("buttonCopyAsCDACancel.Enabled")));
			this.buttonCopyAsCDACancel.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonCopyAsCDACancel.FlatStyle")));
			this.buttonCopyAsCDACancel.Font = ((System.Drawing.Font)(resources.GetObject("buttonCopyAsCDACancel.Font")));
			this.buttonCopyAsCDACancel.Image = ((System.Drawing.Image)(resources.GetObject("buttonCopyAsCDACancel.Image")));
			this.buttonCopyAsCDACancel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCopyAsCDACancel.ImageAlign")));
			this.buttonCopyAsCDACancel.ImageIndex = ((int)(resources.GetObject("buttonCopyAsCDACancel.ImageIndex")));
			this.buttonCopyAsCDACancel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonCopyAsCDACancel.ImeMode")));
			this.buttonCopyAsCDACancel.Location = ((System.Drawing.Point)(resources.GetObject("buttonCopyAsCDACancel.Location")));
			this.buttonCopyAsCDACancel.Name = "buttonCopyAsCDACancel";
			this.buttonCopyAsCDACancel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonCopyAsCDACancel.RightToLeft")));
			this.buttonCopyAsCDACancel.Size = ((System.Drawing.Size)(resources.GetObject("buttonCopyAsCDACancel.Size")));
			this.buttonCopyAsCDACancel.TabIndex = ((int)(resources.GetObject("buttonCopyAsCDACancel.TabIndex")));
			this.buttonCopyAsCDACancel.Text = resources.GetString("buttonCopyAsCDACancel.Text");
			this.buttonCopyAsCDACancel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCopyAsCDACancel.TextAlign")));
			this.buttonCopyAsCDACancel.Visible = ((bool)(resources.GetObject("buttonCopyAsCDACancel.Visible")));
			this.buttonCopyAsCDACancel.Click += new System.EventHandler(this.buttonCopyAsCDACancel_Click);
			// 
			// buttonCopyAsCDAHelp
			// 
			this.buttonCopyAsCDAHelp.AccessibleDescription = resources.GetString("buttonCopyAsCDAHelp.AccessibleDescription");
			this.buttonCopyAsCDAHelp.AccessibleName = resources.GetString("buttonCopyAsCDAHelp.AccessibleName");
			this.buttonCopyAsCDAHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonCopyAsCDAHelp.Anchor")));
			this.buttonCopyAsCDAHelp.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonCopyAsCDAHelp.BackgroundImage")));
			this.buttonCopyAsCDAHelp.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonCopyAsCDAHelp.Dock")));
			this.buttonCopyAsCDAHelp.Enabled = ((bool)(resources.GetObject("buttonCopyAsCDAHelp.Enabled")));
			this.buttonCopyAsCDAHelp.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonCopyAsCDAHelp.FlatStyle")));
			this.buttonCopyAsCDAHelp.Font = ((System.Drawing.Font)(resources.GetObject("buttonCopyAsCDAHelp.Font")));
			this.buttonCopyAsCDAHelp.Image = ((System.Drawing.Image)(resources.GetObject("buttonCopyAsCDAHelp.Image")));
			this.buttonCopyAsCDAHelp.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCopyAsCDAHelp.ImageAlign")));
			this.buttonCopyAsCDAHelp.ImageIndex = ((int)(resources.GetObject("buttonCopyAsCDAHelp.ImageIndex")));
			this.buttonCopyAsCDAHelp.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonCopyAsCDAHelp.ImeMode")));
			this.buttonCopyAsCDAHelp.Location = ((System.Drawing.Point)(resources.GetObject("buttonCopyAsCDAHelp.Location")));
			this.buttonCopyAsCDAHelp.Name = "buttonCopyAsCDAHelp";
			this.buttonCopyAsCDAHelp.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonCopyAsCDAHelp.RightToLeft")));
			this.buttonCopyAsCDAHelp.Size = ((System.Drawing.Size)(resources.GetObject("buttonCopyAsCDAHelp.Size")));
			this.buttonCopyAsCDAHelp.TabIndex = ((int)(resources.GetObject("buttonCopyAsCDAHelp.TabIndex")));
			this.buttonCopyAsCDAHelp.Text = resources.GetString("buttonCopyAsCDAHelp.Text");
			this.buttonCopyAsCDAHelp.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCopyAsCDAHelp.TextAlign")));
			this.buttonCopyAsCDAHelp.Visible = ((bool)(resources.GetObject("buttonCopyAsCDAHelp.Visible")));
			this.buttonCopyAsCDAHelp.Click += new System.EventHandler(this.buttonCopyAsCDAHelp_Click);
			// 
			// CopyAsCDA
			// 
			this.AcceptButton = this.buttonCopyAsCDAOK;
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.CancelButton = this.buttonCopyAsCDACancel;
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.textBoxGetTablePosition);
			this.Controls.Add(this.buttonCopyAsCDAHelp);
			this.Controls.Add(this.buttonCopyAsCDACancel);
			this.Controls.Add(this.buttonCopyAsCDAOK);
			this.Controls.Add(this.tablePosLabel);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimizeBox = false;
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "CopyAsCDA";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.ResumeLayout(false);

		}
		#endregion
		#endregion
		#region Event Handler Methods
		/// <summary>
		/// When the form is shown with ShowDialog, Close hides it without disposing it, so the
		/// caller can still read tablePosition after ShowDialog returns OK.
		/// </summary>
		private void buttonCopyAsCDAOK_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// This button is also the form's CancelButton, so pressing Escape runs this handler too.
		/// </summary>
		private void buttonCopyAsCDACancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			Close();
		}
		/// <summary>
		 /// Handles Help button click
		 /// </summary>
		private void buttonCopyAsCDAHelp_Click(object sender, System.EventArgs e)
		{
			// The help target is the help file name, topic and extension joined in that order with
			// no separators.
			ApplicationControllerHelpLocator.DisplayTopic( Constants.HelpFile_Name + Constants.HelpTopic_WinCopyTable + Constants.HelpFile_Extension );
		}
		#endregion
	}
	#endregion // Class  CopyAsCDA
}
