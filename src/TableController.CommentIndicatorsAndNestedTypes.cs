/*
 * Adds to the table controller the code that turns comment crossings into worksheet cells and
 * marks those cells with comment and contributing-comment indicator pictures, along with formula
 * validation, comment member-name lookup and small nested helper types used by rendering and
 * reallocation. A crossing is mapped by the Table into data-chunk coordinates, which
 * getRangeFromCrossing shifts by the view's own row and column and the data chunk's start to reach
 * worksheet cells. Indicators are pictures named with a per-view prefix plus a GUID and kept in
 * _shapes; removal finds them again by that name prefix or a fixed file name, and by position on
 * the sheet. Formula checks write the formula into the calculated member manager's validation cell
 * and then inspect what that cell evaluates to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.IO;
using SAS.Shared.MSOffice;
using SAS.FM.Images;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using static Com.Sas.Ses.OfficeIntegration.Model.Global;
using Excel = Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using System.Runtime.InteropServices;

namespace PririTor
{
    /// <summary>
    /// TableController is the controller for a table form element. A TableController receives commands from the user
    /// (via the TableView, which is defined in a parent class) and takes appropriate action.  The TableController 
    /// has access to the Table (the model).
    /// </summary>
    public partial class TableController : ViewController , ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface,
                                   CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface,
                                   SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface,
                                   FilterSelectorHelperInterface
    {
        private enum ReferredMemberResolution { Unknown, CDAGet, NaN, CellRef };


        /// <summary>
        /// CVRender is used by the render routines to place the data value for the specified row, column point
        /// in the data chunk.  CVRender is constructed by the render routine and passed to the QueryResponses
        /// render method for population.
        /// </summary>
        public class CVRender
        {
            /// <summary>
            /// Coordinates are used as Range[row, column] on the range passed to render, which
            /// Excel indexes relative to that range's top-left cell, so row 1, column 1 is the
            /// range's first cell rather than a worksheet address.
            /// </summary>
            int _row;
            int _column;
            Object _cellValue;

            /// <summary>
            /// CVRender constructor
            /// </summary>
            /// <param name="row_DataChunk">Row coordinate in the data chunk</param>
            /// <param name="column_DataChunk">Column coordinate in the data chunk</param>
            /// <param name="cellValue">Data value object</param>
            public CVRender(int row_DataChunk, int column_DataChunk, Object cellValue)
            {
                _row = row_DataChunk;
                _column = column_DataChunk;
                _cellValue = cellValue;
            }

            /// <summary>
            /// Called by the QueryResponses render method, render inserts the data value into the worksheet
            /// at the row,column point specified in the constructor.
            /// </summary>
            /// <param name="range">Current row, column point in the data chunk.</param>
            public void render(Excel.Range range)
            {
                 ((Excel.Range)range[_row, _column]).setFormulaInvariantAsObject(_cellValue);
            }

        }

        /// <summary>
        /// RenderStyleClasses is a class used for storing all style class names used by the render routines.
        /// It is constructed by the render routine at the beginning of the render.
        /// </summary>
        internal class RenderStyleClasses
        {
            /// <summary>
            /// These fields are filled by position from the array returned by getExcelStyles, so
            /// each one depends on the order of the addToStyleLists calls in the constructor.
            /// </summary>
            public Excel.Style rowStyleDrillable;
            public Excel.Style columnStyleDrillable;
            public Excel.Style dataStyleEntryReadOnly;
            public Excel.Style dataStyleEntryWriteable;
            public Excel.Style dataStyleErrorCell;
            public Excel.Style dataStyleData;
            public Excel.Style dataStyleClientCalculatedMemberDataEntry;
            public Excel.Style dataStyleClientCalculatedMemberReadOnly;
            public Excel.Style dataStyleEntryProtectedMember;
            public Excel.Style dataStyleEntrySupplementedMember;
            public Excel.Style dataStyleEntryDataNoQuery;
            public Excel.Style dataStyleEntryReadProtectedMember;
            public Excel.Style dataStyleEntryHeldCell;
            public Excel.Style dataStyleEntryProtectedHoldableCell;

            /// <summary>
            /// RenderStyleClasses constructor.  If the defaultStyleName is null, or equal to the styleName, 
            /// no default style is created.
            /// </summary>
            /// <param name="table">The Table being rendered</param>
            /// <param name="wb">The Excel Workbook within which the rendering is taking place</param>
            public RenderStyleClasses(Table table, Excel.Workbook wb)
            {
                // The two lists are parallel: entry i of defaultStyleNames is the fallback for
                // entry i of styleNames, and addToStyleLists adds to both on every call so their
                // lengths always match.
                List<string> styleNames = new List<string>();
                List<string> defaultStyleNames = new List<string>();

                addToStyleLists(table.styleRowDrillableHeader, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_RowDrillableHeader,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleColumnDrillableHeader, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ColumnDrillableHeader,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataReadOnly, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataReadOnly,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataWriteable, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataWriteable,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleErrorCell, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ErrorCell,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleData, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_Data,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleClientCalculatedMemberDataEntry, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ClientCalculatedMemberDataEntry,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleClientCalculatedMemberReadOnly, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_ClientCalculatedMemberReadOnly,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataProtectedMember, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataProtectedMember,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataReadProtectedMember, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataReadProtectedMember,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataSupplementedMember, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataSupplementedMember,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataNoQuery, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataNoQuery,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataHeldCell, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataHeldCell,
                                                                styleNames, defaultStyleNames);
                addToStyleLists(table.styleEntryDataProtectedHoldableCell, Com.Sas.Ses.OfficeIntegration.View.Constants.StyleName_EntryDataProtectedHoldableCell,
                                                                styleNames, defaultStyleNames);

                // One style comes back per requested name, in request order, so styles[0] belongs
                // to the first addToStyleLists call and styles[13] to the fourteenth.
                Excel.Style[] styles = ApplicationController.getExcelStyles(wb, styleNames.ToArray(), defaultStyleNames.ToArray());

                // The index assignments must follow the order of the calls above; inserting or
                // moving a call without shifting these indices would give a field the wrong style.
                // Note the read-protected member call is ninth and the supplemented member call
                // tenth, matching indices 9 and 10.
                rowStyleDrillable = styles[0];
                columnStyleDrillable = styles[1];
                dataStyleEntryReadOnly = styles[2];
                dataStyleEntryWriteable = styles[3];
                dataStyleErrorCell = styles[4];
                dataStyleData = styles[5];
                dataStyleClientCalculatedMemberDataEntry = styles[6];
                dataStyleClientCalculatedMemberReadOnly = styles[7];
                dataStyleEntryProtectedMember = styles[8];
                dataStyleEntryReadProtectedMember = styles[9];
                dataStyleEntrySupplementedMember = styles[10];
                dataStyleEntryDataNoQuery = styles[11];
                dataStyleEntryHeldCell = styles[12];
                dataStyleEntryProtectedHoldableCell = styles[13];
            }

            /// <summary>
            /// Appends the table's style name and a fallback name to the parallel lists; the
            /// fallback is null unless both names are non-empty and different. For example, an
            /// empty table style name yields a null fallback even when a constant default exists.
            /// </summary>
            private void addToStyleLists(string styleName, string defaultStyleName, List<string> styleNames, List<string> defaultStyleNames)
            {
                string tmpDefaultStyleName = null;
                if (!String.IsNullOrEmpty(styleName)
                    && !String.IsNullOrEmpty(defaultStyleName)
                    && !styleName.Equals(defaultStyleName))
                {
                    tmpDefaultStyleName = defaultStyleName;
                }

                styleNames.Add(styleName);
                defaultStyleNames.Add(tmpDefaultStyleName);
            }
        }

        /// <summary>
        /// Holds a worksheet-relative point together with the chunk type it belongs to and two
        /// flags, reversed and insert, for use by this controller's user-interface handling.
        /// </summary>
        private class UIPoint
        {
            public int row;
            public int column;
            public bool reversed;
            public Chunk.ChunkType chunkType;
            public bool insert;
        }

        #region data validation

        /// <summary>
        /// Decides whether the value a formula produced in cell r is acceptable, returning false
        /// and the cell's displayed text as the reason when it is not. Only integer values are
        /// examined; any other value type counts as valid.
        /// </summary>
        private bool validateExcelFormulaRangeValue(Excel.Range r,out string strReason)
        {
            strReason = "";
            bool retVal = false;

            // Excel reports cell errors as negative integers, which is why only an int result can
            // signal a failed formula here.
            if (ExcelRangeHelper.getValue(r) is int)
            {
                try
                {
                    int bookmark = (int)ExcelRangeHelper.getValue(r);
                    // This value lies inside the error range tested next, so it must be checked
                    // first to be accepted; moving it after the range test would reject formulas
                    // that produce it.
                    if (bookmark == -2146826281) //xlErrValue error, defined calc include cdaget
                    {
                        retVal = true;
                    }
                    else if (bookmark >= -2146826288 && bookmark <= -2146826246) //Error code, parsing time syntax error.
                    {
                        // Any other integer from -2146826288 to -2146826246 inclusive is treated
                        // as a formula error, and the cell's displayed text becomes the reason;
                        // retVal stays false.
                        strReason = (String)r.Text;
                        
                    }
                    else
                    {
                        retVal = true;
                    }
                }
                catch (Exception)
                {
                    // A failure while reading or converting the value is reported the same way as
                    // an error code, with the cell text as reason.
                    strReason = (String)r.Text;
                }
            }
            else
                retVal = true;

            return retVal;
        }


        /// <summary>
        /// Convert a formula from user locale format to Invariant format.
        /// </summary>
        /// <param name="formulaUserLocale"></param>
        /// <returns></returns>
        private string convertFormulaUserLocaleToInvariant(string formulaUserLocale)
        {
            // The formula prefix is added when missing so that text typed without it is still set
            // as a formula rather than a literal.
            if (!formulaUserLocale.StartsWith(Constants.FMSConstantExcelFormulaPrefix))
            {
                formulaUserLocale = Constants.FMSConstantExcelFormulaPrefix + formulaUserLocale;
            }
            // The validation cell owned by the calculated member manager is used as a scratch
            // cell; with no manager or no cell the conversion cannot run and null is returned.
            CalculatedMemberManager cmgr = getBookController().getCalculatedMemberManager();
            if (cmgr == null) return null;
            Excel.Range validationCell = cmgr.getValidationCell();
            if (validationCell == null) return null;

            string formulaInvariant = null;
            // Exception reporting is suppressed while the user-locale formula is written, since a
            // formula that Excel rejects is an expected outcome here rather than an error to
            // report.
            Reflector.SuppressExceptionReporting = true;
            // Excel translates the formula when it is set in user-locale form; reading it back in
            // invariant form yields the converted text. A rejected set leaves formulaInvariant
            // null.
            if (validationCell.setFormulaUserLocaleAsString(formulaUserLocale))
            {
                formulaInvariant = validationCell.getFormulaInvariantAsString();
            }
            Reflector.SuppressExceptionReporting = false;
            return formulaInvariant;
        }

        /// <summary>
        /// Validates a formula in two stages: Excel must accept it when written to the validation
        /// cell, and the value it then evaluates to must pass validateExcelFormulaRangeValue.
        /// strReason holds the explanation on failure.
        /// </summary>
        private bool validateExcelFormula(string strFormula, out string strReason)
        {
            strReason = "";
            
            if (!strFormula.StartsWith(Constants.FMSConstantExcelFormulaPrefix))
            {
                strFormula = Constants.FMSConstantExcelFormulaPrefix + strFormula;
            }
            

            Excel.Worksheet worksheet = getWorksheet();
            CalculatedMemberManager cmgr = getBookController().getCalculatedMemberManager();
            // Without a calculated member manager or validation cell the formula is reported
            // invalid with an empty reason, and the worksheet is not reactivated.
            if (cmgr == null) return false;
            Excel.Range cmValidationCell = cmgr.getValidationCell();
            if (cmValidationCell == null) return false;

            bool bValidated = false;
            Reflector.SuppressExceptionReporting = true;
            // Exceptions are suppressed only around the write, so a syntax rejection shows up as a
            // false return instead of a reported error.
            bValidated = cmValidationCell.setFormulaInvariantAsString(strFormula);
            Reflector.SuppressExceptionReporting = false;
            if (bValidated)
            {
                // The formula was accepted, so the cell's computed value decides the result, e.g.
                // an error value in the checked range fails with the cell text as reason.
                bValidated = validateExcelFormulaRangeValue(cmValidationCell, out strReason);
            }
            else
            {
                // A formula Excel refused to store gets the localized FMSValidateException message
                // as its reason.
                strReason = _rmT.GetString("FMSValidateException");
            }
            // Reactivates the table's worksheet once the validation cell has been written, on both
            // the success and failure paths.
            worksheet.Activate();
            return bValidated;
        }
        #endregion

        #region IExcelSheetController implementation

        /// <summary>
        /// Finds the shape with the given name, or returns null if there is no such shape.
        /// </summary>
        public static Excel.Shape getExcelShape(Excel.Worksheet ws, string name)
        {
            // Shapes is a 1-based collection, so the loop runs from 1 to Count. The match is by
            // substring, so the first shape whose name contains name anywhere is returned,
            // including prefixed or GUID-suffixed names.
            Excel.Shapes shapes = ws.Shapes;
            if (shapes != null)
            {
                if (shapes.Count > 0)
                {
                    int nShapes = shapes.Count;
                    for (int i = 1; i <= nShapes; i++)
                    {
                        Excel.Shape shape = shapes.Item(i);
                        if (shape.Name.IndexOf(name) != -1)
                        {
                            return shape;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the row and column member display names for each of the given comment threads.
        /// </summary>
        public void getCommentThreadsMemberNames(CommentThread[] commentThreads, out List<List<string>> rowMembersL, out List<List<string>> columnMembersL)
        {            
            // All threads share the same query, row and column chunks and hierarchies, which are
            // fetched once and passed to the per-thread helper.
            Table table = (Table)view;
            // get row and column query chunk as general members will be removed from crossings
            QueryChunk rowChunk = table.getQuery().rowQueryChunk;
            QueryChunk columnChunk = table.getQuery().columnQueryChunk;
            // some forms don't have specific dimensions so we need to build this up
            Query q = table.getQuery();
            QueryHierarchy[] rqh = rowChunk.hierarchies;
            QueryHierarchy[] cqh = columnChunk.hierarchies;

            // The output lists are aligned by index with commentThreads: entry i of each list
            // holds the row or column member names for commentThreads[i].
            rowMembersL = new List<List<string>>();
            columnMembersL = new List<List<string>>();

            int currencyDimTypeId = q.cube.getCurrencyHierarchy()?.dimensionDTO.ID ?? -1;
            int freqDimTypeId = q.cube.getFrequencyHierarchy()?.dimensionDTO.ID ?? -1;
            int sourceDimTypeId = q.cube.getSourceHierarchy()?.dimensionDTO.ID ?? -1;

            // loop thru commentThreads
            for (int i = 0; i < commentThreads.Length; i++)
            {
                List<string> rowMembers;
                List<string> columnMembers;

                // Each thread's names are produced by getCommentThreadRowColumnMemberNames, the
                // same helper used by the single-thread method below.
                getCommentThreadRowColumnMemberNames(commentThreads[i], table, rowChunk, columnChunk, q, rqh, cqh, out rowMembers, out columnMembers);

                rowMembersL.Add(rowMembers);
                columnMembersL.Add(columnMembers);                
            }
        }

        /// <summary>
        /// Single-thread form of getCommentThreadsMemberNames; it gathers the same query pieces and
        /// delegates to the shared helper, whose out lists replace the ones allocated here.
        /// </summary>
        public void getCommentThreadMemberNames(CommentThread commentThread, out List<string> rowMembers, out List<string> columnMembers)
        {
            Table table = (Table)view;
            // get row and column query chunk as general members will be removed from crossings
            QueryChunk rowChunk = table.getQuery().rowQueryChunk;
            QueryChunk columnChunk = table.getQuery().columnQueryChunk;
            // some forms don't have specific dimensions so we need to build this up
            QueryHierarchy[] rqh = rowChunk.hierarchies;
            QueryHierarchy[] cqh = columnChunk.hierarchies;
            Query q = table.getQuery();

            rowMembers = new List<string>();
            columnMembers = new List<string>();

            getCommentThreadRowColumnMemberNames(commentThread, table, rowChunk, columnChunk, q, rqh, cqh, out rowMembers, out columnMembers);            
        }

        /// <summary>
        /// Builds display names for the members a comment's crossing holds, ordered by the table's
        /// row hierarchies and then its column hierarchies. A hierarchy with no matching tuple adds
        /// nothing, so with two row hierarchies and a crossing that only covers the first,
        /// rowMembers has one entry.
        /// </summary>
        private void getCommentThreadRowColumnMemberNames(CommentThread commentThread, Table table,QueryChunk rowChunk, 
            QueryChunk columnChunk, Query q, QueryHierarchy[] rqh, QueryHierarchy[] cqh, out List<string> rowMembers, out List<string> columnMembers)
        { 
            commentThread.crossing.getTuples(q.cube);
            Crossing theCrossing = commentThread.crossing;
            // A contributing comment thread is placed by its contributing crossing instead of the
            // crossing the comment was made on, so names describe where it appears in this table.
            if (commentThread is ContributingCommentThread)
                theCrossing = ((ContributingCommentThread)commentThread).contributingCrossing;

            rowMembers = new List<string>();
            columnMembers = new List<string>();

            // Tuples are matched to query hierarchies by dimension type id, and each hierarchy
            // takes the first matching tuple only, because of the break below.
            TupleHM[] tuplesTmp = theCrossing.getTuples(q.cube);
            //likely a fully qualified hierarchy not mentioned in queryhierarchy
            for (int i = 0; i < rqh.Length; i++)
            {
                QueryHierarchy qh = rqh[i];
                int dimTypeId = qh.getDimTypeId(q.cube);
                foreach (TupleHM tuple in tuplesTmp)
                {
                    // The member's display string uses the hierarchy's own display mode, so names
                    // follow how the table shows that hierarchy.
                    if (tuple.hierarchy.dimensionTypeId == dimTypeId)
                    {
                        string rdispString = tuple.member.getDisplayString(qh.displayModeEnum, false);
                        rowMembers.Add(rdispString);
                        break;
                    }
                }

            }
            //Cannot have two filter dims in two different chunks
            //so if not in the rows, assume in the columns
            for (int i = 0; i < cqh.Length; i++)
            {
                QueryHierarchy qh = cqh[i];
                int dimTypeId = qh.getDimTypeId(q.cube);
                foreach (TupleHM tuple in tuplesTmp)
                {
                    if (tuple.hierarchy.dimensionTypeId == dimTypeId)
                    {
                        string cdispString = tuple.member.getDisplayString(qh.displayModeEnum, false);
                        columnMembers.Add(cdispString);
                        break;
                    }
                }
            }           
        }

        /// <summary>
        /// Note that if this method is already called once from CommentController.ApplicationEventHandler.ApplicationContext_VisibleCubesChanged,
        /// then the ContributorCrossings are already refreshed, therefore don't call refreshContributingComments here, else it would hit an exception.
        /// It is also called by CommentController.refreshAllComments when user explicitly refresh all comments.
        /// </summary>
        /// <param name="getReplies"></param>
        /// <param name="commentThreads"></param>
        public bool refreshComments(bool getReplies, out CommentThread[] commentThreads)
        {
            // Delegates to the Table model, which fills commentThreads and returns the success
            // flag.
            return ((Table)view).refreshComments(getReplies, out commentThreads);
        }

        /// <summary>
        /// Deletion of comment threads is handled entirely by the Table model.
        /// </summary>
        public void deleteCommentThreads()
        {
            ((Table)view).deleteCommentThreads();
        }

        /// <summary>
        /// Passes the updated thread to the Table model.
        /// </summary>
        public void commentThreadUpdated(CommentThread commentThread)
        {
            ((Table)view).commentThreadUpdated(commentThread);
        }

        /// <summary>
        /// Adds a contributing indicator only when the Table accepts the other table's comment
        /// thread and reports the crossing where it lands in this table; otherwise nothing is
        /// drawn.
        /// </summary>
        public void contribtingCommentVerifyandAdd(Table otherTable, CommentThread commentThread)
        {
            Crossing otherContributingCrossing;
            // The out crossing is the location in this table, which is why it, not the thread's
            // own crossing, is passed to addContributingCommentIndicator.
            if (((Table)view).contributingCommentVerifyandAdd(otherTable, commentThread, out otherContributingCrossing))
            {
                addContributingCommentIndicator(otherContributingCrossing);
            }
        }
        /// <summary>
        /// Notify user that the comment cell they just opened is selected
        /// </summary>
        public Excel.Range[] commentCrossingSelected(Crossing crossing)
        {
            // Partial crossings are permitted so a comment can map to several cells; a crossing
            // that maps to none returns null, which is passed back to the caller.
            Excel.Range[] cells = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS);

            // Briefly select the commented cell to alert the user to which cell was opened
            if (cells != null)
            {
                // Each cell is activated in turn, so with several matches the last cell in the
                // array ends up active.
                foreach (Excel.Range cell in cells)
                {
                    cell.Activate();
                }
            }

            return cells;
        }
        /// <summary>
        /// Places an indicator picture with its top-left corner at the cell's top-left. The picture
        /// comes from a file in the temp folder named by the image id, while its size is taken from
        /// the workbook's cached image; the GUID suffix makes every shape name distinct, so
        /// repeated calls stack new shapes rather than reuse one.
        /// </summary>
        private void addShapeToRange(Excel.Range range, Images.IMAGEID imageID, string namePrefix)
        {
            double left = (double)range.Left;
            double top = (double)range.Top;

            System.Drawing.Image image = getBookController().workbookImages[imageID];

            // Path.GetTempPath ends with a directory separator, so simple concatenation forms the
            // file path.
            string pngFile = String.Format("{0}{1}", Path.GetTempPath(), Images.GetImageName(imageID));
            // AddPicture's two tri-state arguments are LinkToFile and SaveWithDocument, both set
            // to true here.
            Excel.Shape shape = range.Worksheet.Shapes.AddPicture(pngFile,
                                                                    Microsoft.Office.Core.MsoTriState.msoTrue,
                                                                    Microsoft.Office.Core.MsoTriState.msoTrue,
                                                                    (float)left,
                                                                    (float)top,
                                                                    image.Width,
                                                                    image.Height
                                                                  );

            // assign a name to the shape so we can find it later
            shape.Name = String.Format("{0}_{1}", namePrefix, Guid.NewGuid().ToString());
            // Every shape added is recorded in _shapes so that deleteAllShapes and the removal
            // methods can track it.
            _shapes.Add(shape);

            return;
        }
        /// <summary>
        /// Same as the overload above except the picture is positioned at the given top and left
        /// instead of the cell's own corner.
        /// </summary>
        private void addShapeToRange(Excel.Range range, Images.IMAGEID imageID, string namePrefix, double top, double left)
        {
            System.Drawing.Image image = getBookController().workbookImages[imageID];
            string pngFile = String.Format("{0}{1}", Path.GetTempPath(), Images.GetImageName(imageID));
            Excel.Shape shape = range.Worksheet.Shapes.AddPicture(pngFile,
                                                                    Microsoft.Office.Core.MsoTriState.msoTrue,
                                                                    Microsoft.Office.Core.MsoTriState.msoTrue,
                                                                    (float)left,
                                                                    (float)top,
                                                                    image.Width,
                                                                    image.Height
                                                                  );
            // assign a name to the shape so we can find it later
            shape.Name = String.Format("{0}_{1}", namePrefix, Guid.NewGuid().ToString());
            _shapes.Add(shape);
        }
        /// <summary>
        /// Removes indicators sitting exactly at the cell's top-left whose name equals pngName or
        /// starts with the name prefix. The shapes are copied into a list first so deleting them
        /// does not alter the collection being enumerated.
        /// </summary>
        private void removeShapeFromRange(Excel.Range range, string pngName, string name)
        {
            // find all shapes that intersect this range
            
            foreach (Excel.Shape shape in range.Worksheet.Shapes.Cast<Excel.Shape>().ToList())
            {
                // Shapes are matched by exact top-left position equal to the cell's, and only the
                // indicators of the given kind there are deleted.
                if ((shape.Top == (float)Convert.ToDouble(range.Top)) &&
                    (shape.Left == (float)Convert.ToDouble(range.Left)) &&
                    (shape.Name == pngName || shape.Name.StartsWith(name)))
                {
                    _shapes.Remove(shape);
                    shape.Delete();
                }
            }
            return;
        }
        /// <summary>
        /// Draws a comment indicator on every cell the crossing maps to; a crossing with no cells
        /// draws nothing.
        /// </summary>
        public void addCommentIndicator(Crossing crossing)
        {
            Excel.Range[] cells;
            cells = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS);
            if (cells == null)
                return;
            foreach (Excel.Range cell in cells)
            {
                // The prefix is COMMENT_INDICATOR_NAME formatted with the view name, so indicators
                // from different views on one sheet can be told apart.
                addShapeToRange(cell, Images.IMAGEID.COMMENT_INDICATOR, string.Format(COMMENT_INDICATOR_NAME, view.name));
            }

            return;
        }
        /// <summary>
        /// Deletes the indicators whose top-left lies inside the box spanned by the top-left
        /// corners of two view cells. Both coordinates must be valid, or nothing is removed.
        /// </summary>
        private void removeAllCommentIndicators(ViewCoordinate vcoordTL, ViewCoordinate vcoordBR, string pngName, string name)
        {
            // trace out rectangle defined by vcoordTL and vcoordBR and delete all comment indicators found there

            if (!vcoordTL.isValid() || !vcoordBR.isValid())
            {
                return;
            }

            Excel.Worksheet ws = getWorksheet();

            // View coordinates are 1-based relative to the view's row and column; for a view at
            // row 5, a view row of 1 gives worksheet row 5 + 1 - 1 = 5.
            ExcelCoordinate excelCoordTL = new ExcelCoordinate(row + vcoordTL.row - 1, column + vcoordTL.column - 1);
            ExcelCoordinate excelCoordBR = new ExcelCoordinate(row + vcoordBR.row - 1, column + vcoordBR.column - 1);
            Excel.Range cellAtTL = (Excel.Range)ws.Cells[excelCoordTL.row, excelCoordTL.column];
            Excel.Range cellAtBR = (Excel.Range)ws.Cells[excelCoordBR.row, excelCoordBR.column];
            // The bounds are the top-left corners of the two corner cells, inclusive; indicators
            // are placed at a cell's top-left, so those in the bottom-right cell still fall
            // inside.
            float top0 = (float)Convert.ToDouble(cellAtTL.Top);
            float left0 = (float)Convert.ToDouble(cellAtTL.Left);
            float top1 = (float)Convert.ToDouble(cellAtBR.Top);
            float left1 = (float)Convert.ToDouble(cellAtBR.Left);

            // A list copy of Shapes is iterated because matching shapes are deleted inside the
            // loop.
            foreach (Excel.Shape shape in ws.Shapes.Cast<Excel.Shape>().ToList())
            {
                float shapeTop = shape.Top;
                if (shapeTop < top0 || shapeTop > top1)            // shape is not within rectangle
                    continue;
                float shapeLeft = shape.Left;
                if (shapeLeft < left0 || shapeLeft > left1)        // shape is not within rectangle
                    continue;

                // delete comment indicator

                string shapeName = shape.Name;

                // The name has a GUID appended to make it unique, so only the start of the name is compared.
                if (shapeName != pngName && !shapeName.StartsWith(name))
                    continue;

                // shape is within rectangle and so is comment indicator
                _shapes.Remove(shape);
                shape.Delete();
            }

            return;
        }
        /// <summary>
        /// Removes plain comment indicators in the rectangle, matched by the fixed file name or
        /// this view's comment indicator prefix.
        /// </summary>
        private void removeAllCommentIndicators(ViewCoordinate vcoordTL, ViewCoordinate vcoordBR)
        {
            removeAllCommentIndicators(vcoordTL, vcoordBR, "CommentIndicator.png", string.Format(COMMENT_INDICATOR_NAME ,view.name));
        }

        /// <summary>
        /// Same rectangle removal, but for contributing comment indicators and their own prefix.
        /// </summary>
        private void removeAllContributingCommentIndicators(ViewCoordinate vcoordTL, ViewCoordinate vcoordBR)
        {
            removeAllCommentIndicators(vcoordTL, vcoordBR, "ContributingCommentIndicator.png", string.Format(CONTRIBUTING_COMMENT_INDICATOR_NAME, view.name));
        }

        /// <summary>
        /// Clears plain comment indicators anywhere on the worksheet. The prefix check is limited
        /// to this view, but a shape named exactly CommentIndicator.png is removed regardless of
        /// view.
        /// </summary>
        public void removeAllCommentIndicators()
        {
            foreach (Excel.Shape shape in getWorksheet().Shapes.Cast<Excel.Shape>().ToList())
            {
                if (shape.Name == "CommentIndicator.png" || 
                    shape.Name.StartsWith(string.Format(COMMENT_INDICATOR_NAME, view.name)))
                {
                    _shapes.Remove(shape);
                    shape.Delete();
                }
            }
        }

        /// <summary>
        /// Deletes every shape recorded in _shapes from the worksheet, whatever prefix it was
        /// given.
        /// </summary>
        public void deleteAllShapes()
        {
            foreach (Excel.Shape shape in _shapes)
            {
                shape.Delete();
            }
        }

        /// <summary>
        /// Removes the plain comment indicators from every cell the crossing maps to, leaving
        /// contributing indicators at those cells in place.
        /// </summary>
        public void removeCommentIndicator(Crossing crossing)
        {
            Excel.Range[] cells;
            cells = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS);
            if (cells == null)
                return;
            foreach (Excel.Range cell in cells)
            {
                removeShapeFromRange(cell, "CommentIndicator.png", string.Format(COMMENT_INDICATOR_NAME, view.name));
            }
            return;
        }

        public void addContributingCommentIndicator(Crossing crossing)
        {
            Excel.Range[] cells;
            // When contributing comments are turned off, the call removes the contributing comment
            // indicators at the crossing's cells instead of adding an indicator.
            if (!CommentController.Instance().wantContributingComments())
            {             
                cells = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS);
                if (cells == null)
                    return;
                foreach (Excel.Range cell in cells)
                {
                    removeShapeFromRange(cell, "ContributingCommentIndicator.png", string.Format(CONTRIBUTING_COMMENT_INDICATOR_NAME, view.name));
                }

                return;
            }

            // Contributing comments are wanted, so each mapped cell receives a contributing
            // indicator; calling again for the same crossing adds another shape at the same spot.
            cells = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS);
            if (cells == null)
                return;
            foreach (Excel.Range cell in cells)
            {
                addShapeToRange(cell, Images.IMAGEID.CONTRIBUTING_COMMENT_INDICATOR, string.Format(CONTRIBUTING_COMMENT_INDICATOR_NAME, view.name));
            }

            return;
        }

        /// <summary>
        /// Uses the same cell mapping as addContributingCommentIndicator, so the removal reaches
        /// the cells the indicators were drawn on.
        /// </summary>
        public void contributingCommentCrossingDeleted(Crossing crossing)
        {
            // remove contributing comment indicator from all cells potentially tied to this crossing
            Excel.Range[] cells;
            cells = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS);
            if (cells == null)
                return;
            foreach (Excel.Range cell in cells)
            {
                removeShapeFromRange(cell, "ContributingCommentIndicator.png", string.Format(CONTRIBUTING_COMMENT_INDICATOR_NAME, view.name));
            }
            return;
        }

        /// <summary>
        /// Worksheet-wide counterpart of contributingCommentCrossingDeleted, matching the fixed
        /// file name or this view's contributing prefix.
        /// </summary>
        public void removeAllContributingCommentIndicators()
        {
            foreach (Excel.Shape shape in getWorksheet().Shapes.Cast<Excel.Shape>().ToList())
            {
                if (shape.Name == "ContributingCommentIndicator.png" ||
                    shape.Name.StartsWith(string.Format(CONTRIBUTING_COMMENT_INDICATOR_NAME, view.name)))
                {
                    _shapes.Remove(shape);
                    shape.Delete();
                }
            }
        }

        /// <summary>
        /// Maps a crossing to worksheet cells through the Table's data-chunk coordinates. It
        /// returns null for a null crossing, for no coordinates, or when no data chunk exists yet.
        /// mungeCrossings is passed straight to the Table.
        /// </summary>
        public Excel.Range[] getRangeFromCrossing(Crossing crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode queryMode = Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PERMIT_PARTIAL_CROSSINGS, bool mungeCrossings = true)
        {
            if (crossing == null) return null;
            Table table = (Table)view;
            DataChunkCoordinate[] dccs = table.getDataChunkCoordinates(crossing, queryMode, mungeCrossings);
            if (dccs == null) return null;

            // The data chunk's start row and column are needed to turn chunk coordinates into
            // sheet positions, so a table without a data chunk yields no cells.
            Chunk chunk = table.getExistingChunk(Chunk.ChunkType.DATA_CHUNK);
            if (chunk == null) return null;

            // Don't want to insert the shape until we have located all cells
            Excel.Worksheet ws = getWorksheet();
            List<Excel.Range> cells = new List<Excel.Range>();
            foreach (DataChunkCoordinate dcc in dccs)
            {
                int savedRow = this.row;               // note that row,column are attributes of the view (shared by all content)
                int savedColumn = this.column;
                // Worked example: with the view at row 5, a chunk starting at row 3 and a
                // coordinate row of 2, the cell row is 5 + 3 - 1 + 2 = 9; columns use the same
                // formula.
                Excel.Range cell = ((Excel.Range)ws.Cells[savedRow + chunk.startRow - 1 + dcc.row, savedColumn + chunk.startColumn - 1 + dcc.column]);
                cells.Add(cell);
            }

            return cells.ToArray();
        }
 
        #endregion IExcelSheetController implementation

        #region debug methods

        //called from ApplicationController.refreshAllViews()
        //pops a dlg box that contains the memory footprint of the active table
        public void debugMemorySize(DebugMessageLevel dbgMsgLvl = DebugMessageLevel.high)
        {
            // Only a Table view reports anything; other view types make this a no-op.
            Table table = view as Table;
            if (table != null)
            {
                DebugMessage("Memory footprint for TableController of Table " + table.name + ":", dbgMsgLvl); //pops msg box if lvl is high
                table.debugMemorySize(dbgMsgLvl);
            }

        }
        #endregion debug methods

        /// <summary>
        /// A hierarchy override whose member list is reduced to the children of a single allocation
        /// member.
        /// </summary>
        public class AllocationHierarchy : HierarchyOverride
        {
            Member _allocateMember;

            public AllocationHierarchy(Hierarchy h, Member allocateMember)
                : base(h)
            {
                _allocateMember = allocateMember;

            }

            /// <summary>
            /// Adds the lowest bit flag to whatever request filters the base hierarchy already
            /// sets, keeping the existing bits.
            /// </summary>
            override protected int getHierarchyMemberRequestFilters()
            {
                return base.getHierarchyMemberRequestFilters() | 1;
            }

            /// <summary>
            /// Replaces the hierarchy's children with those of the allocation member, looked up by
            /// that member's id.
            /// </summary>
            override protected void overrideMembers()
            {
                int id = _allocateMember.Id;
                List<int> children = getChildren(id);
                   
               base.setChildren(children);
               
            }

        }

        /// <summary>
        /// A write-back handler that returns true from sameValueOkForWriteBack, so a value equal to
        /// the existing one is not refused.
        /// </summary>
        public class ReallocateWriteBackResponseHandler : WriteBackResponseHandler
        {
            public override bool sameValueOkForWriteBack()
            {
                return true;
            }
        }

        /**
         * Delegate to use when invoking SetClipForm to show the Data Filter dlg.
         */
        private delegate void ShowDataFilter(DataFilterUserInfo dfInfo);

        /// <summary>
        /// Static, so a single counter starting at 1 is shared by every TableController instance.
        /// </summary>
        static int sortNum = 1;

        /// <summary>
        /// Colors the cells of each crossing in the highlight info and switches any red number
        /// format colour to black in those cells.
        /// </summary>
        private void applyCellHilite(CellHiliteInfo cellHiliteInfo)
        {
            // Excel's Interior.Color takes an OLE color integer, so the .NET Color is converted
            // with ColorTranslator.ToOle first.
            int iColor = System.Drawing.ColorTranslator.ToOle(cellHiliteInfo.hiliteColor);
            cellHiliteInfo.crossings.ForEach(delegate(Crossing crossing)
                                                {
                                                    // Zero-coordinate crossings are ignored and no
                                                    // munging is done, so only cells the crossing names
                                                    // exactly are highlighted; unmapped crossings are
                                                    // skipped.
                                                    Excel.Range[] ranges = getRangeFromCrossing(crossing, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.IGNORE_CROSSINGS_WITH_ZERO_COORDINATES, false);
                                                    if (ranges != null && ranges.Length != 0)
                                                    {
                                                        foreach (Excel.Range range in ranges)
                                                        {
                                                            range.Interior.Color = iColor;
                                                            // The format is changed by plain text replacement;
                                                            // for example "#,##0;[Red]-#,##0" becomes
                                                            // "#,##0;[Black]-#,##0".
                                                            range.NumberFormat = range.NumberFormat.ToString().Replace("Red", "Black");
                                                        }
                                                    }
                                                }
            );
        }
    }
}
