/*
 * Represents the query behind one table: the cube is persisted by code and resolved lazily through
 * a provider, along with a row chunk, a column chunk, a slicer chunk and the slice transforms
 * (data filters, rank, sort). The chunk setters attach each chunk to the query, and `invalidate`
 * re-points every chunk at it again. `execute` builds each axis's tuples and completes every
 * cell's crossing with default members. It then fetches all cell values from the server in one
 * request and applies filters, rank and sort by reordering row and column index lists before
 * storing the result. The remaining members read that state for per-cell crossings, balance types,
 * writeability rules, member-code lists, XML copies and the code grid of a CDA table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>
    /// `getLinkedQueryMember` reports OK when the linked query gave a member, NO_LINKED_QUERY when
    /// `linkedQuery` is null, and NOT_FOUND when the linked query gave null.
    /// </summary>
    public enum LinkedQueryReturnCode { OK = 0, NO_LINKED_QUERY, NOT_FOUND }

    /// <summary>
    /// The query of a table (see Query.cs): the cube (by code), the row, column and slicer chunks and the slice
    /// transforms (data filters, rank, sort). Persisted in the book's XML; its metadata and results are not.
    /// </summary>
    public class Query
    {
        /// <summary>
        /// `getCrossingBalanceType` gives Debit when the crossing has no account member or the
        /// account is a debit one, and Credit otherwise.
        /// </summary>
        public enum balanceType { Debit = 0, Credit = 1 }

        /// <summary>Told before and after every execution (the application controller).</summary>
        public static QueryEventInterface _QueryEventInterface;

        /// <summary>
        /// `execute` puts this name in its timing message.
        /// </summary>
        [XmlAttribute] public string name;
        /// <summary>
        /// The persisted key of the cube: the `cube` getter resolves it through `cubeProvider`, and
        /// the `cube` setter overwrites it with the new cube's Code.
        /// </summary>
        [XmlAttribute] public string cubeCode;
        /// <summary>
        /// These are written only through the chunk properties, so `attach` runs and each chunk
        /// knows its query.
        /// </summary>
        private QueryChunk _row, _column, _slicer;
        /// <summary>
        /// A cache that stays null until the getter resolves it or a caller sets it;
        /// `deepCopyViaXML` hands it to the copy directly.
        /// </summary>
        private Cube _cube;

        [XmlIgnore] public ServerProviderInterface serverProvider;
        [XmlIgnore] public CubeProviderInterface cubeProvider;
        /// <summary>The query a shared slicer of this one follows.</summary>
        [XmlIgnore] public Query linkedQuery;
        [XmlIgnore] public bool skipMemberWriteabilityCheckOnIsWriteable;
        /// <summary>The calculated members of the table on this query: their codes in a selection are client members.</summary>
        [XmlIgnore] public CalculatedMember[] calculatedMembers;
        /// <summary>Rollups may be written (the write spreads to the leaves).</summary>
        [XmlAttribute] public bool rollUpsAreWritable;

        /// <summary>
        /// Persisted with the query; listing filters here does not by itself filter anything,
        /// because `isFiltered` also needs a non-empty `appliedDataFilter`.
        /// </summary>
        public SliceTransforms[] dataFilters = new SliceTransforms[0];
        /// <summary>
        /// The name `activeFilter` looks for among `dataFilters`; it falls back to the first filter
        /// when no name matches.
        /// </summary>
        public string appliedDataFilter = string.Empty;
        public RankSliceTransform activeRank;
        public SortSliceTransform activeSort;

        /// <summary>
        /// Null until `execute` succeeds; `reset`, `resetQueryCache` and `clearTransforms` set it
        /// back to null, and `axisTuples` prefers its tuples over the chunks'.
        /// </summary>
        [XmlIgnore] public QueryResult result;
        /// <summary>
        /// Starts as an empty result and is replaced by the old result only when `execute` finds
        /// one to replace.
        /// </summary>
        [XmlIgnore] public QueryResult previousResult = new QueryResult();
        /// <summary>
        /// Set after each successful run to the counts, for example "rows=12 columns=4".
        /// </summary>
        [XmlIgnore] public string diagnosticsString = string.Empty;
        /// <summary>
        /// True only between the start of `execute` and its finally block.
        /// </summary>
        private bool _doingQuery;
        /// <summary>
        /// `addClientHierarchy` removes entries whose code matches exactly before adding, while
        /// `getClientHierarchy` looks codes up ignoring case.
        /// </summary>
        private readonly List<Hierarchy> _clientHierarchies = new List<Hierarchy>();

        public Query() { }

        [XmlIgnore]
        public Cube cube
        {
            // Loads only when nothing is cached, a provider exists and the code is non-empty; a
            // failure is traced as a warning and leaves `_cube` null, so the next read tries
            // again.
            get
            {
                if (_cube == null && cubeProvider != null && !string.IsNullOrEmpty(cubeCode))
                {
                    try { _cube = cubeProvider.getCube(cubeCode); } catch (Exception ex) { Global.TraceException(ex, "Query.cube", Global.DebugMessageLevel.WARNING); }
                    // The server provider falls back to the cube's own provider only when none was
                    // set.
                    if (serverProvider == null && _cube != null) serverProvider = _cube.serverProvider;
                }
                return _cube;
            }
            // Setting null clears the cache but keeps the old `cubeCode`; setting a cube updates
            // the code so the XML names the new cube.
            set
            {
                _cube = value;
                if (value != null) cubeCode = value.Code;
                if (serverProvider == null && value != null) serverProvider = value.serverProvider;
                // The chunks cache state built against the previous cube, so they are invalidated.
                invalidate();
            }
        }

        /// <summary>
        /// All three setters pass through `attach`; only the slicer setter turns the chunk's slicer
        /// flag on, and none turns it off.
        /// </summary>
        public QueryChunk rowQueryChunk { get { return _row; } set { _row = attach(value, false); } }
        public QueryChunk columnQueryChunk { get { return _column; } set { _column = attach(value, false); } }
        public QueryChunk slicerQueryChunk { get { return _slicer; } set { _slicer = attach(value, true); } }

        /// <summary>
        /// A null chunk passes through unchanged; otherwise the chunk gets its back-reference to
        /// this query and drops its cached state.
        /// </summary>
        private QueryChunk attach(QueryChunk qc, bool slicer)
        {
            if (qc != null)
            {
                qc.query = this;
                if (slicer) qc.slicer = true;
                qc.hierarchies = qc.hierarchies;
                qc.invalidate();
            }
            return qc;
        }

        /// <summary>
        /// The order is slicer, then rows, then columns; every lookup built on this enumeration
        /// finds a slicer hierarchy before a row or column one.
        /// </summary>
        private IEnumerable<QueryChunk> chunks()
        {
            if (_slicer != null) yield return _slicer;
            if (_row != null) yield return _row;
            if (_column != null) yield return _column;
        }

        /// <summary>
        /// Re-points each chunk at this query before invalidating it, so a copy made by
        /// `deepCopyViaXML` ends up with chunks that refer to the copy.
        /// </summary>
        private void invalidate() { foreach (QueryChunk qc in chunks()) { qc.query = this; qc.invalidate(); } }

        /// <summary>
        /// A slicer chunk with no hierarchies counts as no slicers.
        /// </summary>
        [XmlIgnore] public bool hasSlicers { get { return _slicer != null && _slicer.numHierarchies > 0; } }

        /// <summary>Client hierarchies (supplemental detail lines and measures) the query uses besides the cube's.</summary>
        public void addClientHierarchy(Hierarchy h) { if (h != null) { _clientHierarchies.RemoveAll(x => x.dimensionTypeCode == h.dimensionTypeCode); _clientHierarchies.Add(h); h.cube = h.cube ?? _cube; invalidate(); } }

        /// <summary>
        /// Returns the first hierarchy whose code matches ignoring case, or null.
        /// </summary>
        internal Hierarchy getClientHierarchy(string dimensionTypeCode)
        {
            return _clientHierarchies.FirstOrDefault(h => string.Equals(h.dimensionTypeCode, dimensionTypeCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Flattens the chunks' hierarchies in slicer, row, column order.
        /// </summary>
        public QueryHierarchy[] getQueryHierarchies() { return chunks().SelectMany(c => c.hierarchies).ToArray(); }

        /// <summary>
        /// Returns the first hierarchy in slicer, row, column order that resolves to the dimension
        /// type, or null.
        /// </summary>
        public QueryHierarchy getQueryHierarchy(int dimensionTypeId)
        {
            return getQueryHierarchies().FirstOrDefault(qh => qh.getDimTypeId(this) == dimensionTypeId);
        }

        /// <summary>
        /// The position within the chunk is discarded.
        /// </summary>
        public QueryChunk getQueryChunkContainingHierarchy(int dimensionTypeId)
        {
            return getQueryChunkContainingHierarchy(dimensionTypeId, out int i);
        }

        /// <summary>
        /// The loop variable doubles as the out value, so on a match `index` is the hierarchy's
        /// position in that chunk's array.
        /// </summary>
        public QueryChunk getQueryChunkContainingHierarchy(int dimensionTypeId, out int index)
        {
            foreach (QueryChunk qc in chunks())
                for (index = 0; index < qc.hierarchies.Length; index++)
                    if (qc.hierarchies[index].getDimTypeId(this) == dimensionTypeId) return qc;
            // With no match, -1 and null are returned together.
            index = -1;
            return null;
        }

        /// <summary>The chunk of a hierarchy (QueryHierarchy), a chunk index (0 rows, 1 columns, 2 slicers) or an axis.</summary>
        public QueryChunk getQueryChunk(object which)
        {
            // A hierarchy's own chunk link is used first; the containment search covers
            // hierarchies without that link.
            if (which is QueryHierarchy qh) return qh.queryChunk ?? chunks().FirstOrDefault(c => c.hierarchies.Contains(qh));
            // Any axis other than rows, columns or slicers/walls falls back to the row chunk.
            if (which is Constants.Axis ax) return ax == Constants.Axis.Rows ? _row : ax == Constants.Axis.Columns ? _column : ax == Constants.Axis.SlicersWalls ? _slicer : _row;
            // Only 0 and 1 pick rows and columns; any other integer, such as 2, 5 or -1, gives the
            // slicer chunk.
            if (which is int i) return i == 0 ? _row : i == 1 ? _column : _slicer;
            // Any other kind of argument gives null.
            return null;
        }

        /// <summary>Hierarchies of the cube that are on no axis of the query (filter hierarchies only when asked).</summary>
        public Hierarchy[] getAvailableHierarchies(bool includeFilters)
        {
            // Without a cube, which may be resolved lazily here, there is nothing to offer.
            if (cube == null) return new Hierarchy[0];
            // Hierarchies are compared by dimension type id, so a hierarchy counts as used when
            // any axis holds a hierarchy of the same dimension type.
            HashSet<int> used = new HashSet<int>(getQueryHierarchies().Select(qh => qh.getDimTypeId(this)));
            return cube.hierarchies.Where(h => !used.Contains(h.dimensionTypeId) && (includeFilters || !h.isFilter())).ToArray();
        }

        /// <summary>The member the query reads a dimension at when it is on no axis: the slicer's member, else the hierarchy's read default.</summary>
        public Member getReadDefaultMember(int dimensionTypeId)
        {
            // For a slicer dimension, the first displayed member at its position wins; a dimension
            // on rows or columns still gets the hierarchy's read default, not an axis member.
            QueryChunk qc = getQueryChunkContainingHierarchy(dimensionTypeId, out int idx);
            if (qc != null && qc.slicer)
            {
                Member[][] d = qc.getDisplayedHierarchyMembers(idx, 0, true);
                if (d.Length > 0 && d[0].Length > 0) return d[0][0];
            }
            // Null when there is no cube or the cube has no hierarchy of that dimension type.
            return cube?.getHierarchyByDimensionType(dimensionTypeId)?.getReadDefault();
        }

        public Member getLinkedQueryMember(int dimensionTypeId, out LinkedQueryReturnCode code)
        {
            // A missing link is reported through the code, not an exception.
            if (linkedQuery == null) { code = LinkedQueryReturnCode.NO_LINKED_QUERY; return null; }
            Member m = linkedQuery.getReadDefaultMember(dimensionTypeId);
            code = m == null ? LinkedQueryReturnCode.NOT_FOUND : LinkedQueryReturnCode.OK;
            return m;
        }

        /// <summary>
        /// A null chunk is ignored; otherwise the chunk's tree and map are built against the cube,
        /// which is resolved lazily if needed.
        /// </summary>
        public void updateQueryChunk(QueryChunk qc, bool refetch)
        {
            if (qc == null) return;
            qc.ensureTreeAndMap(cube, this, null);
        }

        /// <summary>Makes the chunks' member trees again (the given chunks, or all).</summary>
        public void updateQueryChunks(QueryChunk[] which, bool refetch)
        {
            // A null argument means every chunk, taken in slicer, row, column order.
            foreach (QueryChunk qc in which ?? chunks().ToArray()) updateQueryChunk(qc, refetch);
        }

        /// <summary>Forgets what was queried; with resetMembers the users' member choices too.</summary>
        public void reset(bool resetMembers)
        {
            // Dropping the result makes `isDoingQuery` false again, unless a run is in progress.
            result = null;
            // Only with `resetMembers` are the displayed member choices emptied.
            if (resetMembers) foreach (QueryChunk qc in chunks()) qc.displayed = new QueryChunk.DisplayedMembers[0];
            invalidate();
        }

        /// <summary>
        /// Does the same as `reset(false)`.
        /// </summary>
        public void resetQueryCache() { result = null; invalidate(); }

        /// <summary>True while the query runs and once it has a result (its cells show query data).</summary>
        public bool isDoingQuery() { return _doingQuery || result != null; }

        /// <summary>
        /// Ranking is on exactly when an active rank is set.
        /// </summary>
        public bool isRanked() { return activeRank != null; }
        /// <summary>
        /// Both are needed: filters defined but `appliedDataFilter` empty gives false.
        /// </summary>
        public bool isFiltered() { return dataFilters != null && dataFilters.Length > 0 && !string.IsNullOrEmpty(appliedDataFilter); }

        /// <summary>
        /// True when any one of rank, filtering or sort is in effect.
        /// </summary>
        [XmlIgnore] public bool hasTransform { get { return isRanked() || isFiltered() || activeSort != null; } }

        /// <summary>Whether transforms change the rows (any chunk: checkRows) or the given chunk's slices.</summary>
        public bool isTransformed(bool checkRows) { return hasTransform; }

        /// <summary>
        /// Any chunk other than the column chunk, the slicer chunk included, is judged as rows.
        /// </summary>
        public bool isTransformed(QueryChunk qc)
        {
            if (qc == null || !hasTransform) return false;
            Constants.Axis axis = qc == _column ? Constants.Axis.Columns : Constants.Axis.Rows;
            // Sort counts only for rows and rank only for its own axis; for filters, any defined
            // filter on the axis counts, not only the applied one.
            return (activeSort != null && axis == Constants.Axis.Rows) || (activeRank != null && activeRank.axis == axis)
                || (isFiltered() && dataFilters.Any(f => f != null && f.axis == axis));
        }

        /// <summary>The data filter that is applied (null when none).</summary>
        [XmlIgnore] public SliceTransforms activeFilter { get { return isFiltered() ? dataFilters.FirstOrDefault(f => f != null && f.name == appliedDataFilter) ?? dataFilters[0] : null; } }

        /// <summary>
        /// Also drops the result, so `getCDATable` runs the query again on its next call.
        /// </summary>
        public void clearTransforms()
        {
            dataFilters = new SliceTransforms[0];
            appliedDataFilter = string.Empty;
            activeRank = null;
            activeSort = null;
            result = null;
        }

        /// <summary>
        /// Without a hierarchy, only the flag decides.
        /// </summary>
        public bool parentsAreWritable() { return rollUpsAreWritable; }

        /// <summary>Rollups of the hierarchy may be written (time rollups always spread to their periods).</summary>
        public bool parentsAreWritable(Hierarchy h)
        {
            // Rollups of a time-role hierarchy count as writable even when the flag is off.
            return rollUpsAreWritable || (h != null && h.dimensionTypeRole == DimensionTypeRoles.TimeRoleId);
        }

        // ---------------------------------------------------------------------------------------- crossings

        private TupleHM[] axisTuples(QueryChunk qc, int index)
        {
            // A missing chunk contributes no tuples.
            if (qc == null) return new TupleHM[0];
            // After a run, rows and columns come from the result, so coordinates follow the
            // filtered, ranked and sorted order; the slicer chunk and unexecuted queries use the
            // chunk's own tuples.
            TupleHM[][] t = (result != null && qc == _row) ? result.rowTuples : (result != null && qc == _column) ? result.columnTuples : qc.getTuples();
            // An index outside the axis, such as -1, gives an empty tuple array instead of
            // throwing.
            return index >= 0 && index < t.Length ? t[index] : new TupleHM[0];
        }

        /// <summary>
        /// Only the first tuple of the slicer chunk is used.
        /// </summary>
        private TupleHM[] slicerTuples()
        {
            return _slicer == null ? new TupleHM[0] : (_slicer.getTuples().FirstOrDefault() ?? new TupleHM[0]);
        }

        /// <summary>The crossing of a cell: slicers, the row tuple and the column tuple, completed per mode.</summary>
        public TupleHM[] getCrossing(QueryCoordinate qc, Constants.CrossingQueryMode mode, bool complete = false)
        {
            // A null coordinate gives an empty crossing.
            if (qc == null) return new TupleHM[0];
            List<TupleHM> list = new List<TupleHM>();
            // Slicers come first: when completing a crossing the first tuple per dimension wins,
            // so a slicer member beats a row or column member of the same dimension.
            list.AddRange(slicerTuples());
            TupleHM[] row = axisTuples(_row, qc.row), col = axisTuples(_column, qc.column);
            // These modes replace each row (or column) member with the first member of its
            // hierarchy.
            if (mode == Constants.CrossingQueryMode.TOP_MEMBERS_FOR_ROW_HIERARCHIES) row = topMembers(row);
            if (mode == Constants.CrossingQueryMode.TOP_MEMBERS_FOR_COL_HIERARCHIES) col = topMembers(col);
            list.AddRange(row);
            list.AddRange(col);
            // These modes return the raw concatenation, with no de-duplication and no default
            // members added.
            if (mode == Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS || mode == Constants.CrossingQueryMode.IGNORE_CROSSINGS_WITH_ZERO_COORDINATES
                || mode == Constants.CrossingQueryMode.CHUNK_TYPE_DATA_OR_SLICE)
                return list.ToArray();
            return getCrossing(cube, list.ToArray(), mode, complete);
        }

        private static TupleHM[] topMembers(TupleHM[] tuples)
        {
            // A tuple keeps its member when its hierarchy is null or has no members; the label is
            // carried over.
            return tuples.Select(t => { Member top = t.hierarchy?.getMembers(false, false).FirstOrDefault(); return top == null ? t : new TupleHM(top, t.hierarchy, t.label); }).ToArray();
        }

        /// <summary>Completes a crossing with the default member of each cube dimension it lacks (write defaults for writes).</summary>
        public static TupleHM[] getCrossing(Cube cube, TupleHM[] partial, Constants.CrossingQueryMode mode, bool unused)
        {
            // Tuples that are null or lack a hierarchy or member are skipped; for each dimension
            // type the first tuple wins. For example, [Year=2, Year=5, Account=A] keeps Year=2 and
            // Account=A.
            List<TupleHM> list = new List<TupleHM>();
            HashSet<int> seen = new HashSet<int>();
            foreach (TupleHM t in partial ?? new TupleHM[0])
            {
                if (t?.hierarchy == null || t.member == null || !seen.Add(t.hierarchy.dimensionTypeId)) continue;
                list.Add(t);
            }
            // Without a cube, only the de-duplicated input comes back.
            if (cube == null) return list.ToArray();
            // These four modes complete the crossing with write defaults; every other mode uses
            // read defaults.
            bool write = mode == Constants.CrossingQueryMode.Write || mode == Constants.CrossingQueryMode.CONTEXT_WRITE
                || mode == Constants.CrossingQueryMode.WritableCheck || mode == Constants.CrossingQueryMode.FlagWriteable;
            foreach (Hierarchy h in cube.hierarchies)
            {
                if (seen.Contains(h.dimensionTypeId)) continue;
                Member m = write ? h.getWriteDefault() : h.getReadDefault();
                // A hierarchy with no default member is left out, so a completed crossing can
                // still miss dimensions.
                if (m != null) list.Add(new TupleHM(m, h, string.Empty));
            }
            return list.ToArray();
        }

        private AccountMember accountAt(QueryCoordinate qc)
        {
            // The first account member of the fully completed read crossing of the cell.
            return getCrossing(qc, Constants.CrossingQueryMode.GENERIC, false).Select(t => t.member).OfType<AccountMember>().FirstOrDefault();
        }

        public balanceType getCrossingBalanceType(QueryCoordinate qc)
        {
            AccountMember a = accountAt(qc);
            // A cell with no account member is treated as Debit.
            return a == null || a.isDebit() ? balanceType.Debit : balanceType.Credit;
        }

        public bool isStatisticalBalance(QueryCoordinate qc)
        {
            AccountMember a = accountAt(qc);
            // All three must hold: an account member exists, it is statistical, and its
            // statistical balance flag is set.
            return a != null && a.isStatistical() && a.statisticalBalance;
        }

        // ---------------------------------------------------------------------------------------- writeability

        public Constants.MemberWriteability getMemberWriteability(Hierarchy h, Member m) { return getMemberWriteability(h, m, true); }

        public Constants.MemberWriteability getMemberWriteability(Hierarchy h, Member m, bool checkParents)
        {
            // A missing hierarchy or member gives Default.
            if (h == null || m == null) return Constants.MemberWriteability.Default;
            // With `checkParents`, a member that has children is refused unless rollups are
            // writable or the hierarchy has the time role.
            if (checkParents && h.hasChildren(m) && !parentsAreWritable(h)) return Constants.MemberWriteability.NON_WRITEABLE;
            // The target rules come from the server provider's target interface, which is null
            // without a provider.
            return getMemberWriteability(cube, h, m, serverProvider?.getTPI());
        }

        /// <summary>A member is writable unless it is a client-calculated member, a member property value, or a member of
        /// the target dimension outside the user's target member.</summary>
        public static Constants.MemberWriteability getMemberWriteability(Cube cube, Hierarchy h, Member m, TargetProviderInterface tpi)
        {
            // The checks run in order: client-calculated member, then member property value, then
            // the target dimension.
            if (h == null || m == null) return Constants.MemberWriteability.Default;
            if (m.isClientCalculatedMember()) return Constants.MemberWriteability.REPLACED_BY_CLIENT_CALC_MBR;
            if (m.isMemberPropertyValue()) return Constants.MemberWriteability.NON_WRITEABLE;
            // Target rules apply only to the hierarchy of the target dimension.
            if (tpi != null && h.dimensionTypeId == tpi.getTargetDimension())
            {
                // A target of 0 means there is no target member, so the ancestry test is skipped.
                int target = tpi.getTargetMember(h.dimensionTypeId, h.Id);
                Member tm = target == 0 ? null : h.getMember(target);
                // Ids are compared by magnitude, so an id of -40 matches target 40; the target
                // itself and its descendants stay writable.
                if (tm != null && tm.Id != Math.Abs(m.Id) && !h.isDescendant(m, tm)) return Constants.MemberWriteability.NON_WRITEABLE;
                int[] excluded = tpi.getExcludedMembers(h.dimensionTypeId, h.Id);
                // Excluded ids are also matched by magnitude, so -40 is excluded when 40 is
                // listed.
                if (excluded != null && excluded.Contains(Math.Abs(m.Id))) return Constants.MemberWriteability.NON_WRITEABLE;
            }
            // Default is the writable outcome here.
            return Constants.MemberWriteability.Default;
        }

        // ---------------------------------------------------------------------------------------- execution

        /// <summary>Runs the query on the server: tuples of the axes, then the values of every cell; then the
        /// data filters, the rank and the sort.</summary>
        public QueryResult execute()
        {
            object state = null;
            // A failing pre-hook is traced, not thrown, and the state it returned (null on
            // failure) is passed to the post-hook.
            try { state = _QueryEventInterface?.preQueryExecute(); } catch (Exception ex) { Global.TraceException(ex, "preQueryExecute", Global.DebugMessageLevel.WARNING); }
            // Set before the work starts so `isDoingQuery` is true during the run.
            _doingQuery = true;
            PerfTimer pt = new PerfTimer("Query " + name + " took {0} seconds.");
            pt.start();
            try
            {
                // Chunks are invalidated so the tuples below reflect their current members.
                invalidate();
                // An axis with no hierarchies gets a single empty tuple rather than none, so its
                // cells still cross the other axis and the slicers.
                QueryResult r = new QueryResult
                {
                    slicerTuples = slicerTuples(),
                    rowTuples = _row == null || _row.numHierarchies == 0 ? new[] { new TupleHM[0] } : _row.getTuples(),
                    columnTuples = _column == null || _column.numHierarchies == 0 ? new[] { new TupleHM[0] } : _column.getTuples(),
                };
                // Values are fetched in the untransformed order; transforms then reorder the whole
                // result.
                fetchValues(r);
                r = applyTransforms(r);
                // If anything above throws, `result` and `previousResult` keep their old values.
                if (result != null) previousResult = result;
                result = r;
                diagnosticsString = "rows=" + r.rowCount + " columns=" + r.columnCount;
                return r;
            }
            finally
            {
                // Timing, the flag and the post-hook run even when the query fails.
                pt.end();
                pt.display(Global.DebugMessageLevel.DEBUG);
                _doingQuery = false;
                try { _QueryEventInterface?.postQueryExecute(state); } catch (Exception ex) { Global.TraceException(ex, "postQueryExecute", Global.DebugMessageLevel.WARNING); }
            }
        }

        /// <summary>Reads the values of the last result's cells again through the given service (a book going offline keeps them).</summary>
        public void fetchValues(ODCSWebServiceInterface service)
        {
            if (result != null)
                fetchValues(new QueryResult { slicerTuples = result.slicerTuples, rowTuples = result.rowTuples, columnTuples = result.columnTuples }, service);
        }

        /// <summary>
        /// The arrays are sized before any early return, so callers always find grids, holding
        /// null, false and 0, even without a cube or a service.
        /// </summary>
        private void fetchValues(QueryResult r, ODCSWebServiceInterface service = null)
        {
            int nr = r.rowCount, nc = r.columnCount;
            r.values = new object[nr, nc];
            r.writable = new bool[nr, nc];
            r.writeCodes = new int[nr, nc];
            r.ruleLevels = new int[nr, nc];
            Cube c = cube;
            if (c == null || nr == 0 || nc == 0) return;
            // An explicit service takes precedence over the provider's.
            ODCSWebServiceInterface odcs = service ?? serverProvider?.getODCS();
            if (odcs == null) return;
            // Client hierarchies (supplemental detail lines, measures) are not the server's: they are left out.
            int[] dims = c.hierarchies.Select(h => h.dimensionTypeId).ToArray();
            // Parallel to `dims`: position d of every crossing refers to hierarchy `hiers[d]`.
            int[] hiers = c.hierarchies.Select(h => h.Id).ToArray();
            // Cells are flattened row by row: with nc = 3, cell (1,2) has index 1*3+2 = 5.
            int[][] crossings = new int[nr * nc][];
            TupleHM[][] tuples = new TupleHM[nr * nc][];
            bool[] serverCell = new bool[nr * nc];
            for (int i = 0; i < nr; i++)
            {
                for (int j = 0; j < nc; j++)
                {
                    // Slicers, then row, then column tuples, completed with read defaults; the
                    // first tuple per dimension wins.
                    TupleHM[] x = getCrossing(c, r.slicerTuples.Concat(r.rowTuples[i]).Concat(r.columnTuples[j]).ToArray(), Constants.CrossingQueryMode.GENERIC, false);
                    int[] ids = new int[dims.Length];
                    // a supplemental table's server members (its total line, its measures) are read as the server's
                    bool ok = !x.Any(t => !(t.hierarchy.isServer() || c is SupplementalTableCube && t.member.isServer()) || t.member.isClientCalculatedMember() || t.member.isMemberPropertyValue());
                    // Such a cell is still sent to the server, but its returned value is ignored.
                    for (int d = 0; d < dims.Length; d++)
                    {
                        TupleHM t = x.FirstOrDefault(y => y.hierarchy.dimensionTypeId == dims[d]);
                        // A dimension missing from the crossing is sent as 0; member ids are sent
                        // by magnitude.
                        ids[d] = t == null ? 0 : Math.Abs(t.member.Id);
                    }
                    crossings[i * nc + j] = ids;
                    tuples[i * nc + j] = x;
                    serverCell[i * nc + j] = ok;
                }
            }
            // Form set and form ids are -1 when there is no target interface.
            TargetProviderInterface tpi = serverProvider.getTPI();
            var req = new getCellValuesRequest
            {
                vcubeId = c.Id,
                formSetId = tpi != null ? tpi.getFormSetId() : -1,
                formId = tpi != null ? tpi.getFormId() : -1,
                dimensionIds = dims,
                hierarchyIds = hiers,
                crossings = crossings,
            };
            // All cells go in one request, and replies are matched to crossings by position; a
            // null reply counts as none.
            CellValueDTO[] cells = odcs.getCellValues(req) ?? new CellValueDTO[0];
            for (int k = 0; k < cells.Length && k < crossings.Length; k++)
            {
                // The inverse of the flattening: with k = 5 and nc = 3, i = 1 and j = 2.
                int i = k / nc, j = k % nc;
                CellValueDTO v = cells[k];
                object dv;
                bool dw;
                // the cells of a supplemental table's detail lines hold what the lines hold, its total line their sum
                if (c is SupplementalTableCube && ((SupplementalTableCube)c).getDetailValue(tuples[k], out dv, out dw))
                {
                    r.values[i, j] = dv;
                    r.writable[i, j] = dw;
                    continue;
                }
                // A missing reply entry or a non-server cell keeps the defaults.
                if (v == null || !serverCell[k]) continue;
                // No data and NaN both become null, which `getCDATable` later reads as an empty
                // cell.
                r.values[i, j] = v.hasData && !double.IsNaN(v.value) ? (object)v.value : null;
                r.writable[i, j] = v.writable;
                r.writeCodes[i, j] = v.writeCode;
                r.ruleLevels[i, j] = v.ruleLevel;
            }
        }

        /// <summary>
        /// Transforms work on lists of original row and column indexes; each one gets its own
        /// axis's list and the other axis's list and returns a new list for its axis.
        /// </summary>
        private QueryResult applyTransforms(QueryResult r)
        {
            List<int> rows = Enumerable.Range(0, r.rowCount).ToList();
            List<int> cols = Enumerable.Range(0, r.columnCount).ToList();
            // All non-null defined filters run in array order, not only the applied one.
            if (isFiltered())
                foreach (SliceTransforms f in dataFilters.Where(f => f != null))
                {
                    if (f.axis == Constants.Axis.Columns) cols = f.apply(r, cols, rows, false);
                    else rows = f.apply(r, rows, cols, true);
                }
            // Rank runs after the filters and on their output.
            if (activeRank != null)
            {
                if (activeRank.axis == Constants.Axis.Columns) cols = activeRank.apply(r, cols, rows, false);
                else rows = activeRank.apply(r, rows, cols, true);
            }
            // Sort runs last and only on rows.
            if (activeSort != null) rows = activeSort.apply(r, rows, cols, true);
            // When no row or column was dropped and the rows keep their order, the fetched result
            // itself is returned.
            if (rows.Count == r.rowCount && cols.Count == r.columnCount && rows.Select((x, i) => x == i).All(b => b)) return r;
            // Otherwise a new result picks tuples and cells by index; rows [2,0] make old row 2
            // the new row 0.
            QueryResult t = new QueryResult
            {
                slicerTuples = r.slicerTuples,
                rowTuples = rows.Select(i => r.rowTuples[i]).ToArray(),
                columnTuples = cols.Select(j => r.columnTuples[j]).ToArray(),
                values = new object[rows.Count, cols.Count],
                writable = new bool[rows.Count, cols.Count],
                writeCodes = new int[rows.Count, cols.Count],
                ruleLevels = new int[rows.Count, cols.Count],
            };
            for (int i = 0; i < rows.Count; i++)
                for (int j = 0; j < cols.Count; j++)
                {
                    t.values[i, j] = r.values[rows[i], cols[j]];
                    t.writable[i, j] = r.writable[rows[i], cols[j]];
                    t.writeCodes[i, j] = r.writeCodes[rows[i], cols[j]];
                    t.ruleLevels[i, j] = r.ruleLevels[rows[i], cols[j]];
                }
            return t;
        }

        // ---------------------------------------------------------------------------------------- member names, copies, CDA

        /// <summary>The member codes the query names, by dimension type id, with each dimension's display mode.</summary>
        public Dictionary<int, List<string>> getMemberCodesToFetch(out Dictionary<int, MetaDataEntity.DisplayMode> modes)
        {
            // Negative dimension type ids are skipped; codes are de-duplicated per dimension, and
            // null codes are dropped.
            var codes = new Dictionary<int, List<string>>();
            modes = new Dictionary<int, MetaDataEntity.DisplayMode>();
            foreach (QueryHierarchy qh in getQueryHierarchies())
            {
                int id = qh.getDimTypeId(this);
                if (id < 0) continue;
                if (!codes.TryGetValue(id, out var list)) codes[id] = list = new List<string>();
                foreach (QueryMember qm in qh.members ?? new QueryMember[0]) if (qm?.code != null && !list.Contains(qm.code)) list.Add(qm.code);
                // When a dimension appears in more than one hierarchy, its codes merge and the
                // mode of the last one, in slicer, row, column order, is kept.
                modes[id] = qh.displayModeEnum;
            }
            return codes;
        }

        /// <summary>A copy through the XML form, with the same cube, providers and result-less state.</summary>
        public Query deepCopyViaXML()
        {
            // Fields marked XmlIgnore and private fields do not survive the XML round trip, so
            // they are copied below by hand, and the copy starts without a result.
            Query q = Extensions.fromXML<Query>(Extensions.toXML(this, false));
            q.serverProvider = serverProvider;
            q.cubeProvider = cubeProvider;
            q.linkedQuery = linkedQuery;
            // The client hierarchies are shared with the copy, not cloned.
            foreach (Hierarchy h in _clientHierarchies) q._clientHierarchies.Add(h);
            q._cube = _cube;
            // Re-points the deserialized chunks at the copy.
            q.invalidate();
            return q;
        }

        /// <summary>
        /// The query as a grid of codes for a CDA table: the cube, the slicers (dimension and member), the column and
        /// row dimensions, then the column members above and the row members left of the grid the formulas fill.
        /// Rows and columns without any value are reported.
        /// </summary>
        public string[,] getCDATable(out ArrayList emptyColumns, out ArrayList emptyRows, out int[] slicerDisplayStatus, string[] cdaSlicerDimCodes)
        {
            // Runs the query when there is no result yet.
            QueryResult r = result ?? execute();
            int nSlicers = r.slicerTuples.Length;
            // a slicer of the CDA table (all, when none are named) is followed by the hidden rows of its members: its cell's list
            bool[] listed = r.slicerTuples.Select(th => cdaSlicerDimCodes == null || cdaSlicerDimCodes.Contains(th.hierarchy.dimensionTypeCode)).ToArray();
            // A member list is built only for listed slicers whose position exists in the slicer
            // chunk; others get an empty list.
            Member[][] lists = Enumerable.Range(0, nSlicers).Select(s => listed[s] && _slicer != null && s < _slicer.numHierarchies
                ? _slicer.hierarchies[s].getNavigableMembersFlat(cube, this) ?? new Member[0] : new Member[0]).ToArray();
            // Each slicer takes one row plus one row per listed member: two slicers with 3 and 0
            // members take 5 rows.
            int nSlicerRows = nSlicers + lists.Sum(l => l.Length);
            int colH = _column?.numHierarchies ?? 0, rowH = _row?.numHierarchies ?? 0;
            // An axis without hierarchies writes no tuple rows or columns, even though the result
            // holds one empty tuple for it.
            int nRowT = _row == null || rowH == 0 ? 0 : r.rowCount, nColT = _column == null || colH == 0 ? 0 : r.columnCount;
            // Continuing the example with one column and two row hierarchies: slicers start at row
            // 1, column dimensions at 6, row dimensions at 7, and the grid at row 10, column 2.
            int slicerStart = 1, colHierStart = slicerStart + nSlicerRows, rowHierStart = colHierStart + colH;
            int gridStartRow = rowHierStart + rowH + colH, gridStartCol = rowH;
            // At least three columns, so column 1 (dimension or cube code) and column 2 (member
            // code) always exist.
            int nRows = gridStartRow + colH + nRowT, nCols = Math.Max(3, gridStartCol + rowH + nColT);
            string[,] t = new string[nRows, nCols];
            // Every cell starts as an empty string, never null.
            for (int i = 0; i < nRows; i++) for (int j = 0; j < nCols; j++) t[i, j] = string.Empty;
            t[0, 1] = cubeCode ?? string.Empty;
            slicerDisplayStatus = new int[nSlicerRows];
            for (int s = 0, at = slicerStart; s < nSlicers; s++)
            {
                TupleHM th = r.slicerTuples[s];
                t[at, 1] = th.hierarchy.dimensionTypeCode;
                t[at, 2] = th.member.Code;
                // Status is 2 for a listed slicer row and 0 for an unlisted one; each member-list
                // row below it gets 1. Indexes are relative to the first slicer row.
                slicerDisplayStatus[at++ - slicerStart] = listed[s] ? 2 : 0;
                foreach (Member m in lists[s])
                {
                    t[at, 2] = m.Code;
                    slicerDisplayStatus[at++ - slicerStart] = 1;
                }
            }
            for (int k = 0; k < colH; k++) t[colHierStart + k, 1] = _column.hierarchies[k].dimensionTypeCode;
            for (int k = 0; k < rowH; k++) t[rowHierStart + k, 1] = _row.hierarchies[k].dimensionTypeCode;
            for (int k = 0; k < colH; k++)
                for (int c = 0; c < nColT; c++)
                    t[rowHierStart + rowH + k, gridStartCol + rowH + c] = r.columnTuples[c][k].member.Code;
            for (int rr = 0; rr < nRowT; rr++)
                for (int k = 0; k < rowH; k++)
                    t[gridStartRow + colH + rr, k] = r.rowTuples[rr][k].member.Code;
            emptyRows = new ArrayList();
            emptyColumns = new ArrayList();
            // Indexes refer to the result's rows and columns; a row or column is reported when
            // every one of its values is null.
            for (int i = 0; i < r.rowCount; i++) { bool any = false; for (int j = 0; j < r.columnCount && !any; j++) any = r.values[i, j] != null; if (!any) emptyRows.Add(i); }
            for (int j = 0; j < r.columnCount; j++) { bool any = false; for (int i = 0; i < r.rowCount && !any; i++) any = r.values[i, j] != null; if (!any) emptyColumns.Add(j); }
            return t;
        }
    }
}
