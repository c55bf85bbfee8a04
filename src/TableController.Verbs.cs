/*
 * Builds the list of menu commands for a table view. getVerbs asks sp.itemReturnState about one
 * client state item per command and compares each answer with State.ENABLED. It turns each result
 * into a Verb: display text from _rmT.GetString, an action delegate, a tag, an id, an enabled flag
 * and a parent menu. Each Verb is wrapped in a ControllerVerb, and related Verbs are grouped as
 * children of a VerbCascade. Supplemental tables get a reduced set plus detail commands; other
 * tables also get copy, export, spreading, allocation, member filtering, pivot and
 * directive-action commands. Both kinds get sort commands when the active cell allows them, and
 * the base controller's verbs come ahead of the table's own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Office.Interop.Excel;


using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;

using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;

using Microsoft.Office.Tools.Excel;

namespace PririTor
{
    public partial class TableController : ViewController, Com.Sas.Ses.OfficeIntegration.View.ITableController, Com.Sas.Ses.OfficeIntegration.View.CalculatedValueInterface, Com.Sas.Ses.OfficeIntegration.Dialogs.CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, Com.Sas.Ses.OfficeIntegration.View.SpreadingHelperInterface, Com.Sas.Ses.OfficeIntegration.Dialogs.SpreadSelectorHelperInterface, Com.Sas.Ses.OfficeIntegration.View.ChunkValueFormatInterface, Com.Sas.Ses.OfficeIntegration.View.SupplementalSaverInterface, Com.Sas.Ses.OfficeIntegration.View.TableEventInterface, Com.Sas.Ses.OfficeIntegration.Dialogs.FilterSelectorHelperInterface
    {
        /// <summary>
        /// Returns the base controller's verbs followed by this table's verbs, or null when view is
        /// null. menusAlwaysOn makes most optional commands appear even when their state item is
        /// not ENABLED. In that case the entry is still added, and its enabled flag usually still
        /// comes from the state answer. Example: with CAN_CALC_CAS not ENABLED and menusAlwaysOn
        /// true, Allocate is added with enabled false.
        /// </summary>
        public override ControllerVerb[] getVerbs(StateProvider sp, bool menusAlwaysOn)
        {
            // The base verbs are computed before the null check below. With a null view the base
            // query still runs, but its result is dropped when null is returned.
            ControllerVerb[] bookControllerVerbs = base.getVerbs(sp, menusAlwaysOn);
            // A direct cast: a null view gives null and reaches the check below, while a view of
            // any other type throws InvalidCastException here.
            Table table = (Table)view;

            //Return null if a null is encountered.
            if (table == null)
            {
                return null;
            }

            // A SupplementalTable skips every block guarded by !forSupplemental. Instead it gets
            // the save and detail commands near the end, and it shares the protect, hold, cell
            // information, save, clear, property and sort entries with other tables.
            bool forSupplemental = false;
            if (table is SupplementalTable)
            {
                forSupplemental = true;
            }

            // allVerbs collects the top-level ControllerVerb entries in menu order. The children
            // of a cascade go into their own lists and reach allVerbs only through their parent.
            ArrayList allVerbs = new ArrayList();
            Verb verb;
            ControllerVerb controllerVerb;
            // isCAS is reused. First it records whether Allocate was added, which decides the
            // separator of Allocation Weighting. Later it is overwritten with the cell
            // reallocation state, and that later value, together with isTableRealloc, decides
            // whether Save Modifications gets a separator. Both stay false for supplemental
            // tables.
            bool isCAS = false;
            bool isTableRealloc = false;

            if (!forSupplemental)
            {
                //copy, must enable before export because the copied table could be exported later
                verb = new Verb();
                controllerVerb = new ControllerVerb(verb);
                verb.name = _rmT.GetString("FMSMenuItemRMBCopyTable");
                verb.act = new verbFunction(CopyTable);
                verb.tag = Constants.FMSMenuItemRMBCopyTableTag;
                verb.id = ControllerConstants.MENU_ITEM_COPY_TABLE;
                // Copy is always added for non-supplemental tables, and menusAlwaysOn has no
                // effect on it; only its enabled flag depends on CAN_COPY_TABLE. Export and Create
                // Chart below follow the same rule with their own state items.
                verb.enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_COPY_TABLE, null); 
                verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                allVerbs.Add(controllerVerb);

                //Special hack to support Export: Add
                verb = new Verb();
                controllerVerb = new ControllerVerb(verb);
                verb.name = _rmT.GetString("FMSMenuItemRMBExportToCDA");
                verb.act = new verbFunction(ExportToCDA);
                verb.tag = Constants.FMSMenuItemRMBExportToCDATag;
                verb.id = ControllerConstants.MENU_ITEM_EXPORT_OPENFORUM; //performed to open Export: Add in OpenForum;
                verb.enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_EXPORT, null);
                verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                allVerbs.Add(controllerVerb);

                //Special hack only for Excel Add-In and not part of the AssignmentViewer
                //Create Chart 
                verb = new Verb();
                controllerVerb = new ControllerVerb(verb);
                verb.name = _rmT.GetString("FMSMenuItemRMBCreateChart");
                verb.act = new verbFunction(CreateChart);
                verb.tag = Constants.FMSMenuItemRMBCreateChartTag;
                verb.id = ControllerConstants.MENU_ITEM_CREATE_CHART;
                verb.enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_CREATE_CHART, null);
                verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                allVerbs.Add(controllerVerb);

                // Adjust Values is added only when CAN_ADJUST_VALUES is ENABLED or menusAlwaysOn
                // is set. This overload of itemReturnState is called without the second argument.
                if (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_ADJUST_VALUES) || menusAlwaysOn)
                {
                    //Adjust Values
                    verb = new Verb();
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    verb.name = _rmT.GetString("FMSMenuItemRMBAdjustValues");
                    verb.act = new verbFunction(AdjustValues);
                    verb.tag = Constants.FMSMenuItemRMBAdjustValuesTag;
                    verb.id = ControllerConstants.MENU_ITEM_ADJUST_VALUES;
                    verb.enabled = true;
                    controllerVerb = new ControllerVerb(verb);
                    allVerbs.Add(controllerVerb);
                }

                // spreadOn is read once and used in three places: whether Enhanced Spread is
                // added, whether Unassign is added, and Unassign's enabled flag.
                bool spreadOn = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_SPREAD));
                if (spreadOn || menusAlwaysOn)
                {
                    //Enhanced Spread
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBSpread");
                    verb.act = new verbFunction(EnhancedSpread);
                    verb.tag = Constants.FMSMenuItemRMBSpreadTag;
                    verb.id = ControllerConstants.MENU_ITEM_ENHANCED_SPREAD;
                    verb.enabled = true;
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    allVerbs.Add(controllerVerb);
                }

                // Repeat Spread has its own state item. It is asked once to decide whether to add
                // the entry and again for enabled, so with menusAlwaysOn set and that item not
                // ENABLED the entry is added disabled.
                if (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_REPEAT_SPREAD) || menusAlwaysOn)
                {
                    //Repeat Spread
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBRepeatSpread");
                    verb.act = new verbFunction(RepeatSpread);
                    verb.tag = Constants.FMSMenuItemRMBRepeatSpreadTag;
                    verb.id = ControllerConstants.MENU_ITEM_REPEAT_SPREAD;
                    verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_REPEAT_SPREAD));
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    allVerbs.Add(controllerVerb);
                }

                if (spreadOn || menusAlwaysOn)
                {
                    //Unassign
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBUnassign");
                    verb.act = new verbFunction(Unassign);
                    verb.tag = Constants.FMSMenuItemRMBUnassignTag;
                    verb.id = ControllerConstants.MENU_ITEM_UNASSIGN;
                    // Unassign has no state item of its own and is enabled exactly when spreading
                    // is. With menusAlwaysOn set and spreading off, it appears disabled.
                    verb.enabled = spreadOn;
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    allVerbs.Add(controllerVerb);
                }

                //Allocate
                isCAS = false;
                // Allocate opens a new group: its ControllerVerb gets separatorBefore, and isCAS
                // records that it was added.
                bool isCalcCAS = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_CALC_CAS));
                if (isCalcCAS || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBTableAllocate");
                    verb.act = new verbFunction(Allocate);
                    verb.tag = Constants.FMSMenuItemRMBAllocateTag;
                    verb.id = ControllerConstants.MENU_ITEM_TABLE_ALLOCATE;
                    verb.enabled = isCalcCAS;
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    controllerVerb.separatorBefore = true;
                    allVerbs.Add(controllerVerb);
                    isCAS = true;
                }

                bool isAllocWA = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_ALLOC_WA));
                if (isAllocWA || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBTableAllocWeighting");
                    verb.act = new verbFunction(AllocationWeighting);
                    verb.tag = Constants.FMSMenuItemRMBAllocationWeightingTag;
                    verb.id = ControllerConstants.MENU_ITEM_TABLE_ALLOCATION_WEIGHTING;
                    verb.enabled = isAllocWA;
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    // Allocation Weighting gets a separator only when Allocate was not added, so
                    // the pair shares one separator. With Allocate present the line sits above
                    // Allocate; otherwise it sits above Allocation Weighting.
                    controllerVerb.separatorBefore = !isCAS;
                    allVerbs.Add(controllerVerb);
                }

                //Reallocate
                bool reallocateActive = false;
                // From here on, isCAS holds the cell reallocation state, not the allocate flag.
                // The allocate value is no longer needed once Allocation Weighting has been
                // placed.
                isCAS = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_CELL_REALLOC));
                if (isCAS || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBCellRealloc");
                    verb.act = new verbFunction(Reallocate);
                    verb.tag = Constants.FMSMenuItemRMBCellReallocTag;
                    verb.id = ControllerConstants.MENU_ITEM_REALLOC;
                    verb.enabled = isCAS;
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    // Reallocate always starts a new group when it is added, and reallocateActive
                    // tells the table reallocation entry that a separator is already in place.
                    controllerVerb.separatorBefore = true;
                    allVerbs.Add(controllerVerb);
                    reallocateActive = true;
                }

                isTableRealloc = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_TABLE_REALLOC));
                if (isTableRealloc || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBTableRealloc");
                    verb.act = new verbFunction(ReallocateTable);
                    verb.tag = Constants.FMSMenuItemRMBTableReallocTag;
                    verb.id = ControllerConstants.MENU_ITEM_TABLE_REALLOC;
                    verb.enabled = isTableRealloc;
                    verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                    // Table Reallocate starts without a separator and takes one only when
                    // Reallocate was not added, the same pairing used for the allocation entries.
                    // Example: CAN_CELL_REALLOC off, CAN_TABLE_REALLOC on and menusAlwaysOn false
                    // give only Table Reallocate, with a separator above it.
                    controllerVerb.separatorBefore = false;
                    if (!reallocateActive)
                    {
                        controllerVerb.separatorBefore = true;
                        reallocateActive = true;
                    }
                    allVerbs.Add(controllerVerb);
                    
                }

                // Show Members, Filter and Unfilter go to PARENT_DIMENSION_MENU rather than the
                // table menu. Each is added when its state item is ENABLED or menusAlwaysOn is
                // set, and takes enabled from that same item.
                bool isShowMembers = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_MEMBERS));
                if (isShowMembers || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBTableShowMembers");
                    verb.act = new verbFunction(ShowMembers);
                    verb.tag = Constants.FMSMenuItemRMBShowMembersTag;
                    verb.id = ControllerConstants.MENU_ITEM_SHOW_MEMBERS;
                    verb.enabled = isShowMembers;
                    verb.ParentMenu = Verb.parentMenu.PARENT_DIMENSION_MENU;
                    allVerbs.Add(controllerVerb);
                }

                bool isFilter = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_FILTER));
                if (isFilter || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBTableFilterMembers");
                    verb.act = new verbFunction(FilterMembers);
                    verb.tag = Constants.FMSMenuItemRMBFilterMembersTag;
                    verb.id = ControllerConstants.MENU_ITEM_FILTER_MEMBERS;
                    verb.enabled = isFilter;
                    verb.ParentMenu = Verb.parentMenu.PARENT_DIMENSION_MENU;
                    allVerbs.Add(controllerVerb);
                }

                bool isUnfilter = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_UNFILTER));
                if (isUnfilter || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBTableUnfilterMembers");
                    verb.act = new verbFunction(UnfilterMembers);
                    verb.tag = Constants.FMSMenuItemRMBUnfilterMembersTag;
                    verb.id = ControllerConstants.MENU_ITEM_UNFILTER_MEMBERS;
                    verb.enabled = isUnfilter;
                    verb.ParentMenu = Verb.parentMenu.PARENT_DIMENSION_MENU;
                    allVerbs.Add(controllerVerb);
                }

                //Special hack only for Excel Add-In and not part of the AssignmentViewer
                verb = new Verb();
                controllerVerb = new ControllerVerb(verb);
                verb.name = _rmT.GetString("FMSMenuItemRMBPivot");
                verb.act = new verbFunction(Pivot);
                verb.tag = Constants.FMSMenuItemRMBPivotTag;
                verb.id = ControllerConstants.MENU_ITEM_PIVOT;
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_PIVOT));
                // Pivot is always added for non-supplemental tables and starts a new group with
                // its own separator; only its enabled flag depends on CAN_PIVOT.
                controllerVerb.separatorBefore = true;
                verb.ParentMenu = Verb.parentMenu.PARENT_DIMENSION_MENU;
                allVerbs.Add(controllerVerb);
            }

            // The protect cascade is added when either child could be enabled or menusAlwaysOn is
            // set. The parent's enabled flag comes from a third, combined state item, so the
            // parent and its two children are each judged on their own item.
            if (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_PROTECT_CELL) || State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_UNPROTECT_CELL) || menusAlwaysOn) // Protect Cell
            {
                ArrayList allCellProtectVerbs = new ArrayList();
                VerbCascade CellProtectMenu = new VerbCascade
                {
                    name = _rmT.GetString("FMSMenuRMBProtectable"),
                    act = null,
                    tag = ControllerConstants.MENU_PROTECT_CELL.ToString(),
                    id = ControllerConstants.MENU_PROTECT_CELL,
                    enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_PROTECT_OR_UNPROTECT_CELL)
                };

                // The children are plain Verbs added straight to a local list, not wrapped in
                // ControllerVerb. Only the parent cascade is wrapped, after childVerbs has been
                // filled.
                verb = new Verb();
                verb.name = _rmT.GetString("FMSMenuItemRMBProtectCell");
                verb.act = new verbFunction(ProtectCell);

                verb.tag = Constants.FMSMenuItemRMBProtectCellTag;
                verb.id = ControllerConstants.MENU_ITEM_CELL_PROTECT;
                verb.enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_PROTECT_CELL);
                allCellProtectVerbs.Add(verb);

                verb = new Verb();
                verb.name = _rmT.GetString("FMSMenuItemRMBUnprotectCell");
                verb.act = new verbFunction(UnprotectCell);
                verb.tag = Constants.FMSMenuItemRMBUnprotectCellTag;
                verb.id = ControllerConstants.MENU_ITEM_CELL_UNPROTECT;
                verb.enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_UNPROTECT_CELL);
                verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                allCellProtectVerbs.Add(verb);

                // ArrayList.ToArray(typeof(Verb)) builds a typed Verb array that the cast accepts.
                // An element of another type would make ToArray throw InvalidCastException.
                CellProtectMenu.childVerbs = (Verb[])allCellProtectVerbs.ToArray(typeof(Verb));

                controllerVerb = new ControllerVerb(CellProtectMenu);
                controllerVerb.verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                allVerbs.Add(controllerVerb);
            }

            // Hold Cell follows the protect pattern: it is added when hold or unhold is ENABLED or
            // menusAlwaysOn is set. The parent's enabled flag comes from CAN_EDIT_HOLDABLE, and
            // each child's comes from its own item.
            if (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_HOLD_CELL) || State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_UNHOLD_CELL) || menusAlwaysOn) // Hold Cell
            {
                ArrayList allCellHoldVerbs = new ArrayList();
                VerbCascade CellHoldMenu = new VerbCascade
                {
                    name = _rmT.GetString("FMSMenuRMBHoldable"),
                    act = null,
                    tag = ControllerConstants.MENU_HOLD_CELL.ToString(),
                    id = ControllerConstants.MENU_HOLD_CELL,
                    enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_EDIT_HOLDABLE)
                };

                verb = new Verb();
                verb.name = _rmT.GetString("FMSMenuItemRMBHoldCell");
                verb.act = new verbFunction(HoldCell);

                verb.tag = Constants.FMSMenuItemRMBHoldCellTag;
                verb.id = ControllerConstants.MENU_ITEM_CELL_HOLD;
                verb.enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_HOLD_CELL);
                allCellHoldVerbs.Add(verb);

                verb = new Verb();
                verb.name = _rmT.GetString("FMSMenuItemRMBUnHoldCell");
                verb.act = new verbFunction(UnholdCell);
                verb.tag = Constants.FMSMenuItemRMBUnholdCellTag;
                verb.id = ControllerConstants.MENU_ITEM_CELL_UNHOLD;
                verb.enabled = State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_UNHOLD_CELL);
                allCellHoldVerbs.Add(verb);

                CellHoldMenu.childVerbs = (Verb[])allCellHoldVerbs.ToArray(typeof(Verb));

                controllerVerb = new ControllerVerb(CellHoldMenu);
                controllerVerb.verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
                allVerbs.Add(controllerVerb);
            }

            // Cell Information sits outside the forSupplemental checks, so supplemental tables get
            // it too, placed in the cell menu.
            bool canShowCellInformation = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_CELL_INFORMATION));
            if (canShowCellInformation || menusAlwaysOn)
            {
                verb = new Verb();
                controllerVerb = new ControllerVerb(verb);
                verb.name = _rmT.GetString("FMSMenuItemRMBCellInformation");
                verb.act = new verbFunction(ShowCellInformation);
                verb.tag = Constants.FMSMenuItemRMBCellInformationTag;
                verb.id = ControllerConstants.MENU_ITEM_SHOW_INFORMATION;
                verb.enabled = canShowCellInformation;
                verb.ParentMenu = Verb.parentMenu.PARENT_CELL_MENU;
                allVerbs.Add(controllerVerb);
            }

            if (!forSupplemental)
            {
                // Show Details is limited to non-supplemental tables and is governed by the
                // fixture data retrieval state item.
                bool canShowDetails = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_RETRIEVE_FIXTURE_DATA));
                if (canShowDetails || menusAlwaysOn)
                {
                    verb = new Verb();
                    controllerVerb = new ControllerVerb(verb);
                    verb.name = _rmT.GetString("FMSMenuItemRMBShowDetails");
                    verb.act = new verbFunction(ShowDetails);
                    verb.tag = Constants.FMSMenuItemRMBShowDetailsTag;
                    verb.id = ControllerConstants.MENU_ITEM_SHOW_DETAILS;
                    verb.enabled = canShowDetails;
                    verb.ParentMenu = Verb.parentMenu.PARENT_CELL_MENU;
                    allVerbs.Add(controllerVerb);
                }

                //add as much of the book controller's verbs as possible given current state
                object[] allDirectiveVerbs = getBookController().getDirectiveActions();

                // getDirectiveActions may return null or an empty array; in either case no Actions
                // cascade is built.
                if (allDirectiveVerbs != null && allDirectiveVerbs.Length > 0)
                {
                    ArrayList actionVerbs = new ArrayList();

                    for (int i = 0; i < allDirectiveVerbs.Length; i++)
                    {
                        // disable is true when sp reports CAN_VIEW_FIXTURE_ACTION as ENABLED for
                        // this element, which is passed as the second argument so the answer is
                        // per action. The flag admits the action to the menu (unless menusAlwaysOn
                        // admits every action) and also becomes the verb's enabled value.
                        bool disable = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_VIEW_FIXTURE_ACTION, allDirectiveVerbs[i]));

                        if ((disable) || (menusAlwaysOn))
                        {
                            // Every admitted element is cast to CustomActionDTO, so an element of
                            // another type throws InvalidCastException here.
                            CustomActionDTO customAction = (CustomActionDTO) allDirectiveVerbs[i];
                            string name = customAction.desc;

                            // The label falls back to the action's name when desc is null or
                            // empty. For example, desc "" and name "X" give the label "X".
                            if ((name == null) || (name.Length <= 0) || (name.CompareTo("") == 0))
                            {
                                name = customAction.name;
                            }

                            verb = new Verb();
                            verb.name = name;
                            verb.act = new verbFunction(ExecuteActions);
                            // The tag joins the actions prefix with the label, so two actions with
                            // the same label share a tag. The ids still differ, because each id is
                            // MENU_ITEM_EXECUTE_ACTIONS_START plus the index i in the full array,
                            // not in the filtered list. Example: if only actions 0 and 2 are
                            // admitted, their ids are START+0 and START+2.
                            verb.tag = Constants.FMSMenuItemRMBActionsTagPrefix + verb.name;
                            verb.id = ControllerConstants.MENU_ITEM_EXECUTE_ACTIONS_START + i;
                            verb.enabled = disable;
                            // userInfo carries the action object with the verb, while every action
                            // verb points at the same ExecuteActions delegate.
                            verb.userInfo = allDirectiveVerbs[i];
                            actionVerbs.Add(verb);
                        }
                    }

                    // The cascade is added only if at least one action passed the filter. When
                    // menusAlwaysOn is set, every action passes.
                    if ((actionVerbs != null) && (actionVerbs.Count > 0))
                    {
                        // The Actions cascade itself is always enabled; each action keeps its own
                        // enabled flag from the per-action state answer.
                        VerbCascade actionsMenu = new VerbCascade
                        {
                            name = _rmT.GetString("FMSMenuItemRMBActions"),
                            act = null,
                            tag = Constants.FMSMenuItemRMBActionsTag,
                            id = ControllerConstants.MENU_ITEM_ACTION,
                            enabled = true,
                            childVerbs = (Verb[])actionVerbs.ToArray(typeof(Verb)),
                            ParentMenu = Verb.parentMenu.PARENT_CELL_MENU
                        };

                        controllerVerb = new ControllerVerb(actionsMenu);
                        allVerbs.Add(controllerVerb);
                    }
                }
            }

            // isActive reads isCAS after its reassignment, so it is true when cell reallocation or
            // table reallocation is ENABLED, not when Allocate is. menusAlwaysOn alone never sets
            // it.
            bool isActive = false;
            if ((isCAS) || (isTableRealloc))
            {
                isActive = true;
            }

            // Save Modifications is always added, for supplemental tables too. This guarantees
            // allVerbs is not empty when allVerbs[0] is used near the end.
            verb = new Verb();
            controllerVerb = new ControllerVerb(verb);
            verb.name = _rmT.GetString("FMSMenuItemRMBSaveModifications");

            verb.act = new verbFunction(SaveModifications);
            verb.tag = Constants.FMSMenuItemRMBSaveModificationsTag;
            verb.id = ControllerConstants.MENU_ITEM_SAVE_MODIFICATIONS;
            verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_ENABLED_FOR_SAVE_MODIFICATIONS));
            controllerVerb.separatorBefore = isActive;
            verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
            allVerbs.Add(controllerVerb);

            ArrayList allRemoveUndos = new ArrayList();
            // The Clear cascade is always added. Its enabled flag comes from the
            // inconsistency-removal state item, while both children are set to enabled, which
            // leaves the parent's flag as the only one read from state here.
            VerbCascade removeUndoMenu = new VerbCascade
            {
                name = _rmT.GetString("FMSMenuItemRMBClear"),
                act = null,
                tag = ControllerConstants.MENU_CLEAR.ToString(),
                id = ControllerConstants.MENU_CLEAR,
                enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_ENABLED_FOR_REMOVE_INCONSISTENCIES))
            };

            verb = new Verb();
            verb.name = _rmT.GetString("FMSMenuItemRMBRemoveModifications");

            verb.act = new verbFunction(RemoveModifications);
            verb.tag = Constants.FMSMenuItemRMBRemoveModificationsTag;
            verb.id = ControllerConstants.MENU_ITEM_REMOVEMODIFICATIONS;
            verb.enabled = true;
            allRemoveUndos.Add(verb);

            verb = new Verb();
            verb.name = _rmT.GetString("FMSMenuItemRMBRemoveAllModifications");

            verb.act = new verbFunction(RemoveAllModifications);
            verb.tag = Constants.FMSMenuItemRMBRemoveAllModificationsTag;
            verb.id = ControllerConstants.MENU_ITEM_REMOVEALLMODIFICATIONS;
            verb.enabled = true;
            allRemoveUndos.Add(verb);

            removeUndoMenu.childVerbs = (Verb[])allRemoveUndos.ToArray(typeof(Verb));

            controllerVerb = new ControllerVerb(removeUndoMenu);
            controllerVerb.verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
            allVerbs.Add(controllerVerb);

            // Table Properties starts a new group with a separator. It, Show Calculated Members
            // and Format Members are always added, with only their enabled flags read from state.
            verb = new Verb();
            controllerVerb = new ControllerVerb(verb);
            verb.name = _rmT.GetString("FMSMenuItemRMBTableProperties");
            verb.act = new verbFunction(ShowTableProperties);
            verb.tag = Constants.FMSMenuItemRMBTablePropertiesTag;
            verb.id = ControllerConstants.MENU_ITEM_SHOW_TABLE_PROPERTIES;
            verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_TABLE_PROPERTIES));
            controllerVerb.separatorBefore = true;
            verb.ParentMenu = Verb.parentMenu.PARENT_TABLE_MENU;
            allVerbs.Add(controllerVerb);

            verb = new Verb();
            controllerVerb = new ControllerVerb(verb);
            verb.name = _rmT.GetString("FMSMenuItemRMBTableShowCalculatedMembers");
            verb.act = new verbFunction(ShowCalculatedMembers);
            verb.tag = Constants.FMSMenuItemRMBShowCalculatedMembersTag;
            verb.id = ControllerConstants.MENU_ITEM_SHOW_CALCULATED_MEMBERS;
            verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_CALCULATED_MEMBERS));
            verb.ParentMenu = Verb.parentMenu.PARENT_DIMENSION_MENU;
            allVerbs.Add(controllerVerb);

            verb = new Verb();
            controllerVerb = new ControllerVerb(verb);
            // The display text key here is the tag constant itself, so one constant serves as both
            // the tag and the resource key.
            verb.name = _rmT.GetString(Constants.FMSMenuItemRMBFormatMembersTag);
            verb.act = new verbFunction(FormatMembers);
            verb.tag = Constants.FMSMenuItemRMBFormatMembersTag;
            verb.id = ControllerConstants.MENU_ITEM_FORMAT_MEMBERS;
            verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_CAN_FORMAT_MEMBERS));
            verb.ParentMenu = Verb.parentMenu.PARENT_DIMENSION_MENU;
            allVerbs.Add(controllerVerb);

            // The sort entries depend on the active Excel cell. Its row and column become an
            // ExcelCoordinate, then a ViewCoordinate in this table, and the chunk at that
            // coordinate is used to find the hierarchies that can order the opposite chunk.
            Microsoft.Office.Interop.Excel.Range activeCell = getActiveCell();
            ViewCoordinate activeViewCell = new ExcelCoordinate(activeCell.Row, activeCell.Column).toViewCoordinate(view as Table);
            Chunk theChunk = (view as Table).getChunk(activeViewCell);

            // activeSort may be null when no sort is applied. Every checked test below starts with
            // transform != null, and Sort None passes transform == null.
            SortSliceTransform transform = table.getQuery().activeSort;
            //if all the dim values are non-Metadata, then display the Sort menu items
            if (table.getCellAndSuperiorTuples(activeViewCell, false).TrueForAll(i => i.member.isServer()) && table.isMostInferiorHierarchy(activeViewCell, true))
            {
                // This block is reached only when every tuple for the active cell and its
                // superiors has a server member and the cell is on the most inferior hierarchy.
                // Otherwise no sort entries are added at all.
                List<Hierarchy> sortHierarchies = (view as Table).getValidOrderByHierarchiesForOppositeChunk(theChunk);
                List <Verb> sortAscendingSubMenu = new List<Verb>();
                List <Verb> sortDescendingSubMenu = new List<Verb>();
                // Submenu ids are handed out in sequence from 900: the ascending items first, then
                // the descending ones continuing the count. With three hierarchies, ascending gets
                // 900, 901 and 902, and descending gets 903, 904 and 905.
                int nextFreeId = 900;

                if (sortHierarchies.Count > 0)
                {
                    foreach (Hierarchy hierarchy in sortHierarchies)
                    {
                        // A null hierarchy gives an entry labelled with the FMSMenuItemRMBNoGroup
                        // text and tagged "No group". Its hierarchyTypeCode stays at the initial
                        // value, which is used for both userInfo and the checked test.
                        string hierarchyTypeCode = "";
                        string displayText = _rmT.GetString("FMSMenuItemRMBNoGroup");
                        string tag = "No group";
                        if (hierarchy != null)
                        {
                            hierarchyTypeCode = hierarchy.dimensionTypeCode;
                            // The label is the FMSMenuItemRMBBy text, a space, then the
                            // hierarchy's display string in the table's current
                            // dimDisplayModeEnum.
                            displayText = string.Format(_rmT.GetString("FMSMenuItemRMBBy") + " {0}", hierarchy.getDimensionDisplayString((view as Table).dimDisplayModeEnum));
                            tag = hierarchyTypeCode;
                        }
                        verb = new Verb();
                        verb.name = displayText;
                        verb.act = new verbFunction(SortInAscendingOrder);
                        verb.tag = tag;
                        verb.userInfo = hierarchyTypeCode;
                        verb.id = nextFreeId;
                        // isChecked marks the entry that matches the active sort: the same measure
                        // as the active cell, ascending order, and the same order-by type code. It
                        // is passed to itemReturnState with the SORT_ASCENDING item, and only the
                        // ENABLED comparison of the answer becomes verb.enabled.
                        bool isChecked = (transform != null) && (transform.measure == getMeasure(activeViewCell))
                        && (transform.sortOperationEnum == SortSliceTransform.Operation.ASCENDING)
                        && (transform.orderByDimensionTypeCode == hierarchyTypeCode);
                        verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SORT_ASCENDING, isChecked));
                        sortAscendingSubMenu.Add(verb);
                        nextFreeId++;
                    }
                    // The descending list repeats the loop with SortInDescendingOrder and the
                    // DESCENDING operation, over the same hierarchies in the same order.
                    foreach (Hierarchy hierarchy in sortHierarchies)
                    {
                        string hierarchyTypeCode = "";
                        string displayText = _rmT.GetString("FMSMenuItemRMBNoGroup");
                        string tag = "No group";
                        if (hierarchy != null)
                        {
                            hierarchyTypeCode = hierarchy.dimensionTypeCode;
                            displayText = string.Format(_rmT.GetString("FMSMenuItemRMBBy") + " {0}", hierarchy.getDimensionDisplayString((view as Table).dimDisplayModeEnum));
                            tag = hierarchyTypeCode;
                        }
                        verb = new Verb();
                        verb.name = displayText;
                        verb.act = new verbFunction(SortInDescendingOrder);
                        verb.tag = tag;
                        verb.userInfo = hierarchyTypeCode;
                        verb.id = nextFreeId;
                        bool isChecked = (transform != null) && (transform.measure == getMeasure(activeViewCell))
                        && (transform.sortOperationEnum == SortSliceTransform.Operation.DESCENDING)
                        && (transform.orderByDimensionTypeCode == hierarchyTypeCode);
                        verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SORT_DESCENDING, isChecked));
                        sortDescendingSubMenu.Add(verb);
                        nextFreeId++;
                    }
                }

                Verb menuVerb = null;

                // When there are submenu items, the top Sort Ascending entry is a VerbCascade
                // holding them and has no act of its own. When there are none, it is a plain Verb
                // that calls SortInAscendingOrder directly.
                if (sortAscendingSubMenu.Count > 0)
                {
                    menuVerb = new VerbCascade();
                    (menuVerb as VerbCascade).childVerbs = sortAscendingSubMenu.ToArray();
                }
                else
                {
                    menuVerb = new Verb();
                    menuVerb.act = new verbFunction(SortInAscendingOrder);
                }
                menuVerb.name = _rmT.GetString("FMSMenuItemSortAscending");
                menuVerb.tag = Constants.FMSMenuItemSortAscendingTag;
                menuVerb.id = ControllerConstants.MENU_ITEM_SORT_ASCENDING;
                // The top entry can count as checked only when it has no submenu, since with a
                // submenu the per-hierarchy items carry the checked state.
                bool isVerbChecked = (transform != null) && (transform.measure == getMeasure(activeViewCell)) && (sortAscendingSubMenu.Count == 0) && (transform.sortOperationEnum == SortSliceTransform.Operation.ASCENDING);
                menuVerb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SORT_ASCENDING, isVerbChecked));
                controllerVerb = new ControllerVerb(menuVerb);
                controllerVerb.verb.ParentMenu = Verb.parentMenu.PARENT_SORT_MENU;
                allVerbs.Add(controllerVerb);

                // Descending is built the same way from its own list. Both lists come from the
                // same loop count, so the two top entries are either both cascades or both plain
                // verbs.
                if (sortDescendingSubMenu.Count > 0)
                {
                    menuVerb = new VerbCascade();
                    (menuVerb as VerbCascade).childVerbs = sortDescendingSubMenu.ToArray();
                }
                else
                {
                    menuVerb = new Verb();
                    menuVerb.act = new verbFunction(SortInDescendingOrder);
                }
                menuVerb.name = _rmT.GetString("FMSMenuItemSortDescending");
                menuVerb.tag = Constants.FMSMenuItemSortDescendingTag;
                menuVerb.id = ControllerConstants.MENU_ITEM_SORT_DESCENDING;
                isVerbChecked = (transform != null) && (transform.measure == getMeasure(activeViewCell)) && (sortDescendingSubMenu.Count == 0) && (transform.sortOperationEnum == SortSliceTransform.Operation.DESCENDING);
                menuVerb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SORT_DESCENDING, isVerbChecked));
                controllerVerb = new ControllerVerb(menuVerb);
                controllerVerb.verb.ParentMenu = Verb.parentMenu.PARENT_SORT_MENU;
                allVerbs.Add(controllerVerb);

                verb = new Verb();
                controllerVerb = new ControllerVerb(verb);
                verb.name = _rmT.GetString("FMSMenuItemSortNone");
                verb.act = new verbFunction(RemoveSort);
                verb.tag = Constants.FMSMenuItemSortNoneTag;
                verb.id = ControllerConstants.MENU_ITEM_SORT_NONE;
                // Sort None passes whether no sort is active as its extra argument to
                // itemReturnState.
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SORT_NONE, (transform == null)));
                verb.ParentMenu = Verb.parentMenu.PARENT_SORT_MENU;
                allVerbs.Add(controllerVerb);
            }

           
            if (forSupplemental) // Supplemental Source Table
            {
                // getSupplementalMenuItemText supplies the noun used in the New, Delete and Edit
                // labels, and only textValue[0] is used. A null result, or an empty first entry,
                // falls back to the FMSMenuItemGenericSuppText resource.
                String [] textValue = this.getSupplementalMenuItemText((SupplementalTable)table) ;
                 if (textValue == null)
                     textValue = new String[] { "" };
                 if (textValue[0]=="")
                     textValue[0] = _rmT.GetString(Constants.FMSMenuItemGenericSuppText);
                verb = new Verb();
                controllerVerb = new ControllerVerb(verb);
                // The tag constant also serves as the resource key for the label.
                verb.name = _rmT.GetString(Constants.FMSMenuItemSaveSupplementalTableTag);
                verb.act = new verbFunction(SaveSupplemental);
                verb.tag = Constants.FMSMenuItemSaveSupplementalTableTag;
                verb.id = ControllerConstants.MENU_ITEM_SAVE_SUPPLEMENTAL;
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SUPP));
                // Save Supplemental begins the supplemental group with a separator and is enabled
                // from CLIENT_STATE_ITEM_SUPP.
                controllerVerb.separatorBefore = true;
                allVerbs.Add(controllerVerb);

                ArrayList allDetailVerbs = new ArrayList();
                // The detail cascade is always enabled, and its own ParentMenu is not set here.
                // Each of its five children takes enabled from its own SUPP_* state item and is
                // placed under PARENT_DETAIL_MENU.
                VerbCascade DetailMenu = new VerbCascade
                {
                    name = _rmT.GetString(Constants.FMSMenuItemRMBDetailstag),
                    act = null,
                    tag = Constants.FMSMenuItemRMBDetailstag,
                    id = ControllerConstants.MENU_DETAIL,
                    enabled = true
                };

                verb = new Verb();
                // String.Format fills the localized New text with textValue[0]. Delete and Edit
                // below do the same, while Copy and Paste use fixed localized text.
                verb.name = String.Format(_rmT.GetString(Constants.FMSMenuItemRMBNewtag), textValue[0]);
                verb.act = new verbFunction(InsertSupplementalMember);
                verb.tag = Constants.FMSMenuItemRMBNewtag;  //use the same caption as the non permanent menu item so owner can't see difference
                verb.id = ControllerConstants.MENU_ITEM_RMB_NEW;
                verb.ParentMenu = Verb.parentMenu.PARENT_DETAIL_MENU;
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SUPP_INSERT));
                allDetailVerbs.Add(verb);

                verb = new Verb();
                verb.name = String.Format(_rmT.GetString(Constants.FMSMenuItemRMBDeletetag), textValue[0]);
                verb.act = new verbFunction(DeleteSupplementalMember);
                verb.tag = Constants.FMSMenuItemRMBDeletetag;
                verb.id = ControllerConstants.MENU_ITEM_RMB_DELETE;
                verb.ParentMenu = Verb.parentMenu.PARENT_DETAIL_MENU;
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SUPP_DELETE));
                allDetailVerbs.Add(verb);

                verb = new Verb();
                verb.name = String.Format(_rmT.GetString(Constants.FMSMenuItemRMBSuppEdittag), textValue[0]);
                verb.act = new verbFunction(EditSupplementalMember);
                verb.tag = Constants.FMSMenuItemRMBSuppEdittag;
                verb.id = ControllerConstants.MENU_ITEM_SUPP_EDIT;
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SUPP_EDIT));
                verb.ParentMenu = Verb.parentMenu.PARENT_DETAIL_MENU;
                allDetailVerbs.Add(verb);

                verb = new Verb();
                verb.name = _rmT.GetString(Constants.FMSMenuItemRMBSuppCopytag);
                verb.act = new verbFunction(CopyDetailValues);
                verb.tag = Constants.FMSMenuItemRMBSuppCopytag;
                verb.id = ControllerConstants.MENU_ITEM_SUPP_COPY;
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SUPP_COPY));
                verb.ParentMenu = Verb.parentMenu.PARENT_DETAIL_MENU;
                allDetailVerbs.Add(verb);

                verb = new Verb();
                verb.name = _rmT.GetString(Constants.FMSMenuItemRMBSuppPastetag);
                verb.act = new verbFunction(PasteDetailValues);
                verb.tag = Constants.FMSMenuItemRMBSuppPastetag;
                verb.id = ControllerConstants.MENU_ITEM_SUPP_PASTE;
                verb.enabled = (State.ENABLED == sp.itemReturnState(ClientStateItem.CLIENT_STATE_ITEM_SUPP_PASTE));
                verb.ParentMenu = Verb.parentMenu.PARENT_DETAIL_MENU;
                allDetailVerbs.Add(verb);

                DetailMenu.childVerbs = (Verb[])allDetailVerbs.ToArray(typeof(Verb));
                controllerVerb = new ControllerVerb(DetailMenu);
                allVerbs.Add(controllerVerb);
            }

            // delimit the tblCntrlr stuff from seBook stuff with a separator
            ((ControllerVerb)allVerbs[0]).separatorBefore = true;
      
            // The separator was set on the first table verb, which always exists because Save
            // Modifications and the later entries are always added. The merged list puts the base
            // controller's verbs first, so that separator divides the two groups.
            ArrayList allMenus = new ArrayList();
            // add book controller's verbs first
            if(bookControllerVerbs != null && bookControllerVerbs.Length > 0)
                allMenus.AddRange(bookControllerVerbs);
            if(allVerbs != null && allVerbs.Count > 0)
                allMenus.AddRange(allVerbs);
            // ArrayList.ToArray(typeof(ControllerVerb)) builds the returned typed array. With no
            // base verbs, the result holds only the table's verbs.
            return (ControllerVerb[])allMenus.ToArray(typeof(ControllerVerb));
        }
    }
}
