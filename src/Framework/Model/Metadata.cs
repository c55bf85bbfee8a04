using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>Something of the server's metadata: id, code, name and description, shown in several display modes.</summary>
    public class MetaDataEntity
    {
        /// <summary>How an entity is shown. The first five match the add-in's fmDisplayMode by number.</summary>
        public enum DisplayMode
        {
            Code = 0, UNIQUE_NAME = 0,
            Name = 1, LABELS = 1, DM_NameOnly = 1, NAME_AS_SOURCE = 1, defaultMode = 1,
            Description = 2,
            CodeName = 3,
            CODE_WITH_DESCRIPTION = 4,
            NameDesc = 5,
            DescName = 6,
            DescriptionCode = 7,
            DISPLAY_MODE_LOOKAHEAD_ID = 8,
            OFF = -1,
        }

        [XmlIgnore] public int Id { get; set; }
        [XmlIgnore] public string Code { get; set; }
        [XmlIgnore] public string Name { get; set; }
        [XmlIgnore] public string Description { get; set; }

        public MetaDataEntity() { }

        public MetaDataEntity(int id, string code, string name, string description)
        {
            Id = id; Code = code; Name = name; Description = description;
        }

        private static string orElse(string s, string other) { return string.IsNullOrEmpty(s) ? other : s; }

        public virtual string getDisplayString(DisplayMode mode)
        {
            string name = orElse(Name, Code), desc = orElse(Description, name);
            switch (mode)
            {
                case DisplayMode.Code: return Code;
                case DisplayMode.Name: return name;
                case DisplayMode.Description: return desc;
                case DisplayMode.CodeName: return Code + " " + name;
                case DisplayMode.CODE_WITH_DESCRIPTION: return Code + " " + desc;
                case DisplayMode.NameDesc: return name + " - " + desc;
                case DisplayMode.DescName: return desc + " - " + name;
                case DisplayMode.DescriptionCode: return desc + " " + Code;
                case DisplayMode.DISPLAY_MODE_LOOKAHEAD_ID: return Id.ToString(CultureInfo.InvariantCulture);
                case DisplayMode.OFF: return string.Empty;
                default: return name;
            }
        }

        /// <summary>The display string; quoted (for formulas) when quote is set and the text has blanks or quotes.</summary>
        public string getDisplayString(DisplayMode mode, bool quote)
        {
            string s = getDisplayString(mode) ?? string.Empty;
            if (quote && (s.IndexOf(' ') >= 0 || s.IndexOf('"') >= 0)) s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>The display string followed by a suffix (e.g. a column header's unit).</summary>
        public string getDisplayString(DisplayMode mode, string suffix)
        {
            return getDisplayString(mode) + (suffix ?? string.Empty);
        }

        public override string ToString() { return Code; }
    }

    /// <summary>A metadata entity that belongs to a server connection.</summary>
    public class ServerEntity : MetaDataEntity
    {
        [XmlIgnore] public ServerProviderInterface serverProvider;

        public ServerEntity() { }
        public ServerEntity(int id, string code, string name, string description) : base(id, code, name, description) { }
    }

    /// <summary>A member of a dimension (shared by the dimension's hierarchies).</summary>
    public class Member : MetaDataEntity
    {
        /// <summary>Dimension type roles as ids (DimensionTypeRoles).</summary>
        public static class DimensionTypeRole
        {
            public const int ACCOUNT = DimensionTypeRoles.AccountRoleId;
            public const int MEASURE = DimensionTypeRoles.MeasureRoleId;
            public const int TIME = DimensionTypeRoles.TimeRoleId;
            public const int CURRENCY = DimensionTypeRoles.CurrencyRoleId;
            public const int FREQUENCY = DimensionTypeRoles.FrequencyRoleId;
        }

        [XmlIgnore] public DimensionDTO dimensionDTO;
        [XmlIgnore] public BaseEntityDTO DTO;
        /// <summary>Time stamp (ms since 1970) of the member's version; 0 for the current one.</summary>
        [XmlIgnore] public long asof;
        [XmlIgnore] public Dictionary<string, string> properties = new Dictionary<string, string>();
        /// <summary>A member the client adds (calculated member, new detail line) rather than the server.</summary>
        [XmlIgnore] public bool clientMember;
        [XmlIgnore] public bool clientCalculated;
        [XmlIgnore] public bool replacedWithClientCalculatedMember;
        /// <summary>A member that stands for a value of a member property (member property hierarchies).</summary>
        [XmlIgnore] public bool memberPropertyValue;

        public Member() { }

        public Member(int id, string code, string name, string description, DimensionDTO dimension)
            : base(id, code, name, description)
        {
            dimensionDTO = dimension;
            DTO = new BaseEntityDTO { ID = id, code = code, name = name };
        }

        /// <summary>The id of the virtual child of a member (the member's own value below a rollup): its negative id.</summary>
        public static int getVCMemberID(int memberId) { return -Math.Abs(memberId); }

        public bool isVirtual() { return Id < 0; }
        public bool isServer() { return !clientMember; }
        public bool isClientCalculatedMember() { return clientCalculated; }
        public bool isMemberReplacedWithClientCalculatedMember() { return replacedWithClientCalculatedMember; }
        public bool isMemberPropertyValue() { return memberPropertyValue; }

        public string getProperty(string name)
        {
            return name != null && properties.TryGetValue(name, out string v) ? v : null;
        }

        public override bool Equals(object obj)
        {
            Member m = obj as Member;
            return m != null && m.Id == Id && string.Equals(m.Code, Code, StringComparison.Ordinal)
                && (m.dimensionDTO == null || dimensionDTO == null || m.dimensionDTO.ID == dimensionDTO.ID);
        }

        public override int GetHashCode() { return Id; }
    }

    /// <summary>A member of an account dimension: its account type decides how it sums and spreads over time.</summary>
    public class AccountMember : Member
    {
        /// <summary>ASSET, LIABILITY, EQUITY, REVENUE, EXPENSE or STATISTICAL.</summary>
        [XmlIgnore] public string accountType;
        /// <summary>Statistical accounts that hold a balance (not a flow).</summary>
        [XmlIgnore] public bool statisticalBalance;

        public AccountMember() { }
        public AccountMember(int id, string code, string name, string description, DimensionDTO dimension, string accountType)
            : base(id, code, name, description, dimension)
        {
            this.accountType = accountType ?? string.Empty;
        }

        public bool isStatistical() { return string.Equals(accountType, "STATISTICAL", StringComparison.OrdinalIgnoreCase); }
        public bool isStatisticalNonFrequency() { return isStatistical() && !statisticalBalance; }
        /// <summary>Flow accounts (revenue, expense) sum over time; balance accounts (assets, liabilities, equity) do not.</summary>
        public bool isFlow()
        {
            string t = (accountType ?? string.Empty).ToUpperInvariant();
            return t == "REVENUE" || t == "EXPENSE" || (t == "STATISTICAL" && !statisticalBalance);
        }
        public bool isDebit()
        {
            string t = (accountType ?? string.Empty).ToUpperInvariant();
            return t == "ASSET" || t == "EXPENSE";
        }
    }

    /// <summary>A hierarchy of a dimension (type) in a cube: its members and their parent/child links.</summary>
    public class Hierarchy : MetaDataEntity
    {
        public enum DimensionDisplayMode { Code = 0, Name = 1, Description = 2, All = 3 }

        public enum HierarchyType { STANDARD_HIERACHY_TYPE = 0, MEMBER_PROPERTY_HIERARCHY_TYPE, CLIENT_HIERARCHY_TYPE }

        /// <summary>What getMembersAsTree fills and which members it leaves out.</summary>
        public class MembersAsTreeRequest
        {
            public ObservableCollection<HierarchicalMemberInfo> collection;
            public bool isItemHierarchicalMemberInfo;
            /// <summary>Bits of members left out: 1 virtual children, 2 client members.</summary>
            public long memberRequestExclusion;
        }

        [XmlIgnore] public Cube cube;
        [XmlIgnore] public DimensionDTO dimensionDTO;
        [XmlIgnore] public int dimensionTypeId;
        [XmlIgnore] public string dimensionTypeCode;
        [XmlIgnore] public string dimensionTypeName;
        [XmlIgnore] public string dimensionTypeDescription;
        /// <summary>The dimension type's role (DimensionTypeRoles id).</summary>
        [XmlIgnore] public int dimensionTypeRole;
        [XmlIgnore] public long asof;
        [XmlIgnore] public bool isDefault;
        /// <summary>Filter hierarchies are not shown on the table's axes (they only restrict).</summary>
        [XmlIgnore] public bool filter;
        /// <summary>Members of the user's read security; null when everything is readable.</summary>
        [XmlIgnore] public HashSet<int> readableMemberIds;
        [XmlIgnore] public HierarchyDTO hierarchyDTO;

        /// <summary>The server's entity of the hierarchy's dimension (ID, code, name).</summary>
        [XmlIgnore] public BaseEntityDTO DTO { get { return dimensionDTO; } }

        protected readonly List<Member> _members = new List<Member>();
        protected readonly List<Member> _roots = new List<Member>();
        protected readonly Dictionary<int, Member> _byId = new Dictionary<int, Member>();
        protected readonly Dictionary<string, Member> _byCode = new Dictionary<string, Member>(StringComparer.OrdinalIgnoreCase);
        protected readonly Dictionary<int, Member> _parent = new Dictionary<int, Member>();
        protected readonly Dictionary<int, List<Member>> _children = new Dictionary<int, List<Member>>();
        protected int _readDefaultId, _writeDefaultId;

        public Hierarchy() { }

        public Hierarchy(int id, string code, string name, string description, DimensionDTO dimension, int role)
            : base(id, code, name, description)
        {
            dimensionDTO = dimension;
            if (dimension != null)
            {
                dimensionTypeId = dimension.ID;
                dimensionTypeCode = dimension.code;
                dimensionTypeName = dimension.name;
                dimensionTypeDescription = dimension.description;
            }
            dimensionTypeRole = role;
        }

        /// <summary>Adds a member under a parent (null: a root); members come parents first.</summary>
        public virtual void addMember(Member m, Member parent)
        {
            if (m == null || _byId.ContainsKey(m.Id)) return;
            _members.Add(m);
            _byId[m.Id] = m;
            if (m.Code != null && !_byCode.ContainsKey(m.Code)) _byCode[m.Code] = m;
            if (parent == null) _roots.Add(m);
            else
            {
                _parent[m.Id] = parent;
                if (!_children.TryGetValue(parent.Id, out var list)) _children[parent.Id] = list = new List<Member>();
                list.Add(m);
            }
        }

        public void setDefaults(int readDefaultMemberId, int writeDefaultMemberId)
        {
            _readDefaultId = readDefaultMemberId;
            _writeDefaultId = writeDefaultMemberId;
        }

        public virtual bool isServer() { return true; }
        public bool isFilter() { return filter; }
        public virtual HierarchyType getHierarchyType() { return HierarchyType.STANDARD_HIERACHY_TYPE; }
        public bool isFlatDimensionType() { return _children.Count == 0; }
        /// <summary>Dimensions whose rollups keep no value of their own (no virtual children).</summary>
        public bool isNonVirtualChildDimensionType()
        {
            return dimensionTypeRole == DimensionTypeRoles.TimeRoleId || dimensionTypeRole == DimensionTypeRoles.FrequencyRoleId
                || dimensionTypeRole == DimensionTypeRoles.CurrencyRoleId || dimensionTypeRole == DimensionTypeRoles.MeasureRoleId;
        }

        public string getDimensionDisplayString(DimensionDisplayMode mode)
        {
            switch (mode)
            {
                case DimensionDisplayMode.Code: return dimensionTypeCode;
                case DimensionDisplayMode.Description: return string.IsNullOrEmpty(dimensionTypeDescription) ? dimensionTypeName : dimensionTypeDescription;
                case DimensionDisplayMode.All: return dimensionTypeCode + " - " + dimensionTypeName;
                default: return string.IsNullOrEmpty(dimensionTypeName) ? dimensionTypeCode : dimensionTypeName;
            }
        }

        /// <summary>The dimension's name in a member display mode (codes show the code, descriptions the description).</summary>
        public string getDimensionDisplayString(DisplayMode mode)
        {
            switch (mode)
            {
                case DisplayMode.Code: return getDimensionDisplayString(DimensionDisplayMode.Code);
                case DisplayMode.Description: case DisplayMode.DescriptionCode: return getDimensionDisplayString(DimensionDisplayMode.Description);
                case DisplayMode.CodeName: case DisplayMode.CODE_WITH_DESCRIPTION: return getDimensionDisplayString(DimensionDisplayMode.All);
                default: return getDimensionDisplayString(DimensionDisplayMode.Name);
            }
        }

        public virtual Member getMember(int id)
        {
            if (_byId.TryGetValue(id, out Member m)) return m;
            if (id < 0 && _byId.TryGetValue(-id, out Member parent)) return getVirtualChild(parent);
            return null;
        }

        public virtual Member getMember(string code)
        {
            if (code != null && _byCode.TryGetValue(code, out Member m)) return m;
            // A rollup's code with the virtual child suffix names its own value.
            if (code != null && code.EndsWith(Constants.VirtualChild_Suffix, StringComparison.OrdinalIgnoreCase))
                return getVirtualChild(getMember(code.Substring(0, code.Length - Constants.VirtualChild_Suffix.Length)));
            return null;
        }

        private readonly Dictionary<int, Member> _virtualChildren = new Dictionary<int, Member>();

        /// <summary>The virtual child of a rollup: the rollup's own value (id: the negative id).</summary>
        public Member getVirtualChild(Member parent)
        {
            if (parent == null || !hasChildren(parent) || isNonVirtualChildDimensionType()) return null;
            if (!_virtualChildren.TryGetValue(parent.Id, out Member vc))
            {
                vc = parent is AccountMember am
                    ? new AccountMember(Member.getVCMemberID(parent.Id), parent.Code + Constants.VirtualChild_Suffix, parent.Name, parent.Description, parent.dimensionDTO, am.accountType)
                    : new Member(Member.getVCMemberID(parent.Id), parent.Code + Constants.VirtualChild_Suffix, parent.Name, parent.Description, parent.dimensionDTO);
                _virtualChildren[parent.Id] = vc;
            }
            return vc;
        }

        public int getReadDefaultMemberID() { return _readDefaultId != 0 ? _readDefaultId : (_roots.Count > 0 ? _roots[0].Id : 0); }
        public int getWriteDefaultMemberID() { return _writeDefaultId != 0 ? _writeDefaultId : getReadDefaultMemberID(); }
        public Member getReadDefault() { return getMember(getReadDefaultMemberID()); }
        public Member getWriteDefault() { return getMember(getWriteDefaultMemberID()); }

        /// <summary>Names of the members are loaded with the hierarchy; nothing is left to fetch.</summary>
        public void fetchMemberStrings(int[] memberIds) { }

        public bool hasChildren(Member m) { return m != null && _children.ContainsKey(m.Id); }

        public Member getParent(Member m)
        {
            if (m == null) return null;
            if (m.Id < 0) return getMember(-m.Id);
            return _parent.TryGetValue(m.Id, out Member p) ? p : null;
        }

        public Member[] getChildren(Member m)
        {
            return m != null && _children.TryGetValue(m.Id, out var list) ? list.ToArray() : new Member[0];
        }

        public int getLevel(Member m)
        {
            int level = 0;
            for (Member p = getParent(m); p != null; p = getParent(p)) level++;
            return level;
        }

        public bool isDescendant(Member m, Member ancestor)
        {
            for (Member p = getParent(m); p != null; p = getParent(p)) if (p.Id == ancestor.Id) return true;
            return false;
        }

        /// <summary>All members (recurse) or the top members, in hierarchy order (reverse: bottom-up).</summary>
        public virtual Member[] getMembers(bool recurse, bool reverse)
        {
            List<Member> list = new List<Member>();
            foreach (Member r in _roots)
            {
                list.Add(r);
                if (recurse) addDescendants(r, list);
            }
            if (reverse) list.Reverse();
            return list.ToArray();
        }

        /// <summary>The children of a member, or all its descendants (recurse).</summary>
        public virtual Member[] getMembers(Member parent, bool recurse, bool reverse)
        {
            List<Member> list = new List<Member>();
            if (parent == null) return getMembers(recurse, reverse);
            foreach (Member c in getChildren(parent))
            {
                list.Add(c);
                if (recurse) addDescendants(c, list);
            }
            if (reverse) list.Reverse();
            return list.ToArray();
        }

        private void addDescendants(Member m, List<Member> list)
        {
            foreach (Member c in getChildren(m)) { list.Add(c); addDescendants(c, list); }
        }

        public Member[] getLeaves(Member m)
        {
            if (!hasChildren(m)) return new[] { m };
            return getMembers(m, true, false).Where(x => !hasChildren(x)).ToArray();
        }

        public Member[] getMembersOfSameLevel(Member m)
        {
            int level = getLevel(m);
            return getMembers(true, false).Where(x => getLevel(x) == level).ToArray();
        }

        public int[] getUserReadableMemberIdsForAPI()
        {
            return _members.Where(m => readableMemberIds == null || readableMemberIds.Contains(m.Id)).Select(m => m.Id).ToArray();
        }

        public bool isReadable(Member m) { return m == null || readableMemberIds == null || readableMemberIds.Contains(Math.Abs(m.Id)); }

        /// <summary>Fills a tree (HierarchicalMemberInfo) of the hierarchy's members under root (null: the top members).</summary>
        public void fillMembersAsTree(MembersAsTreeRequest request, Member root, DisplayMode mode)
        {
            if (request == null || request.collection == null) return;
            IEnumerable<Member> top = root == null ? _roots : (IEnumerable<Member>)new[] { root };
            foreach (Member m in top)
            {
                var info = toTreeInfo(m, mode, request, null);
                if (info != null) request.collection.Add(info);
            }
        }

        private HierarchicalMemberInfo toTreeInfo(Member m, DisplayMode mode, MembersAsTreeRequest req, HierarchicalMemberInfo parent)
        {
            if ((req.memberRequestExclusion & 1) != 0 && m.isVirtual()) return null;
            if ((req.memberRequestExclusion & 2) != 0 && !m.isServer()) return null;
            if (!isReadable(m)) return null;
            var info = new HierarchicalMemberInfo(m, m.getDisplayString(mode), parent);
            foreach (Member c in getChildren(m))
            {
                var ci = toTreeInfo(c, mode, req, info);
                if (ci != null) info.children.Add(ci);
            }
            return info;
        }

        public override string getDisplayString(DisplayMode mode)
        {
            return base.getDisplayString(mode);
        }
    }

    /// <summary>A member as a node of a member tree (rank and filter dialogs).</summary>
    public class HierarchicalMemberInfo
    {
        public Member member;
        public string displayString;
        public HierarchicalMemberInfo parent;
        public ObservableCollection<HierarchicalMemberInfo> children = new ObservableCollection<HierarchicalMemberInfo>();
        public bool isSelected;
        public bool isExpanded;

        public HierarchicalMemberInfo() { }
        public HierarchicalMemberInfo(Member member, string displayString, HierarchicalMemberInfo parent)
        {
            this.member = member; this.displayString = displayString; this.parent = parent;
        }

        public override string ToString() { return displayString; }
    }

    /// <summary>A hierarchy of the values of a member property of another hierarchy's members (e.g. ReportLine of accounts).</summary>
    public class MemberPropertyHierarchy : Hierarchy
    {
        [XmlIgnore] public Hierarchy sourceHierarchy;
        [XmlIgnore] public string propertyName;
        private readonly Dictionary<string, Member> _valueMembers = new Dictionary<string, Member>(StringComparer.Ordinal);
        private Member _na;

        public MemberPropertyHierarchy() { }

        public MemberPropertyHierarchy(Hierarchy source, string propertyName)
            : base(-source.Id * 1000 - Math.Abs((propertyName ?? string.Empty).GetHashCode() % 1000), source.Code + "." + propertyName, propertyName, propertyName, source.dimensionDTO, source.dimensionTypeRole)
        {
            sourceHierarchy = source;
            this.propertyName = propertyName;
            cube = source.cube;
            _na = new Member(Constants.FMSMemberPropertyNAID, Constants.FMSMemberPropertyNACode, "N/A", "No value", source.dimensionDTO) { memberPropertyValue = true };
            addMember(_na, null);
            int next = 1;
            foreach (Member m in source.getMembers(true, false))
            {
                string v = m.getProperty(propertyName);
                if (v == null || _valueMembers.ContainsKey(v)) continue;
                Member pv = new Member(-(1000000 + Math.Abs(Id) * 1000 + next++), v, v, v, source.dimensionDTO) { memberPropertyValue = true };
                _valueMembers[v] = pv;
                addMember(pv, null);
            }
        }

        public override HierarchyType getHierarchyType() { return HierarchyType.MEMBER_PROPERTY_HIERARCHY_TYPE; }

        /// <summary>The property-value member of a member of the source hierarchy (the N/A member when it has none).</summary>
        public Member getMemberPropertyValue(Member m)
        {
            string v = m?.getProperty(propertyName);
            return v != null && _valueMembers.TryGetValue(v, out Member pv) ? pv : _na;
        }
    }

    /// <summary>
    /// A hierarchy whose members the client narrows (allocation targets): per member, a list of children of its own
    /// instead of the base hierarchy's. Subclasses set the lists in overrideMembers (called once, when first asked)
    /// and say which member kinds the member requests leave out.
    /// </summary>
    public class HierarchyOverride
    {
        protected Hierarchy _hierarchy;
        private readonly Dictionary<int, List<int>> _children = new Dictionary<int, List<int>>();
        private int _current;
        private bool _overridden, _overriding;

        public HierarchyOverride(Hierarchy hierarchy) { _hierarchy = hierarchy; }

        public Hierarchy hierarchy { get { return _hierarchy; } }

        /// <summary>Bits of members the member request leaves out (see MembersAsTreeRequest.memberRequestExclusion).</summary>
        protected virtual int getHierarchyMemberRequestFilters() { return 0; }

        public int getMemberRequestFilters() { return getHierarchyMemberRequestFilters(); }

        /// <summary>Sets the children lists (setChildren); the default overrides nothing.</summary>
        protected virtual void overrideMembers() { }

        private void ensure()
        {
            if (_overridden || _overriding) return;
            _overriding = true;
            try { overrideMembers(); } finally { _overriding = false; _overridden = true; }
        }

        /// <summary>The children of a member: its own list when overridden, else the base hierarchy's.</summary>
        public List<int> getChildren(int memberId)
        {
            ensure();
            _current = memberId;
            if (_children.TryGetValue(memberId, out var list)) return list;
            Member m = _hierarchy?.getMember(memberId);
            return m == null ? new List<int>() : _hierarchy.getChildren(m).Select(c => c.Id).ToList();
        }

        /// <summary>Sets the children of the member last asked for through getChildren.</summary>
        public void setChildren(List<int> children) { _children[_current] = children ?? new List<int>(); }

        public void setChildren(int memberId, List<int> children) { _children[memberId] = children ?? new List<int>(); }

        /// <summary>The members the override keeps (the overridden members and their children), or null when none.</summary>
        public HashSet<int> getOverriddenMembers()
        {
            ensure();
            if (_children.Count == 0) return null;
            HashSet<int> ids = new HashSet<int>();
            foreach (var kv in _children) { ids.Add(kv.Key); foreach (int c in kv.Value) ids.Add(c); }
            return ids;
        }
    }

    /// <summary>A crossing element: a member of a hierarchy.</summary>
    public class TupleHM
    {
        public Hierarchy hierarchy;
        public Member member;
        /// <summary>The label the member had where the crossing came from (header text), if any.</summary>
        public string label;

        public TupleHM() { }

        public TupleHM(Member member, Hierarchy hierarchy, string label)
        {
            this.member = member; this.hierarchy = hierarchy; this.label = label;
        }

        public override bool Equals(object obj)
        {
            TupleHM t = obj as TupleHM;
            if (t == null) return false;
            return (t.hierarchy?.dimensionTypeId ?? 0) == (hierarchy?.dimensionTypeId ?? 0) && (t.member?.Id ?? 0) == (member?.Id ?? 0);
        }

        public override int GetHashCode() { return (hierarchy?.dimensionTypeId ?? 0) * 397 ^ (member?.Id ?? 0); }

        public override string ToString() { return (hierarchy?.dimensionTypeCode ?? "?") + "=" + (member?.Code ?? "?"); }
    }

    /// <summary>
    /// A cell's crossing: one member per dimension. Kept as dimension ids, member ids and codes, so it reads back
    /// from XML without metadata; getTuples resolves it against a cube.
    /// </summary>
    public class Crossing : Com.Sas.Ses.OfficeIntegration.View.CalculatedValue
    {
        public int[] dimensionIds = new int[0];
        public int[] memberIds = new int[0];
        public string cubeCode;
        [XmlIgnore] public TupleHM[] tuples;

        public Crossing() { }

        public Crossing(TupleHM[] tuples, Query query) : this(tuples, query?.cube) { }

        public Crossing(TupleHM[] tuples, Cube cube)
        {
            set(tuples);
            cubeCode = cube?.Code;
        }

        /// <summary>excludeNoData: leave out the crossing elements of dimensions without a member.</summary>
        public Crossing(TupleHM[] tuples, Query query, bool excludeNoData)
            : this(excludeNoData && tuples != null ? tuples.Where(t => t != null && t.member != null).ToArray() : tuples, query) { }

        public Crossing(int[] dimensionIds, int[] memberIds, Query query)
        {
            this.dimensionIds = (int[])(dimensionIds ?? new int[0]).Clone();
            this.memberIds = (int[])(memberIds ?? new int[0]).Clone();
            cubeCode = query?.cube?.Code;
            Cube cube = query?.cube;
            if (cube != null) set(cube.getTuples(this.dimensionIds, this.memberIds));
        }

        private void set(TupleHM[] t)
        {
            tuples = t ?? new TupleHM[0];
            dimensionIds = tuples.Select(x => x?.hierarchy?.dimensionTypeId ?? 0).ToArray();
            memberIds = tuples.Select(x => x?.member?.Id ?? 0).ToArray();
            crossingCodes = string.Join(Constants.Key_Separator, tuples.Select(x => (x?.hierarchy?.dimensionTypeCode ?? "") + "=" + (x?.member?.Code ?? "")));
        }

        public TupleHM[] getTuples(Cube cube)
        {
            if (tuples != null && tuples.Length == dimensionIds.Length && (cube == null || tuples.All(t => t?.hierarchy?.cube == null || t.hierarchy.cube == cube)))
                return tuples;
            if (cube == null) return tuples ?? new TupleHM[0];
            tuples = cube.getTuples(dimensionIds, memberIds);
            return tuples;
        }

        public TupleHM[] getTuples(Query query) { return getTuples(query?.cube); }

        /// <summary>Same members in every dimension of the other crossing that this one has (a calculated value by its crossing codes).</summary>
        public bool equals(Com.Sas.Ses.OfficeIntegration.View.CalculatedValue cv, Query query)
        {
            Crossing other = cv as Crossing;
            if (other == null)
            {
                if (cv == null || cv.crossingCodes == null || crossingCodes == null) return false;
                var mine = new HashSet<string>(crossingCodes.Split(new[] { Constants.Key_Separator }, StringSplitOptions.RemoveEmptyEntries));
                return mine.SetEquals(cv.crossingCodes.Split(new[] { Constants.Key_Separator }, StringSplitOptions.RemoveEmptyEntries));
            }
            if (dimensionIds.Length != other.dimensionIds.Length) return false;
            for (int i = 0; i < dimensionIds.Length; i++)
            {
                int j = Array.IndexOf(other.dimensionIds, dimensionIds[i]);
                if (j < 0 || other.memberIds[j] != memberIds[i]) return false;
            }
            return true;
        }

        public int getMemberId(int dimensionId)
        {
            int i = Array.IndexOf(dimensionIds, dimensionId);
            return i < 0 ? 0 : memberIds[i];
        }
    }

    /// <summary>Converts crossing strings (dimension=member pairs by id) to codes; frequencies between client and server codes.</summary>
    public static class CrossingConvert
    {
        public static bool convertIdToCode(string idCrossing, Query query, CrossingStringType type, out string codeCrossing)
        {
            codeCrossing = null;
            if (string.IsNullOrEmpty(idCrossing) || query?.cube == null) return false;
            List<string> parts = new List<string>();
            foreach (string pair in idCrossing.Split(new[] { Constants.Key_Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=');
                if (kv.Length != 2 || !int.TryParse(kv[0], out int dimId) || !int.TryParse(kv[1], out int memId)) return false;
                Hierarchy h = query.cube.getHierarchyByDimensionType(dimId);
                Member m = h?.getMember(memId);
                if (m == null) return false;
                parts.Add(type == CrossingStringType.CodeCrossing ? h.dimensionTypeCode + "=" + m.Code : m.Code);
            }
            codeCrossing = string.Join(Constants.Key_Separator, parts);
            return true;
        }

        /// <summary>Frequency codes: the client's name of the frequency dimension to the server's and back.</summary>
        public static string convertFrequency(string crossing, Query query, CrossingStringType type)
        {
            if (crossing == null) return null;
            return crossing.Replace(Constants.Frequency_Dimension_Code_Client + "=", Constants.Frequency_Dimension_Code_Server + "=");
        }
    }

    public enum CrossingStringType { CODE = 0, CodeCrossing = 1, ID = 2 }

    /// <summary>A named value of the user (workbook parameter given by the server).</summary>
    public class NamedValue
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string nvalue;
    }

    /// <summary>A member property of a table's header (the hierarchy it reads from).</summary>
    public interface IMemberProperty
    {
        Hierarchy serverHierarchy { get; }
    }
}
