/*
 * Holds the fixed values the Excel add-in shares: resource keys and messages, numeric ids and tag
 * strings for menu items, Excel limits and error codes, string pieces for building formulas, HTML,
 * XML and query strings, the column layout of hidden worksheets, and color settings. The class
 * derives from another Constants class, so callers reach both sets through this one type name. No
 * logic runs here; the only work is field initialization. Several groups only make sense together:
 * Start, End and Columns triples with the enums numbered from 1, format strings whose placeholders
 * callers fill with string.Format, and flag values combined with bitwise OR.
 */
using System;

namespace PririTor
{
    /// <summary>
    /// This class contains the common constants for the Excel Add-In.
    /// </summary>
    public class Constants : Com.Sas.Ses.OfficeIntegration.View.Constants
    {
        #region Validation and formula constants
        /// <summary>
        /// Each value repeats its own field name. Renaming the field does not change the string it
        /// carries, so anything keyed by the string keeps working, but changing the string itself
        /// breaks that link.
        /// </summary>
        public const string FMSValidateExceptionBadMemberCode = "FMSValidateExceptionBadMemberCode";
        public const string FMSValidateExceptionPrefix = "FMSValidateExceptionPrefix";
        public const string FMSValidateBadUserInputPrefix = "FMSValidateBadUserInputPrefix";
        public const string FMSFormulaCheckParsedAgainstOriginal = "FMSFormulaCheckParsedAgainstOriginal";
        /// <summary>
        /// Relative R1C1 reference template. string.Format with -2 and 1 gives "R[-2]C[1]", meaning
        /// two rows up and one column right of the cell that holds the formula.
        /// </summary>
        public const string FMSExcelFormula_RC_Bracket = "R[{0}]C[{1}]";
        /// <summary>
        /// Both placeholders take cell references, such as the output of the bracket templates.
        /// With "R[-3]C" and "R[-1]C" the result is "SUM(R[-3]C:R[-1]C)", the three cells directly
        /// above.
        /// </summary>
        public const string FMSExcelFormula_SUM_Range = "SUM({0}:{1})";
        /// <summary>
        /// AVERAGE over a range with no numbers gives #DIV/0!, so COUNT is tested first and the
        /// cell shows an empty string instead. {0} and {1} each appear twice, and string.Format
        /// fills every occurrence.
        /// </summary>
        public const string FMSExcelFormula_AVG_Range = "IF(COUNT({0}:{1})>0,AVERAGE({0}:{1}),\"\")";
        /// <summary>
        /// {0} is the minuend, {1} and {2} bound the range. With "R[-4]C", "R[-3]C" and "R[-1]C"
        /// the result is "R[-4]C-SUM(R[-3]C:R[-1]C)".
        /// </summary>
        public const string FMSExcelFormula_Something_Minus_SUM_Range = "{0}-SUM({1}:{2})";
        /// <summary>
        /// Only the row is relative and the column stays the formula's own. Formatting with 5 gives
        /// "R[5]C".
        /// </summary>
        public const string FMSExcelFormula_RC_BracketROnly = "R[{0}]C";
        /// <summary>
        /// This is the name of the Excel Range property that takes formulas in R1C1 notation, which
        /// is the notation the templates above produce.
        /// </summary>
        public const string ExcelRangePropertyFormulaR1C1 = "FormulaR1C1";
        /// <summary>
        /// 1033 is the Windows locale identifier for English (United States), as the name states.
        /// </summary>
        public const int EnglishUnitedStatesLocaleID = 1033;
        #endregion

        #region Supplemental table constants
        /// <summary>
        /// These are keys like the validation ones: each value equals its field name.
        /// </summary>
        public const string FMSSuppTableNonAllocLessThanZeroWarning = "FMSSuppTableNonAllocLessThanZeroWarning";
        public const string FMSUnsavedSupplmentalRecordsQuestion = "FMSUnsavedSupplmentalRecordsQuestion";
        public const string FMSUnsavedSupplmentalRecordsCaption = "FMSUnsavedSupplmentalRecordsCaption";
        public const string FMSCantGoOfflineWithSupplemental = "FMSCantGoOfflineWithSupplemental";
        /// <summary>
        /// Unlike the keys around it, this value is the message text itself, so it is shown as
        /// written rather than looked up.
        /// </summary>
        public const string FMSErrorFindingSrcTable = "Cannot find the source of this supplemental table";
        #endregion

        #region Table controller verb ids
        /// <summary>
        /// Verb ids in this block are all distinct. They run from 100 to 150 and from 200 to 219,
        /// with gaps, and stay below the 7001 to 7118 range of the main menu ids, so the two sets
        /// never collide.
        /// </summary>
        public const int TableController_Verb_ExportToCDA_id = 100;
        /// <summary>
        /// This is a book-level id that sits inside the table verb numbering; a new table verb must
        /// not reuse 101.
        /// </summary>
        public const int BookController_Verb_ConvertToCDA_id = 101;
        public const int TableController_Verb_Pivot_id = 103;
        public const int TableController_Verb_ShowMembers_id = 104;
        public const int TableController_Verb_TableProperties_id = 105;
        public const int TableController_Verb_TableStyles_id = 106;
        public const int TableController_Verb_ExportTableAsHTML_id = 107;
        public const int TableController_Verb_Allocate_id = 108;
        public const int TableController_Verb_Spreads_id = 109;
        public const int TableController_Verb_Spreads_Even_id = 110;
        public const int TableController_Verb_Spreads_Uneven_id = 111;
        public const int TableController_Verb_Spreads_Weighted_id = 112;
        public const int TableController_Verb_Spreads_Pattern_id = 113;
        public const int TableController_Verb_Spreads_Uneven_544_id = 114;
        public const int TableController_Verb_Spreads_Uneven_454_id = 115;
        public const int TableController_Verb_Spreads_Uneven_445_id = 116;
        public const int TableController_Verb_ShowMemberFormula_id = 117;
        public const int TableController_Verb_Actions_id = 118;
        public const int TableController_Verb_CellInformation_id = 119;
        public const int TableController_Verb_ChangeResult_id = 120;
        public const int TableController_Verb_Table_id = 121;
        public const int TableController_Verb_TableLoc_id = 122;
        public const int TableController_Verb_Unassign_id = 123;
        public const int TableController_Verb_FilterMembers_id = 125;
        public const int TableController_Verb_UnfilterMembers_id = 126;
        public const int TableController_Verb_CopyTable_id = 127;
        public const int TableController_Verb_CalculatedValues_id = 128;
        public const int TableController_Verb_SaveModifications_id = 132;
        public const int TableController_Verb_RemoveModifications_id = 133;
        public const int TableController_Verb_RemoveAllModifications_id = 134;
        public const int TableController_Verb_Edit_Clear_id = 135;
        public const int TableController_Verb_Format_Clear_id = 136;
        public const int TableController_Verb_ShowDetails_id = 137;
        public const int TableController_Verb_ShowCalculatedMembers_id = 138;
        public const int TableController_Verb_SortAscending_id = 139;
        public const int TableController_Verb_SortDescending_id = 140;
        public const int TableController_Verb_SortNone_id = 141;
        public const int TableController_Verb_TableInformation_id = 142;
        public const int TableController_Verb_AdjustValues_id = 143;
        public const int TableController_Verb_RepeatSpread_id = 144;
        public const int TableController_Verb_Spread_id = 145;
        public const int TableController_Verb_FormatMembers_id = 146;
        public const int TableController_Verb_SuppDetailNew_id = 147;
        public const int TableController_Verb_SuppDetailDelete_id = 148;
        public const int TableController_Verb_SaveSupplementalTable_id = 149;
        public const int TableController_Verb_SuppDetailEdit_id = 150;
        /// <summary>
        /// This value opens the second run of verb ids, and the entries after it continue upward
        /// from 201. Any new id here must stay clear of those numbers.
        /// </summary>
        public const int TableController_Verb_Actions_Base_id = 200;
        public const int TableController_Verb_ProtectCell_id = 201;
        public const int TableController_Verb_UnprotectCell_id = 202;
        public const int TableController_Verb_AllocationWeighting_id = 203;
        public const int TableController_Verb_Realloc_id = 204;
        public const int TableController_Verb_CreateChart_id = 205;
        public const int TableController_Verb_Forecast_id = 207;
        public const int TableController_Verb_CopyData_id = 208;
        public const int TableController_Verb_OpRisk_id = 211;
        public const int TableController_Verb_Edit_Holdable_id = 212;
        public const int TableController_Verb_HoldCell_id = 213;
        public const int TableController_Verb_UnholdCell_id = 214;
        public const int TableController_Verb_Edit_Protectable_id = 215;
        public const int TableController_Verb_SuppDetails_id = 216;
        public const int TableController_Verb_SuppCopy_id = 217;
        public const int TableController_Verb_SuppPaste_id = 218;
        public const int TableController_Verb_Realloc_Table_id = 219;
        #endregion

