/*
 * Logs a workbook in to its server and prepares it for editing or read-only use. The login method
 * finds or creates the BookController, builds or reuses a server provider, and works out the
 * product state from the workbook. It then checks in an offline form if asked, validates tables
 * against the available cubes, prefetches member strings, and takes a lock with table tokens.
 * After that it refreshes the book and, for an offline check-in, pushes the committed writebacks.
 * checkForMissingCubes must pass before lockAndRegisterTokens runs. The lock table _htLock, keyed
 * by BookController, is filled by lockAndRegisterTokens and cleared by
 * attemptWritebacksFromOffline when a check-in fails.
 */
using System;
using System.Collections;
using ADDINView = Com.Sas.Ses.OfficeIntegration.View;

using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Resources;
using SAS.FM.Common;
using ADDINModel = Com.Sas.Ses.OfficeIntegration.Model;
using ADDINDialogs = Com.Sas.Ses.OfficeIntegration.Dialogs;

namespace PririTor
{
    /// <summary>
    /// ApplicationController.cs
    /// </summary>
    public partial class ApplicationController : ADDINView.IApplicationController, ADDINModel.QueryEventInterface, SAS.FM.Common.SOAPServiceInterface, WritebackTimerInterface
    {
        /// <summary>
        /// Removes committed writeback items aimed at protected cells, so the refresh in
        /// attemptWritebacksFromOffline does not send them. Only WriteBackDataODCSFact items with a
        /// non-empty tableId are tested; all other items stay. A message reports how many items
        /// were removed.
        /// </summary>
        private void queryAndVerifyProtection(BookController bcFound)
        {
            // Fetches the committed writeback objects with the WBM_NoSupp argument; the loop below
            // works on this list.
            System.Collections.Generic.List<ADDINModel.WriteBackData> wbdList = bcFound.book.writeBackManager.getCommittedWriteBackDataobjects(ADDINModel.Constants.WBM_NoSupp);

            // A null or empty list means there is nothing to test, so no protection map is loaded
            // and no message is shown.
            if (wbdList == null || wbdList.Count <= 0)
            {
                return;
            }

            int countRemoved = 0;
            // Caches tables by tableId so each table's protection map is loaded once per call; for
            // example, ten items spread over two tables load two maps, not ten.
            Hashtable tableHash = new Hashtable();
            foreach (ADDINModel.WriteBackData wbdItem in wbdList)
            {
                // The as-cast gives null for any other writeback type, so those items are skipped
                // and never removed.
                if (null != (wbdItem as ADDINModel.WriteBackDataODCSFact))
                {
                    ADDINModel.WriteBackDataODCSFact odcsWbItem = (ADDINModel.WriteBackDataODCSFact)wbdItem;
                    if (odcsWbItem.tableId != null && odcsWbItem.tableId.Length > 0)
                    {
                        ADDINView.Table tableObj = null;
                        if (!tableHash.ContainsKey(odcsWbItem.tableId))
                        {
                            // The cast requires the view for this id to be a Table; an
                            // InvalidCastException here reaches the caller, where
                            // attemptWritebacksFromOffline catches it and marks the check-in as
                            // failed.
                            tableObj = (ADDINView.Table)bcFound.book.getView(odcsWbItem.tableId);
                            // Loads the table's protection map once, before any isProtectedCell
                            // query on this table.
                            tableObj.getProtectionMap(false, null);
                            tableHash.Add(odcsWbItem.tableId, tableObj);
                        }
                        else
                        {
                            tableObj = (ADDINView.Table)tableHash[odcsWbItem.tableId];
                        }

                        // See if the cell is protected. 
                        ADDINModel.QueryCoordinate[] qc = tableObj.getQueryCoordinateFromCrossing(odcsWbItem.writeCrossing);
                        // Crossings that map to no coordinate are kept. When there are several
                        // coordinates, only the first one decides protection.
                        if (qc != null && qc.Length != 0)
                        {
                            if (tableObj.isProtectedCell(qc[0], null, false, 0))
                            {
                                // The removed item is dropped from the manager's committed set and
                                // counted for the message below.
                                bcFound.book.writeBackManager.removeCommittedItems(wbdItem);
                                countRemoved++;
                                ADDINModel.Global.DebugMessage("Crossing is protected....",
                                    ADDINModel.Global.DebugMessageLevel.Level2);
                            }
                        }
                    }
                }
            }

            if (countRemoved > 0)
            {
                // Shown once after the loop; the count fills the placeholder in the resource
                // string, so three removed items give a message with 3.
                ADDINModel.AppMessageBox.Show(String.Format(_rmT.GetString("FMSCellsProtectedOnCheckin"), countRemoved), null);
            }

        }

