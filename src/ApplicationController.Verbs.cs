using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.Text;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using Microsoft.Win32;

using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Dialogs;

using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using SAS.FM.Images;
using System.Security.Cryptography.X509Certificates;

using Excel = Microsoft.Office.Interop.Excel;

namespace PririTor
{
    #region -- Class: ApplicationController --

    public partial class ApplicationController
        : IApplicationController, QueryEventInterface, SOAPServiceInterface, WritebackTimerInterface
    {
        #region -- Properties, Variables, etc. --

        #region -- ControllerVerb[] getVerbs() --

        /// <summary>
        /// Builds the full list of toolbar, ribbon and context-menu verbs once and caches them in
        /// _dictAppControllerVerbs keyed by verb id. Later calls return the cached values, so any
        /// verb added here only appears after the cache is cleared or on first build. The returned
        /// array order follows the order of Add calls on the first build. On later calls it follows
        /// the dictionary's enumeration, which this code does not control.
        /// </summary>
        private ControllerVerb[] getVerbs()
        {
            // Get tool bar data verbs and link them to the appropriate functions
            if (_dictAppControllerVerbs.isNullOrEmpty() == false)
            {
                // Cache hit: the dictionary was filled by an earlier call. The same ControllerVerb
                // instances are handed out again, so state set on them by callers persists across
                // calls.
                return _dictAppControllerVerbs.Values.ToArray();
            }
            // The order of Add calls below is the order verbs are handed to the menu builders.
            // Moving an entry can change where it appears inside its parent menu.
            List<ControllerVerb> lstControllerVerbs = new List<ControllerVerb>();

            // cVerb and verb are reused for every entry. Each one is added to the list before the
            // variable is reassigned, so every reference stays distinct.
            ControllerVerb cVerb;
            Verb verb;
            #region -- ToolBar and ribbon tabs --
            // The integer after the first flag and the one after the resource key differ per
            // entry. They are passed through unchanged. Two entries can share the first value: the
            // supplemental-table and CDA-table entries both use 9. Only the id taken from verb.id
            // must be unique, because ToDictionary at the end throws on a duplicate key.
            cVerb = new ControllerVerb(true, 162, Verb.parentMenu.etlTab, true,
                                        _rmT.GetString(Constants.FMSMenuItemInsertDataEntryTableTag),
                                        new verbFunction(createDataEntryTable),
                                        Constants.FMSMenuItemInsertDataEntryTableTag,
                                        7009);
            lstControllerVerbs.Add(cVerb);

            // Same etlTab parent as the entry above, with the fourth flag false instead of true.
            // The flag value alternates per entry and is not derived from position.
            cVerb = new ControllerVerb(true, 8, Verb.parentMenu.etlTab, false,
                                        _rmT.GetString(Constants.FMSMenuItemCreateTableTag),
                                        new verbFunction(createTable),
                                        Constants.FMSMenuItemCreateTableTag,
                                        7004);
            lstControllerVerbs.Add(cVerb);


            // Entries that pass the four extra trailing flags use the longer constructor overload.
            // Entries without them rely on that overload's defaults.
            cVerb = new ControllerVerb(true, 9, Verb.parentMenu.etlTab, false,
                                        _rmT.GetString(Constants.FMSMenuItemInsertSupplementalTableTag),
                                        new verbFunction(insertHCMSupplementalTable),
                                        Constants.FMSMenuItemInsertSupplementalTableTag,
                                        7068, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Shares 9 in the second argument with the supplemental-table entry above. That value
            // need not be unique, unlike the id.
            cVerb = new ControllerVerb(true, 9, Verb.parentMenu.etlTab, false,
                                        _rmT.GetString(Constants.FMSMenuItemCreateCDATableTag),
                                        new verbFunction(createCDATable),
                                        Constants.FMSMenuItemCreateCDATableTag,
                                        7008);
            lstControllerVerbs.Add(cVerb);

            // One of the few entries whose trailing flags are all true.
            cVerb = new ControllerVerb(true, 46, Verb.parentMenu.etlTab, true,
                                        _rmT.GetString(Constants.FMSMenuItemMemberBrowserTag),
                                        new verbFunction(memberBrowser),
                                        Constants.FMSMenuItemMemberBrowserTag,
                                        7012, true, true, true, true);
            lstControllerVerbs.Add(cVerb);

            // ribbonOnly entries pass false and 0 for the first two arguments. Ribbon-only
            // placement therefore goes with a zero second argument in this list.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, true,
                                        _rmT.GetString(Constants.FMSMenuItemSaveTemplateTag),
                                        new verbFunction(saveTemplate),
                                        Constants.FMSMenuItemSaveTemplateTag,
                                        7003, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, false,
                                        _rmT.GetString(Constants.FMSMenuItemSaveUserFormTag),
                                        new verbFunction(saveUserForm),
                                        Constants.FMSMenuItemSaveUserFormTag,
                                        7018, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, false,
                                        _rmT.GetString(Constants.FMSMenuItemGoOfflineTag),
                                        new verbFunction(goOffline),
                                        Constants.FMSMenuItemGoOfflineTag,
                                        7063, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Uses the short constructor with no trailing flags, unlike its ribbon-only
            // neighbours.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, true,
                                        _rmT.GetString(Constants.FMS_MainMenu_ValidateForWeb_Tag),
                                        new verbFunction(validateForWeb),
                                        Constants.FMS_MainMenu_ValidateForWeb_Tag,
                                        7071);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, true,
                                        _rmT.GetString(Constants.FMSMenuItemPublishTag),
                                        new verbFunction(publish),
                                        Constants.FMSMenuItemPublishTag,
                                        7077, false, false, true, true);
            lstControllerVerbs.Add(cVerb);
            #endregion -- ToolBar and ribbon tabs --

            #region -- ribbon only verbs --
            // This overload takes no parentMenu argument. It passes three trailing flags instead
            // of four.
            cVerb = new ControllerVerb(true, 346, false,
                                        _rmT.GetString(Constants.FMSMenuItemRefreshTag),
                                        new verbFunction(refreshTB),
                                        Constants.FMSMenuItemRefreshTag,
                                        7001, false, false, false);
            lstControllerVerbs.Add(cVerb);

            // Help and About sit under the Help parent and share the flag pattern true, false,
            // true, false.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.Help, false,
                                        _rmT.GetString(Constants.FMSMenuItemHelpTag),
                                        new verbFunction(help),
                                        Constants.FMSMenuItemHelpTag,
                                        7017,
                                        true, false, true, false);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.Help, false,
                                        _rmT.GetString(Constants.FMSMenuItemAboutTag),
                                        new verbFunction(aboutFM),
                                        Constants.FMSMenuItemAboutTag,
                                        7059,
                                        true, false, true, false);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.Help, false,
                                        _rmT.GetString(Constants.FMSMenuItemDisplayServerInfoTag),
                                        new verbFunction(displayServerInfo),
                                        Constants.FMSMenuItemDisplayServerInfoTag,
                                        Constants.FMS_MainMenu_DisplayServerInfo_id);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.Help, false,
                                        _rmT.GetString(Constants.FMSMenuItemUpdateMetaDataTag),
                                        new verbFunction(updateMetaData),
                                        Constants.FMSMenuItemUpdateMetaDataTag,
                                        Constants.FMS_MainMenu_UpdateMetaData_id);
            lstControllerVerbs.Add(cVerb);
            #endregion -- ribbon only verbs --

            #region -- context menu verbs and their cascade items --
            // A null verbFunction is paired with makeTCVerb: the command is dispatched to the
            // named table action instead of a handler method. Entries with a handler never call
            // makeTCVerb, except the hold group header below. The action name string must match
            // what the table side expects, and case matters, e.g. "tableProperties".
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCopyTableTag),
                                        null,
                                        Constants.FMSMenuItemRMBCopyTableTag,
                                        7056);
            cVerb.makeTCVerb("CopyTable");
            lstControllerVerbs.Add(cVerb);

            // Has a handler instead of a table action, so makeTCVerb is not called.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBExportToCDATag),
                                        new verbFunction(ExportToCDA),
                                        Constants.FMSMenuItemRMBExportToCDATag,
                                        7057);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBConvertToCDATag),
                                        new verbFunction(ConvertToCDA),
                                        Constants.FMSMenuItemRMBConvertToCDATag,
                                        101,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCreateChartTag),
                                        null,
                                        Constants.FMSMenuItemRMBCreateChartTag,
                                        7092);
            cVerb.makeTCVerb("CreateChart");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemCreateIMapTag),
                                        new verbFunction(CreateIMap),
                                        Constants.FMSMenuItemCreateIMapTag,
                                        7098,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBAdjustValuesTag),
                                        null, Constants.FMSMenuItemRMBAdjustValuesTag,
                                        7072);
            cVerb.makeTCVerb("AdjustValues");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSpreadTag),
                                        null, Constants.FMSMenuItemRMBSpreadTag,
                                        7074);
            cVerb.makeTCVerb("Spread");
            lstControllerVerbs.Add(cVerb);

            // RepeatSpread is a separate table action from Spread, with its own id 7073.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBRepeatSpreadTag),
                                        null, Constants.FMSMenuItemRMBRepeatSpreadTag,
                                        7073, false, false, true, true);
            cVerb.makeTCVerb("RepeatSpread");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnassignTag),
                                        null,
                                        Constants.FMSMenuItemRMBUnassignTag,
                                        7046);
            cVerb.makeTCVerb("Unassign");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBAllocateTag),
                                        null,
                                        Constants.FMSMenuItemRMBAllocateTag,
                                        7047);
            cVerb.makeTCVerb("Allocate");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBAllocationWeightingTag),
                                        null, Constants.FMSMenuItemRMBAllocationWeightingTag,
                                        7089);
            cVerb.makeTCVerb("AllocationWeighting");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCellReallocTag),
                                        null, Constants.FMSMenuItemRMBCellReallocTag,
                                        7090);
            cVerb.makeTCVerb("Reallocate");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBTableReallocTag),
                                        null, Constants.FMSMenuItemRMBTableReallocTag,
                                        7118);
            cVerb.makeTCVerb("ReallocateTable");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSaveModificationsTag),
                                        null, Constants.FMSMenuItemRMBSaveModificationsTag,
                                        7048);
            cVerb.makeTCVerb("SaveModifications");
            lstControllerVerbs.Add(cVerb);

            // Sub Menu EDIT CLEAR
            ArrayList children = new ArrayList();
            // Cascade header for the clear submenu. Its children are plain Verb objects, not
            // ControllerVerb, so they are never entered in the list or the id dictionary by
            // themselves. A lookup by id 7050 or 7051 through _dictAppControllerVerbs will not
            // find them.
            VerbCascade cascadeChild = new VerbCascade(_rmT.GetString(Constants.FMS_MainMenu_Edit_Clear_Tag),
                                                      null,
                                                      Constants.FMS_MainMenu_Edit_Clear_Tag,
                                                      7049, true);

            verb = new Verb(_rmT.GetString(Constants.FMSMenuItemRMBRemoveModificationsTag),
                                                      null,
                                                      Constants.FMSMenuItemRMBRemoveModificationsTag,
                                                      7050, true);
            verb.makeTCVerb("RemoveModifications");
            children.Add(verb);

            verb = new Verb(_rmT.GetString(Constants.FMSMenuItemRMBRemoveAllModificationsTag),
                                                      null,
                                                      Constants.FMSMenuItemRMBRemoveAllModificationsTag,
                                                      7051, true);
            verb.makeTCVerb("RemoveAllModifications");
            children.Add(verb);

            // childVerbs must be assigned before the cascade is wrapped and added. The cast array
            // holds exactly the two children added above, in that order.
            cascadeChild.childVerbs = (Verb[])children.ToArray(typeof(Verb));

            // The wrapping constructor takes no parent argument, so ParentMenu is set on the inner
            // verb afterwards to place the cascade in the cell context menu.
            cVerb = new ControllerVerb(cascadeChild);
            cVerb.verb.ParentMenu = Verb.parentMenu.cellRMB;
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, true,
                                        _rmT.GetString(Constants.FMSMenuItemRMBTablePropertiesTag),
                                        null,
                                        Constants.FMSMenuItemRMBTablePropertiesTag,
                                        7052);
            cVerb.makeTCVerb("tableProperties");
            lstControllerVerbs.Add(cVerb);

            // viewRMB entries form the drill and expand group. Only DrillDown carries the true
            // fourth flag, as the first of the group.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, true,
                                        _rmT.GetString(Constants.FMSMenuItemDrillDowntag),
                                        null, Constants.FMSMenuItemDrillDowntag,
                                        7020, false, false, true, true);
            cVerb.makeTCVerb("DrillDown");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemDrillUptag),
                                        null, Constants.FMSMenuItemDrillUptag,
                                        7021, false, false, true, true);
            cVerb.makeTCVerb("DrillUp");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemExpandtag),
                                        null, Constants.FMSMenuItemExpandtag,
                                        7022, false, false, true, true);
            cVerb.makeTCVerb("Expand");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemExpandAlltag),
                                        null,
                                        Constants.FMSMenuItemExpandAlltag,
                                        7027, false, false, true, true);
            cVerb.makeTCVerb("ExpandAll");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemCollapsetag),
                                        null, Constants.FMSMenuItemCollapsetag,
                                        7023, false, false, true, true);
            cVerb.makeTCVerb("Collapse");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCellInformationTag),
                                        null,
                                        Constants.FMSMenuItemRMBCellInformationTag,
                                        7053);
            cVerb.makeTCVerb("ShowCellInformation");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBShowDetailsTag),
                                        null,
                                        Constants.FMSMenuItemRMBShowDetailsTag,
                                        7060);
            cVerb.makeTCVerb("ShowDetails");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemCommentsTag),
                                        new verbFunction(Comments),
                                        Constants.FMSMenuItemCommentsTag,
                                        7084);
            lstControllerVerbs.Add(cVerb);

            // Uses the parentless overload like the other group headers (7113 protection, 7112
            // hold, 7079 supplemental group, 7114 details). The entries that follow with
            // Verb.parentMenu.analytics, protection, hold and supplementalGroup are listed after
            // their header.
            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuItemAnalytics),
                                        null, Constants.FMSMenuItemAnalytics,
                                        7115,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.analytics, false,
                                        _rmT.GetString(Constants.FMSMenuItemForecastTag),
                                        new verbFunction(Forecast),
                                        Constants.FMSMenuItemForecastTag,
                                        7093, true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.analytics, false,
                                        _rmT.GetString(Constants.FMSMenuItemOpRiskTag),
                                        new verbFunction(OpRisk),
                                        Constants.FMSMenuItemOpRiskTag,
                                        7095,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemHideMembertag),
                                        null,
                                        Constants.FMSMenuItemHideMembertag,
                                        7026);
            cVerb.makeTCVerb("HideMember");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBShowCalculatedMembersTag),
                                        null,
                                        Constants.FMSMenuItemRMBShowCalculatedMembersTag,
                                        7061);
            cVerb.makeTCVerb("ShowCalculatedMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBShowMembersTag),
                                        null, Constants.FMSMenuItemRMBShowMembersTag,
                                        7029);
            cVerb.makeTCVerb("ShowMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBFormatMembersTag),
                                        null, Constants.FMSMenuItemRMBFormatMembersTag,
                                        7082);
            cVerb.makeTCVerb("FormatMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBFilterMembersTag),
                                        null, Constants.FMSMenuItemRMBFilterMembersTag,
                                        7030);
            cVerb.makeTCVerb("FilterMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnfilterMembersTag),
                                        null, Constants.FMSMenuItemRMBUnfilterMembersTag,
                                        7031);
            cVerb.makeTCVerb("UnfilterMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, true,
                                        _rmT.GetString(Constants.FMSMenuItemRMBPivotTag),
                                        null,
                                        Constants.FMSMenuItemRMBPivotTag,
                                        7032, false, false, true, true);
            cVerb.makeTCVerb("Pivot");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuProtectable),
                                        null, Constants.FMSMenuProtectable,
                                        7113,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.protection, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBProtectCellTag),
                                        null, Constants.FMSMenuItemRMBProtectCellTag,
                                        7087, false, false, true, true);
            cVerb.makeTCVerb("ProtectCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.protection, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnprotectCellTag),
                                        null, Constants.FMSMenuItemRMBUnprotectCellTag,
                                        7088, false, false, true, true);
            cVerb.makeTCVerb("UnprotectCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.protection, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnprotectAllCellsTag),
                                        new verbFunction(UnprotectAllCells),
                                        Constants.FMSMenuItemRMBUnprotectAllCellsTag,
                                        7085, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Edit protection map, visibility rules and check validation go under dataFilters, not
            // protection, even though they sit after the protection entries.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBEditProtectionMapTag),
                                        new verbFunction(EditProtectionMapVerb),
                                        Constants.FMSMenuItemRMBEditProtectionMapTag,
                                        7086, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBVisibilityRulesTag),
                                        new verbFunction(VisibilityRules),
                                        Constants.FMSMenuItemRMBVisibilityRulesTag,
                                        7091, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCheckValidationTag),
                                        new verbFunction(CheckValidation),
                                        Constants.FMSMenuItemRMBCheckValidationTag,
                                        7104, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // This group header also calls makeTCVerb("HoldCell"), the same action as the Hold
            // Cell entry below. Choosing the header itself can therefore run the hold action.
            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuHoldable),
                                        null, Constants.FMSMenuHoldable,
                                        7112,
                                        true, false, true, true);
            cVerb.makeTCVerb("HoldCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.hold, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBHoldCellTag),
                                        null, Constants.FMSMenuItemRMBHoldCellTag,
                                        7109);
            cVerb.makeTCVerb("HoldCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.hold, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnholdCellTag),
                                        null, Constants.FMSMenuItemRMBUnholdCellTag,
                                        7110);
            cVerb.makeTCVerb("UnholdCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.hold, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnholdAllCellsTag),
                                        new verbFunction(UnholdAllCells),
                                        Constants.FMSMenuItemRMBUnholdAllCellsTag,
                                        7111,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // The label is a format string filled with a generic group name from resources. The
            // resource text must contain a {0} placeholder, otherwise string.Format ignores the
            // argument, or throws if it holds another index.
            cVerb = new ControllerVerb(false, 0, false,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBSupplementalGrouptag), _rmT.GetString(Constants.FMSMenuItemGenericGroupName)),
                                        null, Constants.FMSMenuItemRMBSupplementalGrouptag,
                                        7079,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBDetailstag),
                                        null, Constants.FMSMenuItemRMBDetailstag,
                                        7114,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);


            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, true,
                                        _rmT.GetString(Constants.FMSMenuItemSaveSupplementalTableTag),
                                        new verbFunction(SaveSupplemental),
                                        Constants.FMSMenuItemSaveSupplementalTableTag,
                                        7069,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // The edit, new and delete labels are filled with the same generic supplemental text
            // through {0}.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, true,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBSuppEdittag), _rmT.GetString(Constants.FMSMenuItemGenericSuppText)),
                                        null, Constants.FMSMenuItemRMBSuppEdittag,
                                        7080, false, false, true, true);
            cVerb.makeTCVerb("EditSupplementalMember");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBNewtag), _rmT.GetString(Constants.FMSMenuItemGenericSuppText)),
                                        null, Constants.FMSMenuItemRMBNewtag,
                                        7070, false, false, true, true);
            cVerb.makeTCVerb("InsertSupplementalMember");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBDeletetag), _rmT.GetString(Constants.FMSMenuItemGenericSuppText)),
                                        null, Constants.FMSMenuItemRMBDeletetag,
                                        7078, false, false, true, true);
            cVerb.makeTCVerb("DeleteSupplementalMember");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSuppCopytag),
                                        null,
                                        Constants.FMSMenuItemRMBSuppCopytag,
                                        7116, false, false, true, true);
            cVerb.makeTCVerb("CopyDetailValues");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSuppPastetag),
                                        null,
                                        Constants.FMSMenuItemRMBSuppPastetag,
                                        7117, false, false, true, true);
            cVerb.makeTCVerb("PasteDetailValues");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemFilterTag),
                                        null,
                                        Constants.FMSMenuItemFilterTag,
                                       7103, false, false, true, true);
            cVerb.makeTCVerb("Filter");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRemoveFiltersTag),
                                        null,
                                        Constants.FMSMenuItemRemoveFiltersTag,
                                       7119, false, false, true, true);
            cVerb.makeTCVerb("RemoveFilters");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemMenuRankTag),
                                        null,
                                        Constants.FMSMenuItemMenuRankTag,
                                       7105, false, false, true, true);
            cVerb.makeTCVerb("Rank");
            lstControllerVerbs.Add(cVerb);

            // Rank, Create rank and Edit rank all map to the "Rank" table action under different
            // ids (7105, 7106, 7107). The table side cannot tell them apart by action name alone.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRankCreateTag),
                                        null,
                                        Constants.FMSMenuItemRankCreateTag,
                                       7106, false, false, true, true);
            cVerb.makeTCVerb("Rank");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRankEditTag),
                                        null,
                                        Constants.FMSMenuItemRankEditTag,
                                       7107, false, false, true, true);
            cVerb.makeTCVerb("Rank");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRemoveRankTag),
                                        null,
                                        Constants.FMSMenuItemRemoveRankTag,
                                       7108, false, false, true, true);
            cVerb.makeTCVerb("RemoveRank");
            lstControllerVerbs.Add(cVerb);
            #endregion -- context menu verbs and their cascade items --

            // ToDictionary throws ArgumentException if two entries share an id. The cache is
            // assigned only after all entries are built, so an exception anywhere above leaves it
            // unset and the next call rebuilds from scratch.
            _dictAppControllerVerbs = lstControllerVerbs.ToDictionary(kvp => kvp.verb.id, kvp => kvp); // rebuild dictionary for finding by id
            // Returns the freshly built list in insertion order, not the dictionary values used on
            // cached calls.
            return lstControllerVerbs.ToArray();
        }

        #endregion -- getVerbs --

        #region -- verb handlers --

        private void Comments(int row_Excel, int column_Excel, object userInfo)
        {
            _commentController.updateAndShowComments(row_Excel, column_Excel, true);
        }

        private void Forecast(int row_Excel, int column_Excel, object userInfo)
        {
            TableController tc = returnController(new ExcelCoordinate(row_Excel, column_Excel)) as TableController;
            if (tc == null)
                return;
            ViewCoordinate vcoord = new ExcelCoordinate(row_Excel, column_Excel).toViewCoordinate(tc);
            tc.RunForecast(vcoord.row, vcoord.column, userInfo, this);
        }

        private void OpRisk(int row_Excel, int column_Excel, object userInfo)
        {
            TableController tc = returnController(new ExcelCoordinate(row_Excel, column_Excel)) as TableController;
            if (tc == null)
                return;
            ViewCoordinate vcoord = new ExcelCoordinate(row_Excel, column_Excel).toViewCoordinate(tc);
            tc.RunOpRisk(vcoord.row, vcoord.column, userInfo, this);
        }

        private void EditProtectionMapVerb(int row_Excel, int column_Excel, object userInfo)
        {
            EditProtectionMap(row_Excel, column_Excel, userInfo, false);
        }

        private void VisibilityRules(int row_Excel, int column_Excel, object userInfo)
        {
            EditProtectionMap(row_Excel, column_Excel, userInfo, true);
        }

        /// <summary>
        /// Shows the check-validation tab of the workbook's task pane.
        /// </summary>
        private void CheckValidation(int row_Excel, int column_Excel, object userInfo)
        {
            ShowCustomTaskPane(new Com.Sas.Ses.OfficeIntegration.Dialogs.CheckValidation(), CustomTaskPaneType.DataValidation);
        }

        #endregion -- verb handlers --

        #endregion -- Properties, Variables, etc. --
    }

    #endregion -- Class: ApplicationController --
}
