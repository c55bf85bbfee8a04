/*
 * Keeps a flat worksheet grid, and a PivotTable built over it, in step with a source table's query
 * results each time the view refreshes. getDataTableInfo walks the source table's data chunk and
 * collapses cells that share the same non-analysis members into one row. It gives each analysis
 * member its own column and compares every block against snapshots of what was last written.
 * resize and updateExcelRange then adjust the extent and write only the blocks flagged as changed.
 * updatePivotTable refreshes the PivotTable and applies only the field captions, orientations,
 * functions and member orders that differ from the settings last applied. The grid snapshots and
 * the previous field settings are the state carried from one refresh to the next; init tries to
 * seed the snapshots from the sheet before the first render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;

using System.Windows.Forms;

using Microsoft.Office.Interop.Excel;

// Project references
using SAS.Shared.MSOffice;
using SAS.FM.ExcelAddin;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;


using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
using DataTable = Com.Sas.Ses.OfficeIntegration.View.DataTable;
using View = Com.Sas.Ses.OfficeIntegration.View.View;


namespace PririTor
{
    /// <summary>
    /// This controller class is used to modify the View (DataTable presentation format) on Refresh.
    /// As Refresh takes place, a "DataTable" is created to present flat grid.  The flat grid is
    /// used to manipulate a PivotTable that allows the user to rotate/sort dimension values, page 
    /// for individual measure analysis, etc.
    /// </summary>
    public class DataTableController : ViewController
    {
        /// <summary>
        /// Snapshots of the header row, measure header row, observation block and data block last
        /// written to, or read back from, the sheet. getDataTableInfo compares the new values
        /// against them cell by cell to decide which blocks to rewrite, and resize takes their
        /// sizes as the current extent. A null snapshot counts as unknown and forces that block to
        /// be written.
        /// </summary>
        object[,] _previousHeader;
        object[,] _previousMeasureHeader;
        object[,] _previousObservations;
        object[,] _previousData;
        /// <summary>
        /// Set by init and cleared by the next renderAsDataTable, so only the first render after
        /// init can adopt the new field settings as the previous ones.
        /// </summary>
        bool _initializing;
        /// <summary>
        /// Set by onCreate and never cleared; it separates a newly created view from one
        /// initialized over existing sheet content.
        /// </summary>
        bool _create;
        /// <summary>
        /// Turns true the first time the named PivotTable is found and stays true, so the
        /// first-found case is handled only once.
        /// </summary>
        bool _pivotTableFound;
        /// <summary>
        /// PivotField settings last applied successfully, keyed by source name. updatePivotField
        /// writes only the properties that differ from these, and an empty dictionary makes every
        /// property be written.
        /// </summary>
        Dictionary<string, PivotFieldInformation> _dictPreviousPivotFieldInformationByPivotFieldCode = new Dictionary<string, PivotFieldInformation>();
        /// <summary>
        /// When false, setMemberOrder leaves every orderedMembers list null, so no PivotItem
        /// positions are set.
        /// </summary>
        bool _dictateMemberOrder = true;

        /// <summary>
        /// Desired settings for one PivotField, stored under its source name: a dimension code, or
        /// an analysis member code for a measure field. captionDataField is filled only for measure
        /// entries and becomes the caption of the matching Excel data field.
        /// </summary>
        private class PivotFieldInformation
        {
            public string caption;
            public Microsoft.Office.Interop.Excel.XlConsolidationFunction function;
            public Microsoft.Office.Interop.Excel.XlPivotFieldOrientation orientation;
            public int position;
            /// <summary>
            /// Member strings without their prefix character, in first-appearance order in the
            /// grid; stays null until setMemberOrder fills it.
            /// </summary>
            public List<string> orderedMembers;
            public string captionDataField;

            /// <summary>
            /// Dimension entries use the defaults, so their function is xlUnknown and their
            /// captionDataField is null; measure entries pass xlAverage and a data-field caption.
            /// </summary>
            public PivotFieldInformation(string caption, Microsoft.Office.Interop.Excel.XlPivotFieldOrientation orientation, int position,
                Microsoft.Office.Interop.Excel.XlConsolidationFunction function = Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlUnknown, string captionDataField = null)
            {
                this.caption = caption;
                this.function = function;
                this.orientation = orientation;
                this.position = position;
                this.captionDataField = captionDataField;
                this.orderedMembers = null;
            }
        }

        /// <summary>
        /// Result of one getDataTableInfo pass: the four blocks of the new grid, their sizes, a bit
        /// set naming the blocks that differ from the snapshots, and the desired field settings.
        /// </summary>
        private class DataTableInfo
        {
            public object[,] header;
            public object[,] measureHeader;
            public object[,] observations;
            public object[,] data;

            /// <summary>
            /// Bitwise OR of the Refresh_ constants below; for example 0x0001 | 0x0008 gives
            /// 0x0009, which rewrites only the header row and the data block.
            /// </summary>
            public int refreshFlags;

            public int nonAnalysisDimensionCt;
            public int analysisMemberCt;
            public int observationsCt;

            public Dictionary<string, PivotFieldInformation> dictPivotFieldInformationByPivotFieldCode;

            /// <summary>
            /// Each constant is a distinct bit, so they combine with | and updateExcelRange tests
            /// each one with &amp;.
            /// </summary>
            public static int Refresh_Header = 0x0001;
            public static int Refresh_MeasureHeader = 0x0002;
            public static int Refresh_Observations = 0x0004;
            public static int Refresh_Data = 0x0008;

            public DataTableInfo()
            {
            }
        }

        public DataTableController(Com.Sas.Ses.OfficeIntegration.View.View view, Controller parent) : base(view, parent)
        {
        }

        /// <summary>
        /// Override to detect creation event.
        /// </summary>
        /// <param name="v"></param>
        public override void onCreate(Com.Sas.Ses.OfficeIntegration.View.View v)
        {
            base.onCreate(v);
            Global.DebugMessage("DataTableController::onCreate", Global.DebugMessageLevel.LESS_DEBUG_MESSAGES);

            // renderAsDataTable reads this flag to tell a fresh view from one restored over
            // existing sheet content.
            _create = true;
        }

        /// <summary>
        /// Override to detect initialization event.
        /// </summary>
        public override void init()
        {
            base.init();
            Global.DebugMessage("DataTableController::init", Global.DebugMessageLevel.LESS_DEBUG_MESSAGES);
            // The flag must be set before the next render, which clears it after deciding whether
            // to adopt the new field settings as already applied.
            _initializing = true;
            initializePreviousContents();
        }

        /// <summary>
        /// Override Refresh to change the View contents in response to a Server Response (new Query).
        /// </summary>
        public override void onRefresh()
        {
            base.onRefresh();
            Global.DebugMessage("DataTableController::onRefresh", Global.DebugMessageLevel.LESS_DEBUG_MESSAGES);
            // All of the work happens in renderAsDataTable, which traces and swallows its own
            // exceptions, so a refresh failure does not propagate from here.
            renderAsDataTable();
        }

        /// <summary>
        /// This method grabs the values of the corresponding Excel range to help determine whether an Excel range needs to be updated.
        /// </summary>
        private void initializePreviousContents()
        {
            int nonAnalysisCt = ((Com.Sas.Ses.OfficeIntegration.View.DataTable)view).nonAnalysisDimensionCt;
            // The code comment marks -1 as the no-refresh-yet value. The snapshots then stay null,
            // and the first render writes every block.
            if (nonAnalysisCt == -1)
            {
                return; // No Refresh yet.
            }

            int rRow = row;
            int cCol = column;

            // Reads the four blocks back using the view's current row, column, width and height.
            // The header row splits at nonAnalysisCt into dimension and measure headers, and the
            // height - 1 rows below split the same way. For example, with row 3, column 2, width
            // 5, height 11 and nonAnalysisCt 2, observations cover rows 4 to 13 by columns 2 to 3,
            // and data covers rows 4 to 13 by columns 4 to 6.
            _previousHeader = getRangeValues(rRow, cCol, rRow, cCol + nonAnalysisCt - 1, true);
            _previousMeasureHeader = getRangeValues(rRow, cCol + nonAnalysisCt, rRow, cCol + width - 1, true);
            _previousObservations = getRangeValues(rRow + 1, cCol, rRow + 1 + (height - 1) - 1, cCol + nonAnalysisCt - 1, true);
            _previousData = getRangeValues(rRow + 1, cCol + nonAnalysisCt, rRow + 1 + (height - 1) - 1, cCol + width - 1, false);

            Global.DebugMessage("DataTableController::initializePreviousContents", Global.DebugMessageLevel.LESS_DEBUG_MESSAGES);
        }

        /// <summary>
        /// This method creates a flat Excel grid for the purpose of acting as a PivotTable source.  Creation of a 
        /// standard PivotTable has certain limitations; for example, adding a second Measure results in columns of data.
        /// The DataTable format is columns of dimension values followed by measure values (as many as needed).
        /// </summary>
        private void renderAsDataTable()
        {
            // Freezing comes before any sheet work, and the finally block thaws with the saved
            // settings on every path: the early returns, caught exceptions and normal completion.
            // Thaw runs only when freeze returned settings.
            BookController bookController = getBookController();
            BookController.OriginalExcelSettings defaultCalcMode = null;
            try
            {
                if (bookController != null)
                {
                    defaultCalcMode = bookController.freeze();
                }

                Worksheet ws = getWorksheet();
                if (ws == null)
                {
                    return;
                }

                // The source view is cast to Table; a null result ends the render with nothing
                // written.
                Table sourceTable = (Table)((View)((DataTable)view).getSourceView(getBookController().book));
                if (sourceTable == null)
                {
                    return;
                }

                // dti holds the new grid and its refresh flags. A null result means the query, its
                // cube, the analysis hierarchy or the default analysis member was missing.
                DataTableInfo dti = getDataTableInfo(sourceTable);
                if (dti == null)
                {
                    return;
                }

                // Set the preferred sort order; note that _dictateMemberOrder == false doesn't have a great effect on member ordering as this is often ignored.
                setMemberOrder(dti);

                // On the first render after init over an existing view, the new settings become
                // the baseline. Every old and new entry is then the same object, so
                // updatePivotTable rewrites no field property unless its first attempt fails and
                // the table is cleared.
                if (_initializing)
                {
                    if (!_create)
                    {
                        _dictPreviousPivotFieldInformationByPivotFieldCode = dti.dictPivotFieldInformationByPivotFieldCode;
                        Global.DebugMessage("DataTableController::renderAsDataTable, PFI copied to previous.", Global.DebugMessageLevel.LESS_DEBUG_MESSAGES);
                    }
                    _initializing = false;
                }

                // Resizing runs before the writes and compares against the snapshot sizes, which
                // still describe the previous render.
                resize(dti);
                PivotTable pt = null;
                try
                {
                    // The PivotTable is looked up by the source table's name plus a fixed suffix.
                    // A failed lookup throws, the exception is ignored and pt stays null, so only
                    // the grid is updated.
                    pt = (PivotTable)ws.PivotTables(sourceTable.name + Constants.PivotTableNameExtension_DataTable);
                }
                catch (Exception)
                {
                }

                bool initializePivotTable = false;
                // initializePivotTable is true only on the first render that finds the PivotTable,
                // and only for a created view.
                if (pt != null && !_pivotTableFound)
                {
                    if (_create)
                    {
                        initializePivotTable = true;
                    }
                    _pivotTableFound = true;
                }
                Global.DebugMessage("DataTableController::renderAsDataTable, initializePivotTable is " + initializePivotTable.ToString() + ".", Global.DebugMessageLevel.MORE_DEBUG_MESSAGES);

                // The grid is written before the PivotTable work, so RefreshTable inside
                // updatePivotTable reads the new source values.
                updateExcelRange(dti, ws);

                if (pt != null)
                {
                    bool pivotTableUpdated = updatePivotTable(pt, dti.dictPivotFieldInformationByPivotFieldCode);
                    // If applying the settings fails, the PivotTable is cleared and the baseline
                    // emptied, so the retry writes every property from scratch.
                    if (!pivotTableUpdated)
                    {
                        try
                        {
                            pt.ClearTable();
                            _dictPreviousPivotFieldInformationByPivotFieldCode = new Dictionary<string, PivotFieldInformation>();
                            pivotTableUpdated = updatePivotTable(pt, dti.dictPivotFieldInformationByPivotFieldCode);
                        }
                        catch (Exception e)
                        {
                            Global.TraceException(e);
                        }
                    }

                    // The new settings become the baseline only after a successful update. After a
                    // failure the old baseline stays, or stays empty if the clear succeeded before
                    // the retry failed.
                    if (pivotTableUpdated)
                    {
                        _dictPreviousPivotFieldInformationByPivotFieldCode = dti.dictPivotFieldInformationByPivotFieldCode;
                    }
                }
            }
            catch (Exception e)
            {
                Global.TraceException(e);
            }
            finally
            {
                if (defaultCalcMode != null)
                {
                    bookController.thaw(defaultCalcMode);
                }
            }
        }

        /// <summary>
        /// This method sets the member order specified for user analysis presentation (e.g. to support a customizable sorted order).
        /// </summary>
        /// <param name="dti"></param>
        private void setMemberOrder(DataTableInfo dti)
        {
            // For each dimension column, collects the distinct member strings of its observation
            // column in row order and stores them on that dimension's field settings;
            // updatePivotField later turns them into PivotItem positions. For example, a column
            // reading A, B, A, C yields A, B, C.
            if (!_dictateMemberOrder)
            {
                return;
            }

            // isNullOrEmpty is an extension method called on the dictionary; with no field entries
            // there is nothing to order.
            if (dti == null || dti.dictPivotFieldInformationByPivotFieldCode.isNullOrEmpty())
            {
                return;
            }

            for (int d = 0; d < dti.nonAnalysisDimensionCt; d++)
            {
                string dimCol = dti.header[0, d] as string;
                if (dimCol != null)
                {
                    // Header and observation cells start with the prefix character added in
                    // getDataTableInfo. Substring(1) strips it so the strings match the dictionary
                    // keys and the PivotItem names.
                    dimCol = dimCol.Substring(1);
                    PivotFieldInformation pfi;
                    if (dti.dictPivotFieldInformationByPivotFieldCode.TryGetValue(dimCol, out pfi))
                    {
                        // The set rejects repeats, while the list keeps the first-seen order.
                        HashSet<string> alreadyPaired = new HashSet<string>();
                        List<string> orderedMems = new List<string>();
                        for (int o = 0; o < dti.observationsCt; o++)
                        {
                            string dimMemVal = dti.observations[o, d] as string;
                            if (dimMemVal != null)
                            {
                                dimMemVal = dimMemVal.Substring(1);
                                if (!alreadyPaired.Contains(dimMemVal))
                                {
                                    alreadyPaired.Add(dimMemVal);
                                    orderedMems.Add(dimMemVal);
                                }
                            }
                        }

                        pfi.orderedMembers = orderedMems;
                    }
                }
            }
        }

        /// <summary>
        /// This method processes a transposed data source into Excel table format, consisting of a header defining dimension values and columns of data.
        /// </summary>
        /// <param name="sourceTable"></param>
        /// <returns></returns>
        private DataTableInfo getDataTableInfo(Table sourceTable)
        {
            DataTableInfo dti;

            if (sourceTable == null)
            {
                return null;
            }
            Query query = sourceTable.getQuery();
            if (query == null)
            {
                return null;
            }
            Cube cube = query.cube;
            if (cube == null)
            {
                return null;
            }

            // Every crossing lookup below uses this same mode and empty-crossing setting, so the
            // tuples of all cells are built alike.
            Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode crossingType = Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.MD_CROSSING;
            bool excludeNoDataCrossing = false;

            DataChunkCoordinate dataChunkCoordinate = new DataChunkCoordinate(0, 0);
            QueryCoordinate qc = dataChunkCoordinate.toQueryCoordinate(sourceTable);
            // The tuples of cell (0, 0) fix the column layout: one tuple per hierarchy crossed at
            // that cell, in the order used for the header.
            TupleHM[] tuples = new Crossing(query.getCrossing(qc, crossingType, false), query, excludeNoDataCrossing).getTuples(query);

            //Prepare data 
            int nonAnalysisDimensionCt = 0;
            // Tuples whose hierarchy role is 3 are handled as the analysis axis throughout this
            // method; every other role becomes a dimension column.
            for (int t = 0; t < tuples.Length; t++)
            {
                if (tuples[t].hierarchy.dimensionTypeRole != 3)
                {
                    nonAnalysisDimensionCt++;
                }
            }

            ((Com.Sas.Ses.OfficeIntegration.View.DataTable)view).nonAnalysisDimensionCt = nonAnalysisDimensionCt;

            Member[] sortedMembers = null;
            // Without an analysis hierarchy there are no measure columns, so no table is built.
            Hierarchy selectedAnalysisHierarchy = cube.getAnalysisHierarchy();
            if (selectedAnalysisHierarchy == null)
            {
                return null;
            }

            QueryChunk analysisQueryChunk = query.getQueryChunkContainingHierarchy(selectedAnalysisHierarchy.dimensionTypeId);
            // analysisInSlicer is true when the query chunk holding the analysis hierarchy is a
            // slicer. Measure headers and measure field keys then use the hierarchy code instead
            // of each member's code.
            bool analysisInSlicer = analysisQueryChunk != null && analysisQueryChunk.slicer;

            // Analysis members
            List<Member> displayedAnalysisMembers = sourceTable.getDisplayedAnalysisMembers();
            // With no displayed analysis members, the grid still gets one measure column, filled
            // from the query's default member. Without a default member the render stops.
            if (displayedAnalysisMembers == null || displayedAnalysisMembers.Count <= 0)
            {
                sortedMembers = new Member[1];
                Member def = query.getReadDefaultMember(selectedAnalysisHierarchy.dimensionTypeId);
                if (def == null)
                {
                    return null;
                }

                sortedMembers[0] = def;
            }
            else
            {
                sortedMembers = displayedAnalysisMembers.ToArray();
            }

            // Pivot Field Orientation
            // Create dictionary of DimType codes and XlPivotFieldOrientation.
            Dictionary<string, PivotFieldInformation> dictPivotFieldInformationByPivotFieldCode = new Dictionary<string, PivotFieldInformation>(nonAnalysisDimensionCt + sortedMembers.Length);

            // Column decisions
            bool refreshHeader = false;
            // The header is rewritten when there is no snapshot, when the dimension count changed,
            // or, as checked below, when any header cell's text differs.
            if (_previousHeader == null)
            {
                refreshHeader = true;
            }
            else if (nonAnalysisDimensionCt != _previousHeader.GetLength(1))
            {
                refreshHeader = true;
            }

            // Format header
            object[,] header = new object[1, nonAnalysisDimensionCt];

            // Dimension type ids of the dimension columns in header order, used to look up chunk
            // types and display modes.
            List<int> dimTypeIds = new System.Collections.Generic.List<int>(tuples.Length);
            int hIndex = 0;
            for (int t = 0; t < tuples.Length; t++)
            {
                if (tuples[t].hierarchy.dimensionTypeRole != 3)
                {
                    // Header cells hold the prefix character plus the dimension code. One mismatch
                    // against the snapshot is enough to rewrite the whole header row.
                    string displayString = Constants.Character_Apostrophe + tuples[t].hierarchy.dimensionTypeCode;
                    if (!refreshHeader)
                    {
                        if (displayString.CompareTo(_previousHeader[0, hIndex]) != 0)
                        {
                            refreshHeader = true;
                        }
                    }
                    header[0, hIndex] = displayString;
                    hIndex++;

                    dimTypeIds.Add(tuples[t].hierarchy.dimensionTypeId);
                }
            }

            Dictionary<int, Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType> dictChunkTypeByDimensionTypeId = new Dictionary<int, Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType>();
            int[] dimTypes = dimTypeIds.ToArray();
            // getChunkTypes is read as returning one chunk type per id in the same order, and the
            // loop pairs them by index.
            Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType[] chunkTypes = sourceTable.getChunkTypes(dimTypes);
            for (int d = 0; d < dimTypes.Length; d++)
            {
                dictChunkTypeByDimensionTypeId.Add(dimTypes[d], chunkTypes[d]);
            }

            Dictionary<int, Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode> dictDisplayModeByDimensionTypeId = new Dictionary<int, Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode>();
            // Dimensions without a query hierarchy get no entry here and fall back to LABELS when
            // observations are formatted.
            for (int d = 0; d < dimTypes.Length; d++)
            {
                QueryHierarchy qh = sourceTable.getQueryHierarchy(dimTypes[d], false);
                if (qh != null)
                {
                    dictDisplayModeByDimensionTypeId.Add(dimTypes[d], qh.displayModeEnum);
                }
            }

            // Set up non-analysis dimensions.
            int leftDimCt = 1;
            int rightDimCt = 1;
            // Row and column chunks both become PivotTable row fields, numbered 1, 2 and so on in
            // dimension order by leftDimCt. Filter chunks become page fields numbered by
            // rightDimCt. Any other chunk type leaves the field hidden with position -1. For
            // example, chunk types ROW, FILTER, COLUMN give row 1, page 1, row 2.
            for (int d = 0; d < dimTypes.Length; d++)
            {
                int dimTypeId = dimTypes[d];

                Hierarchy hier = cube.getHierarchyByDimensionType(dimTypeId);
                // The caption gets a trailing space when it equals the dimension code ignoring
                // case, so a field's caption never matches its source name.
                string caption = getNonCollidingCaption(hier.getDimensionDisplayString(sourceTable.dimDisplayModeEnum), hier.dimensionTypeCode);

                // Layout in the PivotTable
                Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType ct;
                if (!dictChunkTypeByDimensionTypeId.TryGetValue(dimTypeId, out ct))
                {
                    ct = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.UNKNOWN;
                }

                Microsoft.Office.Interop.Excel.XlPivotFieldOrientation orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlHidden;
                int position = -1;

                if (ct == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.ROW || ct == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.COLUMN)
                {
                    orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlRowField;
                    position = leftDimCt;
                    leftDimCt++;
                }
                else if (ct == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.FILTER)
                {
                    orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlPageField;
                    position = rightDimCt;
                    rightDimCt++;
                }

                // Keyed by the dimension code, which matches the header text after its prefix and
                // is compared with each PivotField.SourceName in updatePivotTable. A repeated key
                // makes Add throw, and renderAsDataTable traces the exception.
                dictPivotFieldInformationByPivotFieldCode.Add(hier.dimensionTypeCode, new PivotFieldInformation(caption, orientation, position));
            }

            // Determine refreshMeasureHeader flag.
            bool refreshMeasureHeader = false;
            // The measure header is rewritten when there is no snapshot, when the number of
            // measure or dimension columns changed, or when any cell text differs.
            if (_previousMeasureHeader == null)
            {
                refreshMeasureHeader = true;
            }
            else if (sortedMembers.Length != _previousMeasureHeader.GetLength(1))
            {
                refreshMeasureHeader = true;
            }
            else if (nonAnalysisDimensionCt != _previousHeader.GetLength(1))
            {
                refreshMeasureHeader = true;
            }

            // Create "Measure is" header for putting at the top of the pivot table.  It replaces Data or Names field header with "Measure is.."
            object[,] measureHeader = new object[1, sortedMembers.Length];

            // put the dim members in this column slot.  It is used to fill in values later.
            Dictionary<int, int> dictionaryColInMeasureHeader = new Dictionary<int, int>(sortedMembers.Length);

            // Format measure header
            for (int c = 0; c < sortedMembers.Length; c++)
            {
                // Maps each analysis member id to its column, so each cell value lands in its
                // member's column whatever order the data chunk uses.
                dictionaryColInMeasureHeader.Add(((MetaDataEntity)sortedMembers[c]).Id, c);

                // For example, a member with code SALES gives the prefix character followed by
                // SALES. In a slicer, every column shows the analysis hierarchy code instead.
                string displayString = Constants.Character_Apostrophe + ((MetaDataEntity)sortedMembers[c]).Code;
                if (analysisInSlicer)
                {
                    displayString = Constants.Character_Apostrophe + selectedAnalysisHierarchy.dimensionTypeCode;
                }
                if (!refreshMeasureHeader)
                {
                    if (displayString.CompareTo(_previousMeasureHeader[0, c]) != 0)
                    {
                        refreshMeasureHeader = true;
                    }
                }
                measureHeader[0, c] = displayString;
            }

            // Expected DisplayMode (LABELS default)
            Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode memberDisplayMode = Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode.LABELS;
            // The analysis hierarchy's query display mode picks the member captions, with LABELS
            // when there is no query hierarchy.
            QueryHierarchy queryAnalysisDimension = sourceTable.getQueryHierarchy(selectedAnalysisHierarchy.dimensionTypeId, false);
            if (queryAnalysisDimension != null)
            {
                memberDisplayMode = queryAnalysisDimension.displayModeEnum;
            }

            // Setup the dummy non-analysis dimension for setting the value fields. (For each arbitrary Measure)
            int dimFieldPosition = 1;
            // Adds one data-field entry per analysis member, keyed by its code, or by the
            // hierarchy code in a slicer, averaged with xlAverage and numbered from 1. Members not
            // found in the hierarchy are skipped and use no position.
            for (int m = 0; m < sortedMembers.Length; m++)
            {
                int memberId = ((MetaDataEntity)sortedMembers[m]).Id;
                Member member = selectedAnalysisHierarchy.getMember(memberId);
                if (member != null)
                {
                    string caption = member.getDisplayString(memberDisplayMode, false);
                    string captionDataField = ((MetaDataEntity)member).Code;
                    if (analysisInSlicer)
                    {
                        captionDataField = selectedAnalysisHierarchy.dimensionTypeCode;
                    }
                    // captionPivotField, the member caption made distinct from the key, is stored
                    // as captionDataField and later set on the Excel data field.
                    // noncollidingcaptionDataField becomes the caption of the source PivotField.
                    string captionPivotField = getNonCollidingCaption(caption, captionDataField);

                    string noncollidingcaptionDataField = caption;
                    if (analysisInSlicer)
                    {
                        noncollidingcaptionDataField = selectedAnalysisHierarchy.getDimensionDisplayString(sourceTable.dimDisplayModeEnum);
                    }
                    noncollidingcaptionDataField = getNonCollidingCaption(noncollidingcaptionDataField, captionDataField);

                    // Keeps the two captions apart. For example, with caption Sales and key X both
                    // come out as Sales, so the source-field caption becomes Sales with a trailing
                    // space.
                    if (noncollidingcaptionDataField.CompareTo(captionPivotField) == 0)
                    {
                        noncollidingcaptionDataField = getNonCollidingCaption(noncollidingcaptionDataField, captionPivotField);
                    }

                    dictPivotFieldInformationByPivotFieldCode.Add(captionDataField, new PivotFieldInformation(noncollidingcaptionDataField,
                        Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlDataField, dimFieldPosition, Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlAverage, captionPivotField));
                    dimFieldPosition++;
                }
            }

            // Read data and obtain distinct dimension member tuple count.
            Com.Sas.Ses.OfficeIntegration.View.DataChunk dc = sourceTable.getDataChunk();
            // First pass over the data chunk. Each cell's non-analysis member ids joined with
            // underscores form a key, and each new key gets the next row index. For example, cells
            // with members (12, 7, m1), (12, 7, m2) and (12, 9, m1) give key 12_7_ → 0 and key
            // 12_9_ → 1, so two observation rows.
            Dictionary<string, int> itemIndexByTupleHashCode = new Dictionary<string, int>();
            for (int r = 0; r < dc.height; r++)
            {
                for (int c = 0; c < dc.width; c++)
                {
                    dataChunkCoordinate = new DataChunkCoordinate(r, c);
                    qc = dataChunkCoordinate.toQueryCoordinate(sourceTable);
                    tuples = new Crossing(query.getCrossing(qc, crossingType, false), query, excludeNoDataCrossing).getTuples(query);

                    string hashCode = "";
                    for (int t = 0; t < tuples.Length; t++)
                    {
                        int memberId = ((MetaDataEntity)tuples[t].member).Id;
                        if (tuples[t].hierarchy.dimensionTypeRole != 3)
                        {
                            hashCode += memberId + "_";
                        }
                    }

                    int item;
                    if (!itemIndexByTupleHashCode.TryGetValue(hashCode, out item))
                    {
                        item = itemIndexByTupleHashCode.Keys.Count;
                        itemIndexByTupleHashCode.Add(hashCode, item);
                    }
                }
            }

            // The number of distinct keys is the number of observation rows. The analysis member
            // is kept out of the key, so all measures of one crossing share a row.
            int distinctCount = itemIndexByTupleHashCode.Keys.Count;

            // Observations are rewritten when there is no snapshot, when the row or dimension
            // count changed, or when any cell text differs below.
            bool refreshObservations = false;
            if (_previousObservations == null)
            {
                refreshObservations = true;
            }
            else if (distinctCount != _previousObservations.GetLength(0) || nonAnalysisDimensionCt != _previousObservations.GetLength(1))
            {
                refreshObservations = true;
            }

            object[,] observations = new object[distinctCount, nonAnalysisDimensionCt];

            // Data is rewritten when there is no snapshot, when its row or measure count changed,
            // when the dimension count changed, or when any value differs below.
            bool refreshData = false;
            if (_previousData == null)
            {
                refreshData = true;
            }
            else if (distinctCount != _previousData.GetLength(0) || sortedMembers.Length != _previousData.GetLength(1))
            {
                refreshData = true;
            }
            else if (nonAnalysisDimensionCt != _previousHeader.GetLength(1))
            {
                refreshData = true;
            }

            // Second pass: each cell's key finds its row from the first pass, and its analysis
            // member finds its column.
            object[,] data = new object[distinctCount, sortedMembers.Length];
            for (int r = 0; r < dc.height; r++)
            {
                for (int c = 0; c < dc.width; c++)
                {
                    dataChunkCoordinate = new DataChunkCoordinate(r, c);
                    qc = dataChunkCoordinate.toQueryCoordinate(sourceTable);

                    tuples = new Crossing(query.getCrossing(qc, crossingType, false), query, excludeNoDataCrossing).getTuples(query);
                    string hashCode = "";
                    // Cells whose tuples carry no analysis hierarchy go to the first analysis
                    // member's column.
                    int memIdAnalysis = ((MetaDataEntity)sortedMembers[0]).Id;
                    for (int t = 0; t < tuples.Length; t++)
                    {
                        int memberId = ((MetaDataEntity)tuples[t].member).Id;
                        if (tuples[t].hierarchy.dimensionTypeRole == 3)
                        {
                            memIdAnalysis = memberId;
                        }
                        else
                        {
                            hashCode += memberId + "_";
                        }
                    }

                    // Every key built here was added in the first pass, which visited the same
                    // cells with the same crossing settings.
                    int item = itemIndexByTupleHashCode[hashCode];

                    // tmp counts dimension columns in tuple order, which places each value under
                    // the header built from cell (0, 0).
                    int tmp = 0;
                    for (int t = 0; t < tuples.Length; t++)
                    {
                        if (tuples[t].hierarchy.dimensionTypeRole != 3)
                        {
                            Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode dmode;
                            if (!dictDisplayModeByDimensionTypeId.TryGetValue(tuples[t].hierarchy.dimensionTypeId, out dmode))
                            {
                                dmode = Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode.LABELS;
                            }
                            string dimString = Constants.Character_Apostrophe + tuples[t].member.getDisplayString(dmode, false);
                            if (!refreshObservations)
                            {
                                if (dimString.CompareTo(_previousObservations[item, tmp]) != 0)
                                {
                                    refreshObservations = true;
                                }
                            }
                            observations[item, tmp] = dimString;
                            tmp++;
                        }
                    }

                    // The dictionary indexer throws if the cell's analysis member is not among the
                    // measure columns, and renderAsDataTable traces the exception.
                    int column = dictionaryColInMeasureHeader[memIdAnalysis];
                    object mdValue = ((object[,])dc.value)[r, c];

                    // Read-protected cells and NaN doubles are both stored as null, which writes
                    // an empty cell.
                    bool cellReadProtected = false;
                    if (sourceTable.isReadProtectedCell(qc))
                    {
                        cellReadProtected = true;
                    }
                    else if ((mdValue is Double) && (Double.IsNaN((Double)mdValue)))
                    {
                        cellReadProtected = true;
                    }

                    if (cellReadProtected)
                    {
                        mdValue = null;
                    }

                    // Null against non-null counts as a change and two nulls as equal. Otherwise
                    // Equals decides, so boxed values of different types count as changed.
                    if (!refreshData)
                    {
                        bool mdValueNull = mdValue == null;
                        bool previousDataNull = _previousData[item, column] == null;
                        if (mdValueNull || previousDataNull)
                        {
                            if (mdValueNull != previousDataNull)
                            {
                                refreshData = true;
                            }
                        }
                        else if (!mdValue.Equals(_previousData[item, column]))
                        {
                            refreshData = true;
                        }
                    }

                    data[item, column] = mdValue;
                }
            }

            dti = new DataTableInfo();

            dti.header = header;
            dti.measureHeader = measureHeader;
            dti.observations = observations;
            dti.data = data;

            // Each changed block adds its bit. For example, a changed value alone gives
            // Refresh_Data, 0x0008.
            dti.refreshFlags = 0;
            if (refreshHeader)
            {
                dti.refreshFlags |= DataTableInfo.Refresh_Header;
            }
            if (refreshMeasureHeader)
            {
                dti.refreshFlags |= DataTableInfo.Refresh_MeasureHeader;
            }
            if (refreshObservations)
            {
                dti.refreshFlags |= (DataTableInfo.Refresh_Observations);
            }
            if (refreshData)
            {
                dti.refreshFlags |= (DataTableInfo.Refresh_Data);
            }

            // These counts size the resize and the write ranges, and give setMemberOrder its loop
            // bounds.
            dti.nonAnalysisDimensionCt = nonAnalysisDimensionCt;
            dti.analysisMemberCt = sortedMembers.Length;
            dti.observationsCt = distinctCount;

            dti.dictPivotFieldInformationByPivotFieldCode = dictPivotFieldInformationByPivotFieldCode;

            return dti;
        }

        /// <summary>
        /// This method is used to ensure that there are distinctive values between PivotTable row, columns, and measures.
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="sourceName"></param>
        /// <returns></returns>
        private static string getNonCollidingCaption(string caption, string sourceName)
        {
            // The comparison ignores case through ToUpper on both strings. An equal pair gets one
            // trailing space, so Region with REGION gives Region with a trailing space, while
            // Sales with Amount returns a copy of Sales. Either null input returns null.
            if (caption == null || sourceName == null)
            {
                return null;
            }

            if (caption.ToUpper().CompareTo(sourceName.ToUpper()) != 0)
            {
                return string.Copy(caption);
            }

            return caption = caption + " ";
        }

        /// <summary>
        /// This method resizes the Excel range per grid requirements, preparing to place new data upon load.
        /// </summary>
        /// <param name="dti"></param>
        private void resize(DataTableInfo dti)
        {
            if (dti == null)
            {
                return;
            }

            // Null snapshots count as zero, so the first render after an empty state always
            // resizes.
            int prevObservationsCt = 0;
            if (_previousObservations != null)
            {
                prevObservationsCt = _previousObservations.GetLength(0);
            }

            int prevHeaderCt = 0;
            if (_previousHeader != null)
            {
                prevHeaderCt = _previousHeader.GetLength(1);
            }

            int prevMeasureHeaderCt = 0;
            if (_previousMeasureHeader != null)
            {
                prevMeasureHeaderCt = _previousMeasureHeader.GetLength(1);
            }

            // Current extent is the snapshot sizes plus one header row. For example, 10
            // observation rows, 2 dimensions and 3 measures make 11 rows by 5 columns.
            int rowsForExcelRange = prevObservationsCt + 1;
            int columnsForExcelRange = prevHeaderCt + prevMeasureHeaderCt;

            int rowsNeeded = dti.observationsCt + 1;
            int columnsNeeded = dti.nonAnalysisDimensionCt + dti.analysisMemberCt;

            // The base resize runs only when the needed extent differs in rows or columns.
            if (rowsNeeded == rowsForExcelRange && columnsNeeded == columnsForExcelRange)
            {
                return;
            }

            resize(rowsNeeded, columnsNeeded);
        }

        /// <summary>
        /// This method places values into the Excel range.  It reads the DataTableInfo structure containing the flattened, classified table.
        /// </summary>
        /// <param name="dti"></param>
        private void updateExcelRange(DataTableInfo dti, Worksheet ws)
        {
            // Each block is written only when its flag is set, and its snapshot is replaced by the
            // array just written, so the next getDataTableInfo compares against it. The header
            // sits at the view's top-left, the measure header to its right, observations below the
            // header and data below the measure header.
            int rRow = row;
            int cCol = column;

            // Write scalars
            if ((dti.refreshFlags & DataTableInfo.Refresh_Header) == DataTableInfo.Refresh_Header)
            {
                Range rUL = (Range)ws.Cells[rRow, cCol];
                Range rLR = (Range)ws.Cells[rRow, cCol + dti.header.GetLength(1) - 1];
                ExcelRangeHelper.setValue(ws.get_Range(rUL, rLR), dti.header);
                _previousHeader = dti.header;
            }

            if ((dti.refreshFlags & DataTableInfo.Refresh_MeasureHeader) == DataTableInfo.Refresh_MeasureHeader)
            {
                Range rUL = (Range)ws.Cells[rRow, cCol + dti.nonAnalysisDimensionCt];
                Range rLR = (Range)ws.Cells[rRow, cCol + dti.nonAnalysisDimensionCt + dti.measureHeader.GetLength(1) - 1];
                ExcelRangeHelper.setValue(ws.get_Range(rUL, rLR), dti.measureHeader);
                _previousMeasureHeader = dti.measureHeader;
            }

            if ((dti.refreshFlags & DataTableInfo.Refresh_Data) == DataTableInfo.Refresh_Data)
            {
                Range rUL = (Range)ws.Cells[rRow + 1, cCol + dti.nonAnalysisDimensionCt];
                // For 4 observations with the header on row 3, the data covers rows 4 to 7.
                Range rLR = (Range)ws.Cells[rRow + 1 + dti.observationsCt - 1, cCol + dti.nonAnalysisDimensionCt + dti.data.GetLength(1) - 1];
                ExcelRangeHelper.setValue(ws.get_Range(rUL, rLR), dti.data);
                _previousData = dti.data;
            }

            // The observation range's height comes from the array itself; getDataTableInfo makes
            // it equal to observationsCt.
            if ((dti.refreshFlags & DataTableInfo.Refresh_Observations) == DataTableInfo.Refresh_Observations)
            {
                Range rUL = (Range)ws.Cells[rRow + 1, cCol];
                Range rLR = (Range)ws.Cells[rRow + 1 + dti.observations.GetLength(0) - 1, cCol + dti.nonAnalysisDimensionCt - 1];
                ExcelRangeHelper.setValue(ws.get_Range(rUL, rLR), dti.observations);
                _previousObservations = dti.observations;
            }
        }

        /// <summary>
        /// This method will either update the existing PivotTable or create a new one.
        /// </summary>
        /// <param name="pt"></param>
        /// <param name="dictPivotFieldInformationByPivotFieldCode"></param>
        private bool updatePivotTable(PivotTable pt, Dictionary<string, PivotFieldInformation> dictPivotFieldInformationByPivotFieldCode)
        {
            if (pt == null)
            {
                return false;
            }

            if (dictPivotFieldInformationByPivotFieldCode == null)
            {
                return false;
            }

            bool success = false;
            try
            {
                // RefreshTable makes the PivotTable reread the grid before any field property is
                // set, so fields for new source columns exist when matched by source name.
                debugPivotFields(pt, "before PivotTable::RefreshTable");
                pt.RefreshTable();
                debugPivotFields(pt, "after PivotTable::RefreshTable, before PivotField update");

                // First pass: each desired entry whose source name matches a PivotField is diffed
                // against the previous entry of that name. Entries with no matching field are
                // skipped.
                Dictionary<string, Microsoft.Office.Interop.Excel.PivotField> excelPivotFieldBySourceName = getExcelPivotFieldsBySourceName(pt);

                foreach (string sourceName in dictPivotFieldInformationByPivotFieldCode.Keys)
                {
                    Microsoft.Office.Interop.Excel.PivotField pivotField;

                    if (excelPivotFieldBySourceName.TryGetValue(sourceName, out pivotField))
                    {
                        PivotFieldInformation oldPFI;
                        if (!_dictPreviousPivotFieldInformationByPivotFieldCode.TryGetValue(sourceName, out oldPFI))
                        {
                            oldPFI = null;
                        }
                        PivotFieldInformation newPFI = dictPivotFieldInformationByPivotFieldCode[sourceName];

                        updatePivotField(pivotField, oldPFI, newPFI);
                    }
                }

                debugPivotFields(pt, "after PivotField update, before DataField update");
                // Data fields are read after the first pass, so fields just given the data
                // orientation there are included; this pass sets only their captions.
                Dictionary<string, Microsoft.Office.Interop.Excel.PivotField> excelDataFieldBySourceName = getExcelDataFieldsBySourceName(pt);

                foreach (string sourceName in dictPivotFieldInformationByPivotFieldCode.Keys)
                {
                    Microsoft.Office.Interop.Excel.PivotField dataField;
                    if (excelDataFieldBySourceName.TryGetValue(sourceName, out dataField))
                    {
                        PivotFieldInformation oldPFI;
                        if (!_dictPreviousPivotFieldInformationByPivotFieldCode.TryGetValue(sourceName, out oldPFI))
                        {
                            oldPFI = null;
                        }
                        PivotFieldInformation newPFI = dictPivotFieldInformationByPivotFieldCode[sourceName];

                        // Only measure entries have a data-field caption. It is written when there
                        // is no previous caption or the text changed.
                        if (newPFI.captionDataField != null)
                        {
                            if (oldPFI == null || oldPFI.captionDataField == null || newPFI.captionDataField.CompareTo(oldPFI.captionDataField) != 0)
                            {
                                dataField.Caption = newPFI.captionDataField;
                            }
                        }
                    }
                }

                debugPivotFields(pt, "after DataField update");

                // Any exception in either pass is traced and reported as false, and properties
                // already written in that pass stay applied.
                success = true;
            }
            catch(Exception e)
            {
                Global.TraceException(e);
            }
            return success;
        }

        /// <summary>
        /// This method updates data values using a PivotField object.
        /// </summary>
        /// <param name="pf"></param>
        /// <param name="oldPFI"></param>
        /// <param name="newPFI"></param>
        private void updatePivotField(Microsoft.Office.Interop.Excel.PivotField pf, PivotFieldInformation oldPFI, PivotFieldInformation newPFI)
        {
            if (pf == null)
            {
                return;
            }

            if (newPFI == null)
            {
                return;
            }

            // Caption
            if (oldPFI == null || newPFI.caption.CompareTo(oldPFI.caption) != 0)
            {
                pf.Caption = newPFI.caption;
            }

            // Orientation
            if (oldPFI == null || newPFI.orientation != oldPFI.orientation)
            {
                pf.Orientation = newPFI.orientation;
            }

            // Function
            if (newPFI.orientation == Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlDataField)
            {
                if (oldPFI == null || newPFI.function != oldPFI.function)
                {
                    pf.Function = newPFI.function;
                }
            }

            // Order by member in the provided order.
            if (newPFI.orderedMembers.isNullOrEmpty() == false)
            {
                if (oldPFI == null || oldPFI.orderedMembers.isNullOrEmpty() || !newPFI.orderedMembers.SequenceEqual(oldPFI.orderedMembers))
                {
                    int memberCt = newPFI.orderedMembers.Count;
                    Global.DebugMessage("Setting " + memberCt + " Position property values for " + (string.IsNullOrEmpty(newPFI.caption) ? "<unknown>" : newPFI.caption) + " PivotField.", Global.DebugMessageLevel.LESS_DEBUG_MESSAGES);

                    try
                    {
                        for (int op = 0; op < memberCt; op++)
                        {
                            // This can get particularly expensive.
                            Microsoft.Office.Interop.Excel.PivotItem pivotItem = pf.PivotItems(newPFI.orderedMembers[op]) as Microsoft.Office.Interop.Excel.PivotItem;
                            if (pivotItem != null)
                            {
                                pivotItem.Position = op + 1;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Global.TraceException(e, "Failure setting Position property of PivotItem object.", Global.DebugMessageLevel.LESS_DEBUG_MESSAGES);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the PivotTable's data fields by SourceName. A COM failure or a repeated source name
        /// stops the scan and returns whatever was collected; only a null table gives null.
        /// </summary>
        private Dictionary<string, Microsoft.Office.Interop.Excel.PivotField> getExcelDataFieldsBySourceName(Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            if (pt == null)
            {
                return null;
            }

            Dictionary<string, Microsoft.Office.Interop.Excel.PivotField> dictDataFieldBySourceName = new Dictionary<string, Microsoft.Office.Interop.Excel.PivotField>();

            try
            {
                Microsoft.Office.Interop.Excel.PivotFields dataFields = (Microsoft.Office.Interop.Excel.PivotFields)pt.get_DataFields(System.Reflection.Missing.Value);
                foreach (Microsoft.Office.Interop.Excel.PivotField pivotField in dataFields)
                {
                    dictDataFieldBySourceName.Add(pivotField.SourceName, pivotField);
                }
            }
            catch (Exception)
            {
            }

            return dictDataFieldBySourceName;
        }

        /// <summary>
        /// Maps every PivotField by SourceName. A failure or a repeated source name ends the scan
        /// early and returns the partial map.
        /// </summary>
        private Dictionary<string, Microsoft.Office.Interop.Excel.PivotField> getExcelPivotFieldsBySourceName(Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            if (pt == null)
            {
                return null;
            }

            Dictionary<string, Microsoft.Office.Interop.Excel.PivotField> dictPivotFieldBySourceName = new Dictionary<string, Microsoft.Office.Interop.Excel.PivotField>();

            try
            {
                Microsoft.Office.Interop.Excel.PivotFields pivotFields = (Microsoft.Office.Interop.Excel.PivotFields)pt.PivotFields(System.Reflection.Missing.Value);
                foreach (Microsoft.Office.Interop.Excel.PivotField pivotField in pivotFields)
                {
                    dictPivotFieldBySourceName.Add(pivotField.SourceName, pivotField);
                }
            }
            catch (Exception)
            {
            }
            return dictPivotFieldBySourceName;
        }

        private void debugPivotFields(Microsoft.Office.Interop.Excel.PivotTable pt, String location)
        {
            if (pt == null)
            {
                return;
            }
            try
            {
                // Logs the name, caption, source name, position and orientation of every pivot
                // field and data field. Any failure is ignored, so logging cannot interrupt the
                // PivotTable update.
                Global.DebugMessageLevel localDebugLevel = Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.LESS_DEBUG_MESSAGES;
                // One pass for Pivot Fields
                Microsoft.Office.Interop.Excel.PivotFields pivotFields = (Microsoft.Office.Interop.Excel.PivotFields)pt.PivotFields(System.Reflection.Missing.Value);
                Global.DebugMessage("PivotFields " + location + ":", localDebugLevel);
                foreach (Microsoft.Office.Interop.Excel.PivotField pivotField in pivotFields)
                {
                    string orientation = System.Enum.GetName(typeof(Microsoft.Office.Interop.Excel.XlPivotFieldOrientation), pivotField.Orientation);
                    Global.DebugMessage("   Name=" + pivotField.Name + ", Caption=" + pivotField.Caption + ", SourceName=" + pivotField.SourceName + ", Position=" + pivotField.Position + ", Orientation=" + orientation + ".", localDebugLevel);
                }

                // Second pass for Data Fields
                Microsoft.Office.Interop.Excel.PivotFields dataFields = (Microsoft.Office.Interop.Excel.PivotFields)pt.get_DataFields(System.Reflection.Missing.Value);
                Global.DebugMessage("DataFields " + location + ":", localDebugLevel);
                foreach (Microsoft.Office.Interop.Excel.PivotField pivotField in dataFields)
                {
                    string orientation = System.Enum.GetName(typeof(Microsoft.Office.Interop.Excel.XlPivotFieldOrientation), pivotField.Orientation);
                    Global.DebugMessage("   Name=" + pivotField.Name + ", Caption=" + pivotField.Caption + ", SourceName=" + pivotField.SourceName + ", Position=" + pivotField.Position + ", Orientation=" + orientation + ".", localDebugLevel);
                }
                Global.DebugMessage(String.Empty, localDebugLevel);
            }
            catch (Exception)
            {
            }
        }

    }
}
