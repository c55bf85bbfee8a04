/*
 * Places worksheet shapes and picture controls that mark sort, rank and filter state on a table
 * grid, flips sort direction on a sort click, rewrites formula text that calls the CDA get method
 * into relative cell addresses, and narrows the hierarchy lists offered for pivoting when a label
 * or slicer cell is cleared. setSortIcon first calls removeSortIcon, so earlier sort shapes are
 * deleted and _sortShapes is reset before the new shape is appended; hasSort and removeSortIcon
 * read that same array. To place the sort icon, the target worksheet is briefly activated so the
 * shape can be selected, and then the previous sheet, selection and active cell are restored.
 * expertPivot runs a chain of early exits and then filters hierarchies between a PrePivot call and
 * a PostPivot call.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using SAS.FM.Images;
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;

using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace PririTor
{
    using MSO = Microsoft.Office.Interop.Excel;
    using System.Windows.Forms;


    public partial class TableController : ViewController, ITableController,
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
        /// <summary>
        /// Set sort arrow icons for grids
        /// </summary> 
        private void setSortIcon(Table table, MSO.Worksheet ws, SortInformation sortInformation)
        {
            SortSliceTransform.Operation sortOperation = sortInformation.operation;
            // The measure header coordinate is a view coordinate, so it is mapped to an Excel row
            // and column before the worksheet cell is fetched.
            ViewCoordinate coord = sortInformation.measureHeaderCoordinate;
            ExcelCoordinate po = getExcelCoordinate(coord);
            Range range = ws.Cells[po.row, po.column] as Range;
            // range2 is the same single cell obtained through get_Range, and its Left and Top in
            // points position the icon below.
            Range range2 = ws.get_Range(range, range) as Range;

            table.getChunk(coord);

            // removeSortIcon ends by setting _sortShapes to null, so after the append below the
            // array normally holds only the new shape.
            removeSortIcon();

            Bitmap bitmap = SAS.FM.Images.Images.GetBitmap(Images.IMAGEID.HEADER_SORT);
            MSO.Shape sort = null;

            try
            {
                // Both shapes are created at zero size at the sheet origin and are moved and sized
                // later; any operation other than DESC, ASC included, gets the merge shape.
                if (sortOperation == SortSliceTransform.Operation.DESC)
                {
                    sort = ws.Shapes.AddShape(
                        MsoAutoShapeType.msoShapeFlowchartExtract, 0, 0, 0, 0);
                }
                else
                {
                    sort = ws.Shapes.AddShape(
                        MsoAutoShapeType.msoShapeFlowchartMerge, 0, 0, 0, 0);
                }
            }
            catch (Exception e)
            {
                // Old shapes were already removed, so a failure here leaves the sheet with no sort
                // icon at all.
                Global.TraceException(e, "", Global.DebugMessageLevel.ERROR);
                return;
            }
            // The name comes from the view name alone, which lets the name scan in removeSortIcon
            // find this shape even when it is not tracked in _sortShapes.
            sort.Name = String.Format(Constants.FMSConstantSortIdentifier, view.name);
            sortNum++;

            ArrayList newSortShapes;
            // setup sort shapes array
            if (_sortShapes == null || _sortShapes.Length == 0)
            {
                newSortShapes = new ArrayList();
            }
            else
            {
                // The ArrayList copies the existing shapes so that the new one can be appended,
                // and it is then turned back into a typed Shape array.
                newSortShapes = new ArrayList(_sortShapes);
            }
            newSortShapes.Add(sort);
            _sortShapes = (MSO.Shape[])newSortShapes.ToArray(typeof(MSO.Shape));

            Microsoft.Office.Interop.Excel.Application app = ws.Application;

            // store current sheet
            object initialSheet = app.ActiveSheet;
            Worksheet initialWorksheet = (Worksheet)initialSheet;

            object selectionRange = app.Selection;
            MSO.Range selectionCell = app.ActiveCell;

            // make the sheet we want to use active
            ws.Activate();
            sort.Select(System.Reflection.Missing.Value);

            // restore current sheet
            initialWorksheet.Activate();
            // This releases only the COM reference to the previously active sheet, after it has
            // been reactivated.
            Helper.ReleaseComObject("TableController setSortIcon - Excel.Worksheet", initialSheet);

            // The saved selection may be something other than a Range, so it is re-selected only
            // when it is a Range; the saved active cell is reactivated in every case.
            if (selectionRange is MSO.Range)
            {
                ((Microsoft.Office.Interop.Excel.Range)selectionRange).Select();
            }
            selectionCell.Activate();

            // xlMove makes the shape follow its cell when rows or columns shift, without resizing
            // with them.
            sort.Placement = XlPlacement.xlMove;

            // OnAction binds a click on the shape to the named sort callback macro.
            sort.OnAction = Constants.FMSConstantTableSortCallbackName;
            // The icon sits 3 points right of and 5 points below the header cell's top-left
            // corner; for example, a cell at Left 120 and Top 40 puts the icon at 123, 45.
            double newLeft = (double)range2.Left + 3;
            double newTop = (double)range2.Top + 5;

            getActiveCell().Select();
            Range dest = range;

            sort.Left = (float)newLeft;
            sort.Top = (float)newTop;

            // The size comes from resource strings parsed as integers, so a missing or non-numeric
            // resource throws here, after the shape has already been added.
            sort.Width = (float)long.Parse(_rmT.GetString("SortButtonWidth"));
            sort.Height = (float)long.Parse(_rmT.GetString("SortButtonHeight"));

            //set cell to be same size as button
            if (dest.Rows.Count == 1 && (double)dest.RowHeight < sort.Height)
            {
                dest.RowHeight = sort.Height + 2;
            }


            // An indent of at least 2 moves the header text right of the icon placed 3 points in;
            // larger indents are kept.
            if (Convert.ToInt32(dest.IndentLevel) < 2)
            {
                dest.IndentLevel = 2;
            }
        }

        /// <summary>
        /// Uses the culture-sensitive string CompareTo to check whether any tracked sort shape has
        /// the given name, and returns false when nothing is tracked.
        /// </summary>
        public bool hasSort(string sortName)
        {
            if (_sortShapes == null || _sortShapes.Length == 0)
            {
                return false;
            }

            foreach (MSO.Shape sortShape in _sortShapes)
            {
                if (sortShape.Name.CompareTo(sortName) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void removeSortIcon()
        {
            // Any exception from Delete is swallowed, which ends the loop at the first failing
            // shape; the array is cleared either way.
            if (_sortShapes != null && _sortShapes.Length != 0)
            {
                try
                {
                    foreach (MSO.Shape sortShape in _sortShapes)
                    {
                        sortShape.Delete();
                    }
                }
                catch
                {
                }
            }
            _sortShapes = null;

            // A second pass scans every shape on the worksheet and deletes those carrying this
            // view's sort name, catching shapes that are not in _sortShapes.
            Worksheet worksheet = getWorksheet();
            if (worksheet != null)
            {
                // old method of deleting it
                foreach (MSO.Shape s in worksheet.Shapes)
                {
                    if (s.Name == String.Format(Constants.FMSConstantSortIdentifier, view.name))
                    {
                        s.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// When the table has an active sort, the isAscending argument is ignored and that sort's
        /// direction is flipped; otherwise the argument alone sets the direction, with an empty
        /// measure and type code.
        /// </summary>
        public void sortClick(bool isAscending)
        {
            SortSliceTransform transform = new SortSliceTransform();

            Table table = view as Table;
            // If the view is not a Table, table stays null and setSortMethod below is never
            // reached, so the click has no effect.
            if (view != null && table != null)
            {
                transform = table.getQuery().activeSort;
            }

            // get measure from active sort, or from the sort button selected 
            string measure = "";
            // if sorter selected is pres.status instead of measure then use dimensiontype code instead
            string orderByDimensionTypeCode = "";

            SortSliceTransform.Operation sortOperation;
            if (transform != null)
            {
                measure = transform.measure;
                orderByDimensionTypeCode = transform.orderByDimensionTypeCode;
                // flip sort operation for sorting active axis
                if (transform.sortOperationEnum == SortSliceTransform.Operation.DESC)
                {
                    sortOperation = SortSliceTransform.Operation.ASC;
                }
                else
                {
                    sortOperation = SortSliceTransform.Operation.DESC;
                }
            }
            else
            {
                sortOperation = isAscending ? SortSliceTransform.Operation.ASC
                                            : SortSliceTransform.Operation.DESC;
            }

            if (table != null)
            {
                // A new transform is passed on, carrying forward the active sort's measure and
                // dimension type code with only the direction changed.
                table.setSortMethod(new SortSliceTransform
                {
                    sortOperationEnum = sortOperation,
                    measure = measure,
                    orderByDimensionTypeCode = orderByDimensionTypeCode
                });
            }
        }

        /// <summary>
        /// Set filter validation and icon for rows in grid chunks
        /// </summary> 
        private void setRankFilterValidationAndIcon(Chunk chunk, MSO.Range frRange)
        {
            int row = this.row;
            int column = this.column;

            SAS.FM.ExcelAddin.ThisAddIn wc1 = SAS.FM.ExcelAddin.ThisAddIn.Instance;

            // The button size comes from resource strings via int.Parse, which throws on a missing
            // or non-numeric value.
            int imgBtnWidth = int.Parse(_rmT.GetString("SlicerButtonWidth"));
            int imgBtnHeight = int.Parse(_rmT.GetString("SlicerButtonHeight"));

            Table table = (Table)view;

            Image img;
            string hover;
            string outliner;
            // Only FILTERS chunks get the filter indicator, and every other chunk type is treated
            // as a rank chunk.
            if (chunk.type == Chunk.ChunkType.FILTERS)
            {
                hover = table.getFilterDisplayString();
                // An empty display string skips both the validation message and the icon, so no
                // control is added.
                if (string.IsNullOrEmpty(hover))
                {
                    return;
                }
                Query query = table.getQuery();
                // The warning variant is chosen when the active filter reports that the opposite
                // axis accounts invalidate it.
                if (query != null && query.activeFilter != null && query.activeFilter.isTransformInvalidatedByOppAxisAccounts())
                {
                    img = Images.GetIconAsBitmap(Images.IMAGEID.FILTER_INDICATOR_WARNING, imgBtnWidth, imgBtnHeight);
                }
                else
                {
                    img = Images.GetIconAsBitmap(Images.IMAGEID.FILTER_INDICATOR, imgBtnWidth, imgBtnHeight);
                }
                outliner = "FilterIndicator_{0}";
                // The range is stored in _filterValidationRange here, or in _rankValidationRange
                // in the branch below, for use by other code of this controller.
                _filterValidationRange = frRange;
            }
            else
            {
                hover = table.getRankDisplayString();
                if (string.IsNullOrEmpty(hover))
                {
                    return;
                }
                img = Images.GetIconAsBitmap(Images.IMAGEID.HEADER_RANK, imgBtnWidth, imgBtnHeight);
                outliner = "RankIndicator_{0}";
                _rankValidationRange = frRange;
            }
            // The array holds an input-only validation type and an information alert style, and
            // its two remaining slots are left as Missing.Value.
            setInputMessageValidation(hover, new object[] { XlDVType.xlValidateInputOnly, XlDVAlertStyle.xlValidAlertInformation, Missing.Value, Missing.Value }, frRange);

            PictureBox pictureBox = new PictureBox();
            pictureBox.Image = img;

            // The handler captures frRange, so clicking the icon selects the cell beneath it.
            pictureBox.Click += delegate (object o, EventArgs args1)
            {
                frRange.Select();
            };

            pictureBox.Width = imgBtnWidth;
            pictureBox.Height = imgBtnHeight;
            // The control name is built from the chosen format and the view name, which gives one
            // filter or rank indicator name per view.
            pictureBox.Name = String.Format(outliner, view.name);
            // The same 3-point and 5-point offset used for the sort icon is applied here.
            wc1.AddControlToWorksheet(pictureBox, (double)frRange.Left + 3, (double)frRange.Top + 5);

            getActiveCell().Select();
            // fit the image
            pictureBox.Width = imgBtnWidth;
            pictureBox.Height = imgBtnHeight;

            // Check the cell is big enough to hold the outliner
            frRange.IndentLevel = (Convert.ToInt32(frRange.IndentLevel) > 2 ? Convert.ToInt32(frRange.IndentLevel) : 2);
        }

        /// <summary>
        /// The base refresh runs first, then shown calculated values are removed from the CV range
        /// before the values are refreshed, and only after that is AfterRefreshFromTable raised.
        /// </summary>
        public override void postRefresh()
        {
            base.postRefresh();
            removeShownCalculatedValuesFromCVRange();
            refreshCalculatedValueValues();

            //Raise Event after Refresh is done.
            try
            {
                if (AfterRefreshFromTable != null)
                {
                    AfterRefreshFromTable();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each occurrence of an opening parenthesis followed by the CDA get method name is
        /// matched, through the next "))", against the CDA string of every data chunk cell, and on
        /// a match it is replaced with that cell's relative A1 address.
        /// </summary>
        private string ConvertFromCDA(string formula)
        {
            int pos = 0;

            while ((pos = formula.IndexOf("(" + Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCDAGetMethodName, pos)) != -1)
            {
                // Without a later "))" the scan stops, and any calls not yet handled are left
                // unchanged in the returned formula.
                int closingParenthesis = formula.IndexOf("))", pos);
                if (closingParenthesis == -1)
                {
                    break;
                }
                // For example, a match at index 5 with "))" at index 20 takes 17 characters,
                // indexes 5 to 21, so both closing parentheses are included.
                string textRef = formula.Substring(pos, closingParenthesis - pos + 2);

                // Find the start date in the chunks
                Table vwTable = (Table)view;
                foreach (Chunk chunk in vwTable.chunks)
                {
                    if (chunk.type == Chunk.ChunkType.DATA)
                    {
                        // cIndex walks the chunk's rows and rIndex walks its columns, which is the
                        // order ViewCoordinate receives them in.
                        for (int cIndex = chunk.startRow; cIndex <= chunk.endRow; cIndex++)
                        {
                            for (int rIndex = chunk.startColumn; rIndex <= chunk.endColumn; rIndex++)
                            {
                                string tempTextRef = vwTable.getCDAString(new ViewCoordinate(cIndex, rIndex), Com.Sas.Ses.OfficeIntegration.View.Constants.ApplyTableStylesSetting.ForRefresh);
                                if (tempTextRef.CompareTo(textRef) == 0)
                                {
                                    // Make the formula refer to the cell instead of the text function
                                    Worksheet ws = getWorksheet();
                                    // The sheet cell is the table origin plus the 1-based view
                                    // coordinate minus one; for example, a table at row 5, column
                                    // 3 and view coordinate (2, 4) give sheet cell row 6, column
                                    // 6.
                                    Range oldRange = ws.Cells[(vwTable.row + (cIndex - 1)), (vwTable.column + (rIndex - 1))] as Range;
                                    Range newRange = ws.get_Range(oldRange, oldRange);
                                    // Passing false, false yields a relative address such as F6,
                                    // and Replace swaps every occurrence of the matched text, not
                                    // only the one at pos.
                                    formula = formula.Replace(textRef, newRange.get_Address(false, false, MSO.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));
                                }
                            }
                        }
                    }
                }
                // increment the position so we don't look at the same thing over and over.
                // once the string is made better, then a simple indexOf can be done
                pos += 1;
            }
            return formula;
        }

        /// <summary>
        /// The method continues only when pivoting is available, a query and cube exist, the cell
        /// lies in a label, slicer or eligible data chunk, and the entered value is empty.
        /// </summary>
        private void expertPivot(ViewCoordinate vcoord, object newValue, object newFormula)
        {

            if (!(isPivotAvailable()))
            {
                return;
            }

            Table table = (Table)view;
            if (table == null)
            {
                return; //any failed case
            }

            Query q = table.getQuery();
            if (q == null)
            {
                return;
            }

            if (q.cube == null)
            {
                return;
            }

            Chunk chunk = table.getChunk(vcoord);

            if (chunk == null)
            {
                return;
            }
            // Do not support this yet
            if (chunk.type == Chunk.ChunkType.MISC)
            {
                return; //any failed case
            }
            if ((chunk.type == Chunk.ChunkType.FILTERS) || (chunk.type == Chunk.ChunkType.RANKS))
            {
                return;
            }

            if (chunk.type == Chunk.ChunkType.DATA)
            {
                // A DATA cell continues only when it is in the chunk's first row or first column,
                // and only when its attribute is not writable.
                if (vcoord.row != chunk.startRow && vcoord.column != chunk.startColumn)
                {
                    return;
                }

                // Only read-only attributes are pivoted
                DataChunk dataChunk = (DataChunk)chunk;
                DataChunkCoordinate dc = vcoord.toDataChunkCoordinate(dataChunk);
                if (dataChunk.attributeMap.isWritable(dc))
                {
                    return;
                }

            }

            // make sure that the user didn't actually enter a value into the cell
            string enteredValue = "";
            // The new value is turned into a string, and any non-empty text means the user typed a
            // value, so no pivot happens.
            if (newValue == null)
            {
                enteredValue = "";
            }
            else if (newValue is string)
            {
                enteredValue = (string)newValue;
            }
            else
            {
                enteredValue = "" + newValue;
            }

            if (enteredValue.CompareTo("") != 0)
            {
                return;
            }

            if ((chunk.type == Chunk.ChunkType.COLUMN_LABELS) || (chunk.type == Chunk.ChunkType.ROW_LABELS))
            {
                // an empty label cell has nothing to pivot
                if (((object[,])chunk.value)[vcoord.row - chunk.startRow, vcoord.column - chunk.startColumn] != null)
                {
                    if (((object[,])chunk.value)[vcoord.row - chunk.startRow, vcoord.column - chunk.startColumn] is string)
                    {
                        if (((string)((object[,])chunk.value)[vcoord.row - chunk.startRow, vcoord.column - chunk.startColumn]).CompareTo("") == 0)
                        {
                            return; //any failed case
                        }
                    }
                }
            }
            else if (chunk.type == Chunk.ChunkType.SLICERS)
            {
                // user clicked in the overlap, thus forcing a refresh
                if (((object[,])chunk.value)[vcoord.row - chunk.startRow, vcoord.column - chunk.startColumn] == null)
                {
                    return; //any failed case
                }
            }

            Hierarchy[] columnHierarchies, rowHierarchies, slicerHierarchies, allHierarchies;
            Hashtable columnDepths, rowDepths;
            // PrePivot fills the hierarchy arrays and depth tables that the filtering below may
            // replace before they are handed to PostPivot.
            PrePivot(out columnHierarchies, out rowHierarchies, out slicerHierarchies, out allHierarchies, out columnDepths, out rowDepths);
            // If only one type of row member exist in the table, then disallow drilling to parent/child dim member,
            // because Excel's PivotTable drilling does not allow it. Another possibility is allowing to go to another type of
            // row member, creating another section in the rows. Then, the open cube would be the only way to drill to another type of member.
            Hierarchy lockedHierarchy = null;
            QueryChunk qc = null;
            int position = -1;
            // For column labels each row offset is a hierarchy position, for row labels each
            // column offset is one, and slicers map their 1-based cell position within the chunk
            // to an ordinal.
            if (chunk.type == Chunk.ChunkType.COLUMN_LABELS)
            {
                qc = q.columnQueryChunk;
                position = vcoord.row - chunk.startRow;
            }
            if (chunk.type == Chunk.ChunkType.ROW_LABELS)
            {
                qc = q.rowQueryChunk;
                position = vcoord.column - chunk.startColumn;
            }
            if (chunk.type == Chunk.ChunkType.SLICERS)
            {
                qc = q.slicerQueryChunk;
                position = ((SlicerChunk)chunk).getOrdinal(vcoord.row - chunk.startRow + 1, vcoord.column - chunk.startColumn + 1);
            }
            if (qc != null && position != -1)
            {
                // lockedHierarchy is the metadata hierarchy at the clicked position, and the
                // filtering below excludes its dimension type.
                lockedHierarchy = qc.hierarchies[position].getMetaDataHierarchy(q.cube, q);
            }
            // No filtering is done when lockAvailableTreeOnPivot returns true or no position was
            // found.
            bool lockTree = lockAvailableTreeOnPivot();
            if (position != -1 && !lockTree)
            {
                // Hierarchies that share the locked dimension type are dropped, and so are member
                // properties whose server hierarchy shares it; if nothing is left, the original
                // column list is kept.
                if (qc == q.columnQueryChunk && qc.numHierarchies > 1)
                {
                    ArrayList newColHierarchies = new ArrayList();
                    foreach (Hierarchy chgHierarchy in columnHierarchies)
                    {
                        // Disallow selection of the same hierarchy as the one chosen for the default
                        if (lockedHierarchy == null || chgHierarchy.dimensionTypeId != lockedHierarchy.dimensionTypeId)
                        {
                            // Disallow selection of the IA_Hierarchy for the same dimension.
                            if (chgHierarchy is IMemberProperty &&
                                lockedHierarchy != null &&
                                ((IMemberProperty)chgHierarchy).serverHierarchy.dimensionTypeId == lockedHierarchy.dimensionTypeId)
                            {
                                continue;
                            }
                            newColHierarchies.Add(chgHierarchy);
                        }
                    }
                    if (newColHierarchies.Count > 0)
                    {
                        columnHierarchies = (Hierarchy[])newColHierarchies.ToArray(typeof(Hierarchy));
                    }
                }
                // This applies the same exclusions as the column branch, written as one combined
                // condition, and it keeps the original row list when the filtered list is empty.
                if (qc == q.rowQueryChunk && qc != null && qc.numHierarchies > 1)
                {
                    ArrayList newRowHierarchies = new ArrayList();
                    foreach (Hierarchy chgHierarchy in rowHierarchies)
                    {
                        // Disallow selection of the same hierarchy as the one chosen for the default
                        if (lockedHierarchy == null || chgHierarchy.dimensionTypeId != lockedHierarchy.dimensionTypeId)
                        {
                            // Disallow selection of the IA_Hierarchy for the same dimension.
                            if (!(chgHierarchy is IMemberProperty) || lockedHierarchy == null || ((IMemberProperty)chgHierarchy).serverHierarchy.dimensionTypeId != lockedHierarchy.dimensionTypeId)
                            {
                                newRowHierarchies.Add(chgHierarchy);
                            }
                        }
                    }
                    if (newRowHierarchies.Count > 0)
                    {
                        rowHierarchies = (Hierarchy[])newRowHierarchies.ToArray(typeof(Hierarchy));
                    }
                }
                // Unlike the column and row branches, this one runs whatever the hierarchy count,
                // and it replaces the slicer list even when the filter leaves it empty.
                if (qc == q.slicerQueryChunk)
                {
                    ArrayList newSlicerHierarchies = new ArrayList();
                    foreach (Hierarchy chgHierarchy in slicerHierarchies)
                    {
                        // Disallow selection of the same hierarchy as the one chosen for the default
                        if (lockedHierarchy == null || chgHierarchy.dimensionTypeId != lockedHierarchy.dimensionTypeId)
                        {
                            // Disallow selection of the IA_Hierarchy for the same dimension.
                            if (chgHierarchy is IMemberProperty &&
                                lockedHierarchy != null &&
                                ((IMemberProperty)chgHierarchy).serverHierarchy.dimensionTypeId == lockedHierarchy.dimensionTypeId)
                            {
                                continue;
                            }
                            newSlicerHierarchies.Add(chgHierarchy);
                        }
                    }
                    slicerHierarchies = (Hierarchy[])newSlicerHierarchies.ToArray(typeof(Hierarchy));
                }
            }
            // PostPivot receives the possibly narrowed arrays together with the depth tables that
            // PrePivot filled.
            PostPivot(columnHierarchies, rowHierarchies, slicerHierarchies, columnDepths, rowDepths);
        }
    }
}
