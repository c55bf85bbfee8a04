/*
 * Lets the user view and edit cell protection or visibility rules for the cell at an Excel row and
 * column, and clears one protection bit from the stored rules across the active book.
 * EditProtectionMap reads the book's product state to choose a path. The form path takes the
 * book's first cube and hands the dialog to the BookController. The query path finds the table
 * under the cell, takes its query's cube and shows a modal ProtectionMapDialog. Both paths fetch
 * existing rules through CellMetadataHandler, build one tree entry per eligible server hierarchy
 * and give the book's tables to a ProtectionMapDialogController. unsetAllCells fetches rules per
 * cube for the active book's writable tables, clears the requested bit at the matching table's
 * crossing, then refreshes those tables and re-fires selection change, and UnprotectAllCells
 * drives it with the form protection bit.
 */
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Images;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using SAS.FM.Common;
using System.Security;
using PririTor;
using SAS.Shared.MSOffice;
using Constants = Com.Sas.Ses.OfficeIntegration.Model.Constants;

namespace PririTor 
{
    public partial class ApplicationController : IApplicationController, QueryEventInterface, SOAPServiceInterface, WritebackTimerInterface 
    {

        /// <summary>
        /// For each coordinate selected ,based on its current viewmode, highlight the protectionmap button in disabled/Enabled state.
        /// Retrieve any existing protection map rules, Display them in the ProtectionMap dialog with either Query or Form Hierarchies
        /// If the user saves the changes made to the map, call setCellProtectionRules
        /// </summary>
        /// <param name="row_Excel"></param> Row in Excel Grid system
        /// <param name="column_Excel"></param> column in Excel Grid System
        /// <param name="userInfo"></param>
        private void EditProtectionMap(int row_Excel, int column_Excel, object userInfo, bool visibilityRequested = false)
        {

            // The same coordinate is used to build the client state, to find the controller under
            // the cell and, for a table, is passed to toViewCoordinate.
            var excelCoordinate = new ExcelCoordinate(row_Excel, column_Excel);

            BookController bc = getActiveBookController();

            // A null client state or no active book controller ends the method quietly, with no
            // dialog.
            ClientState clientState = createClientState(excelCoordinate);
            if (clientState == null || bc == null)
                return;

            ProductState productState = clientState.getProductState();

            bool isForm = false, isSubform = false, readOnly = false;

            // Attached books take the form path and FS-submitted books the subform path.
            // Disconnected books leave every flag false and take the query path. DF-submitted and
            // new books take the query path starting read-only. Any other state returns without
            // showing anything.
            if (productState.Equals(ProductState.BookAttached)) {
                isForm = true;
            } else if (productState.Equals(ProductState.BookSubmitted_FS)) {
                isSubform = true;
            } else if (productState.Equals(ProductState.BookDisconnected)) {
                isForm = false;
                isSubform = false;
                readOnly = false;
            } else if (productState == ProductState.BookSubmitted_DF || productState == ProductState.BookNew) {
                readOnly = true;
            } else
                return;

            // Only form paths keep one dialog per book: an open one is brought to the front
            // instead of opening a second, and a closed one is dropped so a fresh one is built
            // below.
            if ((isForm || isSubform) && bc.protectionMapDialog != null)
            {
                if (bc.protectionMapDialog.isProtectionMapDialogOpen)
                {
                    bc.protectionMapDialog.BringToFront();
                    return;
                }
                else
                    bc.protectionMapDialog = null;
            }
            try {
                ServerProviderInterface serverProvider = bc.book.serverProvider;
                if (serverProvider == null)
                {
                    Global.DebugMessage("EditProtectionMap serverProvider is null", Global.DebugMessageLevel.DEV);
                    return;
                }

                // The form id stays invalid on every path; only the query path, for a book that is
                // not new, replaces the form set id from the target provider.
                int tpIFormSetId = Constants.invalidFormSetID;
                int tpIFormId = Constants.invalidFormID;
                VCubeDTO vcubeDTO = new VCubeDTO();

                Cube cube = null;
                Query query = null;
                List<Table> tables = new List<Table>();

                Dictionary<int, CellMetadataHandler.RuleObject> rules = new Dictionary<int, CellMetadataHandler.RuleObject>();

                Hierarchy.DimensionDisplayMode dimDisplayMode = Hierarchy.DimensionDisplayMode.All;

                // The mask selects which rules are fetched: protection rules normally, or the
                // non-table visibility flag when visibilityRequested is true. The CELL_ALL
                // starting value is overwritten on both branches.
                int ruleMask = Constants.CELL_ALL;
                if (!visibilityRequested)
                {
                    ruleMask = Constants.CELL_PROTECTION_ALL;
                }
                else
                {

                    ruleMask = Constants.CELL_VISIBILITY_NON_TABLE;          // This is the default client visibility flag
                }

                // Visibility requests are handled as read protection and everything else as write
                // protection. The value goes to every tree item and to the dialog, and it decides
                // which hierarchies are skipped below.
                int protectType = Constants.CELL_PROTECTION_PROTECT_TYPE_WRITE;
                if (ruleMask == Constants.CELL_VISIBILITY_NON_TABLE)
                    protectType = Constants.CELL_PROTECTION_PROTECT_TYPE_READ;

                bool isDataform = false;

              

                //Check if Form/Query Hierarchies need to be displayed

                if (isForm || isSubform)            //state == CELL_ON_FORM,  is form
                {
                    // The form path uses the first cube the book returns. The lock state of that
                    // target cube decides read-only, replacing the value set from the product
                    // state.
                    cube = bc.book.getCubes(true)[0];
                    vcubeDTO.ID = cube.Id;
                    readOnly = bc.user.isTargetVCubeLocked(cube);
                    rules = CellMetadataHandler.getCellProtectionRules(serverProvider, cube, vcubeDTO.ID, tpIFormId, tpIFormSetId, ruleMask, false); // false : because this is for FORM, isTable is not needed
                }
                else {          // Query Based
                    
                    // New books skip the target provider, so their form set id stays invalid and
                    // they stay read-only.
                    if(productState != ProductState.BookNew)
                    {
                        TargetProviderInterface tpI = serverProvider.getTPI();
                        if (tpI == null)
                        {
                            Global.DebugMessage("EditProtectionMap targetProvider is null", Global.DebugMessageLevel.DEV);
                            return;
                        }
                        tpIFormSetId = tpI.getFormSetId();
                        readOnly = bc.user.readOnly;
                        // A DF-submitted book is forced read-only even when the user may write.
                        // isDataform is then passed to both the rules lookup and the dialog.
                        if (productState == ProductState.BookSubmitted_DF)
                        {
                            readOnly = true;
                            isDataform = true;
                        }
                    }

                    // Only a TableController under the cell supplies a query and cube. For any
                    // other controller the cube stays null, no rules are fetched and the dialog
                    // opens with no hierarchies.
                    var ctrl = returnController(excelCoordinate);

                    if (ctrl is TableController)
                    {
                        TableController tb_nt = (TableController)ctrl;

                        excelCoordinate.toViewCoordinate(tb_nt);

                        Table table = (Table)tb_nt.view;
                        if (table == null)
                            return;
                        // The table holds its display mode as a string that is parsed to the enum
                        // by name. A name with no matching member throws and ends in the catch
                        // below.
                        dimDisplayMode = (Hierarchy.DimensionDisplayMode)Enum.Parse(typeof(Hierarchy.DimensionDisplayMode), table.dimDisplayMode);           
                        Query tableQuery = table.getQuery();
                        if (tableQuery == null)
                            return;
                        query = tableQuery;
                        Cube cube_nt = tableQuery.cube;
                        if (cube_nt == null)
                            return;
                        cube = cube_nt;
                    }

                    if (cube != null)
                    {
                        vcubeDTO.ID = cube.Id;
                        rules = CellMetadataHandler.getCellProtectionRules(serverProvider, cube, vcubeDTO.ID, tpIFormId, tpIFormSetId, ruleMask, isDataform);
                    }
                  
                }

                Global.DebugMessage(string.Format("{0} rules are valid.", rules.Count), Global.DebugMessageLevel.DEV);
                // Now bring up the dialog to show the Protection Map Rule Entries

                Hierarchy[] dimensions = new Hierarchy[0];
                if (cube != null)
                    dimensions = cube.getVisibleHierarchies();
                Dictionary<string, TreeMemberObject> hierData = new Dictionary<string, TreeMemberObject>();
                Dictionary<string, MetaDataEntity.DisplayMode> hierDataList = new Dictionary<string, MetaDataEntity.DisplayMode>();
                int[] crossingTypeToSkip = new int[0];
                // For write protection, hierarchies whose dimensionTypeRole is 14, 18 or 5 are
                // left out of the tree; read protection skips none.
                if (protectType == Constants.CELL_PROTECTION_PROTECT_TYPE_WRITE)
                    crossingTypeToSkip = new int[] { 14, 18, 5 };
                ArrayList crossingTypeToSkipList = new ArrayList(crossingTypeToSkip);

                // dimensions stays empty when no cube was found (a disconnected or new book, or a
                // cell outside any table), so the loop adds no hierarchies and the dialog still
                // opens.
                foreach (Hierarchy dim in dimensions)
                {

                    // Only server hierarchies appear. With a query, the display mode comes from
                    // the query's own QueryHierarchy and stays OFF if the query has none. Without
                    // a query, a new QueryHierarchy is built from the type code.
                    if (dim.isServer() && !crossingTypeToSkipList.Contains(dim.dimensionTypeRole) )
                    {
                        QueryHierarchy qh = null;
                        if (query != null)
                        {
                            qh = query.getQueryHierarchy(dim.dimensionTypeId);
                        }
                        else
                        {
                            qh = new QueryHierarchy(dim.dimensionTypeCode);
                        }
                        MetaDataEntity.DisplayMode currentDisplay = MetaDataEntity.DisplayMode.OFF;

                        if (qh != null)
                        {
                            currentDisplay = qh.displayModeEnum;
                        }

                        TreeMemberObject hierarchyItemObject = new TreeMemberObject(dim, null, null, currentDisplay, false, productState, readOnly, protectType);
                        // Both dictionaries are keyed by dimensionTypeCode, so two visible
                        // hierarchies sharing a code make Add throw, and the catch below ends the
                        // method.
                        hierData.Add(dim.dimensionTypeCode, hierarchyItemObject);
                        hierDataList.Add(dim.dimensionTypeCode, currentDisplay);
                    }
                }

                // The dialog controller gets each distinct non-null table in the book that is
                // writable, or every table when visibility is being edited.
                foreach (Table tb in bc.getTablesFromBook())
                {
                    if (tb != null)
                    {
                        if (!tb.readOnly || visibilityRequested)
                        {
                            if (!tables.Contains(tb))
                                tables.Add(tb);
                        }
                    }
                }
                // Without a cube the dialog controller receives cube id 0.
                int cubIdToSend = 0;
                if (cube != null)
                    cubIdToSend = cube.Id;
                ProtectionMapDialogController protMapDiagCtrlr = new ProtectionMapDialogController(this, serverProvider, cubIdToSend, tpIFormSetId, tpIFormId, tables);

                // The form path hands the dialog to the BookController, whose protectionMapDialog
                // is checked above. The query path shows its own dialog modally, so the lines
                // after ShowDialog run only once it closes.
                if (isForm || isSubform)        //state == CELL_ON_FORM, forms pass in null for tableQuery
                {
                    bc.editProtectionRules(cube, hierData, rules, protMapDiagCtrlr, readOnly, dimDisplayMode, hierDataList, productState, protectType);
                }
                else                // else , it is query based. so pass in tableQuery
                {
                    ProtectionMapDialog protMapDialog = new ProtectionMapDialog(cube, hierData, rules, protMapDiagCtrlr, readOnly, dimDisplayMode, hierDataList, productState, query, protectType, isDataform);

                    protMapDialog.ShowDialog();

                    // After a visibility edit, the selection change handler is run again for the
                    // active cell of the active sheet. The using block disposes the sheet wrapper
                    // afterwards.
                    if(visibilityRequested)
                    {
                        using (var excelWrapper = (bc.workbook.eoa_ActiveSheet()))
                        {
                            global::Microsoft.Office.Interop.Excel.Worksheet sheet = excelWrapper.excelObject;
                            bc.OnSelectionChange(sheet, applicationExcel.ActiveCell);
                        }
                    }
                }

            }
            catch (Exception ex) {
                // Any failure, including server calls and enum parsing, is traced and swallowed,
                // so the caller gets no exception and may see no dialog.
                Global.TraceException(ex, "Error in editProtectionMap");
            }

        }


