// Client framework, model: cell comments. Comments are kept by the server per cube crossing and form set
// (or, for a report, per report id); a thread is a first comment with its replies. CellCommentManager is a
// table's way to the server's comment service.
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>One comment.</summary>
    public class Comment
    {
        /// <summary>Whether a report's comments follow the data live or belong to a snapshot of it.</summary>
        public enum CommentScope
        {
            LIVE = 0,
            SNAPSHOT,
        }

        public int commentID;
        /// <summary>The id of the thread's first comment (its own id for a first comment).</summary>
        public int threadID;
        /// <summary>The comment it replies to; 0 for a first comment.</summary>
        public int parentID;
        /// <summary>The cube the comment is on.</summary>
        public int factSetID;
        public int formSetID;
        public string theComment;
        public string userID;
        public DateTime created;
        public DateTime lastModified;

        public Comment()
        {
        }

        internal Comment(CommentDTO dto)
        {
            commentID = dto.id;
            threadID = dto.threadId;
            parentID = dto.parentId > 0 ? dto.parentId : 0;
            factSetID = dto.vcubeId;
            formSetID = dto.formSetId;
            theComment = dto.text;
            userID = dto.userId;
            created = fromMillis(dto.timestamp);
            lastModified = fromMillis(dto.lastModified != 0 ? dto.lastModified : dto.timestamp);
        }

        internal static DateTime fromMillis(long ms)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
        }
    }

    /// <summary>A first comment on a crossing with its replies (oldest first).</summary>
    public class CommentThread
    {
        public Crossing crossing;
        public Comment comment;
        public Comment[] replies;
        public int replyCount;

        public CommentThread()
        {
        }

        public CommentThread(Comment comment, Comment[] replies, int replyCount, Crossing crossing)
        {
            this.comment = comment;
            this.replies = replies ?? new Comment[0];
            this.replyCount = replyCount;
            this.crossing = crossing;
        }
    }

    /// <summary>
    /// A thread on a cell that contributes to the selected cell (a descendant crossing): crossing is the selected
    /// cell's, contributingCrossing the cell the thread is on.
    /// </summary>
    public class ContributingCommentThread : CommentThread
    {
        public Crossing contributingCrossing;

        public ContributingCommentThread(Comment comment, Comment[] replies, int replyCount, Crossing contributingCrossing, Crossing crossing)
            : base(comment, replies, replyCount, crossing)
        {
            this.contributingCrossing = contributingCrossing;
        }
    }

    /// <summary>The comment options of a report (table properties): allowed, scope, and the report's id.</summary>
    public class CommentDetails
    {
        public bool commentsAllowed;
        public Comment.CommentScope scope = Comment.CommentScope.LIVE;
        public int reportID = -1;
    }

    /// <summary>
    /// A table's comments on the server: adds, reads, changes and removes comments of its cube, for a form set or
    /// a report. Report ids are below -1, so they never meet a form set id.
    /// </summary>
    public class CellCommentManager
    {
        private readonly ServerProviderInterface _serverProvider;
        private readonly Cube _cube;
        private int _reportID = -1;
        private readonly Dictionary<int, CommentDetails> _reports = new Dictionary<int, CommentDetails>();

        /// <summary>Set when the comments changed, so the table reloads them at its next refresh.</summary>
        public bool forceRefreshComments;

        /// <summary>The type of the form set the comments are for (0 for a form, 1 for a report).</summary>
        public int FormSetType { get; set; }

        public CellCommentManager(ServerProviderInterface serverProvider, Cube cube)
        {
            _serverProvider = serverProvider;
            _cube = cube;
        }

        private FMExcelServiceInterface service()
        {
            return _serverProvider.getFMExcelService();
        }

        private static bool isReport(int formSetID)
        {
            return formSetID < -1;
        }

        /// <summary>Adds a comment (a reply when parentCommentID is not 0) on the crossing; returns its id (-1 on failure).</summary>
        public int addNewComment(string text, TupleHM[] tuples, int formSetID, int formSetType, int parentCommentID, bool privateComment)
        {
            if (tuples == null || tuples.Length == 0 || string.IsNullOrEmpty(text))
                return -1;
            addCommentRequest req = new addCommentRequest();
            req.vcubeId = _cube.Id;
            req.formSetId = formSetID;
            req.dimensionIds = tuples.Select(t => t.hierarchy.dimensionTypeId).ToArray();
            req.memberIds = tuples.Select(t => t.member.Id).ToArray();
            req.text = text;
            req.parentCommentId = parentCommentID > 0 ? parentCommentID : -1;
            addCommentResponse resp = service().addComment(req);
            forceRefreshComments = true;
            return resp != null && resp.comment != null ? resp.comment.id : -1;
        }

        /// <summary>
        /// The threads of the given comment ids (a reply's id gives its thread), in the order asked, each with its
        /// replies and its crossing in the cube.
        /// </summary>
        public CommentThread[] getCellComments(int[] commentIDs, bool includeReplies, bool resolveCrossings)
        {
            if (commentIDs == null || commentIDs.Length == 0)
                return new CommentThread[0];
            CommentDTO[] all = getComments(null, null);
            List<CommentThread> ret = new List<CommentThread>();
            foreach (int id in commentIDs)
            {
                CommentDTO c = all.FirstOrDefault(d => d.id == id);
                if (c == null)
                    continue;
                int threadId = c.threadId > 0 ? c.threadId : c.id;
                if (ret.Any(t => t.comment.commentID == threadId))
                    continue;
                CommentThread t2 = makeThread(all, threadId, includeReplies, resolveCrossings);
                if (t2 != null)
                    ret.Add(t2);
            }
            return ret.ToArray();
        }

        /// <summary>Every thread on the cube for the current form set (or report), for the table's indicators.</summary>
        public CommentThread[] getCommentThreads()
        {
            CommentDTO[] all = getComments(null, null);
            return all.Where(d => d.threadId <= 0 || d.threadId == d.id)
                .Select(d => makeThread(all, d.id, true, true)).Where(t => t != null).ToArray();
        }

        private CommentThread makeThread(CommentDTO[] all, int threadId, bool includeReplies, bool resolveCrossing)
        {
            CommentDTO root = all.FirstOrDefault(d => d.id == threadId);
            if (root == null)
                return null;
            Comment[] replies = all.Where(d => d.id != threadId && d.threadId == threadId)
                .OrderBy(d => d.timestamp).ThenBy(d => d.id).Select(d => new Comment(d)).ToArray();
            Crossing crossing = null;
            if (resolveCrossing && root.dimensionIds != null && root.memberIds != null)
            {
                TupleHM[] tuples = _cube.getTuples(root.dimensionIds, root.memberIds);
                if (tuples != null)
                    crossing = new Crossing(tuples, _cube);
            }
            return new CommentThread(new Comment(root), includeReplies ? replies : new Comment[0], replies.Length, crossing);
        }

        private CommentDTO[] getComments(int[] dimensionIds, int[] memberIds)
        {
            getCommentsRequest req = new getCommentsRequest();
            req.vcubeId = _cube.Id;
            int formSetID = currentFormSetID();
            req.formSetId = formSetID;
            req.dimensionIds = dimensionIds;
            req.memberIds = memberIds;
            getCommentsResponse resp = service().getComments(req);
            return resp == null || resp.comments == null ? new CommentDTO[0] : resp.comments;
        }

        private int currentFormSetID()
        {
            if (isReport(_reportID))
                return _reportID;
            TargetProviderInterface tpi = _serverProvider.getTPI();
            return tpi != null ? tpi.getFormSetId() : -1;
        }

        public bool updateCellComment(int commentID, int formSetID, string text)
        {
            try
            {
                updateCommentRequest req = new updateCommentRequest();
                req.commentId = commentID;
                req.text = text;
                service().updateComment(req);
                forceRefreshComments = true;
                return true;
            }
            catch (Exception e)
            {
                Global.TraceException(e, "update comment");
                return false;
            }
        }

        /// <summary>Removes one comment (a reply).</summary>
        public bool removeCellComment(int commentID, int formSetID)
        {
            try
            {
                removeCommentRequest req = new removeCommentRequest();
                req.commentId = commentID;
                service().removeComment(req);
                forceRefreshComments = true;
                return true;
            }
            catch (Exception e)
            {
                Global.TraceException(e, "remove comment");
                return false;
            }
        }

        /// <summary>Removes a thread: its first comment and every reply.</summary>
        public bool removeCommentThread(int commentID, int formSetID)
        {
            try
            {
                removeCommentThreadRequest req = new removeCommentThreadRequest();
                req.threadId = commentID;
                service().removeCommentThread(req);
                forceRefreshComments = true;
                return true;
            }
            catch (Exception e)
            {
                Global.TraceException(e, "remove comment thread");
                return false;
            }
        }

        public bool doesFormSetAllowComments(int formSetID)
        {
            if (isReport(formSetID))
            {
                CommentDetails cd;
                return _reports.TryGetValue(formSetID, out cd) && cd.commentsAllowed;
            }
            doesFormSetAllowCommentsRequest req = new doesFormSetAllowCommentsRequest();
            req.formSetId = formSetID;
            doesFormSetAllowCommentsResponse resp = service().doesFormSetAllowComments(req);
            return resp != null && resp.allowComments;
        }

        /// <summary>
        /// Makes a comment report for a book that is not a form: a new report id, below every report id the
        /// server's comments already use.
        /// </summary>
        public int createReport(CommentDetails details)
        {
            getCommentsRequest req = new getCommentsRequest();
            getCommentsResponse resp = service().getComments(req);
            int lowest = -1;
            if (resp != null && resp.comments != null)
            {
                foreach (CommentDTO c in resp.comments)
                    lowest = Math.Min(lowest, c.formSetId);
            }
            foreach (int id in _reports.Keys)
                lowest = Math.Min(lowest, id);
            int reportID = lowest - 1;
            details.reportID = reportID;
            _reports[reportID] = details;
            _reportID = reportID;
            return reportID;
        }

        /// <summary>Changes a report's comment options (allowed, scope).</summary>
        public void updateReport(CommentDetails details)
        {
            _reports[details.reportID] = details;
            forceRefreshComments = true;
        }

        /// <summary>The report whose comments this table shows.</summary>
        public void setReportID(int reportID)
        {
            if (_reportID != reportID)
                forceRefreshComments = true;
            _reportID = reportID;
            if (isReport(reportID) && !_reports.ContainsKey(reportID))
            {
                CommentDetails cd = new CommentDetails();
                cd.commentsAllowed = true;
                cd.reportID = reportID;
                _reports[reportID] = cd;
            }
        }
    }
}

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>What the book asks of the comments controller (PririTor.CommentController implements it).</summary>
    public interface CommentControlInterface
    {
        bool wantContributingComments();
    }
}
