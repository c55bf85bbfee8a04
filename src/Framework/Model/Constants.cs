using System;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>The framework's model constants. Enums nested here are also reached by bare name via `using static`.</summary>
    public class Constants
    {
        public const string Character_Space = " ";
        /// <summary>No form set or form chosen (a target provider without an override).</summary>
        public const int invalidFormSetID = -1;
        public const int invalidFormID = -1;
        /// <summary>createIMAP statuses: the server's IMAPStatus codes.</summary>
        public enum IMAPCreationResult { FM_IMAP_SUCCESS = Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.IMAPStatus.SUCCESS }
        public const string Character_CommaSpace = ", ";
        public const string CRLF = "\r\n";
        public const string Key_Separator = "|";
        /// <summary>Appended to a member code to name its virtual child (the parent's own value).</summary>
        public const string VirtualChild_Suffix = "_VC";
        public const long TICKS_PER_SECOND = TimeSpan.TicksPerSecond;

        // The workbook's book XML: the version written now and the versions the reader still converts.
        public const int XML_Book_Version_40 = 40;
        public const int XML_Book_Version_40x = 401;
        public const int XML_Book_Version_41 = 410;
        public const int XML_Book_Version_42 = 420;
        public const int XML_Book_Version_43 = 430;
        public const int XML_Book_Version_44 = 440;
        public const int XML_Book_Version_52R = 520;
        public const int XML_Book_Version_53 = 530;
        public const int XML_Book_Version = 540;
        public const string XML_Book_Version_String = "5.4";

        // Which committed write-back records to synchronise (bit flags).
        public const int WBM_NoSupp = 1;
        public const int WBM_supp = 2;
        public const int WBM_suppdependencies = 4;
        public const int WBM_SuppAndItsDependencies = WBM_supp | WBM_suppdependencies;
        public const int WBM_All = WBM_NoSupp | WBM_SuppAndItsDependencies;

        // Frequency members and dimension codes
        public const string Frequency_PA_Member = "PA";
        public const string Frequency_PTD_Member = "PTD";
        public const string Frequency_YTD_Member = "YTD";
        public const string Frequency_Dimension_Code_Client = "FREQ";
        public const string Frequency_Dimension_Code_Server = "FREQUENCY";

        // Member property pseudo members
        public const int FMSMemberPropertyAllID = -2;
        public const int FMSMemberPropertyNAID = -3;
        public const string FMSMemberPropertyNACode = "_NA_";

        public const string SupplementalTableCubeCodeAppender = "_SUPP_";
        public const string QueryEntity_includeLeavesRollups_none = "none";
        public const string ODCSQueryLogConfig = "\\ODCSQueryLog.config";
        public const string SQL_Date_Format = "yyyy-MM-dd";
        public const string SQL_Timestamp_Format = "yyyy-MM-dd HH:mm:ss";
        public const int NullForm = -1;

        // Cell rules: bits of a rule's level and of the rule mask (the server's CellRuleBits); protection types
        public const int CELL_HELD_FORM_SET = 1;
        public const int CELL_HELD_FORM = 2;
        public const int CELL_PROTECTION_FORM = 4;
        public const int CELL_VISIBILITY_NON_TABLE = 8;
        public const int CELL_PROTECTION_ALL = CELL_PROTECTION_FORM;
        public const int CELL_ALL = 15;
        public const int CELL_PROTECTION_PROTECT_TYPE_READ = 0;
        public const int CELL_PROTECTION_PROTECT_TYPE_WRITE = 1;
        public const int CELL_PROTECTION_PROTECT_BLOCK_RULETYPE = 1;

        // Server capabilities (capability strings of the logged-on session)
        public const string CapFormAdmin = "CapFormAdmin";
        public const string CapSubmitForms = "CapSubmitForms";
        public const string CapExcelReporting = "CapExcelReporting";

        /// <summary>The crossing mode that comments use to find a cell's crossing.</summary>
        public const CrossingQueryMode commentCrossingQueryMode = CrossingQueryMode.GENERIC;

        /// <summary>How Query.getCrossing builds the tuples of a coordinate.</summary>
        public enum CrossingQueryMode
        {
            GENERIC = 0, MD_CROSSING, HierarchiesAndMembers,
            CONTEXT_READ, CONTEXT_WRITE, Write, write = Write, WritableCheck, FlagWriteable,
            PERMIT_PARTIAL_CROSSINGS, ALLOW_MUTATION, IGNORE_CROSSINGS_WITH_ZERO_COORDINATES, CHUNK_TYPE_DATA_OR_SLICE,
            TOP_MEMBERS_FOR_ROW_HIERARCHIES, TOP_MEMBERS_FOR_COL_HIERARCHIES, CalculatedMemberQuery,
            UNFILTERED_HIERARCHIES, PARTIALLY_FILTERED_HIERARCHIES, AddIn_FindTupleInCrossing,
        }

        public enum WorkflowMethod
        {
            NONE = 0, WORKFLOW_METHOD_NONE = 0,
            TopDown, WHOLESALE, CENTRAL, APPROVALS, BASED_ON_FORM, FROM_SCRATCH, SpecifyExistingVersion,
            WM_ASSIGNMENT_USER, WM_ASSIGNMENT_POWER_USER,
        }

        public enum BudgetMode { FORM = 0, clientv2, createv3, BM_WITH_FORM, Overlay = BM_WITH_FORM, NONTIME_ROLLUP_DISAGGREGATION }

        public enum MemberWriteability
        {
            CELLWRITE_WRITEABLE = 0, WRITABLE = 0, writeable = 0, UNLOCKED = 0, Default = 0,
            WRITEABLE_MUST, ADJUSTABLE, conditionallyWriteable, RollUpAllowed, writPsARowGp, UNMANAGEDDETAIL,
            NON_WRITEABLE, SYSTEM_READ_ONLY, CELLWRITE_LOCKED_BY_FORMULA, CELLWRITE_LOCKED_BY_XFORM,
            CELLWRITE_LOCKED_BY_WRITE_COMPLETE, CELLWRITE_WRITE_COMPLETE, REPLACED_BY_CLIENT_CALC_MBR,
            SUPPLEMENTAL_ACCOUNT_NOT_SUPPLEMENTED, SUPPLEMENTAL_NO_DETAIL_MEMBERS,
        }

        /// <summary>Dimension type roles (the ids of DimensionTypeRoles).</summary>
        public enum DimensionTypeRole { NONE = 0, Account = 1, Measure = 3, Currency = 5, Rate_Type = 7, Time = 11, Frequency = 18 }

        /// <summary>Member roles: the dimension type role of a member's hierarchy (ids of DimensionTypeRoles).</summary>
        public enum MemberRole { NONE = 0, ACCOUNT = 1, ANALYSIS = 2, MEASURE = 3, ORGANIZATION = 4, CURRENCY = 5, SOURCE = 6, RATE_TYPE = 7, NON_FINANCIAL = 8, TIME = 11, FREQUENCY = 18 }

        public enum CellTypes { DATA = 0, DATA_ROLLUP, TEXT_HEADER, HIERARCHY_ROLLUP, MEMBER_ROLLUP }

        public enum CellErrorCodes { NO_ERROR = 0, FORM_PROTECTED, NULL_DATA_CHUNK, AW_NO_RIGHTS, CELLERRORCODE_FORMULAEVALUATION }

        /// <summary>The axes of a table.</summary>
        public enum Axis { Main = 0, Rows, Columns, SlicersWalls }
    }

    /// <summary>Dimension type role ids as the server numbers them (DimensionDTO.dimensionTypeRole).</summary>
    public static class DimensionTypeRoles
    {
        public const int AccountRoleId = 1;
        public const int AnalysisRoleId = 2;
        public const int MeasureRoleId = 3;
        public const int OrganizationRoleId = 4;
        public const int CurrencyRoleId = 5;
        public const int SourceRoleId = 6;
        public const int RateTypeRoleId = 7;
        public const int NonFinancialRoleId = 8;
        public const int TimeRoleId = 11;
        public const int FrequencyRoleId = 18;
        /// <summary>The detail lines of supplemental schedules.</summary>
        public const int DetailRoleId = 20;
    }

    /// <summary>
    /// Product states of the client (what the open workbook is and what the user may do with it). The numbers of the
    /// book kinds are the add-in's product numbers: 601 report, 602 data entry form, 603 design, 604 report building.
    /// </summary>
    public enum ProductState
    {
        NO_SERVER = 0, StateLoggedOutClient = NO_SERVER, COM_DISABLED = 1,
        fmsReport = 601, FUNCTIONAL = 602, fmsDesign = 603, fmsBuilding = 604,
        READ_ONLY_FUNCTIONAL = 605, OFFLINE_FUNCTIONAL = 606, PROTECT_FUNCTIONAL = 607, SAFE_VISIBILITY = 608,
        OFFLINE_CREATE = 610, OFFLINE_MODIFY, OFFLINE_CAPTURE, OFFLINE_PROTECTION_CREATE, OFFLINE_VISIBILITY_CREATE,
        UPLOAD_READ_ONLY = 620, CLIENTCALC_OFFLINE, VIEWSINGLE, VIEWSERIES, COMPARISON,
        PROD_STATE_CLIENT_MODIFYING_FORM_MODEL_PROTECTION_MAP = 630, PROD_STATE_CLIENT_MODIFYING_FORM_MODEL_VISIBILITY_MAP,
        PROD_STATE_CLIENT_CALCULATING, PROD_STATE_CLIENT_CALCULATING_WITH_EXISTING_DATA,
        // The book states under the names the protection map reads: a new form, a form attached to its server form,
        // a book of queries disconnected from any form, a read-only (submitted) data form.
        BookNew = OFFLINE_CREATE, BookAttached = OFFLINE_MODIFY, BookDisconnected = COM_DISABLED, BookSubmitted_DF = UPLOAD_READ_ONLY,
        BookSubmitted_FS = 644,
        WHILE_FORM_SUBMITTED_DEFINE = 650, WHILE_FORM_SUBMITTED_DEFINE_VIS, WHILE_FORM_SUBMITTED_EDIT, WHILE_FORM_SUBMITTED_VIEW,
    }

    /// <summary>The server-related product states under their FMS names.</summary>
    public static class FMSConstants
    {
        public const ProductState NO_SERVER = ProductState.NO_SERVER;
        public const ProductState FUNCTIONAL = ProductState.FUNCTIONAL;
        public const ProductState READ_ONLY_FUNCTIONAL = ProductState.READ_ONLY_FUNCTIONAL;
        public const ProductState OFFLINE_FUNCTIONAL = ProductState.OFFLINE_FUNCTIONAL;
        public const ProductState PROTECT_FUNCTIONAL = ProductState.PROTECT_FUNCTIONAL;
        public const ProductState SAFE_VISIBILITY = ProductState.SAFE_VISIBILITY;
    }

    /// <summary>How a menu or toolbar button shows (the two client state versions name them differently).</summary>
    public enum ItemButtonState
    {
        BTN_STATE_DEFAULT = 0, UNDEFINED = 0,
        BTN_STATE_DISABLED = 1, DISABLED_2 = 1, StateDisabled = 1,
        BTN_STATE_HIDDEN = 2, DISABLED_3 = 2,
        BTN_STATE_DOWN = 3,
    }

    /// <summary>The answers of a state provider (StateProvider.itemReturnState / itemButtonState) as numbers.</summary>
    public static class ClientState
    {
        public const int ClientStateEnabled = (int)ItemReturnState.ENABLED;
        public const int ClientStateDisabled = (int)ItemReturnState.DISABLED;
        public const int ClientStateButtonDown = (int)ItemButtonState.BTN_STATE_DOWN;
    }

    public enum ItemReturnState { DISABLED = 0, ENABLED = 1 }

    public enum ConnectionState
    {
        NOT_LOGGED_ON = 0, ERROR, LOGGEDON, LOGGED_ON_NORMAL = LOGGEDON, LOGGEDON_DISABLE_MENUES, LOGGED_ON_DRILL_TO_DETAIL,
        OFFLINE, LOGGED_ON_OFFLINE = OFFLINE, StateConnectionWasLost, cs,
    }

    public enum TrustedLevel { Untrusted = 0, SAVE_SUPPLEMENTAL, Trusted }

    /// <summary>Excel versions (the number is Excel's major version).</summary>
    public enum OfficeVersion { Unknown = 0, Excel11 = 11, Excel2003 = 11, Office2003 = 11, OFFICE_2003 = 11, Excel12 = 12, Excel14 = 14, Excel15 = 15, Excel16 = 16 }

    /// <summary>Progress codes of a capture/publish run.</summary>
    public enum CaptureProgressCodes { NONE = 0, PUBLISH_IMAP = 1 }

    /// <summary>The right-click (table) menu items of a table.</summary>
    public static class ControllerConstants
    {
        public const int MENU_ITEM_COPY_TABLE = 1;
        public const int MENU_ITEM_EXPORT_OPENFORUM = 2;
        public const int MENU_ITEM_CREATE_CHART = 3;
        public const int MENU_ITEM_ADJUST_VALUES = 4;
        public const int MENU_ITEM_ENHANCED_SPREAD = 5;
        public const int MENU_ITEM_REPEAT_SPREAD = 6;
        public const int MENU_ITEM_UNASSIGN = 7;
        public const int MENU_ITEM_TABLE_ALLOCATE = 8;
        public const int MENU_ITEM_TABLE_ALLOCATION_WEIGHTING = 9;
        public const int MENU_ITEM_REALLOC = 10;
        public const int MENU_ITEM_TABLE_REALLOC = 11;
        public const int MENU_ITEM_SHOW_MEMBERS = 12;
        public const int MENU_ITEM_FILTER_MEMBERS = 13;
        public const int MENU_ITEM_UNFILTER_MEMBERS = 14;
        public const int MENU_ITEM_PIVOT = 15;
        public const int MENU_PROTECT_CELL = 16;
        public const int MENU_ITEM_CELL_PROTECT = 17;
        public const int MENU_ITEM_CELL_UNPROTECT = 18;
        public const int MENU_HOLD_CELL = 19;
        public const int MENU_ITEM_CELL_HOLD = 20;
        public const int MENU_ITEM_CELL_UNHOLD = 21;
        public const int MENU_ITEM_SHOW_INFORMATION = 22;
        public const int MENU_ITEM_SHOW_DETAILS = 23;
        public const int MENU_ITEM_ACTION = 24;
        public const int MENU_ITEM_SAVE_MODIFICATIONS = 25;
        public const int MENU_CLEAR = 26;
        public const int MENU_ITEM_REMOVEMODIFICATIONS = 27;
        public const int MENU_ITEM_REMOVEALLMODIFICATIONS = 28;
        public const int MENU_ITEM_SHOW_TABLE_PROPERTIES = 29;
        public const int MENU_ITEM_SHOW_CALCULATED_MEMBERS = 30;
        public const int MENU_ITEM_FORMAT_MEMBERS = 31;
        public const int MENU_ITEM_SORT_ASCENDING = 32;
        public const int MENU_ITEM_SORT_DESCENDING = 33;
        public const int MENU_ITEM_SORT_NONE = 34;
        public const int MENU_ITEM_SAVE_SUPPLEMENTAL = 35;
        public const int MENU_DETAIL = 36;
        public const int MENU_ITEM_RMB_NEW = 37;
        public const int MENU_ITEM_RMB_DELETE = 38;
        public const int MENU_ITEM_SUPP_EDIT = 39;
        public const int MENU_ITEM_SUPP_COPY = 40;
        public const int MENU_ITEM_SUPP_PASTE = 41;
        /// <summary>Custom actions are numbered from here on (start + index of the action).</summary>
        public const int MENU_ITEM_EXECUTE_ACTIONS_START = 1000;
    }
}
