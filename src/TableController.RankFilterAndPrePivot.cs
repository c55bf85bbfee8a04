/*
 * Opens the rank and data filter dialogs for the table view, prepares their starting state, and
 * writes the confirmed result back into the table's query. A rank or filter is described by a
 * DataFilterInfo built from per-hierarchy member trees, and can be pre-filled from the active
 * worksheet cell through getCellCrossing. PrePivot reports the current axis layout of the query,
 * with member lists per query hierarchy, and getDisplayStateMembers reads those lists back per
 * chunk. getDimTypeCodeListFromPivoted lists the dimensions that moved between two hierarchy sets.
 * Only a confirmed rank or data filter triggers a table refresh and a menu update.
 */
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Common;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using Microsoft.Office.Interop.Excel;
using System.Resources;
using System.Text;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Linq;
using static System.Linq.Queryable;
using static System.Linq.Enumerable;
using Constants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
    {
        /// <summary>
        /// Returns without showing anything unless the view is a Table whose query has a cube. Only
        /// a rank (isFilter false) confirmed with OK is validated and committed here; for a filter,
        /// this method writes nothing back to the query.
        /// </summary>
        private void showRankFilter(bool isFilter, object userInfo)
        {
            Com.Sas.Ses.OfficeIntegration.View.View vwView = this.view;
            if (vwView == null || !(vwView is Com.Sas.Ses.OfficeIntegration.View.Table))
                return;

            Com.Sas.Ses.OfficeIntegration.View.Table tTable = (Com.Sas.Ses.OfficeIntegration.View.Table)vwView;
            Com.Sas.Ses.OfficeIntegration.Model.Query qQuery = tTable.getQuery();

            if (qQuery == null || qQuery.cube == null)
            {
                return;
            }

            DataFilterWizard wizard = null;
            DataFilter df = null;
            DataFilterInfo dfi = null;

            // A DataFilterInfo passed in is pre-filled from the active cell, while a DataFilter
            // reuses its current rule and carries over the axis the caller had selected.
            if (userInfo != null && userInfo is DataFilterUserInfo)
            {
                DataFilterUserInfo dfui = (DataFilterUserInfo)userInfo;

                if (dfui is DataFilterInfo)
                {
                    dfi = this.tryPrepopulateDataFilterFromTableLocation((DataFilterInfo)dfui);
                }
                else if (dfui is DataFilter)
                {
                    df = (DataFilter)dfui;
                    dfi = df.currentFilter;
                    dfi.userInfo.axisSelected = df.userInfo.axisSelected;
                    // Same as !editRule || prepopulateEditedRule: a new rule is always pre-filled
                    // from the cell, and an edited rule only when prepopulateEditedRule is set.
                    if ((!df.editRule) || (df.editRule && df.prepopulateEditedRule))
                    {
                        dfi.prepopulateFromTableLocation();
                    }
                }
            }
            else // otherwise, build and show rank filter as normal
            {
                bool useFilterFromQuery = true;
                bool prepFromQuery = false;

                // An existing rank is edited rather than seeded from the cell: location pre-fill
                // is switched off and the active rank's settings are loaded instead.
                if (!isFilter && qQuery.activeRank != null)
                {
                    prepFromQuery = true;
                    useFilterFromQuery = false;
                }

                dfi = buildRankFilter(isFilter, tTable, useFilterFromQuery);

                if (prepFromQuery && dfi != null)
                {
                    dfi.prepopulate(qQuery.activeRank, tTable);
                }
            }

            // With no DataFilterInfo no wizard is created, so the ShowDialog test below
            // short-circuits and the query is left unchanged.
            if (dfi != null)
            {
                wizard = new DataFilterWizard(dfi, df);
            }

            DialogResult dr;

            if (wizard != null && (dr = wizard.ShowDialog()) == DialogResult.OK && !isFilter)
            {
                // The wizard's rank is converted to its XML form before validation;
                // RankQuerySliceTransform then checks it against the current query.
                RankSliceTransform rst = RankTableSliceTransform.getXMLForm((RankSliceTransform)wizard.dfInfo.getRankOrFilter(tTable), tTable);
                Com.Sas.Ses.OfficeIntegration.Model.QueryChunk outQc;
                RankQuerySliceTransform rqst = new RankQuerySliceTransform(qQuery, rst);

                // On a failed validation one of two messages is shown and the method returns, so
                // activeRank keeps its previous value and the table is not refreshed.
                if (!rqst.validate(out outQc))
                {
                    if (rst != null && rst.isTransformInvalidatedByOppAxisAccounts())
                    {
                        AppMessageBox.Show(_rmT.GetString("RankInvalidatedByOppAxisAccounts"), _rmT.GetString("FMSMessageBoxCaptionProduct"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        AppMessageBox.Show(_rmT.GetString("RankInvalid"), _rmT.GetString("FMSMessageBoxCaptionProduct"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    }
                    return;
                }
                // The rank is stored before the refresh, so the refreshed table is drawn with the
                // new rank applied.
                qQuery.activeRank = rst;
                tTable.refresh(true, false);
                forceUpdateMenus();
            }
        }

        /// <summary>
        /// Has the same Table and cube guard as showRankFilter. Any userInfo that is not a
        /// DataFilterUserInfo is passed to the dialog as null.
        /// </summary>
        private void showDataFilter(object userInfo)
        {
            Com.Sas.Ses.OfficeIntegration.View.View vwView = this.view;
            if (vwView == null || !(vwView is Com.Sas.Ses.OfficeIntegration.View.Table))
                return;

            Com.Sas.Ses.OfficeIntegration.View.Table tTable = (Com.Sas.Ses.OfficeIntegration.View.Table)vwView;
            Com.Sas.Ses.OfficeIntegration.Model.Query qQuery = tTable.getQuery();

            if (qQuery == null || qQuery.cube == null)
            {
                return;
            }
            DataFilterUserInfo dfUserInfo = null;
            if (userInfo is DataFilterUserInfo)
            {
                dfUserInfo = (DataFilterUserInfo)userInfo;
            }

            var dialog = new DataFilterDialog(tTable, dfUserInfo, this);

            // The dialog is hosted in a Windows Forms container. Its title, centered position, 800
            // by 500 size and background colour are set before it is shown.
            Form filterDialogContainer = WPFDialog.GetWPFControlWithinContainer<Form>(dialog);
            filterDialogContainer.Text = DataFilterWizard.ResMgr.GetString("FMSDataFilterDialog");
            filterDialogContainer.StartPosition = FormStartPosition.CenterScreen;
            filterDialogContainer.Size = new System.Drawing.Size(800, 500);
            filterDialogContainer.BackColor = Color.AliceBlue;

            // Gives the dialog a reference to the form that hosts it, before ShowDialog runs.
            dialog.ownerForm = filterDialogContainer;

            DialogResult dr;

            if ((dr = filterDialogContainer.ShowDialog()) == DialogResult.OK)
            {
                Com.Sas.Ses.OfficeIntegration.Model.SliceTransforms dataFilter = Com.Sas.Ses.OfficeIntegration.View.FilterTableSliceTransform.getXMLForm(dialog.getFilter(), tTable);
                // A null XML form clears the filters: an empty array replaces dataFilters and the
                // applied name becomes empty. Otherwise the query holds exactly one filter, whose
                // name is recorded as applied.
                if (dataFilter == null)
                {
                    qQuery.dataFilters = new Com.Sas.Ses.OfficeIntegration.Model.SliceTransforms[0];
                    qQuery.appliedDataFilter = string.Empty;
                }
                else
                {
                    qQuery.dataFilters = new Com.Sas.Ses.OfficeIntegration.Model.SliceTransforms[] { dataFilter };
                    qQuery.appliedDataFilter = dataFilter.name;
                }
                tTable.refresh(true, false);
                forceUpdateMenus();
            }
        }

        /// <summary>
        /// Gathers the member trees and axis placement for every eligible hierarchy and wraps them
        /// in a new DataFilterInfo. Dimensions listed in excludeDims are left out here, and the
        /// list is stored on the info so getCellCrossing can reject cells that cross them. When
        /// prepopulate is true, the result is also seeded from the active cell.
        /// </summary>
        public DataFilterInfo buildRankFilter(bool isFilter, Com.Sas.Ses.OfficeIntegration.View.Table table, bool prepopulate = true, List<int> excludeDims = null)
        {
            Com.Sas.Ses.OfficeIntegration.View.Table tTable = table;
            Com.Sas.Ses.OfficeIntegration.Model.Query qQuery = tTable.getQuery();
            Com.Sas.Ses.OfficeIntegration.Model.Cube cube = qQuery.cube;

            Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> dictFilterMeasureMemsByDim;
            Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> dictFilterComparatorMemsByDim;
            Dictionary<string, Constants.Axis> axisInfo;
            Dictionary<int, bool> dictOrderByHiers;
            Hierarchy.DimensionDisplayMode hierDispMode;

            buildRankFilterInfo(qQuery, cube, tTable.dimDisplayMode, out dictFilterMeasureMemsByDim, out dictFilterComparatorMemsByDim, out axisInfo, out dictOrderByHiers, out hierDispMode, excludeDims);

            DataFilterInfo dfi = new DataFilterInfo(isFilter, dictFilterMeasureMemsByDim, dictFilterComparatorMemsByDim, axisInfo, dictOrderByHiers, hierDispMode, qQuery, this);
            dfi.userInfo.excludedDims = excludeDims;

            if (prepopulate)
            {
                return tryPrepopulateDataFilterFromTableLocation(dfi);
            }

            return dfi;
        }

        /// <summary>
        /// Never throws on a bad cell. Any exception from getCellCrossing is treated as an empty
        /// selector, and the info is returned without location data.
        /// </summary>
        DataFilterInfo tryPrepopulateDataFilterFromTableLocation(DataFilterInfo dfInfo)
        {
            List<TupleHM> thms = new List<TupleHM>();
            Constants.Axis axisChosen = Constants.Axis.Rows;
            string barUpdate;

            try
            {
                // axisChosen is an out argument, so it refers to the local variable directly. If
                // getCellCrossing sets the axis and then throws, the catch still leaves that axis
                // here, and the else branch records it.
                barUpdate = getCellCrossing(dfInfo.query, out axisChosen, out thms);
            }
            catch (Exception)
            {
                barUpdate = string.Empty;
            }

            // An empty string also comes back when the cell has no server tuples. In that case
            // only the axis is stored and prepopulateFromTableLocation is not called.
            if (!string.IsNullOrEmpty(barUpdate))
            {
                dfInfo.userInfo.selectorString = barUpdate;
                dfInfo.userInfo.axisSelected = axisChosen;
                dfInfo.userInfo.xings = thms;
                dfInfo.prepopulateFromTableLocation();
            }
            else
            {
                dfInfo.userInfo.axisSelected = axisChosen;
            }

            return dfInfo;
        }

        /// <summary>
        /// Enum.Parse throws when dimDisplayMode is not a name in DimensionDisplayMode. A hierarchy
        /// is skipped when it is not a server hierarchy, when its dimension is excluded, or when
        /// the query has no matching query hierarchy.
        /// </summary>
        private void buildRankFilterInfo(Com.Sas.Ses.OfficeIntegration.Model.Query query, Com.Sas.Ses.OfficeIntegration.Model.Cube cube, string dimDisplayMode, out Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> dictFilterMeasureMemsByDim, out Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>> dictFilterComparatorMemsByDim, out Dictionary<string, Constants.Axis> axisInfo, out Dictionary<int, bool> dictOrderByHiers, out Hierarchy.DimensionDisplayMode hierDispMode, List<int> excludeDims = null)
        {
            hierDispMode = (Hierarchy.DimensionDisplayMode)Enum.Parse(typeof(Hierarchy.DimensionDisplayMode), dimDisplayMode);
            Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] cubeHier = cube.getVisibleHierarchies();
            dictFilterMeasureMemsByDim = new Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>>();
            dictFilterComparatorMemsByDim = new Dictionary<Hierarchy, ObservableCollection<HierarchicalMemberInfo>>();
            axisInfo = new Dictionary<string, Constants.Axis>();
            dictOrderByHiers = new Dictionary<int, bool>();

            foreach (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h in cubeHier)
            {
                if (!h.isServer())
                {
                    continue;
                }

                if (excludeDims != null && excludeDims.Contains(h.dimensionTypeId))
                {
                    continue;
                }

                Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy qh = null;
                // With a null query, qh stays null and every hierarchy is skipped, so the later
                // use of query.rowQueryChunk is reached only with a query present.
                if (query != null)
                {
                    qh = ((Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy)query.getQueryHierarchy(h.dimensionTypeId));
                }

                if (qh == null)
                    continue;

                Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode filterMemberDisplayMode = Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode.CODE_WITH_DESCRIPTION;
                filterMemberDisplayMode = qh.displayModeEnum;

                // The measure and comparator lists are filled by identical requests into two
                // separate collections, so each list can change without affecting the other.
                ObservableCollection<Com.Sas.Ses.OfficeIntegration.Model.HierarchicalMemberInfo> filterMembers = new ObservableCollection<Com.Sas.Ses.OfficeIntegration.Model.HierarchicalMemberInfo>();
                ObservableCollection<Com.Sas.Ses.OfficeIntegration.Model.HierarchicalMemberInfo> comparatorMembers = new ObservableCollection<Com.Sas.Ses.OfficeIntegration.Model.HierarchicalMemberInfo>();

                Com.Sas.Ses.OfficeIntegration.Model.Hierarchy.MembersAsTreeRequest treeRequest = new Com.Sas.Ses.OfficeIntegration.Model.Hierarchy.MembersAsTreeRequest();
                treeRequest.collection = filterMembers;
                treeRequest.isItemHierarchicalMemberInfo = true;
                treeRequest.memberRequestExclusion = 2L;
                qh.getMembersAsTree(cube, null, filterMemberDisplayMode, query, treeRequest, int.MinValue);

                Com.Sas.Ses.OfficeIntegration.Model.Hierarchy.MembersAsTreeRequest comparatorMembersRequest = new Com.Sas.Ses.OfficeIntegration.Model.Hierarchy.MembersAsTreeRequest();
                comparatorMembersRequest.collection = comparatorMembers;
                comparatorMembersRequest.isItemHierarchicalMemberInfo = true;
                comparatorMembersRequest.memberRequestExclusion = 2L;
                qh.getMembersAsTree(cube, null, filterMemberDisplayMode, query, comparatorMembersRequest, int.MinValue);

                // Axis rule: a slicer chunk maps to SlicersWalls, the query's row chunk maps to
                // Rows, and any other chunk maps to Columns. Add throws if two hierarchies share a
                // dimensionTypeCode.
                if (qh.queryChunk.slicer)
                {
                    axisInfo.Add(h.dimensionTypeCode, Constants.Axis.SlicersWalls);
                }
                else if (query.rowQueryChunk.Equals(qh.queryChunk))
                {
                    axisInfo.Add(h.dimensionTypeCode, Constants.Axis.Rows);
                }
                else
                {
                    axisInfo.Add(h.dimensionTypeCode, Constants.Axis.Columns);
                }

                dictFilterMeasureMemsByDim.Add(h, filterMembers);
                dictFilterComparatorMemsByDim.Add(h, comparatorMembers);
            }

            // Marks each valid order-by hierarchy as true, keyed by dimensionTypeId; ToDictionary
            // throws on a repeated id. If the view is not a Table, the dictionary stays empty.
            Table t = this.view as Table;
            if (t != null)
            {
                dictOrderByHiers = t.getValidOrderByHierarchies().ToDictionary(kvp => kvp.dimensionTypeId, kvp => true);
            }
        }

        /// <summary>
        /// Builds a selector string from the active cell and returns the crossing tuples through
        /// thms. Each rejected case throws an Exception with a localized message: the cell is not
        /// in a table, has no chunk, belongs to another query, is not a header or data cell, is on
        /// the wrong axis for a comparator step, is not at the most inferior hierarchy, or crosses
        /// an excluded dimension.
        /// </summary>
        public string getCellCrossing(Com.Sas.Ses.OfficeIntegration.Model.Query query, out Constants.Axis axisChosen, out List<TupleHM> thms, DataFilterUserInfo dfuInfo = null)
        {
            string filterExpression = string.Empty;
            axisChosen = Constants.Axis.Rows;
            thms = new List<TupleHM>();

            Range ar = getActiveCell();
            ExcelCoordinate ec;
            ViewController vc;

            // The worksheet wrapper is disposed at the end of this block; only the coordinate and
            // the controller found through it are used afterwards.
            using (var wsCache = ar.eoa_Worksheet())
            {
                Worksheet ws = wsCache.excelObject;
                ec = new ExcelCoordinate(ar.Row, ar.Column);
                vc = base.getBookController().getController(ec, ws);
            }

            Com.Sas.Ses.OfficeIntegration.View.Table wTable = null;

            if (vc == null || vc.view == null || !(vc.view is Com.Sas.Ses.OfficeIntegration.View.Table))
            {
                throw new Exception(this._rmT.GetString("FMSCMCellFormulaInvalidType"));
            }
            else
            {
                wTable = (Com.Sas.Ses.OfficeIntegration.View.Table)vc.view;
            }

            ViewCoordinate vc2 = ec.toViewCoordinate(vc);
            Com.Sas.Ses.OfficeIntegration.View.Chunk c2 = wTable.getChunk(vc2);

            if (c2 == null)
            {
                throw new Exception(this._rmT.GetString("FMSCMCellFormulaInvalidType"));
            }

            // The cell's table must hold the same query as the filter being built, or the crossing
            // would name members of another table.
            if (wTable.getQuery() != query)
            {
                throw new Exception(this._rmT.GetString("FMSFilterMisMatchTable"));
            }

            if (c2.type != Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.HEADER_DATA && c2.type != Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.DATA)
            {
                throw new Exception(this._rmT.GetString("FMSCMCellFormulaInvalidType"));
            }

            // When the wizard begins at the comparator step, the cell must match the axis already
            // chosen. With Rows selected a header data cell is rejected, and with Columns selected
            // a data cell is rejected.
            if (dfuInfo != null && dfuInfo.userInfo.beginAtComparatorStep)
            {
                if ((dfuInfo.userInfo.axisSelected == Constants.Axis.Rows && c2.type == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.HEADER_DATA) || (dfuInfo.userInfo.axisSelected == Constants.Axis.Columns && c2.type == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.DATA))
                {
                    throw new Exception(this._rmT.GetString("FMSFilterMisMatchAxis"));
                }
            }
            // A header data cell selects Columns, and a data cell keeps the Rows default set at
            // the top.
            if (c2.type == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.HEADER_DATA)
            {
                axisChosen = Constants.Axis.Columns;
            }

            if (!wTable.isMostInferiorHierarchy(vc2, true))
            {
                throw new Exception(this._rmT.GetString("FMSCMCellFormulaInvalidType"));
            }

            // Keeps only server members from the tuples of the cell and its superior cells, in the
            // order the table returns them.
            thms = wTable.getCellAndSuperiorTuples(vc2, false).Where(thm => thm.member.isServer()).ToList();

            if (thms != null && thms.Count > 0)
            {
                StringBuilder sb = new StringBuilder();

                // Every member is shown in the display mode of the cell's own query hierarchy,
                // even when its tuple belongs to another hierarchy.
                Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy csh = wTable.getQueryHierarchy(vc2);


                for (int i = 0; i < thms.Count; i++)
                {
                    TupleHM t = thms[i];

                    if (dfuInfo != null && dfuInfo.userInfo.excludedDims != null && dfuInfo.userInfo.excludedDims.Count > 0)
                    {
                        foreach (int ex in dfuInfo.userInfo.excludedDims)
                        {
                            if (ex == t.hierarchy.dimensionTypeId)
                            {
                                throw new Exception(this._rmT.GetString("FMSFilterMisMatchAxis"));
                            }
                        }
                    }
                    Com.Sas.Ses.OfficeIntegration.Model.Member m = t.member;
                    sb.Append(m.getDisplayString(csh.displayModeEnum, false));

                    // The separator is added only between items, so tuples A, B and C give A, sep,
                    // B, sep, C with no trailing separator.
                    if (i < thms.Count - 1)
                    {
                        sb.Append(Constants.Character_CommaSpace);
                    }
                }
                filterExpression = sb.ToString();
            }

            return filterExpression;
        }

        /// <summary>
        /// Requires the view to be a Table, because the cast below is unconditional. When the query
        /// is null, the four arrays stay null and both tables stay empty. Otherwise ht maps each
        /// query hierarchy to its member list, and htSlicerMembers holds the displayed members of
        /// the slicers.
        /// </summary>
        public void PrePivot(out Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] columns, out Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] rows, out Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] slicers, out Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] available, out Hashtable ht, out Hashtable htSlicerMembers)
        {
            ht = new Hashtable();
            htSlicerMembers = new Hashtable();
            columns = null;
            rows = null;
            slicers = null;
            available = null;

            Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)this.view;
            Com.Sas.Ses.OfficeIntegration.Model.Query query = table.getQuery();

            if (query == null)
            {
                return;
            }

            // temp counts every hierarchy placed on columns, rows or slicers. It is later compared
            // with the cube's hierarchy count to decide whether any are still available.
            int temp = 0;

            // COLUMNS
            ArrayList temp2 = new ArrayList();
            for (int i = 0; i < query.columnQueryChunk.hierarchies.Length; i++)
            {
                temp++;
                Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy qh = (Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy)query.columnQueryChunk.hierarchies[i];
                Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy)qh.getMetaDataHierarchy(query.cube, query);
                temp2.Add(h);
                // Column and row members go into ht only when that chunk is not transformed.
                // Otherwise the hierarchy is still listed in the returned array but has no ht
                // entry.
                if (query.isTransformed(query.columnQueryChunk) == false)
                {
                    ht.Add(qh, query.columnQueryChunk.getUnfilteredDisplayedHierarchyMembers(i, query.cube, query));
                }
            }
            columns = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[])temp2.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy));

            // ROWS
            temp2.Clear();
            // Tracks the position of the hierarchy within the row chunk, because the foreach loop
            // has no index of its own.
            int rowHierIdx = 0;
            foreach (var rowIt in query.rowQueryChunk.hierarchies)
            {
                temp++;
                Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy qh = (Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy)rowIt;
                Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy)qh.getMetaDataHierarchy(query.cube, query);
                temp2.Add(h);
                if (query.isTransformed(query.rowQueryChunk) == false)
                {
                    ht.Add(qh, query.rowQueryChunk.getUnfilteredDisplayedHierarchyMembers(rowHierIdx, query.cube, query));
                }
                ++rowHierIdx;
            }
            rows = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[])temp2.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy));

            // SLICERS
            if (query.hasSlicers)
            {
                // Slicers store two lists: navigable members in ht and displayed members in
                // htSlicerMembers. With no slicers, the slicers array stays null.
                temp2.Clear();
                for (int i = 0; i < query.slicerQueryChunk.hierarchies.Length; i++)
                {
                    temp++;
                    Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy qh = (Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy)query.slicerQueryChunk.hierarchies[i];
                    Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy)qh.getMetaDataHierarchy(query.cube, query);
                    temp2.Add(h);
                    ht.Add(qh, qh.getNavigableMembers(query.cube, false, query));
                    htSlicerMembers.Add(qh, query.slicerQueryChunk.getDisplayedHierarchyMembers(i, 0, true));
                }
                slicers = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[])temp2.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy));
            }

            // AVAILABLE
            if (query.cube.hierarchies.Length > temp)
            {
                Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] h = query.getAvailableHierarchies(true);
                available = h;
            }
        }

        /// <summary>
        /// Returns one entry per hierarchy of the chunk, in the same order, or null if either
        /// argument is null. Each entry comes from ht when ht has that hierarchy as a key;
        /// otherwise the display members are fetched now and wrapped as a single row.
        /// </summary>
        private List<Com.Sas.Ses.OfficeIntegration.Model.Member[][]> getDisplayStateMembers(Com.Sas.Ses.OfficeIntegration.Model.QueryChunk qc, Hashtable ht)
        {
            if (qc == null || ht == null)
            {
                return null;
            }

            List<Com.Sas.Ses.OfficeIntegration.Model.Member[][]> list = new List<Com.Sas.Ses.OfficeIntegration.Model.Member[][]>(qc.hierarchies.Length);

            for (int i = 0; i < qc.hierarchies.Length; i++)
            {
                Com.Sas.Ses.OfficeIntegration.Model.Member[][] members = null;

                if (ht.ContainsKey(qc.hierarchies[i]))
                {
                    // Values in ht are cast to Member[][], so any table passed in must hold that
                    // type for every key it shares with the chunk.
                    members = (Com.Sas.Ses.OfficeIntegration.Model.Member[][])ht[qc.hierarchies[i]];
                }
                else
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Query query = ((Table)this.view).getQuery();

                    int[] cubeHierIndices;
                    // Needs the view to be a Table with a query. The cube hierarchy indices
                    // returned here are not used.
                    members = new Com.Sas.Ses.OfficeIntegration.Model.Member[][] { qc.hierarchies[i].getDisplayMembers(query.cube, out cubeHierIndices, query, true) };
                }

                list.Add(members);
            }

            return list;
        }

        /// <summary>
        /// Returns the dimension type codes of hierarchies found in only one of the two sets,
        /// matched with Contains. Codes from the old set come first, then those from the new set.
        /// Example: old A, B and new B, C give the codes of A then C, and B is left out because it
        /// is in both.
        /// </summary>
        private List<string> getDimTypeCodeListFromPivoted(Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] oldQH, Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] newQH)
        {
            List<string> diffDimTypeList = new List<string>();
            if (oldQH.isNullOrEmpty() == false)
            {
                List<Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy> diffOldQH = oldQH.Where(qh => !newQH.Contains(qh)).ToList();
                if (diffOldQH.isNullOrEmpty() == false)
                {
                    foreach (QueryHierarchy qh in diffOldQH)
                    {
                        diffDimTypeList.Add(qh.dimensionTypeCode);
                    }
                }
            }
            if (newQH.isNullOrEmpty() == false)
            {
                List<Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy> diffNewQH = newQH.Where(qh => !oldQH.Contains(qh)).ToList();
                if (diffNewQH.isNullOrEmpty() == false)
                {
                    foreach (QueryHierarchy qh in diffNewQH)
                    {
                        diffDimTypeList.Add(qh.dimensionTypeCode);
                    }
                }
            }

            return diffDimTypeList;
        }
    }
}
