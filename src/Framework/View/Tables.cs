// Client framework (Com.Sas.Ses.OfficeIntegration.View): the kinds of tables besides Table: the OLAP table of a
// report or data-entry form, the supplemental (detail) table attached to an account cell of an OLAP table, and
// the flat data table a chart is drawn from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>A table on a cube (report or data entry), the source of supplemental tables.</summary>
    public class OlapTable : Table
    {
        /// <summary>Hierarchy subsets (the members shown of each query hierarchy), saved with the book.</summary>
        public string[] hierarchySubsets;

        public OlapTable()
        {
        }

        /// <summary>True when a supplemental table attached to this table details the crossing.</summary>
        public bool isSupplemented(Crossing crossing, SupplementalTable st)
        {
            if (crossing == null)
                return false;
            foreach (SupplementalTable s in getAttachedSupplementalTables())
            {
                if (st != null && s != st)
                    continue;
                if (s.isEverythingSupplemented || s.supplementsCrossing(crossing))
                    return true;
            }
            return false;
        }

        /// <summary>Records the members shown of each query hierarchy (by code), for the XML form.</summary>
        public void setHierarchySubsetsOnQueryHierarchies()
        {
            Query q = getQuery();
            if (q == null)
                return;
            List<string> l = new List<string>();
            foreach (QueryHierarchy qh in q.getQueryHierarchies() ?? new QueryHierarchy[0])
            {
                if (qh != null && qh.members != null)
                    l.Add(qh.dimensionTypeCode + ":" + string.Join(",", qh.members.Select(m => m == null ? "" : m.ToString()).ToArray()));
            }
            hierarchySubsets = l.ToArray();
        }

        public void clearHierarchySubsetsOnQueryHierarchies()
        {
            hierarchySubsets = null;
        }

        /// <summary>Member properties of hierarchies that no longer exist are dropped by the re-query.</summary>
        public void handleMissingMemberProperties()
        {
            viewNeedsRefresh(true, false, false, false);
        }

        public void handleTableQueryHierarchySubsets()
        {
            if (hierarchySubsets != null)
                viewNeedsRefresh(true, false, false, false);
        }

        public new OlapTable deepCopyViaXML()
        {
            OlapTable t = Extensions.deepCopyViaXML(this);
            t.book = book;
            return t;
        }
    }

    /// <summary>
    /// Detail lines (members of a detail dimension) under an account cell of a source table, with measures as
    /// columns. The lines are kept by a supplemental data provider (the server's schedules for the built-in one).
    /// </summary>
    public class SupplementalTable : OlapTable, SupplementalTableInterface
    {
        /// <summary>Detail values copied from a supplemental table, for a paste into a table of the same layout.</summary>
        public class DetailData
        {
            public class MeasureVersion
            {
                private readonly SupplementalTable _table;
                private readonly int _version;
                public MeasureVersion(SupplementalTable t) { _table = t; _version = t == null ? 0 : t.measureLayoutVersion; }
                /// <summary>True while the table's measures are those of the copy.</summary>
                public bool current { get { return _table != null && _table.measureLayoutVersion == _version; } }
            }

            public readonly MeasureVersion measureVersion;
            public int numMeasures;
            public int numDetails;
            public List<object[,]> values = new List<object[,]>();

            public DetailData(SupplementalTable t)
            {
                measureVersion = new MeasureVersion(t);
            }
        }

        public string sourceTableName;
        public string detailHierarchyDimensionTypeCode;
        public string measureHierarchyDimensionTypeCode;
        public string detailHierarchyOwnerMemberCode;
        public string[] providerValidSlicerDimensionTypeCodes;
        public string[] measureMemberCodes;
        public string supplementalDataProviderCode;
        public string scheduleCode;
        public int scheduleId = -1;
        public bool topDown;
        public bool isEverythingSupplemented;
        public string[] supplementedAccountCodes;
        public string[] MemberTypeName;
        public List<SupplementalDataDetailMember> detailMembers = new List<SupplementalDataDetailMember>();

        [XmlIgnore] public Dictionary<string, string> dictFMMemInfo;
        [XmlIgnore] public int measureLayoutVersion;
        private SupplementalDataProviderInterface _sdpi;
        private object[,] _savedTotals;

        public SupplementalTable()
        {
        }

        public SupplementalTable(Table sourceTable, string detailDimTypeCode, string measureDimTypeCode, string[] providerValidSlicerDimensionTypeCodes,
            string detailOwnerMemberCode, Member[] measureMembers, string providerCode, string[] memberTypeNames, Dictionary<string, string> dictFMMemInfo)
        {
            sourceTableName = sourceTable == null ? null : sourceTable.name;
            detailHierarchyDimensionTypeCode = detailDimTypeCode;
            measureHierarchyDimensionTypeCode = measureDimTypeCode;
            this.providerValidSlicerDimensionTypeCodes = providerValidSlicerDimensionTypeCodes;
            detailHierarchyOwnerMemberCode = detailOwnerMemberCode;
            measureMemberCodes = measureMembers == null ? new string[0] : measureMembers.Where(m => m != null).Select(m => m.Code).ToArray();
            supplementalDataProviderCode = providerCode;
            MemberTypeName = memberTypeNames;
            this.dictFMMemInfo = dictFMMemInfo;
            scheduleCode = (sourceTableName ?? "") + "_" + (detailOwnerMemberCode ?? "");
        }

        public OlapTable getSourceTable()
        {
            return book == null ? null : book.getView(sourceTableName) as OlapTable;
        }

        public Query getSourceQuery()
        {
            OlapTable t = getSourceTable();
            return t == null ? null : t.getQuery();
        }

        /// <summary>The table's query, on the table's own cube (made at the first use): the source cube's hierarchies with
        /// the detail dimension as the client's detail lines (the owner member, then the lines) and the measures chosen.</summary>
        public override Query getQuery()
        {
            Query q = base.getQuery();
            Cube source = q == null ? null : q.cube;
            if (source == null || source is SupplementalTableCube)
                return q;
            Hierarchy d = source.hierarchies.FirstOrDefault(h => h.dimensionTypeCode == detailHierarchyDimensionTypeCode);
            Hierarchy m = source.hierarchies.FirstOrDefault(h => h.dimensionTypeCode == measureHierarchyDimensionTypeCode);
            if (d == null || m == null)
                return q;
            ClientDetailHierarchy detail = new ClientDetailHierarchy(d.Id, d.Code, d.Name, d.Description, d.dimensionDTO);
            Member owner = d.getMember(detailHierarchyOwnerMemberCode);
            if (owner != null)
                detail.addDetailMember(owner, new SupplementalDataDetailMember { code = owner.Code, name = owner.Name }, null);
            loadSavedLines();
            int id = -1;
            foreach (SupplementalDataDetailMember line in detailMembers.Where(x => (x.memberState & SupplementalDataDetailMember.MemberState_Deleted) == 0))
                detail.addDetailMember(new Member(id--, line.code, line.name, line.description, d.dimensionDTO) { clientMember = true }, line, owner);
            ClientMeasureHierarchy measure = new ClientMeasureHierarchy(m.Id, m.Code, m.Name, m.Description, m.dimensionDTO);
            foreach (string code in measureMemberCodes ?? new string[0])
            {
                Member mm = m.getMember(code);
                if (mm != null)
                    measure.addMeasureMember(mm, new SupplementalDataMember { code = mm.Code, name = mm.Name, isFM = isBuiltInFMProvider() });
            }
            q.cube = new SupplementalTableCube(source, source.Code, detail, measure) { scheduleId = scheduleId, detailOwnerCode = detailHierarchyOwnerMemberCode };
            return q;
        }

        /// <summary>The lines the built-in provider keeps under the owner (in the schedule of the table's code), with their values.</summary>
        private void loadSavedLines()
        {
            FMSupplementalDataProvider p = _sdpi as FMSupplementalDataProvider;
            SupplementalScheduleDTO s = p == null || book == null ? null : p.findSchedule(getSupplementalDataModelEnvironment(), scheduleCode);
            if (s == null)
                return;
            scheduleId = s.id;
            foreach (SupplementalRowDTO r in s.rows ?? new SupplementalRowDTO[0])
            {
                int k = Array.IndexOf(r.dimensionCodes, detailHierarchyDimensionTypeCode);
                if (k < 0 || r.memberCodes[k] != detailHierarchyOwnerMemberCode)
                    continue;
                SupplementalDataDetailMember line = detailMembers.FirstOrDefault(x => x.code == r.detailMemberCode);
                if (line == null)
                    detailMembers.Add(line = new SupplementalDataDetailMember { code = r.detailMemberCode, name = r.detailMemberName, description = r.detailMemberDescription });
                string key = SupplementalUtils.rowKey(r.dimensionCodes.Select((dc, i) => new KeyValuePair<string, string>(dc, r.memberCodes[i])));
                line.rowIds[key] = r.rowId;
                if (!line.changedKeys.Contains(key))
                    line.values[key] = r.value;
            }
        }

        /// <summary>The table's cube is made again (its lines changed) at the next use of its query.</summary>
        private void resetCube()
        {
            Query q = base.getQuery();
            SupplementalTableCube c = q == null ? null : q.cube as SupplementalTableCube;
            if (c != null)
                q.cube = c.sourceCube;
            viewNeedsRefresh(true, false, false, false);
        }

        /// <summary>A value typed into a detail line's cell: the line keeps it until Save supplemental sends it to the provider.</summary>
        public override void change(ViewCoordinate vcoord, object newValue, WriteBackResponseHandler wbrh)
        {
            SupplementalTableCube cube = getSupplementalTableCube();
            TupleHM[] x = cube == null ? null : getQueriedCrossing(vcoord, false);
            TupleHM d = x == null ? null : x.FirstOrDefault(t => t.hierarchy == cube.getDetailHierarchy());
            SupplementalDataDetailMember line = d == null || d.member.Code == detailHierarchyOwnerMemberCode ? null : cube.getDetailHierarchy().getSupplementalDataDetailMember(d.member);
            if (line == null)
            {
                base.change(vcoord, newValue, wbrh);
                return;
            }
            double v;
            if (!isWritableCell(vcoord) || !CrossingWriteBack.toDouble(newValue, out v))
            {
                if (wbrh != null)
                {
                    wbrh.processPreprocessingFailure(new Crossing(x, getQuery()), CommonUtils.WriteBackReturn.FailureNotUpdateable);
                    wbrh.handleStoredFailures();
                }
                return;
            }
            string key = SupplementalUtils.rowKey(x, cube.getDetailHierarchy(), detailHierarchyOwnerMemberCode);
            line.values[key] = v;
            line.changedKeys.Add(key);
            // the total line shows the new sum
            refresh(true, false);
        }

        /// <summary>
        /// Sends the lines' changes to the provider: the changed values of the lines (all values of a line whose name or
        /// description changed), and the rows of deleted lines to remove. The lines are read again afterwards.
        /// </summary>
        public bool saveDetails()
        {
            FMSupplementalDataProvider p = _sdpi as FMSupplementalDataProvider;
            if (p == null)
                return false;
            List<SupplementalRowDTO> rows = new List<SupplementalRowDTO>();
            List<int> deleted = new List<int>();
            foreach (SupplementalDataDetailMember line in detailMembers)
            {
                if ((line.memberState & SupplementalDataDetailMember.MemberState_Deleted) != 0)
                {
                    deleted.AddRange(line.rowIds.Values);
                    continue;
                }
                foreach (string key in ((line.memberState & SupplementalDataDetailMember.MemberState_Changed) != 0 ? (IEnumerable<string>)line.values.Keys : line.changedKeys).ToArray())
                {
                    KeyValuePair<string, string>[] codes = SupplementalUtils.parseRowKey(key);
                    int rowId;
                    rows.Add(new SupplementalRowDTO
                    {
                        rowId = line.rowIds.TryGetValue(key, out rowId) ? rowId : -1,
                        detailMemberCode = line.code,
                        detailMemberName = line.name,
                        detailMemberDescription = line.description,
                        dimensionCodes = codes.Select(c => c.Key).ToArray(),
                        memberCodes = codes.Select(c => c.Value).ToArray(),
                        value = line.values[key],
                    });
                }
            }
            int id = scheduleId;
            p.saveRows(getSupplementalDataModelEnvironment(), scheduleCode, ref id, rows.ToArray(), deleted.ToArray());
            scheduleId = id;
            detailMembers.RemoveAll(l => (l.memberState & SupplementalDataDetailMember.MemberState_Deleted) != 0);
            foreach (SupplementalDataDetailMember line in detailMembers)
            {
                line.changedKeys.Clear();
                if (line.values.Count > 0)
                    line.memberState = SupplementalDataDetailMember.MemberState_Saved;
            }
            resetCube();
            return true;
        }

        /// <summary>The source table's model changed: this table re-queries.</summary>
        public void syncSourceModelChange()
        {
            viewNeedsRefresh(true, false, false, false);
        }

        public bool isBuiltInFMProvider()
        {
            return supplementalDataProviderCode == null || supplementalDataProviderCode == "FM";
        }

        /// <summary>A human capital (HCM) table: one whose provider is not the built-in one.</summary>
        public bool isHCM()
        {
            return !isBuiltInFMProvider();
        }

        public void supplementForDetails(Member account, Hierarchy accountHierarchy)
        {
            if (account == null)
                return;
            List<string> l = new List<string>(supplementedAccountCodes ?? new string[0]);
            if (!l.Contains(account.Code))
                l.Add(account.Code);
            supplementedAccountCodes = l.ToArray();
        }

        /// <summary>Whether the account the details are under is one that is supplemented.</summary>
        public bool isAccountSupplemented()
        {
            if (isEverythingSupplemented || supplementedAccountCodes == null)
                return true;
            return supplementedAccountCodes.Contains(detailHierarchyOwnerMemberCode);
        }

        internal bool supplementsCrossing(Crossing crossing)
        {
            if (supplementedAccountCodes == null || crossing.crossingCodes == null)
                return false;
            return supplementedAccountCodes.Any(c => crossing.crossingCodes.Contains(c));
        }

        // ---- provider ----

        public void setSupplementalDataProviderInterface(SupplementalDataProviderInterface sdpi, bool synch)
        {
            _sdpi = sdpi;
            // the cube is made again, with the lines the provider keeps
            resetCube();
            if (synch && sdpi != null && scheduleId > 0)
                sdpi.synchSupplementalSchedules(getSupplementalDataModelEnvironment(), new[] { scheduleId }, false, getSupplementalDataUserEnvironment());
        }

        public SupplementalDataProviderInterface getSupplementalDataProviderInterface() { return _sdpi; }

        public SupplementalDataModelEnvironment getSupplementalDataModelEnvironment()
        {
            SupplementalDataModelEnvironment env = new SupplementalDataModelEnvironment();
            env.formId = book == null ? -1 : book.formSetId;
            Query q = getSourceQuery() ?? getQuery();
            env.modelCode = q == null ? null : q.cubeCode;
            return env;
        }

        public SupplementalDataUserEnvironment getSupplementalDataUserEnvironment()
        {
            SupplementalDataUserEnvironment env = new SupplementalDataUserEnvironment();
            if (book != null && book.serverProvider != null)
                env.userId = book.serverProvider.getUserId();
            return env;
        }

        public SupplementalTableCube getSupplementalTableCube()
        {
            return getCube() as SupplementalTableCube;
        }

        // ---- hierarchies ----

        /// <summary>The hierarchy of a dimension type in the source table's cube (else in this table's cube).</summary>
        public Hierarchy getHierarchy(int dimensionTypeId)
        {
            Query sq = getSourceQuery();
            Hierarchy h = sq == null || sq.cube == null ? null : sq.cube.getHierarchyByDimensionType(dimensionTypeId);
            if (h != null)
                return h;
            Query q = getQuery();
            return q == null || q.cube == null ? null : q.cube.getHierarchyByDimensionType(dimensionTypeId);
        }

        public Hierarchy getHierarchy(string dimensionTypeCode)
        {
            Query q = getQuery();
            if (q == null || q.cube == null || q.cube.hierarchies == null)
                return null;
            return q.cube.hierarchies.FirstOrDefault(h => h != null && h.dimensionTypeCode == dimensionTypeCode);
        }

        public Hierarchy getDetailHierarchy() { return getHierarchy(detailHierarchyDimensionTypeCode); }

        public ClientMeasureHierarchy getMeasureHierarchy() { return getHierarchy(measureHierarchyDimensionTypeCode) as ClientMeasureHierarchy; }

        public SupplementalDataHierarchy getSupplementalDataHierarchy(Hierarchy h)
        {
            if (h == null)
                return null;
            return new SupplementalDataHierarchy(h.dimensionTypeCode, (int)h.dimensionTypeRole, h.dimensionTypeCode, h.Code);
        }

        // ---- detail lines ----

        private Chunk rowHeader() { return getExistingChunk(Chunk.ChunkType.ROWAXIS); }

        /// <summary>Index of the detail line at the coordinate (a row of the data or row headers); -1 if none.</summary>
        public int getValidDetailMemberIndex(ViewCoordinate vcoord)
        {
            Chunk rh = rowHeader();
            DataChunk dc = getDataChunk();
            Chunk c = rh ?? dc;
            if (c == null || vcoord == null || vcoord.row < c.startRow || vcoord.row > c.endRow)
                return -1;
            return vcoord.row - c.startRow;
        }

        public bool isDetailDimensionCoord(ViewCoordinate vcoord)
        {
            return getValidDetailMemberIndex(vcoord) >= 0;
        }

        /// <summary>A detail line other than the total (the owner member) line.</summary>
        public bool isDetailDimensionNonTotalCoord(ViewCoordinate vcoord)
        {
            Member m = detailMemberAt(vcoord);
            return m != null && m.Code != detailHierarchyOwnerMemberCode;
        }

        private Member detailMemberAt(ViewCoordinate vcoord)
        {
            int i = getValidDetailMemberIndex(vcoord);
            Chunk rh = rowHeader();
            if (i < 0 || rh == null)
                return null;
            return getMember(new ViewCoordinate(rh.startRow + i, rh.startColumn));
        }

        public bool isNewlyAddedMember(ViewCoordinate vcoord)
        {
            Member m = detailMemberAt(vcoord);
            SupplementalDataDetailMember d = m == null ? null : detailMembers.FirstOrDefault(x => x.code == m.Code);
            return d != null && (d.memberState & SupplementalDataDetailMember.MemberState_NewlyAdded) != 0;
        }

        public bool hasDetailMembers()
        {
            return detailMembers.Any(d => (d.memberState & SupplementalDataDetailMember.MemberState_Deleted) == 0)
                || (rowHeader() != null && rowHeader().height > 1);
        }

        public bool addNewDetailMember(ViewCoordinate vcoord, object controller)
        {
            if (readOnly)
                return false;
            SupplementalDataDetailMember d = new SupplementalDataDetailMember();
            d.memberState = SupplementalDataDetailMember.MemberState_NewlyAdded;
            int n = detailMembers.Count + 1;
            while (detailMembers.Any(x => x.code == detailHierarchyOwnerMemberCode + "_" + n))
                n++;
            d.code = detailHierarchyOwnerMemberCode + "_" + n;
            d.name = d.code;
            detailMembers.Add(d);
            addToDetailHierarchy(d);
            viewNeedsRefresh(true, false, true, false);
            return true;
        }

        /// <summary>A line added after the table's cube was made becomes a member under the owner in its detail hierarchy.</summary>
        private void addToDetailHierarchy(SupplementalDataDetailMember d)
        {
            ClientDetailHierarchy h = getSupplementalTableCube() == null ? null : getSupplementalTableCube().getDetailHierarchy();
            if (h != null)
                h.addDetailMember(new Member(-detailMembers.Count - 1000, d.code, d.name, d.description, h.dimensionDTO) { clientMember = true }, d, h.getMember(detailHierarchyOwnerMemberCode));
        }

        public bool copyDetailMember(ViewCoordinate vcoord, object controller)
        {
            Member m = detailMemberAt(vcoord);
            if (m == null || readOnly)
                return false;
            SupplementalDataDetailMember d = new SupplementalDataDetailMember();
            d.memberState = SupplementalDataDetailMember.MemberState_NewlyAdded;
            d.code = m.Code + "_" + (detailMembers.Count + 1);
            d.name = m.Name;
            d.description = m.Description;
            detailMembers.Add(d);
            resetCube();
            return true;
        }

        public bool deleteDetailMember(ViewCoordinate vcoord, object controller)
        {
            Member m = detailMemberAt(vcoord);
            if (m == null || readOnly || m.Code == detailHierarchyOwnerMemberCode)
                return false;
            SupplementalDataDetailMember d = detailMembers.FirstOrDefault(x => x.code == m.Code);
            if (d == null)
            {
                d = new SupplementalDataDetailMember { code = m.Code, name = m.Name };
                detailMembers.Add(d);
            }
            d.memberState |= SupplementalDataDetailMember.MemberState_Deleted;
            resetCube();
            return true;
        }

        public bool changeDetailMemberDescription(SupplementalDataDetailMember member, string name, string description)
        {
            if (member == null)
                return false;
            member.name = name;
            member.description = description;
            member.memberState |= SupplementalDataDetailMember.MemberState_Changed;
            return true;
        }

        /// <summary>Keeps the totals and the replaced calculated members of the values to save.</summary>
        public void scrapeTotalsAndReplacementCMsToSave(object[,] values, bool includeTotals, bool forceSaveAll)
        {
            _savedTotals = values;
            // the total line's sums of the lines go to the source's cells (that are writable) before the lines are saved
            SupplementalTableCube cube = getSupplementalTableCube();
            DataChunk dc = getDataChunk();
            for (int j = 0; book != null && cube != null && cube.sourceCube != null && dc != null && values != null && j < values.GetLength(1); j++)
            {
                TupleHM[] x = getQueriedCrossing(new ViewCoordinate(dc.startRow, dc.startColumn + j), false);
                object sum;
                bool w;
                double total;
                if (!cube.getDetailValue(x, out sum, out w) || !CrossingWriteBack.toDouble(values[0, j], out total))
                    continue;
                TupleHM[] sx = x.Select(t => cube.sourceCube.getHierarchyByDimensionType(t.hierarchy.dimensionTypeId))
                    .Select((h, i) => new TupleHM(h == null ? null : h.getMember(x[i].member.Code), h, "")).ToArray();
                if (sx.Any(t => t.member == null) || cube.sourceCube.getCellWriteability(sx) != Com.Sas.Ses.OfficeIntegration.Model.Constants.MemberWriteability.Default)
                    continue;
                Crossing wc = new Crossing(sx, cube.sourceCube);
                book.writeBackManager.commit(book.getWriteBackProvider(Book.ODCSProviderName).createWriteBackData(new WriteBackConsumerInformation
                {
                    keyedInCrossing = wc, writeCrossing = wc, cubeCode = cube.sourceCube.Code, tableId = name, keyedInValue = total, dependsOnSuppWriteback = true,
                }));
            }
            // lines added, changed or deleted since the last save: a record of the table goes to the supplemental provider
            if (book == null || !detailMembers.Any(l => l.memberState != SupplementalDataDetailMember.MemberState_Saved || l.changedKeys.Count > 0)
                || book.writeBackManager.getCommittedWriteBackDataobjects(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_supp).Any(w => w.tableId == name))
                return;
            WriteBackProviderInterface p = book.getWriteBackProvider(Book.SupplementalProviderName);
            book.writeBackManager.commit(p.createWriteBackData(new WriteBackConsumerInformation { tableId = name, cubeCode = getQuery() == null ? null : getQuery().cubeCode }));
        }

        public new SupplementalTable deepCopyViaXML()
        {
            SupplementalTable t = Extensions.deepCopyViaXML(this);
            t.book = book;
            t._sdpi = _sdpi;
            return t;
        }
    }

    /// <summary>A flat table (one row per crossing) of a source table's data, the source of a pivot chart.</summary>
    public class DataTable : View
    {
        public string sourceViewName;
        [XmlIgnore] public int nonAnalysisDimensionCt;

        public DataTable()
        {
        }

        public View getSourceView(Book b)
        {
            Book bk = b ?? book;
            return bk == null ? null : bk.getView(sourceViewName);
        }

        protected override void doRefresh()
        {
            View src = getSourceView(book);
            if (src != null && (src.needsRefresh || src.needsRequery))
                src.elementRefresh();
            base.doRefresh();
        }
    }

    /// <summary>A table's data filter as the query keeps it.</summary>
    public static class FilterTableSliceTransform
    {
        /// <summary>The slice transform of a filter chosen in the data filter dialog; null when cleared.</summary>
        public static SliceTransforms getXMLForm(object filter, Table table)
        {
            if (filter == null)
                return null;
            if (filter is SliceTransforms)
                return (SliceTransforms)filter;
            SliceTransforms st = new SliceTransforms();
            st.name = filter.ToString();
            return st;
        }
    }
}