        #region Main menu ids
        /// <summary>
        /// Main menu ids, all distinct, from 7001 to 7118 with gaps. Many mirror a table verb id:
        /// for example, Pivot is 103 as a verb and 7032 here, so the two sets are kept separate on
        /// purpose.
        /// </summary>
        public const int FMS_MainMenu_Refresh_id = 7001;
        public const int FMS_MainMenu_UpdateMetaData_id = 7002;
        public const int FMS_MainMenu_SaveTemplate_id = 7003;
        public const int FMS_MainMenu_CreateTable_id = 7004;
        public const int FMS_MainMenu_Test_id = 7005;
        public const int FMS_MainMenu_Login_id = 7006;
        public const int FMS_MainMenu_Logout_id = 7007;
        public const int FMS_MainMenu_CreateCDATable_id = 7008;
        public const int FMS_MainMenu_InsertDataEntryTable_id = 7009;
        public const int FMS_MainMenu_PublishFMSReport_id = 7010;
        public const int FMS_MainMenu_SubmitForm_id = 7011;
        public const int FMS_MainMenu_MemberBrowser_id = 7012;
        public const int FMS_MainMenu_BuildMeasure_id = 7013;
        public const int FMS_MainMenu_CreatePrintableReport_id = 7014;
        public const int FMS_MainMenu_ExportToXBRL_id = 7015;
        public const int FMS_MainMenu_DisplayServerInfo_id = 7016;
        public const int FMS_MainMenu_Help_id = 7017;
        public const int FMS_MainMenu_SaveUserForm_id = 7018;
        public const int FMS_MainMenu_Finance_id = 7019;
        public const int FMS_MainMenu_DrillDown_id = 7020;
        public const int FMS_MainMenu_DrillUp_id = 7021;
        public const int FMS_MainMenu_Expand_id = 7022;
        public const int FMS_MainMenu_Collapse_id = 7023;
        public const int FMS_MainMenu_DrillDetail_id = 7024;
        public const int FMS_MainMenu_ReverseNavigationDirection_id = 7025;
        public const int FMS_MainMenu_HideMember_id = 7026;
        public const int FMS_MainMenu_ExpandAll_id = 7027;
        public const int FMS_MainMenu_Actions_id = 7028;
        public const int FMS_MainMenu_ShowMembers_id = 7029;
        public const int FMS_MainMenu_FilterMembers_id = 7030;
        public const int FMS_MainMenu_UnfilterMembers_id = 7031;
        public const int FMS_MainMenu_Pivot_id = 7032;
        public const int FMS_MainMenu_TableStyles_id = 7033;
        public const int FMS_MainMenu_Spreads_id = 7038;
        public const int FMS_MainMenu_Spreads_Even_id = 7039;
        public const int FMS_MainMenu_Spreads_Uneven_id = 7040;
        public const int FMS_MainMenu_Spreads_Uneven_544_id = 7041;
        public const int FMS_MainMenu_Spreads_Uneven_454_id = 7042;
        public const int FMS_MainMenu_Spreads_Uneven_445_id = 7043;
        public const int FMS_MainMenu_Spreads_Weighted_id = 7044;
        public const int FMS_MainMenu_Spreads_Pattern_id = 7045;
        public const int FMS_MainMenu_Unassign_id = 7046;
        public const int FMS_MainMenu_Allocate_id = 7047;
        public const int FMS_MainMenu_SaveModifications_id = 7048;
        public const int FMS_MainMenu_Edit_Clear_id = 7049;
        public const int FMS_MainMenu_RemoveModifications_id = 7050;
        public const int FMS_MainMenu_RemoveAllModifications_id = 7051;
        public const int FMS_MainMenu_TableProperties_id = 7052;
        public const int FMS_MainMenu_CellInformation_id = 7053;
        public const int FMS_MainMenu_ShowMemberFormula_id = 7054;
        public const int FMS_MainMenu_ExportTableAsHTML_id = 7055;
        public const int FMS_MainMenu_CopyTable_id = 7056;
        public const int FMS_MainMenu_ExportToCDA_id = 7057;
        public const int FMS_MainMenu_About_id = 7059;
        public const int FMS_MainMenu_ShowDetails_id = 7060;
        public const int FMS_MainMenu_ShowCalculatedMembers_id = 7061;
        public const int FMS_MainMenu_GoOffline_id = 7063;
        public const int FMS_MainMenu_InsertSupplementalTable_id = 7068;
        public const int FMS_MainMenu_SaveSupplementalTable_id = 7069;
        public const int FMS_MainMenu_New_id = 7070;
        public const int FMS_MainMenu_ValidateForWeb_id = 7071;
        public const int FMS_MainMenu_AdjustValues_id = 7072;
        public const int FMS_MainMenu_RepeatSpread_id = 7073;
        public const int FMS_MainMenu_Spread_id = 7074;
        public const int FMS_MainMenu_Publish_id = 7077;
        public const int FMS_MainMenu_Delete_id = 7078;
        public const int FMS_MainMenu_SuppDataProvider_id = 7079;
        public const int FMS_MainMenu_Edit_id = 7080;
        public const int FMS_MainMenu_FormatMembers_id = 7082;
        public const int FMS_MainMenu_Comments_id = 7084;
        public const int FMS_MainMenu_UnprotectAllCells_id = 7085;
        public const int FMS_MainMenu_EditProtectionMap_id = 7086;
        public const int FMS_MainMenu_ProtectCell_id = 7087;
        public const int FMS_MainMenu_UnprotectCell_id = 7088;
        public const int FMS_MainMenu_AllocationWeighting_id = 7089;
        public const int FMS_MainMenu_Realloc_id = 7090;
        public const int FMS_MainMenu_VisibilityRules_id = 7091;
        public const int FMS_MainMenu_CreateChart_id = 7092;
        public const int FMS_MainMenu_Forecast_id = 7093;
        public const int FMS_MainMenu_CopyData_id = 7094;
        public const int FMS_MainMenu_OpRisk_id = 7095;
        public const int FMS_MainMenu_CreateIMap_id = 7098;
        public const int FMS_MainMenu_TableSortMenu_id = 7099;
        public const int FMS_MainMenu_TableSortAscending_id = 7100;
        public const int FMS_MainMenu_TableSortDescending_id = 7101;
        public const int FMS_MainMenu_TableSortNone_id = 7102;
        public const int FMS_MainMenu_Filter_id = 7103;
        public const int FMS_MainMenu_CheckValidation_id = 7104;
        public const int FMS_MainMenu_MenuRank_id = 7105;
        public const int FMS_MainMenu_Rank_Create_id = 7106;
        public const int FMS_MainMenu_Rank_Edit_id = 7107;
        public const int FMS_MainMenu_RemoveRank_id = 7108;
        public const int FMS_MainMenu_HoldCell_id = 7109;
        public const int FMS_MainMenu_UnholdCell_id = 7110;
        public const int FMS_MainMenu_UnholdAllCells_id = 7111;
        public const int FMS_MainMenu_HoldMenu_id = 7112;
        public const int FMS_MainMenu_ProtectMenu_id = 7113;
        public const int FMS_MainMenu_SuppDataProvider_Details_id = 7114;
        public const int FMS_MainMenu_Analytics_id = 7115;
        public const int FMS_MainMenu_SuppCopy_id = 7116;
        public const int FMS_MainMenu_SuppPaste_id = 7117;
        public const int FMS_MainMenu_ReallocTable_id = 7118;
        #endregion

