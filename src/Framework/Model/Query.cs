// The query of a table: hierarchies on rows, columns and slicers, the members selected on each (a member,
// its children, descendants or leaves), the crossings they make and their values from the server.
//
// For the view (Table): Query.execute() runs the query and returns a QueryResult (row tuples, column tuples,
// slicer tuples, values[r, c] as double or null, writability and rule bits per cell), after the data filters,
// the rank and the sort are applied; the last result stays in Query.result (the one before in previousResult).
// getCrossing(QueryCoordinate, mode, b) gives the whole crossing of a cell of the result.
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
    /// <summary>Something named by code in a query (a hierarchy by its dimension type code, a member by its code).</summary>
    public class QueryEntity
    {
        [XmlAttribute] public string code;
        /// <summary>For a member: the member itself is shown.</summary>
        [XmlAttribute] public bool include = true;
        /// <summary>Leaves below the member that are shown: "none", "children" or "descendants".</summary>
        [XmlAttribute] public string includeLeaves = Constants.QueryEntity_includeLeavesRollups_none;
        /// <summary>Rollups below the member that are shown: "none", "children" or "descendants".</summary>
        [XmlAttribute] public string includeRollups = Constants.QueryEntity_includeLeavesRollups_none;

        public QueryEntity() { }
        public QueryEntity(string code) { this.code = code; }
    }

    /// <summary>A member selection of a query hierarchy: a member and the leaves and rollups below it.</summary>
    public class QueryMember : QueryEntity
    {
        public const string CHILDREN = "children";
        public const string DESCENDANTS = "descendants";

        public QueryMember() { }
        public QueryMember(string code) : base(code) { }

        public static QueryMember member(string code) { return new QueryMember(code); }
        public static QueryMember children(string code) { return new QueryMember(code) { include = false, includeLeaves = CHILDREN, includeRollups = CHILDREN }; }
        public static QueryMember descendants(string code, bool self) { return new QueryMember(code) { include = self, includeLeaves = DESCENDANTS, includeRollups = DESCENDANTS }; }
        public static QueryMember leaves(string code) { return new QueryMember(code) { include = false, includeLeaves = DESCENDANTS, includeRollups = Constants.QueryEntity_includeLeavesRollups_none }; }

        private static int depth(string s)
        {
            if (string.IsNullOrEmpty(s) || s == Constants.QueryEntity_includeLeavesRollups_none) return 0;
            return s == CHILDREN ? 1 : int.MaxValue;
        }

        /// <summary>The members this selection shows in a hierarchy, in hierarchy order (reversed: rollups after their members).</summary>
        public Member[] expand(Hierarchy h, bool reversed)
        {
            List<Member> list = new List<Member>();
            Member m = h?.getMember(code);
            if (m == null) return list.ToArray();
            int dl = depth(includeLeaves), dr = depth(includeRollups);
            add(h, m, 0, Math.Max(dl, dr), dl, dr, list, reversed, include);
            return list.ToArray();
        }

        private static void add(Hierarchy h, Member m, int level, int maxDepth, int dl, int dr, List<Member> list, bool reversed, bool self)
        {
            bool leaf = !h.hasChildren(m);
            bool show = level == 0 ? self : (leaf ? level <= dl : level <= dr);
            if (show && !reversed) list.Add(m);
            if (level < maxDepth)
                foreach (Member c in h.getChildren(m)) add(h, c, level + 1, maxDepth, dl, dr, list, reversed, self);
            if (show && reversed) list.Add(m);
        }
    }

    /// <summary>A hierarchy on an axis of a query (named by its dimension type code) with its member selections.</summary>
    public class QueryHierarchy : QueryEntity
    {
        /// <summary>A hierarchy as displayed: the metadata hierarchy restricted to a block of displayed members.</summary>
        public class DisplayHierarchy : Hierarchy
        {
            [XmlIgnore] public Hierarchy metaDataHierarchy;
            private readonly Member[] _block;

            public DisplayHierarchy() { }

            public DisplayHierarchy(Hierarchy metaData, Member[] block)
                : base(metaData.Id, metaData.Code, metaData.Name, metaData.Description, metaData.dimensionDTO, metaData.dimensionTypeRole)
            {
                metaDataHierarchy = metaData;
                cube = metaData.cube;
                _block = block ?? new Member[0];
                HashSet<int> ids = new HashSet<int>(_block.Select(m => m.Id));
                foreach (Member m in _block)
                {
                    Member p = metaData.getParent(m);
                    while (p != null && !ids.Contains(p.Id)) p = metaData.getParent(p);
                    addMember(m, p);
                }
            }

            public override bool isServer() { return metaDataHierarchy == null || metaDataHierarchy.isServer(); }
        }

        [XmlIgnore] public QueryChunk queryChunk;
        [XmlIgnore] public HierarchyOverride hierarchyOverride;

        /// <summary>The hierarchy of the dimension to use (its code); null: the cube's.</summary>
        [XmlAttribute] public string hierarchyCode;
        /// <summary>Set for a member property hierarchy: the property whose values are the members.</summary>
        [XmlAttribute] public string memberPropertyName;
        [XmlAttribute] public MetaDataEntity.DisplayMode displayModeEnum = MetaDataEntity.DisplayMode.Name;
        [XmlAttribute] public bool showAllMember;
        /// <summary>Virtual children (a rollup's own value) are left out.</summary>
        [XmlAttribute] public bool vcFilter;
        [XmlAttribute] public bool reversed;
        [XmlAttribute] public bool clientHierarchy;
        public QueryMember[] members = new QueryMember[0];
        /// <summary>Time periods shown before / after the selected ones (offsets), for rolling periods.</summary>
        public int[] membersPeriodPre;
        public int[] membersPeriodPost;
        /// <summary>Member property rules ("property=value") the members must satisfy.</summary>
        public string[] propertyFilterRules;

        public QueryHierarchy() { }

        public QueryHierarchy(string dimensionTypeCode) : base(dimensionTypeCode) { }

        [XmlIgnore] public string dimensionTypeCode { get { return code; } set { code = value; } }

        public bool isReversed() { return reversed; }
        public bool isMemberPropertyHierarchy() { return !string.IsNullOrEmpty(memberPropertyName); }

        public void reset() { queryChunk?.resetHierarchy(this); }

        public Hierarchy getMetaDataHierarchy(Cube cube, Query query)
        {
            // a table's hierarchy has no cube of its own: the query's is the one
            cube = cube ?? query?.cube;
            if (cube == null) return null;
            Hierarchy h = query?.getClientHierarchy(code);
            if (h == null && !string.IsNullOrEmpty(hierarchyCode)) h = cube.getHierarchy(hierarchyCode);
            if (h == null) h = cube.getHierarchyByDimensionTypeCode(code);
            if (h != null && isMemberPropertyHierarchy()) return cube.getMemberPropertyHierarchy(h, memberPropertyName);
            return h;
        }

        public int getDimTypeId(Query query) { return getDimTypeId(query?.cube, query); }
        public int getDimTypeId(Cube cube) { return getDimTypeId(cube, null); }

        private int getDimTypeId(Cube cube, Query query)
        {
            Hierarchy h = getMetaDataHierarchy(cube, query);
            return h == null ? -1 : h.dimensionTypeId;
        }

        /// <summary>The members of the selections in blocks (the server members of consecutive selections, a calculated member), filtered by the property rules and vcFilter.</summary>
        public Member[][] getNavigableMembers(Cube cube, bool unfiltered, Query query)
        {
            Hierarchy h = getMetaDataHierarchy(cube, query);
            if (h == null) return new Member[0][];
            List<Member[]> blocks = new List<Member[]>();
            bool lastServer = false;
            QueryMember[] sel = members;
            if (sel == null || sel.Length == 0)
            {
                Member top = h.getMembers(false, false).FirstOrDefault();
                sel = top == null ? new QueryMember[0] : new[] { QueryMember.descendants(top.Code, true) };
            }
            foreach (QueryMember qm in sel)
            {
                IEnumerable<Member> block = qm.expand(h, reversed);
                if (!unfiltered)
                {
                    block = block.Where(m => h.isReadable(m) && passesRules(m));
                    if (vcFilter) block = block.Where(m => !m.isVirtual());
                    HashSet<int> allowed = hierarchyOverride?.getOverriddenMembers();
                    if (allowed != null) block = block.Where(m => allowed.Contains(m.Id));
                }
                Member[] arr = block.ToArray();
                // a code that is no member of the hierarchy may be a calculated member of the table
                CalculatedMember cm = arr.Length > 0 ? null : (query ?? queryChunk?.query)?.calculatedMembers?.FirstOrDefault(c => c != null && c.code == qm.code
                    && string.Equals(c.dimTypeCode, h.dimensionTypeCode, StringComparison.OrdinalIgnoreCase));
                if (cm != null) arr = new[] { cm.toMember(h) };
                if (arr.Length == 0) continue;
                // the server members of consecutive selections make one block; a calculated member is a block of its own
                if (cm == null && lastServer) blocks[blocks.Count - 1] = blocks[blocks.Count - 1].Concat(arr).ToArray();
                else blocks.Add(arr);
                lastServer = cm == null;
            }
            return blocks.ToArray();
        }

        private bool passesRules(Member m)
        {
            if (propertyFilterRules == null) return true;
            foreach (string rule in propertyFilterRules)
            {
                int eq = rule?.IndexOf('=') ?? -1;
                if (eq <= 0) continue;
                if (!string.Equals(m.getProperty(rule.Substring(0, eq)), rule.Substring(eq + 1), StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        public Member[] getNavigableMembersFlat(Cube cube, Query query)
        {
            return getNavigableMembers(cube, false, query).SelectMany(b => b).ToArray();
        }

        /// <summary>The displayed members (flat) with the index of each one's block.</summary>
        public Member[] getDisplayMembers(Cube cube, out int[] blockIndices, Query query, bool unfiltered)
        {
            Member[][] blocks = queryChunk != null ? queryChunk.getDisplayedMembers(this, cube, query, unfiltered) : getNavigableMembers(cube, unfiltered, query);
            List<int> idx = new List<int>();
            List<Member> list = new List<Member>();
            for (int b = 0; b < blocks.Length; b++) foreach (Member m in blocks[b]) { list.Add(m); idx.Add(b); }
            blockIndices = idx.ToArray();
            return list.ToArray();
        }

        /// <summary>One display hierarchy per block of displayed members.</summary>
        public DisplayHierarchy[] getDisplayHierarchies(Cube cube, Query query)
        {
            Hierarchy h = getMetaDataHierarchy(cube, query);
            if (h == null) return new DisplayHierarchy[0];
            Member[][] blocks = queryChunk != null ? queryChunk.getDisplayedMembers(this, cube, query, false) : getNavigableMembers(cube, false, query);
            return blocks.Select(b => new DisplayHierarchy(h, b)).ToArray();
        }

        /// <summary>The block of server members (the first block whose members are all server members), or -1.</summary>
        public int getMainBlockIndex()
        {
            Query q = queryChunk?.query;
            Cube cube = q?.cube;
            Member[][] blocks = queryChunk != null && cube != null ? queryChunk.getDisplayedMembers(this, cube, q, false) : null;
            if (blocks == null) return members != null && members.Length > 0 ? 0 : -1;
            for (int i = 0; i < blocks.Length; i++) if (blocks[i].Length > 0 && blocks[i].All(m => m.isServer())) return i;
            return -1;
        }

        public bool hasMainBlock() { return getMainBlockIndex() >= 0; }

        public DisplayHierarchy getMainBlockDisplayHierarchy(Cube cube, Query query)
        {
            Hierarchy h = getMetaDataHierarchy(cube, query);
            if (h == null) return null;
            Member[][] blocks = getNavigableMembers(cube, false, query);
            int main = -1;
            for (int i = 0; i < blocks.Length && main < 0; i++) if (blocks[i].All(m => m.isServer())) main = i;
            return new DisplayHierarchy(h, main >= 0 ? blocks[main] : h.getMembers(true, false));
        }

        /// <summary>Fills request.collection with the hierarchy's member tree (root: the start member id; int.MinValue: the top).</summary>
        public void getMembersAsTree(Cube cube, Member root, MetaDataEntity.DisplayMode mode, Query query, Hierarchy.MembersAsTreeRequest request, int rootMemberId)
        {
            Hierarchy h = getMetaDataHierarchy(cube, query);
            if (h == null) return;
            if (root == null && rootMemberId != int.MinValue) root = h.getMember(rootMemberId);
            h.fillMembersAsTree(request, root, mode);
        }

        /// <summary>Replaces the selections by one selection per displayed member (after the user picked members).</summary>
        public void setMembersFromDisplay(Member[][] blocks)
        {
            members = (blocks ?? new Member[0][]).SelectMany(b => b).Where(m => m != null).Select(m => new QueryMember(m.Code)).ToArray();
        }
    }

    /// <summary>An axis of a query (rows, columns or slicers): its hierarchies and the tuples they make.</summary>
    public class QueryChunk
    {
        /// <summary>The displayed state of a chunk as a tree of members (outer hierarchy first).</summary>
        public class DisplayState
        {
            public QueryChunkMember[] children = new QueryChunkMember[0];
        }

        private QueryHierarchy[] _hierarchies = new QueryHierarchy[0];
        [XmlAttribute] public bool slicer;
        /// <summary>Tuples are the cross product of the hierarchies' members (else one list, tuple i of member i).</summary>
        [XmlAttribute("crossproduct")] public bool crossproductChosen = true;
        /// <summary>The tuples are a cross product of more than one hierarchy (the members of one hierarchy are a plain list).</summary>
        [XmlIgnore] public bool crossproduct { get { return crossproductChosen && _hierarchies.Length > 1; } }
        [XmlIgnore] public Query query;

        /// <summary>Displayed members per hierarchy (blocks), as member codes, when set by the user (slicer choice, drill).</summary>
        public DisplayedMembers[] displayed = new DisplayedMembers[0];

        public class DisplayedMembers
        {
            [XmlAttribute] public string dimensionTypeCode;
            public string[][] blocks;
        }

        [XmlIgnore] private TupleHM[][] _tuples;

        public QueryHierarchy[] hierarchies
        {
            get { return _hierarchies; }
            set
            {
                _hierarchies = value ?? new QueryHierarchy[0];
                foreach (QueryHierarchy qh in _hierarchies) if (qh != null) qh.queryChunk = this;
                _tuples = null;
            }
        }

        [XmlIgnore] public int numHierarchies { get { return _hierarchies.Length; } }

        [XmlIgnore] public int numTuples { get { return getTuples().Length; } }

        private Cube cube { get { return query?.cube; } }

        internal void resetHierarchy(QueryHierarchy qh)
        {
            displayed = displayed.Where(d => !string.Equals(d.dimensionTypeCode, qh.code, StringComparison.OrdinalIgnoreCase)).ToArray();
            _tuples = null;
        }

        public void invalidate() { _tuples = null; }

        public int indexOf(QueryHierarchy qh) { return Array.IndexOf(_hierarchies, qh); }

        /// <summary>The displayed members of a hierarchy of this chunk: the user's choice, else its navigable members (a slicer shows one).</summary>
        internal Member[][] getDisplayedMembers(QueryHierarchy qh, Cube c, Query q, bool unfiltered)
        {
            Hierarchy h = qh.getMetaDataHierarchy(c, q);
            if (h == null) return new Member[0][];
            DisplayedMembers d = displayed.FirstOrDefault(x => string.Equals(x.dimensionTypeCode, qh.code, StringComparison.OrdinalIgnoreCase));
            if (d != null && d.blocks != null)
            {
                Member[][] blocks = d.blocks.Select(b => b.Select(code => h.getMember(code)).Where(m => m != null).ToArray()).Where(b => b.Length > 0).ToArray();
                if (blocks.Length > 0) return blocks;
            }
            // A form's target dimension (its members cleared when the form's book is prepared) shows the form's target.
            TargetProviderInterface tpi = c.serverProvider?.getTPI();
            Member target = (qh.members == null || qh.members.Length == 0) && tpi != null && h.dimensionTypeId == tpi.getTargetDimension()
                ? h.getMember(tpi.getTargetMember(h.dimensionTypeId, h.Id)) : null;
            if (target != null) return new[] { new[] { target } };
            Member[][] nav = qh.getNavigableMembers(c, unfiltered, q);
            if (slicer && nav.Length > 0 && nav[0].Length > 0) return new[] { new[] { nav[0][0] } };
            if (slicer)
            {
                Member def = h.getReadDefault();
                return def == null ? new Member[0][] : new[] { new[] { def } };
            }
            return nav;
        }

        public Member[][] getDisplayedHierarchyMembers(int hierarchyIndex, int tupleIndex, bool unused)
        {
            if (hierarchyIndex < 0 || hierarchyIndex >= _hierarchies.Length) return new Member[0][];
            return getDisplayedMembers(_hierarchies[hierarchyIndex], cube, query, false);
        }

        public Member[][] getUnfilteredDisplayedHierarchyMembers(int hierarchyIndex, Cube c, Query q)
        {
            if (hierarchyIndex < 0 || hierarchyIndex >= _hierarchies.Length) return new Member[0][];
            return getDisplayedMembers(_hierarchies[hierarchyIndex], c, q, true);
        }

        /// <summary>Sets the displayed members of a hierarchy (blocks); the tuples are made again.</summary>
        public void setDisplayedHierarchyMembers(int hierarchyIndex, Member[][] members, Cube c, Query q)
        {
            if (hierarchyIndex < 0 || hierarchyIndex >= _hierarchies.Length) return;
            QueryHierarchy qh = _hierarchies[hierarchyIndex];
            List<DisplayedMembers> list = displayed.Where(d => !string.Equals(d.dimensionTypeCode, qh.code, StringComparison.OrdinalIgnoreCase)).ToList();
            if (members != null)
                list.Add(new DisplayedMembers { dimensionTypeCode = qh.code, blocks = members.Select(b => (b ?? new Member[0]).Where(m => m != null).Select(m => m.Code).ToArray()).ToArray() });
            displayed = list.ToArray();
            if (q != null) query = q;
            _tuples = null;
        }

        /// <summary>Sets one block of displayed members of a hierarchy.</summary>
        public void setMembers(int hierarchyIndex, int blockIndex, Member[] blockMembers)
        {
            if (hierarchyIndex < 0 || hierarchyIndex >= _hierarchies.Length) return;
            Member[][] blocks = getDisplayedHierarchyMembers(hierarchyIndex, 0, true).ToArray();
            if (blockIndex >= blocks.Length) Array.Resize(ref blocks, blockIndex + 1);
            blocks[blockIndex] = blockMembers ?? new Member[0];
            setDisplayedHierarchyMembers(hierarchyIndex, blocks.Select(b => b ?? new Member[0]).ToArray(), cube, query);
        }

        /// <summary>Makes the chunk's member tree for the query's cube; members (per hierarchy, optional) are set as displayed.</summary>
        public void ensureTreeAndMap(Cube c, Query q, List<Member[][]> members)
        {
            if (q != null) query = q;
            foreach (QueryHierarchy qh in _hierarchies) qh.queryChunk = this;
            if (members != null)
                for (int i = 0; i < members.Count && i < _hierarchies.Length; i++)
                    if (members[i] != null) setDisplayedHierarchyMembers(i, members[i], c, q);
            _tuples = null;
            getTuples();
        }

        /// <summary>The chunk's tuples: each is one member per hierarchy.</summary>
        public TupleHM[][] getTuples()
        {
            if (_tuples != null) return _tuples;
            Cube c = cube;
            if (c == null || _hierarchies.Length == 0) return _tuples = new TupleHM[0][];
            List<TupleHM[]> lists = new List<TupleHM[]>();
            foreach (QueryHierarchy qh in _hierarchies)
            {
                Hierarchy h = qh.getMetaDataHierarchy(c, query);
                Member[] flat = getDisplayedMembers(qh, c, query, false).SelectMany(b => b).ToArray();
                lists.Add(flat.Select(m => new TupleHM(m, h, m.getDisplayString(qh.displayModeEnum))).ToArray());
            }
            List<TupleHM[]> result = new List<TupleHM[]>();
            if (crossproduct || slicer)
            {
                result.Add(new TupleHM[0]);
                foreach (TupleHM[] l in lists)
                {
                    List<TupleHM[]> next = new List<TupleHM[]>();
                    foreach (TupleHM[] prefix in result) foreach (TupleHM t in l) next.Add(prefix.Concat(new[] { t }).ToArray());
                    result = next;
                }
                if (lists.Any(l => l.Length == 0)) result.Clear();
            }
            else
            {
                int n = lists.Count == 0 ? 0 : lists.Min(l => l.Length);
                for (int i = 0; i < n; i++) result.Add(lists.Select(l => l[i]).ToArray());
            }
            return _tuples = result.ToArray();
        }

        /// <summary>The member of a hierarchy (by index) in a tuple (by index).</summary>
        public Member getMember(int hierarchyIndex, int tupleIndex)
        {
            TupleHM[][] t = getTuples();
            if (tupleIndex < 0 || tupleIndex >= t.Length || hierarchyIndex < 0 || hierarchyIndex >= t[tupleIndex].Length) return null;
            return t[tupleIndex][hierarchyIndex].member;
        }

        /// <summary>The member and its index among the hierarchy's displayed members.</summary>
        public Member getMember(int hierarchyIndex, int tupleIndex, out int memberIndex)
        {
            Member m = getMember(hierarchyIndex, tupleIndex);
            memberIndex = -1;
            if (m != null)
            {
                Member[] flat = getDisplayedHierarchyMembers(hierarchyIndex, 0, true).SelectMany(b => b).ToArray();
                memberIndex = Array.FindIndex(flat, x => x.Id == m.Id);
            }
            return m;
        }

        public Member[] getMembers(int tupleIndex)
        {
            TupleHM[][] t = getTuples();
            if (tupleIndex < 0 || tupleIndex >= t.Length) return new Member[0];
            return t[tupleIndex].Select(x => x.member).ToArray();
        }

        /// <summary>The members of a tuple and the index of each among its hierarchy's displayed members.</summary>
        public Member[] getMembers(int tupleIndex, out int[] memberIndices)
        {
            Member[] ms = getMembers(tupleIndex);
            memberIndices = new int[ms.Length];
            for (int h = 0; h < ms.Length; h++)
            {
                Member[] flat = getDisplayedHierarchyMembers(h, 0, true).SelectMany(b => b).ToArray();
                memberIndices[h] = Array.FindIndex(flat, x => x.Id == ms[h].Id);
            }
            return ms;
        }

        private Member[] blockOf(int hierarchyIndex, int memberIndex, out int start)
        {
            start = 0;
            foreach (Member[] b in getDisplayedHierarchyMembers(hierarchyIndex, 0, true))
            {
                if (memberIndex < start + b.Length) return b;
                start += b.Length;
            }
            return null;
        }

        /// <summary>The block of displayed members that holds the hierarchy's member at memberIndex.</summary>
        public Member[][] getLocalMembers(int hierarchyIndex, int memberIndex)
        {
            Member[] b = blockOf(hierarchyIndex, memberIndex, out int start);
            return b == null ? null : new[] { b };
        }

        public int getLocalMembersStartMemberIndex(int hierarchyIndex, int memberIndex)
        {
            return blockOf(hierarchyIndex, memberIndex, out int start) == null ? -1 : start;
        }

        public int getLocalMembersEndMemberIndex(int hierarchyIndex, int memberIndex)
        {
            Member[] b = blockOf(hierarchyIndex, memberIndex, out int start);
            return b == null ? -1 : start + b.Length - 1;
        }

        public int getHierarchyIndex(QueryHierarchy qh, Cube c, Query q)
        {
            int i = Array.IndexOf(_hierarchies, qh);
            if (i >= 0) return i;
            return Array.FindIndex(_hierarchies, x => string.Equals(x.code, qh?.code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A hierarchy that groups (its members have children shown under them on this axis).</summary>
        public bool isGrouper(int hierarchyIndex)
        {
            if (hierarchyIndex < 0 || hierarchyIndex >= _hierarchies.Length || cube == null) return false;
            Hierarchy h = _hierarchies[hierarchyIndex].getMetaDataHierarchy(cube, query);
            Member[] flat = getDisplayedHierarchyMembers(hierarchyIndex, 0, true).SelectMany(b => b).ToArray();
            HashSet<int> ids = new HashSet<int>(flat.Select(m => m.Id));
            return h != null && flat.Any(m => { Member p = h.getParent(m); return p != null && ids.Contains(p.Id); });
        }

        /// <summary>The displayed state as a tree of members: outer hierarchy's members, each with the inner ones.</summary>
        [XmlIgnore]
        public DisplayState displayState
        {
            get
            {
                DisplayState s = new DisplayState();
                if (cube == null) return s;
                s.children = childrenAt(0, cube);
                return s;
            }
        }

        private QueryChunkMember[] childrenAt(int level, Cube c)
        {
            if (level >= _hierarchies.Length) return new QueryChunkMember[0];
            Member[] flat = getDisplayedHierarchyMembers(level, 0, true).SelectMany(b => b).ToArray();
            return flat.Select(m => new QueryChunkMember { member = m, memberCode = m.Code, children = childrenAt(level + 1, c) }).ToArray();
        }
    }

    /// <summary>A member in the displayed state of a chunk, with the members of the next hierarchy under it.</summary>
    public class QueryChunkMember
    {
        public string memberCode;
        [XmlIgnore] public Member member;
        public QueryChunkMember[] children = new QueryChunkMember[0];
    }

    /// <summary>A cell of a query result: row tuple index and column tuple index.</summary>
    public class QueryCoordinate
    {
        public int row;
        public int column;

        public static readonly QueryCoordinate Invalid = new QueryCoordinate(-1, -1);

        public QueryCoordinate() { }
        public QueryCoordinate(int row, int column) { this.row = row; this.column = column; }

        public bool isValid() { return row >= 0 && column >= 0; }
        public override bool Equals(object obj) { return obj is QueryCoordinate q && q.row == row && q.column == column; }
        public override int GetHashCode() { return row * 7919 + column; }
        public override string ToString() { return "(" + row + "," + column + ")"; }
    }

    /// <summary>A row and a column of a result named by their members' codes (stays valid when the query runs again).</summary>
    public class QuerySliceCoordinate
    {
        public string rowKey;
        public string columnKey;

        public QuerySliceCoordinate() { }
        public QuerySliceCoordinate(string rowKey, string columnKey) { this.rowKey = rowKey; this.columnKey = columnKey; }

        public override bool Equals(object obj) { return obj is QuerySliceCoordinate q && q.rowKey == rowKey && q.columnKey == columnKey; }
        public override int GetHashCode() { return (rowKey ?? "").GetHashCode() * 31 ^ (columnKey ?? "").GetHashCode(); }
    }

    /// <summary>What a query gave: the tuples of its axes and the cells (value, writability, rule bits).</summary>
    public class QueryResult
    {
        public TupleHM[] slicerTuples = new TupleHM[0];
        public TupleHM[][] rowTuples = new TupleHM[0][];
        public TupleHM[][] columnTuples = new TupleHM[0][];
        /// <summary>[row, column]: a double, or null where there is no data.</summary>
        public object[,] values = new object[0, 0];
        public bool[,] writable = new bool[0, 0];
        /// <summary>The server's write code where a cell is not writable (WriteResultCodes).</summary>
        public int[,] writeCodes = new int[0, 0];
        /// <summary>The cell rule bits (Constants.CELL_*) at each cell.</summary>
        public int[,] ruleLevels = new int[0, 0];

        public int rowCount { get { return rowTuples.Length; } }
        public int columnCount { get { return columnTuples.Length; } }

        public static string sliceKey(TupleHM[] tuples)
        {
            return tuples == null ? string.Empty : string.Join(Constants.Key_Separator, tuples.Select(t => (t.hierarchy?.dimensionTypeCode ?? "") + "=" + (t.member?.Code ?? "")));
        }

        public QuerySliceCoordinate toQuerySliceCoordinate(QueryCoordinate qc)
        {
            if (qc == null || qc.row < 0 || qc.row >= rowCount || qc.column < 0 || qc.column >= columnCount) return null;
            return new QuerySliceCoordinate(sliceKey(rowTuples[qc.row]), sliceKey(columnTuples[qc.column]));
        }

        /// <summary>Where the slices of a slice coordinate are in this result (Invalid when one is gone).</summary>
        public QueryCoordinate toQueryCoordinate(QuerySliceCoordinate qsc)
        {
            if (qsc == null) return QueryCoordinate.Invalid;
            int r = Array.FindIndex(rowTuples, t => sliceKey(t) == (qsc.rowKey ?? string.Empty));
            int c = Array.FindIndex(columnTuples, t => sliceKey(t) == (qsc.columnKey ?? string.Empty));
            return r < 0 || c < 0 ? QueryCoordinate.Invalid : new QueryCoordinate(r, c);
        }

        public object getValue(QueryCoordinate qc)
        {
            if (qc == null || qc.row < 0 || qc.row >= values.GetLength(0) || qc.column < 0 || qc.column >= values.GetLength(1)) return null;
            return values[qc.row, qc.column];
        }

        public bool isWritable(QueryCoordinate qc)
        {
            if (qc == null || qc.row < 0 || qc.row >= writable.GetLength(0) || qc.column < 0 || qc.column >= writable.GetLength(1)) return false;
            return writable[qc.row, qc.column];
        }
    }
}
