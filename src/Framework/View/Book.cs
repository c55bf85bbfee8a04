// Client framework (Com.Sas.Ses.OfficeIntegration.View): the book, the form of a workbook. It holds the
// queries and the views (tables) of the workbook and is saved as XML on the workbook's hidden sheet. It
// refreshes its views, keeps the write-back transactions of its tables and synchronises the committed ones
// with the server, keeps the comments of crossings, the CDA cache, and the state of the workbook (read only,
// offline, tokens).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using WriteBackReturn = Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn;
using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;

namespace Com.Sas.Ses.OfficeIntegration.View
{
    [XmlRoot("Book")]
    public class Book : FormElement, CubeProviderInterface, WriteBackProviderWriteConsumerInterface, OfflineInterface, ConversionInterface
    {
        public enum DPTokenAction { SETTING, CLEARING }

        /// <summary>Name of the provider that writes facts through the ODCS service.</summary>
        public const string ODCSProviderName = "ODCS";
        /// <summary>The write-back provider of the supplemental tables' detail lines.</summary>
        public const string SupplementalProviderName = "Supplemental";

        // ---- persisted form ----
        public int version;
        public string versionString;
        public int reportID = -1;
        public int formId = -1;
        public int formSetId = -1;
        public int formTargetMemberId = -1;
        public string reportCreator = "";
        public Comment.CommentScope reportScope;
        public bool commentsAllowed;
        public bool writebackOnRefresh = true;
        public int intellWritebackTimeInSecs = 30;
        public bool refreshActiveSheetOnly;
        public bool allowFormEntryForecasting;
        public bool isForecastingAvailable;
        public bool allowFormulaCellsFetch = true;
        public bool savedQueryHierarchySubsets;
        public string suppLabel;
        public string suppProviderLabel;
        public long numHiddenCalculatedValues;
        public long numCalculatedMemberTemplates;
        public string[] cubeCodes;
        public Query[] queries = new Query[0];
        public View[] views = new View[0];
        public DisplaySetting displaySetting;

        // ---- run-time state ----
        private ServerProviderInterface _serverProvider;
        /// <summary>Set when the book's controller is made (the workbook or its user is read-only), then by a session whose
        /// lock or rights do not allow writing; reset (at log on and log off) returns it to the value it was made with.</summary>
        [XmlIgnore] public bool readOnly { get { return _readOnly; } set { _readOnly = value; if (_madeReadOnly == null) _madeReadOnly = value; } }
        private bool _readOnly;
        private bool? _madeReadOnly;
        // Kept with the book: a workbook saved offline is known as offline when it is opened again (with its local store).
        public bool offline;
        [XmlIgnore] public bool wborOverride;
        [XmlIgnore] public bool writingToServerAllowed = true;
        [XmlIgnore] public bool showContributingComments;
        [XmlIgnore] public bool destroyTransientData;
        [XmlIgnore] public bool inBookRefresh;
        [XmlIgnore] public int entityToken = -1;
        public string ldmFileName;
        [XmlIgnore] public OfflineData ofld;
        [XmlIgnore] public Table inCalculatedMembersDialogOwner;
        [XmlIgnore] public ViewEventInterface vei;
        [XmlIgnore] public LocaleInterface li;
        [XmlIgnore] public RefreshActiveInterface rai;
        [XmlIgnore] public CommentControlInterface commentControlInterface;
        [XmlIgnore] public Hashtable htCDA = new Hashtable();
        [XmlIgnore] public WriteBackManager writeBackManager = new WriteBackManager();
        [XmlIgnore] public RefreshManager refreshManager;
        [XmlIgnore] public WritebackVersions writebackVersionsByCubeId = new WritebackVersions();
        [XmlIgnore] public PerfTimer ptFormulaCells = new PerfTimer("Fetching the formula cells took {0}s.");

        private readonly Dictionary<int, Dictionary<string, List<CommentThread>>> _comments = new Dictionary<int, Dictionary<string, List<CommentThread>>>();
        private readonly Dictionary<string, WriteBackProviderInterface> _providers = new Dictionary<string, WriteBackProviderInterface>();
        private Dictionary<string, Cube> _cubes;
        private readonly List<string> _viewsToRefresh = new List<string>();

