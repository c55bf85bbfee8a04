/*
 * Wraps a model Hierarchy for COM callers, bound either to a table, whose current query supplies
 * its role, position, query chunk, display mode and filter flag, or to a cube, where those
 * settings live in local fields. Most properties re-read the table query on every access, so they
 * follow pivots made elsewhere, and several member collections are shared fields cleared and
 * refilled on each read. The constructor finds the hierarchy's index in its query chunk and
 * prefetches the read and write default members. The two dialog methods build a query context,
 * show the slicer-member dialog and map its choice back through Members.
 */
namespace PririTor
{
    using System;
    using System.Runtime.InteropServices;
    using PririTor;
    using System.Timers;
    using Com.Sas.Ses.OfficeIntegration.Model;

    /// <summary>
    /// FMHierarchy class represents the Excel Add-In Hierarchy Object
    /// Hierarchy is a dimension Type with a perspective specific hierarchy for one or more levels in the dimension.
    /// </summary>
    [ComVisible(true)]
    [Guid("10DDC2F2-DAB3-4114-ABBE-DCB9523B375D")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FMHierarchy : _Hierarchy, PririTor.FMCollectionElement
    {
        /// <summary>
        /// Cache of the last role read, or successfully set, through Role; the getter recomputes it
        /// from the query on every read, so this field is never the source of a current value.
        /// </summary>
        public FMAddIn.fmRole _role;
        /// <summary>
        /// Display mode used only when there is no table; the constructor sets it to Code for a
        /// cube parent, and with a table DisplayMode goes through the query hierarchy instead.
        /// </summary>
        FMAddIn.fmDisplayMode _displayMode;
        string _selectionRule;
        /// <summary>
        /// Local filter flag for the no-table case; with a table, the VCFilter getter overwrites it
        /// from the query hierarchy on each read.
        /// </summary>
        bool _vcFilter;
        /// <summary>
        /// Position of this hierarchy in its query chunk, matched by dimension type id in the
        /// constructor, or -1 when there is no table, no chunk or no match; ChangeSlicer and
        /// DisplayedMembers pass it to the model.
        /// </summary>
        int _hierarchyIndex;
        int _position;
        public FMTable _fmTable;
        public FMCube _fmCube;
        public Com.Sas.Ses.OfficeIntegration.Model.Hierarchy _hierarchy;
        /// <summary>
        /// Chunk cache; with a table the QueryChunk getter replaces it on every read, so a set
        /// value is kept only while no table is attached.
        /// </summary>
        Com.Sas.Ses.OfficeIntegration.Model.QueryChunk _queryChunk;
        /// <summary>
        /// Last query hierarchy found by the QueryHierarchy getter or the ShowAllMember setter;
        /// ChangeSlicer reads this field directly, so it holds whatever the most recent such lookup
        /// returned.
        /// </summary>
        Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy _queryHierarchy;
        /// <summary>
        /// Read and write default members are built once in the constructor and stay null for
        /// non-server hierarchies or when fetching them throws.
        /// </summary>
        FMMember _readDefaultMember;
        FMMember _writeDefaultMember;
        /// <summary>
        /// Model cube; the constructor fills it only for a cube parent, and AvailableMembers,
        /// ChangeSlicer and the no-table dialog path pass it to the model.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.Model.Cube _cube;
        /// <summary>
        /// These collections are created once and reused: each matching property clears and refills
        /// the same instance, so a collection a caller got earlier changes when the property is
        /// read again.
        /// </summary>
        public FMMembersCollection _members;
        public FMMembersCollection _displayedMembers;
        int _index;
        public FMMembersCollection _readableMembers;
        public FMMembersCollection _availableMembers;
        /// <summary>
        /// Defaults to true; the ShowAllMember setter accepts changes only on standard hierarchies
        /// and also pushes the value into the table's query hierarchy.
        /// </summary>
        bool _showAllMember = true;

        /// <summary>
        /// Constructor for FMHierarchy class.
        /// </summary>
        /// <param name="hierarchy">Required. Instance of a model Hierarchy.</param>
        /// <param name="parent">Required. Instance of a FMTable or FMCube.</param>
        /// <param name="index">Required. Index to the FMHierarchies in the parent FMTables or FMCubes Collection.</param>
        internal FMHierarchy(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy hierarchy, Object parent, int index)
        {
            // Both parent links start null, so exactly one is set when parent is an FMTable or an
            // FMCube, and neither for any other object.
            this._fmTable = null;
            this._fmCube = null;
            this._index = index;
            if (parent is FMTable)
            {
                this._fmTable = (FMTable)parent;
            }
            if (parent is FMCube)
            {
                // A cube parent gets its cube plus local defaults for display mode, filter flag
                // and chunk, since there is no table query to hold them.
                this._fmCube = (FMCube)parent;
                this._cube = this._fmCube._cube;
                this._displayMode = FMAddIn.fmDisplayMode.Code;
                this._vcFilter = false;
                this._queryChunk = null;
            }

            // Assigned before the index search below because QueryChunk reaches the QueryHierarchy
            // getter, which looks the hierarchy up by this model's dimension type id.
            this._hierarchy = hierarchy;

            // Stays -1 unless a chunk hierarchy matches; the loop does not stop at a match, so the
            // last matching entry wins. For chunk entries with dimension type ids [4, 9, 12] and
            // this id 9, the index becomes 1.
            this.HierarchyIndex = -1;
            if (this._fmTable != null)
            {
                // With a table parent, QueryChunk goes through the QueryHierarchy getter, which
                // reads _fmTable._table, so the table view must exist when the hierarchy is
                // constructed.
                if (QueryChunk != null)
                {
                    for (int count = 0; count < QueryChunk.numHierarchies; count++)
                    {
                        if (QueryChunk.hierarchies[count].getDimTypeId(this._fmTable._query) == _hierarchy.dimensionTypeId)
                        {
                            this.HierarchyIndex = count;
                        }
                    }
                }
            }

            this._members = new FMMembersCollection();
            this._displayedMembers = new FMMembersCollection();

            // Only server hierarchies get default members, fetched in one call; read id 5 and
            // write id 5 send {5}, while read 5 and write 7 send {5, 7}.
            if (_hierarchy.isServer())
            {
                try
                {
                    // Check if _readDefaultMember & _writeDefaultMember are the same so GetMembers doesn't retrieve same member twice
                    int readDefaultMemberId = _hierarchy.getReadDefaultMemberID();
                    int writeDefaultMemberId = _hierarchy.getWriteDefaultMemberID();
                    if (readDefaultMemberId == writeDefaultMemberId)
                    {
                        _hierarchy.fetchMemberStrings(new int[] { readDefaultMemberId });
                    }
                    else
                    {
                        _hierarchy.fetchMemberStrings(new int[] { readDefaultMemberId, writeDefaultMemberId });
                    }


                    // Each default is wrapped in its own FMMember even when both ids are equal, so
                    // the two properties return distinct objects for the same member.
                    _readDefaultMember = new FMMember(_hierarchy.getReadDefault(), this);
                    _writeDefaultMember = new FMMember(_hierarchy.getWriteDefault(), this);
                }
                catch
                {
                    // Any failure while fetching or wrapping leaves both defaults null, never only
                    // one of them set.
                    _readDefaultMember = null;
                    _writeDefaultMember = null;
                }

            }
            else
            {
                _readDefaultMember = null;
                _writeDefaultMember = null;
            }

            this._readableMembers = new FMMembersCollection();
            this._availableMembers = new FMMembersCollection();
        }

        /// <summary>
        /// TargetMember when a target dimension is selected. Target is defined on the server.
        /// </summary>
        public FMMember TargetMember
        {
            get
            {
                // Takes the target provider from the table query's cube when there is a table,
                // else from the cube; -1 from the provider means no target dimension, hierarchy or
                // member. A member comes back only when the target dimension and hierarchy ids
                // equal this hierarchy's, wrapped in a new FMMember on each read, and any
                // exception yields null.
                try
                {
                    Com.Sas.Ses.OfficeIntegration.Model.TargetProviderInterface tpi = null;
                    if (this._fmTable != null)
                        tpi = _fmTable._query.cube.serverProvider.getTPI();
                    else if (this._cube != null)
                        tpi = _cube.serverProvider.getTPI();
                    if (tpi != null)
                    {
                        int targetDimensionID = tpi.getTargetDimension();
                        int targetHierarchyID = tpi.getTargetHierarchy(targetDimensionID);
                        if ((targetDimensionID != -1) && (targetHierarchyID != -1))
                        {
                            if ((targetDimensionID == _hierarchy.dimensionDTO.ID) && (targetHierarchyID == _hierarchy.Id))
                            {
                                int targetMemberID = tpi.getTargetMember(targetDimensionID, targetHierarchyID);
                                if (targetMemberID != -1)
                                {
                                    Member member = _hierarchy.getMember(targetMemberID);
                                    if (member != null)
                                        return new FMMember(member, this);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Return the Hierarchies Read Default Member.
        /// </summary>
        public FMMember ReadDefaultMember
        {
            get
            {
                return _readDefaultMember;
            }
        }

        /// <summary>
        /// Return the Hierarchies Write Default Member.
        /// </summary>
        public FMMember WriteDefaultMember
        {
            get
            {
                return _writeDefaultMember;
            }
        }

        /// <summary>
        /// Hierarchy Change Slicer Method.
        /// </summary>
        /// <param name="item">Required. Variant. String type member unique code or FMMember object.</param>
        /// <returns>Boolean. True-Success False-Exception.</returns>
        public bool ChangeSlicer(object item)
        {
            FMMember targetMember = null;

            // Only a table-bound hierarchy currently in the Slicer role can change its slicer;
            // Role recomputes the role from the table query for this check.
            if (_fmTable == null)
                return false;

            if (Role != FMAddIn.fmRole.Slicer)
                return false;

            // A non-FMMember item goes through the Members indexer, which refetches every member
            // and looks the item up by code, index or string; an unsupported key type yields null
            // and so false.
            if (item is FMMember)
                targetMember = (FMMember)item;
            else
                targetMember = this.Members[item];

            if (targetMember == null)
                return false;

            if (targetMember._member != null)
            {

                Com.Sas.Ses.OfficeIntegration.View.Table table = this._fmTable._table;

                // Reads the _queryHierarchy field as last cached; as soon as one navigable
                // member's code equals the target's, the table's slicer at HierarchyIndex is set
                // to the target member and true is returned, and no match gives false.
                foreach (Member member in _queryHierarchy.getNavigableMembersFlat(_cube, _fmTable._query))
                {
                    if (member.Code == targetMember._member.Code)
                    {
                        table.ChangeSlicer(HierarchyIndex, targetMember._member);
                        return true;
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Hierarchy Select Slicer method. Displays Change Slicer dialog for Slicer role members.
        /// </summary>
        /// <param name="dm">Required. Display mode for dialog.</param>
        /// <returns>FMHierarchy object.</returns>
        public FMMember SelectSlicerMember(FMAddIn.fmDisplayMode dm)
        {
            // Without a table the dialog gets a fresh Query on the cube and stays read-only; with
            // a table it uses the table view's own query and read-only flag, and a table without a
            // view returns null at once.
            Query query = null;
            Cube cube = null;
            bool isQueryReadOnly = true;

            if (_fmTable == null)
            {
                cube = _cube;
                query = new Query();
                query.cube = cube;
            }
            else
            {
                if (_fmTable._table != null)
                {
                    query = this._fmTable._table.getQuery();
                    cube = query.cube;
                    // The dialog is read-only when the table is.
                    isQueryReadOnly = _fmTable._table.readOnly;
                }
                else
                {
                    return null;
                }
            }

            if (cube == null)
                return null;

            Member currentMember = null;

            // The dialog starts from whatever Members[0] returns after a full refetch, or from no
            // member when that is null.
            FMMember member = this.Members[0];
            if (member != null)
                currentMember = member._member;

            // The display mode is cast straight from the add-in enum to the model enum, so the two
            // must keep matching numeric values; ShowAllMember's current setting also goes to the
            // dialog.
            QueryHierarchy qh = new QueryHierarchy(this.DimensionTypeCode);
            qh.displayModeEnum = (MetaDataEntity.DisplayMode)dm;
            qh.showAllMember = this._showAllMember;
            Member[] selectedMembers;
            Com.Sas.Ses.OfficeIntegration.Dialogs.SelectSlicerMembers dialog;
            Member[] emptyMemberList = new Member[0];
            // When this hierarchy is in no query chunk, a slicer chunk holding only qh is built
            // for the dialog, and no shared slicers or display mode are passed.
            if (QueryChunk == null)
            {
                qh.queryChunk = new Com.Sas.Ses.OfficeIntegration.Model.QueryChunk();
                qh.queryChunk.slicer = true;
                qh.queryChunk.hierarchies = new Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] { qh };


                selectedMembers = new Member[qh.queryChunk.numHierarchies];

                dialog = new Com.Sas.Ses.OfficeIntegration.Dialogs.SelectSlicerMembers(qh, currentMember, _hierarchy, new Com.Sas.Ses.OfficeIntegration.Model.Member[][] { emptyMemberList }, cube, query, isQueryReadOnly, selectedMembers);
            }
            else
            {
                // Otherwise qh borrows the real chunk and the result array is sized to its
                // hierarchies; QueryChunk is non-null only with a table parent, so _fmTable._table
                // here is the view already checked above.
                selectedMembers = new Member[QueryChunk.numHierarchies];

                qh.queryChunk = QueryChunk;

                // Enum.Parse turns the table's dimDisplayMode string into the model enum and
                // throws ArgumentException if the string names no member, which this method does
                // not catch.
                dialog = new Com.Sas.Ses.OfficeIntegration.Dialogs.SelectSlicerMembers(qh, currentMember, _hierarchy, new Com.Sas.Ses.OfficeIntegration.Model.Member[][] { emptyMemberList }, cube, query, isQueryReadOnly, selectedMembers, _fmTable._table.sharedSlicers, 0, false, (Hierarchy.DimensionDisplayMode)System.Enum.Parse(typeof(Hierarchy.DimensionDisplayMode), _fmTable._table.dimDisplayMode));
            }

            dialog.ShowDialog();

            // On OK the dialog's member is matched by code against a fresh Members list; a member
            // not found there is returned only when it is a member property value with the All or
            // NA id, newly wrapped. Cancel or any other result returns null.
            if (dialog.DialogResult == System.Windows.Forms.DialogResult.OK)
            {
                currentMember = dialog.slicerMember;
                FMMember fmMember = Members[currentMember.Code];
                if (fmMember != null)
                {
                    // Normal Member on Excel grid.
                    return fmMember;
                }

                if (currentMember.isMemberPropertyValue())
                {
                    if ((currentMember.Id == Constants.FMSMemberPropertyAllID)
                        || (currentMember.Id == Constants.FMSMemberPropertyNAID))
                    {
                        return new FMMember(currentMember, this);
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Shows the same slicer-member dialog as SelectSlicerMember but also passes the filter
        /// flag and hides the members in exclude, mapping the chosen member back in the same way or
        /// returning null.
        /// </summary>
        public FMMember ShowMemberSelectionDialog(object item, FMMembersCollection exclude, FMAddIn.fmDisplayMode dm)
        {
            Query query = null;
            Cube cube = null;
            bool isQueryReadOnly = true;
            if (_fmTable == null)
            {
                cube = _cube;
                query = new Query();
                query.cube = cube;
            }
            else
            {
                if (_fmTable._table != null)
                {
                    query = this._fmTable._table.getQuery();
                    cube = query.cube;
                    isQueryReadOnly = _fmTable._table.readOnly;
                }
                else
                {
                    return null;
                }
            }

            if (cube == null)
                return null;

            FMMember fmMember = null;
            Member currentMember = null;

            // An FMMember item is re-found by its code in a fresh Members list, and a failed
            // lookup is swallowed; for any other item the first member from Members is used
            // instead.
            if (item is FMMember)
            {
                try
                {
                    fmMember = this.Members[item];
                }
                catch
                {
                }
            }
            else
            {
                fmMember = this.Members[0];
            }

            if (fmMember != null)
                currentMember = fmMember._member;

            QueryHierarchy qh = new QueryHierarchy(this.DimensionTypeCode);
            qh.displayModeEnum = (MetaDataEntity.DisplayMode)dm;
            // The filter flag is read through VCFilter, which forces false for non-virtual-child
            // dimension types under a table.
            qh.vcFilter = this.VCFilter;
            qh.showAllMember = this._showAllMember;
            // Count is read inside try, so a collection whose Count throws counts as empty; the
            // excluded array is then filled in enumeration order, so three members in exclude fill
            // a three-slot array.
            int excludeCount = 0;
            try
            {
                if (exclude != null)
                    excludeCount = exclude.Count;
            }
            catch
            {
            }
            Member[] excludedMembers = new Member[excludeCount];

            if ((exclude != null) && (excludeCount > 0))
            {
                int count = 0;
                foreach (FMMember exMember in exclude)
                {
                    excludedMembers[count] = exMember._member;
                    count++;
                }
            }

            Member[] selectedMembers;
            Com.Sas.Ses.OfficeIntegration.Dialogs.SelectSlicerMembers dialog;
            if (QueryChunk == null)
            {
                // A one-slot result array matches the built chunk, which holds only qh.
                selectedMembers = new Member[1];
                qh.queryChunk = new Com.Sas.Ses.OfficeIntegration.Model.QueryChunk();
                qh.queryChunk.slicer = true;
                qh.queryChunk.hierarchies = new Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] { qh };

                dialog = new Com.Sas.Ses.OfficeIntegration.Dialogs.SelectSlicerMembers(qh, currentMember, _hierarchy, new Com.Sas.Ses.OfficeIntegration.Model.Member[][] { excludedMembers }, cube, query, isQueryReadOnly, selectedMembers);
            }
            else
            {
                selectedMembers = new Member[QueryChunk.numHierarchies];

                qh.queryChunk = QueryChunk;

                // In both branches the excluded members go to the dialog as its only inner array.
                dialog = new Com.Sas.Ses.OfficeIntegration.Dialogs.SelectSlicerMembers(qh, currentMember, _hierarchy, new Com.Sas.Ses.OfficeIntegration.Model.Member[][] { excludedMembers }, cube, query, isQueryReadOnly, selectedMembers, _fmTable._table.sharedSlicers, 0, false, (Hierarchy.DimensionDisplayMode)System.Enum.Parse(typeof(Hierarchy.DimensionDisplayMode), _fmTable._table.dimDisplayMode));

            }

            dialog.ShowDialog();

            

            // Result mapping matches SelectSlicerMember: first a code match in Members, then an
            // All or NA member property value, otherwise null.
            if (dialog.DialogResult == System.Windows.Forms.DialogResult.OK)
            {
                currentMember = dialog.slicerMember;
                fmMember = Members[currentMember.Code];
                if (fmMember != null)
                {
                    // Normal Member on Excel grid.
                    return fmMember;
                }

                if (currentMember.isMemberPropertyValue())
                {
                    if ((currentMember.Id == Com.Sas.Ses.OfficeIntegration.Model.Constants.FMSMemberPropertyAllID)
                        || (currentMember.Id == Com.Sas.Ses.OfficeIntegration.Model.Constants.FMSMemberPropertyNAID))
                    {
                        return new FMMember(currentMember, this);
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Hierarchy GetMembers method. Delegates to the wrapped Hierarchy getMembers.
        /// </summary>
        /// <param name="item">Required.  Variant. String unique member code or FMMember object.</param>
        /// <param name="recurse">Required. Boolean.</param>
        /// <param name="reverse">Required. Boolean.</param>
        /// <returns>FMMembersCollection.</returns>
        public FMMembersCollection GetMembers(object item, bool recurse, bool reverse)
        {
            // Resolves item through a refetched Members list, then asks the model for related
            // members with the given recurse and reverse flags; an unknown item, a missing model
            // member or a null array returns null, while an empty array gives an empty collection.
            FMMembersCollection fmMembers = null;
            FMMember fmMember = this.Members[item];

            if (fmMember == null)
                return null;

            Member member = fmMember._member;

            if (member == null)
                return null;

            Member[] members = _hierarchy.getMembers(member, recurse, reverse);

            if (members == null)
                return null;
            // Each returned model member is wrapped in a new FMMember, in array order.
            fmMembers = new FMMembersCollection();
            for (int count = 0; count < members.Length; count++)
            {
                FMMember fmm = new FMMember(members[count], this);
                fmMembers.Add(fmm);
            }
            return fmMembers;
        }

        /// <summary>
        /// Get the Hier position in the dimension Type members array.
        /// </summary>
        /// <returns>Integer.</returns>
        public int getPosition()
        {
            // Returns the index of the first chunk hierarchy whose code equals this dimension type
            // code, so codes [A, B, C] with this code B give 1; -1 without a table, a chunk or a
            // match. This compares codes, while the constructor's HierarchyIndex search compares
            // dimension type ids.
            if (_fmTable == null)
                return -1;

            if (QueryChunk != null)
            {
                for (int count = 0; count < QueryChunk.hierarchies.Length; count++)
                {
                    if (this.QueryChunk.hierarchies[count].code == this.DimensionTypeCode)
                    {
                        return count;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Get the hierarchies current role.
        /// </summary>
        /// <returns>fmRole enum.</returns>
        public FMAddIn.fmRole getRole()
        {
            // Without a table or a table view the hierarchy counts as Available.
            if (_fmTable == null)
                return FMAddIn.fmRole.Available;

            if (_fmTable._table == null)
                return FMAddIn.fmRole.Available;

            // Checks columns, then rows, then slicers only when the query has any, returning the
            // first role whose chunk lists this dimension type code; a code listed on both columns
            // and rows reports Column, and no match means Available.
            Com.Sas.Ses.OfficeIntegration.Model.Query Query = _fmTable._table.getQuery();
            for (int count = 0; count < Query.columnQueryChunk.hierarchies.Length; count++)
            {
                if (Query.columnQueryChunk.hierarchies[count].code == DimensionTypeCode)
                {
                    return FMAddIn.fmRole.Column;
                }
            }
            for (int count = 0; count < Query.rowQueryChunk.hierarchies.Length; count++)
            {
                if (Query.rowQueryChunk.hierarchies[count].code == DimensionTypeCode)
                {
                    return FMAddIn.fmRole.Row;
                }
            }
            if (Query.hasSlicers)
            {
                for (int count = 0; count < Query.slicerQueryChunk.hierarchies.Length; count++)
                {
                    if (Query.slicerQueryChunk.hierarchies[count].code == DimensionTypeCode)
                    {
                        return FMAddIn.fmRole.Slicer;
                    }
                }
            }
            return FMAddIn.fmRole.Available;
        }

        /// <summary>
        /// Member collection of the hierarchies 'leaf' members. This is a NonPOV=Invisible concept in the current release of FMS
        /// </summary>
        public FMMembersCollection LeafMembers
        {
            get
            {
                // Builds a new collection on each read from a fresh Members fetch, keeping members
                // whose IsLeaf() is true in Members order.
                FMMembersCollection tmpMembers = new FMMembersCollection();
                foreach (FMMember member in Members)
                {
                    if (member.IsLeaf())
                    {
                        tmpMembers.Add(member);
                    }
                }
                return tmpMembers;
            }
        }

        /// <summary>
        /// Asof property. Date Value. Historical version of a hierarchy
        /// </summary>
        public double Asof
        {
            get
            {
                // Returns 0 when the model value is 0 or -1; otherwise it treats the value as
                // milliseconds after the Unix epoch parsed here, adds it as seconds after dividing
                // by 1000, and returns an OLE Automation date, the day-count double Excel uses.
                // For example 86,400,000 gives 86,400 seconds, one day after the epoch.
                double dAsof = 0;
                if ((_hierarchy.asof != 0) & (_hierarchy.asof != -1))
                {
                    DateTime dt = System.DateTime.Parse("1970/1/1");
                    dAsof = dt.AddSeconds(_hierarchy.asof / 1000).ToOADate();
                }
                return dAsof;
            }
        }

        /// <summary>
        /// Hierarchy is NonVirtualChild. Is this a Child dimensionTypeID rowId?
        /// Delegates to the hierarchies wrapped Hierarchy Model Object.
        /// </summary>
        /// <returns>Boolean. True-Is NonVirtualChild False-Is not NonVirtualChild</returns>
        public bool IsNonVirtualChildDimensionType()
        {
            return _hierarchy.isNonVirtualChildDimensionType();
        }

        /// <summary>
        /// Hierarchy is FlatHierarchy. Is this a Flat dimensionTypeID rowId?
        /// Delegates to the hierarchies wrapped Hierarchy Model Object.
        /// </summary>
        /// <returns>Boolean. True-Is FlatHierarchy False-Is not FlatHierarchy</returns>
        public bool IsFlatDimensionType()
        {
            return _hierarchy.isFlatDimensionType();
        }

        /// <summary>
        /// Hierarchy Is Server oriented Hierarchy.
        /// Delegates to the hierarchies wrapped Hierarchy Model Object.
        /// </summary>
        /// <returns>Boolean. True-Is Server Hierarchy False-Is not Server Hiearchy</returns>
        public bool IsServer()
        {
            return _hierarchy.isServer();
        }

        /// <summary>
        /// Property. Returns FMMembersCollection of all the hierarchies members.
        /// </summary>
        public FMMembersCollection Members
        {
            get
            {
                // Clears the shared _members collection and refills it from the model on every
                // read, so each access does a full fetch and wraps every member in a new FMMember;
                // lookups such as Members[x] therefore search current data.
                _members.Clear();

                foreach (Com.Sas.Ses.OfficeIntegration.Model.Member member in _hierarchy.getMembers(true, false))
                {
                    FMMember fmMember = new FMMember(member, this);
                    _members.Add(fmMember);
                }
                return _members;
            }
        }

        /// <summary>
        /// Property. Returns FMMembersCollection of all the currently displayed members.
        /// </summary>
        public FMMembersCollection DisplayedMembers
        {
            get
            {
                // Clears the shared collection first, so a hierarchy not in the table query
                // returns it empty. The model call uses HierarchyIndex and tuple 0, and only the
                // first array of its result is used; any exception is logged at error level and
                // keeps whatever was added so far.
                _displayedMembers.Clear();
                int tupleIndex = 0;
                if (this.QueryHierarchy == null)
                {
                    return _displayedMembers;
                }
                try
                {
                    Member[] displayedMembers = this.QueryHierarchy.queryChunk.getDisplayedHierarchyMembers(this.HierarchyIndex, tupleIndex, true)[0];
                    for (int count = 0; count < displayedMembers.Length; count++)
                    {
                        FMMember fmMember = new FMMember(displayedMembers[count], this);
                        _displayedMembers.Add(fmMember);
                    }
                }
                catch
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMHierarchy: Hierarchy is not displayed and have no displayed members.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_LEVEL_ERROR);
                }
                return _displayedMembers;
            }
        }

        /// <summary>
        /// Property. Returns FMMembersCollection of all the current users readable members.
        /// </summary>
        public FMMembersCollection ReadableMembers
        {
            get
            {
                // Wraps each id from the model's user-readable list via getMember; an exception
                // stops the loop and is logged, so the collection may be partial.
                _readableMembers.Clear();
                try
                {
                    int[] readableMemberIds = _hierarchy.getUserReadableMemberIdsForAPI();
                    foreach (int memberId in readableMemberIds)
                    {
                        FMMember fmMember = new FMMember(_hierarchy.getMember(memberId), this);
                        _readableMembers.Add(fmMember);
                    }
                }
                catch
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMHierarchy: Readable Members could not be retrieved.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_LEVEL_ERROR);
                }
                return _readableMembers;
            }
        }

        /// <summary>
        /// Role Property
        /// </summary>
        public FMAddIn.fmRole Role
        {
            get
            {
                // The getter always recomputes the role from the current query rather than
                // trusting _role.
                _role = getRole();
                return _role;
            }
            set
            {
                // Setting works only with a table: the table is pivoted with 9999 as the position
                // argument, and _role changes only when Pivot reports success; without a table the
                // value is ignored.
                if (_fmTable != null)
                {
                    if (_fmTable.Pivot(this, value, 9999))
                    {
                        _role = value;
                    }
                }
            }
        }

        /// <summary>
        /// Position Property. 
        /// </summary>
        public int Position
        {
            get
            {
                // Recomputed from the query chunk on each read, so it is -1 for a hierarchy in no
                // chunk.
                _position = getPosition();
                return _position;
            }
            set
            {
                // The pivot keeps the hierarchy's freshly computed role and moves only its
                // position; _position takes the value whatever Pivot returns, and the getter
                // overwrites it on the next read.
                if (_fmTable != null)
                {
                    _fmTable.Pivot(this, Role, value);
                    _position = value;
                }
            }
        }

        /// <summary>
        /// DisplayMode Property.
        /// </summary>
        public FMAddIn.fmDisplayMode DisplayMode
        {
            get
            {
                // With a table the mode lives on the query hierarchy, cast between the two enums
                // by number in both directions; without one it is the local field, which defaults
                // to Code for cube parents.
                if (this._fmTable != null)
                {
                    return (FMAddIn.fmDisplayMode)this.QueryHierarchy.displayModeEnum;
                }
                else
                {
                    return this._displayMode;
                }
            }
            set
            {
                if (this._fmTable != null)
                {
                    this.QueryHierarchy.displayModeEnum = (MetaDataEntity.DisplayMode)value;
                }
                else
                {
                    this._displayMode = value;
                }
            }
        }

        /// <summary>
        /// Hierarchy SelectionRule not implemented.
        /// </summary>
        public string SelectionRule
        {
            set
            {
                _selectionRule = value;
            }
            get
            {
                return _selectionRule;
            }
        }

        /// <summary>
        /// VCFilter Property.
        /// </summary>
        public bool VCFilter
        {
            get
            {

                // Under a table, non-virtual-child dimension types always read false and ignore
                // sets, while other types read and write the query hierarchy's flag and keep
                // _vcFilter in step; without a table only the field is used.
                if (_fmTable != null)
                {
                    if (this.Hierarchy.isNonVirtualChildDimensionType())
                    {
                        _vcFilter = false;
                    }
                    else
                    {
                        _vcFilter = QueryHierarchy.vcFilter;
                    }
                    return _vcFilter;
                }
                else
                {
                    return _vcFilter;
                }
            }

            set
            {
                if (_fmTable != null)
                {
                    if (this.Hierarchy.isNonVirtualChildDimensionType())
                    {
                        _vcFilter = false;
                    }
                    else
                    {
                        this.QueryHierarchy.vcFilter = value;
                        _vcFilter = value;
                    }
                }
                else
                {
                    _vcFilter = value;
                }
            }
        }

        /// <summary>
        /// Dimension Code. Getter for this hierarchy family.
        /// </summary>
        public string Code
        {
            get
            {
                // Returns the dimension's code, the same value as DimensionCode; HierarchyCode
                // gives the hierarchy's own code.
                return this._hierarchy.dimensionDTO.code;
            }
        }

        public string HierarchyCode
        {
            get
            {
                return this._hierarchy.Code;
            }
        }

        /// <summary>
        /// Hierarchy Name Property Getter. Delegates to wrapped Model.Hierarchy Object 
        /// </summary>
        public string Name
        {
            get
            {
                return this._hierarchy.Name;
            }
        }

        /// <summary>
        /// Hierarchy Description Property Getter. Delegates to wrapped Model.Hierarchy Object 
        /// </summary>
        public string Description
        {
            get
            {
                return this._hierarchy.Description;
            }
        }

        /// <summary>
        /// Hierarchy Dimension Type Code Property Getter. Delegates to wrapped Model.Dimension Type Object 
        /// </summary>
        public string DimensionTypeCode
        {
            get
            {
                return _hierarchy.dimensionTypeCode;
            }
        }

        /// <summary>
        /// Hierarchy Dimension Type Name Property Getter. Delegates to wrapped Model.Dimension Type Object 
        /// </summary>
        public string DimensionTypeName
        {
            get
            {
                return _hierarchy.dimensionTypeName;
            }
        }

        /// <summary>
        /// Hierarchy Dimension Type Description Property Getter. Delegates to wrapped Model.Dimension Type Object 
        /// </summary>
        public string DimensionTypeDescription
        {
            get
            {
                return _hierarchy.dimensionTypeDescription;
            }
        }

        /// <summary>
        /// Hierarchy Dimension Code Property Getter. Delegates to wrapped Model.Dimension Object 
        /// </summary>
        public string DimensionCode
        {
            get
            {
                return _hierarchy.dimensionDTO.code;
            }
        }

        /// <summary>
        /// Hierarchy Dimension Name Property Getter. Delegates to wrapped Model.Dimension Object 
        /// </summary>
        public string DimensionName
        {
            get
            {
                return _hierarchy.dimensionDTO.name;
            }
        }

        /// <summary>
        /// Hierarchy Dimension Description Property Getter. Delegates to wrapped Model.Dimension Object 
        /// </summary>
        public string DimensionDescription
        {
            get
            {
                return _hierarchy.dimensionDTO.name;
            }
        }

        /// <summary>
        /// Hierarchy Index is not implemented.
        /// Setter and Getter used in collections.
        /// </summary>
        public int HierarchyIndex
        {
            set
            {
                // Plain storage; nothing in this class recomputes it after construction, even when
                // the table is pivoted.
                _hierarchyIndex = value;
            }
            get
            {
                return _hierarchyIndex;
            }
        }

        /// <summary>
        /// Hierarchy Model Object Property.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.Model.Hierarchy Hierarchy
        {
            get
            {
                return this._hierarchy;
            }
            set
            {
                // Replacing the model object does not rerun constructor work, so HierarchyIndex
                // and the default members still describe the previous model.
                this._hierarchy = value;
            }
        }

        /// <summary>
        /// Hierarchy Id Property Getter. Delegates to wrapped Model.Hierarchy Object.
        /// </summary>
        public int Id
        {
            get
            {
                return _hierarchy.Id;
            }
        }

        /// <summary>
        /// Hierarchy DimensionTypeId Property Getter. Delegates to wrapped Model.Hierarchy Object
        /// </summary>
        public int DimensionTypeId
        {
            get
            {
                return _hierarchy.dimensionTypeId;
            }
        }

        /// <summary>
        /// Hierarchy DimensionId Property Getter. Delegates to wrapped Model.Hierarchy Object
        /// </summary>
        public int DimensionId
        {
            get
            {
                return _hierarchy.dimensionDTO.ID;
            }
        }

        /// <summary>
        /// Hierarchy QueryChunk getter. The fmTable's QueryChunk that this hierarchy is in.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.Model.QueryChunk QueryChunk
        {
            get
            {
                // With a table the chunk is re-derived from the current query hierarchy on every
                // read, replacing the cached value, so a value set through the setter lasts only
                // until the next read; without a table the cached field is returned.
                if (_fmTable != null)
                {
                    if (this.QueryHierarchy != null)
                    {
                        this._queryChunk = QueryHierarchy.queryChunk;
                    }
                    else
                    {
                        this._queryChunk = null;
                    }
                }
                return this._queryChunk;
            }
            set
            {
                if (_fmTable != null)
                {
                    this._queryChunk = value;
                }
            }
        }

        /// <summary>
        /// The FemQueryHierarchy object that this hierarchy is in the query of.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy QueryHierarchy
        {
            get
            {
                // Looks the hierarchy up by dimension type id in the table view's current query on
                // every read and caches the result in _queryHierarchy; null without a table or a
                // query.
                if (_fmTable == null)
                    return null;

                Com.Sas.Ses.OfficeIntegration.Model.Query query = _fmTable._table.getQuery();
                if (query != null)
                {
                    _queryHierarchy = query.getQueryHierarchy(Convert.ToInt32(_hierarchy.dimensionTypeId));
                }
                else
                {
                    _queryHierarchy = null;
                }

                return _queryHierarchy;
            }
            set
            {
                if (_fmTable._table != null)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Query query = this._fmTable._table.getQuery();
                    if (query != null)
                        _queryHierarchy = query.getQueryHierarchy(Convert.ToInt32(_hierarchy.dimensionTypeId));
                    _queryHierarchy = value;
                }
            }
        }

        /// <summary>
        /// Property. All Available Members of the hierarchy.
        /// </summary>
        public FMMembersCollection AvailableMembers
        {
            get
            {
                // Returns the cleared shared collection when the hierarchy is not in the table
                // query; otherwise it fills it with the query hierarchy's flat navigable members
                // for the _cube field and the table's _query, and an exception keeps whatever was
                // added.
                _availableMembers.Clear();
                if (this.QueryHierarchy == null)
                    return _availableMembers;
                try
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Member[] availableMembers = QueryHierarchy.getNavigableMembersFlat(_cube, _fmTable._query);
                    foreach (Com.Sas.Ses.OfficeIntegration.Model.Member member in availableMembers)
                    {
                        FMMember fmMember = new FMMember(member, this);
                        _availableMembers.Add(fmMember);
                    }
                    return _availableMembers;
                }
                catch
                {
                }
                return _availableMembers;
            }
        }

        /// <summary>
        /// Property is true if the current database hierarchy allows user to see all dimension types. Not supported in this release of VAEs
        /// </summary>
        public bool ShowAllMember
        {
            get
            {
                return _showAllMember;
            }
            set
            {
                // Changes are ignored for non-standard hierarchy types and when the value is
                // unchanged, so the query hierarchy is reset only on a real change.
                if (_hierarchy.getHierarchyType() != Hierarchy.HierarchyType.STANDARD_HIERACHY_TYPE)
                    return;

                if (_showAllMember == value)
                    return;
                _showAllMember = value;
                // With a table view and a query, the new flag is written to this dimension type's
                // query hierarchy before reset() is called on it; the lookup also refreshes the
                // _queryHierarchy cache.
                if (_fmTable != null)
                {
                    if (_fmTable._table != null)
                    {
                        Com.Sas.Ses.OfficeIntegration.Model.Query query = _fmTable._table.getQuery();

                        if (query != null)
                        {
                            _queryHierarchy = query.getQueryHierarchy(_hierarchy.dimensionTypeId);
                            if (_queryHierarchy != null)
                            {
                                _queryHierarchy.showAllMember = _showAllMember;
                                _queryHierarchy.reset();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// FMHierarchy GetNewMembersCollection method.
        /// For COM clients, supports cases where you need a strongly typed FMMembersCollection
        /// COM variation of []=new which is not supported in the excel VBA Basic syntax.
        /// </summary>
        /// <returns>Instance of FMMembersCollection.</returns>
        public FMMembersCollection GetNewMembersCollection()
        {
            // Returns a new empty collection, or null with an error debug message if construction
            // throws.
            FMMembersCollection fmMembers = null;
            try
            {
                fmMembers = new FMMembersCollection();
            }
            catch (Exception e)
            {
                Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMHierarchy exception creating new FMMembersCollection: " + e.Message.ToString(), Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_LEVEL_ERROR);
            }
            return fmMembers;
        }
    }
}
