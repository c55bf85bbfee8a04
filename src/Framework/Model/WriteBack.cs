// Client framework, model: write-back. A write goes through a consumer (the table, or the macro API's
// cube consumer) that checks the keyed-in value and says which provider the record goes to; the provider
// makes the record, and at synchronisation sends the committed records to the server. The response handler
// collects the results. WriteBackManager holds the records of a book between a transaction's end and the sync.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using WriteBackReturn = Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>
    /// Collects the results of a write-back: failures before the write reached a record (preprocessing) and the
    /// server's result per record (postprocessing). Subclasses decide how failures are shown.
    /// </summary>
    public class WriteBackResponseHandler
    {
        /// <summary>Failed records by reason, filled by processPostprocessingResult.</summary>
        public Dictionary<WriteBackReturn, List<WriteBackData>> failureDict = new Dictionary<WriteBackReturn, List<WriteBackData>>();

        /// <summary>Crossings refused before a record was made, with the reason.</summary>
        public List<KeyValuePair<Crossing, WriteBackReturn>> preprocessingFailures = new List<KeyValuePair<Crossing, WriteBackReturn>>();

        public WriteBackResponseHandler()
        {
        }

        public virtual void processPreprocessingFailure(Crossing keyedInCrossing, WriteBackReturn wbr)
        {
            preprocessingFailures.Add(new KeyValuePair<Crossing, WriteBackReturn>(keyedInCrossing, wbr));
        }

        public virtual void processPostprocessingResult(WriteBackReturn wbr, WriteBackData wbd)
        {
            if (isSuccess(wbr))
                return;
            List<WriteBackData> list;
            if (!failureDict.TryGetValue(wbr, out list))
            {
                list = new List<WriteBackData>();
                failureDict.Add(wbr, list);
            }
            list.Add(wbd);
        }

        /// <summary>
        /// Shows one message per failure reason (with the count when more than one record failed for it), then
        /// forgets the failures.
        /// </summary>
        public virtual void handleStoredFailures()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<Crossing, WriteBackReturn> kvp in preprocessingFailures)
            {
                if (kvp.Value == WriteBackReturn.FailureValueUnchanged || kvp.Value == WriteBackReturn.DisplayMessageOnFailure)
                    continue;
                string s = CommonUtils.getWriteBackFailureString(kvp.Value);
                if (!string.IsNullOrEmpty(s) && !lines.Contains(s))
                    lines.Add(s);
            }
            foreach (KeyValuePair<WriteBackReturn, List<WriteBackData>> kvp in failureDict)
            {
                if (kvp.Value.Count == 0)
                    continue;
                string s = CommonUtils.getWriteBackFailureString(kvp.Key);
                if (kvp.Value.Count > 1)
                    s += "\n" + CommonUtils.getMoreThanOneFailureString(kvp.Value.Count);
                lines.Add(s);
            }
            preprocessingFailures.Clear();
            failureDict.Clear();
            if (lines.Count > 0)
                AppMessageBox.Show(string.Join("\n\n", lines.ToArray()));
        }

        /// <summary>Whether a value equal to the stored one is still written back.</summary>
        public virtual bool sameValueOkForWriteBack()
        {
            return false;
        }

        /// <summary>
        /// The FM object a write is recorded against: the form set when there is one (-1 and "" otherwise).
        /// </summary>
        public void getFMObjectInfo(int formSetId, out int fmObjectId, out string objectTypeName)
        {
            if (formSetId > 0)
            {
                fmObjectId = formSetId;
                objectTypeName = "FormSet";
            }
            else
            {
                fmObjectId = -1;
                objectTypeName = "";
            }
        }

        /// <summary>Shows a failure and asks whether to go to the failed cell; true for Yes.</summary>
        public static bool displayTwoButtonMessage(string message)
        {
            return AppMessageBox.Show(message + "\n\n" + "Go to the first cell that failed?", null,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        }

        internal static bool isSuccess(WriteBackReturn wbr)
        {
            return wbr == WriteBackReturn.Success || wbr == WriteBackReturn.Succeeded || wbr == WriteBackReturn.eSuccess
                || wbr == WriteBackReturn.WRITEBACK_RETURN_NO_ERROR || wbr == WriteBackReturn.PREPROCESS_SUCCESS;
        }
    }

    /// <summary>Where a write-back record goes: it makes the record, and sends committed records to the server.</summary>
    public interface WriteBackProviderInterface
    {
        WriteBackData createWriteBackData(WriteBackConsumerInformation wbci);
        void synchronize(List<WriteBackData> records, WriteBackResponseHandler wbrh);
    }

    /// <summary>What a write-back consumer needs of its book (Book implements it).</summary>
    public interface WriteBackProviderWriteConsumerInterface
    {
        WriteBackProviderInterface getWriteBackProvider(string providerName);
        Cube getCube(string cubeCode);
    }

    /// <summary>The owner of a write (a table, or the macro API's cube consumer).</summary>
    public interface WriteBackConsumerInterface
    {
        WriteBackProviderWriteConsumerInterface getWriteBackProviderWriteConsumerInterface();
        WriteBackReturn getWriteBackConsumerInformation(CrossingWriteBack cwb, WriteBackResponseHandler wbrh, out WriteBackConsumerInformation wbci);
        void completeWriteBackRecords(WriteBackResponseHandler wbrh, List<WriteBackData> wbRecords);
        WriteBackContext getWriteBackContext();
        double getValueForWriteback(TupleHM[] tuples, double originalValue);
        void notifyConsumerOfWriteBackDataRecord(WriteBackData wbd);
    }

    /// <summary>The context of a book's writes: entity token, application type, form target and excluded members.</summary>
    public class WriteBackContext
    {
        protected int entityTokenId;
        protected string appTypeStr;
        protected int targetDimensionId;
        protected int targetMemberId;
        protected string excludedMembers;

        public WriteBackContext(int entityTokenId, string appTypeStr, int targetDimensionId, int targetMemberId, string excludedMembers)
        {
            this.entityTokenId = entityTokenId;
            this.appTypeStr = appTypeStr;
            this.targetDimensionId = targetDimensionId;
            this.targetMemberId = targetMemberId;
            this.excludedMembers = excludedMembers;
        }

        public int getEntityTokenId() { return entityTokenId; }
        public string getAppTypeStr() { return appTypeStr; }
        public int getTargetDimensionId() { return targetDimensionId; }
        public int getTargetMemberId() { return targetMemberId; }
        /// <summary>The excluded member ids, compressed as CommonUtils.uncompressStringToIntArray reads them.</summary>
        public string getExcludedMembers() { return excludedMembers; }
    }

    /// <summary>
    /// A book's write context: the report, form and form set ids, the form's target member and the members
    /// excluded from the form's writes, besides the entity token and application type.
    /// </summary>
    public class BookWriteBackContext : WriteBackContext
    {
        public int reportId;
        public int formId;
        public int formSetId;

        public BookWriteBackContext(int entityTokenId, string appTypeStr, int reportId, int formId, int formSetId,
            int targetMemberId, int[] excludedMemberIds)
            : base(entityTokenId, appTypeStr, -1, targetMemberId, CommonUtils.compressIntArrayToString(excludedMemberIds))
        {
            this.reportId = reportId;
            this.formId = formId;
            this.formSetId = formSetId;
        }

        /// <summary>The dimension of the form's target member.</summary>
        public void setTargetDimensionId(int dimensionId)
        {
            targetDimensionId = dimensionId;
        }
    }

    /// <summary>Returned by Book.beginTransaction; identifies the open transaction.</summary>
    public class WriteBackTransactionCookie
    {
        private static int _next;
        public readonly int id;
        public readonly WriteBackConsumerInterface consumer;

        public WriteBackTransactionCookie(WriteBackConsumerInterface consumer)
        {
            this.consumer = consumer;
            id = System.Threading.Interlocked.Increment(ref _next);
        }
    }

    /// <summary>
    /// One value written to one crossing of a cube: the crossing the user keyed into and the crossing written
    /// (the same unless the write is redirected), the new and the old value.
    /// </summary>
    public class CrossingWriteBack
    {
        public WriteBackProviderWriteConsumerInterface book;
        public string cubeCode;
        public Crossing keyedInCrossing;
        public Crossing writeCrossing;
        public object keyedInValue;
        public object oldValue;
        public TupleHM[] writeTuples;
        public bool dependsOnSuppWriteback;
        protected Cube cube;

        public CrossingWriteBack(WriteBackProviderWriteConsumerInterface book, string cubeCode, Crossing keyedInCrossing,
            Crossing writeCrossing, object keyedInValue, object oldValue)
        {
            this.book = book;
            this.cubeCode = cubeCode;
            this.keyedInCrossing = keyedInCrossing;
            this.writeCrossing = writeCrossing;
            this.keyedInValue = keyedInValue;
            this.oldValue = oldValue;
        }

        /// <summary>Finds the cube and the tuples of the write crossing.</summary>
        public virtual WriteBackReturn dataVerifyAndGatherWriteCrossing()
        {
            cube = book == null ? null : book.getCube(cubeCode);
            if (cube == null)
                return WriteBackReturn.NO_CUBE;
            if (writeCrossing == null)
                return WriteBackReturn.FailureNotUpdateable;
            writeTuples = writeCrossing.getTuples(cube);
            if (writeTuples == null || writeTuples.Length == 0 || writeTuples.Any(t => t == null || t.member == null))
                return WriteBackReturn.FailureNotUpdateable;
            return WriteBackReturn.Success;
        }

        /// <summary>
        /// Turns the keyed-in value into a number (text that parses is accepted; empty means no value) and
        /// refuses a value equal to the old one.
        /// </summary>
        public virtual WriteBackReturn verifyAndUpdateNumber()
        {
            double v;
            if (!toDouble(keyedInValue, out v))
                return WriteBackReturn.FailureNoDataValue;
            keyedInValue = v;
            double old;
            if (!toDouble(oldValue, out old))
                old = double.NaN;
            oldValue = old;
            if (!sameValueOk && !double.IsNaN(old) && old == v)
                return WriteBackReturn.FailureValueUnchanged;
            return WriteBackReturn.Success;
        }

        /// <summary>Set from the response handler's sameValueOkForWriteBack by the consumer.</summary>
        public bool sameValueOk;

        /// <summary>The table the write comes from; none for a crossing written through the macro API.</summary>
        public virtual string getTableId()
        {
            return null;
        }

        /// <summary>True when a member of the write crossing has children, so the server allocates the value.</summary>
        public virtual bool parentCellImpacted()
        {
            if (writeTuples == null)
                return false;
            foreach (TupleHM t in writeTuples)
            {
                if (t != null && t.hierarchy != null && t.member != null && t.hierarchy.hasChildren(t.member))
                    return true;
            }
            return false;
        }

        internal static bool toDouble(object o, out double d)
        {
            d = double.NaN;
            if (o == null)
                return false;
            if (o is double)
            {
                d = (double)o;
                return !double.IsNaN(d);
            }
            if (o is string)
            {
                string s = ((string)o).Trim();
                if (s.Length == 0)
                    return false;
                return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out d)
                    || double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d);
            }
            try
            {
                d = Convert.ToDouble(o);
                return !double.IsNaN(d);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>What the consumer found out about a write: the provider it goes to and the record's contents.</summary>
    public class WriteBackConsumerInformation
    {
        public WriteBackProviderInterface wbpi;
        public Crossing keyedInCrossing;
        public Crossing writeCrossing;
        public string cubeCode;
        public string tableId;
        public bool parentCellImpacted;
        public bool dependsOnSuppWriteback;
        public double oldValue;
        public double keyedInValue;
    }

    /// <summary>Consumer information for a fact written through ODCS.</summary>
    public class WriteBackConsumerInformationODCSFact : WriteBackConsumerInformation
    {
        public bool rollUpsAreWritable;

        public WriteBackConsumerInformationODCSFact(Crossing keyedInCrossing, Crossing writeCrossing, string cubeCode, string tableId,
            bool parentCellImpacted, bool rollUpsAreWritable, bool dependsOnSuppWriteback, double oldValue, double keyedInValue)
        {
            this.keyedInCrossing = keyedInCrossing;
            this.writeCrossing = writeCrossing;
            this.cubeCode = cubeCode;
            this.tableId = tableId;
            this.parentCellImpacted = parentCellImpacted;
            this.rollUpsAreWritable = rollUpsAreWritable;
            this.dependsOnSuppWriteback = dependsOnSuppWriteback;
            this.oldValue = oldValue;
            this.keyedInValue = keyedInValue;
        }
    }

    /// <summary>One write-back record, kept by the WriteBackManager until it is synchronised.</summary>
    public class WriteBackData
    {
        public WriteBackProviderInterface wbpi;
        public Crossing keyedInCrossing;
        public Crossing writeCrossing;
        public string cubeCode;
        public string tableId;
        public double keyedInValue;
        public double oldValue;
        public bool parentCellImpacted;
        public bool dependsOnSuppWriteback;
        /// <summary>True for the records of a supplemental table.</summary>
        public bool supplemental;
        public WriteBackData(WriteBackConsumerInformation wbci)
        {
            if (wbci == null)
                return;
            wbpi = wbci.wbpi;
            keyedInCrossing = wbci.keyedInCrossing;
            writeCrossing = wbci.writeCrossing;
            cubeCode = wbci.cubeCode;
            tableId = wbci.tableId;
            keyedInValue = wbci.keyedInValue;
            oldValue = wbci.oldValue;
            parentCellImpacted = wbci.parentCellImpacted;
            dependsOnSuppWriteback = wbci.dependsOnSuppWriteback;
        }

        /// <summary>The WBM_* kind of this record (Constants.WBM_supp, WBM_suppdependencies or WBM_NoSupp).</summary>
        public int getWBMKind()
        {
            if (supplemental)
                return Constants.WBM_supp;
            if (dependsOnSuppWriteback)
                return Constants.WBM_suppdependencies;
            return Constants.WBM_NoSupp;
        }
    }

    /// <summary>A record written through ODCS, with the ids the server needs.</summary>
    public class WriteBackDataODCS : WriteBackData
    {
        public int factSetId = -1;
        public int formSetId = -1;
        public int formulaFactSetId = -1;
        public int calculatedFmObjectId = -1;
        public int currency = -1;
        public TupleHM[] writeHMs;
        public int vCube = -1;
        public bool rollUpsAreWritable;
        public int fmObjectId = -1;
        public string objectTypeName = "";
        public TupleHM[] readHMs;
        public Crossing readCrossing;

        public WriteBackDataODCS(WriteBackConsumerInformation wbci) : base(wbci)
        {
            WriteBackConsumerInformationODCSFact f = wbci as WriteBackConsumerInformationODCSFact;
            if (f != null)
                rollUpsAreWritable = f.rollUpsAreWritable;
        }
    }

    /// <summary>A fact record written through ODCS (also the offline edits of a book).</summary>
    public class WriteBackDataODCSFact : WriteBackDataODCS
    {
        public WriteBackDataODCSFact(WriteBackConsumerInformation wbci) : base(wbci)
        {
        }
    }

    /// <summary>Helpers of allocation write-backs.</summary>
    public class WriteBackDataAllocation
    {
        /// <summary>
        /// The read member per dimension for an allocation request, in the order of the table's dimensions: -1
        /// (let the server resolve it) for dimensions on the table, the crossing's member for the dimensions off
        /// the table.
        /// </summary>
        public static int[] resolveReadMembers(int[] dimensionsOffTheTable, List<int> dimensionIds, List<int> readMemberIds)
        {
            int[] ret = new int[dimensionIds.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                bool off = dimensionsOffTheTable != null && Array.IndexOf(dimensionsOffTheTable, dimensionIds[i]) >= 0;
                ret[i] = off && i < readMemberIds.Count ? readMemberIds[i] : -1;
            }
            return ret;
        }
    }

    /// <summary>
    /// The write-back records of one book: those of the open transaction, and the committed ones waiting to be
    /// synchronised with the server.
    /// </summary>
    public class WriteBackManager
    {
        private readonly List<WriteBackData> _transaction = new List<WriteBackData>();
        private readonly List<WriteBackData> _committed = new List<WriteBackData>();
        private WriteBackTransactionCookie _cookie;
        private int _depth;

        /// <summary>Raised by refreshAllEventHandler, so that the book's views re-query.</summary>
        public event Action<object> refreshAll;

        public WriteBackTransactionCookie beginTransaction(WriteBackConsumerInterface consumer)
        {
            if (_depth++ == 0)
            {
                _transaction.Clear();
                _cookie = new WriteBackTransactionCookie(consumer);
            }
            return _cookie;
        }

        /// <summary>
        /// Passes a write through its consumer; a refused write is reported to the handler, an accepted one
        /// becomes a record of the open transaction.
        /// </summary>
        public void write(WriteBackConsumerInterface consumer, WriteBackResponseHandler wbrh, CrossingWriteBack cwb)
        {
            if (wbrh != null)
                cwb.sameValueOk = wbrh.sameValueOkForWriteBack();
            WriteBackConsumerInformation wbci;
            WriteBackReturn rc = consumer.getWriteBackConsumerInformation(cwb, wbrh, out wbci);
            if (!WriteBackResponseHandler.isSuccess(rc) || wbci == null || wbci.wbpi == null)
            {
                if (wbrh != null)
                    wbrh.processPreprocessingFailure(cwb.keyedInCrossing, WriteBackResponseHandler.isSuccess(rc) ? WriteBackReturn.FailureOther : rc);
                return;
            }
            WriteBackData wbd = wbci.wbpi.createWriteBackData(wbci);
            wbd.dependsOnSuppWriteback = cwb.dependsOnSuppWriteback;
            consumer.notifyConsumerOfWriteBackDataRecord(wbd);
            bool open = _depth > 0;
            if (!open)
                beginTransaction(consumer);
            _transaction.Add(wbd);
            if (!open)
                endTransaction(consumer, wbrh, false);
        }

        /// <summary>
        /// Ends the transaction: the consumer completes the records, which are committed (a later record for the
        /// same crossing replaces the earlier one); on error they are dropped.
        /// </summary>
        public void endTransaction(WriteBackConsumerInterface consumer, WriteBackResponseHandler wbrh, bool wasError)
        {
            if (_depth == 0 || --_depth > 0)
                return;
            List<WriteBackData> records = new List<WriteBackData>(_transaction);
            _transaction.Clear();
            _cookie = null;
            if (!wasError && records.Count > 0)
            {
                consumer.completeWriteBackRecords(wbrh, records);
                foreach (WriteBackData wbd in records)
                {
                    _committed.RemoveAll(c => sameTarget(c, wbd));
                    _committed.Add(wbd);
                }
            }
            if (wbrh != null)
                wbrh.handleStoredFailures();
        }

        public bool inTransaction()
        {
            return _depth > 0;
        }

        public bool anyCommittedWorkToBeSynced(int wbmMode)
        {
            return _committed.Any(w => (w.getWBMKind() & wbmMode) != 0);
        }

        /// <summary>A copy of the committed records of the given WBM_* kinds.</summary>
        public List<WriteBackData> getCommittedWriteBackDataobjects(int wbmMode)
        {
            return _committed.Where(w => (w.getWBMKind() & wbmMode) != 0).ToList();
        }

        /// <summary>Commits a record made outside a transaction (a supplemental table's changes at its save).</summary>
        public void commit(WriteBackData wbd)
        {
            _committed.Add(wbd);
        }

        public void removeCommittedItems(WriteBackData wbd)
        {
            _committed.Remove(wbd);
        }

        public void clearCommitted(int wbmMode)
        {
            _committed.RemoveAll(w => (w.getWBMKind() & wbmMode) != 0);
        }

        /// <summary>
        /// Sends the committed records of the given kinds to their providers; the handler gets every record's
        /// result and then shows the failures. The records are gone afterwards. Returns false when any record failed.
        /// </summary>
        public bool synchronize(int wbmMode, WriteBackResponseHandler wbrh)
        {
            List<WriteBackData> records = getCommittedWriteBackDataobjects(wbmMode);
            if (records.Count == 0)
                return true;
            clearCommitted(wbmMode);
            if (wbrh == null)
                wbrh = new WriteBackResponseHandler();
            int failuresBefore = wbrh.failureDict.Values.Sum(l => l.Count);
            foreach (IGrouping<WriteBackProviderInterface, WriteBackData> g in records.GroupBy(r => r.wbpi))
            {
                if (g.Key != null)
                    g.Key.synchronize(g.ToList(), wbrh);
            }
            bool ok = wbrh.failureDict.Values.Sum(l => l.Count) == failuresBefore;
            wbrh.handleStoredFailures();
            return ok;
        }

        /// <summary>Tells the listeners (the book's views) to re-query after a write.</summary>
        public void refreshAllEventHandler(object sender)
        {
            Action<object> h = refreshAll;
            if (h != null)
                h(sender);
        }

        private static bool sameTarget(WriteBackData a, WriteBackData b)
        {
            if (a.cubeCode != b.cubeCode || a.writeCrossing == null || b.writeCrossing == null)
                return false;
            return !string.IsNullOrEmpty(a.writeCrossing.crossingCodes) && a.writeCrossing.crossingCodes == b.writeCrossing.crossingCodes;
        }
    }

    /// <summary>The ODCS data service's side of write-back: its result codes as write-back returns.</summary>
    public static class ODCSDataProvider
    {
        /// <summary>The write-back return for a server result code (WriteResultCodes).</summary>
        public static WriteBackReturn getErrorCode(int resultCode, bool fireFormulaEvents)
        {
            switch (resultCode)
            {
                case WriteResultCodes.NO_ERROR: return WriteBackReturn.Success;
                case WriteResultCodes.NOT_LEAF: return WriteBackReturn.FailureNotUpdateable;
                case WriteResultCodes.READ_ONLY_USER: return WriteBackReturn.FailureReadOnly_WBFailed;
                case WriteResultCodes.PROTECTED: return WriteBackReturn.FailureDataProtection;
                case WriteResultCodes.HELD: return WriteBackReturn.FailureDataProtection;
                case WriteResultCodes.FORM_LOCKED: return WriteBackReturn.FailureFormLocked;
                case WriteResultCodes.INVALID_CROSSING: return WriteBackReturn.FailureNotUpdateable;
                case WriteResultCodes.INVALID_TOKEN: return WriteBackReturn.FailureSecurityError;
                case WriteResultCodes.FORM_NOT_EDITABLE: return WriteBackReturn.FailureWBStopped_ReadOnly;
                case WriteResultCodes.NOT_A_NUMBER: return WriteBackReturn.FailureNoDataValue;
                default: return WriteBackReturn.FailureOther;
            }
        }
    }
}