        public Book()
        {
            refreshManager = new RefreshManager(this);
            _providers[ODCSProviderName] = new ODCSWriteBackProvider(this);
            _providers[SupplementalProviderName] = new SupplementalWriteBackProvider(this);
            writeBackManager.refreshAll += sender =>
            {
                foreach (View v in views ?? new View[0])
                    v.viewNeedsRefresh(true, false, false, false);
            };
        }

        public Book(int version, string versionString, CommentControlInterface cci)
            : this()
        {
            this.version = version;
            this.versionString = versionString;
            commentControlInterface = cci;
            queries = new Query[0];
            views = new View[0];
        }

        public string toXML(bool indent)
        {
            return Extensions.toXML<Book>(this, indent);
        }

        public int getFileVersion()
        {
            return version;
        }

        /// <summary>Called after the XML is read: the views get their book back.</summary>
        public void reset()
        {
            if (views == null)
                views = new View[0];
            if (queries == null)
                queries = new Query[0];
            foreach (View v in views)
            {
                v.book = this;
                SupplementalTable st = v as SupplementalTable;
                OlapTable source = st == null ? null : getView(st.sourceTableName) as OlapTable;
                if (source != null)
                    source.addAttachedSupplementalTable(st);
            }
            _cubes = null;
            linkQueries();
            htCDA.Clear();
            _readOnly = _madeReadOnly ?? _readOnly;
        }

        /// <summary>The session with the server; the book's queries and cubes use it.</summary>
        [XmlIgnore]
        public ServerProviderInterface serverProvider
        {
            get { return _serverProvider; }
            set
            {
                _serverProvider = value;
                _cubes = null;
                linkQueries();
            }
        }

        /// <summary>The queries get their cubes from the book, and the book's session.</summary>
        internal void linkQueries()
        {
            foreach (Query q in queries ?? new Query[0])
            {
                if (q == null)
                    continue;
                q.cubeProvider = this;
                if (_serverProvider != null)
                    q.serverProvider = _serverProvider;
            }
        }

        // =====================================================================================
        // cubes
        // =====================================================================================

        /// <summary>The cubes of the book's queries (and of cubeCodes), read from the server once.</summary>
        public Cube[] getCubes()
        {
            return getCubes(false);
        }

        public Cube[] getCubes(bool refetch)
        {
            if (refetch)
                _cubes = null;
            IEnumerable<string> codes = (queries ?? new Query[0]).Where(q => q != null).Select(q => q.cubeCode)
                .Concat(cubeCodes ?? new string[0]).Where(c => !string.IsNullOrEmpty(c)).Distinct();
            return codes.Select(getCube).Where(c => c != null).ToArray();
        }

        /// <summary>The book's first cube (the cube of its first query).</summary>
        public Cube getCube()
        {
            return getCubes().FirstOrDefault();
        }

        /// <summary>A cube by code, read from the server at its first use.</summary>
        public Cube getCube(string code)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            if (_cubes == null)
                _cubes = new Dictionary<string, Cube>();
            Cube c;
            if (!_cubes.TryGetValue(code, out c) && _serverProvider != null)
            {
                try
                {
                    c = new Cube(code, _serverProvider);
                    _cubes[code] = c;
                }
                catch (Exception e)
                {
                    Global.TraceException(e, "Reading the cube " + code + " failed.");
                    c = null;
                }
            }
            return c;
        }

        /// <summary>Makes a cube known to the book (a query of a new table uses it).</summary>
        public void addCube(Cube c)
        {
            if (c == null || c.Code == null)
                return;
            if (_cubes == null)
                _cubes = new Dictionary<string, Cube>();
            _cubes[c.Code] = c;
        }

        // =====================================================================================
        // views
        // =====================================================================================

        public View getView(string name)
        {
            if (name == null || views == null)
                return null;
            return views.FirstOrDefault(v => v != null && v.name == name);
        }

        public FormElement getTableFromUsername(string userName)
        {
            if (userName == null || views == null)
                return null;
            return views.FirstOrDefault(v => v is Table && string.Equals(v.userName, userName, StringComparison.OrdinalIgnoreCase));
        }

