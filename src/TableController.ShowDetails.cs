/*
 * Builds a "Show Details" sheet for one data cell of a Table view. ShowDetails reads the cell's
 * crossing and pairs the dimension and member IDs of each server hierarchy. It sends them to the
 * FM Excel service and writes the returned facts, values and a total into a worksheet of a
 * separate details workbook. That workbook and the next sheet index live in ApplicationController
 * static fields, so later calls reuse it while isWorkbookOpen still finds it. When the latest
 * supplemental facts can be located, showSupplementalDetails may add a save button. The other
 * helpers match hierarchies to query chunks, collect drill-to-detail IDs and switch the cube of a
 * read-only table.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;

using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.FM.Common;
using SAS.Shared.MSOffice;

using Microsoft.Office.Interop.Excel;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
	/// <summary>
	/// Implements ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, 
	/// CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface,
	/// SupplementalSaverInterface, TableEventInterface, and FilterSelectorHelperInterface
	/// </summary>
	public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, 
		CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
	{
		// Instantiate the requested hierarchies for the new cube with instances already in a query, if present
		private QueryHierarchy[] getQHFromHierarchies(Hierarchy[] hs, Query query)
		{
			// Set once a hierarchy is matched, so the later chunks are not searched for that
			// hierarchy.
			bool found;
			ArrayList qhs = new ArrayList();
			// A null or empty input gives null rather than an empty array.
			if (hs != null && hs.Length > 0) {
				foreach(Hierarchy hier in hs) {
					found = false;
					// The search runs over column, then row, then slicer hierarchies, and the
					// first match on dimension type ID wins.
					foreach(QueryHierarchy qh in query.columnQueryChunk.hierarchies) {
						if (hier.dimensionTypeId == qh.getDimTypeId(query)) {
							qhs.Add(qh);
							found = true;
							break;
						}
					}
					if (!found) {
						foreach(QueryHierarchy qh in query.rowQueryChunk.hierarchies) {
							if (hier.dimensionTypeId == qh.getDimTypeId(query)) {
								qhs.Add(qh);
								found = true;
								break;
							}
						}
					}
					// The slicer chunk is only searched when the query reports slicers.
					if (!found && query.hasSlicers) {
						foreach(QueryHierarchy qh in query.slicerQueryChunk.hierarchies) {
							if (hier.dimensionTypeId == qh.getDimTypeId(query)) {
								qhs.Add(qh);
								found = true;
								break;
							}
						}
					}
					// An unmatched hierarchy gets a fresh QueryHierarchy, so the result has one
					// entry per input, in input order. For example, [A, B] with A only in rows
					// gives [row hierarchy for A, new hierarchy for B].
					if (!found) {
						QueryHierarchy nqh = new QueryHierarchy(hier.dimensionTypeCode);
						qhs.Add(nqh);
					}	
				}
				return (QueryHierarchy[])qhs.ToArray(typeof(QueryHierarchy));
			}
			return null;
		}

		private Cube[] getCompatibleCubes()
		{
			// Only a null view returns null here; a view of another type would throw on the cast.
			Table t = (Table)view;
			if (t == null) {
				return null;
			}
			return t.getCompatibleCubes();
		}

		/// <summary>
		/// Acts only on a read-only table whose query exists and whose cube differs from newResult;
		/// in every other case it returns without change.
		/// </summary>
		private void switchResult(Cube newResult)
		{
			Table t = (Table)view;
			if (t == null) {
				return;
			}
			if (!t.readOnly) {
				return;
			}
			Query q = t.getQuery();
			if (q == null) {
				return;
			}
			if (q.cube == newResult) {
				return;
			}
			q.cube = newResult;
			// The query is reset after its cube changes and before the refresh, so the refresh
			// works from the reset query.
			q.reset(true);
			t.refresh(true, false);
		}

		/// <summary>
		/// Given a view coordinate, determine the cube ID and all dimension and member IDs needed to for Drill to Detail
		/// </summary>
		/// <param name="vcoord"> ViewCoordinate supplied </param>
		/// <param name="cubeID"> ODCS database identifier of result table</param>
		/// <param name="memIDs"> ODCS database identifiers of the dimension's member instances</param>
		/// <param name="dimIDs"> ODCS database identifiers of the dimensions</param>
		private void getDrillToDetailParms(ViewCoordinate vcoord, out int cubeID, out int[] memIDs, out int[] dimIDs)
		{
			// These defaults are what callers get whenever a guard below returns early.
			cubeID = -1;
			memIDs = null;
			dimIDs = null;

			if (view == null) {
				return;
			}
			if (!(view is Table)) {
				return;
			}
			Table table = (Table)view;
			// Only cells in a DATA chunk have drill parameters.
			if (table.getChunk(vcoord).type != OfficeTableChunk.Type.DATA) {
				return;
			}
			Query q = table.getQuery();
			if (q == null) {
				return;
			}
			TupleHM[] tuple = table.getReadCompleteCrossing(vcoord, false);
			if (tuple == null || tuple.Length <= 0) {
				return;
			}
			cubeID = q.cube.Id; 

			ArrayList ids1 = new ArrayList();
			ArrayList ids2 = new ArrayList();
			// Only server hierarchies contribute, and the two lists grow together, so dimIDs[k]
			// and memIDs[k] describe the same tuple.
			foreach(TupleHM th in tuple) {
				if (th.hierarchy.isServer()) {
					ids2.Add(th.hierarchy.dimensionDTO.ID);
					ids1.Add(th.member.Id);
				}
			}
			// ToArray with typeof(int) unboxes the ArrayList entries into a typed int array.
			dimIDs = (int[])ids2.ToArray(typeof(int));
			memIDs = (int[])ids1.ToArray(typeof(int));
		}

		// Determine if a Workbook is open
		internal static bool isWorkbookOpen(global::Microsoft.Office.Interop.Excel.Application applicationExcel, global::Microsoft.Office.Interop.Excel.Workbook wbRequest = null, string wbRequestName = null)
		{
			// Needs a pointer or a name. The pointer search runs first and the name search second,
			// and any exception is logged and reported as not open.
			if (applicationExcel == null) {
				return false;
			}
			if (wbRequest == null && string.IsNullOrEmpty(wbRequestName)) {
				return false;
			}
			try {
				using (ExcelCollection<Workbook> wbs = applicationExcel.eoa_Workbooks()) {
					if (wbRequest != null) {
						// Find the Workbook by pointer
						foreach (Workbook wb in wbs) {
							// The pointer search compares references to the workbook objects.
							if (wb == wbRequest) {
								Global.DebugMessage("Verified Workbook " + wb.Name + " is open by finding it by pointer.", Global.DebugMessageLevel.QUIETRESTRICTED);
								return true;
							}
						}
					}
					if (!string.IsNullOrEmpty(wbRequestName)) {
						// Find the Workbook by name
						foreach (Workbook wb in wbs) {
							// string.Equals here is an ordinal, case-sensitive comparison.
							if (string.Equals(wb.Name, wbRequestName)) {
								Global.DebugMessage("Verified Workbook " + wbRequestName + " is open by finding it by name.", Global.DebugMessageLevel.QUIETRESTRICTED);
								return true;
							}
						}
					}
				}
			} catch (Exception ex) {
				Global.TraceException(ex, "Exception in TableController::isWorkbookOpen()", Global.DebugMessageLevel.RESTRICTED);
			}
			return false;
		}

		public void ShowDetails(int row_View, int column_View, object userInfo)
		{
			Application applicationExcel = getWorksheet().Application;
			// This reference is released in the finally block below, on every exit path.
			ApplicationController.AddRefComObject(applicationExcel, "ShowDetails");
			XlMousePointer savedPointer = applicationExcel.Cursor;
			applicationExcel.Cursor = XlMousePointer.xlWait;
			// Restored in finally, and also passed on so showSupplementalDetails can turn updating
			// off.
			bool savedScreenUpdating = applicationExcel.ScreenUpdating;
			try {
				Table table = (Table)view;
				Query q = table.getQuery();
				ViewCoordinate vcoord = new ViewCoordinate(row_View, column_View);
				TupleHM[] tuples = table.getReadCompleteCrossing(vcoord, false);
				// A cell with no crossing ends the command silently; the finally block still
				// restores the cursor.
				if (tuples == null || tuples.Length <= 0) {
					return;
				}

				ArrayList ids1 = new ArrayList();
				ArrayList ids2 = new ArrayList();
				string cubeCurrency = "";
				foreach(TupleHM th in tuples) {
					if (th.hierarchy.isServer()) {
						// Any server hierarchy carrying a non-server member aborts the command. A
						// message appears only for client calculated or replaced members; other
						// cases return silently.
						if (!th.member.isServer()) {
							// Report error to user and exit
							if (th.member.isClientCalculatedMember() || th.member.isMemberReplacedWithClientCalculatedMember()) {
								AppMessageBox.Show(_rmT.GetString("FMSMessageShowDetailsClientCalculatedMember"));
							}
							return;
						}
						// The measure member's display text, plus a space, prefixes the
						// converted-value header, so a member shown as "X" gives a header of "X "
						// followed by the resource text.
						if (th.hierarchy.dimensionTypeRole == DimensionType.MEASURE) {
							cubeCurrency = th.member.getDisplayString(MetaDataEntity.DisplayMode.defaultMode);
							// Append a space character so user can read the result
							cubeCurrency += " ";
						}
						ids2.Add(th.hierarchy.dimensionDTO.ID);
						ids1.Add(th.member.Id);
					}
				}
				int[] dimIDs = (int[])ids2.ToArray(typeof(int));
				int[] memIDs = (int[])ids1.ToArray(typeof(int));

				ServerProviderInterface spi = getBookController().book.serverProvider;
				TargetProviderInterface tpi = spi.getTPI();
				int[] excludedMems = null;
				int excludedDim = -1;
				// Exclusions apply only to writable tables. The first dimension whose target
				// hierarchy is not -1 supplies the excluded members, and later dimensions are not
				// examined.
				if (!table.readOnly) {
					// Find an excluded dimension
					int targetHierID = -1;
					for (int i = 0; i < dimIDs.Length; i++) {
						targetHierID = tpi.getTargetHierarchy(dimIDs[i]);
						if (-1 != targetHierID) {
							excludedMems = tpi.getExcludedMembers(dimIDs[i], targetHierID);
							excludedDim = dimIDs[i];
							break;
						}
					}
				}

				// Get the cell details from the Server
				FMExcelServiceInterface esi = spi.getFMExcelService();
				// Without the service the command ends with no message.
				if (esi == null) {
					return;
				}
				CellDetailsDTO results;
				try {
					getCellDetailsRequest req = new getCellDetailsRequest();
					req.vcubeId = q.cube.Id;
					req.dimensionIdList = dimIDs;
					req.memberIdList = memIDs;
					req.excludeDim = excludedDim;
					req.excludeIdList = excludedMems;
					// For example, a workbook limit of 65536 rows gives maxFacts of 65533.
					req.maxFacts = ApplicationController.getWorkbookMaxRows(getBookController().workbook) - 3; // remove three rows from available due to FM formatting (headers and totals)
					req.localeIdList = spi.getLocaleids();

					// Any exception while building or sending the request shows a message, is
					// traced and ends the command.
					results = esi.getCellDetails(req).cellDetails;
				} catch (System.Exception ex) {
					AppMessageBox.Show(_rmT.GetString("FMSMessageShowDetailsServerException"));
					Global.TraceException(ex);
					return;
				}

				// Crossings arrive flattened, with colDensity labels per row. Twelve labels under
				// three headers give four rows, and integer division drops any remainder.
				int colDensity = results.columnHeaders.Length;
				int rowsInchunk = 0;
				if (results.crossings != null) {
					// Assuming all crossings arrays are equal length
					rowsInchunk = results.crossings.Length / colDensity;
				}
				// These are 1-based sheet columns after the label columns. With three headers,
				// author is column 4, time 5, value 6 and converted 7, so colsInSheet is 7.
				int colData = colDensity + 1;
				int colTimestamp = colDensity + 2;
				int colValue = colDensity + 3;
				int colConverted = colDensity + 4;
				int colsInSheet = results.columnHeaders.Length + 4;

				string[] sheetHeaderData = new string[colsInSheet];
				string[,] rowData = new string[rowsInchunk, colDensity];
				// Column 0 holds values[2i] and column 1 holds values[2i+1] for row i.
				double[,] valueData = new double[rowsInchunk, 2];
				string[,] userTimestampData = new string[rowsInchunk, 2];

				// Write results into Excel
				try {
					// An empty result writes nothing and only shows the no-results message.
					if (rowsInchunk > 0) {
						bool shouldCreateNewSheet = true;
						Worksheet wsNew = null;
						// Is there an existing Show Details workbook that was created by this process?
						if (ApplicationController._showDetailsWB != null)
						{
							Sheets sheetz = null;
							// The cached workbook is reused only while Excel still lists it, by
							// reference or by its saved name.
							if (isWorkbookOpen(applicationExcel, ApplicationController._showDetailsWB, ApplicationController._showDetailsWBName))
							{
								try
								{
									sheetz = ApplicationController._showDetailsWB.Worksheets;
									// Each reuse advances to the next sheet index. When the
									// workbook has fewer sheets, a sheet is added after sheet
									// index-1, and Excel places it by default if that sheet cannot
									// be read.
									ApplicationController._nShowDetailsWS++;
									if (sheetz.Count < ApplicationController._nShowDetailsWS)
									{
										Worksheet wsBefore = null;
										try { wsBefore = (Worksheet)sheetz[ApplicationController._nShowDetailsWS - 1]; }
										catch (System.Exception) { wsBefore = null; }
										object objBefore = System.Reflection.Missing.Value;
										if (wsBefore != null)
										{
											objBefore = wsBefore;
										}
										wsNew = (Worksheet)sheetz.Add(System.Reflection.Missing.Value, objBefore, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
									}
									else
									{
										wsNew = (Worksheet)sheetz[ApplicationController._nShowDetailsWS];
									}
									// Reached only when no exception occurred, so any failure
									// while reusing falls through to creating a new workbook.
									shouldCreateNewSheet = false;
								}
								catch (System.Exception ex)
								{
									Global.TraceException(ex);
								}
								finally
								{
									Helper.ReleaseComObject("TableController ShowDetails - Excel.Sheets", sheetz);
								}
							}
						}

						if (shouldCreateNewSheet)
						{
							// The active workbook is captured before Workbooks.Add, so the new
							// workbook can merge its styles from it.
							using (ExcelTypeWrapper<Workbook> excelObject = applicationExcel.eoa_ActiveWorkbook()) {
								Workbook currentWorkbook = excelObject.excelObject;

								Workbooks wbz = applicationExcel.Workbooks;
								ApplicationController._showDetailsWB = wbz.Add(System.Reflection.Missing.Value);
								// The name is saved so isWorkbookOpen can still find this workbook
								// by name on later calls.
								ApplicationController._showDetailsWBName = ApplicationController._showDetailsWB.Name;
								prepareWorkbook(ApplicationController._showDetailsWB);
								new ExcelStorage(ApplicationController._showDetailsWB, true);
								Helper.ReleaseComObject("TableController ShowDetails - Excel.Workbooks", wbz);

								// Inherit Styles from current Workbook
								Reflector.Invoke(ApplicationController._showDetailsWB.Styles, "Merge", new object[] { currentWorkbook });
							}
							// Output in a new workbook starts on the third worksheet, and later
							// calls count up from there.
							ApplicationController._nShowDetailsWS = 3;
							Sheets sheetz = ApplicationController._showDetailsWB.Worksheets;
							wsNew = (Worksheet)sheetz[ApplicationController._nShowDetailsWS];
							Helper.ReleaseComObject("TableController ShowDetails - Excel.Sheets", sheetz);
						}

						Style styleC = ApplicationController.getExcelStyle(ApplicationController._showDetailsWB, table.styleColumnHeader);
						ApplicationController.getExcelStyle(ApplicationController._showDetailsWB, table.styleData);
						Style styleErrors = ApplicationController.getExcelStyle(ApplicationController._showDetailsWB, table.styleErrorCell);

						// Write the column headers
						sheetHeaderData[colData-1] = _rmT.GetString("FMSColumnHeaderShowDetailsAuthor");
						sheetHeaderData[colTimestamp-1] = _rmT.GetString("FMSColumnHeaderShowDetailsTime");
						sheetHeaderData[colValue-1] = _rmT.GetString("FMSColumnHeaderValue");
						sheetHeaderData[colConverted-1] = cubeCurrency + _rmT.GetString("FMSColumnHeaderConverted");
						// The fixed headers are placed first at their 0-based indexes (column
						// minus one), and the server's label headers then fill indexes 0 to
						// colDensity-1.
						results.columnHeaders.CopyTo(sheetHeaderData, 0);

						// Write rows
						bool tidy = false;
						// Rows whose value is NaN have both numeric cells blanked. Rows whose
						// value is valid but whose converted value is NaN have only the converted
						// cell blanked.
						ArrayList numberedOut = new ArrayList();
						ArrayList values2 = new ArrayList();
						bool haveUserIdsColumn = false;
						bool haveTimestampsColumn = false;
						if (results.userIDs != null && results.userIDs.Length > 0) {
							haveUserIdsColumn = true;
						}
						// Indexing: the same crossing may appear more than once
						Dictionary<string, int> indexMaxTimestamp = new Dictionary<string, int>(rowData.Length);
						// Both dictionaries map a supplemental crossing key to a 0-based row:
						// indexMaxTimestamp to the row with the latest timestamp, and indexNan to
						// the first row with a NaN value.
						Dictionary<string, int> indexNan = new Dictionary<string, int>(rowData.Length);
						if (results.timestamps != null && results.timestamps.Length > 0) {
							haveTimestampsColumn = true;
						}
						for (int i = 0; i < rowsInchunk; i++) {
							// Rows
							for (int j = 0; j < colDensity; j++) {
								rowData[i, j] = results.crossings[i*colDensity+j];
							}
							if (haveUserIdsColumn) {
								userTimestampData[i, 0] = results.userIDs[i];
							}
							valueData[i, 0] = results.values[i*2+0];
							valueData[i, 1] = results.values[i*2+1];
							// Some totals are meaningless and need to be cleared to display FMS values
							if (double.IsNaN(valueData[i, 0])) {
								tidy = true;
								numberedOut.Add(i);
							} else if (double.IsNaN(valueData[i, 1])) {
								tidy = true;
								values2.Add(i);
							}
							if (haveTimestampsColumn) {
								userTimestampData[i, 1] = formatDate(results.timestamps[i]);
								// Indexing happens only when timestamps exist and the
								// second-to-last label is "supplemental". The key is built from
								// the labels before the last two, so facts that differ only in
								// those two columns share a key.
								if (rowData[i, colDensity-2].CompareTo("supplemental") == 0) {
									// Need to construct a key
									List<string> l = new List<string>();
									for (int k = 0; k < colDensity-2; k++) {
										l.Add(rowData[i, k]);
									}
									string key = StringListPersistence.encode(l.ToArray());
									// with security by members, getCellDetails will return crossings not seen by the user but this is not a problem
									// if a security on members exists, employees could know they exist but not their supplemental value
									if (!indexMaxTimestamp.ContainsKey(key)) {
										indexMaxTimestamp.Add(key, i);
									} else if (results.timestamps[i] >= results.timestamps[indexMaxTimestamp[key]]) {
										indexMaxTimestamp[key] = i;
									}
									if (double.IsNaN(valueData[i, 0]) && !indexNan.ContainsKey(key)) {
										indexNan.Add(key, i);
									}
								}
							}
						}

						// Row 1 holds the headers, and 0-based data row i sits on sheet row i+2.
						Range start = wsNew.Cells[1, 1];
						Range fini = wsNew.Cells[1, colsInSheet];
						Range rng = wsNew.get_Range(start, fini);
						rng.setValue(sheetHeaderData);
						if (styleC != null) {
							rng.Style = styleC.Name;
						}
						start = wsNew.Cells[2, 1];
						// Four rows and three label columns give a label block of A2:C5.
						fini = wsNew.Cells[1+rowsInchunk, 1+colDensity];
						rng = wsNew.get_Range(start, fini);
						rng.setValue(rowData);
						ApplicationController.setExcelStyle(ApplicationController._showDetailsWB, table.styleData, rng);

						// Populate optionally displayed columns
						if (userTimestampData != null) {
							start = wsNew.Cells[2, colData];
							fini = wsNew.Cells[1+rowsInchunk, colTimestamp];
							rng = wsNew.get_Range(start, fini);
							rng.setValue(userTimestampData);
							ApplicationController.setExcelStyle(ApplicationController._showDetailsWB, table.styleData, rng);
						}
						start = wsNew.Cells[2, colValue];
						fini = wsNew.Cells[1+rowsInchunk, colConverted];
						rng = wsNew.get_Range(start, fini);
						rng.setValue(valueData);
						ApplicationController.setExcelStyle(ApplicationController._showDetailsWB, table.styleData, rng);

						if (tidy) {
							// Clear and style FMS errors
							foreach(int fixIt in numberedOut) {
								// The value and converted cells of that row are blanked and styled
								// as errors.
								start = wsNew.Cells[2+fixIt, colValue];
								fini = wsNew.Cells[2+fixIt, colConverted];
								rng = wsNew.get_Range(start, fini);
								rng.setValue("");
								if (styleErrors != null) {
									rng.Style = styleErrors.Name;
								}
							}
							foreach(int fixIt in values2) {
								rng = wsNew.Cells[2+fixIt, colConverted];
								rng.setValue("");
								if (styleErrors != null) {
									rng.Style = styleErrors.Name;
								}
							}
						}

						// The total sits two rows below the last data row, leaving one blank row
						// between them. Four data rows on rows 2–5 put the total on row 7.
						start = wsNew.Cells[rowsInchunk+3, colValue];
						fini = wsNew.Cells[rowsInchunk+3, colValue];
						rng = wsNew.get_Range(start, fini);
						rng.setValue(_rmT.GetString("FMSShowDetailsTotal"));
						if (styleC != null) {
							rng.Style = styleC.Name;
						}
						start = wsNew.Cells[rowsInchunk+3, colConverted];
						fini = wsNew.Cells[rowsInchunk+3, colConverted];
						rng = wsNew.get_Range(start, fini);
						// A single blanked row anywhere leaves the total blank with the error
						// style instead of a sum.
						if (!tidy) {							
							// The offsets are relative to the total row. From row 7 with four data
							// rows, R[-5]C is row 2 and R[-2]C is row 5, which covers exactly the
							// data.
							int topRow = -1 * (rowsInchunk+1);
							int bottomRow = -2;
							string reference1 = string.Format("R[{0}]C", topRow.ToString(NumberFormatInfo.InvariantInfo)),
							       reference2 = string.Format("R[{0}]C", bottomRow.ToString(NumberFormatInfo.InvariantInfo));
							string inFormSum = string.Format("SUM({0}:{1})", reference1, reference2);
							string formula = Constants.FMSConstantExcelFormulaPrefix + inFormSum;
							rng.setFormulaR1C1InvariantAsString(formula);
							ApplicationController.setExcelStyle(ApplicationController._showDetailsWB, table.styleData, rng);
						} else {
							rng.setValue("");
							if (styleErrors != null) {
								rng.Style = styleErrors.Name;
							}
						}

						// Filter and fit the columns of the details sheet
						rng = wsNew.get_Range("a1", "a1");
						// AutoFilter is applied from A1 on field 1 with no criteria, and the
						// columns are then fitted over the header and data rows.
						rng.AutoFilter(1, System.Type.Missing, XlAutoFilterOperator.xlAnd, System.Type.Missing, true);
						start = wsNew.Cells[1, 1];
						fini = wsNew.Cells[1+rowsInchunk, colsInSheet];
						rng = wsNew.get_Range(start, fini);
						rng.Columns.AutoFit();
						// The last used column, colsInSheet, lets the supplemental header and
						// button go one column to its right.
						int lastColumn = fini.Column;
						((_Worksheet)wsNew).Activate();

						ArrayList supplementalRows = new ArrayList();
						if (indexMaxTimestamp.Count > 0) {
							// loop on the latest supplemental fact of each crossing
							foreach(KeyValuePair<string, int> entry in indexMaxTimestamp) {
								// fromRow is the 0-based data row of the latest supplemental fact
								// for this key.
								int fromRow = entry.Value;
								try {
									int refVal = int.Parse(rowData[fromRow, rowData.GetLength(1)-1]);
									// A crossing yields a row only when its last label parses as a number.
									supplementalRows.Add(fromRow+2); // Sheet row: one header row and 1-based rows
								} catch (System.Exception) {
									Global.DebugMessage("No supplemental facts exist for crossing " + entry.Key, Global.DebugMessageLevel.QUIETRESTRICTED);
								}
							}
							if (supplementalRows.Count > 0) {
								// Store the rows here
								_suppDrillThruRows = (int[])supplementalRows.ToArray(typeof(int)); // List of row indexes in wsNew to add to table
								// The sheet rows and the first-NaN map are kept in fields before
								// the button is added.
								_dictNans = indexNan;
								// The total row is passed as the row for the button.
								showSupplementalDetails(rowsInchunk+3, savedScreenUpdating, lastColumn, table, wsNew, applicationExcel, spi);
							}
						}

					} else {
						// Display message to user
						AppMessageBox.Show(_rmT.GetString("FMSMessageShowDetailsNoResults"));
					}
				} catch (System.Exception ex) {
					// Any failure while writing the sheet shows a message and is traced; the
					// finally block still restores Excel's state.
					AppMessageBox.Show(_rmT.GetString("FMSMessageShowDetailsException"));
					Global.TraceException(ex);
					return;
				}
			} finally {
				// This block runs on every early return as well as on normal completion.
				applicationExcel.Cursor = savedPointer;
				applicationExcel.ScreenUpdating = savedScreenUpdating;
				ApplicationController.ReleaseComObject(applicationExcel, "ShowDetails");
			}
		}

		/// <summary>
		/// Logs the details workbook on to the same server session, builds a ClientState from the
		/// current cell and selection, and adds a header and button only at the SAVE_SUPPLEMENTAL
		/// trust level.
		/// </summary>
		private void showSupplementalDetails(int suppRow, bool old, int colLast, Table t, Worksheet wsNew, global::Microsoft.Office.Interop.Excel.Application app, ServerProviderInterface spi)
		{
			BookController bc = getBookController();
			if (bc == null) {
				return;
			}

			// Now, add a button to allow the user to do a supplemental save of the displayed value
			CommonServerProvider csprov = spi.getServerInfo();
			// The flag is the saved ScreenUpdating state; when it was on, updating is switched off
			// here, and ShowDetails turns it back on in its finally block.
			if (old) {
				app.ScreenUpdating = false;
			}
			using (ExcelTypeWrapper<object> excelWrapper = (ExcelTypeWrapper<object>)wsNew.eoa_Parent()) {
				Workbook wbFromSheet = null;
                object possibleWb = excelWrapper.excelObject;
                // When the sheet's parent is not a Workbook, null is passed on to the logon call.
                if (possibleWb is Workbook)
                {
                    wbFromSheet = (Workbook)possibleWb;
                }
                logonDetailsWorkbook(wbFromSheet, csprov); // ensure the new workbook tells the server the correct sessions is logged on
				Addin.Server(wbFromSheet).IsLoggedOn();
			}
			// The details sheet was just activated, so the active cell and selection come from it.
			Range rn = (Range)app.ActiveCell;
			if (rn == null) {
				return;
			}
			ExcelCoordinate excelRange = new ExcelCoordinate(rn.Row, rn.Column);
			Range rniss = (Range)app.Selection;
			ServerConnection detailsServer = Addin.Server(ApplicationController._showDetailsWB);
			ClientState saveState = new ClientState(detailsServer, bc, excelRange, rniss, detailsServer.isFMSInstalled);

			if (saveState.getTrustedLevel() == TrustedLevel.SAVE_SUPPLEMENTAL) {
				// Need a label and a button
				Range rngColHead = (Range)wsNew.Cells[1, colLast+1];
				rngColHead.setValue(_rmT.GetString("DrillToOPDetailHeader"));
				ApplicationController.setExcelStyle(ApplicationController._showDetailsWB, t.styleColumnHeader, rngColHead);
				// The button goes in the total row, in the column just right of the data, under
				// the header written in row 1 of that column.
				new ExcelFormControlButton(this, wsNew, suppRow, colLast+1, true);
			}
		}
	}
}