        /// <summary>
        /// Checks in committed offline work and returns whether it fully succeeded. It returns true
        /// at once when nothing is waiting to sync. On any failure it warns the user, sends a
        /// checkOutForm request for the budget's form and drops the controller's lock entry.
        /// </summary>
        private bool attemptWritebacksFromOffline(BookController bcFound)
        {
            if (!bcFound.book.writeBackManager.anyCommittedWorkToBeSynced(ADDINModel.Constants.WBM_NoSupp))
            {
                return true;
            }

            bool checkInSuccessful = true;

            // Collects the refresh results: failureDict holds failures and atLeastOneSuccess marks
            // whether any item went through.
            ADDINView.RefreshSyncResponseHandler rsrh = new ADDINView.RefreshSyncResponseHandler();

            try
            {
                // Protected items must be filtered out before the refresh below, otherwise they
                // would still be among the committed items when it runs.
                queryAndVerifyProtection(bcFound);
                bcFound.book.refreshManager.setWriteBackResponseHandler(rsrh);
                bcFound.setViewsNeedRefresh(null, false);
                bcFound.book.refresh();
            }
            catch (Exception e)
            {
                // Any exception from filtering or refreshing counts as a failed check-in; the
                // finally block still reports it.
                checkInSuccessful = false;
                ADDINModel.Global.TraceException(e, "Failure on query or writeback/refresh.",
                    ADDINModel.Global.DebugMessageLevel.Level0);
            }
            finally
            {
                // Failure is either an exception or any entry in failureDict. A partial-write
                // message is chosen when at least one item succeeded, and a full-failure message
                // otherwise.
                if ((rsrh.failureDict != null && rsrh.failureDict.Count > 0) || !checkInSuccessful)
                {
                    checkInSuccessful = false;
                    string msg = "";
                    if (rsrh.atLeastOneSuccess)
                    {
                        msg = _rmT.GetString("FMSCheckinPartialWrite");
                    }
                    else
                    {
                        msg = _rmT.GetString("FMSCheckinFullFail");
                    }
                    SAS.FM.Common.AppMessageBox.Show(msg, null, MessageBoxButtons.OK, MessageBoxIcon.Hand);

                    // The checkOutForm request uses the formId of the user's budget and goes
                    // through the book's own server provider.
                    ADDINModel.FMExcelService.FMExcelServiceInterface service = bcFound.book.serverProvider.getFMExcelService();

                    int formId = bcFound.user.budget.formId;

                    ADDINModel.FMExcelService.checkOutFormRequest request = new ADDINModel.FMExcelService.checkOutFormRequest();
                    request.formId = formId;

                    service.checkOutForm(request);
                    // The Hashtable indexer returns null for a missing key, so only a controller
                    // that holds a lock entry has it removed.
                    if (_htLock[bcFound] != null)
                    {
                        _htLock.Remove(bcFound);
                    }
                }
            }

            // True when nothing needed syncing or the refresh reported no failures and threw
            // nothing.
            return checkInSuccessful;
        }
        /// <summary>
        /// Returns false at the first read-only table whose query or query cube is null, after
        /// logging which one is missing and showing a message with the table's userName. Writable
        /// tables and non-table views are ignored, so a book without read-only tables passes.
        /// </summary>
        private bool checkReadOnlyTables(ADDINView.Book b)
        {
            // Loop through all tables in the sheet.
            // Get the cube from the origin/query crossing.
            // Make sure the cube is in the set of available cubes.          
            foreach (ADDINView.View v in b.views)
            {
                if (v is ADDINView.Table)
                {
                    ADDINView.Table t = (ADDINView.Table)v;
                    if (t.readOnly)
                    {
                        ADDINModel.Query q = t.getQuery();
                        if (q == null || q.cube == null)
                        {
                            // The debug log tells a missing query apart from a missing cube, but
                            // the user sees the same message in both cases.
                            if (q == null)
                            {
                                ADDINModel.Global.DebugMessage("No query available for table " + t.userName + ", " + t.name, ADDINModel.Global.DebugMessageLevel.Level0);
                            }
                            else
                            {
                                ADDINModel.Global.DebugMessage("No cube available for table " + t.userName + ", " + t.name, ADDINModel.Global.DebugMessageLevel.Level0);
                            }
                            ADDINModel.AppMessageBox.Show(_rmT.GetString("FMSMessageLoginFailedBadQueryOrMissingCube") + "\n" +
                                                                string.Format(_rmT.GetString("FMSMessageLoginFailedCubeQueryName"), t.userName),
                                _rmT.GetString("FMSMessageCaptionUnusableForm"));
                            return false;
                        }
                    }
                }
            }

            return true;     //READ ONLY tables are good. 
        }
        /// <summary>
        /// Returns false only when a check fails or the user cancels the dialog; null user or
        /// budget, other budget modes and any exception all return true. In create mode, writable
        /// non-supplemental tables whose cube is missing or not among b.getCubes(true) are gathered
        /// for the MissingModels dialog. In clientv2 mode, the first bad table ends the check with
        /// a message.
        /// </summary>
        private bool checkForMissingCubes(BookController bcFound, ADDINView.Book b, Microsoft.Office.Interop.Excel.Workbook wb, ADDINModel.ServerProviderInterface sp)
        {
            try
            {
                // Holds the writable, non-supplemental tables whose query cube is null or not
                // found in the available list; it becomes the table array passed to the dialog.
                ArrayList badTables = new ArrayList();
                if (bcFound.user != null && bcFound.user.budget != null)
                {
                    if (bcFound.user.budget.isModeCreate())       //CreateV3 Forms Only!
                    {
                        if ((b.views != null) && (b.views.Length > 0))
                        {
                            // Holds a Cube built from the cubeCode of a table whose query has no
                            // cube. Each such table overwrites it, so only the last one reaches
                            // the dialog.
                            ADDINModel.Cube missingCube2 = null;
                            string missingCube2Name = null;
                            // Read-only tables are checked first; a failure there returns false
                            // before any writable table is looked at or a dialog is shown.
                            if (!checkReadOnlyTables(b))
                            { return false; }

                            bool lret = true;
                            ADDINModel.Cube[] currentCubeList = b.getCubes(true);
                            if (currentCubeList != null)
                            {
                                bool stillOK = true;
                                foreach (ADDINView.View currView in b.views)
                                {
                                    if (currView is ADDINView.Table)
                                    {
                                        ADDINView.Table currTable = (ADDINView.Table)currView;
                                        if (!currTable.readOnly && !(currTable is ADDINView.SupplementalTable))
                                        {
                                            ADDINModel.Query currQuery = currTable.getQuery();
                                            if (currQuery != null)
                                            {
                                                bool foundMatch = false;
                                                // A query with no cube cannot match, so foundMatch
                                                // stays false and the table is added to badTables.
                                                if (currQuery.cube == null)
                                                {
                                                    if (currQuery.cubeCode == null)
                                                    {
                                                        missingCube2Name = _rmT.GetString("CubeInfoNoName");
                                                    }
                                                    else
                                                    {
                                                        missingCube2Name = currQuery.cubeCode;
                                                    }
                                                    missingCube2 = new ADDINModel.Cube(missingCube2Name, sp);
                                                }
                                                else
                                                {
                                                    // Matching is by Id only; a query cube with Id 7
                                                    // passes if any available cube has Id 7.
                                                    foreach (ADDINModel.Cube currAvailableCube in currentCubeList)
                                                    {
                                                        if (currAvailableCube.Id == currQuery.cube.Id)
                                                        {
                                                            foundMatch = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                                if (!foundMatch)
                                                {
                                                    lret = false;
                                                    badTables.Add(currTable);
                                                }
                                            }
                                            if (!stillOK)
                                                break;
                                        }
                                    }
                                }
                            }
                            else
                            {  //Cubes are null.
                                // With no available cube list, any writable non-supplemental table
                                // fails the check. badTables stays empty here, so the dialog gets
                                // an empty table array and a null cube list.
                                foreach (ADDINView.View currView in b.views)
                                {
                                    if (currView is ADDINView.Table)
                                    {
                                        ADDINView.Table currTable = (ADDINView.Table)currView;
                                        if (!currTable.readOnly && !(currTable is ADDINView.SupplementalTable))
                                        {
                                            //Need to send report back to the user.
                                            lret = false;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (lret == false)
                            {
                                // Used as a set of writable supplemental tables, whose value is
                                // always true, so they can be resynced once the dialog is
                                // accepted.
                                Dictionary<ADDINView.SupplementalTable, bool> suppList = new Dictionary<ADDINView.SupplementalTable, bool>();
                                //Need to send report back to the user.
                                foreach (ADDINView.View currView in b.views)
                                {
                                    if (currView is ADDINView.Table)
                                    {
                                        ADDINView.Table currTable = (ADDINView.Table)currView;
                                        if (!currTable.readOnly && (currTable is ADDINView.SupplementalTable))
                                        {
                                            ADDINView.SupplementalTable currSupp = (ADDINView.SupplementalTable)currTable;
                                            suppList.Add(currSupp, true);
                                        }
                                    }
                                }
                                // Starts empty and is read after the dialog closes, so only
                                // old-to-new vcube id entries added during the dialog lead to a
                                // server update.
                                Dictionary<int, List<int>> cellRuleVCube = new Dictionary<int, List<int>>();

                                Form msgBox = (Form)new ADDINDialogs.MissingModels((ADDINView.Table[])badTables.ToArray(typeof(ADDINView.Table)), currentCubeList, missingCube2, missingCube2Name, cellRuleVCube);
                                // The dialog is modal; the code below runs only after it closes.
                                msgBox.ShowDialog();

                                // Set false whenever the dialog has been shown, whatever its
                                // result; login sets it true itself if this method returns false.
                                SAS.FM.Common.Addin.Server(wb).quitPortalLogOn = false;

                                if (msgBox.DialogResult == DialogResult.Cancel)
                                {
                                    // Cancel makes login log the book out and return false.
                                    return false;
                                }
                                bcFound.auditSharedSlicers();
                                if (suppList.Count > 0)
                                {
                                    foreach (ADDINView.SupplementalTable currSupp in suppList.Keys)
                                    {
                                        // A supplemental table's query cubeCode is expected to be
                                        // its source query's cubeCode, then the
                                        // SupplementalTableCubeCodeAppender constant, then the
                                        // table's name. Only tables that differ from that are
                                        // resynced.
                                        if (currSupp.getQuery().cubeCode.CompareTo(currSupp.getSourceQuery().cubeCode + ADDINModel.Constants.SupplementalTableCubeCodeAppender + currSupp.name) != 0)
                                        {
                                            currSupp.syncSourceModelChange();
                                        }
                                    }
                                    // Called once after all the per-table resyncs, and only when
                                    // at least one writable supplemental table exists.
                                    bcFound.synchronizeSupplementalTablesWithProviders();
                                }

                                if (sp != null && bcFound != null && bcFound.user != null && cellRuleVCube != null && cellRuleVCube.Keys.Count > 0)
                                {
                                    // Flattens the map into two parallel lists; for example
                                    // {5:[8,9], 6:[10]} gives old [5,5,6] and new [8,9,10]. Keys
                                    // with null or empty lists add nothing.
                                    List<int> oldVCubeIdList = new List<int>();
                                    List<int> newVCubeIdList = new List<int>();
                                    foreach (int oldVCubeId in cellRuleVCube.Keys)
                                    {
                                        if (cellRuleVCube[oldVCubeId] != null && cellRuleVCube[oldVCubeId].Count > 0)
                                        {
                                            foreach (int newVCubeId in cellRuleVCube[oldVCubeId])
                                            {
                                                oldVCubeIdList.Add(oldVCubeId);
                                                newVCubeIdList.Add(newVCubeId);
                                            }
                                        }
                                    }
                                    // The lists have equal length by construction, so the request
                                    // is sent whenever at least one pair exists.
                                    if (oldVCubeIdList != null && oldVCubeIdList.Count > 0 &&
                                        newVCubeIdList != null && newVCubeIdList.Count == oldVCubeIdList.Count)
                                    {
                                        ADDINModel.FMExcelService.FMExcelServiceInterface service = sp.getFMExcelService();
                                        int formSetId = bcFound.user.budget.formSetId;

                                        ADDINModel.FMExcelService.updateFormSetCellRulesRequest request = new ADDINModel.FMExcelService.updateFormSetCellRulesRequest();
                                        // The cell rule update targets the budget's formSetId, not
                                        // a single form.
                                        request.formSetId = formSetId;
                                        request.oldVcubeIdList = oldVCubeIdList.ToArray();
                                        request.newVcubeIdList = newVCubeIdList.ToArray();

                                        service.updateFormSetCellRules(request);
                                    }
                                }
                            }
                        }
                    }
                    else if (bcFound.user.budget.getBudgetMode() == ADDINModel.Constants.BudgetMode.clientv2)
                    {
                        // In clientv2 mode the flag is cleared before any check runs, unlike the
                        // create branch where it is cleared only after the dialog.
                        SAS.FM.Common.Addin.Server(wb).quitPortalLogOn = false;
                        if (!checkReadOnlyTables(b))
                        { return false; }

                        bool stillOK = true;
                        // Every table needs a query, non-supplemental tables also need a cube, and
                        // writable non-supplemental tables need that cube among the available
                        // ones. The first table that fails stops the loop.
                        foreach (ADDINView.View currView in b.views)
                        {
                            if (currView is ADDINView.Table)
                            {
                                ADDINView.Table currTable = (ADDINView.Table)currView;
                                ADDINModel.Query currQuery = currTable.getQuery();
                                if (currQuery == null)
                                {
                                    stillOK = false;
                                    break;
                                }

                                if (!(currTable is ADDINView.SupplementalTable))
                                {
                                    if (currQuery.cube == null)
                                    {
                                        stillOK = false;
                                        break;
                                    }

                                    if (!currTable.readOnly)
                                    {
                                        // The available cube list is fetched again for each
                                        // writable table; an empty or null list fails the check.
                                        ADDINModel.Cube[] currentCubeList = b.getCubes(true);
                                        if (currentCubeList == null || currentCubeList.Length < 1)
                                        {
                                            stillOK = false;
                                            break;
                                        }

                                        bool foundMatch = false;
                                        foreach (ADDINModel.Cube currAvailableCube in currentCubeList)
                                        {
                                            if (currAvailableCube.Id == currQuery.cube.Id)
                                            {
                                                foundMatch = true;
                                                break;
                                            }
                                        }
                                        if (!foundMatch)
                                        {
                                            stillOK = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (!stillOK)
                        {
                            // Unlike checkReadOnlyTables, this message does not name the failing
                            // table.
                            ADDINModel.AppMessageBox.Show(_rmT.GetString("FMSMessageLoginFailedBadQueryOrMissingCube"),
                                _rmT.GetString("FMSMessageCaptionUnusableForm"));
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only traced; control falls through to return true, so login
                // continues.
                ADDINModel.Global.TraceException(ex, string.Empty, ADDINModel.Global.DebugMessageLevel.Level0);
            }

            return true;
        }
        /// <summary>
        /// Decides whether the book is locked for editing or left read-only. It returns false only
        /// when the isFormEditable call throws, and that is also the only path where
        /// refreshRequired becomes false. Every other path returns true, often after setting
        /// book.readOnly.
        /// </summary>
        private bool lockAndRegisterTokens(Microsoft.Office.Interop.Excel.Workbook wb, BookController bcFound, ADDINModel.ProductState ps, out bool refreshRequired)
        {
            refreshRequired = true; //Be default, refresh the book after setting the read only.

            // Missing controller parts, an empty lockName or no server provider mean no lock is
            // taken; the book is made read-only where it exists.
            if (bcFound == null || bcFound.user == null || bcFound.book == null || string.IsNullOrEmpty(bcFound.user.lockName) || bcFound.book.serverProvider == null)
            {
                ADDINModel.Global.DebugMessage("Report path has been detected.", ADDINModel.Global.DebugMessageLevel.Level2);
                if (bcFound != null && bcFound.book != null)
                {
                    bcFound.book.readOnly = true;
                }
                ADDINModel.Global.DebugMessage("No lock requested.", ADDINModel.Global.DebugMessageLevel.Level2);
                return true;
            }

            // The book's readOnly flag is not set on this path; only the user object is marked
            // read-only.
            if (bcFound.user.readOnly)
            {   //Means we have a readony book passed to the client.
                ADDINModel.Global.DebugMessage("Book passed to the client is readonly.  No lock requested.", ADDINModel.Global.DebugMessageLevel.Level2);
                return true;
            }

            if (ps == ADDINModel.ProductState.fmsDesign ||
                      ps == ADDINModel.ProductState.fmsBuilding)    // editing forms is pointless during design
            {
                // No lock in design or building states; login then clears readOnly itself.
                return true;
            }

            // The server is asked whether the form is editable only for a local logon with a
            // budget that is not in create mode.
            if (SAS.FM.Common.Addin.Server(wb).localLogOn && bcFound.user.budget != null)
            {
                ADDINModel.Global.DebugMessage("Local logon/connection has been detected.", ADDINModel.Global.DebugMessageLevel.Level2);
                if (!bcFound.user.budget.isModeCreate())       // only for v2 model
                {
                    try
                    {
                        int formId = bcFound.user.budget.formId;

                        ADDINModel.FMExcelService.FMExcelServiceInterface service = bcFound.book.serverProvider.getFMExcelService();

                        ADDINModel.FMExcelService.isFormEditableRequest request = new ADDINModel.FMExcelService.isFormEditableRequest();
                        request.formId = formId;

                        if (!service.isFormEditable(request).editable)
                        {
                            // Uses its own ResourceManager on the "PririTor.Translate" resource
                            // here instead of _rmT.
                            ResourceManager rmT =
                                new ResourceManager("PririTor.Translate", typeof(ApplicationController).Assembly);
                            string msg = rmT.GetString("FMSMessageBoxCaptionNoFormUpdate");
                            ADDINModel.Global.DebugMessage(msg, ADDINModel.Global.DebugMessageLevel.Level2);
                            MessageBox.Show(msg, rmT.GetString("FMSMessageBoxCaptionWarning"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            // A non-editable form is shown once as a warning, and the book opens
                            // read-only but still refreshes.
                            bcFound.book.readOnly = true;
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Read-only with no refresh and a false result, which makes login return
                        // false.
                        bcFound.book.readOnly = true;
                        refreshRequired = false;
                        ADDINModel.Global.TraceException(ex, "Exception in calling isFormEditable via FMExcelService:",
                            ADDINModel.Global.DebugMessageLevel.Level0);
                        return false;
                    }
                }
            }
            LockBundle lb = new LockBundle(bcFound, this);

            int entity = -1;
            string infMsg = "";

            // On success the bundle is stored under the controller; Hashtable.Add throws for a
            // controller that already has an entry, and login's general catch then reports an
            // unknown error.
            if (LockBundle.AttemptLock(lb, out entity, out infMsg))
            {
                _htLock.Add(bcFound, lb);
                bcFound.book.entityToken = entity;
                ADDINModel.Constants.BudgetMode bm = bcFound.user.budget.getBudgetMode();
                // Table tokens are set only in createv3 or clientv2 mode. If setting them fails, a
                // message is shown and the book goes read-only, but the lock stays registered and
                // true is returned.
                if (bm == ADDINModel.Constants.BudgetMode.createv3 || bm == ADDINModel.Constants.BudgetMode.clientv2)
                {
                    if (!bcFound.book.setAllTableTokens())
                    {
                        ADDINModel.AppMessageBox.Show(_rmT.GetString("FMSSetFailedOnTokens"), null);
                        bcFound.book.readOnly = true;
                    }
                }

                return true;
            }

            // A failed lock is not a login failure: any reason text is shown, and the book
            // continues read-only.
            if (infMsg != null && infMsg.Length > 0)
            {
                ADDINModel.AppMessageBox.Show(infMsg, null);
            }
            ADDINModel.Global.DebugMessage("Attempt to lock failed. infmsg: " + infMsg, ADDINModel.Global.DebugMessageLevel.Level2);

            bcFound.book.readOnly = true;
            return true;
        }
        /// <summary>
        /// Returns false for a null workbook, a failed offline check-in, a cancelled cube dialog,
        /// an isFormEditable exception or any exception caught below. Only after a successful login
        /// does it refresh the book and, for an offline check-in, return the result of
        /// attemptWritebacksFromOffline.
        /// </summary>
        public bool login(Microsoft.Office.Interop.Excel.Workbook wb, SAS.FM.Common.CommonServerProvider csp, bool checkInOfflineForm)
        {
            if (wb == null)
            {
                return false;
            }

            BookController bc = controllerFromWorkbook(wb);

            if (bc != null && bc.book != null)
            {
                // An existing book is reset before it is reused for this login.
                bc.book.reset();
            }

            bool returnValue = false;

            bool refreshRequired = false;

            // Stays fmsReport when the book is null; otherwise it is replaced by the computed
            // state below.
            ADDINModel.ProductState ps = ADDINModel.ProductState.fmsReport;

            // The current thread culture's LCID, for example 1033 for en-US, is sent to
            // queryLocaleids to choose the locale ids for data retrieval.
            int culture = System.Threading.Thread.CurrentThread.CurrentCulture.LCID;
            ADDINModel.Global.DebugMessage("Culture/LCID used for data retrieval: " + culture, ADDINModel.Global.DebugMessageLevel.Level2);

            try
            {
                loadDefaultStyles(wb);
                if (bc == null)
                {
                    // A workbook without a controller is prepared and given one, then looked up
                    // again so bc is never null below.
                    prepareWorkbook(wb);
                    createBookController(wb, false);
                    bc = controllerFromWorkbook(wb);
                }
                ADDINView.Book b = bc.book;
                if (b != null)
                {
                    ADDINModel.ServerProviderInterface sp = b.serverProvider;

                    if (sp == null)
                    {
                        // A new provider is built only when the book has none; it is assigned to
                        // the book further down, after login and cache scrubbing.
                        sp = new ADDINModel.ServerProvider(SAS.FM.Common.Addin.Server(wb).ServerInformation, _odcslogconfigfileexists, _odcslogconfigfilename,
                            new ADDINDialogs.ProgressBarWrapper());
                    }

                    if (sp != null)
                    {
                        // Calculate productState dynamically, based on workbook extended properties.
                        Microsoft.Office.Interop.Excel.Range selection = (Microsoft.Office.Interop.Excel.Range)applicationExcel.Selection;
                        ExcelCoordinate workbookOrigin = new ExcelCoordinate(0, 0);
                        ClientState cs = new ClientState(SAS.FM.Common.Addin.Server(wb), bc, workbookOrigin, selection, SAS.FM.Common.Addin.Server(wb).isFMSInstalled);
                        ps = cs.getProductState();
                        sp.setProductState(ps);

                        // An existing logged-in session is reused rather than logging in again.
                        if (!sp.isLoggedIn())
                        {
                            sp.login(csp);
                        }
                        sp.setTPI(bc.user);

                        sp.setLocaleids(sp.queryLocaleids(culture));

                        ADDINModel.ServerProvider downCast = sp as ADDINModel.ServerProvider;

                        //Manage cacheMetadata for some values that can change which sets up a problem with cached data
                        if (downCast != null)
                        {
                            if (bc.cacheMetadata != null)
                            {
                                bc.cacheMetadata.entries = null;
                                bc.cacheMetadata.scrub(downCast);
                            }
                        }

                        b.serverProvider = sp;

                        // A blank reportCreator is filled with the provider's user id.
                        if (b.reportCreator.Equals(""))    //ReportCreator is blank if we are creating a new book. This shouldn't happen here.
                        {
                            b.reportCreator = sp.getUserId();
                        }

                        if (bc.user != null && bc.user.budget != null)
                        {
                            int fileVersion = bc.user.getFileVersion();
                            int codeVersion = bc.user.getCodeVersion();
                            // An older file version only triggers a message; login continues.
                            if (fileVersion < codeVersion)
                            {
                                ADDINModel.AppMessageBox.Show(_rmT.GetString("FMSMessageFormConversionNotSupported"),
                                    _rmT.GetString("FMSMessageBoxCaptionProduct"));
                            }
                        }
                        if (checkInOfflineForm)
                        {
                            // The lookup code is the workbook name without its Excel extension. If
                            // the check-in fails, the book is taken offline, the add-in logs off
                            // and login returns false.
                            string lookupCode = stripExcelExtension(wb.Name);
                            if (!checkInForm(bc, sp.getUserId(), lookupCode))
                            {
                                b.offline = true;
                                SAS.FM.Common.Addin.Menu.LogOff();    // sync's now done in LogOff.
                                b.serverProvider.goOffline(null, true);
                                return false;
                            }
                        }

                        ADDINView.CommentControlInterface cci = CommentController.Instance();
                        if (cci != null)
                        {
                            // The contributing-comments setting is updated only when a comment
                            // controller instance exists; otherwise the book keeps its current
                            // value.
                            b.showContributingComments = cci.wantContributingComments();
                        }
                        if (!checkForMissingCubes(bc, b, wb, sp))
                        {
                            // The cube check failed or was cancelled, so the portal logon is
                            // flagged to quit and the book is logged out.
                            SAS.FM.Common.Addin.Server(wb).quitPortalLogOn = true;
                            logout(bc, false, true);				// User clicked cancel
                            return false;
                        }
                        try
                        {
                            // Prefetches member strings for each query's cube. Any exception ends
                            // prefetching for the remaining queries without failing login.
                            foreach (ADDINModel.Query q in b.queries)
                            {
                                ADDINModel.Cube qCube = q.cube;
                                Dictionary<int, ADDINModel.MetaDataEntity.DisplayMode> elementTypeHash;
                                Dictionary<int, List<string>> preCacheHash = q.getMemberCodesToFetch(out elementTypeHash);
                                qCube.fetchMemberStrings(null, preCacheHash, null, elementTypeHash);
                            }
                        }
                        catch
                        {
                        }

                        #region Lock and tokens

                        // False only when the isFormEditable call threw; the book is then already
                        // read-only.
                        if (!lockAndRegisterTokens(wb, bc, ps, out refreshRequired))
                        {
                            return false;
                        }

                        // Design and building states override the lock result: no refresh, a
                        // writable book, and the protection map editor or the visibility rules are
                        // opened.
                        if ((ps == ADDINModel.ProductState.fmsDesign) ||
                            (ps == ADDINModel.ProductState.fmsBuilding))
                        {
                            refreshRequired = false;
                            b.readOnly = false;

                            if (ps == ADDINModel.ProductState.fmsDesign)
                            {
                                EditProtectionMap(0, 0, null, false);
                            }
                            else
                            {
                                VisibilityRules(0, 0, null);
                            }
                        }

                        #endregion

                        #region Directive References

                        // Runs only when a server provider was set up; directive actions are
                        // fetched below even without one.
                        bc.preInitialQueries();
                        bc.auditSharedSlicers();

                        #endregion
                        b.checkForReconcileRulesAndDimensions();
                    }// If we have a serverProvider
                }

                if (bc != null)
                {
                    try
                    {
                        // A failure here shows a message and is traced, but login still succeeds.
                        bc.getDirectiveActions();
                    }
                    catch (Exception ex)
                    {
                        ADDINModel.AppMessageBox.Show(_rmT.GetString("FMSMessageLoginFailedDirectivesFetch"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                        ADDINModel.Global.TraceException(ex, string.Empty, ADDINModel.Global.DebugMessageLevel.Level0);
                    }
                }

                // Reached only when nothing above threw; every catch below leaves returnValue
                // false.
                returnValue = true;
            }
            catch (System.Net.WebException we)
            {
                // A WebException is reported as an invalid server.
                ADDINModel.AppMessageBox.Show(_rmT.GetString("FMSMessageLoginFailedInvalidServer"),
                    _rmT.GetString("FMSMessageBoxCaptionProduct"));
                ADDINModel.Global.TraceException(we, string.Empty, ADDINModel.Global.DebugMessageLevel.Level0);
            }
            catch (FMSAddInBadXMLException)
            {
                //The user will see an appropriate message as errorMessageInFault is set.
            }
            catch (ADDINView.FMSAddInQueryException)
            {
                //The user will see an appropriate message as errorMessageInFault is set.
            }
            catch (ADDINModel.FMSAccessDeniedException)
            {
                ADDINModel.AppMessageBox.Show(_rmT.GetString("FMSAccessDeniedError"),
                    _rmT.GetString("FMSMessageBoxCaptionProduct"));
            }
            catch (Exception e)
            {
                // The message depends on whether the provider is already logged in, which
                // separates a failure after login from a failure during it.
                BookController bcErr = controllerFromWorkbook(wb);
                string err;
                if (bcErr != null && bcErr.book != null && bcErr.book.serverProvider != null && bcErr.book.serverProvider.isLoggedIn())
                {
                    err = _rmT.GetString("FMSMessageLoginPostInitFailedUnknownError");
                }
                else
                {
                    err = _rmT.GetString("FMSMessageLoginFailedUnknownError");
                }
                ADDINModel.AppMessageBox.Show(err, _rmT.GetString("FMSMessageBoxCaptionProduct"));
                ADDINModel.Global.TraceException(e, string.Empty, ADDINModel.Global.DebugMessageLevel.Level0);
            }

            if (!returnValue)
            {
                // Failed logins skip both the refresh and the offline writebacks.
                return false;
            }

            if (refreshRequired)
            {
                // Called before this refresh so it does not commit writebacks; committed offline
                // work is handled afterwards by attemptWritebacksFromOffline's own refresh.
                bc.book.refreshManager.setDoNotCommitWritebacks();
                bc.setViewsNeedRefresh(null, true);
                bc.book.refresh();
            }

            if (checkInOfflineForm)
            {
                // For an offline check-in, the result is whether the committed writebacks went
                // through.
                returnValue = attemptWritebacksFromOffline(bc);
            }

            return returnValue;
        }
    }
}