        public void addView(View v)
        {
            if (v == null)
                return;
            v.book = this;
            // a form's new table allocates automatically where the template of the form's target member says so
            Table t = v as Table;
            if (t != null && formSetId > 0 && serverProvider != null && !offline)
            {
                FormTemplateDTO template = serverProvider.getFMExcelService().getFormTemplate(new getFormTemplateRequest { formSetId = formSetId, targetMemberId = new MemberID { id = formTargetMemberId } }).response;
                t.automaticAllocation.enabled = template != null && template.automaticAllocation;
            }
            views = (views ?? new View[0]).Concat(new[] { v }).ToArray();
            if (vei != null)
                vei.onCreate(v);
            // a new view is queried and drawn at once
            refreshSpecifiedViews(new List<string> { v.name }, true);
        }

        public void removeView(View v)
        {
            if (v == null || views == null)
                return;
            v.viewOnDelete();
            views = views.Where(x => x != v).ToArray();
            Table t = v as Table;
            if (t != null && queries != null && !views.OfType<Table>().Any(o => o.queryId == t.queryId))
                queries = queries.Where(q => q.name != t.queryId).ToArray();
            if (vei != null)
                vei.onDestroy(v);
        }

        /// <summary>A view name not used yet: the stem and the first free number.</summary>
        public string getNextUniqueViewName(string stem)
        {
            stem = string.IsNullOrEmpty(stem) ? Constants.ViewTypes.Table : stem;
            for (int i = 1; ; i++)
            {
                string n = stem + i;
                if (getView(n) == null && (queries == null || !queries.Any(q => q.name == n)))
                    return n;
            }
        }

        public string getNextUniqueTableName()
        {
            return getNextUniqueViewName(Constants.ViewTypes.Table);
        }

        // =====================================================================================
        // refresh
        // =====================================================================================

        public void viewNeedsRefresh(string viewName)
        {
            View v = getView(viewName);
            if (v != null)
                v.viewNeedsRefresh(true, false, false, false);
        }

        public void refresh()
        {
            elementRefresh();
        }

        public void refresh(RefreshOptions options)
        {
            if (options != null && options.wbrh != null)
                refreshManager.setWriteBackResponseHandler(options.wbrh);
            if (options != null && (options.RefreshParms & Constants.RefreshParms_Requery) != 0)
                foreach (View v in views ?? new View[0])
                    v.viewNeedsRefresh(true, false, false, false);
            elementRefresh();
        }

        /// <summary>
        /// A book refresh: committed write-backs go to the server first (unless the refresh manager says not to),
        /// then every view that needs it is refreshed (its controller renders it).
        /// </summary>
        protected override void doRefresh()
        {
            inBookRefresh = true;
            try
            {
                refreshManager.beforeRefresh();
                // the values may have been written since: the direct CDA functions ask the server again
                htCDA.Clear();
                foreach (View v in (views ?? new View[0]).ToArray())
                {
                    if (v.needsRefresh || v.needsRequery || _viewsToRefresh.Contains(v.name))
                        v.elementRefresh();
                }
                _viewsToRefresh.Clear();
                if (offline)
                    restoreLocalWrites();
            }
            finally
            {
                inBookRefresh = false;
                refreshManager.afterRefresh();
            }
        }

        /// <summary>An offline book opened again: the edits kept in its local store are committed records again, through
        /// their tables (they go to the server when the form is checked in).</summary>
        private void restoreLocalWrites()
        {
            if (ofld == null || !ofld.data.Tables.Contains("WriteBack") || writeBackManager.anyCommittedWorkToBeSynced(ModelConstants.WBM_All))
                return;
            foreach (System.Data.DataRow row in ofld.data.Tables["WriteBack"].Rows.Cast<System.Data.DataRow>().ToList())
            {
                // table | cube | crossing codes (DIM=CODE|...)
                string[] key = ((string)row["key"]).Split(new[] { ModelConstants.Key_Separator }, 3, StringSplitOptions.None);
                Table table = getView(key[0]) as Table;
                Cube cube = key.Length == 3 ? getCube(key[1]) : null;
                if (table == null || cube == null)
                    continue;
                TupleHM[] tuples = key[2].Split(new[] { ModelConstants.Key_Separator }, StringSplitOptions.None).Select(pair =>
                {
                    string[] dm = pair.Split('=');
                    Hierarchy h = cube.getHierarchyByDimensionTypeCode(dm[0]);
                    Member m = h == null || dm.Length != 2 ? null : h.getMember(dm[1]);
                    return m == null ? null : new TupleHM(m, h, string.Empty);
                }).ToArray();
                if (tuples.Any(t => t == null))
                    continue;
                Crossing crossing = new Crossing(tuples, cube);
                double value = double.Parse((string)row["value"], System.Globalization.CultureInfo.InvariantCulture) / (table.scale == 0 ? 1 : table.scale);
                beginTransaction(table, null);
                write(table, null, new CrossingWriteBack(this, cube.Code, crossing, crossing, value, null));
                endTransaction(table, null);
            }
        }

