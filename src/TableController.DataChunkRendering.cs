/*
 * Paints one data chunk of a table into an Excel worksheet. It intersects the changed view
 * rectangle with the chunk and writes the chunk's formulas into that block. Then it layers cell
 * styles, member styles, list validation, bolding, number formats and comment indicators over it.
 * Positions move between view coordinates (offset by startRow/startColumn, minus one, to reach
 * Excel cells), 0-based data chunk indexes (offset by olR_offset/olC_offset) and Excel cell
 * coordinates. Per-cell style and type choices are first gathered into arrays and lists, then
 * applied in bulk through renderStylesInDataChunk and createRanges. Any exception is logged and
 * ends the render.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Forms;
using System.Reflection;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using SAS.FM.Images;
using SAS.Shared.MSOffice;
using Excel = Microsoft.Office.Interop.Excel;


namespace PririTor
{
	public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
	{
		/// <summary>
		/// Render from the top left to the bottom right coordinates.
		/// </summary>
		private void renderDataChunk(global::Microsoft.Office.Interop.Excel.Workbook wb, global::Microsoft.Office.Interop.Excel.Worksheet ws, global::Microsoft.Office.Interop.Excel.Range range,
            RenderStyleClasses rsc, Chunk ch,
			Table table, Query query,
			int startRow, int startColumn,
			bool hasCalculatedMembers,
            out string renderChunksString,
            ViewCoordinate vcoordTLChanged, ViewCoordinate vcoordBRChanged)
        {
            // Stays empty when the chunk is not a DataChunk, or when an exception ends the render
            // before the styles are written.
            renderChunksString = "";
			DataChunk dch = ch as DataChunk;
			if (dch == null)
			{
				return;
			}
			ViewCoordinate vcoordTrimmedTopLeft, vcoordTrimmedBottomRight;
			// The trimmed rectangle is the part of the changed rectangle that falls inside this
			// chunk; only that part is written.
			trimToChunk(vcoordTLChanged, vcoordBRChanged, dch, out vcoordTrimmedTopLeft, out vcoordTrimmedBottomRight);

            // for debugging
            Global.DebugMessage(
                "TableController::renderDataChunk trimmed " + getRectangleDebugString(vcoordTLChanged, vcoordBRChanged) + 
                " to " + getRectangleDebugString(vcoordTrimmedTopLeft, vcoordTrimmedBottomRight) + 
                " for data chunk.", Global.DebugMessageLevel.DEBUG_LEVEL_VERBOSE);

			ViewCoordinate vcoordTL = vcoordTrimmedTopLeft;
			ViewCoordinate vcoordBR = vcoordTrimmedBottomRight;
			// When the trim gives an invalid rectangle, the whole chunk is painted instead.
			if (!vcoordTrimmedTopLeft.isValid() || !vcoordTrimmedBottomRight.isValid())
			{
                // we don't expect the coords to be invalid often, but when they are, it's probably okay... the apply was
                // probably called because a change just occurred to the cells in the database local adapter and we asked them to redraw...
                // the table could be in the process of changing to a new rectangle of cells, but, it hasn't been reported that the
                // materialization has changed yet and the old materialization doesn't intersect with the range of cells we really want to paint,
                // thus trimmed changed gives a range where end is before start...
				vcoordTL = new ViewCoordinate(dch.startRow, dch.startColumn);
				vcoordBR = new ViewCoordinate(dch.endRow, dch.endColumn);
			}
			// Sizes are inclusive, e.g. top left (4,2) and bottom right (6,5) give width 5-2+1 = 4
			// and height 6-4+1 = 3.
			int iTranslatedWidth = vcoordBR.column - vcoordTL.column + 1;
			int iTranslatedHeight = vcoordBR.row - vcoordTL.row + 1;
			int rowsToRender = iTranslatedHeight;
			int colsToRender = iTranslatedWidth;

			// Excel cell of the trimmed top left, e.g. startRow 5 and view row 4 give Excel row
			// 5+4-1 = 8.
			ExcelCoordinate ecoordTransformOffset = new ExcelCoordinate(startRow + vcoordTL.row - 1, startColumn + vcoordTL.column - 1);
			// Offset of the trimmed area inside the chunk's arrays, e.g. chunk starting at view
			// row 1 trimmed to start at row 4 gives 3, so render row 0 reads data row 3.
			int olR_offset = vcoordTL.row - dch.startRow;// for 0 based indexing basically 
			int olC_offset = vcoordTL.column - dch.startColumn; // for 0 based indexing basically
			// Excel cell of the whole chunk's top left, used for the member-style array, which
			// covers the full chunk and not just the trimmed part.
			ExcelCoordinate ecoordTranslatedTopLeft = new ExcelCoordinate(startRow + dch.startRow - 1, startColumn + dch.startColumn - 1);

			Excel.Range startRangeTransform = (Excel.Range)ws.Cells[ecoordTransformOffset.row, ecoordTransformOffset.column];
			Excel.Range endRangeTransform = (Excel.Range)ws.Cells[ecoordTransformOffset.row + iTranslatedHeight - 1, ecoordTransformOffset.column + iTranslatedWidth - 1];
			// The block of worksheet cells that receives the base style and the formulas.
			Excel.Range bangInAFlangeNaR = ws.get_Range(startRangeTransform, endRangeTransform);

			int chunkRows = dch.height;
			int chunkCols = dch.width;
			int chunkRowS = dch.startRow;
			int chunkColS = dch.startColumn;
			object[,] dataValues = dch.value;
			DataChunkAttributeMap dcam = dch.attributeMap;

			try
			{
				Excel.Style rangeStyle = null;
				// A read-only table gets the plain data style as its base; otherwise the entry
				// read-only style is the base. Both are later overwritten cell by cell through
				// renderStylesInDataChunk.
				if (table.readOnly)
				    rangeStyle = rsc.dataStyleData;
				else
				    rangeStyle = rsc.dataStyleEntryReadOnly;
				ptExcel.start("Range.Style and Range.ClearComments");
				if (rangeStyle != null)
                    bangInAFlangeNaR.Style = rangeStyle.Name;
				ptExcel.end();

			    int boldCount = 0;
				// Bold coordinates are mapped through the query's previous result to chunk
				// coordinates; only those that land in this chunk get bit 1 set and are counted.
				// The count later presizes the bold cell list.
				bool oldRezBoldFormula = table.boldHash != null && table.boldHash.Count > 0;
			    if (oldRezBoldFormula)
			    {
			        foreach (QuerySliceCoordinate qsc in table.boldHash.Keys)
			        {
			            QueryCoordinate qc = table.getQuery().previousResult.toQueryCoordinate(qsc);
			            DataChunkCoordinate dcc = table.getDataChunkCoordinate(qc);
			            if (dcc.isValid())
			            {
			                dcam.setBit(dcc, 1);
			                boldCount++;
			            }
			        }
			    }
				object[,] dataFormulas = dch.formula;
				int startIndexRows = dataFormulas.GetLowerBound(0);
				int startIndexCols = dataFormulas.GetLowerBound(1);
				// Works on a copy so that replacing formula strings with their values below leaves
				// dch.formula itself unchanged.
				object[,] dataFormulasCopy = new object[dataFormulas.GetLength(0), dataFormulas.GetLength(1)];
				Array.Copy(dataFormulas, dataFormulasCopy, dataFormulas.Length);
				// When the table can't be written, each string formula outside calculated members
				// is swapped for its value in the copy. The formula text is shown as a cell
				// comment instead.
				if (!table.isWriteable(false))
				{
					for (int r = dataFormulasCopy.GetLowerBound(0); r <= dataFormulasCopy.GetUpperBound(0); r++)
					{
						for (int c = dataFormulasCopy.GetLowerBound(1); c <= dataFormulasCopy.GetUpperBound(1); c++)
						{
							if (hasCalculatedMembers && dcam.isCalculatedMember(r + startIndexRows, c + startIndexCols))
								continue;

							object formula = dataFormulasCopy[r, c];
							if (formula is string)
							{
								object val = dch.value[r, c];
								if (formula != val) // both point to the same object in the error count zero case (for instance) so don't dirty the diamond corner in that case
								{
									dataFormulasCopy[r, c] = val;
									try // create comment and set text
									{
										ptExcel.start("Range.CheckedCreate and Comment setting");
										ptRangeFetch.start();
										// Uses the caller's range with 1-based Range indexing, so
										// array index 0 maps to its first row or column.
										Excel.Range rng = (Excel.Range)range[r + 1, c + 1];
										ptRangeFetch.end();
										string commentText = (string)formula;
										Excel.Comment cmnt = rng.Comment;
										if (cmnt != null)
										{
											string cText = cmnt.Text("", 1, false);
											// An existing comment is rewritten only when it
											// doesn't already start with this text, so repeated
											// renders don't keep adding it.
											if (!cText.StartsWith(commentText))
												cmnt.Text(commentText + Constants.Character_LF + Constants.Character_LF, 1, false);
										}
										else
										{
										    // A new comment also gets the balloon indicator shape,
										    // named with the view's name.
										    addShapeToRange(rng, Images.IMAGEID.BALLOON, String.Format(COMMENT_INDICATOR_NAME, view.name));
										    rng.AddComment(commentText + Constants.Character_LF + Constants.Character_LF);
										}
										ptExcel.end();
									}
									catch
									{ 
									}
								}
							}
						}
					}
				}

                // With enabled calculated members present, Excel screen updating and automatic
                // calculation are switched off while formulas are written. This avoids a
                // recalculation per write; the old values are saved for the finally block.
                bool cdaexists = table.hasEnabledCalculatedMembers();
                Excel.Application application = null;
				bool oldSU = true;
				XlCalculation oldCalculation = XlCalculation.xlCalculationAutomatic;
				if (cdaexists && ws != null)
				{
                    application = ws.Application;
                    ApplicationController.AddRefComObject(application, "renderDataChunk");
					oldSU = application.ScreenUpdating;
				    oldCalculation = application.Calculation;
					application.ScreenUpdating = false;
					application.Calculation = XlCalculation.xlCalculationManual;
				}
                BookController bkController = this.getBookController();
                // The book controller's holdCDA flag is held true during the write and its old
                // value restored afterwards.
                bool oldHoldCdaState = bkController.holdCDA;
                if (cdaexists)
                    bkController.holdCDA = true;
                    
				// Exception reporting is suppressed only around the formula write; the finally
				// block turns it back off even when the write throws.
				Reflector.SuppressExceptionReporting = true;
				try
				{

				// When the render area is smaller than the chunk, the formulas are copied out at
				// the trim offsets. E.g. 3 rows from offset 3 copy data rows 3 to 5.
				if (rowsToRender != dataFormulasCopy.GetLength(0) || colsToRender != dataFormulasCopy.GetLength(1))
				{
					object[,] dataOLFormulaArray = new object[rowsToRender, colsToRender];
					for (int r = 0; r < rowsToRender; r++)
					{
						for (int c = 0; c < colsToRender; c++)
						{
							dataOLFormulaArray[r, c] = dataFormulasCopy[r + olR_offset, c + olC_offset];
						}
					}
					bangInAFlangeNaR.setFormulaInvariantAsObjectArray2D(dataOLFormulaArray);
				}
				else
				{
					object[,] dataOLFormulaArray = new object[rowsToRender, colsToRender];
					// Same size as the chunk, so a straight linear copy of all elements fits the
					// new array.
					Array.Copy(dataFormulasCopy, dataOLFormulaArray, dataFormulasCopy.Length);
					bangInAFlangeNaR.setFormulaInvariantAsObjectArray2D(dataOLFormulaArray);
				}
				}
				finally
				{
				Reflector.SuppressExceptionReporting = false;

				if (cdaexists)
				{
                    // Before holdCDA is restored, the CDA cache is cleared, so cached values from
                    // before the write are not reused.
                    var cdac = bkController.formulaCells;
                    bkController.nukeCDACache();
                    bkController.holdCDA = oldHoldCdaState;

					if (application != null)
					{
						// Calculation is restored before screen updating, and the application
						// reference taken with AddRefComObject is released here.
						application.Calculation = oldCalculation;
                        application.ScreenUpdating = oldSU;
                        ApplicationController.ReleaseComObject(application, "renderDataChunk");
					}
				}

				}

				// One style per rendered cell, indexed from the trimmed top left, chosen below and
				// written in one pass by renderStylesInDataChunk.
				Excel.Style[,] styles = new Excel.Style[rowsToRender, colsToRender];

				DateTimeFormatInfo dinfo = CultureInfo.CurrentCulture.DateTimeFormat;
				string dateOnlyNumFmt = dinfo.ShortDatePattern;
				// Time format for timestamp cells. A pattern "h:mm:ss tt" becomes "H:mm:ss " after
				// the two replacements, a 24-hour clock with the AM/PM marker removed.
				string timeOnlyNumFmt = dinfo.LongTimePattern; // ShortTimePattern omits seconds, LongTimePattern seems to include them
				timeOnlyNumFmt = timeOnlyNumFmt.Replace('h', 'H');
				timeOnlyNumFmt = timeOnlyNumFmt.Replace("tt", ""); // Excel will automatically translate to am or pm if the curr locale Excel runs under supports it i.e. imagine the space seperator character is irrelevant
				string dateAndTimeNumFmt = dinfo.ShortDatePattern + " " + timeOnlyNumFmt;

				// Cells are sorted into lists by value type so each list can be combined into
				// ranges and given one number format.
				ArrayList dateCells = new ArrayList();
				ArrayList timestampCells = new ArrayList();
				ArrayList intCells = new ArrayList();
				ArrayList stringCells = new ArrayList();
                // Numeric-looking string values, keyed by chunk coordinate, are written again
                // after their cells get the Text format.
                Dictionary<DataChunkCoordinate, string> numericLookingStrings = new Dictionary<DataChunkCoordinate, string>(colsToRender);

				bool triggerServer = false;
				// Only the CLIENTCALC_OFFLINE and OFFLINE_CAPTURE product states set
				// triggerServer. It decides below whether NaN values show the error style.
				if (table.book != null && table.book.serverProvider != null)
				{
					ProductState ps = table.book.serverProvider.getProductState();
					if (ps == ProductState.CLIENTCALC_OFFLINE || ps == ProductState.OFFLINE_CAPTURE)
						triggerServer = true;
				}

				bool doingQuery = query.isDoingQuery();
				bool vreadonly = ((Table)view).readOnly;

				// benchmark just how fast we can assemble the collection of individual styles and appropriately assigned classifications
				Stopwatch sw = new Stopwatch();
				sw.Start();
				for (int dstyles_r = 0; dstyles_r < rowsToRender; dstyles_r++)
				{
					int data_r = dstyles_r + olR_offset;
					for (int dstyles_c = 0; dstyles_c < colsToRender; dstyles_c++)
					{
						int data_c = dstyles_c + olC_offset;
						// Outside a query every cell gets the no-query style, and no type lists,
						// NaN handling or numeric-string capture are done for it.
						if (!doingQuery)
						{
							styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryDataNoQuery;
						}
						else
						{
							int bits = dcam.getBits(data_r, data_c);

							// Checks run in priority order and the first match wins: protected
							// member, then protected holdable formset form, then protected, held,
							// supplemented, writable, and read-only as the fallback.
							if (!vreadonly)
							{
								// immediate return types
								if (dcam.isProtectedMember(bits))
									styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryProtectedMember;
								else if (dcam.isProtectedModelFormsetForm(bits) && dcam.isHoldable(bits))
									styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryProtectedHoldableCell;
								else if (dcam.isProtected(bits))
									styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryProtectedMember;
								else if (dcam.isHoldable(bits) && dcam.isHeld(bits))
									styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryHeldCell;
                                else if (dcam.isSupplementedMember(bits))  // Sussessfully Supplemented Cells with Current Data View
                                     styles[dstyles_r, dstyles_c] = rsc.dataStyleEntrySupplementedMember;
								else if (dcam.isWritable(bits))
									styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryWriteable;
								else
									styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryReadOnly;
							}
							else
							{
								styles[dstyles_r, dstyles_c] = rsc.dataStyleData;
							}

							// Excel coordinates of this cell, used only to pick its number-format
							// list.
							int r = ecoordTransformOffset.row + dstyles_r;
							int c = ecoordTransformOffset.column + dstyles_c;

							// The type checks are exclusive, so a cell joins at most one of the
							// date, timestamp, int or string lists.
							if (dcam.isDateMember(bits))
							{
								Excel.Range rng = (Excel.Range)ws.Cells[r, c];
								dateCells.Add(rng);
							}
							else if (dcam.isTimestampMember(bits))
							{
								Excel.Range rng = (Excel.Range)ws.Cells[r, c];
								timestampCells.Add(rng);
							}
							else if (dcam.isIntMember(bits))
							{
								Excel.Range rng = (Excel.Range)ws.Cells[r, c];
								intCells.Add(rng);
							}
							else if (dcam.isStringMember(bits))
							{
								Excel.Range rng = (Excel.Range)ws.Cells[r, c];
								stringCells.Add(rng);
							}

							// Calculated members override the entry style chosen above, with
							// separate styles for read-only and writable views.
							if (hasCalculatedMembers && dcam.isCalculatedMember(bits))
							{
								if (!vreadonly)
								{
									styles[dstyles_r, dstyles_c] = rsc.dataStyleClientCalculatedMemberDataEntry;
								}						
								else
								{
									styles[dstyles_r, dstyles_c] = rsc.dataStyleClientCalculatedMemberReadOnly;
								}
							}
							// previously calculated else sets will be consistent on alternate runs so override with those afterwards
							bool crp = dcam.isReadProtectedMember(bits);
							// Read protection overrides every style set so far.
							if (crp)
								styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryReadProtectedMember;

							object ob = dataValues[data_r, data_c];

							//if the value is null, either because there is no data, or because it is an unformulable "ERROR" 
							//cell, then set its style to the color of text on white.
							if (ob == null)
							{
								if (crp)
									styles[dstyles_r, dstyles_c] = rsc.dataStyleEntryReadProtectedMember;
								else
									styles[dstyles_r, dstyles_c] = rsc.dataStyleErrorCell;
							}
							else if (!(ob is string))
							{
								// Any non-null, non-string value is unboxed as a double; another
								// boxed type would throw here and the outer catch would end the
								// render.
								double doubleval = (double)ob;
								bool whiteOutCondition = false;
								// NaN shows the error style unless triggerServer is set. In that
								// case it shows only when table.hasNoRenderCells is true.
								if (!triggerServer)
								{
									// only case where cleared data is meaningful
									whiteOutCondition = true;
								}
								else if (triggerServer)
								{
									// possible attend mode, or current data view data
									if (table.hasNoRenderCells) // no data, then redo clear
										whiteOutCondition = true;
								}
								if (double.IsNaN(doubleval) && whiteOutCondition == true)
								{
									styles[dstyles_r, dstyles_c] = rsc.dataStyleErrorCell;
								}
							}

							if (ob is string)
							{
								string stringFormula = (string)ob;
								double result;
								// Strings are recorded when double.TryParse accepts them under the
								// current culture, e.g. "0012" or "1.5".
								if (double.TryParse(stringFormula, out result))
								{
									numericLookingStrings.Add(new DataChunkCoordinate(data_r, data_c), stringFormula);
								}
							}
						}
					}
				}
				sw.Stop();

				Global.DebugMessage("new bits: " + sw.ElapsedMilliseconds + "ms.", Global.DebugMessageLevel.DEBUG_METHODTRACE_VERBOSE);

				// Writes the per-cell styles starting at the trimmed top left; its returned text
				// becomes the out parameter.
				renderChunksString = renderStylesInDataChunk(ws, ecoordTransformOffset, rsc, styles);

				// Member styles are defined per hierarchy. For each hierarchy, every member code
				// of each bundle is mapped to its style name, keyed by the hierarchy's
				// dimensionTypeId.
				Hierarchy[] hs = table.getMemberStyleHierarchyOrder();
				if (hs.Length != 0)
				{
					Dictionary<int, Dictionary<string, string>> htcode_membercode_stylename = new Dictionary<int, Dictionary<string, string>>();
				    bool bFormatsExist = false;
					foreach (Hierarchy h in hs)
					{
						Table.MemberStyleBundle[] mss = table.getMemberStyleBundles(h);
						if (mss != null)
						{
							Dictionary<string, string> ddd = new Dictionary<string, string>();
							foreach (Table.MemberStyleBundle msb in mss)
							{
								bFormatsExist = true;
								string stylename = msb.styleName;
								foreach (Member m in msb.members)
								{
									// Dictionary.Add throws if the same member code appears twice
									// within a hierarchy's bundles, and the outer catch then ends
									// the render.
									ddd.Add(m.Code, stylename);
								}
							}
							if (ddd.Keys.Count > 0)
								htcode_membercode_stylename.Add(h.dimensionTypeId, ddd);
						}
					}
					if (bFormatsExist)
					{
						Query theQuery = table.getQuery();
						ViewCoordinate vc = new ViewCoordinate(dch.startRow, dch.startColumn);
    					Dictionary<string, Excel.Style> wbstyles_catch = getExcelStyles(wb);
						// Member styles cover the whole chunk, indexed from the chunk's own top
						// left.
						Excel.Style[,] mixed = new Excel.Style[chunkRows, chunkCols];

						// Each styled hierarchy is matched to its tuple in the chunk's top-left
						// crossing. It is also matched to the query chunk holding it, its position
						// there, and its axis: slicer 0, rows 1, columns 2.
						TupleHM[] ci = table.getReadCompleteCrossing(vc, true);
						int qa_slicer = 0;
						int qa_rows = 1;
						int qa_columns = 2;

						TupleHM[] cis = new TupleHM[hs.Length];
						QueryChunk[] theQueryChunks = new QueryChunk[hs.Length];
						int[] positions = new int[hs.Length];
						int[] axes = new int[hs.Length];

						for (int ci_i = 0; ci_i < hs.Length; ci_i++)
						{
							Hierarchy h = hs[ci_i];
							for (int ci_is3 = 0; ci_is3 < ci.Length; ci_is3++)
							{
                                if (ci[ci_is3].hierarchy.dimensionTypeId == h.dimensionTypeId)
								{
									cis[ci_i] = ci[ci_is3];
									int rp;
									theQueryChunks[ci_i] = theQuery.getQueryChunkContainingHierarchy(h.dimensionTypeId, out rp);
									positions[ci_i] = rp;

							 		// If the query chunk is none of the three, the axis keeps its
							 		// default 0 and is treated as slicer.
							 		if (theQueryChunks[ci_i] == theQuery.slicerQueryChunk)
									{
										axes[ci_i] = qa_slicer;
										break;
									}
									else if (theQueryChunks[ci_i] == theQuery.rowQueryChunk)
									{
									    axes[ci_i] = qa_rows;
										break;
									}
									else if (theQueryChunks[ci_i] == theQuery.columnQueryChunk)
									{
									    axes[ci_i] = qa_columns;
										break; 
									}
									break;
								}
							}
						}

						ptFormatMemberStyle.reset();
						ptFormatMemberStyle.start();

						//loop over the hierarchies that have member styles defined on them
						//and determine an appropriate excel style for the cells in the chunk
						int cellCount = 0;
						// A full chunk of cells; once all are filled the loops stop early.
						int maxCells = chunkRows * chunkCols;
						// Hierarchies are taken in the order from getMemberStyleHierarchyOrder,
						// and only empty cells are filled. So the first hierarchy to style a cell
						// wins.
						for (int ci_i = 0; ci_i < cis.Length; ci_i++)
						{
							QueryChunk qc = theQueryChunks[ci_i];
							TupleHM ci_loop = cis[ci_i];

							if (ci_loop != null)
							{
								int p = positions[ci_i];
								int a = axes[ci_i];

								Dictionary<string, string> ddd_lookup;
								if (htcode_membercode_stylename.TryGetValue(ci_loop.hierarchy.dimensionTypeId, out ddd_lookup))
								{
									if (qc != null)
									{
										int q1_QueryChunk_getRenderedCellsCount = table.getRenderedCellsCount(qc);
										// A count of -1 skips this hierarchy.
										if (q1_QueryChunk_getRenderedCellsCount == -1)
											continue;

										int member_id_remember = 0;
										Excel.Style membercode_style_match = null; // double null checking with this style nugget, once to make sure we found a lookup
										// so did something with a style to do before the bottom, and twice to conditional for our break out of the loop

										for (int ci_is2 = 0; ci_is2 < q1_QueryChunk_getRenderedCellsCount; ci_is2++)
										{
											Member m = table.getRenderedCellMember(qc, p, ci_is2);
											if (m != null)
											{
												// The style lookup is repeated only at the first
												// rendered cell or when the member Id changes, so
												// runs of the same member reuse the last match.
												if (ci_is2 == 0
													|| member_id_remember != m.Id
												)
												{
													membercode_style_match = null;
													string style_findme;
													if (ddd_lookup.TryGetValue(m.Code, out style_findme))
													{
														membercode_style_match = getExcelStyle(wb, wbstyles_catch, style_findme);
													}
												}

												member_id_remember = m.Id;

												if (membercode_style_match != null)
												{
													int bee = ci_is2;
													// A slicer member styles every empty cell in the
													// chunk.
													if (a == qa_slicer)
													{
														for (int r = 0; r < chunkRows; r++)
														{
															for (int c = 0; c < chunkCols; c++)
															{
																if (mixed[r, c] == null)
																{
																	cellCount++;
																	mixed[r, c] = membercode_style_match;
																	if (cellCount == maxCells)
																		break;
																}
															}
															if (cellCount == maxCells)
																break;
														}
													}
													else if (a == qa_rows)
													{
														// On the row axis the rendered cell index is used as
														// the row in the chunk, filling that row's empty
														// cells. The column axis does the same for one
														// column.
														for (int c = 0; c < chunkCols; c++)
														{
															if (mixed[bee, c] == null)
															{
																cellCount++;
																mixed[bee,c] = membercode_style_match;
																if (cellCount == maxCells)
																	break;
															}
														}
													}
													else if (a == qa_columns)
													{
														for (int r = 0; r < chunkRows; r++)
														{
															if (mixed[r, bee] == null)
															{
																cellCount++;
																mixed[r, bee] = membercode_style_match;
																if (cellCount == maxCells)
																	break;
															}
														}
													}
													if (cellCount == maxCells)
														break;
												}
											}
										}
									}
								}
								if (cellCount == maxCells)
									break;
							}
						}

						ptFormatMemberStyle.end();
						ptFormatMemberStyle.display(Global.DebugMessageLevel.DEBUG_LEVEL_VERBOSE, 100);

						// Written at the chunk's top left, since the array spans the full chunk
						// rather than the trimmed area.
						renderStylesInDataChunk(ws, ecoordTranslatedTopLeft, rsc, mixed);
					}
				}

				if (table is SupplementalTable)
				{
					SupplementalTableCube cube = (SupplementalTableCube)table.getCube();
					ClientMeasureHierarchy mh = cube.getMeasureHierarchy();
					ClientDetailHierarchy dh = cube.getDetailHierarchy();
					bool doValidation = true;
				    try
				    {
				        // Any existing data validation on the whole chunk is deleted before new
				        // list validation is added. A failure is only logged and the rest still
				        // runs.
				        Excel.Range r1 = (Excel.Range)ws.Cells[startRow + chunkRowS - 1, startColumn + chunkColS - 1];
				        Excel.Range r2 = (Excel.Range)ws.Cells[startRow + chunkRowS - 1 + chunkRows - 1, startColumn + chunkColS - 1 + chunkCols - 1];
				        Reflector.Invoke(ws.get_Range(r1, r2).Validation, "Delete");
				    }
				    catch (Exception e) 
				    {
				        Global.TraceException(e, String.Empty, Global.DebugMessageLevel.DEBUG_LEVEL_CRITICAL);
				    }
					for (int htdm_i = 0; htdm_i < chunkCols; htdm_i++)
					{
						// The measure member of each column is read from the view row just above
						// the chunk.
						Member col_m = table.getMember(new ViewCoordinate(chunkRowS - 1, chunkColS + htdm_i)); // row of detail hierarchy
						if (col_m == null)
							continue;
						if (col_m.isClientCalculatedMember())
							continue;
						SupplementalDataMeasureMember col_m_sdf = mh.getSupplementalDataMeasureMember(col_m);
						if (col_m_sdf == null)
							continue;
						// Only string or boolean measures that can be edited and have at least one
						// valid string get a list validation.
						if (col_m_sdf.valueType != SupplementalDataMeasureMember.ValueType_String && col_m_sdf.valueType != SupplementalDataMeasureMember.ValueType_Boolean)
							continue;

						if (col_m_sdf.editRule == SupplementalDataMeasureMember.EditRule_Never)
							continue;
						if (col_m_sdf.validation == null)
							continue;
						if (col_m_sdf.validation.validStrings == null || col_m_sdf.validation.validStrings.Length < 1)
							continue;
	
						object[] excelApplyValidation = new object[4];
						excelApplyValidation[0] = XlDVType.xlValidateList;
						excelApplyValidation[1] = Missing.Value; 
						excelApplyValidation[2] = XlFormatConditionOperator.xlBetween;
						// Stays Missing.Value when the book holds no validation range cache for
						// this provider. When it does, it becomes the prefix plus the absolute,
						// external A1 address of the measure's cached range.
						excelApplyValidation[3] = Missing.Value; //formula1 , valid strings
						Dictionary<String, Excel.Range> validationRangeCache;
						if (getBookController().dictMeasureValidationRangeByProvider.TryGetValue(((SupplementalTable)table).supplementalDataProviderCode, out validationRangeCache))
						{
							Excel.Range measureRange;
							// Measures without a cached range, or with a null one, are skipped.
							if (!validationRangeCache.TryGetValue(((SupplementalDataMember)col_m_sdf).code, out measureRange))
								continue;
							if (measureRange == null)
								continue;
							// creating the validation on the excel side of things by referencing a dot excel range
							excelApplyValidation[3] = Constants.FMSConstantExcelFormulaPrefix + measureRange.get_Address(true, true, XlReferenceStyle.xlA1, true, Missing.Value);
						}

						// NewDetailMemberOnly validation is added cell by cell on rows whose
						// detail member is editable for this measure. A column with no newly added
						// row clears doValidation, so later such columns are skipped.
						if (doValidation && col_m_sdf.editRule == SupplementalDataMeasureMember.EditRule_NewDetailMemberOnly)
						{
							// only apply to new dimm rows
							bool containsNewMember = false;
							for (int rows_in_vcolrange_i = 0; rows_in_vcolrange_i < chunkRows; rows_in_vcolrange_i++)
							{
								// The detail member of each row is read from the view column just
								// left of the chunk.
								Member row_m = table.getMember(new ViewCoordinate(chunkRowS + rows_in_vcolrange_i, chunkColS - 1)); // col of dimensions
								SupplementalDataDetailMember dh_m = dh.getSupplementalDataDetailMember(row_m);
								if (dh_m.memberState == SupplementalDataDetailMember.MemberState_NewlyAdded)
								{
									containsNewMember = true;
								} 
								if (col_m_sdf.isEditable(dh_m))
								{
									Excel.Range target = (Excel.Range)ws.Cells[startRow + chunkRowS - 1 + rows_in_vcolrange_i, startColumn + chunkColS - 1 + htdm_i];
									try
									{
										Reflector.Invoke(target.Validation, "Add", excelApplyValidation);
										// ShowError is turned off, so Excel doesn't reject values
										// outside the list.
										Reflector.SetProp(target.Validation, "ShowError", new object[] { false });
									}
									catch (Exception e)
									{
										Global.TraceException(e, String.Empty, Global.DebugMessageLevel.DEBUG_LEVEL_CRITICAL);
									}
								}
							}
							if (containsNewMember == false)
								doValidation = false;
						}
						else if (col_m_sdf.editRule == SupplementalDataMeasureMember.EditRule_Always)
						{
							// EditRule_Always validates the column's whole height in the chunk
							// with one range.
							Excel.Range r1 = (Excel.Range)ws.Cells[startRow + chunkRowS - 1, startColumn + chunkColS - 1 + htdm_i];
							Excel.Range r2 = (Excel.Range)ws.Cells[startRow + chunkRowS - 1 + chunkRows - 1, startColumn + chunkColS - 1 + htdm_i];
							Excel.Range target = ws.get_Range(r1, r2);
							try
							{
								Reflector.Invoke(target.Validation, "Add", excelApplyValidation);
								Reflector.SetProp(target.Validation, "ShowError", new object[] { false });
							}
							catch (Exception e)
							{
								Global.TraceException(e, String.Empty, Global.DebugMessageLevel.DEBUG_LEVEL_CRITICAL);
							}
						}
					}
				}

				//
				// bolding and number formatting code
				//
				if (oldRezBoldFormula || (table.formats != null && table.formats.Length > 0))
				{
                    // Runs when bold coordinates exist or the table has format cells. Bold cells
                    // are collected for one bulk bold pass, and each cell's matching format cell
                    // is applied directly.
                    ArrayList bFormula = new ArrayList();
					//works on chunk specific data structures to set cell bolding
					if (boldCount > 0)
					{
						bFormula = new ArrayList(boldCount);
					}

					for (int bFormula_r = 0; bFormula_r < rowsToRender; bFormula_r++)
					{
						int data_r = bFormula_r + olR_offset;
						int excelrow = chunkRowS + data_r;
						for (int bFormula_c = 0; bFormula_c < colsToRender; bFormula_c++)
						{
							int data_c = bFormula_c + olC_offset;
							TupleHM[] memberCrossing = null;
							// Only cells marked committed in the attribute map are bolded, and
							// only when bold coordinates were present.
							if (oldRezBoldFormula && dcam.isCommittedMember(data_r, data_c))
							{
								ptExcel.start("Range.CheckedCreate");
								Excel.Range boldCell = (Excel.Range)ws.Cells[startRow + chunkRowS - 1 + data_r, startColumn + chunkColS - 1 + data_c];
								ptExcel.end();
								bFormula.Add(boldCell);
							}

							//mix new and old - the two formatting calls intermingled (no bolding otherwise)
							if (table.formats != null && table.formats.Length > 0)
							{
								// The crossing of view cell (chunk start plus data index) is
								// fetched only when formats exist, then compared with each format
								// cell until the first match.
								if (memberCrossing == null)
								{
									int excelcol = chunkColS + data_c;
									ViewCoordinate vcoord = new ViewCoordinate(excelrow, excelcol);
									//for speed, use read versions, which don't check for visibility and then throw exceptions, or poll the cube.
									memberCrossing = table.getReadCompleteCrossing(vcoord, false);
								}

								FormatCell cfc = null;

								ArrayList flist = new ArrayList(table.formats);
								Crossing refCross = new Crossing(memberCrossing, query);
								foreach (FormatCell tempCfc in flist)
								{
									if (tempCfc.equals(refCross, query))
									{
										cfc = tempCfc;
										break;
									}
								}							
								ptExcel.start("DisplaySettingExcelMapper.setRangeFromLocationDisplaySetting");
								if (cfc != null)
								{
									// The format goes through the caller's range with 1-based
									// indexes from the data row and column.
									DisplaySettingExcelMapper.setRangeFromLocationDisplaySetting((Excel.Range)range[data_r + 1, data_c + 1], cfc.locationDisplaySetting, wb);
								}
								ptExcel.end();
							}
						}
					}
					if (bFormula.Count > 0)
					{
						ptExcel.start("createRanges and Range.Font.Bold");
						// Cells are grouped into combined ranges, limited by
						// defaultLimitRangesToCombine, so the property is set once per range
						// rather than per cell.
						var combinedRanges = this.createRanges(bFormula, defaultLimitRangesToCombine);
						foreach (Excel.Range r in combinedRanges)
						{ 
							r.Font.Bold = true;
						}
						ptExcel.end();
					}
				}
				if (dateCells.Count > 0)
				{
					var combinedRanges = this.createRanges(dateCells, defaultLimitRangesToCombine);
					foreach (Excel.Range r in combinedRanges) {
                        r.NumberFormat = dateOnlyNumFmt;
                    }
				}
				if (timestampCells.Count > 0)
				{
					var combinedRanges = this.createRanges(timestampCells, defaultLimitRangesToCombine);
					foreach (Excel.Range r in combinedRanges)
					{
                        r.NumberFormat = dateAndTimeNumFmt; 
                    }
				}
				if (intCells.Count > 0)
				{
					var combinedRanges = this.createRanges(intCells, defaultLimitRangesToCombine);
					foreach (Excel.Range r in combinedRanges)
					{
                        r.NumberFormat = Constants.Excel_CellFormat_General;
                    }
				} 
				if (stringCells.Count > 0)
				{
					var combinedRanges = this.createRanges(stringCells, defaultLimitRangesToCombine);
					foreach (Excel.Range r in combinedRanges)
					{
                        // After the Text format, each cell is mapped back to its chunk coordinate
                        // and any recorded numeric-looking string is written again. Excel then
                        // keeps it as text, e.g. "0012" keeps its zeros.
                        r.NumberFormat = Constants.Excel_CellFormat_Text;

    					IEnumerator rs = new ExcelRangeHelper(r).Cells(3, true).GetEnumerator();
						while (rs.MoveNext())
						{
							ExcelRangeWrapper rw = rs.Current as ExcelRangeWrapper;
							DataChunkCoordinate r_coords = rw.ecoord.toViewCoordinate(view).toDataChunkCoordinate(view);
                            string valueToSetTo;
                            if (numericLookingStrings.TryGetValue(r_coords, out valueToSetTo))
                            {
                                rw.range.setFormulaInvariantAsString(valueToSetTo);
                            }
						} 
                    }
				}

				// Comment indicators are drawn only while a query is running and comments are
				// shown, and only on non-null, non-NaN numeric cells.
				if (table.showComments && doingQuery)
				{
					// dirty diamonds separated from reguler comments renderm, they can coexist
					bool showContributing = table.book.showContributingComments;
					for (int crI = 0; crI < rowsToRender; crI++)
					{
						int data_r = crI + olR_offset;
						for (int crJ = 0; crJ < colsToRender; crJ++)
						{
							int data_c = crJ + olC_offset; 
							object data = dataValues[data_r, data_c];
							if (data != null && !(data is string))
							{
								double dd1 = (double)data;
								if (!double.IsNaN(dd1))
								{
									int bits = dcam.getBits(data_r, data_c);
									if (dcam.isCellComment(bits))
									{
										Excel.Range rng = (Excel.Range)ws.Cells[startRow + chunkRowS - 1 + data_r, startColumn + chunkColS - 1 + data_c];
                                        addShapeToRange(rng, Images.IMAGEID.BALLOON, String.Format(COMMENT_INDICATOR_NAME, view.name));
									}
									// Contributing-comment diamonds need the book setting too; a
									// cell can show both a balloon and a diamond.
									if (showContributing && dcam.isContributingComment(bits))
									{
										Excel.Range rng = (Excel.Range)ws.Cells[startRow + chunkRowS - 1 + data_r, startColumn + chunkColS - 1 + data_c];
                                        addShapeToRange(rng, Images.IMAGEID.BALLOON_RED_DIAMOND_INDICATOR, String.Format(CONTRIBUTING_COMMENT_INDICATOR_NAME, view.name));
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any exception from the steps above is logged as a render build error, and the
				// remaining steps are skipped.
				Global.TraceException(e, "render build error", Global.DebugMessageLevel.DEBUG_LEVEL_CRITICAL);
			}
		}
	}
}
