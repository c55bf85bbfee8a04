/*
 * A modal dialog for choosing a percentage or an offset adjustment and previewing the result it
 * would give. The caller passes in an AdjustData, which the dialog edits in place and exposes as
 * adjustData. Radio, text box and check box handlers keep that object's type, proportional flag
 * and value in step with the controls. Each edit asks the spreading helper for the selected and
 * resulting values to show. On OK the typed text is parsed into adjustData, and a parse failure
 * turns the result into Abort.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;

using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace PririTor
{
	/// <summary>
	/// Description of AdjustDialog.
	/// </summary>
	public class AdjustDialog : Form
	{
		private SpreadingHelperInterface _shi;
		/// <summary>
		/// Set only in the constructor, from the first preview call; later previews do not update
		/// it.
		/// </summary>
		public SpreadReturnCode AdjustRC;

		public AdjustDialog(SpreadingHelperInterface shi, AdjustData adj, bool disableProportion)
		{
			_rmT = new System.Resources.ResourceManager("PririTor.Translate", this.GetType().Assembly);
			InitializeComponent();
			AdjustRC = SpreadReturnCode.unknown;

			enableProportion = !disableProportion;

			// adjustData and _shi must be set before the controls below are changed, because
			// setting Checked or Text fires the change handlers, and those read both fields.
			adjustData = adj;
			_shi = shi;
			//fix up the controls according to the value in the passed in adjust data...
			if (adj.adjustType == AdjustType.perCent)
			{
				// Checking this radio fires rbPercentage_CheckedChanged, which sets
				// adjustData.adjustType to perCent.
				this.rbMultiplier.Checked = true;
				this.tbMultiplier.Enabled = true;
				this.tbMultiplier.Text = adj.adjustValue.ToString();
				this.tbAdd.Enabled = false;
				this.tbAdd.Text = "";
				this.cbProportional.Enabled = false;
				this.cbProportional.Checked = false;
			}
			else //offset
			{
				this.rbOffset.Checked = true;
				this.tbAdd.Enabled = true;
				this.tbAdd.Text = adj.adjustValue.ToString();
				this.cbProportional.Enabled = enableProportion;
				// This raises cbProportional_CheckedChanged, which copies the same flag back into
				// adjustData and refreshes the preview.
				this.cbProportional.Checked = adj.adjustProportional;
				this.tbMultiplier.Enabled = false;
				this.tbMultiplier.Text = "";
			}
			//To make call to see what the adjustment resulted in, need to set the AdjustData object
			//to the same type...
			adjustData.adjustType = adj.adjustType;
			double originalValue = 0;
			double adjustedValue = 0;
			{
				WriteBackResponseHandler wbrh = new WriteBackResponseHandler();
				// The same adj object is previewed here, so the selected and result boxes are
				// filled even when no text change has fired.
				AdjustRC = _shi.processAdjustmentChange(wbrh, false, adj, out originalValue, out adjustedValue);
				this.tbSelectedValue.Text = originalValue.ToString();
				this.tbResultValue.Text = adjustedValue.ToString();
			}

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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

		#region Windows Forms Designer generated code

		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdjustDialog));
			this.rbMultiplier = new System.Windows.Forms.RadioButton();
			this.rbOffset = new System.Windows.Forms.RadioButton();
			this.tbMultiplier = new System.Windows.Forms.TextBox();
			this.tbAdd = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnHelp = new System.Windows.Forms.Button();
			this.tbSelectedValue = new System.Windows.Forms.TextBox();
			this.tbResultValue = new System.Windows.Forms.TextBox();
			this.lbSelectedValue = new System.Windows.Forms.Label();
			this.lbResultValue = new System.Windows.Forms.Label();
			this.cbProportional = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// rbMultiplier
			// 
			resources.ApplyResources(this.rbMultiplier, "rbMultiplier");
			this.rbMultiplier.Name = "rbMultiplier";
			this.rbMultiplier.CheckedChanged += new System.EventHandler(this.rbPercentage_CheckedChanged);
			// 
			// rbOffset
			// 
			resources.ApplyResources(this.rbOffset, "rbOffset");
			this.rbOffset.Name = "rbOffset";
			this.rbOffset.CheckedChanged += new System.EventHandler(this.rbOffset_CheckedChanged);
			// 
			// tbPercentage
			// 
			resources.ApplyResources(this.tbMultiplier, "tbMultiplier");
			this.tbMultiplier.Name = "tbMultiplier";
			this.tbMultiplier.TextChanged += new System.EventHandler(this.tbPercentage_TextChanged);
			// 
			// tbAdd
			// 
			resources.ApplyResources(this.tbAdd, "tbAdd");
			this.tbAdd.Name = "tbAdd";
			this.tbAdd.TextChanged += new System.EventHandler(this.tbAdd_TextChanged);
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.Name = "btnOK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			// 
			// btnHelp
			// 
			resources.ApplyResources(this.btnHelp, "btnHelp");
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
			// 
			// tbSelectedValue
			// 
			resources.ApplyResources(this.tbSelectedValue, "tbSelectedValue");

			this.tbSelectedValue.Name = "tbSelectedValue";
			// 
			// tbResultValue
			// 
			resources.ApplyResources(this.tbResultValue, "tbResultValue");
			this.tbResultValue.Name = "tbResultValue";
			// 
			// lbSelectedValue
			// 
			resources.ApplyResources(this.lbSelectedValue, "lbSelectedValue");
			this.lbSelectedValue.Name = "lbSelectedValue";
			// 
			// lbResultValue
			// 
			resources.ApplyResources(this.lbResultValue, "lbResultValue");
			this.lbResultValue.Name = "lbResultValue";
			// 
			// cbProportional
			// 
			resources.ApplyResources(this.cbProportional, "cbProportional");
			this.cbProportional.Name = "cbProportional";
			this.cbProportional.UseVisualStyleBackColor = true;
			this.cbProportional.CheckedChanged += new System.EventHandler(this.cbProportional_CheckedChanged);
			// 
			// AdjustDialog
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.cbProportional);
			this.Controls.Add(this.lbResultValue);
			this.Controls.Add(this.lbSelectedValue);
			this.Controls.Add(this.tbAdd);
			this.Controls.Add(this.tbResultValue);
			this.Controls.Add(this.tbMultiplier);
			this.Controls.Add(this.tbSelectedValue);
			this.Controls.Add(this.rbOffset);
			this.Controls.Add(this.rbMultiplier);
			this.Controls.Add(this.btnHelp);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Name = "AdjustDialog";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void rbPercentage_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rbMultiplier.Checked == true)
			{
				this.adjustData.adjustType = AdjustType.perCent;
				this.tbMultiplier.Enabled = true;
			}
			else
			{
				this.tbMultiplier.Enabled = false;
				this.tbMultiplier.Text = "";
			}
		}
		/** Method to convert the string in the text boxes into their double equivalent for passage back.
		 * Returns false if it fails to convert the string into a double 
		 * Note that the caller deals with the message/failure
		 */
		private bool getValueFromText(AdjustData ad)
		{
			// The value is reset first, so a failed parse leaves adjustValue at 0 instead of an
			// older value; for example, "abc" returns false with 0, and "1.5" returns true with
			// 1.5.
			ad.adjustValue = 0;
			string valueString = null;
			bool retCode = true;
			if (ad.adjustType == AdjustType.perCent)
			{
				valueString = this.tbMultiplier.Text;
			}
			else //offset
			{
				valueString = this.tbAdd.Text;
			}
			double d;
			if (valueString == null)
			{
				retCode = false;
			}
			else if (double.TryParse(valueString, out d) == false)
			{
				retCode = false;
			}
			else
			{
				ad.adjustValue = d;
			}
			return retCode;

		}
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			if (getValueFromText(this.adjustData) == false)
			{
				AppMessageBox.Show(_rmT.GetString("FMSAdjustInputStringFailure"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
				// The OK button already carries DialogResult.OK; replacing it with Abort here
				// closes the modal dialog with Abort, so the caller can tell a bad entry from a
				// good one.
				this.DialogResult = DialogResult.Abort;
			}
		}
		private void setSelectedAdjustedTextFields()
		{
			double originalValue = 0;
			double adjustedValue = 0;
			// The parse result is ignored, so text that does not parse is previewed as a value of
			// 0.
			getValueFromText(this.adjustData);
			WriteBackResponseHandler wbrh = new WriteBackResponseHandler();
			_shi.processAdjustmentChange(wbrh, false, this.adjustData, out originalValue, out adjustedValue);

			this.tbSelectedValue.Text = originalValue.ToString();
			this.tbResultValue.Text = adjustedValue.ToString();
		}
		/// <summary>
		/// Unchecking offset clears the offset text and unchecks proportional, and that check
		/// change resets adjustData.adjustProportional to false and reruns the preview.
		/// </summary>
		private void rbOffset_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rbOffset.Checked == true)
			{
				adjustData.adjustType = AdjustType.offset;
				tbAdd.Enabled = true;
				// Proportional can be enabled only when the caller did not pass disableProportion.
				cbProportional.Enabled = enableProportion;
			}
			else
			{
				tbAdd.Enabled = false;
				tbAdd.Text = "";
				cbProportional.Enabled = false;
				cbProportional.Checked = false;
			}
		}

		private void tbPercentage_TextChanged(object sender, System.EventArgs e)
		{
			setSelectedAdjustedTextFields();
		}

		private void tbAdd_TextChanged(object sender, System.EventArgs e)
		{
			setSelectedAdjustedTextFields();
		}

		private void cbProportional_CheckedChanged(object sender, EventArgs e)
		{
			adjustData.adjustProportional = cbProportional.Checked;
			setSelectedAdjustedTextFields();
		}

		private void btnHelp_Click(object sender, EventArgs e)
		{
			ApplicationControllerHelpLocator.DisplayTopic(Constants.HelpFile_Name + Constants.HelpTopic_WinAdjustValues + Constants.HelpFile_Extension);
		}
		/// <summary>
		/// The inverse of the constructor's disableProportion argument; it decides whether the
		/// proportional box may be enabled in offset mode.
		/// </summary>
		bool enableProportion;
		System.Resources.ResourceManager _rmT;

		private System.Windows.Forms.RadioButton rbMultiplier;
		private System.Windows.Forms.RadioButton rbOffset;
		public TextBox tbMultiplier;
		public TextBox tbAdd;
		private Button btnOK;
		private Button btnCancel;
		private Button btnHelp;
		public AdjustData adjustData;
		private TextBox tbSelectedValue;
		private TextBox tbResultValue;
		private Label lbSelectedValue;
		private Label lbResultValue;
		private System.ComponentModel.Container components;
		private CheckBox cbProportional;
	}
}
