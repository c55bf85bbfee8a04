// Client framework, model: allocation weighting. For each server dimension of a table's crossing, the
// member the allocation weights are read at, and whether the user may change it.
using System;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.View;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>One dimension of an allocation weighting: its hierarchy and the member the weights are read at.</summary>
    public class AllocHierarchyMember
    {
        public readonly Hierarchy hierarchy;
        public Member member;
        /// <summary>True for the dimension the form targets (its members are what gets allocated to).</summary>
        public readonly bool targetCube;
        /// <summary>Whether the user may change the member of this dimension when weighting.</summary>
        public bool allowEdits;

        public AllocHierarchyMember(Table table, Hierarchy hierarchy, Member member, bool targetCube)
        {
            this.hierarchy = hierarchy;
            this.member = member;
            this.targetCube = targetCube;
            // the table's choice once its weighting is kept (a model chosen), else the target dimension
            AutomaticAllocation kept = table == null ? null : table.automaticAllocation;
            allowEdits = kept != null && !string.IsNullOrEmpty(kept.cubeCode) ? kept.editableDimTypeCodes.Any(d => d.code == hierarchy.dimensionTypeCode) : targetCube;
        }

        /// <summary>The member as the table's automatic allocation keeps it: dimension type code = member code.</summary>
        protected string specification()
        {
            return hierarchy.dimensionTypeCode + "=" + member.Code;
        }

        /// <summary>Records the member in the table's automatic allocation (unless the user may change it).</summary>
        public virtual void updateTableMembersSpecified(Table table)
        {
            if (table == null || hierarchy == null || member == null || allowEdits)
                return;
            string spec = specification();
            table.automaticAllocation.specifiedMembers.RemoveAll(s => s.StartsWith(hierarchy.dimensionTypeCode + "=", StringComparison.Ordinal));
            table.automaticAllocation.specifiedMembers.Add(spec);
        }
    }

    /// <summary>The time dimension of an allocation weighting: it also bounds the number of periods weighted.</summary>
    public class AllocHierarchyTimeMember : AllocHierarchyMember
    {
        public AllocHierarchyTimeMember(Table table, Hierarchy hierarchy, Member member, bool targetCube)
            : base(table, hierarchy, member, targetCube)
        {
        }

        /// <summary>Records the member, and the number of base periods under it as the periods weighted.</summary>
        public override void updateTableMembersSpecified(Table table)
        {
            base.updateTableMembersSpecified(table);
            if (table == null || hierarchy == null || member == null)
                return;
            int periods = Math.Max(1, hierarchy.getLeaves(member).Length);
            table.automaticAllocation.numTimePeriods = Math.Min(table.automaticAllocation.numTimePeriods, periods);
        }
    }
}
