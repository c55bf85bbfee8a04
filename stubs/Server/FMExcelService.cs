// Stand-in for the financial planning server (replacement, in process): the FM Excel service as the client
// framework reaches it: its interface and request/response/DTO types. The behaviour is in
// FMExcelServiceImpl.cs, working on the data of FMServer (FMServer.cs).
//
// Usage: a session's service is `FMServerSession.getFMExcelService()` (see FMServer.cs for the whole note).
// Every call that finds no session (logged off or expired) throws InvalidOperationException.
// Member, dimension (= dimension type) and cube ids are those of the ODCS metadata (Server.ODCS).
using System;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace Com.Sas.Ses.OfficeIntegration.Model.FMExcelService
{
    /// <summary>The FM Excel service of one session.</summary>
    public interface FMExcelServiceInterface
    {
        // ---- forms ----
        getFormResponse getForm(getFormRequest request);
        getFormSetResponse getFormSet(getFormSetRequest request);
        getFormIDOResponse getFormIDO(getFormIDORequest request);
        isFormEditableResponse isFormEditable(isFormEditableRequest request);
        isFormLockedResponse isFormLocked(isFormLockedRequest request);
        lockFormResponse lockForm(lockFormRequest request);
        unlockFormResponse unlockForm(unlockFormRequest request);
        userHasTemplateLockedResponse userHasTemplateLocked(userHasTemplateLockedRequest request);
        checkOutFormResponse checkOutForm(checkOutFormRequest request);
        void checkInForm(checkInFormRequest request);
        void updateFormSetCellRules(updateFormSetCellRulesRequest request);

        // ---- templates ----
        getFormTemplateResponse getFormTemplate(getFormTemplateRequest request);
        createFormTemplateResponse createFormTemplate(createFormTemplateRequest request);
        void updateFormTemplate(updateFormTemplateRequest request);
        void removeFormTemplate(removeFormTemplateRequest request);
        int[] getUserFormTemplateMemberIds(getUserFormTemplateMemberIdsRequest request);

        // ---- supplemental schedules ----
        getSupplementalScheduleIdResponse getSupplementalScheduleId(getSupplementalScheduleIdRequest request);
        getSupplementalSchedulesResponse getSupplementalSchedules(getSupplementalSchedulesRequest request);
        saveSupplementalRowsResponse saveSupplementalRows(saveSupplementalRowsRequest request);
        void setSupplementalDetailsScope(setSupplementalDetailsScopeRequest request);
        getSupplementalCellDetailsResponse getSupplementalCellDetails(getSupplementalCellDetailsRequest request);

        // ---- cell details (the leaf facts under a crossing) ----
        getCellDetailsResponse getCellDetails(getCellDetailsRequest request);

        // ---- allocation (computed on the stored values, written back) ----
        WritebackResult[] allocateAndOffset(allocateAndOffsetRequest request);
        WritebackResult[] allocateProportionally(allocateProportionallyRequest request);
        reallocateTableResponse reallocateTable(reallocateTableRequest request);

        // ---- comments per crossing ----
        addCommentResponse addComment(addCommentRequest request);
        getCommentsResponse getComments(getCommentsRequest request);
        void updateComment(updateCommentRequest request);
        void removeComment(removeCommentRequest request);
        void removeCommentThread(removeCommentThreadRequest request);
        doesFormSetAllowCommentsResponse doesFormSetAllowComments(doesFormSetAllowCommentsRequest request);

        // ---- custom actions, content, information maps, forecast ----
        getCustomActionsResponse getCustomActions(getCustomActionsRequest request);
        runActionResponse runAction(runActionRequest request);
        contentExistsResponse contentExists(contentExistsRequest request);
        void deleteContent(deleteContentRequest request);
        createIMAPResponse createIMAP(createIMAPRequest request);
        getForecastPromptValsXMLResponse getForecastPromptValsXML(getForecastPromptValsXMLRequest request);
        runForecastResponse runForecast(runForecastRequest request);
    }

    // ======================================================================================================
    // Codes
    // ======================================================================================================

    /// <summary>Per-cell result codes of writes, allocations and reallocation (WritebackResult.results,
    /// TableReallocationResult.results). The framework maps them to its own write-back return values.</summary>
    public static class WriteResultCodes
    {
        public const int NO_ERROR = 0;
        public const int NOT_LEAF = 1;            // the crossing has a parent member: not writable
        public const int READ_ONLY_USER = 2;      // the user may not write
        public const int PROTECTED = 3;           // a protection rule covers the crossing
        public const int HELD = 4;                // a hold rule covers the crossing (allocation leaves it alone)
        public const int FORM_LOCKED = 5;         // the form is locked or checked out by another user
        public const int INVALID_CROSSING = 6;    // unknown cube/dimension/member, or a dimension missing
        public const int INVALID_TOKEN = 7;       // the entity token is not the one of the form's lock
        public const int FORM_NOT_EDITABLE = 8;   // the form's state does not allow changes (submitted)
        public const int NOT_A_NUMBER = 9;        // value is NaN or infinite
    }

    /// <summary>Bits of isFormLockedResponse.lockBitFlag.</summary>
    public static class FormLockBits
    {
        public const int NONE = 0;
        public const int LOCKED_BY_OTHER_USER = 1;   // an entity lock (lockForm) held by another user
        public const int CHECKED_OUT = 2;            // checked out (offline) by another user
        public const int DATA_LOCKED = 4;            // locked on the server (data load): the form's locked flag
    }

    /// <summary>createIMAPResponse.status.</summary>
    public static class IMAPStatus
    {
        public const int SUCCESS = 0;
        public const int ALREADY_EXISTS = 1;
        public const int INVALID_REQUEST = 2;
        public const int NOT_AUTHORIZED = 3;
    }

    // ======================================================================================================
    // DTOs
    // ======================================================================================================

    /// <summary>A form (what getForm returns, seen as its base).</summary>
    public class form
    {
        public int id;
        public string code;
        public string name;
        public int formSetId;
        public int targetMemberId;
        public int templateId;
        /// <summary>SUBMITTABLE, SUBMITTED, ...</summary>
        public string state;
    }

    /// <summary>A form with its lock and check-out state.</summary>
    public class FormDTO : form
    {
        /// <summary>0 checked in, 1 checked out.</summary>
        public int checkOutState;
        public string checkoutUser;
        public DateTime? checkoutTime;
        /// <summary>Locked on the server (data load) or by another user's lock.</summary>
        public bool locked;
        public string lockedBy;
    }

    /// <summary>A form as the comment and review code sees it.</summary>
    public class FormIDO
    {
        public int id;
        public string name;
        public string state;
        /// <summary>The session's user is one of the form's reviewers.</summary>
        public bool reviewer;
    }

    public class FormIDO2 : FormIDO
    {
        public int formSetId;
    }

    public class CubeIDO
    {
        public int id;
        public string code;
        public string name;
    }

    public class FormSetDTO
    {
        public int id;
        public string code;
        public string name;
        public int[] vcubeIds;
        public int targetDimensionId;
        public bool allowComments;
        public int supplementalDetailsScope;
        public FormDTO[] forms;
        public FormTemplateDTO[] templates;
    }

    public class FormTemplateDTO
    {
        public int id;
        public string name;
        public string description;
        public int formSetId;
        /// <summary>The target member the template is for; null or id -1: the form set's default template.</summary>
        public MemberID targetMemberID;
        /// <summary>Whether the template's tables allocate automatically (reallocation by the tables' allocation weights).</summary>
        public bool automaticAllocation;
    }

    /// <summary>The leaf facts under a crossing. Facts are rows: crossings holds columnHeaders.Length labels per
    /// fact (row-major). For getCellDetails the columns are the cube's dimensions, then "Fact type" (base or
    /// supplemental) and "Schedule" (schedule id or ""); values holds two numbers per fact (the value and the value
    /// converted to the cube's reporting currency). For getSupplementalCellDetails the columns are the dimensions
    /// and the detail line; values holds one number per row.</summary>
    public class CellDetailsDTO
    {
        public string[] columnHeaders;
        public string[] crossings;
        public double[] values;
        public string[] userIDs;
        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        public long[] timestamps;
        /// <summary>False when maxFacts cut the list.</summary>
        public bool complete;
    }

    /// <summary>Result of one written cell (or group): hasError when any code is not NO_ERROR.</summary>
    public class WritebackResult
    {
        public bool hasError;
        /// <summary>WriteResultCodes, one per cell of the group.</summary>
        public int[] results;
        public int vcubeId;
        public int[] dimensionIds;
        /// <summary>The cells, each aligned with dimensionIds.</summary>
        public int[][] memberIds;
        /// <summary>The values written (NaN where the cell was not written).</summary>
        public double[] values;
    }

    /// <summary>Crossings protected for the data (data protection query): each aligned with dimensionIds.</summary>
    public class DataProtectionQueryDTO
    {
        public int[] dimensionIds;
        public int[][] crossings;
    }

    public class TableReallocationRequest
    {
        public string appId;
        public bool applyVisibilityRules;
        public int calculatedFmObjectId;
        /// <summary>The dimensions of the table's crossing; readMemberIds is aligned with them.</summary>
        public int[] dimensionIds;
        public DataProtectionQueryDTO dataProtectionQuery;
        public int[] excludedMemberIds;
        public int factSetId;
        public int formTargetDimensionId;
        public int formTargetMemberId;
        public int formulaFactSetId;
        public int maxErrorAllowed;
        public int[] readMemberIds;
        public bool reconcileOn;
        public string tableId;
        public int targetCurrencyMemberId;
        public int token;
        /// <summary>With a weighting cube: the dimensions off the table (the weighting cube is read at the leaves on the others).</summary>
        public int[] weights;
        /// <summary>Cube whose values at the same leaves weight the spread; -1: proportional to current values.</summary>
        public int weightVCubeId;
    }

    public class TableReallocationResult
    {
        public bool hasError;
        public int[] results;
        public int[] failureDimensionIds;
        /// <summary>Per failure dimension: the failed leaves' member ids, comma-separated ("203,204").</summary>
        public string[] compressedFailureMemberIds;
        public int numTotalCells;
        public int numFailureCells;
    }

    /// <summary>A comment on a crossing. threadId is the id of the thread's first comment.</summary>
    public class CommentDTO
    {
        public int id;
        public int threadId;
        public int parentId;
        public int vcubeId;
        public int formSetId;
        public int[] dimensionIds;
        public int[] memberIds;
        public string text;
        public string userId;
        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        public long timestamp;
        public long lastModified;
    }

    public class CustomActionDTO
    {
        public string name;
        public string desc;
        public bool onReadTable;
        public bool onWriteTable;
        public bool onCells;
        public bool onLabels;
        public bool onRollups;
    }

    public class SupplementalRowDTO
    {
        /// <summary>-1 for a new row.</summary>
        public int rowId;
        public string detailMemberCode;
        public string detailMemberName;
        public string detailMemberDescription;
        /// <summary>The crossing of the row: dimension codes and member codes, aligned.</summary>
        public string[] dimensionCodes;
        public string[] memberCodes;
        public double value;
        public string userId;
        public long timestamp;
    }

    public class SupplementalScheduleDTO
    {
        public int id;
        public string code;
        public string name;
        public int formSetId;
        public int vcubeId;
        public int detailDimensionId;
        public SupplementalRowDTO[] rows;
    }

    public class ForecastResponse
    {
        /// <summary>&lt;prompts&gt; with the cubes, time periods and accounts to choose from.</summary>
        public string promptValsXML;
    }

    /// <summary>Logon by ticket (single sign-on) for a further connection of an already logged-on user.</summary>
    public class LogonUser
    {
        public enum AuthenticationType { SAS_SPNEGO, PASSWORD }

        public AuthenticationType[] authenticationTypes;
        /// <summary>The service registry (its ToString() is the URL).</summary>
        public object serviceRegistryURL;
        public string ticket;
        public string userName;
        public string password;

        public LogonUser(AuthenticationType[] authenticationTypes, object serviceRegistryURL, string ticket)
        {
            this.authenticationTypes = authenticationTypes;
            this.serviceRegistryURL = serviceRegistryURL;
            this.ticket = ticket;
        }

        public LogonUser(string userName, string password)
        {
            authenticationTypes = new[] { AuthenticationType.PASSWORD };
            this.userName = userName;
            this.password = password;
        }
    }

    // ======================================================================================================
    // Requests and responses
    // ======================================================================================================

    /// <summary>A form by id, or by its code when formCode is given.</summary>
    public class getFormRequest { public int formId; public string formCode; }
    public class getFormResponse { public FormDTO form; }

    public class getFormSetRequest { public int formSetId; }
    public class getFormSetResponse { public FormSetDTO formSet; }

    public class getFormIDORequest { public int formId; public int[] localeIdList; }
    public class getFormIDOResponse { public FormIDO response; }

    public class isFormEditableRequest { public int formId; }
    public class isFormEditableResponse { public bool editable; }

    public class isFormLockedRequest { public int formId; }
    public class isFormLockedResponse { public int lockBitFlag; }

    /// <summary>Entity lock: lockId is the form id, or the form set id in create (template) mode.</summary>
    public class lockFormRequest { public int formTemplateId; public int lockId; public bool createMode; }
    public class lockFormResponse { public bool locked; public int entityToken; public string infoMsg; }

    public class unlockFormRequest { public int entityToken; public int lockId; }
    public class unlockFormResponse { public bool unlocked; }

    public class userHasTemplateLockedRequest { public int templateId; }
    public class userHasTemplateLockedResponse { public bool locked; }

    public class checkOutFormRequest { public int formId; }
    public class checkOutFormResponse { public bool checkedOut; public FormDTO form; }

    public class checkInFormRequest { public int formId; }

    /// <summary>Re-points the form set's cell rules from the old cubes to the new ones (aligned lists).</summary>
    public class updateFormSetCellRulesRequest { public int formSetId; public int[] oldVcubeIdList; public int[] newVcubeIdList; }

    public class getFormTemplateRequest { public int formSetId; public MemberID targetMemberId; }
    public class getFormTemplateResponse { public FormTemplateDTO response; }

    public class createFormTemplateRequest { public FormTemplateDTO formTemplate; }
    public class createFormTemplateResponse { public FormTemplateDTO formTemplate; }

    public class updateFormTemplateRequest { public FormTemplateDTO formTemplate; }

    public class removeFormTemplateRequest { public int formTemplateId; }

    public class getUserFormTemplateMemberIdsRequest { public int formSetId; }

    public class getSupplementalScheduleIdRequest { public string scheduleCode; public int formSetId; }
    public class getSupplementalScheduleIdResponse { public int scheduleId; }

    public class getSupplementalSchedulesRequest { public int formSetId; }
    public class getSupplementalSchedulesResponse { public SupplementalScheduleDTO[] schedules; }

    /// <summary>Adds (rowId -1) or replaces rows of a schedule; rows of deletedRowIds go. An unknown schedule is made with
    /// scheduleCode in the form set, on the model modelCode.</summary>
    public class saveSupplementalRowsRequest { public int scheduleId; public string scheduleCode; public int formSetId; public string modelCode; public SupplementalRowDTO[] rows; public int[] deletedRowIds; }
    public class saveSupplementalRowsResponse { public int scheduleId; public int[] rowIds; }

    public class setSupplementalDetailsScopeRequest { public int formSetId; public int scope; }

    public class getSupplementalCellDetailsRequest
    {
        public string[] dimensionCodeList;
        public int[] supplementalScheduleIdList;
        public string[] memberCodeList;
    }
    public class getSupplementalCellDetailsResponse { public CellDetailsDTO response; }

    public class getCellDetailsRequest
    {
        public int vcubeId;
        public int[] dimensionIdList;
        public int[] memberIdList;
        /// <summary>-1: none; else facts whose member in this dimension is in excludeIdList are left out.</summary>
        public int excludeDim;
        public int[] excludeIdList;
        public int maxFacts;
        public int[] localeIdList;
    }
    public class getCellDetailsResponse { public CellDetailsDTO cellDetails; }

    /// <summary>Moves `value` from the source member to the destination members (evenly), in the allocation
    /// dimension, at the crossing of otherDimensionIdList/otherMemberIdList: each destination gains
    /// value/n, the source loses value (the offset).</summary>
    public class allocateAndOffsetRequest
    {
        public string appId;
        public int token;
        public string tableId;
        public int formSetId;
        public int allocationDimensionId;
        public int sourceMemberId;
        public double value;
        public int targetCurrencyMemberId;
        public int[] destinationMemberIdList;
        public int vcubeId;
        public int factSetId;
        public int[] otherDimensionIdList;
        public int[] otherMemberIdList;
        public int[] otherReadMemberIDList;
        public long asOfDate;
        public int[] localeIdList;
    }

    /// <summary>Adds to the destination members shares of valueToAllocate, in proportion to the weights read in
    /// weightVcubeId (same members; dimensions that cube lacks are left out) or, with no weights, to their
    /// current values, or evenly when all are zero; the source gives valueToAllocate.</summary>
    public class allocateProportionallyRequest
    {
        public string appId;
        public int token;
        public string tableId;
        public int formSetId;
        public int allocationDimensionId;
        public int sourceMemberId;
        public int currencyDimensionId;
        public int targetCurrencyMemberId;
        public double originalValue;
        public double valueToAllocate;
        public int[] destinationMemberIdList;
        public int vcubeId;
        public int weightVcubeId;
        public int factSetId;
        public int[] otherDimensionIdList;
        public int[] otherMemberIdList;
        public int[] otherReadMemberIdList;
        public int[] driverDimensionIdList;
        public int[] driverMemberIdList;
        public long asOfDate;
        public int[] localeIdList;
    }

    public class reallocateTableRequest { public TableReallocationRequest request; }
    public class reallocateTableResponse { public TableReallocationResult tableReallocationResult; }

    /// <summary>parentCommentId -1 starts a thread.</summary>
    public class addCommentRequest
    {
        public int vcubeId;
        public int formSetId;
        public int[] dimensionIds;
        public int[] memberIds;
        public string text;
        public int parentCommentId = -1;
    }
    public class addCommentResponse { public CommentDTO comment; }

    /// <summary>The comments of a form set (formSetId -1: all), of a cube (vcubeId -1: all), on the crossing
    /// when dimensionIds/memberIds are given (else every crossing).</summary>
    public class getCommentsRequest
    {
        public int vcubeId = -1;
        public int formSetId = -1;
        public int[] dimensionIds;
        public int[] memberIds;
    }
    public class getCommentsResponse { public CommentDTO[] comments; }

    /// <summary>Only the author (or a CapFormAdmin user) may change or remove a comment.</summary>
    public class updateCommentRequest { public int commentId; public string text; }
    public class removeCommentRequest { public int commentId; }
    public class removeCommentThreadRequest { public int threadId; }

    public class doesFormSetAllowCommentsRequest { public int formSetId; }
    public class doesFormSetAllowCommentsResponse { public bool allowComments; }

    public class getCustomActionsRequest { public int formSetId = -1; }
    public class getCustomActionsResponse { public CustomActionDTO[] actions; }

    public class runActionRequest
    {
        public string actionName;
        public int[] dimensionIdList;
        public int[] memberIdList;
        public int vCubeId;
    }
    /// <summary>resultUrl: http://127.0.0.1:{port}/actions/{name}?cube={code}&amp;{DIM}={MEMBER}... (a label's: no query), answered by
    /// the server's HTTP endpoint.</summary>
    public class runActionResponse { public string resultUrl; }

    /// <summary>Content stored through the DAV endpoint: path/fileName.documentType.</summary>
    public class contentExistsRequest { public string contentPath; public string fileName; public string documentType; }
    public class contentExistsResponse { public bool contentExists; }
    public class deleteContentRequest { public string contentPath; public string fileName; public string documentType; }

    public class createIMAPRequest
    {
        public string metadataFolder;
        public string imapName;
        public string description;
        public string modelCode;
        public string queryString;
    }
    public class createIMAPResponse { public int status; }

    /// <summary>vcubeId -1: every cube.</summary>
    public class getForecastPromptValsXMLRequest { public int vcubeId = -1; }
    public class getForecastPromptValsXMLResponse { public ForecastResponse forecastResponse; }

    /// <summary>The analytics' forecast: series of values over a model's time members (ids, in their order), carried on
    /// for the periods asked.</summary>
    public class runForecastRequest { public int vcubeId; public int[] timeMemberIds; public double[][] series; public int periods; }
    /// <summary>The periods forecast (the time members that follow the last one, at its level) and each series' values there.</summary>
    public class runForecastResponse { public string[] periodCodes; public double[][] values; }
}
