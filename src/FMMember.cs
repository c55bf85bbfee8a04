/*
 * Wraps one hierarchy member from the model library for COM callers of the add-in, and answers
 * questions about its position, readability, writeability, level and as-of date. Code, name and
 * description are stored at construction. Most query behaviour depends on whether the owning
 * FMHierarchy has a table (_fmTable). With a table, the member reads and edits its entry in the
 * hierarchy's QueryMember array, where a selection rule is stored as an include flag plus rollup
 * and leaf codes "0", "1" or "n". Setting SelectionRule creates or removes that entry, writes the
 * flags, then calls reset to recompute the displayed members. Add and remove also rebuild the
 * query chunk's tree and map. Errors are mostly logged through TraceException or swallowed and
 * turned into defaults such as false, null or -1.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    [ComVisible(true), Guid("1B4FDDB0-CED3-4a63-A317-29F46E51CB1D"), ClassInterface(ClassInterfaceType.None)]
#pragma warning disable CS0618 // Type or member is obsolete
    public class FMMember : FMCollectionElement, _Member
    {
        #region Class Variables/Properties
        /// <summary>
        /// Underlying model member; the pass-through checks such as IsServer, IsVirtual,
        /// IsClientCalculatedMember and Id read it directly.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.Model.Member _member;
        /// <summary>
        /// Owning hierarchy wrapper; its _fmTable field decides whether query-backed behaviour
        /// runs, and it supplies QueryHierarchy, QueryChunk, HierarchyIndex and the member
        /// collection used by getParent.
        /// </summary>
        public FMHierarchy _parent;
        /// <summary>
        /// Code, name and description are read once from the model member; the properties return
        /// these stored values, and Code is the key used to match query entries, displayed members
        /// and parents.
        /// </summary>
        private String _code;
        private String _name;
        private String _description;
        #endregion
        #region Constructor
        /**
         * 
         * @param m type Com.Sas.Ses.OfficeIntegration.Model.Member
         * @param parent type PririTor.FMHierarchy
         */
         public FMMember(Com.Sas.Ses.OfficeIntegration.Model.Member m, FMHierarchy parent)
        {
            // A null model member is accepted: the wrapper is still built, but Code, Name and
            // Description stay null.
            _member = m;
            _parent = parent;
            if (_member != null)
            {
                this._code = _member.Code;
                this._name = _member.Name;
                this._description = _member.Description;
            }
        }
        #endregion

        #region Functions-Helper
        /// <summary>
        /// Asks the hierarchy's query chunk for the displayed members at this hierarchy's index,
        /// with zero as the second index, and scans only the first inner array for an entry with
        /// the same code. Returns false when no code matches.
        /// </summary>
        public bool isDisplayed()
        {
            bool retval;
            int hierIndex = 0;
            // Only need the first member
            Com.Sas.Ses.OfficeIntegration.Model.Member[][] AxesAndMembers = _parent.QueryChunk.getDisplayedHierarchyMembers(_parent.HierarchyIndex, hierIndex, true);

            retval = false;
            for (int i = 0; i < AxesAndMembers[0].Length; i++) // just need the first member
            {
                if (this.Code == AxesAndMembers[0][i].Code)
                {
                    retval = true;
                    break;
                }

            }
            return retval;
        }
        #endregion
        #region Properties
        public String Code
        {
            get
            {
                return _code;
            }
        }
        public String Name
        {
            get
            {
                return _name;
            }
        }
        public String Description
        {
            get
            {
                return _description;
            }
        }
        /// <summary>
        /// Row lookup is delegated to the table, passing both the owning hierarchy and this
        /// instance; -1 is the result when the hierarchy has no table.
        /// </summary>
        public int Row
        {
            get
            {
                int retval = -1;
                FMTable fmtable = _parent._fmTable;
                if (fmtable != null)
                {
                    retval = fmtable.RowLocation(_parent, this); //identity test
                }
                return retval;
            }
        }
        /// <summary>
        /// Works like Row but asks the table for the column location; -1 when there is no table.
        /// </summary>
        public  int Column
        {
            get
            {
                int retval = -1;
                FMTable fmtable = _parent._fmTable;
                if (fmtable != null)
                {
                    retval = fmtable.ColumnLocation(_parent, this);  //identity test
                }
                return retval;
            }

        }
        /// <summary>
        /// Decodes the rule from the query entry. The include flag picks the member-included or
        /// member-excluded family, and the rollup/leaf pair picks the variant; for example, include
        /// false with rollups "1" and leaves "1" gives Children. A missing table, a missing entry,
        /// or any pair outside the four listed gives NoRule. Each flag read repeats the linear
        /// QueryMember lookup.
        /// </summary>
        public FMAddIn.fmSelection SelectionRule
        {
            get
            {
                if (_parent._fmTable != null)
                {
                    // Checked first because IncludeRollups and IncludeLeaves dereference the query
                    // entry without catching any exception.
                    if (this.QueryMember == null)
                    {
                        return FMAddIn.fmSelection.NoRule;
                    }
                    else if (this.Include)
                    {
                        //Member - do not include children, do not include leaves
                        if (this.IncludeRollups == "0" && this.IncludeLeaves == "0")
                        {
                            return FMAddIn.fmSelection.Member;
                        }
                        //Member & leaves - do not include children, do include leaves
                        else if (this.IncludeRollups == "0" && this.IncludeLeaves == "n")
                        {
                            return FMAddIn.fmSelection.MemberAndLeaf;
                        }
                        //Member & children - include children (first one), include leaves
                        else if (this.IncludeRollups == "1" && this.IncludeLeaves == "1")
                        {
                            return FMAddIn.fmSelection.MemberAndChildren;
                        }
                        //Member & descentants - include children, include all
                        else if (this.IncludeRollups == "n" && this.IncludeLeaves == "n")
                        {
                            return FMAddIn.fmSelection.MemberAndDescendants;
                        }
                    }
                    else // do not include member
                    {
                        //Member - do not include children, do not include leaves
                        if (this.IncludeRollups == "0" && this.IncludeLeaves == "0")
                        {
                            return FMAddIn.fmSelection.NoMember;
                        }
                        //Member & leaves - do not include children, do include leaves
                        else if (this.IncludeRollups == "0" && this.IncludeLeaves == "n")
                        {
                            return FMAddIn.fmSelection.Leaf;
                        }
                        //Member & children - include children (first one), include leaves
                        else if (this.IncludeRollups == "1" && this.IncludeLeaves == "1")
                        {
                            return FMAddIn.fmSelection.Children;
                        }
                        //Member & descentants - include children, include all
                        else if (this.IncludeRollups == "n" && this.IncludeLeaves == "n")
                        {
                            return FMAddIn.fmSelection.Descendants;
                        }
                    }

                }


                return FMAddIn.fmSelection.NoRule;
            }
            // Encodes a rule as the inverse of the getter's table. The order matters: the entry
            // must exist in the hierarchy's array before the flags are set, because Include,
            // IncludeRollups and IncludeLeaves each look it up again by code. reset runs last so
            // the displayed members reflect the new flags.
            set
            {
                if (_parent._fmTable != null)
                {
                    // Returning here skips the rebuild when the rule is unchanged; the comparison
                    // itself decodes the current rule through the getter.
                    if (value == this.SelectionRule) //check to see if we are setting/changing anything
                        return;
                    // NoRule deletes this member's query entry entirely and refreshes the display
                    // instead of storing any flags.
                    if (value == FMAddIn.fmSelection.NoRule)
                    {
                        removeQueryMember();
                        this.reset();
                        return;
                    }

                    try
                    {
                        // Create a new QueryMember
                        if (this.QueryMember == null)
                        {
                            // A new entry is keyed by this member's code and passes through the
                            // QueryMember setter, which inserts it in hierarchy order via
                            // addQueryMember.
                            Com.Sas.Ses.OfficeIntegration.Model.QueryMember qm = new Com.Sas.Ses.OfficeIntegration.Model.QueryMember(this.Code);
                            this.QueryMember = qm;
                        }
                    }
                    catch (Exception e)
                    {
                        Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Not able to create new QueryMember: ", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.INFORMATION);
                    }
                    // If creating or inserting the entry failed, there is nowhere to write flags,
                    // so the rule is not applied and reset is not called.
                    if (this.QueryMember == null)
                        return;
                    // An enum value without a case below writes no flags, but reset still runs.
                    switch (value)
                    {
                        // Member
                        case FMAddIn.fmSelection.Member:
                            this.Include = true;
                            this.IncludeRollups = "0";
                            this.IncludeLeaves = "0";
                            break;
                        // Member & Children
                        case FMAddIn.fmSelection.MemberAndChildren:
                            this.Include = true;
                            this.IncludeRollups = "1";
                            this.IncludeLeaves = "1";
                            break;
                        // Member & Descendants
                        case FMAddIn.fmSelection.MemberAndDescendants:
                            this.Include = true;
                            this.IncludeRollups = "n";
                            this.IncludeLeaves = "n";
                            break;
                        // Member & Leaf
                        case FMAddIn.fmSelection.MemberAndLeaf:
                            this.Include = true;
                            this.IncludeRollups = "0";
                            this.IncludeLeaves = "n";
                            break;
                        // Children
                        case FMAddIn.fmSelection.Children:
                            this.Include = false;
                            this.IncludeRollups = "1";
                            this.IncludeLeaves = "1";
                            break;
                        // Descendants
                        case FMAddIn.fmSelection.Descendants:
                            this.Include = false;
                            this.IncludeRollups = "n";
                            this.IncludeLeaves = "n";
                            break;
                        // Leaf
                        case FMAddIn.fmSelection.Leaf:
                            this.Include = false;
                            this.IncludeRollups = "0";
                            this.IncludeLeaves = "n";
                            break;
                        // No Member
                        case FMAddIn.fmSelection.NoMember:
                            this.Include = false;
                            this.IncludeRollups = "0";
                            this.IncludeLeaves = "0";
                            break;
                    }
                    reset();
                }
            }
        }
        #endregion
        #region Functions
        /// <summary>
        /// Recomputes the hierarchy's displayed members from the table's current query. It fetches
        /// the query hierarchy's navigable members against the query's cube and stores them in the
        /// query chunk at this hierarchy's index. Any failure is only logged.
        /// </summary>
        public void reset()
        {
            if (_parent._fmTable == null) //no reset to do
                return;
            try
            {
                Com.Sas.Ses.OfficeIntegration.Model.Query query = _parent._fmTable._table.getQuery();
                _parent.QueryChunk.setDisplayedHierarchyMembers(_parent.HierarchyIndex, _parent.QueryHierarchy.getNavigableMembers(query.cube, false, query), query.cube, query);

            }
            catch (Exception e)
            {
                Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Error changing selection rules: ", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.INFORMATION);
            }
        }
        /// <summary>
        /// Expand, ExpandAll and Collapse pass this member to the table and silently discard any
        /// exception. Callers get no signal when the call fails, and without a table the methods do
        /// nothing.
        /// </summary>
        public void Expand()
        {
            try
            {
                FMTable fmTable = _parent._fmTable;
                if (fmTable != null)
                {
                    fmTable.Expand(this);
                }
            }
            catch
            {
            }
        }
        public void ExpandAll()
        {
            try
            {
                FMTable fmTable = _parent._fmTable;
                if (fmTable != null)
                {
                    fmTable.ExpandAll(this);
                }
            }
            catch
            {
            }
        }
        public void Collapse()
        {
            try
            {
                FMTable fmTable = _parent._fmTable;
                if (fmTable != null)
                {
                    fmTable.Collapse(this);
                }
            }
            catch
            {
            }
        }
        #endregion
        #region QueryMember Helpers
        /// <summary>
        /// Finds this member's entry in the query hierarchy's member array with a linear scan by
        /// code, returning the first match. Returns null when there is no table, no query
        /// hierarchy, a null or empty array, no match, or a logged exception. The setter never
        /// replaces an entry: it adds one, and if an entry with the same code already exists the
        /// array is left unchanged.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.Model.QueryMember QueryMember
        {
            get
            {
                Com.Sas.Ses.OfficeIntegration.Model.QueryMember retval = null;
                if (_parent._fmTable == null)
                {
                    //not a server, there is no QueryMember
                    return retval;
                }
                try
                {
                    if (_parent.QueryHierarchy == null)
                    {
                        return retval;
                    }
                    if (_parent.QueryHierarchy.members == null)
                    {
                        return retval;
                    }
                    Com.Sas.Ses.OfficeIntegration.Model.QueryMember[] qMembers = _parent.QueryHierarchy.members;
                    if (qMembers != null)
                    {
                        if (qMembers.Length == 0)
                        {
                            return retval;
                        }
                        for (int i = 0; i < qMembers.Length; i++)
                        {
                            if (this.Code == qMembers[i].code)
                            {
                                retval = qMembers[i];
                                return retval;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Not able to get QueryMember: ", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.INFORMATION);
                }
                return retval;
            }
            set
            {
                if (_parent._fmTable == null)
                {
                    //not a server, there is no QueryMember
                    return;
                }

                addQueryMember(value);

            }
        }
        /// <summary>
        /// Inserts a query entry so the array stays in the order members appear in the hierarchy,
        /// then rebuilds the chunk's tree and map for the current query. A code that is already
        /// present returns before any change or rebuild. A null array becomes a one-element array
        /// holding the value.
        /// </summary>
        public void addQueryMember(Com.Sas.Ses.OfficeIntegration.Model.QueryMember value)
        {
            try
            {
                if (_parent._fmTable == null)
                {
                    return;
                }
                if (_parent.QueryHierarchy == null)
                {
                    return;
                }
                Com.Sas.Ses.OfficeIntegration.Model.QueryMember[] oldMembers = null;
                Com.Sas.Ses.OfficeIntegration.Model.QueryMember[] newMembers = null;
                if (_parent.QueryHierarchy.members != null)
                {
                    oldMembers = _parent.QueryHierarchy.members;
                    // The new array has one more slot than the old one; when the old array is
                    // empty, the value simply takes slot 0.
                    newMembers = new Com.Sas.Ses.OfficeIntegration.Model.QueryMember[oldMembers.Length + 1];
                    if (oldMembers.Length == 0)
                    {
                        newMembers[0] = value;
                    }
                    else
                    {
                        for (int i = 0; i < oldMembers.Length; i++)
                        {
                            if (value.code == oldMembers[i].code)
                            {
                                return;
                            }
                        }
                        //We have at least one QueryMember
                        int z = 0; //Count of Query Members in the newMembers array
                        int j = 0; //Index of Hierarchy Members array
                        // The ordered hierarchy members drive the merge. Old entries are copied as
                        // they are met; if the new value's code is met first, the value is
                        // written, then every remaining old entry from the current index. Example
                        // with hierarchy order A, B, C, D, old [A, C] and value B: A is copied,
                        // then the scan for C meets B first, writing B then C, giving [A, B, C].
                        Com.Sas.Ses.OfficeIntegration.Model.Member[] members = _parent.Hierarchy.getMembers(true, false);
                        bool storedValue = false;
                        //For every old member
                        //Query Members
                        for (int i = 0; i < oldMembers.Length; i++)
                        {
                            // Once the value and the tail are written, z is one past the old
                            // length, so this stops the outer loop before anything more is
                            // written.
                            if (z > oldMembers.Length)
                            {
                                break; //we are done
                            }
                            //Find it in the member collection (get the index)
                            for (int t = j; t < members.Length; t++)
                            {
                                //write out the new ones in order, starting at the last index we were at in the member collection
                                if (members[t].Code == oldMembers[i].code)
                                {
                                    newMembers[z] = oldMembers[i];
                                    // The next search starts at this index rather than after it,
                                    // so scanning resumes from the last matched hierarchy
                                    // position.
                                    j = t;
                                    z++;
                                    break;
                                }
                                if (members[t].Code == value.code)
                                {
                                    newMembers[z] = value;
                                    z++;
                                    storedValue = true;
                                    for (int k = i; k < oldMembers.Length; k++)
                                    {
                                        newMembers[z] = oldMembers[k];
                                        z++;
                                    }
                                }
                                if (storedValue)
                                {
                                    break;
                                }
                            }
                        }
                        // The value's code was never met before the last old entry was placed, so
                        // it goes at the end. With hierarchy A, B, C, D, old [A, C] and value D,
                        // the result is [A, C, D].
                        if (!storedValue)
                        {
                            newMembers[z] = value;
                        }
                    }
                }
                else
                {
                    newMembers = new Com.Sas.Ses.OfficeIntegration.Model.QueryMember[1];
                    newMembers[0] = value;
                }
                // Set the new QueryMembers for the hierarchy.
                _parent.QueryHierarchy.members = newMembers;

                // Assigning the array is followed by rebuilding the chunk's tree and map against
                // the table's current query and its cube.
                Com.Sas.Ses.OfficeIntegration.Model.Query query = _parent._fmTable._table.getQuery();
                _parent.QueryChunk.ensureTreeAndMap(query.cube, query, null);

            }
            catch (Exception e)
            {
                Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Not able to add QueryMember: ", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.INFORMATION);
            }
        }
        /// <summary>
        /// Deletes this member's entry, matched by code, from the hierarchy's query array, then
        /// rebuilds the chunk's tree and map. Returns without change when there is no table, no
        /// query hierarchy, a null array or no matching code.
        /// </summary>
        public void removeQueryMember()
        {
            try
            {
                bool found = false;
                if (_parent._fmTable == null)
                {
                    return;
                }
                if (_parent.QueryHierarchy == null)
                {
                    return;
                }
                if (_parent.QueryHierarchy.members == null)
                {
                    return;
                }
                Com.Sas.Ses.OfficeIntegration.Model.QueryMember[] oldMembers = _parent.QueryHierarchy.members;
                Com.Sas.Ses.OfficeIntegration.Model.QueryMember[] newMembers = null;
                if (oldMembers == null)
                {
                    return;
                }
                // An empty array is replaced by null: newMembers stays null, null is stored on the
                // hierarchy, and the rebuild still runs.
                if (oldMembers.Length == 0)
                {
                    oldMembers = null;
                }
                else
                {
                    //Find it in the member collection (get the index)
                    for (int i = 0; i < oldMembers.Length; i++)
                    {
                        if (this.Code == oldMembers[i].code)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found) //nothing to remove, keep the existing list
                        return;
                    if (found) //remove this member
                    {
                        // Copies every entry whose code differs, keeping their order; for example,
                        // [A, B, C] without B gives [A, C].
                        if (oldMembers.Length > 1) //at least 1 old member and more than one becomes none
                        {
                            newMembers = new Com.Sas.Ses.OfficeIntegration.Model.QueryMember[oldMembers.Length - 1];
                            int x = 0;
                            for (int i = 0; i < oldMembers.Length; i++)
                            {
                                if (this.Code != oldMembers[i].code)
                                {
                                    newMembers[x] = oldMembers[i];
                                    x++;
                                }
                            }
                        }
                        // Removing the only entry leaves an empty array rather than null.
                        if (oldMembers.Length == 1) //at least 1 old member and 1 becomes none
                        {
                            newMembers = new Com.Sas.Ses.OfficeIntegration.Model.QueryMember[0];
                        }
                    }

                }
                // Set the new QueryMembers for the hierarchy.
                _parent.QueryHierarchy.members = newMembers;

                Com.Sas.Ses.OfficeIntegration.Model.Query query = _parent._fmTable._table.getQuery();
                _parent.QueryChunk.ensureTreeAndMap(query.cube, query, null);
            }
            catch (Exception e)
            {
                Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Not able to remove QueryMember: ", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.INFORMATION);
            }
        }
        /// <summary>
        /// Reads and writes the include flag on this member's query entry. Without a table, the
        /// getter returns false and the setter does nothing. A missing entry surfaces as a logged
        /// exception, which gives false on read and no change on write.
        /// </summary>
        public bool Include
        {
            get
            {
                if (_parent._fmTable == null)
                {
                    return false;
                }
                try
                {
                    return this.QueryMember.include;
                }
                catch (Exception e)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Not able to get QueryMember.include: ", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.INFORMATION);
                    return false;
                }
            }
            set
            {
                if (_parent._fmTable == null)
                {
                    return;
                }
                try
                {
                    this.QueryMember.include = value;
                }
                catch (Exception e)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, "Not able to set QueryMember.include: ", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.INFORMATION);
                }
            }
        }
        /// <summary>
        /// The leaf and rollup codes are "0", "1" or "n", as decoded by SelectionRule. These
        /// accessors return null or do nothing without a table, but unlike Include they let an
        /// exception from a missing query entry reach the caller.
        /// </summary>
        public String IncludeLeaves
        {
            get
            {
                if (_parent._fmTable == null)
                {
                    return null;
                }
                return this.QueryMember.includeLeaves;
            }
            set
            {
                if (_parent._fmTable == null)
                {
                    return;
                }
                this.QueryMember.includeLeaves = value;
            }
        }
        public String IncludeRollups
        {
            get
            {
                if (_parent._fmTable == null)
                {
                    return null;
                }
                return this.QueryMember.includeRollups;
            }
            set
            {
                if (_parent._fmTable == null)
                {
                    return;
                }
                this.QueryMember.includeRollups = value;
            }
        }
        #endregion
        #region IMemberInterface
        /// <summary>
        /// A member is a leaf exactly when the model hierarchy reports no children for it.
        /// </summary>
        public bool IsLeaf()
        {
            if (this._parent._hierarchy.hasChildren(this._member))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// IsServer, IsVirtual and the client filter and calculated-member checks below pass
        /// straight through to the model member.
        /// </summary>
        public bool IsServer()
        {
            return this._member.isServer();
        }

        public bool IsVirtual()
        {
            return _member.isVirtual();
        }

        /// <summary>
        /// Compares the absolute value of the member's DTO ID against the hierarchy's readable ID
        /// list. A member with ID -7 counts as readable when 7 is listed; an empty list or no match
        /// gives false.
        /// </summary>
        public bool IsReadable()
        {
            bool retval = false;
            int[] readable = this._parent._hierarchy.getUserReadableMemberIdsForAPI();
            foreach (int val in readable)
            {
                if (val == System.Math.Abs(this._member.DTO.ID))
                {
                    retval = true;
                    break;
                }
            }

            return retval;
        }

        /// <summary>
        /// With a table, the answer comes from the table's query for this hierarchy and member, and
        /// any exception counts as not writable. Without a table, a full cell tuple is built and
        /// checked by getCellWriteability.
        /// </summary>
        public bool IsWriteable()
        {
            bool retval;
            if (this._parent._fmTable != null)
            {
                try
                {
                    retval = this._parent._fmTable._query.getMemberWriteability(this._parent._hierarchy, this._member, true) == Constants.MemberWriteability.WRITABLE;
                }
                catch
                {
                    retval = false;
                }
            }
            else
            {
                ArrayList tuples = new ArrayList();
                int denom;
                // Adds one tuple entry per server hierarchy of the cube. The hierarchy sharing
                // this member's dimension code contributes this member, looked up by code; every
                // other hierarchy contributes its write default member.
                foreach (FMHierarchy hier in this._parent._fmCube.ServerHierarchies)
                {
                    if (hier.DimensionCode.CompareTo(this._parent.DimensionCode) == 0)
                        tuples.Add(new TupleHM(hier._hierarchy.getMember(this.Code), hier._hierarchy, ""));
                    else
                    {
                        denom = hier.WriteDefaultMember.Id;
                        // A positive default id is negated when that default member has children
                        // and the hierarchy is not of the non-virtual-child dimension type. For
                        // example, id 12 on a non-leaf default is looked up as -12.
                        if (denom > 0 && !hier.WriteDefaultMember.IsLeaf() && !hier._hierarchy.isNonVirtualChildDimensionType())
                            denom = -denom;
                        tuples.Add(new TupleHM(hier._hierarchy.getMember(denom), hier._hierarchy, ""));
                    }

                }
                // An empty list happens only when the cube has no server hierarchies, and counts
                // as not writable.
                if (tuples != null && tuples.Count > 0)
                    return this.getCellWriteability((TupleHM[])tuples.ToArray(typeof(TupleHM)));
                else
                    return false;
            }
            return retval;
        }

        /// <summary>
        /// Starts from the cube's fast writability check and, only when that is WRITABLE, checks
        /// each tuple's member in its metadata hierarchy, skipping filter hierarchies. Stops at the
        /// first result that is not WRITABLE and returns true only if the final status is WRITABLE.
        /// A null or empty tuple array therefore reduces to the cube check.
        /// </summary>
        public bool getCellWriteability(TupleHM[] tuples)
        {
                Constants.MemberWriteability cellWritability = this._parent._cube.fastCubeWritabilityChecks();
                if (cellWritability == Constants.MemberWriteability.WRITABLE
                        && tuples != null)
                {
                    foreach (TupleHM tuple in tuples)
                    {
                        Hierarchy meta;
                        // Display hierarchies are unwrapped to their metadata hierarchy, which is
                        // what the filter test and the writeability query are given.
                        if (tuple.hierarchy is QueryHierarchy.DisplayHierarchy)
                        {
                            meta = ((QueryHierarchy.DisplayHierarchy)tuple.hierarchy).metaDataHierarchy;
                        }
                        else
                        {
                            meta = tuple.hierarchy;
                        }

                        if (!meta.isFilter())
                        {
                            // The table's live query is used when there is one; otherwise the
                            // static query check gets the cube and the TPI from its server
                            // provider, which it reaches by casting the cube to ServerEntity.
                            if (this._parent._fmTable != null && this._parent._fmTable._table != null)
                            {
                                cellWritability = this._parent._fmTable._table.getQuery().getMemberWriteability(meta, tuple.member, true);
                            }
                            else
                            {
                                cellWritability = Query.getMemberWriteability(this._parent._cube, meta, tuple.member, ((ServerEntity)this._parent._cube).serverProvider.getTPI());

                            }

                            // Fix for 698709 - ie. they might be over a new detail member underneath parent members
                            if (cellWritability == Constants.MemberWriteability.UNMANAGEDDETAIL)
                            {
                                // UNMANAGEDDETAIL is upgraded to WRITABLE only when the cube finds
                                // a newly added detail member in the whole tuple set, not just in
                                // this tuple.
                                if (this._parent._cube.hasNewlyAddedDetailMember(tuples))
                                    cellWritability = Constants.MemberWriteability.WRITABLE;
                            }

                            if (cellWritability != Constants.MemberWriteability.WRITABLE)
                                break;
                        }
                    }
                }
                return cellWritability == Constants.MemberWriteability.WRITABLE;

            

        }

        /// <summary>
        /// Counts steps up the parent chain. getParent returns the member itself at the top or on
        /// failure, so the loop ends when the parent's code equals the current code. A top-level
        /// member gives 0 and its grandchild gives 2; past 10 steps the loop returns 11.
        /// </summary>
        public int Level
        {
            get
            {
                int level = 0;
                FMMember currentMember = this;
                while (currentMember.Code != currentMember.getParent().Code)
                {
                    currentMember = currentMember.getParent();
                    level++;
                    //Ideally we won't have more than 10 levels
                    if (level > 10)
                    {
                        return level;
                    }
                }
                return level;
            }
        }

        /// <summary>
        /// Resolves the model parent and maps it by code to the wrapper held in the owning
        /// hierarchy's member collection. Returns this member itself when the model reports no
        /// parent or when any exception is thrown, which is what lets Level's loop end.
        /// </summary>
        public FMMember getParent()
        {
            FMMember retval = this;
            try
            {
                Com.Sas.Ses.OfficeIntegration.Model.Member memParent = _parent._hierarchy.getParent(this._member);
                if (memParent == null)
                {
                    // Meta4 returns null for top-level members' parents
                    return retval;
                }
                else if (this._parent._members.Count == 0)
                {
                    // An empty _members collection sends the lookup through the Members property
                    // instead of the field.
                    Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Initializing FMHierarchy's Members collection.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.TRACE);

                    //Just in case this hasn't been initialized, do it now. If this is not done, 
                    //we get "root parent level discrepancy (9678.44)". Just another way of getting this called first for the hierarchy and avoiding the 
                    //bigger problem.
                    retval = _parent.Members[memParent.Code];
                }
                else
                    retval = _parent._members[memParent.Code];
            }
            catch { }
            return retval;
        }

        public bool IsClientAttributeFilter()
        {
            return _member.isMemberPropertyValue();
        }

        public bool IsClientCalculatedMember()
        {
            return _member.isClientCalculatedMember();
        }

        /// <summary>
        /// Formula and CalculatedMemberFormula return null here.
        /// </summary>
        public string Formula
        {
            get
            {
                return null;
            }
        }
        #endregion

        #region Properties for getting prompted value asof information
        public string CalculatedMemberFormula
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Treats the member's as-of value as milliseconds after 1960-01-01, divides by 1000, adds
        /// that many seconds and converts the result to an OLE Automation date. Example: 86,400,000
        /// gives 86,400 seconds, which is 1960-01-02, OADate 21917. The values 0 and -1 give 0.0.
        /// </summary>
        public double Asof
        {
            get
            {
                double asofOADate = 0.0;

                // Check to see if it is a prompted member asof. 0 and -1 mean no member asof
                if ((_member.asof != 0) && (_member.asof != -1))
                {
                    DateTime startTime = DateTime.Parse("1960/1/1");
                    asofOADate = startTime.AddSeconds((_member.asof) / 1000).ToOADate();

                }
                return asofOADate;
            }
        }
        #endregion
        #region IMetaDataEntity
        /**
 * This contract returns a unique numeric identifier for the requested OLAP dimension, 
 * hierarchy, level, or member. The ID is used internally by the add-in 
 * and typically does not have any meaning outside of the system.
 */
        public Int32 Id
        {
            // Returns the model member's Id, whereas IsReadable matches on the absolute value of
            // the DTO ID.
            get
            {
                return _member.Id;
            }
        }

        #endregion
    }
}