        public void refreshAllViews()
        {
            foreach (View v in views ?? new View[0])
                v.viewNeedsRefresh(true, false, false, false);
            elementRefresh();
        }

        public void refreshSpecifiedViews(List<string> names, bool requery)
        {
            if (names == null)
                return;
            foreach (string n in names)
            {
                View v = getView(n);
                if (v != null)
                {
                    v.viewNeedsRefresh(requery, false, false, false);
                    _viewsToRefresh.Add(n);
                }
            }
            elementRefresh();
        }

        /// <summary>Refreshes the views that were never refreshed (new or just read from the workbook).</summary>
        public void refreshUninitializedViews(List<string> names)
        {
            foreach (View v in views ?? new View[0])
            {
                Table t = v as Table;
                if ((t != null && !t.viewHasBeenRefreshedAtLeastOnce()) && (names == null || names.Contains(v.name)))
                    _viewsToRefresh.Add(v.name);
            }
            elementRefresh();
        }

        /// <summary>Forgets the cubes' metadata, so the next refresh reads it again.</summary>
        public void refreshAllTableMetadata()
        {
            getCubes(true);
            foreach (View v in views ?? new View[0])
                v.viewNeedsRefresh(true, false, false, false);
        }

        /// <summary>After a write to a cube, the views on that cube re-query.</summary>
        public void refreshOnWriteback(Cube cube)
        {
            htCDA.Clear();
            foreach (Table t in (views ?? new View[0]).OfType<Table>())
            {
                Query q = t.getQuery();
                if (cube == null || (q != null && q.cube != null && q.cube.Id == cube.Id))
                    t.viewNeedsRefresh(true, false, false, false);
            }
        }

        public void refreshAllSuppTables(SupplementalTable changed)
        {
            foreach (SupplementalTable st in (views ?? new View[0]).OfType<SupplementalTable>())
            {
                if (st != changed)
                    st.viewNeedsRefresh(true, false, false, false);
            }
            elementRefresh();
        }

        // =====================================================================================
        // write-back
        // =====================================================================================

        public WriteBackProviderInterface getWriteBackProvider(string providerName)
        {
            WriteBackProviderInterface p;
            return _providers.TryGetValue(providerName ?? ODCSProviderName, out p) ? p : _providers[ODCSProviderName];
        }

        public BookWriteBackContext getWriteBackContext()
        {
            return new BookWriteBackContext(entityToken, Constants.FMS_APPTYPE_STR, reportID, formId, formSetId, formTargetMemberId, new int[0]);
        }

        public WriteBackTransactionCookie beginTransaction(WriteBackConsumerInterface consumer, object owner)
        {
            return writeBackManager.beginTransaction(consumer);
        }

        public void write(WriteBackConsumerInterface consumer, WriteBackResponseHandler wbrh, CrossingWriteBack cwb)
        {
            if (readOnly && !wborOverride)
            {
                if (wbrh != null)
                    wbrh.processPreprocessingFailure(cwb.keyedInCrossing, WriteBackReturn.FailureReadOnly_WBFailed);
                return;
            }
            writeBackManager.write(consumer, wbrh, cwb);
        }

        public void endTransaction(WriteBackConsumerInterface consumer, WriteBackResponseHandler wbrh)
        {
            endTransaction(consumer, wbrh, false);
        }

