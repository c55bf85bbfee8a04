using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Media.Animation;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.FM.Common;
using SAS.Shared.MSOffice;


namespace PririTor
{
	public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface,
		CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface,
        ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
	{
		/// <summary>
		/// Keys on chunk rendering code to select cells on the worksheet that underlie a slicer combo box.  This places
		/// the queried member selected in a slicerCombo onto the edit stack for Excel.
		/// </summary>
		internal void selectSlicerCell(SlicerCombo sc, int ordinalIndex) {
			Table table = (Table)view;
			try {
				Worksheet worksheet = getWorksheet();
				// Table, chunk and member positions are all 1-based, so each is reduced by 1 when
				// they are added together.
				int row = sc.chunk.startRow + table.row - 1 + (sc.chunk.getMemberRow(ordinalIndex) - 1);
				int column = sc.chunk.startColumn + table.column -1 + (sc.chunk.getMemberColumn(ordinalIndex) - 1);
				((Range)worksheet.Cells[row, column]).Select();
			} catch (Exception e) {
				Global.TraceException(e);
			}
		}

		public void scrapeTotalsAndReplacementCMsToSave(SupplementalTable supplementalTable)
		{
			scrapeTotalsAndReplacementCMsToSave(supplementalTable, false);
		}

		public void onReset()
		{
		}

		public void onLogout()
		{
			// Cached shapes are dropped on logout, so they are looked up again on the next render.
			slicerCombos = null;
			tableButtons = null;
		}

		private TableButton getTableButton(Chunk chunk, int ordinal)
		{
			if (tableButtons != null && tableButtons.Length > 0)
			{
				// A cached button is rebound to the new chunk and resized to match it.
				foreach (TableButton tb in tableButtons)
				{
					if (tb.ordinal == ordinal)
					{
						tb.chunk = chunk;
						tb.resize();
						return tb;
					}
				}
			}
			// No cached button exists for this ordinal, so this searches the sheet for a shape
			// with the expected name. That way, an existing save button is reattached rather than
			// duplicated. Shape indexes are 1-based.
			Shapes shpcolls = getWorksheet().Shapes;
		    if (shpcolls != null && shpcolls.Count > 0)
			{
				int shcnt = shpcolls.Count;
				string soughtName = this.view.name + Constants.FMSConstantSaveButtonIdentifier + ordinal;
				for (int i = 0; i < shcnt; i++)
				{
					Microsoft.Office.Interop.Excel.Shape s = shpcolls.Item(i + 1);
					if (s != null && s.Name != null && String.Compare(s.Name, soughtName) == 0)
						return new TableButton(chunk, this, s, ordinal);
				}
			}
			return new TableButton(chunk, this, null, ordinal);
		}

		public bool hasSlicer(string slicerName)
		{
			if (slicerCombos == null || slicerCombos.Length <= 0)
			{
				return false;
			}
			foreach (SlicerCombo c in slicerCombos)
			{
				if (String.Compare(c.name, slicerName) == 0)
				{
					return true;
				}
			}
			return false;
		}

		private SlicerCombo getSlicerCombo(SlicerChunk chunk, int ordinal)
		{
			if (slicerCombos != null && slicerCombos.Length > 0)
			{
				foreach (SlicerCombo c in slicerCombos)
				{
					if (c.ordinal == ordinal)
					{
						c.chunk = chunk;
						c.resize();
						return c;
					}
				}
			}
			// This mirrors getTableButton: an existing slicer shape of the expected name is
			// reused, or else a combo is created with no shape.
			Shapes shpcolls = getWorksheet().Shapes;
			if (shpcolls != null && shpcolls.Count > 0)
			{
				int shcnt = shpcolls.Count;
				string soughtName = SlicerCombo.getInternalSlicerName(this, ordinal);
				for (int i = 0; i < shcnt; i++)
				{
					Microsoft.Office.Interop.Excel.Shape s = shpcolls.Item(i + 1);
					if (s != null && s.Name != null && String.Compare(s.Name, soughtName) == 0)
						return new SlicerCombo(chunk, this, s, ordinal);
				}
			}
			return new SlicerCombo(chunk, this, null, ordinal);
		}

		public void resizeSlicerRows()
		{
			if (slicerCombos != null && slicerCombos.Length > 0)
			{
				foreach (SlicerCombo c in slicerCombos)
				{
					c.resize();
				}
			}
		}

		/// <summary>
		/// This method is only used for table rendering, it gets the main chunked range: excludes prefix, suffix and slicer area
		/// Not intended to be used in any other context.  Col and row is the left and top most point of the rendered chunked area.
		/// </summary>
		public Range getMainRange()
		{
			if (((Table)view).chunks == null)
				return null;
			int chunkX = 0;
			int chunkY = 0;
			int chunkW = 0;
			int chunkH = 0;
			int maxEndRow = 0;
			int maxEndColumn = 0;
			// chunkY comes from the last DATA_ONLY chunk and chunkX from the last DATA_HEAD chunk.
			// The range extends to the furthest end row and end column of either type.
			foreach (Chunk c in ((Table)view).chunks)
			{
				if (c.type == Chunk.ChunkType.DATA_ONLY)
				{
					chunkY = c.startRow;
					maxEndRow = Math.Max(maxEndRow, c.endRow);
					maxEndColumn = Math.Max(maxEndColumn, c.endColumn);
				}
				else if (c.type == Chunk.ChunkType.DATA_HEAD)
				{
					chunkX = c.startColumn;
					maxEndRow = Math.Max(maxEndRow, c.endRow);
					maxEndColumn = Math.Max(maxEndColumn, c.endColumn);
				}
			}
			chunkH = maxEndRow - chunkY + 1;
			chunkW = maxEndColumn - chunkX + 1;
			Worksheet ws = getWorksheet();
			// Table and chunk coordinates are 1-based, so each offset drops 1.
			var tl = (Range)ws.Cells[row + chunkY - 1, column + chunkX - 1];
			var br = (Range)ws.Cells[row + chunkY - 1 + chunkH - 1, column + chunkX - 1 + chunkW - 1];
			return ws.get_Range(tl, br);
		}

		/// <summary>
		/// Clears the non chunk areas, an underlying implementation detail for ensuring safeRow/safeCol before transaction
		/// </summary>
		private void clearNonChunkArea()
		{
			var bc = getBookController();
			BookController.OriginalExcelSettings oldSettings = null;
			try
			{
				if (bc != null)
				{
					oldSettings = (BookController.OriginalExcelSettings)bc.freezeScreenUpdating();
				}
				// For each chunk, the cells beside it inside the table width are cleared, to the
				// left (the prefix) and/or to the right (the suffix) depending on the chunk type.
				// This means stale content never sits next to the rendered chunk rows.
				foreach (var c in ((Table)view).chunks)
				{
					var hasChunkSideExcelPrefix = false;
					var hasChunkSideExcelSuffix = false;
					if (c.type == Chunk.ChunkType.HEADER || c.type == Chunk.ChunkType.HEADER_ORDINAL || c.type == Chunk.ChunkType.HEADER_MEMBER ||
					   c.type == Chunk.ChunkType.SLICER_ORDINAL)
					{
						hasChunkSideExcelSuffix = true;
						hasChunkSideExcelPrefix = true;
					}
					else if (c.type == Chunk.ChunkType.DATA_ONLY)
					{
						hasChunkSideExcelSuffix = true;
					}
					else if (c.type == Chunk.ChunkType.ROW_HEAD)
					{
						hasChunkSideExcelPrefix = true;
					}
					else if (c.type == Chunk.ChunkType.NONE || c.type == Chunk.ChunkType.FOOTER)
					{
						hasChunkSideExcelSuffix = true;
					}
					var ws = getWorksheet();
					if (hasChunkSideExcelPrefix && c.startColumn != 1)
					{
						var chunkTopLeft = (Range)ws.Cells[row + c.startRow - 1, column];
						// The prefix covers the table's first column up to the column just before
						// the chunk. A chunk that starts at column 1 has no prefix.
						var chunkBottomRight = (Range)ws.Cells[row + c.endRow - 1, column + c.startColumn - 2];
						try
						{
							var toClear = ws.get_Range(chunkTopLeft, chunkBottomRight);
							// Merged areas are unmerged before clearing, because a merge that
							// crosses the range boundary would otherwise make Clear fail.
							toClear.MergeCells = false;
							toClear.Clear();
						}
						catch (Exception e)
						{
							Global.TraceException(e);
						}
					}
					if (hasChunkSideExcelSuffix && c.endColumn != width)
					{
						var chunkTopLeft = (Range)ws.Cells[row + c.startRow - 1, column + c.endColumn];
						// The suffix covers the column after the chunk's end up to the table's
						// last column.
						var chunkBottomRight = (Range)ws.Cells[row + c.endRow - 1, column + width - 1];
						try
						{
							var toClear = ws.get_Range(chunkTopLeft, chunkBottomRight);
							toClear.MergeCells = false;
							toClear.Clear();
						}
						catch (Exception e)
						{
							Global.TraceException(e);
						}
					}
				}
			}
			catch (Exception e)
			{
				Global.TraceException(e);
			}
			finally
			{
				// Screen updating is restored only if it was frozen, even when clearing throws.
				if (oldSettings != null)
				{
					bc.thaw(oldSettings);
				}
			}
		}

		private void removeSlicersByName(Worksheet ws)
		{
			int slicerCnt = 0;
			if (view != null)
			{
				var query = ((Table)view).getQuery();
				if (query != null && query.slicerQueryChunk != null && query.slicerQueryChunk.hierarchies != null)
				{
					slicerCnt = query.slicerQueryChunk.hierarchies.Length;
				}
			}
			// Slicer shapes are named by ordinal, one per slicer hierarchy in the query, so shapes
			// are removed for ordinals 0 to count minus 1.
			for (int i = 0; i < slicerCnt; i++)
			{
				var soughtName = SlicerCombo.getInternalSlicerName(this, i);
				try
				{
					// Shapes.Item throws when no shape has the name. Exception reporting is
					// silenced for that lookup, and the finally block always turns it back on.
					Reflector.SuppressExceptionReporting = true; 
					// try here to avoid an exception on missing name in shape collection
					Microsoft.Office.Interop.Excel.Shape sShape = ws.Shapes.Item(soughtName);
					Reflector.SuppressExceptionReporting = false; 
					if (sShape == null)
						continue;
					sShape.Delete();
				}
				catch (Exception)
				{
					// continue
				}
				finally
				{
					Reflector.SuppressExceptionReporting = false;
				}
			}
		}

		/// <summary>
		/// Obtains a collection of ranges representing column ranges for a collection of ranges.
		/// </summary>
		internal Range[] createRanges(ArrayList ranges, int limit = defaultLimitRangesToCombine)
		{
			System.Collections.Generic.List<Range> rangesArray = null;
			if(ranges != null && ranges.Count > 0) {
				rangesArray = new System.Collections.Generic.List<Range>((Range[])ranges.ToArray(typeof(Range)));
			}
			return createRanges(rangesArray, getWorksheet(), limit);
		}
		/// <summary>
		/// Obtains a collection of ranges representing column ranges for a collection of ranges.
		/// </summary>
		internal Range[] createRanges(System.Collections.Generic.List<Range> ranges, int limit = defaultLimitRangesToCombine)
		{
			return createRanges(ranges, getWorksheet(), limit);
		}
		/// <summary>
		/// Obtains a collection of ranges representing column ranges for a collection of ranges.
		/// </summary>
		private static Range[] createRanges(System.Collections.Generic.List<Range> ranges, Worksheet ws, int limit = defaultLimitRangesToCombine)
		{
			// A limit of zero or less, or a null list, yields null rather than an empty array.
			if(limit <= 0)
				return null;
			if(ranges == null)
				return null;
			
			int rangeCount = ranges.Count;
			
			// A single range is returned as it is, without a Union call.
			if(rangeCount == 1) {
				return new Range[] { ranges[0] };
			}
			
			var apps = new System.Collections.Generic.List<Range>(rangeCount / limit + 1);

			// Ranges are split into batches of at most limit. The first range of each batch is the
			// base, and the rest are unioned onto it. For example, 65 ranges with limit 30 give
			// batches at 0, 30 and 60, and the last batch holds 5 ranges. An empty list returns an
			// empty array.
			for (int i = 0; i < rangeCount; i+=limit) {
				int subCount = limit;
				
				if((rangeCount - limit) < i)
					subCount = rangeCount-i;

				apps.Add(addToRange(ranges[i], ranges.GetRange(i+1, subCount-1 ), ws));
				
			}
			return apps.ToArray();
		}

		/// <summary>
		/// Adds a collection of ranges to an existing range.
		/// </summary>
		internal Range addToRange(Range existing, ArrayList rangesToAdd)
		{
			return addToRange(existing, rangesToAdd, getWorksheet());
		}

		/// <summary>
		/// Adds a collection of ranges to an existing range.
		/// </summary>
		internal static Range addToRange(Range existing, System.Collections.Generic.List<Range> rangesToAdd, Worksheet ws)
		{
			ArrayList ralv = null;
			if(rangesToAdd != null && rangesToAdd.Count > 0) {
				ralv = new System.Collections.ArrayList(rangesToAdd.ToArray());
			}
			return addToRange(existing, ralv, ws);
		}

		/// <summary>
		/// Adds a collection of ranges to an existing range.
		/// </summary>
		internal static Range addToRange(Range existing, ArrayList rangesToAdd, Worksheet ws)
		{

			if(rangesToAdd == null || rangesToAdd.Count <= 0)
				return existing;
			var appendedRange = existing;

			// With no existing range, the first entry becomes the base and is removed from the
			// list, so it is not unioned with itself. A single entry is returned as it is, without
			// calling Union.
			if(appendedRange == null) {
				if(rangesToAdd.Count == 1)
					return (Range) rangesToAdd[0];
				appendedRange = (Range)rangesToAdd[0];
				rangesToAdd.RemoveAt(0);
			}

			// This pads the list with Type.Missing up to a multiple of 29 so that every Union call
			// gets a full argument list. For example, 31 entries gain 27 padding entries to reach
			// 58, which makes two passes. This changes the caller's ArrayList in place, as does
			// the RemoveAt above.
			if ((rangesToAdd.Count % 29) != 0) {
				for (int i = 0, n = 29 - rangesToAdd.Count % 29; i < n; i++) {
					rangesToAdd.Add(Type.Missing);
				}
			}
			using(var ea = ws.eoa_Application()){
				var app = ea.excelObject;
				// If any Union call fails, the exception is swallowed and the partly accumulated
				// range is returned.
				try {
					for (int i = 0; i < rangesToAdd.Count; i+=29) {
						appendedRange = app.Union(appendedRange, (Range)rangesToAdd[i], rangesToAdd[i + 1], rangesToAdd[i + 2], rangesToAdd[i + 3], rangesToAdd[i + 4], rangesToAdd[i + 5], rangesToAdd[i + 6], rangesToAdd[i + 7], rangesToAdd[i + 8], rangesToAdd[i + 9], rangesToAdd[i + 10], rangesToAdd[i + 11], rangesToAdd[i + 12], rangesToAdd[i + 13], rangesToAdd[i + 14], rangesToAdd[i + 15], rangesToAdd[i + 16], rangesToAdd[i + 17], rangesToAdd[i + 18], rangesToAdd[i + 19], rangesToAdd[i + 20], rangesToAdd[i + 21], rangesToAdd[i + 22], rangesToAdd[i + 23], rangesToAdd[i + 24], rangesToAdd[i + 25], rangesToAdd[i + 26], rangesToAdd[i + 27], rangesToAdd[i + 28]);
					}
				} catch (Exception) {}
			}

			return appendedRange;
		}

		private Range addToRange(Range existing, Range rangeToAdd)
		{
			return addToRange(existing, rangeToAdd, getWorksheet());
		}

		/// <summary>
		/// Determine and return the Excel reference of the requested column number.
		///
		/// For example, 1 = "A", 2 = "B", 3 = "C", ...
		/// </summary>
		private string getExcelColumnName(int columnNumber)
		{
			int dividend = columnNumber;
			string columnName = string.Empty;
			while (dividend > 0)
			{
				// This is bijective base 26: subtracting 1 before the modulo makes 26 map to "Z"
				// rather than carrying over. For example, 28 gives "AB". Zero or a negative number
				// gives an empty string.
				int modulo = (dividend - 1) % 26;
				columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
				dividend = (int)((dividend - modulo) / 26);
			}
			return columnName;
		}

		/// <summary>
		/// Determine and return the A1-style excel reference for the specified range.
		/// </summary>
		public string getRangeAsString(string orignalRangeStr, System.Collections.Generic.List<KeyValuePair<ViewCoordinate, object>> rangeList)
		{

			if (string.IsNullOrEmpty(orignalRangeStr))
			{
				return null;
			}
			ExcelRangeHelper origRange;
			if (!getRangeAsHelper(orignalRangeStr, out origRange))
			{
				return null;
			}

			Dictionary<ViewCoordinate, ExcelCoordinate> vcoordToEcoord = new Dictionary<ViewCoordinate, ExcelCoordinate>();
			foreach (ExcelRangeWrapper erw in origRange.Cells())
			{
				ViewCoordinate vc = erw.ecoord.toViewCoordinate(view);

				// Move original range into the Dictionary
				if (vc.isValid())
				{
					// Dictionary.Add throws if two cells map to the same view coordinate.
					vcoordToEcoord.Add(vc, erw.ecoord);
				}
			}

			Worksheet ws = getWorksheet();
			Range result = null;

			foreach (KeyValuePair<ViewCoordinate, object> pair in rangeList) 
			{
				// First, get the original range for the specified ViewCoordinate
				ExcelCoordinate ec;
				// View coordinates that are not inside the original range are skipped.
				if (vcoordToEcoord.TryGetValue(pair.Key ,out ec))
				{
					// Then, identify the address for the given range
					StringBuilder range = new StringBuilder();
					range.Append(getExcelColumnName((int)ec.column));
					range.Append(ec.row);
					
					// Then, Add the range to the resulting (or modified) range.
					Range newRange = ws.get_Range(range.ToString(), Type.Missing);
					result = addToRange(result, newRange, ws);
				}
			}

			// If no coordinate matched, null is returned instead of an address.
			if (result == null)
			{
				return null;
			}

			XlReferenceStyle style = XlReferenceStyle.xlA1;
			return result.get_Address(null, null, style, null, null);
		}

		/// <summary>
		/// Add a range to an existing range.
		/// </summary>
		/// <param name="ws">Worksheet the range is located in</param>
		public static Range addToRange(Range existing, Range rangeToAdd, Worksheet ws)
		{
			// A null on either side returns the other range unchanged. A failed Union returns
			// null.
			if(rangeToAdd == null)
				return existing;
			if(existing == null)
				return rangeToAdd;
			Range appendedRange = null;

			using(var ea = ws.eoa_Application()){
				var app = ea.excelObject;
				try {
					appendedRange = app.Union(existing, rangeToAdd, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				} catch (Exception) {}
			}

			return appendedRange;
		}
		
		public override void preRefresh()
		{
			try
			{
				// A failure in the refresh handler must not stop the base refresh.
				if (BeforeRefreshFromTable != null)
				{
					BeforeRefreshFromTable();
				}
			}
			catch
			{
			}
			base.preRefresh();
			addShownCalculatedValuesToCVRange();
		}

		private object[,] toDoubleDimObjectArrayRow(object[] ss)
		{
			// This produces an n x 1 array, one value per row.
			object[,] value = new object[ss.Length, 1];
			for (int i = 0; i < ss.Length; i++)
			{
				value[i, 0] = ss[i];
			}
			return value;
		}

		private object[,] toDoubleDimObjectArrayColumn(object[] ss)
		{
			// This produces a 1 x n array, one value per column.
			object[,] value = new object[1, ss.Length];
			for (int i = 0; i < ss.Length; i++)
			{
				value[0, i] = ss[i];
			}
			return value;
		}

		private void setSubRangeFormulas(Range range, object[,] formulas2D, CommonUtils.RenderChunk rc)
		{
			// rc rows and columns are 0-based, while the Range indexer is 1-based.
			Range leftUp = (Range)range[rc.row + 1, rc.column + 1];
			Range rightDown = (Range)range[rc.erow + 1, rc.ecolumn + 1];
			Range myRange = getWorksheet().get_Range(leftUp, rightDown);
			int totalHeight = rc.erow - rc.row + 1;
			int totalWidth = rc.ecolumn - rc.column + 1;
			object[,] subRangeFormulas = new object[totalHeight, totalWidth];
			for (int j = 0; j < totalHeight; j++)
			{
				for (int i = 0; i < totalWidth; i++)
				{
					subRangeFormulas[j, i] = formulas2D[j + rc.row, i + rc.column];
				}
			}
            ApplicationController.setRangeFormulas(myRange, subRangeFormulas);
		}

		public object format(Chunk aChunk, int aValueRowIndex, int aValueColIndex, Table aTable, int aValueType)
		{
            // String values get a leading apostrophe so that Excel stores them as text and does
            // not reinterpret them as numbers, dates or formulas. Values that already start with
            // one are left unchanged, so no second apostrophe is added.
            object rawValue = ((object[,])aChunk.value)[aValueRowIndex, aValueColIndex];
            object value = rawValue;
            if (rawValue is string)
            {
                String stringValue = (String)rawValue;
                if (stringValue.Length > 0 && (stringValue.IndexOf(Constants.Character_Apostrophe) == 0))
                {
                    // given a string value beginning with an apostrophe, return it directly
                    value = stringValue;
                }
                else
                {
                    // check for leading/trailing blank characters
                    value = Constants.Character_Apostrophe + rawValue;
                }
            }
            else if ((aTable is SupplementalTable) && ((aValueType == SupplementalDataMeasureMember.ValueType_String) || (aValueType == SupplementalDataMeasureMember.ValueType_Boolean)))
            {
                // For net new SupplementalTables, ensure that only *actual* Strings are saved as Strings, so
                // as to prevent these values from *ever* being interpreted as functions, esp. given weird edge
                // cases hit starting with a sign ('-') character.
                string strRawValue = null;
                // A null string or boolean value becomes a lone apostrophe, which writes an empty
                // text cell.
                if (rawValue == null)
                {
                    rawValue = "";
                }
                if (rawValue is string) {
                    strRawValue = (string)(rawValue);
                } else {
                    strRawValue = rawValue.ToString();
                }
                    
                if (strRawValue.Length > 0 && (strRawValue.IndexOf(Constants.Character_Apostrophe) == 0))
                {
                    // given a string value beginning with an apostrophe, return it directly
                    value = strRawValue;
                }
                else
                {
                    // check for leading/trailing blank characters
                    value = Constants.Character_Apostrophe + rawValue;
                }
            }
			return value;
		}

		public string format(object aValue, Table aTable, int aValueType)
		{
			if (aValue is string)
			{
				return (string)aValue;
			}
			if (aTable is SupplementalTable)
			{
				// Treat aValue as the number of days since Excel's "zero" date, 1900-01-01, as a double: https://support.microsoft.com/en-us/kb/214326
				// Given that, an updated DateTime aValue can be obtained though a Ticks millisecond conversion, and then a formatted date string can be returned using
				// the format specified here: https://msdn.microsoft.com/library/8kb3ddd4(v=vs.110).aspx#Sortable

				if (aValueType == SupplementalDataMeasureMember.ValueType_Date)
				{
					String t = convertValueToFormattedDateString(aValue, Com.Sas.Ses.OfficeIntegration.Model.Constants.SQL_Date_Format);
					if (t != null)
					{
						return t;
					}
				}
				else if (aValueType == SupplementalDataMeasureMember.ValueType_Timestamp)
				{
					String t = convertValueToFormattedDateString(aValue, Com.Sas.Ses.OfficeIntegration.Model.Constants.SQL_Timestamp_Format);
					if (t != null)
					{
						return t;
					}
				}
			}
		    return aValue.ToString();
		}

		private string convertValueToFormattedDateString(object aValue, string aFormat)
		{
			if (aValue is double)
			{
				double dblValue = (double)aValue;
				// Serial values above 59 are shifted down by one day to skip Excel's nonexistent
				// 29 February 1900. convertFormattedDateStringToValue adds the day back, so the
				// two stay inverse for later dates.
				if (dblValue > 59)
				{
					// Excel erroneously thinks 1900 was a leap year, so values for 1900 are 1 day too high
					dblValue = dblValue - 1;
				}
				double secondsInADay = 60 * 60 * 24;
				// Excel's "zero" date is 1900-01-01, where the corresponding value = 1, so decrement the value by 1 before calculating the time portion
				double secondsOfTimePortion = (dblValue - 1) * secondsInADay;
				// Finally, add this time portion to Excel's "zero" date
				long ticks = Constants.Excel_Zero_Date + (long)(Constants.TICKS_PER_SECOND * secondsOfTimePortion);
				System.DateTime dtValue = new DateTime(ticks);
				return dtValue.ToString(aFormat);
			}
			else if (aValue is System.DateTime)
			{
				return ((System.DateTime)aValue).ToString(aFormat);
			}
			return null;
		}

		public object parse(object raw, Table aTable, int aValueType)
		{
			object convertedValue = raw;
			if (raw is string)
			{
				if (aTable is SupplementalTable)
				{
					if (aValueType == SupplementalDataMeasureMember.ValueType_Date)
					{
						string t = (String)raw;
						Object dt = convertFormattedDateStringToValue(t, Com.Sas.Ses.OfficeIntegration.Model.Constants.SQL_Date_Format);
						if (dt != null)
						{
							convertedValue = dt;
						}
					}
					else if (aValueType == SupplementalDataMeasureMember.ValueType_Timestamp)
					{
						string t = (String)raw;
						Object dt = convertFormattedDateStringToValue(t, Com.Sas.Ses.OfficeIntegration.Model.Constants.SQL_Timestamp_Format);
						if (dt != null)
						{
							convertedValue = dt;
						}
					}
				}
			}
			return convertedValue;
		}

		private object convertFormattedDateStringToValue(String rawString, string aFormat)
		{
			// We'll return a double value that represents the number of days since Excel's "zero" date, 1900-01-01 (base value =1): https://support.microsoft.com/en-us/kb/214326
			// Given that, a "strongly typed" DateTime can be obtained using a formatted string and an "exact" formatter, anything else will be assumed to have no corresponding value and set appropriately
			double secondsInADay = 60 * 60 * 24;
			double ticksInASecond = Constants.TICKS_PER_SECOND;
			DateTime dtAttempt;
			try
			{
				dtAttempt = System.DateTime.ParseExact(rawString, aFormat, null);
			}
			catch (FormatException fe)
			{
				Global.DebugMessage(fe.Message, Global.DebugMessageLevel.DEBUG_WARN);
				// A string that does not match the format returns an empty string, not null. parse
				// therefore replaces the raw text with an empty string in that case.
				return string.Empty;
			}
			long localTicks = dtAttempt.Ticks;
			// Ticks are converted to seconds and then to days. The 1 + offset makes the zero date
			// itself serial 1.
			double secondsSinceEpoch = (localTicks - Constants.Excel_Zero_Date) / ticksInASecond;
			double dblTime = 1 + (secondsSinceEpoch / secondsInADay);
			// This mirrors the minus one in convertValueToFormattedDateString, so that a value
			// written out and read back keeps its serial number.
			if (dblTime > 59)
			{
				// "Fix" Excel's erroneous 1900 leap year "bug" by incrementing the value
				dblTime++;
			}
			return dblTime;
		}

		private static string getRectangleDebugString(ViewCoordinate vcoordTL, ViewCoordinate vcoordBR) {
			return "tl(" + vcoordTL.row + ", " + vcoordTL.column + "), br(" + vcoordBR.row + ", " + vcoordBR.column + "), wxh(" + (vcoordBR.column - vcoordTL.column + 1) + 
				"x" + (vcoordBR.row - vcoordTL.row + 1) + ")";
		}

		/// <summary>
		/// Given an upper-left and lower-right ViewCoordinate, trim it to fit within a specified boundary Chunk.
		/// </summary>
		private void trimToChunk(ViewCoordinate vcoordTL, ViewCoordinate vcoordBR, Chunk chunk, out ViewCoordinate vcoordTLTrimmed, out ViewCoordinate vcoordBRTrimmed) {
			// Preapre our return values, just in case
			vcoordTLTrimmed = new ViewCoordinate(-1, -1);
			vcoordBRTrimmed = new ViewCoordinate(-1, -1);
			
			// Invalid input or no overlap leaves both outputs at (-1, -1).
			if (!vcoordTL.isValid() || !vcoordBR.isValid()) {
				return;
			}

			// Short-circuit if there's no chance the chunk contains anything we need to worry about
			if (vcoordTL.column > chunk.endColumn || vcoordBR.column < chunk.startColumn || vcoordBR.row < chunk.startRow || vcoordTL.row > chunk.endRow) {
				return;
			}

			// The result is the intersection of the rectangle with the chunk bounds.
			vcoordTLTrimmed = new ViewCoordinate(Math.Max(vcoordTL.row, chunk.startRow), Math.Max(vcoordTL.column, chunk.startColumn));
			vcoordBRTrimmed = new ViewCoordinate(Math.Min(vcoordBR.row, chunk.endRow), Math.Min(vcoordBR.column, chunk.endColumn));
		}
	}
}
