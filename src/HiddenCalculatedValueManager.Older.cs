/*
 * Keeps a per-workbook list of calculated-value entries, each holding a crossing string, a table
 * name and a row in a scratch area that holds its formula. The list is mirrored into columns of a
 * hidden worksheet through the load, save and overflow hooks that this class overrides from its
 * base manager. Public edits (add, remove, validate, convertCrossings, convert) are wrapped in
 * freeze and thaw, and thaw is told whether the list changed. Lookups match an entry by crossing
 * and table name together. convert moves calculated values from a per-table named range into this
 * list, and validate drops entries whose table no longer has a matching calculated value.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Excel = Microsoft.Office.Interop.Excel;

using SAS.FM.Common;

namespace PririTor
{
	public class HiddenCalculatedValueManager : HiddenWorksheetFormulaManager
	{
		/// <summary>
		/// One cached entry. formulaCellRow is the 1-based row of its formula within the scratch
		/// range, or -1 when the formula was not moved there.
		/// </summary>
		private class HiddenCalculatedValue
		{
			public string crossing = null;
			public string tableName = null;

			public int formulaCellRow = -1;
		}

		private class CrossingInfo
		{
			public AccountMember accountMember = null;
			public string tuplesStr = null;
			public string transformStr = null;
		}

		/// <summary>
		/// Selects the rewrite done by convertCrossings. Frequency goes through
		/// CrossingConvert.convertFrequency, and IdToCode goes through convertIdToCode, which may
		/// decline to convert.
		/// </summary>
		public enum ConvertType
		{
			Frequency,
			IdToCode
		}

		private Hashtable _htCrossingInfo;

		/// <summary>
		/// The tracking name is assigned before AddRefComObject because it is passed as that call's
		/// second argument.
		/// </summary>
		public HiddenCalculatedValueManager(BookController bookController)
			: base(bookController)
		{
			_refCtTrackingName = "HiddenCalculatedValueManager";
			_scratchColumn = Constants.HiddenWorksheet_HiddenCalculatedValue_Scratch_Column_Start;
			_htCrossingInfo = new Hashtable();
			ApplicationController.AddRefComObject(_app, _refCtTrackingName);
		}

		/// <summary>
		/// Returns -1 when no book is attached. add refuses to work on a negative count, while the
		/// remove and lookup methods also refuse on zero.
		/// </summary>
		protected override long getNumFormulasManaged()
		{
			if (_book == null) return -1;
			return _book.numHiddenCalculatedValues;
		}
		protected override void setNumFormulasManaged(long numFormulasManaged)
		{
			if (_book != null) _book.numHiddenCalculatedValues = numFormulasManaged;
		}
		protected override void purgeCache()
		{
			base.purgeCache();
		}
		/// <summary>
		/// Rebuilds the cache from the first ct rows of the hidden columns, reading crossings and
		/// table names as values and formulas as formula text. With moveFormulasToScratch the
		/// formulas are copied into the scratch range and entry i gets scratch row i + 1, so entry
		/// 0 gets row 1. Without it every entry gets -1 and no formula is kept.
		/// </summary>
		protected override void onLoadCache(int ct, bool moveFormulasToScratch)
		{
			ArrayList arr = getCache();

			string[] strCrossings = null;
			string[] strFormulas = null;
			string[] strTableNames = null;
			// An exception from any read leaves the cache holding only the entries added before
			// it, and no error is reported.
			try
			{
				strCrossings = getRangeValueStrings(ct, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + (int)Constants.HiddenCalculatedValue_Column.Crossing - 1);

				strFormulas = getRangeFormulaStrings(ct, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + (int)Constants.HiddenCalculatedValue_Column.FormulaUser - 1);
				if (moveFormulasToScratch)
				{
					// Records how many scratch rows are now occupied, or 0 when nothing was moved.
					_formulaCellRow = ct;
					ApplicationController.setRangeFormulas(getRangeScratch(), strFormulas);
				}
				else _formulaCellRow = 0;

				strTableNames = getRangeValueStrings(ct, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + (int)Constants.HiddenCalculatedValue_Column.TableName - 1);
				for (int i = 0; i < ct; i++)
				{
					HiddenCalculatedValue hcv = new HiddenCalculatedValue();

					hcv.crossing = strCrossings[i];
					if (moveFormulasToScratch) hcv.formulaCellRow = i + 1;
					else hcv.formulaCellRow = -1;
					hcv.tableName = strTableNames[i];

					arr.Add(hcv);
				}
			}
			catch {}
		}
		/// <summary>
		/// Writes the cache back as parallel column arrays of length ct, so ct must be at least the
		/// cache count. Each user formula is read in invariant form from the scratch range at the
		/// entry's row, and entries without a scratch row are saved with an empty formula. The
		/// FormulaCDAPut column gets empty strings and the CDAPutCache column gets the array's
		/// unset entries.
		/// </summary>
		protected override void onSaveCache(int ct, ArrayList cache, Excel.Range rangeScratch)
		{
			string[] strCrossings = new string[ct];
			string[] strFormulaUsers = new string[ct];
			string[] strFormulaCDAPuts = new string[ct];
			string[] strTableNames = new string[ct];
			string[] strCDAPutCaches = new string[ct];

			int ind = 0;
			foreach (HiddenCalculatedValue hcv in cache)
			{
				strCrossings[ind] = hcv.crossing;
				if (hcv.formulaCellRow != -1) strFormulaUsers[ind] = ((Excel.Range)rangeScratch[hcv.formulaCellRow, 1]).getFormulaInvariantAsString();
				else
				{
					strFormulaUsers[ind] = "";
					Global.DebugMessage("HCVM's saveCache -- Error -- HCV formula not stored in scratch area!", Global.DebugMessageLevel.Info);
				}
				strFormulaCDAPuts[ind] = "";
				strTableNames[ind] = hcv.tableName;
				ind++;
			}
			// A failed write is swallowed, so earlier columns stay updated while later ones keep
			// their old contents.
			try
			{
				setRangeValueStrings(strCrossings, ct, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + (int)Constants.HiddenCalculatedValue_Column.Crossing - 1);
				setRangeFormulaStrings(strFormulaUsers, ct, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + (int)Constants.HiddenCalculatedValue_Column.FormulaUser - 1);
				setRangeFormulaStrings(strFormulaCDAPuts, ct, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + (int)Constants.HiddenCalculatedValue_Column.FormulaCDAPut - 1);
				setRangeValueStrings(strTableNames, ct, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + (int)Constants.HiddenCalculatedValue_Column.TableName - 1);
				setRangeFormulaStrings(strCDAPutCaches, ct, Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start);
			}
			catch {}
		}
		/// <summary>
		/// Clears hidden-sheet rows ct + 1 through _numFormulasManaged after the list has shrunk.
		/// For example, ct = 3 with 5 managed rows clears rows 4 and 5. The three ranges are the
		/// FormulaCDAPut column, the whole block of entry columns, and the separate CDAPutCache
		/// column.
		/// </summary>
		protected override void nukeCacheOverflow(int ct)
		{
			try
			{
				Excel.Range rangeBeg, rangeEnd;
				rangeBeg = _hiddenWorksheet.Cells[ct + 1, Constants.HiddenCalculatedValue_Column.FormulaCDAPut + Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start - 1];
				rangeEnd = _hiddenWorksheet.Cells[_numFormulasManaged, Constants.HiddenCalculatedValue_Column.FormulaCDAPut + Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start - 1];
				_hiddenWorksheet.get_Range(rangeBeg, rangeEnd).Clear();
				
				rangeBeg = _hiddenWorksheet.Cells[ct + 1, Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start];
				rangeEnd = _hiddenWorksheet.Cells[
					_numFormulasManaged,
					Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start + Constants.HiddenWorksheet_HiddenCalculatedValue_Columns - 1];
				_hiddenWorksheet.get_Range(rangeBeg, rangeEnd).Clear();

				rangeBeg = _hiddenWorksheet.Cells[ct + 1, Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
				rangeEnd = _hiddenWorksheet.Cells[_numFormulasManaged, Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
				_hiddenWorksheet.get_Range(rangeBeg, rangeEnd).Clear();
			}
			catch{}
		}

		/// <summary>
		/// Adds a batch under one freeze/thaw pair, and thaw reports a change only if at least one
		/// entry was added.
		/// </summary>
		public void add(CalculatedValue[] cvs, TableController tc)
		{
			OriginalExcelSettings oes = freeze();
			bool changed = false;
			foreach (CalculatedValue cv in cvs) if (add(cv, tc)) changed = true;
			thaw(oes, changed);
		}
		/// <summary>
		/// Returns false when the count is negative, cv is null, or an entry with the same crossing
		/// and table name already exists. The duplicate check is skipped when either key of cv is
		/// null, and cached entries with a null key never count as duplicates. moveFormula copies
		/// the formula into the scratch area and returns the row that becomes formulaCellRow.
		/// </summary>
		private bool add(CalculatedValue cv, TableController tc)
		{
			if (_numFormulasManaged < 0) return false;
			if (cv == null) return false;

			string oTableName = tc.view.name;
			string oCrossing = cv.crossingCodes;
			if (oCrossing != null && oTableName != null) foreach (HiddenCalculatedValue v in getCache())
				{
					if (v.crossing == null || v.tableName == null) continue;
					if (v.crossing.CompareTo(oCrossing) == 0 && v.tableName.CompareTo(oTableName) == 0) return false;
				}

			try
			{
				HiddenCalculatedValue hcv = new HiddenCalculatedValue();
				hcv.crossing = oCrossing;
				hcv.formulaCellRow = moveFormula(tc.getWorksheet(), cv.formula, false);
				hcv.tableName = oTableName;
				getCache().Add(hcv);
			}
			catch{}

			return true;
		}
		/// <summary>
		/// Returns one formula per input, in input order, with an empty string for each calculated
		/// value that had no entry. All removals share a single freeze/thaw.
		/// </summary>
		public string[] remove(
			CalculatedValue[] cvs, TableController tc
			)
		{
			OriginalExcelSettings oes = freeze();
			ArrayList formulas = new ArrayList();
			bool changed = false;
			foreach (CalculatedValue cv in cvs)
			{
				bool removed = false;
				string formula = remove(cv, tc, out removed);
				if (removed) changed = true;
				formulas.Add(formula);
			}
			thaw(oes, changed);
			return (string[])formulas.ToArray(typeof(string));
		}
		/// <summary>
		/// Scans cache positions 1.._numFormulasManaged, so the cache must hold at least that many
		/// entries; a position whose access throws is skipped. Only the first entry matching both
		/// crossing and table name is removed. Its formula is read from the scratch range before
		/// the entry leaves the cache. An empty string is returned when the scratch range is
		/// missing or the cell holds no string formula.
		/// </summary>
		private string remove(
			CalculatedValue cv, TableController tc, out bool removed
			)
		{
			removed = false;
			if (_numFormulasManaged <= 0) return "";
			if (cv == null) return "";

			Excel.Range range = null;
			object oCrossing, oTableName;
			object oFormula = null;

			range = getRangeScratch();
			string crossing = cv.crossingCodes;
			for (int i = 1; i <= _numFormulasManaged; i++) //For(Row)
			{
				try
				{
					HiddenCalculatedValue hcv = (HiddenCalculatedValue)getCache()[i - 1];
					oCrossing = hcv.crossing;
					oTableName = hcv.tableName;
					if (oCrossing == null || oTableName == null) continue;
					if (!(oCrossing is string) || !(oTableName is string)) continue;

					if (((string)oCrossing).CompareTo(crossing) == 0 && ((string)oTableName).CompareTo(tc.view.name) == 0)
					{
						if (range != null) oFormula = ((Excel.Range)range[hcv.formulaCellRow, 1]).getFormulaInvariantAsObject();
						else oFormula = null;
						
						removed = true;
						getCache().RemoveAt(i - 1);
						if (oFormula == null || !(oFormula is string)) return "";
						return (string)oFormula;
					}
				}
				catch {}
			}
			return "";
		}
		/// <summary>
		/// Removes every entry of the table. The loop walks a copied array so that removals from
		/// the live cache do not shift the positions still to be visited, and entries are removed
		/// by reference.
		/// </summary>
		public void remove(TableController tc)
		{
			if (_numFormulasManaged <= 0) return;

			OriginalExcelSettings oes = freeze();
			bool changed = false;

			object oTableName;
			HiddenCalculatedValue[] hcvs = (HiddenCalculatedValue[])getCache().ToArray(typeof(HiddenCalculatedValue));
			for (int i = 1; i <= _numFormulasManaged; i++) //For(Row)
			{
				try
				{
					HiddenCalculatedValue hcv = hcvs[i - 1];
					oTableName = hcv.tableName;
					if (oTableName == null) continue;
					if (!(oTableName is string)) continue;
					if (((string)oTableName).CompareTo(tc.view.name) == 0)
					{
						changed = true;
						getCache().Remove(hcv);
					}
				}
				catch {}
			}
			thaw(oes, changed);
		}

		/// <summary>
		/// Returns the union of the FormulaUser and CDAPutCache columns over rows
		/// 1.._numFormulasManaged, plus the scratch range when one exists, joined by
		/// TableController.addToRange. Returns null when nothing is managed.
		/// </summary>
		public Excel.Range getFormulaCells()
		{
			if (_numFormulasManaged <= 0) return null;

			Excel.Range rngBeg, rngEnd;
			rngBeg = _hiddenWorksheet.Cells[1, Constants.HiddenCalculatedValue_Column.FormulaUser + Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start - 1];
			rngEnd = _hiddenWorksheet.Cells[_numFormulasManaged, Constants.HiddenCalculatedValue_Column.FormulaUser + Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start - 1];
			Excel.Range rr0 = _hiddenWorksheet.get_Range(rngBeg, rngEnd);
			rngBeg = _hiddenWorksheet.Cells[1, Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
			rngEnd = _hiddenWorksheet.Cells[_numFormulasManaged, Constants.HiddenWorksheet_HiddenCalculatedValue_CDAPutCache_Column_Start];
			Excel.Range rr1 = _hiddenWorksheet.get_Range(rngBeg, rngEnd);
			Excel.Range r = getRangeScratch();
			ArrayList arr = new ArrayList();
			arr.Add(rr1);
			if (r != null) arr.Add(r);
			return TableController.addToRange(rr0, arr, _hiddenWorksheet);
		}
		/// <summary>
		/// Returns the hidden-sheet FormulaUser cell of the first entry matching crossing and table
		/// name, relying on cache index i - 1 lining up with sheet row i. When no cache is loaded,
		/// freeze is called to obtain one, and thaw(oes, false) runs on both exits, reporting no
		/// change.
		/// </summary>
		public Excel.Range getFormulaCell(CalculatedValue cv, TableController tc)
		{
			if (_numFormulasManaged <= 0) return null;
			if (cv == null) return null;

			bool needThaw = false;
			OriginalExcelSettings oes = null;
			if (getCache() == null)
			{
				oes = freeze();
				needThaw = true;
			}

			string crossing = cv.crossingCodes;
			for (int i = 1; i <= _numFormulasManaged; i++) //For(Row)
			{
				string thisCrossing, thisName;
				try
				{
					HiddenCalculatedValue hcv = (HiddenCalculatedValue)getCache()[i - 1];
					thisCrossing = hcv.crossing;
					thisName = hcv.tableName;
					if (thisCrossing == null || thisName == null) continue;
					if (thisCrossing.CompareTo(crossing) == 0 && thisName.CompareTo(tc.view.name) == 0)
					{
						if (needThaw) thaw(oes, false);
						return _hiddenWorksheet.Cells[i, Constants.HiddenCalculatedValue_Column.FormulaUser + Constants.HiddenWorksheet_HiddenCalculatedValue_Column_Start - 1];
					}
				}
				catch {}
			}
			if (needThaw) thaw(oes, false);
			return null;
		}

		/// <summary>
		/// Loads the cache without moving formulas, then marks an entry for removal when its table
		/// resolves to a TableController but has no calculated value with the same crossing, or
		/// when the first such value was already claimed. For example, with two entries of crossing
		/// X on a table holding one value X, the first entry claims it into tablesDone, and the
		/// second hits the Contains check and is marked. Entries with an empty crossing, or whose
		/// name does not resolve to a TableController, are kept.
		/// </summary>
		public void validate()
		{
			if (_bookController == null) return;
			if (_numFormulasManaged <= 0) return;

			loadCache(false);
			bool changed = false;
			ArrayList tablesDone = new ArrayList();
			object oTableName;
			string crossing = "";
			HiddenCalculatedValue hcv = null;
			ArrayList remHCVs = new ArrayList();
			ArrayList remIdx = new ArrayList();

			for (int i = 1; i <= _numFormulasManaged; i++)
			{
				oTableName = null;
				try
				{
					hcv = (HiddenCalculatedValue)getCache()[i - 1];
					oTableName = hcv.tableName;
				}
				catch {}

				if (oTableName != null && oTableName is string)
				{
					ViewController v = _bookController.getController((string)oTableName);
					if (v != null && v is TableController)
					{
						Table t = (Table)((TableController)v).view;
						try
						{
							crossing = hcv.crossing;

							if (crossing == null || crossing.Length <= 0) continue;
							if (t.calculatedValues != null && t.calculatedValues.Length > 0)
							{
								bool found = false;
								foreach (CalculatedValue c in t.calculatedValues) if (crossing.CompareTo(c.crossingCodes) == 0)
									{
										if (tablesDone.Contains(c)) break;

										tablesDone.Add(c);
										found = true;
										break;
									}
								if (found) continue;
							}

							changed = true;
							remHCVs.Add(hcv);
							remIdx.Add(i - 1);
						}
						catch (Exception e) { Global.TraceException(e); }
					}
				}
			}
			// The loaded copy is discarded before any edit, and removals are applied only when
			// something was marked.
			purgeCache();

			if (changed)
			{
				OriginalExcelSettings oes = freeze();
				// freeze loads a fresh cache. Entries are matched by row position, crossing and table
				// name, not by reference, because the entries collected above come from the purged copy.
				ArrayList arrCache = getCache();
				// k is the entry's position in the fresh cache and is checked against the
				// positions recorded in remIdx. The foreach runs over a copy, so arrCache.Remove
				// does not disturb the iteration.
				int k = -1;
				foreach (HiddenCalculatedValue thisHCV in ((HiddenCalculatedValue[])arrCache.ToArray(typeof(HiddenCalculatedValue))))
				{
					hcv = thisHCV;
					k++;
					if (hcv.crossing == null || hcv.tableName == null) continue;
					foreach (HiddenCalculatedValue remHCV in remHCVs)
					{
						if (remHCV.crossing == null || remHCV.tableName == null) continue;
						if (hcv.crossing.CompareTo(remHCV.crossing) == 0 && hcv.tableName.CompareTo(remHCV.tableName) == 0 && remIdx.Contains(k))
						{
							arrCache.Remove(hcv);
							break;
						}
					}
				}
				thaw(oes, changed);
			}
		}

		/// <summary>
		/// Logs each cached entry and its scratch formula for debugging. It writes nothing back,
		/// and the arrays it fills are not returned.
		/// </summary>
		private void dump(string originator)
		{
			ArrayList arr = getCache();

			Global.DebugMessage("+ + +HWSFM dump: Originator is " + originator, Global.DebugMessageLevel.Info);
			if (arr == null)
			{
				Global.DebugMessage("+ + +HWSFM dump: Cache not available.", Global.DebugMessageLevel.Info);
				return;
			}
			Global.DebugMessage("+ + +HWSFM dump: " + arr.Count + " formulas being managed by " + _refCtTrackingName + ".", Global.DebugMessageLevel.Info);
			if (arr.Count <= 0) return;

			int ct = arr.Count;
			Excel.Range range = getRangeScratch();
			string[] strCrossings = new string[ct];
			string[] strFormulaUsers = new string[ct];
			string[] strFormulaCDAPuts = new string[ct];
			string[] strTableNames = new string[ct];
			string[] strCDAPutCaches = new string[ct];
			int ind = 0;
			foreach (HiddenCalculatedValue hcv in arr)
			{
				Global.DebugMessage(
					"+ + + + +HCVM dump: HCV found at crossing " + hcv.crossing + " at formula cell row of " + hcv.formulaCellRow + " for table name " + hcv.tableName + ".",
					Global.DebugMessageLevel.Info
					);
				strCrossings[ind] = hcv.crossing;
				if (hcv.formulaCellRow != -1)
				{
					strFormulaUsers[ind] = ((Excel.Range)range[hcv.formulaCellRow, 1]).getFormulaInvariantAsString();
					Global.DebugMessage("+ + + + + + +HCVM dump: formula is " + strFormulaUsers[ind] + ".", Global.DebugMessageLevel.Info);
				}
				else
				{
					strFormulaUsers[ind] = "";
					Global.DebugMessage("+ + + + + + +HCVM dump: formula is not in scratch area (must be doing validation).", Global.DebugMessageLevel.Info);
				}
				strFormulaCDAPuts[ind] = "";
				Global.DebugMessage("+ + + + + + +HCVM dump: cdaPut is " + strFormulaCDAPuts[ind] + ".", Global.DebugMessageLevel.Info);
				Global.DebugMessage("+ + + + + + +HCVM dump: cdaGet is " + strCDAPutCaches[ind] + ".", Global.DebugMessageLevel.Info);
				strTableNames[ind] = hcv.tableName;
				ind++;
			}
		}

		/// <summary>
		/// Rewrites each entry's crossing using the query of the Table view with the same name.
		/// Entries with a null key or no matching Table are left alone, and under IdToCode so is
		/// any entry for which convertIdToCode returns false. thaw reports a change only if some
		/// crossing string actually differs.
		/// </summary>
		public void convertCrossings(HiddenCalculatedValueManager.ConvertType convertType)
		{
			if (_book == null) return;
			if (_book.views == null || _book.views.Length <= 0) return;

			OriginalExcelSettings oes = freeze();
			bool changed = false;
			ArrayList arr = getCache();

			if (arr != null && arr.Count > 0)
			{
				foreach (HiddenCalculatedValue hcv in getCache())
				{
					if (hcv.crossing == null || hcv.tableName == null) continue;

					Query q = null;
					foreach (View v in _book.views) if (v.name.CompareTo(hcv.tableName) == 0 && v is Table)
						{
							q = ((Table)v).getQuery();
							break;
						}
					if (q == null) continue;

					string newCrossing;
					if (convertType == HiddenCalculatedValueManager.ConvertType.IdToCode)
					{
						newCrossing = null;
						if (!CrossingConvert.convertIdToCode(hcv.crossing, q, CrossingStringType.CODE, out newCrossing)) continue;
					}
					else newCrossing = CrossingConvert.convertFrequency(hcv.crossing, q, CrossingStringType.CODE);
					if (hcv.crossing.CompareTo(newCrossing) != 0)
					{
						hcv.crossing = newCrossing;
						changed = true;
					}
				}
			}
			thaw(oes, changed);
		}

		/// <summary>
		/// Moves calculated values kept in a per-table named range (table name plus
		/// Constants.CV_Table_Appender) into the list. Each range row holds the crossing in column
		/// 1 and the formula in column 2. The formula is moved into the scratch area from the
		/// range's worksheet, and the row's first three cells are cleared once that succeeds. The
		/// named range is deleted only when no row failed.
		/// </summary>
		public void convert()
		{
			// Resetting first leaves the count at zero when the book has no views or no workbook
			// can be reached.
			_numFormulasManaged = 0;

			if (_book == null || _book.views == null || _book.views.Length <= 0) return;

			Excel.Workbook wb = null;
			try { wb = (Excel.Workbook)_hiddenWorksheet.Parent; }
			catch { }
			if (wb == null) return;

			OriginalExcelSettings oes = freeze();
			bool changed = false;

			Excel.Range r;
			foreach (View v in _book.views) if (v is Table)
				{
					r = getCVRange((Table)v, wb);
					if (r != null)
					{
						string tableName = v.name;
						// Any table that has the named range counts as a change, even if none of
						// its rows held a crossing.
						changed = true;
						int rowCells = r.Rows.Count;
						bool allMoved = true;
						for (int i = 1; i <= rowCells; i++)
						{
							// Rows whose first cell is not a non-empty string are skipped and do
							// not affect allMoved.
							object strCell = ExcelRangeHelper.getValue(r[i, 1]);
							if (strCell != null && strCell is string)
							{
								string crossing = (string)strCell;
								if (crossing != null && crossing.Length > 0)
								{
									bool moved = false;
									try
									{
										HiddenCalculatedValue hcv = new HiddenCalculatedValue();
										hcv.crossing = crossing;
                    using (ExcelTypeWrapper<Excel.Worksheet> ew = r.eoa_Worksheet())
                    {
                      hcv.formulaCellRow = moveFormula(ew.excelObject, ((Excel.Range)r[i, 2]).getFormulaInvariantAsString(), false);
                    }
										hcv.tableName = tableName;
										getCache().Add(hcv);
										moved = true;
									}
									catch { allMoved = false; }

									if (moved) try
									{
										r[i, 3].Clear();
										r[i, 1].Clear();
										r[i, 2].Clear();
									}
									catch { }
								}
							}
						}
						if (allMoved) deleteCVRange((Table)v, wb);
					}
				}
			Helper.ReleaseComObject("HiddenCalculatedValueManager convert - Excel.Workbook", wb); wb = null;
			thaw(oes, changed);
		}

		/// <summary>
		/// Searches each worksheet for the table's range name and returns the first hit. A sheet
		/// where the name does not resolve raises COMException, which is ignored so the search goes
		/// on. Returns null when no sheet has the name.
		/// </summary>
		private Excel.Range getCVRange(Table t, Excel.Workbook wb)
		{
			if (t == null || wb == null) return null;
			string name = t.name + Constants.CV_Table_Appender;
      using (ExcelCollection<Excel.Worksheet> wss = wb.eoa_Worksheets())
      {
        foreach (Excel.Worksheet ws in wss)
        {
          try
          {
            Excel.Range rng = ((Excel.Worksheet)ws).get_Range(name);
            if (rng != null) return rng;
          }
          catch (COMException) { }
        }
      }
			return null;
		}
		/// <summary>
		/// Deletes the workbook-level Name matching the table's range name. Names is 1-based, hence
		/// Item(i + 1), and any failure is swallowed.
		/// </summary>
		private void deleteCVRange(Table t, Excel.Workbook wb)
		{
			if (t == null || wb == null) return;
			try
			{
				Excel.Names n = wb.Names;
				if (n != null && n.Count > 0) for (int i = 0; i < n.Count; i++)
					{
						Excel.Name name = n.Item(i + 1);
						if (name.Name.CompareTo(t.name + Constants.CV_Table_Appender) == 0)
						{
							name.Delete();
						}
					}
			}
			catch { }
		}
	}
}
