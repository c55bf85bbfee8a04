/*
 * Handles the table's filter and unfilter menu actions, the entry points for repeat and enhanced
 * spreads, the checks that decide whether a spread or adjust may run, and the Excel range helpers
 * those features use. Each check returns a SpreadReturnCode, and displayAdjustReturnCode or
 * displaySpreadReturnCode turns that code into a localized message box. The range helpers resolve
 * a cell-reference string through getRangeFromCellRefAndSuppressExceptions and wrap the result in
 * an ExcelRangeHelper before reading coordinates or values. After the filter actions change the
 * view, they replay a sheet selection change so that menu state is evaluated again.
 */
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
	public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, Com.Sas.Ses.OfficeIntegration.View.TableEventInterface, FilterSelectorHelperInterface
	{
		/// <summary>
		/// Returns the member type names for a supplemental table and caches them in
		/// suppTable.MemberTypeName, so only the first call with a non-null result queries the
		/// provider. Returns null when the table has no supplemental data provider; if the provider
		/// itself returns null, nothing is cached and the next call queries again.
		/// </summary>
		private string[] getSupplementalMenuItemText(SupplementalTable suppTable)
		{
			String[] memberTypeNames = suppTable.MemberTypeName;
			if (memberTypeNames != null)
				return memberTypeNames;

			SupplementalDataProviderInterface suppMembers = suppTable.getSupplementalDataProviderInterface();
			if (suppMembers == null)
				return null;

			SupplementalDataModelEnvironment suppModelEnv = suppTable.getSupplementalDataModelEnvironment();
			SupplementalDataUserEnvironment suppUserEnv = suppTable.getSupplementalDataUserEnvironment();
			// The target is the table hierarchy whose dimension type matches the detail
			// hierarchy's, and it is passed to the provider as a one-element array.
			Com.Sas.Ses.OfficeIntegration.Model.Hierarchy target = suppTable.getHierarchy(suppTable.getDetailHierarchy().dimensionTypeId);
			SupplementalDataHierarchy[] suppTargetDataHierarchies = new SupplementalDataHierarchy[1];
			suppTargetDataHierarchies[0] = suppTable.getSupplementalDataHierarchy(target);
			memberTypeNames = suppMembers.getMemberTypeNames(suppModelEnv, suppTargetDataHierarchies, suppUserEnv);
			suppTable.MemberTypeName = memberTypeNames;
			return memberTypeNames;
		}

		/// <summary>
		/// Delegates the enablement test for the filter action to the Table at the given view
		/// coordinate.
		/// </summary>
		public bool checkFilterMembersEnabled(ViewCoordinate vcoord)
		{
			return ((Table)this.view).checkFilterMembersEnabled(vcoord);
		}
		/// <summary>
		/// Applies the filter at the clicked view cell, then refreshes menu state because the
		/// filtered view changes which actions apply.
		/// </summary>
		public void FilterMembers(int row_View, int column_View, Object userInfo)
		{
			((Table)this.view).FilterMembers(new ViewCoordinate(row_View, column_View), userInfo);
			forceUpdateMenus();
		}
		/// <summary>
		/// Replays a SheetSelectionChange on the shared event helper with the current active cell,
		/// so handlers run again as if the user had reselected the cell; does nothing when there is
		/// no active cell.
		/// </summary>
		private void forceUpdateMenus()
		{
			Microsoft.Office.Interop.Excel.Worksheet workSheet = getWorksheet();
			Microsoft.Office.Interop.Excel.Range activeCell = getActiveCell();
			if (activeCell != null)
				ApplicationController.m_EventHelper.SheetSelectionChange(workSheet, activeCell);
		}

		public bool checkUnfilterMembersEnabled(ViewCoordinate vcoord)
		{
			return ((Table)this.view).checkUnfilterMembersEnabled(vcoord);
		}
		/// <summary>
		/// Opens the FilterMembers dialog modally, but only when unfiltering is enabled for the
		/// cell. Cancelling leaves table.filters untouched.
		/// </summary>
		public void UnfilterMembers(int row_View, int column_View, Object userInfo)
		{
			Table table = (Table)this.view;
			if (!checkUnfilterMembersEnabled(new ViewCoordinate(row_View, column_View)))
				return;

			FilterMembers fm = new FilterMembers((Table)this.view);
			fm.ShowDialog();
			if (fm.DialogResult != DialogResult.OK)
				return;

			Crossing[] filters = fm.filters;
			// An empty filter array from the dialog is stored as null, so the table sees the same
			// value for no filters however the dialog reports them.
			if (filters == null || filters.Length == 0)
				table.filters = null;
			else
				table.filters = filters;
			// The table is refreshed before the menus are updated, so the menu handlers see the
			// new filter state.
			table.refresh(true, false);
			forceUpdateMenus();
		}

		/// <summary>
		/// RepeatSpread and EnhancedSpread differ only in the final flag they pass to DoSpread.
		/// </summary>
		public void RepeatSpread(int row_View, int column_View, Object userInfo)
		{
			DoSpread(row_View, column_View, userInfo, false);
		}
		public void EnhancedSpread(int row_View, int column_View, Object userInfo)
		{
			DoSpread(row_View, column_View, userInfo, true);
		}
		/// <summary>
		/// Decides from the crossing's frequency and account members whether a spread is allowed.
		/// When several tuples share a role, the last one wins. Frequency starts as an empty
		/// string, so a crossing with no frequency-role tuple reaches FREQ_FAIL. Example: YTD
		/// frequency with a flow account that is not a statistical balance, spread over several
		/// time members, gives YTD_FLOW_SPREAD; the same cell with one time member gives OK.
		/// </summary>
		private SpreadReturnCode frequencyOkOnSpread(Cube cube, TupleHM[] tcrossing, bool moreThanOneTimeMember)
		{
			String frequency = "";

			bool isFlow = false;
			bool isBalance = false;
			bool isStatNFL = false;

			foreach (TupleHM thm in tcrossing)
			{
				// The frequency role supplies the frequency member code and the account role the account member; other
				// roles are ignored.
				if (thm.hierarchy.dimensionTypeRole == DimensionTypeRoles.FrequencyRoleId)
					frequency = thm.member.Code;
				else if (thm.hierarchy.dimensionTypeRole == DimensionTypeRoles.AccountRoleId)
				{
					// The cast assumes every member of an account-role hierarchy is an AccountMember; any
					// other member type throws here.
					AccountMember aMember = (AccountMember) thm.member;
					isStatNFL = aMember.isStatisticalNonFrequency();
					isFlow = aMember.isFlow();
					isBalance = aMember.statisticalBalance;

				}
			}
			// PA frequency is accepted whatever the account type.
			if (frequency.CompareTo(Com.Sas.Ses.OfficeIntegration.Model.Constants.Frequency_PA_Member) == 0)
			{
				return SpreadReturnCode.OK;
			}

			if (frequency.CompareTo(Com.Sas.Ses.OfficeIntegration.Model.Constants.Frequency_PTD_Member) == 0)
			{
				// For PTD and YTD, a statistical non-frequency account is always accepted, and so
				// is any account when moreThanOneTimeMember is false.
				if (isStatNFL) return SpreadReturnCode.OK;
				if (!isBalance && !isFlow && moreThanOneTimeMember) return SpreadReturnCode.PTD_BAL_SPREAD;
				if (isBalance && !isFlow && moreThanOneTimeMember) return SpreadReturnCode.PTD_STATBAL_SPREAD;
				return SpreadReturnCode.OK;
			}

			if (frequency.CompareTo(Com.Sas.Ses.OfficeIntegration.Model.Constants.Frequency_YTD_Member) == 0)
			{
				if (isStatNFL) return SpreadReturnCode.OK;
				// The statistical-balance tests come before the plain flow and balance tests, so a
				// flow account that is also a statistical balance reports YTD_STATFLOW_SPREAD
				// rather than YTD_FLOW_SPREAD.
				if (isBalance && isFlow && moreThanOneTimeMember) return SpreadReturnCode.YTD_STATFLOW_SPREAD;
				if (isBalance && !isFlow && moreThanOneTimeMember) return SpreadReturnCode.YTD_STATBAL_SPREAD;
				if (isFlow && moreThanOneTimeMember) return SpreadReturnCode.YTD_FLOW_SPREAD;
				if (!isFlow && moreThanOneTimeMember) return SpreadReturnCode.YTD_BAL_SPREAD;
				return SpreadReturnCode.OK;
			}
			return SpreadReturnCode.FREQ_FAIL;
		}

		/// <summary>
		/// Maps an adjust result to a localized message from _rmT and shows it with the product
		/// caption. OK maps to an empty message, so no box appears, and any code not listed falls
		/// back to the unknown-error text.
		/// </summary>
		public void displayAdjustReturnCode(SpreadReturnCode src)
		{
			String sMessage = "";
			switch (src)
			{
				case SpreadReturnCode.NO_WRITE:
					sMessage = this._rmT.GetString("FMSAdjustNoWrite");
					break;
				case SpreadReturnCode.NO_PROTECT:
					sMessage = this._rmT.GetString("FMSAdjustNoProtect");
					break;
				case SpreadReturnCode.NO_READPROTECT:
					sMessage = this._rmT.GetString("FMSAdjustNoReadProtect");
					break;
				case SpreadReturnCode.NO_SERVER_CM:
					sMessage = this._rmT.GetString("FMSAdjustNoServerCM");
					break;
				case SpreadReturnCode.NO_CLIENT_CM:
					sMessage = this._rmT.GetString("FMSAdjustNoClientCM");
					break;
				case SpreadReturnCode.FREQ_FAIL:
					sMessage = this._rmT.GetString("FMSAdjustFreqFail");
					break;
				case SpreadReturnCode.PTD_BAL_SPREAD:
					sMessage = this._rmT.GetString("FMSAdjustPTDBalance");
					break;
				case SpreadReturnCode.PTD_STATBAL_SPREAD:
					sMessage = this._rmT.GetString("FMSAdjustPTDStatBalance");
					break;
				case SpreadReturnCode.YTD_FLOW_SPREAD:
					sMessage = this._rmT.GetString("FMSAdjustYTDFlow");
					break;
				case SpreadReturnCode.YTD_BAL_SPREAD:
					sMessage = this._rmT.GetString("FMSAdjustYTDBalance");
					break;
				case SpreadReturnCode.YTD_STATFLOW_SPREAD:
					sMessage = this._rmT.GetString("FMSAdjustYTDStatFlow");
					break;
				case SpreadReturnCode.YTD_STATBAL_SPREAD:
					sMessage = this._rmT.GetString("FMSAdjustYTDStatBalance");
					break;
				case SpreadReturnCode.UNKNOWN_ERROR:
					sMessage = this._rmT.GetString("FMSAdjustUnknownError");
					break;
				case SpreadReturnCode.NO_CURRFREQ:
					sMessage = this._rmT.GetString("FMSAdjustNoCurrFreq");
					break;
				case SpreadReturnCode.MULTI_TABLES:
					sMessage = this._rmT.GetString("FMSAdjustMultiTables");
					break;
				case SpreadReturnCode.OK:
					break;
				default:
					sMessage = this._rmT.GetString("FMSAdjustUnknownError");
					break;
			}

			if (sMessage.Length > 0)
			{
				AppMessageBox.Show(sMessage, this._rmT.GetString("FMSMessageBoxCaptionProduct"));
			}
		}

		/// <summary>
		/// Maps a spread result to its own set of localized messages, which are separate from the
		/// adjust messages. OK and the write, protection, calculated-member, Excel-write and
		/// empty-document codes, as well as any unlisted code, show nothing here.
		/// </summary>
		public void displaySpreadReturnCode(SpreadReturnCode src)
		{
			String sMessage = "";
			bool isModal = true;
			switch (src)
			{
				case SpreadReturnCode.AGGREGATED_MIX_DIMENSIONS:
					sMessage = this._rmT.GetString("FMSSpreadAcrossTargetHierarchyLevels");
					break;
				case SpreadReturnCode.FREQ_FAIL:
					sMessage = this._rmT.GetString("FMSSpreadFreqFail");
					break;
				case SpreadReturnCode.NOOVERWRITE:
					sMessage = this._rmT.GetString("FMSSpreadsNoOverWriteNonZero");
					break;
				case SpreadReturnCode.NOT_100:
					sMessage = this._rmT.GetString("FMSSpreadsWeightedPercentageNo100");
					break;
				case SpreadReturnCode.NO_SRC:
					sMessage = this._rmT.GetString("FMSSpreadsSourceZero");
					break;
				case SpreadReturnCode.NO_WRITE_SOURCE:
					sMessage = this._rmT.GetString("FMSSpreadsSourceNonWriteable");
					break;
				case SpreadReturnCode.UNKNOWN_ERROR:
					sMessage = this._rmT.GetString("FMSSpreadsUnknownError");
					break;
				case SpreadReturnCode.PTD_BAL_SPREAD:
					sMessage = this._rmT.GetString("FMSSpreadPTDBalance");
					break;
				case SpreadReturnCode.PTD_STATBAL_SPREAD:
					sMessage = this._rmT.GetString("FMSSpreadPTDStatBalance");
					break;
				case SpreadReturnCode.YTD_FLOW_SPREAD:
					sMessage = this._rmT.GetString("FMSSpreadYTDFlow");
					break;
				case SpreadReturnCode.YTD_BAL_SPREAD:
					sMessage = this._rmT.GetString("FMSSpreadYTDBalance");
					break;
				case SpreadReturnCode.YTD_STATFLOW_SPREAD:
					sMessage = this._rmT.GetString("FMSSpreadYTDStatFlow");
					break;
				case SpreadReturnCode.YTD_STATBAL_SPREAD:
					sMessage = this._rmT.GetString("FMSSpreadYTDStatBalance");
					break;
				case SpreadReturnCode.NO_CURRFREQ:
					sMessage = this._rmT.GetString("FMSSpreadNoCurrFreq");
					break;
				case SpreadReturnCode.SRCDESTROWSDIFF:
					sMessage = this._rmT.GetString("FMSSpreadRowsSrcDestNotEqual");
					break;
				case SpreadReturnCode.SRCDESTCOLSDIFF:
					sMessage = this._rmT.GetString("FMSSpreadColsSrcDestNotEqual");
					break;
				case SpreadReturnCode.MULTI_TABLES:
					sMessage = this._rmT.GetString("FMSSpreadMultiTables");
					break;
				case SpreadReturnCode.MULTISRCAREA:
					sMessage = this._rmT.GetString("FMSSpreadMultSrcAreas");
					break;
				case SpreadReturnCode.MULTIDESTAREA:
					sMessage = this._rmT.GetString("FMSSpreadMultDestAreas");
					break;
				case SpreadReturnCode.MOREONE:
					sMessage = this._rmT.GetString("FMSSpreadMoreThanOne");
					break;
				case SpreadReturnCode.NO_SOURCE:
					sMessage = this._rmT.GetString("FMSSpreadNoSource");
					break;
				case SpreadReturnCode.NO_TARGET:
					sMessage = this._rmT.GetString("FMSSpreadNoDest");
					break;
				case SpreadReturnCode.TOO_MANY_WEIGHTS:
					sMessage = this._rmT.GetString("FMSSpreadTooManyWeights");
					break;
				case SpreadReturnCode.SRC_INVALID:
					sMessage = this._rmT.GetString("FMSSpreadSrcInvalid");
					break;
				case SpreadReturnCode.TRG_INVALID:
					sMessage = this._rmT.GetString("FMSSpreadTrgInvalid");
					break;
				case SpreadReturnCode.CELLREF_INVALID:
					sMessage = this._rmT.GetString("FMSSpreadCellRefInvalid");
					break;
				case SpreadReturnCode.NO_CUSTOM_WEIGHT:
					sMessage = this._rmT.GetString("FMSSpreadNoCustomWeight");
					break;
				case SpreadReturnCode.PENDING_RECORDS:
					sMessage = this._rmT.GetString("FMSSpreadPendingRecords");
					// Pending records use the overload with an explicit OK button and an
					// exclamation icon instead of the plain two-argument call.
					isModal = false;
					break;
				case SpreadReturnCode.OK:
					break;
				case SpreadReturnCode.NO_WRITE_EXCEL:
					break;
				case SpreadReturnCode.NO_WRITE:
					break;
				case SpreadReturnCode.NO_PROTECT:
					break;
				case SpreadReturnCode.NO_READPROTECT:
					break;
				case SpreadReturnCode.NO_SERVER_CM:
					break;
				case SpreadReturnCode.NO_CLIENT_CM:
					break;
				case SpreadReturnCode.EMPTY_XDOC:
					break;
				default:
					break;
			}

			if (sMessage.Length > 0)
			{
				if (isModal)
					AppMessageBox.Show(sMessage, this._rmT.GetString("FMSMessageBoxCaptionProduct"));
				else
					AppMessageBox.Show(sMessage, this._rmT.GetString("FMSMessageBoxCaptionProduct"), MessageBoxButtons.OK , MessageBoxIcon.Exclamation);
			}
		}
		/// <summary>
		/// Runs the checks that spreads and adjusts share for one cell. A null or empty tuple array
		/// returns OK without any check. Otherwise the frequency rule runs first, and a cell that
		/// is not spreadable starts at NO_WRITE and is then refined. A server formula returns
		/// NO_SERVER_CM at once, and a client calculated member returns NO_CLIENT_CM. Failing
		/// those, the protection checks run, and read protection is tested last, so it overrides
		/// NO_PROTECT when both apply.
		/// </summary>
		private SpreadReturnCode commonSpreadAdjustChecks(Table table, ExcelCoordinate ecoord, TupleHM[] tupleHMs, bool moreThanOneTimeMember)
		{
			SpreadReturnCode src = SpreadReturnCode.OK;
			ViewCoordinate vcoord = ecoord.toViewCoordinate(table);

			if (tupleHMs != null && tupleHMs.Length != 0)
			{
				src = frequencyOkOnSpread(((Table)table).getQuery().cube, tupleHMs, moreThanOneTimeMember);

				if (src != SpreadReturnCode.OK)
					return src;

				if (!((Table)table).isCellSpreadable(vcoord))
				{
					src = SpreadReturnCode.NO_WRITE;

					if (((Table)table).hasQueryResultFormula(vcoord))
						return SpreadReturnCode.NO_SERVER_CM;
					else if (((Table)table).hasCalculatedMembers())
					{
						Chunk chunk = ((Table)table).getChunk(vcoord);
						// The cast to DataChunk relies on a chunk of type 0 being a data chunk;
						// the attribute map is consulted only for those chunks.
						if (chunk != null && chunk.type == 0)
						{
							DataChunkCoordinate dcoord = vcoord.toDataChunkCoordinate((DataChunk)chunk);
							if (((DataChunk)chunk).attributeMap.isCalculatedMember(dcoord))
								return SpreadReturnCode.NO_CLIENT_CM;
						}
					}

					if (((Table)table).isProtectedCell(vcoord))
						src = SpreadReturnCode.NO_PROTECT;
					if (((Table)table).isReadProtectedCell(vcoord))
						src = SpreadReturnCode.NO_READPROTECT;
				}
			}
			return src;
		}

		/// <summary>
		/// Finds the first controller in the workbook whose Table has the same name as srcTable.
		/// Returns false when no such controller exists or when any cell of the range lies outside
		/// it. Returns true when every enumerated cell belongs to it, and also when an exception is
		/// caught during the search.
		/// </summary>
		private bool checkSpreadForMultiTablesWithRange(Table srcTable, Microsoft.Office.Interop.Excel.Range range)
		{
			// Excel cannot spread across worksheets, so there is no need to check Tables
			// found across sheets. It will be covered in the checks across names.

			ViewController[] viewControllers = getBookController().viewControllers;
			try
			{
				ViewController targetController = null;

				foreach (ViewController curController in viewControllers)
				{
					// It is better to make sure we stay with the same family table.
					if (curController.view is Table && ((Table)curController.view).name.CompareTo(srcTable.name) == 0)
					{
						targetController = curController;
						break;
					}
				}

				if (targetController == null)
					return false;

				ExcelRangeHelper erh = new ExcelRangeHelper(range);
				foreach (ExcelRangeWrapper wrappy in erh.Cells(5, true))
				{
					if (!targetController.containsCell(wrappy.ecoord, wrappy.ws))
						return false;
				}
			}
			catch
			{
				// Active source cell was from a different Table.
			}
			// No targets found in other Tables.
			return true;
		}

		/// <summary>
		/// A repeat spread is offered only after _spreadItem has been set.
		/// </summary>
		public bool isRepeatSpreadAvailable()
		{
			return (this._spreadItem != null);
		}
		/// <summary>
		/// Builds the union of the source and destination ranges by adding each to an initially
		/// null range through addToRange, then selects the union in Excel.
		/// </summary>
		public void setSpreadSelectedArea(String srcRangeStr, String destRangeStr)
		{
			Microsoft.Office.Interop.Excel.Range sourceRange = getRangeFromCellRef(srcRangeStr);
			Microsoft.Office.Interop.Excel.Range destinationRange = getRangeFromCellRef(destRangeStr);

			Microsoft.Office.Interop.Excel.Range newSelections = null;
			newSelections = base.addToRange(newSelections, sourceRange);
			newSelections = base.addToRange(newSelections, destinationRange);
			newSelections.Select();
		}

		/// <summary>
		/// Sets erh to null and returns false for an empty string or for a reference that cannot be
		/// resolved; otherwise wraps the resolved range.
		/// </summary>
		public bool getRangeAsHelper(String rangeStr, out ExcelRangeHelper erh)
		{
			erh = null;
			if (String.IsNullOrEmpty(rangeStr))
				return false;

			Microsoft.Office.Interop.Excel.Range curRange = getRangeFromCellRefAndSuppressExceptions(rangeStr);
			if (curRange == null)
				return false;

			erh = new ExcelRangeHelper(curRange);
			return true;
		}

		/// <summary>
		/// Returns null for an invalid coordinate. A NaN query value is returned as-is, without
		/// conversion for display. Any other value is converted by getValueForDisplay using the
		/// crossing's balance type and statistical-balance flag, and the result is returned boxed
		/// as a double.
		/// </summary>
		private Object getCellValue(ViewCoordinate vcoord)
		{
			if (!vcoord.isValid())
				return null;

			Table table = (Table)view;
			double v = table.getQueryResultValue(vcoord);
			if (Double.IsNaN(v))
				return v;

			Query.balanceType balanceType = table.getCrossingBalanceType(vcoord);
			bool isStatisticalBalance = table.isStatisticalBalance(vcoord);
			v = table.getValueForDisplay(v, balanceType, isStatisticalBalance);
			return v;
		}

		/// <summary>
		/// Groups the range's cells by view row into a SortedDictionary, so rows come out in
		/// ascending order, and keeps each row's cells in the order the helper yields them, paired
		/// with their display values. A null helper or a range with no coordinates returns an empty
		/// dictionary. Example: cells at view (3,1), (3,2) and (4,1) produce key 3 with two entries
		/// and key 4 with one.
		/// </summary>
		private SortedDictionary<int, List<KeyValuePair<ViewCoordinate, Object>>> getCoordinateMatrix(ExcelRangeHelper erh)
		{
			SortedDictionary<int, List<KeyValuePair<ViewCoordinate, Object>>> destinationRangeDictionary = new SortedDictionary<int, List<KeyValuePair<ViewCoordinate, Object>>>();
			if (erh == null)
				return destinationRangeDictionary;

			// A first pass counts the coordinates only to detect an empty range before any view
			// lookups are made.
			int countExcelCoordinates = 0;
			foreach (ExcelCoordinate ecoord in erh.ExcelCoordinates())
				countExcelCoordinates++;

			if (countExcelCoordinates <= 0)
				return destinationRangeDictionary;

			ViewCoordinate currentAnchorVCoord = ViewCoordinate.Invalid;
			foreach (ExcelRangeWrapper erange in erh.Cells(ExcelRangeHelper.Request_All, true))
			{
				ViewCoordinate currentDestVCoord = erange.ecoord.toViewCoordinate(view);
				Object valueDisplay = this.getCellValue(currentDestVCoord);

				// The first valid cell becomes the anchor and always opens a new row list; every
				// later cell either joins its row's list or opens one.
				if (currentAnchorVCoord.isValid() == false)
				{
					currentAnchorVCoord = currentDestVCoord;
					KeyValuePair<ViewCoordinate, Object> kvp = new KeyValuePair<ViewCoordinate, Object>(currentDestVCoord, valueDisplay);

					List<KeyValuePair<ViewCoordinate, Object>> textValues = new List<KeyValuePair<ViewCoordinate, Object>>();
					textValues.Add(kvp);
					destinationRangeDictionary.Add(currentDestVCoord.row, textValues);
				}
				else
				{
					List<KeyValuePair<ViewCoordinate, Object>> textValues = null;

					KeyValuePair<ViewCoordinate, Object> kvp = new KeyValuePair<ViewCoordinate, Object>(currentDestVCoord, valueDisplay);

					if (destinationRangeDictionary.TryGetValue(currentDestVCoord.row, out textValues))
					{
						// it already exists
						textValues.Add(kvp);
					}
					else
					{
						textValues = new List<KeyValuePair<ViewCoordinate, Object>>();
						textValues.Add(kvp);
						destinationRangeDictionary.Add(currentDestVCoord.row, textValues);
					}
				}
			}
			return destinationRangeDictionary;
		}

		/// <summary>
		/// Collects the numeric values of a range as doubles, skipping invalid coordinates, empty
		/// cells, non-double values such as text, and NaN. Returns null for an empty string or an
		/// unresolvable reference; a resolved range with no numbers gives an empty list.
		/// </summary>
		public List<double> getValuesFromRange(String rangeStr)
		{
			if (String.IsNullOrEmpty(rangeStr))
				return null;

			Microsoft.Office.Interop.Excel.Range curRange = getRangeFromCellRefAndSuppressExceptions(rangeStr);
			if (curRange == null)
				return null;

			List<double> doubleList = new List<double>();

			ExcelRangeHelper erh = new ExcelRangeHelper(curRange);
			foreach (ExcelRangeWrapper wrappy in erh.Cells(ExcelRangeHelper.Request_All, true))
			{
				if (wrappy.ecoord.isValid())
				{
					Object rangeValue = ExcelRangeHelper.getValue(wrappy.range);
					if (rangeValue != null && rangeValue is double)
					{
						double d = (double)rangeValue;
						if (!Double.IsNaN(d))
							doubleList.Add(d);
					}
				}
			}
			return doubleList;
		}

		/// <summary>
		/// Returns true only when the range resolves and at least one row is grouped; destDict
		/// holds that grouping, or null when the string is empty or cannot be resolved.
		/// </summary>
		public bool getDictionaryFromRange(String rangeStr, out SortedDictionary<int, List<KeyValuePair<ViewCoordinate, Object>>> destDict)
		{
			destDict = null;
			ExcelRangeHelper destinationRangeHelper = null;
			if (String.IsNullOrEmpty(rangeStr))
				return false;

			Microsoft.Office.Interop.Excel.Range destinationRange = getRangeFromCellRefAndSuppressExceptions(rangeStr);
			if (destinationRange == null)
				return false;
			destinationRangeHelper = new ExcelRangeHelper(destinationRange);
			destDict = getCoordinateMatrix(destinationRangeHelper);
			if (destDict == null || destDict.Count <= 0)
				return false;
			return true;
		}

		/// <summary>
		/// Validates a spread target range: NO_TARGET for an empty or unresolvable string, and
		/// MOREONE for a range with fewer than two cells. MULTI_TABLES is returned when any cell
		/// maps to a chunk other than this table's data chunk, compared by reference. Example: a
		/// two-cell range with one cell in a header area returns MULTI_TABLES.
		/// </summary>
		private SpreadReturnCode verifyRangeForSpread(String rangeStr)
		{
			if (String.IsNullOrEmpty(rangeStr))
				return SpreadReturnCode.NO_TARGET;

			ExcelRangeHelper erh;
			if (!getRangeAsHelper(rangeStr, out erh))
				return SpreadReturnCode.NO_TARGET;

			int excelCoordinateCount = 0;
			foreach (ExcelCoordinate ecoord in erh.ExcelCoordinates())
				excelCoordinateCount++;

			if (excelCoordinateCount <= 1)
				return SpreadReturnCode.MOREONE;

			Table table = (Table)view;
			DataChunk dataChunk = table.getDataChunk();

			foreach (ExcelRangeWrapper wrappy in erh.Cells(ExcelRangeHelper.Request_ECoord, true))
			{
				ViewCoordinate vcoord = wrappy.ecoord.toViewCoordinate(table);
				if (table.getChunk(vcoord) != dataChunk)
					return SpreadReturnCode.MULTI_TABLES;
			}
			return SpreadReturnCode.OK;
		}

		/// <summary>
		/// Reads the active cell through an Application wrapper that is disposed on leaving the
		/// using block; the Range is returned after that disposal.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Range getActiveCell()
		{
			Microsoft.Office.Interop.Excel.Range range;
			using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> eoa = getWorksheet().eoa_Application())
			{

				range = eoa.excelObject.ActiveCell;
			}
			return range;
		}
		/// <summary>
		/// Casts Excel's Selection to a Range, so this expects the current selection to be cells.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Range getSelectedRange()
		{
			Microsoft.Office.Interop.Excel.Range range;
			using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> eoa = getWorksheet().eoa_Application())
			{
				range = (Microsoft.Office.Interop.Excel.Range)eoa.excelObject.Selection;
			}
			return range;
		}
	}
}
