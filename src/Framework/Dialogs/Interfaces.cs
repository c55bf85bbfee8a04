// Client framework, dialogs part: the interfaces through which the dialogs reach the add-in's controllers,
// and the small constants and value types the dialogs share with them.
using System.Collections.Generic;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace Com.Sas.Ses.OfficeIntegration.Dialogs
{
    /// <summary>
    /// What the calculated member dialogs ask of the table they were opened on (TableController implements it).
    /// </summary>
    public interface CalculatedMemberHelperInterface
    {
        CalculatedMemberData getCalculatedMemberData(ViewCoordinate vcoord, object userInfo);
        void ShowProperties(CalculatedMemberData cmd);
        void ShowWizard(CalculatedMemberData cmd);
        void ShowCalculatedMembersDialog(CalculatedMemberData cmd);
        void EndCMD(CalculatedMemberData cmd);
        void releaseSelector();
        string getCalculatedMemberCellFormula(CalculatedMemberData cmd);
        void showSelector(Form form, CellSelectorData cmd);
        bool validateCMForWeb(string formulaUserLocale, out List<string> errorMsgs);
        bool validateFormula(string formulaUserLocale, out string strReason, CalculatedMemberData cmd);
        bool isValidMemberCode(string strCode, Hierarchy selectedHierarchy);
    }

    /// <summary>
    /// Lets a dialog hand the user over to the sheet to pick a cell range (spreads, weights), and brings the
    /// spreads dialog back afterwards.
    /// </summary>
    public interface SpreadSelectorHelperInterface
    {
        void showSelector(Form form, CellSelectorData cmd);
        void ShowSpreadDialog(SpreadItem si, SpreadOptions currentSpreadOptions, string sourceStr, string destStr, string weightStr);
    }

    /// <summary>
    /// What the data filter and rank dialogs ask of the table: the crossing of the selected cell, the
    /// cell picker, and the rank/filter wizard.
    /// </summary>
    public interface FilterSelectorHelperInterface
    {
        string getCellCrossing(Query query, out Com.Sas.Ses.OfficeIntegration.Model.Constants.Axis axisChosen, out List<TupleHM> thms, DataFilterUserInfo dfuInfo = null);
        void showRankFilterWizard(bool isFilter, DataFilterUserInfo dfuInfo);
        void showSelector(Form form, CellSelectorData cmd);
        DataFilterInfo buildRankFilter(bool isFilter, Table table, bool prepopulate = true, List<int> excludeDims = null);
    }

    /// <summary>
    /// What the comments task pane asks of the comment controller.
    /// </summary>
    public interface CommentInterface
    {
        void commentSelected(Crossing crossing);
        void updateAndShowComments(int row_Excel, int column_Excel, bool shouldFocus);
        CommentThread addComment(string commentText, TupleHM[] tupleHM, bool privateComment,
            out List<string> rowMembers, out List<string> columnMembers, out List<string> crossingDimensions, out List<string> crossingMembers);
        bool deleteThread(CommentThread commentThread);
        CommentThread deleteReply(CommentThread commentThread, int commentID);
        CommentThread changeComment(CommentThread commentThread, int commentID, string text);
        CommentThread replyToContributingComment(string comment, Crossing crossing, int parentCommentID, bool privateComment);
        CommentThread replyToComment(string commentText, TupleHM[] tupleHM, int parentCommentID, bool privateComment);
        void setContributingComments(bool wantContributingComments);
        void navigateToActualCrossing(ContributingCommentThread commentThread);
        void navigateBack();
        void closed();
        void formActivated();
        void setPageSize(int pageSize);
        bool wantContributingComments();
        List<ContributingCommentThread> nextPage(out bool nextOn, out bool prevOn);
        List<ContributingCommentThread> previousPage(out bool nextOn, out bool prevOn);
    }

    /// <summary>
    /// The document manager the wizards save their output through (the add-in's DocumentManagerInterfaceProxy
    /// wraps the publish dialog).
    /// </summary>
    public interface DocumentManagerInterface
    {
        void showDialog();
        string getFileName();
        void setFileName(string fileName);
        bool validateFileName(string fileName, bool displayAlertMessage);
        string fileNameWithFolderPath();
        string folderPath();
        string defaultFolder();
        string getParentFolderId();
        string contentType();
        DialogResult closeReason();
        string repository();
        string fileName();
        string description();
        bool saveDocument(string fileName, string destFileName, string contentType, string parentFolderId, string description,
            bool displayPromptIfDuplicateFound, string fullPathOfFile, out string sbipURL);
        ContentPathInfo[] verifyContentServerPaths(string[] paths, string[] contentTypes);
        void setFileFormat(int fileFormat);
        void setExcelDynamicReport();
        void setSrxReport();
        void setPdfReport();
        void setExcelStaticReport();
        void setValidExtension(string validExtension);
        void overwritePrompt(bool promptForOverwrite);
    }

    /// <summary>
    /// The kinds of comment the comments pane clears or shows.
    /// </summary>
    public enum CommentType
    {
        cell,
        name,
        Cell,
        Table,
        UserComment,
        Flag
    }

    /// <summary>
    /// One path checked on the content server: its folder, document and type.
    /// </summary>
    public class ContentPathInfo
    {
        public string path;
        public string parentFolderId;
        public string documentId;
        public string docType;

        public ContentPathInfo(string path, string parentFolderId, string documentId, string docType)
        {
            this.path = path;
            this.parentFolderId = parentFolderId;
            this.documentId = documentId;
            this.docType = docType;
        }
    }

    /// <summary>
    /// Constants of the dialogs.
    /// </summary>
    public class Constants
    {
        /// <summary>Why the create table wizard was opened.</summary>
        public enum CTWLaunchReason
        {
            CREATE_TABLE,
            CREATE_FORM,
            CREATE_CDA_TABLE
        }

        // Excel's XlFileFormat values: xlExcel8 (97-2003 .xls) and xlExcel12 (2007 binary .xlsb).
        public const double EXCEL_2003_FILE_FORMAT_xls_C = 56;
        public const double EXCEL_2007_FILE_FORMAT_xlsB_C = 50;

        public const string Character_Ellipses = "...";
    }
}

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>
    /// The controller behind the protection map dialog: the server, model, form and tables it works on.
    /// </summary>
    public interface ProtectionMapDialogInterface
    {
        ProtectionMapControllerObjects getFields();
    }

    /// <summary>
    /// Receives the member labels the member browser posts into the sheet.
    /// </summary>
    public interface PostToExcel
    {
        void Post(string[] memberNames, Com.Sas.Ses.OfficeIntegration.Dialogs.MemberBrowser.directionKey dirKey);
    }

    /// <summary>
    /// A progress window for long server calls.
    /// </summary>
    public interface ProgressBarWrapperIterface
    {
        void StartAndShow(int maximum, ProgressBarStyle style, int step, string title, string message);
        void StopAndClose();
    }
}
