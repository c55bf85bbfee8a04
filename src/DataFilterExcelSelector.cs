/*
 * A cell selector form: when the Excel selection changes, it asks _dfuInfo.fshi for the selected
 * cell's crossing with the query. It stores the returned axis and crossings on _dfuInfo.userInfo
 * and writes the crossing text into the text box. On close it saves the typed text as the selector
 * string, reopens the wizard through showRankFilterWizard and closes the parent form.
 */
using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using System.Collections.Generic;


namespace PririTor
{
    public class DataFilterExcelSelector : CellSelector
    {
        private DataFilterUserInfo _dfuInfo = null;
        private string _strSelectedCell = "";

        public DataFilterExcelSelector() : base()
        {
        }

        /// <summary>
        /// dfuInfo must not be null, because its selectorString is read for the base call.
        /// _strKeepText is cleared so that the text box first shows only the selected crossing.
        /// </summary>
        public DataFilterExcelSelector(Form f, Excel.Application app, DataFilterUserInfo dfuInfo, string windowHeader)
            : base(f, app, windowHeader, dfuInfo.userInfo.selectorString)
        {
            _dfuInfo = dfuInfo;
            _strKeepText = "";
        }

        public override void OnExcelSelectionChange(Excel.Worksheet Sh, Excel.Range Target)
        {
            try
            {
                // The flag stays set for the whole update and is cleared in the finally block even
                // when the lookup throws.
                _bExcellCellEntering = true;

                if (this.Text == null)
                    _tbCelldata.Text = "";

                try
                {
                    // evaluate selected cell
                    Com.Sas.Ses.OfficeIntegration.Model.Constants.Axis axis;

                    List<TupleHM> xings = new List<TupleHM>();
                    _strSelectedCell = _dfuInfo.fshi.getCellCrossing(_dfuInfo.query, out axis, out xings, _dfuInfo);

                    _dfuInfo.userInfo.axisSelected = axis;
                    _dfuInfo.userInfo.xings = xings;

                    _tbCelldata.Text = _strKeepText + _strSelectedCell;
                    this.BringToFront();
                    _tbCelldata.Focus();
                    // Puts the caret after the inserted text so that typing continues at the end.
                    _tbCelldata.Select(_tbCelldata.Text.Length, 0);
                }
                catch (Exception e1)
                {
                    MessageBox.Show(this, e1.Message);
                }
            }
            finally
            {
                _bExcellCellEntering = false;
            }
        }

        public override void cellSelectorClose(string cellText)
        {
            _dfuInfo.userInfo.selectorString = cellText;
            bool b = true;
            // Only a DataFilterInfo supplies its isFilter flag, and any other info type passes
            // true.
            if (_dfuInfo is DataFilterInfo)
                b = ((DataFilterInfo)_dfuInfo).isFilter;
            _dfuInfo.fshi.showRankFilterWizard(b, _dfuInfo);
            _formParent.Close();
        }
    }
}