		/// <summary>
		/// These are the grid size of the older .xls format: 65536 rows (2^16) by 256 columns
		/// (2^8).
		/// </summary>
		internal const int _excelMaxRows = 65536;
		internal const int _excelMaxColumns = 256;

		/// <summary>
		/// Maximum length of a defined name, the same before and after the 2007 format.
		/// </summary>
		internal const int _excelMaxNamedRangeLength = 255;
		
		// Excel version before 2007 limitation for MaxFormulaLength.
		// Any formulas longer than this will be trimmed when incoming from server and if creating a new one to send to the server.
		// This also applies to Access Cells and conditions.
		internal const int _excelMaxFormulaLength = 1024;       

		/// <summary>
		/// Maximum number of arguments one worksheet function accepts in the older format; see the
		/// 2007 value further down.
		/// </summary>
		internal const int _excelMaxFormulaParams = 30;

		//2007 LIMITATIONS vs 2003
		internal const int _excelMaxRowsOffice2007 = 1048576;

		/// <summary>
		/// Together with the row limit above, this gives the 2007 grid: 1048576 rows (2^20) by
		/// 16384 columns (2^14), which is 16 times the older rows and 64 times the older columns.
		/// </summary>
		internal const int _excelMaxColumnsOffice2007 = 16384;

		/// <summary>
		/// This equals _excelMaxNamedRangeLength; the name limit did not change between formats.
		/// </summary>
		internal const int _excelMaxNamedRangeLengthOffice2007 = 255;

        // Excel version 2007 increased the 1,024 chars to 8,192 Characters
		// Any formulas longer than this will be trimmed when incoming from server and if creating a new one to send to the server.
		// This also applies to Access Cells and conditions.

		internal const int _excelMaxFormulaLengthOffice2007 = 8192;

		// Max parameters for Excel 2003 function calls.  2007 increased this to 255.
		internal const int _excelMaxFormulaParamsOffice2007 = 255;



        /// <summary>
        /// The literal is above int.MaxValue, so it is a uint, and the cast needs unchecked to
        /// wrap. 0x800A0000 becomes -2146828288 as an int.
        /// </summary>
        public const int Excel_Formula_Error_Base = unchecked((int)0x800A0000);
        /// <summary>
        /// Excel error values reach .NET as int codes formed from this base plus an offset. Here
        /// -2146828288 + 2007 = -2146826281.
        /// </summary>
        public const int Excel_Formula_Error_DIV0 = unchecked(Excel_Formula_Error_Base + 2007);
        /// <summary>
        /// Known_Min and Known_Max bound the offsets 2000 to 2042 from the base. An int between
        /// them falls within the known error codes, while numbers outside are not treated as one of
        /// them.
        /// </summary>
        public const int Excel_Formula_Error_Known_Max = unchecked(Excel_Formula_Error_Base + 2042);
        public const int Excel_Formula_Error_Known_Min = unchecked(Excel_Formula_Error_Base + 2000);
        /// <summary>
        /// Base plus 2036, which gives -2146826252.
        /// </summary>
        public const int Excel_Formula_Error_Number = unchecked(Excel_Formula_Error_Base + 2036);
        
        //These are constants as defined out by Excel Formulas
        public const string Excel_Formula_Error_Number_string = "#NUM!";
        /// <summary>
        /// These are the texts Excel displays in a cell. Excel_Formula_Error_Div0_string is the
        /// text form of Excel_Formula_Error_DIV0, and Excel_Formula_Error_Number_string that of
        /// Excel_Formula_Error_Number. A comparison must match the exact punctuation, for example
        /// the question mark in #NAME?.
        /// </summary>
        public const string Excel_Formula_Error_Null_string = "#NULL!";
        public const string Excel_Formula_Error_Div0_string = "#DIV/0!";
        public const string Excel_Formula_Error_Name_string = "#NAME?";
        public const string Excel_Formula_Error_Ref_string = "#REF!";
        public const string Excel_Formula_Error_NA_string = "#N/A";
        public const string Excel_Formula_Error_Value_string = "#VALUE!";
        
        
        //Original from IDMConstant
        public const int CheckOutState_CheckedIn = 0;
        /// <summary>
        /// Checked in is 0 and checked out is 1; no other state value is defined here.
        /// </summary>
        public const int CheckOutState_CheckedOut = 1;



#region Copied from the Version 1 constants

        /// <summary>
        /// From here on most values are static fields rather than const. They are read from this
        /// class at run time instead of being compiled into each caller, and since they are not
        /// readonly, an assignment anywhere would change them for every user.
        /// </summary>
        public static string FMSMenuItemTest = "Test";
        #endregion

        #region FMS Excel Add-In Constants

        #region Constants for AddInModule

        /// <summary>
        /// {0} takes the exception message and {1} its stack trace; string.Format needs at least
        /// two arguments or it throws FormatException.
        /// </summary>
        public static string FMSExceptionBuildMenu = "Exception while building the menus: {0}.  Stack trace: {1}.";
   
        /// <summary>
        /// Load and unload messages take one argument, the exception message.
        /// </summary>
        public static string FMSExceptionAddInLoad = "Exception while loading the add-in: {0}.";
        public static string FMSExceptionAddInUnload = "Exception while unloading the add-in: {0}.";

        // hidden worksheet for storing toolbar names
        public static string FMSConstantWorksheetFMSSheetHidden = "FMSSheetHidden";

        /// <summary>
        /// This is the name of Excel's built-in worksheet menu bar among the application's command
        /// bars.
        /// </summary>
        public static string FMSConstantExcelWorksheetMenuBar = "Worksheet Menu Bar";

        /// <summary>
        /// Tag strings for menu items. Several values differ from their field names, and two prefix
        /// styles are mixed, so trace a tag by its value, not by its name.
        /// </summary>
        public static string FMSMenuItemMemberBrowserTag = "FMSMenuItemMemberBrowser";
        public static string FMSMenuItemRefreshTag = "FMSMenuItemRefresh";
        public static string FMSMenuItemUpdateMetaDataTag = "SASSESFMSUpdateMetaData";
        public static string FMSMenuItemSubmitFormTag = "SASSESFMSSubmitForm";

        public static string FMSMenuItemSaveTemplateTag = "FMSMenuItemSaveTemplate";
        public static string FMSMenuItemSaveUserFormTag = "FMSMenuItemSaveUserForm";

        public static string FMSMenuItemCreateTableTag = "FMSMenuItemCreateTable";

        public static string FMSMenuItemTestTag = "SASSESFMSTest";
        public static string FMSMenuItemLoginTag = "SASSESLogin";
        public static string FMSMenuItemLogoutTag = "SASSESLogout";

        public static string FMSMenuItemInsertSupplementalTableTag = "FMSMenuItemInsertSupplementalTable";
        public static string FMSMenuItemSaveSupplementalTableTag = "FMSMenuItemSaveSupplementalTable";

        public static string FMSMenuItemCommentsTag = "FMSMenuItemComments";

        // for Forecast integration
        public static string FMSMenuItemForecastTag = "FMSMenuItemForecast";

        public static string FMSMenuItemCopyDataTag = "FMSMenuItemCopyData";

        // for OpRisk integration
        public static string FMSMenuItemOpRiskTag = "FMSMenuItemOpRisk";

        public static string FMSMenuItemCreateCDATableTag = "FMSMenuItemCreateCDATable";
        public static string FMSMenuItemInsertDataEntryTableTag = "FMSMenuItemInsertDataEntryTable";

        public static string FMSMenuItemPublishFMSReportTag = "SASSESPublishFMSReport";
        public static string FMSMenuItemCreatePrintableReportTag = "FMSMenuItemCreatePrintableReport";
 
        public static string FMSMenuItemExportToXBRLTag = "SASSESFMSExportToXBRL";
     
        public static string FMSMenuItemDisplayServerInfoTag = "SASSESFMSDisplayServerInfo";

        public static string FMSMenuItemHelpTag = "FMSMenuItemHelp";

        public static string FMSMenuItemAboutTag = "FMSMenuItemAbout";

        public static string FMSMenuItemAboutCommonTag = "DUMMY";

