// Client framework, model: spreads and adjustments. A spread takes a source value per line of the
// selection (the first cell of each row, or of each column) and distributes it over the line's other cells by
// a pattern of weights; SpreadItem computes the new values, the table's controller writes them back.
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>The patterns of weights a spread can use (the dialog lists them in this order).</summary>
    public enum SpreadPattern
    {
        EVEN = 0,
        P445,
        P454,
        P544,
        CUSTOM,
    }

    /// <summary>How custom weights are given: cell references, percentages or plain values.</summary>
    public enum SpreadCustomType
    {
        VALUE = 0,
        PERCENT,
        REF,
    }

    /// <summary>
    /// Results of spread and adjust checks. The order matters: the success codes come first, and every code from
    /// RETURN_INSUFFICIENT_SPREADER_CELLS on is an error (callers test with &gt;=).
    /// </summary>
    public enum SpreadReturnCode
    {
        unknown = 0,
        OK,
        RETURN_SUCCESS = OK,
        PREVIEWOK,
        RETURN_INSUFFICIENT_SPREADER_CELLS,
        RETURN_ADJUST_ERROR,
        RETURN_NO_ADJUST,
        RETURN_SPREAD_NON_CONTIGUOUS_TABLES,
        RETURN_MIDDLE_TIER_PENDING_CHANGE,
        PTD_BAL_SPREAD,
        PTD_STATBAL_SPREAD,
        YTD_STATFLOW_SPREAD,
        YTD_STATBAL_SPREAD,
        YTD_FLOW_SPREAD,
        YTD_BAL_SPREAD,
        FREQ_FAIL,
        NO_WRITE,
        NO_PROTECT,
        NO_READPROTECT,
        NO_SERVER_CM,
        NO_CLIENT_CM,
        UNKNOWN_ERROR,
        NO_CURRFREQ,
        MULTI_TABLES,
        AGGREGATED_MIX_DIMENSIONS,
        NOOVERWRITE,
        NOT_100,
        NO_SRC,
        NO_WRITE_SOURCE,
        SRCDESTROWSDIFF,
        SRCDESTCOLSDIFF,
        MULTISRCAREA,
        MULTIDESTAREA,
        MOREONE,
        NO_SOURCE,
        NO_TARGET,
        TOO_MANY_WEIGHTS,
        SRC_INVALID,
        TRG_INVALID,
        CELLREF_INVALID,
        NO_CUSTOM_WEIGHT,
        PENDING_RECORDS,
        NO_WRITE_EXCEL,
        EMPTY_XDOC,
    }

    /// <summary>The choices of the spread dialog.</summary>
    public class SpreadOptions
    {
        public string srcRangeStr;
        public string destRangeStr;
        public string weightRangeStr;
        /// <summary>Overwrite non-zero destination cells; the four options below say how.</summary>
        public bool spreadReplaceExisting;
        /// <summary>Add the spread amount to each cell's existing value.</summary>
        public bool spreadAddExisting;
        /// <summary>Add the existing destination values to the source before spreading.</summary>
        public bool spreadAddExistingSource;
        /// <summary>Replace the existing values.</summary>
        public bool spreadIgnoreExisting;
        /// <summary>Keep the non-zero cells and spread over the empty ones.</summary>
        public bool spreadKeepExisting;
        /// <summary>Leave calculated (not writeable) destination cells out.</summary>
        public bool spreadExcludeVC;
        public SpreadPattern spreadPattern = SpreadPattern.EVEN;
        public SpreadCustomType spreadCustomType = SpreadCustomType.VALUE;
        public double[] customValues;

        public SpreadOptions()
        {
        }

        /// <summary>The weights of the fixed patterns (4-4-5 and its turns); one weight for an even spread.</summary>
        public double[] getWeightsBasedOnPattern()
        {
            switch (spreadPattern)
            {
                case SpreadPattern.P445: return new double[] { 4, 4, 5 };
                case SpreadPattern.P454: return new double[] { 4, 5, 4 };
                case SpreadPattern.P544: return new double[] { 5, 4, 4 };
                case SpreadPattern.CUSTOM: return customValues ?? new double[] { 1 };
                default: return new double[] { 1 };
            }
        }

        /// <summary>Takes the weights from the cells of a range (read through the table's controller).</summary>
        public void setCellReferenceWeightRange(SpreadingHelperInterface shi, string rangeStr)
        {
            weightRangeStr = rangeStr;
            customValues = null;
            SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> dict;
            if (shi == null || !shi.getDictionaryFromRange(rangeStr, out dict) || dict == null)
                return;
            List<double> values = new List<double>();
            foreach (List<KeyValuePair<ViewCoordinate, object>> row in dict.Values)
            {
                foreach (KeyValuePair<ViewCoordinate, object> kvp in row)
                {
                    double d;
                    values.Add(CrossingWriteBack.toDouble(kvp.Value, out d) ? d : 0);
                }
            }
            customValues = values.ToArray();
        }

        public SpreadOptions copy()
        {
            SpreadOptions so = (SpreadOptions)MemberwiseClone();
            if (customValues != null)
                so.customValues = (double[])customValues.Clone();
            return so;
        }
    }

    /// <summary>
    /// What the spread dialog hands the sheet's cell range selector: the spread, its options and helper, the range
    /// text being picked and which of the dialog's ranges it is.
    /// </summary>
    public class CellRangeSelectorData : CellSelectorData
    {
        public SpreadItem si;
        public SpreadOptions so;
        public SpreadingHelperInterface shi;
        public System.Text.StringBuilder sbCellRange;
        public PririTor.RangeChangeType rct;

        public CellRangeSelectorData()
        {
        }
    }

    /// <summary>How an adjustment changes the selected values.</summary>
    public enum AdjustType
    {
        perCent = 0,
        PERCENT = perCent,
        offset,
    }

    /// <summary>The choices of the adjust dialog: by a percentage or by an amount, spread proportionally or not.</summary>
    public class AdjustData
    {
        public AdjustType adjustType = AdjustType.perCent;
        public double adjustValue;
        public bool adjustProportional;

        public AdjustData()
        {
        }
    }
}

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>What the spread and adjust dialogs ask of the table they were opened on (TableController implements it).</summary>
    public interface SpreadingHelperInterface
    {
        void displaySpreadReturnCode(SpreadReturnCode src);
        void processSpreadData(SpreadItem si, List<List<KeyValuePair<ViewCoordinate, double>>> destResultList);
        bool getDictionaryFromRange(string rangeStr, out SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> destDict);
        void setSpreadSelectedArea(string srcRangeStr, string destRangeStr);
        string[][] previewSpreadData(List<List<KeyValuePair<ViewCoordinate, double>>> destResultList);
        string getRangeAsString(string orignalRangeStr, List<KeyValuePair<ViewCoordinate, object>> rangeList);
        SpreadReturnCode processAdjustmentChange(WriteBackResponseHandler wbrh, bool performWrite, AdjustData adj, out double selectedAreaValue, out double adjustedAreaValue);
    }

    /// <summary>
    /// One spread over a selection of a table's data cells. The selection comes as rows of (coordinate, value);
    /// each line (a row when spreading horizontally, a column when vertically) has a source cell, its first, and
    /// destination cells, the rest. The source may also be given separately: one cell for all lines, or one per
    /// line.
    /// </summary>
    public class SpreadItem
    {
        public enum SpreadDirection
        {
            HORIZONTAL = 0,
            HORIZ_SPLIT,
            VERT_SPLIT,
            VERTICAL,
        }

        private readonly Table _table;
        private List<KeyValuePair<ViewCoordinate, object>> _selection;
        private List<KeyValuePair<ViewCoordinate, object>> _source;
        private bool _sourceGiven;
        private SpreadDirection _direction;
        private SpreadOptions _previousOptions;
        private double _finalPercent;

        /// <summary>
        /// selection: the cells of the selection by view row; cells: the same cells as read for the source (used
        /// when the first is empty); previous: the options of the last spread, if any.
        /// </summary>
        public SpreadItem(Table table, SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> selection,
            SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> cells, SpreadOptions previous)
        {
            _table = table;
            _selection = flatten(selection != null && selection.Count > 0 ? selection : cells);
            _previousOptions = previous != null ? previous.copy() : new SpreadOptions();
            _direction = naturalDirection();
            deriveSource();
        }

        public SpreadOptions getPreviousSpreadOptions()
        {
            return _previousOptions;
        }

        public SpreadDirection getSpreadDirection()
        {
            return _direction;
        }

        public List<KeyValuePair<ViewCoordinate, object>> getSourceRange()
        {
            return _source;
        }

        /// <summary>The sum of the percentages of the last check with percentage weights.</summary>
        public double getFinalPercent()
        {
            return _finalPercent;
        }

        /// <summary>Checks the selection can be spread in the given direction.</summary>
        public SpreadReturnCode isValid(SpreadDirection direction)
        {
            if (_selection.Count == 0)
                return SpreadReturnCode.NO_TARGET;
            if (_source.Count == 0)
                return SpreadReturnCode.NO_SOURCE;
            List<List<KeyValuePair<ViewCoordinate, object>>> lines = destinationLines(direction);
            if (lines.Count == 0 || lines.All(l => l.Count == 0))
                return SpreadReturnCode.NO_TARGET;
            if (_source.Count != 1 && _source.Count != lines.Count)
                return isHorizontal(direction) ? SpreadReturnCode.SRCDESTROWSDIFF : SpreadReturnCode.SRCDESTCOLSDIFF;
            return SpreadReturnCode.RETURN_SUCCESS;
        }

        /// <summary>A time pattern (4-4-5 ...) left from a previous spread falls back to even when the lines don't cross time.</summary>
        public void adjustPreviousSpreadPattern()
        {
            SpreadPattern p = _previousOptions.spreadPattern;
            if ((p == SpreadPattern.P445 || p == SpreadPattern.P454 || p == SpreadPattern.P544) && !moreThanOneTimeInSpreadDirection())
                _previousOptions.spreadPattern = SpreadPattern.EVEN;
        }

        /// <summary>True when the cells along the spread direction belong to more than one time member.</summary>
        public bool moreThanOneTimeInSpreadDirection()
        {
            if (_table == null)
                return false;
            Hierarchy time = null;
            try
            {
                time = _table.getQuery().cube.getTimeHierarchy();
            }
            catch (Exception)
            {
            }
            if (time == null)
                return false;
            foreach (List<KeyValuePair<ViewCoordinate, object>> line in allLines(_direction))
            {
                HashSet<int> members = new HashSet<int>();
                foreach (KeyValuePair<ViewCoordinate, object> kvp in line)
                {
                    TupleHM[] tuples = _table.getQueriedCrossing(kvp.Key, false);
                    if (tuples == null)
                        continue;
                    foreach (TupleHM t in tuples)
                    {
                        if (t != null && t.hierarchy != null && t.member != null && t.hierarchy.Id == time.Id)
                            members.Add(t.member.Id);
                    }
                }
                if (members.Count > 1)
                    return true;
            }
            return false;
        }

        public bool srcCellsContainVC()
        {
            return _source.Any(kvp => isVC(kvp.Key));
        }

        public bool destCellsContainVC()
        {
            return destinationLines(_direction).Any(l => l.Any(kvp => isVC(kvp.Key)));
        }

        /// <summary>A source cell that is a writeable roll-up: writing it makes the server allocate it.</summary>
        public bool isSpreadImplicitAllocation(ViewCoordinate vcoord)
        {
            return _table != null && _table.getCellWriteability(vcoord) == Model.Constants.MemberWriteability.RollUpAllowed;
        }

        /// <summary>The user typed another source range; true when it was taken.</summary>
        public bool userInitiatedSourceChange(SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> dict)
        {
            List<KeyValuePair<ViewCoordinate, object>> cells = flatten(dict);
            if (cells.Count == 0)
                return false;
            _source = cells;
            _sourceGiven = true;
            return true;
        }

        /// <summary>The user typed another destination range; true when it was taken.</summary>
        public bool userInitiatedDestChange(SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> dict)
        {
            List<KeyValuePair<ViewCoordinate, object>> cells = flatten(dict);
            if (cells.Count == 0)
                return false;
            _selection = cells;
            _direction = naturalDirection();
            if (!_sourceGiven)
                deriveSource();
            return true;
        }

        /// <summary>
        /// The user chose horizontal or vertical; only a selection of several rows and columns can turn. True when
        /// the direction changed.
        /// </summary>
        public bool userInitiatedDirectionChange(SpreadDirection direction)
        {
            if (_direction == SpreadDirection.HORIZONTAL || _direction == SpreadDirection.VERTICAL)
                return false;
            SpreadDirection d = isHorizontal(direction) ? SpreadDirection.HORIZ_SPLIT : SpreadDirection.VERT_SPLIT;
            if (d == _direction)
                return false;
            _direction = d;
            if (!_sourceGiven)
                deriveSource();
            return true;
        }

        /// <summary>
        /// Computes the new destination values, one list per line. In preview only the computation is done;
        /// otherwise the options are kept for a repeat spread.
        /// </summary>
        public SpreadReturnCode validateSpreadOverCells(SpreadOptions so, out List<List<KeyValuePair<ViewCoordinate, double>>> destResultList, bool preview)
        {
            destResultList = null;
            if (so == null)
                so = _previousOptions;
            SpreadReturnCode rc = isValid(_direction);
            if (rc != SpreadReturnCode.OK)
                return rc;

            List<List<KeyValuePair<ViewCoordinate, object>>> lines = destinationLines(_direction);
            if (so.spreadExcludeVC)
                lines = lines.Select(l => l.Where(kvp => !isVC(kvp.Key)).ToList()).ToList();
            else if (lines.Any(l => l.Any(kvp => isVC(kvp.Key))))
                return SpreadReturnCode.TRG_INVALID;
            if (lines.All(l => l.Count == 0))
                return SpreadReturnCode.RETURN_INSUFFICIENT_SPREADER_CELLS;

            double[] pattern;
            rc = weights(so, lines.Max(l => l.Count), out pattern);
            if (rc != SpreadReturnCode.OK)
                return rc;

            List<List<KeyValuePair<ViewCoordinate, double>>> result = new List<List<KeyValuePair<ViewCoordinate, double>>>();
            if (_source.Count == 1 && lines.Count > 1)
            {
                // one source for the whole destination: spread over all its cells in line order
                List<KeyValuePair<ViewCoordinate, object>> all = lines.SelectMany(l => l).ToList();
                List<KeyValuePair<ViewCoordinate, double>> spread;
                rc = spreadLine(so, value(_source[0].Value), all, pattern, out spread);
                if (rc != SpreadReturnCode.OK)
                    return rc;
                int k = 0;
                foreach (List<KeyValuePair<ViewCoordinate, object>> l in lines)
                {
                    result.Add(spread.GetRange(k, l.Count));
                    k += l.Count;
                }
            }
            else
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    List<KeyValuePair<ViewCoordinate, double>> spread;
                    rc = spreadLine(so, value(_source[_source.Count == 1 ? 0 : i].Value), lines[i], pattern, out spread);
                    if (rc != SpreadReturnCode.OK)
                        return rc;
                    result.Add(spread);
                }
            }
            // the preview shows the held cells; they are not written
            if (!preview)
                result = result.Select(l => l.Where(kvp => !isHeld(kvp.Key)).ToList()).ToList();
            result.RemoveAll(l => l.Count == 0);
            destResultList = result;
            if (!preview)
                _previousOptions = so.copy();
            return SpreadReturnCode.OK;
        }

        private SpreadReturnCode weights(SpreadOptions so, int maxCells, out double[] pattern)
        {
            pattern = null;
            _finalPercent = 0;
            if (so.spreadPattern != SpreadPattern.CUSTOM)
            {
                pattern = so.getWeightsBasedOnPattern();
                return SpreadReturnCode.OK;
            }
            if (so.spreadCustomType == SpreadCustomType.REF && (so.customValues == null || so.customValues.Length == 0))
                return string.IsNullOrEmpty(so.weightRangeStr) ? SpreadReturnCode.NO_CUSTOM_WEIGHT : SpreadReturnCode.CELLREF_INVALID;
            if (so.customValues == null || so.customValues.Length == 0)
                return SpreadReturnCode.NO_CUSTOM_WEIGHT;
            if (so.customValues.Any(w => w < 0 || double.IsNaN(w)))
                return SpreadReturnCode.NO_CUSTOM_WEIGHT;
            if (so.customValues.Length > maxCells)
                return SpreadReturnCode.TOO_MANY_WEIGHTS;
            if (so.spreadCustomType == SpreadCustomType.PERCENT)
            {
                _finalPercent = Math.Round(so.customValues.Sum(), 6);
                if (so.customValues.Length != maxCells || _finalPercent != 100)
                    return SpreadReturnCode.NOT_100;
            }
            if (so.customValues.Sum() == 0)
                return SpreadReturnCode.NO_CUSTOM_WEIGHT;
            pattern = so.customValues;
            return SpreadReturnCode.OK;
        }

        /// <summary>Distributes one source amount over one line of cells, the pattern repeated along the line.</summary>
        private SpreadReturnCode spreadLine(SpreadOptions so, double source, List<KeyValuePair<ViewCoordinate, object>> cells,
            double[] pattern, out List<KeyValuePair<ViewCoordinate, double>> spread)
        {
            spread = new List<KeyValuePair<ViewCoordinate, double>>();
            if (cells.Count == 0)
                return SpreadReturnCode.OK;
            if (double.IsNaN(source))
                return SpreadReturnCode.NO_SRC;

            double[] existing = cells.Select(c => value(c.Value)).ToArray();
            // a held cell keeps its value: the others take the amount less it
            bool[] held = cells.Select(c => isHeld(c.Key)).ToArray();
            bool anyNonZero = existing.Where((e, i) => !held[i]).Any(e => !double.IsNaN(e) && e != 0);
            if (anyNonZero && !so.spreadReplaceExisting)
                return SpreadReturnCode.NOOVERWRITE;

            bool keep = so.spreadReplaceExisting && so.spreadKeepExisting;
            double amount = source;
            if (so.spreadReplaceExisting && so.spreadAddExistingSource)
                amount += existing.Where(e => !double.IsNaN(e)).Sum();
            if (keep)
                amount -= existing.Where(e => !double.IsNaN(e)).Sum();
            else
                amount -= existing.Where((e, i) => held[i] && !double.IsNaN(e)).Sum();

            double[] w = new double[cells.Count];
            for (int i = 0; i < w.Length; i++)
            {
                bool kept = keep && !double.IsNaN(existing[i]) && existing[i] != 0;
                w[i] = kept || held[i] ? 0 : pattern[i % pattern.Length];
            }
            double total = w.Sum();
            if (total == 0)
                return SpreadReturnCode.RETURN_INSUFFICIENT_SPREADER_CELLS;

            for (int i = 0; i < cells.Count; i++)
            {
                double e = double.IsNaN(existing[i]) ? 0 : existing[i];
                double v;
                if ((keep || held[i]) && w[i] == 0)
                    v = e;
                else
                {
                    v = amount * w[i] / total;
                    if (so.spreadReplaceExisting && so.spreadAddExisting)
                        v += e;
                }
                spread.Add(new KeyValuePair<ViewCoordinate, double>(cells[i].Key, v));
            }
            return SpreadReturnCode.OK;
        }

        private static double value(object o)
        {
            double d;
            return CrossingWriteBack.toDouble(o, out d) ? d : (o == null ? 0 : double.NaN);
        }

        /// <summary>A calculated cell: one that the table won't take spread values into.</summary>
        private bool isVC(ViewCoordinate vc)
        {
            return _table != null && !_table.isCellSpreadable(vc);
        }

        private bool isHeld(ViewCoordinate vc)
        {
            return _table != null && (_table.isFormHeld(vc) || _table.isFormsetHeld(vc));
        }

        private static bool isHorizontal(SpreadDirection d)
        {
            return d == SpreadDirection.HORIZONTAL || d == SpreadDirection.HORIZ_SPLIT;
        }

        private SpreadDirection naturalDirection()
        {
            int rows = _selection.Select(c => c.Key.row).Distinct().Count();
            int cols = _selection.Select(c => c.Key.column).Distinct().Count();
            if (rows <= 1)
                return SpreadDirection.HORIZONTAL;
            if (cols <= 1)
                return SpreadDirection.VERTICAL;
            return SpreadDirection.HORIZ_SPLIT;
        }

        /// <summary>The lines of the selection along the direction, each in order.</summary>
        private List<List<KeyValuePair<ViewCoordinate, object>>> allLines(SpreadDirection d)
        {
            if (isHorizontal(d))
                return _selection.GroupBy(c => c.Key.row).OrderBy(g => g.Key).Select(g => g.OrderBy(c => c.Key.column).ToList()).ToList();
            return _selection.GroupBy(c => c.Key.column).OrderBy(g => g.Key).Select(g => g.OrderBy(c => c.Key.row).ToList()).ToList();
        }

        /// <summary>The lines without the source cells.</summary>
        private List<List<KeyValuePair<ViewCoordinate, object>>> destinationLines(SpreadDirection d)
        {
            return allLines(d).Select(l => l.Where(c => !_source.Any(s => s.Key.row == c.Key.row && s.Key.column == c.Key.column)).ToList()).ToList();
        }

        private void deriveSource()
        {
            _source = allLines(_direction).Where(l => l.Count > 0).Select(l => l[0]).ToList();
        }

        private static List<KeyValuePair<ViewCoordinate, object>> flatten(SortedDictionary<int, List<KeyValuePair<ViewCoordinate, object>>> dict)
        {
            List<KeyValuePair<ViewCoordinate, object>> ret = new List<KeyValuePair<ViewCoordinate, object>>();
            if (dict != null)
            {
                foreach (List<KeyValuePair<ViewCoordinate, object>> row in dict.Values)
                    ret.AddRange(row);
            }
            return ret;
        }
    }
}
