using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Resources;

using SAS.FM.Common;
using SAS.Shared.MSOffice;

using Excel = Microsoft.Office.Interop.Excel;

using Com.Sas.Ses.OfficeIntegration.View;  // SES (C#) library assembly
using Com.Sas.Ses.OfficeIntegration.Model; // SES (C#) library assembly
using Com.Sas.Ses.OfficeIntegration.Dialogs;  // SES (C#) library assembly

using antlr;
using antlr.collections;
using View = Com.Sas.Ses.OfficeIntegration.View.View;

namespace PririTor
{
    public partial class TableController : ViewController,
        ITableController,
        CalculatedValueInterface,
        CalculatedMemberHelperInterface,
        CalculatedMemberRenderInterface,
        CalculatedMemberEvaluatorInterface,
        SpreadingHelperInterface,
        SpreadSelectorHelperInterface,
        ChunkValueFormatInterface,
        SupplementalSaverInterface,
        TableEventInterface,
        FilterSelectorHelperInterface
    {
        // Class which controls the workings of the insert/edit calculated members dialog.
        // It is also the interface between c# and VB code in some instances. Hence this 
        // class also relies on some special interface classes to achieve what the GUI 
        // requires to display whatever is necessary.

        // Interface between the dialog and C# classes that helps get all the data which needs 
        // to be passed / populated when (re)loading the calc mem dialog.
        public CalculatedMemberData getCalculatedMemberData(ViewCoordinate vcoord, object userInfo)
        {
            CalculatedMemberData cmd = null;
            try
            {
                Table table = (Table)view;
                if (table == null)
                    return null;

                Query query = table.getQuery();
                if (query == null)
                    return null;

                ArrayList alHierarchy = new ArrayList();

                // Hierarchies whose dimensionTypeRole is in this list never reach the dialog,
                // whether they come from the available list or from any query chunk.
                ArrayList alExclusionTypeRoles =
                new ArrayList(new int[] { 5, 14, 12, 18 });

                //Add the available hierarchies right off the model
                Hierarchy[] aHierAvail = query.getAvailableHierarchies(true);
                if (aHierAvail != null && aHierAvail.Length > 0)
                {
                    foreach (Hierarchy h in aHierAvail)
                    {
                        if (!alExclusionTypeRoles.Contains(h.dimensionTypeRole))
                            alHierarchy.Add(h);
                    }
                }

                //Add the hierarchies in the column query chunk
                int i = 0;

                // Hierarchies are added in this order: available, then column, row and slicer
                // chunks. A hierarchy found in more than one place is added once per place,
                // because nothing removes duplicates.
                for (i = 0; i < query.columnQueryChunk.hierarchies.Length; i++)
                {
                    QueryHierarchy qh = query.columnQueryChunk.hierarchies[i] as QueryHierarchy;
                    // qh is used without a null check, so every chunk entry must be a
                    // QueryHierarchy. Otherwise the outer catch logs the error and null is
                    // returned.
                    Hierarchy h = qh.getMetaDataHierarchy(query.cube, query);
                    if (alExclusionTypeRoles.Contains(h.dimensionTypeRole))
                        continue;
                    if (h.dimensionTypeRole == DimensionTypeRoles.TimeRoleId && !qh.hasMainBlock())
                        continue;
                    alHierarchy.Add(h);
                }

                //Add the hierarchies in the row query chunk
                for (i = 0; i < query.rowQueryChunk.hierarchies.Length; i++)
                {
                    QueryHierarchy qh = query.rowQueryChunk.hierarchies[i] as QueryHierarchy;
                    Hierarchy h = qh.getMetaDataHierarchy(query.cube, query);
                    if (alExclusionTypeRoles.Contains(h.dimensionTypeRole))
                        continue;
                    if (h.dimensionTypeRole == DimensionTypeRoles.TimeRoleId && !qh.hasMainBlock())
                        continue;
                    alHierarchy.Add(h);
                }

                // Add the hierarchies in the slicer query chunk
                if (query.hasSlicers)
                {
                    for (i = 0; i < query.slicerQueryChunk.hierarchies.Length; i++)
                    {
                        QueryHierarchy qh = query.slicerQueryChunk.hierarchies[i] as QueryHierarchy;
                        Hierarchy h = qh.getMetaDataHierarchy(query.cube, query);
                        if (alExclusionTypeRoles.Contains(h.dimensionTypeRole))
                            continue;
                        if (h.dimensionTypeRole == DimensionTypeRoles.TimeRoleId && !qh.hasMainBlock())
                            continue;
                        alHierarchy.Add(h);
                    }
                }

                // Fill up the CalculatedMemberUserInfo that is passed in to the dialog
                cmd = new CalculatedMemberData();
                cmd._table = table;
                cmd._query = query;

                cmd._alHierarchy = alHierarchy;
                cmd._cmhi = this;

                Chunk chunk = table.getChunk(vcoord);
                cmd._defaultHierarchy = null;
                cmd._selectedMember = null;

                /**
                 * If we do not store the row and column on the CM UserInfo, the CMEvaluator
                 * will barf while doing CDA substitution.
                 */

                cmd._nRow = vcoord.row;
                cmd._nColumn = vcoord.column;

                if (chunk != null)
                {
                    // Only a header cell can give a default hierarchy, while any chunk type can
                    // supply the selected member.
                    if (chunk.type == Chunk.ChunkType.Column || chunk.type == Chunk.ChunkType.Row)
                    {
                        QueryHierarchy qh = table.getQueryHierarchy(vcoord);
                        if (qh != null)
                            cmd._defaultHierarchy = qh.getMetaDataHierarchy(query.cube, query);

                        cmd._selectedMember = table.getMember(vcoord);
                    }
                    else
                    {
                        cmd._selectedMember = table.getMember(vcoord);
                    }
                }

                cmd._cmOriginalXML = null;
                cmd._cmOriginalFormulaTemplates = null;

                if (table.hasCalculatedMembers())
                {
                    CalculatedMember[] cmOriginal = table.getCalculatedMembers();
                    // The calculated members are stored as XML before editing, so the dialog can
                    // compare against or restore the starting state.
                    cmd._cmOriginalXML = cmOriginal.ToList().toXML<List<CalculatedMember>>(false);
                    //storing the interface object that will be used to create and refresh
                    //table after Insert/Edit/Delete a Calc Member

                    // Storing the book controller for use later.
                    cmd._cmi = getBookController();

                    // Scoping
                    BookController bookController = getBookController();
                    BookController.OriginalExcelSettings oExcelSettings = null;
                    try
                    {
                        //making sure that whatever we do in ExcelFormulaParser, excel doesn't change
                        //any settings
                        if (bookController != null)
                            oExcelSettings = bookController.freeze();

                        cmd._cmOriginalFormulaTemplates = new string[cmOriginal.Length];
                        for (int i_cm = 0; i_cm < cmOriginal.Length; i_cm++)
                        {
                            cmd._cmOriginalFormulaTemplates[i_cm] = cmOriginal[i_cm].formulaUserLocale;
                        }
                    }
                    catch (Exception)
                    {
                        // A failure here is only logged, and _cmOriginalFormulaTemplates may be
                        // left partly filled.
                        Global.DebugMessage("Failed to fetch Calculated Member formulas.");
                    }
                    finally
                    {
                        if (oExcelSettings != null)
                            bookController.thaw(oExcelSettings);
                    }
                }

                cmd._cmsts = table.getCalculatedMemberStates();

                //who else shares the query chunks with this table (applies to SUB tables only)
                cmd._dictAffectedTablesByQueryChunk = new Dictionary<QueryChunk, Table>();
                cmd._tablesThatShareCube = new List<Table>();

                Book cmdBook = view.book;
                if (cmdBook != null)
                {
                    foreach (View v in cmdBook.views)
                    {
                        if (v != view && v is Table)
                        {
                            Table peerTable = (Table)v;
                            Query peerQuery = peerTable.getQuery();
                            // Tables sharing the cube are matched by an ordinal cube code
                            // comparison, and the current view itself is excluded.
                            if (peerQuery != null && peerQuery.cubeCode.CompareTo(query.cubeCode) == 0)
                            {
                                cmd._tablesThatShareCube.Add(peerTable);
                            }
                        }
                    }
                }

                if (cmdBook != null)
                {
                    // This marks the book as owned by this table's dialog. EndCMD must clear it
                    // again, even when the dialog is cancelled.
                    cmdBook.inCalculatedMembersDialogOwner = cmd._table;
                }
            }
            catch (Exception ex)
            {
                Global.TraceException(ex);
            }

            // Null comes back when there is no table or query, and an exception also leaves null
            // or a partly filled object.
            return cmd;
        }

        /// <summary>
        ///  Shows the Properties Dialog.
        /// </summary>
        /// <param name="cmd"></param>
        public void ShowProperties(CalculatedMemberData cmd)
        {
            BeginInvoke(new showPropertiesForm(ShowCalculatedMemberProperties), new object[] { cmd });
        }

        public void ShowCalculatedMemberProperties(CalculatedMemberData cmd)
        {
            CalculatedMemberProperties cmPropDlg = new CalculatedMemberProperties(cmd);
            cmPropDlg.ShowDialog();
        }

        public void ShowWizard(CalculatedMemberData cmd)
        {
            BeginInvoke(new showWizardForm(ShowCalculatedMemberWizard), new object[] { cmd });
        }

        public void ShowCalculatedMemberWizard(ViewCoordinate vcoord, object userInfo)
        {
            CalculatedMemberData cmd = getCalculatedMemberData(vcoord, userInfo);
            ShowCalculatedMemberWizard(cmd);
        }

        public void ShowCalculatedMemberWizard(CalculatedMemberData cmd)
        {
            if (cmd == null)
                return;

            CalculatedMemberWizard cmw = new CalculatedMemberWizard(cmd);
            cmw.ShowDialog();
        }

        public void EndCMD(CalculatedMemberData cmd)
        {
            if (cmd == null || cmd._table == null)
                return;

            Book cmdBook = cmd._table.book;
            if (cmdBook == null)
                return;

            // Ownership is cleared before the affected tables are processed, so it is released
            // even if a later update throws.
            cmdBook.inCalculatedMembersDialogOwner = null;

            if (cmd._dictAffectedTablesByQueryChunk != null && cmd._dictAffectedTablesByQueryChunk.Count > 0)
            {
                List<Table> renewedTables = new List<Table>();
                foreach (QueryChunk qc in cmd._dictAffectedTablesByQueryChunk.Keys)
                {
                    Table t = cmd._dictAffectedTablesByQueryChunk[qc];
                    if (t != null)
                    {
                        Query q = t.getQuery();
                        if (q != null)
                        {
                            // Each shared chunk is updated on its own table. Each table is
                            // refreshed only once however many chunks it owns, and the book is
                            // redrawn only if something changed.
                            q.updateQueryChunk(qc, true);
                            if (!renewedTables.Contains(t))
                                renewedTables.Add(t);
                        }
                    }
                }

                // The map is cleared so a second EndCMD on the same data does not update the
                // chunks again.
                cmd._dictAffectedTablesByQueryChunk.Clear();

                if (renewedTables.Count > 0)
                {
                    foreach (Table t in renewedTables)
                    {
                        t.viewNeedsRefresh();
                    }

                    cmdBook.refresh();
                }
            }
        }

        /*
         * For the calculated member dialog selector service 
         */

        public void releaseSelector()
        {
            _cmfcs = null;
        }

        // This method is largely used by the calculated members dialog when the user clicks on 
        // the selector to choose a cell with a value "person" for the new calc member that is
        // being invoked.
        public string getCalculatedMemberCellFormula(CalculatedMemberData cmd)
        {
            string strRefersTo = "";
            Excel.Range rng = getActiveCell();

            // Get the correct view interface by querying getBookController().getController(new ExcelCoordinate(rng.Row, rng.Column))
            ViewCoordinate vc;
            ViewController controller;
            using (ExcelTypeWrapper<Excel.Worksheet> oSheetWrapper = rng.eoa_Worksheet())
            {
                Excel.Worksheet ws = oSheetWrapper.excelObject;
                ExcelCoordinate foo = new ExcelCoordinate(rng.Row, rng.Column);
                controller = getBookController().getController(foo, ws);
            }

            Table t = null;

            if (controller != null)
            {
                t = controller.view as Table;
            }

            if (t == null)
            {
                // Outside any table the plain absolute A1 address is returned.
                strRefersTo = rng.get_Address(System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                        Excel.XlReferenceStyle.xlA1, true, System.Reflection.Missing.Value);
                return strRefersTo;
            }

            vc = new ExcelCoordinate(rng.Row, rng.Column).toViewCoordinate(controller);
            Chunk chunk = t.getChunk(vc);

            if (chunk != null)
            {
                if (chunk.type == Chunk.ChunkType.Column || chunk.type == Chunk.ChunkType.Row)
                {
                    // This part of the code will only be executed when Create Calc Member > 
                    // New Calculated Member menu is being executed. In such a case, the task pane
                    // would have already been closed down. As a result, the original table that is 
                    // present in the cmd object will be used (and not the selected table).
                    if (t != cmd._table)
                        throw new Exception(_rmT.GetString("FMSCMCellFormulaMisMatchTable"));

                    QueryHierarchy qh = t.getQueryHierarchy(vc);
                    if (qh != null)
                    {
                        Hierarchy h = qh.getMetaDataHierarchy(cmd._query.cube, cmd._query);
                        if (h != null && h.dimensionTypeId != cmd._selectedHierarchy.dimensionTypeId)
                            throw new Exception(_rmT.GetString("FMSCMCellFormulaMisMatchHierarchy"));
                    }

                    // We have currently selected a cell within a large(ish) filetype table
                    // Those are the cases where we will have Column/Row chunks crossing one another.
                    // 
                    // Note: This behavior is desirable as we want to allow users to author CMs with 
                    // large filetype style tables as the second chunk below.
                    Member memberSelected = t.getMember(vc);
                    string strMemberCode = null;

                    if (memberSelected != null)
                    {
                        // Choosing the member being edited would make it refer to itself, so that
                        // selection is rejected.
                        if (string.Compare(memberSelected.Code, cmd._cm.code) == 0)
                            throw new Exception(_rmT.GetString("FMSCMCellFormulaSelfReference"));
                        else
                            strMemberCode = memberSelected.Code;
                    }
                    else
                    {
                        // A header cell with no member falls back to the cell's displayed text as
                        // the code.
                        strMemberCode = (string)rng.Text;
                    }

                    strRefersTo = String.Format(Constants.FMSfmValueFunctionCall, strMemberCode);
                }
                else if (chunk.type == Chunk.ChunkType.Empty)
                {// it's really an underling - throw an error
                    if (t == cmd._table)
                    { // we're in the same table we started - don't accept this cell, calc members cannot refer to themselves
                        // A data cell of this table that crosses a client calculated member in the
                        // same dimension type is rejected. Other data cells yield a formula-only
                        // address string.
                        if (isCalculatedMemberData(vc, cmd._cm.getDimTypeId(cmd._query)))
                        {
                            throw new Exception(_rmT.GetString("FMSCMCellFormulaReference"));
                        }
                        else
                        {
                            strRefersTo = t.getCDAString(vc, Constants.ApplyTableStylesSetting.ApplyInFormulasOnly, false, true);
                        }
                    }
                    else
                    { // we're in a different table.  Allow it. 						
                        // Always return Full CDA
                        strRefersTo = t.getCDAString(vc, Constants.ApplyTableStylesSetting.ApplyInClipboard, false, true);
                    }
                }
                else
                { // it's some other kind of cell that's no-go, like config or icon
                    throw new Exception(_rmT.GetString("FMSCMCellFormulaInvalidType"));
                }
            }
            else
            {
                strRefersTo = rng.get_Address(System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                        Excel.XlReferenceStyle.xlA1, true, System.Reflection.Missing.Value);
            }

            return strRefersTo;
        }

        private bool isCalculatedMemberData(ViewCoordinate vcoord, int dimTypeId)
        {
            Table t = (Table)view;
            if (t != null)
            {
                TupleHM[] cells = t.getReadCompleteCrossing(vcoord);
                // Length is never negative, so in practice only the null check matters here.
                if (cells != null && cells.Length >= 0)
                {
                    foreach (TupleHM cell in cells)
                    {
                        if (cell.hierarchy.dimensionTypeId == dimTypeId && cell.member.isClientCalculatedMember())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// function which invokes individual "FormulaCellSelector" classes depending on what user is trying to do.
        /// </summary>
        /// <param name="cmd"></param>
        public void showSelector(Form form, CellSelectorData cmd)
        {
            BeginInvoke(new showSelectorForm(ShowSelectorForm), 
                new object[] { form, cmd });
        }

        private void ShowSelectorForm(Form form, CellSelectorData cmd)
        {
            Excel.Application xlApp = getWorksheet().Application;
            // The extra COM reference is taken for the selector, which holds the application
            // object for as long as it is open.
            ApplicationController.AddRefComObject(xlApp, "showSelector");

            if (cmd is CalculatedMemberData)
            {
                string strMessage = _rmT.GetString("FMSCMFormulaCellSelector");
                _cmfcs = new CalculatedMemberFormulaCellSelector(form, xlApp, ((CalculatedMemberData)cmd), strMessage);
                _cmfcs.Show();
            }
            else if (cmd is CellRangeSelectorData)
            {
                string strMessage = _rmT.GetString("FMSCellRangeSelector");
                _crs = new CellRangeSelector(form, xlApp, ((CellRangeSelectorData)cmd),
                    strMessage);
                _crs.Show();
            }
            else if (cmd is DataFilterUserInfo)
            {
                string strMessage = _rmT.GetString("FMSCellRangeSelector");
                _dfes = new DataFilterExcelSelector(form, xlApp, ((DataFilterUserInfo)cmd), strMessage);
                _dfes.Show();
            }

            // The calling form is hidden while the sheet selector is shown, so the user can pick
            // cells. Whatever forms are created here must restore it.
            form.TopMost = false;
            form.Visible = false;
        }

        public void ShowSpreadDialog(SpreadItem si, SpreadOptions currentSpreadOptions, string sourceStr, string destStr, string weightStr)
        {
            BeginInvoke(new showSpreadDialog(DisplaySpreadDialog),
                new object[] { si, currentSpreadOptions, sourceStr, destStr, weightStr });
        }

        public void DisplaySpreadDialog(SpreadItem si, SpreadOptions currentSpreadOptions, 
                                string sourceStr, string destStr, string weightStr)
        {
            // The return value is discarded, and the call is kept only for whatever worksheet
            // setup getWorksheet performs.
            getWorksheet();
            BookController bc = getBookController();
            if (bc == null || bc.user == null)
                return;
            // Spreading over empty accounts is offered only under the existing-version workflow.
            bool enableEmptyAccountSpreadingCheckbox = (bc.user.getWorkflowMethod(null) == Constants.WorkflowMethod.SpecifyExistingVersion);
            String strArgSep = getBookController().getArgumentSeparatorUserLocale();
            // The dialog gets this controller twice, once for each of the two helper interfaces it
            // expects. The argument separator is taken from the user locale so that weight and
            // range strings shown to the user match the separators Excel displays.
            SpreadsDialog sd = new SpreadsDialog(this, this, si, currentSpreadOptions, sourceStr, destStr, weightStr, strArgSep, enableEmptyAccountSpreadingCheckbox);
            sd.ShowDialog();
        }

        /// <summary>
        /// Show Calculated Members Dialog.
        /// </summary>
        /// <param name="cmd"></param>
        public void ShowCalculatedMembersDialog(CalculatedMemberData cmd)
        {
            BeginInvoke(new showMembersForm(ShowCalculatedMembers), new object[] { cmd });
        }

        private bool AllTruePredicateCrossing(Crossing cross)
        {
            return true;
        }

        // Workhorse which renders the calculated members dialog box.
        public void ShowCalculatedMembers(int row_View, int column_View, Object userInfo)
        {
            CalculatedMemberData cmd = getCalculatedMemberData(new ViewCoordinate(row_View, column_View), userInfo);
            if (cmd == null)
                return;
            ShowCalculatedMembers(cmd);
        }

        public void ShowCalculatedMembers(CalculatedMemberData cmd)
        {
            Form cmDialog = new CalculatedMembersDialog(cmd);
            cmDialog.ShowDialog();

            //for SupplementalTables, we need to scrape totals now.  We do it after this dialog
            //closes so that all supplemental cells are in place and don't move around because
            //of size changes.  
            //Unlike total/subtotal wizard, CM wizard CMs don't immediately impact values 
            //in the workbook.
            if (cmDialog.DialogResult == DialogResult.OK && view is SupplementalTable)
            {
                SupplementalTable st = (SupplementalTable)view;

                CalculatedMember[] cmsForReplacingMembers = (st.getCalculatedMembers());

                if (cmsForReplacingMembers != null)
                {
                    foreach (CalculatedMember cm in cmsForReplacingMembers)
                    {
                        // A single replacing member is enough to trigger the scrape, and the early
                        // return ensures it runs only once.
                        if (cm.replaceMember)
                        {
                            scrapeTotalsAndReplacementCMsToSave(st, false);
                            SAS.FM.Common.Addin.Menu.UpdateMenus();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invokes a method on a different thread.
        /// </summary>
        /// <param name="method">Delegate, which is a method prototype.</param>
        /// <param name="args">Parameters to be sent to the method.</param>
        private static void BeginInvoke(Delegate method, object[] args)
        {
            // Every dialog above is opened through this queued call, so its entry method returns
            // before the dialog is shown.
            ApplicationController.BeginInvoke(method, args);
        }

        //this function contacts the server to check if the formula is valid for a given workspace/table
        //we have workspaces when we have calc mems in supplemental tables
        public bool validateCMForWeb(string formulaUserLocale, out List<string> errorMsgs)
        {
            //this is a bit odd, but we need to translate UI strings back to Invariant locale strings 
            //because we aren't tokenizing the string so we can't get localized names and know that
            //they don't require translation - the server is expecting English strings
            errorMsgs = new List<string>();

            bool autoInputFormulaInRTL = false;

            string formulaInvariant = convertFormulaUserLocaleToInvariant(formulaUserLocale);
            // A null or empty conversion means the user-locale text could not be mapped to
            // invariant form. The raw text is still sent for its error messages, but the method
            // then reports failure whatever the server says.
            if (formulaInvariant == null || formulaInvariant.Length <= 0)
            {
                autoInputFormulaInRTL = true;
                formulaInvariant = formulaUserLocale;
            }

            getBookController();
            bool checkFormulaResult = false;
            checkFormulaResult = FormulaUtils.validateCMForWeb(formulaInvariant, out errorMsgs, ApplicationController.getDAVInfo(), _rmT);
            if (autoInputFormulaInRTL)
                return false;

            return checkFormulaResult;
        }

        //this function validates the formula syntax
        public bool validateFormula(string formulaUserLocale, out string strReason, CalculatedMemberData cmd)
        {
            // variable setup:
            strReason = null;

            bool autoInputFormulaInRTL = false;

            string formulaInvariant = convertFormulaUserLocaleToInvariant(formulaUserLocale);
            // Same fallback as the web check: an unconvertible formula is still parsed to produce
            // a reason string, but the result is forced to false further down.
            if (formulaInvariant == null || formulaInvariant.Length <= 0)
            {
                autoInputFormulaInRTL = true;
                formulaInvariant = formulaUserLocale;
            }

            // calling validate formula for both, prior to implementing the new validateFormula
            // (new validateFormula being the one which uses ExcelFormulaParser), we had a simple 
            // validateFormula with a ton of logic - that will be called here as oldValidateFormula.
            // If we do not call both the methods each time, we cannot guarantee that both the 
            // validation methods will behave in a similar fashion (which is what we will investigate
            // while we see if the change-over is atomic enough and if it will not pose any regression
            // issues).
            string strReasonNewValidate = null;
            string strReasonOldValidate = null;

            // Both validators always run, even though only one result is returned, so that any
            // disagreement is logged below. Dropping either call silently removes that comparison.
            bool oldValidateFormulaResult = oldValidateFormula(formulaInvariant, out strReasonOldValidate, cmd);
            bool newValidateFormulaResult = newValidateFormula(formulaInvariant, out strReasonNewValidate, cmd);

            // A mismatch only writes debug output. The caller never sees it, and it does not
            // change which validator's verdict is returned.
            if (oldValidateFormulaResult != newValidateFormulaResult)
            {
                Global.DebugMessage("Mismatch between old and new formula parser validate");
                Global.DebugMessage("Old formula parser validate reason msg is " + strReasonOldValidate);
                Global.DebugMessage("New formula parser validate reason msg is " + strReasonNewValidate);
            }

            if (FormulaUtils.UseOldValidateFormula)
            {
                strReason = strReasonOldValidate;
                // An unconvertible formula always fails here, even if the old parser accepted the
                // raw text.
                if (autoInputFormulaInRTL)
                    return false;

                return oldValidateFormulaResult;
            }
            else
            {
                strReason = strReasonNewValidate;
                // Same forced failure for the new-parser path, so both settings treat conversion
                // failure identically.
                if (autoInputFormulaInRTL)
                    return false;

                return newValidateFormulaResult;
            }
        }

        // This is the new validateFormula method, which runs on the ExcelFormulaParser rewrite code.
        // As dicussed before, this code will run in parallel with the old validateFormula code, so that
        // we can flush out any issues which might have remained uncaught in the ExcelFormulaParser
        // rewrite code.
        private bool newValidateFormula(string strFormulaIn, out string strReason, CalculatedMemberData cmd)
        {
            // We need to pass in a formula in the format "=fmValue(...)" to the parser. This is
            // because the grammar at present is able to recognize formulas in this format.
            if (!(strFormulaIn.StartsWith(Constants.FMSConstantExcelFormulaPrefix)))
                strFormulaIn = Constants.FMSConstantExcelFormulaPrefix + strFormulaIn;

            // The list of methods to search for.
            string[] strSearchFuncList = FormulaUtils.SupportedCalculatedMemberMethods;

            // variable setup:
            strReason = null;

            // This flag will get set if the formula validates successfully. It will be returned by the
            // entire method.
            bool bFormulaValidated = false;

            // The parser is a shared instance, so every parse and tree walk below runs against the
            // same object. Its failures are reported back through handleException in both catch
            // blocks.
            ExcelFormulaParser efp = ExcelFormulaParser.instance();

            try
            {
                // Invoke the parser over the formula that we want to validate.
                StringReader sourceReader = new StringReader(strFormulaIn);
                AST outAST = null;
                efp.ParseText(sourceReader, "Parser View", out outAST);

                // Walking the tree to verify that our parsed output is as close to our original formula
                // (minus whitespaces) as possible (keyword usage is different, this will eventually bomb on 
                // keywords; will change if/when i run into that specific situation). This part of the 
                // code helps us figure out that we have a proper handle on the text that we are 
                // parsing (and such text manipulation if any, is not being done where it should not 
                // be done).
                String strRecreateFormula;
                // If the tree cannot be turned back into the input text (whitespace aside), the
                // parser is treated as having misread the formula, and it is rejected as bad user
                // input rather than validated on a wrong tree.
                if (!efp.checkTreeAgainstOriginal(strFormulaIn, outAST, out strRecreateFormula))
                {
                    throw new ANTLRException(String.Format(_rmT.GetString("FMSFormulaCheckParsedAgainstOriginal"), 
                        strRecreateFormula, strFormulaIn));
                }

                Excel.Worksheet activeSheet = getWorksheet();

                // We now want to process the nodes of the tree that is now sitting in memory (outAST).

                // Return the function arguments from the tree for the methods that we want to search for.
                // We are using the values only so I haven't bothered to make any changes for the new sub
                // and not sub related stuff that has been put in due to the new changes for surfacing 
                // actual workspace names in the Manage Workspaces dialog. Should we want to display the
                // Friendly Name and use the URI for processing, we will change the following line to
                // pass on "true" for "bReturnMetaData" (but will have to process the second string 
                // differently).
                ArrayList arglist = efp.GetFunctionParameters(outAST, strSearchFuncList, activeSheet, false);

                //Load up our are-these-args-codes-non-keyword and used-by-which-function lists
                int[] argCodeList = new int[arglist.Count];
                // The -1 entries are left for the node replacer to overwrite with each argument's
                // token type. Any entry still at -1 afterwards is what requiresValidMemberArg
                // receives for that argument.
                for (int j = 0; j < argCodeList.Length; j++)
                {
                    argCodeList[j] = -1;
                }

                int[] funcList = new int[strSearchFuncList.Length];
                bool[] nonkeywords = new bool[strSearchFuncList.Length];
                for (int i = 0; i < funcList.Length; i++)
                {
                    // Every search function is given the same token type and flagged as a
                    // non-keyword before the replacer walks the tree.
                    funcList[i] = 18;
                    nonkeywords[i] = true;
                }

                // Replace the tree with our template node replacer object.
                TreeWalkNotifyCallback nodeReplacerDelegate = new TemplateNodeReplacer(elementCheckList: nonkeywords,
                    stringList: strSearchFuncList, intTokType: funcList, textReplacements: null,
                    tokTypeReplacement: funcList, textPos: argCodeList).replaceNodes;

                TreeWalkNotify nodeReplacer = new TreeWalkNotify(nodeReplacerDelegate);
                // The walk fills argCodeList as a side effect, so it must run before the argument
                // loop below. Otherwise every argument would keep its -1 marker.
                efp.walkTree(outAST, nodeReplacer);

                // Now that we have done some processing of the tree, we want to act on it depending
                // upon whether it is a valid formula or not.

                // For fmMember function calls, we need to check the argument engine codes.
                IEnumerator ie = arglist.GetEnumerator();
                int argCounter = -1;
                string strMemberTag = Constants.Character_DoubleQuote;
                while (ie.MoveNext())
                {
                    argCounter++;
                    string[] strFuncArgsFound = (string[])ie.Current;
                    int strLen = strFuncArgsFound[0].Length;
                    if (FormulaUtils.requiresValidMemberArg(argCodeList[argCounter])) {
                        // Only an argument that is wrapped in double quotes and longer than the
                        // two quotes alone is checked as a member code. For example "\"A\"" has
                        // length 3 and is checked, while "\"\"" has length 2 and is skipped, as
                        // are unquoted arguments such as cell references.
                        if (strFuncArgsFound[0].StartsWith(strMemberTag) && strFuncArgsFound[0].EndsWith(strMemberTag) && strLen > 2)
                        {
                            //Check for nested quotes
                            int iIndex = strFuncArgsFound[0].Substring(1, strLen - 2).IndexOf(strMemberTag);
                            // A quote inside the outer pair means the argument is not a single
                            // literal code, so the code check is skipped for it rather than
                            // failing it.
                            if (iIndex == -1)
                            {
                                string strFunc = Constants.FMSMember + Constants.FMSOpenParen + strFuncArgsFound[0] + Constants.FMSCloseParen;
                                if (!isValidMemberCall(strFunc, cmd._selectedHierarchy))
                                {
                                    bFormulaValidated = false;
                                    Global.DebugMessage("Invalid member code in validateFormula");
                                    strReason = String.Format(_rmT.GetString("FMSValidateExceptionBadMemberCode"),
                                        strFuncArgsFound[0].Substring(1, strLen - 2), cmd._selectedHierarchy.Name);
                                    // Throwing an ANTLRException sends this failure through the
                                    // bad-user-input catch, which wraps the already-built message
                                    // in that prefix.
                                    throw new ANTLRException(strReason);
                                }
                            }
                        }
                    }
                }
                //if we get to this point without an exception - we are done, yay!
                bFormulaValidated = true;
            }
            catch (ANTLRException ae)
            {
                string strValidateErrorPrefix = _rmT.GetString("FMSValidateBadUserInputPrefix");
                strReason = String.Format(strValidateErrorPrefix, ae.Message);
                efp.handleException(ae.Message, ae);
                bFormulaValidated = false;
            }
            catch (Exception e)
            {
                string strValidateErrorPrefix = _rmT.GetString("FMSValidateExceptionPrefix");
                strReason = String.Format(strValidateErrorPrefix, e.Message);
                //this version throws exceptions for parser grammar errors, so we follow the procedure
                //of the parser tests and return false here.
                efp.handleException(e.Message, e);
                bFormulaValidated = false;
            }

            return bFormulaValidated;
        }

        // This is the (now) old validateFormula method. Until the old and new validate formula
        // methods are both checked for parity, we will invoke both the validate formula methods
        // separately and return the value that the old method returns if a certain registry key
        // is set.
        private bool oldValidateFormula(string strFormulaIn, out string strReason, CalculatedMemberData cmd)
        {
            // variable setup:
            strReason = "";
            try
            {
                // Searching is done on a lower-cased copy while the cut-out text is taken from the
                // original-case copy. Every Remove and Insert is applied to both copies so that
                // their indexes stay aligned.
                string strFormulaLower = new String(strFormulaIn.ToCharArray()).ToLower();
                string strFormula = new String(strFormulaIn.ToCharArray());

                // remove fmmember/fmvalue calls.  So the string starts empty and we gradually bulid it up from
                // parts of the original formula.
                int start_fmCall = -1;
                int lastIndexPosition = -1;
                //Find any fmsMembers(, since we should not validate the string between those parens
                while ((start_fmCall = strFormulaLower.IndexOf(Constants.FMSMember, lastIndexPosition + 1)) >= 0)
                {
                    //If there's an fmsMember( in the string, temporarily replace out anything within it
                    //and its matching parens and replace with a "1" since we don't know if it's a scalar or not yet
                    //so best to just have it be a dummy scalar for validation.
                    int start_fMSMemberStart = start_fmCall;
                    lastIndexPosition = start_fMSMemberStart;

                    start_fmCall = strFormulaLower.IndexOf(Constants.FMSOpenParen, start_fMSMemberStart);

                    //Extra Safety - if there's an fmsMember somewhere in there as a substring, we will not detect this, so check
                    //to make sure we don't have any other text between the fmsMember/value and following paren, if we do, then
                    //this is an identifier and we should jump back up to the start
                    if (start_fmCall > start_fMSMemberStart)
                    {
                        //Check that there's no other characters between the two, if there are, we hold off on processing this one
                        int start_fmFirstParen = start_fmCall;
                        // Only whitespace may sit between the function name and its paren. Any
                        // other text means the name was part of a longer identifier, so that match
                        // is skipped.
                        if (start_fmFirstParen - (start_fMSMemberStart + Constants.FMSMember.Length) > 0)
                        {
                            string tempStr = strFormulaLower.Substring(start_fMSMemberStart + Constants.FMSMember.Length, (start_fmFirstParen - (start_fMSMemberStart + Constants.FMSMember.Length)));
                            if (tempStr != null)
                            {
                                tempStr = tempStr.Trim();
                                if (tempStr.Length > 0)
                                    continue;
                            }
                        }

                        if ((start_fmCall = strFormulaLower.IndexOf(Constants.FMSCloseParen, start_fmCall)) > 0)
                        {
                            int end_fmsOpenParen = start_fmCall;
                            start_fmCall = strFormulaLower.IndexOf(Constants.FMSOpenParen, start_fmFirstParen + 1);

                            //Recursively search for a closing paren that isn't before the next open paren, this searches for parens in functions in the formula argument
                            while ((start_fmCall > start_fmFirstParen) && (start_fmCall < end_fmsOpenParen))
                            {
                                int tempIndex = start_fmCall + 1;
                                start_fmCall = strFormulaLower.IndexOf(Constants.FMSCloseParen, end_fmsOpenParen + 1);
                                if (start_fmCall > end_fmsOpenParen)
                                {
                                    end_fmsOpenParen = start_fmCall;
                                }
                                else
                                {
                                    // Running out of close parens while nested opens remain means
                                    // the call is unbalanced.
                                    strReason = _rmT.GetString("FMSValidateFormulaUnmatchedParen");
                                    throw new Exception(strReason);
                                }
                                start_fmCall = strFormulaLower.IndexOf(Constants.FMSOpenParen, tempIndex);
                            }

                            string strFunc = strFormula.Substring(start_fMSMemberStart, end_fmsOpenParen - start_fMSMemberStart + 1);
                            //Next check that the fmMember() function args make sense
                            if (!isValidMemberCall(strFunc, cmd._selectedHierarchy))
                            {
                                Global.DebugMessage("Invalid member code in validateFormula");
                                strReason = _rmT.GetString("FMSValidateException");
                                throw new Exception(strReason);
                            }

                            // Each validated call is replaced by the scalar "1", so the remaining
                            // text can be checked as a plain Excel formula without member
                            // arguments. The next search then finds the following call in the
                            // shortened string.
                            strFormulaLower = strFormulaLower.Remove(start_fMSMemberStart, (end_fmsOpenParen - start_fMSMemberStart + 1));
                            strFormula = strFormula.Remove(start_fMSMemberStart, (end_fmsOpenParen - start_fMSMemberStart + 1));

                            strFormulaLower = strFormulaLower.Insert(start_fMSMemberStart, "1");
                            strFormula = strFormula.Insert(start_fMSMemberStart, "1");
                        }
                        else
                        {
                            strReason = _rmT.GetString("FMSValidateFormulaMissingClosingParen");
                            throw new Exception(strReason);
                        }
                    }
                }

                // This runs only after every call has been validated and replaced, so a bad member
                // code fails before any general syntax check.
                return validateExcelFormula(strFormula, out strReason);
            }
            catch (Exception e)
            {
                strReason = e.Message;
                Global.TraceException(e);
            }

            return false;
        }

        private bool isValidMemberCall(string strMemberCall, Hierarchy selectedHierarchy)
        {
            if (strMemberCall == null)
                return false;

            if (strMemberCall.Length <= 0)
                return false;

            int start_member_eng_code = strMemberCall.IndexOf(Constants.Character_DoubleQuote);
            // A call with no quotes has no literal code to check, so it is accepted here.
            if (start_member_eng_code < 0)
                return true;

            int end_member_eng_code = strMemberCall.IndexOf(Constants.Character_DoubleQuote, start_member_eng_code + 1);
            if (end_member_eng_code < 0)
                return false;

            // More than two quotes means more than one literal or an embedded quote, and that is
            // rejected.
            if (strMemberCall.IndexOf(Constants.Character_DoubleQuote, end_member_eng_code + 1) >= 0)
                return false;

            String strCode = strMemberCall.Substring(start_member_eng_code + 1, end_member_eng_code - start_member_eng_code - 1);

            return isValidMemberCode(strCode, selectedHierarchy);
        }

        public bool isValidMemberCode(string strCode, Hierarchy selectedHierarchy)
        {
            // A code is accepted either as a real member of the hierarchy or as a calculated
            // member of this table in the same dimension type; anything else is invalid.
            Member member = selectedHierarchy.getMember(strCode);
            if (member != null)
                return true;

            //if we have a calcmem code entered, we accept it, it will be validated server side
            Table t = view as Table;
            if (t != null)
            {
                CalculatedMember cm = t.getCalculatedMember(strCode, selectedHierarchy.dimensionTypeId);
                if (cm != null)
                    return true;
            }

            return false;
        }
    }
}
