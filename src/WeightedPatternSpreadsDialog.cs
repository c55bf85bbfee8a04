/*
 * A Windows Forms dialog that collects one weight or one Excel cell reference for each destination
 * tuple of a spread. The constructor builds one list row per destination tuple array, and adds a
 * column only for hierarchy positions whose members differ between those arrays. Text typed in the
 * entry box is split on commas and repeated across the rows. In Pattern mode each entry is first
 * expanded through Excel into individual cell addresses. The values property reads each row's
 * first column as a number, or as the numeric content of the referenced cell. OK accepts only a
 * total that is not NaN and not zero, and exactly 100 after rounding when percentages are checked.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

using Excel = Microsoft.Office.Interop.Excel;

using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Common;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    public class WeightedPatternSpreadsDialog : System.Windows.Forms.Form
	{

		/// <summary>
		/// Selects the parsing, labels, validation and help topic: Weighted rows hold typed
		/// numbers, Pattern rows hold cell addresses whose current values are used.
		/// </summary>
		public enum LaunchReason { Weighted, Pattern };

		private LaunchReason _launchReason;

		private ResourceManager _rmT;

		private Excel.Application _application;

		private Button btnOK;
		private Label lSpreadDestinations;
		private Label lWeightedPatternEntry;
		private TextBox tbWeightedPatternEntry;
		private Button btnCancel;
		private ListView lvSpreadDestinations;
		private Label lDistributed;
		private Label lDistributedValue;
		private CheckBox cbUsePercentages;
		private Label lSpreadSources;
		private Button btnHelp;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

		/// <summary>
		/// Returns one entry per list row in row order. A row that fails to parse, or whose cell
		/// holds neither a double nor a decimal, yields NaN instead of throwing. Pattern mode
		/// queries Excel on every read, so the result follows the live cell contents.
		/// </summary>
		public double[] values
		{
			get
			{
				double[] results = new double[lvSpreadDestinations.Items.Count];

				for (int i=0; i<lvSpreadDestinations.Items.Count; i++)
				{
					try
					{
						string value = lvSpreadDestinations.Items[i].SubItems[0].Text;
						if (_launchReason == LaunchReason.Weighted)
						{
							results[i]	= double.Parse(value);	
						}
						else if (_launchReason == LaunchReason.Pattern)
						{
							// The text is an address produced by
							// tbWeightedPatternEntry_TextChanged and may be sheet-qualified; the
							// empty string left by a failed entry makes this call throw, which the
							// catch turns into NaN.
							Excel.Range range = _application.get_Range(value, System.Reflection.Missing.Value);
							object cellValue = ExcelRangeHelper.getValue(range);
							if (cellValue is double)
							{
								results[i] = (double)ExcelRangeHelper.getValue(range);
							}
							else if (cellValue is decimal)
							{
								results[i] = decimal.ToDouble((decimal)cellValue);
							}
							else
							{
								results[i] = double.NaN;
							}
						}
					}
					catch (Exception)
					{
						results[i] = double.NaN;
					}
				}
				return results;
			}
		}

		/// <summary>
		/// One NaN row makes the whole total NaN. For example, values {2, 3, NaN} give NaN and {2,
		/// 3, 5} give 10. An empty list gives 0.0, which updateDistributedValues and btnOK_Click
		/// reject like NaN.
		/// </summary>
		public double total
		{
			get
			{
				double[] values = this.values;
				double total = 0.0;

				for (int i=0; i<values.Length; i++)
				{
					if (double.IsNaN(values[i]))
					{
						return double.NaN;
					}
					total += values[i];
				}
				return total;
			}
		}

		public WeightedPatternSpreadsDialog(LaunchReason launchReason, ArrayList destinationTupleArrays, Excel.Application application)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

			_launchReason = launchReason;
			_application  = application;

			_rmT = new ResourceManager("PririTor.Translate", GetType().Assembly);

			if (_launchReason == LaunchReason.Pattern)
			{
				Text = _rmT.GetString("FMSSpreadsPatternTitle");
				lWeightedPatternEntry.Text = _rmT.GetString("FMSSpreadsPatternCellValueEntry");
				cbUsePercentages.Visible	= false;
				lDistributed.Text = _rmT.GetString("FMSSpreadsPatternTotals");
				lvSpreadDestinations.Columns.Add(_rmT.GetString("FMSSpreadsPatternCellColumn"), 75, HorizontalAlignment.Left);
			}
			else if (_launchReason == LaunchReason.Weighted)
			{
				Text = _rmT.GetString("FMSSpreadsWeightedTitle");
				lDistributed.Text = _rmT.GetString("FMSSpreadsWeightedTotals");
				lvSpreadDestinations.Columns.Add(_rmT.GetString("FMSSpreadsWeightedCellColumn"), 75, HorizontalAlignment.Left);
				// Must come after the first column is added, because it renames Columns[0]. It
				// gives the label and header their weight or percentage text at startup.
				flipWeightPercentageMode();
			}

			// Collects the positions where any array's member Id differs from the first array's
			// member Id. For example, [A,X] and [A,Y] collect only index 1. Every array is indexed
			// in step with the first, so all arrays are taken to have its length.
			ArrayList duplicateIndices = new ArrayList();
			foreach (TupleHM[] destinationTupleArray in destinationTupleArrays)
			{
				for (int i=0; i<destinationTupleArray.Length; i++)
				{
					if (!duplicateIndices.Contains(i))
					{
						if (destinationTupleArray[i].member.Id != ((TupleHM[])destinationTupleArrays[0])[i].member.Id)
						{
							duplicateIndices.Add(i);
						}
					}
				}
			}


			for (int i=0; i<((TupleHM[])destinationTupleArrays[0]).Length; i++)
			{
				if (duplicateIndices.Contains(i))
				{
					lvSpreadDestinations.Columns.Add(((TupleHM[])destinationTupleArrays[0])[i].hierarchy.getDisplayString(MetaDataEntity.DisplayMode.UNIQUE_NAME, ""), 100, HorizontalAlignment.Left);
				}
			}

			foreach (TupleHM[] settings in destinationTupleArrays) 
			{
				ArrayList values = new ArrayList();
				// The empty first cell is the slot the entry handler fills; the following cells
				// line up with the varying-hierarchy columns added above.
				values.Add("");
				for (int i = 0; i < settings.Length; i++)
				{
					if (duplicateIndices.Contains (i)) 
					{
						values.Add (settings [i].member.getDisplayString(MetaDataEntity.DisplayMode.UNIQUE_NAME, false));
					}
				}
				ListViewItem item = new ListViewItem((string[])values.ToArray(typeof(string)));
				lvSpreadDestinations.Items.Add (item);
			}

			// Every slot is still empty and reads as NaN here, so the label starts out showing the
			// invalid-entry text.
			updateDistributedValues();
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(WeightedPatternSpreadsDialog));
			this.lSpreadDestinations = new System.Windows.Forms.Label();
			this.lWeightedPatternEntry = new System.Windows.Forms.Label();
			this.tbWeightedPatternEntry = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lvSpreadDestinations = new System.Windows.Forms.ListView();
			this.cbUsePercentages = new System.Windows.Forms.CheckBox();
			this.lDistributed = new System.Windows.Forms.Label();
			this.lDistributedValue = new System.Windows.Forms.Label();
			this.lSpreadSources = new System.Windows.Forms.Label();
			this.btnHelp = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lSpreadDestinations
			// 
			this.lSpreadDestinations.AccessibleDescription = ((string)(resources.GetObject("lSpreadDestinations.AccessibleDescription")));
			this.lSpreadDestinations.AccessibleName = ((string)(resources.GetObject("lSpreadDestinations.AccessibleName")));
			this.lSpreadDestinations.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lSpreadDestinations.Anchor")));
			this.lSpreadDestinations.AutoSize = ((bool)(resources.GetObject("lSpreadDestinations.AutoSize")));
			this.lSpreadDestinations.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lSpreadDestinations.Dock")));
			this.lSpreadDestinations.Enabled = ((bool)(resources.GetObject("lSpreadDestinations.Enabled")));
			this.lSpreadDestinations.Font = ((System.Drawing.Font)(resources.GetObject("lSpreadDestinations.Font")));
			this.lSpreadDestinations.Image = ((System.Drawing.Image)(resources.GetObject("lSpreadDestinations.Image")));
			this.lSpreadDestinations.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lSpreadDestinations.ImageAlign")));
			this.lSpreadDestinations.ImageIndex = ((int)(resources.GetObject("lSpreadDestinations.ImageIndex")));
			this.lSpreadDestinations.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lSpreadDestinations.ImeMode")));
			this.lSpreadDestinations.Location = ((System.Drawing.Point)(resources.GetObject("lSpreadDestinations.Location")));
			this.lSpreadDestinations.Name = "lSpreadDestinations";
			this.lSpreadDestinations.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lSpreadDestinations.RightToLeft")));
			this.lSpreadDestinations.Size = ((System.Drawing.Size)(resources.GetObject("lSpreadDestinations.Size")));
			this.lSpreadDestinations.TabIndex = ((int)(resources.GetObject("lSpreadDestinations.TabIndex")));
			this.lSpreadDestinations.Text = resources.GetString("lSpreadDestinations.Text");
			this.lSpreadDestinations.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lSpreadDestinations.TextAlign")));
			this.lSpreadDestinations.Visible = ((bool)(resources.GetObject("lSpreadDestinations.Visible")));
			// 
			// lWeightedPatternEntry
			// 
			this.lWeightedPatternEntry.AccessibleDescription = ((string)(resources.GetObject("lWeightedPatternEntry.AccessibleDescription")));
			this.lWeightedPatternEntry.AccessibleName = ((string)(resources.GetObject("lWeightedPatternEntry.AccessibleName")));
			this.lWeightedPatternEntry.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lWeightedPatternEntry.Anchor")));
			this.lWeightedPatternEntry.AutoSize = ((bool)(resources.GetObject("lWeightedPatternEntry.AutoSize")));
			this.lWeightedPatternEntry.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lWeightedPatternEntry.Dock")));
			this.lWeightedPatternEntry.Enabled = ((bool)(resources.GetObject("lWeightedPatternEntry.Enabled")));
			this.lWeightedPatternEntry.Font = ((System.Drawing.Font)(resources.GetObject("lWeightedPatternEntry.Font")));
			this.lWeightedPatternEntry.Image = ((System.Drawing.Image)(resources.GetObject("lWeightedPatternEntry.Image")));
			this.lWeightedPatternEntry.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lWeightedPatternEntry.ImageAlign")));
			this.lWeightedPatternEntry.ImageIndex = ((int)(resources.GetObject("lWeightedPatternEntry.ImageIndex")));
			this.lWeightedPatternEntry.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lWeightedPatternEntry.ImeMode")));
			this.lWeightedPatternEntry.Location = ((System.Drawing.Point)(resources.GetObject("lWeightedPatternEntry.Location")));
			this.lWeightedPatternEntry.Name = "lWeightedPatternEntry";
			this.lWeightedPatternEntry.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lWeightedPatternEntry.RightToLeft")));
			this.lWeightedPatternEntry.Size = ((System.Drawing.Size)(resources.GetObject("lWeightedPatternEntry.Size")));
			this.lWeightedPatternEntry.TabIndex = ((int)(resources.GetObject("lWeightedPatternEntry.TabIndex")));
			this.lWeightedPatternEntry.Text = resources.GetString("lWeightedPatternEntry.Text");
			this.lWeightedPatternEntry.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lWeightedPatternEntry.TextAlign")));
			this.lWeightedPatternEntry.Visible = ((bool)(resources.GetObject("lWeightedPatternEntry.Visible")));
			// 
			// tbWeightedPatternEntry
			// 
			this.tbWeightedPatternEntry.AccessibleDescription = ((string)(resources.GetObject("tbWeightedPatternEntry.AccessibleDescription")));
			this.tbWeightedPatternEntry.AccessibleName = ((string)(resources.GetObject("tbWeightedPatternEntry.AccessibleName")));
			this.tbWeightedPatternEntry.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("tbWeightedPatternEntry.Anchor")));
			this.tbWeightedPatternEntry.AutoSize = ((bool)(resources.GetObject("tbWeightedPatternEntry.AutoSize")));
			this.tbWeightedPatternEntry.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("tbWeightedPatternEntry.BackgroundImage")));
			this.tbWeightedPatternEntry.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("tbWeightedPatternEntry.Dock")));
			this.tbWeightedPatternEntry.Enabled = ((bool)(resources.GetObject("tbWeightedPatternEntry.Enabled")));
			this.tbWeightedPatternEntry.Font = ((System.Drawing.Font)(resources.GetObject("tbWeightedPatternEntry.Font")));
			this.tbWeightedPatternEntry.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("tbWeightedPatternEntry.ImeMode")));
			this.tbWeightedPatternEntry.Location = ((System.Drawing.Point)(resources.GetObject("tbWeightedPatternEntry.Location")));
			this.tbWeightedPatternEntry.MaxLength = ((int)(resources.GetObject("tbWeightedPatternEntry.MaxLength")));
			this.tbWeightedPatternEntry.Multiline = ((bool)(resources.GetObject("tbWeightedPatternEntry.Multiline")));
			this.tbWeightedPatternEntry.Name = "tbWeightedPatternEntry";
			this.tbWeightedPatternEntry.PasswordChar = ((char)(resources.GetObject("tbWeightedPatternEntry.PasswordChar")));
			this.tbWeightedPatternEntry.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("tbWeightedPatternEntry.RightToLeft")));
			this.tbWeightedPatternEntry.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("tbWeightedPatternEntry.ScrollBars")));
			this.tbWeightedPatternEntry.Size = ((System.Drawing.Size)(resources.GetObject("tbWeightedPatternEntry.Size")));
			this.tbWeightedPatternEntry.TabIndex = ((int)(resources.GetObject("tbWeightedPatternEntry.TabIndex")));
			this.tbWeightedPatternEntry.Text = resources.GetString("tbWeightedPatternEntry.Text");
			this.tbWeightedPatternEntry.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("tbWeightedPatternEntry.TextAlign")));
			this.tbWeightedPatternEntry.Visible = ((bool)(resources.GetObject("tbWeightedPatternEntry.Visible")));
			this.tbWeightedPatternEntry.WordWrap = ((bool)(resources.GetObject("tbWeightedPatternEntry.WordWrap")));
			this.tbWeightedPatternEntry.TextChanged += new System.EventHandler(this.tbWeightedPatternEntry_TextChanged);
			// 
			// btnOK
			// 
			this.btnOK.AccessibleDescription = ((string)(resources.GetObject("btnOK.AccessibleDescription")));
			this.btnOK.AccessibleName = ((string)(resources.GetObject("btnOK.AccessibleName")));
			this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("btnOK.Anchor")));
			this.btnOK.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnOK.BackgroundImage")));
			this.btnOK.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("btnOK.Dock")));
			this.btnOK.Enabled = ((bool)(resources.GetObject("btnOK.Enabled")));
			this.btnOK.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("btnOK.FlatStyle")));
			this.btnOK.Font = ((System.Drawing.Font)(resources.GetObject("btnOK.Font")));
			this.btnOK.Image = ((System.Drawing.Image)(resources.GetObject("btnOK.Image")));
			this.btnOK.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnOK.ImageAlign")));
			this.btnOK.ImageIndex = ((int)(resources.GetObject("btnOK.ImageIndex")));
			this.btnOK.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("btnOK.ImeMode")));
			this.btnOK.Location = ((System.Drawing.Point)(resources.GetObject("btnOK.Location")));
			this.btnOK.Name = "btnOK";
			this.btnOK.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("btnOK.RightToLeft")));
			this.btnOK.Size = ((System.Drawing.Size)(resources.GetObject("btnOK.Size")));
			this.btnOK.TabIndex = ((int)(resources.GetObject("btnOK.TabIndex")));
			this.btnOK.Text = resources.GetString("btnOK.Text");
			this.btnOK.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnOK.TextAlign")));
			this.btnOK.Visible = ((bool)(resources.GetObject("btnOK.Visible")));
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.AccessibleDescription = ((string)(resources.GetObject("btnCancel.AccessibleDescription")));
			this.btnCancel.AccessibleName = ((string)(resources.GetObject("btnCancel.AccessibleName")));
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("btnCancel.Anchor")));
			this.btnCancel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnCancel.BackgroundImage")));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("btnCancel.Dock")));
			this.btnCancel.Enabled = ((bool)(resources.GetObject("btnCancel.Enabled")));
			this.btnCancel.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("btnCancel.FlatStyle")));
			this.btnCancel.Font = ((System.Drawing.Font)(resources.GetObject("btnCancel.Font")));
			this.btnCancel.Image = ((System.Drawing.Image)(resources.GetObject("btnCancel.Image")));
			this.btnCancel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnCancel.ImageAlign")));
			this.btnCancel.ImageIndex = ((int)(resources.GetObject("btnCancel.ImageIndex")));
			this.btnCancel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("btnCancel.ImeMode")));
			this.btnCancel.Location = ((System.Drawing.Point)(resources.GetObject("btnCancel.Location")));
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("btnCancel.RightToLeft")));
			this.btnCancel.Size = ((System.Drawing.Size)(resources.GetObject("btnCancel.Size")));
			this.btnCancel.TabIndex = ((int)(resources.GetObject("btnCancel.TabIndex")));
			this.btnCancel.Text = resources.GetString("btnCancel.Text");
			this.btnCancel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnCancel.TextAlign")));
			this.btnCancel.Visible = ((bool)(resources.GetObject("btnCancel.Visible")));
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// lvSpreadDestinations
			// 
			this.lvSpreadDestinations.AccessibleDescription = ((string)(resources.GetObject("lvSpreadDestinations.AccessibleDescription")));
			this.lvSpreadDestinations.AccessibleName = ((string)(resources.GetObject("lvSpreadDestinations.AccessibleName")));
			this.lvSpreadDestinations.Alignment = ((System.Windows.Forms.ListViewAlignment)(resources.GetObject("lvSpreadDestinations.Alignment")));
			this.lvSpreadDestinations.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lvSpreadDestinations.Anchor")));
			this.lvSpreadDestinations.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lvSpreadDestinations.BackgroundImage")));
			this.lvSpreadDestinations.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lvSpreadDestinations.Dock")));
			this.lvSpreadDestinations.Enabled = ((bool)(resources.GetObject("lvSpreadDestinations.Enabled")));
			this.lvSpreadDestinations.Font = ((System.Drawing.Font)(resources.GetObject("lvSpreadDestinations.Font")));
			this.lvSpreadDestinations.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lvSpreadDestinations.ImeMode")));
			this.lvSpreadDestinations.LabelWrap = ((bool)(resources.GetObject("lvSpreadDestinations.LabelWrap")));
			this.lvSpreadDestinations.Location = ((System.Drawing.Point)(resources.GetObject("lvSpreadDestinations.Location")));
			this.lvSpreadDestinations.Name = "lvSpreadDestinations";
			this.lvSpreadDestinations.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lvSpreadDestinations.RightToLeft")));
			this.lvSpreadDestinations.Size = ((System.Drawing.Size)(resources.GetObject("lvSpreadDestinations.Size")));
			this.lvSpreadDestinations.TabIndex = ((int)(resources.GetObject("lvSpreadDestinations.TabIndex")));
			this.lvSpreadDestinations.Text = resources.GetString("lvSpreadDestinations.Text");
			this.lvSpreadDestinations.View = System.Windows.Forms.View.Details;
			this.lvSpreadDestinations.Visible = ((bool)(resources.GetObject("lvSpreadDestinations.Visible")));
			this.lvSpreadDestinations.SelectedIndexChanged += new System.EventHandler(this.lvSpreadDestinations_SelectedIndexChanged);
			// 
			// cbUsePercentages
			// 
			this.cbUsePercentages.AccessibleDescription = ((string)(resources.GetObject("cbUsePercentages.AccessibleDescription")));
			this.cbUsePercentages.AccessibleName = ((string)(resources.GetObject("cbUsePercentages.AccessibleName")));
			this.cbUsePercentages.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("cbUsePercentages.Anchor")));
			this.cbUsePercentages.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("cbUsePercentages.Appearance")));
			this.cbUsePercentages.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("cbUsePercentages.BackgroundImage")));
			this.cbUsePercentages.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("cbUsePercentages.CheckAlign")));
			this.cbUsePercentages.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("cbUsePercentages.Dock")));
			this.cbUsePercentages.Enabled = ((bool)(resources.GetObject("cbUsePercentages.Enabled")));
			this.cbUsePercentages.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("cbUsePercentages.FlatStyle")));
			this.cbUsePercentages.Font = ((System.Drawing.Font)(resources.GetObject("cbUsePercentages.Font")));
			this.cbUsePercentages.Image = ((System.Drawing.Image)(resources.GetObject("cbUsePercentages.Image")));
			this.cbUsePercentages.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("cbUsePercentages.ImageAlign")));
			this.cbUsePercentages.ImageIndex = ((int)(resources.GetObject("cbUsePercentages.ImageIndex")));
			this.cbUsePercentages.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("cbUsePercentages.ImeMode")));
			this.cbUsePercentages.Location = ((System.Drawing.Point)(resources.GetObject("cbUsePercentages.Location")));
			this.cbUsePercentages.Name = "cbUsePercentages";
			this.cbUsePercentages.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("cbUsePercentages.RightToLeft")));
			this.cbUsePercentages.Size = ((System.Drawing.Size)(resources.GetObject("cbUsePercentages.Size")));
			this.cbUsePercentages.TabIndex = ((int)(resources.GetObject("cbUsePercentages.TabIndex")));
			this.cbUsePercentages.Text = resources.GetString("cbUsePercentages.Text");
			this.cbUsePercentages.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("cbUsePercentages.TextAlign")));
			this.cbUsePercentages.Visible = ((bool)(resources.GetObject("cbUsePercentages.Visible")));
			this.cbUsePercentages.CheckedChanged += new System.EventHandler(this.cbUsePercentages_CheckedChanged);
			// 
			// lDistributed
			// 
			this.lDistributed.AccessibleDescription = ((string)(resources.GetObject("lDistributed.AccessibleDescription")));
			this.lDistributed.AccessibleName = ((string)(resources.GetObject("lDistributed.AccessibleName")));
			this.lDistributed.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lDistributed.Anchor")));
			this.lDistributed.AutoSize = ((bool)(resources.GetObject("lDistributed.AutoSize")));
			this.lDistributed.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lDistributed.Dock")));
			this.lDistributed.Enabled = ((bool)(resources.GetObject("lDistributed.Enabled")));
			this.lDistributed.Font = ((System.Drawing.Font)(resources.GetObject("lDistributed.Font")));
			this.lDistributed.Image = ((System.Drawing.Image)(resources.GetObject("lDistributed.Image")));
			this.lDistributed.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lDistributed.ImageAlign")));
			this.lDistributed.ImageIndex = ((int)(resources.GetObject("lDistributed.ImageIndex")));
			this.lDistributed.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lDistributed.ImeMode")));
			this.lDistributed.Location = ((System.Drawing.Point)(resources.GetObject("lDistributed.Location")));
			this.lDistributed.Name = "lDistributed";
			this.lDistributed.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lDistributed.RightToLeft")));
			this.lDistributed.Size = ((System.Drawing.Size)(resources.GetObject("lDistributed.Size")));
			this.lDistributed.TabIndex = ((int)(resources.GetObject("lDistributed.TabIndex")));
			this.lDistributed.Text = resources.GetString("lDistributed.Text");
			this.lDistributed.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lDistributed.TextAlign")));
			this.lDistributed.Visible = ((bool)(resources.GetObject("lDistributed.Visible")));
			// 
			// lDistributedValue
			// 
			this.lDistributedValue.AccessibleDescription = ((string)(resources.GetObject("lDistributedValue.AccessibleDescription")));
			this.lDistributedValue.AccessibleName = ((string)(resources.GetObject("lDistributedValue.AccessibleName")));
			this.lDistributedValue.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lDistributedValue.Anchor")));
			this.lDistributedValue.AutoSize = ((bool)(resources.GetObject("lDistributedValue.AutoSize")));
			this.lDistributedValue.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lDistributedValue.Dock")));
			this.lDistributedValue.Enabled = ((bool)(resources.GetObject("lDistributedValue.Enabled")));
			this.lDistributedValue.Font = ((System.Drawing.Font)(resources.GetObject("lDistributedValue.Font")));
			this.lDistributedValue.Image = ((System.Drawing.Image)(resources.GetObject("lDistributedValue.Image")));
			this.lDistributedValue.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lDistributedValue.ImageAlign")));
			this.lDistributedValue.ImageIndex = ((int)(resources.GetObject("lDistributedValue.ImageIndex")));
			this.lDistributedValue.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lDistributedValue.ImeMode")));
			this.lDistributedValue.Location = ((System.Drawing.Point)(resources.GetObject("lDistributedValue.Location")));
			this.lDistributedValue.Name = "lDistributedValue";
			this.lDistributedValue.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lDistributedValue.RightToLeft")));
			this.lDistributedValue.Size = ((System.Drawing.Size)(resources.GetObject("lDistributedValue.Size")));
			this.lDistributedValue.TabIndex = ((int)(resources.GetObject("lDistributedValue.TabIndex")));
			this.lDistributedValue.Text = resources.GetString("lDistributedValue.Text");
			this.lDistributedValue.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lDistributedValue.TextAlign")));
			this.lDistributedValue.Visible = ((bool)(resources.GetObject("lDistributedValue.Visible")));
			// 
			// lSpreadSources
			// 
			this.lSpreadSources.AccessibleDescription = ((string)(resources.GetObject("lSpreadSources.AccessibleDescription")));
			this.lSpreadSources.AccessibleName = ((string)(resources.GetObject("lSpreadSources.AccessibleName")));
			this.lSpreadSources.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lSpreadSources.Anchor")));
			this.lSpreadSources.AutoSize = ((bool)(resources.GetObject("lSpreadSources.AutoSize")));
			this.lSpreadSources.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lSpreadSources.Dock")));
			this.lSpreadSources.Enabled = ((bool)(resources.GetObject("lSpreadSources.Enabled")));
			this.lSpreadSources.Font = ((System.Drawing.Font)(resources.GetObject("lSpreadSources.Font")));
			this.lSpreadSources.Image = ((System.Drawing.Image)(resources.GetObject("lSpreadSources.Image")));
			this.lSpreadSources.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lSpreadSources.ImageAlign")));
			this.lSpreadSources.ImageIndex = ((int)(resources.GetObject("lSpreadSources.ImageIndex")));
			this.lSpreadSources.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lSpreadSources.ImeMode")));
			this.lSpreadSources.Location = ((System.Drawing.Point)(resources.GetObject("lSpreadSources.Location")));
			this.lSpreadSources.Name = "lSpreadSources";
			this.lSpreadSources.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lSpreadSources.RightToLeft")));
			this.lSpreadSources.Size = ((System.Drawing.Size)(resources.GetObject("lSpreadSources.Size")));
			this.lSpreadSources.TabIndex = ((int)(resources.GetObject("lSpreadSources.TabIndex")));
			this.lSpreadSources.Text = resources.GetString("lSpreadSources.Text");
			this.lSpreadSources.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lSpreadSources.TextAlign")));
			this.lSpreadSources.Visible = ((bool)(resources.GetObject("lSpreadSources.Visible")));
			// 
			// btnHelp
			// 
			this.btnHelp.AccessibleDescription = ((string)(resources.GetObject("btnHelp.AccessibleDescription")));
			this.btnHelp.AccessibleName = ((string)(resources.GetObject("btnHelp.AccessibleName")));
			this.btnHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("btnHelp.Anchor")));
			this.btnHelp.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnHelp.BackgroundImage")));
			this.btnHelp.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("btnHelp.Dock")));
			this.btnHelp.Enabled = ((bool)(resources.GetObject("btnHelp.Enabled")));
			this.btnHelp.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("btnHelp.FlatStyle")));
			this.btnHelp.Font = ((System.Drawing.Font)(resources.GetObject("btnHelp.Font")));
			this.btnHelp.Image = ((System.Drawing.Image)(resources.GetObject("btnHelp.Image")));
			this.btnHelp.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnHelp.ImageAlign")));
			this.btnHelp.ImageIndex = ((int)(resources.GetObject("btnHelp.ImageIndex")));
			this.btnHelp.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("btnHelp.ImeMode")));
			this.btnHelp.Location = ((System.Drawing.Point)(resources.GetObject("btnHelp.Location")));
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("btnHelp.RightToLeft")));
			this.btnHelp.Size = ((System.Drawing.Size)(resources.GetObject("btnHelp.Size")));
			this.btnHelp.TabIndex = ((int)(resources.GetObject("btnHelp.TabIndex")));
			this.btnHelp.Text = resources.GetString("btnHelp.Text");
			this.btnHelp.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnHelp.TextAlign")));
			this.btnHelp.Visible = ((bool)(resources.GetObject("btnHelp.Visible")));
			this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
			// 
			// WeightedPatternSpreadsDialog
			// 
			this.AcceptButton = this.btnOK;
			this.AccessibleDescription = ((string)(resources.GetObject("$this.AccessibleDescription")));
			this.AccessibleName = ((string)(resources.GetObject("$this.AccessibleName")));
			this.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("$this.Anchor")));
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.CancelButton = this.btnCancel;
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.btnHelp);
			this.Controls.Add(this.lSpreadSources);
			this.Controls.Add(this.lDistributedValue);
			this.Controls.Add(this.lDistributed);
			this.Controls.Add(this.cbUsePercentages);
			this.Controls.Add(this.lvSpreadDestinations);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.tbWeightedPatternEntry);
			this.Controls.Add(this.lWeightedPatternEntry);
			this.Controls.Add(this.lSpreadDestinations);
			this.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("$this.Dock")));
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimizeBox = false;
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "WeightedPatternSpreadsDialog";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.Visible = ((bool)(resources.GetObject("$this.Visible")));
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Only the constructor and the checkbox handler call this, and only in Weighted mode. It
		/// relabels the entry and the first column for the current checkbox state, then refreshes
		/// the total label.
		/// </summary>
		private void flipWeightPercentageMode()
		{
			if (cbUsePercentages.Checked)
			{
				lWeightedPatternEntry.Text = _rmT.GetString("FMSSpreadsWeightedPercentageValueEntry");
				lvSpreadDestinations.Columns[0].Text = _rmT.GetString("FMSSpreadsWeightedPercentageValueColumn");
			}
			else
			{
				lWeightedPatternEntry.Text = _rmT.GetString("FMSSpreadsWeightedWeightValueEntry");
				lvSpreadDestinations.Columns[0].Text = _rmT.GetString("FMSSpreadsWeightedWeightValueColumn");
			}
			updateDistributedValues();
		}

		private void updateDistributedValues()
		{
			double total = this.total;
			// A zero total is treated as invalid, exactly as NaN is.
			if (double.IsNaN(total) || total == 0.0)
			{
				lDistributedValue.Text = _rmT.GetString("FMSSpreadsInvalidWeightsPatternsValueEntry");
			}
			else
			{
				if (_launchReason == LaunchReason.Pattern)
				{
					lDistributedValue.Text = _rmT.GetString("FMSSpreadsValidPatternsValueEntry");
				}
				else if (_launchReason == LaunchReason.Weighted)
				{
					lDistributedValue.Text = total.ToString();
					if (cbUsePercentages.Checked)
					{
						// Appends the percent suffix, so a total of 100 displays as 100 followed
						// by the sign.
						lDistributedValue.Text = lDistributedValue.Text + _rmT.GetString("FMSSpreadsWeightedPercentageSign");
					}
				}
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			double total						= this.total;

			if (double.IsNaN(total) || total == 0.0)
			{
				AppMessageBox.Show(_rmT.GetString("FMSSpreadsInvalidWeightsPatterns"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
				return;
			}

			// Rounding to two places absorbs floating-point drift. For example, 33.33 + 33.33 +
			// 33.34 passes, and so does 99.996, which rounds to 100.00.
			if (_launchReason == LaunchReason.Weighted && cbUsePercentages.Checked && Math.Round(total,2) != 100.0)
			{
				AppMessageBox.Show(_rmT.GetString("FMSSpreadsWeightedPercentageNo100"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
				return;
			}

			DialogResult = DialogResult.OK;
			Close();
		}
		
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();	
		}

		private void tbWeightedPatternEntry_TextChanged(object sender, System.EventArgs e)
		{
			// Split always returns at least one element, so the modulo below never divides by
			// zero.
			string[] entries = tbWeightedPatternEntry.Text.Split(new char[] {','});
			if (_launchReason == LaunchReason.Pattern)
			{
				ArrayList converted = new ArrayList();
				foreach (string entry in entries)
				{
					try
					{
						Excel.Range range = _application.get_Range(entry, System.Reflection.Missing.Value);
						// Excel collections are 1-based, hence Areas[i+1]. A multi-area entry such
						// as a union contributes the cells of every area, row by row.
						for (int i=0; i<range.Areas.Count; i++)
						{
							Excel.Range area = range.Areas[i+1];
							int rowCount = area.Rows.Count;
							int colCount = area.Columns.Count;

							for (int row = 1; row <= rowCount; row++)
							{
								for (int col = 1; col <= colCount; col++)
								{
									Excel.Range cell = (Excel.Range)area[row,col];
									bool external;
									using (ExcelTypeWrapper<Excel.Worksheet> cellSheet = cell.eoa_Worksheet(null))
									{
										using (ExcelTypeWrapper<Excel.Worksheet> activeSheet = _application.eoa_ActiveSheet(null))
										{
											// Compares the two sheets as object references; the
											// address gets its sheet prefix only when the cell is
											// not on the active sheet.
											external = (object)cellSheet.excelObject != (object)activeSheet.excelObject;
										}
									}
									converted.Add(cell.get_Address(Missing.Value,Missing.Value,Excel.XlReferenceStyle.xlA1,
										external, Missing.Value));
								}
							}
						}
					}
					catch (Exception)
					{
						// One failed entry adds exactly one empty address, which values later
						// reads as NaN.
						converted.Add("");
					}
				}
				entries = (string[])converted.ToArray(typeof(string));
			}

			for (int i=0; i<lvSpreadDestinations.Items.Count; i++)
			{
				// Entries are repeated cyclically over the rows. For example, 4 rows with entries
				// {1, 2} receive 1, 2, 1, 2. Entries beyond the row count are ignored.
				lvSpreadDestinations.Items[i].SubItems[0].Text = entries[i%entries.Length];
			}
			updateDistributedValues();
		}

		private void cbUsePercentages_CheckedChanged(object sender, System.EventArgs e)
		{
			flipWeightPercentageMode();
		}

		private void lvSpreadDestinations_SelectedIndexChanged(object sender, System.EventArgs e)
		{

		}

		/// <summary>
		/// Any mode other than Pattern opens the weighted-spread topic.
		/// </summary>
		private void btnHelp_Click(object sender, System.EventArgs e)
		{
			if (_launchReason == LaunchReason.Pattern)
			{
				ApplicationControllerHelpLocator.DisplayTopic(Constants.HelpFile_Name + Constants.HelpTopic_WinPatternSpread + Constants.HelpFile_Extension);
			}
			else 
			{
				ApplicationControllerHelpLocator.DisplayTopic(Constants.HelpFile_Name + Constants.HelpTopic_WinWeightedSpread + Constants.HelpFile_Extension);
			}
		}
    }
}