        // For the new MBR menus
        public static string FMSMenuItemFinanceTag = "SASSESFMSFinance";
        #endregion

        #region FMS Excel Add-In MenuItem Constants
        //Excel MenuBar Handling Constants
        //--------------------------------
        public static string FMSConstantExcelObjectInterface = "Object";

        /// <summary>
        /// This is the separator placed between parts of composed object names.
        /// </summary>
        public static string FMSConstantObjectSeparator = "_";
      
        /// <summary>
        /// This is the name of Excel's built-in command bar for the cell right-click menu.
        /// </summary>
        public static string FMSConstantExcelWorksheetCellMenu = "Cell";

        // SAS identifiers for Excel objects
        public static string FMSConstantSaveButtonIdentifier = "_Button_";
        /// <summary>
        /// Both identifiers have an underscore on each side, so a substring search for one does not
        /// match a name that merely contains the bare word.
        /// </summary>
        public static string FMSConstantSlicerIdentifier = "_Slicer_";
        /// <summary>
        /// string.Format with "3" gives "SortIndicator_3".
        /// </summary>
        public static string FMSConstantSortIdentifier = "SortIndicator_{0}";

        // SAS identifiers for Excel callbacks
        public static string FMSConstantSlicerCallbackName = @"SAS Financial Management Functions.xla!SlicerSelect";
        /// <summary>
        /// The slicer, undo and redo callbacks use the "workbook!macro" form, with the add-in file
        /// name before the '!' and the macro after it. This sort callback has no workbook part.
        /// </summary>
        public static string FMSConstantTableSortCallbackName = "SASFMTableSort";
       
        // We can use the new Undo/Redo functionality from VSTO
        public static string FMSConstantUndoCallbackName = @"SAS Financial Management Functions.xla!Undo";
        /// <summary>
        /// The redo callback names a macro in the same add-in workbook as the undo callback.
        /// </summary>
        public static string FMSConstantRedoCallbackName = @"SAS Financial Management Functions.xla!Redo";

        // attempt to remove excel character constraints
        public static string FMSConstantInvalidStringReplacement = "_";

        /// <summary>
        /// Message for a disconnect mode that none of the known modes matches.
        /// </summary>
        public static string FMSErrorUnknownUnloadMode = "Unknown disconnect mode.";


        // FMS RMB menuitem display strings
        public static string FMSMenuItemRMBExportToCDATag = "FMSMenuItemRMBExportToCDA";
        /// <summary>
        /// A string that starts with "=" is taken by Excel as a formula when written to a cell.
        /// </summary>
        public static string FMSConstantExcelFormulaPrefix = "=";
        public static string FMSMenuItemRMBConvertToCDATag = "FMSMenuItemRMBConvertToCDA";
        public static string FMSMenuItemRMBPivotTag = "FMSMenuItemRMBPivot";
        public static string FMSMenuItemRMBShowMembersTag = "FMSMenuItemRMBTableShowMembers";
        public static string FMSMenuItemRMBTablePropertiesTag = "FMSMenuItemRMBTableProperties";
        public static string FMSMenuItemRMBCalculatedValuesTag = "SASSESFMSRMBCalculatedValues";
        public static string FMSMenuItemRMBTableStylesTag = "SASSESFMSRMBTableStyles";
        public static string FMSMenuItemRMBTableExportHTMLTag = "FMSMenuItemRMBTableExportHTML";
        /// <summary>
        /// Right-click menu tags. The extra spaces before "=" are layout only and do not affect the
        /// values.
        /// </summary>
        public static string FMSMenuItemRMBAllocateTag        = "FMSMenuItemRMBTableAllocate";
        public static string FMSMenuItemRMBAllocationWeightingTag = "FMSMenuItemRMBTableAllocWeighting";
        public static string FMSMenuItemRMBCellReallocTag         = "FMSMenuItemRMBCellRealloc";
        public static string FMSMenuItemRMBTableReallocTag        = "FMSMenuItemRMBTableRealloc";
        public static string FMSMenuItemRMBAdjustValuesTag      = "FMSMenuItemRMBAdjustValues";
        public static string FMSMenuItemRMBRepeatSpreadTag      = "FMSMenuItemRMBRepeatSpread";
        public static string FMSMenuItemRMBSpreadTag            = "FMSMenuItemRMBSpread";

        public static string FMSMenuItemRMBShowMemberFormulaTag = "SASSESFMSRMBShowMemberFormula";
        public static string FMSMenuItemRMBActionsTag = "SASSESFMSRMBActions";
        /// <summary>
        /// The actions tag has two forms: the plain tag for the menu itself and this prefix, ending
        /// in an underscore, to which a suffix is appended for each action item.
        /// </summary>
        public static string FMSMenuItemRMBActionsTagPrefix = "SASSESFMSRMBActions_";
        public static string FMSMenuItemRMBCellInformationTag = "FMSMenuItemRMBCellInformation";
        public static string FMSMenuItemRMBChangeResultTag = "SASSESFMSRMBChangeResult";
        public static string FMSMenuItemRMBTableTag =  "SASSESFMSRMBTable";
        public static string FMSMenuItemRMBTableLocTag =  "SASSESFMSRMBTableLoc";
        public static string FMSMenuItemRMBUnassignTag = "FMSMenuItemRMBUnassign";
        public static string FMSMenuItemRMBFilterMembersTag = "FMSMenuItemRMBTableFilterMembers";
        public static string FMSMenuItemRMBUnfilterMembersTag = "FMSMenuItemRMBTableUnfilterMembers";
        public static string FMSMenuItemRMBCopyTableTag     = "FMSMenuItemRMBCopyTable";
        public static string FMSMenuItemRMBSaveModificationsTag       = "FMSMenuItemRMBSaveModifications";
        public static string FMSMenuItemRMBRemoveModificationsTag     = "FMSMenuItemRMBRemoveModifications";
        public static string FMSMenuItemRMBRemoveAllModificationsTag  = "FMSMenuItemRMBRemoveAllModifications";
        public static string FMSMenuItemRMBEditTag                    = "FMSMenuItemRMBEdit";
        public static string FMSMenuItemRMBFormatTag                  = "SASSESFMSRMBFormat";
        public static string FMSMenuItemRMBToolsTag                   = "SASSESFMSRMBTools";
        public static string FMSMenuItemRMBShowDetailsTag             = "FMSMenuItemRMBShowDetails";
        public static string FMSMenuItemRMBMembersTag = "FMSMenuItemRMBTableMembers";
        public static string FMSMenuItemRMBShowCalculatedMembersTag = "FMSMenuItemRMBTableShowCalculatedMembers";
        public static string FMSMenuItemRMBFormatMembersTag = "FMSMenuItemRMBTableFormatMembers";

        public static string FMSMenuItemPublishTag = "FMSMenuItemPublish";
        /// <summary>
        /// These values name menu groups rather than single items, and each value again equals its
        /// field name.
        /// </summary>
        public static string FMSMenuPublish   = "FMSMenuPublish";
        public static string FMSMenuSave   = "FMSMenuSave";
        public static string FMSMenuInsert = "FMSMenuInsert";
        public static string FMSMenuFilter = "FMSMenuFilter";

        public static string FMSMenuItemRefreshAll = "FMSMenuItemRefreshAll";
        public static string FMSMenuItemRMBCreateChartTag = "FMSMenuItemRMBCreateChart";
        public static string FMSMenuItemCreateIMapTag = "FMSMenuItemCreateIMap";

        public static string FMSMenuItemSortTag          = "SASSESFMSRMBSort";
        public static string FMSMenuItemSortAscendingTag = "FMSMenuItemRMBTableSortAscending";
        public static string FMSMenuItemSortDescendingTag = "FMSMenuItemRMBTableSortDescending";
        public static string FMSMenuItemSortNoneTag      = "FMSMenuItemRMBTableSortNone";
        public static string FMSMenuItemFilterTag        = "FMSMenuItemFilter";
        public static string FMSMenuItemRemoveFiltersTag = "FMSMenuItemRemoveFilters";


    
        /// <summary>
        /// This is the only tag here with a dot and no prefix, so code that splits or matches tags
        /// by prefix treats it differently.
        /// </summary>
        public static string FMSMenuItemMenuRankTag     = "Menu.Rank";
        public static string FMSMenuItemRankCreateTag   = "FMSMenuItemRankCreate";
        public static string FMSMenuItemRankEditTag     = "FMSMenuItemRankEdit";
        public static string FMSMenuItemRemoveRankTag   = "FMSMenuItemRemoveRank";

   
        public static string FMSMenuItemDataTag = "FMSMenuItemData";
        public static string FMSMenuItemAnalytics = "FMSMenuItemAnalytics";

