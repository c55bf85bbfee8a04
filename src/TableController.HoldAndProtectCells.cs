/*
 * Runs the spreadsheet-selection commands for table views: removing cell notes and formats,
 * holding or protecting data cells and undoing that, and clearing rank and filter settings. The
 * hold and protect paths share one pipeline. Selected cells become Excel coordinates, then view
 * coordinates, and only cells in a valid data-chunk position go on. Their crossing is reduced to a
 * canonical form and, for holds, off-table dimensions are swapped for default read members. The
 * crossings go to CellMetadataHandler.setRuleAtCrossing with a set or unset flag, and then every
 * writable table on the same writeable fact set is refreshed and the menus are updated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using static Com.Sas.Ses.OfficeIntegration.Model.Constants;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.View;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using View = Com.Sas.Ses.OfficeIntegration.View.View;

namespace PririTor
{
    public partial class TableController : ViewController, ITableController
    {
        /// <summary>
        /// For each selected cell that belongs to a table, removes at most one note and at most one
        /// format whose crossing matches the cell's read crossing. Tables that changed are
        /// refreshed afterwards.
        /// </summary>
        public void RemoveModifications(int row_View, int column_View, object userInfo)
        {
            // Each changed table is recorded once, so a selection of many cells in one table still
            // triggers only one refresh after the loop.
            ArrayList updatedTables = new ArrayList();
            Dictionary<ExcelRangeWrapper, TableController> tableControllersFromSelectedRange = getTableControllerByERWFromSelectedRange();                
            foreach (ExcelRangeWrapper erw in tableControllersFromSelectedRange.Keys)
            {
                ExcelCoordinate ec = erw.ecoord;
                TableController tc = tableControllersFromSelectedRange[erw];
                Table tbl = (Table)tc.view;
                Query q = tbl.getQuery();
                Cube cube = q.cube;

                // Cells whose table has neither notes nor formats are passed over without
                // computing any crossing.
                if ((tbl.notes != null && tbl.notes.Length > 0) || (tbl.formats != null && tbl.formats.Length > 0))
                {
                    //Remove note.
                    if (tbl.notes != null && tbl.notes.Length > 0)
                    {
                        ViewCoordinate viewCoord = ec.toViewCoordinate(tc);
                        // A cell outside a data chunk, such as a header, skips the format step as
                        // well through this continue. The format step checks for a data chunk too,
                        // so the outcome is the same.
                        if (!(tbl.getChunk(viewCoord) is DataChunk))
                        {
                            continue;
                        }
                        // The cell's read crossing is wrapped in a Crossing with the query, and
                        // each NoteCell compares itself against that crossing.
                        TupleHM[] tupleHMs = tbl.getReadCompleteCrossing(viewCoord, false);
                        NoteCell noteCell = null;
                        ArrayList noteCellsAL = new ArrayList(tbl.notes);
                        Crossing c = new Crossing(tupleHMs, q);
                        // The loop stops at the first match, so if two notes match the same
                        // crossing only one of them is removed per call.
                        foreach (NoteCell nc in noteCellsAL)
                        {
                            if (nc.equals(c,q))
                            {
                                noteCell = nc;
                                break;
                            }
                        }
                        if (noteCell != null)
                        {
                            noteCellsAL.Remove(noteCell);
                            // The table's array is replaced by a new array built from the edited
                            // list. Removing the last note leaves an empty array rather than null,
                            // and the length check above treats both the same way.
                            tbl.notes = (NoteCell[])noteCellsAL.ToArray(typeof(NoteCell));                            
                            if (!updatedTables.Contains(tbl))
                            {
                                updatedTables.Add(tbl);
                            }
                        }
                    }

                    //Remove format.
                    if (tbl.formats != null && tbl.formats.Length > 0)
                    {
                        FormatCell formatCell = null;
                        ViewCoordinate viewCoord = ec.toViewCoordinate(tc);
                        if (tbl.getChunk(viewCoord) is DataChunk)
                        {
                            TupleHM[] tupleHMs = tbl.getReadCompleteCrossing(viewCoord, false);
                            ArrayList formatCellsAL = new ArrayList(tbl.formats);
                            Crossing c = new Crossing(tupleHMs, q);
                            foreach (FormatCell fc in formatCellsAL)
                            {
                                if (fc.equals(c, q))
                                {
                                    formatCell = fc;
                                    break;
                                }
                            }
                            if (formatCell != null)
                            {
                                formatCellsAL.Remove(formatCell);
                                tbl.formats = (FormatCell[])formatCellsAL.ToArray(typeof(FormatCell));
                                if (!updatedTables.Contains(tbl))
                                {
                                    updatedTables.Add(tbl);
                                }
                            }
                        }
                    }
                }
            }
            // Refreshing after all removals, instead of after each one, keeps it to one refresh
            // per table even when both a note and a format were removed.
            if (updatedTables.Count > 0)
            {
                foreach (object obj in updatedTables)
                {
                    Table t = (Table)obj;
                    t.refresh(false, false);
                }
            }
        }
        /// <summary>
        /// Clears every note and format on each distinct table touched by the selection, refreshing
        /// each one even if it had nothing to clear. No crossing matching takes place.
        /// </summary>
        public void RemoveAllModifications(int row_View, int column_View, object userInfo)
        {            
            List<TableController> tableControllersFromSelectedRange = getTableControllersFromSelectedRange();
            foreach (TableController tc in tableControllersFromSelectedRange)
            {
                Table tbl = (Table)tc.view;
                tbl.notes = null;
                tbl.formats = null;
                tbl.refresh(false, false);
            }
        }        

        /// <summary>
        /// Maps each selected cell wrapper to the TableController that owns it. Cells whose
        /// controller is missing or is not a table controller are dropped. validateViewControllers
        /// runs before any coordinate lookup, and the Cells request combines the fixed flag value
        /// with any flags the caller supplies.
        /// </summary>
        private Dictionary<ExcelRangeWrapper, TableController> getTableControllerByERWFromSelectedRange(int flagsAdditional = 0)
        {
            Dictionary<ExcelRangeWrapper, TableController> tableControllersFromSelectedRange = new Dictionary<ExcelRangeWrapper, TableController>();

            ExcelInterop.Range range = getSelectedRange();
            BookController bc = getBookController();
            bc.validateViewControllers();

            ExcelRangeHelper erh = new ExcelRangeHelper(range);

            foreach (ExcelRangeWrapper erw in erh.Cells(5 | flagsAdditional, true))
            {
                ViewController tableViewController = bc.getController(erw.ecoord, erw.ws, false);
                // The type test alone already rejects null, so only table controllers enter the
                // map.
                if (tableViewController != null && tableViewController is TableController)
                {
                    tableControllersFromSelectedRange.Add(erw, (TableController)tableViewController);
                }
            }
            return tableControllersFromSelectedRange;
        }
        private List<TableController> getTableControllersFromSelectedRange()
        {
            // Distinct uses the default equality comparer on the controllers, so a table with many
            // selected cells appears once.
            return getTableControllerByERWFromSelectedRange().Values.Distinct().ToList();

        }
        /// <summary>
        /// Asks the table which dimensions of the given tuples lie off the table. Each tuple on
        /// such a dimension is replaced by a tuple with the query's default read member for that
        /// dimension type, keeping the hierarchy, while the other tuples keep their place. For
        /// example, tuples for dimensions A (on the table) and B (off it) come back as A's original
        /// tuple followed by B's default read member.
        /// </summary>
        private TupleHM[] getDefaultReadOnOffTableDimensions(TupleHM[] tupleHMA)
        {                        
            Table tbl = (Table)view;
            Query q = tbl.getQuery();

            List<int> dimTypeIdsInTupleHM = new List<int>();
            foreach (TupleHM tHM in tupleHMA)
            {
                dimTypeIdsInTupleHM.Add(tHM.hierarchy.dimensionDTO.ID);
            }

            int[] offTableDimTypeIds = tbl.getDimensionsOffTheTable(dimTypeIdsInTupleHM.ToArray());
            // With no off-table dimensions, the same array instance is returned unchanged.
            if(offTableDimTypeIds == null || offTableDimTypeIds.Length == 0)
            {
                return tupleHMA;
            }
            
            List<TupleHM> newTupleHMs = new List<TupleHM>();
            foreach (TupleHM oldTupleHMItem in tupleHMA)
            {
                if (!offTableDimTypeIds.Contains(oldTupleHMItem.hierarchy.dimensionDTO.ID))
                {
                    newTupleHMs.Add(oldTupleHMItem);
                    continue;
                }

                TupleHM defaultReadTupleHM = new TupleHM(q.getReadDefaultMember(oldTupleHMItem.hierarchy.dimensionTypeId), oldTupleHMItem.hierarchy, "");
                newTupleHMs.Add(defaultReadTupleHM);
            }
            return newTupleHMs.ToArray();

        }
        /// <summary>
        /// Marks for refresh every writable table in the book that either has the same name as t or
        /// whose cube shares q's cube writeable fact set ID. It then refreshes the whole book once.
        /// Read-only tables are skipped, including t itself when it is read-only.
        /// </summary>
        internal static void refreshTablesWithMatchingFactSetIds(Table t, Query q)
        {
            foreach (View view in t.book.views)
            {
                if (view is Table)
                {
                    Table target = (Table)view;

                    if (!target.readOnly)
                    {
                        // A table with the same name as t is refreshed without checking its fact
                        // set ID.
                        if (target.name.CompareTo(t.name) != 0)
                        {
                            Query targetQuery = target.getQuery();
                            if (q.cube.writeableFactSetID != targetQuery.cube.writeableFactSetID)
                            {
                                continue;
                            }
                        }
                        // The protection map refresh flag is set before the view is marked, so
                        // that the refresh also reloads hold and protect state.
                        target.setRefreshProtectionMap(true);
                        target.viewNeedsRefresh(false, false, false, true);
                    }
                }
            }
            // The book refresh runs even when no table was marked.
            t.book.refresh();
        }

        /// <summary>
        /// Applies a cell set operation (hold or protect) to the data cells at the given
        /// coordinates, or to the given crossings when those are supplied, then refreshes
        /// the tables sharing the writeable fact set.
        /// </summary>
        private void processCellSetRequest(int odcsBitToProcess, List<ExcelCoordinate> ecoordList, bool replaceOffTableWithRead = false, List<TupleHM[]> lTupleHMs = null)
        {
            // Times the whole operation for the debug message at the end. The early return for a
            // missing book skips that message.
            Stopwatch setTimer = new Stopwatch();
            setTimer.Start();

            getBookController().validateViewControllers();

            Table t = (Table)this.view;
            Query q = t.getQuery();
            ServerProviderInterface spi = getBookController().book.serverProvider;
            VCubeDTO vcubeDTO = new VCubeDTO();

            // Form set and form IDs stay 0 when there is no target provider, and the request is
            // still sent with those values.
            int formsetId = 0, formId = 0;
            // Without a book, the method returns before any crossing is built or any request is
            // sent.
            if (t.book == null)
            {
                return;
            }
            vcubeDTO.ID = q.cube.Id;

            TargetProviderInterface tpi = t.book.serverProvider.getTPI();
            if (tpi != null)
            {
                formsetId = tpi.getFormSetId();
                formId = tpi.getFormId();
            }

            List<Crossing> crossingsAL = new List<Crossing>();

            // When explicit tuple arrays are passed in, the coordinate list is ignored and the
            // cells are not re-checked for chunk type or holdability. HoldCell passes tuples this
            // way with a null coordinate list.
            if (lTupleHMs != null)
            {
                foreach (var tupleHMs in lTupleHMs)
                {
                    Crossing cNew = new Crossing(tupleHMs, q);
                    // Reducing equivalent crossings first, then applying the optional off-table
                    // substitution, gives the same tuple form as the coordinate path below, so the
                    // rules stored by both paths can be matched by the unset path.
                    cNew = t.mungeCrossingToEliminateEquivalents(cNew);
                    var newTupleHMs = cNew.getTuples(q);

                    if(replaceOffTableWithRead)
                    {
                        newTupleHMs = getDefaultReadOnOffTableDimensions(newTupleHMs);
                    }
                    crossingsAL.Add(new Crossing(newTupleHMs, q));
                }
            }
            else
            {
                // Only cells in a data chunk with a valid chunk coordinate contribute, and their
                // crossing is read in Write mode.
                foreach (ExcelCoordinate ec in ecoordList)
                {
                    ViewCoordinate vc = ec.toViewCoordinate(this);

                    Chunk chunk = t.getChunk(vc);
                    if (chunk is DataChunk)
                    {
                        DataChunk dc = (DataChunk)chunk;
                        DataChunkCoordinate dcc = vc.toDataChunkCoordinate(dc);
                        if (dcc.isValid())
                        {
                            TupleHM[] tupleHMs = t.getCrossing(vc, CrossingQueryMode.Write, false);
                            Crossing c = new Crossing(tupleHMs, q);
                            c = t.mungeCrossingToEliminateEquivalents(c);
                            var newTupleHMs = c.getTuples(q);
                            if (replaceOffTableWithRead)
                            {
                                newTupleHMs = getDefaultReadOnOffTableDimensions(newTupleHMs);
                            }
                            crossingsAL.Add(new Crossing(newTupleHMs, q));
                        }
                    }
                }
            }
            // The list is never null here. An empty list means no server call, no refresh and no
            // menu update.
            if (crossingsAL != null && crossingsAL.Count > 0)
            {
                CellMetadataHandler cellMetadataHandler = new CellMetadataHandler();
                // Hold and protect both use the protect-block rule type and differ only in the bit
                // passed in. The final false marks this as a set request, where
                // processCellUnsetRequest passes true.
                cellMetadataHandler.setRuleAtCrossing(
                    spi, formsetId, formId, t, crossingsAL.ToArray(),
                    odcsBitToProcess,
                    Constants.CELL_PROTECTION_PROTECT_BLOCK_RULETYPE, false);

                // Other tables on the same writeable fact set show the new state only after this
                // refresh, and the menus are updated afterwards so they reflect it.
                refreshTablesWithMatchingFactSetIds(t, q);

                forceUpdateMenus();
            }

            Global.DebugMessage(BaseUtils.formatStopWatchTime("Set operation", setTimer.ElapsedMilliseconds));
        }
        
        /// <summary>
        /// Holds the given crossings directly. The held bit is the form-set bit, or the form bit
        /// when the user's budget mode is Overlay. Off-table dimensions are replaced with default
        /// read members.
        /// </summary>
        public void HoldCell(List<TupleHM[]> lTupleHMs)
        {
            int odcsBitToProcess = Constants.CELL_HELD_FORM_SET;
            BookController bc = getBookController();
            if (bc == null) { return; }
            if (bc.user.getBudgetMode() == BudgetMode.Overlay) { odcsBitToProcess = Constants.CELL_HELD_FORM; }

            processCellSetRequest(odcsBitToProcess, null, true, lTupleHMs);
        }
        /// <summary>
        /// Holds the selected cells that are in a valid data-chunk position and that the table
        /// reports as holdable. It uses the same budget-mode bit choice and off-table substitution
        /// as the tuple overload.
        /// </summary>
        public void HoldCell(int row_View, int column_View, object userInfo)
        {
            int odcsBitToProcess = Constants.CELL_HELD_FORM_SET;
            BookController bc = getBookController();
            if (bc == null) { return; }
            if (bc.user.getBudgetMode() == BudgetMode.Overlay) { odcsBitToProcess = Constants.CELL_HELD_FORM; }

            ExcelInterop.Range range = getSelectedRange();
            Table t = (Table)this.view;
            List<ExcelCoordinate> ecoordList = new List<ExcelCoordinate>();
            ExcelRangeHelper erh = new ExcelRangeHelper(range);
            foreach (ExcelRangeWrapper erw in erh.Cells(ExcelRangeHelper.Request_ECoord, true))
            {
                ExcelCoordinate ec = erw.ecoord;
                ViewCoordinate vc = ec.toViewCoordinate(this);

                Chunk chunk = t.getChunk(vc);
                if (chunk is DataChunk)
                {
                    DataChunk dc = (DataChunk)chunk;
                    DataChunkCoordinate dcc = vc.toDataChunkCoordinate(dc);
                    if (dcc.isValid())
                    {
                        if (t.menuIsHoldableCell(vc))
                        {
                            ecoordList.Add(ec);
                        }
                    }
                }
            }

            // When no selected cell qualifies, nothing is sent to the server and no table is
            // refreshed.
            if (ecoordList != null && ecoordList.Count > 0)
            {
                processCellSetRequest(odcsBitToProcess, ecoordList, true);
            }
        }        
        /// <summary>
        /// Protects the qualifying selected cells using the form protection bit in every budget
        /// mode. Off-table dimensions are left as they are because the replace flag keeps its
        /// default of false.
        /// </summary>
        public void ProtectCell(int row_View, int column_View, object userInfo)
        {
            BookController bc = getBookController();
            if (bc == null) { return; }

            ExcelInterop.Range range = getSelectedRange();
            Table t = (Table)this.view;
            List<ExcelCoordinate> ecoordList = new List<ExcelCoordinate>();
            ExcelRangeHelper erh = new ExcelRangeHelper(range);
            foreach (ExcelRangeWrapper erw in erh.Cells(ExcelRangeHelper.Request_ECoord, true))
            {
                ExcelCoordinate ec = erw.ecoord;
                ViewCoordinate vc = ec.toViewCoordinate(this);

                Chunk chunk = t.getChunk(vc);
                if (chunk is DataChunk)
                {
                    DataChunk dc = (DataChunk)chunk;
                    DataChunkCoordinate dcc = vc.toDataChunkCoordinate(dc);
                    if (dcc.isValid())
                    {
                        if (t.menuIsProtectableCell(vc))
                        {
                            ecoordList.Add(ec);
                        }
                    }
                }
            }

            if (ecoordList != null && ecoordList.Count > 0)
            {
                int odcsBitToProcess = Constants.CELL_PROTECTION_FORM;
                processCellSetRequest(odcsBitToProcess, ecoordList);
            }
        }
        
        /// <summary>
        /// Builds a cell protection rule DTO for the cube, with one dimension-type member selector
        /// per tuple. Each selector holds exactly one member ID. The protect type, rule type,
        /// target object ID and selection rule byte are fixed values.
        /// </summary>
        private CellProtectionRuleDTO createCellProtectionRule(TupleHM[] tupHM, int vcubeId)
        {
            List<DimTypeMemberSelectorDTO> cellCoordinateTuples = new List<DimTypeMemberSelectorDTO>();

            CellProtectionRuleDTO cpr = new CellProtectionRuleDTO();
            cpr.vcubeId = vcubeId;
            cpr.protectType = 1;
            cpr.ruleType = 0;

            DimTypeMemberSelectorDTO[] dtms_rules = new DimTypeMemberSelectorDTO[tupHM.Length];
            int idx = 0;
            foreach (TupleHM thm in tupHM)
            {
                DimTypeMemberSelectorDTO dtms_rule = new DimTypeMemberSelectorDTO();
                DimensionDTO d = new DimensionDTO();
                d.ID = thm.hierarchy.dimensionTypeId;
                dtms_rule.dimensionTypeId = d.ID;
                MemberID[] memids = new MemberID[1];
                memids[0] = new MemberID();
                memids[0].id = thm.member.Id;
                // The virtual-child flag is set only for virtual members and otherwise keeps its
                // default.
                if (thm.member.isVirtual())
                {
                    memids[0].virtualChild = true;
                }

                dtms_rule.memberIds = memids;
                byte[] b = { 9 };
                dtms_rule.memberSelectionRule = b;
                dtms_rules[idx] = dtms_rule;
                ++idx;
            }

            cpr.targetObjectId = 0;
            CellProtectionRuleDTO cpr2 = new CellProtectionRuleDTO();
            // The ID is copied from a freshly constructed DTO, so it holds whatever ID a new
            // CellProtectionRuleDTO starts with.
            cpr.id = cpr2.id;

            cpr.dimTypeMemberSelectors = dtms_rules;

            return cpr;
        }

        /// <summary>
        /// Undoes a hold or protect on the selected cells. It fetches every cell protection rule
        /// for the cube, form set and form in one call. For each qualifying cell it builds the
        /// crossing the same way the set path does, keeps the cell only if a rule carrying the
        /// given bit exists there, and sends an unset request for the kept crossings.
        /// </summary>
        private void processCellUnsetRequest(int odcsBitToProcess, bool replaceOffTableWithRead = false)
        {
            Stopwatch unsetTimer = new Stopwatch();
            unsetTimer.Start();

            Microsoft.Office.Interop.Excel.Range range = getSelectedRange();
            getBookController().validateViewControllers();

            List<Table> setUpdatedTables = new List<Table>();

            ServerProviderInterface spi = getBookController().book.serverProvider;

            ODCSWebServiceInterface odcs = spi.getODCS();

            TargetProviderInterface tpi = spi.getTPI();
            Table t = (Table)this.view;

            if (t.book == null)
            {
                Global.DebugMessage("cellUnset t.book is null", Global.DebugMessageLevel.DEBUG);
                return;
            }
            // Unlike the set path, a missing target provider stops the operation instead of
            // continuing with form set and form IDs of 0.
            if (tpi == null)
            {
                Global.DebugMessage("cellUnset tpi is null", Global.DebugMessageLevel.DEBUG);
                return;
            }

            Query q = t.getQuery();
            VCubeDTO vcubeDTO = new VCubeDTO();
            vcubeDTO.ID = q.cube.Id;

            int formsetId = tpi.getFormSetId();
            int formId = tpi.getFormId();

            getCellProtectionRulesRequest getCellProtectionRulesRequest = new getCellProtectionRulesRequest();
            getCellProtectionRulesRequest.vcubeId = q.cube.Id;
            getCellProtectionRulesRequest.formSetId = formsetId;
            getCellProtectionRulesRequest.formId = formId;

            // The mask asks for rules of every kind. Filtering by the specific bit happens per
            // cell in findCellProtectionRule.
            getCellProtectionRulesRequest.ruleMask = Constants.CELL_ALL;

            // One server round trip covers the whole selection, however many cells are checked
            // against the list.
            var cellProtectionRules = odcs.getCellProtectionRules(getCellProtectionRulesRequest).ToList();

            ExcelRangeHelper erh = new ExcelRangeHelper(range);
            List<Crossing> crossingsAL = new List<Crossing>();
            foreach (ExcelRangeWrapper erw in erh.Cells(ExcelRangeHelper.Request_ECoord, true))
            {
                ExcelCoordinate ec = erw.ecoord;
                ViewCoordinate vc = ec.toViewCoordinate(this);

                Chunk chunk = t.getChunk(vc);
                if (chunk is DataChunk)
                {
                    DataChunk dc = (DataChunk)chunk;
                    DataChunkCoordinate dcc = vc.toDataChunkCoordinate(dc);
                    if (dcc.isValid())
                    {
                        Crossing c = new Crossing(t.getCrossing(vc, CrossingQueryMode.Write, false), q);
                        c = t.mungeCrossingToEliminateEquivalents(c);
                        var tupleHMs = c.getTuples(q);
                        // This substitution has to match what was done when the hold was set, or
                        // findCellProtectionRule would compare a different crossing and skip the
                        // cell.
                        if (replaceOffTableWithRead)                            
                        {
                            tupleHMs = getDefaultReadOnOffTableDimensions(tupleHMs);
                        }

                        // Cells with no rule for this bit are left out, so the unset request names
                        // only cells that actually hold the bit.
                        if (t.findCellProtectionRule(cellProtectionRules, q.cube.Id, tupleHMs, odcsBitToProcess)!= null)
                        {
                            crossingsAL.Add(new Crossing(tupleHMs, q));
                        }
                    }
                }
            }

            if (crossingsAL != null && crossingsAL.Count > 0)
            {
                CellMetadataHandler cellMetadataHandler = new CellMetadataHandler();
                cellMetadataHandler.setRuleAtCrossing(
                    spi, formsetId, formId, t, crossingsAL.ToArray(),
                    odcsBitToProcess,
                    Constants.CELL_PROTECTION_PROTECT_BLOCK_RULETYPE, true);

                refreshTablesWithMatchingFactSetIds(t, q);

                forceUpdateMenus();
            }

            Global.DebugMessage(BaseUtils.formatStopWatchTime("Unset operation", unsetTimer.ElapsedMilliseconds));
        }
        /// <summary>
        /// Chooses the held bit by budget mode in the same way HoldCell does, and applies the same
        /// off-table substitution, so it clears what a hold made under the same mode set. It also
        /// returns when the book controller has no user.
        /// </summary>
        public void UnholdCell(int row_View, int column_View, object userInfo)
        {
            BookController bc = getBookController();
            if (bc == null || bc.user == null) { return; }

            int odcsBitToProcess = Constants.CELL_HELD_FORM_SET;
            if (bc.user.getBudgetMode() == BudgetMode.Overlay)
            {
                odcsBitToProcess = Constants.CELL_HELD_FORM;
            }
            processCellUnsetRequest(odcsBitToProcess, true);
        }
        /// <summary>
        /// Clears the form protection bit without off-table substitution, matching how ProtectCell
        /// stored it.
        /// </summary>
        public void UnprotectCell(int row_View, int column_View, object userInfo)
        {
            BookController bc = getBookController();
            if (bc == null) { return; }

            int odcsBitToProcess = Constants.CELL_PROTECTION_FORM;
            processCellUnsetRequest(odcsBitToProcess);
        }

        /// <summary>
        /// Posts showRankFilter through BeginInvoke, so the wizard runs later and this method
        /// returns without waiting for it.
        /// </summary>
        public void showRankFilterWizard(bool isFilter, DataFilterUserInfo dfuInfo)
        {
            BeginInvoke(new ShowRankFilter(this.showRankFilter), new object[] { isFilter, dfuInfo });
        }
        /// <summary>
        /// Posts the data filter dialog through BeginInvoke in the same way, rather than showing it
        /// inside the caller.
        /// </summary>
        public void showDataFilterDialog(DataFilterUserInfo dfuInfo)
        {
            BeginInvoke(new ShowDataFilter(this.showDataFilter), new object[] { dfuInfo });
        }
        /// <summary>
        /// Unlike showDataFilterDialog, this calls showDataFilter directly, so the dialog runs
        /// inside this call.
        /// </summary>
        public void createFilter(int row_excel, int column_excel, object userInfo)
        {
            showDataFilter(userInfo);
        }
        public void removeFilter(int row_excel, int column_excel, object userInfo)
        {
            removeRankOrFilter(true);
        }
        public void rank(int row_excel, int column_excel, object userInfo)
        {
            showRankFilter(false, userInfo);
        }
        public void removeRank(int row_excel, int column_excel, object userInfo)
        {
            removeRankOrFilter(false);
        }
        /// <summary>
        /// Clears the query's data filters, leaving an empty array and an empty applied-filter
        /// name, or clears the active rank. It then refreshes the table and updates the menus. It
        /// does nothing when the view is not a table or has no query.
        /// </summary>
        private void removeRankOrFilter(bool isFilter)
        {
            View v = this.view;
            if (v != null && v is Table)
            {
                Table t = (Table)v;
                Query q = ((Table)v).getQuery();
                if (q == null) { return; }
                if (isFilter)
                {
                    q.dataFilters = new SliceTransforms[0];
                    q.appliedDataFilter = string.Empty;
                }
                else
                {
                    q.activeRank = null;
                }
                // The refresh passes true as its first argument, unlike the false, false refreshes
                // used when notes and formats change.
                t.refresh(true, false);

                forceUpdateMenus();
            }
        }
    }
}