        /// <summary>
        /// Ends the transaction; the records are committed. Unless the book writes back at refresh, they go to the
        /// server at once (the macro API's override too), and the tables of the cube re-query.
        /// </summary>
        public void endTransaction(WriteBackConsumerInterface consumer, WriteBackResponseHandler wbrh, bool wasError)
        {
            writeBackManager.endTransaction(consumer, wbrh, wasError);
            if (writeBackManager.inTransaction() || wasError)
                return;
            // Offline, the records are kept in the local store (saved with the workbook) until the form is checked in.
            string localError;
            if (offline && ofld != null)
                saveLocalState(out localError);
            if ((!writebackOnRefresh || wborOverride) && !offline && writingToServerAllowed)
            {
                string msg;
                bool off;
                synchronizeCommittedTransactions(ModelConstants.WBM_All, wbrh, out msg, out off);
            }
        }

        public bool writebackOnRefreshPendingRecords()
        {
            return writebackOnRefresh && writeBackManager.anyCommittedWorkToBeSynced(ModelConstants.WBM_All);
        }

        /// <summary>Sends the committed records of the given kinds to the server. False when any failed.</summary>
        public bool synchronizeCommittedTransactions(int wbmMode, WriteBackResponseHandler wbrh, out string message, out bool wentOffline)
        {
            message = "";
            wentOffline = false;
            if (offline)
            {
                wentOffline = true;
                return false;
            }
            if (!writeBackManager.anyCommittedWorkToBeSynced(wbmMode))
                return true;
            bool ok;
            try
            {
                ok = writeBackManager.synchronize(wbmMode, wbrh);
            }
            catch (Exception e)
            {
                message = e.Message;
                Global.TraceException(e);
                return false;
            }
            foreach (View v in views ?? new View[0])
                v.viewNeedsRefresh(true, false, false, false);
            return ok;
        }

        public void clearCommittedAndRefresh(int wbmMode)
        {
            writeBackManager.clearCommitted(wbmMode);
            refreshAllViews();
        }

        /// <summary>Data provision tokens of the tables: the entity token of the form's lock.</summary>
        public bool setAllTableTokens()
        {
            return setAllTableTokens(DPTokenAction.SETTING);
        }

        public bool setAllTableTokens(DPTokenAction action)
        {
            if (action == DPTokenAction.CLEARING)
                entityToken = -1;
            return true;
        }

        /// <summary>The server reads the protection of the given tables when it writes; nothing to store here.</summary>
        public bool setDataProtectionInfoInMidtierIfNeeded(List<string> tableNames)
        {
            return serverProvider != null || offline;
        }

        /// <summary>Tables that write to a reconciled cube keep their reconcile info; others drop it.</summary>
        public void checkForReconcileRulesAndDimensions()
        {
            foreach (Table t in (views ?? new View[0]).OfType<Table>())
            {
                if (t.reconcileRulesInfo != null && t.getQuery() == null)
                    t.reconcileRulesInfo = null;
            }
        }

        // =====================================================================================
        // comments
        // =====================================================================================

        public void initializeCommentManager()
        {
            _comments.Clear();
        }

        public void setCommentForCrossing(int cubeId, Crossing crossing, CommentThread thread)
        {
            if (crossing == null || thread == null)
                return;
            Dictionary<string, List<CommentThread>> byCrossing;
            if (!_comments.TryGetValue(cubeId, out byCrossing))
                _comments[cubeId] = byCrossing = new Dictionary<string, List<CommentThread>>();
            List<CommentThread> list;
            string key = crossing.crossingCodes ?? "";
            if (!byCrossing.TryGetValue(key, out list))
                byCrossing[key] = list = new List<CommentThread>();
            // a thread fetched again is a new object: the comment's id tells it apart
            int at = list.FindIndex(t => t.comment.commentID == thread.comment.commentID);
            if (at >= 0)
                list[at] = thread;
            else
                list.Add(thread);
        }

        public void removeCommentFromCrossing(int cubeId, CommentThread thread)
        {
            Dictionary<string, List<CommentThread>> byCrossing;
            if (thread == null || !_comments.TryGetValue(cubeId, out byCrossing))
                return;
            foreach (List<CommentThread> l in byCrossing.Values)
                l.RemoveAll(t => t.comment.commentID == thread.comment.commentID);
        }

