/*
 * Places and manages an Excel form-control button tied to one chunk of a table. The constructor
 * either creates a new button on the controller's worksheet or adopts an existing shape. It then
 * wires the button's click to a workbook macro, positions it, and appends itself to the
 * controller's tableButtons array. resize pins the button to one cell derived from the
 * controller's origin, the chunk and the ordinal, and grows that row if needed. cleanup logs
 * diagnostics and deletes the shape. The worksheet always comes from the TableController, so the
 * controller must be set up before construction.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Reflector = SAS.Shared.MSOffice.Reflector;
using SAS.FM.Common;
using System.Reflection;

namespace PririTor {
    public class TableButton {
        private Chunk _chunk;               // the display's Chunk
        /// <summary>
        /// Resource table that resize reads the button height from, under the key
        /// SlicerButtonHeight.
        /// </summary>
        private System.Resources.ResourceManager _rmT = new System.Resources.ResourceManager("PririTor.Translate", System.Reflection.Assembly.GetExecutingAssembly());
        private int _ordinal;               // the ordinal number of the button, only one is supported
        private Excel.Shape _button;        // this table's button
        private TableController _tc;        // the TableController containing this toggle

        // preexisting names, don't use to name the object, just to communicate with users
        public String name { get { return _button != null ? _button.Name : ""; } }
        public Chunk chunk { get { return _chunk; } set { _chunk = value; } }
        public int ordinal { get { return _ordinal; } set { _ordinal = value; } }

        public TableButton(Chunk chunk, TableController tc, Excel.Shape button, int ordinal) {
            _chunk = chunk;
            _tc = tc;
            _ordinal = ordinal;

            // With no existing shape, a zero-sized button is created and later sized by resize.
            // Its name joins the view name, a constant identifier and the ordinal, so ordinal 1
            // gives a name ending in that identifier followed by 1.
            if (button == null) {
                Excel.Worksheet wsht = _tc.getWorksheet();
                _button = wsht.Shapes.AddFormControl(Microsoft.Office.Interop.Excel.XlFormControl.xlButtonControl, 0, 0, 0, 0);
                _button.Name = _tc.view.name + Constants.FMSConstantSaveButtonIdentifier + _ordinal;
                int num = wsht.Shapes.Count;
                Global.DebugMessage("Worksheet " + wsht.Name + " has " + num + " shapes.", Global.DebugMessageLevel.VERBOSE);
                Global.DebugMessage("Created " + _button.Name + ".", Global.DebugMessageLevel.VERBOSE);

                // If the print and text-lock flags cannot be set, the failure is traced and
                // ignored, and the button is still created.
                try {
                    var controlFormat = _button.ControlFormat;
                    Reflector.SetProp(controlFormat, "PrintObject", false);
                    Reflector.SetProp(controlFormat, "LockedText", true);
                }
                catch (Exception ex) {
                    Global.TraceException(ex, "TableButton controlFormat");
                }

                // The user's selection and active cell are saved first. Setting the caption needs
                // the button selected on its own sheet, and saving them lets that step leave the
                // visible state as it was.
                object selection = null;
                Excel.Range activeCell = null;
                using (ExcelTypeWrapper<Excel.Application> appWrapper = wsht.eoa_Application()) {
                    Excel.Application app = appWrapper.excelObject;
                    selection = app.Selection;
                    activeCell = app.ActiveCell;
                    using (ExcelTypeWrapper<Excel.Worksheet> activeSheetWrapper = app.eoa_ActiveSheet()) {
                        Excel.Worksheet currentActiveSheet = activeSheetWrapper.excelObject;

                        wsht.Activate();
                        _button.Select(); // need to activate wsht first, so we can select _button

                        Reflector.SetProp(app.Selection, "Caption", "Save");                                    // set Caption to "Save"
                        ((Excel.Range)wsht.Cells[1, 1]).Select();                   // select (1, 1) so the button is no longer selected, setting the Text property won't work otherwise

                        currentActiveSheet.Activate();      // return to the sheet we were originally on
                    }
                }
                // Only a Range selection is reselected; any other kind of selection is just
                // released.
                if (selection is Excel.Range range) range.Select();
                activeCell.Activate();
                Helper.ReleaseComObject("TableButton constructor- App selection", selection);
                Helper.ReleaseComObject("TableButton constructor- Excel.Range", activeCell);
            }
            else {
                _button = button;
            }

            // Free floating stops the button from moving or sizing with cells, so resize has to
            // place it explicitly.
            _button.Placement = Excel.XlPlacement.xlFreeFloating;
            _button.OnAction = "SAS Financial Management Functions.xla!SaveSupplemental";
            resize();

            // The controller's array is copied, extended and replaced. Each construction,
            // including one that adopts an existing shape, appends one more entry.
            ArrayList tbuttons;
            if (_tc.tableButtons != null && _tc.tableButtons.Length != 0) {
                tbuttons = new ArrayList(_tc.tableButtons);
            }
            else {
                tbuttons = new ArrayList();
            }

            tbuttons.Add(this);
            _tc.tableButtons = (TableButton[])tbuttons.ToArray(typeof(TableButton));
        }

        /// <summary>
        /// Deletes the shape. Diagnostic logging runs in its own try that swallows every exception,
        /// so a logging failure never prevents the delete. A COMException from the delete is also
        /// ignored.
        /// </summary>
        public void cleanup() {
            if (_button == null) {
                return;
            }
            try {
                Excel.Worksheet ws = _tc?.getWorksheet();            // tableController should never be null
                if (ws != null) {
                    using (ExcelTypeWrapper<Excel.Application> appWrapper = ws.eoa_Application()) {
                        using (ExcelTypeWrapper<Excel.Workbook> workbookWrapper = appWrapper.excelObject.eoa_ActiveWorkbook()) {
                            Excel.Workbook workbook = workbookWrapper.excelObject;
                            Global.DebugMessage("Workbook " + workbook.Name + ", ", Global.DebugMessageLevel.VERBOSE);
                        }
                    }

                    Global.DebugMessage("Worksheet " + ws.Name + " has " + ws.Shapes.Count + " shapes.", Global.DebugMessageLevel.VERBOSE);
                }
                if (_button.Name != null) {
                    Global.DebugMessage("Slicer " + _button.Name + " deleted.", Global.DebugMessageLevel.VERBOSE);
                }
                else {
                    Global.DebugMessage("Slicer with no name deleted.", Global.DebugMessageLevel.INFO);
                }
            }
            catch (Exception) {
            }
            try {
                _button.Delete();
            }
            catch (System.Runtime.InteropServices.COMException) {
            }
        }

        /// <summary>
        /// Both corners name the same cell, so rangeToFix is a single cell. With controller row 5,
        /// chunk startRow 1 and ordinal 1, the row is 6. With controller column 3 and chunk
        /// endColumn 4, the column is 6.
        /// </summary>
        public void resize() {
            Excel.Worksheet wsht = _tc.getWorksheet();
            Excel.Range colPointer = (Excel.Range)wsht.Cells[_tc.row + _chunk.startRow - 1 + _ordinal, _tc.column + _chunk.endColumn - 1];                        // specify the cell to resize relative to
            Excel.Range n = ((Excel.Range)wsht.Cells[_tc.row + _chunk.startRow - 1 + _ordinal, _tc.column + _chunk.endColumn - 1]);
            Excel.Range rangeToFix = wsht.Range[colPointer, n];
            // The one-point offset keeps the button just inside the cell's top-left corner.
            _button.Left = ((float)(double)rangeToFix.Left) + 1; // this is required in case the table was moved
            _button.Top = ((float)(double)rangeToFix.Top) + 1;
            _button.Width = 30;
            // The height resource must parse as an integer, or long.Parse throws and resize fails.
            _button.Height = (float)long.Parse(_rmT.GetString("SlicerButtonHeight"));
            // This resizes the cell to fit the button within it
            if (rangeToFix.Rows.Count == 1 && ((double)rangeToFix.RowHeight) < _button.Height) {
                rangeToFix.RowHeight = _button.Height + 2;
            }
        }
    }
}
