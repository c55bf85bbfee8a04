/*
 * A Windows Forms dialog collects the settings for spreading values from a source cell range into
 * a destination range: a pattern, custom weights, a spread direction and how existing destination
 * values are treated. Both constructors go through initializeAll, which builds the controls and
 * then calls setUpSpreadWindow to load a SpreadOptions into them. getSpreadOptions reads the
 * controls back into a fresh SpreadOptions, and OK, Preview and the three range-selector buttons
 * all use it. The SpreadItem in _si is asked to validate ranges, directions and options, and the
 * helper interfaces parse ranges, show results and process the final data. _bypassTextBoxEvent
 * lets code write the range text boxes without those writes being handled as user edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace PririTor
{
    public class SpreadsDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Pairs a SpreadPattern with its display label, so the combo box shows the localized text
        /// through ToString while getSpreadOptions reads the enum back through spreadPattern.
        /// </summary>
        public class DataFilledPattern
        {
            SpreadPattern _sp;
            
            String _spreadPatternString;
            public SpreadPattern spreadPattern { get { return _sp; } }
            public DataFilledPattern(SpreadPattern sp, String spStr)
            {
                _sp = sp;
                _spreadPatternString = spStr;
            }
            public override string ToString() { return _spreadPatternString; }
        }
        /// <summary>
        /// Resource manager for the "PririTor.Translate" strings. initializeAll creates it before
        /// setUpSpreadWindow, because the pattern labels built there already read from it.
        /// </summary>
        System.Resources.ResourceManager _rmT;
        /// <summary>
        /// SpreadItem being edited. Every validation, direction and percent query in this dialog
        /// goes through it. btnOK_Click sets it to null once the data has been handed to
        /// processSpreadData.
        /// </summary>
        SpreadItem _si;
        SpreadingHelperInterface _shi;
        SpreadSelectorHelperInterface _sshi;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Separator used to split the weight text in getWeights, to join weights for display in
        /// typeState, and to fill the pattern labels and weight tooltips.
        /// </summary>
        String _argumentSeparator;
        /// <summary>
        /// While true, tbSource_TextChanged and tbDestination_TextChanged return at once. Code sets
        /// it around its own writes to those boxes so the writes are not treated as user range
        /// changes.
        /// </summary>
        bool _bypassTextBoxEvent;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lSpreadSources;
        private System.Windows.Forms.Button btnHelp;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label5;
        public System.Windows.Forms.TextBox tbSource;
        public System.Windows.Forms.TextBox tbDestination;
        public System.Windows.Forms.CheckBox cbExcludeVC;
        public System.Windows.Forms.CheckBox cbReplaceExisting;
        public System.Windows.Forms.ComboBox cbPattern;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage3;
        public TextBox tbWeights;
        public RadioButton rbAddExisting;
        public RadioButton rbAddExistingSource;
        public RadioButton rbIgnoreExisting;
        private Button btSelectSource;
        private Button btSelectDestination;
        private Button btSelectWeights;
        private RadioButton rbHorizontal;
        private RadioButton rbVertical;
        private GroupBox grpWeight;
        private RadioButton rbWeightPercent;
        private RadioButton rbWeightValues;
        private RadioButton rbRefCells;
        private GroupBox grpDirection;
        private Label lbtotalPercent;
        private TextBox tbPercent;
        private Button btnPreview;
        private ToolTip ttWeights;
        public RadioButton rbKeepExisting;
        private GroupBox gpOverwrite;
        /// <summary>
        /// When true, the ignore-existing option stays disabled while overwriting is on, and
        /// keep-existing becomes the default overwrite choice instead of ignore-existing.
        /// </summary>
        bool _topDown;
        
        /// <summary>
        /// Restores the options that the SpreadItem saved from its previous spread and shows the
        /// given range strings. _topDown is set before initializeAll because setUpSpreadWindow
        /// reads it.
        /// </summary>
        public SpreadsDialog(SpreadingHelperInterface shi, SpreadSelectorHelperInterface sshi, SpreadItem si, String srcRangeStr, String destRangeStr, String argumentSeparator, bool topDown)
        {
            _topDown = topDown;
            initializeAll(shi, sshi, si, si.getPreviousSpreadOptions(), srcRangeStr, destRangeStr, argumentSeparator);
        }

        /// <summary>
        /// Loads the ranges stored in currentSpreadOptions. The separate source, destination and
        /// weight strings do not go through setUpSpreadWindow; only one of them is applied
        /// afterwards.
        /// </summary>
        public SpreadsDialog(SpreadingHelperInterface shi, SpreadSelectorHelperInterface sshi, SpreadItem si, SpreadOptions currentSpreadOptions, String sourceRangeStr, String destRangeStr, String weightRangeStr, String argumentSeparator, bool topDown)
        {
            _topDown = topDown;
            initializeAll(shi, sshi, si, currentSpreadOptions, currentSpreadOptions.srcRangeStr, currentSpreadOptions.destRangeStr, argumentSeparator);
            // Only the first non-null string is applied, checked in the order destination, source,
            // weight. _bypassTextBoxEvent is already false here, so a changed text runs the
            // matching TextChanged handler, just as a user edit would.
            if (destRangeStr != null)
                tbDestination.Text = destRangeStr;
            else if (sourceRangeStr != null)
                tbSource.Text = sourceRangeStr;
            else if (weightRangeStr != null)
                tbWeights.Text = weightRangeStr;
        }

        /// <summary>
        /// Rebuilds the pattern combo box and selects the entry for the given pattern. When the
        /// SpreadItem reports more than one time in the spread direction, every SpreadPattern value
        /// is added in enum order, and the fixed indices 0 to 4 below only line up if that order is
        /// EVEN, P445, P454, P544, CUSTOM. Otherwise only EVEN and CUSTOM are offered, so a saved
        /// P445, P454 or P544 falls back to EVEN at index 0.
        /// </summary>
        private void setPatterns(SpreadItem si, SpreadPattern sp)
        {
            this.cbPattern.Items.Clear();
            
            if (si.moreThanOneTimeInSpreadDirection())
            {
                foreach (int idx in Enum.GetValues(typeof(SpreadPattern)))
                {
                    DataFilledPattern dp = new DataFilledPattern((SpreadPattern)idx, buildStringSpreadPattern((SpreadPattern)idx));

                    this.cbPattern.Items.Add(dp);
                }
                switch (sp)
                {
                    case SpreadPattern.EVEN:
                        this.cbPattern.SelectedIndex = 0;
                        break;
                    case SpreadPattern.P445:
                        this.cbPattern.SelectedIndex = 1;
                        break;
                    case SpreadPattern.P454:
                        this.cbPattern.SelectedIndex = 2;
                        break;
                    case SpreadPattern.P544:
                        this.cbPattern.SelectedIndex = 3;
                        break;
                    case SpreadPattern.CUSTOM:
                        this.cbPattern.SelectedIndex = 4;
                        break;
                    default:
                        this.cbPattern.SelectedIndex = 0;
                        break;
                }
            }
            else
            {
                DataFilledPattern dp = new DataFilledPattern(SpreadPattern.EVEN, buildStringSpreadPattern(SpreadPattern.EVEN));
                this.cbPattern.Items.Add(dp);

                dp = new DataFilledPattern(SpreadPattern.CUSTOM, buildStringSpreadPattern(SpreadPattern.CUSTOM));
                this.cbPattern.Items.Add(dp);

                switch (sp)
                {
                    case SpreadPattern.EVEN:
                        this.cbPattern.SelectedIndex = 0;
                        break;
                    case SpreadPattern.CUSTOM:
                        this.cbPattern.SelectedIndex = 1;
                        break;
                    default:
                        this.cbPattern.SelectedIndex = 0;
                        break;
                }
            }

        }

        /// <summary>
        /// InitializeComponent must run first because everything after it touches controls. The
        /// separator and the resource manager are stored before setUpSpreadWindow, since building
        /// the pattern labels needs both.
        /// </summary>
        void initializeAll(SpreadingHelperInterface shi, SpreadSelectorHelperInterface sshi, SpreadItem si, SpreadOptions currentSpreadOptions, String srcRangeStr, String destRangeStr, String argumentSeparator)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            _argumentSeparator = argumentSeparator;

            _rmT = new System.Resources.ResourceManager("PririTor.Translate", this.GetType().Assembly);
            this.Text = _rmT.GetString("FMSSpreadsDialogTitle");

            _si = si;
            _shi = shi;
            _sshi = sshi;

            setUpSpreadWindow(currentSpreadOptions, srcRangeStr, destRangeStr);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SpreadsDialog));
            this.tbSource = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lSpreadSources = new System.Windows.Forms.Label();
            this.btnHelp = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.tbDestination = new System.Windows.Forms.TextBox();
            this.cbPattern = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.cbReplaceExisting = new System.Windows.Forms.CheckBox();
            this.cbExcludeVC = new System.Windows.Forms.CheckBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.btnPreview = new System.Windows.Forms.Button();
            this.grpDirection = new System.Windows.Forms.GroupBox();
            this.rbVertical = new System.Windows.Forms.RadioButton();
            this.rbHorizontal = new System.Windows.Forms.RadioButton();
            this.grpWeight = new System.Windows.Forms.GroupBox();
            this.rbWeightPercent = new System.Windows.Forms.RadioButton();
            this.lbtotalPercent = new System.Windows.Forms.Label();
            this.tbPercent = new System.Windows.Forms.TextBox();
            this.rbWeightValues = new System.Windows.Forms.RadioButton();
            this.rbRefCells = new System.Windows.Forms.RadioButton();
            this.tbWeights = new System.Windows.Forms.TextBox();
            this.btSelectWeights = new System.Windows.Forms.Button();
            this.btSelectDestination = new System.Windows.Forms.Button();
            this.btSelectSource = new System.Windows.Forms.Button();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.gpOverwrite = new System.Windows.Forms.GroupBox();
            this.rbAddExisting = new System.Windows.Forms.RadioButton();
            this.rbKeepExisting = new System.Windows.Forms.RadioButton();
            this.rbAddExistingSource = new System.Windows.Forms.RadioButton();
            this.rbIgnoreExisting = new System.Windows.Forms.RadioButton();
            this.ttWeights = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.grpDirection.SuspendLayout();
            this.grpWeight.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.gpOverwrite.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbSource
            // 
            resources.ApplyResources(this.tbSource, "tbSource");
            this.tbSource.Name = "tbSource";
            this.tbSource.TextChanged += new System.EventHandler(this.tbSource_TextChanged);
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lSpreadSources
            // 
            resources.ApplyResources(this.lSpreadSources, "lSpreadSources");
            this.lSpreadSources.Name = "lSpreadSources";
            // 
            // btnHelp
            // 
            resources.ApplyResources(this.btnHelp, "btnHelp");
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // tbDestination
            // 
            resources.ApplyResources(this.tbDestination, "tbDestination");
            this.tbDestination.Name = "tbDestination";
            this.tbDestination.TextChanged += new System.EventHandler(this.tbDestination_TextChanged);
            // 
            // cbPattern
            // 
            resources.ApplyResources(this.cbPattern, "cbPattern");
            this.cbPattern.Name = "cbPattern";
            this.cbPattern.SelectionChangeCommitted += new System.EventHandler(this.cbPattern_SelectionChangeCommitted);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // cbReplaceExisting
            // 
            resources.ApplyResources(this.cbReplaceExisting, "cbReplaceExisting");
            this.cbReplaceExisting.Name = "cbReplaceExisting";
            this.cbReplaceExisting.CheckedChanged += new System.EventHandler(this.cbReplaceExisting_CheckedChanged);
            // 
            // cbExcludeVC
            // 
            resources.ApplyResources(this.cbExcludeVC, "cbExcludeVC");
            this.cbExcludeVC.Name = "cbExcludeVC";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage3);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.btnPreview);
            this.tabPage1.Controls.Add(this.grpDirection);
            this.tabPage1.Controls.Add(this.grpWeight);
            this.tabPage1.Controls.Add(this.btSelectDestination);
            this.tabPage1.Controls.Add(this.btSelectSource);
            this.tabPage1.Controls.Add(this.label2);
            this.tabPage1.Controls.Add(this.tbDestination);
            this.tabPage1.Controls.Add(this.tbSource);
            this.tabPage1.Controls.Add(this.lSpreadSources);
            this.tabPage1.Controls.Add(this.cbPattern);
            this.tabPage1.Controls.Add(this.label5);
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            // 
            // btnPreview
            // 
            resources.ApplyResources(this.btnPreview, "btnPreview");
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.UseVisualStyleBackColor = true;
            this.btnPreview.Click += new System.EventHandler(this.btnPreview_Click);
            // 
            // grpDirection
            // 
            this.grpDirection.Controls.Add(this.rbVertical);
            this.grpDirection.Controls.Add(this.rbHorizontal);
            resources.ApplyResources(this.grpDirection, "grpDirection");
            this.grpDirection.Name = "grpDirection";
            this.grpDirection.TabStop = false;
            // 
            // rbVertical
            // 
            resources.ApplyResources(this.rbVertical, "rbVertical");
            this.rbVertical.Name = "rbVertical";
            this.rbVertical.TabStop = true;
            this.rbVertical.UseVisualStyleBackColor = true;
            this.rbVertical.Click += new System.EventHandler(this.rbVertical_Click);
            // 
            // rbHorizontal
            // 
            resources.ApplyResources(this.rbHorizontal, "rbHorizontal");
            this.rbHorizontal.Name = "rbHorizontal";
            this.rbHorizontal.TabStop = true;
            this.rbHorizontal.UseVisualStyleBackColor = true;
            this.rbHorizontal.Click += new System.EventHandler(this.rbHorizontal_Click);
            // 
            // grpWeight
            // 
            this.grpWeight.Controls.Add(this.rbWeightPercent);
            this.grpWeight.Controls.Add(this.lbtotalPercent);
            this.grpWeight.Controls.Add(this.tbPercent);
            this.grpWeight.Controls.Add(this.rbWeightValues);
            this.grpWeight.Controls.Add(this.rbRefCells);
            this.grpWeight.Controls.Add(this.tbWeights);
            this.grpWeight.Controls.Add(this.btSelectWeights);
            resources.ApplyResources(this.grpWeight, "grpWeight");
            this.grpWeight.Name = "grpWeight";
            this.grpWeight.TabStop = false;
            // 
            // rbWeightPercent
            // 
            resources.ApplyResources(this.rbWeightPercent, "rbWeightPercent");
            this.rbWeightPercent.Name = "rbWeightPercent";
            this.rbWeightPercent.TabStop = true;
            this.rbWeightPercent.UseVisualStyleBackColor = true;
            this.rbWeightPercent.CheckedChanged += new System.EventHandler(this.rbWeightPercent_CheckedChanged);
            // 
            // lbtotalPercent
            // 
            resources.ApplyResources(this.lbtotalPercent, "lbtotalPercent");
            this.lbtotalPercent.Name = "lbtotalPercent";
            // 
            // tbPercent
            // 
            this.tbPercent.BackColor = System.Drawing.SystemColors.InactiveBorder;
            this.tbPercent.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.tbPercent, "tbPercent");
            this.tbPercent.Name = "tbPercent";
            // 
            // rbWeightValues
            // 
            resources.ApplyResources(this.rbWeightValues, "rbWeightValues");
            this.rbWeightValues.Name = "rbWeightValues";
            this.rbWeightValues.TabStop = true;
            this.rbWeightValues.UseVisualStyleBackColor = true;
            this.rbWeightValues.CheckedChanged += new System.EventHandler(this.rbWeightValues_CheckedChanged);
            // 
            // rbRefCells
            // 
            resources.ApplyResources(this.rbRefCells, "rbRefCells");
            this.rbRefCells.Name = "rbRefCells";
            this.rbRefCells.TabStop = true;
            this.rbRefCells.UseVisualStyleBackColor = true;
            this.rbRefCells.CheckedChanged += new System.EventHandler(this.rbRefCells_CheckedChanged);
            // 
            // tbWeights
            // 
            resources.ApplyResources(this.tbWeights, "tbWeights");
            this.tbWeights.Name = "tbWeights";
            this.tbWeights.TextChanged += new System.EventHandler(this.tbWeights_TextChanged);
            // 
            // btSelectWeights
            // 
            resources.ApplyResources(this.btSelectWeights, "btSelectWeights");
            this.btSelectWeights.Name = "btSelectWeights";
            this.btSelectWeights.Click += new System.EventHandler(this.btSelectWeights_Click);
            // 
            // btSelectDestination
            // 
            resources.ApplyResources(this.btSelectDestination, "btSelectDestination");
            this.btSelectDestination.Name = "btSelectDestination";
            this.btSelectDestination.Click += new System.EventHandler(this.btSelectDestination_Click);
            // 
            // btSelectSource
            // 
            resources.ApplyResources(this.btSelectSource, "btSelectSource");
            this.btSelectSource.Name = "btSelectSource";
            this.btSelectSource.Click += new System.EventHandler(this.btSelectSource_Click);
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.gpOverwrite);
            this.tabPage3.Controls.Add(this.cbExcludeVC);
            this.tabPage3.Controls.Add(this.cbReplaceExisting);
            resources.ApplyResources(this.tabPage3, "tabPage3");
            this.tabPage3.Name = "tabPage3";
            // 
            // gpOverwrite
            // 
            this.gpOverwrite.Controls.Add(this.rbAddExisting);
            this.gpOverwrite.Controls.Add(this.rbKeepExisting);
            this.gpOverwrite.Controls.Add(this.rbAddExistingSource);
            this.gpOverwrite.Controls.Add(this.rbIgnoreExisting);
            resources.ApplyResources(this.gpOverwrite, "gpOverwrite");
            this.gpOverwrite.Name = "gpOverwrite";
            this.gpOverwrite.TabStop = false;
            // 
            // rbAddExisting
            // 
            resources.ApplyResources(this.rbAddExisting, "rbAddExisting");
            this.rbAddExisting.Name = "rbAddExisting";
            // 
            // rbKeepExisting
            // 
            resources.ApplyResources(this.rbKeepExisting, "rbKeepExisting");
            this.rbKeepExisting.Name = "rbKeepExisting";
            // 
            // rbAddExistingSource
            // 
            resources.ApplyResources(this.rbAddExistingSource, "rbAddExistingSource");
            this.rbAddExistingSource.Name = "rbAddExistingSource";
            // 
            // rbIgnoreExisting
            // 
            resources.ApplyResources(this.rbIgnoreExisting, "rbIgnoreExisting");
            this.rbIgnoreExisting.Name = "rbIgnoreExisting";
            // 
            // SpreadsDialog
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SpreadsDialog";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.grpDirection.ResumeLayout(false);
            this.grpDirection.PerformLayout();
            this.grpWeight.ResumeLayout(false);
            this.grpWeight.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.gpOverwrite.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Validates the current options with the preview flag false. Any result other than OK is
        /// shown and the dialog stays open. On success the dialog closes and the list of
        /// coordinate/value pairs is passed to processSpreadData.
        /// </summary>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            List<List<KeyValuePair<ViewCoordinate, double>>> list;
            SpreadReturnCode spRc = _si.validateSpreadOverCells(getSpreadOptions(), out list, false);
            if (spRc != SpreadReturnCode.OK)
            {
                _shi.displaySpreadReturnCode(spRc);
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
            _shi.processSpreadData(_si, list);
            _si = null;
        }

        /// <summary>
        /// Cancel also calls processSpreadData, passing nulls in place of the item and the list.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
            //Just clean the parent.
            _shi.processSpreadData(null, null);
        }

        /// <summary>
        /// Closes with DialogResult.No, which differs from the OK, Cancel and Retry results set
        /// elsewhere in this form.
        /// </summary>
        private void btnApply_Click(object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.No;
            this.Close();
        }

        private void btnHelp_Click(object sender, System.EventArgs e)
        {
            ApplicationControllerHelpLocator.DisplayTopic(Constants.HelpFile_Name + Constants.HelpTopic_WinSpread + Constants.HelpFile_Extension);
        }

        /// <summary>
        /// Hides the form and marks it Retry. It then packs the SpreadItem, a snapshot of the
        /// current options and the current source text into a CellRangeSelectorData tagged SOURCE,
        /// opens the selector with this form as owner, and closes. getSpreadOptions needs a
        /// selected pattern, which setPatterns always provides.
        /// </summary>
        private void btSelectSource_Click(object sender, System.EventArgs e)
        {
            this.Visible = false;
            this.DialogResult = DialogResult.Retry;
            CellRangeSelectorData crsd = new CellRangeSelectorData();

            crsd.si = _si;
            crsd.so = getSpreadOptions();
            crsd.shi = _shi;
            crsd.sbCellRange = new System.Text.StringBuilder();
            crsd.sbCellRange.Append(this.tbSource.Text);
            crsd.rct = RangeChangeType.SOURCE;
            _sshi.showSelector(this.FindForm(), crsd);
            this.Close();
        }

        /// <summary>
        /// Same hand-off as btSelectSource_Click, but it carries the destination text and is tagged
        /// DESTINATION.
        /// </summary>
        private void btSelectDestination_Click(object sender, System.EventArgs e)
        {
            this.Visible = false;
            this.DialogResult = DialogResult.Retry;
            CellRangeSelectorData crsd = new CellRangeSelectorData();

            crsd.si = _si;
            crsd.so = getSpreadOptions();
            crsd.shi = _shi;
            crsd.sbCellRange = new System.Text.StringBuilder();
            crsd.sbCellRange.Append(this.tbDestination.Text);
            crsd.rct = RangeChangeType.DESTINATION;
            _sshi.showSelector(this.FindForm(), crsd);
            this.Close();
        }

        /// <summary>
        /// Same hand-off as btSelectSource_Click, but it carries the weight text and is tagged
        /// WEIGHT.
        /// </summary>
        private void btSelectWeights_Click(object sender, System.EventArgs e)
        {
            this.Visible = false;
            this.DialogResult = DialogResult.Retry;
            CellRangeSelectorData crsd = new CellRangeSelectorData();

            crsd.si = _si;
            crsd.so = getSpreadOptions();
            crsd.shi = _shi;
            crsd.sbCellRange = new System.Text.StringBuilder();
            crsd.sbCellRange.Append(this.tbWeights.Text);
            crsd.rct = RangeChangeType.WEIGHT;
            _sshi.showSelector(this.FindForm(), crsd);
            this.Close();
        }


        
        /// <summary>
        /// Builds the combo label for a pattern. CUSTOM uses its resource string as it is. The
        /// other patterns format their resource string with the argument separator passed twice,
        /// filling placeholders {0} and {1}. A pattern value not listed gets an empty label.
        /// </summary>
        private String buildStringSpreadPattern(SpreadPattern sp)
        {
            String ret = "";
            switch (sp)
            {
                case SpreadPattern.CUSTOM:
                    ret = _rmT.GetString("FMSCustomPattern");
                    break;
                case SpreadPattern.EVEN:
                    ret = String.Format(_rmT.GetString("FMSEvenPattern"), _argumentSeparator, _argumentSeparator);
                    break;
                case SpreadPattern.P445:
                    ret = String.Format(_rmT.GetString("FMS445Pattern"), _argumentSeparator, _argumentSeparator);
                    break;
                case SpreadPattern.P454:
                    ret = String.Format(_rmT.GetString("FMS454Pattern"), _argumentSeparator, _argumentSeparator);
                    break;
                case SpreadPattern.P544:
                    ret = String.Format(_rmT.GetString("FMS544Pattern"), _argumentSeparator, _argumentSeparator);
                    break;
                
            }

            return ret;
        }

        /// <summary>
        /// Checks the weight radio buttons in a fixed priority: reference cells first, then
        /// percent. VALUE is returned when neither of those is checked, including when no radio
        /// button is checked.
        /// </summary>
        SpreadCustomType getSCT()
        {
            if (this.rbRefCells.Checked)
                return SpreadCustomType.REF;
            if (this.rbWeightPercent.Checked)
                return SpreadCustomType.PERCENT;
            return SpreadCustomType.VALUE;
        }

        /// <summary>
        /// Re-renders the weight controls for the newly committed pattern. The options are read
        /// back from the controls, so for CUSTOM the weights already typed are parsed and then
        /// redisplayed.
        /// </summary>
        private void cbPattern_SelectionChangeCommitted(object sender, System.EventArgs e)
        {
            typeState(getSpreadOptions());
        }

        private void cbReplaceExisting_CheckedChanged(object sender, System.EventArgs e)
        {
            enableDisableOverwrites(((CheckBox)sender).Checked);
        }
        

        /// <summary>
        /// Takes a new snapshot of all controls. The selected combo item must be non-null because
        /// its spreadPattern is read. customValues stays null unless the pattern is CUSTOM with
        /// percent or value weights. For reference weights, the weight range is set through
        /// setCellReferenceWeightRange instead.
        /// </summary>
        public SpreadOptions getSpreadOptions()
        {
            SpreadOptions so = new SpreadOptions();

            so.spreadAddExisting = this.rbAddExisting.Checked;
            so.spreadAddExistingSource = this.rbAddExistingSource.Checked;
            so.spreadExcludeVC = this.cbExcludeVC.Checked;
            so.spreadIgnoreExisting = this.rbIgnoreExisting.Checked;
            so.spreadKeepExisting = this.rbKeepExisting.Checked;
            so.spreadReplaceExisting = this.cbReplaceExisting.Checked;
            DataFilledPattern item = (DataFilledPattern)this.cbPattern.SelectedItem;
            so.spreadPattern = item.spreadPattern;

            so.srcRangeStr = this.tbSource.Text;
            so.destRangeStr = this.tbDestination.Text;

            so.customValues = null;

            if (so.spreadPattern == SpreadPattern.CUSTOM)
            {
                so.spreadCustomType = getSCT();
                if (so.spreadCustomType == SpreadCustomType.PERCENT || so.spreadCustomType == SpreadCustomType.VALUE)
                {
                    StringBuilder sb = new StringBuilder();
                    double[] localWeights = null;
                    bool rc = getWeights(this.tbWeights.Text, sb, out localWeights);

                    // Any invalid entry discards every weight, even valid ones. With separator ";"
                    // the text "1;x;2" makes getWeights return false, so customValues becomes {0}.
                    if (!rc)
                    {
                        localWeights = new Double[1];
                        localWeights[0] = 0;
                    }

                    so.customValues = localWeights;
                }
                else if (so.spreadCustomType == SpreadCustomType.REF)
                {
                    so.setCellReferenceWeightRange(_shi, this.tbWeights.Text);
                }
            }

            return so;
        }

        /// <summary>
        /// Disables the percent readout and its label and clears its text, leaving it on the plain
        /// control colour.
        /// </summary>
        private void resetPercentFields()
        {
            this.tbPercent.Enabled = false;
            this.tbPercent.Refresh();
            this.tbPercent.ResetText();
            this.tbPercent.BackColor = Color.FromKnownColor(KnownColor.Control);
            this.lbtotalPercent.Enabled = false;
        }
        /// <summary>
        /// The group is disabled before the text is cleared, so the tbWeights_TextChanged raised by
        /// clearing does nothing. Unchecking the radio buttons runs their CheckedChanged handlers,
        /// which also leave the weight-select button disabled.
        /// </summary>
        private void resetCustomFields()
        {
            this.grpWeight.Enabled = false;
            this.tbWeights.Enabled = false;
            this.btSelectWeights.Enabled = false;
            this.tbWeights.Text = "";
            this.rbWeightPercent.Checked = false;
            this.rbRefCells.Checked = false;
            this.rbWeightValues.Checked = false;
            resetPercentFields();
            this.ttWeights.RemoveAll();
            
        }

        /// <summary>
        /// Enables or disables all four overwrite radio buttons together. The one exception: with
        /// valueToSet and _topDown both true, ignore-existing stays disabled while the other three
        /// are enabled.
        /// </summary>
        private void enableDisableOverwrites(bool valueToSet)
        {
            this.rbAddExisting.Enabled = valueToSet;
            this.rbAddExistingSource.Enabled = valueToSet;
            if (valueToSet && _topDown)
                this.rbIgnoreExisting.Enabled = false;
            else
                this.rbIgnoreExisting.Enabled = valueToSet;

            this.rbKeepExisting.Enabled = valueToSet;
        }

        /// <summary>
        /// Sets the weight controls to match the options. EVEN clears them. P445, P454 and P544
        /// show the pattern's fixed weights as values while the group stays disabled. CUSTOM
        /// enables the group and restores either the typed values or the reference range.
        /// </summary>
        public void typeState(SpreadOptions so)
        {
            SpreadPattern sp = so.spreadPattern;
            switch (sp)
            {
                case SpreadPattern.EVEN:
                    resetCustomFields();
                    break;
                case SpreadPattern.P445:
                case SpreadPattern.P454:
                case SpreadPattern.P544:
                    resetCustomFields();
                    // Checking this radio button runs rbWeightValues_CheckedChanged, which clears
                    // tbWeights. That is why the pattern weights are written after it. Because the
                    // group is disabled, that write runs no weight validation.
                    this.rbWeightValues.Checked = true;
                    StringBuilder sb = new StringBuilder();
                    double[] values = so.getWeightsBasedOnPattern();
                    // Joins the weights with the separator plus a space. For example, values {2,
                    // 3} with separator ";" give "2; 3".
                    for (int i = 0; i < values.Length; i++)
                    {
                        sb.Append(values[i]);
                        if (i < values.Length - 1)
                        {
                            sb.Append(_argumentSeparator);
                            sb.Append(" ");
                        }
                    }
                    this.tbWeights.Text = sb.ToString();
                    break;

                case SpreadPattern.CUSTOM:
                    this.grpWeight.Enabled = true;
                    this.tbWeights.Enabled = true;
                    
                    if (so.spreadCustomType == SpreadCustomType.VALUE || so.spreadCustomType == SpreadCustomType.PERCENT)
                    {
                        if (so.spreadCustomType == SpreadCustomType.VALUE)
                            this.rbWeightValues.Checked = true;
                        else
                            this.rbWeightPercent.Checked = true;

                        StringBuilder sb1 = new StringBuilder();
                        // Weights are joined with the separator and no space. A single-element
                        // array, such as the {0} that getSpreadOptions produces for invalid input,
                        // shows as an empty box.
                        if (so.customValues != null && so.customValues.Length > 1)
                        {
                            for (int i = 0; i < so.customValues.Length; i++)
                            {
                                sb1.Append(Convert.ToString(so.customValues[i]));
                                if (i < so.customValues.Length - 1)
                                    sb1.Append(_argumentSeparator);
                                
                            }
                        }
                        // The group is enabled by now, so this write runs tbWeights_TextChanged.
                        // In percent mode that handler recomputes the total percent readout.
                        this.tbWeights.Text = sb1.ToString();
                    }
                    else if (so.spreadCustomType == SpreadCustomType.REF)
                    {
                        this.rbRefCells.Checked = true;
                        this.tbWeights.Text = so.weightRangeStr;
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// HORIZONTAL and HORIZ_SPLIT check the horizontal button, and every other direction checks
        /// vertical. Only the two SPLIT directions leave the direction group enabled, so only there
        /// can the user change it.
        /// </summary>
        private void setSpreadDirection(SpreadItem.SpreadDirection spdir)
        {
            if ((spdir == SpreadItem.SpreadDirection.HORIZONTAL) || (spdir == SpreadItem.SpreadDirection.HORIZ_SPLIT) )
                this.rbHorizontal.Checked = true;
            else
                this.rbVertical.Checked = true;

            if ((spdir == SpreadItem.SpreadDirection.HORIZ_SPLIT) || (spdir == SpreadItem.SpreadDirection.VERT_SPLIT))
                this.grpDirection.Enabled = true;
            else
                this.grpDirection.Enabled = false;
        }

        /// <summary>
        /// Acts only on strings of more than one character that end with Constants.Character_Space.
        /// Trailing ' ' characters are trimmed and the separator is appended. Any other input is
        /// returned unchanged, including null.
        /// </summary>
        private String addArgumentSeparatorIfNecessary(String initString, String argumentSeparator)
        {
            String ret = initString;
            if ((initString != null) && initString.Length > 1 && (initString.EndsWith(Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space)))
            {
                char[] ToReplace = { ' ' };
                ret = initString.TrimEnd(ToReplace);
                ret += argumentSeparator;
            }
            return ret;
        }

        private bool getWeights(String text, StringBuilder newStr, out double[] localWeights)
        {
            bool ret = true;
            localWeights = new Double[1];
            localWeights[0] = 1.0;

            String[] ss = new String[1];
            ss[0] = _argumentSeparator;

            String[] values = text.Split(ss, StringSplitOptions.RemoveEmptyEntries);

            List<double> listOfValues = new List<double>();
            for (int i = 0; i < values.Length; i++)
            {
                try
                {
                    double value = Convert.ToDouble(values[i]);
                    if (value >= 0)
                    {
                        listOfValues.Add(value);
                        newStr.Append(values[i] + _argumentSeparator);
                    }
                    else
                        ret = false;
                }
                catch
                {
                    ret = false;
                }
            }

            if (listOfValues.Count > 0)
            {
                localWeights = listOfValues.ToArray();
            }
            return ret;
        }

        /// <summary>
        /// Validates the weight text and shows a message for empty or invalid input. With
        /// checkForDelimiterOnly set, a check only runs once the last character is the separator or
        /// a space, so partly typed numbers are not rejected. Invalid text is replaced by the valid
        /// entries, and trailing spaces not after a separator are turned into a separator.
        /// </summary>
        private bool captureWeights(String text, bool checkForDelimiterOnly)
        {
            if (text == null || text.Length <= 0)
            {
                AppMessageBox.Show(_rmT.GetString("FMSSpreadNoWeight"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                return false;
            }
            
            char[] charToReplaceStr = { ' ' };

            if (checkForDelimiterOnly)
            {
                // The last character is compared as a one-character string, so a separator longer
                // than one character never matches here.
                if ((text[text.Length - 1].ToString().CompareTo(_argumentSeparator) != 0) && (text[text.Length - 1].ToString().CompareTo(charToReplaceStr[0].ToString()) != 0))
                    return false;
            }

            double[] localWeights = null;
            StringBuilder sb = new StringBuilder("");

            if (!getWeights(text, sb, out localWeights))
            {
                AppMessageBox.Show(_rmT.GetString("FMSSpreadInvalidWeight"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                // The handler is detached around the rewrite so the write does not re-enter
                // validation. Removing a new delegate instance works because delegates compare
                // equal by target and method.
                this.tbWeights.TextChanged -= new System.EventHandler(this.tbWeights_TextChanged);
                this.tbWeights.Text = sb.ToString();
                this.tbWeights.SelectionStart = this.tbWeights.Text.Length;
                this.tbWeights.TextChanged += new System.EventHandler(this.tbWeights_TextChanged);
                return false;
            }
            
            if (text.EndsWith(Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space) && !(text.TrimEnd(charToReplaceStr).EndsWith(_argumentSeparator)))
            {
                String newVal = addArgumentSeparatorIfNecessary(text, _argumentSeparator);
                this.tbWeights.TextChanged -= new System.EventHandler(this.tbWeights_TextChanged);
                this.tbWeights.Text = newVal;
                this.tbWeights.SelectionStart = this.tbWeights.Text.Length;
                this.tbWeights.TextChanged += new System.EventHandler(this.tbWeights_TextChanged);
            }
            return true;
        }

        /// <summary>
        /// Runs only while the weight group is enabled. In value mode, non-empty text is checked as
        /// it is typed. In percent mode the readout is red and turns black only when the total is
        /// exactly 100. Empty text shows "0".
        /// </summary>
        private void tbWeights_TextChanged(object sender, System.EventArgs e)
        {
            TextBox tbCPFocus = (TextBox)sender;
            String text = tbCPFocus.Text;

            if (this.grpWeight.Enabled)
            {
                if (this.rbWeightValues.Checked)
                {
                    if (text != null && text.Length > 0)
                        captureWeights(text, true);
                }
                else if (this.rbWeightPercent.Checked)
                {
                    this.tbPercent.ForeColor = System.Drawing.Color.Red;
                    if (text == null || text.Length == 0)
                    {
                        this.tbPercent.Text = "0";
                        return;
                    }
                    
                    captureWeights(text, true);
                    List<List<KeyValuePair<ViewCoordinate, double>>> list;
                    // Validation runs here only so the SpreadItem can compute getFinalPercent. Its
                    // return code and list are ignored.
                    _si.validateSpreadOverCells(getSpreadOptions(), out list, false);
                    this.tbPercent.Text = _si.getFinalPercent().ToString();
                    if (_si.getFinalPercent() == 100)
                        this.tbPercent.ForeColor = System.Drawing.Color.Black;
                }
                
            }
        }
        /// <summary>
        /// The checkbox is enabled only when the source cells contain none and the destination
        /// cells contain some, as reported by srcCellsContainVC and destCellsContainVC. Whenever it
        /// is disabled it is also unchecked.
        /// </summary>
        private void setVCEnableFlag()
        {
            bool vce;
            
            if (_si.srcCellsContainVC())
                vce = false;
            else
                if (!_si.destCellsContainVC())
                    vce = false;
                else
                    vce = true;

            this.cbExcludeVC.Enabled = vce;
            if (vce == false)
                this.cbExcludeVC.Checked = false;
        
        }

        /// <summary>
        /// Loads saved options into the controls. setPatterns must run before anything that calls
        /// getSpreadOptions, because that method reads the combo box selection.
        /// </summary>
        private void setUpSpreadWindow(SpreadOptions currentSpreadOptions, String srcRangeStr, String destRangeStr)
        {
            setPatterns(_si, currentSpreadOptions.spreadPattern);
            typeState(currentSpreadOptions);
            setSpreadDirection(_si.getSpreadDirection());
            this.cbReplaceExisting.Checked = currentSpreadOptions.spreadReplaceExisting;
            this.cbExcludeVC.Checked = currentSpreadOptions.spreadExcludeVC;
            this.rbAddExistingSource.Checked = currentSpreadOptions.spreadAddExistingSource;
            this.rbAddExisting.Checked = currentSpreadOptions.spreadAddExisting;
            this.rbKeepExisting.Checked = currentSpreadOptions.spreadKeepExisting;
            this.rbIgnoreExisting.Checked = currentSpreadOptions.spreadIgnoreExisting;
            // If no overwrite choice was saved, one default is picked: keep-existing when _topDown
            // is set, otherwise ignore-existing.
            if (currentSpreadOptions.spreadAddExistingSource == false && 
                currentSpreadOptions.spreadAddExisting == false &&
                currentSpreadOptions.spreadKeepExisting == false &&
                currentSpreadOptions.spreadIgnoreExisting == false)
            {
                if (_topDown)
                    this.rbKeepExisting.Checked = true;
                else
                    this.rbIgnoreExisting.Checked = true;
            }
            
            setVCEnableFlag();
            
            // The initial range texts are written while bypassed, so they are not reported to the
            // SpreadItem as user source or destination changes.
            _bypassTextBoxEvent = true;
            this.tbSource.Text = srcRangeStr;
            this.tbDestination.Text = destRangeStr;
            _bypassTextBoxEvent = false;
        }

        /// <summary>
        /// The weight-select button is enabled only while reference cells are chosen. That mode has
        /// no percent readout and no weight tooltip.
        /// </summary>
        private void rbRefCells_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.rbRefCells.Checked)
            {
                this.btSelectWeights.Enabled = true;
                resetPercentFields();
                this.ttWeights.RemoveAll();
            }
            else
            {
                this.btSelectWeights.Enabled = false;
            }
        }

        /// <summary>
        /// Becoming checked clears the weight text and shows a tooltip naming the separator. Any
        /// uncheck or check also disables the weight-select button.
        /// </summary>
        private void rbWeightValues_CheckedChanged(object sender, System.EventArgs e)
        {
            this.btSelectWeights.Enabled = false;
            if (rbWeightValues.Checked)
            {
                this.tbWeights.Text = "";
                resetPercentFields();
                String ttr = String.Format(_rmT.GetString("FMSSpreadWeightToolTip"), _argumentSeparator);
                this.ttWeights.SetToolTip(this.tbWeights, ttr);
            }
        }

        /// <summary>
        /// Becoming checked clears the weight text and starts the percent readout at a red "0",
        /// until tbWeights_TextChanged recomputes it.
        /// </summary>
        private void rbWeightPercent_CheckedChanged(object sender, System.EventArgs e)
        {
            this.btSelectWeights.Enabled = false;

            if (rbWeightPercent.Checked)
            {
                this.tbWeights.Text = "";
                this.tbPercent.Enabled = true;
                this.tbPercent.Text = "0";
                this.tbPercent.ForeColor = System.Drawing.Color.Red;
                this.lbtotalPercent.Enabled = true;
                String ttr = String.Format(_rmT.GetString("FMSSpreadWeightToolTip"), _argumentSeparator);
                this.ttWeights.SetToolTip(this.tbWeights, ttr);
            }
        }

        /// <summary>
        /// Parses the typed range through the helper. Nothing happens unless parsing succeeds and
        /// the SpreadItem accepts the change. When it does, the direction and the allowed patterns
        /// are refreshed and the helper is told the current source and destination texts.
        /// </summary>
        private void tbSource_TextChanged(object sender, System.EventArgs e)
        {
            if (_bypassTextBoxEvent)
                return;
            
            SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> dictionary;

            TextBox tbFocus = (TextBox)sender;
            bool rc = _shi.getDictionaryFromRange(tbFocus.Text, out dictionary);
            if (rc)
            {
                if (_si.userInitiatedSourceChange(dictionary))
                {
                    setSpreadDirection(_si.getSpreadDirection());
                    // The selected item is read before setPatterns clears the list, so the current
                    // pattern is kept when the new list still offers it.
                    DataFilledPattern item = (DataFilledPattern)this.cbPattern.SelectedItem;
                    setPatterns(_si, item.spreadPattern);
                    _shi.setSpreadSelectedArea(this.tbSource.Text, this.tbDestination.Text);
                }
            }
        }

        /// <summary>
        /// In value or percent mode, the whole weight text is checked first, with messages.
        /// Reference mode skips that check. Validation then runs with the preview flag true, and
        /// the helper's result table, when not null, is shown in a modal preview dialog.
        /// </summary>
        private void btnPreview_Click(object sender, System.EventArgs e)
        {
            if (this.grpWeight.Enabled)
            {
                if (rbWeightValues.Checked || rbWeightPercent.Checked)
                {
                    if (!captureWeights(this.tbWeights.Text, false))
                        return;
                }
            }
            
            List<List<KeyValuePair<ViewCoordinate, double>>> list;
            SpreadReturnCode spRc = _si.validateSpreadOverCells(getSpreadOptions(), out list, true);
            // Any return code whose value is PREVIEWOK or higher, PREVIEWOK included, is shown and
            // stops the preview. Only lower codes reach previewSpreadData.
            if (spRc >= SpreadReturnCode.PREVIEWOK)
            {
                _shi.displaySpreadReturnCode(spRc);
                return;
            }

            String[][] possibleResults = _shi.previewSpreadData(list);
            if (possibleResults != null)
            {
                PreviewSpreadDialog psd = new PreviewSpreadDialog(possibleResults);
                psd.ShowDialog();
            }
        }

        /// <summary>
        /// Mirrors tbSource_TextChanged for the destination: the range is parsed, the change is
        /// offered to userInitiatedDestChange, and on acceptance the direction, patterns and
        /// selected area are refreshed.
        /// </summary>
        private void tbDestination_TextChanged(object sender, System.EventArgs e)
        {
            if (_bypassTextBoxEvent)
                return;

            SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> dictionary;

            TextBox tbFocus = (TextBox)sender;
            bool rc = _shi.getDictionaryFromRange(tbFocus.Text, out dictionary);
            if (rc)
            {
                if (_si.userInitiatedDestChange(dictionary))
                {
                    setSpreadDirection(_si.getSpreadDirection());
                    DataFilledPattern item = (DataFilledPattern)this.cbPattern.SelectedItem;
                    setPatterns(_si, item.spreadPattern);
                    _shi.setSpreadSelectedArea(this.tbSource.Text, this.tbDestination.Text);
                }
            }
        }

        /// <summary>
        /// Asks the SpreadItem to switch to horizontal, and does nothing if it refuses. On success
        /// the source text is rebuilt from the destination text and the SpreadItem's source range.
        /// Patterns are rebuilt because the choices offered depend on
        /// moreThanOneTimeInSpreadDirection.
        /// </summary>
        private void rbHorizontal_Click(object sender, System.EventArgs e)
        {
            bool rc = _si.userInitiatedDirectionChange(SpreadItem.SpreadDirection.HORIZONTAL);
            if (rc == false)
                return;
            // The source box is rewritten while bypassed, so the rewrite is not handled as a user
            // source change and sent back to the SpreadItem.
            _bypassTextBoxEvent = true;
            SpreadOptions o = this.getSpreadOptions();
            this.tbSource.Text = _shi.getRangeAsString(o.destRangeStr, (List<KeyValuePair<ViewCoordinate, object>>)_si.getSourceRange());
            _bypassTextBoxEvent = false;
            DataFilledPattern item = (DataFilledPattern)this.cbPattern.SelectedItem;
            setPatterns(_si, item.spreadPattern);
        }

        /// <summary>
        /// Vertical counterpart of rbHorizontal_Click, with the same bypassed source rewrite and
        /// pattern rebuild.
        /// </summary>
        private void rbVertical_Click(object sender, System.EventArgs e)
        {
            bool rc = _si.userInitiatedDirectionChange(SpreadItem.SpreadDirection.VERTICAL);
            if (rc == false)
                return;
            _bypassTextBoxEvent = true;
            SpreadOptions o = this.getSpreadOptions();
            this.tbSource.Text = _shi.getRangeAsString(o.destRangeStr, (List<KeyValuePair<ViewCoordinate, object>>)_si.getSourceRange());
            _bypassTextBoxEvent = false;
            DataFilledPattern item = (DataFilledPattern)this.cbPattern.SelectedItem;
            setPatterns(_si, item.spreadPattern);
        }


    }

}
