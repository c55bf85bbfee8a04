/*
 * Lets the user edit a calculated member's formula. The selector starts from the data's current
 * formula, and on each Excel selection change it appends the formula text returned by the data's
 * helper to the text kept from before. Closing writes the edited text back to the data, reopens
 * the properties view or the wizard, and then closes the parent form.
 */
namespace PririTor {
    //CalculatedMemberFormulaCellSelector

    using System;
    using System.Windows.Forms;

    using Microsoft.Office.Interop.Excel;

    using PririTor;
    using View = Com.Sas.Ses.OfficeIntegration.View;
    using Model = Com.Sas.Ses.OfficeIntegration.Model;

    using Dialogs = Com.Sas.Ses.OfficeIntegration.Dialogs;
    using Com.Sas.Ses.OfficeIntegration.Dialogs;


    public class CalculatedMemberFormulaCellSelector : CellSelector {
        private CalculatedMemberData _cmd;

        private string _strSelectedCell = "";

        #region **** constructors ****
        public CalculatedMemberFormulaCellSelector() : base() { }
        public CalculatedMemberFormulaCellSelector(Form f, Microsoft.Office.Interop.Excel.Application app,
            CalculatedMemberData cmd, string windowHeader)

            : base(f, app, windowHeader, cmd._strFormula) {
            _cmd = cmd;
        }
        #endregion

        #region **** methods ****
        public override void OnExcelSelectionChange(Microsoft.Office.Interop.Excel.Worksheet Sh,
            Microsoft.Office.Interop.Excel.Range Target) {
            try {
                // Set while Excel fills the text box; the finally block clears it even when the
                // helper throws.
                _bExcellCellEntering = true;

                if (Text == null) {
                    _tbCelldata.Text = "";
                }

                try {
                    // The appended text comes from the helper, not from Target; the selected range
                    // is not read here.
                    _strSelectedCell = _cmd._cmhi.getCalculatedMemberCellFormula(_cmd);
                    _tbCelldata.Text = _strKeepText + _strSelectedCell;

                    BringToFront();
                    _tbCelldata.Focus();
                    // A zero-length selection at the end puts the caret after the inserted
                    // formula.
                    _tbCelldata.Select(_tbCelldata.Text.Length, 0);

                } catch (Exception exe) {
                    MessageBox.Show(this, exe.Message);
                }
            } finally {
                _bExcellCellEntering = false;
            }

        }

        public override void cellSelectorClose(string cellText) {
            _cmd._strFormula = cellText;

            // The flag decides which screen is shown again; the parent form closes only after that
            // screen is shown.
            if (_cmd._bStartAtPropertiesFormula)
                _cmd._cmhi.ShowProperties(_cmd);
            else
                _cmd._cmhi.ShowWizard(_cmd);

            _formParent.Close();
        }
        #endregion
    }
}
