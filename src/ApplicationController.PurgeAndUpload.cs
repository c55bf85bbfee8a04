/*
 * Opens a saved copy of a workbook in Excel, turns it into a static or purged form, saves it back
 * under the same path, and uploads files to a server content store; it also holds several small
 * menu handlers. purgeTableContents and staticifyWorkbook follow the same pattern: open the file
 * with alerts suppressed, attach a BookController to it, rewrite cells, then in a finally block
 * log out, save through a temporary "_copy" name, close, and restore Excel settings.
 * staticifyWorkbook uses isCDA to choose formulas and IsExcel64bit to decide on a full
 * recalculation. uploadWorkbook relies on tryFMExcelService to clear existing content first, then
 * sends the document and an optional XML template.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Excel = Microsoft.Office.Interop.Excel;

namespace PririTor
{
    public partial class ApplicationController : IApplicationController, QueryEventInterface, SAS.FM.Common.SOAPServiceInterface, WritebackTimerInterface
    {
        /// <summary>
        /// Returns true when the formula text contains any of eight method-name constants, compared
        /// case-insensitively as a plain substring, so a name inside a longer identifier or inside
        /// a string literal also counts. For example, a formula holding one of these names in lower
        /// case still matches, because both sides are upper-cased before IndexOf. The checks run in
        /// a fixed order and the first hit returns at once.
        /// </summary>
        private bool isCDA(string formulaString)
        {
            string testAgainst;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDAGetMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDANameMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDADescMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDAPropertyMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDARateMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDAXRateMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDACXRateMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            testAgainst = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDACommentMethodName;
            if (formulaString.ToUpper().IndexOf(testAgainst.ToUpper()) != -1)
                return true;

            // Reached only when none of the eight names occurs anywhere in the formula text.
            return false;
        }

        /// <summary>
        /// Opens the workbook at wbName, copies the state of the source controller bc onto a fresh
        /// controller for it, and clears numeric constants from the data-item chunks of bc's
        /// refreshed tables. The table layout is read from bc, not from the new controller, so bc
        /// must describe the same sheets and positions as the file. Returns true only if the whole
        /// try block finishes. The file is saved back and closed in the finally block even after an
        /// exception.
        /// </summary>
        private bool purgeTableContents(string wbName, BookController bc)
        {
            bool ret = false;
            Microsoft.Office.Interop.Excel.Workbook wk = null;
            BookController obc = null;
            try
            {
                // Events and alerts are off while the file is opened and rewritten; both are set
                // back to true in the finally block, whatever they were before.
                applicationExcel.EnableEvents = false;
                applicationExcel.DisplayAlerts = false;
                Microsoft.Office.Interop.Excel.Workbooks workbooks = applicationExcel.Workbooks;
                // Opened without updating links (third argument false) and without adding it to
                // the recent-files list.
                wk = workbooks.Open(wbName, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, Type.Missing, Type.Missing);
                // Only the Workbooks collection wrapper is released here; the workbook itself
                // stays in use until Close in the finally block.
                Helper.ReleaseComObject("ApplicationController purgeTableContents - Excel.Workbooks", workbooks);

                // Registers a controller for the opened workbook without logging in;
                // controllerFromWorkbook below finds it.
                createBookController(wk, false);
                // Writes bc's calculated-value references into the hidden worksheet of the opened
                // copy, so the copy carries them when saved.
                bc.saveCalculatedValueReferences(new HiddenWorksheet(wk), wk);

                string _clientInstanceID;
                string _CCPropertyID;
                string _browserIDS;
                string _calculatedValues;
                // Serializing bc and deserializing into obc hands the source controller's
                // instance, property, browser and calculated-value state to the copy's controller.
                bc.serialize(out _clientInstanceID, out _CCPropertyID, out _browserIDS, out _calculatedValues);
                // obc is also what the finally block uses to log out and drop the controller from
                // _bcm; if it is null, that cleanup is skipped.
                obc = controllerFromWorkbook(wk);
                if (obc != null)
                {
                    obc.deserialize(_clientInstanceID, _CCPropertyID, _browserIDS, _calculatedValues);
                }
                else
                {
                    Global.DebugMessage("No BookController for temporary workbook found while doing a Share Report in purgeTableContents!",
                        Global.DebugMessageLevel.WARNING_MESSAGES);
                }

                // The copy is made the active workbook before its sheets are changed.
                wk.Activate();

                if (bc.viewControllers != null && bc.viewControllers.Length > 0)
                {
                    foreach (ViewController vc in bc.viewControllers)
                    {
                        if (vc is TableController)
                        {
                            Table table = (Table)vc.view;
                            // Tables that were never refreshed hold no server data and are passed
                            // over.
                            if (table.viewHasBeenRefreshedAtLeastOnce())
                            {
                                foreach (Chunk chunk in table.chunks)
                                {
                                    // Only data-item chunks are cleared; other chunk types keep
                                    // their content.
                                    if (chunk.type == ChunkTypes.DataItem)
                                    {
                                        string sheetName = vc.getSheet();
                                        int row = vc.getRow();
                                        int column = vc.getColumn();
                                        Excel.Worksheet ws = (Excel.Worksheet)wk.Worksheets.get_Item(sheetName);
                                        if (ws != null)
                                        {
                                            // Chunk rows and columns are 1-based offsets from the
                                            // table's anchor cell. For a table anchored at row 5,
                                            // column 2, a chunk with startRow 3 and startColumn 4
                                            // starts at sheet cell row 7, column 5.
                                            Excel.Range upperLeft = (Excel.Range)ws.Cells[row + chunk.startRow - 1, column + chunk.startColumn - 1];
                                            Excel.Range lowerRight = (Excel.Range)ws.Cells[row + chunk.endRow - 1, column + chunk.endColumn - 1];
                                            Excel.Range a_range = ws.get_Range(upperLeft, lowerRight);
                                            // Only numeric constants are chosen. SpecialCells
                                            // raises a COM error when nothing matches: such a
                                            // chunk has nothing to clear, and the next table goes on.
                                            Excel.Range it = null;
                                            try { it = a_range.SpecialCells(Excel.XlCellType.xlCellTypeConstants, Excel.XlSpecialCellsValue.xlNumbers); }
                                            catch (System.Runtime.InteropServices.COMException) { }
                                        
                                            // This break leaves the chunk loop of the current
                                            // table, so processing continues with the next view
                                            // controller.
                                            if (it == null)
                                                break;
                                            // For a single cell, Excel's SpecialCells searches the
                                            // sheet's whole used range instead of just that cell,
                                            // so the result is checked to see whether it really
                                            // covers the cell before anything is cleared.
                                            if (a_range.Rows.Count == 1 && a_range.Columns.Count == 1)
                                            {
                                                int rowOfCell = a_range.Row;
                                                int columnOfCell = a_range.Column;
                                                // Areas is 1-based, hence the i + 1 index below.
                                                if (it.Areas != null)
                                                {
                                                    for (int i = 0; i < it.Areas.Count; i++)
                                                    {
                                                        Excel.Range bla = it.Areas[i + 1];
                                                        int rowOfArea = bla.Row;
                                                        int columnOfArea = bla.Column;
                                                        int heightOfArea = bla.Rows.Count;
                                                        int widthOfArea = bla.Columns.Count;
                                                        // Tests whether the chunk's one cell falls inside
                                                        // this area's rectangle. An area at row 10, column 3
                                                        // with 2 rows and 4 columns covers rows 10 to 11 and
                                                        // columns 3 to 6.
                                                        if (rowOfCell >= rowOfArea && rowOfCell < (rowOfArea + heightOfArea) &&
                                                            columnOfCell >= columnOfArea && columnOfCell < (columnOfArea + widthOfArea))
                                                        {
                                                            // Clears only the chunk's own cell, not the whole
                                                            // matched area, which may lie elsewhere on the
                                                            // sheet.
                                                            a_range.ClearContents();
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // For a multi-cell chunk, SpecialCells is limited to
                                                // the chunk range, so every numeric constant it
                                                // returns lies inside the chunk and can be cleared.
                                                it.ClearContents();
                                            }
                                            // Only the first data-item chunk whose sheet is found
                                            // gets cleared; this break then ends the chunk loop
                                            // for the table.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Set only after all tables are handled; an exception above leaves ret false, yet
                // the finally block still saves the file.
                ret = true;


            }
            catch (Exception exception)
            {
                Global.TraceException(exception, String.Empty, Global.DebugMessageLevel.ERROR_MESSAGES);
            }
            finally
            {
                // Nothing was opened if Open threw, so there is nothing to log out, save or close.
                if (wk != null)
                {
                    if (obc != null)
                    {
                        // The copy's controller is logged out and removed from _bcm before saving,
                        // so no controller keeps pointing at a closed workbook.
                        logout(obc, true, true);
                        _bcm.Remove(obc);
                    }
                    // Builds a sibling path by appending "_copy" before the file's extension,
                    // e.g. "C:\r\Q1.xlsx" gives "C:\r\Q1_copy.xlsx".
                    string[] parts = { System.IO.Path.ChangeExtension(wk.FullName, null), System.IO.Path.GetExtension(wk.FullName).TrimStart('.') };
                    parts[0] = parts[0] + "_copy";
                    string altName = parts[0] + "." + parts[1];
                    string realName = wk.FullName;

                    // first we need to do a "save as" with a different file name, since right now a name match will occur
                    wk.SaveAs(altName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    // After the first SaveAs, the open workbook's FullName is altName, so the
                    // original file on disk is no longer in use and can be deleted.
                    System.IO.File.Delete(realName);

                    // second the final "save as" with the original file name which we can do without a collision, since we have deleted that file now and
                    // restored it in a new form.
                    wk.SaveAs(realName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    // Delete residual temporary file from disk.
                    System.IO.File.Delete(altName);

                    // Closed without passing a save flag; the file has already been saved twice
                    // above, and alerts are still off here.
                    wk.Close(Type.Missing, Type.Missing, Type.Missing);

                }
                // Both settings go back to true in every case, even if they were false before this
                // method ran.
                applicationExcel.DisplayAlerts = true;
                applicationExcel.EnableEvents = true;
            }
            return ret;
        }

        /// <summary>
        /// Opens the workbook at wbName, logs it in, recalculates it, and replaces each formula
        /// that contains a CDA method name with its current value, so the saved file keeps the
        /// results without the functions. Error results and string results are written back as text
        /// in Text-formatted cells. Returns true only if the main try block finishes; the file is
        /// still saved and closed, and the calculation mode and event setting are restored, after a
        /// failure.
        /// </summary>
        private bool staticifyWorkbook(string wbName, BookController bc)
        {
            bool ret = false;
            Microsoft.Office.Interop.Excel.Workbook wk = null;
            BookController obc = null;
            // The original calculation mode and event setting are captured so the finally block
            // can restore them.
            Microsoft.Office.Interop.Excel.XlCalculation calc = applicationExcel.Calculation;
            bool origEventSetting = applicationExcel.EnableEvents;
            try
            {
                applicationExcel.DisplayAlerts = false;
                applicationExcel.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;
                // Events stay enabled while the workbook is opened and logged in, so workbook
                // event handlers can run; they are turned off before formulas are overwritten.
                applicationExcel.EnableEvents = true;
                Microsoft.Office.Interop.Excel.Workbooks workbooks = applicationExcel.Workbooks;
                wk = applicationExcel.Workbooks.Open(wbName, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, Type.Missing, Type.Missing);
                Helper.ReleaseComObject("ApplicationController staticifyWorkbook - Excel.Workbooks", workbooks);

                // The hidden worksheet is removed right after opening and again at the end, so it
                // is absent from the saved file.
                HiddenWorksheet hwbc = new HiddenWorksheet(wk);
                if (hwbc.Exists)
                    hwbc.Delete();

                // Server information comes from the source controller's provider when there is
                // one; otherwise it comes from the connection of whichever workbook is active at
                // this point. csp may still be null when neither source yields it.
                CommonServerProvider csp = null;
                if (bc != null && bc.book != null && bc.book.serverProvider != null)
                {
                    csp = (CommonServerProvider)bc.book.serverProvider.getServerInfo();
                }
                else
                {
                    // The wrapper is disposed at the end of the using block.
                    using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> wrapper = applicationExcel.eoa_ActiveWorkbook())
                    {
                        ServerConnection sConn = Addin.Server(wrapper.excelObject);
                        if (sConn != null && sConn.ServerInformation != null)
                        {
                            csp = sConn.ServerInformation;
                        }
                    }
                }
                // The login creates the workbook's controller, which controllerFromWorkbook then
                // returns.
                login(wk, csp, false);

                // obc must be non-null by the time its formulaCells are read below; otherwise the
                // outer catch logs the exception and the method returns false.
                obc = controllerFromWorkbook(wk);

                wk.Activate();

                // start of section of staticifying workbooks with formulas that may contain either spill references, or #NUM error values within
                // a range which might never directly reference calculated data - but instead an invalid reference value that propagates
                // this in some way like as an argument to a math function or custom defined function

                ServerProviderInterface ownerServerProviderInterface = null;
                try
                {
                    // When the override flag is set, any override info on the new controller's
                    // provider is cleared first. If that provider then has no target provider of
                    // its own, it gets override info built from the source controller's target
                    // provider, for the recalculation only.
                    if (this.allowTPOverrideInfo)
                    {
                        if (obc != null && obc.book != null)
                            ownerServerProviderInterface = obc.book.serverProvider;
                        if (ownerServerProviderInterface != null)
                        {
                            ownerServerProviderInterface.setTPOverrideInfo(null);
                            // Override info is taken from bc only when the copy's provider has no
                            // target provider of its own.
                            if (ownerServerProviderInterface.getTPI() == null)
                            {
                                ServerProviderInterface ownerTPI = null;
                                if (bc != null && bc.book != null)
                                    ownerTPI = bc.book.serverProvider;
                                if (ownerTPI != null)
                                {
                                    TargetProviderInterface ownerTargetProviderInterface = ownerTPI.getTPI();
                                    if (ownerTargetProviderInterface != null)
                                        ownerServerProviderInterface.setTPOverrideInfo(
                                            Com.Sas.Ses.OfficeIntegration.Model.TargetProviderOverrideInfo.getTargetProviderOverrideInfo(
                                                ownerTargetProviderInterface));
                                }
                            }
                        }
                    }
                    // Restoring the calculation mode to auto-calculate since 
                    // otherwise we get very different sets of #NUM seeds.
                    applicationExcel.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic;
                    // Setting automatic mode makes Excel recalculate pending formulas; switching
                    // straight back to manual then fixes the values that are read below.
                    applicationExcel.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;
                    // perform this initial calculation pass to allow us to see which cells end up with an error condition from excel's perspective
                    // at least our own CDA functions will be calculated.

                    Com.Sas.Ses.OfficeIntegration.Model.PerfTimer timer = new Com.Sas.Ses.OfficeIntegration.Model.PerfTimer("{0} seconds was spent om recalculation to remove #num from excel 64 bit.");
                    timer.start();

                    string excelVersion = string.Empty;
                    // When the registry check succeeds, a full recalculation of every open
                    // workbook is forced and its duration is measured.
                    if (IsExcel64bit(out excelVersion))
                    {
                        Global.DebugMessage("Logs for customer track S1299499 - Start.", Global.DebugMessageLevel.WARNING_MESSAGES);
                        applicationExcel.CalculateFull();
                        Global.DebugMessage("Logs for customer track S1299499 - End.", Global.DebugMessageLevel.WARNING_MESSAGES);
                    }

                    // The timer spans only the optional CalculateFull call. Its message is shown
                    // at the IO detail level, using 100 as the last argument to display.
                    timer.end();

                    timer.display(Global.DebugMessageLevel.IO_DETAIL_MESSAGES, 100);
                }
                finally
                {
                    // The override is cleared again whether or not the calculation threw, so it
                    // applies only during this pass.
                    if (this.allowTPOverrideInfo)
                    {
                        if (ownerServerProviderInterface != null) { ownerServerProviderInterface.setTPOverrideInfo(null); }
                    }
                }

                // Events are off from here on, so writing values into cells does not trigger the
                // workbook's event handlers.
                applicationExcel.EnableEvents = false;
                // Got through all spill overed formula cells.
                BookController.FormulaCellRange[] fcras = obc.formulaCells;
                // Each formula-cell range recorded by the controller is handled separately; the
                // empty catch below drops any failure of one range and moves on to the next.
                if (fcras != null && fcras.Length > 0)
                {
                    foreach (BookController.FormulaCellRange fcra in fcras)
                    {
                        Microsoft.Office.Interop.Excel.Range formulaCells = fcra.formulaCells;
                        try
                        {
                            if (formulaCells != null && formulaCells.Areas != null)
                            {
                                // The range is split into its areas; each area is rewritten as a
                                // whole when it has several cells, or on its own when it has one.
                                foreach (Excel.Range subArea in new ExcelRangeHelper(formulaCells).Areas())
                                {
                                    // need to know if subarea is a multi cell or single cell range
                                    if (subArea.Count > 1)
                                    {
                                        // Values and invariant formulas are read as 1-based 2D
                                        // arrays of the same shape as the area, so one index pair
                                        // addresses the same cell in both.
                                        object[,] value = (object[,])ExcelRangeHelper.getValue(subArea);
                                        object[,] formula = subArea.getFormulaInvariantAsObjectArray2D();

                                        // loop thru all cell in this multi cell range
                                        int rowCount = subArea.Rows.Count;
                                        // seenErrors is 0-based while the Excel arrays are
                                        // 1-based; cell (2, 3) of a 2 by 3 area is tracked at
                                        // seenErrors[1, 2].
                                        int columnCount = subArea.Columns.Count;
                                        bool seenError = false;
                                        bool[,] seenErrors = new bool[rowCount, columnCount];
                                        bool prefixLabel = false;
                                        for (int ri = 1; ri <= rowCount; ri++)
                                        {
                                            for (int ci = 1; ci <= columnCount; ci++)
                                            {
                                                // The cast to string assumes each entry of the
                                                // formula array is a string.
                                                string f = (string)formula[ri, ci];
                                                if (isCDA(f))
                                                {
                                                    prefixLabel = true;
                                                    seenErrors[ri - 1, ci - 1] = false;
                                                    object val = value[ri, ci];
                                                    // A CDA cell whose result is a string is handled
                                                    // like an error cell: it is later rewritten as text.
                                                    if (val is string)
                                                    {
                                                        seenError = true;
                                                        seenErrors[ri - 1, ci - 1] = true;
                                                    }
                                                    Excel.XlCVError cvErr;
                                                    // Excel returns error results as int codes; getCvErr
                                                    // decides whether the int is one and gives the
                                                    // matching XlCVError.
                                                    if (val is int && getCvErr((int)val, out cvErr))
                                                    {
                                                        seenError = true;
                                                        seenErrors[ri - 1, ci - 1] = true;
                                                    }
                                                    // The formula entry is replaced by its computed
                                                    // value; cells without a CDA name keep their formula
                                                    // text in the array.
                                                    formula[ri, ci] = value[ri, ci];
                                                }
                                            }
                                        }
                                        // The area is written back only when at least one cell
                                        // held a CDA formula; otherwise it stays untouched.
                                        if (prefixLabel)
                                        {
                                            // Writing the whole array at once turns the CDA cells
                                            // into constants and writes the other cells' formulas
                                            // back in invariant form.
                                            subArea.setFormulaInvariantAsObjectArray2D(formula);
                                            if (seenError)
                                            {
                                                for (int ri = 1; ri <= rowCount; ri++)
                                                {
                                                    for (int ci = 1; ci <= columnCount; ci++)
                                                    {
                                                        if (seenErrors[ri - 1, ci - 1])
                                                        {
                                                            try
                                                            {
                                                                // Each flagged cell is handled in its own try, so a
                                                                // failure on one cell is logged and the rest still
                                                                // get rewritten.
                                                                Excel.Range rr = (Excel.Range)subArea[ri, ci];
                                                                // With the Text number format, what is written next
                                                                // is kept as literal text, so an error name stays a
                                                                // string rather than becoming a live error value,
                                                                // and a string result is not parsed as a number or
                                                                // formula.
                                                                rr.NumberFormat = Constants.Excel_CellFormat_Text;
                                                                // An int here came from getCvErr having matched it
                                                                // above, so it is mapped to the matching error text.
                                                                // Codes outside the seven listed leave the cell with
                                                                // the value written by the array assignment, now in
                                                                // Text format.
                                                                if (value[ri, ci] is int)
                                                                {
                                                                    Excel.XlCVError cvErr;
                                                                    getCvErr((int)value[ri, ci], out cvErr);
                                                                    if (cvErr == Excel.XlCVError.xlErrNum)
                                                                        rr.Value = "#NUM!";
                                                                    else if (cvErr == Excel.XlCVError.xlErrNull)
                                                                        rr.Value = "#NULL!";
                                                                    else if (cvErr == Excel.XlCVError.xlErrDiv0)
                                                                        rr.Value = "#DIV/0!";
                                                                    else if (cvErr == Excel.XlCVError.xlErrName)
                                                                        rr.Value = "#NAME?";
                                                                    else if (cvErr == Excel.XlCVError.xlErrRef)
                                                                        rr.Value = "#REF!";
                                                                    else if (cvErr == Excel.XlCVError.xlErrNA)
                                                                        rr.Value = "#N/A";
                                                                    else if (cvErr == Excel.XlCVError.xlErrValue)
                                                                        rr.Value = "#VALUE!";
                                                                }
                                                                else
                                                                {
                                                                    // A string result is written again so it is stored
                                                                    // under the Text format just applied.
                                                                    rr.Value = value[ri, ci];
                                                                }
                                                            }
                                                            catch (Exception e)
                                                            {
                                                                Global.TraceException(e, String.Empty, Global.DebugMessageLevel.ERROR_MESSAGES);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // single cell range
                                        string f = subArea.getFormulaInvariantAsString();
                                        if (isCDA(f))
                                        {
                                            // The single-cell path follows the multi-cell rules:
                                            // string results and error codes are flagged as
                                            // errors.
                                            object val = ExcelRangeHelper.getValue(subArea);
                                            bool seenError = false;
                                            if (val is string)
                                            {
                                                seenError = true;
                                            }
                                            else
                                            {
                                                Excel.XlCVError cvErr;
                                                if (val is int && getCvErr((int)val, out cvErr))
                                                    seenError = true;
                                            }
                                            // The value replaces the formula before any error
                                            // handling, so the cell is static even when the text
                                            // rewrite below fails.
                                            subArea.setFormulaInvariantAsObject(val);
                                            if (seenError)
                                            {
                                                try
                                                {
                                                    Excel.Range rr = (Excel.Range)subArea;
                                                    // Same Text-format rewrite as in the multi-cell
                                                    // branch; unmatched error codes keep the value
                                                    // written just above.
                                                    rr.NumberFormat = Constants.Excel_CellFormat_Text;
                                                    if (val is int)
                                                    {
                                                        Excel.XlCVError cvErr;
                                                        getCvErr((int)val, out cvErr);
                                                        if (cvErr == Excel.XlCVError.xlErrNum)
                                                            rr.Value = "#NUM!";
                                                        else if (cvErr == Excel.XlCVError.xlErrNull)
                                                            rr.Value = "#NULL!";
                                                        else if (cvErr == Excel.XlCVError.xlErrDiv0)
                                                            rr.Value = "#DIV/0!";
                                                        else if (cvErr == Excel.XlCVError.xlErrName)
                                                            rr.Value = "#NAME?";
                                                        else if (cvErr == Excel.XlCVError.xlErrRef)
                                                            rr.Value = "#REF!";
                                                        else if (cvErr == Excel.XlCVError.xlErrNA)
                                                            rr.Value = "#N/A";
                                                        else if (cvErr == Excel.XlCVError.xlErrValue)
                                                            rr.Value = "#VALUE!";
                                                    }
                                                    else
                                                    {
                                                        // A string result is written again so it is stored
                                                        // as text under the Text format.
                                                        rr.Value = val;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    Global.TraceException(e, String.Empty, Global.DebugMessageLevel.ERROR_MESSAGES);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // A new HiddenWorksheet object is built to check again for the hidden sheet before
                // saving, and it is deleted if present.
                hwbc = new HiddenWorksheet(wk);
                if (hwbc.Exists)
                    hwbc.Delete();
                applicationExcel.EnableEvents = true;
                ret = true;

            }
            catch (Exception exception)
            {
                Global.TraceException(exception, String.Empty, Global.DebugMessageLevel.ERROR_MESSAGES);
            }
            finally
            {
                // Logs out the copy's controller before the save; unlike purgeTableContents, obc
                // is not removed from _bcm here.
                if (obc != null)
                    logout(obc, true, true);
                // The save runs even when the main block failed, so the file on disk then holds
                // whatever partial changes were made.
                if (wk != null)
                {
                    // Same "_copy" naming as in purgeTableContents: the suffix goes before the
                    // file's extension.
                    string[] parts = { System.IO.Path.ChangeExtension(wk.FullName, null), System.IO.Path.GetExtension(wk.FullName).TrimStart('.') };
                    parts[0] = parts[0] + "_copy";
                    string altName = parts[0] + "." + parts[1];
                    string realName = wk.FullName;

                    // first we need to do a "save as" with a different file name, since right now a name match will occur
                    wk.SaveAs(altName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    // The workbook is now open under altName, so the file at realName can be
                    // removed.
                    System.IO.File.Delete(realName);
                    
                    // second the final "save as" with the original file name which we can do without a collision, since we have deleted that file now and
                    // restored it in a new form.
                    wk.SaveAs(realName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    // Delete residual temporary file from disk.
                    System.IO.File.Delete(altName);
                    
                    // The workbook COM object is released after Close.
                    wk.Close(Type.Missing, Type.Missing, Type.Missing);
                    Helper.ReleaseComObject("ApplicationController staticifyWorkbook - Excel.Workbook", wk);
                }
                // Calculation mode and event setting go back to their values from before the call;
                // DisplayAlerts is set to true regardless of its earlier value.
                applicationExcel.Calculation = calc;
                applicationExcel.EnableEvents = origEventSetting;    // one last place where we conditionally change the setting made above
                applicationExcel.DisplayAlerts = true;
            }

            return ret;
        }

        /// <summary>
        /// Registry prefixes checked in this order by IsExcel64bit; the first one with an existing
        /// install-root key is the one reported.
        /// </summary>
        private static readonly string[] excelPrefixes =
        {
            Constants.Office15,
            Constants.Office14,
            Constants.Office12,
            // Add Supported Versions above for Registry Check
            Constants.Office19,
            Constants.Office16
        };

        // Added support for Excel 2016
        internal static bool IsExcel64bit(out string version)
        {
            // version stays empty when no key is found.
            version = "";
            string installRootPath = null;
            // Each prefix is formatted into the ExcelInstallRoot pattern with the invariant
            // culture, and the result is looked up under LocalMachine.
            foreach (string excelPrefix in excelPrefixes)
            {
                installRootPath = String.Format(System.Globalization.CultureInfo.InvariantCulture, Constants.ExcelInstallRoot, excelPrefix);
                // Only the existence of the key is tested, opened read-only; its values are not
                // read, and the opened key is not disposed.
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(installRootPath, false) != null)
                {
                    version = excelPrefix;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears existing server content before an upload. Returns 0 when the provider has no
        /// service or a service call throws, -1 when the document exists and the user declines to
        /// overwrite it, and 1 otherwise, including when nothing existed. The web template named
        /// after the upload is deleted only when the main document existed.
        /// </summary>
        private int tryFMExcelService(string uploadName, string uploadPath, ServerProviderInterface sp, string promptText, string promptCaption, string xmlDocName)
        {
            Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.FMExcelServiceInterface fss = sp.getFMExcelService();
            // Without a service, 0 is returned and no check or prompt happens.
            if (fss != null)
            {
                try
                {
                    Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.contentExistsRequest cer = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.contentExistsRequest();
                    cer.contentPath = uploadPath;
                    cer.fileName = uploadName;
                    cer.documentType = PririTor.Constants.DAV_Type;

                    // The existence check uses the content path, file name and document type of
                    // the main document.
                    if (fss.contentExists(cer).contentExists)
                    {
                        if (Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(
                            promptText,
                            promptCaption,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Exclamation,
                            MessageBoxDefaultButton.Button2) == DialogResult.No)
                        {
                            // The dialog's default button is No, so a plain Enter keypress also
                            // gives -1.
                            return -1;
                        }
                        Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.deleteContentRequest dcr = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.deleteContentRequest();
                        dcr.contentPath = uploadPath;
                        dcr.fileName = uploadName;
                        dcr.documentType = PririTor.Constants.DAV_Type;
                        // The existing document is deleted as soon as the user agrees, before the
                        // template is checked.
                        fss.deleteContent(dcr);
                        try
                        {
                            // The template name is uploadName plus the web-template extension; it
                            // is deleted only if it exists. Failures here are logged and do not
                            // change the result.
                            if (xmlDocName != null)
                            {
                                string webTemplateName = uploadName + PririTor.Constants.DAV_WebTemplate_Extension;
                                //If the web template document exists, then delete it
                                {
                                    Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.contentExistsRequest ctr = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.contentExistsRequest();
                                    ctr.contentPath = uploadPath;
                                    ctr.fileName = webTemplateName;
                                    ctr.documentType = PririTor.Constants.DAV_Type_Xml;
                                    if (fss.contentExists(ctr).contentExists)
                                    {
                                        Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.deleteContentRequest dcrt = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.deleteContentRequest();
                                        dcrt.contentPath = uploadPath;
                                        dcrt.fileName = webTemplateName;
                                        dcrt.documentType = PririTor.Constants.DAV_Type_Xml;
                                        fss.deleteContent(dcrt);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            CommonGlobal.TraceException(e, e.Message, CommonGlobal.DebugMessageLevel.ERROR_MESSAGES);
                        }
                    }
                }
                catch (Exception e)
                {
                    CommonGlobal.TraceException(e, e.Message, CommonGlobal.DebugMessageLevel.ERROR_MESSAGES);
                    // A failure in the existence check, prompt or main delete yields 0, the same
                    // code as having no service.
                    return 0;
                }

                // The service existed and nothing blocked the upload.
                return 1;
            }
            // The provider gave no service.
            return 0;
        }
        /// <summary>
        /// Uploads backupName to the store under uploadName and, when xmlDocName is given, the
        /// template file as well. Returns -1 when the user declines to overwrite, 1 on full
        /// success, 2 when the main upload fails, and 0 otherwise. The WebDocument property is set
        /// only on paths that reach the end of the method: when tryFMExcelService gives 0 or an
        /// exception is caught outside the inner try.
        /// </summary>
        private int uploadWorkbook(string backupName, string uploadName, string uploadPath, ServerProviderInterface sp, string promptText, string promptCaption, bool staticContent, string xmlDocName, string davType)
        {
            try
            {
                // The pre-check's -1 is passed through unchanged, so callers can tell a user
                // refusal apart from a failure.
                int tryFMExcelServiceResult = tryFMExcelService(uploadName, uploadPath, sp, promptText, promptCaption, xmlDocName);
                if (tryFMExcelServiceResult == -1)
                {
                    return tryFMExcelServiceResult;
                }
                // A result of 0 skips the upload and falls through to the WebDocument property and
                // a 0 return.
                if (tryFMExcelServiceResult == 1)
                {
                    // The request uses the server of Addin.Server(), not the sp argument passed
                    // in.
                    SAS.FM.Common.DavRequest r = new SAS.FM.Common.DavRequest(Addin.Server().ServerInformation);
                    // A false result from the main upload returns 2 at once, before any template
                    // upload.
                    if (!r.uploadToDav(backupName, uploadName, uploadPath, davType))
                        return 2;
                    else
                    {
                        try
                        {
                            if (xmlDocName != null)
                            {
                                // A failed template upload returns 0 even though the main document
                                // was already uploaded.
                                if (!r.uploadToDav(xmlDocName, uploadName + PririTor.Constants.DAV_WebTemplate_Extension, uploadPath, PririTor.Constants.DAV_Type_Xml))
                                {
                                    CommonGlobal.DebugMessage("Failed to upload web template to dav.", CommonGlobal.DebugMessageLevel.ERROR_MESSAGES);
                                    return 0;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            CommonGlobal.TraceException(e, e.Message, CommonGlobal.DebugMessageLevel.ERROR_MESSAGES);
                            return 0;
                        }

                        return 1;
                    }
                }
            }
            catch (Exception e)
            {
                Global.TraceException(e, String.Empty, Global.DebugMessageLevel.ERROR_MESSAGES);
            }
            // Reached after the pre-check gives 0 or an exception is caught at the outer level.
            SetProperty("WebDocument", "1");
            return 0;
        }

        /// <summary>
        /// Shows the host and port of the active book's server; it returns silently when there is
        /// no active controller, book or provider. The cell position and user data passed in are
        /// not used.
        /// </summary>
        public void displayServerInfo(int row_Excel, int column_Excel, object userInfo)
        {
            BookController bc = getActiveBookController();
            if (bc == null) { return; }
            if (bc.book == null) { return; }
            if (bc.book.serverProvider == null) { return; }
            // getServerInfo's result is cast to CommonServerProvider; a result of another type
            // would make the cast throw.
            SAS.FM.Common.CommonServerProvider c = (SAS.FM.Common.CommonServerProvider)bc.book.serverProvider.getServerInfo();
            Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(
                String.Format(_rmT.GetString("FMSDisplayServerInfo"), c.getHostName(), c.getPort()),
                _rmT.GetString("FMSDisplayServerInfoTitle")
                );
        }

        /// <summary>
        /// Empties the active controller's metadata cache for its provider and then resets the
        /// book; each step runs only when the objects it needs are present.
        /// </summary>
        public void updateMetaData(int row_Excel, int column_Excel, object userInfo)
        {
            BookController bc = getActiveBookController();
            if (bc == null) { return; }

            // The cache is emptied before the reset, and only when a provider exists to pass to
            // empty.
            if (bc.cacheMetadata != null && bc.book != null && bc.book.serverProvider != null)
                bc.cacheMetadata.empty(bc.book.serverProvider);
            // The book is reset even when there was no cache or provider.
            if (bc.book != null)
                bc.book.reset();
        }

        /// <summary>
        /// The help topic name is built by joining the help file name, the overview topic and the
        /// file extension.
        /// </summary>
        public void help(int row_Excel, int column_Excel, object userInfo)
        {
            ApplicationControllerHelpLocator.DisplayTopic(
                Constants.HelpFile_Name +
                Constants.HelpTopic_XLAOverView +
                Constants.HelpFile_Extension
                );
        }

        /// <summary>
        /// Delegates to the shared add-in menu's About handler.
        /// </summary>
        public void aboutCommon(int row_Excel, int column_Excel, object userInfo)
        {
            SAS.FM.Common.Addin.Menu.HelpAbout();
        }

        /// <summary>
        /// Shows the About dialog with localized strings; the version line gets the satellite
        /// assembly's culture and file version added only when one was found.
        /// </summary>
        public void aboutFM(int row_Excel, int column_Excel, object userInfo)
        {
            SAS.FM.Common.HelpAboutDlg hAboutDlg = new SAS.FM.Common.HelpAboutDlg();
            string version = getSatelliteAssemblyVersion();
            hAboutDlg.Text = _rmT.GetString("FMSHelpAboutDialogCaption");
            hAboutDlg.label1.Text = _rmT.GetString("FMSHelpAboutDialogLegend");
            // The version text is the localized prefix followed by the formatted satellite string.
            if (version != null)
                hAboutDlg.label2.Text = _rmT.GetString("FMSHelpAboutDialogVersion") +
                    String.Format(_rmT.GetString("FMSHelpAboutSatelliteVersion"), version);
            else
                hAboutDlg.label2.Text = _rmT.GetString("FMSHelpAboutDialogVersion"); 

            hAboutDlg.ShowDialog();
        }

        /// <summary>
        /// Returns "culture file-version" for the satellite resource assembly matching the current
        /// UI culture, falling back to the parent culture, or null when neither loads. Load
        /// failures are logged, not thrown.
        /// </summary>
        internal string getSatelliteAssemblyVersion()
        {
            System.Globalization.CultureInfo cultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            // GetCallingAssembly returns the assembly whose code called this method, so the
            // satellite is looked up for that assembly.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
            System.Reflection.Assembly satelliteAssembly = null;
            try
            {
                // GetSatelliteAssembly throws when no satellite exists for the culture; the catch
                // logs this and leaves satelliteAssembly null for the parent fallback.
                satelliteAssembly = assembly.GetSatelliteAssembly(cultureInfo);
            }
            catch (Exception e) 
            {
                CommonGlobal.DebugMessage(
                    String.Format("{0}. Assembly for culture info {1} not found. Will use parent. ", e.Message, cultureInfo.Name),
					CommonGlobal.DebugMessageLevel.ERROR_MESSAGES);}

            // The fallback uses the parent culture, for example the neutral "fr" for "fr-CA".
            if (satelliteAssembly == null)
            {
                try
                {
                    satelliteAssembly = assembly.GetSatelliteAssembly(cultureInfo.Parent);
                }
                catch (Exception e) 
                {
                    CommonGlobal.DebugMessage(
                        String.Format("{0}. Assembly for parent culture info {1} not found. ", e.Message, cultureInfo.Name),
						CommonGlobal.DebugMessageLevel.ERROR_MESSAGES);
                }
            }


            if (satelliteAssembly != null)
            {
                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(satelliteAssembly.Location);
                string cultureName = cultureInfo.NativeName;

                // For Chinese cultures the culture code is shown instead of the native name;
                // "zh-CN" yields "zh-CN" followed by the file version.
                if (cultureInfo.Name.ToLower().StartsWith("zh-"))
                    cultureName = cultureInfo.Name;

                // The file version is read from the satellite DLL on disk through its Location.
                return String.Format("{0} {1}", cultureName, versionInfo.FileVersion);
            }
            else
                return null;
        }


        /// <summary>
        /// Delegates to the shared add-in menu's Refresh; the handler's arguments are not used.
        /// </summary>
        public void refreshTB(int row_Excel, int column_Excel, object userInfo)
        {
            SAS.FM.Common.Addin.Menu.Refresh();
        }


    }

}