        /// <summary>
        /// Holdable and Protectable name the submenu groups for the hold and protect items.
        /// </summary>
        public static string FMSMenuProtectable = "FMSMenuProtectable";
        public static string FMSMenuItemRMBProtectCellTag = "FMSMenuItemRMBProtectCell";
        public static string FMSMenuItemRMBUnprotectCellTag = "FMSMenuItemRMBUnprotectCell";
        public static string FMSMenuItemRMBUnprotectAllCellsTag = "FMSMenuItemRMBUnprotectAllCells";
        public static string FMSMenuItemRMBEditProtectionMapTag = "FMSMenuItemRMBEditProtectionMap";

        public static string FMSMenuItemRMBVisibilityRulesTag = "FMSMenuItemRMBVisibilityRules";
        public static string FMSMenuItemRMBCheckValidationTag = "FMSMenuItemRMBCheckValidation";

        public static string FMSMenuItemRMBSortMenuTag = "FMSMenuItemRMBTableSort";
        public static string FMSMenuItemRMBSortAscendingTag = "FMSMenuItemRMBTableSortAscending";
        public static string FMSMenuItemRMBSortDescendingTag = "FMSMenuItemRMBTableSortDescending";
        public static string FMSMenuItemRMBSortNoneTag = "FMSMenuItemRMBTableSortNone";

        public static string FMSMenuItemGoOfflineTag = "FMSMenuItemGoOffline";

         public static string FMS_MainMenu_ValidateForWeb_Tag = "FMSMenuItemValidateForWeb";
         public static string FMS_MainMenu_Edit_Clear_Tag = "FMSMenuItemClear";
         public static string FMSMenuHoldable = "FMSMenuHoldable";
         public static string FMSMenuItemRMBHoldCellTag = "FMSMenuItemRMBHoldCell";
         public static string FMSMenuItemRMBUnholdCellTag = "FMSMenuItemRMBUnHoldCell";
         public static string FMSMenuItemRMBUnholdAllCellsTag = "FMSMenuItemRMBUnHoldAllCells";


        /// <summary>
        /// Pieces for composing formula text. FMSOpenParen and FMSCloseParen must be used in pairs.
        /// </summary>
        public static string FMSMember = "member";
        public static string FMSOpenParen = "(";
        public static string FMSCloseParen = ")";
        /// <summary>
        /// Formatting with ACC1 gives fmValue("ACC1"). The placeholder sits inside escaped double
        /// quotes, so the argument becomes a string literal in the formula.
        /// </summary>
        public static string FMSfmValueFunctionCall = "fmValue(\"{0}\")";

        // this is to be called by another function or set to a variable.
        public static string Directive_Session_ID = "saspfs_sessionid=";
        /// <summary>
        /// Query-string pieces. The session id piece has no leading '&amp;', so it goes first and
        /// the '&amp;'-prefixed pieces follow it.
        /// </summary>
        public static string Directive_Name_DrillToDetail = "Finance_Drill_To_Detail";
        /// <summary>
        /// Each of these ends in '=' and expects its value appended directly. For example,
        /// Directive_Title followed by Budget gives "&amp;_title=Budget".
        /// </summary>
        public static string Directive_Title = "&_title=";
        public static string Directive_AddOn = "&_addon=";
        public static string Directive_DrillToDetail_Model = "&_MODEL=";
        /// <summary>
        /// This piece is "&amp;" plus two underscores; a dimension code follows it, then its own
        /// '=' and value.
        /// </summary>
        public static string Directive_DrillToDetail_Dimension_Prefix = "&__";
        #endregion


        #region FMS Excel Add-In AddInModule constants
        // Toolbar constants
        // Toolbar text of the property tag that is used by the main fms toolbar
        public static string FMSToolbarTag         = "SASSESFMSToolbar";

        // Toolbar text of the ending tag for the table to set the property tag equal to
        public static string FMSToolbarTagEnd         = "_Toolbar";

        public static string FMSMessageToDoHelp   = "TODO: Integrate in Help.";
        #region Publish and XML Constants
        /// <summary>
        /// Character_CR followed by Character_LF forms the Windows line break.
        /// </summary>
        public static string Character_CR = "\r";
        public static string Character_LF = "\n";
        public static string Character_Apostrophe = "'";
        public static string Character_DoubleQuote = "\"";
        public static string Character_Equals = "=";
        public static string Character_DoubleSpace = "  ";
        public static string Character_Ampersand = "&";
        public static string Character_LessThan = "<";
        public static string Character_GreaterThan = ">";
        /// <summary>
        /// These are the five predefined XML entities, each paired with the raw character above it.
        /// When escaping, replace '&amp;' first, or the '&amp;' inside an already-produced
        /// "&amp;lt;" becomes "&amp;amp;lt;".
        /// </summary>
        public static string Character_ApostropheEscape = "&apos;";
        public static string Character_DoubleQuoteEscape = "&quot;";
        public static string Character_AmpersandEscape = "&amp;";
        public static string Character_LessThanEscape = "&lt;";
        public static string Character_GreaterThanEscape = "&gt;";
        public static string Character_ForwardSlash = "/";
        /// <summary>
        /// Setting a cell's number format to "@" makes Excel keep the entry as text; "General" is
        /// Excel's default format.
        /// </summary>
        public static string Excel_CellFormat_Text = "@";
        public static string Excel_CellFormat_General = "General";
        public static string Excel_Function_Delimeters = "{0}+-*/%^=><&";
        /// <summary>
        /// Ticks counts 100-nanosecond intervals since DateTime.MinValue. This value is computed
        /// once, when the static fields are initialized.
        /// </summary>
        public static long Excel_Zero_Date = new DateTime(1900, 1, 1, 0, 0, 0).Ticks;

        // if your file name contains any of the characters
        //: ? * < > / \ |, the operation will not work. The max length of a filename is 255 chars.
        public static string Windows_Forbidden_File_Name_Characters = @"\?:*""<>|";
        /// <summary>
        /// The forbidden characters string above holds eight characters: backslash, ?, :, *, ",
        /// &lt;, &gt; and |. In the verbatim literal the doubled quote stands for one quote.
        /// </summary>
        public static int Windows_Max_File_Name_Length = 255;
        /// <summary>
        /// Extensions include the leading dot, unlike the DAV type names below.
        /// </summary>
        public static string Excel2003_FileFormat = ".xls";
        public static string Excel2007_FileFormat = ".xlsx";
        public static string Excel2007b_FileFormat = ".xlsb";

        /// <summary>
        /// Each display text pairs with the wildcard pattern that follows it, the shape a file
        /// dialog filter uses.
        /// </summary>
        public static string FMSxls2007 = "Excel Workbook (*.xlsb)";
        public static string FMSxls2007Ending = "*.xlsb";
        public static string FMSxls20072003 = "Excel 97-2003 Workbook (*.xls)";
        public static string FMSxls2003 = "Excel Workbook (*.xls)";
        public static string FMSxls2003Ending = "*.xls";

        /// <summary>
        /// Suffix appended to a table name for its calculated-values counterpart.
        /// </summary>
        public static string CV_Table_Appender = "_cv";

        // for print & reports
        public static string Print_Workbook_Worksheet_Temp_Name = "sasfm_print_temp";

        public static string ToDo_Text = "TODO.";  // add period so it gets translated properly.

        // DAV constants
        public static string DAV_Type       = "xls";
        /// <summary>
        /// These match the file extensions without the dot: "xls" and ".xls", "xlsb" and ".xlsb".
        /// </summary>
        public static string DAV_Type2007   = "xlsb";
        public static string DAV_Type_Xml   = "xml";

