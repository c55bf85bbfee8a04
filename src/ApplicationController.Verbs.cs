/*
 * Builds the complete set of ribbon, toolbar, Help and right-click menu entries for the
 * application controller, and holds the handler methods that several of those entries call.
 * getVerbs creates each ControllerVerb with a label from _rmT, a tag and an id. Each entry then
 * either gets a verbFunction delegate pointing at a method in this class, or gets a name through
 * makeTCVerb. The first successful call stores every entry in _dictAppControllerVerbs keyed by
 * verb id, and later calls return that cached set instead of rebuilding it. The handlers take the
 * invoking cell's Excel row and column plus userInfo, and the per-cell ones find the
 * TableController under that cell and convert to its view coordinates before delegating to it.
 */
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
        /// Returns every controller verb the add-in exposes, building them once and caching them in
        /// _dictAppControllerVerbs. The list is filled in a fixed order: the ribbon and toolbar
        /// entries, the Help entries, then the right-click entries and their groups. The method is
        /// private, so the cache is filled only through calls made from this class. Any edit here
        /// changes what the rebuilt dictionary contains, and each verb id must stay distinct, as
        /// explained at the dictionary step near the end.
        /// </summary>
        private ControllerVerb[] getVerbs()
        {
            // Get tool bar data verbs and link them to the appropriate functions
            if (_dictAppControllerVerbs.isNullOrEmpty() == false)
            {
                // Cache hit: the existing dictionary is reused, so no labels are reloaded and no
                // new ControllerVerb objects are created. Verbs added later to the code below only
                // appear after the cache has been cleared or replaced elsewhere. Callers that need
                // one particular verb can look it up by id rather than by its position in this
                // array.
                return _dictAppControllerVerbs.Values.ToArray();
            }
            // Ordered accumulator for this build; it becomes both the returned array and the
            // source of the rebuilt dictionary.
            List<ControllerVerb> lstControllerVerbs = new List<ControllerVerb>();

            // cVerb is reassigned for every top-level entry. verb is used only for the plain Verb
            // children of the cascade built further down.
            ControllerVerb cVerb;
            Verb verb;
            #region -- ToolBar and ribbon tabs --
            // Each entry takes its visible label from _rmT.GetString using the same tag constant
            // that is passed again as the tag argument, so label and tag stay paired. The delegate
            // wraps a method of this controller that takes the verbFunction argument list. This
            // first group is placed under Verb.parentMenu.etlTab.
            cVerb = new ControllerVerb(true, 162, Verb.parentMenu.etlTab, true,
                                        _rmT.GetString(Constants.FMSMenuItemInsertDataEntryTableTag),
                                        new verbFunction(createDataEntryTable),
                                        Constants.FMSMenuItemInsertDataEntryTableTag,
                                        Constants.FMS_MainMenu_InsertDataEntryTable_id);
            lstControllerVerbs.Add(cVerb);

            // Same parent menu as the entry above, but with a different value in the fourth
            // argument and a different method as the delegate target.
            cVerb = new ControllerVerb(true, 8, Verb.parentMenu.etlTab, false,
                                        _rmT.GetString(Constants.FMSMenuItemCreateTableTag),
                                        new verbFunction(createTable),
                                        Constants.FMSMenuItemCreateTableTag,
                                        Constants.FMS_MainMenu_CreateTable_id);
            lstControllerVerbs.Add(cVerb);


            // This entry uses the longer constructor overload with four trailing booleans, as
            // several later entries do. Its numeric second argument matches the one on the
            // CreateCDATable entry that follows.
            cVerb = new ControllerVerb(true, 9, Verb.parentMenu.etlTab, false,
                                        _rmT.GetString(Constants.FMSMenuItemInsertSupplementalTableTag),
                                        new verbFunction(insertHCMSupplementalTable),
                                        Constants.FMSMenuItemInsertSupplementalTableTag,
                                        Constants.FMS_MainMenu_InsertSupplementalTable_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(true, 9, Verb.parentMenu.etlTab, false,
                                        _rmT.GetString(Constants.FMSMenuItemCreateCDATableTag),
                                        new verbFunction(createCDATable),
                                        Constants.FMSMenuItemCreateCDATableTag,
                                        Constants.FMS_MainMenu_CreateCDATable_id);
            lstControllerVerbs.Add(cVerb);

            // The member browser is the only entry in this group whose four trailing booleans are
            // all true.
            cVerb = new ControllerVerb(true, 46, Verb.parentMenu.etlTab, true,
                                        _rmT.GetString(Constants.FMSMenuItemMemberBrowserTag),
                                        new verbFunction(memberBrowser),
                                        Constants.FMSMenuItemMemberBrowserTag,
                                        Constants.FMS_MainMenu_MemberBrowser_id, true, true, true, true);
            lstControllerVerbs.Add(cVerb);

            // From here on, the top-level entries pass false and 0 as the first two arguments and
            // use Verb.parentMenu.ribbonOnly as their parent.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, true,
                                        _rmT.GetString(Constants.FMSMenuItemSaveTemplateTag),
                                        new verbFunction(saveTemplate),
                                        Constants.FMSMenuItemSaveTemplateTag,
                                        Constants.FMS_MainMenu_SaveTemplate_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, false,
                                        _rmT.GetString(Constants.FMSMenuItemSaveUserFormTag),
                                        new verbFunction(saveUserForm),
                                        Constants.FMSMenuItemSaveUserFormTag,
                                        Constants.FMS_MainMenu_SaveUserForm_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, false,
                                        _rmT.GetString(Constants.FMSMenuItemGoOfflineTag),
                                        new verbFunction(goOffline),
                                        Constants.FMSMenuItemGoOfflineTag,
                                        Constants.FMS_MainMenu_GoOffline_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Validate-for-web uses the short overload, unlike the save, go-offline and publish
            // entries around it, so it does not pass the trailing booleans.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, true,
                                        _rmT.GetString(Constants.FMS_MainMenu_ValidateForWeb_Tag),
                                        new verbFunction(validateForWeb),
                                        Constants.FMS_MainMenu_ValidateForWeb_Tag,
                                        Constants.FMS_MainMenu_ValidateForWeb_id);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.ribbonOnly, true,
                                        _rmT.GetString(Constants.FMSMenuItemPublishTag),
                                        new verbFunction(publish),
                                        Constants.FMSMenuItemPublishTag,
                                        Constants.FMS_MainMenu_Publish_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);
            #endregion -- ToolBar and ribbon tabs --

            #region -- ribbon only verbs --
            // Refresh uses an overload with no Verb.parentMenu argument. Its call passes three
            // trailing booleans rather than four.
            cVerb = new ControllerVerb(true, 346, false,
                                        _rmT.GetString(Constants.FMSMenuItemRefreshTag),
                                        new verbFunction(refreshTB),
                                        Constants.FMSMenuItemRefreshTag,
                                        Constants.FMS_MainMenu_Refresh_id, false, false, false);
            lstControllerVerbs.Add(cVerb);

            // The Help parent holds the help, about, display-server-info and update-metadata
            // entries. The first two share the same trailing-boolean pattern, and the last two use
            // the short overload.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.Help, false,
                                        _rmT.GetString(Constants.FMSMenuItemHelpTag),
                                        new verbFunction(help),
                                        Constants.FMSMenuItemHelpTag,
                                        Constants.FMS_MainMenu_Help_id,
                                        true, false, true, false);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.Help, false,
                                        _rmT.GetString(Constants.FMSMenuItemAboutTag),
                                        new verbFunction(aboutFM),
                                        Constants.FMSMenuItemAboutTag,
                                        Constants.FMS_MainMenu_About_id,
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
            // Right-click cell entries begin here. This one is built with a null delegate, so it
            // has no handler in this class.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCopyTableTag),
                                        null,
                                        Constants.FMSMenuItemRMBCopyTableTag,
                                        Constants.FMS_MainMenu_CopyTable_id);
            // Instead of a delegate, the verb is given the name "CopyTable" through makeTCVerb.
            // Most of the context entries below follow this null-delegate-plus-name pattern. Every
            // entry that calls makeTCVerb was built with a null delegate, while entries that have
            // a delegate never call it.
            cVerb.makeTCVerb("CopyTable");
            lstControllerVerbs.Add(cVerb);

            // Export-to-CDA and convert-to-CDA are cell context entries that do have handlers in
            // this controller: ExportToCDA and ConvertToCDA.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBExportToCDATag),
                                        new verbFunction(ExportToCDA),
                                        Constants.FMSMenuItemRMBExportToCDATag,
                                        Constants.FMS_MainMenu_ExportToCDA_id);
            lstControllerVerbs.Add(cVerb);

            // This entry takes its id from a BookController constant instead of an FMS_MainMenu
            // one. The value still has to be distinct from every other verb id in the list.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBConvertToCDATag),
                                        new verbFunction(ConvertToCDA),
                                        Constants.FMSMenuItemRMBConvertToCDATag,
                                        Constants.BookController_Verb_ConvertToCDA_id,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Create-chart is named through makeTCVerb, while the create-iMap entry that follows
            // is routed to CreateIMap in this class.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCreateChartTag),
                                        null,
                                        Constants.FMSMenuItemRMBCreateChartTag,
                                        Constants.FMS_MainMenu_CreateChart_id);
            cVerb.makeTCVerb("CreateChart");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemCreateIMapTag),
                                        new verbFunction(CreateIMap),
                                        Constants.FMSMenuItemCreateIMapTag,
                                        Constants.FMS_MainMenu_CreateIMap_id,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Adjust, spread, repeat-spread, unassign, allocate, weighting and the two reallocate
            // entries are all name-only cell verbs. Among them, only repeat-spread passes the
            // trailing booleans.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBAdjustValuesTag),
                                        null, Constants.FMSMenuItemRMBAdjustValuesTag,
                                        Constants.FMS_MainMenu_AdjustValues_id);
            cVerb.makeTCVerb("AdjustValues");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSpreadTag),
                                        null, Constants.FMSMenuItemRMBSpreadTag,
                                        Constants.FMS_MainMenu_Spread_id);
            cVerb.makeTCVerb("Spread");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBRepeatSpreadTag),
                                        null, Constants.FMSMenuItemRMBRepeatSpreadTag,
                                        Constants.FMS_MainMenu_RepeatSpread_id, false, false, true, true);
            cVerb.makeTCVerb("RepeatSpread");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnassignTag),
                                        null,
                                        Constants.FMSMenuItemRMBUnassignTag,
                                        Constants.FMS_MainMenu_Unassign_id);
            cVerb.makeTCVerb("Unassign");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBAllocateTag),
                                        null,
                                        Constants.FMSMenuItemRMBAllocateTag,
                                        Constants.FMS_MainMenu_Allocate_id);
            cVerb.makeTCVerb("Allocate");
            lstControllerVerbs.Add(cVerb);

            // The allocation-weighting entry, together with the cell and table reallocate entries
            // below, follows the same null-delegate-plus-name pattern.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBAllocationWeightingTag),
                                        null, Constants.FMSMenuItemRMBAllocationWeightingTag,
                                        Constants.FMS_MainMenu_AllocationWeighting_id);
            cVerb.makeTCVerb("AllocationWeighting");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCellReallocTag),
                                        null, Constants.FMSMenuItemRMBCellReallocTag,
                                        Constants.FMS_MainMenu_Realloc_id);
            cVerb.makeTCVerb("Reallocate");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBTableReallocTag),
                                        null, Constants.FMSMenuItemRMBTableReallocTag,
                                        Constants.FMS_MainMenu_ReallocTable_id);
            cVerb.makeTCVerb("ReallocateTable");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSaveModificationsTag),
                                        null, Constants.FMSMenuItemRMBSaveModificationsTag,
                                        Constants.FMS_MainMenu_SaveModifications_id);
            cVerb.makeTCVerb("SaveModifications");
            lstControllerVerbs.Add(cVerb);

            // Sub Menu EDIT CLEAR
            ArrayList children = new ArrayList();
            // Header for the clear cascade. It has no delegate of its own, and its children are
            // filled in below before it is wrapped.
            VerbCascade cascadeChild = new VerbCascade(_rmT.GetString(Constants.FMS_MainMenu_Edit_Clear_Tag),
                                                      null,
                                                      Constants.FMS_MainMenu_Edit_Clear_Tag,
                                                      Constants.FMS_MainMenu_Edit_Clear_id, true);

            // The children are plain Verb objects rather than ControllerVerbs, and both are
            // name-only verbs. They are never added to lstControllerVerbs themselves, so their ids
            // do not become keys in _dictAppControllerVerbs. They can only be reached through the
            // cascade's childVerbs.
            verb = new Verb(_rmT.GetString(Constants.FMSMenuItemRMBRemoveModificationsTag),
                                                      null,
                                                      Constants.FMSMenuItemRMBRemoveModificationsTag,
                                                      Constants.FMS_MainMenu_RemoveModifications_id, true);
            verb.makeTCVerb("RemoveModifications");
            children.Add(verb);

            verb = new Verb(_rmT.GetString(Constants.FMSMenuItemRMBRemoveAllModificationsTag),
                                                      null,
                                                      Constants.FMSMenuItemRMBRemoveAllModificationsTag,
                                                      Constants.FMS_MainMenu_RemoveAllModifications_id, true);
            verb.makeTCVerb("RemoveAllModifications");
            children.Add(verb);

            // ArrayList.ToArray(typeof(Verb)) returns a System.Array whose runtime type is Verb[],
            // which is why the cast works. Putting anything other than a Verb into children would
            // make ToArray throw before this assignment. The array is built after both children
            // exist, so the cascade sees exactly the two verbs in the order they were added.
            cascadeChild.childVerbs = (Verb[])children.ToArray(typeof(Verb));

            // The cascade is wrapped so it can sit in the same list as the other entries. Its id
            // is the one used as the dictionary key.
            cVerb = new ControllerVerb(cascadeChild);
            // The wrapping constructor is given only the cascade, so the parent menu is assigned
            // afterwards. Without this line the cascade would not be placed under cellRMB like its
            // neighbours.
            cVerb.verb.ParentMenu = Verb.parentMenu.cellRMB;
            lstControllerVerbs.Add(cVerb);

            // Table properties is the last cellRMB entry. Its fourth argument is true, unlike the
            // other cell entries before it.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.cellRMB, true,
                                        _rmT.GetString(Constants.FMSMenuItemRMBTablePropertiesTag),
                                        null,
                                        Constants.FMSMenuItemRMBTablePropertiesTag,
                                        Constants.FMS_MainMenu_TableProperties_id);
            cVerb.makeTCVerb("tableProperties");
            lstControllerVerbs.Add(cVerb);

            // The viewRMB group covers drill down, drill up, expand, expand all and collapse. All
            // five are name-only and use the four trailing booleans.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, true,
                                        _rmT.GetString(Constants.FMSMenuItemDrillDowntag),
                                        null, Constants.FMSMenuItemDrillDowntag,
                                        Constants.FMS_MainMenu_DrillDown_id, false, false, true, true);
            cVerb.makeTCVerb("DrillDown");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemDrillUptag),
                                        null, Constants.FMSMenuItemDrillUptag,
                                        Constants.FMS_MainMenu_DrillUp_id, false, false, true, true);
            cVerb.makeTCVerb("DrillUp");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemExpandtag),
                                        null, Constants.FMSMenuItemExpandtag,
                                        Constants.FMS_MainMenu_Expand_id, false, false, true, true);
            cVerb.makeTCVerb("Expand");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemExpandAlltag),
                                        null,
                                        Constants.FMSMenuItemExpandAlltag,
                                        Constants.FMS_MainMenu_ExpandAll_id, false, false, true, true);
            cVerb.makeTCVerb("ExpandAll");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.viewRMB, false,
                                        _rmT.GetString(Constants.FMSMenuItemCollapsetag),
                                        null, Constants.FMSMenuItemCollapsetag,
                                        Constants.FMS_MainMenu_Collapse_id, false, false, true, true);
            cVerb.makeTCVerb("Collapse");
            lstControllerVerbs.Add(cVerb);

            // The tools group starts here with cell information and show details, both name-only,
            // followed by comments, which has a handler.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCellInformationTag),
                                        null,
                                        Constants.FMSMenuItemRMBCellInformationTag,
                                        Constants.FMS_MainMenu_CellInformation_id);
            cVerb.makeTCVerb("ShowCellInformation");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBShowDetailsTag),
                                        null,
                                        Constants.FMSMenuItemRMBShowDetailsTag,
                                        Constants.FMS_MainMenu_ShowDetails_id);
            cVerb.makeTCVerb("ShowDetails");
            lstControllerVerbs.Add(cVerb);

            // Routed to Comments below, which opens the comment view for the clicked cell.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemCommentsTag),
                                        new verbFunction(Comments),
                                        Constants.FMSMenuItemCommentsTag,
                                        Constants.FMS_MainMenu_Comments_id);
            lstControllerVerbs.Add(cVerb);

            // This entry uses the overload without a parent-menu argument and has no delegate or
            // name. It is followed by the entries whose parent menu is Verb.parentMenu.analytics.
            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuItemAnalytics),
                                        null, Constants.FMSMenuItemAnalytics,
                                        Constants.FMS_MainMenu_Analytics_id,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Forecast and OpRisk both resolve the table under the clicked cell before running. If
            // the cell is not in a TableController, they do nothing.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.analytics, false,
                                        _rmT.GetString(Constants.FMSMenuItemForecastTag),
                                        new verbFunction(Forecast),
                                        Constants.FMSMenuItemForecastTag,
                                        Constants.FMS_MainMenu_Forecast_id, true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.analytics, false,
                                        _rmT.GetString(Constants.FMSMenuItemOpRiskTag),
                                        new verbFunction(OpRisk),
                                        Constants.FMSMenuItemOpRiskTag,
                                        Constants.FMS_MainMenu_OpRisk_id,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // The dataFilters group starts here: hide, show calculated, show, format, filter,
            // unfilter and pivot are all name-only verbs.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemHideMembertag),
                                        null,
                                        Constants.FMSMenuItemHideMembertag,
                                        Constants.FMS_MainMenu_HideMember_id);
            cVerb.makeTCVerb("HideMember");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBShowCalculatedMembersTag),
                                        null,
                                        Constants.FMSMenuItemRMBShowCalculatedMembersTag,
                                        Constants.FMS_MainMenu_ShowCalculatedMembers_id);
            cVerb.makeTCVerb("ShowCalculatedMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBShowMembersTag),
                                        null, Constants.FMSMenuItemRMBShowMembersTag,
                                        Constants.FMS_MainMenu_ShowMembers_id);
            cVerb.makeTCVerb("ShowMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBFormatMembersTag),
                                        null, Constants.FMSMenuItemRMBFormatMembersTag,
                                        Constants.FMS_MainMenu_FormatMembers_id);
            cVerb.makeTCVerb("FormatMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBFilterMembersTag),
                                        null, Constants.FMSMenuItemRMBFilterMembersTag,
                                        Constants.FMS_MainMenu_FilterMembers_id);
            cVerb.makeTCVerb("FilterMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnfilterMembersTag),
                                        null, Constants.FMSMenuItemRMBUnfilterMembersTag,
                                        Constants.FMS_MainMenu_UnfilterMembers_id);
            cVerb.makeTCVerb("UnfilterMembers");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, true,
                                        _rmT.GetString(Constants.FMSMenuItemRMBPivotTag),
                                        null,
                                        Constants.FMSMenuItemRMBPivotTag,
                                        Constants.FMS_MainMenu_Pivot_id, false, false, true, true);
            cVerb.makeTCVerb("Pivot");
            lstControllerVerbs.Add(cVerb);

            // Another entry with no parent-menu argument and no delegate. It is followed by the
            // three entries whose parent is Verb.parentMenu.protection.
            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuProtectable),
                                        null, Constants.FMSMenuProtectable,
                                        Constants.FMS_MainMenu_ProtectMenu_id,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Protect and unprotect cell are name-only verbs. Unprotect-all is the one entry in
            // this group with a handler in this class.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.protection, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBProtectCellTag),
                                        null, Constants.FMSMenuItemRMBProtectCellTag,
                                        Constants.FMS_MainMenu_ProtectCell_id, false, false, true, true);
            cVerb.makeTCVerb("ProtectCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.protection, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnprotectCellTag),
                                        null, Constants.FMSMenuItemRMBUnprotectCellTag,
                                        Constants.FMS_MainMenu_UnprotectCell_id, false, false, true, true);
            cVerb.makeTCVerb("UnprotectCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.protection, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnprotectAllCellsTag),
                                        new verbFunction(UnprotectAllCells),
                                        Constants.FMSMenuItemRMBUnprotectAllCellsTag,
                                        Constants.FMS_MainMenu_UnprotectAllCells_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // This entry is placed under dataFilters, as are the visibility-rules and
            // check-validation entries after it. All three have handlers further down.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBEditProtectionMapTag),
                                        new verbFunction(EditProtectionMapVerb),
                                        Constants.FMSMenuItemRMBEditProtectionMapTag,
                                        Constants.FMS_MainMenu_EditProtectionMap_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // VisibilityRules calls the same EditProtectionMap routine as the entry above; only
            // the final boolean argument differs.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBVisibilityRulesTag),
                                        new verbFunction(VisibilityRules),
                                        Constants.FMSMenuItemRMBVisibilityRulesTag,
                                        Constants.FMS_MainMenu_VisibilityRules_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.dataFilters, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBCheckValidationTag),
                                        new verbFunction(CheckValidation),
                                        Constants.FMSMenuItemRMBCheckValidationTag,
                                        Constants.FMS_MainMenu_CheckValidation_id, false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // Like the analytics and protection entries above, this one has no parent-menu
            // argument. It is also named "HoldCell", the same name as the first entry under
            // Verb.parentMenu.hold. Names may repeat because the cache is keyed by id, not by
            // name.
            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuHoldable),
                                        null, Constants.FMSMenuHoldable,
                                        Constants.FMS_MainMenu_HoldMenu_id,
                                        true, false, true, true);
            cVerb.makeTCVerb("HoldCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.hold, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBHoldCellTag),
                                        null, Constants.FMSMenuItemRMBHoldCellTag,
                                        Constants.FMS_MainMenu_HoldCell_id);
            cVerb.makeTCVerb("HoldCell");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.hold, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnholdCellTag),
                                        null, Constants.FMSMenuItemRMBUnholdCellTag,
                                        Constants.FMS_MainMenu_UnholdCell_id);
            cVerb.makeTCVerb("UnholdCell");
            lstControllerVerbs.Add(cVerb);

            // Unhold-all is the only entry under the hold parent that has a delegate; the other
            // two are name-only.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.hold, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBUnholdAllCellsTag),
                                        new verbFunction(UnholdAllCells),
                                        Constants.FMSMenuItemRMBUnholdAllCellsTag,
                                        Constants.FMS_MainMenu_UnholdAllCells_id,
                                        true, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // The label is produced by formatting one resource string with another as its
            // argument. For example, if the group resource held "{0} Data" and the generic name
            // resource held "Supplemental", the label would read "Supplemental Data". A format
            // string that refers to any index beyond {0} would make string.Format throw a
            // FormatException.
            cVerb = new ControllerVerb(false, 0, false,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBSupplementalGrouptag), _rmT.GetString(Constants.FMSMenuItemGenericGroupName)),
                                        null, Constants.FMSMenuItemRMBSupplementalGrouptag,
                                        Constants.FMS_MainMenu_SuppDataProvider_id,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // A further entry without a parent-menu argument, delegate or name, listed just before
            // the entries placed under Verb.parentMenu.supplementalGroup.
            cVerb = new ControllerVerb(false, 0, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBDetailstag),
                                        null, Constants.FMSMenuItemRMBDetailstag,
                                        Constants.FMS_MainMenu_SuppDataProvider_Details_id,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);


            // Save-supplemental is the only entry in the supplementalGroup that calls a method of
            // this class. The edit, new, delete, copy and paste entries below are name-only.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, true,
                                        _rmT.GetString(Constants.FMSMenuItemSaveSupplementalTableTag),
                                        new verbFunction(SaveSupplemental),
                                        Constants.FMSMenuItemSaveSupplementalTableTag,
                                        Constants.FMS_MainMenu_SaveSupplementalTable_id,
                                        false, false, true, true);
            lstControllerVerbs.Add(cVerb);

            // The edit, new and delete labels are each built by formatting their own resource
            // string with the shared generic supplemental text as the argument.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, true,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBSuppEdittag), _rmT.GetString(Constants.FMSMenuItemGenericSuppText)),
                                        null, Constants.FMSMenuItemRMBSuppEdittag,
                                        Constants.FMS_MainMenu_Edit_id, false, false, true, true);
            cVerb.makeTCVerb("EditSupplementalMember");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBNewtag), _rmT.GetString(Constants.FMSMenuItemGenericSuppText)),
                                        null, Constants.FMSMenuItemRMBNewtag,
                                        Constants.FMS_MainMenu_New_id, false, false, true, true);
            cVerb.makeTCVerb("InsertSupplementalMember");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        string.Format(_rmT.GetString(Constants.FMSMenuItemRMBDeletetag), _rmT.GetString(Constants.FMSMenuItemGenericSuppText)),
                                        null, Constants.FMSMenuItemRMBDeletetag,
                                        Constants.FMS_MainMenu_Delete_id, false, false, true, true);
            cVerb.makeTCVerb("DeleteSupplementalMember");
            lstControllerVerbs.Add(cVerb);

            // Copy and paste use plain resource labels, with no formatting step.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSuppCopytag),
                                        null,
                                        Constants.FMSMenuItemRMBSuppCopytag,
                                        Constants.FMS_MainMenu_SuppCopy_id, false, false, true, true);
            cVerb.makeTCVerb("CopyDetailValues");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.supplementalGroup, false,
                                        _rmT.GetString(Constants.FMSMenuItemRMBSuppPastetag),
                                        null,
                                        Constants.FMSMenuItemRMBSuppPastetag,
                                        Constants.FMS_MainMenu_SuppPaste_id, false, false, true, true);
            cVerb.makeTCVerb("PasteDetailValues");
            lstControllerVerbs.Add(cVerb);

            // Filter and remove-filters return to the tools parent. The rank entries after them
            // are also placed there.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemFilterTag),
                                        null,
                                        Constants.FMSMenuItemFilterTag,
                                       Constants.FMS_MainMenu_Filter_id, false, false, true, true);
            cVerb.makeTCVerb("Filter");
            lstControllerVerbs.Add(cVerb);

            // A literal id is passed here instead of a constant. It is still subject to the
            // unique-id rule at the dictionary step below.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRemoveFiltersTag),
                                        null,
                                        Constants.FMSMenuItemRemoveFiltersTag,
                                       7119, false, false, true, true);
            cVerb.makeTCVerb("RemoveFilters");
            lstControllerVerbs.Add(cVerb);

            // Three entries share the name "Rank" (menu, create and edit) but carry different id
            // constants. They stay separate in the dictionary, while makeTCVerb gives them the
            // same name.
            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemMenuRankTag),
                                        null,
                                        Constants.FMSMenuItemMenuRankTag,
                                       Constants.FMS_MainMenu_MenuRank_id, false, false, true, true);
            cVerb.makeTCVerb("Rank");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRankCreateTag),
                                        null,
                                        Constants.FMSMenuItemRankCreateTag,
                                       Constants.FMS_MainMenu_Rank_Create_id, false, false, true, true);
            cVerb.makeTCVerb("Rank");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRankEditTag),
                                        null,
                                        Constants.FMSMenuItemRankEditTag,
                                       Constants.FMS_MainMenu_Rank_Edit_id, false, false, true, true);
            cVerb.makeTCVerb("Rank");
            lstControllerVerbs.Add(cVerb);

            cVerb = new ControllerVerb(false, 0, Verb.parentMenu.tools, false,
                                        _rmT.GetString(Constants.FMSMenuItemRemoveRankTag),
                                        null,
                                        Constants.FMSMenuItemRemoveRankTag,
                                       Constants.FMS_MainMenu_RemoveRank_id, false, false, true, true);
            cVerb.makeTCVerb("RemoveRank");
            lstControllerVerbs.Add(cVerb);
            #endregion -- context menu verbs and their cascade items --

            // ToDictionary replaces the whole cache in one assignment and keys it by each verb's
            // id. If two entries ever shared an id, ToDictionary would throw an ArgumentException
            // and the cache would be left as it was, so every id above must be distinct.
            _dictAppControllerVerbs = lstControllerVerbs.ToDictionary(kvp => kvp.verb.id, kvp => kvp); // rebuild dictionary for finding by id
            // The first call returns the list in build order. Later calls return the dictionary's
            // values through the early return at the top.
            return lstControllerVerbs.ToArray();
        }

        #endregion -- getVerbs --

        #region -- verb handlers --

        /// <summary>
        /// Handler for the comments verb. It matches the verbFunction parameter list used in
        /// getVerbs; userInfo is received but not passed on.
        /// </summary>
        private void Comments(int row_Excel, int column_Excel, object userInfo)
        {
            // The Excel row and column are passed to the comment controller as they are, without
            // being converted to view coordinates. The final true is forwarded unchanged.
            _commentController.updateAndShowComments(row_Excel, column_Excel, true);
        }

        /// <summary>
        /// Runs a forecast for the table under the clicked cell.
        /// </summary>
        private void Forecast(int row_Excel, int column_Excel, object userInfo)
        {
            // returnController looks up whatever controller owns the clicked Excel cell. The
            // as-cast yields null both when nothing is found and when the owner is not a
            // TableController.
            TableController tc = returnController(new ExcelCoordinate(row_Excel, column_Excel)) as TableController;
            // In either null case the handler returns silently, so choosing the verb outside a
            // table shows nothing.
            if (tc == null)
                return;
            // Converts the Excel cell to coordinates relative to this table's view, so the table
            // works with its own row and column rather than worksheet ones. A fresh
            // ExcelCoordinate is built here from the same row and column used for the lookup.
            ViewCoordinate vcoord = new ExcelCoordinate(row_Excel, column_Excel).toViewCoordinate(tc);
            // The controller passes itself as the last argument, so the table can call back into
            // this ApplicationController through the interfaces it implements.
            tc.RunForecast(vcoord.row, vcoord.column, userInfo, this);
        }

        /// <summary>
        /// OpRisk follows the same path as Forecast: look up the table, stop on null, convert
        /// coordinates, then delegate.
        /// </summary>
        private void OpRisk(int row_Excel, int column_Excel, object userInfo)
        {
            TableController tc = returnController(new ExcelCoordinate(row_Excel, column_Excel)) as TableController;
            if (tc == null)
                return;
            ViewCoordinate vcoord = new ExcelCoordinate(row_Excel, column_Excel).toViewCoordinate(tc);
            // Same arguments as the forecast call, including this controller as the callback
            // target, but the table runs the OpRisk routine instead.
            tc.RunOpRisk(vcoord.row, vcoord.column, userInfo, this);
        }

        /// <summary>
        /// The edit-protection-map and visibility-rules verbs share EditProtectionMap and differ
        /// only in the final flag.
        /// </summary>
        private void EditProtectionMapVerb(int row_Excel, int column_Excel, object userInfo)
        {
            // The flag is false here, which is the only difference from the VisibilityRules
            // handler below.
            EditProtectionMap(row_Excel, column_Excel, userInfo, false);
        }

        private void VisibilityRules(int row_Excel, int column_Excel, object userInfo)
        {
            // Passing true selects the visibility-rules behaviour of the shared EditProtectionMap
            // routine.
            EditProtectionMap(row_Excel, column_Excel, userInfo, true);
        }

        /// <summary>
        /// Shows the check-validation tab of the workbook's task pane.
        /// </summary>
        private void CheckValidation(int row_Excel, int column_Excel, object userInfo)
        {
            // The type is fully qualified because, inside this class, the bare name
            // CheckValidation refers to this method. A new dialog instance is created on every
            // call, and the clicked row, column and userInfo are not used.
            ShowCustomTaskPane(new Com.Sas.Ses.OfficeIntegration.Dialogs.CheckValidation(), CustomTaskPaneType.DataValidation);
        }

        #endregion -- verb handlers --

        #endregion -- Properties, Variables, etc. --
    }

    #endregion -- Class: ApplicationController --
}