        public List<CommentThread> getCommentFromCrossing(int cubeId, Crossing crossing)
        {
            Dictionary<string, List<CommentThread>> byCrossing;
            List<CommentThread> list;
            if (crossing == null || !_comments.TryGetValue(cubeId, out byCrossing) || !byCrossing.TryGetValue(crossing.crossingCodes ?? "", out list))
                return new List<CommentThread>();
            return new List<CommentThread>(list);
        }

        public void deleteAllComments()
        {
            _comments.Clear();
        }

        /// <summary>Keeps the table's comment threads under their crossings.</summary>
        public void updateComments(Table table, bool wasDirty, CommentThread[] threads)
        {
            Query q = table == null ? null : table.getQuery();
            if (q == null || q.cube == null || threads == null)
                return;
            foreach (CommentThread t in threads)
            {
                if (t != null && t.crossing != null)
                    setCommentForCrossing(q.cube.Id, t.crossing, t);
            }
            table.commentsDirty = false;
        }

        // =====================================================================================
        // conversions of books saved by older versions
        // =====================================================================================

        public void convertQueryCubeIdToCode() { upgraded(); }
        public void convertFrequencyFromClientToServerDimension() { upgraded(); }
        public void convertIdToCode() { upgraded(); }
        public void convertMemberAttributeHierarchyNameToCode() { upgraded(); }
        public void convertMemberPropertyMSRsToSourcePFRs() { upgraded(); }
        public void convertFloatingTimeRulesToPreventOverlap() { upgraded(); }

        public void convertFromVersion(int fileVersion) { upgraded(); }

        /// <summary>The book's form is the current one once read: it is saved with the current version.</summary>
        private void upgraded()
        {
            version = ModelConstants.XML_Book_Version;
            versionString = ModelConstants.XML_Book_Version_String;
        }

        [XmlIgnore]
        public bool setSavedQueryHierarchySubsetsToTrue
        {
            get { return !savedQueryHierarchySubsets; }
        }

        // =====================================================================================
        // offline and supplemental
        // =====================================================================================

        public OfflineData getOfflineData() { return ofld; }

        /// <summary>
        /// Writes the committed records of an offline book (table, cube, crossing, value) to its local store; a book
        /// going offline also keeps there the metadata of its cubes and the values of its tables, which it draws from offline.
        /// </summary>
        public bool saveLocalState(out string errorText)
        {
            errorText = null;
            if (ofld == null)
            {
                errorText = "No local store.";
                return false;
            }
            if (!offline && serverProvider != null)
            {
                LocalODCS local = new LocalODCS(ofld, serverProvider.getODCS());
                foreach (Cube c in getCubes())
                    local.keepCube(c.Code, serverProvider.getLocaleids());
                foreach (Query q in queries ?? new Query[0])
                    q?.fetchValues(local);
            }
            foreach (WriteBackData wbd in writeBackManager.getCommittedWriteBackDataobjects(ModelConstants.WBM_All))
            {
                if (wbd.writeCrossing == null)
                    continue;
                string key = (wbd.tableId ?? "") + ModelConstants.Key_Separator + wbd.cubeCode + ModelConstants.Key_Separator + wbd.writeCrossing.crossingCodes;
                ofld.put("WriteBack", key, wbd.keyedInValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                // The local values hold the edit, so that the book draws it offline.
                Cube c = getCube(wbd.cubeCode);
                if (c == null)
                    continue;
                string valueKey = LocalODCS.valueKey(c.Id, c.hierarchies.Select(h =>
                {
                    int i = Array.IndexOf(wbd.writeCrossing.dimensionIds, h.dimensionTypeId);
                    return i < 0 ? 0 : Math.Abs(wbd.writeCrossing.memberIds[i]);
                }).ToArray());
                CellValueDTO cell = ofld.get("Values", valueKey).fromXML<CellValueDTO>() ?? new CellValueDTO { writable = true };
                cell.value = wbd.keyedInValue;
                cell.hasData = true;
                ofld.put("Values", valueKey, cell.toXML(false));
            }
            if (!ofld.save())
            {
                errorText = "The local store could not be written.";
                return false;
            }
            return true;
        }

        public SupplementalDataProviderInterface createSupplementalDataProvider(string providerCode, Microsoft.Office.Interop.Excel.Application app)
        {
            if (providerCode == null || providerCode == "FM")
                return serverProvider == null ? null : new FMSupplementalDataProvider(serverProvider);
            return null;
        }
    }