        /// <summary>
        /// Suffix that marks the web variant of a template name.
        /// </summary>
        public static string DAV_WebTemplate_Extension = "_web";

        /// <summary>
        /// This extension starts with a dot, like the Excel extensions above.
        /// </summary>
        public static string Temp_Extension = ".sestemp";

        // Op Manager Report constants
        public static string OMR_DynamicContentName = "ExcelReport-Dynamic";
        /// <summary>
        /// There are two content names: the dynamic one is the static one plus a suffix. The DAV
        /// path starts and ends with '/', so a file name can be appended directly.
        /// </summary>
        public static string OMR_StaticContentName = "ExcelReport";
        public static string OMR_DavPath = "/dav/sas/Solutions/Finance/Reports/";

        // Cell Information Control Constants
        public static string CellInformation_Resource_Plural = "Plural";
        /// <summary>
        /// Resource key parts. A key is built by joining a prefix with other parts, such as the
        /// RollUp suffix or Plural.
        /// </summary>
        public static string CellInformation_Resource_Prefix = "CellInfo";
        public static string CellInformation_Resource_RollUp_Suffix = "RollUp";
        public static string QueryFailure_Resource_Prefix = "FMSQueryFailure";

        // Table Export To HTML Constants
        public static string Table_Expand_Indicator = "+";
        /// <summary>
        /// These are one-character markers for table headers: "+" can expand, "-" can collapse, and
        /// a space keeps alignment when neither applies.
        /// </summary>
        public static string Table_Collapse_Indicator = "-";
        public static string Table_No_Navigation_Indicator = " ";
        /// <summary>
        /// Leading tabs give each level its own indent, from html at zero tabs to td at four, so
        /// the written file reads as nested.
        /// </summary>
        public static string Table_HTML_HTML_Begin = "<html>";
        public static string Table_HTML_Body_Begin = "\t<body>";
        public static string Table_HTML_Table_Begin = "\t\t<table>";
        public static string Table_HTML_TableRow_Begin = "\t\t\t<tr>";
        /// <summary>
        /// The cell opener has no closing '&gt;', so attributes can be appended before closing. For
        /// example "\t\t\t\t&lt;td" + " bgcolor=#ccccff" + " colspan=" + "2" + "&gt;" gives "&lt;td
        /// bgcolor=#ccccff colspan=2&gt;".
        /// </summary>
        public static string Table_HTML_TableData_Begin_No_Chicken_Lips = "\t\t\t\t<td";
        /// <summary>
        /// The red attribute already ends with '&gt;', so End_Chicken_Lips must not follow it or
        /// the tag would end in "&gt;&gt;". Blue has no '&gt;' and needs the closing piece.
        /// </summary>
        public static string Table_HTML_TableData_Color_Red = " bgcolor=#ff8888>";
        public static string Table_HTML_TableData_Color_Blue = " bgcolor=#ccccff";
        /// <summary>
        /// The span attributes end in '=' with no quote, so the number is appended bare, as in "
        /// rowspan=3".
        /// </summary>
        public static string Table_HTML_TableData_RowSpan = " rowspan=";
        public static string Table_HTML_TableData_ColSpan = " colspan=";
        public static string Table_HTML_TableData_Align_Right = " align=\"right\"";
        public static string Table_HTML_TableData_Align_Center = " align=\"center\"";

        /// <summary>
        /// This closes a cell opener once all attributes have been appended.
        /// </summary>
        public static string Table_HTML_End_Chicken_Lips = ">";
        public static string Table_HTML_TableData_End = "</td>";
        public static string Table_HTML_TableRow_End = "\t\t\t</tr>";
        public static string Table_HTML_Table_End = "\t\t</table>";
        public static string Table_HTML_Body_End = "\t</body>";
        public static string Table_HTML_HTML_End = "</html>";
        public static string Table_HTML_File = @"C:\ExportHTMLTable.html";
        /// <summary>
        /// The meta tag declares UTF-8, so the file must be written in that encoding for the
        /// declaration to hold.
        /// </summary>
        public static string Table_HTML_Meta_Charset_UTF8 = "<META http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />";


        // Publish Constants
        public static string XML_workbook_open = "<?xml version=\"1.0\" encoding=\"{0}\"?>"
         + "<workbook xmlns='urn:schemas-com-sas:solutions-fm-web-template-1.0'>\n";


        /// <summary>
        /// The opener above takes the encoding name in {0}, for example "utf-8", and declares the
        /// template namespace on the root element; this closing tag ends the document.
        /// </summary>
        public static string XML_workbook_close = "</workbook>\n";
        
        public static string XML_worksheets_open = "<worksheets>";
        /// <summary>
        /// This is the alternate opener that writes a tabSelector element right after
        /// &lt;worksheets&gt;; either opener closes with XML_worksheets_close.
        /// </summary>
        public static string XML_worksheets_open_tabSelector = "<worksheets><tabSelector>true</tabSelector>";

        public static string XML_worksheets_close = "</worksheets>";
        
        /// <summary>
        /// Some openers and closers end in "\n" and others do not, so line breaks in the output
        /// follow these strings rather than a single rule.
        /// </summary>
        public static string XML_worksheet_open = "<worksheet>\n";

        public static string XML_worksheet_close = "</worksheet>\n";

        public static string XML_section_open = "<section>";
        
        public static string XML_section_close = "</section>";

        public static string XML_table_open = "<table>\n";

        public static string XML_table_close = "</table>\n";

        public static string XML_row_open = "<row>";

        public static string XML_row_close = "</row>\n";

        public static string XML_cell_open = "<cell>";

        public static string XML_cell_close = "</cell>";

        /// <summary>
        /// An empty cell written as one self-closed element, in place of an open and close pair.
        /// </summary>
        public static string XML_CELL_COMPLETE = "<cell/>";
        
        public static string XML_link_open = "<link>";

        public static string XML_link_close = "</link>";

        public static string XML_cell_address_open = "<address>";

        public static string XML_cell_address_close = "</address>";
        
        public static string XML_cell_display_open = "<display>";

        public static string XML_cell_display_close = "</display>";

        public static string XML_font_open = "<font>";

        public static string XML_font_close = "</font>";

        public static string XML_font_size_open = "<size>";

        public static string XML_font_size_close = "</size>";

        public static string XML_font_bold_open = "<bold>";

        public static string XML_font_bold_close = "</bold>";

        public static string XML_name_open = "<name>";

        public static string XML_name_close = "</name>";

        public static string XML_font_color_open = "<color>";

        public static string XML_font_color_close = "</color>";

        public static string XML_cell_background_open = "<background>";

        public static string XML_cell_background_close = "</background>";

        public static string XML_cell_height_open = "<height>";

        public static string XML_cell_height_close = "</height>";

        public static string XML_cell_width_open = "<width>";

        public static string XML_cell_width_close = "</width>";

        public static string XML_tabs_open = "<tabs>";

        public static string XML_tabs_close = "</tabs>\n";

        public static string XML_tab_open = "<tab>";

        public static string XML_tab_close = "</tab>";

        public static string XML_tab_default = "<default>true</default>";

        public static string XML_isOlap = "<isOlap>true</isOlap>\n";

        /// <summary>
        /// Book XML goes inside a CDATA section, so it needs no escaping. It must not contain
        /// "]]&gt;", which would end the section early.
        /// </summary>
        public static string XML_BookXML_open = "<book_xml><![CDATA[";
        public static string XML_BookXML_close = "]]></book_xml>";
        public static string XML_id_open = "<id>";
        public static string XML_id_close = "</id>";

        /// <summary>
        /// These hold the span counts for a published cell, the XML counterpart of the HTML span
        /// attributes.
        /// </summary>
        public static string XML_rowSpan_open = "<rowspan>";
        public static string XML_rowSpan_close = "</rowspan>";

        public static string XML_colSpan_open = "<colspan>";
        public static string XML_colSpan_close = "</colspan>";

        // calculated member definitions
        public static string XML_calculatedMembers_open = "<calculatedMembers>";
        /// <summary>
        /// Each calculated member element carries code, dimTypeCode, cubeCode and formula children,
        /// the same four fields as CalculatedMember_Column.
        /// </summary>
        public static string XML_calculatedMembers_close = "</calculatedMembers>\n";
        
