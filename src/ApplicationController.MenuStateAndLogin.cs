/*
 * Decides which add-in menu items are enabled or pressed, builds Excel's cell context menu and
 * classic menus from verbs, sends menu clicks to those verbs, and logs a workbook in or back
 * online. setEnabled maps a menu id to one client-state item of a StateProvider. withState and
 * applicationCellMenuVerbs use it to copy application verbs with the ribbon's state, and
 * BuildActionMenu puts those copies and the active cell's view verbs into menus. It keeps the
 * controls it creates in _actionMenuControls so the next build can delete them. Click handlers
 * find a verb by the numeric id in each button's Parameter, and after a verb runs the menu is
 * rebuilt through OnSelectionChange.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using System.Resources;
using System.Text;

using Microsoft.Office.Interop.Excel;

using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

using SAS.FM.Common;
using SASOfficeIntegration = Com.Sas.Ses.OfficeIntegration;
using SASOfficeIntegrationView = Com.Sas.Ses.OfficeIntegration.View;
using SASOfficeIntegrationDialogs = Com.Sas.Ses.OfficeIntegration.Dialogs;
using SASOfficeIntegrationModel = Com.Sas.Ses.OfficeIntegration.Model;
using SASFMCommon = SAS.FM.Common;
using SASFMAddin = SAS.FM.ExcelAddin;
using SASSharedMSOffice = SAS.Shared.MSOffice;

using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;

namespace PririTor
{
  #region ApplicationController
  public partial class ApplicationController : SASOfficeIntegrationView.IApplicationController, SASOfficeIntegrationModel.QueryEventInterface
    , SASFMCommon.SOAPServiceInterface, WritebackTimerInterface
  {
    /// <summary>
    /// Sets the two outputs for one menu id. enabled is whether sp reports the mapped
    /// ClientStateItem as ClientStateEnabled. buttonstate is set only for toggle-like items and is
    /// whether sp reports that item as ClientStateButtonDown. Every listed case except Help/About
    /// and the always-on group dereferences sp, so callers must pass a non-null provider; withState
    /// checks this before it calls.
    /// </summary>
    private void setEnabled(int id, SASOfficeIntegrationModel.StateProvider sp, BookController bc, out bool enabled, out bool buttonstate)
    {
      // Both outputs start true. An id that sets only one of them (Analytics sets only
      // buttonstate) leaves the other true, and an id that reaches the default case returns with
      // both true.
      enabled = true;
      buttonstate = true;
      switch (id)
      {
        // Each case pairs one menu id with one ClientStateItem. Changing the item a case reads
        // changes when that menu item is available wherever setEnabled is used, including the verb
        // copies withState makes for the classic and cell menus.
        case Constants.FMS_MainMenu_Login_id:
          // The second argument to itemReturnState is null in every case except CheckValidation,
          // which passes a bool computed from the server's workflow method.
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowExpand, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Test_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowCollapse, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_SaveTemplate_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColExpand, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          // A read-only book turns this item off even when the state provider reports it enabled.
          // If bc or its book is null, only the state provider decides.
          if (bc != null && bc.book != null && bc.book.readOnly == true)
            enabled = false;
          break;
        case Constants.FMS_MainMenu_SaveUserForm_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColCollapse, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          // Same read-only override as the case above: a read-only book disables the item whatever
          // ColCollapse reports.
          if (bc != null && bc.book != null && bc.book.readOnly == true)
            enabled = false;
          break;
        case Constants.FMS_MainMenu_InsertDataEntryTable_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowSelectorSet, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_CreateTable_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColSelectorSet, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_InsertSupplementalTable_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.Aggregation, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          // Items written like this also report a pressed state, so a caller can draw them as a
          // toggle that is down when itemButtonState returns ClientStateButtonDown.
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.Aggregation) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_SaveSupplementalTable_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowAggregation, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.RowAggregation) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_SuppDataProvider_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.SummedOwners, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.SummedOwners) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_New_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.BreakbackOn, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.BreakbackOn) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_Delete_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.HideRows, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.HideRows) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_Edit_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.HideColumns, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.HideColumns) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_SuppCopy_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShowCommentIndicators, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ShowCommentIndicators) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_SuppPaste_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShowPromptIndicators, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ShowPromptIndicators) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_CreateCDATable_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColSelectorGet, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_GoOffline_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColSelectorClean, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_MemberBrowser_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.SendWorkflowByMenu, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ValidateForWeb_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.Remove, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Publish_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.VarianceSelect, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Refresh_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowSetGet, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_UnfilterMembers_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowSetReview, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_FilterMembers_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowSetClear, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_DrillDown_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColSetGet, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_DrillUp_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColSetClear, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Expand_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColSetReview, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ExpandAll_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.POVSetGet, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Collapse_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.POVSetClear, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_HideMember_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.POVSetReview, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_AdjustValues_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ObjectInsertRemove, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Spread_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ObjectEdit, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_RepeatSpread_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.EditMode, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Spreads_id:
          // Spreads reads the same ObjectEdit item as Spread above, so for any one state provider
          // the two ids are enabled or disabled together.
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ObjectEdit, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Unassign_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShareWorkbook, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Allocate_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.StopShareWorkbook, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_AllocationWeighting_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShareTempWorkbook, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Realloc_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.StopShareTempWorkbook, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ReallocTable_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.SendEmailNotificationToAllShared, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ShowMembers_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RowSetBreakback, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_FormatMembers_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RejectionStatusClear, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ShowMemberFormula_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ExtractLinkedObjects, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_CopyTable_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.NewComment, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ExportToCDA_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.HideComment, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_SaveModifications_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.WriteBackAssignments, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Edit_Clear_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.WriteBackOn, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_TableProperties_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.WriteBackNow, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_CellInformation_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.WriteBackSubmit, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Comments_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ExportWithWriteback, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ExportWithWriteback) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_ShowDetails_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ReportFormat, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        // A BookController verb id sits in this switch next to the main-menu ids, so its enabled
        // state is looked up in the same way.
        case Constants.BookController_Verb_ConvertToCDA_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShellSelected, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_Pivot_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ColSetBreakback, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ShowCalculatedMembers_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ReportFormatClear, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ExportTableAsHTML_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.RefreshLinkedObjects, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_ProtectMenu_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShowMemberCodesToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ShowMemberCodesToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_ProtectCell_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.AutoFitColumnsToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.AutoFitColumnsToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_UnprotectCell_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.AutoFitRowsToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.AutoFitRowsToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_UnprotectAllCells_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ExportWithFormatting, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ExportWithFormatting) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_EditProtectionMap_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ExportWithComments, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ExportWithComments) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_VisibilityRules_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShowSharedStatusToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ShowSharedStatusToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        // Help and About never query the state provider, so they are enabled even with a provider
        // that disables everything else.
        case Constants.FMS_MainMenu_Help_id:
        case Constants.FMS_MainMenu_About_id:
          enabled = true;
          break;
        case Constants.FMS_MainMenu_UpdateMetaData_id:
        case Constants.FMS_MainMenu_Logout_id:
        case Constants.FMS_MainMenu_PublishFMSReport_id:
        case Constants.FMS_MainMenu_SubmitForm_id:
        case Constants.FMS_MainMenu_BuildMeasure_id:
        case Constants.FMS_MainMenu_CreatePrintableReport_id:
        case Constants.FMS_MainMenu_ExportToXBRL_id:
        case Constants.FMS_MainMenu_DisplayServerInfo_id:
        case Constants.FMS_MainMenu_Finance_id:
        case Constants.FMS_MainMenu_DrillDetail_id:
        case Constants.FMS_MainMenu_ReverseNavigationDirection_id:
        case Constants.FMS_MainMenu_Actions_id:
        case Constants.FMS_MainMenu_TableStyles_id:
        // These numeric ids are matched exactly like the named constants around them and fall into
        // the same always-enabled group.
        case 7034 /*MenuIdImportMatrix*/:
        case 7035 /*MenuIdExportMatrix*/:
        case 7036 /*MenuIdImportDimensions*/:
        case 7037 /*MenuIdExportDimensions*/:
        case Constants.FMS_MainMenu_Spreads_Even_id:
        case Constants.FMS_MainMenu_Spreads_Uneven_id:
        case Constants.FMS_MainMenu_Spreads_Uneven_544_id:
        case Constants.FMS_MainMenu_Spreads_Uneven_454_id:
        case Constants.FMS_MainMenu_Spreads_Uneven_445_id:
        case Constants.FMS_MainMenu_Spreads_Weighted_id:
        case Constants.FMS_MainMenu_Spreads_Pattern_id:
        case Constants.FMS_MainMenu_RemoveModifications_id:
        case Constants.FMS_MainMenu_RemoveAllModifications_id:
        case 7058 /*MenuIdCommentGet*/:
        case 7062 /*MenuIdCommentClean*/:
        case 7064 /*MenuIdExportCommentsToCells*/:
        case 7065 /*MenuIdExportCommentsDataToTextFile*/:
        case 7066 /*MenuIdImportCommentsToCells*/:
        case 7067 /*MenuIdImportCommentsFromTextFile*/:
        case 7075 /*MenuIdExportProductivityWorkbook*/:
        case 7076 /*MenuIdImportProductivityWorkbook*/:
        case 7081 /*MenuIdRejectionStatusSet*/:
        case 7083 /*MenuIdCreateNotesForBogeys*/:
        case 7096 /*MenuIdImportVariable*/:
        case 7097 /*MenuIdExportVariable*/:
        case Constants.FMS_MainMenu_SuppDataProvider_Details_id:
          // never disabled
          enabled = true;
          break;
        // CheckValidation is the only case that passes extra context to the state query: whether
        // the server's workflow method is none.
        case Constants.FMS_MainMenu_CheckValidation_id:
          {
            // Stays false when the book, its server provider or its target provider is missing, so
            // in that case the query receives false.
            bool noSharedInServerSide = false;
            if (bc != null && bc.book != null && bc.book.serverProvider != null)
            {
              SASOfficeIntegrationModel.TargetProviderInterface tpi = bc.book.serverProvider.getTPI();
              if (tpi != null)
              {
                // True only when getWorkflowMethod(null) returns WORKFLOW_METHOD_NONE.
                noSharedInServerSide = (tpi.getWorkflowMethod(null) == SASOfficeIntegrationModel.Constants.WorkflowMethod.WORKFLOW_METHOD_NONE);
              }
            }
            // The bool computed above replaces the null that every other case passes as the second
            // argument.
            enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.VariableSetInsertRemove, noSharedInServerSide) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
            buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.VariableSetInsertRemove) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          }
          break;
        case Constants.FMS_MainMenu_HoldMenu_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.SharedMemberNavigationToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.SharedMemberNavigationToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_HoldCell_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ShowInvalidMetadataIB, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ShowInvalidMetadataIB) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_UnholdCell_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.DoNOTSupportInvalidMetadataIB, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.DoNOTSupportInvalidMetadataIB) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_UnholdAllCells_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.PlaceInvalidMetadataOnSeparateTab, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.PlaceInvalidMetadataOnSeparateTab) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_CreateChart_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.NewLocalDimensions, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        case Constants.FMS_MainMenu_CreateIMap_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ImportLocalDimensions, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          break;
        // Analytics never assigns enabled, so setEnabled always returns it enabled; only its
        // pressed state follows the provider.
        case Constants.FMS_MainMenu_Analytics_id:
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.TargetAmountStringOnImportIB) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_Forecast_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.NotifyOnRefreshToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.NotifyOnRefreshToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_OpRisk_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.CompareECBbyAccountToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.CompareECBbyAccountToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_CopyData_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.OptimizeSpeedToggle, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.OptimizeSpeedToggle) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_Filter_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleSpecifyRefreshInterval, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleSpecifyRefreshInterval) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_TableSortMenu_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilterCompanyToUserSetting, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilterCompanyToUserSetting) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_TableSortAscending_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilterCompanyToUserSecurity, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilterCompanyToUserSecurity) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_TableSortDescending_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleAccountSecurityForEntityLists, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleAccountSecurityForEntityLists) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_TableSortNone_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleEntitySecurityForAccountLists, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleEntitySecurityForAccountLists) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_MenuRank_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.TogglePromptValidation, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.TogglePromptValidation) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_Rank_Create_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilteredAccountList, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilteredAccountList) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_Rank_Edit_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilteredEntityList, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilteredEntityList) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        case Constants.FMS_MainMenu_RemoveRank_id:
          enabled = (sp.itemReturnState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilteredFlowList, null) == SASOfficeIntegrationModel.ClientState.ClientStateEnabled);
          buttonstate = (sp.itemButtonState(SASOfficeIntegrationModel.ClientStateItem.ToggleFilteredFlowList) == SASOfficeIntegrationModel.ClientState.ClientStateButtonDown);
          break;
        default:
          // system item or unhandled item
          break;
      }
    }

    #region Menu Operations

    /// <summary>
    /// Walks the command bars in order and returns the first whose Name compares equal under
    /// String.CompareTo, which uses culture-sensitive comparison, to the worksheet menu bar
    /// constant. Returns null when none matches.
    /// </summary>
    private Office.CommandBar FindMenuBar(Office.CommandBars cmdBars)
    {
      var menuBarName = Constants.FMSConstantExcelWorksheetMenuBar;
      foreach (Office.CommandBar cb in cmdBars)
      {
        if (cb.Name.CompareTo(menuBarName) == 0)
        {
          return cb;
        }
      }
      return null;
    }

    /// <summary>
    /// Handles a click on a right-mouse-button menu item. The button's Parameter holds the verb id
    /// as text, and the first verb from getRMBVerbs that resolves that id runs at the active cell's
    /// row and column.
    /// </summary>
    private void RMBButtonClickHandler(Office.CommandBarButton sender, ref bool bHandled)
    {
      // Int32.Parse throws on a Parameter that is not a decimal integer, and it does so before
      // bHandled is reset.
      int id = Int32.Parse(sender.Parameter);
      bHandled = false; // must init value here since we are reusing bool in all versions of this method

      // The active cell is read once, before the search, so every candidate verb would be run
      // against the same cell.
      Microsoft.Office.Interop.Excel.Range activeCell = applicationExcel.ActiveCell;
      foreach (ControllerVerb cv in getRMBVerbs())
      {
        SASOfficeIntegrationView.Verb verb = cv.getVerb(id);
        if (verb != null)
        {
          // Only the first matching verb runs. The break ends the search, so when two verb lists
          // share an id the earlier one wins and bHandled reports true.
          verb.act(activeCell.Row, activeCell.Column, verb.userInfo);
          bHandled = true;
          break;
        }
      }
    }

    /// <summary>
    /// Puts the verbs of the view under the active cell into the cell's context menu, and returns them
    /// under one cascade so that a click on one of them is found by its id.
    /// </summary>
    private readonly List<Office.CommandBarControl> _actionMenuControls = new List<Office.CommandBarControl>();

    /// <summary>
    /// Rebuilds the menus and returns the exposed view verbs as one cascade whose id is
    /// FMS_MainMenu_Actions_id; ButtonClickHandler searches that cascade by id. The classic menus
    /// are refilled on every call. When bc or sp is null, their copies come out disabled and the
    /// method returns null before any view items are added. It also returns null when no view is
    /// found at the active cell or the view offers no verbs.
    /// </summary>
    internal ControllerVerb BuildActionMenu(BookController bc, SASOfficeIntegrationModel.StateProvider sp)
    {
      // The CommandBars indexer looks Excel's cell context menu up by its name constant.
      Office.CommandBar cellMenu = applicationExcel.CommandBars[Constants.FMSConstantExcelWorksheetCellMenu];
      ResetFMRightMouseMenus(cellMenu);
      // the items of the previous cell go first
      foreach (Office.CommandBarControl control in _actionMenuControls)
      {
        // Each control from the previous build is deleted. A failure on one is swallowed so the
        // others are still removed and the list is still cleared.
        try { control.Delete(true); } catch (Exception) { }
      }
      // After clearing, the list holds only this build's controls, which the next call deletes in
      // turn.
      _actionMenuControls.Clear();
      // a book whose session has ended (log off runs this before the shell's connection closes) shows the logged-off state
      if (bc != null && sp != null && !bc.book.offline && (bc.book.serverProvider == null || !bc.book.serverProvider.isLoggedIn()))
      {
        // Swapping sp for a provider over LoggedOffClientState makes every setEnabled lookup below
        // answer for a logged-off book instead of the live state.
        sp = SASOfficeIntegrationModel.StateProvider.createStateProvider(new LoggedOffClientState());
      }
      // the shell's classic menus hold the application's verbs of their kind, in the state the ribbon gives them
      foreach (ControllerVerb cv in getVerbs())
      {
        // classicMenu returns null for parent kinds that have no classic menu, and those verbs are
        // skipped.
        Office.CommandBarPopup menu = classicMenu(cv.verb.ParentMenu);
        // Each verb is copied through withState so its enabled flag follows the current book and
        // state, and its separatorBefore comes from the original ControllerVerb. A click on the
        // copy goes through ribbonVerbClick.
        if (menu != null)
          _actionMenuControls.AddRange(MenuHelper.AddItem(menu.Controls, new ControllerVerb(withState(cv.verb, bc, sp)) { separatorBefore = cv.separatorBefore }, ribbonVerbClick));
      }
      // From here on, bc and sp are both dereferenced. If either is missing, the build ends with
      // the classic menus filled and no view verbs in the cell menu.
      if (bc == null || sp == null)
      {
        return null;
      }
      Excel.Range activeCell = applicationExcel.ActiveCell;
      // The view is found from the active cell's sheet row and column. A null result means no
      // view, and with no verbs the method returns null below.
      ViewController vc = returnController(new ExcelCoordinate(activeCell.Row, activeCell.Column));
      // The book's MenusAlwaysOn setting is passed to the view along with the state provider when
      // its verbs are requested.
      ControllerVerb[] verbs = (vc == null) ? null : vc.getAllVerbs(sp, bc.MenusAlwaysOn);
      if (verbs == null || verbs.Length == 0)
      {
        return null;
      }
      // Collects the onView wrappers of the verbs actually placed in the cell menu. Only these go
      // into the returned cascade.
      List<SASOfficeIntegrationView.Verb> menuVerbs = new List<SASOfficeIntegrationView.Verb>();
      foreach (ControllerVerb cv in verbs)
      {
        // Null entries and verbs not flagged exposeOnMenu are left out of both the cell menu and
        // the cascade.
        if (cv != null && cv.exposeOnMenu)
        {
          // The original ControllerVerb goes into the cell menu with ButtonClickHandler as its
          // click handler, while the cascade gets the onView wrapper. The click is matched by id,
          // which onView copies unchanged, so the button and its wrapper always agree.
          _actionMenuControls.AddRange(MenuHelper.AddItem(cellMenu.Controls, cv, new Office._CommandBarButtonEvents_ClickEventHandler(ButtonClickHandler)));
          menuVerbs.Add(onView(cv.verb, vc));
        }
      }
      // then the application's own cell-menu verbs, where getVerbs places them; a click runs them as the ribbon does
      foreach (ControllerVerb cv in applicationCellMenuVerbs(bc, sp))
      {
        // These application verbs go after the view verbs and are not added to the returned
        // cascade, because their clicks are routed through ribbonVerbClick.
        _actionMenuControls.AddRange(MenuHelper.AddItem(cellMenu.Controls, cv, ribbonVerbClick));
      }
      // setRMBMenuState runs after every item is added, so it applies to view and application
      // items alike.
      MenuHelper.setRMBMenuState(cellMenu.Controls, bc.MenusAlwaysOn);
      return new ControllerVerb(new SASOfficeIntegrationView.VerbCascade { id = Constants.FMS_MainMenu_Actions_id, childVerbs = menuVerbs.ToArray() });
    }

    /// <summary>
    /// The application's verbs of the cell menu that no view gives: the view group (drill, expand, collapse), hide
    /// member, create information map and the analytics cascade (its header with the verbs whose parent it is), each
    /// in the state the ribbon gives it at the cell.
    /// </summary>
    private List<ControllerVerb> applicationCellMenuVerbs(BookController bc, SASOfficeIntegrationModel.StateProvider sp)
    {
      // getVerbs is read once and reused by the analytics lambda below, so the headers and the
      // children come from the same array.
      ControllerVerb[] all = getVerbs();
      List<ControllerVerb> ret = new List<ControllerVerb>();
      foreach (ControllerVerb cv in all)
      {
        SASOfficeIntegrationView.Verb v = cv.verb;
        // A verb qualifies by its parent menu (viewRMB) or by either of two tags. Each qualifying
        // verb is copied with its current state and keeps its separator.
        if (v.ParentMenu == SASOfficeIntegrationView.Verb.parentMenu.viewRMB || v.tag == Constants.FMSMenuItemHideMembertag || v.tag == Constants.FMSMenuItemCreateIMapTag)
          ret.Add(new ControllerVerb(withState(v, bc, sp)) { separatorBefore = cv.separatorBefore });
        else if (v.tag == Constants.FMSMenuItemAnalytics)
        {
          // A new cascade takes only the name, tag and id of the header verb. The header's own
          // children and enabled flag are not used.
          SASOfficeIntegrationView.VerbCascade analytics = new SASOfficeIntegrationView.VerbCascade { name = v.name, tag = v.tag, id = v.id };
          // The children are every verb in getVerbs whose ParentMenu is analytics, wherever it
          // sits in the array, each copied through withState.
          analytics.childVerbs = all.Where(c => c.verb.ParentMenu == SASOfficeIntegrationView.Verb.parentMenu.analytics).Select(c => withState(c.verb, bc, sp)).ToArray();
          // The header is enabled when at least one child is. With three children of which one is
          // enabled, the header is enabled; with no children, Any returns false and the header is
          // disabled.
          analytics.enabled = analytics.childVerbs.Any(c => c.enabled);
          ret.Add(new ControllerVerb(analytics));
        }
      }
      return ret;
    }

    /// <summary>A copy of an application verb (a cascade with its children) in the state the ribbon gives it; a click runs it as the ribbon does.</summary>
    private SASOfficeIntegrationView.Verb withState(SASOfficeIntegrationView.Verb from, BookController bc, SASOfficeIntegrationModel.StateProvider sp)
    {
      // Cascades are copied recursively so each child gets its own state. A null childVerbs
      // becomes an empty array, never null.
      SASOfficeIntegrationView.VerbCascade cascade = from as SASOfficeIntegrationView.VerbCascade;
      SASOfficeIntegrationView.Verb to = cascade == null ? new SASOfficeIntegrationView.Verb()
        : new SASOfficeIntegrationView.VerbCascade { childVerbs = (cascade.childVerbs ?? new SASOfficeIntegrationView.Verb[0]).Select(c => withState(c, bc, sp)).ToArray() };
      // The new act ignores the row, column and user info it is called with and passes the
      // original tag to Events_OnButtonClick. userInfo is not copied.
      to.name = from.name; to.tag = from.tag; to.id = from.id; to.act = delegate { Events_OnButtonClick(from.tag); };
      // The pressed state is discarded; these copies carry only the enabled flag.
      bool pressed;
      // With no book controller or state provider the copy is disabled, which also keeps
      // setEnabled from dereferencing a null provider.
      if (bc == null || sp == null)
        to.enabled = false;
      else
        setEnabled(from.id, sp, bc, out to.enabled, out pressed);
      return to;
    }

    /// <summary>
    /// Runs the clicked application verb by its button Tag, through Events_OnButtonClick, and
    /// reports whether that call handled it. The cell menu is then rebuilt whatever the result, so
    /// its items follow the state the verb left.
    /// </summary>
    private void ribbonVerbClick(Office.CommandBarButton button, ref bool handled)
    {
      handled = Events_OnButtonClick(button.Tag);
      rebuildCellMenu();
    }

    /// <summary>The shell's classic menu of the verbs of a kind: File the workbook's (ribbon only), Edit the cell's, View
    /// the drill and expand verbs, Insert the tables', Members the members' and Tools the tools'; null for the others.</summary>
    private static Office.CommandBarPopup classicMenu(SASOfficeIntegrationView.Verb.parentMenu parent)
    {
      switch (parent)
      {
        // ribbonOnly verbs are still placed in the classic File menu, because BuildActionMenu adds
        // every verb that this switch maps to a menu.
        case SASOfficeIntegrationView.Verb.parentMenu.ribbonOnly: return Addin.Menu.FileMenu;
        case SASOfficeIntegrationView.Verb.parentMenu.cellRMB: return Addin.Menu.EditMenu;
        case SASOfficeIntegrationView.Verb.parentMenu.viewRMB: return Addin.Menu.ViewMenu;
        case SASOfficeIntegrationView.Verb.parentMenu.etlTab: return Addin.Menu.InsertMenu;
        case SASOfficeIntegrationView.Verb.parentMenu.dataFilters: return Addin.Menu.MembersMenu;
        case SASOfficeIntegrationView.Verb.parentMenu.tools: return Addin.Menu.ToolsMenu;
      }
      return null;
    }

    /// <summary>The cell menu follows what a verb changed at the active cell (Hold offers Unhold) without a new selection.</summary>
    private void rebuildCellMenu()
    {
      // The wrapper around the active sheet is disposed when the block ends, after
      // OnSelectionChange has used the sheet.
      using (SASFMCommon.ExcelTypeWrapper<Excel.Worksheet> sheet = applicationExcel.eoa_ActiveSheet())
      {
        // Calling the selection handler directly with the active sheet and cell reruns the
        // selection handling for the current cell without the user selecting anything.
        OnSelectionChange(sheet.excelObject, applicationExcel.ActiveCell);
      }
    }

    /// <summary>
    /// The view's verb as the click handlers call it, with the sheet row and column: they become the
    /// view's coordinates, as the view's own menu click does (ViewController.OnClick).
    /// </summary>
    private SASOfficeIntegrationView.Verb onView(SASOfficeIntegrationView.Verb v, ViewController vc)
    {
      // The copy keeps the verb's shape: a cascade becomes a cascade whose children are wrapped
      // recursively, and null children are treated as an empty array.
      SASOfficeIntegrationView.Verb ret = v is SASOfficeIntegrationView.VerbCascade
        ? new SASOfficeIntegrationView.VerbCascade { childVerbs = (((SASOfficeIntegrationView.VerbCascade)v).childVerbs ?? new SASOfficeIntegrationView.Verb[0]).Select(c => onView(c, vc)).ToArray() }
        : new SASOfficeIntegrationView.Verb();
      // Name, tag, id, enabled and userInfo are copied unchanged, so an id lookup on the copy
      // finds the item the menu shows.
      ret.name = v.name; ret.tag = v.tag; ret.id = v.id; ret.enabled = v.enabled; ret.userInfo = v.userInfo;
      // A verb with a null act keeps a null act on the copy, so it gets no coordinate conversion
      // and no rebuild.
      if (v.act != null)
        ret.act = (row, column, userInfo) =>
        {
          // The sheet row and column given to act, for example row 12 and column 4 of the active
          // cell, are turned into the view's own coordinates by toViewCoordinate. The verb then
          // receives view coordinates, not sheet ones.
          SASOfficeIntegrationView.ViewCoordinate vcoord = new ExcelCoordinate(row, column).toViewCoordinate(vc);
          // beforeDoVerb and afterDoVerb run on every call, even when canDoVerb refuses the verb,
          // so the view's before and after steps stay paired.
          vc.beforeDoVerb(v);
          if (vc.canDoVerb(vcoord, v))
            v.act(vcoord.row, vcoord.column, userInfo);
          vc.afterDoVerb(v);
          // The cell menu is rebuilt after each wrapped verb, whether or not canDoVerb let it run.
          rebuildCellMenu();
        };
      return ret;
    }

    /// <summary>
    /// Handles a click on a cell-menu button for a view verb. It searches getVerbs first; if
    /// nothing matches, it rebuilds the action menu and looks the id up in the returned cascade. In
    /// both cases the verb runs with the active cell's sheet row and column.
    /// </summary>
    private void ButtonClickHandler(Office.CommandBarButton sender, ref bool bHandled)
    {
      // While Excel has a cell in edit mode, the click is refused with an error and left unhandled
      // before the Parameter is parsed.
      if (isActiveCellBeingEdited())
      {
        showActiveCellEditModeError();
        bHandled = false;
        return;
      }

      // As in the right-mouse handler, a non-numeric Parameter makes Int32.Parse throw.
      int id = Int32.Parse(sender.Parameter);
      bHandled = false; // must init value here since we are reusing bool in all versions of this method

      // Create a using block so the range will definitely get disposed of.
      using (SASFMCommon.ExcelTypeWrapper<Excel.Range> eActiveRange = applicationExcel.eoa_ActiveCell(null))
      {
        Excel.Range activeCell = eActiveRange.excelObject;

        // The first verb in getVerbs that resolves the id runs, and the search stops there.
        foreach (ControllerVerb cv in getVerbs())
        {
          SASOfficeIntegrationView.Verb verb = cv.getVerb(id);
          if (verb != null)
          {
            verb.act(activeCell.Row, activeCell.Column, verb.userInfo);
            bHandled = true;
            break;
          }
        }
        if (bHandled == false)
        {
          // may be a status button
          SASOfficeIntegrationModel.StateProvider sp = createStateProvider();
          // The fallback needs both a state provider and the active book controller. Without
          // either, the click returns unhandled.
          var bc = getActiveBookController();
          if (sp == null || bc == null)
          {
            return;
          }

          // As a side effect this deletes and recreates the menu controls from the previous build,
          // which happens before the id lookup.
          ControllerVerb cv = BuildActionMenu(bc, sp);
          if (cv != null)
          {
            // The lookup goes through the onView wrappers. A match runs in view coordinates, with
            // the view's before and after steps and a menu rebuild.
            SASOfficeIntegrationView.Verb v = cv.getVerb(id);
            if (v != null)
            {
              v.act(activeCell.Row, activeCell.Column, v.userInfo);
              bHandled = true;
            }
          }
        }
      }   // End of using for activeCell (Excel.Range)
    }

    #endregion Menu Operations

    #region Utility Methods

    /// <summary>
    /// Returns the workbook name without its Excel extension; login uses it in the offline prompt.
    /// The three extension constants are tested in order, and the first one that ends the name is
    /// removed.
    /// </summary>
    private string stripExcelExtension(string nameWithExtension)
    {
      // strip of .xlsx .xlsm .xls
      // Issue may be extension depending on version of Excel used

      string extension = "";
      if (nameWithExtension.EndsWith(Constants.Excel2003_FileFormat))
      {
        extension = Constants.Excel2003_FileFormat;
      }
      else if (nameWithExtension.EndsWith(Constants.Excel2007_FileFormat))
      {
        extension = Constants.Excel2007_FileFormat;
      }
      else if (nameWithExtension.EndsWith(Constants.Excel2007b_FileFormat))
      {
        extension = Constants.Excel2007b_FileFormat;
      }

      // When no extension matched, extension stays empty. Contains("") is true and IndexOf("") is
      // 0, so Remove(0, 0) returns the name unchanged.
      string nameWithoutExtension = nameWithExtension;
      // IndexOf gives the first position where the extension text occurs in the name, and the
      // removal happens at that position.
      if (nameWithExtension.Contains(extension))
      {
        //extension length is 3 or 4 so
        int index = nameWithExtension.IndexOf(extension);
        nameWithoutExtension = nameWithoutExtension.Remove(index, extension.Length);
      }
      return nameWithoutExtension;

    }
    #endregion Utility Methods


    /// <summary>
    /// Returns the book controller of Excel's active workbook, or null when no workbook is active.
    /// The wrapper is disposed when the block ends, after controllerFromWorkbook has used the
    /// workbook.
    /// </summary>
    internal BookController getActiveBookController()
    {
      // memory leak fix.
      using (SASFMCommon.ExcelTypeWrapper<Workbook> wb = applicationExcel.eoa_ActiveWorkbook(null))
      {
        Workbook newWb = wb.excelObject;
        if (newWb == null)
        {
          return null;
        }
        return controllerFromWorkbook(newWb);
      }
    }

    /// <summary>
    /// Logs in the given workbook, or the active one when wb is null, and returns the result of
    /// login(wb, null, toOnline). A book that is offline is first offered the chance to go back
    /// online; declining logs off and returns false. Afterwards the method makes sure a controller
    /// exists, starts its touch thread on success, refreshes the selection state and status bar,
    /// releases a workbook it fetched itself, and fires the controller event.
    /// </summary>
    public bool login(Workbook wb)
    {
      bool ok = true;
      // releaseWb records that this method took the workbook from ActiveWorkbook. That COM
      // reference must then be released on every return path after this point.
      bool releaseWb = false;

      if (wb == null)
      {
        releaseWb = true;
        wb = applicationExcel.ActiveWorkbook;
      }
      if (wb == null)
      {
        return false;
      }

      // holdEnableUpdate stays true for the whole login and is cleared on both paths that return
      // after this line.
      holdEnableUpdate = true; // turn this off after login
      BookController bc2 = controllerFromWorkbook(wb);   //Added 11.7.0.

      // when here, login again to existing connection
      bool toOnline = false;

      // Only a book already marked offline gets the go-online prompt. Otherwise toOnline stays
      // false and the ordinary login runs.
      if (bc2 != null && bc2.book != null && bc2.book.offline)
      {

        // See if we want to go back online
        string s = _rmT.GetString("FMSLoginFromOffline") + "\n\n";

        // trim off file extension
        string workbookPath = stripExcelExtension(wb.Name);

        if (SASOfficeIntegrationModel.AppMessageBox.Show(s + string.Format(_rmT.GetString("FMSLoginOfflinePrompt1"), workbookPath)
            , _rmT.GetString("FMSCheckInForm"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {

          // The book is marked online and its server provider asked to go online before the inner
          // login runs, and toOnline is passed to that login.
          toOnline = true;
          bc2.book.offline = false;
          bc2.book.serverProvider.goOnline();
        }
        else
        {
          // Declining the prompt logs off and returns early, so holdEnableUpdate is cleared here
          // on this path.
          holdEnableUpdate = false;
          SASFMCommon.Addin.Menu.LogOff();
          // Must do here because not using done path in login
          if (releaseWb)
          {
            Helper.ReleaseComObject("ApplicationController login - Excel.Workbook", wb);
          }
          return false;
        }
      }

      // normal login
      ok = login(wb, null, toOnline);

      // The offline data is destroyed and the workbook saved only when the book came back online
      // in this call and the login succeeded.
      if (toOnline == true)
      {
        if (ok == true)
        {
          // released locks on server and on client
          // reset to not offline
          bc2.book.ofld.destroy();
          wb.Save();
        }
      }

      holdEnableUpdate = false;

      bc2 = controllerFromWorkbook(wb);   //Renewed after successful login
      //Added 11.7.0.
      if (bc2 == null)
      {
        // This should (will) never happen.  createBookController returns a BookController, so if not created, an exception was thrown.
        createBookController(wb, false);
        bc2 = controllerFromWorkbook(wb);
      }

      // The touch thread is created only after a successful login.
      if (bc2 != null && ok == true)
      {
        // Create the persistent update thread if necessary.
        bc2.createTouchThread();
      }

      // Make sure the statebars get updated.  Login handled some details.
      using (SASFMCommon.ExcelTypeWrapper<Worksheet> activeSheet = bc2.workbook.eoa_ActiveSheet(null))
      {
        // This line needs bc2 to be non-null; the lookup and create steps above are there to
        // provide it.
        OnSelectionChange(activeSheet.excelObject, applicationExcel.ActiveCell);
      }

      if (ok == true)
      {
        // On success the status bar shows the server's host name. On failure the overload that
        // takes false shows the logged-off state.
        SASFMCommon.CommonServerProvider csp = bc2.book.serverProvider.getServerInfo();
        setApplicationStatusBar(wb, csp.getHostName());
      }
      else
      {
        // logged off
        setApplicationStatusBar(wb, false);
      }

      // The workbook reference is released only after the status bar calls have used it.
      if (releaseWb)
      {
        Helper.ReleaseComObject("ApplicationController login - Excel.Workbook", wb);
      }

      // The event fires on every path that reaches the end, success or failure, with the
      // controller looked up after login.
      FireApplicationControllerEvent(bc2);
      return ok;
    }

    /// <summary>
    /// Returns logon details for reuse without asking the user. An offline active book gets
    /// LogonInformation(true). Otherwise the first controller that is valid, logged in, has a book
    /// and is online supplies the ticket, the service-registry SOAP and REST URLs, the host, the
    /// port and the secure flag. Returns null when there are no controllers or none qualifies.
    /// </summary>
    public SASFMAddin.LogonInformation getAuthentication()
    {
      // Makes this work like login(Workbook) version but, returns null if not
      // previously logged on to any workbooks.

      // Determine if user is already logged in.
      // If so we skip user interaction/authentication and pull the current 
      // ticket information for use
      BookController bc = getActiveBookController();
      if (bc != null && bc.book != null && bc.book.offline)
      {
        SASFMAddin.LogonInformation logInfoI;
        logInfoI = new SASFMAddin.LogonInformation(true);
        return logInfoI;
      }

      // The controllers are copied into an ArrayList so the loop walks a snapshot, not the live
      // collection.
      ArrayList bcList = new ArrayList(_bcm.BookControllers);
      if (bcList == null || bcList.Count < 1)
      {
        return null;
      }

      foreach (BookController bcFound in bcList)
      {
        if (isValidBookController(bcFound) && !bcFound.isLoggedOff()
            && bcFound.book != null && bcFound.book.offline == false)
        {
          // Server information comes from the add-in's server for this controller's workbook. Only
          // the ticket portion of the ticket-granting ticket is passed on.
          SASFMCommon.CommonServerProvider csp = SASFMCommon.Addin.Server(bcFound.workbook).ServerInformation;

          SASFMCommon.ServiceURLInformation registryURLInfo = csp.getServiceRegistryURL();

          // The second parameter of this construction was added at such a time as to make backward compatiblity impossible.
          // The default parameters in the constructor work for version higher than this add-in works with since this parameter was optional.
          SASFMAddin.LogonInformation logInfo = new SASFMAddin.LogonInformation(
            csp.getOnlyTicketPortionOfTicketGrantingTicket(),
            registryURLInfo.soapURL,
            registryURLInfo.restURL,
            csp.getHostName(),
            csp.getPort(),
            csp.getSecure());

          // The first qualifying controller wins; later ones are not examined.
          return logInfo;
        }
      }

      return null;
    }

    /// <summary>
    /// Checks the book's form in on the server, but only after confirming it is checked out,
    /// checked out by userId, not locked and not locked by datafeed. Any failing check or exception
    /// shows its message in an error box and returns false. formName appears only in the wrong-user
    /// message.
    /// </summary>
    private bool checkInForm(BookController bcFound, string userId, string formName)
    {
      bool ret = true;
      string status = "";
      try
      {
        SASOfficeIntegrationModel.FMExcelService.FMExcelServiceInterface fmesi = bcFound.book.serverProvider.getFMExcelService();
        // The form id comes from the controller's user budget. The server provider, user and
        // budget are dereferenced inside the try, so a missing one ends in the catch.
        int formId = bcFound.user.budget.formId;

        // Get this form on the server and check if there is anything to check in
        SASOfficeIntegrationModel.FMExcelService.getFormRequest gfr = new SASOfficeIntegrationModel.FMExcelService.getFormRequest();
        gfr.formId = formId;
        SASOfficeIntegrationModel.FMExcelService.FormDTO formInfo = fmesi.getForm(gfr).form;

        // Any nonzero checkOutState goes on to the user check.
        if (formInfo.checkOutState == 0)
        {
          // already checked in
          status = _rmT.GetString("FMSInvalidCheckOutState");
          ret = false;
        }
        else if (!(formInfo.checkoutUser.CompareTo(userId) == 0))
        {
          // check out user and request user are not the same
          DateTime checkoutUTC = formInfo.checkoutTime.Value.ToLocalTime();
          // The message gets the form name, the checkout user twice and the checkout time in local
          // time. A checkoutTime with no value makes .Value throw, which lands in the catch.
          status = string.Format(_rmT.GetString("FMSInvalidUser1"), formName, formInfo.checkoutUser, checkoutUTC, formInfo.checkoutUser);
          ret = false;
        }
        else if (formInfo.locked == true)
        {
          // some other kind of lock
          status = SASOfficeIntegrationModel.CommonUtils.getWriteBackFailureString(SASOfficeIntegrationModel.CommonUtils.WriteBackReturn.FM_FAILURE_FORM_ALREADY_LOCKED);
          ret = false;
        }
        else
        {
          // OK to check in, but still one more lock to check - datafeed
          SASOfficeIntegrationModel.FMExcelService.isFormLockedRequest ifr = new SASOfficeIntegrationModel.FMExcelService.isFormLockedRequest();
          ifr.formId = formId;
          // A lockBitFlag of 0 means no lock. Any other value is turned into a message by
          // getLockedErrorMessage, and the form is not checked in.
          int r = fmesi.isFormLocked(ifr).lockBitFlag;
          if (r != 0)
          {
            status = SASOfficeIntegrationModel.CommonUtils.getLockedErrorMessage(r);
            ret = false;
          }
          else
          {
            // after all checks, can release
            SASOfficeIntegrationModel.FMExcelService.checkInFormRequest cfr = new SASOfficeIntegrationModel.FMExcelService.checkInFormRequest();
            cfr.formId = formId;
            // The response of checkInForm is not inspected, so only an exception from it makes the
            // method report failure.
            fmesi.checkInForm(cfr);
          }
        }
      }
      catch (Exception e)
      {
        // Any exception from the service calls lands here and replaces whatever status was already
        // set with FMSFailedGetForm.
        ret = false;
        status = _rmT.GetString("FMSFailedGetForm");
        Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Failure trying to checkin form.");
      }
      finally
      {
        if (ret == false)
        {
          // Showing the box from finally means every failure path, check or exception alike, shows
          // one error message before returning false.
          SASFMCommon.AppMessageBox.Show(status, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
      return ret;
    }
  }
  #endregion
}
