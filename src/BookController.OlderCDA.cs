/*
 * Finds CDA tables on worksheets by scanning formula cells for three CDA functions (a 'get', a
 * 'name' and a 'description' method), recording the cells where each appears, and then inferring
 * table ranges from where those cells sit. updateCDALocations calls findCDAsInFormula for each
 * formula cell and stores the three kinds of location through addLocations. The private
 * getCDATableControllers then reads them back through getCDALocation and runs two passes: one
 * builds headers from 'get' blocks that have name/description blocks beside and above them, and
 * one builds bodies from the cells named by the first argument of 'get' calls. The public
 * overloads feed sheet names into that pass, all sharing one result list so a table found earlier
 * is reused instead of duplicated. The file also rewrites table formulas in cells and lazily
 * caches the server's directive actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Windows.Forms;
using SAS.FM.Images;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.WorkbookProperty;
using SAS.Shared.MSOffice;
using antlr;
using System.Resources;

namespace PririTor
{
    public partial class BookController : Com.Sas.Ses.OfficeIntegration.View.Controller, ViewEventInterface, LocaleInterface,
        CalculatedMemberInterface, RefreshActiveInterface, ScreenInterface
    {
        /// <summary>
        /// Parses one formula for calls to any of the given methods and returns, for each call
        /// found, its index into methods, or null when the parse yields no sources or no matches.
        /// The out array has the same length as the result, and entry i holds the first argument of
        /// call i only when that call is the 'get' method and the parser recorded arguments for it;
        /// every other entry stays null.
        /// </summary>
        private int[] findCDAsInFormula(string wsName, string formulaInvariant, string[] methods,
            Excel.Worksheet ws, out string[] firstCDAGetParameters)
        {
            int[] results = null;
            firstCDAGetParameters = null;
            string error;
            List<string[]> methodParameters = new List<string[]>();
            // parseFormula fills results and methodParameters as side outputs, and the code below
            // treats methodParameters[i] as the argument list of the call at results[i].
            ArrayList sources = FormulaUtils.parseFormula(
                formulaInvariant, methods, this, ws, out error, false, out results, true, wsName, methodParameters);
            if (sources == null || sources.Count <= 0)
            {
                return null;
            }
            if (results == null || results.Length <= 0)
            {
                return null;
            }
            // Sized to match results so callers can pair each call with its first argument by
            // index.
            firstCDAGetParameters = new string[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                int methodIndex = results[i];
                // The length and null checks guard against the parser returning fewer argument
                // lists than calls, so a short list leaves later entries null instead of throwing.
                if (methods[methodIndex].CompareTo(Constants.FMSConstantCDAGetMethodName) == 0 &&
                    methodParameters != null &&
                    methodParameters.Count > i &&
                    methodParameters[i] != null &&
                    methodParameters[i].Length > 0)
                {
                    firstCDAGetParameters[i] = methodParameters[i][0];
                }
            }
            return results;
        }

        /// <summary>
        /// Rebuilds the cached 'get', 'name' and 'description' cell locations for one sheet. It
        /// records each formula cell once per CDA function kind it contains and returns, per cell
        /// that has a 'get' call, the array of first 'get' arguments from findCDAsInFormula. The
        /// out list is null when the sheet has no formula cells and may be empty otherwise.
        /// </summary>
        private void updateCDALocations(string wsName, out List<string[]> cdaGetFirstParameters)
        {
            cdaGetFirstParameters = null;
            // Refreshed first so getFormulaCells reads the sheet's current formulas rather than a
            // stale set.
            refreshFormulaCellsProperty(wsName);
            FormulaCellRange fcr = getFormulaCells(wsName);
            if (fcr == null || fcr.formulaCells == null)
            {
                return;
            }
            // The order is significant: index 0, 1 and 2 are what the branches below test to pick
            // the get, name or description list.
            string[] cdaMethods = new string[] {Constants.FMSConstantCDAGetMethodName,
                                                Constants.FMSConstantCDANameMethodName,
                                                Constants.FMSConstantCDADescMethodName};
            ExcelRangeHelper formulaCells = new ExcelRangeHelper(fcr.formulaCells);
            List<CommonUtils.RenderPoint> getLocations = new List<CommonUtils.RenderPoint>();
            List<CommonUtils.RenderPoint> nameLocations = new List<CommonUtils.RenderPoint>();
            List<CommonUtils.RenderPoint> descLocations = new List<CommonUtils.RenderPoint>();
            cdaGetFirstParameters = new List<string[]>();
            foreach (ExcelRangeWrapper cell in formulaCells.Cells(7, true))
            {
                string formula = cell.range.getFormulaInvariantAsString();
                string[] firstCDAGetParameters;
                int[] results = findCDAsInFormula(wsName, formula, cdaMethods, cell.ws, out firstCDAGetParameters);
                if (results != null && results.Length > 0)
                {
                    bool hasGetFunction = false;
                    // Stops one cell from being listed twice for the same kind when its formula
                    // calls that function more than once; for example, results [0, 0, 1] add the
                    // cell once to the get list and once to the name list.
                    Dictionary<int, bool> functionCalledAlready = new Dictionary<int, bool>(cdaMethods.Length);
                    for (int i = 0; i < results.Length; i++)
                    {
                        int functionIndex = results[i];
                        if (functionCalledAlready.ContainsKey(functionIndex))
                        {
                            continue;
                        }
                        // Indices outside the three known methods are ignored.
                        if (functionIndex < 0 || functionIndex >= cdaMethods.Length)
                        {
                            continue;
                        }
                        CommonUtils.RenderPoint cellLocation = new CommonUtils.RenderPoint(
                            cell.ecoord.row, cell.ecoord.column);
                        if (functionIndex == 0)
                        {
                            getLocations.Add(cellLocation);
                            hasGetFunction = true;
                        }
                        else if (functionIndex == 1)
                        {
                            nameLocations.Add(cellLocation);
                        }
                        else if (functionIndex == 2)
                        {
                            descLocations.Add(cellLocation);
                        }
                        functionCalledAlready.Add(functionIndex, true);
                    }
                    if (hasGetFunction)
                    {
                        // The whole array is kept, including its null entries for non-'get' calls,
                        // and only for cells where a 'get' call was seen.
                        cdaGetFirstParameters.Add(firstCDAGetParameters);
                    }
                }
            }
            // Stored even when a list is empty, so each kind's cache reflects this scan.
            addLocations(wsName, CDACacheType.Get, getLocations);
            addLocations(wsName, CDACacheType.Name, nameLocations);
            addLocations(wsName, CDACacheType.Description, descLocations);
        }

        /// <summary>
        /// Returns the first controller whose header upper-left corner equals the given point on
        /// the named sheet, or null for an empty name, a null point, an empty list or no match.
        /// </summary>
        private CDATableController getExistingCDATableController(string wsName, CommonUtils.RenderPoint renderPointUL,
            List<CDATableController> cdaTableControllers)
        {
            if (wsName == null || wsName.CompareTo(string.Empty) == 0)
            {
                return null;
            }

            if (renderPointUL == null)
            {
                return null;
            }

            if (cdaTableControllers == null || cdaTableControllers.Count <= 0)
            {
                return null;
            }

            CDATableController existing = null;
            foreach (CDATableController cdaTC in cdaTableControllers)
            {
                if (cdaTC.boundsHeader.row == renderPointUL.row &&
                    cdaTC.boundsHeader.column == renderPointUL.column &&
                    cdaTC.headerWorksheetName.CompareTo(wsName) == 0)
                {
                    existing = cdaTC;
                    break;
                }
            }
            return existing; // can be null.
        }

        /// <summary>
        /// Scans every worksheet of the workbook. It returns null when the worksheet collection is
        /// null. Because the inner call builds its own list, an exception anywhere leaves the
        /// initial empty list as the result.
        /// </summary>
        public List<CDATableController> getCDATableControllers()
        {
            List<CDATableController> cdaTableControllers = new List<CDATableController>();
            try
            {
                List<string> worksheetNames = new List<string>();
                // Names are copied out so the collection wrapper is disposed before the slower
                // scan starts.
                using (ExcelCollection<Excel.Worksheet> worksheets = workbook.eoa_Worksheets())
                {
                    if (worksheets == null)
                    {
                        return null;
                    }
                    foreach (Excel.Worksheet worksheet in worksheets)
                    {
                        worksheetNames.Add(worksheet.Name);
                    }
                }
                cdaTableControllers = getCDATableControllers(worksheetNames.ToArray());
            }
            catch { } // this is such a insignificant thing, so we'll ignore all exceptions.
            return cdaTableControllers;
        }

        /// <summary>
        /// Single-sheet entry point; returns null for a null or empty name.
        /// </summary>
        public List<CDATableController> getCDATableControllers(string wsName)
        {
            if (wsName == null || wsName.CompareTo(string.Empty) == 0)
            {
                return null;
            }
            return getCDATableControllers(new string[] { wsName });
        }
            
        /// <summary>
        /// One list is shared across all named sheets so a table whose header was found on an
        /// earlier sheet gets later sheets added as body sheets rather than a second controller.
        /// Returns null for a null or empty array; blank names are skipped.
        /// </summary>
        public List<CDATableController> getCDATableControllers(string[] wsNames)
        {
            if (wsNames == null || wsNames.Length <= 0)
            {
                return null;
            }

            List<CDATableController> cdaTableControllers = new List<CDATableController>();
            foreach (string wsName in wsNames)
            {
                if (wsName == null || wsName.CompareTo(string.Empty) == 0)
                {
                    continue;
                }
                getCDATableControllers(wsName, cdaTableControllers);
            }
            return cdaTableControllers;
        }

        /// <summary>
        /// Appends the tables found from one sheet's CDA cells to the given list: first headers
        /// inferred from 'get' blocks with adjacent name/description blocks, then bodies located
        /// from the cells that 'get' calls reference. Nothing is done when the list is null.
        /// </summary>
        private void getCDATableControllers(string wsName, List<CDATableController> cdaTableControllers)
        {
            if (cdaTableControllers == null)
            {
                return;
            }

            List<string[]> cdaGetFirstParameters;
            // Must run before getCDALocation below, which reads the locations this call stores.
            updateCDALocations(wsName, out cdaGetFirstParameters);

            // Check for CDA headers.
            // We want to locate headers having CDA 'get' functions.
            // (We will not consider any CDA headers which don't have an
            //  accompanying CDACOORD function. We want to use the first
            //  CDACOORD function, its parameters, to locate the header)

            // Get CDA-related 'get' locations for this worksheet.
            CDALocation cdaGetLocation = getCDALocation(wsName, CDACacheType.Get);
            // Without any 'get' cell neither pass can find anything, so the body pass is skipped
            // too.
            if (cdaGetLocation == null)
            {
                return;
            }         

            // Get CDA-related 'name' locations for this worksheet.
            CDALocation cdaNameLocation = getCDALocation(wsName, CDACacheType.Name);
            // Name and description cells are merged below and treated as one set of secondary
            // cells.
            CDALocation cdaDescLocation = getCDALocation(wsName, CDACacheType.Description);

            // Resolve 'get' locations which have 'name' and 'desc'
            // functions in the 2+ column over the 2+ row just above the location.
            // This defines a potential CDA header location.
            List<CommonUtils.RenderPoint> secondaryLocations = new List<CommonUtils.RenderPoint>();
            if (cdaNameLocation != null && cdaNameLocation.locations != null && cdaNameLocation.locations.Count > 0)
            {
                secondaryLocations.AddRange(cdaNameLocation.locations);
            }
            if (cdaDescLocation != null && cdaDescLocation.locations != null && cdaDescLocation.locations.Count > 0)
            {
                secondaryLocations.AddRange(cdaDescLocation.locations);
            }
            // When false the header pass is skipped but the body pass still runs.
            bool hasSecondary = true;
            if (secondaryLocations.Count <= 0)
            {
                hasSecondary = false;
            }
            List<CommonUtils.RenderChunk> chunksGet = null;
            List<CommonUtils.RenderChunk> chunksSecondary = null;
            if (hasSecondary)
            {
                // Resolve group of 'get' functions.
                chunksGet = cdaGetLocation.resolveLocations();
                // resolveLocations groups the cell locations into chunks, each carrying a start
                // and an end row and column.
                if (chunksGet == null || chunksGet.Count <= 0)
                {
                    hasSecondary = false;
                }                

                // Resolve group of 'name' or 'desc' functions.
                CDALocation cdaSecondaryLocation = new CDALocation(wsName, CDACacheType.Name);
                cdaSecondaryLocation.addLocations(secondaryLocations);
                chunksSecondary = cdaSecondaryLocation.resolveLocations();
                if (chunksSecondary == null || chunksSecondary.Count <= 0)
                {
                    hasSecondary = false;
                }
            }
            if (hasSecondary)
            {
                // Resolve pairs of ('get')'name'.
                foreach (CommonUtils.RenderChunk chunkGet in chunksGet)
                {
                    // For each 'get' chunk, looks for a 'left' chunk with the same start and end
                    // rows that ends in the column just before it, and a 'top' chunk with the same
                    // start and end columns that ends in the row just above it. The first match of
                    // each kind wins, and the search stops once both are found.
                    CommonUtils.RenderChunk left = null;
                    CommonUtils.RenderChunk top = null;
                    foreach (CommonUtils.RenderChunk chunkSecondary in chunksSecondary)
                    {
                        if (left != null && top != null)
                        {
                            break;
                        }
                        if (chunkSecondary.row == chunkGet.row ||
                            chunkSecondary.column == chunkGet.column)
                        {
                            if (chunkSecondary.row == chunkGet.row)
                            {
                                if (left == null)
                                {
                                    if (chunkSecondary.erow == chunkGet.erow &&
                                        chunkSecondary.ecolumn == chunkGet.column - 1)
                                    {
                                        left = chunkSecondary;
                                    }
                                }
                            }
                            else if (chunkSecondary.column == chunkGet.column)
                            {
                                if (top == null)
                                {
                                    if (chunkSecondary.ecolumn == chunkGet.ecolumn &&
                                        chunkSecondary.erow == chunkGet.row - 1)
                                    {
                                        top = chunkSecondary;
                                    }
                                }
                            }
                        }
                    }
                    if (left != null && top != null)
                    {
                        // Header geometry: with a 'get' chunk starting at row 10, column 8, a left
                        // chunk spanning columns 6–7 (width 2) and a top chunk spanning rows 8–9
                        // (height 2), the header's left column is 8 − 4 = 4 and its top row is 10
                        // − 4 = 6.
                        int horizontalLengthHeader = left.ecolumn - left.column + 1;
                        int verticalLengthHeader = top.erow - top.row + 1;
                        int headerLeftColumn_Excel = chunkGet.column - horizontalLengthHeader * 2;
                        int headerTopRow_Excel = chunkGet.row - verticalLengthHeader * 2;
                        if (headerLeftColumn_Excel >= 1 &&
                            headerTopRow_Excel >= 1)
                        {
                            // Continuing the example, the search limit becomes 6 − (2 + 2) = 2,
                            // and the whole guess is abandoned if it falls below row 1.
                            int minimumRow_Excel = headerTopRow_Excel;
                            minimumRow_Excel = minimumRow_Excel - (horizontalLengthHeader + verticalLengthHeader);

                            if (minimumRow_Excel >= 1)
                            {
                                Excel.Worksheet worksheet = workbook.Worksheets[wsName] as Excel.Worksheet;
                                // Reads a two-column block (columns left+1 and left+2, so 5–6 in
                                // the example) from row 1 down to the row above the limit.
                                Excel.Range r1 = worksheet.Cells[1, headerLeftColumn_Excel + 1] as Excel.Range;
                                Excel.Range r2 = worksheet.Cells[minimumRow_Excel - 1, headerLeftColumn_Excel + 2] as Excel.Range;
                                Excel.Range r3 = worksheet.get_Range(r1, r2);
                                object[,] r3gridValue = ExcelRangeHelper.getValue(r3) as object[,];
                                int r3gridValueLength = r3gridValue.GetLength(0);
                                // Walks upward from the block's bottom row (the value array is
                                // indexed from 1) until it reaches a row with a value in the first
                                // column and none in the second, moving the limit up one row per
                                // step. When it stops, the matching row sits just above the limit.
                                while (r3gridValueLength > 0 &&
                                    (r3gridValue[r3gridValueLength, 1] == null ||
                                    r3gridValue[r3gridValueLength, 2] != null))
                                {
                                    r3gridValueLength--;
                                    minimumRow_Excel--;
                                }
                                // No qualifying row means no header here.
                                if (r3gridValueLength > 0 && minimumRow_Excel >= 1)
                                {
                                    // The header's top row is taken four rows above the limit.
                                    minimumRow_Excel = minimumRow_Excel - 4;
                                    if (minimumRow_Excel >= 1)
                                    {
                                        CDATableController cdaTC = getExistingCDATableController(
                                            wsName, new CommonUtils.RenderPoint(minimumRow_Excel, headerLeftColumn_Excel), cdaTableControllers);
                                        // A controller with this corner already exists, so this
                                        // sheet only joins it as a body sheet.
                                        if (cdaTC != null)
                                        {
                                            // just add a client Worksheet to the body.
                                            cdaTC.addBodyWorksheetName(wsName);
                                        }
                                        else
                                        {
                                            // The candidate spans from the computed corner to the
                                            // far corner of the 'get' chunk; it is kept only if
                                            // create accepts it.
                                            Excel.Range r5 = worksheet.Cells[minimumRow_Excel, headerLeftColumn_Excel] as Excel.Range;
                                            Excel.Range r6 = worksheet.Cells[chunkGet.erow, chunkGet.ecolumn] as Excel.Range;
                                            Excel.Range r7 = worksheet.get_Range(r5, r6) as Excel.Range;
                                            Global.DebugMessage("SUSPECTED CDA table header found at (" +
                                                r7.Row + ", " + r7.Column + ") on Worksheet " + wsName + ".",
                                                Global.DebugMessageLevel.INFO);
                                            cdaTC = new CDATableController(this);
                                            if (cdaTC.create(r7))
                                            {
                                                cdaTC.addBodyWorksheetName(wsName);
                                                cdaTableControllers.Add(cdaTC);
                                                Global.DebugMessage("CDA table found at (" +
                                                    minimumRow_Excel + ", " + headerLeftColumn_Excel + ") to (" +
                                                    chunkGet.erow + ", " + chunkGet.ecolumn + ") on Worksheet " + wsName + ".",
                                                    Global.DebugMessageLevel.INFO);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Check for CDA body locations.
            // We want to locate bodies having CDA 'get' functions with first parameters
            // given by the 'get' parameters list.
            if (cdaGetFirstParameters != null && cdaGetFirstParameters.Count > 0)
            {
                    // Resolve CDABODY_VALUE_HERE into a location and search.
                    Excel.Worksheet worksheet = workbook.Worksheets[wsName] as Excel.Worksheet;
                    // Deduplicates first 'get' arguments across every cell so each referenced
                    // range is examined once per call; null entries from non-'get' calls are
                    // skipped.
                    Dictionary<string, bool> resultsPossible = new Dictionary<string, bool>();
                    foreach (string[] parameterlist in cdaGetFirstParameters)
                    {
                        foreach (string parameter in parameterlist)
                        {
                            if (parameter == null || resultsPossible.ContainsKey(parameter))
                            {
                                continue;
                            }
                            resultsPossible.Add(parameter, true);
                            // The argument resolves to a range that may lie on another sheet,
                            // which is why the anchor's own worksheet is used from here on.
                            Excel.Range r1 = FormulaUtils.getRange(parameter, worksheet);
                            if (r1 == null)
                            {
                                continue;
                            }
                            int anchorRow_Excel = r1.Row;
                            int anchorColumn_Excel = r1.Column;
                            // Body geometry relative to the anchor cell: the table corner is three
                            // rows up and one column left, and the table spans three columns. An
                            // anchor at row 10, column 5 gives corner (7, 4) and columns 4–6.
                            int target_Excel = anchorRow_Excel - 3;
                            int minAddIn_Excel = anchorColumn_Excel - 1;
                            int maxAddIn_Excel = anchorColumn_Excel + 1;
                            if (minAddIn_Excel >= 1 && target_Excel >= 1)
                            {
                                Excel.Worksheet ws = r1.Worksheet;
                                string wsName_ws = ws.Name;
                                // Lookup uses the anchor's sheet, but the sheet being scanned is
                                // the one added as a body sheet.
                                CDATableController existing = getExistingCDATableController(
                                    wsName_ws, new CommonUtils.RenderPoint(target_Excel, minAddIn_Excel), cdaTableControllers);
                                if (existing != null)
                                {
                                    // just add a client Worksheet to the body.
                                    existing.addBodyWorksheetName(wsName);
                                    continue;
                                }
                                int lastRow_Excel = anchorRow_Excel + 1;
                                // The anchor sheet's formula cells may not be cached yet, so they
                                // are refreshed and fetched once more before giving up.
                                FormulaCellRange fcr = getFormulaCells(wsName_ws);
                                if (fcr == null)
                                {
                                    refreshFormulaCellsProperty(wsName_ws);
                                    fcr = getFormulaCells(wsName_ws);
                                }
                                if (fcr != null)
                                {
                                    // The scan runs from the row below the anchor to the last
                                    // formula row. Columns 1–3 of the value array map to the three
                                    // table columns, and lastRow_Excel always equals the anchor
                                    // row plus rowIndex.
                                    int maxRows = fcr.lastrow;
                                    Excel.Range r5 = ws.Cells[lastRow_Excel, minAddIn_Excel] as Excel.Range;
                                    Excel.Range r6 = ws.Cells[maxRows, maxAddIn_Excel] as Excel.Range;
                                    Excel.Range r7 = ws.get_Range(r5, r6);
                                    object[,] r7gridValue = ExcelRangeHelper.getValue(r7) as object[,];
                                    int r7gridValueLength = r7gridValue.GetLength(0);
                                    int rowIndex = 1;
                                    // Skips to the first row whose first two columns have values
                                    // and whose third is empty.
                                    while (rowIndex <= r7gridValueLength &&
                                           (r7gridValue[rowIndex, 1] == null ||
                                            r7gridValue[rowIndex, 2] == null ||
                                            r7gridValue[rowIndex, 3] != null))
                                    {
                                        rowIndex++;
                                        lastRow_Excel++;
                                    }
                                    if (rowIndex <= r7gridValueLength)
                                    {
                                        // Steps past that row and searches for a second row with
                                        // the same pattern.
                                        rowIndex++;
                                        lastRow_Excel++;
                                        while (rowIndex <= r7gridValueLength &&
                                            (r7gridValue[rowIndex, 1] == null ||
                                            r7gridValue[rowIndex, 2] == null ||
                                            r7gridValue[rowIndex, 3] != null))
                                        {
                                            rowIndex++;
                                            lastRow_Excel++;
                                        }
                                        if (rowIndex <= r7gridValueLength)
                                        {
                                            // Jump over row above the CDA COORD.
                                            rowIndex++;
                                            lastRow_Excel++;
                                            // After the second match, keeps going while only the
                                            // middle column has a value; the decrement then backs
                                            // off to the last row of that run. Example with anchor
                                            // row 10: rows 11 and 13 match, rows 14–16 hold only
                                            // middle values, the loop stops at 17, and the last
                                            // row becomes 16.
                                            while (rowIndex <= r7gridValueLength &&
                                                (r7gridValue[rowIndex, 1] == null &&
                                                r7gridValue[rowIndex, 2] != null &&
                                                r7gridValue[rowIndex, 3] == null))
                                            {
                                                rowIndex++;
                                                lastRow_Excel++;
                                            }
                                            lastRow_Excel--;

                                            // The body must end within the sheet's formula rows.
                                            if (lastRow_Excel <= maxRows)
                                            {
                                                // With the example numbers the candidate range is
                                                // (7, 4) to (16, 6).
                                                Excel.Range r9 = ws.Cells[target_Excel, minAddIn_Excel] as Excel.Range;
                                                Excel.Range r10 = ws.Cells[lastRow_Excel, maxAddIn_Excel] as Excel.Range;
                                                Excel.Range r11 = ws.get_Range(r9, r10);

                                                Global.DebugMessage("SUSPECTED CDA table header found at (" +
                                                    r11.Row + ", " + r11.Column + ") on Worksheet " + wsName_ws + ".",
                                                    Global.DebugMessageLevel.INFO);
                                                CDATableController cdaTC = new CDATableController(this);
                                                // Kept only if create accepts the range.
                                                if (cdaTC.create(r11))
                                                {
                                                    cdaTC.addBodyWorksheetName(wsName);
                                                    cdaTableControllers.Add(cdaTC);
                                                    Global.DebugMessage("CDA table header found at (" +
                                                        cdaTC.boundsHeader.row + ", " + cdaTC.boundsHeader.column + ") to (" +
                                                        cdaTC.boundsHeader.erow + ", " + cdaTC.boundsHeader.ecolumn + ") on Worksheet " + wsName_ws + ".",
                                                        Global.DebugMessageLevel.INFO);
                                                }                                                
                                            }
                                        }
                                    }
                                }
                            }
                        } // next parameter in parameter list
                    } // next parameter list
                }         
        }

        /// <summary>
        /// Rewrites the table formula of one cell on the active sheet using the default table style
        /// behavior, after validateViewControllers has run.
        /// </summary>
        public void ConvertToCDA(int row_Excel, int column_Excel, object userInfo)
        {
            validateViewControllers();
            // The using block disposes the active-sheet wrapper once the cell is rewritten.
            using (ExcelTypeWrapper<Excel.Worksheet> wsWrapper = workbook.eoa_ActiveSheet())
            {
                Excel.Worksheet activeSheet = wsWrapper.excelObject;
                Excel.Range formulaCell = activeSheet.Cells[row_Excel, column_Excel] as Excel.Range;
                resolveTableFormulaCell(formulaCell, Constants.ApplyTableStylesSetting.default_apply_behavior);
            }
        }

        /// <summary>
        /// Rewrites every cell of a possibly multi-area range; Areas and cell indices are 1-based,
        /// hence i + 1 and the loops from 1.
        /// </summary>
        private void resolveTableFormulaCells(Excel.Range formulas, Constants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            if (formulas == null)
            {
                return;
            }
            for (int i = 0; i < formulas.Areas.Count; i++)
            {
                Excel.Range formulaA = formulas.Areas[i + 1] as Excel.Range;
                int rows = formulaA.Rows.Count;
                int cols = formulaA.Columns.Count;
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        Excel.Range formulaCell = formulaA[r, c] as Excel.Range;
                        resolveTableFormulaCell(formulaCell, applyTableStylesSetting);
                    }
                }
            }
        }

        /// <summary>
        /// resolveFormula returns the rewritten formula or null; on null the cell is left
        /// untouched.
        /// </summary>
        public void resolveTableFormulaCell(Excel.Range formulaCell, Constants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            string formula = formulaCell.getFormulaInvariantAsString();
            formula = resolveFormula(formula, applyTableStylesSetting);
            if (formula != null)
            {
                try
                {
                    // We want to set number to general if number is set to text.
                    if (formulaCell.NumberFormat is string &&
                        (formulaCell.NumberFormat as string).CompareTo(Constants.Excel_CellFormat_Text) == 0)
                    {
                        formulaCell.NumberFormat = Constants.Excel_CellFormat_General;
                    }
                }
                catch (Exception e)
                {
                    Global.TraceException(e, string.Empty);
                }
                // Exception reporting is switched off only around the formula write and switched
                // back on right after.
                Reflector.SuppressExceptionReporting = true;
                formulaCell.setFormulaInvariantAsString(formula);
                Reflector.SuppressExceptionReporting = false;
            }
        }

        /// <summary>
        /// Fetches the server's directive actions once and caches them in _actions. When offline an
        /// empty array is cached; when the fetch throws the cache stays null, so the next call
        /// tries again. With no book or server provider, whatever is cached (possibly null) is
        /// returned.
        /// </summary>
        public object[] getDirectiveActions()
        {
            if (_actions == null && book != null && book.serverProvider != null)
            {
                if (!book.serverProvider.isOffline())
                {
                    try           // gracefully handle server errors if the user tries
                    {             // to make changes while the server is down
                        _actions = new DirectiveManager(book.serverProvider).getDirectives();
                    }
                    catch (Exception e)
                    {
                        Global.TraceException(e, string.Empty);
                    }
                }
                else
                {
                    _actions = new object[0];
                }
            }
            return _actions;
        }
    }
}