    /// <summary>Versions of the data of each cube: bumped at every write, so cached values are known stale.</summary>
    public class WritebackVersions
    {
        private readonly Dictionary<int, int> _versions = new Dictionary<int, int>();

        public int newVersion(int cubeId)
        {
            int v;
            _versions.TryGetValue(cubeId, out v);
            _versions[cubeId] = ++v;
            return v;
        }

        public int getVersion(int cubeId)
        {
            int v;
            return _versions.TryGetValue(cubeId, out v) ? v : 0;
        }
    }

    /// <summary>How the next book refresh treats the committed write-backs.</summary>
    public class RefreshManager
    {
        private readonly Book _book;
        private WriteBackResponseHandler _wbrh;
        private bool _doNotCommit;
        public RefreshActiveInterface Rai;

        public RefreshManager(Book book)
        {
            _book = book;
        }

        /// <summary>The handler that gets the results of the write-backs the next refresh sends.</summary>
        public void setWriteBackResponseHandler(WriteBackResponseHandler wbrh) { _wbrh = wbrh; }

        /// <summary>The next refresh sends no write-backs.</summary>
        public void setDoNotCommitWritebacks() { _doNotCommit = true; }

        /// <summary>Refreshes the views without the book's own after-refresh work (recalculation).</summary>
        public void refreshNoRecalculation()
        {
            RefreshEventInterface rei = _book.rei;
            _book.rei = null;
            try
            {
                _book.refresh();
            }
            finally
            {
                _book.rei = rei;
            }
        }

        internal void beforeRefresh()
        {
            if (_doNotCommit || !_book.writebackOnRefresh || _book.offline || !_book.writingToServerAllowed)
                return;
            if (!_book.writeBackManager.anyCommittedWorkToBeSynced(ModelConstants.WBM_All))
                return;
            string msg;
            bool off;
            WriteBackResponseHandler h = _wbrh ?? new WriteBackResponseHandler();
            _book.synchronizeCommittedTransactions(ModelConstants.WBM_All, h, out msg, out off);
            if (_wbrh == null)
                h.handleStoredFailures();
        }

        internal void afterRefresh()
        {
            _doNotCommit = false;
            _wbrh = null;
        }
    }

    /// <summary>Collects the results of the write-backs a refresh sends, for the caller to read.</summary>
    public class RefreshSyncResponseHandler : WriteBackResponseHandler
    {
        public bool atLeastOneSuccess;

        public override void processPostprocessingResult(WriteBackReturn wbr, WriteBackData wbd)
        {
            if (isSuccess(wbr))
                atLeastOneSuccess = true;
            base.processPostprocessingResult(wbr, wbd);
        }

        /// <summary>Failures stay in failureDict for the caller.</summary>
        public override void handleStoredFailures()
        {
        }
    }

    /// <summary>Saves the detail lines of the supplemental tables of the records (one record per table with changes) to their providers.</summary>
    internal class SupplementalWriteBackProvider : WriteBackProviderInterface
    {
        private readonly Book _book;

        public SupplementalWriteBackProvider(Book book)
        {
            _book = book;
        }

        public WriteBackData createWriteBackData(WriteBackConsumerInformation wbci)
        {
            return new WriteBackData(wbci) { wbpi = this, supplemental = true };
        }

        public void synchronize(List<WriteBackData> records, WriteBackResponseHandler wbrh)
        {
            foreach (IGrouping<string, WriteBackData> g in records.GroupBy(r => r.tableId))
            {
                SupplementalTable st = _book.getView(g.Key) as SupplementalTable;
                bool ok = st != null && st.saveDetails();
                foreach (WriteBackData wbd in g)
                {
                    if (wbrh != null)
                        wbrh.processPostprocessingResult(ok ? WriteBackReturn.Success : WriteBackReturn.FailureOther, wbd);
                }
            }
        }
    }

    /// <summary>Writes fact records through the server's ODCS service (writeCells), one request per cube.</summary>
    internal class ODCSWriteBackProvider : WriteBackProviderInterface
    {
        private readonly Book _book;

