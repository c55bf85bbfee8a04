// Client framework (Com.Sas.Ses.OfficeIntegration.Model): the menu/ribbon state queries that the add-in's
// ClientState answers: which items are enabled, pressed, and how they are labelled.
using System;
using System.Collections.Generic;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>Every menu, ribbon and context-menu item whose state the client can be asked about.</summary>
    public enum ClientStateItem
    {
        /// <summary>
        /// Members take their numbers from their position, starting at 0, so Active_Item is also
        /// the default value of this enum. Inserting or reordering a member shifts the number of
        /// every member after it, and that changes any value already stored or passed as an int.
        /// </summary>
        Active_Item,
        AddDetailMember,
        AddGroupRowCol,
        AddGroupRowColSelected,
        AddRollupRowCol,
        Adjust,
        Aggregation,
        Allocate,
        AllocationWeight,
        AssignApprover,
        AutoFitColumnsToggle,
        AutoFitRowsToggle,
        BreakbackOn,
        /// <summary>
        /// Few CLIENT_STATE_ITEM_CAN_* members are judged directly. StateProvider's judgedAs table
        /// maps some of them onto other members. Those without a mapping, such as
        /// CLIENT_STATE_ITEM_CAN_EXPORT, are missing from coordinateItems, so their state only
        /// follows whether the connection is LOGGEDON.
        /// </summary>
        CLIENT_STATE_ITEM_CAN_ADJUST_VALUES,
        CLIENT_STATE_ITEM_CAN_ALLOC_WA,
        CLIENT_STATE_ITEM_CAN_CALC_CAS,
        CLIENT_STATE_ITEM_CAN_CELL_REALLOC,
        CLIENT_STATE_ITEM_CAN_COPY_TABLE,
        CLIENT_STATE_ITEM_CAN_CREATE_CHART,
        CLIENT_STATE_ITEM_CAN_EDIT_HOLDABLE,
        CLIENT_STATE_ITEM_CAN_EXPORT,
        CLIENT_STATE_ITEM_CAN_FORMAT_MEMBERS,
        CLIENT_STATE_ITEM_CAN_HOLD_CELL,
        CLIENT_STATE_ITEM_CAN_PIVOT,
        CLIENT_STATE_ITEM_CAN_PROTECT_CELL,
        CLIENT_STATE_ITEM_CAN_PROTECT_OR_UNPROTECT_CELL,
        CLIENT_STATE_ITEM_CAN_REPEAT_SPREAD,
        CLIENT_STATE_ITEM_CAN_RETRIEVE_FIXTURE_DATA,
        CLIENT_STATE_ITEM_CAN_SHOW_CALCULATED_MEMBERS,
        CLIENT_STATE_ITEM_CAN_SHOW_CELL_INFORMATION,
        CLIENT_STATE_ITEM_CAN_SHOW_FILTER,
        CLIENT_STATE_ITEM_CAN_SHOW_MEMBERS,
        CLIENT_STATE_ITEM_CAN_SHOW_TABLE_PROPERTIES,
        CLIENT_STATE_ITEM_CAN_SHOW_UNFILTER,
        CLIENT_STATE_ITEM_CAN_SPREAD,
        CLIENT_STATE_ITEM_CAN_TABLE_REALLOC,
        CLIENT_STATE_ITEM_CAN_UNHOLD_CELL,
        CLIENT_STATE_ITEM_CAN_UNPROTECT_CELL,
        /// <summary>
        /// StateProvider.itemReturnState rewrites this member to CustomActionFile before the
        /// judgedAs lookup. That puts it in coordinateItems, and the client state judges it with
        /// the userData passed in.
        /// </summary>
        CLIENT_STATE_ITEM_CAN_VIEW_FIXTURE_ACTION,
        CLIENT_STATE_ITEM_ENABLED_FOR_REMOVE_INCONSISTENCIES,
        CLIENT_STATE_ITEM_ENABLED_FOR_SAVE_MODIFICATIONS,
        CLIENT_STATE_ITEM_SORT_ASCENDING,
        CLIENT_STATE_ITEM_SORT_DESCENDING,
        CLIENT_STATE_ITEM_SORT_NONE,
        CLIENT_STATE_ITEM_SUPP,
        CLIENT_STATE_ITEM_SUPP_COPY,
        CLIENT_STATE_ITEM_SUPP_DELETE,
        CLIENT_STATE_ITEM_SUPP_EDIT,
        CLIENT_STATE_ITEM_SUPP_INSERT,
        CLIENT_STATE_ITEM_SUPP_PASTE,
        CheckForm,
        CheckInForm,
        CheckOut,
        ColCollapse,
        ColExpand,
        ColSelectorClean,
        ColSelectorGet,
        ColSelectorSet,
        ColSetBreakback,
        ColSetClear,
        ColSetGet,
        ColSetReview,
        Collapse,
        CompareECBbyAccountToggle,
        Connection_Arg,
        CopyForm,
        CreateFormLocal,
        CreateFormSupp,
        CubeName,
        CustomActionFile,
        CustomMenuItem,
        DeleteContents,
        DeleteDetail,
        DeleteRowCol,
        /// <summary>
        /// StateProvider maps this member to UnholdForm, and ShowInvalidMetadataIB to HoldForm. For
        /// enabling, they behave like those items and not as their names suggest.
        /// </summary>
        DoNOTSupportInvalidMetadataIB,
        DrillDown,
        DrillUp,
        EditMode,
        Expand,
        ExportWithComments,
        ExportWithFormatting,
        ExportWithWriteback,
        ExtractLinkedObjects,
        FreezeCells,
        GetFilterMenu,
        Hide,
        HideColumns,
        HideComment,
        HideRows,
        HoldForm,
        ImportLocalDimensions,
        Login,
        MENU_ITEM_CP_ADD_ALL_TYPES_TEXT,
        MENU_ITEM_CP_ADD_CALC_DIM,
        MENU_ITEM_CP_ADD_DIM_FILTER_BY,
        MENU_ITEM_CP_ADD_GROUP_TEXT,
        MENU_ITEM_CP_ADD_PROVIDER_TEXT,
        MENU_ITEM_CP_SHOW_ALL_DETAIL_MEMBERS,
        Models_MetadataMembers_Menu,
        Models_MetadataNodeProperties_Menu,
        Models_Refresh_Menu,
        MoreLess,
        NewComment,
        NewForm,
        NewLocalDimensions,
        NextForm,
        NodeList,
        NotifyOnRefreshToggle,
        ObjectEdit,
        ObjectInsertRemove,
        OpenForm,
        OptimizeSpeedToggle,
        POVSetClear,
        POVSetGet,
        POVSetReview,
        ParamCopyContiguousForm,
        ParamCopyForm,
        PlaceInvalidMetadataOnSeparateTab,
        PreviousForm,
        PromptExpand,
        RMB_CONVERT_TO_CDA,
        Rank,
        RankDimension,
        RankMembers,
        Reallocate,
        ReallocateTable,
        RefreshLinkedObjects,
        RejectionStatusClear,
        Remove,
        RepeatSpread,
        ReportFormat,
        ReportFormatClear,
        ResolveReconcile,
        RowAggregation,
        RowCollapse,
        RowExpand,
        RowSelectorSet,
        RowSetBreakback,
        RowSetClear,
        RowSetGet,
        RowSetReview,
        SaveFormLocal,
        SelectForm,
        SelectProtectionMap,
        SelectQuery,
        SelectVisibilityMap,
        SendBackForm,
        SendEmailNotificationToAllShared,
        SendWorkflowByMenu,
        ShareTempWorkbook,
        ShareWorkbook,
        SharedMemberNavigationToggle,
        ShellSelected,
        ShowCommentIndicators,
        /// <summary>
        /// StateProvider.itemReturnState judges this item as HoldForm. itemButtonState does not use
        /// that mapping and asks getButtonState for it under its own name.
        /// </summary>
        ShowInvalidMetadataIB,
        ShowMemberCodesToggle,
        ShowPromptIndicators,
        ShowSharedStatusToggle,
        ShowSuppTable,
        Slice,
        Spread,
        SpreadRange,
        StopShareTempWorkbook,
        StopShareWorkbook,
        SummedOwners,
        SuppProvider,
        TableSupplementalDetail,
        TargetAmountStringOnImportIB,
        ToggleAccountSecurityForEntityLists,
        ToggleEntitySecurityForAccountLists,
        ToggleFilterCompanyToUserSecurity,
        ToggleFilterCompanyToUserSetting,
        ToggleFilteredAccountList,
        ToggleFilteredEntityList,
        ToggleFilteredFlowList,
        TogglePromptValidation,
        ToggleSpecifyRefreshInterval,
        UnholdForm,
        UpdateEditor,
        UpdateOwner,
        UploadAndClose,
        UploadAndSave,
        UploadForm,
        UseNodeDisplayLabels,
        VBA_ACTIVE_CELL_IN_CUBIC_RANGE,
        VBA_ADJUST_ALLOCATE_BEHAVIOR,
        VBA_ADJUST_ALLOCATE_WHEN_ALLOWED,
        VBA_ADJUST_ALLOCATE_WHEN_ALLOWED_AND_REPEAT_BEHAVIOR,
        VBA_ADJUST_BEHAVIOR,
        VBA_ADJUST_GROWTH_RATE_SPREAD_BEHAVIOR,
        VBA_ADJUST_REPEAT_SPREAD_BEHAVIOR,
        VBA_ADJUST_REPEAT_SPREAD_INTERIOR_OR_START_BEHAVIOR,
        VBA_ADJUST_SPREAD_BEHAVIOR,
        VBA_ADJUST_SPREAD_WHEN_VALID_AND_REPEAT_SPREADABLE,
        VBA_ADJUST_SPREAD_WHEN_VALID_INDIRECT_BEHAVIOR,
        VBA_ADJUST_UNIFORM_SPREAD_BEHAVIOR,
        VBA_CAN_ADD_NEW_DETAIL_MEMBERS,
        VBA_CAN_ADD_NEW_DETAIL_MEMBERS_BY_PASTE,
        VBA_CAN_ADD_NEW_DETAIL_MEMBERS_FIRST,
        VBA_CAN_ADD_NEW_DETAIL_MEMBERS_PARENT_CHILD,
        VBA_CAN_ADD_NEW_DIMENSIONS,
        VBA_CAN_CHANGE_CELL,
        VBA_CAN_CHANGE_CELL_NO_RECALC,
        VBA_COLLAPSE_AVAILABLE,
        VBA_COORDINATE_NOT_ALREADY_PROCESSING,
        VBA_CP_ADD_ALL,
        VBA_CP_ADD_ALL_TYPES,
        VBA_CP_ADD_DETAIL,
        VBA_CP_ADD_FIRST,
        VBA_CP_ADD_GROUP,
        VBA_CP_ADD_PROVIDER,
        VBA_CP_RANK_ENABLE,
        VBA_CP_RANK_SHOW_FIRST,
        VBA_CP_RANK_SHOW_LAST,
        VBA_CUBIC_RANGE_BIG_ENOUGH,
        VBA_DRILL_BEHAVIOR,
        VBA_DRILL_COLLAPSE_BEHAVIOR,
        VBA_DRILL_EXPAND_BEHAVIOR,
        VBA_EXPANDED,
        VBA_EXPAND_AVAILABLE,
        VBA_FILTERABLE,
        VBA_FORECAST_BEHAVIOR,
        VBA_FORM_DRILLDOWN,
        VBA_FUNCTIONAL_STATE,
        VBA_GRID_FREEZE_SAFE,
        VBA_GROUP_RC_ALL,
        VBA_HAS_AUDIT_AVAILABLE,
        VBA_HAS_DRILL_DOWN_AVAILABLE,
        VBA_HAS_DRILL_TO_DETAIL_AVAILABLE,
        VBA_HAS_DRILL_UP_AVAILABLE,
        VBA_HIDEABLE,
        VBA_HOLD_BEHAVIOR,
        VBA_INVOKE_ON_ADJUSTABLE_RANGE,
        VBA_IN_COMMENTABLE_RANGE,
        VBA_IN_RANGE_SUPPLEMENTAL,
        VBA_IN_RANGE_TABLE,
        VBA_ISPROTECTABLE,
        VBA_ISUNPROTECTABLE,
        VBA_IS_BEHAVIOR,
        VBA_IS_ENTRY_BEHAVIOR,
        VBA_IS_FORECAST_BEHAVIOR,
        VBA_IS_HOLDABLE,
        VBA_IS_REALLOCATABLE_BEHAVIOR,
        VBA_IS_RECONCILED,
        VBA_IS_UNHOLDABLE,
        VBA_NOOFFLINE,
        VBA_RANGE_IS_ONE_CELL,
        VBA_RECONCILE_BEHAVIOR,
        VBA_START_EXPANDED_RC_ALL,
        VBA_STICKY_SAFE,
        VBA_SUPPLEMENTAL_FILL_BY,
        VBA_SUPPLEMENTAL_FILTER_ADD,
        VBA_SUPPLEMENTAL_FILTER_REMOVE,
        VBA_THAW_BEHAVIOR,
        VBA_TOP_BOTTOM_RC_ALL,
        VBA_UNHOLD_BEHAVIOR,
        VBA_WIDTH_RC_ALL,
        VBA_YESOFFLINE,
        /// <summary>
        /// ValueCell, XlCell and XlRange are in StateProvider's coordinateItems. They are passed to
        /// isCoordinateOk, and their UNDEFINED button state is never turned into BTN_STATE_DOWN.
        /// </summary>
        ValueCell,
        VariableSetInsertRemove,
        VarianceSelect,
        ViewForm,
        ViewProtected,
        ViewProtectedDelta,
        ViewSupplementalHistory,
        ViewSupplementalInfo,
        ViewSupplementalMetadata,
        WriteBackAssignments,
        WriteBackNow,
        WriteBackOn,
        WriteBackSubmit,
        XlCell,
        XlRange
    }

    /// <summary>What a client state (ClientState, or the logged-off one) answers.</summary>
    public interface ConnectionStateInterface
    {
        /// <summary>
        /// StateProvider treats only LOGGEDON as connected. Every other ConnectionState disables
        /// the items that do not depend on the cell and leaves their undefined toggles unchanged.
        /// </summary>
        ConnectionState getFMConnectionState();
        TrustedLevel getTrustedLevel();
        /// <summary>
        /// StateProvider calls this only for items that are, after mapping, in coordinateItems. It
        /// passes userData through unchanged, which is null when the one-argument itemReturnState
        /// overload is used.
        /// </summary>
        bool isCoordinateOk(ClientStateItem clientItem, object userData);
        /// <summary>
        /// StateProvider.getLabel hands the item to this method unmapped, so labels are asked under
        /// the caller's own item name.
        /// </summary>
        string getLabel(ClientStateItem clientItem);
        ProductState getProductState();
        /// <summary>
        /// StateProvider returns this result as its number. The one exception is UNDEFINED for an
        /// item that does not depend on the cell while logged on: that case is reported as
        /// BTN_STATE_DOWN.
        /// </summary>
        ItemButtonState getButtonState(ClientStateItem clientItem);
    }

    /// <summary>Same values as ItemReturnState, under the name the table verbs use.</summary>
    public static class State
    {
        /// <summary>
        /// These constants hold the same numbers as ItemReturnState, so a table verb can compare
        /// StateProvider.itemReturnState's int result directly with State.ENABLED or
        /// State.DISABLED.
        /// </summary>
        public const int DISABLED = (int)ItemReturnState.DISABLED;
        public const int ENABLED = (int)ItemReturnState.ENABLED;
    }

    /// <summary>Answers the state of menu items from a client state.</summary>
    public class StateProvider
    {
        /// <summary>
        /// The client state may be null. In that case every public method answers without calling
        /// it: itemReturnState gives DISABLED, itemButtonState gives 0 and getLabel gives null.
        /// </summary>
        private readonly ConnectionStateInterface _state;

        /// <summary>
        /// Private, so instances come only from createStateProvider. The state is not checked, so
        /// null is accepted here and handled later by each method.
        /// </summary>
        private StateProvider(ConnectionStateInterface state)
        {
            _state = state;
        }

        /// <summary>
        /// The factory performs no validation and no sharing: each call wraps the given state in a
        /// new provider.
        /// </summary>
        public static StateProvider createStateProvider(ConnectionStateInterface state)
        {
            return new StateProvider(state);
        }

        /// <summary>(int)ItemReturnState.ENABLED when the item may be used at the current coordinate, else DISABLED.</summary>
        public int itemReturnState(ClientStateItem item)
        {
            // Passes null as userData, so an item in coordinateItems reaches isCoordinateOk with
            // no extra data about the cell.
            return itemReturnState(item, null);
        }

        /// <summary>
        /// The steps run in a fixed order: null check, fixture-action rewrite, one judgedAs lookup,
        /// then the coordinateItems test. Example: CLIENT_STATE_ITEM_CAN_SPREAD becomes Spread,
        /// which is in coordinateItems, so the result is isCoordinateOk(Spread, userData). Example:
        /// ShowMemberCodesToggle has no mapping and is not in the set, so the result is ENABLED
        /// only while LOGGEDON.
        /// </summary>
        public int itemReturnState(ClientStateItem item, object userData)
        {
            if (_state == null)
                return (int)ItemReturnState.DISABLED;
            // A custom action on the cell (userData: the action) is judged as the client state judges custom actions.
            if (item == ClientStateItem.CLIENT_STATE_ITEM_CAN_VIEW_FIXTURE_ACTION)
                item = ClientStateItem.CustomActionFile;
            // The table's items that the client state judges under its own names.
            ClientStateItem judged;
            // The lookup happens once and its result is not looked up again, so mappings never
            // chain. Each target in judgedAs (Adjust, Spread, HoldForm, OpenForm, MoreLess and so
            // on) is in coordinateItems, so each mapped item is always judged through
            // isCoordinateOk. CustomActionFile, produced by the rewrite above, is not a key here
            // and passes through unchanged.
            if (judgedAs.TryGetValue(item, out judged))
                item = judged;
            // Items that depend on the cell are the client state's to judge; the others follow the connection.
            if (!coordinateItems.Contains(item))
                return _state.getFMConnectionState() == ConnectionState.LOGGEDON ? (int)ItemReturnState.ENABLED : (int)ItemReturnState.DISABLED;
            // Coordinate items are judged only by isCoordinateOk. The connection state is not
            // consulted here, so the client state alone must disable them when logged off.
            return _state.isCoordinateOk(item, userData) ? (int)ItemReturnState.ENABLED : (int)ItemReturnState.DISABLED;
        }

        /// <summary>
        /// The collection initializer calls Add for each pair, so a repeated key would throw when
        /// the type is first used. Different keys may share a target:
        /// CLIENT_STATE_ITEM_CAN_HOLD_CELL and ShowInvalidMetadataIB both map to HoldForm.
        /// </summary>
        private static readonly Dictionary<ClientStateItem, ClientStateItem> judgedAs = new Dictionary<ClientStateItem, ClientStateItem>
        {
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_ADJUST_VALUES, ClientStateItem.Adjust },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_SPREAD, ClientStateItem.Spread },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_REPEAT_SPREAD, ClientStateItem.RepeatSpread },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_CALC_CAS, ClientStateItem.Allocate },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_ALLOC_WA, ClientStateItem.AllocationWeight },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_CELL_REALLOC, ClientStateItem.Reallocate },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_TABLE_REALLOC, ClientStateItem.ReallocateTable },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_HOLD_CELL, ClientStateItem.HoldForm },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_UNHOLD_CELL, ClientStateItem.UnholdForm },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_PROTECT_CELL, ClientStateItem.ViewProtected },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_UNPROTECT_CELL, ClientStateItem.ViewProtectedDelta },
            // the ribbon asks its Hold and Unhold (ids 7109, 7110) under these names
            { ClientStateItem.ShowInvalidMetadataIB, ClientStateItem.HoldForm },
            { ClientStateItem.DoNOTSupportInvalidMetadataIB, ClientStateItem.UnholdForm },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_FILTER, ClientStateItem.OpenForm },
            { ClientStateItem.CLIENT_STATE_ITEM_CAN_SHOW_UNFILTER, ClientStateItem.MoreLess }
        };

        /// <summary>The items whose state depends on the cell (those the client state judges).</summary>
        private static readonly HashSet<ClientStateItem> coordinateItems = new HashSet<ClientStateItem>
        {
            ClientStateItem.AddDetailMember, ClientStateItem.AddGroupRowCol, ClientStateItem.AddGroupRowColSelected,
            ClientStateItem.AddRollupRowCol, ClientStateItem.Adjust, ClientStateItem.Allocate,
            ClientStateItem.AllocationWeight, ClientStateItem.AssignApprover, ClientStateItem.CheckForm,
            ClientStateItem.CheckInForm, ClientStateItem.CheckOut, ClientStateItem.Collapse,
            ClientStateItem.CopyForm, ClientStateItem.CreateFormLocal, ClientStateItem.CreateFormSupp,
            ClientStateItem.CubeName, ClientStateItem.CustomActionFile, ClientStateItem.CustomMenuItem,
            ClientStateItem.DeleteContents, ClientStateItem.DeleteDetail, ClientStateItem.DeleteRowCol,
            ClientStateItem.DrillDown, ClientStateItem.DrillUp, ClientStateItem.Expand, ClientStateItem.FreezeCells,
            ClientStateItem.Hide, ClientStateItem.HoldForm, ClientStateItem.Login, ClientStateItem.MoreLess,
            ClientStateItem.NewForm, ClientStateItem.NextForm, ClientStateItem.NodeList, ClientStateItem.OpenForm,
            ClientStateItem.ParamCopyContiguousForm, ClientStateItem.ParamCopyForm, ClientStateItem.PreviousForm,
            ClientStateItem.PromptExpand, ClientStateItem.Rank, ClientStateItem.RankDimension,
            ClientStateItem.RankMembers, ClientStateItem.Reallocate, ClientStateItem.ReallocateTable,
            ClientStateItem.RepeatSpread, ClientStateItem.ResolveReconcile, ClientStateItem.SaveFormLocal,
            ClientStateItem.SelectForm, ClientStateItem.SelectProtectionMap, ClientStateItem.SelectQuery,
            ClientStateItem.SelectVisibilityMap, ClientStateItem.SendBackForm, ClientStateItem.ShowSuppTable,
            ClientStateItem.Slice, ClientStateItem.Spread, ClientStateItem.SpreadRange,
            ClientStateItem.TableSupplementalDetail, ClientStateItem.UnholdForm, ClientStateItem.UpdateEditor,
            ClientStateItem.UpdateOwner, ClientStateItem.UploadAndClose, ClientStateItem.UploadAndSave,
            ClientStateItem.UseNodeDisplayLabels, ClientStateItem.ValueCell, ClientStateItem.ViewForm,
            ClientStateItem.ViewProtected, ClientStateItem.ViewProtectedDelta, ClientStateItem.ViewSupplementalInfo,
            ClientStateItem.XlCell, ClientStateItem.XlRange
        };

        /// <summary>The button state (pressed, disabled, hidden ...) of a toggle item, as its number.</summary>
        public int itemButtonState(ClientStateItem item)
        {
            // With no client state, returns the plain number 0 and does not attempt the LOGGEDON
            // promotion below.
            if (_state == null)
                return 0;
            // The item is used as given: neither judgedAs nor the fixture-action rewrite applies
            // to button states. Asking CLIENT_STATE_ITEM_CAN_HOLD_CELL here therefore queries that
            // name and not HoldForm.
            ItemButtonState state = _state.getButtonState(item);
            // a toggle that the client state leaves undefined is shown while the connection is up
            if (state == ItemButtonState.UNDEFINED && !coordinateItems.Contains(item) && _state.getFMConnectionState() == ConnectionState.LOGGEDON)
                return (int)ItemButtonState.BTN_STATE_DOWN;
            // Example: ShowMemberCodesToggle answered UNDEFINED while LOGGEDON was promoted to
            // BTN_STATE_DOWN above. While logged off, or for a coordinate item such as Spread, the
            // number of UNDEFINED itself is returned.
            return (int)state;
        }

        /// <summary>
        /// Labels are not mapped either. A null client state yields null, so callers must handle a
        /// missing label.
        /// </summary>
        public string getLabel(ClientStateItem item)
        {
            return _state == null ? null : _state.getLabel(item);
        }
    }
}
