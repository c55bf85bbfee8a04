using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>Gives the cube a query runs on.</summary>
    public interface CubeProviderInterface
    {
        Cube getCube();
        Cube getCube(string cubeCode);
    }

    /// <summary>
    /// A model (virtual cube) of the server: its dimensions, each with the hierarchy the cube uses (the dimension's
    /// default) and the dimension's other hierarchies. Loaded from the server (ODCS metadata) when constructed.
    /// </summary>
    public class Cube : ServerEntity
    {
        [XmlIgnore] public int writeableFactSetID;
        [XmlIgnore] public bool isWriteable = true;
        [XmlIgnore] public string reportingCurrencyCode;
        [XmlIgnore] public VCubeDTO DTO;

        private Hierarchy[] _hierarchies = new Hierarchy[0];
        private readonly List<Hierarchy> _allHierarchies = new List<Hierarchy>();
        private readonly Dictionary<string, MemberPropertyHierarchy> _propertyHierarchies = new Dictionary<string, MemberPropertyHierarchy>();

        public Cube() { }

        /// <summary>The cube of the given code, with its metadata read from the server of serverProvider.</summary>
        public Cube(string cubeCode, ServerProviderInterface serverProvider)
        {
            Code = cubeCode;
            this.serverProvider = serverProvider;
            if (serverProvider != null) serverProvider.loadCubeMetadata(this);
        }

        /// <summary>The hierarchies the cube uses, one per dimension.</summary>
        public Hierarchy[] hierarchies
        {
            get { return _hierarchies; }
            set { _hierarchies = value ?? new Hierarchy[0]; foreach (Hierarchy h in _hierarchies) if (h != null) h.cube = this; }
        }

        /// <summary>Adds a hierarchy of one of the cube's dimensions (used: the one of the cube for that dimension).</summary>
        public void addHierarchy(Hierarchy h, bool used)
        {
            if (h == null) return;
            h.cube = this;
            _allHierarchies.Add(h);
            if (used)
            {
                var list = _hierarchies.ToList();
                list.RemoveAll(x => x.dimensionTypeId == h.dimensionTypeId);
                list.Add(h);
                _hierarchies = list.ToArray();
            }
        }

        public Hierarchy[] getAllHierarchies() { return _allHierarchies.Count > 0 ? _allHierarchies.ToArray() : _hierarchies; }

        public Hierarchy getHierarchyByDimensionType(int dimensionTypeId)
        {
            return _hierarchies.FirstOrDefault(h => h.dimensionTypeId == dimensionTypeId);
        }

        public Hierarchy getHierarchyByDimensionTypeCode(string dimensionTypeCode)
        {
            return _hierarchies.FirstOrDefault(h => string.Equals(h.dimensionTypeCode, dimensionTypeCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A hierarchy by its code or id among all the dimensions' hierarchies.</summary>
        public Hierarchy getHierarchy(string code)
        {
            return getAllHierarchies().FirstOrDefault(h => string.Equals(h.Code, code, StringComparison.OrdinalIgnoreCase))
                ?? getHierarchyByDimensionTypeCode(code);
        }

        public Hierarchy getHierarchyById(int id) { return getAllHierarchies().FirstOrDefault(h => h.Id == id); }

        private Hierarchy byRole(int role) { return _hierarchies.FirstOrDefault(h => h.dimensionTypeRole == role); }

        public Hierarchy getAccountHierarchy() { return byRole(DimensionTypeRoles.AccountRoleId); }
        public Hierarchy getTimeHierarchy() { return byRole(DimensionTypeRoles.TimeRoleId); }
        public Hierarchy getCurrencyHierarchy() { return byRole(DimensionTypeRoles.CurrencyRoleId); }
        public Hierarchy getFrequencyHierarchy() { return byRole(DimensionTypeRoles.FrequencyRoleId); }
        public Hierarchy getSourceHierarchy() { return byRole(DimensionTypeRoles.SourceRoleId); }
        public Hierarchy getMeasureHierarchy() { return byRole(DimensionTypeRoles.MeasureRoleId); }
        /// <summary>The analysis dimension (a pivot's data field): the measure-role (3) dimension, as the data table's callers
        /// take role 3 for it, else an analysis-role dimension, else the accounts.</summary>
        public Hierarchy getAnalysisHierarchy() { return byRole(DimensionTypeRoles.MeasureRoleId) ?? byRole(DimensionTypeRoles.AnalysisRoleId) ?? getAccountHierarchy(); }

        /// <summary>The hierarchy of the form set's target dimension (the user's target provider).</summary>
        public Hierarchy getTargetHierarchy()
        {
            TargetProviderInterface tpi = serverProvider?.getTPI();
            if (tpi == null) return null;
            return getHierarchyByDimensionType(tpi.getTargetDimension());
        }

        public Hierarchy[] getVisibleHierarchies() { return _hierarchies.Where(h => !h.isFilter()).ToArray(); }

        /// <summary>A hierarchy of the values of a member property of a hierarchy's members (made once per property).</summary>
        public MemberPropertyHierarchy getMemberPropertyHierarchy(Hierarchy h, string propertyName)
        {
            if (h == null || propertyName == null) return null;
            string key = h.Id + "." + propertyName;
            if (!_propertyHierarchies.TryGetValue(key, out MemberPropertyHierarchy mph))
                _propertyHierarchies[key] = mph = new MemberPropertyHierarchy(h, propertyName);
            return mph;
        }

        /// <summary>The crossing of the given members by dimension id (a member id of 0 or an unknown dimension is left out).</summary>
        public TupleHM[] getTuples(int[] dimensionIds, int[] memberIds)
        {
            List<TupleHM> list = new List<TupleHM>();
            for (int i = 0; dimensionIds != null && i < dimensionIds.Length && memberIds != null && i < memberIds.Length; i++)
            {
                Hierarchy h = getHierarchyByDimensionType(dimensionIds[i]);
                Member m = h?.getMember(memberIds[i]);
                if (m != null) list.Add(new TupleHM(m, h, string.Empty));
            }
            return list.ToArray();
        }

        /// <summary>Member names come with the metadata; the requested codes are checked to be known.</summary>
        public void fetchMemberStrings(object unused, Dictionary<int, List<string>> codesByDimensionType, object unused2, Dictionary<int, MetaDataEntity.DisplayMode> modes)
        {
            if (codesByDimensionType == null) return;
            foreach (var kv in codesByDimensionType)
            {
                Hierarchy h = getHierarchyByDimensionType(kv.Key);
                if (h == null) continue;
                foreach (string code in kv.Value)
                    if (h.getMember(code) == null)
                        Global.DebugMessage("Cube " + Code + ": member " + code + " of " + h.dimensionTypeCode + " is unknown.", Global.DebugMessageLevel.WARNING);
            }
        }

        /// <summary>The cube-wide part of the write check: read-only cubes and read-only users write nothing.</summary>
        public Constants.MemberWriteability fastCubeWritabilityChecks()
        {
            if (!isWriteable || writeableFactSetID <= 0) return Constants.MemberWriteability.NON_WRITEABLE;
            User u = serverProvider?.getTPI() as User;
            if (u != null && u.readOnly) return Constants.MemberWriteability.NON_WRITEABLE;
            foreach (Hierarchy h in _hierarchies) if (h is ClientDetailHierarchy) return Constants.MemberWriteability.writPsARowGp;
            return Constants.MemberWriteability.Default;
        }

        /// <summary>Whether the crossing has a detail line the user added and has not yet saved.</summary>
        public bool hasNewlyAddedDetailMember(TupleHM[] tuples)
        {
            return tuples != null && tuples.Any(t => t?.member != null && t.hierarchy is ClientDetailHierarchy && t.member.clientMember);
        }

        /// <summary>
        /// Whether a crossing can be written: the cube-wide checks, then each member (rollups only when parents are
        /// writable, the target dimension's members of the user's target only).
        /// </summary>
        public Constants.MemberWriteability getCellWriteability(TupleHM[] tuples, bool parentsAreWritable = false, bool isEnforceCellWriteability = true)
        {
            Constants.MemberWriteability mw = fastCubeWritabilityChecks();
            if (mw == Constants.MemberWriteability.NON_WRITEABLE) return mw;
            if (mw == Constants.MemberWriteability.writPsARowGp && hasNewlyAddedDetailMember(tuples)) return Constants.MemberWriteability.Default;
            TargetProviderInterface tpi = serverProvider?.getTPI();
            foreach (TupleHM t in tuples ?? new TupleHM[0])
            {
                if (t?.hierarchy == null || t.member == null) continue;
                if (t.member.isClientCalculatedMember()) return Constants.MemberWriteability.REPLACED_BY_CLIENT_CALC_MBR;
                if (t.hierarchy.hasChildren(t.member) && !parentsAreWritable) return Constants.MemberWriteability.NON_WRITEABLE;
                Constants.MemberWriteability m = Query.getMemberWriteability(this, t.hierarchy, t.member, tpi);
                if (m != Constants.MemberWriteability.Default) return m;
            }
            return Constants.MemberWriteability.Default;
        }
    }

    /// <summary>The client's hierarchy of a supplemental table's detail lines (server lines and lines the user adds).</summary>
    public class ClientDetailHierarchy : Hierarchy
    {
        private readonly Dictionary<int, SupplementalDataDetailMember> _details = new Dictionary<int, SupplementalDataDetailMember>();

        public ClientDetailHierarchy() { }
        public ClientDetailHierarchy(int id, string code, string name, string description, DimensionDTO dimension)
            : base(id, code, name, description, dimension, 0) { }

        public override bool isServer() { return false; }
        public override HierarchyType getHierarchyType() { return HierarchyType.CLIENT_HIERARCHY_TYPE; }

        /// <summary>Adds a detail line as a member of the hierarchy.</summary>
        public void addDetailMember(Member m, SupplementalDataDetailMember detail, Member parent)
        {
            addMember(m, parent);
            if (m != null && detail != null) _details[m.Id] = detail;
        }

        public SupplementalDataDetailMember getSupplementalDataDetailMember(Member m)
        {
            return m != null && _details.TryGetValue(m.Id, out var d) ? d : null;
        }

        public SupplementalDataDetailMember[] detailMembers { get { return _details.Values.ToArray(); } }
    }

    /// <summary>The client's hierarchy of a supplemental table's measures (its columns).</summary>
    public class ClientMeasureHierarchy : Hierarchy
    {
        private readonly Dictionary<int, SupplementalDataMeasureMember> _measures = new Dictionary<int, SupplementalDataMeasureMember>();

        public ClientMeasureHierarchy() { }
        public ClientMeasureHierarchy(int id, string code, string name, string description, DimensionDTO dimension)
            : base(id, code, name, description, dimension, DimensionTypeRoles.MeasureRoleId) { }

        public override bool isServer() { return false; }
        public override HierarchyType getHierarchyType() { return HierarchyType.CLIENT_HIERARCHY_TYPE; }

        public void addMeasureMember(Member m, SupplementalDataMeasureMember measure)
        {
            addMember(m, null);
            if (m != null && measure != null) _measures[m.Id] = measure;
        }

        public SupplementalDataMeasureMember[] getSupplementalDataMeasureMembers() { return _measures.Values.ToArray(); }

        public SupplementalDataMeasureMember getSupplementalDataMeasureMember(Member m)
        {
            return m != null && _measures.TryGetValue(m.Id, out var d) ? d : null;
        }
    }
}
