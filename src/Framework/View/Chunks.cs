// Client framework (Com.Sas.Ses.OfficeIntegration.View): the chunks a refreshed table is laid out in (row and
// column headers, slicers, data, drill path, filter and rank lines) and the coordinates inside a view.
using System;
using System.Collections.Generic;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>
    /// A rectangle of a view and its values: view coordinates (1-based: the view's top left cell is (1,1)), bounds
    /// inclusive; value[r, c] is the cell (startRow + r, startColumn + c).
    /// </summary>
    public class Chunk
    {
        /// <summary>Kinds of chunk. Several names are synonyms of the same kind, as the callers use both.</summary>
        public enum ChunkType
        {
            NONE = 0,
            /// <summary>The member labels of the row axis (HeaderChunk).</summary>
            ROWAXIS,
            /// <summary>The member labels of the column axis (HeaderChunk).</summary>
            COLUMNAXIS,
            /// <summary>The slicer lines (SlicerChunk).</summary>
            SLICERAXIS,
            /// <summary>The data cells (DataChunk).</summary>
            DATA,
            /// <summary>The drill path line.</summary>
            ACTIVE_PATH,
            ROW_HEADER, COLUMN_HEADER, FILTER, RANK, EXPAND, DMA, PROMPT, HIDDEN, MATRIX, CONSTANT_AXIS, RANKandFILTER,
            SELECTOR, DATASUPP, DATASLICE, CLEARMARKER, MISC, HEADER_DATA, DATA_ONLY, DATA_HEAD, HEADER, HEADER_ORDINAL,
            HEADER_MEMBER, SLICER_ORDINAL, FOOTER, OTHER, TABLE_COLUMNS, TABLE_LABELS, TABLE_GRID, TABLE_DATA,
            TABLE_DRILL_PATH, TABLE_FILTERS, TABLE_RANK, SUPPLEMENTAL_COLUMNS, SUPPLEMENTAL_GRID, SUPPLEMENTAL_LABELS,
            SUPPLEMENTAL_DRILL_PATH, NonAllocatedChunkResult, TotalChunkResult, GridHeaderTopChunk, GridHeaderLeftChunk,
            TitleChunk, SingleCalculatedValueChunk, MultiCalculatedValueChunk, RowAttributeChunk, ColumnAttributeChunk,
            MeasureChunk,
            // synonyms of the kinds above, as the callers name them
            UNKNOWN = NONE, Unknown = NONE, Empty = NONE,
            Row = ROWAXIS, ROW = ROWAXIS, ROW_AXIS = ROWAXIS, ROW_HEAD = ROWAXIS, ROW_LABELS = ROWAXIS,
            Column = COLUMNAXIS, COLUMN = COLUMNAXIS, COLUMN_AXIS = COLUMNAXIS, COL_HEADER = COLUMNAXIS, COLUMN_LABELS = COLUMNAXIS,
            Slicer = SLICERAXIS, SLICER = SLICERAXIS, SlicerChunk = SLICERAXIS, SLICERS = SLICERAXIS,
            Data = DATA, DataChunk = DATA, DATA_CHUNK = DATA,
            Drillpath = ACTIVE_PATH, DRILLPATH = ACTIVE_PATH,
            FILTERS = FILTER, RANKS = RANK
        }

        public ChunkType type;
        public object[,] value;
        public int startRow;
        public int startColumn;
        public int endRow;
        public int endColumn;

        public Chunk() { }

        public Chunk(ChunkType type, int startRow, int startColumn, object[,] value)
        {
            this.type = type;
            this.startRow = startRow;
            this.startColumn = startColumn;
            this.value = value;
            endRow = startRow + (value == null ? 0 : value.GetLength(0)) - 1;
            endColumn = startColumn + (value == null ? 0 : value.GetLength(1)) - 1;
        }

        public int height { get { return endRow - startRow + 1; } }
        public int width { get { return endColumn - startColumn + 1; } }

        public bool contains(ViewCoordinate vcoord)
        {
            return vcoord != null && vcoord.row >= startRow && vcoord.row <= endRow
                && vcoord.column >= startColumn && vcoord.column <= endColumn;
        }
    }

    /// <summary>A row or column header: member labels, and the indent (depth) of each label.</summary>
    public class HeaderChunk : Chunk
    {
        public int[,] indent;
        /// <summary>The members shown in each cell (null where a label repeats or is blank).</summary>
        public Member[,] members;

        public HeaderChunk(ChunkType type, int startRow, int startColumn, object[,] value, int[,] indent, Member[,] members)
            : base(type, startRow, startColumn, value)
        {
            this.indent = indent;
            this.members = members;
        }
    }

    /// <summary>The data cells of a table: values, formulas and the attribute bits of each cell.</summary>
    public class DataChunk : Chunk
    {
        public object[,] formula;
        public DataChunkAttributeMap attributeMap;

        public DataChunk(int startRow, int startColumn, object[,] value, object[,] formula, DataChunkAttributeMap attributeMap)
            : base(ChunkType.DATA, startRow, startColumn, value)
        {
            this.formula = formula;
            this.attributeMap = attributeMap;
        }
    }

    /// <summary>The slicers of a table: one line per slicer hierarchy, its label and its selected member.</summary>
    public class SlicerChunk : Chunk
    {
        public enum DimensionsLoc
        {
            DISPLAY_NAME_ON_LHS,
            DISPLAY_NAME_ABOVE
        }

        /// <summary>Which slicers are hidden (a table keeps the name of the value).</summary>
        public enum HideSettings
        {
            VISIBLE,
            HIDE_ALL
        }

        public DimensionsLoc dimensionsLoc = DimensionsLoc.DISPLAY_NAME_ON_LHS;
        private readonly int[] _hierarchyIndexes;
        private readonly int[] _numMembers;
        private readonly bool[] _hidden;
        private readonly bool[] _readOnly;
        private readonly int[][] _ordinals;

        /// <param name="value">one row per slicer: label in column 0, member in column 1</param>
        public SlicerChunk(int startRow, int startColumn, object[,] value, int[] hierarchyIndexes, int[] numMembers,
            bool[] hidden, bool[] readOnly, int[][] ordinals)
            : base(ChunkType.SLICERAXIS, startRow, startColumn, value)
        {
            _hierarchyIndexes = hierarchyIndexes;
            _numMembers = numMembers;
            _hidden = hidden;
            _readOnly = readOnly;
            _ordinals = ordinals;
        }

        public int getNumSlicers() { return _hierarchyIndexes.Length; }

        /// <summary>Row of the member cell of slicer i, 1-based within the chunk.</summary>
        public int getMemberRow(int i) { return i + 1; }

        /// <summary>Column of the member cell of slicer i, 1-based within the chunk (right of its label).</summary>
        public int getMemberColumn(int i) { return width > 1 ? 2 : 1; }

        public bool isHidden(int i) { return _hidden != null && _hidden[i]; }

        public bool isReadOnly(int i) { return _readOnly != null && _readOnly[i]; }

        /// <summary>How many members the slicer hierarchy i offers.</summary>
        public int getSlicerNumMembers(int i) { return _numMembers == null ? 0 : _numMembers[i]; }

        /// <summary>
        /// Index, in the query's slicer chunk, of the hierarchy shown at (row, column), 1-based within this chunk;
        /// -1 if none.
        /// </summary>
        public int getOrdinal(int row, int column)
        {
            int i = row - 1;
            if (i < 0 || i >= _hierarchyIndexes.Length)
                return -1;
            if (_ordinals != null && _ordinals[i] != null && column >= 1 && column - 1 < _ordinals[i].Length)
                return _ordinals[i][column - 1];
            return _hierarchyIndexes[i];
        }
    }

    /// <summary>Attribute bits of every data cell (writable, protected, held, calculated ...).</summary>
    public class DataChunkAttributeMap
    {
        public const int BOLD = 1;
        public const int WRITABLE = 1 << 1;
        public const int PROTECTED = 1 << 2;
        public const int PROTECTED_MEMBER = 1 << 3;
        public const int READ_PROTECTED_MEMBER = 1 << 4;
        public const int PROTECTED_MODEL_FORMSET_FORM = 1 << 5;
        public const int HOLDABLE = 1 << 6;
        public const int HELD = 1 << 7;
        public const int SUPPLEMENTED_MEMBER = 1 << 8;
        public const int CALCULATED_MEMBER = 1 << 9;
        public const int DATE_MEMBER = 1 << 10;
        public const int TIMESTAMP_MEMBER = 1 << 11;
        public const int INT_MEMBER = 1 << 12;
        public const int STRING_MEMBER = 1 << 13;
        public const int COMMITTED = 1 << 14;
        public const int CELL_COMMENT = 1 << 15;
        public const int CONTRIBUTING_COMMENT = 1 << 16;
        public const int WRITABLE_ROLLUP_NOT_WRITABLE = 1 << 17;

        private readonly int[,] _bits;

        public DataChunkAttributeMap(int rows, int columns)
        {
            _bits = new int[Math.Max(rows, 0), Math.Max(columns, 0)];
        }

        private bool inside(int row, int column)
        {
            return row >= 0 && column >= 0 && row < _bits.GetLength(0) && column < _bits.GetLength(1);
        }

        public int getBits(int row, int column) { return inside(row, column) ? _bits[row, column] : 0; }

        private int getBits(DataChunkCoordinate dc) { return dc == null ? 0 : getBits(dc.row, dc.column); }

        public void setBit(int row, int column, int bit)
        {
            if (inside(row, column))
                _bits[row, column] |= bit;
        }

        public void setBit(DataChunkCoordinate dc, int bit) { if (dc != null) setBit(dc.row, dc.column, bit); }

        public void clearBit(int row, int column, int bit)
        {
            if (inside(row, column))
                _bits[row, column] &= ~bit;
        }

        public bool isCalculatedMember(int bits) { return (bits & CALCULATED_MEMBER) != 0; }
        public bool isCalculatedMember(int row, int column) { return isCalculatedMember(getBits(row, column)); }
        public bool isCalculatedMember(DataChunkCoordinate dc) { return isCalculatedMember(getBits(dc)); }
        public bool isProtectedMember(int bits) { return (bits & PROTECTED_MEMBER) != 0; }
        public bool isProtectedModelFormsetForm(int bits) { return (bits & PROTECTED_MODEL_FORMSET_FORM) != 0; }
        public bool isHoldable(int bits) { return (bits & HOLDABLE) != 0; }
        public bool isHeld(int bits) { return (bits & HELD) != 0; }
        public bool isProtected(int bits) { return (bits & PROTECTED) != 0; }
        public bool isProtected(DataChunkCoordinate dc) { return isProtected(getBits(dc)); }
        public bool isSupplementedMember(int bits) { return (bits & SUPPLEMENTED_MEMBER) != 0; }
        public bool isSupplementedMember(DataChunkCoordinate dc) { return isSupplementedMember(getBits(dc)); }
        public bool isWritable(int bits) { return (bits & WRITABLE) != 0; }
        public bool isWritable(DataChunkCoordinate dc) { return isWritable(getBits(dc)); }
        public bool isReadProtectedMember(int bits) { return (bits & READ_PROTECTED_MEMBER) != 0; }
        public bool isReadProtectedMember(DataChunkCoordinate dc) { return isReadProtectedMember(getBits(dc)); }
        public bool isDateMember(int bits) { return (bits & DATE_MEMBER) != 0; }
        public bool isTimestampMember(int bits) { return (bits & TIMESTAMP_MEMBER) != 0; }
        public bool isIntMember(int bits) { return (bits & INT_MEMBER) != 0; }
        public bool isStringMember(int bits) { return (bits & STRING_MEMBER) != 0; }
        public bool isCommittedMember(int row, int column) { return (getBits(row, column) & COMMITTED) != 0; }
        public bool isCellComment(int bits) { return (bits & CELL_COMMENT) != 0; }
        public bool isContributingComment(int bits) { return (bits & CONTRIBUTING_COMMENT) != 0; }
        public bool isWritableRollUpNotWritable(DataChunkCoordinate dc) { return (getBits(dc) & WRITABLE_ROLLUP_NOT_WRITABLE) != 0; }
    }

    /// <summary>A cell of a view, relative to the view's top left cell, which is (1,1).</summary>
    public class ViewCoordinate
    {
        public static readonly ViewCoordinate Invalid = new ViewCoordinate(-1, -1);

        public int row;
        public int column;

        public ViewCoordinate(int row, int column)
        {
            this.row = row;
            this.column = column;
        }

        public bool isValid() { return row >= 1 && column >= 1; }

        public DataChunkCoordinate toDataChunkCoordinate(DataChunk dataChunk)
        {
            if (dataChunk == null || !isValid() || !dataChunk.contains(this))
                return DataChunkCoordinate.Invalid;
            return new DataChunkCoordinate(row - dataChunk.startRow, column - dataChunk.startColumn);
        }

        public DataChunkCoordinate toDataChunkCoordinate(View view)
        {
            Table table = view as Table;
            return table == null ? DataChunkCoordinate.Invalid : toDataChunkCoordinate(table.getDataChunk());
        }

        public DataChunkCoordinate toDataChunkCoordinate(Table table)
        {
            return toDataChunkCoordinate((View)table);
        }

        public override bool Equals(object obj)
        {
            ViewCoordinate o = obj as ViewCoordinate;
            return o != null && o.row == row && o.column == column;
        }

        public override int GetHashCode() { return row * 16411 + column; }

        public override string ToString() { return "(" + row + "," + column + ")"; }
    }

    /// <summary>A cell of the data chunk of a table (0-based within the data).</summary>
    public class DataChunkCoordinate
    {
        public static readonly DataChunkCoordinate Invalid = new DataChunkCoordinate(-1, -1);

        public int row;
        public int column;

        public DataChunkCoordinate(int row, int column)
        {
            this.row = row;
            this.column = column;
        }

        public bool isValid() { return row >= 0 && column >= 0; }

        /// <summary>The query result cell shown at this data cell (tuple of the row axis, tuple of the column axis).</summary>
        public QueryCoordinate toQueryCoordinate(Table table)
        {
            if (!isValid())
                return QueryCoordinate.Invalid;
            return table == null ? new QueryCoordinate(row, column) : table.getQueryCoordinate(this);
        }

        public ViewCoordinate toViewCoordinate(DataChunk dataChunk)
        {
            if (dataChunk == null || !isValid())
                return ViewCoordinate.Invalid;
            return new ViewCoordinate(row + dataChunk.startRow, column + dataChunk.startColumn);
        }

        public override bool Equals(object obj)
        {
            DataChunkCoordinate o = obj as DataChunkCoordinate;
            return o != null && o.row == row && o.column == column;
        }

        public override int GetHashCode() { return row * 16411 + column; }
    }
}
