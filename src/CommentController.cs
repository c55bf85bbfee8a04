/*
 * Drives the comment task pane for tables in Excel workbooks. It tracks the selected book and
 * table controller, turns a cell selection into a normalized comment crossing, and shows the
 * comment threads stored at that crossing together with any contributing comments found for it.
 * Edits (add, reply, change, delete) go through the table's cell comment manager, using a form set
 * ID chosen by commentManagerFormsetID. Each edit then re-reads the thread from the manager and
 * pushes the result into the book's crossing map, the table's indicators and the other tables on
 * the same cube. State shared across calls is the selected book and table, the window-showing
 * flag, a navigation snapshot and the contributing-comment paging index. Selection handlers do
 * work only while the window is showing; otherwise they clear the selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;
using Application = Microsoft.Office.Interop.Excel.Application;
using BaseCustomTaskPane = Com.Sas.Ses.OfficeIntegration.Dialogs.BaseCustomTaskPane;
using CellCommentManager = Com.Sas.Ses.OfficeIntegration.Model.CellCommentManager;
using CommentController = PririTor.CommentController;
using CommentInterface = Com.Sas.Ses.OfficeIntegration.Dialogs.CommentInterface;
using CommentThread = Com.Sas.Ses.OfficeIntegration.Model.CommentThread;
using Comparer = System.Collections.Comparer;
using Constants = SAS.FM.Common.Constants;
using ContextMenu = System.Windows.Forms.ContextMenu;
using ContributingCommentThread = Com.Sas.Ses.OfficeIntegration.Model.ContributingCommentThread;
using CrossingQueryModeCell = Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode;
using CubeIDO = Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.CubeIDO;
using CultureInfo = System.Globalization.CultureInfo;
using DataChunkCoordinate = Com.Sas.Ses.OfficeIntegration.View.DataChunkCoordinate;
using FMExcelService = Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.FMExcelServiceInterface;
using FormIDO = Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.FormIDO;
using FormIDO2 = Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.FormIDO2;
using GlobalMessages = Com.Sas.Ses.OfficeIntegration.Model.Global;
using HAlign = Microsoft.Office.Interop.Excel.XlHAlign;
using Icon = System.Drawing.Icon;
using IOException = System.IO.IOException;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using MessageBoxOptions = System.Windows.Forms.MessageBoxOptions;
using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
using OrientationDTO = Com.Sas.Ses.OfficeIntegration.Server.ODCS.OrientationDTO;
using Range = Microsoft.Office.Interop.Excel.Range;
using ResourceManager = System.Resources.ResourceManager;
using StreamReader = System.IO.StreamReader;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using static SAS.FM.Common.ExcelObjectAccessExtensions;
using SAS.FM.Images;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;

namespace PririTor
{
    /// <summary>
    /// Serves both the dialog-side and the view-side comment interfaces. The constructor stores the
    /// instance in _INSTANCE, so Instance() returns the one constructed last.
    /// </summary>
    public class CommentController : CommentInterface, Com.Sas.Ses.OfficeIntegration.View.CommentControlInterface
    {
        /// <summary>
        /// Starting value of the formSetID that commentManagerFormsetID reports when neither the
        /// product state nor a target provider supplies one.
        /// </summary>
        public static int NULL_FORMSETID;

        /// <summary>
        /// Value that commentManagerFormsetID reports for formSetType only when no table controller
        /// is selected; otherwise the table's comment manager supplies it.
        /// </summary>
        public static int NULL_FORMSETTYPE;

        /// <summary>
        /// Owner of all book controllers and of the Excel application. Used to find the active
        /// book, to map cells to controllers and to show the task pane.
        /// </summary>
        private ApplicationController _appController;

        /// <summary>
        /// Table controller whose view is the current comment target. Only updateTC sets it, and
        /// only when it accepts a non-supplemental table. nullInternals, workbookActivate (on a
        /// book switch) and a rejecting updateTC clear it. Most edit methods return null or false
        /// while it is null.
        /// </summary>
        private TableController _selectedTC;

        /// <summary>
        /// Book controller of the current selection, set by updateBC. commentManagerFormsetID and
        /// commentsAllowedOnOtherBooks read its product state.
        /// </summary>
        private BookController _selectedBC;

        /// <summary>
        /// Last constructed controller, returned by Instance().
        /// </summary>
        private static CommentController _INSTANCE;

        /// <summary>
        /// Start index into _pageCommentIDsL. nextPage reads from it and then moves it forward by
        /// _pageSize; previousPage moves it back.
        /// </summary>
        private int _contribCommentPageIndex;

        /// <summary>
        /// Passed as the selected crossing to each ContributingCommentThread that the paging
        /// methods build. getContributingComments resets it to null.
        /// </summary>
        private Crossing _contributingCommentCrossing;

        /// <summary>
        /// Saved display state made by createDisplaySnapshot. Its canReactivate result drives the
        /// pane's back button, and navigateBack reactivates it once and then drops it.
        /// </summary>
        private DisplaySnapshot currentSnapshot;

        /// <summary>
        /// True after updateAndShowComments and false after close or closed. While it is false, the
        /// selection handlers clear the selected book and table instead of updating the pane.
        /// </summary>
        private bool _windowShowing;

        /// <summary>
        /// Reads the flag from the active book, not from _selectedBC. It is false when no book is
        /// active.
        /// </summary>
        public bool showContributingComments
        {
            get
            {
                BookController selectedBookController = _appController.getActiveBookController();
                if (selectedBookController == null)
                    return false;

                return selectedBookController.book.showContributingComments;
            }
        }

        /// <summary>
        /// True only when the selected view is a Table whose query is ranked or filtered. It needs
        /// a selected table controller.
        /// </summary>
        public bool doesTableHaveFilterOrRankProperty
        {
            get
            {
                Table table = _selectedTC.view as Table;
                if (table != null)
                {
                    Query query = table.getQuery();
                    if (query != null)
                    {
                        return query.isRanked() || query.isFiltered();
                    }
                }
                return false;
            }
        }

        public bool commentWindowOpen { get { return _windowShowing; } }

        /// <summary>
        /// Number of contributing comment IDs fetched per page. The default is 10, and setPageSize
        /// replaces it.
        /// </summary>
        private int _pageSize = 10;

        /// <summary>
        /// Contributing comment IDs that nextPage and previousPage slice with GetRange. While the
        /// list is empty, nextPage returns null with nextOn false.
        /// </summary>
        private List<int> _pageCommentIDsL = new List<int>();

        /// <summary>
        /// Registers itself as the static instance, so Instance() returns whichever controller was
        /// constructed last.
        /// </summary>
        public CommentController(ApplicationController appController)
        {
            this._appController = appController;
            _INSTANCE = this;
        }

        /// <summary>
        /// Handles a comment picked in the pane. The crossing's tuples are resolved against the
        /// selected table's cube, and the pane gets the cell's row and column members. Nothing
        /// happens without a selected table.
        /// </summary>
        public void commentSelected(Crossing crossing)
        {
            if (_selectedTC == null)
            {
                Global.DebugMessage("CommentController:commentSelected _currentTableController is null", Global.DebugMessageLevel.HIGH);
                return;
            }
            Global.DebugMessage("Comment Selected in UI " + crossing.crossingCodes, Global.DebugMessageLevel.HIGH);
            Table table = (Table)_selectedTC.view;
            // With contributing comments shown, a crossing whose member-ID hash is a key in the
            // table's contributing comment dictionary is treated as a contributing comment, and
            // the cell form is left unchanged.
            if(table.book.showContributingComments){
                int hashcode = getContributingCommentMemberidHashcode(table, crossing);
                if(hashcode > 0 && table.contribCommentAncestorMemids_CommentIDLDict.ContainsKey(hashcode))
                    return;
            }
            
            TupleHM[] tupleHM = crossing.getTuples(table.getQuery().cube);
            cellSelectedUpdateForm(_selectedTC, tupleHM, crossing);
        }

        /// <summary>
        /// Add a comment on a cell
        /// </summary>
        /// <param name="commentText">the comment text</param>
        /// <param name="tupleHM"> the tuples of the crossing</param>
        /// <param name="privateComment">false or true</param>
        /// <param name="rowMembers">Out member names of the row</param>
        /// <param name="columnMembers">Out member names of the column</param>
        /// <returns>CommentThread</returns>
        public CommentThread addComment(string commentText, TupleHM[] tupleHM, bool privateComment,
                out List<string> rowMembers, out List<string> columnMembers, out List<string> crossingDimensions, out List<string> crossingMembers)
        {
            // A top-level comment is a reply with parent ID 0. replyToComment stores it, updates
            // the selected table and book, and updates other tables that already hold a comment at
            // this crossing.
            CommentThread commentThread = replyToComment(commentText, tupleHM, 0, privateComment);
            if(commentThread != null){
                Table table = (Table)_selectedTC.view;
                // Adds the new thread to the other tables as well: it records an indicator where
                // the crossing is a comment crossing there, or adds a contributing entry where it
                // is not and contributing comments are shown.
                addCommentInAllOtherTables(commentThread);
                _selectedTC.getCommentThreadMemberNames(commentThread, out rowMembers, out columnMembers);
                table.getCrossingDisplayStrings(commentThread.crossing, out crossingDimensions, out crossingMembers);

            }
            else{
                // On failure the out lists are still created empty, so callers get non-null lists
                // alongside a null thread.
                rowMembers = new List<string>();
                columnMembers = new List<string>();
                crossingDimensions = new List<string>();
                crossingMembers = new List<string>();
            }
            return commentThread;
        }

        /// <summary>
        /// Removes a whole thread by its root comment ID in the current form set. It then clears
        /// the thread from the selected table and active book, and then from the other tables on
        /// the same cube. Returns false for null input, for no resolvable form set, for a refused
        /// removal, or on any exception, which is traced rather than rethrown.
        /// </summary>
        public bool deleteThread(CommentThread commentThread)
        {
            if(commentThread == null)
                return false;

            try{
                CellCommentManager ccommentManager;
                int formSetID;
                int formSetType;

                // A false result here means there is no selected table or the book is in
                // VIEWSERIES state; the method then falls through to return false.
                if(commentManagerFormsetID(out ccommentManager, out formSetID, out formSetType)){
                    if(ccommentManager.removeCommentThread(commentThread.comment.commentID, formSetID)){
                        commentThreadDeletedUpdateInfo(commentThread);
                        Global.DebugMessage("Deleted comment " + commentThread.crossing.crossingCodes + " [ " + commentThread.comment.theComment + " ]", Global.DebugMessageLevel.HIGH);
                        // Runs after the local cleanup. A ContributingCommentThread has its
                        // contributingCrossing rewritten in place by both steps.
                        deleteCommentInAllOtherTables(commentThread);
                        return true;
                    }
                    else
                        Global.DebugMessage("Failed to delete comment " + commentThread.crossing.crossingCodes, Global.DebugMessageLevel.HIGH);
                }
            }
            catch(Exception e){
                // Exceptions end up as a false result and a trace entry; nothing is rethrown.
                Global.TraceException(e, "delete CommentThread", Global.DebugMessageLevel.HIGH);
            }
            return false;
        }

        /// <summary>
        /// deleteReply - delete a comment which is a reply to another comment
        /// </summary>
        /// <param name="commentThread"></param>
        /// <param name="commentID"></param>
        /// <returns></returns>
        public CommentThread deleteReply(CommentThread commentThread, int commentID){
            // Removes one reply by ID, then re-reads the thread by its root comment ID so the
            // caller gets the thread without that reply. Returns null for null input, for a
            // refused removal (after a message box), for no resolvable form set, or on an
            // exception. If the re-read gives an empty array, it shows a message and returns the
            // caller's thread unchanged.
            if(commentThread == null)
                return null;
            
            try{
                CellCommentManager ccommentManager;
                int formSetID;
                int formSetType;
                if(commentManagerFormsetID(out ccommentManager, out formSetID, out formSetType)){
                    if(!ccommentManager.removeCellComment(commentID, formSetID)){
                        Global.DebugMessage("unable to delete reply " + commentThread.crossing.crossingCodes + " with ID " + commentID, Global.DebugMessageLevel.HIGH);
                        
                        AppMessageBox.Show("failed to delete", "failed to delete");
                            return null;
                    }

                    // The re-read uses the thread's root comment ID, not the ID of the reply just
                    // removed.
                    int[] cellCommentArr = new int[] { commentThread.comment.commentID };
                    CommentThread[] cellcommentThreadArr = ccommentManager.getCellComments(cellCommentArr, true, true);
                    if(cellcommentThreadArr != null && cellcommentThreadArr.Length < 1){
                        Global.DebugMessage("Getting updated cell comment failed " + commentThread.crossing.crossingCodes, Global.DebugMessageLevel.HIGH);
                        AppMessageBox.Show("failed to get thread", "failed to get thread");
                        return commentThread;
                    }
                    CommentThread updatedCommentThread = cellcommentThreadArr[0];
                    // The crossing is copied from the caller's thread so that the view updates
                    // below locate the same cell.
                    updatedCommentThread.crossing = commentThread.crossing;
                    
                    // Only the selected table and the active book are updated here; the
                    // other-table loops are not called for a removed reply.
                    commentChangedUpdateInfo(updatedCommentThread);

                   return updatedCommentThread;
                }
            }
            catch(Exception e){
                Global.TraceException(e, "delete CommentThread", Global.DebugMessageLevel.HIGH);
            }

            return null;
        }

        /// <summary>
        /// Change a comment added on a cell
        /// </summary>
        /// <param name="commentText">text a new text to change to</param>
        /// <returns>CommentThread</returns>
        public CommentThread changeComment(CommentThread commentThread, int commentID, string text){
            if(commentThread == null){
                return null;
            }
            
            try{
                CellCommentManager ccommentManager;
                int formSetID;
                int formSetType;
                
                if(commentManagerFormsetID(out ccommentManager, out formSetID, out formSetType)){
                    // commentID may be the root or a reply; either way the thread is re-read by
                    // its root ID below.
                    if(!ccommentManager.updateCellComment(commentID, formSetID, text)){
                        Global.DebugMessage("Could not change comment " + commentThread.crossing, Global.DebugMessageLevel.HIGH);
                        return null;
                    }

                    int[] cellCommentArr = new int[] { commentThread.comment.commentID };
                    CommentThread[] cellcommentThreadArr = ccommentManager.getCellComments(cellCommentArr, true, true);
                    // An empty re-read returns null here, whereas deleteReply returns the caller's
                    // thread in the same case.
                    if(cellcommentThreadArr != null && cellcommentThreadArr.Length < 1){
                        Global.DebugMessage("Change Comment : Getting updated cell comment failed " + commentThread.crossing.crossingCodes, Global.DebugMessageLevel.HIGH);
                        AppMessageBox.Show("failed to get thread", "failed to get thread");
                        return null;
                    }
                    CommentThread updatedCommentThread = cellcommentThreadArr[0];
                    updatedCommentThread.crossing = commentThread.crossing;
                    
                    // Updates the selected table and book first, then other tables that already
                    // have a comment at this crossing.
                    commentChangedUpdateInfo(updatedCommentThread);
                    updateCommentInAllOtherTables(updatedCommentThread);

                    return updatedCommentThread;
                }
                
            }
            catch(Exception e){
                Global.TraceException(e, "change Comment", Global.DebugMessageLevel.HIGH);
            }
            return null;
        }

        public CommentThread replyToContributingComment(string comment, Crossing crossing, int parentCommentID){
            // Overload that posts a public reply.
            return replyToContributingComment(comment, crossing, parentCommentID, false);
        }

        /// <summary>
        /// Replies to a contributing comment. It rebuilds a crossing from the given crossing's
        /// tuples, collapses equivalent members through the table, and posts the reply at the
        /// resulting tuples. Returns null when no table is selected or when the collapsed crossing
        /// has no tuples.
        /// </summary>
        public CommentThread replyToContributingComment(string comment, Crossing crossing, int parentCommentID, bool privateComment){
            if(_selectedTC == null)
                return null;

            Table table = (Table)_selectedTC.view;
            Query query = table.getQuery();
            TupleHM[] tupleHMArr = crossing.getTuples(query.cube);
            // Uses commentCrossingQueryMode and the same equivalence collapse as the selection
            // paths, so the reply lands on the crossing that selecting the cell would produce.
            Crossing ctx = new Crossing(Query.getCrossing(query.cube, tupleHMArr, ModelConstants.commentCrossingQueryMode, false), query.cube);
            
            ctx = table.mungeCrossingToEliminateEquivalents(ctx, false);
            TupleHM[] commentCrossing = ctx.getTuples(query.cube);
            if(commentCrossing == null || commentCrossing.Length == 0)
                return null;

            return replyToComment(comment, commentCrossing, parentCommentID, privateComment);
        }

        /// <summary>
        /// replyToComment - add a comment reply to the comment thread identified by commentID
        /// </summary>
        /// <param name="commentText">the comment text</param>
        /// <param name="tupleHM">tuples at the commentCrossing</param>
        /// <param name="parentCommentID">the commentID of the parent comment to which this is a reply</param>
        /// <returns>a CommentThread that represents the original comment and the reply</returns>
        public CommentThread replyToComment(string commentText, TupleHM[] tupleHM, int parentCommentID)
        {
            // Overload that posts a public comment.
            return replyToComment(commentText, tupleHM, parentCommentID, false);
        }

        /// <summary>
        /// Adds a comment and returns its thread after a server re-read. With parentCommentID 0 the
        /// new comment is a root, so its own new ID is fetched; otherwise the parent's thread is
        /// fetched, which now includes the reply. For example, replying to 42 with a new ID of 57
        /// fetches thread 42. Returns null when no table is selected, no form set resolves, the
        /// re-read is empty, or an exception is thrown.
        /// </summary>
        public CommentThread replyToComment(string commentText, TupleHM[] tupleHM, int parentCommentID, bool privateComment)
        {
            if(_selectedTC == null)
            {
                Global.DebugMessage("adding comment not allow current TC is null " + commentText, Global.DebugMessageLevel.HIGH);
                return null;
            }

            CellCommentManager ccommentManager;
            int formSetID;
            int formSetType;
            Table table = (Table)_selectedTC.view;
            try
            {
                if(commentManagerFormsetID(out ccommentManager, out formSetID, out formSetType)){
                    Query ccQuery = table.getQuery();

                    // addNewComment returns the new comment's ID, which is used below only when
                    // there is no parent.
                    int commentID = ccommentManager.addNewComment(commentText, tupleHM, formSetID, formSetType, parentCommentID, privateComment);

                    // The crossing is built from the caller's tuples, not from anything the server
                    // returns.
                    Crossing crossing = new Crossing(tupleHM, table.getQuery().cube);

                    int[] commentIDs = new int[]{parentCommentID != 0 ? parentCommentID : commentID};
                    CommentThread[] cellcommentThreadArr = ccommentManager.getCellComments(commentIDs, true, true);
                    if(cellcommentThreadArr != null && cellcommentThreadArr.Length < 1){
                        Global.DebugMessage("Adding cell comment failed " + crossing.crossingCodes, Global.DebugMessageLevel.HIGH);
                        return null;
                    }

                    //May have grown
                    CommentThread updatedCommentThread = cellcommentThreadArr[0];
                    // The crossing must be attached before commentChangedUpdateInfo, which reads
                    // it to place indicators and to key the book's crossing map.
                    updatedCommentThread.crossing = crossing;
                    
                    commentChangedUpdateInfo(updatedCommentThread);
                    updateCommentInAllOtherTables(updatedCommentThread);

                    return updatedCommentThread;
                }
            }
            catch(Exception e)
            {
                Global.TraceException(e, "adding comment failed", Global.DebugMessageLevel.HIGH);
            }

            return null;
        }

        /// <summary>
        /// Applies the toggle to every add-in book, not just the active one. It then forces a
        /// comment reload and a refresh of each table on the active worksheet. If a table is
        /// selected, it re-runs selection handling on the current Excel selection so the pane
        /// reflects the new setting.
        /// </summary>
        public void setContributingComments(bool wantContributingComments){

            // The using blocks dispose the workbook and worksheet wrappers once the loop is done.
            using(SAS.FM.Common.ExcelTypeWrapper<Workbook> activeBook = _appController.applicationExcel.eoa_ActiveWorkbook())
            using(SAS.FM.Common.ExcelTypeWrapper<Worksheet> activeWorksheet = activeBook.excelObject.eoa_ActiveSheet()){
                Worksheet worksheet = null;
                if(activeWorksheet != null)
                    worksheet = activeWorksheet.excelObject;

                foreach(BookController bc in _appController.FMAddInBookControllers){
                    bc.book.showContributingComments = wantContributingComments;
                    if(worksheet != null && bc.viewControllers != null){
                        foreach(ViewController vc in bc.viewControllers){
                            // Only tables on the active sheet refresh now. A table on another
                            // sheet refreshes when it is next selected, because
                            // cellSelected_UpdateCommentWindow sees that its shown state differs
                            // from the book flag.
                            if(vc.getWorksheet() == worksheet && vc is TableController){
                                Table t = (Table)((TableController)vc).view;
                                // The flag is set before refresh(false, false) so that this
                                // refresh sees it.
                                t.cellCommentManager.forceRefreshComments = true;
                                t.refresh(false, false);
                            }
                        }
                    }
                }
            }

            if(_selectedTC != null){
                Range sel;
                // The selection is read from the Application that owns the selected table's sheet.
                // It can be any range, including one outside every table.
                using(SAS.FM.Common.ExcelTypeWrapper<Application> app = _selectedTC.getWorksheet().eoa_Application()){
                    sel = (Range)app.excelObject.Selection;
                }
                TableController selectedTC;
                // getVcoordsForRange maps the range to view coordinates and reports their table
                // controller. Zero coordinates leave the pane as it is, one goes to cellSelection,
                // and more go to cellsSelected.
                List<ViewCoordinate> vcL = _selectedBC.getVcoordsForRange(sel, out selectedTC);
                if(vcL.Count <= 0)
                    return;
                else if(vcL.Count == 1)
                    cellSelection(_selectedBC, selectedTC, vcL[0]);
                else
                    cellsSelected(_selectedBC, selectedTC, vcL);
            }
        }

        /// <summary>
        /// Comment tab of the active workbook's custom task pane, or null when the workbook has no
        /// pane. Callers fetch it afresh and check for null each time.
        /// </summary>
        public WpfControlLibrary1.CommentUserControl getCommentUserControl()
        {
            BaseCustomTaskPane bctp = CustomTaskPaneManager.GetBaseCustomTaskPane(_appController.applicationExcel.ActiveWorkbook);
            if (bctp == null)
                return null;
            return bctp.GetTab<WpfControlLibrary1.CommentUserControl>();
        }

        /// <summary>
        /// Moves the selected table to the real crossing behind a contributing comment.
        /// commentsDirty makes the next updateTC reload comments for this table. The back button
        /// turns on only if createDisplaySnapshot ran earlier and the snapshot can be reactivated.
        /// </summary>
        public void navigateToActualCrossing(ContributingCommentThread commentThread)
        {
            Table table = _selectedTC.view as Table;
            if (table != null)
            {
                table.commentsDirty = true;
                Query query = table.getQuery();

                table.navigateToCrossing(commentThread.contributingCrossing, CrossingQueryModeCell.GENERIC, true);
            }
            if (currentSnapshot != null)
            {
                if(getCommentUserControl() != null)
                    getCommentUserControl().IsNavBackEnabled = currentSnapshot.canReactivate();
            }
        }

        /// <summary>
        /// Restores the saved snapshot once, then disables the back button and drops the snapshot.
        /// It does nothing without a snapshot or a pane.
        /// </summary>
        public void navigateBack()
        {
            if (currentSnapshot != null && getCommentUserControl() != null)
            {
                currentSnapshot.reactivate();
                getCommentUserControl().IsNavBackEnabled = false;
                currentSnapshot = null;
            }
        }

        /// <summary>
        /// Called when the pane closes. Later selection handlers then clear their state, and the
        /// application controller is notified.
        /// </summary>
        public void closed()
        {
            _windowShowing = false;
            _appController.cellCommentFormClosed();
        }

        /// <summary>
        /// Re-syncs the back button with the snapshot when the form regains focus.
        /// </summary>
        public void formActivated()
        {
            if (currentSnapshot != null)
            {
                if(getCommentUserControl() != null)
                    getCommentUserControl().IsNavBackEnabled = currentSnapshot.canReactivate();
            }
        }

        /// <summary>
        /// Takes effect on the next nextPage or previousPage call; the current page index is not
        /// realigned.
        /// </summary>
        public void setPageSize(int pageSize)
        {
            _pageSize = pageSize;
        }

        /// <summary>
        /// Captures the selected table's display for navigateBack. It needs a selected table
        /// controller.
        /// </summary>
        public void createDisplaySnapshot()
        {
            if (_selectedTC.view != null)
                currentSnapshot = DisplaySnapshot.create(_selectedTC.view as Table);
        }

        /// <summary>
        /// True only while the pane is open and its contributing-comments box is checked; the
        /// book's flag is not consulted.
        /// </summary>
        public bool wantContributingComments()
        {
            return (_windowShowing && getCommentUserControl() != null && getCommentUserControl().IsContributingCommentChecked);
        }

        /// <summary>
        /// After an expand or collapse, re-selects the given coordinate so the pane matches the
        /// table's new layout. It is ignored while the pane is closed.
        /// </summary>
        public void tableExpandCollapse(ViewCoordinate vcoord, Table table)
        {
            if (!_windowShowing)
                return;

            BookController bookController = _appController.getActiveBookController();
            TableController tableController = (TableController)bookController.getController(table);
                        
            // A null controller makes updateBCTC clear the pane, and the null check below then
            // skips selection.
            this.updateBCTC(bookController, tableController);
            if (tableController != null)
                cellSelection(bookController, tableController, vcoord);
        }

        /// <summary>
        /// Returns the next block of contributing comment IDs. For example, with 25 IDs and a page
        /// size of 10, the index runs 0 → 10 → 20. The third call shortens the page to 5 (25 − 20)
        /// and turns nextOn off.
        /// </summary>
        public List<ContributingCommentThread> nextPage(out bool nextOn, out bool prevOn)
        {
            // Both buttons start enabled. Only reaching the end turns nextOn off; prevOn goes off
            // only when no table is selected.
            nextOn = true;
            prevOn = true;

            if (_selectedTC == null)
            {
                Global.DebugMessage("Comments - nextPage, selectedTC is null", Global.DebugMessageLevel.HIGH);
                nextOn = false;
                prevOn = false;
                return null;
            }
            View view = _selectedTC.view;
            if (!(view is Table))
            {
                Global.DebugMessage("Comments - nextPage, v is not table", Global.DebugMessageLevel.HIGH);
                nextOn = false;
                prevOn = false;
                return null;
            }
            Table t = (Table)view;

            // Clamped so that GetRange never receives a negative start.
            if (_contribCommentPageIndex < 0)
                _contribCommentPageIndex = 0;

            // Paging works against Count, so when the index reaches that value there is no
            // next page.
            if (_contribCommentPageIndex >= _pageCommentIDsL.Count)
            {
                nextOn = false;
                return null;
            }
            else
            {
                int pageSize = _pageSize;
                if ((_contribCommentPageIndex + _pageSize) > _pageCommentIDsL.Count)
                {
                    pageSize = _pageCommentIDsL.Count - _contribCommentPageIndex;
                    nextOn = false;
                }

                // GetRange copies the slice. The index then advances by the full page size even
                // after a short last page, so with 25 IDs it goes from 20 to 30.
                List<int> pageCommentIDsL = _pageCommentIDsL.GetRange(_contribCommentPageIndex, pageSize);
                CommentThread[] commentThreadArr = t.cellCommentManager.getCellComments(pageCommentIDsL.ToArray(), true, true);
                _contribCommentPageIndex += _pageSize;

                if (commentThreadArr == null || commentThreadArr.Length == 0)
                    return null;

                List<ContributingCommentThread> contribCommentL = new List<ContributingCommentThread>();
                foreach (CommentThread ct in commentThreadArr)
                {
                    // Threads whose actual crossing cannot be recovered from the table's member
                    // IDs are dropped, so a page can hold fewer threads than IDs.
                    Crossing crossing = t.getActualCrossingFromMemidsForContributingCommentID(ct.comment.commentID);
                    if (crossing == null)
                        continue;

                    String crossingCode = crossing.crossingCodes;
                    // _contributingCommentCrossing is passed as the selected crossing for every
                    // thread on the page.
                    ContributingCommentThread ctc = new ContributingCommentThread(ct.comment, ct.replies, ct.replyCount, crossing, _contributingCommentCrossing);
                    contribCommentL.Add(ctc);
                }
                return contribCommentL;
            }
        }
        
        /// <summary>
        /// Steps the index back one page and returns that page. Example with 25 IDs, page size 10
        /// and index 30 after three nextPage calls: the index clamps to 24 and steps to 14, so IDs
        /// 14 to 23 are fetched. The next call goes to 4 (IDs 4 to 13), then to 0 (IDs 0 to 9),
        /// where prevOn turns off. Pages therefore need not line up with those of nextPage.
        /// </summary>
        public List<ContributingCommentThread> previousPage(out bool nextOn, out bool prevOn)
        {
            nextOn = true;
            prevOn = true;

            if (_selectedTC == null)
            {
                Global.DebugMessage("Comments - previousPage, selectedTC is null", Global.DebugMessageLevel.HIGH);
                nextOn = false;
                prevOn = false;
                return null;
            }
            View view = _selectedTC.view;
            if (!(view is Table))
            {
                Global.DebugMessage("Comments - previousPage, v is not table", Global.DebugMessageLevel.HIGH);
                nextOn = false;
                prevOn = false;
                return null;
            }
            Table t = (Table)view;

            // Clamps an index at or past the end to the last position. With an empty list this
            // gives −1, which the step below raises to 0 with a zero-length range.
            if (_contribCommentPageIndex > _pageCommentIDsL.Count - 1)
                _contribCommentPageIndex = _pageCommentIDsL.Count - 1;

            int pageSize = _pageSize;
            int index = _contribCommentPageIndex;
            if ((_contribCommentPageIndex - _pageSize) < 0)
            {
                index = 0;
            }
            else
            {
                index = _contribCommentPageIndex - pageSize;
            }

            // Requests a full page size starting at index, shortened when fewer IDs remain.
            if (pageSize > _pageCommentIDsL.Count - index)
                pageSize = _pageCommentIDsL.Count - index;
            List<int> pageCommentIDsL = _pageCommentIDsL.GetRange(index, pageSize);
            CommentThread[] commentThreadArr = t.cellCommentManager.getCellComments(pageCommentIDsL.ToArray(), true, true);
                
            // The index is left at the start of the page just returned, so a following nextPage
            // returns this same page again.
            _contribCommentPageIndex = index;

            // prevOn turns off once the first ID is included.
            if (_contribCommentPageIndex <= 0)
                prevOn = false;

            if (commentThreadArr == null || commentThreadArr.Length == 0)
                return null;

            List<ContributingCommentThread> contribCommentL = new List<ContributingCommentThread>();
            foreach (CommentThread ct in commentThreadArr)
            {
                Crossing crossing = t.getActualCrossingFromMemidsForContributingCommentID(ct.comment.commentID);
                if (crossing == null)
                    continue;

                String crossingCode = crossing.crossingCodes;
                ContributingCommentThread ctc = new ContributingCommentThread(ct.comment, ct.replies, ct.replyCount, crossing, _contributingCommentCrossing);
                contribCommentL.Add(ctc);
            }
            return contribCommentL;
        }
        
        public static CommentController Instance()
        {
            // Returns null until a controller has been constructed.
            return _INSTANCE;
        }

        /// <summary>
        /// Only clears the showing flag; unlike closed, it does not notify the application
        /// controller.
        /// </summary>
        public void close()
        {
            _windowShowing = false;
        }

        /// <summary>
        /// Opens or refreshes the pane for the given Excel row and column. It creates a comment
        /// control when the workbook has none, and shows and focuses it only when shouldFocus is
        /// true. It then marks the window showing, activates the book, and runs selection handling
        /// if the cell lies in a table.
        /// </summary>
        public void updateAndShowComments(int row_Excel, int column_Excel, bool shouldFocus){
            WpfControlLibrary1.CommentUserControl userControl = getCommentUserControl();
            // A newly created control is attached to the task pane only in the shouldFocus branch;
            // otherwise it serves only the button state below.
            if(userControl == null)
                userControl = new WpfControlLibrary1.CommentUserControl();

            if(shouldFocus)
            {
                _appController.ShowCustomTaskPane(userControl, CustomTaskPaneType.Comments);
                userControl.Show((CommentInterface)this);
            }
            // Set before workbookActivate and cellSelection, which both clear state instead of
            // updating while the flag is false.
            _windowShowing = true;
            BookController bookController = _appController.getActiveBookController();
            workbookActivate(bookController);

            ExcelCoordinate ec = new ExcelCoordinate(row_Excel, column_Excel);
            Object oController = _appController.returnController(ec);
            TableController tc = null;
            ViewCoordinate vcoord = ViewCoordinate.Invalid;
            // returnController gives whatever controller owns the cell. Only a table controller
            // yields a view coordinate; otherwise vcoord stays Invalid and selection is skipped.
            if (oController != null && oController is TableController) {
                tc = (TableController)oController;
                vcoord = ec.toViewCoordinate(tc);
            }
            if (tc != null && tc.view != null)
            {
                Table table = tc.view as Table;
                if (userControl != null && table != null)
                {
                    // A secured cell disables the add button. cellSelected_UpdateCommentWindow
                    // sets this again for the same cell.
                    userControl.isAddCommentsButtonEnabled = !table.isSecuredCell(ec.toViewCoordinate(table));
                }
            }
            if (bookController != null && tc != null)
                cellSelection(bookController, tc, vcoord);
        }

        public void clearAllComments(){
            // Clears the pane if it exists; cached comments are untouched.
            if(getCommentUserControl() != null)
                getCommentUserControl().clearAllComments();
        }

        /// <summary>
        /// commentType does not change what happens: the whole pane is cleared each time.
        /// </summary>
        public void clearComments(Com.Sas.Ses.OfficeIntegration.Dialogs.CommentType commentType){
            if(getCommentUserControl() != null)
                getCommentUserControl().clearAllComments();
        }

        /// <summary>
        /// Drops the book's stored comments and the threads of every table controller in it. The
        /// pane is cleared only when this is the selected book. Null input is ignored.
        /// </summary>
        public void deleteCommentsForBook(BookController bc){
            if(bc == null)
                return;

            bc.book.deleteAllComments();
            if(bc.viewControllers != null && bc.viewControllers.Length > 0){
                foreach(ViewController vc in bc.viewControllers){
                    if(vc is TableController)
                        ((TableController)vc).deleteCommentThreads();
                }
            }

            if(bc == _selectedBC && getCommentUserControl() != null)
                getCommentUserControl().clearAllComments();
        }

        /// <summary>
        /// Clears cached comments for each book in the list and then clears the pane; nothing is
        /// fetched here. Every element must be a BookController, because foreach casts each one.
        /// </summary>
        public void refreshAllComments(ArrayList bookControllers)
        {
            if(bookControllers == null)
                return;

            foreach(BookController bc in bookControllers)
                deleteCommentsForBook(bc);

            if(getCommentUserControl() != null)
                getCommentUserControl().clearAllComments();
        }

        /// <summary>
        /// On a switch to a different book, it clears the pane, copies the pane's
        /// contributing-comments checkbox into the book's flag, and drops the selected table so
        /// that edits cannot target a table of the previous book. updateBC then records the book
        /// and refreshes the user shown in the pane.
        /// </summary>
        public void workbookActivate(BookController bookController){
            if(bookController == null){
                Global.DebugMessage(" CommentController.workbookActivate, bookController is null", Global.DebugMessageLevel.HIGH);
                return;
            }

            // With the pane closed, both selections are cleared and nothing else happens.
            if(!_windowShowing){
                nullInternals();
                return;
            }

            if(_selectedBC != bookController){
                clearAllComments();
                if(getCommentUserControl() != null && bookController.book.showContributingComments != getCommentUserControl().IsContributingCommentChecked)
                    bookController.book.showContributingComments = getCommentUserControl().IsContributingCommentChecked;
                _selectedTC = null;
            }

            updateBC(bookController);
        }

        /// <summary>
        /// Entry point for a single selected cell. It is gated on the window flag, and then
        /// updateBCTC records the book and table. A rejected table (null or supplemental) has
        /// already cleared the pane, so nothing further happens.
        /// </summary>
        public void cellSelection(BookController bc, TableController tc, ViewCoordinate vcoord)
        {
            if(!_windowShowing){
                nullInternals();
                return;
            }

            if(!updateBCTC(bc, tc))
                return;

            cellSelected_UpdateCommentWindow(bc, tc, vcoord);
        }

        /// <summary>
        /// Multi-cell counterpart of cellSelection, with the same gating and rejection rules.
        /// </summary>
        public void cellsSelected(BookController bc, TableController tc, List<ViewCoordinate> vcoordL){
            if(!_windowShowing){
                nullInternals();
                return;
            }

            if(!updateBCTC(bc, tc))
                return;

            cellsSelected_UpdateCommentWindow(bc, tc, vcoordL);
        }

        /// <summary>
        /// Asks the table controller to reload its comments; when the reload reports success with
        /// threads, the book controller stores them. Returns null when the reload succeeded but
        /// found nothing, and otherwise whatever array the reload produced.
        /// </summary>
        public CommentThread[] getCommentsForTable(BookController bookController, TableController tc){

            CommentThread[] ctA;
            bool ret = tc.refreshComments(true, out ctA);

            if(ret){
                if(ctA == null || ctA.Length == 0)
                    return null;

                bookController.updateComments(tc, ret, ctA);
            }
            return ctA;
        }

        /// <summary>
        /// Applies an added or changed thread to the selected table. It selects the crossing, shows
        /// the indicator, records the thread in the table and in the active book's map keyed by
        /// cube ID and crossing, then notifies the controller. It does nothing without a selected
        /// table, and the thread's crossing must already be set.
        /// </summary>
        private void commentChangedUpdateInfo(CommentThread commentThread){
            if(_selectedTC != null){
                Table table = (Table)_selectedTC.view;
                Crossing crossing = commentThread.crossing;

                _selectedTC.commentCrossingSelected(crossing);
                _selectedTC.addCommentIndicator(crossing);
                table.commentAdded(commentThread);
                // Set after commentAdded so that the table's next refresh reloads its comments.
                table.cellCommentManager.forceRefreshComments = true;

                _appController.getActiveBookController().book.setCommentForCrossing(table.getQuery().cube.Id, commentThread.crossing, commentThread);
                _selectedTC.commentThreadUpdated(commentThread);
            }
        }

        /// <summary>
        /// Undoes a deleted thread in the selected table and active book. The indicator is removed
        /// only when no thread remains at that crossing, since several threads can share one. If
        /// the table drops a contributing entry, its controller is told which crossing went away.
        /// </summary>
        private void commentThreadDeletedUpdateInfo(CommentThread commentThread){
            if(_selectedTC != null){
                Table table = (Table)_selectedTC.view;
                BookController selectedBookController = _appController.getActiveBookController();
                // A contributing thread's contributingCrossing is replaced in place by the version
                // filled out with the table's (0,0) members.
                if(commentThread is ContributingCommentThread){
                    ContributingCommentThread cct = (ContributingCommentThread)commentThread;
                    cct.contributingCrossing = convertContributingCommentActualCrossingToAReadComplete(cct.contributingCrossing, table);
                }

                selectedBookController.book.removeCommentFromCrossing(table.getQuery().cube.Id, commentThread);
                List<CommentThread> ctL = selectedBookController.book.getCommentFromCrossing(table.getQuery().cube.Id, commentThread.crossing);
                if(ctL == null || ctL.Count <= 0)
                    _selectedTC.removeCommentIndicator(commentThread.crossing);

                Crossing contribCrossingDeleted = table.contributingCommentRemove(commentThread);
                if(contribCrossingDeleted != null)
                    _selectedTC.contributingCommentCrossingDeleted(contribCrossingDeleted);
                table.cellCommentManager.forceRefreshComments = true;
            }
        }

        private void nullInternals(){
            // Both selections are cleared together; later edits then return null or false until a
            // new selection arrives.
            _selectedBC = null;
            _selectedTC = null;
        }

        /// <summary>
        /// Always records the book, even when the table is rejected; the result is updateTC's.
        /// </summary>
        private bool updateBCTC(BookController bc, TableController tc){
            updateBC(bc);
            return updateTC(tc);
        }
        /// <summary>
        /// Records the book and, if the pane exists, passes it the server user ID and whether that
        /// user has the form admin capability. Admin is checked only outside the VIEWSINGLE and
        /// COMPARISON states. A null book clears the selected book.
        /// </summary>
        private void updateBC(BookController bc){
            if(bc != null){
                _selectedBC = bc;
                String userName = bc.book.serverProvider.getUserId();

                if(getCommentUserControl() != null){

                    bool hasFormAdminCapability = false;

                    ProductState ps = bc.getProductState();
                    if(ProductState.VIEWSINGLE != ps
                        && ProductState.COMPARISON != ps
                        && bc.book != null && bc.book.serverProvider != null)
                    {
                        // Capabilities are read from the server info on each call, and the loop
                        // stops at the first match.
                        List<String> capList = bc.book.serverProvider.getServerInfo().getCapabilities();
                        if(capList != null && capList.Count > 0){
                            foreach(String cap in capList){
                                if(cap.CompareTo(Constants.CapFormAdmin) == 0){
                                    hasFormAdminCapability = true;
                                    break;
                                }
                            }
                        }
                    }
                    
                    getCommentUserControl().updateUser(userName, hasFormAdminCapability);
                }
            }
            else
                _selectedBC = null;
        }

        /// <summary>
        /// Accepts a table controller as the comment target. A null controller or a supplemental
        /// table clears the pane, disables add/delete, shows the no-cell state and returns false.
        /// Otherwise it clears the pane and reloads comments if the table is dirty, all before
        /// storing the controller in _selectedTC.
        /// </summary>
        private bool updateTC(TableController tc){
            if(tc == null || tc.view is SupplementalTable){
                _selectedTC = null;
                
                clearComments(Com.Sas.Ses.OfficeIntegration.Dialogs.CommentType.UserComment);
                clearComments(Com.Sas.Ses.OfficeIntegration.Dialogs.CommentType.Flag);

                if (getCommentUserControl() != null)
                {
                    getCommentUserControl().okToAddDelete(false);
                    getCommentUserControl().noTableCellSelected();
                    if (currentSnapshot != null)
                        getCommentUserControl().IsNavBackEnabled = currentSnapshot.canReactivate();
                }
                return false;
            }

            clearComments(Com.Sas.Ses.OfficeIntegration.Dialogs.CommentType.UserComment);
            clearComments(Com.Sas.Ses.OfficeIntegration.Dialogs.CommentType.Flag);
            
            // commentsDirty is set by navigateToActualCrossing. The reload is stored through the
            // active book controller.
            if(((Table)tc.view).commentsDirty)
                getCommentsForTable(_appController.getActiveBookController(), tc);

            if (getCommentUserControl() != null && currentSnapshot != null)
                getCommentUserControl().IsNavBackEnabled = currentSnapshot.canReactivate();

            _selectedTC = tc;
            
            return true;
        }

        /// <summary>
        /// Multi-cell version of the window update. It collects each cell's normalized crossing,
        /// gathers the distinct threads stored at those crossings in the book, and shows them with
        /// per-thread display strings. It then adds contributing comments for all crossings.
        /// Add/delete stays disabled, unlike the single-cell path.
        /// </summary>
        private void cellsSelected_UpdateCommentWindow(BookController bc, TableController tc, List<ViewCoordinate> vcoordL){
            View view = tc.view;
            Table table = null;

            if (getCommentUserControl() != null)
            {
                getCommentUserControl().cellCommentDeselected();
                getCommentUserControl().okToAddDelete(false);
            }

            if (!(view is Table))
                return;

            table = (Table)view;
            TupleHM[] tupleHMA = null;
            Crossing ctx = null;
            List<Crossing> selectedCrossingL = new List<Crossing>();
            List<CommentThread> ctL = new List<CommentThread>();
            foreach (ViewCoordinate vcoord in vcoordL)//Convert Titles to Data
            {
                // Cells whose crossing yields no tuples are skipped. Duplicate threads and
                // crossings are removed with List.Contains, which uses the equality their types
                // define.
                tupleHMA = table.getCrossing(vcoord, ModelConstants.commentCrossingQueryMode, false);
                if (tupleHMA != null && tupleHMA.isNullOrEmpty() == false)
                {
                    ctx = new Crossing(tupleHMA, table.getQuery());
                    ctx = table.mungeCrossingToEliminateEquivalents(ctx, false);
                
                    List<CommentThread> ctsForCrossingL = bc.book.getCommentFromCrossing(table.getQuery().cube.Id, ctx);
                    if(ctsForCrossingL != null && ctsForCrossingL.Count > 0){
                        foreach(CommentThread ct in ctsForCrossingL){
                            if(!ctL.Contains(ct))
                                ctL.Add(ct);
                        }
                    }
                    if(!selectedCrossingL.Contains(ctx))
                        selectedCrossingL.Add(ctx);
                }
            }

            List<List<String>> rowMembersL, columnMembersL;
            List<List<String>> dimensionsL = new List<List<string>>();
            List<List<String>> membersL = new List<List<string>>();

            if(ctL.Count > 0){
                tc.getCommentThreadsMemberNames(ctL.ToArray(), out rowMembersL, out columnMembersL);

                foreach(CommentThread ct in ctL){
                    List<String> dimL, memL;
                    // Display strings come from each thread's own crossing, since different cells
                    // can contribute different threads.
                    table.getCrossingDisplayStrings(ct.crossing, out dimL, out memL);
                    dimensionsL.Add(dimL);
                    membersL.Add(memL);
                }

                if(getCommentUserControl() != null)
                    getCommentUserControl().showCellComments(ctL.ToArray(), dimensionsL, membersL, rowMembersL, columnMembersL);
            }
            else{
                rowMembersL = new List<List<String>>();
                columnMembersL = new List<List<String>>();
            }

            List<ContributingCommentThread> contributingCommentsL = new List<ContributingCommentThread>();
            bool pageMode = false;
            List<List<String>> dimensionsL2;
            List<List<String>> membersL2;
            List<List<String>> contribCrossingDimensions = new List<List<String>>();
            List<List<String>> contribCrossingMembers = new List<List<String>>();
            // Contributing comments are shown only if at least one is found. The call also passes
            // the user threads so that the pane can show both together.
            getContributingComments(tc, table, selectedCrossingL, contributingCommentsL, out pageMode, out dimensionsL2, out membersL2, out contribCrossingDimensions, out contribCrossingMembers);
            if(getCommentUserControl() != null && contributingCommentsL.Count > 0)
                getCommentUserControl().displayContributingComments(ctL, dimensionsL, membersL, rowMembersL, columnMembersL, contributingCommentsL, dimensionsL2, membersL2, contribCrossingDimensions, contribCrossingMembers, pageMode);
        }
        
        /// <summary>
        /// For each crossing, it hashes the server member IDs and looks the hash up in the table's
        /// dictionary of contributing comment ID lists. The IDs found are fetched, and each thread
        /// whose actual crossing can be recovered is appended to commentThreadsL. Nothing is added
        /// while the book hides contributing comments. The four out lists get one entry per fetched
        /// thread, empty when the actual crossing is unknown, so they can be longer than
        /// commentThreadsL.
        /// </summary>
        private void getContributingComments(TableController tc, Table table, List<Crossing> crossingL,
            List<ContributingCommentThread> commentThreadsL, out bool inPageMode, 
            out List<List<String>> rowMembersL, out List<List<String>> columnMembersL,
            out List<List<String>> contribCrossingDimensions, out List<List<String>> contribCrossingMembers){
            inPageMode = false;
            rowMembersL = new List<List<string>>();
            columnMembersL = new List<List<string>>();
            contribCrossingDimensions = new List<List<String>>();
            contribCrossingMembers = new List<List<String>>();
            if(!table.book.showContributingComments)
                return;
            foreach(Crossing crossing in crossingL){
                int hashcode = getContributingCommentMemberidHashcode(table, crossing);
                if(hashcode != 0){
                    List<int> commentIDL;
                    if(table.contribCommentAncestorMemids_CommentIDLDict.TryGetValue(hashcode, out commentIDL)){
                        if(commentIDL != null && commentIDL.Count > 0){
                            // Page mode is reported false on every path of this method.
                            inPageMode = false;
                            _contributingCommentCrossing = null;
                            CommentThread[] cts = table.cellCommentManager.getCellComments(commentIDL.ToArray(), true, true);
                            if(cts == null || cts.Length == 0)
                                continue;
                            
                            foreach(CommentThread cT in cts){
                                Crossing actualCrossing = table.getActualCrossingFromMemidsForContributingCommentID(cT.comment.commentID);
                                List<String> rowMembers, columnMembers, dimensions, members;
                                if(actualCrossing != null){
                                    ContributingCommentThread commentThread = new ContributingCommentThread(cT.comment, cT.replies, cT.replyCount, actualCrossing, crossing);
                                    commentThreadsL.Add(commentThread);
                                    tc.getCommentThreadMemberNames(commentThread, out rowMembers, out columnMembers);
                                    // Member names come from the actual crossing, but display
                                    // strings come from the crossing filled out with the table's
                                    // (0,0) members.
                                    Crossing adjustedCrossing = convertContributingCommentActualCrossingToAReadComplete(actualCrossing, table);
                                    table.getCrossingDisplayStrings(adjustedCrossing, out dimensions, out members);
                                }
                                else{
                                    rowMembers = new List<string>();
                                    columnMembers = new List<string>();
                                    dimensions = new List<string>();
                                    members = new List<string>();
                                }

                                rowMembersL.Add(rowMembers);
                                columnMembersL.Add(columnMembers);
                                contribCrossingDimensions.Add(dimensions);
                                contribCrossingMembers.Add(members);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills in the dimensions missing from a contributing comment's actual crossing, using the
        /// table's normalized crossing at data cell (0,0). Every actual tuple is kept, and a (0,0)
        /// tuple is added only when no actual tuple has the same dimension type ID. Example: actual
        /// tuples for dimension types A and B, plus (0,0) tuples for A, B and C, give A and B from
        /// the actual crossing and C from (0,0).
        /// </summary>
        private Crossing convertContributingCommentActualCrossingToAReadComplete(Crossing actualCrossing,
                Table table){
            Query query = table.getQuery();
            DataChunkCoordinate dataChunkCoord = new DataChunkCoordinate(0,0);
            Crossing ctx = new Crossing(query.getCrossing(dataChunkCoord.toQueryCoordinate(table), ModelConstants.commentCrossingQueryMode, false), query.cube);
            ctx = table.mungeCrossingToEliminateEquivalents(ctx, false);
            TupleHM[] tupleHMLmungedCrossing = ctx.getTuples(query.cube);
            TupleHM[] tupleHMmungeConvert = actualCrossing.getTuples(query.cube);
            
            List<TupleHM> combinedTupleHMList = new List<TupleHM>();
            foreach(TupleHM th in tupleHMmungeConvert)
                combinedTupleHMList.Add(th);

            foreach(TupleHM th1 in tupleHMLmungedCrossing){
                bool found = false;
                foreach(TupleHM th2 in tupleHMmungeConvert){
                    if(th2.hierarchy.dimensionTypeId == th1.hierarchy.dimensionTypeId){
                        found = true;
                        break;
                    }
                }
                if(!found)
                    combinedTupleHMList.Add(th1);
            }

            return new Crossing(combinedTupleHMList.ToArray(), query.cube);
        }

        /// <summary>
        /// Builds the key used by the table's contributing comment dictionary. For each server
        /// hierarchy of the slicer (if any), row and column chunks, in that order, it takes the
        /// crossing's tuple of that dimension, skipping currency and frequency. The member IDs are
        /// then hashed with Table.contribCommentMemberIDHashcode. Returns 0 when the crossing has
        /// no tuples or none match.
        /// </summary>
        private static int getContributingCommentMemberidHashcode(Table table, Crossing crossing){
            Query query = table.getQuery();
            // With no currency or frequency hierarchy the ID becomes −1; a dimension is skipped
            // only if its ID equals one of these two values.
            int currencyHierarchyID = query.cube.getCurrencyHierarchy()?.dimensionDTO.ID ?? -1;
            int frequencyHierarchyID  = query.cube.getFrequencyHierarchy()?.dimensionDTO.ID ?? -1;

            TupleHM[] tupleHMArr = crossing.getTuples(query.cube);
            if(tupleHMArr == null || tupleHMArr.Length == 0)
                return 0;

            List<TupleHM> tupleHMComment = new List<TupleHM>();
            // Member IDs are collected in slicer, row, column order, so the order of the chunks
            // shapes the array that is hashed.
            if (query.hasSlicers)
                getTupleHMForContributingComment(query, query.slicerQueryChunk, currencyHierarchyID, frequencyHierarchyID, tupleHMArr, tupleHMComment);
            getTupleHMForContributingComment(query, query.rowQueryChunk, currencyHierarchyID, frequencyHierarchyID, tupleHMArr, tupleHMComment);
            getTupleHMForContributingComment(query, query.columnQueryChunk, currencyHierarchyID, frequencyHierarchyID, tupleHMArr, tupleHMComment);
            
            if(tupleHMComment.Count <= 0)
                return 0;

            List<int> memberIDList = new List<int>();
            foreach(TupleHM th in tupleHMComment)
                memberIDList.Add(((MetaDataEntity)th.member).Id);

            // The members are treated as MetaDataEntity to read their IDs.
            return Table.contribCommentMemberIDHashcode(memberIDList.ToArray());
        }

        /// <summary>
        /// For each hierarchy of the chunk, resolved against the cube, it adds the first tuple with
        /// a matching dimension ID, provided the hierarchy is a server hierarchy and is neither
        /// currency nor frequency. A dimension present in two chunks is added twice.
        /// </summary>
        private static void getTupleHMForContributingComment(Query q, 
            QueryChunk queryChunk, int currHierID, int freqHierID, 
            TupleHM[] tupleHMArr, List<TupleHM> tupleHML){
            
            for(int i = 0; i < queryChunk.hierarchies.Length; i++)
            {
                Hierarchy h = queryChunk.hierarchies[i].getMetaDataHierarchy(q.cube, q);
                if (h.isServer())
                {
                    int dimID = h.dimensionDTO.ID;
                    if (dimID != currHierID && dimID != freqHierID)
                    {
                        foreach(TupleHM th in tupleHMArr)
                            if(th.hierarchy.dimensionDTO.ID == dimID){
                                tupleHML.Add(th);
                                break;
                            }
                    }
                }
            }
        }
      
        /// <summary>
        /// Single-cell path. It first clears the pane's selection and disables add/delete, so an
        /// early return leaves them off. It refreshes the table if its shown state differs from the
        /// book's contributing flag, resolves the cell's normalized crossing, and shows the threads
        /// stored there along with contributing comments. Finally it sets the add button and
        /// add/delete from the cell's security and canAddCommentAtCrossing.
        /// </summary>
        private void cellSelected_UpdateCommentWindow(BookController bc, TableController tc, ViewCoordinate vcoord){
            View view = tc.view;
            Table table = null;
            TupleHM[] tupleHMA = null;
            Crossing ctx = null;

            if (getCommentUserControl() != null)
            {
                getCommentUserControl().cellCommentDeselected();
                getCommentUserControl().okToAddDelete(false);
            }

            if (!(view is Table))
                return;

            table = (Table)view;
            // Together the two conditions mean the table's showingContributingComments differs
            // from the book flag, as happens for tables on other sheets after
            // setContributingComments.
            if ((table.book.showContributingComments && !table.showingContributingComments)
                || (!table.book.showContributingComments && table.showingContributingComments)){
                table.refresh(false, false);
            }

            tupleHMA = table.getCrossing(vcoord, ModelConstants.commentCrossingQueryMode, false);
            if (tupleHMA == null || tupleHMA.Length == 0) {
                return;
            }

            ctx = new Crossing(tupleHMA, table.getQuery());
            ctx = table.mungeCrossingToEliminateEquivalents(ctx, false);

            List<CommentThread> ctL = bc.book.getCommentFromCrossing(table.getQuery().cube.Id, ctx);
            Query ccQuery = table.getQuery();

            // tupleHMA is replaced by the normalized crossing's tuples, which
            // cellSelectedUpdateForm and canAddCommentAtCrossing then use.
            tupleHMA = ctx.getTuples(ccQuery);
            cellSelectedUpdateForm(tc, tupleHMA, ctx);
            
            List<List<String>> rowMembersL, columnMembersL;
            List<List<String>> dimensionsL = new List<List<string>>();
            List<List<String>> membersL = new List<List<string>>();
            if(ctL != null && ctL.Count > 0){
                tc.getCommentThreadsMemberNames(ctL.ToArray(), out rowMembersL, out columnMembersL);

                List<String> dimL, memL;
                table.getCrossingDisplayStrings(ctx, out dimL, out memL);
                // All threads here share the one selected crossing, so the same display strings
                // are repeated once per thread to keep the lists aligned.
                for(int i = 0; i < ctL.Count; i++){
                    dimensionsL.Add(dimL);
                    membersL.Add(memL);
                }
                    
                
                if(getCommentUserControl() != null)
                    getCommentUserControl().showCellComments(ctL.ToArray(), dimensionsL, membersL, rowMembersL, columnMembersL);
            }
            else{
                rowMembersL = new List<List<String>>();
                columnMembersL = new List<List<String>>();
            }

            List<ContributingCommentThread> contributingCommentsL = new List<ContributingCommentThread>();
            bool pageMode = false;
            
            List<List<String>> dimensionsL2;
            List<List<String>> membersL2;
            List<List<String>> contribCrossingDimensions = new List<List<String>>();
            List<List<String>> contribCrossingMembers = new List<List<String>>();
            List<Crossing> crossings = new List<Crossing>();
            crossings.Add(ctx);
            // A single-element list lets the multi-crossing lookup serve one cell.
            getContributingComments(tc, table, crossings, contributingCommentsL, out pageMode, out dimensionsL2, out membersL2, out contribCrossingDimensions, out contribCrossingMembers);
            if(getCommentUserControl() != null && contributingCommentsL.Count > 0)
                getCommentUserControl().displayContributingComments(ctL, dimensionsL, membersL, rowMembersL, columnMembersL, contributingCommentsL, dimensionsL2, membersL2, contribCrossingDimensions, contribCrossingMembers, pageMode);

            bool okToAdd = canAddCommentAtCrossing(bc, tc, table, tupleHMA, vcoord);
            if(getCommentUserControl() != null){
                getCommentUserControl().isAddCommentsButtonEnabled = !table.isSecuredCell(vcoord);
                getCommentUserControl().okToAddDelete(okToAdd);
            }
        }
        
        /// <summary>
        /// Maps the crossing to query coordinates and takes the innermost row and column members,
        /// meaning the last hierarchy of each chunk, at the first coordinate. The pane is told only
        /// when the tuples and both members exist.
        /// </summary>
        private void cellSelectedUpdateForm(TableController tc, TupleHM[] tupleHM, Crossing crossing){
            Table table = (Table)tc.view;
            QueryChunk rowQueryChunk = table.getQuery().rowQueryChunk;
            QueryChunk columnQueryChunk = table.getQuery().columnQueryChunk;
            Member rowMember = null;
            Member columnMember = null;
            QueryCoordinate[] qc = table.getQueryCoordinates(crossing, tupleHM, false);
            if (qc != null)
            {
                rowMember = rowQueryChunk.getMember(rowQueryChunk.numHierarchies - 1, qc[0].row);
                columnMember = columnQueryChunk.getMember(columnQueryChunk.numHierarchies - 1, qc[0].column);
            }
            
            if (getCommentUserControl() != null && tupleHM != null && rowMember != null && columnMember != null)
                getCommentUserControl().tableCellSelected(rowMember, columnMember, tupleHM);
        }

        /// <summary>
        /// Decides whether add/delete is allowed at the selected cell. In VIEWSINGLE or COMPARISON
        /// only the book's commentsAllowed flag applies. Otherwise it needs a target provider with
        /// a target dimension and hierarchy, the cell's target member must not be excluded, and the
        /// form set must allow comments. A read-only book without form admin also needs a reviewer
        /// form in submitted or submittable state. Every state then rejects NaN cells,
        /// read-protected cells, null tuples and client-calculated members.
        /// </summary>
        private bool canAddCommentAtCrossing(BookController bc, TableController tc, Table table, TupleHM[] tupleHMA, ViewCoordinate vcoord){
            ProductState ps = bc.getProductState();

            if(ProductState.VIEWSINGLE == ps || ProductState.COMPARISON == ps){
                if(!bc.book.commentsAllowed){
                    Global.DebugMessage("Book does not allow comments", GlobalMessages.DebugMessageLevel.HIGH);
                    return false;
                }
            }
            else{
                TargetProviderInterface tpi = bc.book.serverProvider.getTPI();
                //If there is no target then there is no way for them to add comments, so just return.
                if (tpi == null)
                {
                    return false;
                }

                int targetDimension = tpi.getTargetDimension();

                //If there is no target dimension then just return.
                if (targetDimension == -1)
                {
                    return false;
                }

                // −1 here also means there is no target hierarchy.
                int targetHier = tpi.getTargetHierarchy(targetDimension);
                if (targetHier == -1)
                {
                    return false;
                }

                int[] excludedMembers = tpi.getExcludedMembers(targetDimension, targetHier);
                if(excludedMembers != null){
                    foreach(TupleHM th in tupleHMA){
                        // A tuple counts only when both its hierarchy ID and its dimension ID
                        // equal the target's.
                        if (th.hierarchy.Id == targetHier && targetDimension == th.hierarchy.dimensionDTO.ID)
                        {
                            foreach(int i in excludedMembers){
                                if (i == th.member.Id)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                CellCommentManager ccommentManager;
                int formSetID;
                int formSetType;

                // If no form set can be resolved, this check is skipped rather than rejecting the
                // cell.
                if(commentManagerFormsetID(out ccommentManager, out formSetID, out formSetType)){
                    if(!ccommentManager.doesFormSetAllowComments(formSetID)){
                        return false;
                    }
                }
                
                bool userCanChangeComments = false;
                if(bc != null && bc.book != null && bc.book.serverProvider != null){
                    List<String> capList = bc.book.serverProvider.getServerInfo().getCapabilities();
                    if(capList != null && capList.Count > 0){
                        foreach(String cap in capList){
                            if(cap.CompareTo(Constants.CapFormAdmin) == 0){
                                // Unlike updateBC, the loop keeps going after a match; the result
                                // is the same.
                                userCanChangeComments = true;
                            }
                        }
                    }
                    else
                        Global.DebugMessage("CommentController roles has no allowed capabilities.", Global.DebugMessageLevel.HIGH);
                }
                else
                    Global.DebugMessage("CommentController has no bookcontroller or server provider.", Global.DebugMessageLevel.HIGH);

                // Form admins, and books that are not read-only, skip the form state check.
                if(!userCanChangeComments && bc.book.readOnly){
                    FMExcelService sClient = bc.book.serverProvider.getFMExcelService();
                    int formID = tpi.getFormId();
                    Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.getFormIDORequest getFormIDORequest = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.getFormIDORequest();
                    getFormIDORequest.formId = formID;
                    getFormIDORequest.localeIdList = bc.book.serverProvider.getLocaleids();
                    FormIDO formIDO = sClient.getFormIDO(getFormIDORequest).response;
                    
                    if(formIDO == null){
                        return false;
                    }

                    if(!formIDO.reviewer){
                        return false;
                    }

                    // Rejection needs both comparisons to differ, so either status allows
                    // comments.
                    if(formIDO.state.CompareTo(Constants.FormStatus_Submitted) != 0 && formIDO.state.CompareTo(Constants.FormStatus_Submittable) != 0){
                        return false;
                    }
                }
            }
            
            Table t = tc.view as Table;
            if(t != null){
                // The chunk is looked up by view coordinate but indexed by the data chunk
                // coordinate converted from it. The value is read as a 2-D object array.
                Chunk c = t.getChunk(vcoord);
                DataChunkCoordinate dcc = vcoord.toDataChunkCoordinate(table);
                if(c != null){
                    Object o = ((object[,])c.value)[dcc.row, dcc.column];
                    if(o is double && double.IsNaN((double)o))
                        return false;
                }
            }

            if(table.isReadProtectedCell(vcoord)){
                return false;
            }

            if(tupleHMA == null){
                return false;
            }

            // Any client-calculated member in the crossing blocks comments.
            foreach(TupleHM th in tupleHMA){
                if(th.member.isClientCalculatedMember()){
                    Global.DebugMessage(th.member.Code + " is ClientCalculatedMember do not allow comments", Global.DebugMessageLevel.HIGH);
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Refresh all the other tables that share the snapshot with the current table,
        /// this may occurr when the focus changes from one table to another for comments
        /// </summary>
        /// <param name="commentThread"></param>
        private void addCommentInAllOtherTables(CommentThread commentThread){
            bool otherBooksAllowed = commentsAllowedOnOtherBooks();
            Table t =  (Table)_selectedTC.view;
            t.getQuery();
            
            foreach(BookController bc in _appController.FMAddInBookControllers){
                // Other books take part unless commentsAllowedOnOtherBooks reports a
                // snapshot-scoped report book.
                if(bc == _selectedBC || otherBooksAllowed){
                    foreach(ViewController vc in bc.viewControllers){
                        if (vc is TableController && vc != _selectedTC){
                            TableController tcontroller = (TableController)vc;
                            Table otherTable = (Table)tcontroller.view;
                            
                            // Only tables whose cube ID equals the comment's factSetID are
                            // touched.
                            if (((MetaDataEntity)otherTable.getQuery().cube).Id == commentThread.comment.factSetID){
                                // Where the crossing is not a comment crossing of the other table,
                                // the thread is added as a contributing comment if that table
                                // shows them. Otherwise the thread is recorded and its indicator
                                // shown, but only when commentAdded reports true.
                                if (!otherTable.commentCrossingExists(t, commentThread.crossing)){
                                    if (otherTable.book.showContributingComments)
                                        tcontroller.contribtingCommentVerifyandAdd(t, commentThread);
                                }
                                else if(otherTable.commentAdded(commentThread)){
                                    bc.book.setCommentForCrossing(((MetaDataEntity)otherTable.getQuery().cube).Id, commentThread.crossing, commentThread);
                                    tcontroller.commentThreadUpdated(commentThread);
                                    tcontroller.addCommentIndicator(commentThread.crossing);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removal counterpart of addCommentInAllOtherTables. For each other table on the same
        /// cube, it marks comments for reload, removes either the contributing entry or the
        /// indicator, and removes the thread from that book.
        /// </summary>
        private void deleteCommentInAllOtherTables(CommentThread commentThread){

            bool otherBooksAllowed = commentsAllowedOnOtherBooks();
            Table t =  (Table)_selectedTC.view;
            t.getQuery();

            foreach(BookController bc in _appController.FMAddInBookControllers){
                if(bc == _selectedBC || otherBooksAllowed){
                    foreach(ViewController vc in bc.viewControllers){
                        if (vc is TableController && vc != _selectedTC){
                            TableController tcontroller = (TableController)vc;
                            Table otherTable = (Table)tcontroller.view;
                            if (((MetaDataEntity)otherTable.getQuery().cube).Id == commentThread.comment.factSetID){
                                otherTable.cellCommentManager.forceRefreshComments = true;
                                if (!otherTable.commentCrossingExists(t, commentThread.crossing)){
                                    Crossing crossingRemoved = otherTable.contributingCommentRemove(commentThread);
                                    if(crossingRemoved != null)
                                        tcontroller.contributingCommentCrossingDeleted(crossingRemoved);
                                }
                                else
                                    tcontroller.removeCommentIndicator(commentThread.crossing);
                                
                                // The contributing crossing is rewritten in place for each
                                // matching table, so each later table receives the crossing
                                // already filled out by earlier ones.
                                if(commentThread is ContributingCommentThread){
                                    ContributingCommentThread cct = (ContributingCommentThread)commentThread;
                                    cct.contributingCrossing = convertContributingCommentActualCrossingToAReadComplete(cct.contributingCrossing, otherTable);
                                }
                                bc.book.removeCommentFromCrossing(commentThread.comment.factSetID, commentThread);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// False only for a VIEWSINGLE or COMPARISON book that allows comments with SNAPSHOT report
        /// scope; in every other case changes are shared across books. It needs a selected book.
        /// </summary>
        private bool commentsAllowedOnOtherBooks(){
            ProductState ps = _selectedBC.getProductState();
            if(ProductState.VIEWSINGLE == ps || ProductState.COMPARISON == ps){
                if(_selectedBC.book.commentsAllowed && _selectedBC.book.reportScope == Com.Sas.Ses.OfficeIntegration.Model.Comment.CommentScope.SNAPSHOT){
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Updates other tables on the same cube only where the crossing already is a comment
        /// crossing there; the rest are only marked to reload comments. Unlike the add and delete
        /// loops, book controllers without view controllers are skipped.
        /// </summary>
        private void updateCommentInAllOtherTables(CommentThread ct){

            bool otherBooksAllowed = commentsAllowedOnOtherBooks();
            Table t =  (Table)_selectedTC.view;
            t.getQuery();

            foreach(BookController bc in _appController.FMAddInBookControllers){
                if(bc == _selectedBC || otherBooksAllowed){
                    if(bc.viewControllers != null){
                        foreach(ViewController vc in bc.viewControllers){
                            if (vc is TableController && vc != _selectedTC){
                                TableController tcontroller = (TableController)vc;
                                Table otherTable = (Table)tcontroller.view;
                                
                                if (((MetaDataEntity)otherTable.getQuery().cube).Id == ct.comment.factSetID){
                                    otherTable.cellCommentManager.forceRefreshComments = true;
                                    if (otherTable.commentCrossingExists(t, ct.crossing)){
                                        
                                        bc.book.setCommentForCrossing(ct.comment.factSetID, ct.crossing, ct);
                                        tcontroller.commentThreadUpdated(ct);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the comment manager and form set for an edit. Without a selected table it
        /// returns false with a null manager. A VIEWSERIES book returns false. VIEWSINGLE and
        /// COMPARISON use the book's report ID, and other states use the target provider's form set
        /// ID, keeping NULL_FORMSETID when there is no provider. With no selected book it returns
        /// true with the default ID.
        /// </summary>
        private bool commentManagerFormsetID(out CellCommentManager ccm, out int formSetID, out int formSetType){
            ccm = null;
            formSetID = CommentController.NULL_FORMSETID;
            formSetType = CommentController.NULL_FORMSETTYPE;
                
            if(_selectedTC == null)
                return false;

            Table table = (Table)_selectedTC.view;
            ccm = table.cellCommentManager;
            formSetType = ccm.FormSetType;
            
            if(_selectedBC != null){
                ProductState ps = _selectedBC.getProductState();
                if(ProductState.VIEWSERIES == ps)
                    return false;
                else if(ProductState.VIEWSINGLE == ps || ProductState.COMPARISON == ps)
                    formSetID = _selectedBC.book.reportID;
                else{
                    TargetProviderInterface tpi = table.book.serverProvider.getTPI();
                    if(tpi != null)
                        formSetID = tpi.getFormSetId();
                }
            }
            
            return true;
        }

        /// <summary>
        /// Returns the crossing's first query coordinate in comment crossing mode, or Invalid and
        /// false when there is none.
        /// </summary>
        private bool getQueryCoordinate(Crossing crossing, TableController tc, out QueryCoordinate qc){
            Table table = (Table)tc.view;
            qc = QueryCoordinate.Invalid;
            QueryCoordinate[] qcArr = table.getQueryCoordinates(crossing, ModelConstants.commentCrossingQueryMode, false, false, false);
            if(qcArr != null && qcArr.Length > 0){
                qc = qcArr[0];
                return true;
            }
            
            return false;
        }
    }
}
