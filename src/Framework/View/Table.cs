// Client framework (Com.Sas.Ses.OfficeIntegration.View): a table of the book. Its query (rows, columns and
// slicers of a cube) is run on the server at a refresh; the result is laid out in chunks (slicers, column
// headers, row headers, data) that the add-in's TableController draws. The table answers what a cell is
// (member, crossing, value, writability, protection) and is the write-back consumer of its cells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using WriteBackReturn = Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn;
using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>
    /// Holds a table's persisted settings (the public fields without XmlIgnore) next to the
    /// run-time result of its last refresh. refresh sets the flags and hands over to the base view,
    /// whose doRefresh override runs the query when needed and then always lays out the chunks.
    /// Every per-cell lookup (values, bits, crossings, comments) goes through the row and column
    /// tuple indexes fixed by runQuery, so those arrays, _values and crossingLattice must stay the
    /// same shape. Writes arrive through change and come back through the write-back consumer
    /// methods.
    /// </summary>
    public class Table : View, WriteBackConsumerInterface
    {
        /// <summary>
        /// Only tableAction holds this, and the table itself only gives it its None default.
        /// </summary>
        public enum TableActionType { None, autofit, UPDATE_SLICERS, UPDATE_NONE }

        /// <summary>Where a value filter applies: rows and columns, rows only, columns only, nowhere.</summary>
        public enum FilterLocations { RC, RO, CO, NONE }

        /// <summary>Calculated members shown on an axis: the member, its hierarchy index and the formula indexes.</summary>
        public class CalculatedMemberBundle
        {
            public CalculatedMember cm;
            public int hidx;
            public List<int> fmidxs = new List<int>();
        }

        /// <summary>A named style and the members of a hierarchy shown with it.</summary>
        public class MemberStyleBundle
        {
            public string styleName;
            public List<Member> members = new List<Member>();
        }

        /// <summary>Version of the table's query: bumped at every change of the query (slicers, members, sort ...).</summary>
        public class TableQueryVersion : Versioned
        {
            public readonly Table table;
            /// <summary>
            /// Starts at 0 for each new table and rises by one at each queryChanged;
            /// getQueryVersion wraps this object into snapshots.
            /// </summary>
            private int _number;
            public TableQueryVersion(Table table) { this.table = table; }
            public int versionNumber { get { return _number; } }
            public void newVersion() { _number++; }
        }

        // ---- persisted form ----
        public string queryId;
        /// <summary>
        /// When set, cellBits never gives a cell the WRITABLE bit and isWriteable returns false
        /// whatever the book says.
        /// </summary>
        public bool readOnly;
        public bool freezeCells;
        /// <summary>
        /// Displayed values are stored values divided by scale, and written values are typed values
        /// multiplied by it; 0 counts as 1. With scale 1000, a stored 2500000 shows as 2500, and a
        /// typed 3 is written as 3000.
        /// </summary>
        public double scale = 1.0;
        public string scaleText = "";
        /// <summary>
        /// Read through dimDisplayModeEnum, which parses it case-insensitively and falls back to
        /// Name when it is not a DimensionDisplayMode name.
        /// </summary>
        public string dimDisplayMode = "Name";
        /// <summary>
        /// The Negative and Positive constants change the sign in getValueForDisplay; any other
        /// value leaves values as stored. displayCredits below works the same way for credit
        /// accounts.
        /// </summary>
        public string displayDebits = Constants.Table_creditsDebitsDisplay_Default;
        public string displayCredits = Constants.Table_creditsDebitsDisplay_Default;
        public bool displayDebitCreditOnLabel;
        /// <summary>
        /// Compared against the None, NaN, Zeros and NaNAndZeros constants by filteringIsOn and
        /// getIndivdualFilterValues.
        /// </summary>
        public string filterValues = Constants.Table_filterValues_None;
        /// <summary>
        /// Only whether it differs from the None constant is read here (getIndivdualFilterValues);
        /// getFilterLocationsString maps FilterLocations to these strings.
        /// </summary>
        public string filterZerosLocations = Constants.Table_filterLocations_None;
        public string filterNaNLocations = Constants.Table_filterLocations_None;
        public bool enablerowwrap;
        public bool enablecloumnwrap;
        public bool enableslicerwrap;
        public SlicerChunk.DimensionsLoc slicersDimensionsLoc = SlicerChunk.DimensionsLoc.DISPLAY_NAME_ON_LHS;
        public bool slicersHorizontal;
        public int slicersSpacer;
        public int slicersWrapThreshold;
        /// <summary>
        /// Stored as the name of a HideSettings value; only HIDE_ALL is tested, and it hides every
        /// slicer in layout and skips the slicer chunk in chunkShouldBeProcessed.
        /// </summary>
        public string slicersHideSettings = SlicerChunk.HideSettings.VISIBLE.ToString();
        public bool applyNonTableVisibilityRules;
        /// <summary>
        /// Passed into each write-back record built by getWriteBackConsumerInformation and reported
        /// by timeRollUpEnabled.
        /// </summary>
        public bool nonTimeRollUpWritable;
        /// <summary>
        /// When false, layout fetches no comment threads, so no cell gets a comment or
        /// contributing-comment bit.
        /// </summary>
        public bool showComments = true;
        public bool allowFormEntryAnalyticsChangeSTP;
        /// <summary>
        /// Matched to data cells by crossingCodes; a cell holds at most one in use, since layout
        /// keeps the last one with a given code.
        /// </summary>
        public CalculatedValue[] calculatedValues;
        public CalculatedMember[] calculatedMembers;
        /// <summary>
        /// Each entry is a member combination (a header tuple prefix) added by FilterMembers;
        /// withoutFilteredSlices drops every row or column slice holding all of an entry's members.
        /// </summary>
        public Crossing[] filters;
        public FormatCell[] formats;
        public NoteCell[] notes;
        /// <summary>
        /// Each entry names a source table and a dimension type code; applySharedSlicers copies the
        /// source's slicer member into this query before each execute.
        /// </summary>
        public SharedSlicer[] sharedSlicers;
        /// <summary>
        /// getAutomatedAllocationWeights reads enabled and cubeCode; the remaining settings are
        /// stored with the table.
        /// </summary>
        public AutomaticAllocation automaticAllocation = new AutomaticAllocation();
        public ReconcileRulesInfo reconcileRulesInfo;
        /// <summary>
        /// Rebuilt from _attachedSupplementalTables at every add or remove, so it always lists the
        /// attached tables' names in attach order.
        /// </summary>
        public string[] attachedSupplementalTableNames;
        /// <summary>
        /// Dimension type ids, resolved against the last result by getMemberStyleHierarchyOrder.
        /// </summary>
        public int[] memberStyleHierarchyOrder;

        // ---- styles of the parts ----
        public string styleColumnHeader = Constants.StyleName_ColumnHeader;
        /// <summary>
        /// Each style name starts at its constant and is replaced by initTableStyles when the
        /// book's display setting gives a non-empty style for that part.
        /// </summary>
        public string styleRowHeader = Constants.StyleName_RowHeader;
        public string styleColumnDrillableHeader = Constants.StyleName_ColumnDrillableHeader;
        public string styleRowDrillableHeader = Constants.StyleName_RowDrillableHeader;
        public string styleData = Constants.StyleName_Data;
        public string styleErrorCell = Constants.StyleName_ErrorCell;
        public string styleDrillPath = Constants.StyleName_DrillPath;
        public string styleSlicerSelector = Constants.StyleName_SlicerSelector;
        public string styleEntryDataWriteable = Constants.StyleName_EntryDataWriteable;
        public string styleEntryDataReadOnly = Constants.StyleName_EntryDataReadOnly;
        public string styleEntryDataProtectedMember = Constants.StyleName_EntryDataProtectedMember;
        public string styleEntryDataReadProtectedMember = Constants.StyleName_EntryDataReadProtectedMember;
        public string styleEntryDataSupplementedMember = Constants.StyleName_EntryDataSupplementedMember;
        public string styleEntryDataNoQuery = Constants.StyleName_EntryDataNoQuery;
        public string styleEntryDataHeldCell = Constants.StyleName_EntryDataHeldCell;
        public string styleEntryDataProtectedHoldableCell = Constants.StyleName_EntryDataProtectedHoldableCell;
        public string styleClientCalculatedMemberDataEntry = Constants.StyleName_ClientCalculatedMemberDataEntry;
        public string styleClientCalculatedMemberReadOnly = Constants.StyleName_ClientCalculatedMemberReadOnly;

        // ---- run-time state ----
        [XmlIgnore] public Chunk[] chunks;
        [XmlIgnore] public bool holdRefreshOnChange;
        [XmlIgnore] public bool refreshAfterOnChangeHold;
        [XmlIgnore] public TableActionType tableAction = TableActionType.None;
        /// <summary>
        /// Set by runQuery and by every comment change, cleared only by refreshComments.
        /// </summary>
        [XmlIgnore] public bool commentsDirty;
        [XmlIgnore] public bool showingContributingComments;
        /// <summary>
        /// Made once, at the first runQuery with a cube and a server provider, then kept for the
        /// life of the table.
        /// </summary>
        [XmlIgnore] public CellCommentManager cellCommentManager;
        /// <summary>
        /// Key: contribCommentHashcode of a total's crossing; value: ids of the comments on cells
        /// rolling into that total. Cleared and refilled at each layout.
        /// </summary>
        [XmlIgnore] public Dictionary<int, List<int>> contribCommentAncestorMemids_CommentIDLDict = new Dictionary<int, List<int>>();
        [XmlIgnore] public bool fmapiBatch;
        [XmlIgnore] public bool doingSpread;
        [XmlIgnore] public bool doingDragAndDrop;
        [XmlIgnore] public bool hasNoRenderCells;
        [XmlIgnore] public ArrayList rowCalculatedMemberBundle = new ArrayList();
        [XmlIgnore] public ArrayList columnCalculatedMemberBundle = new ArrayList();
        [XmlIgnore] public ArrayList slicerCalculatedMemberBundle = new ArrayList();
        /// <summary>
        /// One Crossing per data cell, indexed like _values by query row and column; rebuilt at
        /// each layout, with all entries null when there is no query.
        /// </summary>
        [XmlIgnore] public Crossing[,] crossingLattice;
        [XmlIgnore] public Hashtable boldHash = new Hashtable();
        [XmlIgnore] public Dictionary<int, string> dictMemberCodesToSyncByDimTypeIDs = new Dictionary<int, string>();
        /// <summary>
        /// Filled in the constructor; the keys are the action names that verbs use.
        /// </summary>
        [XmlIgnore] public Dictionary<string, verbFunction> delegatesByName = new Dictionary<string, verbFunction>();
        [XmlIgnore] public object tableController;
        /// <summary>
        /// Rebuilt by getProtectionMap from the rule levels and writability of the last result.
        /// </summary>
        [XmlIgnore] public ProtectionMap protectionMap;
        /// <summary>
        /// Zero when either axis is empty, else the row and column tuple counts of the last result.
        /// </summary>
        [XmlIgnore] public int numRenderedDataRows;
        [XmlIgnore] public int numRenderedDataColumns;
        /// <summary>
        /// Created in the constructor, so a table loaded from XML also has one.
        /// </summary>
        [XmlIgnore] public TableQueryVersion queryVersion;

        /// <summary>
        /// Static, so every Table shares these timers; {0} in each message takes the seconds.
        /// </summary>
        public static PerfTimer ptResolveParms = new PerfTimer("Resolving calculated member parameters took {0}s.");
        public static PerfTimer ptResolveParmsGetAddress = new PerfTimer("Resolving calculated member addresses took {0}s.");
        public static PerfTimer ptRenderCMs1 = new PerfTimer("Rendering calculated members (1) took {0}s.");
        public static PerfTimer ptRenderCMs2 = new PerfTimer("Rendering calculated members (2) took {0}s.");
        public static PerfTimer ptRenderCMs3 = new PerfTimer("Rendering calculated members (3) took {0}s.");

        // callbacks of the controller
        private CalculatedValueInterface _cvi;
        /// <summary>
        /// Handed to every calculated member at each runQuery, so members added since the setter
        /// ran get it too.
        /// </summary>
        private CalculatedMemberInterface _cmi;
        /// <summary>
        /// Makes the formula text of calculated member cells; renderCalculatedMembers does nothing
        /// while it is null.
        /// </summary>
        private CalculatedMemberRenderInterface _cmri;
        private CalculatedMemberEvaluatorInterface _cmei;
        private ChunkValueFormatInterface _cvfi;
        private TableEventInterface _tei;

        // the laid-out result of the last refresh
        private bool _refreshedOnce;
        /// <summary>
        /// True when the last doRefresh ran the query; doesViewNeedQuickRender reads it.
        /// </summary>
        private bool _requeried;
        /// <summary>
        /// Set with the protection map flag and consumed by the next doRefresh, which then
        /// re-queries even if nothing else asked for it.
        /// </summary>
        private bool _rulesChanged;
        /// <summary>
        /// Starts true, so the first getProtectionMap call builds a map.
        /// </summary>
        private bool _refreshProtectionMap = true;
        /// <summary>
        /// Indexed [tuple][hierarchy position]; position h is a member of _rowHierarchies[h]. Empty
        /// until the first query.
        /// </summary>
        private Member[][] _rowTuples = new Member[0][];
        private Member[][] _colTuples = new Member[0][];
        private Member[] _slicerMembers = new Member[0];
        private Hierarchy[] _rowHierarchies = new Hierarchy[0];
        private Hierarchy[] _colHierarchies = new Hierarchy[0];
        private Hierarchy[] _slicerHierarchies = new Hierarchy[0];
        /// <summary>
        /// Indexed [row tuple, column tuple]; NaN where the server gave no value. The raw stored
        /// value, before any sign flip or scale.
        /// </summary>
        private double[,] _values = new double[0, 0];
        /// <summary>
        /// The filtered result; writable, writeCodes and ruleLevels in it line up with _values.
        /// </summary>
        private QueryResult _result = new QueryResult();
        /// <summary>
        /// Keyed by dimension type id; a later hierarchy of the same dimension replaces the earlier
        /// one.
        /// </summary>
        private readonly Dictionary<int, Hierarchy> _styleHierarchies = new Dictionary<int, Hierarchy>();
        /// <summary>
        /// Kept without duplicates; attachedSupplementalTableNames mirrors it.
        /// </summary>
        private readonly List<SupplementalTable> _attachedSupplementalTables = new List<SupplementalTable>();

        /// <summary>
        /// XmlSerializer calls this constructor when a table is loaded, so the verb delegates and
        /// the query version exist for loaded tables as well.
        /// </summary>
        public Table()
        {
            queryVersion = new TableQueryVersion(this);
            // Table actions that verbs name (Verb.actName) and that the table performs itself.
            delegatesByName["Expand"] = Expand;
            delegatesByName["ExpandAll"] = ExpandAll;
            delegatesByName["Collapse"] = Collapse;
            delegatesByName["DrillDown"] = DrillDown;
            delegatesByName["DrillUp"] = DrillUp;
            delegatesByName["HideMember"] = HideMember;
        }

        // =====================================================================================
        // query, cube, callbacks
        // =====================================================================================

        public virtual Query getQuery()
        {
            // Looks up the query named by queryId; the first match wins, and null comes back when
            // there is no book, no queries or no match.
            if (book == null || book.queries == null)
                return null;
            foreach (Query q in book.queries)
            {
                if (q != null && q.name != null && q.name == queryId)
                {
                    // A query without a cube provider makes the book link all its queries before
                    // this one is returned.
                    if (q.cubeProvider == null)
                        book.linkQueries();
                    return q;
                }
            }
            return null;
        }

        /// <summary>
        /// The cube of the table's query, or null when the query or its cube is missing.
        /// </summary>
        public object getCube()
        {
            Query q = getQuery();
            return q == null ? null : q.cube;
        }

        /// <summary>The cubes of the book whose dimensions include every dimension of the table.</summary>
        public Cube[] getCompatibleCubes()
        {
            // Leaves out the table's own cube and puts no limit on writability.
            return getCompatibleCubes(false, false);
        }

        /// <summary>
        /// Collects the dimension type ids of the last result's hierarchies, then keeps the book's
        /// cubes whose hierarchies cover every one. For table dimensions {1, 4}, a cube with {1, 2,
        /// 4} qualifies and one with {1, 2} does not; before any result the set is empty, so every
        /// cube qualifies.
        /// </summary>
        public Cube[] getCompatibleCubes(bool includeOwnCube, bool writableOnly)
        {
            Query q = getQuery();
            if (q == null || q.cube == null || book == null)
                return new Cube[0];
            HashSet<int> dims = new HashSet<int>(allHierarchies().Select(h => h.dimensionTypeId));
            List<Cube> ret = new List<Cube>();
            foreach (Cube c in book.getCubes())
            {
                // Cubes are compared by Id, so the table's own cube only comes back when
                // includeOwnCube is set.
                if (c == null || (!includeOwnCube && c.Id == q.cube.Id))
                    continue;
                // A cube without hierarchies is treated as having none and only qualifies when the
                // table has no dimensions.
                HashSet<int> cdims = new HashSet<int>((c.hierarchies ?? new Hierarchy[0]).Select(h => h.dimensionTypeId));
                if (dims.All(cdims.Contains))
                    ret.Add(c);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Kept for calculated values made later (updateCalculatedValue) and pushed at once into
        /// each existing one.
        /// </summary>
        public void setCalculatedValueInterface(CalculatedValueInterface cvi)
        {
            _cvi = cvi;
            if (calculatedValues != null)
                foreach (CalculatedValue cv in calculatedValues)
                    cv.setCalculatedValueInterface(cvi);
        }

        /// <summary>
        /// These setters only store the callbacks; nothing is called until a refresh or render uses
        /// them.
        /// </summary>
        public void setCalculatedMemberInterface(CalculatedMemberInterface cmi) { _cmi = cmi; }
        public void setCalculatedMemberRenderInterface(CalculatedMemberRenderInterface cmri) { _cmri = cmri; }
        public void setCalculatedMemberEvaluatorInterface(CalculatedMemberEvaluatorInterface cmei) { _cmei = cmei; }
        public void setChunkValueFormat(ChunkValueFormatInterface cvfi) { _cvfi = cvfi; }
        public void setTableEventInterface(TableEventInterface tei) { _tei = tei; }

        /// <summary>Table styles come from the book's display settings where the table has none of its own.</summary>
        public void initTableStyles()
        {
            // Without a display setting every style stays as it is; with one, each part is
            // replaced only where its own setting names a style.
            DisplaySetting ds = getDisplaySetting();
            if (ds == null)
                return;
            styleColumnHeader = styleOf(ds.columnHeaderDisplaySetting, styleColumnHeader);
            styleRowHeader = styleOf(ds.rowHeaderDisplaySetting, styleRowHeader);
            styleColumnDrillableHeader = styleOf(ds.columnDrillableHeaderDisplaySetting, styleColumnDrillableHeader);
            styleRowDrillableHeader = styleOf(ds.rowDrillableHeaderDisplaySetting, styleRowDrillableHeader);
            styleData = styleOf(ds.dataDisplaySetting, styleData);
            styleErrorCell = styleOf(ds.errorCellDisplaySetting, styleErrorCell);
            styleDrillPath = styleOf(ds.drillPathDisplaySetting, styleDrillPath);
            styleSlicerSelector = styleOf(ds.slicerSelectorDisplaySetting, styleSlicerSelector);
            styleEntryDataWriteable = styleOf(ds.entryDataWriteableDisplaySetting, styleEntryDataWriteable);
            styleEntryDataReadOnly = styleOf(ds.entryDataReadOnlyDisplaySetting, styleEntryDataReadOnly);
            styleEntryDataProtectedMember = styleOf(ds.entryDataProtectedMemberDisplaySetting, styleEntryDataProtectedMember);
            styleEntryDataReadProtectedMember = styleOf(ds.entryDataReadProtectedMemberDisplaySetting, styleEntryDataReadProtectedMember);
            styleEntryDataSupplementedMember = styleOf(ds.entryDataSupplementedMemberDisplaySetting, styleEntryDataSupplementedMember);
            styleEntryDataNoQuery = styleOf(ds.entryDataNoQueryDisplaySetting, styleEntryDataNoQuery);
            styleEntryDataHeldCell = styleOf(ds.entryDataHeldCellDisplaySetting, styleEntryDataHeldCell);
            styleEntryDataProtectedHoldableCell = styleOf(ds.entryDataProtectedHoldableCellDisplaySetting, styleEntryDataProtectedHoldableCell);
            styleClientCalculatedMemberDataEntry = styleOf(ds.clientCalculatedMemberDataEntryDisplaySetting, styleClientCalculatedMemberDataEntry);
            styleClientCalculatedMemberReadOnly = styleOf(ds.clientCalculatedMemberReadOnlyDisplaySetting, styleClientCalculatedMemberReadOnly);
        }

        /// <summary>
        /// A missing setting or an empty style name keeps the current value.
        /// </summary>
        private static string styleOf(LocationDisplaySetting lds, string current)
        {
            return lds != null && !string.IsNullOrEmpty(lds.style) ? lds.style : current;
        }

        // =====================================================================================
        // refresh: run the query, lay out the chunks
        // =====================================================================================

        public bool viewHasBeenRefreshedAtLeastOnce() { return _refreshedOnce; }

        /// <summary>The query was changed: a new query version, and a re-query at the next refresh.</summary>
        private void queryChanged()
        {
            // The version moves first so snapshots taken before this change stop being current;
            // the first flag asks the base view for a re-query.
            queryVersion.newVersion();
            viewNeedsRefresh(true, false, false, false);
        }

        /// <summary>Only the changed cells are drawn again: the table was drawn before and this refresh did not re-query.</summary>
        public bool doesViewNeedQuickRender() { return _refreshedOnce && !needsRequery && !_requeried; }

        /// <summary>
        /// The same as refresh(true, false): the next doRefresh runs the query.
        /// </summary>
        public void refresh()
        {
            refresh(true, false);
        }

        /// <summary>Re-queries (when requery, or when the view was marked) and draws the table again (callers ask it after display changes: formats, styles, comments).</summary>
        public void refresh(bool requery, bool force)
        {
            // A requery of false does not clear an earlier mark, so a pending re-query still
            // happens.
            if (requery)
                needsRequery = true;
            needsRefresh = true;
            elementRefresh();
        }

        /// <summary>
        /// Runs the query when asked, at the first refresh (chunks still null) or after a rule
        /// change, then always lays out again from the kept result. The flags are cleared only
        /// after layout, so a layout that throws leaves the view marked.
        /// </summary>
        protected override void doRefresh()
        {
            _requeried = needsRequery || chunks == null || _rulesChanged;
            _rulesChanged = false;
            if (_requeried)
                runQuery();
            layout();
            needsRefresh = false;
            needsRequery = false;
            _refreshedOnce = true;
        }

        /// <summary>Runs the query (Query.execute: tuples of the axes and values of every cell from the server).</summary>
        private void runQuery()
        {
            // Order matters: shared slicers and calculated members go into the query before
            // execute, and every array is built from the filtered result so all indexes agree.
            Query q = getQuery();
            // Slicer members of source tables are copied in before execute, so the server sees
            // them.
            if (q != null && q.cube != null)
                applySharedSlicers(q);
            // The table's comments go through its own manager, made for the query's model on the book's server.
            if (q != null && q.cube != null && book != null && book.serverProvider != null && cellCommentManager == null)
                cellCommentManager = new CellCommentManager(book.serverProvider, q.cube);
            // The query carries the table's calculated members into execute.
            if (q != null)
                q.calculatedMembers = getCalculatedMembers();
            // members made since the controller set the table up keep their templates where the others are kept
            foreach (CalculatedMember cm in getCalculatedMembers())
                cm.setCalculatedMemberInterface(_cmi);
            // With no query or cube the result is empty, which gives zero rows, columns and
            // chunks.
            QueryResult r = q == null || q.cube == null ? new QueryResult() : q.execute();
            // The result may show other cells, so comments must be read again.
            commentsDirty = true;
            // Filtered slices are removed here, before any array is built, so query coordinates
            // count only the shown slices.
            _result = withoutFilteredSlices(r ?? new QueryResult());
            _rowTuples = _result.rowTuples.Select(t => t.Select(x => x.member).ToArray()).ToArray();
            _colTuples = _result.columnTuples.Select(t => t.Select(x => x.member).ToArray()).ToArray();
            _slicerMembers = _result.slicerTuples.Select(x => x.member).ToArray();
            // Hierarchies are read from the first tuple of an axis: every tuple of an axis is
            // taken to hold the same hierarchies in the same order. An empty axis has none.
            _rowHierarchies = _result.rowTuples.Length > 0 ? _result.rowTuples[0].Select(x => x.hierarchy).ToArray() : new Hierarchy[0];
            _colHierarchies = _result.columnTuples.Length > 0 ? _result.columnTuples[0].Select(x => x.hierarchy).ToArray() : new Hierarchy[0];
            _slicerHierarchies = _result.slicerTuples.Select(x => x.hierarchy).ToArray();
            int rows = _rowTuples.Length, cols = _colTuples.Length;
            _values = new double[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    object v = i < _result.values.GetLength(0) && j < _result.values.GetLength(1) ? _result.values[i, j] : null;
                    _values[i, j] = v == null ? double.NaN : Convert.ToDouble(v);
                }
            // The protection map is rebuilt from the new result every time the query runs.
            getProtectionMap(true);
        }

        /// <summary>The result less its row and column slices that hold every member of a member combination of filters.</summary>
        private QueryResult withoutFilteredSlices(QueryResult r)
        {
            if (filters == null || filters.Length == 0)
                return r;
            // A slice is hidden when some filter with members has every pair (memberIds[i] on
            // dimension dimensionIds[i]) in the slice's tuple. With memberIds [7, 12] and
            // dimensionIds [1, 3], a row holding 7 on dimension 1 and 12 on dimension 3 is
            // dropped, while a row holding only 7 stays.
            Func<TupleHM[], bool> shown = t => !filters.Any(f => f != null && f.memberIds.Length > 0 && f.memberIds.Select((m, i) =>
                t.Any(x => x.member != null && x.member.Id == m && x.hierarchy != null && x.hierarchy.dimensionTypeId == f.dimensionIds[i])).All(b => b));
            // Slice indexes kept, in server order; slicer tuples are not filtered.
            int[] rows = Enumerable.Range(0, r.rowCount).Where(i => shown(r.rowTuples[i])).ToArray();
            int[] cols = Enumerable.Range(0, r.columnCount).Where(i => shown(r.columnTuples[i])).ToArray();
            // Every per-cell array is cut with the same kept indexes, so they stay aligned with
            // the kept tuples.
            return new QueryResult
            {
                slicerTuples = r.slicerTuples,
                rowTuples = rows.Select(i => r.rowTuples[i]).ToArray(),
                columnTuples = cols.Select(i => r.columnTuples[i]).ToArray(),
                values = pick(r.values, rows, cols),
                writable = pick(r.writable, rows, cols),
                writeCodes = pick(r.writeCodes, rows, cols),
                ruleLevels = pick(r.ruleLevels, rows, cols)
            };
        }

        /// <summary>
        /// Copies the kept rows and columns of a 2D array; positions beyond the source's bounds
        /// keep default(T): null, false or 0.
        /// </summary>
        private static T[,] pick<T>(T[,] a, int[] rows, int[] cols)
        {
            T[,] b = new T[rows.Length, cols.Length];
            for (int i = 0; i < rows.Length; i++)
                for (int j = 0; j < cols.Length; j++)
                    if (rows[i] < a.GetLength(0) && cols[j] < a.GetLength(1))
                        b[i, j] = a[rows[i], cols[j]];
            return b;
        }

        /// <summary>
        /// Rule bits of a query cell, 0 outside the result's array.
        /// </summary>
        private int ruleLevelAt(int r, int c)
        {
            return r < _result.ruleLevels.GetLength(0) && c < _result.ruleLevels.GetLength(1) ? _result.ruleLevels[r, c] : 0;
        }

        /// <summary>
        /// False outside the result's array, so a cell the server did not report is not writable.
        /// </summary>
        private bool writableAt(int r, int c)
        {
            return r < _result.writable.GetLength(0) && c < _result.writable.GetLength(1) && _result.writable[r, c];
        }

        /// <summary>
        /// Lays the result out: slicer lines at the top, then the column headers above the data, the row headers
        /// left of the data. Chunk bounds are view coordinates: 1-based from the view's top left cell.
        /// </summary>
        private void layout()
        {
            List<Chunk> list = new List<Chunk>();
            // View rows are 1-based; top moves down past each block placed: slicers, then column
            // headers, then data.
            int top = 1;
            int nRowH = _rowHierarchies.Length, nColH = _colHierarchies.Length;
            int rows = _rowTuples.Length, cols = _colTuples.Length;
            if (_slicerHierarchies.Length > 0)
            {
                // One slicer line per slicer hierarchy, two columns: the dimension name (in the
                // table's display mode) and the selected member's label.
                int n = _slicerHierarchies.Length;
                object[,] sv = new object[n, 2];
                int[] idx = new int[n];
                int[] numMembers = new int[n];
                bool[] hidden = new bool[n];
                bool[] ro = new bool[n];
                // Only HIDE_ALL hides; other hide settings leave each slicer visible here.
                bool hideAll = slicersHideSettings == SlicerChunk.HideSettings.HIDE_ALL.ToString();
                Query q = getQuery();
                for (int h = 0; h < n; h++)
                {
                    sv[h, 0] = _slicerHierarchies[h] == null ? "" : _slicerHierarchies[h].getDimensionDisplayString(dimDisplayModeEnum);
                    sv[h, 1] = label(_result.slicerTuples[h]);
                    idx[h] = h;
                    // The query's slicer hierarchy at the same position as the result's slicer
                    // tuple, or null when the query has fewer.
                    QueryHierarchy qh = q != null && q.slicerQueryChunk != null && q.slicerQueryChunk.hierarchies != null
                        && h < q.slicerQueryChunk.hierarchies.Length ? q.slicerQueryChunk.hierarchies[h] : null;
                    Member[] nav = qh == null ? null : qh.getNavigableMembersFlat(q.cube, q);
                    // The count of members the slicer can offer; 0 when the hierarchy or its
                    // navigable members are missing.
                    numMembers[h] = nav == null ? 0 : nav.Length;
                    hidden[h] = hideAll;
                    ro[h] = numMembers[h] <= 1;   // a report table (data read-only) still lets its slicers change
                }
                // The slicer chunk starts at column 1 on the first row of the view.
                list.Add(new SlicerChunk(top, 1, sv, idx, numMembers, hidden, ro, null));
                top += n;
            }
            // Data starts below the column headers. With 2 slicers and 3 column hierarchies:
            // slicers on rows 1 and 2, column headers on rows 3 to 5, data from row 6.
            int dataTop = top + nColH;
            // Column headers form nColH rows by one column per tuple, shifted right past the row
            // header columns so each sits above its data column.
            if (nColH > 0 && cols > 0)
            {
                object[,] cv = new object[nColH, cols];
                int[,] ind = new int[nColH, cols];
                Member[,] mem = new Member[nColH, cols];
                for (int t = 0; t < cols; t++)
                    for (int h = 0; h < nColH; h++)
                    {
                        Member m = _colTuples[t][h];
                        // A label is blanked when this member and every outer one match the
                        // previous tuple. For tuples (2024, Q1) and (2024, Q2) the year shows once
                        // and both quarters show.
                        bool repeat = t > 0 && sameMembersUpTo(_colTuples[t - 1], _colTuples[t], h);
                        cv[h, t] = repeat ? "" : label(_result.columnTuples[t][h]);
                        mem[h, t] = m;
                        // The indent level is the member's number of ancestors in its hierarchy.
                        ind[h, t] = depth(_colHierarchies[h], m);
                    }
                list.Add(new HeaderChunk(Chunk.ChunkType.COLUMNAXIS, top, 1 + nRowH, cv, ind, mem));
            }
            // Row headers: one row per tuple and one column per row hierarchy, starting at the
            // first data row in column 1.
            if (nRowH > 0 && rows > 0)
            {
                object[,] rv = new object[rows, nRowH];
                int[,] ind = new int[rows, nRowH];
                Member[,] mem = new Member[rows, nRowH];
                for (int t = 0; t < rows; t++)
                    for (int h = 0; h < nRowH; h++)
                    {
                        Member m = _rowTuples[t][h];
                        bool repeat = t > 0 && sameMembersUpTo(_rowTuples[t - 1], _rowTuples[t], h);
                        rv[t, h] = repeat ? "" : label(_result.rowTuples[t][h]);
                        mem[t, h] = m;
                        ind[t, h] = depth(_rowHierarchies[h], m);
                    }
                list.Add(new HeaderChunk(Chunk.ChunkType.ROWAXIS, dataTop, 1, rv, ind, mem));
            }
            // An empty axis means no data cells; the data chunk is then skipped.
            hasNoRenderCells = rows == 0 || cols == 0;
            // Built before the data loop, which reads it for calculated values and comments.
            crossingLattice = buildLattice(getQuery());
            // the threads on the server at the table's cells get their indicators
            CommentThread[] commented = showComments && cellCommentManager != null && !book.offline && !hasNoRenderCells ? cellCommentManager.getCommentThreads() : new CommentThread[0];
            // with the book's contributing comments on, the shown totals above commented cells get theirs, filed by the totals' member-id hash
            contribCommentAncestorMemids_CommentIDLDict.Clear();
            // Read from the book at each layout, so a change to the book's setting shows at the
            // next refresh.
            showingContributingComments = book != null && book.showContributingComments;
            if (!hasNoRenderCells)
            {
                // dv holds the display value of each cell, df what the cell is given: the same
                // value or a calculated value's formula.
                object[,] dv = new object[rows, cols];
                object[,] df = new object[rows, cols];
                DataChunkAttributeMap map = new DataChunkAttributeMap(rows, cols);
                // Keyed by crossing codes; when two calculated values share a code, the later one
                // wins.
                Dictionary<string, CalculatedValue> cvs = new Dictionary<string, CalculatedValue>();
                foreach (CalculatedValue cv in calculatedValues ?? new CalculatedValue[0])
                    if (cv != null && cv.crossingCodes != null)
                        cvs[cv.crossingCodes] = cv;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        // A NaN value leaves the cell's display value null, so the cell shows
                        // empty.
                        double v = _values[r, c];
                        AccountMember a = accountAt(r, c);
                        if (!double.IsNaN(v))
                            dv[r, c] = getValueForDisplay(v, a == null || a.isDebit() ? Query.balanceType.Debit : Query.balanceType.Credit,
                                a != null && a.isStatistical()) / (scale == 0 ? 1 : scale);
                        // what the cell holds: its value, or the formula of a calculated value
                        df[r, c] = dv[r, c];
                        CalculatedValue found;
                        // The formula of a calculated value on this crossing replaces the value as
                        // the cell's content.
                        if (crossingLattice[r, c] != null && crossingLattice[r, c].crossingCodes != null && cvs.TryGetValue(crossingLattice[r, c].crossingCodes, out found))
                            df[r, c] = found.getFormula();
                        // The comment bit is added when a server thread's crossing equals this
                        // cell's; each cell scans every thread.
                        map.setBit(r, c, cellBits(r, c) | (crossingLattice[r, c] != null && commented.Any(t => t.crossing != null && crossingLattice[r, c].equals(t.crossing, getQuery())) ? DataChunkAttributeMap.CELL_COMMENT : 0));
                        // The contributing bit is set when some thread lies below this total;
                        // fileContributingComments also files those threads under the total's
                        // hash.
                        if (showingContributingComments && crossingLattice[r, c] != null && fileContributingComments(crossingLattice[r, c], commented))
                            map.setBit(r, c, DataChunkAttributeMap.CONTRIBUTING_COMMENT);
                    }
                // The data chunk comes first: macro crossings (FMCrossing) take chunk 0 as the data area.
                list.Insert(0, new DataChunk(dataTop, 1 + nRowH, dv, df, map));
                // a supplemental table's total line is its first data row; the save reads the row below the chunk
                if (this is SupplementalTable)
                    list.Add(new Chunk(Chunk.ChunkType.TotalChunkResult, dataTop - 1, 1 + nRowH, new object[1, cols]));
                // and its Save button sits in the corner over its row labels (the selector)
                if (this is SupplementalTable && nRowH > 0 && nColH > 0)
                    list.Add(new Chunk(Chunk.ChunkType.SELECTOR, top, 1, new object[1, nRowH]));
            }
            // Set after the data chunk, from the same emptiness test.
            numRenderedDataRows = hasNoRenderCells ? 0 : rows;
            numRenderedDataColumns = hasNoRenderCells ? 0 : cols;
            // Stored once without clear markers so the extent below is measured over real chunks.
            chunks = list.ToArray();
            // The table's extent is the largest end row and end column of any chunk, or 1 by 1
            // with none.
            int bottom = chunks.Length == 0 ? 1 : chunks.Max(ch => ch.endRow);
            int right = chunks.Length == 0 ? 1 : chunks.Max(ch => ch.endColumn);
            // the cells of the table no chunk covers are cleared of what an earlier layout left there
            bool[,] covered = new bool[bottom + 1, right + 1];
            foreach (Chunk ch in chunks)
                for (int r = Math.Max(ch.startRow, 1); r <= ch.endRow; r++)
                    for (int c = Math.Max(ch.startColumn, 1); c <= ch.endColumn; c++)
                        covered[r, c] = true;
            // Each row is swept left to right, turning each run of uncovered cells into one
            // single-row marker. With right = 5 and columns 3 to 5 covered on row 1, one marker
            // covers (1, 1) to (1, 2).
            for (int r = 1; r <= bottom; r++)
                for (int c = 1, e; c <= right; c = e + 1)
                {
                    // Extends e while the next column is also uncovered; when c is covered the
                    // loop stops at once and no marker is added.
                    for (e = c; !covered[r, c] && e < right && !covered[r, e + 1]; e++) { }
                    if (!covered[r, c])
                        list.Add(new Chunk(Chunk.ChunkType.CLEARMARKER, r, c, new object[1, e - c + 1]));
                }
            // Markers are appended after the real chunks, so getChunk and getExistingChunk meet
            // real chunks first.
            chunks = list.ToArray();
            _height = Math.Max(bottom, 1);
            _width = Math.Max(right, 1);
        }

        /// <summary>The account member of a cell's crossing, if an account is on the table.</summary>
        private AccountMember accountAt(int r, int c)
        {
            // Searches row members, then column members, then slicer members, and takes the first
            // account.
            return _rowTuples[r].Concat(_colTuples[c]).Concat(_slicerMembers).OfType<AccountMember>().FirstOrDefault();
        }

        /// <summary>
        /// Empty (all null) when there is no query, so lattice lookups must allow null entries.
        /// </summary>
        private Crossing[,] buildLattice(Query q)
        {
            int rows = _rowTuples.Length, cols = _colTuples.Length;
            Crossing[,] ret = new Crossing[rows, cols];
            if (q == null)
                return ret;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    ret[r, c] = new Crossing(queriedTuples(r, c), q);
            return ret;
        }

        /// <summary>
        /// Turns the server's writability and rule bits of a query cell into the data chunk's
        /// attribute bits.
        /// </summary>
        private int cellBits(int r, int c)
        {
            int bits = 0;
            int rule = ruleLevelAt(r, c);
            bool writable = writableAt(r, c);
            // WRITABLE needs the server's writability, a table not read-only, and a book that is
            // missing or not read-only.
            if (writable && !readOnly && (book == null || !book.readOnly))
                bits |= DataChunkAttributeMap.WRITABLE;
            if ((rule & CellRuleBits.PROTECTION_FORM) != 0)
                bits |= DataChunkAttributeMap.PROTECTED | DataChunkAttributeMap.PROTECTED_MODEL_FORMSET_FORM;
            // A cell held by a form or form set is held and holdable; an unheld writable cell is
            // holdable only.
            if ((rule & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET)) != 0)
                bits |= DataChunkAttributeMap.HELD | DataChunkAttributeMap.HOLDABLE;
            else if (writable)
                bits |= DataChunkAttributeMap.HOLDABLE;
            if ((rule & CellRuleBits.VISIBILITY_NON_TABLE) != 0)
                bits |= DataChunkAttributeMap.READ_PROTECTED_MEMBER;
            // Any client calculated member on the row or column tuple marks the cell; slicer
            // members are not checked.
            Member[] t = _rowTuples[r].Concat(_colTuples[c]).ToArray();
            if (t.Any(m => m != null && m.isClientCalculatedMember()))
                bits |= DataChunkAttributeMap.CALCULATED_MEMBER;
            // Only looked up when the book has a write-back manager.
            if (book != null && book.writeBackManager != null && isCommitted(r, c))
                bits |= DataChunkAttributeMap.COMMITTED;
            return bits;
        }

        /// <summary>
        /// A cell is committed when a committed write-back record of this table (by name) has the
        /// same crossing codes as the cell's lattice crossing.
        /// </summary>
        private bool isCommitted(int r, int c)
        {
            Crossing x = crossingLattice != null && r < crossingLattice.GetLength(0) && c < crossingLattice.GetLength(1) ? crossingLattice[r, c] : null;
            if (x == null)
                return false;
            return book.writeBackManager.getCommittedWriteBackDataobjects(ModelConstants.WBM_All)
                .Any(w => w.tableId == name && w.writeCrossing != null && w.writeCrossing.crossingCodes == x.crossingCodes);
        }

        /// <summary>
        /// Compares positions 0 to h inclusive; a null member at any of them counts as different.
        /// </summary>
        private static bool sameMembersUpTo(Member[] a, Member[] b, int h)
        {
            for (int i = 0; i <= h; i++)
            {
                if (a[i] == null || b[i] == null || a[i].Id != b[i].Id)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Counts the member's ancestors, stopping after 64; a member with no parent is at depth 0.
        /// </summary>
        private static int depth(Hierarchy h, Member m)
        {
            int d = 0;
            if (h == null || m == null)
                return 0;
            for (Member p = h.getParent(m); p != null && d < 64; p = h.getParent(p))
                d++;
            return d;
        }

        /// <summary>The label of a member as its query hierarchy shows it (name, code, description ...).</summary>
        private static string label(TupleHM t)
        {
            // A label from the query hierarchy comes first, then the member's name, then its code
            // when the name is empty.
            if (t == null || t.member == null)
                return "";
            if (!string.IsNullOrEmpty(t.label))
                return t.label;
            return string.IsNullOrEmpty(t.member.Name) ? t.member.Code : t.member.Name;
        }

        private static string displayString(Member m)
        {
            // Name, or code when the name is empty; empty for a null member.
            return m == null ? "" : string.IsNullOrEmpty(m.Name) ? m.Code : m.Name;
        }

        private IEnumerable<Hierarchy> allHierarchies()
        {
            // Row, column and slicer hierarchies of the last result, in that order, without nulls.
            return _rowHierarchies.Concat(_colHierarchies).Concat(_slicerHierarchies).Where(h => h != null);
        }

        // =====================================================================================
        // chunks and coordinates
        // =====================================================================================

        public DataChunk getDataChunk()
        {
            // Null before the first layout or when the table has no data cells.
            return (DataChunk)getExistingChunk(Chunk.ChunkType.DATA);
        }

        public Chunk getExistingChunk(Chunk.ChunkType type)
        {
            // First chunk of the type, in array order, or null when none.
            if (chunks == null)
                return null;
            foreach (Chunk c in chunks)
            {
                if (c.type == type)
                    return c;
            }
            return null;
        }

        public Chunk getChunk(ViewCoordinate vcoord)
        {
            // The first chunk holding the cell; clear markers are passed over, so uncovered cells
            // give null.
            if (chunks == null || vcoord == null)
                return null;
            foreach (Chunk c in chunks)
            {
                // a cell left only to be cleared belongs to no chunk
                if (c.contains(vcoord) && c.type != Chunk.ChunkType.CLEARMARKER)
                    return c;
            }
            return null;
        }

        public bool chunkShouldBeProcessed(Chunk.ChunkType type)
        {
            // Slicers are processed unless all of them are hidden.
            if (type == Chunk.ChunkType.SLICERAXIS)
                return slicersHideSettings != SlicerChunk.HideSettings.HIDE_ALL.ToString();
            // the totals chunk only tells the supplemental save where the total line is
            return type != Chunk.ChunkType.TotalChunkResult;
        }

        /// <summary>The chunk type (rows, columns, slicers) that holds each of the given dimension types.</summary>
        public Chunk.ChunkType[] getChunkTypes(int[] dimTypeIds)
        {
            // Rows are checked before columns and columns before slicers; a dimension on none of
            // them is UNKNOWN.
            Chunk.ChunkType[] ret = new Chunk.ChunkType[dimTypeIds == null ? 0 : dimTypeIds.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                int d = dimTypeIds[i];
                if (_rowHierarchies.Any(h => h != null && h.dimensionTypeId == d))
                    ret[i] = Chunk.ChunkType.ROW;
                else if (_colHierarchies.Any(h => h != null && h.dimensionTypeId == d))
                    ret[i] = Chunk.ChunkType.COLUMN;
                else if (_slicerHierarchies.Any(h => h != null && h.dimensionTypeId == d))
                    ret[i] = Chunk.ChunkType.FILTER;
                else
                    ret[i] = Chunk.ChunkType.UNKNOWN;
            }
            return ret;
        }

        /// <summary>The query coordinate (row tuple, column tuple) of a data cell.</summary>
        public QueryCoordinate getQueryCoordinate(DataChunkCoordinate dcc)
        {
            // A data chunk coordinate maps one to one onto the filtered result's tuple indexes;
            // anything outside them is Invalid.
            if (dcc == null || !dcc.isValid() || dcc.row >= _rowTuples.Length || dcc.column >= _colTuples.Length)
                return QueryCoordinate.Invalid;
            return new QueryCoordinate(dcc.row, dcc.column);
        }

        public DataChunkCoordinate getDataChunkCoordinate(QueryCoordinate qc)
        {
            // Negative or out-of-range indexes give Invalid.
            if (qc == null || qc.row < 0 || qc.column < 0 || qc.row >= _rowTuples.Length || qc.column >= _colTuples.Length)
                return DataChunkCoordinate.Invalid;
            return new DataChunkCoordinate(qc.row, qc.column);
        }

        private QueryCoordinate toQC(ViewCoordinate vcoord)
        {
            // Null for any cell outside the data chunk, which callers use as the test for a data
            // cell.
            DataChunkCoordinate dcc = vcoord == null ? DataChunkCoordinate.Invalid : vcoord.toDataChunkCoordinate(getDataChunk());
            return dcc.isValid() ? getQueryCoordinate(dcc) : null;
        }

        /// <summary>The data cells of the table whose crossing is the given one.</summary>
        public DataChunkCoordinate[] getDataChunkCoordinates(Crossing crossing, ModelConstants.CrossingQueryMode mode, bool removeEquivalents)
        {
            // Matches through query coordinates and keeps only the ones that map to valid data
            // chunk cells.
            return getQueryCoordinates(crossing, (TupleHM[])null, removeEquivalents).Select(getDataChunkCoordinate).Where(d => d.isValid()).ToArray();
        }

        public QueryCoordinate[] getQueryCoordinates(Crossing crossing, TupleHM[] extra, bool removeEquivalents)
        {
            return getQueryCoordinates(crossing, extra, removeEquivalents, false, false);
        }

        public QueryCoordinate[] getQueryCoordinates(Crossing crossing, object extra, bool removeEquivalents, bool partial, bool ignoreSlicers)
        {
            // Scans every lattice cell, so the cost grows with rows times columns; empty when
            // there is no lattice or crossing.
            List<QueryCoordinate> ret = new List<QueryCoordinate>();
            if (crossing == null || crossingLattice == null)
                return ret.ToArray();
            Query q = getQuery();
            for (int r = 0; r < crossingLattice.GetLength(0); r++)
                for (int c = 0; c < crossingLattice.GetLength(1); c++)
                {
                    Crossing x = crossingLattice[r, c];
                    // Equal crossing codes match at once; otherwise Crossing.equals decides in the
                    // context of the query.
                    if (x != null && (x.crossingCodes == crossing.crossingCodes || x.equals(crossing, q)))
                        ret.Add(new QueryCoordinate(r, c));
                }
            return ret.ToArray();
        }

        public QueryCoordinate[] getQueryCoordinateFromCrossing(Crossing crossing)
        {
            return getQueryCoordinates(crossing, (TupleHM[])null, false);
        }

        /// <summary>The member shown at a header, slicer or data cell (a data cell: the innermost row member).</summary>
        public Member getMember(ViewCoordinate vcoord)
        {
            // A header cell's member comes from the chunk's member grid at the offset of the cell
            // within the chunk.
            Chunk ch = getChunk(vcoord);
            if (ch is HeaderChunk)
            {
                HeaderChunk hc = (HeaderChunk)ch;
                return hc.members[vcoord.row - hc.startRow, vcoord.column - hc.startColumn];
            }
            if (ch is SlicerChunk)
            {
                int i = vcoord.row - ch.startRow;
                // A slicer line's offset from the chunk top is its slicer index.
                return i >= 0 && i < _slicerMembers.Length ? _slicerMembers[i] : null;
            }
            if (ch is DataChunk)
            {
                QueryCoordinate qc = toQC(vcoord);
                // A data cell gives the last (innermost) member of its row tuple, or null when
                // there are no row hierarchies.
                return qc == null || _rowTuples[qc.row].Length == 0 ? null : _rowTuples[qc.row][_rowTuples[qc.row].Length - 1];
            }
            return null;
        }

        /// <summary>
        /// Positions in the query chunk are taken to follow the order of the result's hierarchies
        /// on that axis.
        /// </summary>
        public QueryHierarchy getQueryHierarchy(ViewCoordinate vcoord)
        {
            Query q = getQuery();
            Chunk ch = getChunk(vcoord);
            if (q == null || ch == null)
                return null;
            if (ch.type == Chunk.ChunkType.ROWAXIS)
                return q.rowQueryChunk.hierarchies[vcoord.column - ch.startColumn];
            if (ch.type == Chunk.ChunkType.COLUMNAXIS)
                return q.columnQueryChunk.hierarchies[vcoord.row - ch.startRow];
            if (ch.type == Chunk.ChunkType.SLICERAXIS)
                return q.slicerQueryChunk.hierarchies[vcoord.row - ch.startRow];
            // a data cell: the innermost row hierarchy (as getMember gives its member)
            if (ch.type == Chunk.ChunkType.DATA && q.rowQueryChunk != null && q.rowQueryChunk.hierarchies.Length > 0)
                return q.rowQueryChunk.hierarchies[q.rowQueryChunk.hierarchies.Length - 1];
            return null;
        }

        /// <summary>The query hierarchy of a dimension type, wherever it is in the query.</summary>
        public QueryHierarchy getQueryHierarchy(int dimTypeId, bool includeSlicers)
        {
            // Searches row, then column, then (when asked) slicer query chunks, and returns the
            // first query hierarchy of the dimension.
            Query q = getQuery();
            if (q == null)
                return null;
            foreach (QueryChunk qc in new[] { q.rowQueryChunk, q.columnQueryChunk, includeSlicers ? q.slicerQueryChunk : null })
            {
                if (qc == null || qc.hierarchies == null)
                    continue;
                foreach (QueryHierarchy qh in qc.hierarchies)
                {
                    if (qh != null && qh.getDimTypeId(q) == dimTypeId)
                        return qh;
                }
            }
            // A search without slicers that finds nothing repeats with slicers, so both calls end
            // up reaching slicer hierarchies.
            return includeSlicers ? null : getQueryHierarchy(dimTypeId, true);
        }

        /// <summary>The members of the analysis dimension shown on the table.</summary>
        public List<Member> getDisplayedAnalysisMembers()
        {
            // Members are listed once each by Id, in the order met: row positions first, then
            // column positions, tuple by tuple.
            List<Member> ret = new List<Member>();
            Hierarchy[][] axes = { _rowHierarchies, _colHierarchies };
            Member[][][] tuples = { _rowTuples, _colTuples };
            Query q = getQuery();
            Hierarchy analysis = q == null || q.cube == null ? null : q.cube.getAnalysisHierarchy();
            for (int a = 0; a < 2; a++)
                for (int h = 0; h < axes[a].Length; h++)
                {
                    // the members of the analysis dimension (the cube's, see Cube.getAnalysisHierarchy)
                    if (axes[a][h] == null || analysis == null || axes[a][h].dimensionTypeId != analysis.dimensionTypeId)
                        continue;
                    foreach (Member[] t in tuples[a])
                        if (t.Length > h && t[h] != null && !ret.Any(m => m.Id == t[h].Id))
                            ret.Add(t[h]);
                }
            return ret;
        }

        // =====================================================================================
        // crossings
        // =====================================================================================

        private TupleHM[] queriedTuples(int r, int c)
        {
            // Row members first, then column members, then slicer members; the crossing of a cell
            // is built from this order.
            List<TupleHM> ret = new List<TupleHM>();
            for (int h = 0; h < _rowHierarchies.Length; h++)
                ret.Add(new TupleHM(_rowTuples[r][h], _rowHierarchies[h], ""));
            for (int h = 0; h < _colHierarchies.Length; h++)
                ret.Add(new TupleHM(_colTuples[c][h], _colHierarchies[h], ""));
            for (int h = 0; h < _slicerHierarchies.Length; h++)
                ret.Add(new TupleHM(_slicerMembers[h], _slicerHierarchies[h], ""));
            return ret.ToArray();
        }

        /// <summary>
        /// The tuples of the table's hierarchies (rows, columns, slicers) at a data cell; a header cell: its member
        /// and the outer members of its tuple, with the slicers; a slicer cell: its member.
        /// </summary>
        public TupleHM[] getQueriedCrossing(ViewCoordinate vcoord, bool unused)
        {
            // Data cells come first; header and slicer cells are handled only when the cell is
            // outside the data chunk.
            QueryCoordinate qc = toQC(vcoord);
            if (qc != null)
            {
                return queriedTuples(qc.row, qc.column);
            }
            Chunk ch = getChunk(vcoord);
            if (ch is HeaderChunk)
            {
                HeaderChunk hc = (HeaderChunk)ch;
                List<TupleHM> ret = new List<TupleHM>();
                if (ch.type == Chunk.ChunkType.ROWAXIS)
                {
                    int t = vcoord.row - ch.startRow;
                    // A row header gives the members of its tuple from the outermost hierarchy up
                    // to the clicked column; column headers do the same down to the clicked row.
                    for (int h = 0; h <= vcoord.column - ch.startColumn; h++)
                        ret.Add(new TupleHM(_rowTuples[t][h], _rowHierarchies[h], ""));
                }
                else
                {
                    int t = vcoord.column - ch.startColumn;
                    for (int h = 0; h <= vcoord.row - ch.startRow; h++)
                        ret.Add(new TupleHM(_colTuples[t][h], _colHierarchies[h], ""));
                }
                // Slicer members are appended whether or not includeSlicers is set.
                for (int h = 0; h < _slicerHierarchies.Length; h++)
                    ret.Add(new TupleHM(_slicerMembers[h], _slicerHierarchies[h], ""));
                return ret.ToArray();
            }
            if (ch is SlicerChunk)
            {
                int i = vcoord.row - ch.startRow;
                // A slicer line gives only its own member.
                return new TupleHM[] { new TupleHM(_slicerMembers[i], _slicerHierarchies[i], "") };
            }
            return new TupleHM[0];
        }

        public TupleHM[] getCrossing(ViewCoordinate vcoord, ModelConstants.CrossingQueryMode mode, bool includeSlicers)
        {
            // Write modes complete the crossing with write defaults, CONTEXT_READ with read
            // defaults; any other mode returns the queried tuples only.
            if (mode == ModelConstants.CrossingQueryMode.CONTEXT_WRITE || mode == ModelConstants.CrossingQueryMode.Write)
                return getWriteCompleteCrossing(vcoord, includeSlicers);
            if (mode == ModelConstants.CrossingQueryMode.CONTEXT_READ)
                return getReadCompleteCrossing(vcoord, includeSlicers);
            return getQueriedCrossing(vcoord, includeSlicers);
        }

        public TupleHM[] getReadCompleteCrossing(ViewCoordinate vcoord)
        {
            return getReadCompleteCrossing(vcoord, true);
        }

        /// <summary>The queried crossing completed with the read default member of every other hierarchy of the cube.</summary>
        public TupleHM[] getReadCompleteCrossing(ViewCoordinate vcoord, bool includeSlicers)
        {
            return complete(getQueriedCrossing(vcoord, includeSlicers), false);
        }

        public TupleHM[] getWriteCompleteCrossing(ViewCoordinate vcoord, bool includeSlicers)
        {
            return complete(getQueriedCrossing(vcoord, includeSlicers), true);
        }

        private TupleHM[] complete(TupleHM[] tuples, bool write)
        {
            // Without a cube the tuples come back as they are.
            Query q = getQuery();
            if (q == null || q.cube == null || q.cube.hierarchies == null)
                return tuples;
            List<TupleHM> ret = new List<TupleHM>(tuples);
            foreach (Hierarchy h in q.cube.hierarchies)
            {
                // Hierarchies whose dimension is already in the crossing are skipped, so the
                // table's own members always win over defaults.
                if (h == null || ret.Any(t => t.hierarchy != null && t.hierarchy.dimensionTypeId == h.dimensionTypeId))
                    continue;
                Member m = write ? h.getWriteDefault() : h.getReadDefault();
                // A hierarchy with no default member is left out.
                if (m != null)
                    ret.Add(new TupleHM(m, h, ""));
            }
            return ret.ToArray();
        }

        /// <summary>The cell's tuples followed by the tuples of the parents of its members.</summary>
        public List<TupleHM> getCellAndSuperiorTuples(ViewCoordinate vcoord, bool includeSlicers)
        {
            // Each queried tuple is followed by its ancestors from the direct parent up to the
            // root.
            List<TupleHM> ret = new List<TupleHM>();
            foreach (TupleHM t in getQueriedCrossing(vcoord, includeSlicers))
            {
                ret.Add(t);
                if (t.hierarchy == null)
                    continue;
                for (Member p = t.member == null ? null : t.hierarchy.getParent(t.member); p != null; p = t.hierarchy.getParent(p))
                    ret.Add(new TupleHM(p, t.hierarchy, ""));
            }
            return ret;
        }

        /// <summary>Crossing with the members equivalent to the table's shown ones replaced (none to replace here).</summary>
        public Crossing mungeCrossingToEliminateEquivalents(Crossing crossing)
        {
            return mungeCrossingToEliminateEquivalents(crossing, false);
        }

        public Crossing mungeCrossingToEliminateEquivalents(Crossing crossing, bool includeSlicers)
        {
            // The crossing is returned unchanged; callers get the same object.
            return crossing;
        }

        /// <summary>Row and column member names of a crossing, as the table shows them.</summary>
        public void getCrossingDisplayStrings(Crossing crossing, out List<string> rowStrings, out List<string> columnStrings)
        {
            // Members of slicer dimensions go into neither list; each list follows the crossing's
            // tuple order.
            rowStrings = new List<string>();
            columnStrings = new List<string>();
            Query q = getQuery();
            if (crossing == null || q == null)
                return;
            foreach (TupleHM t in crossing.getTuples(q) ?? new TupleHM[0])
            {
                if (t == null || t.hierarchy == null)
                    continue;
                if (_rowHierarchies.Any(h => h != null && h.dimensionTypeId == t.hierarchy.dimensionTypeId))
                    rowStrings.Add(displayString(t.member));
                else if (_colHierarchies.Any(h => h != null && h.dimensionTypeId == t.hierarchy.dimensionTypeId))
                    columnStrings.Add(displayString(t.member));
            }
        }

        /// <summary>Selects the first data cell of a crossing (the view's selection).</summary>
        public void navigateToCrossing(Crossing crossing, ModelConstants.CrossingQueryMode mode, bool removeEquivalents)
        {
            // Takes the first match in lattice order (row by row) and selects it in the view;
            // nothing happens without a match.
            DataChunkCoordinate[] dccs = getDataChunkCoordinates(crossing, mode, removeEquivalents);
            if (dccs.Length > 0)
                selectionChangeOnView(dccs[0].toViewCoordinate(getDataChunk()));
        }

        // =====================================================================================
        // values
        // =====================================================================================

        public double getQueryResultValue(ViewCoordinate vcoord)
        {
            // The raw stored value, not the displayed one; NaN for cells outside the data.
            return getQueryResultValue(toQC(vcoord));
        }

        public double getQueryResultValue(QueryCoordinate qc)
        {
            // Out-of-range and null coordinates give NaN, the same as a cell without a value.
            if (qc == null || qc.row < 0 || qc.column < 0 || qc.row >= _values.GetLength(0) || qc.column >= _values.GetLength(1))
                return double.NaN;
            return _values[qc.row, qc.column];
        }

        public bool hasQueryResultFormula(ViewCoordinate vcoord)
        {
            // Only calculated values count; a calculated member cell's formula does not.
            return getQueryResultFormulaText(vcoord) != null;
        }

        /// <summary>The formula of a calculated value at the cell, if any.</summary>
        public string getQueryResultFormulaText(ViewCoordinate vcoord)
        {
            // Null for header cells and cells without a calculated value.
            CalculatedValue cv = findCalculatedValue(vcoord);
            return cv == null ? null : cv.getFormula();
        }

        public ModelConstants.CellTypes getQueryResultCellType(ViewCoordinate vcoord)
        {
            // Anything outside the data chunk is TEXT_HEADER.
            Chunk ch = getChunk(vcoord);
            if (ch == null || ch is HeaderChunk || ch is SlicerChunk)
                return ModelConstants.CellTypes.TEXT_HEADER;
            QueryCoordinate qc = toQC(vcoord);
            if (qc == null)
                return ModelConstants.CellTypes.TEXT_HEADER;
            // A cell is a roll-up when any of its members (slicers included) has children.
            foreach (TupleHM t in queriedTuples(qc.row, qc.column))
            {
                if (t.hierarchy != null && t.member != null && t.hierarchy.hasChildren(t.member))
                    return ModelConstants.CellTypes.DATA_ROLLUP;
            }
            return ModelConstants.CellTypes.DATA;
        }

        public Query.balanceType getCrossingBalanceType(ViewCoordinate vcoord)
        {
            QueryCoordinate qc = toQC(vcoord);
            // Header cells and cells without an account are treated as debit.
            AccountMember a = qc == null ? null : accountAt(qc.row, qc.column);
            return a == null || a.isDebit() ? Query.balanceType.Debit : Query.balanceType.Credit;
        }

        public bool isStatisticalBalance(ViewCoordinate vcoord)
        {
            QueryCoordinate qc = toQC(vcoord);
            AccountMember a = qc == null ? null : accountAt(qc.row, qc.column);
            // Needs both the account's statistical flag and its statisticalBalance setting.
            return a != null && a.isStatistical() && a.statisticalBalance;
        }

        /// <summary>The displayed value: credits or debits negated as the table's display options say.</summary>
        public double getValueForDisplay(double value, Query.balanceType bt, bool statistical)
        {
            // Statistical values and NaN keep their sign. Under Negative, 250 and -250 both become
            // -250; under Positive both become 250.
            if (statistical || double.IsNaN(value))
                return value;
            string mode = bt == Query.balanceType.Credit ? displayCredits : displayDebits;
            if (mode == Constants.Table_creditsDebitsDisplay_Negative)
                return -Math.Abs(value);
            if (mode == Constants.Table_creditsDebitsDisplay_Positive)
                return Math.Abs(value);
            return value;
        }

        /// <summary>The stored value of a displayed one (the inverse of getValueForDisplay for the stored sign).</summary>
        public double getValueForWriteback(double value, Query.balanceType bt, bool statistical)
        {
            // Under Negative the sign is turned over (a displayed -250 becomes 250); under any
            // other setting the value goes back as typed.
            if (statistical || double.IsNaN(value))
                return value;
            string mode = bt == Query.balanceType.Credit ? displayCredits : displayDebits;
            if (mode == Constants.Table_creditsDebitsDisplay_Negative)
                return -value;
            return value;
        }

        // =====================================================================================
        // cell state
        // =====================================================================================

        private int bitsAt(ViewCoordinate vcoord)
        {
            // Attribute bits of the data cell under the view coordinate, 0 for any other cell.
            DataChunk dc = getDataChunk();
            DataChunkCoordinate dcc = vcoord == null ? DataChunkCoordinate.Invalid : vcoord.toDataChunkCoordinate(dc);
            return dcc.isValid() ? dc.attributeMap.getBits(dcc.row, dcc.column) : 0;
        }

        private int ruleLevelAt(ViewCoordinate vcoord)
        {
            // Rule bits straight from the last result rather than the attribute map, 0 for
            // non-data cells.
            QueryCoordinate qc = toQC(vcoord);
            return qc == null ? 0 : ruleLevelAt(qc.row, qc.column);
        }

        /// <summary>
        /// Checked in order: writable, then locked by a form rule, then a non-time roll-up that may
        /// be allocated, else not writeable.
        /// </summary>
        public ModelConstants.MemberWriteability getCellWriteability(ViewCoordinate vcoord)
        {
            if (isWriteable(false) && (bitsAt(vcoord) & DataChunkAttributeMap.WRITABLE) != 0)
                return ModelConstants.MemberWriteability.WRITABLE;
            if (isFormProtected(vcoord))
                return ModelConstants.MemberWriteability.CELLWRITE_LOCKED_BY_FORMULA;
            QueryCoordinate qc = toQC(vcoord);
            // a roll-up (not of time) of a writeable table: writing it makes the server allocate it
            if (isCellAllocateable(vcoord) && !queriedTuples(qc.row, qc.column).Any(t => t.hierarchy.dimensionTypeRole == DimensionTypeRoles.TimeRoleId && t.hierarchy.hasChildren(t.member)))
                return ModelConstants.MemberWriteability.RollUpAllowed;
            return ModelConstants.MemberWriteability.NON_WRITEABLE;
        }

        public ModelConstants.CellErrorCodes getCellErrorCode(ViewCoordinate vcoord)
        {
            // With no data chunk every cell reports NULL_DATA_CHUNK.
            if (getDataChunk() == null)
                return ModelConstants.CellErrorCodes.NULL_DATA_CHUNK;
            if ((bitsAt(vcoord) & DataChunkAttributeMap.PROTECTED) != 0)
                return ModelConstants.CellErrorCodes.FORM_PROTECTED;
            return ModelConstants.CellErrorCodes.NO_ERROR;
        }

        /// <summary>Whether the table may be written to: not read-only, the book online and writable.</summary>
        public bool isWriteable(bool ignoreBook)
        {
            // A read-only table is never writeable; ignoreBook or a missing book skips the book's
            // checks.
            if (readOnly)
                return false;
            if (ignoreBook || book == null)
                return true;
            return !book.readOnly && book.writingToServerAllowed;
        }

        /// <summary>
        /// Protected when either the form-rule bit or the member protection bit is set.
        /// </summary>
        public bool isProtectedCell(ViewCoordinate vcoord) { return (bitsAt(vcoord) & (DataChunkAttributeMap.PROTECTED | DataChunkAttributeMap.PROTECTED_MEMBER)) != 0; }

        public bool isProtectedCell(QueryCoordinate qc, object unused, bool checkForm, int level)
        {
            // Converts to the data chunk cell and reuses the view check; invalid coordinates are
            // not protected.
            DataChunkCoordinate dcc = getDataChunkCoordinate(qc);
            return dcc.isValid() && isProtectedCell(dcc.toViewCoordinate(getDataChunk()));
        }

        /// <summary>
        /// Set by cellBits from the non-table visibility rule bit.
        /// </summary>
        public bool isReadProtectedCell(ViewCoordinate vcoord) { return (bitsAt(vcoord) & DataChunkAttributeMap.READ_PROTECTED_MEMBER) != 0; }

        public bool isReadProtectedCell(QueryCoordinate qc)
        {
            DataChunkCoordinate dcc = getDataChunkCoordinate(qc);
            return dcc.isValid() && isReadProtectedCell(dcc.toViewCoordinate(getDataChunk()));
        }

        public bool isReadProtectedCell(QueryCoordinate qc, object unused, bool checkForm, int level) { return isReadProtectedCell(qc); }

        /// <summary>Secured: the user may not see the value (read protected).</summary>
        public bool isSecuredCell(ViewCoordinate vcoord) { return isReadProtectedCell(vcoord); }

        /// <summary>
        /// Read from the result's rule bits, so it holds even where the cell is not writable.
        /// </summary>
        public bool isFormProtected(ViewCoordinate vcoord)
        {
            return (ruleLevelAt(vcoord) & CellRuleBits.PROTECTION_FORM) != 0;
        }

        public bool isFloatProtected(ViewCoordinate vcoord) { return (bitsAt(vcoord) & DataChunkAttributeMap.PROTECTED_MEMBER) != 0; }

        public bool isFormHeld(ViewCoordinate vcoord)
        {
            return (ruleLevelAt(vcoord) & CellRuleBits.HELD_FORM) != 0;
        }

        public bool isFormsetHeld(ViewCoordinate vcoord)
        {
            return (ruleLevelAt(vcoord) & CellRuleBits.HELD_FORM_SET) != 0;
        }

        /// <summary>
        /// True only for cells inside the data chunk.
        /// </summary>
        private bool isDataCell(ViewCoordinate vcoord) { return toQC(vcoord) != null; }

        protected bool isWritableCell(ViewCoordinate vcoord)
        {
            // Needs a data cell, a writeable table and the WRITABLE bit of the cell.
            return isDataCell(vcoord) && isWriteable(false) && (bitsAt(vcoord) & DataChunkAttributeMap.WRITABLE) != 0;
        }

        public bool menuIsProtectableCell(ViewCoordinate vcoord) { return isDataCell(vcoord) && isWriteable(false); }
        /// <summary>
        /// A cell can be held when writable and not already held by form or form set; unheld when
        /// it is held by either.
        /// </summary>
        public bool menuIsHoldableCell(ViewCoordinate vcoord) { return isWritableCell(vcoord) && !isFormHeld(vcoord) && !isFormsetHeld(vcoord); }
        public bool menuIsUnHoldableCell(ViewCoordinate vcoord) { return isDataCell(vcoord) && (isFormHeld(vcoord) || isFormsetHeld(vcoord)); }
        public bool isCellSpreadable(ViewCoordinate vcoord) { return isWritableCell(vcoord); }
        /// <summary>
        /// Allocation needs a roll-up data cell in a writeable table; the WRITABLE bit is not
        /// needed.
        /// </summary>
        public bool isCellAllocateable(ViewCoordinate vcoord) { return isDataCell(vcoord) && isWriteable(false) && getQueryResultCellType(vcoord) == ModelConstants.CellTypes.DATA_ROLLUP; }
        public bool isCellAllocationWeightCompliant(ViewCoordinate vcoord) { return isCellAllocateable(vcoord) && automaticAllocationEnabled(); }
        public bool isCellReallocatable(DataChunk dc, ViewCoordinate vcoord) { return dc != null && isCellAllocateable(vcoord); }
        /// <summary>
        /// Needs a writeable table with at least one data cell.
        /// </summary>
        public bool isTableAllocateable() { return isWriteable(false) && !hasNoRenderCells; }
        public bool isTableReallocatable() { return isTableAllocateable() && automaticAllocationEnabled(); }
        public bool timeRollUpEnabled() { return nonTimeRollUpWritable; }
        public bool automaticAllocationEnabled() { return automaticAllocation != null && automaticAllocation.enabled; }

        /// <summary>True when the cell's hierarchy is the innermost of its axis (or the cell is a data cell).</summary>
        public bool isMostInferiorHierarchy(ViewCoordinate vcoord, bool rows)
        {
            // A row header is innermost in its chunk's last column, a column header on its last
            // row; data cells always count.
            Chunk ch = getChunk(vcoord);
            if (ch == null)
                return false;
            if (ch.type == Chunk.ChunkType.ROWAXIS)
                return vcoord.column == ch.endColumn;
            if (ch.type == Chunk.ChunkType.COLUMNAXIS)
                return vcoord.row == ch.endRow;
            return ch.type == Chunk.ChunkType.DATA;
        }

        private Hierarchy headerHierarchy(ViewCoordinate vcoord)
        {
            // Only row and column header cells have a hierarchy here; slicer and data cells give
            // null.
            Chunk ch = getChunk(vcoord);
            if (ch == null)
                return null;
            if (ch.type == Chunk.ChunkType.ROWAXIS)
                return _rowHierarchies[vcoord.column - ch.startColumn];
            if (ch.type == Chunk.ChunkType.COLUMNAXIS)
                return _colHierarchies[vcoord.row - ch.startRow];
            return null;
        }

        public bool checkDrillDownEnabled(ViewCoordinate vcoord)
        {
            // Drill down needs a header member that has children in its hierarchy.
            Hierarchy h = headerHierarchy(vcoord);
            Member m = h == null ? null : getMember(vcoord);
            return m != null && h.hasChildren(m);
        }

        public bool checkDrillUpEnabled(ViewCoordinate vcoord)
        {
            // Drill up needs a header member with a parent.
            Hierarchy h = headerHierarchy(vcoord);
            Member m = h == null ? null : getMember(vcoord);
            return m != null && h.getParent(m) != null;
        }

        /// <summary>Whether some children (all: every child) of the header member at the cell are shown on its axis.</summary>
        private bool isExpanded(ViewCoordinate vcoord, bool all = false)
        {
            // Looks for children of the header member at the same hierarchy position in any tuple
            // of its axis.
            Chunk ch = getChunk(vcoord);
            Hierarchy h = headerHierarchy(vcoord);
            Member m = h == null ? null : getMember(vcoord);
            if (m == null)
                return false;
            bool rows = ch.type == Chunk.ChunkType.ROWAXIS;
            int hi = rows ? vcoord.column - ch.startColumn : vcoord.row - ch.startRow;
            HashSet<int> shown = new HashSet<int>();
            foreach (Member[] tp in rows ? _rowTuples : _colTuples)
            {
                // A tuple counts when its member at that position has the header member as direct
                // parent.
                Member p = tp.Length > hi && tp[hi] != null ? h.getParent(tp[hi]) : null;
                if (p != null && p.Id == m.Id)
                    shown.Add(tp[hi].Id);
            }
            // With all set, every child must be shown: children A and B with only A shown gives
            // false; otherwise one shown child is enough.
            return all ? (h.getMembers(m, false, false) ?? new Member[0]).All(c => shown.Contains(c.Id)) : shown.Count > 0;
        }

        /// <summary>Expand adds the children not shown yet: enabled while one is missing.</summary>
        public bool checkExpandEnabled(ViewCoordinate vcoord) { return checkDrillDownEnabled(vcoord) && !isExpanded(vcoord, true); }
        /// <summary>
        /// Collapse is offered as soon as one child is shown.
        /// </summary>
        public bool checkCollapseEnabled(ViewCoordinate vcoord) { return isExpanded(vcoord); }
        public bool checkCollapseOrExpandEnabled(ViewCoordinate vcoord) { return checkDrillDownEnabled(vcoord); }
        public bool checkHideEnabled(ViewCoordinate vcoord) { return headerHierarchy(vcoord) != null; }
        public bool checkFilterMembersEnabled(ViewCoordinate vcoord) { return headerHierarchy(vcoord) != null; }
        /// <summary>
        /// Unfilter is offered while any filter is stored, whatever cell was clicked.
        /// </summary>
        public bool checkUnfilterMembersEnabled(ViewCoordinate vcoord) { return filters != null && filters.Length > 0; }

        /// <summary>
        /// hasEnabledCalculatedMembers gives the same answer, and getCalculatedMembers never
        /// returns null.
        /// </summary>
        public bool hasCalculatedMembers() { return calculatedMembers != null && calculatedMembers.Length > 0; }
        public bool hasEnabledCalculatedMembers() { return hasCalculatedMembers(); }
        public CalculatedMember[] getCalculatedMembers() { return calculatedMembers ?? new CalculatedMember[0]; }

        /// <summary>
        /// Matches the code and, when the cube has a hierarchy of the dimension, its dimension type
        /// code case-insensitively; otherwise the code alone decides.
        /// </summary>
        public CalculatedMember getCalculatedMember(string code, int dimTypeId)
        {
            Query q = getQuery();
            Hierarchy h = q == null || q.cube == null ? null : q.cube.getHierarchyByDimensionType(dimTypeId);
            string dimCode = h == null ? null : h.dimensionTypeCode;
            foreach (CalculatedMember cm in getCalculatedMembers())
            {
                if (cm != null && cm.code == code && (dimCode == null || string.Equals(cm.dimTypeCode, dimCode, StringComparison.OrdinalIgnoreCase)))
                    return cm;
            }
            return null;
        }

        /// <summary>Calculated member code → whether it is shown.</summary>
        public Dictionary<string, bool> getCalculatedMemberStates()
        {
            // Every stored calculated member is reported as shown; members sharing a code appear
            // once.
            Dictionary<string, bool> ret = new Dictionary<string, bool>();
            foreach (CalculatedMember cm in getCalculatedMembers())
                if (cm != null && cm.code != null)
                    ret[cm.code] = true;
            return ret;
        }

        /// <summary>
        /// Puts the formulas of the calculated members' cells into the data chunk before it is drawn: the controller
        /// makes them from each member's formula template, for its block in the query chunk of its dimension.
        /// </summary>
        public void renderCalculatedMembers()
        {
            // Runs after layout, over the data chunk it made, and writes each calculated member's
            // cell formulas into both the formula and the value grids.
            Query q = getQuery();
            DataChunk dc = getDataChunk();
            if (_cmri == null || q == null || q.cube == null || dc == null || !hasCalculatedMembers())
                return;
            int rows = _rowTuples.Length, cols = _colTuples.Length;
            // Every row and column is passed as flagged to the formula callback.
            bool[] frows = Enumerable.Repeat(true, rows).ToArray(), fcols = Enumerable.Repeat(true, cols).ToArray();
            foreach (CalculatedMember cm in getCalculatedMembers())
                foreach (bool onRows in new[] { true, false })
                {
                    QueryChunk qc = onRows ? q.rowQueryChunk : q.columnQueryChunk;
                    // The hierarchy's position is found by matching the query hierarchy code with
                    // the member's dimension type code.
                    int hidx = qc == null || qc.hierarchies == null ? -1 : Array.FindIndex(qc.hierarchies, qh => string.Equals(qh.code, cm.dimTypeCode, StringComparison.OrdinalIgnoreCase));
                    if (hidx < 0)
                        continue;
                    int[] blocks;
                    // The member's position among the hierarchy's display members; its block
                    // layout is not used here.
                    int midx = Array.FindIndex(qc.hierarchies[hidx].getDisplayMembers(q.cube, out blocks, q, false), m => m.isClientCalculatedMember() && m.Code == cm.code);
                    // Row 0 of the returned grid holds one formula per cell across the opposite
                    // axis.
                    string[,] f = midx < 0 ? null : _cmri.getCalculatedMemberFormulas(cm.formulaInvariant, qc, hidx, new[] { midx }, frows, fcols, false, false);
                    if (f == null)
                        continue;
                    Member[][] tuples = onRows ? _rowTuples : _colTuples;
                    for (int t = 0; t < tuples.Length; t++)
                    {
                        // The result tuples are taken to hold the hierarchy at the same position
                        // as the query chunk.
                        Member m = hidx < tuples[t].Length ? tuples[t][hidx] : null;
                        if (m == null || !m.isClientCalculatedMember() || m.Code != cm.code)
                            continue;
                        // On rows the formula goes into cell (t, o) for each column o; on columns
                        // into (o, t) for each row o. Both grids get the same text.
                        for (int o = 0; o < f.GetLength(1) && o < (onRows ? cols : rows); o++)
                            // the cell holds the formula; Excel computes its value
                            dc.formula[onRows ? t : o, onRows ? o : t] = dc.value[onRows ? t : o, onRows ? o : t] = f[0, o];
                    }
                }
        }

        // =====================================================================================
        // calculated values
        // =====================================================================================

        private CalculatedValue findCalculatedValue(ViewCoordinate vcoord)
        {
            // Found by the crossing codes of the cell's lattice entry; null for non-data cells or
            // when no calculated values exist.
            QueryCoordinate qc = toQC(vcoord);
            if (qc == null || calculatedValues == null || crossingLattice == null)
                return null;
            string codes = crossingLattice[qc.row, qc.column].crossingCodes;
            return calculatedValues.FirstOrDefault(cv => cv.crossingCodes == codes);
        }

        /// <summary>
        /// Removes by reference; the argument is returned even if it was not in the list.
        /// </summary>
        public CalculatedValue removeCalculatedValue(CalculatedValue cv)
        {
            if (cv == null || calculatedValues == null)
                return null;
            calculatedValues = calculatedValues.Where(x => x != cv).ToArray();
            return cv;
        }

        public CalculatedValue removeCalculatedValue(ViewCoordinate vcoord, out string crossingCodes)
        {
            CalculatedValue cv = findCalculatedValue(vcoord);
            // The codes come from the removed value, null when the cell had none.
            crossingCodes = cv == null ? null : cv.crossingCodes;
            return removeCalculatedValue(cv);
        }

        /// <summary>Sets (or, with an empty formula, removes) the calculated value at a data cell.</summary>
        public void updateCalculatedValue(ViewCoordinate vcoord, string formula, out bool cancelled)
        {
            // Only data cells take a calculated value; any other cell sets cancelled and changes
            // nothing.
            cancelled = false;
            QueryCoordinate qc = toQC(vcoord);
            if (qc == null)
            {
                cancelled = true;
                return;
            }
            CalculatedValue cv = findCalculatedValue(vcoord);
            // An empty formula removes the cell's calculated value, if there is one.
            if (string.IsNullOrEmpty(formula))
            {
                removeCalculatedValue(cv);
                return;
            }
            if (cv == null)
            {
                // A calculated value is kept as the crossing of its cell (Crossing is a CalculatedValue).
                Crossing x = new Crossing(queriedTuples(qc.row, qc.column), getQuery());
                // The new crossing is built from the cell's queried tuples, so its codes match the
                // cell's lattice entry.
                x.formula = formula;
                cv = x;
                cv.setCalculatedValueInterface(_cvi);
                // Appended at the end, so it wins over an older entry with the same codes at the
                // next layout.
                calculatedValues = (calculatedValues ?? new CalculatedValue[0]).Concat(new[] { cv }).ToArray();
            }
            else
            {
                cv.formula = formula;
            }
        }

        // =====================================================================================
        // filters, sort, slicers, hierarchies
        // =====================================================================================

        public bool filteringIsOn(out bool valueFilter)
        {
            // On when a value filter is set, when member filters are stored, or when the query
            // reports itself filtered.
            valueFilter = filterValues != null && filterValues != Constants.Table_filterValues_None;
            Query q = getQuery();
            return valueFilter || (filters != null && filters.Length > 0) || (q != null && q.isFiltered());
        }

        public void getIndivdualFilterValues(out bool filterNaNs, out bool filterZeros, out bool nanOnRowsOrColumns, out bool zerosOnRowsOrColumns)
        {
            // NaNAndZeros turns on both flags; locations report only whether they differ from
            // None.
            filterNaNs = filterValues == Constants.Table_filterValues_NaN || filterValues == Constants.Table_filterValues_NaNAndZeros;
            filterZeros = filterValues == Constants.Table_filterValues_Zeros || filterValues == Constants.Table_filterValues_NaNAndZeros;
            nanOnRowsOrColumns = filterNaNLocations != Constants.Table_filterLocations_None;
            zerosOnRowsOrColumns = filterZerosLocations != Constants.Table_filterLocations_None;
        }

        public static string getFilterLocationsString(FilterLocations fl)
        {
            // Anything other than RC, RO or CO maps to the None string.
            switch (fl)
            {
                case FilterLocations.RC: return Constants.Table_filterLocations_RowsAndColumns;
                case FilterLocations.RO: return Constants.Table_filterLocations_Rows;
                case FilterLocations.CO: return Constants.Table_filterLocations_Columns;
                default: return Constants.Table_filterLocations_None;
            }
        }

        public string getFilterDisplayString()
        {
            Query q = getQuery();
            // Empty when there is no query or no applied filter.
            return q != null && q.appliedDataFilter != null ? q.appliedDataFilter.ToString() : "";
        }

        public string getRankDisplayString()
        {
            Query q = getQuery();
            return q != null && q.activeRank != null ? q.activeRank.ToString() : "";
        }

        /// <summary>
        /// Filters out the member combination of the header cell at vcoord (its member and the outer members of its
        /// tuple) into filters (Unfilter members lists them), then re-queries.
        /// </summary>
        public void FilterMembers(ViewCoordinate vcoord, object userInfo)
        {
            // Only row and column header cells can be filtered; anything else returns without a
            // change.
            Query q = getQuery();
            Chunk ch = getChunk(vcoord);
            if (q == null || ch == null || (ch.type != Chunk.ChunkType.ROWAXIS && ch.type != Chunk.ChunkType.COLUMNAXIS))
                return;
            bool rows = ch.type == Chunk.ChunkType.ROWAXIS;
            // t is the tuple index along the axis, h the clicked hierarchy's position in the
            // tuple.
            int t = rows ? vcoord.row - ch.startRow : vcoord.column - ch.startColumn;
            int h = rows ? vcoord.column - ch.startColumn : vcoord.row - ch.startRow;
            TupleHM[][] tuples = rows ? _result.rowTuples : _result.columnTuples;
            if (t < 0 || t >= tuples.Length)
                return;
            // The filter is the tuple prefix up to the clicked hierarchy. Clicking the outer
            // Region column of tuple (East, Widgets) stores (East), so every row of East
            // disappears; clicking Product stores (East, Widgets).
            Crossing c = new Crossing(tuples[t].Take(h + 1).ToArray(), q);
            // An equal combination (same crossing codes) is not stored twice; the query still
            // reruns.
            if (filters == null || !filters.Any(f => f != null && f.crossingCodes == c.crossingCodes))
                filters = (filters ?? new Crossing[0]).Concat(new[] { c }).ToArray();
            // The version moves first, then refresh re-runs the query, which applies the new
            // filter.
            queryChanged();
            refresh(true, false);
        }

        /// <summary>Sorts the table (null: no sort) and re-queries.</summary>
        public void setSortMethod(SortSliceTransform sort)
        {
            // Without a query nothing is sorted, but the table is still re-queried.
            Query q = getQuery();
            if (q != null)
                q.activeSort = sort;
            queryChanged();
            refresh(true, false);
        }

        /// <summary>The active sort and the header cell of the slice it sorts by (its measure).</summary>
        public SortInformation getSortInformation()
        {
            // Null when no sort is active.
            Query q = getQuery();
            SortSliceTransform s = q == null ? null : q.activeSort;
            if (s == null)
                return null;
            // Any sort whose axis is not Columns sorts rows and is measured on a column slice.
            bool rowsSorted = s.axis != ModelConstants.Axis.Columns;
            Member[][] others = rowsSorted ? _colTuples : _rowTuples;
            Chunk header = getExistingChunk(rowsSorted ? Chunk.ChunkType.COLUMNAXIS : Chunk.ChunkType.ROWAXIS);
            // the slice the sort sorts by (the measure is the sorting cell's whole crossing)
            int i = header == null ? -1 : s.measureIndex(_result, Enumerable.Range(0, others.Length).ToList(), rowsSorted);
            // The header cell is on the innermost header line: the last column header row for row
            // sorts, the last row header column for column sorts.
            ViewCoordinate at = i < 0 ? ViewCoordinate.Invalid
                : rowsSorted ? new ViewCoordinate(header.endRow, header.startColumn + i) : new ViewCoordinate(header.startRow + i, header.endColumn);
            return new SortInformation(s.sortOperationEnum, at);
        }

        /// <summary>
        /// Never null; an empty array when none are set.
        /// </summary>
        public SharedSlicer[] getSharedSlicers() { return sharedSlicers ?? new SharedSlicer[0]; }

        public void setSharedSlicers(SharedSlicer[] s) { sharedSlicers = s; }

        /// <summary>Whether the hierarchy's slicer follows another table's slicer.</summary>
        public bool isSharedSlicerListener(QueryHierarchy.DisplayHierarchy dh)
        {
            // Entries naming this table as source are not listened to; the dimension type code is
            // compared case-insensitively.
            if (sharedSlicers == null || dh == null)
                return false;
            return sharedSlicers.Any(s => s != null && s.sourceTableName != name && string.Equals(s.dimTypeCode, dh.dimensionTypeCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The shared slicers of a supplemental table: every slicer of its source table.</summary>
        public static SharedSlicer[] buildSharedSlicers(SupplementalTable st, Table source)
        {
            // One shared slicer per slicer hierarchy of the source query that resolves to a cube
            // hierarchy.
            Query q = source == null ? null : source.getQuery();
            if (q == null || q.slicerQueryChunk == null || q.slicerQueryChunk.hierarchies == null)
                return new SharedSlicer[0];
            List<SharedSlicer> ret = new List<SharedSlicer>();
            foreach (QueryHierarchy qh in q.slicerQueryChunk.hierarchies)
            {
                Hierarchy h = qh == null || q.cube == null ? null : qh.getMetaDataHierarchy(q.cube, q);
                if (h != null)
                    ret.Add(new SharedSlicer(h.dimensionTypeCode, source.name, h.Code));
            }
            return ret.ToArray();
        }

        /// <summary>Each slicer that follows another table takes that table's slicer member.</summary>
        private void applySharedSlicers(Query q)
        {
            // Runs before each execute; nothing happens without shared slicers, a book or slicers
            // of its own.
            if (sharedSlicers == null || book == null || q.slicerQueryChunk == null || q.slicerQueryChunk.hierarchies == null)
                return;
            foreach (SharedSlicer s in sharedSlicers)
            {
                // Entries naming this table, and sources that are not tables, are skipped.
                Table src = s == null || s.sourceTableName == name ? null : book.getView(s.sourceTableName) as Table;
                Query sq = src == null ? null : src.getQuery();
                if (sq == null || sq.slicerQueryChunk == null || sq.cube == null || q.cube == null)
                    continue;
                Hierarchy h = q.cube.getHierarchyByDimensionTypeCode(s.dimTypeCode);
                // The slicer is found by dimension type code on both queries, so the two tables
                // may order their slicers differently.
                int mine = Array.FindIndex(q.slicerQueryChunk.hierarchies, qh => qh != null && string.Equals(qh.code, s.dimTypeCode, StringComparison.OrdinalIgnoreCase));
                int theirs = Array.FindIndex(sq.slicerQueryChunk.hierarchies, qh => qh != null && string.Equals(qh.code, s.dimTypeCode, StringComparison.OrdinalIgnoreCase));
                if (h == null || mine < 0 || theirs < 0)
                    continue;
                // The source's last shown slicer member is used when its result has that slicer;
                // otherwise the source query's read default.
                Member m = src._slicerHierarchies.Length > theirs && src._slicerMembers.Length > theirs ? src._slicerMembers[theirs] : sq.getReadDefaultMember(h.dimensionTypeId);
                // The member is matched by code in this cube's hierarchy; a code missing here
                // leaves this slicer as it was.
                Member own = m == null ? null : h.getMember(m.Code);
                if (own != null)
                    q.slicerQueryChunk.setMembers(mine, 0, new Member[] { own });
            }
        }

        /// <summary>The table's query follows the query of the table its shared slicers come from.</summary>
        public override void linkUnlinkViewRelationships()
        {
            // Links to the query of the first shared slicer's source other than this table, or
            // unlinks when there is none.
            Query q = getQuery();
            if (q == null || book == null)
                return;
            SharedSlicer s = sharedSlicers == null ? null : sharedSlicers.FirstOrDefault(x => x != null && x.sourceTableName != name);
            Table src = s == null ? null : book.getView(s.sourceTableName) as Table;
            q.linkedQuery = src == null ? null : src.getQuery();
        }

        public void auditSharedSlicers()
        {
            // Only drops null entries.
            if (sharedSlicers != null)
                sharedSlicers = sharedSlicers.Where(s => s != null).ToArray();
        }

        /// <summary>Sets the selected member of slicer ordinal and re-queries.</summary>
        public void ChangeSlicer(int ordinal, Member member)
        {
            // A single change that re-queries at once.
            ChangeSlicers(new[] { ordinal }, new[] { member }, true);
        }

        public void ChangeSlicers(int[] ordinals, Member[] members, bool refreshNow)
        {
            Query q = getQuery();
            if (q == null || q.slicerQueryChunk == null)
                return;
            // Pairs ordinals with members up to the shorter array; a null member leaves its slicer
            // unchanged.
            for (int i = 0; i < ordinals.Length && i < members.Length; i++)
                if (members[i] != null)
                    q.slicerQueryChunk.setMembers(ordinals[i], 0, new Member[] { members[i] });
            // The version moves and a re-query is marked even when refreshNow is false, so the
            // next refresh picks the change up.
            queryChanged();
            if (!refreshNow)
                return;
            refresh(true, false);
            // the tables that follow this one's slicers (its supplemental tables among them) show the new page too
            if (book != null)
                book.refreshSpecifiedViews((book.views ?? new View[0]).OfType<Table>().Where(t => t != this && t.getSharedSlicers().Any(x => x != null && x.sourceTableName == name)).Select(t => t.name).ToList(), true);
        }

        /// <summary>The members a slicer offers, by the dimension type id of its hierarchy (SlicerCombo keys them so).</summary>
        public Member[] getFilteredSlicerMembers(int dimTypeId)
        {
            Query q = getQuery();
            // The slicer is matched by dimension type id; an unknown id gives an empty array.
            QueryHierarchy qh = q == null || q.slicerQueryChunk == null ? null
                : q.slicerQueryChunk.hierarchies.FirstOrDefault(h => h != null && h.getDimTypeId(q.cube) == dimTypeId);
            return qh == null ? new Member[0] : qh.getNavigableMembersFlat(q.cube, q) ?? new Member[0];
        }

        public void SetDisplayedMembers(int hierarchyIndex, Member[][] members, QueryChunk qc)
        {
            Query q = getQuery();
            if (qc == null || q == null)
                return;
            // Only marks a re-query; the caller refreshes when it wants the change shown.
            qc.setDisplayedHierarchyMembers(hierarchyIndex, members, q.cube, q);
            queryChanged();
        }

        public bool updateSlicersBasedOnVisibility(Dictionary<int, QueryChunkMember> visibleByOrdinal)
        {
            // Reports only whether any visible slicer entries were passed; the table is not
            // changed.
            return visibleByOrdinal != null && visibleByOrdinal.Count > 0;
        }

        public void resolveCorrectQueryChunkMember(int ordinal, QueryChunkMember qcm, Cube cube)
        {
        }

        /// <summary>Hierarchies the opposite axis may be sorted by: those of the chunk's own axis.</summary>
        public List<Hierarchy> getValidOrderByHierarchiesForOppositeChunk(Chunk chunk)
        {
            // Row header chunks give the column hierarchies, column header chunks the row ones;
            // other chunks give none.
            if (chunk == null)
                return new List<Hierarchy>();
            if (chunk.type == Chunk.ChunkType.ROWAXIS)
                return _colHierarchies.Where(h => h != null).ToList();
            if (chunk.type == Chunk.ChunkType.COLUMNAXIS)
                return _rowHierarchies.Where(h => h != null).ToList();
            return new List<Hierarchy>();
        }

        /// <summary>
        /// Row hierarchies first, then column ones, nulls skipped.
        /// </summary>
        public List<Hierarchy> getValidOrderByHierarchies()
        {
            return _rowHierarchies.Concat(_colHierarchies).Where(h => h != null).ToList();
        }

        /// <summary>The dimensions (of those given) that are on none of the table's axes.</summary>
        public int[] getDimensionsOffTheTable(int[] dimTypeIds)
        {
            // Slicer dimensions count as off the table. Given {1, 2, 5} with 1 on rows and 5 on
            // the slicers, the result is {2, 5}.
            if (dimTypeIds == null)
                return new int[0];
            return dimTypeIds.Where(d => !_rowHierarchies.Concat(_colHierarchies).Any(h => h != null && h.dimensionTypeId == d)).ToArray();
        }

        public void setMemberStyleHierarchyOrder(Hierarchy[] order)
        {
            // Only dimension type ids are kept, so the order survives a save and load.
            memberStyleHierarchyOrder = order == null ? null : order.Select(h => h.dimensionTypeId).ToArray();
        }

        public Hierarchy[] getMemberStyleHierarchyOrder()
        {
            if (memberStyleHierarchyOrder == null)
                return new Hierarchy[0];
            // Ids whose dimension is not in the last result are dropped.
            return memberStyleHierarchyOrder.Select(d => allHierarchies().FirstOrDefault(h => h.dimensionTypeId == d)).Where(h => h != null).ToArray();
        }

        public void setStyleHierarchy(Hierarchy h, QueryHierarchy qh)
        {
            // A null hierarchy is ignored; the query hierarchy is not kept.
            if (h != null)
                _styleHierarchies[h.dimensionTypeId] = h;
        }

        /// <summary>The styles given to members (Format members), saved with the table.</summary>
        public MemberStyle[] memberStyles = new MemberStyle[0];

        /// <summary>
        /// One saved style group: a dimension type code, a style name and the member codes given
        /// that style.
        /// </summary>
        public class MemberStyle
        {
            [XmlAttribute] public string dimensionTypeCode;
            [XmlAttribute] public string style;
            public string[] members = new string[0];
        }

        /// <summary>Gives the members of a hierarchy a style; a member has one style, so it leaves any other.</summary>
        public void setMemberStyle(Hierarchy h, Member[] members, string style)
        {
            // Nothing changes for a null hierarchy, no members or an empty style.
            if (h == null || members == null || members.Length == 0 || string.IsNullOrEmpty(style))
                return;
            HashSet<string> codes = new HashSet<string>(members.Where(m => m != null).Select(m => m.Code));
            List<MemberStyle> list = new List<MemberStyle>();
            foreach (MemberStyle ms in memberStyles ?? new MemberStyle[0])
            {
                // The members leave every other group of the same dimension; groups left with no
                // members are dropped, whatever their dimension.
                if (ms.dimensionTypeCode == h.dimensionTypeCode)
                    ms.members = ms.members.Where(c => !codes.Contains(c)).ToArray();
                if (ms.members.Length > 0)
                    list.Add(ms);
            }
            // A new group is added even when one with the same style exists. Styling A, B as Bold
            // and then B as Red leaves Bold {A} and Red {B}.
            list.Add(new MemberStyle { dimensionTypeCode = h.dimensionTypeCode, style = style, members = codes.ToArray() });
            memberStyles = list.ToArray();
        }

        /// <summary>The member styles of a hierarchy: the style given to each group of its members.</summary>
        public MemberStyleBundle[] getMemberStyleBundles(Hierarchy h)
        {
            // Codes are resolved in the hierarchy; codes it no longer has are dropped, and so are
            // groups left empty.
            if (h == null)
                return new MemberStyleBundle[0];
            return (memberStyles ?? new MemberStyle[0]).Where(ms => ms.dimensionTypeCode == h.dimensionTypeCode)
                .Select(ms => new MemberStyleBundle { styleName = ms.style, members = ms.members.Select(c => h.getMember(c)).Where(m => m != null).ToList() })
                .Where(b => b.members.Count > 0).ToArray();
        }

        public int getRenderedCellsCount(QueryChunk qc)
        {
            Query q = getQuery();
            if (q == null || qc == null)
                return 0;
            // The row and column query chunks give their tuple counts; any other chunk gives its
            // hierarchy count.
            return qc == q.rowQueryChunk ? _rowTuples.Length : qc == q.columnQueryChunk ? _colTuples.Length : qc.numHierarchies;
        }

        /// <summary>The member of a hierarchy (position on its axis) in a rendered cell (tuple) of the axis.</summary>
        public Member getRenderedCellMember(QueryChunk qc, int hierarchy, int cellIndex)
        {
            Query q = getQuery();
            if (q == null || qc == null)
                return null;
            // For a chunk that is neither rows nor columns, the hierarchy index picks a slicer
            // member and cellIndex is not used.
            Member[][] t = qc == q.rowQueryChunk ? _rowTuples : qc == q.columnQueryChunk ? _colTuples : null;
            if (t == null)
                return hierarchy < _slicerMembers.Length ? _slicerMembers[hierarchy] : null;
            return cellIndex < t.Length && hierarchy < t[cellIndex].Length ? t[cellIndex][hierarchy] : null;
        }

        /// <summary>Expands the header member at (row, column) of the view to its children.</summary>
        public void Expand(int row, int column, object userInfo) { navigate(row, column, "expand"); }
        public void ExpandAll(int row, int column, object userInfo) { navigate(row, column, "expandAll"); }
        public void Collapse(int row, int column, object userInfo) { navigate(row, column, "collapse"); }
        /// <summary>Drill down: the member's children take its place; drill up: its parent takes the place of it and its siblings.</summary>
        public void DrillDown(int row, int column, object userInfo) { navigate(row, column, "drillDown"); }
        public void DrillUp(int row, int column, object userInfo) { navigate(row, column, "drillUp"); }
        public void HideMember(int row, int column, object userInfo) { navigate(row, column, "hide"); }

        /// <summary>
        /// Rebuilds the member list of the clicked header's hierarchy from what is shown now,
        /// applies the action, stores the list as the hierarchy's single block, then re-queries.
        /// </summary>
        private void navigate(int row, int column, string how)
        {
            ViewCoordinate vc = new ViewCoordinate(row, column);
            QueryHierarchy qh = getQueryHierarchy(vc);
            Hierarchy h = headerHierarchy(vc);
            Member m = getMember(vc);
            Query q = getQuery();
            // Any cell without a header hierarchy and member (data, slicer or empty cells) is
            // ignored.
            if (qh == null || h == null || m == null || q == null)
                return;
            QueryChunk qc = qh.queryChunk;
            int idx = Array.IndexOf(qc.hierarchies, qh);
            Chunk ch = getChunk(vc);
            bool rows = ch.type == Chunk.ChunkType.ROWAXIS;
            int hi = rows ? vc.column - ch.startColumn : vc.row - ch.startRow;
            // The distinct members shown at the clicked position, in first-shown order.
            List<Member> shown = (rows ? _rowTuples : _colTuples).Select(tp => tp.Length > hi ? tp[hi] : null)
                .Where(x => x != null).GroupBy(x => x.Id).Select(g => g.First()).ToList();
            int at = shown.FindIndex(x => x.Id == m.Id);
            if (how == "collapse")
            {
                // Collapse keeps the member and removes all of its shown descendants at every
                // depth.
                shown.RemoveAll(x => isDescendant(h, x, m));
            }
            else if (how == "hide")
            {
                shown.RemoveAt(at);
            }
            else if (how == "drillUp")
            {
                // Drill up replaces the parent's whole shown family with the parent. With [A1, A2,
                // B] and parent A of A1 and A2: at is 0, the list becomes [B], then [A, B].
                Member p = h.getParent(m);
                if (p == null)
                    return;
                // at is the first position of the parent or any descendant; the parent is inserted
                // there, after they are removed.
                at = shown.FindIndex(x => x.Id == p.Id || isDescendant(h, x, p));
                shown.RemoveAll(x => x.Id == p.Id || isDescendant(h, x, p));
                shown.Insert(Math.Min(at, shown.Count), p);
            }
            else if (how == "drillDown")
            {
                // Drill down replaces the member with its children not shown yet, at its place; a
                // member without children is left alone.
                Member[] children = h.getMembers(m, false, false) ?? new Member[0];
                if (children.Length == 0)
                    return;
                shown.RemoveAt(at);
                shown.InsertRange(at, children.Where(x => !shown.Any(s => s.Id == x.Id)));
            }
            else
            {
                // Expand adds the children, and expandAll every descendant, right after the
                // member, skipping those already shown.
                List<Member> add = new List<Member>();
                collect(h, m, how == "expandAll", add);
                add.RemoveAll(x => shown.Any(s => s.Id == x.Id));
                shown.InsertRange(at + 1, add);
            }
            // the shown members become the one block of the hierarchy (its other blocks are among them)
            qc.setDisplayedHierarchyMembers(idx, new[] { shown.ToArray() }, q.cube, q);
            // Version first, then a re-query so the new member list is fetched.
            queryChanged();
            refresh(true, false);
        }

        /// <summary>
        /// Depth-first: each child is followed by its own descendants when all is set.
        /// </summary>
        private static void collect(Hierarchy h, Member m, bool all, List<Member> into)
        {
            foreach (Member c in h.getMembers(m, false, false) ?? new Member[0])
            {
                into.Add(c);
                if (all)
                    collect(h, c, true, into);
            }
        }

        /// <summary>
        /// Strict: a member is not its own descendant.
        /// </summary>
        private static bool isDescendant(Hierarchy h, Member x, Member ancestor)
        {
            for (Member p = h.getParent(x); p != null; p = h.getParent(p))
                if (p.Id == ancestor.Id)
                    return true;
            return false;
        }


        public void OnCrossingsUnhilited(object sender, CrossingsUnhilitedEventArgs e)
        {
        }

        // =====================================================================================
        // protection map
        // =====================================================================================

        /// <summary>Marks the protection map stale: the rules changed on the server, so the next refresh re-queries.</summary>
        public void setRefreshProtectionMap(bool b) { _refreshProtectionMap = b; _rulesChanged = b; }

        /// <summary>The protection of the table's cells (rebuilt from the last result when asked to, or when marked).</summary>
        public ProtectionMap getProtectionMap(bool refresh)
        {
            // Built again when asked, when marked stale or when missing; otherwise the kept map is
            // returned. Cells outside the result get level 0 and not writable.
            if (refresh || _refreshProtectionMap || protectionMap == null)
            {
                int rows = _rowTuples.Length, cols = _colTuples.Length;
                int[,] levels = new int[rows, cols];
                bool[,] writable = new bool[rows, cols];
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        levels[r, c] = ruleLevelAt(r, c);
                        writable[r, c] = writableAt(r, c);
                    }
                protectionMap = new ProtectionMap(levels, writable);
                _refreshProtectionMap = false;
            }
            return protectionMap;
        }

        /// <summary>
        /// The second argument is not used.
        /// </summary>
        public ProtectionMap getProtectionMap(bool refresh, object unused) { return getProtectionMap(refresh); }

        /// <summary>The rule of the list at the cube that covers the crossing with the given bit.</summary>
        public CellProtectionRuleDTO findCellProtectionRule(List<CellProtectionRuleDTO> rules, int cubeId, TupleHM[] tuples, int bit)
        {
            // Returns the first rule for the cube carrying the bit whose selectors all hold: for
            // each selector dimension, the crossing's member must be among its ids. A rule with no
            // selectors matches any crossing.
            if (rules == null || tuples == null)
                return null;
            foreach (CellProtectionRuleDTO r in rules)
            {
                if (r == null || r.vcubeId != cubeId || (r.level & bit) == 0 || r.dimTypeMemberSelectors == null)
                    continue;
                bool all = true;
                foreach (DimTypeMemberSelectorDTO s in r.dimTypeMemberSelectors)
                {
                    TupleHM t = tuples.FirstOrDefault(x => x.hierarchy != null && x.hierarchy.dimensionTypeId == s.dimensionTypeId);
                    if (t == null || t.member == null || s.memberIds == null || !s.memberIds.Any(id => id.id == t.member.Id))
                    {
                        all = false;
                        break;
                    }
                }
                if (all)
                    return r;
            }
            return null;
        }

        /// <summary>The crossings of the table the user may not write, for a reallocation request.</summary>
        public ProtectionInformation getProtectionInformation()
        {
            // Lists the queried crossing of each data cell without the writable bit; empty when
            // there is no data chunk.
            ProtectionInformation pi = new ProtectionInformation();
            DataChunk dc = getDataChunk();
            if (dc == null)
                return pi;
            for (int r = 0; r < dc.height; r++)
                for (int c = 0; c < dc.width; c++)
                {
                    if (!dc.attributeMap.isWritable(dc.attributeMap.getBits(r, c)))
                        pi.add(queriedTuples(r, c));
                }
            return pi;
        }

        /// <summary>Writes the data protection tokens to the server when tables of the book have tokens (none here).</summary>
        public static int getCalculatedFmObjectId(int formSetId)
        {
            // Returns its argument.
            return formSetId;
        }

        // =====================================================================================
        // CDA
        // =====================================================================================

        public string getCDAString(ViewCoordinate vcoord, Constants.ApplyTableStylesSetting setting)
        {
            // Slicers included, invariant separator.
            return getCDAString(vcoord, setting, true, false);
        }

        public string getCDAString(ViewCoordinate vcoord, Constants.ApplyTableStylesSetting setting, bool includeSlicers, bool userLocale)
        {
            // Reads with the read-complete crossing, so dimensions not on the table take their
            // read defaults.
            return getCDAString(getReadCompleteCrossing(vcoord, includeSlicers), setting, includeSlicers, userLocale);
        }

        /// <summary>The CDAGet formula (without "=") reading the value of a crossing.</summary>
        public string getCDAString(TupleHM[] tuples, Constants.ApplyTableStylesSetting setting, bool includeSlicers, bool userLocale)
        {
            // Null without a query or tuples.
            Query q = getQuery();
            if (q == null || tuples == null)
                return null;
            // The user's or the invariant argument separator of the book's locale, or a comma when
            // there is none.
            string sep = userLocale && book != null && book.li != null ? book.li.getArgumentSeparatorUserLocale()
                : book != null && book.li != null ? book.li.getArgumentSeparatorInvariant() : ",";
            string args = "";
            foreach (TupleHM t in tuples)
            {
                if (t == null || t.hierarchy == null || t.member == null)
                    continue;
                // Each tuple adds the separator, a space, then the tuple pattern filled with
                // dimension code, member code and separator; tuples without hierarchy or member
                // are skipped.
                args += sep + ModelConstants.Character_Space + string.Format(Constants.CDA_DMTuple, t.hierarchy.dimensionTypeCode, t.member.Code, sep);
            }
            // The method name, the quoted cube code and the tuple arguments, with no leading
            // equals sign.
            return Constants.FMSConstantCDAGetMethodName + "(\"" + q.cubeCode + "\"" + args + ")";
        }

        /// <summary>Header of a CDA table: the scale and flip cells (3 x 3: the label, then the value in the third column,
        /// the column the CDA formulas refer to; the model's code goes below the middle column).</summary>
        public object[,] getCDAStyleHeader()
        {
            // The flips are given as factors: -1 under the Negative setting, else 1.
            Query q = getQuery();
            object[,] ret = new object[3, 3];
            ret[0, 0] = "Scale";
            ret[0, 2] = scale;
            ret[1, 0] = "Debits";
            ret[1, 2] = displayDebits == Constants.Table_creditsDebitsDisplay_Negative ? -1 : 1;
            ret[2, 0] = "Credits";
            ret[2, 2] = displayCredits == Constants.Table_creditsDebitsDisplay_Negative ? -1 : 1;
            return ret;
        }

        // =====================================================================================
        // comments
        // =====================================================================================

        public static int contribCommentMemberIDHashcode(int[] memberIds)
        {
            // Order-independent: ids are sorted first. For [5, 3]: 17*31+3 = 530, then 530*31+5 =
            // 16435. Overflow wraps, the sign bit is masked off, and no ids gives 0.
            if (memberIds == null || memberIds.Length == 0)
                return 0;
            int h = 17;
            foreach (int id in memberIds.OrderBy(i => i))
                h = unchecked(h * 31 + id);
            return h & int.MaxValue;
        }

        public bool commentAdded(CommentThread thread)
        {
            // Marks the comments for a re-read; true for any non-null thread.
            commentsDirty = true;
            return thread != null;
        }

        /// <summary>The member-id hash of a cell, as CommentController gives it: its members of server hierarchies but currency and frequency.</summary>
        private int contribCommentHashcode(Crossing x)
        {
            // Server hierarchies only, without currency and frequency (-1 when the cube has none),
            // so totals and cells hash on the same members.
            Cube cube = getQuery().cube;
            int currency = cube.getCurrencyHierarchy()?.dimensionTypeId ?? -1, frequency = cube.getFrequencyHierarchy()?.dimensionTypeId ?? -1;
            return contribCommentMemberIDHashcode(x.getTuples(cube).Where(t => t.hierarchy.isServer() && t.hierarchy.dimensionTypeId != currency
                && t.hierarchy.dimensionTypeId != frequency).Select(t => t.member.Id).ToArray());
        }

        /// <summary>Whether a cell rolls up into a total: in each dimension of the total the total's member or one below it, below in one at least.</summary>
        private bool contributesTo(Crossing cell, Crossing total)
        {
            // A cell rolls into a total when, in each dimension of the total, its member is the
            // total's or a descendant of it, and below it in at least one. With total (All
            // regions, 2024), cell (East, 2024) counts; (East, 2023) does not.
            bool below = false;
            foreach (TupleHM t in total.getTuples(getQuery().cube))
            {
                // The cell's member of that dimension is resolved in the total's hierarchy; a
                // dimension the cell lacks makes it not contribute.
                Member m = t.hierarchy.getMember(cell.getMemberId(t.hierarchy.dimensionTypeId));
                if (m == null || m.Id != t.member.Id && !t.hierarchy.isDescendant(m, t.member))
                    return false;
                below |= m.Id != t.member.Id;
            }
            return below;
        }

        /// <summary>Files the threads on the cells below a total under the total's hash; true when there are any.</summary>
        private bool fileContributingComments(Crossing total, CommentThread[] threads)
        {
            // Ids of threads whose cells roll into the total; the map is written only when some
            // exist.
            List<int> ids = threads.Where(t => t.crossing != null && contributesTo(t.crossing, total)).Select(t => t.comment.commentID).ToList();
            if (ids.Count > 0)
                contribCommentAncestorMemids_CommentIDLDict[contribCommentHashcode(total)] = ids;
            return ids.Count > 0;
        }

        /// <summary>Drops a deleted thread from the totals it rolled up into; gives the crossing of a total it leaves without any.</summary>
        public Crossing contributingCommentRemove(CommentThread thread)
        {
            // Visits the lattice row by row; when several totals are emptied, the last one is
            // returned.
            commentsDirty = true;
            Crossing emptied = null;
            foreach (Crossing x in crossingLattice)
            {
                List<int> ids;
                // Null cells use hash 0.
                int hash = x == null ? 0 : contribCommentHashcode(x);
                if (contribCommentAncestorMemids_CommentIDLDict.TryGetValue(hash, out ids) && ids.Remove(thread.comment.commentID) && ids.Count == 0)
                {
                    contribCommentAncestorMemids_CommentIDLDict.Remove(hash);
                    emptied = x;
                }
            }
            return emptied;
        }

        /// <summary>The crossing of the cell a comment is on.</summary>
        public Crossing getActualCrossingFromMemidsForContributingCommentID(int commentID)
        {
            // Looks the comment up through the table's comment manager; null when it is not found.
            CommentThread[] threads = cellCommentManager.getCellComments(new[] { commentID }, false, true);
            return threads.Length == 0 ? null : threads[0].crossing;
        }

        /// <summary>Whether this table shows the cell of a crossing (another table's).</summary>
        public bool commentCrossingExists(Table table, Crossing crossing)
        {
            // True when any of this table's cells match the crossing.
            return getQueryCoordinates(crossing, (TupleHM[])null, false).Length > 0;
        }

        /// <summary>Files a thread added in another table under the totals of this table its cell rolls up into; gives the last of them.</summary>
        public bool contributingCommentVerifyandAdd(Table other, CommentThread thread, out Crossing crossing)
        {
            // Files the thread under every total of this table its cell rolls into, without
            // duplicates; crossing is the last such total, null when none.
            crossing = null;
            foreach (Crossing x in crossingLattice)
            {
                if (x == null || thread.crossing == null || !contributesTo(thread.crossing, x))
                    continue;
                List<int> ids;
                int hash = contribCommentHashcode(x);
                if (!contribCommentAncestorMemids_CommentIDLDict.TryGetValue(hash, out ids))
                    contribCommentAncestorMemids_CommentIDLDict[hash] = ids = new List<int>();
                if (!ids.Contains(thread.comment.commentID))
                    ids.Add(thread.comment.commentID);
                crossing = x;
            }
            return crossing != null;
        }

        /// <summary>Reads the comments of the table's crossings from the book.</summary>
        public bool refreshComments(bool getReplies, out CommentThread[] threads)
        {
            // Reads from the comment manager when there is one, keeping the threads equal to a
            // lattice cell; otherwise asks the book cell by cell. Always returns true.
            List<CommentThread> list = new List<CommentThread>();
            Query q = getQuery();
            if (book != null && q != null && q.cube != null && crossingLattice != null)
            {
                // The threads on the server for the model and form set, those at the table's cells.
                CommentThread[] onServer = cellCommentManager == null ? null : cellCommentManager.getCommentThreads();
                foreach (Crossing x in crossingLattice)
                {
                    // A matching server thread is given the lattice's crossing object, so later
                    // code compares it with this table's cells directly.
                    List<CommentThread> l = x == null ? null : onServer == null ? book.getCommentFromCrossing(q.cube.Id, x)
                        : onServer.Where(t => t.crossing != null && x.equals(t.crossing, q)).Select(t => { t.crossing = x; return t; }).ToList();
                    if (l != null)
                        list.AddRange(l);
                }
            }
            threads = list.ToArray();
            commentsDirty = false;
            return true;
        }

        public void deleteCommentThreads() { commentsDirty = true; }

        public void commentThreadUpdated(CommentThread thread) { commentsDirty = true; }

        // =====================================================================================
        // supplemental tables
        // =====================================================================================

        public List<SupplementalTable> getAttachedSupplementalTables()
        {
            // A copy, so callers cannot change the attached list.
            return new List<SupplementalTable>(_attachedSupplementalTables);
        }

        public void addAttachedSupplementalTable(SupplementalTable st)
        {
            // A table is attached once; the names array is rebuilt each time.
            if (st != null && !_attachedSupplementalTables.Contains(st))
                _attachedSupplementalTables.Add(st);
            attachedSupplementalTableNames = _attachedSupplementalTables.Select(t => t.name).ToArray();
        }

        public void removeAttachedSupplementalTable(SupplementalTable st)
        {
            // The names array is rebuilt even when the table was not attached.
            _attachedSupplementalTables.Remove(st);
            attachedSupplementalTableNames = _attachedSupplementalTables.Select(t => t.name).ToArray();
        }

        // =====================================================================================
        // write-back consumer
        // =====================================================================================

        public WriteBackProviderWriteConsumerInterface getWriteBackProviderWriteConsumerInterface() { return book; }

        public WriteBackContext getWriteBackContext()
        {
            // Null without a book.
            return book == null ? null : book.getWriteBackContext();
        }

        /// <summary>Checks a write to one of the table's cells and says where the record goes.</summary>
        public WriteBackReturn getWriteBackConsumerInformation(CrossingWriteBack cwb, WriteBackResponseHandler wbrh, out WriteBackConsumerInformation wbci)
        {
            // Checks in order: table writeable, the crossing and its write crossing, protection
            // and writability of the typed-in cell, the number; the first failure is returned.
            wbci = null;
            if (!isWriteable(false))
                return WriteBackReturn.FailureNotUpdateable;
            WriteBackReturn rc = cwb.dataVerifyAndGatherWriteCrossing();
            if (rc != WriteBackReturn.Success)
                return rc;
            QueryWriteBack qwb = cwb as QueryWriteBack;
            // Only a write from one of this table's cells (a QueryWriteBack with a valid
            // coordinate) is checked against the attribute map.
            if (qwb != null && qwb.dccoord != null && qwb.dccoord.isValid())
            {
                DataChunk dc = getDataChunk();
                if (dc != null && dc.attributeMap.isProtected(qwb.dccoord))
                    return WriteBackReturn.FailureDataProtection;
                // a reallocation (sameValueOk) writes back roll-ups, which processReallocationVcoords checked
                if (dc == null || !dc.attributeMap.isWritable(qwb.dccoord) && !cwb.sameValueOk)
                    return WriteBackReturn.FailureNotUpdateable;
            }
            rc = cwb.verifyAndUpdateNumber();
            if (rc != WriteBackReturn.Success)
                return rc;
            // The keyed-in value is scaled for storage: with scale 1000, a typed 2.5 becomes 2500.
            // The old value is passed on as given.
            WriteBackConsumerInformationODCSFact info = new WriteBackConsumerInformationODCSFact(cwb.keyedInCrossing, cwb.writeCrossing,
                cwb.cubeCode, name, cwb.parentCellImpacted(), nonTimeRollUpWritable, cwb.dependsOnSuppWriteback,
                (double)cwb.oldValue, getValueForWriteback(cwb.writeTuples, (double)cwb.keyedInValue));
            // Records go through the book's provider of that name.
            info.wbpi = book.getWriteBackProvider(Book.ODCSProviderName);
            wbci = info;
            return WriteBackReturn.Success;
        }

        /// <summary>
        /// Multiplies by scale, 0 counting as 1; the tuples are not read.
        /// </summary>
        public double getValueForWriteback(TupleHM[] tuples, double value)
        {
            return value * (scale == 0 ? 1 : scale);
        }

        public void completeWriteBackRecords(WriteBackResponseHandler wbrh, List<WriteBackData> records)
        {
            // Each record is stamped with the table's name, and the write-back version of its cube
            // moves on when the book tracks versions.
            foreach (WriteBackData wbd in records)
            {
                wbd.tableId = name;
                if (book != null && book.writebackVersionsByCubeId != null)
                {
                    Cube c = book.getCube(wbd.cubeCode);
                    if (c != null)
                        book.writebackVersionsByCubeId.newVersion(c.Id);
                }
            }
        }

        public void notifyConsumerOfWriteBackDataRecord(WriteBackData wbd)
        {
            // Every cell showing the record's keyed-in crossing is marked committed and given the
            // record's keyed-in value.
            QueryCoordinate[] qcs = getQueryCoordinates(wbd.keyedInCrossing, (TupleHM[])null, false);
            DataChunk dc = getDataChunk();
            foreach (QueryCoordinate qc in qcs)
            {
                if (dc != null)
                    dc.attributeMap.setBit(qc.row, qc.column, DataChunkAttributeMap.COMMITTED);
                if (qc.row < _values.GetLength(0) && qc.column < _values.GetLength(1))
                    _values[qc.row, qc.column] = wbd.keyedInValue;
            }
        }

        /// <summary>A value typed into a data cell: written back through the book in one transaction.</summary>
        public override void change(ViewCoordinate vcoord, object newValue, WriteBackResponseHandler wbrh)
        {
            // Only data cells of a table in a book are written.
            if (book == null || !isDataCell(vcoord))
                return;
            // A formula typed into a data cell is kept as a calculated value of the cell's crossing: registered
            // first, the controller finds its cell and reads the formula back (CalculatedValueInterface.getFormula).
            if (_cvi != null && findCalculatedValue(vcoord) == null)
            {
                bool cancelled;
                updateCalculatedValue(vcoord, "=", out cancelled);
                CalculatedValue cv = findCalculatedValue(vcoord);
                string f = cv == null ? null : _cvi.getFormula(cv);
                if (f != null && f.StartsWith("="))
                    cv.formula = f;
                else
                    removeCalculatedValue(cv);
            }
            // a formula whose value is not a number has nothing to write back
            if (!(newValue is double) && findCalculatedValue(vcoord) != null)
                return;
            Query q = getQuery();
            DataChunkCoordinate dcc = vcoord.toDataChunkCoordinate(getDataChunk());
            // The written crossing holds the cell's row and column members and its slicers.
            Crossing x = new Crossing(getQueriedCrossing(vcoord, false), q);
            // Begin and end bracket the one write, so the book handles it as one transaction.
            book.beginTransaction(this, this);
            book.write(this, wbrh, new QueryWriteBack(book, wbrh, this, dcc, q.cubeCode, x, newValue));
            book.endTransaction(this, wbrh);
        }

        /// <summary>
        /// A double-click on a member header (a cell whose member the client state lets hide) expands the member, or
        /// collapses it when it is expanded.
        /// </summary>
        public override Verb getDefaultVerb(StateProvider sp)
        {
            // No default verb unless the client state enables Hide.
            if (sp.itemReturnState(ClientStateItem.Hide) != State.ENABLED)
                return null;
            // Each double-click checks again: a shown child means collapse, none means expand.
            return new Verb("Expand", (row, column, userInfo) => navigate(row, column, isExpanded(new ViewCoordinate(row, column)) ? "collapse" : "expand"), "Expand", 0, true);
        }

        public override void viewOnDelete()
        {
            // Attached supplemental tables are marked to re-query, as they depend on this table.
            base.viewOnDelete();
            foreach (SupplementalTable st in _attachedSupplementalTables.ToArray())
                st.viewNeedsRefresh(true, false, false, false);
        }

        /// <summary>A snapshot of the query's version; create: a new snapshot, not yet current when the query changed since.</summary>
        public Version<TableQueryVersion> getQueryVersion(bool create)
        {
            // With create false the snapshot is marked current; with true it is a new snapshot
            // that stops being current at the next query change.
            return new Version<TableQueryVersion>(queryVersion, !create);
        }

        public void debugMemorySize(object level)
        {
            Global.DebugMessage("Table " + name + ": " + _rowTuples.Length + " x " + _colTuples.Length + " cells", Global.DebugMessageLevel.DEBUG_LEVEL);
        }

        /// <summary>Automatic allocation weights: the numbers of the dimensions on which allocation is weighted.</summary>
        public bool getAutomatedAllocationWeights(int[] dimTypeIds, out int weightCubeId, out int[] weightDimTypeIds)
        {
            // Outputs start as -1 and empty, and stay so on false: allocation off, no book, or an
            // unknown weights cube.
            weightCubeId = -1;
            weightDimTypeIds = new int[0];
            if (!automaticAllocationEnabled() || book == null)
                return false;
            Cube c = book.getCube(automaticAllocation.cubeCode);
            if (c == null)
                return false;
            weightCubeId = c.Id;
            // Weights run over the given dimensions that are not on rows or columns.
            weightDimTypeIds = getDimensionsOffTheTable(dimTypeIds);
            return true;
        }

        /// <summary>
        /// True only under the Negative setting; the Positive setting does not count as a flip.
        /// </summary>
        public bool flipCredits { get { return displayCredits == Constants.Table_creditsDebitsDisplay_Negative; } }
        public bool flipDebits { get { return displayDebits == Constants.Table_creditsDebitsDisplay_Negative; } }

        /// <summary>How dimension names are shown (dimDisplayMode as the hierarchy display mode).</summary>
        [XmlIgnore]
        public Hierarchy.DimensionDisplayMode dimDisplayModeEnum
        {
            get
            {
                Hierarchy.DimensionDisplayMode m;
                // Case-insensitive; an unknown or empty value gives Name.
                return Enum.TryParse(dimDisplayMode, true, out m) ? m : Hierarchy.DimensionDisplayMode.Name;
            }
        }

        public Table deepCopyViaXML()
        {
            // The copy is made through XML, so XmlIgnore fields start fresh; the copy is given the
            // same book.
            Table t = Extensions.deepCopyViaXML(this);
            t.book = book;
            return t;
        }
    }

    /// <summary>
    /// The protection of a table's cells as the server gave it with the last result: the rule bits (hold, protect,
    /// visibility) and the writability of each query cell.
    /// </summary>
    public class ProtectionMap
    {
        /// <summary>Why a cell is protected (the name is the suffix of its description resource).</summary>
        public enum ProtectedSource { DIM_MEM, FORM_RULE, HELD }

        /// <summary>Why a cell is hidden (NULL: it is not).</summary>
        public enum VisibilitySource { NULL, VISIBILITY_RULE }

        /// <summary>
        /// Rule bits per query cell, the same shape as _writable, taken from the result when the
        /// map was built.
        /// </summary>
        private readonly int[,] _levels;
        private readonly bool[,] _writable;

        /// <summary>
        /// An empty map: every lookup gives level 0.
        /// </summary>
        public ProtectionMap() : this(new int[0, 0], new bool[0, 0]) { }

        public ProtectionMap(int[,] levels, bool[,] writable)
        {
            _levels = levels;
            _writable = writable;
        }

        private int levelAt(QueryCoordinate qc)
        {
            // Null or out-of-range coordinates give 0, so they read as unprotected and visible.
            return qc == null || qc.row < 0 || qc.column < 0 || qc.row >= _levels.GetLength(0) || qc.column >= _levels.GetLength(1) ? 0 : _levels[qc.row, qc.column];
        }

        /// <summary>
        /// Hidden only under the non-table visibility rule bit.
        /// </summary>
        public VisibilitySource getVisibilitySource(QueryCoordinate qc)
        {
            return (levelAt(qc) & CellRuleBits.VISIBILITY_NON_TABLE) != 0 ? VisibilitySource.VISIBILITY_RULE : VisibilitySource.NULL;
        }

        /// <summary>
        /// Form protection is listed before holds; a cell with neither gives an empty list.
        /// </summary>
        public List<ProtectedSource> getProtectedSources(QueryCoordinate qc)
        {
            List<ProtectedSource> ret = new List<ProtectedSource>();
            int l = levelAt(qc);
            if ((l & CellRuleBits.PROTECTION_FORM) != 0)
                ret.Add(ProtectedSource.FORM_RULE);
            if ((l & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET)) != 0)
                ret.Add(ProtectedSource.HELD);
            return ret;
        }

        /// <summary>
        /// True as soon as any cell carries the visibility bit.
        /// </summary>
        public bool visibilityRuleExists()
        {
            foreach (int l in _levels)
                if ((l & CellRuleBits.VISIBILITY_NON_TABLE) != 0)
                    return true;
            return false;
        }

        public bool equals(ProtectionMap other)
        {
            // Shapes are compared on the levels only; writability is then compared cell by cell
            // with it.
            if (other == null || other._levels.GetLength(0) != _levels.GetLength(0) || other._levels.GetLength(1) != _levels.GetLength(1))
                return false;
            for (int r = 0; r < _levels.GetLength(0); r++)
                for (int c = 0; c < _levels.GetLength(1); c++)
                    if (other._levels[r, c] != _levels[r, c] || other._writable[r, c] != _writable[r, c])
                        return false;
            return true;
        }
    }

    /// <summary>Automatic allocation settings of a table: the weights cube, the editable dimensions, the members.</summary>
    public class AutomaticAllocation
    {
        /// <summary>
        /// getAutomatedAllocationWeights uses enabled and cubeCode.
        /// </summary>
        public bool enabled;
        public string cubeCode;
        public List<DimTypeCodeXml> editableDimTypeCodes = new List<DimTypeCodeXml>();
        public List<string> specifiedMembers = new List<string>();
        public int numTimePeriods = int.MaxValue;
    }

    /// <summary>Whether reconcile rules apply to a table.</summary>
    public class ReconcileRulesInfo
    {
        public bool enabled;
        public string ruleCode;
    }

    /// <summary>The crossings of a table that may not be written, as a data protection query for the server.</summary>
    public class ProtectionInformation
    {
        /// <summary>
        /// Each entry is one crossing in queriedTuples order: rows, columns, slicers.
        /// </summary>
        private readonly List<TupleHM[]> _crossings = new List<TupleHM[]>();

        public void add(TupleHM[] tuples) { _crossings.Add(tuples); }

        public Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.DataProtectionQueryDTO convertToDPQ()
        {
            Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.DataProtectionQueryDTO dpq = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.DataProtectionQueryDTO();
            if (_crossings.Count == 0)
                return dpq;
            // The dimension order is taken from the first crossing, and every crossing's member
            // ids follow its own tuple order, so all entries must share that order.
            dpq.dimensionIds = _crossings[0].Select(t => t.hierarchy.dimensionTypeId).ToArray();
            dpq.crossings = _crossings.Select(c => c.Select(t => t.member.Id).ToArray()).ToArray();
            return dpq;
        }
    }

    /// <summary>A write of a value typed into a data cell of a table.</summary>
    public class QueryWriteBack : CrossingWriteBack
    {
        public Table table;
        public DataChunkCoordinate dccoord;
        public WriteBackResponseHandler wbrh;

        /// <summary>
        /// The typed-in crossing is also the write crossing, and the old value is read from the
        /// table at the cell.
        /// </summary>
        public QueryWriteBack(Book book, WriteBackResponseHandler wbrh, Table table, DataChunkCoordinate dccoord, string cubeCode,
            Crossing crossing, object newValue)
            : base(book, cubeCode, crossing, crossing, newValue, oldValueAt(table, dccoord))
        {
            this.table = table;
            this.dccoord = dccoord;
            this.wbrh = wbrh;
        }

        private static object oldValueAt(Table table, DataChunkCoordinate dcc)
        {
            // No old value for a missing table or an invalid cell.
            if (table == null || dcc == null || !dcc.isValid())
                return null;
            // The raw stored value; NaN becomes null.
            double v = table.getQueryResultValue(table.getQueryCoordinate(dcc));
            return double.IsNaN(v) ? null : (object)v;
        }

        public override string getTableId()
        {
            // Records are matched to tables by this name.
            return table == null ? null : table.name;
        }
    }
}
