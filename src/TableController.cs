/*
 * Drives a table rendered on a worksheet. The constructor takes a snapshot of the table's query
 * version and registers named verb handlers in delegatesByName, so a verb string looked up there
 * runs the matching action method. hasDirtyTable compares against that snapshot and
 * updateQueryVersion refreshes it. Highlight requests are stored as CellHiliteInfo entries and
 * later removed by crossing code, and the table is told through OnCrossingsUnhilited.
 * Calculated-member formulas are built one rendering block at a time: the public
 * getCalculatedMemberFormulas sizes a member-by-cell grid, and its private overload parses the
 * formula template, resolves each parameter by method type for every visible cell, and writes the
 * formatted formula or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Resources;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using SAS.FM.ExcelAddin;
using System.Collections;
using System.Drawing;
using SAS.FM.Common;
using SAS.Shared.MSOffice;
using System.Windows.Media;
using System.Xml.Serialization;

namespace PririTor
{
    public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
    {
        /// <summary>
        /// Name patterns with a {0} placeholder, one for comment indicators and one for
        /// contributing-comment indicators.
        /// </summary>
        private const string COMMENT_INDICATOR_NAME = "Comment_{0}";
        private const string CONTRIBUTING_COMMENT_INDICATOR_NAME = "ContributingComment_{0}";
        public SlicerCombo[] slicerCombos;

        private List<Excel.Shape> _shapes = new List<Excel.Shape>();
        private Excel.Shape[] _sortShapes;
        private TableButton[] _tableButtons;
        private int _hDragSourceIdx = -1;
        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing or reading this flag when the controller is
        /// serialized.
        /// </summary>
        [XmlIgnore]
        public bool dragDropFinished;
        private ResourceManager _rmT;
        private List<Excel.Range> _slicerValidationRanges = new List<Excel.Range>();
        private bool _seeded;
        private List<Excel.Range> _calculatedMemberValidationRanges = new List<Excel.Range>();
        private UIPoint _uiPoint;
        private CalculatedMemberFormulaCellSelector _cmfcs;
        private CellRangeSelector _crs;
        private DataFilterExcelSelector _dfes;
        /// <summary>
        /// Highlight requests recorded by hilightCrossings. unhilightCrossings removes crossings
        /// from each entry, and unhilightAllCrossings empties the list.
        /// </summary>
        private List<CellHiliteInfo> cellHiliteInfoObjects = new List<CellHiliteInfo>();
        private PerfTimer ptSmallRange;
        private PerfTimer ptRangeFetch;
        private PerfTimer ptCollapseEnabled;
        private PerfTimer ptExpandEnabled;
        private PerfTimer ptRowMerge;
        private PerfTimer ptRowIndent;
        private PerfTimer ptRowDrillable;
        private PerfTimer ptColumnDrillable;
        private PerfTimer ptColumnMerge;
        private PerfTimer ptExcel;
        private PerfTimer ptFormatMemberStyleOrig;
        private PerfTimer ptFormatMemberStyle;
        /// <summary>
        /// Maps verb names to handler methods. addVerbDelegates fills it once from the constructor,
        /// so a verb string can be dispatched by a lookup.
        /// </summary>
        public Dictionary<string, verbFunction> delegatesByName = new Dictionary<string, verbFunction>();
        private Hierarchy _hDragSource;
        private QueryChunk _hDragSourceChunk;
        private Chunk _hDragSourceDataChunk;
        private SpreadItem _spreadItem;
        public AdjustData adjustData;
        private List<ViewCoordinate> _changedVCoords = new List<ViewCoordinate>();
        private Excel.Range _filterValidationRange;
        private Excel.Range _rankValidationRange;
        private const int defaultLimitRangesToCombine = 30;
        private ExcelRangeHelper _erhDataChunkRenderCalculatedMembers;
        private RenderStyleClasses _rsc;
        private Excel.Range _adjustSelectedRange;
        /// <summary>
        /// Starts as an empty array rather than null, so its Length can be read before any rows are
        /// assigned.
        /// </summary>
        private int[] _suppDrillThruRows = new int[0];
        private Dictionary<string, int> _dictNans = new Dictionary<string, int>();

        public event FMTableDelegate BeforeRefreshFromTable;
        public event FMTableDelegate AfterRefreshFromTable;
        /// <summary>
        /// Excluded from XML serialization. The property only wraps _tableButtons.
        /// </summary>
        [XmlIgnore]
        public TableButton[] tableButtons { get { return _tableButtons; } set { _tableButtons = value; } }

        /// <summary>
        /// Snapshot of the table's query version, taken in the constructor. hasDirtyTable reads its
        /// current flag and updateQueryVersion refreshes it. Its obj.table must be this
        /// controller's view; otherwise both methods log and report a dirty state.
        /// </summary>
        private Version<Table.TableQueryVersion> _tableQueryVersion;

        public TableController(View view, Controller parent, bool dirtyTable)
            : base(view, parent)
        {
            // Translated strings are read from the PririTor.Translate resources embedded in this
            // class's assembly.
            _rmT = new ResourceManager("PririTor.Translate", this.GetType().Assembly);
            _tableQueryVersion = ((Table)view).getQueryVersion(true);
            // When the caller says the table is not dirty, update() runs at once so the snapshot
            // starts in step with the query. For a dirty table the snapshot keeps the state it was
            // fetched with.
            if (!dirtyTable)
            {
                _tableQueryVersion.update();
            }
            addVerbDelegates();
        }

        /// <summary>
        /// Adds entries to the map of translated verbs to methods.
        /// Called by the TableController constructor.
        /// </summary>
        private void addVerbDelegates()
        {
            // Each key is a verb name and each value is a handler with the verbFunction signature.
            // Some keys differ from their handler names, for example Spread runs EnhancedSpread
            // and Filter runs createFilter, so callers must use the key. Dictionary.Add throws on
            // a duplicate key, so each verb appears once and this method may run only once per
            // controller.
            delegatesByName.Add("ExecuteActions", ExecuteActions);
            delegatesByName.Add("CopyTable", CopyTable);
            delegatesByName.Add("CreateChart", CreateChart);
            delegatesByName.Add("AdjustValues", AdjustValues);
            delegatesByName.Add("Spread", EnhancedSpread);
            delegatesByName.Add("RepeatSpread", RepeatSpread);
            delegatesByName.Add("Unassign", Unassign);
            delegatesByName.Add("Allocate", Allocate);
            delegatesByName.Add("AllocationWeighting", AllocationWeighting);
            delegatesByName.Add("Reallocate", Reallocate);
            delegatesByName.Add("ReallocateTable", ReallocateTable);
            delegatesByName.Add("SaveModifications", SaveModifications);
            delegatesByName.Add("RemoveModifications", RemoveModifications);
            delegatesByName.Add("RemoveAllModifications", RemoveAllModifications);
            delegatesByName.Add("tableProperties", ShowTableProperties);
            delegatesByName.Add("ShowCellInformation", ShowCellInformation);
            delegatesByName.Add("ShowDetails", ShowDetails);
            delegatesByName.Add("ShowCalculatedMembers", ShowCalculatedMembers);
            delegatesByName.Add("ShowMembers", ShowMembers);
            delegatesByName.Add("FormatMembers", FormatMembers);
            delegatesByName.Add("FilterMembers", FilterMembers);
            delegatesByName.Add("UnfilterMembers", UnfilterMembers);
            delegatesByName.Add("Pivot", Pivot);
            delegatesByName.Add("ProtectCell", ProtectCell);
            delegatesByName.Add("UnprotectCell", UnprotectCell);
            delegatesByName.Add("HoldCell", HoldCell);
            delegatesByName.Add("UnholdCell", UnholdCell);
            delegatesByName.Add("EditSupplementalMember", EditSupplementalMember);
            delegatesByName.Add("InsertSupplementalMember", InsertSupplementalMember);
            delegatesByName.Add("DeleteSupplementalMember", DeleteSupplementalMember);
            delegatesByName.Add("CopyDetailValues", CopyDetailValues);
            delegatesByName.Add("PasteDetailValues", PasteDetailValues);
            delegatesByName.Add("Filter", createFilter);
            delegatesByName.Add("Rank", rank);
            delegatesByName.Add("RemoveRank", removeRank);
            delegatesByName.Add("RemoveFilters", removeFilter);
        }

        //tracking methods immediately below

        public bool hasDirtyTable()
        {
            // A missing snapshot, or one that belongs to another table, is logged and treated as
            // dirty, so the caller refreshes instead of relying on the snapshot. Otherwise the
            // table is dirty exactly when the snapshot is not current.
            if ((_tableQueryVersion == null) || (_tableQueryVersion.obj.table != view))
            {
                Global.DebugMessage("TableQueryVersion is null or isn't for the right Table.  This should not happen!", Global.DebugMessageLevel.LOW);
                return true;
            }
            return !_tableQueryVersion.current;
        }

        internal bool updateQueryVersion()
        {
            // Uses the same guard as hasDirtyTable: with no usable snapshot it logs and returns
            // true without updating anything. Otherwise the result is whatever update() returns.
            if ((_tableQueryVersion == null) || (_tableQueryVersion.obj.table != view))
            {
                Global.DebugMessage("TableQueryVersion is null or isn't for the right Table.  This should not happen!", Global.DebugMessageLevel.LOW);
                return true;
            }
            return _tableQueryVersion.update();
        }
        
        /// <summary>
        /// Returns the Current CalculatedMember Table Value for the given view Coordinate.
        /// </summary>
        public object getCalculatedMemberValue(ViewCoordinate vCoordCM)
        {
            // View coordinates are one-based offsets from the table's anchor cell (row, column).
            // With row 5 and column 3, view coordinate (1,1) maps to sheet cell (5,3) and (2,4)
            // maps to (6,6). The value is read live from the sheet, so it reflects what the cell
            // currently holds.
            int r = vCoordCM.row + row - 1;
            int c = vCoordCM.column + column - 1;
            object obj= ExcelRangeHelper.getValue(((Excel._Worksheet)getWorksheet()).Cells[r, c]);
            return obj; 
        }



        /// <summary>
        /// Hilights the given set of crossings.
        /// </summary>
        public void hilightCrossings(List<Crossing> crossings, System.Drawing.Color hilightColor)
        {
            // Only records the request and paints nothing. The crossings list is stored by
            // reference, so when unhilightCrossings removes entries later, the caller's list
            // changes too.
            CellHiliteInfo crossingsInfo = new CellHiliteInfo();
            crossingsInfo.crossings = crossings;
            crossingsInfo.hiliteColor = hilightColor;
            cellHiliteInfoObjects.Add(crossingsInfo);
        }

        /// <summary>
        /// Unhilights all crossings.
        /// </summary>
        public void unhilightAllCrossings()
        {
           // Drops every stored highlight request. Unlike unhilightCrossings, it raises no event.
           cellHiliteInfoObjects.Clear();
        }

        /// <summary>
        /// Unhilights the given crossings.
        /// </summary>
        public void unhilightCrossings(List<TupleHM[]> tupleList)
        {
            // Does nothing, and raises no event, when the view is not a Table or has no query.
            Table table = view as Table;
            if (table != null && table.getQuery() != null)
            {
                // Members whose hierarchy's dimension type id appears among
                // getAvailableHierarchies(false) are stripped from each tuple, so each crossing
                // code is built from the remaining members only.
                Hierarchy[] contributingHierarchies = table.getQuery().getAvailableHierarchies(false);
                List<int> dimIDs = null;
                List<string> crossingCodes = new List<string>();
                if (contributingHierarchies != null && contributingHierarchies.Count() > 0)
                    dimIDs = contributingHierarchies.Select(i => i.dimensionTypeId).ToList();
                foreach (TupleHM[] thms in tupleList)
                {
                    // Null or empty tuples are skipped and contribute no code.
                    if (thms == null || thms.Count() == 0)
                        continue;
                    List<TupleHM> trimmedTHMs = thms.ToList();
                    if (dimIDs != null)
                        trimmedTHMs.RemoveAll(i => dimIDs.Contains(i.hierarchy.dimensionTypeId));                    
                    crossingCodes.Add(new Crossing(trimmedTHMs.ToArray(), table.getQuery()).crossingCodes);
                }
                // Crossings are matched by their crossingCodes string, so every stored crossing
                // with an equal code, duplicates included, is removed from every highlight entry.
                foreach (CellHiliteInfo cellHiliteInfo in cellHiliteInfoObjects)
                    cellHiliteInfo.crossings.RemoveAll(i => crossingCodes.Contains(i.crossingCodes));                
                // Listeners receive every code built above, even codes that matched no stored
                // crossing.
                table.OnCrossingsUnhilited(this, new CrossingsUnhilitedEventArgs(crossingCodes));
            }
        }

        /// <summary>
        /// Selects the cells of the given crossing.
        /// </summary>
        public bool selectCrossing(Crossing crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode cqm, bool removeEquivalents)
        {
            ((Excel._Worksheet)getWorksheet()).Activate();
            // The worksheet is activated just before this because Excel only selects ranges on the
            // active sheet. Each range found is selected and activated in turn, so when several
            // come back only the last one stays selected. Returns false and selects nothing when
            // no range is found.
            Excel.Range[] restult = getRangeFromCrossing(crossing, cqm, removeEquivalents);
            if (restult != null && restult.Length > 0)
            {
                foreach (Excel.Range r in restult)
                {
                    r.Select();
                    r.Activate();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if table is present on currently activated worksheet.
        /// </summary>
        public bool isTableOnActiveWorksheet()
        {
            // The using block disposes the active-sheet wrapper. Sheets are compared by name with
            // string.Equals, which is ordinal and case-sensitive.
            using (ExcelTypeWrapper<Excel.Worksheet> activeSheet = getBookController().workbook.eoa_ActiveSheet())
                return getWorksheet().Name.Equals(activeSheet.excelObject.Name);
        }

        /// <summary>
        /// Contains generic code for retrieving the formulas for all cells belonging
        /// to a given CalculatedMember rendering block.
        /// If this method returns null, this indicates that the entire calculated member is to be considered outdated.
        /// </summary>
        public string[,] getCalculatedMemberFormulas(string formulaTemplate, QueryChunk qc, 
            int hidx, int[] midxs, bool[] frowsA, bool[] fcolsA, bool ignoreRowFilter, bool ignoreColumnFilter)
        {
            // Builds a grid with one row per rendered member (or per visible column for the slicer
            // chunk) and one column per visible cell along the other axis, then fills each row
            // through the private overload. Example for a row chunk: midxs {4,7} and fcolsA
            // {true,false,true,true,false} with ignoreColumnFilter false give a 2-by-3 grid, with
            // row 0 for member 4 and row 1 for member 7. A null entry marks a cell whose formula
            // could not be resolved.
            Query query = ((Table)view).getQuery();

            string[,] formulas;
            int renderedIdx = 0;
            ArrayList dcidxs = new ArrayList();
            // For the slicer chunk, the grid's first dimension comes from the visible columns
            // rather than from midxs. Every row uses midxs[0] and passes its column index as the
            // rendered index. Example: fcolsA {true,false,true} and frowsA {true,true,false,true}
            // with no ignore flags give dcidxs {0,2} and a 2-by-3 grid.
            if (query.slicerQueryChunk == qc)
            {
                bool[] hilde = fcolsA;
                bool ignoreFilter = ignoreColumnFilter;
                int numB = hilde.Length;
                for (int b = 0; b < numB; b++)
                {
                    if (ignoreFilter || hilde[b])
                    {
                        dcidxs.Add(b);
                    }
                }
                hilde = frowsA;
                ignoreFilter = ignoreRowFilter;
                numB = hilde.Length;
                renderedIdx = 0;
                for (int b = 0; b < numB; b++)
                {
                    if (ignoreFilter || hilde[b])
                    {
                        renderedIdx++;
                    }
                }

                formulas = new string[dcidxs.Count, renderedIdx];
                for (int n = 0; n < dcidxs.Count; n++)
                {
                    getCalculatedMemberFormulas(formulaTemplate, qc, hidx, midxs[0], frowsA, fcolsA, ignoreRowFilter, ignoreColumnFilter, formulas, n, (int)dcidxs[n]);
                }
            }
            else
            {
                // A row chunk's cells run across the columns, so the column flags and the column
                // ignore switch decide the grid width. Any other chunk uses the row flags.
                bool[] hilde = (query.rowQueryChunk == qc) ? fcolsA : frowsA;
                bool ignoreFilter = (query.rowQueryChunk == qc) ? ignoreColumnFilter : ignoreRowFilter;
                int numB = hilde.Length;
                for (int b = 0; b < numB; b++)
                {
                    if (ignoreFilter || hilde[b])
                    {
                        renderedIdx++;
                    }
                }

                formulas = new string[midxs.Length, renderedIdx];
                for (int n = 0; n < midxs.Length; n++)
                {
                    // Here midxs[n] serves both as the member index and as its rendered index.
                    getCalculatedMemberFormulas(formulaTemplate, qc, hidx, midxs[n], frowsA, fcolsA, ignoreRowFilter, ignoreColumnFilter, formulas, n, midxs[n]);
                }
            }
            return formulas;
        }

        /// <summary>
        /// Gets the formulas for the given calculated member and for the given index.  See main calculated member method for more details.
        /// </summary>
        private void getCalculatedMemberFormulas(string formulaTemplate, QueryChunk qc,
            int hidx, int midx, bool[] frowsA, bool[] fcolsA, bool ignoreRowFilter, bool ignoreColumnFilter,
            string[,] formulas, int formulasIdx, int renderedIdx)
        {
            // Fills row formulasIdx of the grid for member midx. Visible cells along the other
            // axis are walked in order. numF counts only visible cells and indexes the grid, while
            // b stays the unfiltered position handed to the resolvers. Each cell starts as the
            // parsed template, and when parameters were parsed, each one is resolved for that cell
            // and the template is formatted with them.
            bool[] hilde = (((Table)view).getQuery().rowQueryChunk == qc) ? fcolsA : frowsA;
            bool ignoreFilter = (((Table)view).getQuery().rowQueryChunk == qc) ? ignoreColumnFilter : ignoreRowFilter;

            int numB = hilde.Length;
            int numHiliteF = 0;
            for (int b = 0; b < numB; b++)
            {
                if (ignoreFilter || hilde[b])
                {
                    numHiliteF++;
                }
            }

            BookController bookController = getBookController();

            #region parse appropriate template
            string methodName = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName;
            string template = null;
            int[] parmTypes = null;

            // The switch below maps indexes 0 to 6 of this array to enumeration values, so adding
            // an entry here also needs a new case there.
            string[] formulaTypeParse = { // Order must match FMSClientCalculatedMemberFormula enumeration
                methodName + Constants.FMSOpenParen,
                Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmValue,
                Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmCode,
                Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmProperty,
                Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmRate,
                Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmXRate,
                Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmCXRate
            };

            ArrayList parmValues = null;
            // A parse failure is logged and swallowed. parmValues and template then stay null, so
            // every visible cell in this row ends up null.
            try
            {
                parmValues = FormulaUtils.parseFormula(formulaTemplate, formulaTypeParse, bookController, getWorksheet(), out template, true, out parmTypes);
            }
            catch (Exception e)
            {
                Global.DebugMessage("Could not parse CM formula " + formulaTemplate + ".  Error returned was: " + e, Global.DebugMessageLevel.MEDIUM);
            }
 
           Constants.FMSClientCalculatedMemberFormula[] clientFormulaTypes = null;
            // Any type index outside 0 to 6 becomes UnknownFormulaMethod. Such parameters resolve
            // to null and are left out of the formatted argument list.
            if (parmTypes != null && parmTypes.Length > 0)
            {
                clientFormulaTypes = new Constants.FMSClientCalculatedMemberFormula[parmTypes.Length];
                for (int cmi=0; cmi < parmTypes.Length; cmi++)
                {
                    Constants.FMSClientCalculatedMemberFormula val = Constants.FMSClientCalculatedMemberFormula.Member;
                    switch (parmTypes[cmi])
                    {
                        case 0:
                            val = Constants.FMSClientCalculatedMemberFormula.Member;
                            break;
                        case 1:
                            val = Constants.FMSClientCalculatedMemberFormula.fmValue;
                            break;
                        case 2:
                            val = Constants.FMSClientCalculatedMemberFormula.fmCode;
                            break;
                        case 3:
                            val = Constants.FMSClientCalculatedMemberFormula.fmProperty;
                            break;
                        case 4:
                            val = Constants.FMSClientCalculatedMemberFormula.fmRate;
                            break;
                        case 5:
                            val = Constants.FMSClientCalculatedMemberFormula.fmXRate;
                            break;
                        case 6:
                            val = Constants.FMSClientCalculatedMemberFormula.fmCXRate;
                            break;
                        default:
                            val = Constants.FMSClientCalculatedMemberFormula.UnknownFormulaMethod;
                            break;
                    }
                    clientFormulaTypes[cmi]=val;
                }
            }

            // Logs each parameter list at HIGH level in the form "Parms (name): a, b." The name
            // loses any trailing '(' or space, and the last separator is dropped.
            if (parmValues != null && parmValues.Count > 0)
            {
                Global.DebugMessage("Parsing " + formulaTemplate, Global.DebugMessageLevel.HIGH);
                for (int i = 0; i < parmValues.Count; i++)
                {
                    string[] subParms = (string[])parmValues[i];
                    // A null parameter list is skipped in the log.
                    if (subParms != null)
                    {
                        string debugLoggedText = "Parms";
                        // The range check keeps an out-of-range type index from reading past
                        // formulaTypeParse; such lists are logged without a name.
                        if (parmTypes[i] >= 0 && parmTypes[i] < formulaTypeParse.Length)
                        {
                            debugLoggedText += " (" + formulaTypeParse[parmTypes[i]];
                            debugLoggedText = debugLoggedText.TrimEnd(new char[] { '(', ' ' });
                            debugLoggedText += ")";
                        }
                        debugLoggedText += ": ";
                        foreach (string subParm in subParms)
                        {
                            debugLoggedText = debugLoggedText + subParm + ", ";
                        }
                        debugLoggedText = debugLoggedText.TrimEnd(new char[] { ',', ' ' });
                        Global.DebugMessage(debugLoggedText + ".", Global.DebugMessageLevel.HIGH);
                    }
                }
            }
            else if (formulaTemplate.ToUpper().IndexOf(methodName.ToUpper() + Constants.FMSOpenParen) != -1)
            {
                Global.DebugMessage("Failed to parse " + formulaTemplate + " for method " + methodName + ".", Global.DebugMessageLevel.LOW);
            }
            #endregion
            if (template != null)
                Global.DebugMessage("Template is [" + template + "].", Global.DebugMessageLevel.HIGH);

            // Per-cell parameter resolution is timed on the shared Table.ptResolveParms timer.
            Table.ptResolveParms.start();
            {
                // generalBlocks is fetched lazily, only when a Member or fmValue parameter first
                // needs it, and is then reused for all later cells and parameters.
                int[] generalBlocks = null;
                // Lives only for this call, so a later call builds its inner formulas again.
                Dictionary<string, string[,]> resolveFormulas = new Dictionary<string, string[,]>();
                int numF = 0;


                for (int b = 0; b < numB; ++b)
                {
                    if (ignoreFilter || hilde[b])
                    {                        
                        // The raw template is the default, so a cell keeps it unchanged when no
                        // parameters were parsed.
                        formulas[formulasIdx, numF] = template;

                        if (parmValues != null && parmValues.Count > 0)
                        {
                            // usedParmValues collects only parameters of a known type, in order,
                            // so the format placeholders line up with them. functionParms is
                            // replaced by this list after the loop.
                            List<string> usedParmValues = new List<string>();
                            string[] functionParms = new string[parmValues.Count];
                            for (int pvI = 0; pvI < functionParms.Length; pvI++)
                                functionParms[pvI] = null;
                            for (int pvi = 0; pvi < parmValues.Count; pvi++)
                            {
                                string removeMeLater = null;
                                String[] parmArray = (String[])parmValues[pvi];

                                // HACK FOR INSIDE-TABLE CM REFERENCES, see FormulaUtils.BAD_PARM_PREFIX for reasoning
                                if (pvi < parmValues.Count - 1 &&
                                    clientFormulaTypes[pvi + 1] == Constants.FMSClientCalculatedMemberFormula.UnknownFormulaMethod)
                                {
                                    // Runs only when the next parameter's type is unknown. Each
                                    // entry carrying the prefix string has it removed and an
                                    // equals sign put in front. That inner formula is built
                                    // recursively for this member alone, its entry for the current
                                    // visible cell is evaluated on the worksheet, and the result's
                                    // text replaces the entry. When there is no worksheet or
                                    // Evaluate returns null, the entry is kept as it was.
                                    string[] newParmArray = new string[parmArray.Length];
                                    for (int i = 0; i < parmArray.Length; i++)
                                    {
                                        if (parmArray[i] != null && parmArray[i].StartsWith("FormulaUtils.BAD_PARM_PREFIX:"))
                                        {
                                            string innerFormula = "="
                                                    + parmArray[i].Substring("FormulaUtils.BAD_PARM_PREFIX:".Length);
                                            // Each distinct inner formula is built once for the
                                            // whole block and reused for later cells.
                                            string[,] innerFormulas;
                                            if (!resolveFormulas.TryGetValue(innerFormula, out innerFormulas))
                                            {
                                                innerFormulas = getCalculatedMemberFormulas(innerFormula, qc, hidx, new int[] { midx },
                                                    frowsA, fcolsA, ignoreRowFilter, ignoreColumnFilter);
                                                resolveFormulas[innerFormula] = innerFormulas;
                                            }
                                            // Indexing by numF works because the recursive call
                                            // walks the same visible cells in the same order, so
                                            // row 0 of the inner grid has one entry per visible
                                            // cell here.
                                            string formula = innerFormulas[0, numF];
                                            Excel.Worksheet worksheet = getWorksheet();
                                            object test = null;
                                            if (worksheet != null)
                                            {
                                                // Evaluate computes the formula in this worksheet's
                                                // context without writing it to any cell.
                                                test = ((Excel._Worksheet)worksheet).Evaluate(formula);
                                            }
                                            if (test != null)
                                            {
                                                newParmArray[i] = test.ToString();
                                            }
                                            else
                                            {
                                                newParmArray[i] = parmArray[i];
                                            }
                                        }
                                        else
                                        {
                                            newParmArray[i] = parmArray[i];
                                        }
                                    }
                                    parmArray = newParmArray;
                                }

                                // Member parameters get the block count for this hierarchy only,
                                // while fmValue receives the whole block array. The other types
                                // need only the chunk, the rendered index and the unfiltered
                                // position.
                                if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.Member)
                                {
                                    if (generalBlocks == null)
                                        generalBlocks = getPreferredBlocks(qc, midx);
                                    removeMeLater = resolveParmsCMMemberMethod(parmArray, qc, hidx, midx, frowsA, fcolsA,
                                            ignoreRowFilter, ignoreColumnFilter, renderedIdx, b, numF, generalBlocks[hidx]);
                                }
                                else if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.fmValue)
                                {
                                    if (generalBlocks == null)
                                        generalBlocks = getPreferredBlocks(qc, midx);
                                    removeMeLater = resolveParmsCMfmValueMethod(parmArray, qc, hidx, midx, frowsA, fcolsA,
                                            ignoreRowFilter, ignoreColumnFilter, renderedIdx, b, numF, generalBlocks);
                                }
                                else if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.fmCode)
                                    removeMeLater = resolveParmsCMfmCodeMethod(parmArray, qc, renderedIdx, b);
                                else if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.fmProperty)
                                    removeMeLater = resolveParmsCMfmPropertyMethod(parmArray, qc, renderedIdx, b);
                                else if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.fmRate)
                                    removeMeLater = resolveParmsCMfmRateMethod(parmArray, qc, renderedIdx, b);
                                else if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.fmXRate)
                                    removeMeLater = resolveParmsCMfmXRateMethod(parmArray, qc, renderedIdx, b);
                                else if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.fmCXRate)
                                    removeMeLater = resolveParmsCMfmCXRateMethod(parmArray, qc, renderedIdx, b);
                                else if (clientFormulaTypes[pvi] == Constants.FMSClientCalculatedMemberFormula.UnknownFormulaMethod)
                                    removeMeLater = null;
                                // Unknown-type parameters keep a null slot here but are not added
                                // to usedParmValues, so on their own they never make the cell
                                // null.
                                functionParms[pvi] = removeMeLater;
                                if(clientFormulaTypes[pvi]!=Constants.FMSClientCalculatedMemberFormula.UnknownFormulaMethod)
                                    usedParmValues.Add(removeMeLater);
                            }

                            // If any known-type resolver returned null, the whole cell formula
                            // becomes null rather than a partly filled template. Otherwise the
                            // template's positional placeholders are filled from usedParmValues in
                            // order.
                            bool hadNull = false;
                            functionParms = usedParmValues.ToArray();
                            for (int pvScanI = 0; pvScanI < functionParms.Length; pvScanI++)
                            {
                                if (functionParms[pvScanI] == null)
                                {
                                    hadNull = true;
                                    formulas[formulasIdx, numF] = null;
                                    break;
                                }
                            }

                            // Finally, set the formula for the given cell
                            if (!hadNull)
                                formulas[formulasIdx, numF] = String.Format(template, functionParms);
                        }
                        // numF advances only for visible cells, which keeps the grid columns
                        // packed with no gaps for filtered cells.
                        ++numF;
                    }
                }
            }
            Table.ptResolveParms.end();
        }




        /// <summary>
        /// Returns the number of blocks for each hierarchy.
        /// </summary>
        /// <param name="midx">Model index of any member in the target block</param>
        private int[] getPreferredBlocks(QueryChunk qc, int midx)
        {
            // Returns null for a null chunk. Otherwise getMembers fills preferredBlocks for the
            // block containing midx, and callers index the result by hierarchy index.
            if (qc == null)
            {
                return null;
            }
            else
            {
                int[] preferredBlocks;
                qc.getMembers(midx, out preferredBlocks);
                return preferredBlocks;
            }
        }



        /// <summary>
        /// Gets the crossing for a row or column using the provided values.
        /// </summary>
        /// <param name="renderedIdx">Index of member within the unfiltered block</param>
        /// <param name="vm">virtual member index value for rendered CM</param>
        private TupleHM[] getCrossing(string[] dimensionCodes, string[] memberCodes, QueryChunk qc, int renderedIdx, int vm, out bool outOfBoundsTime)
        {
            // Delegates to the fuller overload and discards its extra tuple output.
            // outOfBoundsTime is passed through unchanged.
            TupleHM[] notUsed;
            return getCrossing(dimensionCodes, memberCodes, out notUsed, qc, renderedIdx, vm, out outOfBoundsTime);
        }
    }
}
