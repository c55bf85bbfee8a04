/*
 * Handles the table view's context-menu actions: showing and formatting members through modal
 * dialogs, sorting on a clicked cell's measure, and adding, copying, editing and deleting detail
 * members of a supplemental table, plus copying and pasting their detail values. Each handler
 * casts the controller's view to Table or SupplementalTable and maps the clicked view coordinate
 * to a chunk, query hierarchy and member. It then opens a dialog or calls the table, applies any
 * results and refreshes. Detail-value copy and paste share state through the book controller's
 * dictDetailInfoBySuppTableID, keyed by supplemental table id, so a paste only does anything after
 * a copy on the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;

using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using SAS.FM.Images;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;


namespace PririTor {
    /// <summary>
    /// The TableController takes action on events from a Table view object and
    /// *orchestrates a response* by calling methods on the Table, Query, and Hierarchy objects.
    /// </summary>
    public partial class TableController : ViewController, ITableController,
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
        #region ITableController Members

		// Orchestrates a response to a requestShowMembersDialog event from the view
        // When a user right clicks on a cell on the view and selects "Show members"
        // The same method is used if they click where the crosstab context menu's "Show Members" item.
        public void ShowMembers(int row_View, int column_View, object userInfo) {
            // A direct cast, so a view that is not a Table throws InvalidCastException. A query is
            // required; without one no dialog opens.
            Table xtView = (Table)view;
            Com.Sas.Ses.OfficeIntegration.Model.Query query = xtView.getQuery();
            if (query == null) return;

            Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy qh = null;
            ViewCoordinate inCoord = new ViewCoordinate(row_View, column_View);


            Member member = null;
            // Only Column, Row and Slicer chunks give a query hierarchy. A click on a data cell or
            // outside any chunk leaves qh and member null, so the dialog opens with no preselected
            // hierarchy.
            Chunk chunk = xtView.getChunk(inCoord);
            bool slicer = false;
            if (chunk != null) {
                if (chunk.type == Chunk.ChunkType.Column
                    || chunk.type == Chunk.ChunkType.Row
                    || chunk.type == Chunk.ChunkType.Slicer) {
                    qh = xtView.getQueryHierarchy(inCoord);
                }

                if (qh != null) {
                    member = xtView.getMember(inCoord);

                    slicer = false;
                    if (chunk != null && chunk.type == Chunk.ChunkType.Slicer) {
                        slicer = true;
                    }
                }
            }

            // build a dictionary of short names -> default members
            Dictionary<int, Member> defMemberDict = new Dictionary<int,Member>();

            // Records, for each non-null slicer hierarchy, the member at position 0 of the slicer
            // chunk under the hierarchy's dimension type id. These entries later decide the
            // default-member reset. Dictionary.Add throws ArgumentException if two slicer
            // hierarchies report the same dimension type id.
            if (query.hasSlicers) {
                QueryChunk olapSlicerQueryChunk = query.slicerQueryChunk;

                if (olapSlicerQueryChunk != null && olapSlicerQueryChunk.hierarchies != null) {
                    for (int j = 0; j < olapSlicerQueryChunk.hierarchies.Length; j++) {
                        Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy slicerQH = olapSlicerQueryChunk.hierarchies[j];

                        if (slicerQH != null) {
                            Member slicerMember = olapSlicerQueryChunk.getMember(j, 0);

                            if (slicerMember != null) {
                                defMemberDict.Add(slicerQH.getDimTypeId(query), slicerMember);
                            }
                        }
                    }
                }
            }

            // The worksheet and current selection feed ClientState, whose ProductState is handed
            // to the dialog.
            Excel.Worksheet worksheet    = this.getWorksheet();
            Microsoft.Office.Interop.Excel.Range    selectedRange = this.getSelectedRange();

            // get the ServerConnection object from the Workbook Custom Properties
            Workbook workbook           = (Workbook)worksheet.Parent;
            ServerConnection svrConn    = SAS.FM.Common.Addin.Server(workbook);

            ExcelCoordinate ecoord = new ExcelCoordinate(row_View, column_View);

            ClientState clientState = new ClientState(svrConn, getBookController(), ecoord, selectedRange, svrConn.isFMSInstalled);
            ProductState productState = clientState.getProductState();

            // Hierarchy subsets are placed on the query hierarchies only while the dialog is
            // shown. They are cleared once ShowDialog returns, whatever the dialog result.
            if (xtView is OlapTable) {
                ((OlapTable)xtView).setHierarchySubsetsOnQueryHierarchies();
            }

            ShowMemberDialog showMemberDialog = new ShowMemberDialog(xtView, qh, query.cube, member, xtView.readOnly, xtView.freezeCells, slicer, query, productState);

            showMemberDialog.ShowDialog();

            if (xtView is OlapTable) {
                ((OlapTable)xtView).clearHierarchySubsetsOnQueryHierarchies();
            }

            // Only OK applies changes. Any other result leaves the query and view untouched.
            if (showMemberDialog.DialogResult == DialogResult.OK) {
                // something changed.  We need to now integrate that into the view...
                QueryHierarchy[] changedQueryHierarchies;
                Member[][][] allSelectedMembers;
                
                // The two out arrays are parallel. changedCount indexes allSelectedMembers in step
                // with the foreach and is incremented even when a selection is empty, which keeps
                // the pairing aligned.
                showMemberDialog.getChangedQueryHierarchies(out changedQueryHierarchies, out allSelectedMembers);
                
                int changedCount = 0;

                foreach (QueryHierarchy queryHierarchy in changedQueryHierarchies) {

                    Hierarchy mdHierarchy = queryHierarchy.getMetaDataHierarchy(query.cube, query);
                    int dimTypeID = mdHierarchy.dimensionTypeId;

                    int idx;
                    // The owning query chunk is looked up again by dimension type id. idx is the
                    // hierarchy's position inside that chunk and is what SetDisplayedMembers uses.
                    queryHierarchy.queryChunk = xtView.getQuery().getQueryChunkContainingHierarchy(dimTypeID, out idx);

                    Member[][] selectedMembers = (Member[][])allSelectedMembers[changedCount];

                    // From here on, slicer reflects the chunk of each changed hierarchy, not the
                    // chunk of the clicked cell.
                    slicer = queryHierarchy.queryChunk.slicer;

					// A null or empty selection leaves that hierarchy's displayed members as they
					// were.
					if (selectedMembers != null && selectedMembers.Length > 0) {
                        if (slicer) {
                            Member linkedMember = null;
                            // A linked member is looked up only when the view has shared slicers.
                            // If one is found, it replaces the user's selection as the single
                            // displayed member.
                            if (!xtView.getSharedSlicers().isNullOrEmpty()) {
                                LinkedQueryReturnCode returnCode;
                                linkedMember = query.getLinkedQueryMember(dimTypeID, out returnCode);
                            }

                            if (linkedMember != null) {
                                selectedMembers = new Member[1][];
                                selectedMembers[0] = new Member[] { linkedMember };
                                xtView.SetDisplayedMembers(idx, selectedMembers, queryHierarchy.queryChunk);
                            }
                            else {
                                /* Check to see if a short name (all-caps) default member was selected.
                                   This should force the slicer to reset to the default member.
                                 */
                                bool defMemberSet = false;

                                // The flat list of navigable members is the candidate set used by
                                // every default-member rule below.
                                Member[] allCandMembers = queryHierarchy.getNavigableMembersFlat(query.cube, query);

                                // With exactly one candidate, the user's selection is applied
                                // unchanged and no reset is needed.
                                if (allCandMembers != null && allCandMembers.Length == 1) {
                                    xtView.SetDisplayedMembers(idx, selectedMembers, queryHierarchy.queryChunk);
                                    defMemberSet = true;
                                }
                                else {
                                    // a short name default member doesn't logically exist in a single-value
                                    //  slicer.  This is a fallback behavior, as older versions of publish
                                    //  standard had no slicers with a single default member.
                                    Member defMember;
                                    // With several candidates, the slicer's recorded default
                                    // member wins whenever its Id is among them. For example, with
                                    // default X and candidates A, X, B, X is displayed whatever
                                    // the user picked.
                                    if (defMemberDict.TryGetValue(dimTypeID, out defMember)) {
                                        if (allCandMembers != null && allCandMembers.Length > 0) {
                                            foreach (Member member1 in allCandMembers) {
                                                if (member1.Id == defMember.Id) {
                                                    Member[][] arrDefMembers = new Member[1][];
                                                    arrDefMembers[0] = new Member[] { defMember };
                                                    xtView.SetDisplayedMembers(idx, arrDefMembers, queryHierarchy.queryChunk);
                                                    defMemberSet = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Fallback order when no default was set: the read default member
                                // of the main-block display hierarchy if its Id is among the
                                // candidates, else the first candidate, else the user's own
                                // selection. For example, with candidates A and B and read default
                                // C, A is displayed.
                                if (!defMemberSet) {
                                    Member resetDefMember = null;

                                    Hierarchy mainBlockHier = queryHierarchy.getMainBlockDisplayHierarchy(query.cube, query);
                                    if (mainBlockHier != null) {
                                        resetDefMember = query.getReadDefaultMember(mainBlockHier.dimensionTypeId);
                                    }
                                    if (resetDefMember != null) {
                                        bool valid = false;
                                        if (allCandMembers != null && allCandMembers.Length > 0) {
                                            foreach (Member member1 in allCandMembers) {
                                                if (member1.Id == resetDefMember.Id) {
                                                    valid = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!valid) {
                                            resetDefMember = null;
                                        }
                                    }

                                    if (resetDefMember == null && allCandMembers != null && allCandMembers.Length > 0) {
                                        resetDefMember = allCandMembers[0];
                                    }

                                    if (resetDefMember != null) {
                                        Member[][] arrDefMembers = new Member[1][];
                                        arrDefMembers[0] = new Member[] { resetDefMember };
                                        xtView.SetDisplayedMembers(idx, arrDefMembers, queryHierarchy.queryChunk);
                                    }
                                    else {
                                        xtView.SetDisplayedMembers(idx, selectedMembers, queryHierarchy.queryChunk);
                                    }
                                }

                                // link it!
                                List<int> dimensionTypeIDs = new List<int>();
                                // The event carries one entry, idx, together with a SharedSlicer
                                // built from the hierarchy's dimension type code, the view name
                                // and the hierarchy code.
                                dimensionTypeIDs.Add(idx);

                                List<SharedSlicer> slicers = new List<SharedSlicer>();
                                SharedSlicer slicer1
                                        = new SharedSlicer(mdHierarchy.dimensionTypeCode, xtView.name, mdHierarchy.Code);

                                slicers.Add(slicer1);

                                SlicerChangeEventArgs e = new SlicerChangeEventArgs(dimensionTypeIDs, slicers);
                                // Raised for every slicer hierarchy with a non-empty selection,
                                // whether or not a linked member was used.
                                xtView.invokedViewDependencyAttributeChangeEvent(xtView, e);
                            }
                        }
                        else {
                            // Row and column hierarchies take the dialog's selection directly,
                            // with no default-member logic.
                            xtView.SetDisplayedMembers(idx, selectedMembers, queryHierarchy.queryChunk);
                        }
                    }
                    changedCount++;
                }

                // The query chunks are updated once, after all hierarchies have been set, and
                // before the view is refreshed and the menus are updated.
                query.updateQueryChunks(null, true);
                xtView.refresh(true,false);
                forceUpdateMenus();
            }
        }

        // Orchestrates a response to a requestFormatMembersDialog event from the view
        // When a user right clicks on a cell on the view and selects "Format members"
        public void FormatMembers(int row_View, int column_View, object userInfo) {
            // Same entry checks as ShowMembers: a non-Table view throws on the cast, and a missing
            // query returns quietly.
            Table xtView = (Table)view;
            Com.Sas.Ses.OfficeIntegration.Model.Query query = xtView.getQuery();
            if (query == null) return;

            ViewCoordinate inCoord = new ViewCoordinate(row_View, column_View);

            // figure out what hierarchy/queryHierarchy/member lies in that coordinate
            Chunk chunk = xtView.getChunk(inCoord);
            Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy qh = null;
            Member member = null;
            bool slicer = false;
            if ( chunk != null ) {
                if ( chunk.type == Chunk.ChunkType.Column ||
                     chunk.type == Chunk.ChunkType.Row ||
                     chunk.type == Chunk.ChunkType.Slicer ) {
                    // For a dimension line, the hierarchy under the cell is formatted. If the
                    // chunk is null, qh stays null and the method does nothing.
                    qh = xtView.getQueryHierarchy(inCoord);
                }
                else {              
                    // didn't select a dimension line. For kicks, let's consider it a request on the main block.
                    // If no members on any query hierarchy exist, it wouldn't have been enabled.

                    QueryChunk mainBlockQC = query.getQueryChunk(Com.Sas.Ses.OfficeIntegration.Model.Constants.Axis.Main);
                    // Falls back to the last hierarchy of the main-axis chunk. This needs that
                    // chunk to have at least one hierarchy, because an empty array would make the
                    // index -1 and throw.
                    qh = mainBlockQC.hierarchies[mainBlockQC.hierarchies.Length-1];
                }
            }

            if ( qh != null ) {
                member = xtView.getMember(inCoord);

                slicer = false;

                if ( chunk != null && chunk.type == Chunk.ChunkType.Slicer) {
                    slicer = true;
                }
            }

            // The workbook's Excel styles are read up front so the dialog can offer them.
            List<StyleWrapper> styleWrappers = ApplicationController.getExcelStyles(this.getBookController().workbook);

            if ( qh != null ) {
                FormatMemberDialog formatMemberDialog = new FormatMemberDialog(xtView, qh, query.cube, member, xtView.readOnly, xtView.freezeCells, slicer, query, styleWrappers);
                
                formatMemberDialog.ShowDialog();

                if ( formatMemberDialog.DialogResult == DialogResult.OK ) {
                    // something changed.  We need to now integrate that into the view...
                    Hierarchy[] hierarchies;
                    QueryHierarchy[] changedQueryHierarchies;
                    Member[][][] allSelectedPropMemInfo;

                    formatMemberDialog.getChangedQueryHierarchies(out changedQueryHierarchies, out allSelectedPropMemInfo);
                    hierarchies = formatMemberDialog.hierarchies;
                    // The hierarchy order is replaced only when the dialog returns a non-empty
                    // list.
                    if ( hierarchies != null && hierarchies.Length != 0 ) {
                        xtView.setMemberStyleHierarchyOrder(hierarchies);
                    }
                    if ( changedQueryHierarchies != null && changedQueryHierarchies.Length != 0 ) {
                        // Each changed query hierarchy gets its style applied through its metadata
                        // hierarchy from the query's cube.
                        foreach ( QueryHierarchy queryHierarchy in changedQueryHierarchies ) {
                            Hierarchy mdHierarchy = queryHierarchy.getMetaDataHierarchy(query.cube, query);
                            xtView.setStyleHierarchy(mdHierarchy, queryHierarchy);
                        }
                    }
                          
                    xtView.refresh(false, false);
                }

                // Forms shown with ShowDialog are not disposed when they close, so the dialog is
                // disposed here whatever its result.
                formatMemberDialog.Dispose();
            } // end if there's a queryHierarchy for this member
        }

        /// <summary>
        /// Builds the crossing codes of the cell's tuple and its superior tuples. It returns an
        /// empty string for an invalid coordinate, a null view or a null tuple list.
        /// </summary>
        string getMeasure(ViewCoordinate vcoord) {
            if (!vcoord.isValid()) return string.Empty;

            Table table = (Table)view;
            if (table == null) return string.Empty;

            List<TupleHM> tupleList = table.getCellAndSuperiorTuples(vcoord, false);
            if (tupleList == null) return string.Empty;

            // The tuple list is reversed before the Crossing is built, so the tuples reach it in
            // the opposite order to getCellAndSuperiorTuples.
            if (tupleList.Count > 1) tupleList.Reverse();

            return new Crossing(tupleList.ToArray(), table.getQuery()).crossingCodes;
        }

        // orchestrates a response to a requestSortXX event from the view. XX = {Ascending,Descending}
        // When a user right clicks on a cell on the view and selects "Sort"
        public void SortInAscendingOrder(int row_View, int column_View, object userInfo) {
            string value = "";
            // A string userInfo becomes the order-by dimension type code. Any other value,
            // including null, leaves it empty.
            if (userInfo != null && userInfo is String) {
                value = (string)userInfo;
            }
            
            if (view != null) {
                if (view is Table) {
                    Table table = view as Table;
                    if (table != null)
                    {
                        // The sort measure is the crossing code of the clicked cell, so sorting
                        // keys on that cell's tuples.
                        table.setSortMethod(new SortSliceTransform() { measure = getMeasure(new ViewCoordinate(row_View, column_View)), orderByDimensionTypeCode = value, sortOperationEnum = SortSliceTransform.Operation.Up });
                    }
                }
            }
        }

        public void SortInDescendingOrder(int row_View, int column_View, object userInfo) {
            string value = "";
            if (userInfo != null && userInfo is String) {
                value = (string)userInfo;
            }

            // Same as ascending but with Operation.Down. A view that is not a Table is ignored.
            Table table = view as Table;
            if (table != null)
            {
                table.setSortMethod(new SortSliceTransform() { measure = getMeasure(new ViewCoordinate(row_View, column_View)), orderByDimensionTypeCode = value, sortOperationEnum = SortSliceTransform.Operation.Down });
            }
        }

        //RemoveSort action response
        public void RemoveSort(int row_View, int column_View, object userInfo)
        {
            if (this != null)
            {
                if (view != null)
                {
                    if (view is Table)
                    {
                
                Table table = view as Table;
                        if (table != null)
                        {
                            // Passing null as the sort method removes the current sort.
                            table.setSortMethod(null);
                        }
                    }
                }
            }
        }
        

        #endregion

        /// <summary>
        /// Selection Change in the View (link to update the Book and Table)
        /// </summary>
        /// <param name="vcoord"></param>
        public override void selectionChange(ViewCoordinate vcoord) {
            // The base controller handles the change first, then the view is told of the new
            // selection.
            base.selectionChange(vcoord);
            view.selectionChangeOnView(vcoord);
        }

        public void SaveSupplemental(int row_View, int column_View, object userInfo) {
            // Calls the bool overload with false, while the copy and delete paths pass true.
            SaveSupplemental(false);
        }

        public void CopySupplementalMember(int row_View, int column_View, object userInfo) {
            // The detail-member actions below only apply to a SupplementalTable view and return
            // quietly otherwise.
            if (!(view is SupplementalTable)) return;
            SupplementalTable supTable = (SupplementalTable)view;

            bool copiedMemberSuccessfully = false;

            // A failure is shown to the user and traced. copiedMemberSuccessfully stays false, so
            // nothing is refreshed or saved.
            try {
                copiedMemberSuccessfully = supTable.copyDetailMember(new ViewCoordinate(row_View, column_View), this);
            }
            catch (Exception e) {
                AppMessageBox.Show(e.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, e.Message);
            }
            // On success, every supplemental table in the book is refreshed, with supTable passed
            // in, and the change is saved.
            if (copiedMemberSuccessfully) {
                getBookController().book.refreshAllSuppTables(supTable);
                SaveSupplemental(true);
            }
        }

        public void DeleteSupplementalMember(int row_View, int column_View, object userInfo) {
            if (!(view is SupplementalTable)) return;
            SupplementalTable supTable = (SupplementalTable)view;

            bool successfullyDeletedMember = false;

            try {
                successfullyDeletedMember = supTable.deleteDetailMember(new ViewCoordinate(row_View, column_View), this);
            }
            catch (Exception e) {
                AppMessageBox.Show(e.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, e.Message);
            }

            if (successfullyDeletedMember) {
                getBookController().book.refreshAllSuppTables(supTable);
                // Uses the two-flag SaveSupplemental overload, unlike copy.
                SaveSupplemental(true, true);
            }
        }

        public void EditSupplementalMember(int row_View, int column_View, object userInfo) {
            if (!(view is SupplementalTable)) return;
            SupplementalTable supTable = (SupplementalTable)view;

            string newName = null;
            string newDesc = null;
            SupplementalDataDetailMember detailMember = null;
            bool nameChange = false;
            bool descriptionChange = false;
            try {
                // get updated detail info of clicked detailMember
                ViewCoordinate viewCoordinate = new ViewCoordinate(row_View, column_View);
                // Only cells on the detail dimension can be edited. Any other coordinate does
                // nothing.
                if (supTable.isDetailDimensionCoord(viewCoordinate)) {
                    Member member = supTable.getMember(viewCoordinate);

                    SupplementalDataDetailMember[] arrDetailMem
                        = ((SupplementalTableCube)supTable.getQuery().cube).getDetailHierarchy().detailMembers;

                    if (arrDetailMem != null && arrDetailMem.Length > 0) {
                        for (int i = 0; i < arrDetailMem.Length; i++) {
                            // Member codes match case-insensitively under the current culture, and
                            // the first match wins.
                            if (member.Code.Equals(arrDetailMem[i].code, StringComparison.CurrentCultureIgnoreCase) && arrDetailMem[i] != null) {
                                detailMember = arrDetailMem[i];
                                break;
                            }
                        }
                    }

                    if (detailMember != null) {
                        // Only members whose memberState has the NewlyAdded bit can be edited. Any
                        // other member shows the UpdateDetailError resource message and stops.
                        if ((detailMember.memberState & SupplementalDataDetailMember.MemberState_NewlyAdded) != SupplementalDataDetailMember.MemberState_NewlyAdded) {
                            System.Windows.Forms.MessageBox.Show(_rmT.GetString("UpdateDetailError"), null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        else {
                            EditSupplementalDetailDialog editSuppDialog
                                = new EditSupplementalDetailDialog(detailMember.code, detailMember.name, detailMember.description,
                                supTable.isHCM(), supTable.isBuiltInFMProvider(), getBookController().book);

                            editSuppDialog.ShowDialog();

                            if (editSuppDialog.DialogResult == DialogResult.OK) {
                                newName = editSuppDialog.getNewName();
                                newDesc = editSuppDialog.getNewDesc();
                                // A name or description counts as changed only when the dialog's
                                // getter returns non-null and its changed flag is true.
                                if (newName != null) {
                                    nameChange = editSuppDialog.nameChanged();
                                }

                                if (newDesc != null) {
                                    descriptionChange = editSuppDialog.desChanged();
                                }

                                // Fields that did not change fall back to the member's current
                                // values, so both arguments are always filled. For example, with a
                                // new name and the same description, newDesc becomes
                                // detailMember.description.
                                if (!nameChange) {
                                    newName = detailMember.name;
                                }
                                if (!descriptionChange) {
                                   newDesc = detailMember.description;
                                }

                                // The table is updated only when at least one field changed. The
                                // refresh follows only if changeDetailMemberDescription reports
                                // success, and no save is made here.
                                if ((descriptionChange || nameChange) != false) {
                                    if (supTable.changeDetailMemberDescription(detailMember, newName, newDesc)) {
                                        getBookController().book.refreshAllSuppTables(supTable);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e) {
                AppMessageBox.Show(e.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, e.Message);
            }
        }

        public void InsertSupplementalMember(int row_View, int column_View, object userInfo) {
            if (!(view is SupplementalTable)) return;
            SupplementalTable supTable = (SupplementalTable)view;

            bool addedNewMember = false;

            try {
                // Failures are reported and traced the same way as in copy and delete. A
                // successful add refreshes the supplemental tables but does not call
                // SaveSupplemental.
                addedNewMember = supTable.addNewDetailMember(new ViewCoordinate(row_View, column_View), this);
            }
            catch (Exception e) {
                AppMessageBox.Show(e.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, e.Message);
            }

            if (addedNewMember) {
                getBookController().book.refreshAllSuppTables(supTable);
            }
        }

        public void CopyDetailValues(int row_View, int column_View, object userInfo) {
            if ((this.view as Table) == null) return; 
            if ((this.view as SupplementalTable) == null) return; 
            SupplementalTable supTable = (SupplementalTable)view;

            // A table without detail members copies nothing, and any data stored earlier for it
            // stays in place.
            if (!supTable.hasDetailMembers()) return;
            
            Excel.Range currentRegion = getSelectedRange();
            SupplementalTable.DetailData dd = new SupplementalTable.DetailData(supTable);

            Excel.Worksheet worksheet = this.getWorksheet();
            ExcelRangeHelper rangeHelper = new ExcelRangeHelper(currentRegion);

            List<int> validRows = new List<int>();

            /* We want to determine if the coordinates in the detail ranges would be valid coordinates in terms of
             * the table that we are focusing on.
             * If so, the member there would be a valid member and thus we keep track of the row as one we can copy.
             */
            foreach (ExcelRangeWrapper range in rangeHelper.Cells(5, true)) {
                // Selected cells on other worksheets are ignored.
                if (range.ws == worksheet) {
                    ExcelCoordinate coord = range.ecoord;
                    ViewCoordinate viewCoordinate = coord.toViewCoordinate(supTable);
                    // -1 means the cell does not map to a valid detail member row.
                    int rowIndex = supTable.getValidDetailMemberIndex(viewCoordinate);
                    // Duplicate rows are skipped, so validRows keeps each row once, in the order
                    // it was first met.
                    if (rowIndex != -1 && !validRows.Contains(rowIndex)) {
                        validRows.Add(rowIndex);
                    }
                }
            }

            // numDetails counts the distinct valid detail rows that selected cells map to. A row
            // is counted once even if several selected cells fall on it.
            dd.numDetails = validRows.Count;

            // retreive the existing chunk for the data tuple.  this should always be present for a supp table
            Chunk chunk = supTable.getExistingChunk(Chunk.ChunkType.Data);

            List<object[,]> values = new List<object[,]>();
            // The offsets come from the controller's row and column members, not from row_View and
            // column_View, and are added to chunk positions to reach worksheet cells.
            int rowOffsetFromSelectionToDataTuple = row;
            int columnOffsetFromSelectionToDataTuple = column;

            for (int i = 0; i < validRows.Count; i++) {
                // Each valid detail row reads one worksheet row across the data chunk. For
                // example, row 1, startRow 5 and validRows[i] 2 read worksheet row 7. Column 1
                // with startColumn 2 and endColumn 4 reads columns 2 to 4.
                values.Add(getRangeValues(rowOffsetFromSelectionToDataTuple + chunk.startRow - 1       + validRows[i],
                                          columnOffsetFromSelectionToDataTuple + chunk.startColumn - 1,
                                          rowOffsetFromSelectionToDataTuple + chunk.startRow - 1       + validRows[i],
                                          columnOffsetFromSelectionToDataTuple + chunk.endColumn - 1,
                                          false));
            }

            dd.values = values;
            // The number of measure columns in the data chunk, 3 in the example above. Paste
            // checks it to make sure the shapes match.
            dd.numMeasures = chunk.endColumn - chunk.startColumn + 1;

            // Overwrites any earlier copy for the same supplemental table id. This entry is what
            // PasteDetailValues reads.
            getBookController().dictDetailInfoBySuppTableID[supTable.id] = dd;
        }

        public void PasteDetailValues(int row_View, int column_View, object userInfo) {
            if ((this.view as Table) == null) return;
            if ((this.view as SupplementalTable) == null) return;
            SupplementalTable supTable = (SupplementalTable)view;

            if (!supTable.hasDetailMembers()) return;

            SupplementalTable.DetailData dd;
            // Without a stored copy for this table id, there is nothing to paste.
            if (!getBookController().dictDetailInfoBySuppTableID.TryGetValue(supTable.id, out dd)) return;

            if (dd == null) return;
                
            // Stored data is pasted only while its measureVersion reports current.
            if (!dd.measureVersion.current) return;

            if (dd.values == null || dd.values.Count <= 0 || dd.numDetails <= 0) return;

            Excel.Range currentRegion = getSelectedRange();

            // Only a contiguous selection is accepted.
            if (!ExcelRangeHelper.isContiguous(currentRegion)) return;

            Excel.Worksheet worksheet = this.getWorksheet();

            int selectedColumn = column;

            Chunk chunk = supTable.getExistingChunk(Chunk.ChunkType.Data);
            // The data chunk's column count must equal the numMeasures recorded at copy time, or
            // nothing is pasted.
            if (dd.numMeasures != chunk.endColumn - chunk.startColumn + 1) return;

            // Rows are written downward from the selection's top row, one per copied detail,
            // whatever the selection's height. For example, a top row of 10 with two details
            // writes rows 10 and 11. Columns run from column + startColumn - 1 to column +
            // endColumn - 1.
            for (int i = 0; i < dd.numDetails; i++) {
                var firstCell = (Excel.Range)worksheet.Cells[currentRegion.Row + i, selectedColumn + chunk.startColumn - 1];
                var lastCell = (Excel.Range)worksheet.Cells[currentRegion.Row + i, selectedColumn + chunk.endColumn - 1];
                // Each stored row array is assigned to FormulaLocal, so Excel reads the entries in
                // the user's locale formula syntax.
                worksheet.get_Range(firstCell, lastCell).FormulaLocal = dd.values[i];
            }
        }
    }
}
