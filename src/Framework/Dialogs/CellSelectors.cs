// Client framework, dialogs part: the small floating windows that let the user pick cells in the sheet
// while a dialog waits (calculated member formulas, spread ranges, data filter crossings).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Excel = Microsoft.Office.Interop.Excel;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    /// <summary>
    /// A floating window with one text box: each selection change in Excel is handed to
    /// OnExcelSelectionChange, which fills the box; OK hands the text to cellSelectorClose.
    /// The dialog that opened it (hidden meanwhile) is kept in _formParent.
    /// </summary>
    public class CellSelector : Form
    {
        public TextBox _tbCelldata;
        public Button _btnOK;
        public Button _btnCancel;
        protected Label _lblMessage;

        /// <summary>The form that opened the selector.</summary>
        public Form _formParent;
        /// <summary>Text typed by the user; a picked cell is appended to it.</summary>
        public string _strKeepText = "";
        /// <summary>Set while the text box is written from an Excel selection, so that it is not taken as typing.</summary>
        public bool _bExcellCellEntering = false;

        protected Excel.Application _app;
        private Excel.AppEvents_SheetSelectionChangeEventHandler _selectionHandler;
        private bool _closedByOK = false;

        public CellSelector()
        {
            InitializeControls();
        }

        public CellSelector(Form f, Excel.Application app, string windowHeader, string initialText)
        {
            InitializeControls();
            _formParent = f;
            _app = app;
            Text = windowHeader;
            _lblMessage.Text = windowHeader;
            _tbCelldata.Text = initialText ?? "";
            _strKeepText = _tbCelldata.Text;
            if (_app != null)
            {
                _selectionHandler = new Excel.AppEvents_SheetSelectionChangeEventHandler(selectionChanged);
                _app.SheetSelectionChange += _selectionHandler;
            }
        }

        private void InitializeControls()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 90);
            TopMost = true;
            ShowInTaskbar = false;

            _lblMessage = new Label { Location = new Point(8, 8), Size = new Size(400, 18) };
            _tbCelldata = new TextBox { Location = new Point(8, 30), Size = new Size(400, 20) };
            _btnOK = new Button { Text = "OK", Location = new Point(252, 58), Size = new Size(75, 24) };
            _btnCancel = new Button { Text = "Cancel", Location = new Point(333, 58), Size = new Size(75, 24) };
            _tbCelldata.TextChanged += (s, e) =>
            {
                if (!_bExcellCellEntering)
                    _strKeepText = _tbCelldata.Text;
            };
            _btnOK.Click += (s, e) =>
            {
                _closedByOK = true;
                DialogResult = DialogResult.OK;
                string text = _tbCelldata.Text;
                detach();
                cellSelectorClose(text);
                Close();
            };
            _btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
            Controls.AddRange(new Control[] { _lblMessage, _tbCelldata, _btnOK, _btnCancel });
        }

        private void selectionChanged(object Sh, Excel.Range Target)
        {
            OnExcelSelectionChange(Sh as Excel.Worksheet, Target);
        }

        private void detach()
        {
            if (_app != null && _selectionHandler != null)
            {
                _app.SheetSelectionChange -= _selectionHandler;
                _selectionHandler = null;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            detach();
            if (!_closedByOK)
                cellSelectorCancel();
            base.OnFormClosed(e);
        }

        /// <summary>Called when the selector is closed without OK: the dialog hidden for the pick comes back as it was.</summary>
        public virtual void cellSelectorCancel()
        {
            if (_formParent != null && !_formParent.IsDisposed)
            {
                _formParent.Visible = true;
                _formParent.TopMost = true;
            }
        }

        /// <summary>Called for each selection the user makes in Excel while the selector is open.</summary>
        public virtual void OnExcelSelectionChange(Excel.Worksheet Sh, Excel.Range Target)
        {
            try
            {
                _bExcellCellEntering = true;
                if (Target != null)
                {
                    string address = Target.get_Address(true, true, Excel.XlReferenceStyle.xlA1, false, Type.Missing);
                    _tbCelldata.Text = _strKeepText + address;
                }
            }
            finally
            {
                _bExcellCellEntering = false;
            }
        }

        /// <summary>Called with the text of the box when the user presses OK.</summary>
        public virtual void cellSelectorClose(string cellText)
        {
            if (_formParent != null && !_formParent.IsDisposed)
            {
                _formParent.Visible = true;
                _formParent.TopMost = true;
            }
        }
    }

    /// <summary>
    /// Picks a cell range for the spreads dialog. The spreads dialog closes itself while the user picks;
    /// on OK or cancel it is opened again through the table, with the picked range in the box it was for.
    /// </summary>
    public class CellRangeSelector : CellSelector
    {
        private CellRangeSelectorData _crsd;

        public CellRangeSelector() : base()
        {
        }

        public CellRangeSelector(Form f, Excel.Application app, CellRangeSelectorData crsd, string windowHeader)
            : base(f, app, windowHeader, crsd != null && crsd.sbCellRange != null ? crsd.sbCellRange.ToString() : "")
        {
            _crsd = crsd;
            _strKeepText = "";
            _originalText = _tbCelldata.Text;
        }

        private string _originalText = "";

        public override void OnExcelSelectionChange(Excel.Worksheet Sh, Excel.Range Target)
        {
            try
            {
                _bExcellCellEntering = true;
                if (Target != null)
                {
                    string address = Target.get_Address(true, true, Excel.XlReferenceStyle.xlA1, false, Type.Missing);
                    _tbCelldata.Text = _strKeepText + address;
                    BringToFront();
                    _tbCelldata.Focus();
                    _tbCelldata.Select(_tbCelldata.Text.Length, 0);
                }
            }
            finally
            {
                _bExcellCellEntering = false;
            }
        }

        public override void cellSelectorClose(string cellText)
        {
            reopenSpreadsDialog(cellText);
        }

        public override void cellSelectorCancel()
        {
            reopenSpreadsDialog(_originalText);
        }

        private void reopenSpreadsDialog(string rangeText)
        {
            if (_crsd == null)
            {
                base.cellSelectorCancel();
                return;
            }
            if (_crsd.sbCellRange != null)
            {
                _crsd.sbCellRange.Length = 0;
                _crsd.sbCellRange.Append(rangeText);
            }
            string source = null, destination = null, weights = null;
            if (_crsd.so != null)
            {
                source = _crsd.so.srcRangeStr;
                destination = _crsd.so.destRangeStr;
                weights = _crsd.so.weightRangeStr;
            }
            switch (_crsd.rct)
            {
                case PririTor.RangeChangeType.SOURCE:
                    source = rangeText;
                    break;
                case PririTor.RangeChangeType.DESTINATION:
                    destination = rangeText;
                    break;
                case PririTor.RangeChangeType.WEIGHT:
                    weights = rangeText;
                    break;
            }
            // The table behind the spreads dialog is also its selector helper, which reopens the dialog.
            SpreadSelectorHelperInterface sshi = _crsd.shi as SpreadSelectorHelperInterface;
            if (sshi != null)
                sshi.ShowSpreadDialog(_crsd.si, _crsd.so, source, destination, weights);
        }
    }

    /// <summary>
    /// What the calculated member dialogs carry between the table, the wizard, the properties page and the
    /// cell selector.
    /// </summary>
    public class CalculatedMemberData : CellSelectorData
    {
        public CalculatedMemberHelperInterface _cmhi;
        public Table _table;
        public Query _query;
        public ArrayList _alHierarchy;
        public Hierarchy _defaultHierarchy;
        public Hierarchy _selectedHierarchy;
        public Member _selectedMember;
        public int _nRow;
        public int _nColumn;
        public string _cmOriginalXML;
        public string[] _cmOriginalFormulaTemplates;
        public CalculatedMemberInterface _cmi;
        public object _cmsts;
        public Dictionary<QueryChunk, Table> _dictAffectedTablesByQueryChunk;
        public List<Table> _tablesThatShareCube;
        /// <summary>The calculated member being created or edited.</summary>
        public CalculatedMember _cm;
        /// <summary>The formula as the user is editing it.</summary>
        public string _strFormula;
        /// <summary>True when the cell selector was opened from the properties page rather than the wizard.</summary>
        public bool _bStartAtPropertiesFormula;

        public CalculatedMemberData()
        {
        }
    }
}