        public static string XML_calculatedMember_open = "<calculatedMember>";
        public static string XML_calculatedMember_close = "</calculatedMember>\n";

        public static string XML_code_open = "<code>";
        public static string XML_code_close = "</code>";

        public static string XML_dimTypeCode_open = "<dimTypeCode>";
        public static string XML_dimTypeCode_close = "</dimTypeCode>";

        public static string XML_cubeCode_open = "<cubeCode>";
        public static string XML_cubeCode_close = "</cubeCode>";

        public static string XML_formula_open = "<formula>";
        public static string XML_formula_close = "</formula>";

        public static string XML_tabId_open = "<tabId>";
        public static string XML_tabId_close = "</tabId>";

        // worksheets don't have tab info anymore
        public static string XML_worksheetId_open = "<worksheetId>";
        /// <summary>
        /// Worksheet ids use their own element and the "ws" prefix below, separate from tabId and
        /// its "tab" prefix.
        /// </summary>
        public static string XML_worksheetId_close = "</worksheetId>";

        // worksheets don't have tab info anymore.  These are used for HBR navitivity
        public static string XML_worksheetIdPrefix = "ws";
        /// <summary>
        /// Prefixes are joined to a number to form an id, for example "ws" and 2 give "ws2".
        /// </summary>
        public static string XML_tabIdPrefix = "tab";


        #endregion

        #region General

        /// <summary>
        /// Values run from 1 to 4, one per column of the four-wide block from
        /// HiddenWorksheet_CalculatedMember_Column_Start to _End.
        /// </summary>
        public enum CalculatedMember_Column : int
        {
            Code = 1
          , DimTypeCode = 2
          , Formula = 3
          , CubeCode = 4
        }

        // Member Browser Members Exchange prefix used by sort and filter calls
        // Use if and only if slicer member was NOT dragged into the worksheet
        public static string FMIGNORE = "FMIGNORE";

        /// <summary>
        /// A help link joins the file name, a topic and the extension; for example winspread gives
        /// "fmsxla.hlp/winspread.htm". The trailing '/' on the name is what separates it from the
        /// topic.
        /// </summary>
        public static string HelpFile_Name = "fmsxla.hlp/";
        
        public static string HelpFile_Extension = ".htm";

        #region Help File Link Parts

        /// <summary>
        /// Topic names are lowercase and carry no extension; HelpFile_Extension supplies it.
        /// </summary>
        public static string HelpTopic_WinCopyTable = "wincopytable";

        public static string HelpTopic_WinPrint = "winprint";

        public static string HelpTopic_WinWeightedSpread = "winweightedspread";

        public static string HelpTopic_WinPatternSpread = "winpatternspread";

        // both PowerBuilder and the Excel Add-In use winothervbf file for main help topic
        // the winothervbf page is shared, so we call the xlaoverview page first followed by the
        // xlafetures bookmark

        public static string HelpTopic_XLAOverView = "xlaoverview";

        public static string HelpTopic_WinSpread = "winspread";

        public static string HelpTopic_WinAdjustValues = "winadjustvalues";

        #endregion

        /// <summary>
        /// This value is message text rather than a resource key.
        /// </summary>
        public static string FMSCurrencyOnExport                   = "Currency is in the cube but is NOT first in slicers or others!";

        // new remains public
        public static string Excel_Old_Toolbar_Name = "FMS Toolbar";
        /// <summary>
        /// Fallback name when none is given.
        /// </summary>
        public static string FinanceDTO_No_Name = "NoName";


		// New VSTO Worksheets with hidden columns and built in map
        public static int HiddenWorksheet_MeasureValidation_Column_Start = 12;
        /// <summary>
        /// Column layout of the hidden worksheet. In each group, Columns equals End minus Start
        /// plus 1: here 12 to 12 gives 1, and 15 to 15 below also gives 1.
        /// </summary>
        public static int HiddenWorksheet_MeasureValidation_Column_End = 12;
        public static int HiddenWorksheet_MeasureValidation_Columns = 1;

        public static int HiddenWorksheet_CalculatedValue_Column_Start = 15;
        public static int HiddenWorksheet_CalculatedValue_Column_End = 15;
        public static int HiddenWorksheet_CalculatedValue_Columns = 1;

        public static int HiddenWorksheet_HiddenCalculatedValue_Column_Start = 20;
        public static int HiddenWorksheet_HiddenCalculatedValue_Column_End = 23;
        /// <summary>
        /// 20 to 23 gives 4 columns, matching the four values of HiddenCalculatedValue_Column. The
        /// groups at 12, 15, 20 to 23, 45, 52, 60 to 63, 85 and 95 do not overlap, so moving one
        /// requires checking the others.
        /// </summary>
        public static int HiddenWorksheet_HiddenCalculatedValue_Columns = 4;

        public static int HiddenWorksheet_HiddenCalculatedValue_Scratch_Column_Start = 45;
        /// <summary>
        /// The scratch area starts at 45, and the put cache is the single column 52.
        /// </summary>
        public static int HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start = 52;
        public static int HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_End = 52;
        public static int HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Columns = 1;

        public static int HiddenWorksheet_CalculatedMember_Column_Start = 60;
        public static int HiddenWorksheet_CalculatedMember_Column_End = 63;
        /// <summary>
        /// 60 to 63 gives 4 columns, one per CalculatedMember_Column value.
        /// </summary>
        public static int HiddenWorksheet_CalculatedMember_Columns = 4;
        /// <summary>
        /// Scratch space for calculated members starts after the four-column block, leaving a gap
        /// up to 85.
        /// </summary>
        public static int HiddenWorksheet_CalculatedMember_Scratch_Column_Start = 85;

        /// <summary>
        /// Validation uses a single column, with the calculated member formula in row 1.
        /// </summary>
        public static int HiddenWorksheet_Validation_Column = 95;
        public static int HiddenWorksheet_Validation_CalculatedMember_Formula_Row = 1;

		/// <summary>
		/// Excel allows a cell indent level from 0 to 15.
		/// </summary>
		public static int Excel_MaxIndent = 15;

        /// <summary>
        /// Values 0 to 6 name the formula kinds, and UnknownFormulaMethod, 7, is last and serves as
        /// the fallback for anything else.
        /// </summary>
        public enum FMSClientCalculatedMemberFormula : int
        {
            Member = 0
          , fmValue = 1
          , fmCode = 2
          , fmProperty = 3
          , fmRate = 4
          , fmXRate = 5
          , fmCXRate = 6
          , UnknownFormulaMethod = 7
          
        }

        /// <summary>
        /// Values 1 to 4 map to the four columns from
        /// HiddenWorksheet_HiddenCalculatedValue_Column_Start to _End.
        /// </summary>
        public enum HiddenCalculatedValue_Column : int
        {
            Crossing = 1
          , Formula = 2
          , CDAPut = 3
          , TableName = 4
        }


		/// <summary>
		/// Six values numbered from 1; no column range constants for this group appear here.
		/// </summary>
		public enum HiddenDrilltoOPDetail_Column : int
		{
			DrillToDetailWorkbook = 1
          , ServerInfo = 2
          , BookMark = 3
          , FactId = 4
          , DimensionCodes = 5
          , MemberCodes = 6
		}

        // new remains public
        public static string FMSMenuItemNavigatetag = "FMSMenuItemNavigate";
        /// <summary>
        /// Navigation tags; like the other tag groups, they mix two prefix styles.
        /// </summary>
        public static string FMSMenuItemExpandtag = "FMSMenuItemExpand";
        public static string FMSMenuItemCollapsetag = "FMSMenuItemCollapse";
        public static string FMSMenuItemDrillDetailtag = "SASSESFMSRMBNavigationDrillDetail";
        public static string FMSMenuItemDrillDowntag = "FMSMenuItemDrillDown";
        public static string FMSMenuItemDrillUptag = "FMSMenuItemDrillUp";
          
        public static string FMSMenuItemReverseNavigationDirectiontag = "SASSESFMSRMBNavigationReverseNavigationDirection";
        public static string FMSMenuItemHideMembertag = "FMSMenuItemHideMember";
        public static string FMSMenuItemExpandAlltag = "FMSMenuItemExpandAll";

