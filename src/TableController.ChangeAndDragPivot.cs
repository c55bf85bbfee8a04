/*
 * Handles edits to the cells of a table view built on a cube query, and turns some of those edits
 * into pivots of the table's hierarchies. change is the entry point. It records the edited
 * coordinate, may let the table drop a calculated value, and otherwise hands the edit to
 * managePivot, which chooses between a two-step drag and drop (dragAndDropPivot) and expertPivot.
 * dragAndDropPivot keeps state across calls: one call stores a source hierarchy in the
 * _hDragSource fields, and a later call picks the destination, rebuilds the axis arrays taken from
 * PrePivot and applies them through PostPivot. The other members support verbs over the Excel
 * selection, rewrite calculated value formulas and register calculated values with the book's
 * hidden calculated value manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Collections;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Security.Cryptography;
using System.Xml.Serialization;

// Bindings
using SAS.FM.ExcelAddin;
using SAS.FM.Images;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using View = Com.Sas.Ses.OfficeIntegration.View.View;


namespace PririTor
{
    public partial class TableController :
        ViewController,
        ITableController,
        CalculatedValueInterface,
        CalculatedMemberHelperInterface,
        CalculatedMemberRenderInterface,
        CalculatedMemberEvaluatorInterface,
        SpreadingHelperInterface,
        SpreadSelectorHelperInterface,
        ChunkValueFormatInterface,
        SupplementalSaverInterface,
        TableEventInterface,
        FilterSelectorHelperInterface
    {
        #region PRIVATE METHODS

        /// <summary>
        /// Runs once per edited cell and works in two phases kept in the _hDragSource fields. With
        /// no source pending, it maps the cell to a hierarchy and stores it. With a source pending,
        /// it maps the cell to a destination and moves the stored hierarchy there. newValue and
        /// newFormula are not read here.
        /// </summary>
        private void dragAndDropPivot(ViewCoordinate vcoord, Object newValue, Object newFormula)
        {
            try
            {
                #region GUARD CLAUSES

                // While this flag stays set, every call returns here without touching the pending
                // drag state.
                if (dragDropFinished)
                {
                    return;
                }

                // Each guard below returns quietly and leaves any pending drag source in place.
                if(!isPivotAvailable())
                {
                    return;
                }

                Table table = (Table)view;
                if(table == null)
                {
                    return;
                }

                Query theQuery = table.getQuery();
                if(theQuery == null)
                {
                    return;
                }
                if(theQuery.cube == null)
                {
                    return;
                }
                Chunk chunk = table.getChunk(vcoord);
                if(chunk == null)
                {
                    return;
                }
                // Title cells, and calculated value cells below, never start or end a drag.
                if(chunk.type == Chunk.ChunkType.TitleChunk)
                {
                    return;
                }
                if(chunk.type == Chunk.ChunkType.SingleCalculatedValueChunk ||
                    chunk.type == Chunk.ChunkType.MultiCalculatedValueChunk)
                {
                    return;
                }
                if (chunk.type == Chunk.ChunkType.DataChunk)
                {
                    // A data cell passes only when it lies on the chunk's first row or first
                    // column. Example: a chunk starting at row 4, column 3 accepts (4, 9) and (7,
                    // 3) but returns for (5, 5).
                    if (vcoord.row != chunk.startRow && vcoord.column != chunk.startColumn)
                    {
                        return;
                    }
                    DataChunk dataChunk = (DataChunk)chunk;
                    DataChunkCoordinate dcoord = vcoord.toDataChunkCoordinate(dataChunk);

                    // A writable data cell ends the call here, so emptying it neither starts nor
                    // completes a drag.
                    if (dataChunk.attributeMap.isWritable(dcoord))
                    {
                        return;
                    }
                }
                if (chunk.type == Chunk.ChunkType.RowAttributeChunk ||
                    chunk.type == Chunk.ChunkType.ColumnAttributeChunk)
                {
                    // chunk.value is read as a zero-based two-dimensional array, hence the offsets
                    // by the chunk's start. An attribute cell holding an empty string has no label
                    // and is ignored.
                    Object value = ((object[,])chunk.value)[vcoord.row - chunk.startRow, vcoord.column - chunk.startColumn];
                    if (value != null)
                    {
                        if (value is string)
                        {
                            if (((String)value).CompareTo("") == 0)
                            {
                                return;
                            }
                        }
                    }
                }

                #endregion

                // Set only when the drop lands on the data area. It changes where the hierarchy is
                // inserted and later marks the table.
                bool isDataChunk = false;

                Hierarchy[] colHierarchies;
                Hierarchy[] rowHierarchies;
                Hierarchy[] slHierarchies;
                Hierarchy[] crossings;
                Hashtable colHierarchyOverrideHashtable;
                Hashtable rowHierarchyOverrideHashtable;

                // PrePivot supplies the current hierarchy arrays of each axis and the per-axis
                // override tables. It runs in both phases, though only the end phase uses its
                // results.
                PrePivot(
                    out colHierarchies,
                    out rowHierarchies,
                    out slHierarchies,
                    out crossings,
                    out colHierarchyOverrideHashtable,
                    out rowHierarchyOverrideHashtable);

                #region _hDragSource == null (Pivot Start)

                if (this._hDragSource == null)
                {
                    Hierarchy hierarchy = null;

                    QueryChunk chunkOfhierarchy = null;

                    Int32 idxOfhierarchyInQueryChunk = -1;

                    if (chunk.type == Chunk.ChunkType.ColumnAttributeChunk)
                    {
                        chunkOfhierarchy = theQuery.columnQueryChunk;
                        // Column attribute chunks hold one hierarchy per row and row attribute
                        // chunks one per column, so the offset from the chunk's start is the index
                        // in the query chunk. Example: startRow 3 and vcoord.row 5 give index 2.
                        idxOfhierarchyInQueryChunk = (vcoord.row - chunk.startRow);
                    }
                    else if (chunk.type == Chunk.ChunkType.RowAttributeChunk)
                    {
                        chunkOfhierarchy = theQuery.rowQueryChunk;
                        idxOfhierarchyInQueryChunk = (vcoord.column - chunk.startColumn);
                    }
                    else if (chunk.type == Chunk.ChunkType.SlicerChunk)
                    {
                        chunkOfhierarchy = theQuery.slicerQueryChunk;
                        SlicerChunk sc = (SlicerChunk)chunk;
                        // getOrdinal is given one-based offsets within the slicer chunk, hence the
                        // + 1 on each.
                        idxOfhierarchyInQueryChunk = sc.getOrdinal(vcoord.row - chunk.startRow + 1, vcoord.column - chunk.startColumn  + 1);
                    }
                    // Any other chunk type, such as a data or measure cell, leaves the chunk null
                    // and the index -1, so hierarchy stays null.
                    if (chunkOfhierarchy != null)
                    {
                        if (idxOfhierarchyInQueryChunk != -1)
                        {
                            hierarchy = chunkOfhierarchy.hierarchies[idxOfhierarchyInQueryChunk].getMetaDataHierarchy(theQuery.cube, theQuery);
                        }
                    }

                    // When hierarchy is null, _hDragSource stays null, and the next call is again
                    // treated as a drag start that overwrites all four fields.
                    this._hDragSource = hierarchy;
                    this._hDragSourceChunk = chunkOfhierarchy;
                    this._hDragSourceIdx = idxOfhierarchyInQueryChunk;
                    this._hDragSourceDataChunk = chunk;
                    return;
                }

                #endregion

                #region _hDragSource != null (Pivot End)

                #region Detect Pivot End Type

                // The destination is found with the same mapping as the source, plus two cases for
                // data and measure cells.
                QueryChunk chunkOfhierarchyEnd = null;

                Int32 idxOfhierarchyInQueryChunkEnd = -1;

                if (chunk.type == Chunk.ChunkType.ColumnAttributeChunk)
                {
                    chunkOfhierarchyEnd = theQuery.columnQueryChunk;
                    idxOfhierarchyInQueryChunkEnd = (vcoord.row - chunk.startRow);
                }
                else if (chunk.type == Chunk.ChunkType.RowAttributeChunk)
                {
                    chunkOfhierarchyEnd = theQuery.rowQueryChunk;
                    idxOfhierarchyInQueryChunkEnd = (vcoord.column - chunk.startColumn);
                }
                else if (chunk.type == Chunk.ChunkType.SlicerChunk)
                {
                    chunkOfhierarchyEnd = theQuery.slicerQueryChunk;
                    SlicerChunk sc = (SlicerChunk)chunk;
                    idxOfhierarchyInQueryChunkEnd = sc.getOrdinal(vcoord.row - chunk.startRow + 1, vcoord.column - chunk.startColumn + 1);
                }
                else if (chunk.type == Chunk.ChunkType.DataChunk)
                {
                    Global.DebugMessage(" Dest Chunk is Data", Global.DebugMessageLevel.ERROR);

                    // A drop on the data area targets the far end of the opposite axis. A column
                    // or slicer source targets the last row hierarchy, and a row source targets
                    // the last column hierarchy. isDataChunk later makes the insert go after that
                    // last entry.
                    if (this._hDragSourceDataChunk != null)
                    {
                        if (this._hDragSourceDataChunk.type == Chunk.ChunkType.ColumnAttributeChunk ||
                            this._hDragSourceDataChunk.type == Chunk.ChunkType.SlicerChunk)
                        {
                            chunkOfhierarchyEnd = theQuery.rowQueryChunk;
                            idxOfhierarchyInQueryChunkEnd = rowHierarchies.Length - 1;
                        }
                        if (this._hDragSourceDataChunk.type == Chunk.ChunkType.RowAttributeChunk)
                        {
                            chunkOfhierarchyEnd = theQuery.columnQueryChunk;
                            idxOfhierarchyInQueryChunkEnd = colHierarchies.Length - 1;
                        }
                        isDataChunk = true;
                    }
                }
                else if (chunk.type == Chunk.ChunkType.MeasureChunk)
                {
                    // A measure cell has no destination index. With a valid source, this later
                    // removes the dragged hierarchy from its axis without adding it anywhere.
                    idxOfhierarchyInQueryChunkEnd = -1;
                }

                if (chunkOfhierarchyEnd != null)
                {
                    if (idxOfhierarchyInQueryChunkEnd != -1)
                    {
                        chunkOfhierarchyEnd.hierarchies[idxOfhierarchyInQueryChunkEnd].getMetaDataHierarchy(theQuery.cube, theQuery);
                    }
                }

                #endregion

                // A drop onto the source position does nothing, and the pending source is kept for
                // the next call.
                if (this._hDragSourceChunk == chunkOfhierarchyEnd && this._hDragSourceIdx == idxOfhierarchyInQueryChunkEnd)
                {
                    return;
                }

                #region NonFunctionalEquiv

                // A move into the row or column axis from another chunk is refused when the
                // opposite axis already holds a different hierarchy with the same dimension type
                // id. Member properties are compared through their server hierarchy. This return
                // also keeps the pending source.
                if (chunkOfhierarchyEnd != null && this._hDragSourceChunk != chunkOfhierarchyEnd)
                {
                    #region Column/Row

                    if (chunkOfhierarchyEnd == theQuery.rowQueryChunk || chunkOfhierarchyEnd == theQuery.columnQueryChunk)
                    {
                        Int32 sourceDimensionTypeId = ((this._hDragSource is IMemberProperty) ? ((IMemberProperty)this._hDragSource).serverHierarchy.dimensionTypeId : this._hDragSource.dimensionTypeId);

                        QueryChunk endOfchunk = ((chunkOfhierarchyEnd == theQuery.columnQueryChunk) ? theQuery.rowQueryChunk : theQuery.columnQueryChunk);

                        foreach (QueryHierarchy queryCrossHierarchy in endOfchunk.hierarchies)
                        {
                            Hierarchy crossHierarchy = queryCrossHierarchy.getMetaDataHierarchy(theQuery.cube, theQuery);

                            // When the move is between rows and columns, the source sits on the
                            // opposite axis itself. The reference check skips it so it does not
                            // block its own move.
                            if (crossHierarchy != this._hDragSource)
                            {
                                Int32 crossDimensionTypeId = ((crossHierarchy is IMemberProperty) ? ((IMemberProperty)crossHierarchy).serverHierarchy.dimensionTypeId : crossHierarchy.dimensionTypeId);

                                if (sourceDimensionTypeId == crossDimensionTypeId)
                                {
                                    return;
                                }
                            }
                        }
                    }

                    #endregion
                }

                #endregion

                // The source is copied to locals and the pending state is cleared before the
                // arrays are touched. Whatever happens next, the following edit starts a new drag.
                Hierarchy                       dragFirstHierarchy = this._hDragSource;
                QueryChunk dragFirstChunkOfhierarchy = this._hDragSourceChunk;
                Int32 dragFirstIdxOfhierarchyInQueryChunk = this._hDragSourceIdx;

                this._hDragSource = null;
                this._hDragSourceChunk = null;
                this._hDragSourceIdx = -1;
                this._hDragSourceDataChunk = null;

                // Neither end maps to a hierarchy, so there is nothing to move.
                if (dragFirstIdxOfhierarchyInQueryChunk == -1 && idxOfhierarchyInQueryChunkEnd == -1)
                {
                    return;
                }

                bool dragAlreadyDone = false;

                #region Update Hierarchies

                if ((dragFirstIdxOfhierarchyInQueryChunk != -1) && (idxOfhierarchyInQueryChunkEnd != -1))
                {
                    #region Swap Dragged Items

                    System.Collections.ArrayList clonedHierarchies = new System.Collections.ArrayList();

                    // Within one axis the list is rebuilt in a single pass. The original slot is
                    // skipped and the dragged hierarchy is inserted before the entry at the drop
                    // index. Example: [A,B,C,D] with A at 0 dropped at 2 gives [B,A,C,D], and D at
                    // 3 dropped at 1 gives [A,D,B,C]. dragAlreadyDone then skips the removal pass.
                    if (chunkOfhierarchyEnd == dragFirstChunkOfhierarchy)
                    {
                        dragAlreadyDone = true;

                        #region Same Chunk

                        if (chunkOfhierarchyEnd == theQuery.columnQueryChunk)
                        {
                            for (Int32 idx = 0; idx < colHierarchies.Length; idx++)
                            {
                                if (idx == idxOfhierarchyInQueryChunkEnd)
                                {
                                    clonedHierarchies.Add(dragFirstHierarchy);
                                }

                                if (!(idx == dragFirstIdxOfhierarchyInQueryChunk))
                                {
                                    clonedHierarchies.Add(colHierarchies[idx]);
                                }
                            }

                            colHierarchies = (Hierarchy[])clonedHierarchies.ToArray(typeof(Hierarchy));
                        }

                        if (chunkOfhierarchyEnd == theQuery.rowQueryChunk)
                        {
                            for (Int32 idx = 0; idx < rowHierarchies.Length; idx++)
                            {
                                if (idx == idxOfhierarchyInQueryChunkEnd)
                                {
                                    clonedHierarchies.Add(dragFirstHierarchy);
                                }

                                if (!(idx == dragFirstIdxOfhierarchyInQueryChunk))
                                {
                                    clonedHierarchies.Add(rowHierarchies[idx]);
                                }
                            }

                            rowHierarchies = (Hierarchy[])clonedHierarchies.ToArray(typeof(Hierarchy));
                        }

                        if (chunkOfhierarchyEnd == theQuery.slicerQueryChunk)
                        {
                            for (Int32 idx = 0; idx < slHierarchies.Length; idx++)
                            {
                                if (idx == idxOfhierarchyInQueryChunkEnd)
                                {
                                    clonedHierarchies.Add(dragFirstHierarchy);
                                }

                                if (!(idx == dragFirstIdxOfhierarchyInQueryChunk))
                                {
                                    clonedHierarchies.Add(slHierarchies[idx]);
                                }
                            }

                            slHierarchies = (Hierarchy[])clonedHierarchies.ToArray(typeof(Hierarchy));
                        }

                        #endregion
                    }
                    else
                    {
                        #region Different Chunk

                        // Across axes the dragged hierarchy is inserted before the entry at the
                        // drop index. For a drop on data cells it goes after that entry, and since
                        // the index is the last one, it is appended. Example: rows [R1,R2] and a
                        // column hierarchy X dropped on the data area give [R1,R2,X]. The source
                        // axis keeps its copy until the removal pass below.
                        if (chunkOfhierarchyEnd == theQuery.columnQueryChunk)
                        {
                            for (Int32 idx = 0; idx < colHierarchies.Length; idx++)
                            {
                                if (idx == idxOfhierarchyInQueryChunkEnd)
                                {
                                    if (isDataChunk)
                                    {
                                        clonedHierarchies.Add(colHierarchies[idx]);
                                        clonedHierarchies.Add(dragFirstHierarchy);
                                        continue;
                                    }
                                    else
                                    {
                                        clonedHierarchies.Add(dragFirstHierarchy);
                                    }
                                }

                                clonedHierarchies.Add(colHierarchies[idx]);
                            }

                            colHierarchies = (Hierarchy[])clonedHierarchies.ToArray(typeof(Hierarchy));
                        }

                        if (chunkOfhierarchyEnd == theQuery.rowQueryChunk)
                        {
                            for (Int32 idx = 0; idx < rowHierarchies.Length; idx++)
                            {
                                if (idx == idxOfhierarchyInQueryChunkEnd)
                                {
                                    if (isDataChunk)
                                    {
                                        clonedHierarchies.Add(rowHierarchies[idx]);
                                        clonedHierarchies.Add(dragFirstHierarchy);
                                        continue;
                                    }
                                    else
                                    {
                                        clonedHierarchies.Add(dragFirstHierarchy);
                                    }
                                }

                                clonedHierarchies.Add(rowHierarchies[idx]);
                            }

                            rowHierarchies = (Hierarchy[])clonedHierarchies.ToArray(typeof(Hierarchy));
                        }

                        if (chunkOfhierarchyEnd == theQuery.slicerQueryChunk)
                        {
                            for (Int32 idx = 0; idx < slHierarchies.Length; idx++)
                            {
                                if (idx == idxOfhierarchyInQueryChunkEnd)
                                {
                                    if (isDataChunk)
                                    {
                                        clonedHierarchies.Add(slHierarchies[idx]);
                                        clonedHierarchies.Add(dragFirstHierarchy);
                                        continue;
                                    }
                                    else
                                    {
                                        clonedHierarchies.Add(dragFirstHierarchy);
                                    }
                                }

                                clonedHierarchies.Add(slHierarchies[idx]);
                            }

                            slHierarchies = (Hierarchy[])clonedHierarchies.ToArray(typeof(Hierarchy));
                        }

                        #endregion
                    }

                    #endregion
                }
                // Unless the same-axis pass already dropped the original slot, the dragged
                // hierarchy is removed from its source axis here. With a source index of -1 no
                // entry matches, and the array is copied unchanged.
                if (!dragAlreadyDone)
                {
                    #region Remove Dragged Items

                    System.Collections.ArrayList newHierarchies = new System.Collections.ArrayList();

                    if (dragFirstChunkOfhierarchy == theQuery.columnQueryChunk)
                    {
                        for (Int32 idx = 0; idx < colHierarchies.Length; idx++)
                        {
                            if (!(idx == dragFirstIdxOfhierarchyInQueryChunk))
                            {
                                newHierarchies.Add(colHierarchies[idx]);
                            }
                        }

                        colHierarchies = (Hierarchy[])newHierarchies.ToArray(typeof(Hierarchy));
                    }

                    if (dragFirstChunkOfhierarchy == theQuery.rowQueryChunk)
                    {
                        for (Int32 idx = 0; idx < rowHierarchies.Length; idx++)
                        {
                            if (!(idx == dragFirstIdxOfhierarchyInQueryChunk))
                            {
                                newHierarchies.Add(rowHierarchies[idx]);
                            }
                        }

                        rowHierarchies = (Hierarchy[])newHierarchies.ToArray(typeof(Hierarchy));
                    }

                    if (dragFirstChunkOfhierarchy == theQuery.slicerQueryChunk)
                    {
                        for (Int32 idx = 0; idx < slHierarchies.Length; idx++)
                        {
                            if (!(idx == dragFirstIdxOfhierarchyInQueryChunk))
                            {
                                newHierarchies.Add(slHierarchies[idx]);
                            }
                        }

                        slHierarchies = (Hierarchy[])newHierarchies.ToArray(typeof(Hierarchy));
                    }

                    #endregion
                }

                #endregion

                if (isDataChunk)
                {
                    table.doingDragAndDrop = true;
                }

                // A pivot that would leave no column or no row hierarchies is not applied. The
                // drag state is already cleared and dragDropFinished stays false, so a later edit
                // can start a new drag.
                if (colHierarchies.Length == 0 || rowHierarchies.Length == 0)
                {
                    return;
                }

                // PostPivot receives the rebuilt arrays together with the override tables captured
                // by PrePivot.
                PostPivot(colHierarchies, rowHierarchies, slHierarchies, colHierarchyOverrideHashtable, rowHierarchyOverrideHashtable);

                this.dragDropFinished = true;

                #endregion
            }
            catch
            {
                // Any failure abandons the drag: the pending source is cleared and the exception
                // is swallowed, so the next edit starts afresh.
                this._hDragSource = null;
                this._hDragSourceChunk = null;
                this._hDragSourceIdx = -1;
                this._hDragSourceDataChunk = null;
            }
        }

        /// <summary>
        /// Decides how one edited cell feeds pivoting. An emptied cell (null value, empty formula)
        /// with no drag pending is checked against the current selection, and it is not dragged
        /// when it lies inside the selection or at its top-left cell. Other emptied cells, and any
        /// edit while a drag is pending, go to dragAndDropPivot. All remaining edits go to
        /// expertPivot. When newValue is null, newFormula is dereferenced, so it must be non-null
        /// then.
        /// </summary>
        private void managePivot(ViewCoordinate vcoord, object newValue, object newFormula, Dictionary<View, Dictionary<string, bool>> selectedCoordDict, Dictionary<View, List<Excel.Range>> rangeDict)
        {
            /* Pivot Start */
            bool doDragAndDrop = true;
            bool canceled = false;

            Excel.Range inputRange = null;
            if ((newValue == null) && (newFormula.ToString().CompareTo("") == 0) && (this._hDragSource == null))
            {
                inputRange = this.getSelectedRange();
                // numRows and numColumns hold the worksheet row and column of the selection's
                // top-left cell. ngRows and ngColumns hold the worksheet position of vcoord,
                // offset from the table's origin: a table at row 5 with vcoord.row 3 gives row 7.
                int numRows = inputRange.Row;
                int numColumns = inputRange.Column;

                int ngRows = row + vcoord.row - 1;
                int ngColumns = column + vcoord.column - 1;

                // The keys of the selected cells are built once per view and cached in
                // selectedCoordDict, so later calls given the same dictionary reuse them. A
                // coordinate that appears twice is stored once.
                if (!selectedCoordDict.TryGetValue(view, out Dictionary<string, bool> selectedPts))
                {
                    var crds = this.getSelectedCellCoords();
                    selectedPts = new Dictionary<string, bool>(crds.Count);
                    foreach (var ptx in crds)
                    {
                        var ky = string.Concat(ptx.row, Com.Sas.Ses.OfficeIntegration.Model.Constants.Key_Separator, ptx.column);
                        if (!selectedPts.ContainsKey(ky)) selectedPts.Add(ky, true);
                    }
                    selectedCoordDict.Add(view, selectedPts);
                }
                string key = string.Concat(vcoord.row, Com.Sas.Ses.OfficeIntegration.Model.Constants.Key_Separator, vcoord.column);
                if (selectedPts.ContainsKey(key) || (numRows == ngRows && numColumns == ngColumns))
                {
                    doDragAndDrop = false;
                }
                else
                {
                    var bc = getBookController();
                    using (var wsw = inputRange.eoa_Worksheet())
                    {
                        var ws = wsw.excelObject;
                        // If the selection's top-left cell belongs to another controller, this
                        // cell is not dragged. canceled is set so that the selection is cleared
                        // after expertPivot runs.
                        if ((bc != null) && ((bc.getController(new ExcelCoordinate(numRows, numColumns), ws) != this)))
                        {
                            doDragAndDrop = false;
                            canceled = true;
                        }
                    }
                }

                // Every emptied cell checked above, dragged or not, has its worksheet cell
                // appended to the per-view list in rangeDict.
                if (!rangeDict.TryGetValue(this.view, out List<Excel.Range> bxs))
                {
                    bxs = new List<Excel.Range>();
                    rangeDict.Add(this.view, bxs);
                }
                Excel.Range ngRange = (Excel.Range)this.getWorksheet().Cells[ngRows, ngColumns];
                bxs.Add(ngRange);
            }

            // && binds tighter than ||, so a pending drag source sends every edit to
            // dragAndDropPivot, whatever its value.
            if ((newValue == null) && (newFormula.ToString().CompareTo("") == 0) && (doDragAndDrop) || (this._hDragSource != null))
            {
                this.dragAndDropPivot(vcoord, newValue, newFormula);
                return;
            }
            /* Pivot End */
            expertPivot(vcoord, newValue, newFormula);
            // canceled implies doDragAndDrop was false, so this runs only after expertPivot.
            // inputRange is the selection read above.
            if (canceled) inputRange.Clear();
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Only the hierarchy is cleared. Both phases of dragAndDropPivot branch on _hDragSource
        /// alone, so the next call starts a new drag and overwrites the stored chunk, index and
        /// data chunk.
        /// </summary>
        public void resetDragSource()
        {
            this._hDragSource = null;
        }

        /// <summary>
        /// True when the table's whole rectangle lies inside the selected range. Example: a table
        /// at row 5, column 2 with height 10 and width 4 spans rows 5 to 14 and columns 2 to 5. It
        /// fits a selection starting at row 1, column 1 with 20 rows and 6 columns.
        /// </summary>
        public bool entireTableOnSelectedRange()
        {
            ViewController c = this;
            Excel.Range c2 = this.getSelectedRange();
            return ((c.row >= c2.Row &&
                    c.column >= c2.Column &&
                    (((c.row + c.height) - 1) <= (c2.Row + c2.Rows.Count) - 1) &&
                    (((c.column + c.width) - 1) <= (c2.Column + c2.Columns.Count) - 1)));
        }

        /// <summary>
        /// Every coordinate is recorded in _changedVCoords first. Only string formulas that do not
        /// start with Constants.FMSConstantExcelFormulaPrefix are considered for calculated value
        /// removal and pivoting, and all other edits go straight to base.change. scrubCVRange runs
        /// on both exit paths.
        /// </summary>
        public override void change(ViewCoordinate vcoord, object newValue, object newFormula, Dictionary<View, Dictionary<string, bool>> selectedCoordDict, Dictionary<View, List<Excel.Range>> rangeDict, WriteBackResponseHandler wbrh, Excel.Range selectedRange = null)
        {
            Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("TableController::change at vc(" + vcoord.row + ", " + vcoord.column + ").", Global.DebugMessageLevel.INFO);

            this._changedVCoords.Add(vcoord);

            if ((newFormula is string) && !((string)newFormula).StartsWith(Constants.FMSConstantExcelFormulaPrefix))
            {
                CalculatedValue calculatedValue = null;
                // Null or numeric input at a calculated value cell removes that calculated value.
                // When one is removed, pivot handling is skipped and the edit is written through
                // base.change.
                if(newValue == null || newValue is Double || newValue is Decimal)
                {
                    string sChunkId;
                    calculatedValue = ((Table)view).removeCalculatedValue(vcoord, out sChunkId);
                }
                if (calculatedValue == null)
                {
                    // chunks is compared by reference, so an edit counts as a pivot only when the
                    // table replaced its chunks array during managePivot.
                    Chunk[] laidOut = ((Table)view).chunks;
                    managePivot(vcoord, newValue, newFormula, selectedCoordDict, rangeDict);
                    // a label edit that pivoted the table writes nothing: its cell now lies in the new layout
                    if (((Table)view).chunks != laidOut)
                    {
                        this.scrubCVRange();
                        return;
                    }
                }
            }

            base.change(vcoord, newValue, newFormula, selectedCoordDict, rangeDict, wbrh, selectedRange);

            this.scrubCVRange();
        }

        /// <summary>
        /// Rewrites the calculated value at vcoord from the formula now in its worksheet cell. The
        /// view controllers are validated and the cell is resolved with shallow table styles before
        /// its formula is read in invariant form, and the table decides whether to cancel. With no
        /// book controller, it returns with cancelled false and nothing changed.
        /// </summary>
        public void updateCalculatedValue(ViewCoordinate vcoord, object newFormula, out bool cancelled)
        {
            cancelled = false;

            BookController bc = base.getBookController();
            if (bc == null)
            {
                return;
            }
            bc.validateViewControllers();

            // View coordinates are one-based from the table's origin: a table at column 3 with
            // vcoord.column 2 maps to worksheet column 4.
            int r = row + vcoord.row - 1;
            int c = column + vcoord.column - 1;
            Excel.Range rg = (Excel.Range)getWorksheet().Cells[r, c];
            bc.resolveTableFormulaCell(rg, Com.Sas.Ses.OfficeIntegration.View.Constants.ApplyTableStylesSetting.SHALLOW);

            string sNewFormula = rg.getFormulaInvariantAsString();

            ((Table)view).updateCalculatedValue(vcoord, sNewFormula, out cancelled);

            if (!cancelled)
            {
                this.scrubCVRange();
            }
        }

        /// <summary>
        /// Builds the verb's user info from every cell of the current selection that this
        /// controller owns, across all areas of a multi-area selection. Each owned cell becomes one
        /// VerbLocInfo holding its view coordinate, and the verb's own userInfo is copied through.
        /// </summary>
        public VerbUserInfo getVerbUserInfo(Verb v)
        {
            BookController bc = base.getBookController();
            if (bc != null)
            {
                bc.validateViewControllers();
            }

            VerbUserInfo vui = new VerbUserInfo();

            Excel.Range selectedRange;
            using (var wsw = this.getWorksheet().eoa_Application())
            {
                var ws = wsw.excelObject;
                selectedRange = (Excel.Range)ws.Selection;
                var activeCell = ws.ActiveCell;
            }
            ArrayList rowArrayList = new ArrayList();
            ArrayList colArrayList = new ArrayList();
            ArrayList worksheetArrayList = new ArrayList();
            ArrayList locs = new ArrayList();
            // Areas is one-based, hence idx + 1. The three parallel lists hold the row, column and
            // worksheet of each cell already added at the same index, so a cell covered by
            // overlapping areas is listed once.
            for (Int32 idx = 0; idx < selectedRange.Areas.Count; idx++)
            {
                Excel.Range area = selectedRange.Areas[idx + 1];
                Int32 rowCount = area.Rows.Count;
                Int32 colCount = area.Columns.Count;
                Int32 row = area.Row;
                Int32 col = area.Column;
                Excel.Worksheet ws = area.Worksheet;
                for (Int32 r = 1; r <= rowCount; r++)
                {
                    for (Int32 c = 1; c <= colCount; c++)
                    {
                        Int32 rr = row + r - 1;
                        Int32 cr = col + c - 1;

                        Boolean found = false;
                        for (Int32 i = 0; i < rowArrayList.Count; i++)
                        {
                            if (((Int32)rowArrayList[i]) == rr && ((Int32)colArrayList[i]) == cr && ((Excel.Worksheet)worksheetArrayList[i]) == ws)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            ExcelCoordinate ec = new ExcelCoordinate(rr, cr);
                            // Cells owned by another controller, or by none, are skipped and are
                            // not remembered in the lists.
                            if (bc.getController(ec, ws, false) == this)
                            {
                                ViewCoordinate vcoordRV = ec.toViewCoordinate(this);
                                locs.Add(new VerbLocInfo(vcoordRV));

                                rowArrayList.Add(rr);
                                colArrayList.Add(cr);
                                worksheetArrayList.Add(ws);
                            }
                        }
                    }
                }
            }
            vui.locs = (VerbLocInfo[])locs.ToArray(typeof(VerbLocInfo));
            vui.userInfo = v.userInfo;

            return vui;
        }
        
        public override Boolean canDoVerb(ViewCoordinate vcoord, Verb v)
        {
            // Hide member and filter members run at once on the whole selection through getVerbUserInfo.
            // false is returned so the default verb path does not run again.
            if (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_HideMember_id || v.id == Constants.TableController_Verb_FilterMembers_id)
            {
                v.act(vcoord.row, vcoord.column, this.getVerbUserInfo(v));
                return false;
            }
            return base.canDoVerb(vcoord, v);
        }
        
        #endregion
        #region PRIVATE METHODS

        /// <summary>
        /// Registers every calculated value of the table with the book's hidden calculated value
        /// manager under this controller. It does nothing unless the view, its calculated values, a
        /// book controller, its manager and laid-out chunks are all present.
        /// </summary>
        private void seedCVRange()
        {
            if (this.view == null)
            {
                return;
            }
            Table tbl = (Table)this.view;
            if ((tbl.calculatedValues == null) || (tbl.calculatedValues.Length == 0))
            {
                return;
            }
            BookController bc = this.getBookController();
            if (bc == null)
            {
                return;
            }
            HiddenCalculatedValueManager hiddenCVManager = bc.getHiddenCalculatedValueManager();
            if (hiddenCVManager == null)
            {
                return;
            }
            if ((tbl.chunks == null) || (tbl.chunks.Length == 0))
            {
                return;
            }
            hiddenCVManager.add(tbl.calculatedValues, this);
        }

        /// <summary>
        /// Registers only the calculated values that match a crossing of some data chunk cell,
        /// rather than all of them. isRefreshing is forced on while the chunks are scanned and is
        /// then restored to its earlier value.
        /// </summary>
        private void addShownCalculatedValuesToCVRange()
        {
            if (this.view == null)
            {
                return;
            }
            Table tbl = (Table)this.view;
            Query qry = tbl.getQuery();
            if ((qry == null) || (qry.cube == null))
            {
                return;
            }
            if ((tbl.calculatedValues == null) || (tbl.calculatedValues.Length == 0))
            {
                return;
            }
            Excel.Worksheet ws = this.getWorksheet();
            BookController bc = this.getBookController();
            if (bc == null)
            {
                return;
            }
            HiddenCalculatedValueManager hiddenCVManager = bc.getHiddenCalculatedValueManager();
            if (hiddenCVManager == null)
            {
                return;
            }
            if ((tbl.chunks == null) || (tbl.chunks.Length == 0))
            {
                return;
            }
            Boolean wasRefreshing = ((FormElement)this.view).isRefreshing;
            ((FormElement)this.view).isRefreshing = true;
            foreach (Chunk c in tbl.chunks)
            {
                if (c.type == Chunk.ChunkType.DataChunk)
                {
                    // The chunk's start and end are offset from the table's origin to get its
                    // worksheet corners. The range only supplies the cell counts: startRow 3 and
                    // endRow 6 give 4 rows.
                    Excel.Range tl = (Excel.Range)ws.Cells[this.row + c.startRow - 1, this.column + c.startColumn - 1];
                    Excel.Range br = (Excel.Range)ws.Cells[this.row + c.endRow - 1, this.column + c.endColumn - 1];
                    Excel.Range rg = ws.get_Range(tl, br);
                    Int32 rows = rg.Rows.Count;
                    Int32 cols = rg.Columns.Count;
                    try
                    {
                        var cvs = new System.Collections.ArrayList();
                        foreach (CalculatedValue cv in tbl.calculatedValues)
                        {
                            // Each calculated value is compared with every crossingLattice entry
                            // spanned by the chunk's row and column counts, indexed from zero, and
                            // each match adds it to cvs.
                            for (Int32 r = 1; r <= rows; r++)
                            {
                                for (Int32 cl = 1; cl <= cols; cl++)
                                {
                                    if (tbl.crossingLattice[r - 1, cl - 1].equals(cv, qry))
                                    {
                                        cvs.Add(cv);
                                    }
                                }
                            }
                        }
                        if (cvs.Count > 0)
                        {
                            hiddenCVManager.add((CalculatedValue[])cvs.ToArray(typeof(CalculatedValue)), this);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in one chunk is traced, and the scan continues with the next
                        // chunk.
                        Global.TraceException(e);
                    }
                }
            }
            ((FormElement)this.view).isRefreshing = wasRefreshing;
        }

        #endregion
    }
}
