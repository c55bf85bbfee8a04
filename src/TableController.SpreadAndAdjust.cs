using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using static Com.Sas.Ses.OfficeIntegration.View.SpreadItem;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
using FormConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;

namespace PririTor
{
  public partial class TableController: ViewController, ITableController, CalculatedValueInterface,
    CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface,
    SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface 
    { 
      #region ITableController interface

      /// <summary>
      /// What we do when someone asks us to spread, redistribute current selected values, to the desired set of values in the spread selector.
      /// </summary>
      /// <param name="row_View"></param>
      /// <param name="column_View"></param>
      /// <param name="userInfo"></param>
      /// <param name="showDialog">true to show the SpreadDialog, false to do the spread operation using the previous pattern</param>
     
      public void DoSpread(int row_View, int column_View, object userInfo , bool showDialog)
      {
        BookController bc = getBookController();
        if (bc.book == null) return;
        if (bc.book.serverProvider == null) return;
        ServerProviderInterface si = bc.book.serverProvider; 
        if (si == null) return;
        TargetProviderInterface ti = si.getTPI();
        if (ti == null) { return; }
        // Wholesale users with writeback-on-refresh records still pending cannot spread; the
        // pending changes would conflict with the new values.
        if (ti.getWorkflowMethod(null) == FormConstants.WorkflowMethod.WHOLESALE && (bc.book.writebackOnRefreshPendingRecords() == true))
        {
          displaySpreadReturnCode(SpreadReturnCode.RETURN_MIDDLE_TIER_PENDING_CHANGE);
          return;
        }
        Table v = (Table)view;

        Microsoft.Office.Interop.Excel.Range r = getSelectedRange();
        XlReferenceStyle xlrs = XlReferenceStyle.xlA1;
        // The selection is taken as an A1 address string; validation and both dictionaries below
        // are all built from this one string.
        String fullEcoord = r.get_Address(Type.Missing, Type.Missing, xlrs, Type.Missing, Type.Missing);

        SpreadReturnCode rc = verifyRangeForSpread(fullEcoord);
        if (rc != SpreadReturnCode.RETURN_SUCCESS) 
        {
          displaySpreadReturnCode(rc);
          return; 
        }
      
        // SpreadItem takes q before p; keep that argument order when changing either call.
        SortedDictionary<int, List<KeyValuePair<ViewCoordinate, Object>>> q = null;
        SortedDictionary<int, List<KeyValuePair<ViewCoordinate, Object>>> p = null;
        if (!getDictionaryFromRange(fullEcoord, out p)) { return; }
        if (!getDictionaryFromRange(fullEcoord, out q)) { return; }

        SpreadOptions spreadOptions = null;

        // Options from the last spread are carried into the new SpreadItem so a repeat spread
        // (showDialog false) reuses the same pattern.
        if ( _spreadItem != null && _spreadItem.getPreviousSpreadOptions() != null)
        {
          spreadOptions = _spreadItem.getPreviousSpreadOptions();
        }

        SpreadItem s = new SpreadItem(v,q,p,spreadOptions );
       
        SpreadDirection spDirection = s.getSpreadDirection();
        
        rc = s.isValid(spDirection);
        
        if (rc != SpreadReturnCode.RETURN_SUCCESS) 
        { 
          displaySpreadReturnCode(rc);
          return; 
        }
        // _spreadItem is replaced only after isValid succeeds, so a failed attempt keeps the
        // previous item and its options.
        s.adjustPreviousSpreadPattern();
        _spreadItem = s;
        String sourceAsString = getRangeAsString(fullEcoord, s.getSourceRange());
        bc.validateViewControllers();

        if (showDialog)
        {
          bool readOnlyWholesale = bc.user.getWorkflowMethod(null) == FormConstants.WorkflowMethod.WHOLESALE;

          SpreadsDialog sd = new SpreadsDialog(this, this, _spreadItem, sourceAsString, fullEcoord, bc.getArgumentSeparatorUserLocale(), readOnlyWholesale);
          sd.ShowDialog();
        }
        else
        {
          List<List<KeyValuePair<ViewCoordinate, double>>> destResultList = null;
          
          SpreadReturnCode src = _spreadItem.validateSpreadOverCells(_spreadItem.getPreviousSpreadOptions(), out destResultList, false);
          // Codes from RETURN_INSUFFICIENT_SPREADER_CELLS upward are treated as errors, so this
          // relies on the enum's numeric order; codes below it still go on to the write.
          if (src >= SpreadReturnCode.RETURN_INSUFFICIENT_SPREADER_CELLS)
          {
            displaySpreadReturnCode(src);
            return;
          }
          else
          {
            processSpreadData(_spreadItem, destResultList);
          }
        }
        // Runs after both the dialog and the silent path, so the writeback timer is always told
        // once a spread request gets past validation.
        bc.writebackTimerInterface.notifyTimerThread(bc, false);

      }

      private string getPreviewHeader(Member[] mem)
      {      
        // mem[0] is read with no length check, so an empty member array throws here.
        string returnValue = mem[0].getDisplayString(MetaDataEntity.DisplayMode.NAME_AS_SOURCE, false);
        for (int i = 1; i < mem.Length; i++)
        {
          // Each member after the first is joined with " - ", e.g. three members give "A - B - C".
          returnValue = returnValue + " - " + mem[i].getDisplayString(MetaDataEntity.DisplayMode.NAME_AS_SOURCE, false);
        }
        return returnValue;
      }


      /// <summary>
      /// Builds a preview grid where row 0 holds column headers and column 0 holds row headers;
      /// cell [0][0] is left null. Returns null for a null or empty list.
      /// </summary>
      public string[][] previewSpreadData(List<List<KeyValuePair<ViewCoordinate, double>>> destResultList)
      {
        string[][] toReturn = null;
        
        if (destResultList == null || destResultList.Count <= 0)  return toReturn;

        List<int> rowCoordsSeen   = new List<int>();
        List<int> columnCoordsSeen = new List<int>();

        int rowCountIncHeader     = 0;
        int columnCountIncHeader  = 0;

        // First go through all the cells to be spread and
        // record the number of rows and columns.
        foreach (List<KeyValuePair<ViewCoordinate, double>> destResultRow in destResultList)
        {
          foreach (KeyValuePair<ViewCoordinate, double> kvp in destResultRow)
          {
            // Counts distinct view rows and columns; the header row and column are added when the
            // array is sized below.
            if (!rowCoordsSeen.Contains(kvp.Key.row))
            {                  
              rowCountIncHeader++;
              rowCoordsSeen.Add(kvp.Key.row);
            }
            if (!columnCoordsSeen.Contains(kvp.Key.column))
            {                  
              columnCountIncHeader++;
              columnCoordsSeen.Add(kvp.Key.column);
            }
          }              
        }
        // Build the grid of strings incl the headers 
        toReturn = new string[rowCountIncHeader+1][];
        for (int i = 0; i < toReturn.Length; i++)
        {
          toReturn[i]= new string[columnCountIncHeader + 1];               
        }


        // Now we populate the headers
        Table v = (Table)view;
        DataChunk dataChunk = v.getDataChunk();
        // rChunk reads the column query chunk and cChunk the row chunk; row headers come from
        // cChunk and column headers from rChunk.
        QueryChunk rChunk = v.getQuery().columnQueryChunk;
        QueryChunk cChunk = v.getQuery().rowQueryChunk;

        rowCoordsSeen.Clear();
        columnCoordsSeen.Clear();
        bool serverSideHeattmap = false;
        bool orientationSwitch  = false;

        int startRow    = 1;
        int startColumn = 1;

        foreach (List<KeyValuePair<ViewCoordinate, double>> destResultRow in destResultList)
        {
          foreach (KeyValuePair<ViewCoordinate, double> kvp in destResultRow)
          {
            // Headers are resolved only the first time a row or column is met, so each header
            // appears once, in the order it was first seen.
            if (!rowCoordsSeen.Contains(kvp.Key.row) || !columnCoordsSeen.Contains(kvp.Key.column))
            {
              DataChunkCoordinate dcc = kvp.Key.toDataChunkCoordinate(dataChunk);
              QueryCoordinate qc = dcc.toQueryCoordinate(v);
              if (!rowCoordsSeen.Contains(kvp.Key.row))
              {                
                string myStr = getPreviewHeader(cChunk.getMembers(qc.row));
                                     
                toReturn[startRow][0] = myStr;
                startRow++;
                rowCoordsSeen.Add(kvp.Key.row);
              }
              if (!columnCoordsSeen.Contains(kvp.Key.column))
              {                                
                string myStr = getPreviewHeader(rChunk.getMembers(qc.column));
                        
                toReturn[0][startColumn] = myStr;
                startColumn++;
                    columnCoordsSeen.Add(kvp.Key.column);
              }
              // The first time the row and column header counts differ, the grid is treated as
              // transposed when more rows than columns have been seen; after that the flag is
              // never reset.
              if (!serverSideHeattmap && (startRow != startColumn))
              {
                serverSideHeattmap = true;
                if (startRow > startColumn) { 
                  orientationSwitch = true;
                }
              }
            }            
          }
        }
        int outerCount = 0;
        // Now populate the values
        foreach (List<KeyValuePair<ViewCoordinate, double>> destResultRow in destResultList)
        {
          // Each destination list becomes one grid line and each entry one position in it, both
          // counted from 1 to skip the headers. When orientationSwitch is set, outer and inner
          // swap so the values line up with the headers.
          outerCount++;
          int innerCount = 0;
          foreach (KeyValuePair<ViewCoordinate, double> kvp in destResultRow)
          {
            DataChunkCoordinate dcc = kvp.Key.toDataChunkCoordinate(dataChunk);
            QueryCoordinate qc = dcc.toQueryCoordinate(v);                         
            // NaN values show as "-"; all other values use the default double-to-string
            // conversion.
            string cellValue = "-";
            if (!Double.IsNaN(kvp.Value))
            {
              cellValue = "" + kvp.Value;
            }
            innerCount++;
            if (orientationSwitch)
            {              
              toReturn[innerCount][outerCount] = cellValue;              
            }
            else
            {             
              toReturn[outerCount][innerCount] = cellValue;             
            }
          }          
        }
        return toReturn;
      }

      public void processSpreadData(SpreadItem si, List<List<KeyValuePair<ViewCoordinate, double>>> destResultList)
      {
        // A null item also clears the stored _spreadItem, so a later repeat spread has no previous
        // pattern.
        if (si == null) 
        {
          _spreadItem = null; 
          return;
        }
        if (destResultList == null || destResultList.Count <= 0) { return; }

        // done generating the cells, lets save it off for triangle and let's write it out
        Table zTable = (Table)view;
        WriteBackResponseHandler handler = new WriteBackResponseHandler();
        List<KeyValuePair<ViewCoordinate, Object>> sourceRange = si.getSourceRange();

        // doingSpread is set only when no source cell is an implicit allocation; one such cell
        // turns it off for the whole write.
        bool implicitAllocationsPresent = false;
        foreach(KeyValuePair<ViewCoordinate, Object> srcRangeKVPair in sourceRange)
        {
          if ( si.isSpreadImplicitAllocation(srcRangeKVPair.Key))
          {
            implicitAllocationsPresent = true;
            break;
          }
        }
    
        Application xlApplication = ((_Worksheet)getWorksheet()).Application;
        // The Excel Application COM object is ref-counted under the "PSD" tag and released in
        // finally, so every exit path balances the count.
        ApplicationController.AddRefComObject(xlApplication, "PSD");

        try
        {
          DataChunk dataChunk = zTable.getDataChunk();

          zTable.doingSpread = !implicitAllocationsPresent;
          zTable.book.beginTransaction(zTable, zTable);

          // The member writeability check is skipped during the writes and turned back on in
          // finally; an exception in between must not leave it skipped.
          zTable.getQuery().skipMemberWriteabilityCheckOnIsWriteable = true;
          // Screen updating is off so the cell-by-cell writes do not repaint Excel; finally turns
          // it and EnableEvents back on.
          xlApplication.ScreenUpdating = false;
          foreach (List<KeyValuePair<ViewCoordinate, double>> destResultRow in destResultList)
          {
            foreach (KeyValuePair<ViewCoordinate, double> kvp in destResultRow)
            {
              ViewCoordinate vc = kvp.Key;
              DataChunkCoordinate dcc = vc.toDataChunkCoordinate(dataChunk);
              Crossing cross = new Crossing(zTable.getQueriedCrossing(vc, false), zTable.getQuery());

              QueryWriteBack queryWriteBack = new QueryWriteBack(zTable.book, handler, zTable, dcc, zTable.getQuery().cubeCode, cross, kvp.Value);
              zTable.book.write(zTable, handler, queryWriteBack);
            }
          }             
        }
        catch (Exception ex)
        {
          // Errors are only traced; the transaction still ends in finally, so cells written before
          // the failure are still sent.
          Global.TraceException(ex, "Spread error...", Global.DebugMessageLevel.Minimal);
        }
        finally
        {
          // writingToServerAllowed is saved so it can be forced on for wholesale
          // writeback-on-refresh users only while the transaction ends, then restored.
          bool wtsa = zTable.book.writingToServerAllowed;

          // No matter what, for write back enabled workflow methods ensure values are written to the server 
          BookController bc = getBookController();
          if (bc.user != null)
          {
            if (bc.user.getWorkflowMethod(null) == FormConstants.WorkflowMethod.WHOLESALE &&  zTable.book.writebackOnRefresh == true)
            {
              zTable.book.writingToServerAllowed = true;
            }
          }

          // endTransaction must run while the override above is in place; restoring wtsa first
          // would stop the forced server write.
          zTable.book.endTransaction(zTable, handler);
          zTable.book.writingToServerAllowed = wtsa;
          xlApplication.EnableEvents = true;
          xlApplication.ScreenUpdating = true;
          zTable.doingSpread = false; 
          zTable.getQuery().skipMemberWriteabilityCheckOnIsWriteable = false;

          ApplicationController.ReleaseComObject(xlApplication, "PSD");
        }
      }
      #endregion

      #region Adjust Values
      /// <summary>
      /// Is the cell value valid for spread/adjustment?
      /// </summary>
      /// <param name="ecoord">The excel coordinates of the cell</param>
      /// <param name="moreThanOneTimeMember">True when there are more than one time members in the selection</param>
      /// <param name="displayedCellValue">Value of the cell</param>
      /// <returns></returns>
      private SpreadReturnCode validCellForAdjust(ExcelCoordinate ecoord, bool moreThanOneTimeMember, out double displayedCellValue)
      {
        // Stays 0 when the checks fail or the query value is NaN, so such cells add nothing to a
        // total.
        displayedCellValue = 0;

        // Check for valid cell.
        ViewCoordinate viewCoord = ecoord.toViewCoordinate(view);

        Table t = (Table)view;

        System.Collections.ArrayList alComplexQueryResults = new ArrayList();

        TupleHM[] crossings = t.getReadCompleteCrossing(viewCoord, false);
        SpreadReturnCode src = commonSpreadAdjustChecks(t, ecoord, crossings, moreThanOneTimeMember);

        if (src == SpreadReturnCode.RETURN_SUCCESS)
        {
          // If the cell value is Double.NaN, that means the cell should be using no overrides or datalocks.
          double extractValue = t.getQueryResultValue(viewCoord);

          if (!Double.IsNaN(extractValue))
          {
            // [10432]
            Query.balanceType bt = t.getCrossingBalanceType(viewCoord);
            bool isStatisticalBalance = t.isStatisticalBalance(viewCoord);

            // The raw query value is turned into its displayed form using the crossing's balance
            // type and statistical flag, so totals match what the user sees.
            displayedCellValue = t.getValueForDisplay(extractValue, bt, isStatisticalBalance);
          }
        }
        return src;
      }
      
      /// <summary>
      /// Checks whether more than one member is in a range for any given dimension type id.
      /// </summary>
      /// <param name="table">The Table object</param>
      /// <param name="erh">ExcelRangeHelper that contains the selected Excel range(probably the adjust range)</param>
      /// <param name="dimTypeId">Dimension type id for the dimension we are checking for multiple member selection</param>
      /// <param name="dimOnRow"><c>True</c>, if it's a row dimension</param>
      /// <returns></returns>
      private bool moreThanOneMemberInRange(Table table, ExcelRangeHelper erh, int dimTypeId, bool dimOnRow)
      {
        // Row dimensions read row-hierarchy top members; column dimensions read column-hierarchy
        // top members.
        FormConstants.CrossingQueryMode cqm = FormConstants.CrossingQueryMode.TOP_MEMBERS_FOR_ROW_HIERARCHIES;
        if (!dimOnRow) cqm = FormConstants.CrossingQueryMode.TOP_MEMBERS_FOR_COL_HIERARCHIES;
        
        int dimIndex = -1;
        
        Member m = null;
        foreach (ExcelRangeWrapper ecr in erh.Cells(ExcelRangeHelper.Request_ECoord, true))
        {
          ExcelCoordinate ec = ecr.ecoord;

          TupleHM[] ctI = table.getCrossing(ec.toViewCoordinate(table), cqm, false);

          // The dimension's position in the crossing is found once from the first cell and reused
          // for every cell. If no hierarchy matches, the index ends on the last one.
          if (dimIndex == -1)
          {
            foreach (TupleHM thm in ctI)
            {
              dimIndex++;
              if (thm.hierarchy.dimensionTypeId == dimTypeId) break;
            }
          }

          if (m == null)
          {
            m = ctI[dimIndex].member;
          }
          else
          {
            // [9863]
            if (m != ctI[dimIndex].member)
              return true;
          }
        }
        return false;
      }
      /// <summary>
      /// Returns information about time role members and balance members in the selected range.
      /// </summary>
      /// <param name="table"></param>
      /// <param name="q"></param>
      /// <param name="erh"></param>
      /// <param name="moreThanOneTimeMember"></param>
      /// <returns></returns>
      private bool getMemberInformationInRange(Table table, Query q, ExcelRangeHelper erh, out bool moreThanOneTimeMember)
      {
        moreThanOneTimeMember = false;
        foreach (QueryHierarchy qh in q.columnQueryChunk.hierarchies)
        {
          int dimTypeId = qh.getDimTypeId(q);

          Hierarchy h = qh.getMetaDataHierarchy(table.getQuery().cube, table.getQuery());
          // A frequency or currency dimension spanning more than one member makes the whole range
          // fail. A time dimension only records whether several members are present.
          if (h.dimensionTypeRole == DimensionTypeRoles.FrequencyRoleId || h.dimensionTypeRole == DimensionTypeRoles.CurrencyRoleId)
          {
            if (moreThanOneMemberInRange(table, erh, dimTypeId, false)) return false;

          }
          else if (h.dimensionTypeRole == DimensionTypeRoles.TimeRoleId)
          {
            // Each time hierarchy overwrites the flag, so the last such hierarchy checked (row
            // before column) decides its value.
            moreThanOneTimeMember = moreThanOneMemberInRange(table, erh, dimTypeId, false);
          }
        }

        foreach (QueryHierarchy qh in q.rowQueryChunk.hierarchies)
        {
          int dimTypeId = qh.getDimTypeId(q);

          Hierarchy h = qh.getMetaDataHierarchy(table.getQuery().cube, table.getQuery());
          if (h.dimensionTypeRole == DimensionTypeRoles.FrequencyRoleId || h.dimensionTypeRole == DimensionTypeRoles.CurrencyRoleId)
          {
            if (moreThanOneMemberInRange(table, erh, dimTypeId, true)) return false;

          }
          else if (h.dimensionTypeRole == DimensionTypeRoles.TimeRoleId)
          {
            moreThanOneTimeMember = moreThanOneMemberInRange(table, erh, dimTypeId, true);
          }
        }

        return true;
      }

      /// <summary>
      /// Gets the value of the selected area.
      /// </summary>
      /// <param name="selectedRange"></param>
      /// <param name="src"></param>
      /// <returns></returns>
      private double getSelectedTotalForAdjust(Microsoft.Office.Interop.Excel.Range selectedRange, out SpreadReturnCode src)
      {
        src = SpreadReturnCode.RETURN_SUCCESS;

        Table t = (Table)view;
        Query q = t.getQuery();

        // We'll be getting a sum total of all the cell values in the selection.
        // Before getting to that we need to do some sanity checks/get some information about the selection, 
        // so we'll call the following checks.

        bool moreThanOneTimeMember = false;
        ExcelRangeHelper erh = new ExcelRangeHelper(selectedRange);

        // Check for multiple members in the column and row hierarchies
        if (!getMemberInformationInRange(t, q, erh, out moreThanOneTimeMember)) { return 0; }

        // Now that we know the selection has only one member of each dimension on column and row we'll be
        // looping through every cell in the selection to get the sum total.
        double areaValue = 0;
        foreach (ExcelRangeWrapper ecr in erh.Cells(ExcelRangeHelper.Request_ECoord, true))
        {
          ExcelCoordinate ec = ecr.ecoord;
          double cellValue = 0;
          //
          // First check whether this cell is a valid cell for adjustment, also we get the value for the cell using query results.
          //
          src = validCellForAdjust(ec, moreThanOneTimeMember, out cellValue);
          // Failing cells are skipped from the sum, but src keeps the last cell's code, so the
          // caller sees failure only when the last cell fails.
          if (src == SpreadReturnCode.RETURN_SUCCESS)
          {
            areaValue += cellValue;
          }
        }
        return areaValue;
      }

      /// <summary>
      /// Adjusts the cell values in the selected range and write values to server(if wholesale users), depending on performWrite
      /// </summary>
      /// <param name="wbrh"></param>
      /// <param name="performWrite"><c>True</c> to adjust and write values to server(for non write back reliant users), <c>false</c> to just adjust the values</param>
      /// <param name="adj">Adjust Data from AdjustDialog</param>
      /// <param name="selectedAreaValue">Currently selected sum total </param>
      /// <param name="adjustedAreaValue">Sum total after adjusting each cell with the given adjustment </param>
      /// <returns></returns>
      public SpreadReturnCode processAdjustmentChange(WriteBackResponseHandler wbrh, bool performWrite, AdjustData adj,out double selectedAreaValue, out double adjustedAreaValue)
      {
        // Get the current sum total of the selection.
        SpreadReturnCode src = SpreadReturnCode.RETURN_ADJUST_ERROR;
        selectedAreaValue = getSelectedTotalForAdjust(_adjustSelectedRange, out src);
        adjustedAreaValue = 0;
        // The total must come first; proportional amount adjustments divide by it.
        if (src != SpreadReturnCode.RETURN_SUCCESS) return src;

        double setValue = Double.NaN;

        Table t = (Table)view;
        Query q = t.getQuery();

        // Find the datachunk we will be writing values to.
        DataChunk dataChunk = null;
        // Writes go to the first DataChunk in the table; if none exists dataChunk stays null.
        foreach (Chunk c in t.chunks)
        {
          if (c is DataChunk) 
          {
            dataChunk = (DataChunk)c;
            break;
          }
        }

        bool moreThanOneTimeMember = false;
        ExcelRangeHelper erh = new ExcelRangeHelper(_adjustSelectedRange);

        if (!getMemberInformationInRange(t, q, erh, out moreThanOneTimeMember)) 
        {
          return SpreadReturnCode.RETURN_NO_ADJUST;         
        }

        try
        {
          // loop through all the cells in the selection.
          //
          foreach (ExcelRangeWrapper ecr in erh.Cells(ExcelRangeHelper.Request_ECoord, true))
          {
            ExcelCoordinate ec = ecr.ecoord;
            try
            {
              double currentCellValue = Double.NaN;
              src = validCellForAdjust(ec, moreThanOneTimeMember, out currentCellValue);
              if (src == SpreadReturnCode.RETURN_SUCCESS)
              {
                // now check whether the adjustment is valid
                if (!Double.IsNaN(adj.adjustValue))
                {
                  // calculate the new value for this cell, depends on several factors
                  // type of adjustment, percent/difference,
                  // amount to adjust by
                  // whether or not to adjust proportional to the current value 

                  if (adj.adjustType == AdjustType.PERCENT)
                  {
                    // Percent is a plain multiplier: an adjustValue of 1.1 turns 200 into 220.
                    setValue = currentCellValue * adj.adjustValue;
                  }
                  else
                  {
                    if (!adj.adjustProportional)
                    {
                      // Cell gets the selected differences straight up.
                      setValue = currentCellValue + adj.adjustValue ;
                    }
                    else
                    {
                      // Calculate share of difference 
                      if (performWrite && selectedAreaValue == 0) return SpreadReturnCode.RETURN_ADJUST_ERROR;
                      setValue = currentCellValue + ((currentCellValue * adj.adjustValue)/selectedAreaValue);
                    }
                  }

                  // Does the cell need to write to server? (for write back enabled users)
                  if (performWrite && (currentCellValue != setValue))
                  {
                    ViewCoordinate viewCoordinate = ec.toViewCoordinate(view);
                    DataChunkCoordinate dcc = viewCoordinate.toDataChunkCoordinate(dataChunk);

                    // Check for overrides at time of write and commit
                    Crossing cross = new Crossing(t.getQueriedCrossing(viewCoordinate, false), t.getQuery());

                    QueryWriteBack queryWriteBack = 
                        new QueryWriteBack(t.book, wbrh, t, dcc, t.getQuery().cubeCode, cross, setValue);

                    t.book.write(t, wbrh, queryWriteBack);
                  }
                  // Add up all the cell values, we'll be recalculating if we need to adjust the other cells.
                  adjustedAreaValue = adjustedAreaValue + setValue;
                }
                else
                {
                  adjustedAreaValue = adjustedAreaValue + currentCellValue;
                }
              }
              else
              {
                // The first invalid cell stops the loop; writes already queued for earlier cells
                // stay in the caller's transaction.
                return src; // All other cases
              }

            }
            catch (Exception ex)
            {
              Global.TraceException(ex, String.Empty, Global.DebugMessageLevel.Minimal);
              return SpreadReturnCode.RETURN_ADJUST_ERROR;
            }

          }

        }
        catch (Exception ex)
        {
          Global.TraceException(ex, String.Empty, Global.DebugMessageLevel.Minimal);
          return src;
        }
        return src;
      }
      /// <summary>
      /// Checks for both positive and negative values in the selected range
      /// </summary>
      /// <param name="selectedRange"></param>
      /// <param name="mixedCase"></param>
      /// <returns></returns>
      private bool checkForPositiveAndNegative(Microsoft.Office.Interop.Excel.Range selectedRange, out bool mixedCase)
      {
        mixedCase = false;

        bool hasPositive = false;
        bool hasNegative = false;

        ExcelRangeHelper erh = new ExcelRangeHelper(selectedRange);
        foreach (ExcelRangeWrapper erc in erh.CellRanges())
        {
          object value = erc.range.Value2;
          if (value is System.Double)
          {
            // Zero counts as positive, so a selection of zeros and negatives counts as mixed.
            if((double)value >= 0.0)
              hasPositive = true;
            else
              hasNegative = true;
          }
          else
          {
            // Not a double
            return false;
          }
        }

        mixedCase = hasPositive && hasNegative;
       
        return true;
      }
      /// <summary>
      /// Start the actual adjust process.
      /// </summary>
      /// <param name="row_View"></param>
      /// <param name="column_View"></param>
      /// <param name="userInfo"></param>
      public void AdjustValues(Int32 row_View, Int32 column_View, object userInfo)
      {
        Table t = (Table)view;
        

        Microsoft.Office.Interop.Excel.Range selectedRange = getSelectedRange();

        if (selectedRange == null)
        {
          return;
        }

        if (adjustData == null)
        {
          adjustData = new AdjustData();         
        }

        // The range is kept in a field because processAdjustmentChange reads it, possibly called
        // back from the dialog; it is cleared on the normal exits below.
        _adjustSelectedRange = selectedRange;
        if (!checkSpreadForMultiTablesWithRange(t, selectedRange))
        {
          displayAdjustReturnCode(SpreadReturnCode.RETURN_SPREAD_NON_CONTIGUOUS_TABLES);
          return;
        }

        // Check for mixed values
        bool hasMixedValues = false;
        if (!checkForPositiveAndNegative(selectedRange, out hasMixedValues))
        {
          AppMessageBox.Show(_rmT.GetString("FMSAdjustNonNumericValues"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
          return;
        }

        // Show the dialog
        AdjustDialog adj = new AdjustDialog(this, adjustData,hasMixedValues);

        // The dialog sets AdjustRC when it is built; it is shown only if that code is success,
        // otherwise only the error is displayed.
        if (adj.AdjustRC == SpreadReturnCode.RETURN_SUCCESS)
        {
          adj.ShowDialog();
          // Dialog settings are saved even on cancel so the next adjust opens with them.
          adjustData = adj.adjustData;
          if (adj.DialogResult == System.Windows.Forms.DialogResult.OK)
          {
            // Do the adjust
            WriteBackResponseHandler writeBackResponseHandler = new WriteBackResponseHandler();
            try
            {
              // The writeability check is skipped only inside the transaction; finally ends the
              // transaction and turns the check back on even if the adjust throws.
              t.getQuery().skipMemberWriteabilityCheckOnIsWriteable = true;
              t.book.beginTransaction(t, t);
              double selectedTotal = 0;
              double adjustedTotal = 0;

              SpreadReturnCode src = processAdjustmentChange(writeBackResponseHandler, true, adjustData, out selectedTotal, out adjustedTotal);
              if (src != SpreadReturnCode.RETURN_SUCCESS)
              {
                // Show a dialog with the error code
                displayAdjustReturnCode(src);
              }

            }
            finally
            {
              t.book.endTransaction(t, writeBackResponseHandler);
              t.getQuery().skipMemberWriteabilityCheckOnIsWriteable = false;
            }

          }
        }
        else
        {
          // Show a Dialog saying, wrong cells selected.
          displayAdjustReturnCode(adj.AdjustRC);
        }
        _adjustSelectedRange = null;
        BookController bc = getBookController();
        bc.writebackTimerInterface.notifyTimerThread(bc, false);
      }
      #endregion
      /// <summary>
      /// Checks whether the selected range is either a single row or column even if their areas are not contiguous
      /// </summary>
      /// <param name="range"></param>
      /// <returns></returns>
      private bool isSingleRowOrColumn(Microsoft.Office.Interop.Excel.Range range)
      {
        // A single area fails only if it is both more than one row tall and more than one column
        // wide.
        if (range.Areas.Count == 1)
        {
          if (range.Rows.Count > 1 && range.Columns.Count > 1) return false;
          return true;
        }
        // With several areas, any two-dimensional area fails first. Then every cell's row and
        // column are collected, and the range fails once both sets pass one entry. For example, A1
        // and B2 selected together fail, while A1 and A3 pass.
        for (int j = 0; j < range.Areas.Count; j++)
        {
          Microsoft.Office.Interop.Excel.Range a = range.Areas[j + 1];
          if (a.Rows.Count > 1 && a.Columns.Count > 1) return false;
        }
        ArrayList rows = new ArrayList();
        ArrayList columns = new ArrayList();
        for (int i = 0; i < range.Areas.Count; i++)
        {
          Microsoft.Office.Interop.Excel.Range a = range.Areas[i + 1];
          int rows_in_area = a.Rows.Count;
          int columns_in_area = a.Columns.Count;
          int x = a.Row;
          int y = a.Column;

          for (int j = 1; j <= rows_in_area; j++)
          {
            for (int k = 1; k <= columns_in_area; k++)
            {
              int r = x + j - 1;
              int c = y + k - 1;

              if (!rows.Contains(r))
              {
                rows.Add(r);
              }
              if (!columns.Contains(c))
              {
                columns.Add(c);
              }
              //
              // We care about columns and rows ONLY.
              if (rows.Count > 1 && columns.Count > 1) return false;
            }
          }
        }
        return true;
      }
    }
}