        /// <summary>
        /// Unset all cells cell protection/visibility currently in the workbench. Involves looping through all
        /// tables currently loaded, retrieve the protection rules, remove rule/set to 0, and set at crossing. 
        /// call the table refresh at the end to show cells with new rules.
        /// </summary>
        /// <param name="odcsBitToProcess">BIT to unset (see ODCSCellAccessRuleTypeEnum)</param>
        private void unsetAllCells(int odcsBitToProcess)                 
        {
            // Nothing happens without an active book controller, a book and a server provider. A
            // missing target provider does not stop the method: the form set id and form id then
            // stay 0.
            BookController bc = getActiveBookController();
            if (bc == null)
                return;
            Book book = bc.book;
            if (book == null)
                return;

            int cubeId = -1;
            
            if (book.serverProvider == null) {
                return;
            }

            ServerProviderInterface serverProvider = book.serverProvider;
            TargetProviderInterface tpI = book.serverProvider.getTPI();
            int lFormId = 0, tpIFormSetId = 0;
            if (tpI != null)
            {
                tpIFormSetId = tpI.getFormSetId();
                lFormId = tpI.getFormId();
            }

            
            // Maps a cube id to the table whose rules had the bit cleared. Once a table is stored,
            // later tables on the same cube are skipped. A null value means retrieval is still
            // needed, so the next table on that cube queries the server again.
            Dictionary<int, Table> tblToRefresh = new Dictionary<int, Table>();
            foreach (ViewController v in bc.viewControllers)
            {
                if(v is TableController)
                {
                    Table table = (Table)((TableController)v).view;
                    // Only writable tables whose query is not null are processed; the cube id
                    // comes from that query's cube.
                    if (!table.readOnly)
                    {
                        Query query = table.getQuery();
                        if (query != null)
                        {
                            cubeId = query.cube.Id;
                            VCubeDTO vcubeDTO = new VCubeDTO();
                            vcubeDTO.ID = query.cube.Id;
                            if(!tblToRefresh.ContainsKey(cubeId))
                                tblToRefresh.Add(cubeId, null);
                            if (tblToRefresh[cubeId] == null)       // this means the retrieval of rules etc is needed for the crossing-type/tporformid/formsetid/odcsbittoprocess
                            {
                                getCellProtectionRulesRequest getCPRR = new getCellProtectionRulesRequest();
                                getCPRR.vcubeId = vcubeDTO.ID;
                                getCPRR.formSetId = tpIFormSetId;
                                getCPRR.formId = lFormId;
                                // Every rule kind is requested with CELL_ALL; each returned rule's
                                // level is then checked for the single bit being cleared.
                                getCPRR.ruleMask = Constants.CELL_ALL;
                                
                                CellProtectionRuleDTO[] protectionMapRules = serverProvider.getODCS().getCellProtectionRules(getCPRR);
                                if (protectionMapRules != null && protectionMapRules.Length > 0)        // rules exist
                                {
                                    List<CellProtectionRuleDTO> tmpListCell = new List<CellProtectionRuleDTO>();
                                    List<CellProtectionRuleDTO> listCellProtectionMap = protectionMapRules.ToList();

                                    foreach (CellProtectionRuleDTO cellProtectionMap in protectionMapRules)
                                    {
                                        // The loop stops at the first rule whose level carries the
                                        // bit. That match alone marks the table for refresh and
                                        // triggers the crossing update below.
                                        if (CommonUtils.optionSet(cellProtectionMap.level, odcsBitToProcess))
                                        {
                                            cellProtectionMap.level = CommonUtils.unsetBit(cellProtectionMap.level, odcsBitToProcess);
                                            if (cellProtectionMap.level == 0)
                                                listCellProtectionMap.Remove(cellProtectionMap);
                                            else
                                                tmpListCell.Add(cellProtectionMap);

                                            tblToRefresh[cubeId] = table;

                                            break;
                                        }
                                    }
                                    // The crossing update runs at most once per cube, on the
                                    // matching table. It passes no crossing, the bit being
                                    // cleared, the block rule type and true as its last flag.
                                    if (tblToRefresh[cubeId] != null)
                                        new CellMetadataHandler().setRuleAtCrossing(serverProvider, tpIFormSetId, lFormId, table, null, odcsBitToProcess, Constants.CELL_PROTECTION_PROTECT_BLOCK_RULETYPE, true);
                                }
                            }

                        }
                    }
                }
            }
            #region "AutoRefreshOnResponse"
            
            // refresh only the tables that have cells that have been unset/unprotected. this is to improve response time
            if (tblToRefresh != null && tblToRefresh.Count > 0)
            {
                // Each cube with a stored table refreshes that table with its own query; cubes
                // that never matched still hold null and are skipped.
                foreach (int key in tblToRefresh.Keys)
                {
                    if (tblToRefresh[key] != null)
                    {
                        TableController.refreshTablesWithMatchingFactSetIds(tblToRefresh[key], tblToRefresh[key].getQuery());
                    }
                }
            }
            
            // Highlight the current cell with the new rules)
            Worksheet activeSheet = (Worksheet)this.applicationExcel.ActiveSheet;
            // With no active cell the selection event is not raised.
            Microsoft.Office.Interop.Excel.Range activeCell = this.applicationExcel.ActiveCell;
            if (activeCell != null)
            {
                m_EventHelper.SheetSelectionChange(activeSheet, activeCell);
            }
            #endregion
        }

        /// <summary>
        /// From Excel Ribbon
        /// </summary>
        /// <param name="row_View"></param>
        /// <param name="column_View"></param>
        /// <param name="userInfo"></param>
        public void UnprotectAllCells(int row_View, int column_View, object userInfo)
        {
            // The row, column and user info from the ribbon are not used; only the form protection
            // bit is cleared across the book.
            unsetAllCells(Constants.CELL_PROTECTION_FORM);
        }
    }
}