        /// <summary>
        /// This tag value does not follow the naming pattern of the tags around it.
        /// </summary>
        public static string FMSMenuItemRMB2007Logintag = "LoginTAG";

       
        // Screen Tips
        public static string FMSScreenTipPublish              = "FMSScreenTipPublish";
        /// <summary>
        /// Screen tip keys, each equal to its field name.
        /// </summary>
        public static string FMSScreenTipCheckOut             = "FMSScreenTipCheckOut";
        public static string FMSScreenTipPublishMenu          = "FMSScreenTipPublishMenu";
        public static string FMSScreenTipSave                 = "FMSScreenTipSave";
        public static string FMSScreenTipInsert               = "FMSScreenTipInsert";
        public static string FMSScreenTipEdit                 = "FMSScreenTipEdit";
        public static string FMSScreenTipProperties           = "FMSScreenTipProperties";

        public static string FMSScreenTipRefresh              = "FMSScreenTipRefresh";
        public static string FMSScreenTipRefreshAll           = "FMSScreenTipRefreshAll";
        public static string FMSScreenTipNavigate             = "FMSScreenTipNavigate";
      
        public static string FMSScreenTipMembers              = "FMSScreenTipMembers";
        public static string FMSScreenTipPivot                = "FMSScreenTipPivot";
        public static string FMSScreenTipFilter               = "FMSScreenTipFilter";
        public static string FMSScreenTipCellInfo             = "FMSScreenTipCellInfo";

        public static string FMSScreenTipData                 = "FMSScreenTipData";
        public static string FMSScreenTipForecast             = "FMSScreenTipForecast";
        public static string FMSScreenTipCopyData             = "FMSScreenTipCopyData";

        public static string FMSMenuItemRMBDetailstag                = "FMSMenuItemRMBDetails";
        public static string FMSMenuItemRMBNewtag                    = "FMSMenuItemRMBNew";
        public static string FMSMenuItemRMBSupplementalGrouptag      = "FMSMenuItemRMBSupplementalGroup";
        public static string FMSMenuItemRMBSuppEdittag               = "FMSMenuItemRMBSuppEdit";
        public static string FMSMenuItemRMBDeletetag                 = "FMSMenuItemRMBDelete";
        public static string FMSMenuItemGenericSuppText              = "FMSMenuItemGenericSuppText";
        public static string FMSMenuItemGenericGroupName             = "FMSMenuItemGenericGroupName";
        public static string FMSMenuItemHCM = "SAS Human Capital Management";

        public static string FMSMenuItemRMBSuppCopytag               = "FMSMenuItemRMBSuppCopy";
        public static string FMSMenuItemRMBSuppPastetag              = "FMSMenuItemRMBSuppPaste";


        // Table.cs
        public static int FMSCloseLastWorkbookThreadSleep = 5000;
        /// <summary>
        /// The two values are plain ints; their units depend on the code that reads them.
        /// </summary>
        public static int FMSCloseLastWorkbookThreadEnd = 300;

        /// <summary>
        /// Values 0 to 5. The three uneven splits differ only in which of three periods gets the
        /// larger share, as the trailing comments give it.
        /// </summary>
        public enum SpreadType : int
        {
            Even = 0,
            Uneven544 = 1, // 5/4/4
            Uneven454 = 2, // 4/5/4
            Uneven445 = 3, // 4/4/5
            Weighted  = 4,
            Pattern   = 5

        };

        /// <summary>
        /// Text marking a template that has not been set up.
        /// </summary>
        public static string UNINITIALIZED_TEMPLATE = "UNINITIALIZED TEMPLATE";

            #endregion
        #endregion
        #endregion

        #region Office 2007 

        // Args for pushing settings off to Excel
         
        public static long ExcelSettingsChange_None             = 0;
        /// <summary>
        /// Single-bit flags meant to be combined. For example, EnableEvents | Calculation is
        /// 0x0005, and (mask &amp; flag) != 0 tests one of them.
        /// </summary>
        public static long ExcelSettingsChange_EnableEvents     = 0x0001;
        public static long ExcelSettingsChange_ScreenUpdating   = 0x0002;
        public static long ExcelSettingsChange_Calculation      = 0x0004;
        public static long ExcelSettingsChange_HoldCDA          = 0x0008;

        /// <summary>
        /// OR of the four flags, 0x000F or 15. A new flag must be a new bit and also be added here.
        /// </summary>
        public static long ExcelSettingsChange_All = ExcelSettingsChange_EnableEvents 
                                                    | ExcelSettingsChange_ScreenUpdating
                                                    | ExcelSettingsChange_Calculation
                                                    | ExcelSettingsChange_HoldCDA;

        /// <summary>
        /// Suffixes appended to a data table's name, for the worksheet and for the pivot table.
        /// </summary>
        public static string WorksheetNameExtension_DataTable = "_WS";
        public static string PivotTableNameExtension_DataTable = "_PivotTable";

		/// <summary>
		/// The two batch publish modes, as strings.
		/// </summary>
		public static string BatchPublishFile     = "File";
		public static string BatchPublishEmbedded = "Embedded";
        /// <summary>
        /// Form status values are uppercase, so comparisons must match case or ignore it.
        /// </summary>
        public static string FormStatus_Submitted   = "SUBMITTED";
        public static string FormStatus_Submittable = "SUBMITTABLE";


	// New VBA/VSTO Changed Functionalty

        public static string Office12 = "12.0";
        /// <summary>
        /// Office version numbers as they appear in registry paths.
        /// </summary>
        public static string Office14 = "14.0";
        public static string Office15 = "15.0";
        public static string Office16 = "16.0";
        public static string Office19 = "19.0";
        /// <summary>
        /// {0} takes one of the version strings; with Office14 this gives
        /// "Software\Microsoft\Office\14.0\Excel\InstallRoot".
        /// </summary>
        public static string ExcelInstallRoot = @"Software\Microsoft\Office\{0}\Excel\InstallRoot";
		#endregion

        #region New 2012 Items
		/// <summary>
		/// Style names; each pairs with a palette index and an RGB triple below.
		/// </summary>
		public static string Pallete_Header_Name            = "Finance_Header";
		public static string Pallete_Error_Name             = "Finance_Error";
		public static string Pallete_Data_Entry_Name        = "Finance_DataEntry";
        public static string Pallete_Data_Writable_Name     = "Finance_DataWritable";
        public static string Pallete_Data_Held_Name  = "Finance_DataHeld";

		/// <summary>
		/// Positions in Excel's 56-color workbook palette, all between 1 and 56.
		/// </summary>
		public const int Pallete_Header_Index              = 37;
		public const int Pallete_Error_Index               = 22;
		public const int Pallete_Data_Entry_Index          = 15;
        public const int Pallete_Data_Writable_Index       = 36;
        public const int Pallete_Data_Held_Index           = 51;

        /// <summary>
        /// Excel's Color property packs a color as R + 256*G + 65536*B. For the header this is 204
        /// + 58624 + 16711680 = 16770508.
        /// </summary>
        public const int Header_Color_R = 204;
        public const int Header_Color_G = 229;
        public const int Header_Color_B = 255;

        /// <summary>
        /// Error cells use this triple and palette index 22.
        /// </summary>
        public const int Error_Color_R = 255;
        public const int Error_Color_G = 224;
        public const int Error_Color_B = 224;

        /// <summary>
        /// Data entry cells use this triple, all three channels equal, and palette index 15.
        /// </summary>
        public const int Data_Entry_Color_R = 239;
        public const int Data_Entry_Color_G = 239;
        public const int Data_Entry_Color_B = 239;

        /// <summary>
        /// Writable cells use this triple and palette index 36.
        /// </summary>
        public const int Data_Writable_Color_R = 255;
        public const int Data_Writable_Color_G = 255;
        public const int Data_Writable_Color_B = 204;

        /// <summary>
        /// Held cells use this triple and palette index 51.
        /// </summary>
        public const int Data_Held_Color_R = 204;
        public const int Data_Held_Color_G = 204;
        public const int Data_Held_Color_B = 255;
		#endregion
	}

}