        public ODCSWriteBackProvider(Book book)
        {
            _book = book;
        }

        public WriteBackData createWriteBackData(WriteBackConsumerInformation wbci)
        {
            WriteBackDataODCSFact wbd = new WriteBackDataODCSFact(wbci);
            wbd.wbpi = this;
            Cube c = _book.getCube(wbci.cubeCode);
            if (c != null)
            {
                wbd.vCube = c.Id;
                wbd.writeHMs = completeTuples(c, wbci.writeCrossing.getTuples(c));
            }
            wbd.formSetId = _book.formSetId;
            return wbd;
        }

        /// <summary>The crossing's tuples, with the write default member of each cube hierarchy it lacks.</summary>
        private static TupleHM[] completeTuples(Cube c, TupleHM[] tuples)
        {
            List<TupleHM> ret = new List<TupleHM>(tuples ?? new TupleHM[0]);
            foreach (Hierarchy h in c.hierarchies ?? new Hierarchy[0])
            {
                if (h == null || ret.Any(t => t.hierarchy != null && t.hierarchy.dimensionTypeId == h.dimensionTypeId))
                    continue;
                Member m = h.getWriteDefault();
                if (m != null)
                    ret.Add(new TupleHM(m, h, ""));
            }
            return ret.ToArray();
        }

        public void synchronize(List<WriteBackData> records, WriteBackResponseHandler wbrh)
        {
            ServerProviderInterface sp = _book.serverProvider;
            ODCSWebServiceInterface odcs = sp == null ? null : sp.getODCS() as ODCSWebServiceInterface;
            foreach (IGrouping<int, WriteBackDataODCS> g in records.OfType<WriteBackDataODCS>().GroupBy(r => r.vCube))
            {
                List<WriteBackDataODCS> recs = g.Where(r => r.writeHMs != null && r.writeHMs.Length > 0).ToList();
                if (recs.Count == 0)
                    continue;
                int[] dims = recs[0].writeHMs.Select(t => t.hierarchy.dimensionTypeId).ToArray();
                writeCellsRequest req = new writeCellsRequest();
                req.vcubeId = g.Key;
                req.formSetId = _book.formSetId;
                req.formId = _book.formId;
                req.token = _book.entityToken;
                req.dimensionIds = dims;
                req.crossings = recs.Select(r => dims.Select(d => r.writeHMs.First(t => t.hierarchy.dimensionTypeId == d).member.Id).ToArray()).ToArray();
                req.values = recs.Select(r => r.keyedInValue).ToArray();
                WritebackResult res = null;
                if (odcs != null)
                    res = odcs.writeCells(req);
                for (int i = 0; i < recs.Count; i++)
                {
                    int code = res == null || res.results == null || i >= res.results.Length ? -1 : res.results[i];
                    if (wbrh != null)
                        wbrh.processPostprocessingResult(toReturn(code), recs[i]);
                }
            }
        }

        private static WriteBackReturn toReturn(int code)
        {
            switch (code)
            {
                case WriteResultCodes.NO_ERROR: return WriteBackReturn.Success;
                case WriteResultCodes.NOT_LEAF: return WriteBackReturn.FailureNotUpdateable;
                case WriteResultCodes.READ_ONLY_USER: return WriteBackReturn.FailureReadOnly_WBFailed;
                case WriteResultCodes.PROTECTED: return WriteBackReturn.FailureDataProtection;
                case WriteResultCodes.HELD: return WriteBackReturn.FailureDataProtection;
                case WriteResultCodes.FORM_LOCKED: return WriteBackReturn.FailureFormLocked;
                case WriteResultCodes.INVALID_TOKEN: return WriteBackReturn.FailureSecurityError;
                case WriteResultCodes.FORM_NOT_EDITABLE: return WriteBackReturn.FailureWBStopped_ReadOnly;
                case WriteResultCodes.NOT_A_NUMBER: return WriteBackReturn.FailureNoDataValue;
                case WriteResultCodes.INVALID_CROSSING: return WriteBackReturn.FailureNotUpdateable;
                default: return WriteBackReturn.FailureOther;
            }
        }
    }
}
