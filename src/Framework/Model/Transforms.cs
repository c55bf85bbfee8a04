using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Dialogs;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>
    /// A transform of a query's slices (rows, or columns): the slices are judged by their values at the slice of
    /// the other axis named by measure (dimension=member codes, as Crossing.crossingCodes). The base keeps a data
    /// filter: slices whose value compares true with compareValue stay.
    /// </summary>
    [XmlInclude(typeof(SortSliceTransform)), XmlInclude(typeof(RankSliceTransform))]
    public class SliceTransforms
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public Constants.Axis axis = Constants.Axis.Rows;
        /// <summary>The other axis's slice whose values decide (crossing codes); empty: the first one.</summary>
        [XmlAttribute] public string measure;
        /// <summary>For a filter: "&gt;", "&gt;=", "&lt;", "&lt;=", "=", "&lt;&gt;".</summary>
        [XmlAttribute] public string comparison;
        [XmlAttribute] public double compareValue;

        /// <summary>Index of the other axis's slice named by measure (its tuple codes are all in measure; of those the
        /// deepest, as the measure holds a cell's members and their superiors), or -1.</summary>
        public int measureIndex(QueryResult r, List<int> others, bool rowsAreSlices)
        {
            if (others.Count == 0) return -1;
            if (string.IsNullOrEmpty(measure)) return others[0];
            HashSet<string> codes = new HashSet<string>(measure.Split(new[] { Constants.Key_Separator }, StringSplitOptions.RemoveEmptyEntries));
            int found = -1, foundDepth = -1;
            foreach (int o in others)
            {
                TupleHM[] t = rowsAreSlices ? r.columnTuples[o] : r.rowTuples[o];
                if (t.Length == 0 || !t.All(x => codes.Contains((x.hierarchy?.dimensionTypeCode ?? "") + "=" + (x.member?.Code ?? "")))) continue;
                int depth = 0;
                foreach (TupleHM x in t)
                    for (Member p = x.member == null || x.hierarchy == null ? null : x.hierarchy.getParent(x.member); p != null; p = x.hierarchy.getParent(p)) depth++;
                if (depth > foundDepth) { found = o; foundDepth = depth; }
            }
            return found;
        }

        protected static double? valueAt(QueryResult r, int slice, int other, bool rowsAreSlices)
        {
            object v = rowsAreSlices ? r.values[slice, other] : r.values[other, slice];
            return v is double d ? d : (double?)null;
        }

        /// <summary>The slices (indices) that remain, in order.</summary>
        public virtual List<int> apply(QueryResult r, List<int> slices, List<int> others, bool rowsAreSlices)
        {
            int m = measureIndex(r, others, rowsAreSlices);
            if (m < 0 || string.IsNullOrEmpty(comparison)) return slices;
            return slices.Where(s => { double? v = valueAt(r, s, m, rowsAreSlices); return v.HasValue && compare(v.Value); }).ToList();
        }

        private bool compare(double v)
        {
            switch (comparison)
            {
                case ">": return v > compareValue;
                case ">=": return v >= compareValue;
                case "<": return v < compareValue;
                case "<=": return v <= compareValue;
                case "<>": case "!=": return v != compareValue;
                default: return v == compareValue;
            }
        }

        /// <summary>True when the accounts on the other axis make the transform meaningless (several accounts mixed
        /// in the measure slice: values of different accounts are not comparable).</summary>
        public bool isTransformInvalidatedByOppAxisAccounts()
        {
            if (string.IsNullOrEmpty(measure)) return false;
            return measure.Split(new[] { Constants.Key_Separator }, StringSplitOptions.RemoveEmptyEntries)
                .Count(p => p.StartsWith("ACCOUNT=", StringComparison.OrdinalIgnoreCase)) > 1;
        }
    }

    /// <summary>Sorts the rows by their values at the measure column (within the groups of the outer row hierarchies
    /// when orderByDimensionTypeCode names an inner one).</summary>
    public class SortSliceTransform : SliceTransforms
    {
        public enum Operation { ASCENDING = 0, ASC = 0, Up = 0, DESCENDING = 1, DESC = 1, Down = 1 }

        [XmlAttribute] public Operation sortOperationEnum;
        [XmlAttribute] public string orderByDimensionTypeCode;

        public SortSliceTransform() { name = "Sort"; }

        public override List<int> apply(QueryResult r, List<int> slices, List<int> others, bool rowsAreSlices)
        {
            int m = measureIndex(r, others, rowsAreSlices);
            if (m < 0) return slices;
            int groupLen = 0;
            if (!string.IsNullOrEmpty(orderByDimensionTypeCode) && slices.Count > 0)
            {
                TupleHM[] first = rowsAreSlices ? r.rowTuples[slices[0]] : r.columnTuples[slices[0]];
                groupLen = Math.Max(0, Array.FindIndex(first, t => string.Equals(t.hierarchy?.dimensionTypeCode, orderByDimensionTypeCode, StringComparison.OrdinalIgnoreCase)));
            }
            Func<int, string> group = s =>
            {
                TupleHM[] t = rowsAreSlices ? r.rowTuples[s] : r.columnTuples[s];
                return QueryResult.sliceKey(t.Take(groupLen).ToArray());
            };
            bool desc = sortOperationEnum == Operation.DESCENDING;
            List<int> result = new List<int>();
            foreach (var g in slices.GroupBy(group))
            {
                var items = g.Select((s, i) => new { s, i, v = valueAt(r, s, m, rowsAreSlices) }).ToList();
                // Slices without a value go last, in their order.
                var sorted = desc ? items.OrderBy(x => x.v.HasValue ? 0 : 1).ThenByDescending(x => x.v ?? 0).ThenBy(x => x.i)
                                  : items.OrderBy(x => x.v.HasValue ? 0 : 1).ThenBy(x => x.v ?? 0).ThenBy(x => x.i);
                result.AddRange(sorted.Select(x => x.s));
            }
            return result;
        }
    }

    /// <summary>Keeps the count slices with the largest (top) or smallest values at the measure slice, in rank order.</summary>
    public class RankSliceTransform : SliceTransforms
    {
        [XmlAttribute] public int count = 10;
        [XmlAttribute] public bool top = true;

        public RankSliceTransform() { name = "Rank"; }

        public override List<int> apply(QueryResult r, List<int> slices, List<int> others, bool rowsAreSlices)
        {
            int m = measureIndex(r, others, rowsAreSlices);
            if (m < 0) return slices;
            var valued = slices.Select(s => new { s, v = valueAt(r, s, m, rowsAreSlices) }).Where(x => x.v.HasValue);
            valued = top ? valued.OrderByDescending(x => x.v.Value) : valued.OrderBy(x => x.v.Value);
            return valued.Take(Math.Max(0, count)).Select(x => x.s).ToList();
        }
    }

    /// <summary>A rank as a table keeps it; getXMLForm gives the query's form of it.</summary>
    public static class RankTableSliceTransform
    {
        public static RankSliceTransform getXMLForm(RankSliceTransform rank, Com.Sas.Ses.OfficeIntegration.View.Table table)
        {
            if (rank == null) return null;
            return rank.deepCopyViaXML();
        }
    }

    /// <summary>A rank checked against a query: the ranked axis must exist and the measure slice must be on the other axis.</summary>
    public class RankQuerySliceTransform
    {
        private readonly Query _query;
        private readonly RankSliceTransform _rank;

        public RankQuerySliceTransform(Query query, RankSliceTransform rank) { _query = query; _rank = rank; }

        /// <summary>The chunk ranked; false when the rank cannot apply to the query.</summary>
        public bool validate(out QueryChunk rankedChunk)
        {
            rankedChunk = null;
            if (_query == null || _rank == null) return false;
            rankedChunk = _rank.axis == Constants.Axis.Columns ? _query.columnQueryChunk : _query.rowQueryChunk;
            QueryChunk other = _rank.axis == Constants.Axis.Columns ? _query.rowQueryChunk : _query.columnQueryChunk;
            if (rankedChunk == null || rankedChunk.numHierarchies == 0 || _rank.count <= 0) return false;
            if (_rank.isTransformInvalidatedByOppAxisAccounts()) return false;
            if (string.IsNullOrEmpty(_rank.measure) || other == null) return true;
            HashSet<string> dims = new HashSet<string>(other.hierarchies.Select(h => h.dimensionTypeCode), StringComparer.OrdinalIgnoreCase);
            return _rank.measure.Split(new[] { Constants.Key_Separator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')[0]).Any(d => dims.Contains(d));
        }
    }

    /// <summary>The sort shown on a table: its direction and the header cell of the measure sorted by.</summary>
    public class SortInformation
    {
        public SortSliceTransform.Operation operation;
        public Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate measureHeaderCoordinate;

        public SortInformation() { }
        public SortInformation(SortSliceTransform.Operation operation, Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate coordinate)
        {
            this.operation = operation; measureHeaderCoordinate = coordinate;
        }
    }

    /// <summary>A slicer several tables share: the dimension, the table it comes from and the hierarchy.</summary>
    public class SharedSlicer
    {
        [XmlAttribute] public string dimTypeCode;
        [XmlAttribute] public string sourceTableName;
        [XmlAttribute] public string hierarchyCode;

        public SharedSlicer() { }
        public SharedSlicer(string dimTypeCode, string sourceTableName, string hierarchyCode)
        {
            this.dimTypeCode = dimTypeCode; this.sourceTableName = sourceTableName; this.hierarchyCode = hierarchyCode;
        }

        public override bool Equals(object obj)
        {
            return obj is SharedSlicer s && string.Equals(s.dimTypeCode, dimTypeCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.sourceTableName, sourceTableName, StringComparison.Ordinal);
        }

        public override int GetHashCode() { return (dimTypeCode ?? "").ToUpperInvariant().GetHashCode() ^ (sourceTableName ?? "").GetHashCode(); }
    }

    /// <summary>What a cell selector (a form that picks cells in the sheet) works on.</summary>
    public class CellSelectorData
    {
    }

    /// <summary>The user's part of a rank or data filter: the crossing picked in the sheet and where.</summary>
    public class DataFilterUserInfo : CellSelectorData
    {
        public class UserInfo
        {
            public Constants.Axis axisSelected = Constants.Axis.Rows;
            public List<int> excludedDims;
            /// <summary>The crossing as text (what the selector shows).</summary>
            public string selectorString;
            public List<TupleHM> xings = new List<TupleHM>();
            /// <summary>Open the wizard at the comparison step (the crossing is chosen).</summary>
            public bool beginAtComparatorStep;
        }

        public UserInfo userInfo = new UserInfo();
        public FilterSelectorHelperInterface fshi;
        public Query query;
    }

    /// <summary>
    /// A rank or filter being set up for a table: the members to rank or filter by (per dimension), the axes of the
    /// dimensions, the comparison and the values; getRankOrFilter makes the query's transform of it.
    /// </summary>
    public class DataFilterInfo : DataFilterUserInfo
    {
        public bool isFilter;
        public Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> measureMembers;
        public Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> comparatorMembers;
        public Dictionary<string, Constants.Axis> axisInfo;
        public Dictionary<int, bool> orderByHierarchies;
        public Hierarchy.DimensionDisplayMode dimensionDisplayMode;
        /// <summary>The comparison and value of a filter.</summary>
        public string comparison = ">";
        public double compareValue;
        /// <summary>The number of slices a rank keeps, and whether the largest values.</summary>
        public int rankCount = 10;
        public bool top = true;

        public DataFilterInfo() { }

        public DataFilterInfo(bool isFilter, Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> measureMembers,
            Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> comparatorMembers, Dictionary<string, Constants.Axis> axisInfo,
            Dictionary<int, bool> orderByHierarchies, Hierarchy.DimensionDisplayMode dimensionDisplayMode, Query query, FilterSelectorHelperInterface fshi)
        {
            this.isFilter = isFilter;
            this.measureMembers = measureMembers;
            this.comparatorMembers = comparatorMembers;
            this.axisInfo = axisInfo;
            this.orderByHierarchies = orderByHierarchies;
            this.dimensionDisplayMode = dimensionDisplayMode;
            this.query = query;
            this.fshi = fshi;
        }

        /// <summary>Marks the members of the picked crossing as selected in the member trees.</summary>
        public void prepopulateFromTableLocation()
        {
            if (userInfo.xings == null) return;
            foreach (TupleHM t in userInfo.xings)
            {
                if (t?.hierarchy == null || t.member == null || measureMembers == null) continue;
                foreach (var kv in measureMembers)
                    if (kv.Key.dimensionTypeId == t.hierarchy.dimensionTypeId)
                        select(kv.Value, t.member.Id);
            }
        }

        private static void select(IEnumerable<HierarchicalMemberInfo> infos, int memberId)
        {
            foreach (HierarchicalMemberInfo i in infos)
            {
                i.isSelected = i.member != null && i.member.Id == memberId;
                if (i.isSelected) for (var p = i.parent; p != null; p = p.parent) p.isExpanded = true;
                select(i.children, memberId);
            }
        }

        /// <summary>Fills the choices from an existing transform of the table.</summary>
        public void prepopulate(object transform, Com.Sas.Ses.OfficeIntegration.View.Table table)
        {
            SliceTransforms st = transform as SliceTransforms;
            if (st == null) return;
            userInfo.axisSelected = st.axis;
            userInfo.selectorString = st.measure;
            if (st is RankSliceTransform rk) { rankCount = rk.count; top = rk.top; }
            else { comparison = st.comparison ?? comparison; compareValue = st.compareValue; }
        }

        /// <summary>The query's transform: a rank, or a filter.</summary>
        public object getRankOrFilter(Com.Sas.Ses.OfficeIntegration.View.Table table)
        {
            // the measure is the picked cell's slice of the opposite axis: its members on the other axis's hierarchies only
            Query q = table?.getQuery();
            QueryChunk opposite = q == null ? null : userInfo.axisSelected == Constants.Axis.Columns ? q.rowQueryChunk : q.columnQueryChunk;
            string measure = userInfo.xings != null && userInfo.xings.Count > 0
                ? string.Join(Constants.Key_Separator, userInfo.xings.Where(t => opposite == null || opposite.hierarchies.Any(h => h != null && string.Equals(h.code, t.hierarchy?.dimensionTypeCode, StringComparison.OrdinalIgnoreCase)))
                    .Select(t => (t.hierarchy?.dimensionTypeCode ?? "") + "=" + (t.member?.Code ?? "")))
                : userInfo.selectorString;
            if (isFilter)
                return new SliceTransforms { name = "Filter " + comparison + " " + compareValue, axis = userInfo.axisSelected, measure = measure, comparison = comparison, compareValue = compareValue };
            return new RankSliceTransform { name = (top ? "Top " : "Bottom ") + rankCount, axis = userInfo.axisSelected, measure = measure, count = rankCount, top = top };
        }
    }

    /// <summary>A data filter rule of a table being edited (its current filter info, the edit flags).</summary>
    public class DataFilter : DataFilterUserInfo
    {
        public DataFilterInfo currentFilter;
        public bool editRule;
        public bool prepopulateEditedRule;

        public DataFilter() { }
        public DataFilter(DataFilterInfo current, bool editRule)
        {
            currentFilter = current; this.editRule = editRule;
            if (current != null) { userInfo = current.userInfo; fshi = current.fshi; query = current.query; }
        }
    }

    /// <summary>A filter of data items (list views of the add-in).</summary>
    public interface IFilter
    {
        bool isMatch(FilterDataItem item);
    }

    /// <summary>An item a filter looks at: its text and the object it stands for.</summary>
    public class FilterDataItem
    {
        public string text;
        public object item;

        public FilterDataItem() { }
        public FilterDataItem(string text, object item) { this.text = text; this.item = item; }
    }
}
