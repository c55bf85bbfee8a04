/*
 * Represents one data cell as a crossing of dimension and member codes. It is built either from a
 * worksheet row and column inside a table's first chunk, or from an FMCube and a list of dimension
 * pairs through getFMCrossing. Value, ScaledValue, Writeable, Code and Write each test _table
 * first and then _cube, so which of the two is set decides how they behave. Write opens a
 * write-back transaction on the book with wborOverride raised and submits one write keyed by a
 * Crossing. It then ends the transaction and reads that crossing's result from
 * FMAPIWriteBackResponseHandler.postRcsDict, which convertToFMAddinRc maps to an
 * fmWriteBackReturn.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Excel = Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices.Expando;
using System.Linq;


namespace PririTor
{
    /// <summary>
    /// A single cell addressed either through a table view (row and column) or through a cube
    /// (dimension and member pairs). A cube crossing has only _cube; a table's crossing has
    /// _table, and _cube for the table's model.
    /// If both are null, Value returns NaN and Write returns FailedUnknown.
    /// </summary>
    [ComVisible(true)]
    [Guid("BFD7C7B5-9111-4d92-B766-5A6C3318F252")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FMCrossing : _Crossing, FMCollectionElement
    {
        private int _length;
        private int _row;
        private int _column;
        /// <summary>
        /// _rowRelative and _columnRelative count from 1 at the view's top-left cell, and they are
        /// what the data-area bounds check compares against.
        /// </summary>
        private int _rowRelative;
        private int _columnRelative;
        private int _rowDataChunk;
        private int _columnDataChunk;
      
        private ExcelCoordinate _ecoord;
        private ViewCoordinate _vcoord;
        private DataChunkCoordinate _dccoord;
        /// <summary>
        /// Set by crossingWrite to the Crossing handed to the write-back, so that Write can find
        /// this cell's result in the response handler after the transaction ends.
        /// </summary>
        internal Crossing _keyedInCrossing;
        private string _code;
        /// <summary>
        /// Cleared only by getFMCrossing, when the cube cannot build a code for the requested
        /// pairs.
        /// </summary>
        private bool _valid = true;
        public string[,] _dimensionMembers; //x,0=dimensioncode; x,1=membercode would be better as dictionary,but enumeration is faster.
        public int[,] _dimensionMembersId; //x,0=dimId; x,1=memIds
        private View _view;
        private Table _table;
        private FMCube _cube;
        public string[] _parms;
        /// <summary>
        /// Starts as NaN and holds the last value given to NewValue, whether or not that value was
        /// written.
        /// </summary>
        private double _newValue;
        /// <summary>
        /// Filled in the constructor from the table's write-mode crossing; a failure there leaves
        /// it null.
        /// </summary>
        internal TupleHM[] _tupleHMsWrite;

        internal FMCrossing(View view, int row, int column)
        {
            _view = view;
            _table = (Table)_view;
            _cube = null; //not a user/cube crossing
            _row = row;
            _column = column;
            _ecoord = new ExcelCoordinate(_row, _column);
            // Positions are derived from the worksheet cell. For example, with a view at row 5,
            // column 2, a chunk starting at row 3 and cell (10, 4), the relative position is (6,
            // 3) and the chunk row is 10 - 5 - 3 + 1 = 3.
            _rowRelative = _row - _view.row + 1;
            _columnRelative = _column - _view.column + 1;
            _vcoord = _ecoord.toViewCoordinate(_view);
            Chunk chunk = (Chunk)_table.chunks.GetValue(0);
            _rowDataChunk = _row - _view.row - chunk.startRow + 1;
            _columnDataChunk = _column - _view.column - chunk.startColumn + 1;
            _dccoord = _vcoord.toDataChunkCoordinate((DataChunk)chunk);
            _newValue = double.NaN;

            // A cell whose relative column or row lies outside the chunk's start..end range clears
            // the position and drops _view and _table. Code then returns null, since _code is
            // never assigned on this path.
            if (chunk.startColumn > _columnRelative || _columnRelative > chunk.endColumn)   //check columns
            {
                _row = 0;
                _column = 0;
                _view = null;
                _table = null;
                _rowRelative = 0;
                _columnRelative = 0;
                _rowDataChunk = 0;
                _columnDataChunk = 0;
                Global.DebugMessage("FMCrossing error: Row or column was outside tables data area.", Global.DebugMessageLevel.info);
                return;
            }

            if (chunk.startRow > _rowRelative || _rowRelative > chunk.endRow)  //check rows
            {
                _row = 0;
                _column = 0;
                _view = null;
                _table = null;
                _rowRelative = 0;
                _columnRelative = 0;
                _rowDataChunk = 0;
                _columnDataChunk = 0;
                Global.DebugMessage("FMCrossing error: Row or column was outside tables data area.", Global.DebugMessageLevel.info);
                return;
            }
            

            // A failure to get the write-mode crossing is swallowed and only leaves _tupleHMsWrite
            // null; the read crossing below is still attempted.
            try
            {
                _tupleHMsWrite = _table.getCrossing(_vcoord, Constants.CrossingQueryMode.write, false);
        
            }
            catch //not important
            {
            }
          
            try
            {
                TupleHM[] tupleHMsRead = _table.getReadCompleteCrossing(_vcoord, false);
                
                if (tupleHMsRead != null || tupleHMsRead.Length != 0)
                {
                    int tupleHMsReadLength = tupleHMsRead.Length;
                    string[,] dimMems = new string[tupleHMsReadLength, 2];

                    // _code is the table name followed by _dimension_member for each tuple in read
                    // order. With table T1, pairs (D1, M1) and (D2, M2) and cell (10, 4), the
                    // final code is "T1_D1_M1_D2_M2 (row,column): 10,4".
                    _code = _table.name;
                    for (int i = 0; i < tupleHMsReadLength; i++)
                    {
                        TupleHM tupleHM = tupleHMsRead[i];
                        dimMems[i, 0] = tupleHM.member.dimensionDTO.code;
                        dimMems[i, 1] = tupleHM.member.Code;
                        _code = _code + "_" + dimMems[i, 0] + "_" + dimMems[i, 1];
                    }
                    _dimensionMembers = dimMems;
                }
            }
            catch(Exception ex)
            {
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.error);
            }
            // The position suffix is appended even when the read crossing threw, so _code then
            // holds at least the suffix.
            _code = _code + " (row,column): " + Convert.ToString(_row) + "," + Convert.ToString(_column);
        }

        /// <summary>
        /// Leaves every field at its default, so _valid starts true and _newValue starts at 0 until
        /// getFMCrossing sets them.
        /// </summary>
        internal FMCrossing() //for building FMCube crossings
        { }

        internal static FMCrossing getFMCrossing(FMCube cube, string[,] dims)
        {
            FMCrossing fmCrossing = new FMCrossing();
            fmCrossing._cube = cube;  //FMCrossings created by an FMCube
            fmCrossing._view = null;
            fmCrossing._table = null;
            fmCrossing._newValue = double.NaN;
            string[,] dimMems =null;
            int[,]dimMemIds = null;
            fmCrossing._code = fmCrossing._cube.createCode(dims, out dimMems, out dimMemIds);    //merge dims with cube dims
            // A null or empty code marks the crossing invalid and returns it without
            // _dimensionMembers, _dimensionMembersId or Parms, so callers must check isValid
            // before using those.
            if (fmCrossing._code == null|| fmCrossing._code.Length<1)
            {
                fmCrossing._valid = false;
                return fmCrossing;
            }
            fmCrossing._dimensionMembers = dimMems;
            fmCrossing._dimensionMembersId = dimMemIds;

            //populate fmCrossing._parms
            string[] rc=new string[fmCrossing._dimensionMembers.Length+1];
            rc[0]=fmCrossing._cube.Code;
            for (int i = 0; i < (fmCrossing._dimensionMembers.Length / 2); i++)
            {
                rc[(i*2)+1] = fmCrossing._dimensionMembers[i,0];
                rc[(i*2)+2] = fmCrossing._dimensionMembers[i,1];
            }
            fmCrossing.Parms = rc;
            return fmCrossing;
        }

        internal bool isValid()
        {
            return _valid;
        }

        /// <summary>
        /// Attaches an FMCube after construction. GetMember and getCellWriteability reach through
        /// _cube even for a table crossing.
        /// </summary>
        internal void setCube(FMCube fmcube)
        {
            _cube = fmcube;
        }

        public FMAddIn.fmWriteBackReturn Write(double newValue)
        {
            // Stays FailedUnknown if neither _table nor _cube is set, if an exception is caught,
            // or if the handler has no entry for the written crossing.
            FMAddIn.fmWriteBackReturn rc = FMAddIn.fmWriteBackReturn.FailedUnknown;
        
            if(_table != null)
            {
                FMAPIWriteBackResponseHandler wbRespHandler = new FMAPIWriteBackResponseHandler();
                try
                {
                    // wborOverride stays raised for the whole transaction and is lowered in
                    // finally whatever happens. Results are read from the handler only after
                    // endTransaction, so the order begin, write, end has to hold.
                    this._table.book.wborOverride = true;
                    this._table.book.beginTransaction(_table, _table);

                    // Coordinates are recomputed here from Row and Column rather than taken from
                    // the constructor's fields, and the first DataChunk in the table's chunk list
                    // is the one used.
                    ExcelCoordinate ecoord = new ExcelCoordinate(this.Row, this.Column); //ecoords are 1,1 based
                    ViewCoordinate vcoord = ecoord.toViewCoordinate(_table); //vcoords are 0,0 based   get current query and look at readcomplete crossing to set writes.

                    DataChunk dataChunk = null;
                    foreach (Chunk c in _table.chunks)
                    {
                        if (c is DataChunk)
                        {
                            dataChunk = (DataChunk)c;
                            break;
                        }
                    }
                    DataChunkCoordinate dccoord = vcoord.toDataChunkCoordinate(dataChunk);  //dccoords are 0,0 based, but read crossing array uses 0-based dim positions, so for an extra hierarchy, invert check may occur
                    // qCrossing is passed to QueryWriteBack and later used as the lookup key in
                    // postRcsDict, so the result is looked up under the same instance the write
                    // was submitted with.
                    Crossing qCrossing = new Crossing(_table.getQueriedCrossing(vcoord,false),_table.getQuery());
                    QueryWriteBack qCrossingWriteBack = new QueryWriteBack(this._table.book, wbRespHandler, this._table, dccoord, _table.getQuery().cubeCode, qCrossing, newValue);
               
                    this._table.book.write(this._table, wbRespHandler, qCrossingWriteBack);

                    this._table.book.endTransaction(_table, wbRespHandler);

                    if (wbRespHandler.postRcsDict != null && wbRespHandler.postRcsDict.ContainsKey(qCrossing))
                    {
                        rc = convertToFMAddinRc(wbRespHandler.postRcsDict[qCrossing]);
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.error);
                }
                finally
                {
                    this._table.book.wborOverride = false; //return to normal capture mode
                }
            }
            else if(_cube != null)
            {
                // A cube write needs a server provider on the book with a non-null getTPI result.
                // Otherwise it returns FailedTemplateOrFormRequired without opening a transaction.
                if (this._cube.BC.book.serverProvider == null || this._cube.BC.book.serverProvider.getTPI() == null)
                {
                    return FMAddIn.fmWriteBackReturn.FailedTemplateOrFormRequired;  //test is there is a template or form to test wb server
                }

                try
                {
                    FMAPICubeWriteBackConsumer wbci = new FMAPICubeWriteBackConsumer(this._cube.BC.book);
                    FMAPIWriteBackResponseHandler wbrh = new FMAPIWriteBackResponseHandler();

                    this._cube.BC.book.wborOverride = true;
                    this._cube.BookController.book.beginTransaction(wbci, wbrh);

                    // crossingWrite sets _keyedInCrossing, which the lookup after endTransaction
                    // depends on.
                    crossingWrite(wbci, wbrh, newValue);
                  
                    _cube.BookController.book.endTransaction(wbci, wbrh);
                    if (wbrh.postRcsDict != null && wbrh.postRcsDict.ContainsKey(_keyedInCrossing))
                    {
                        rc = convertToFMAddinRc(wbrh.postRcsDict[_keyedInCrossing]);
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.error);
                }
                finally
                {
                    _cube.BC.book.wborOverride = false; //return to normal capture mode
                }
            }
               
            return rc;
        }

        internal static FMAddIn.fmWriteBackReturn convertToFMAddinRc(CommonUtils.WriteBackReturn wbr)
        {
            FMAddIn.fmWriteBackReturn rc = FMAddIn.fmWriteBackReturn.FailedUnknown; //default

            // Codes with no case, and those whose case only breaks, all leave the default
            // FailedUnknown. Several server codes share one result: FailureReadOnly_WBFailed and
            // FailureWBStopped_ReadOnly both give FailedWeightsZero, and FailureWBStopped_WBFailed
            // and FailureWBStopped_SparseNotEntered both give FailedSumWeightsZero.
            switch (wbr)
            {
                case (CommonUtils.WriteBackReturn.Success):  // 1,
                    {
                        rc = FMAddIn.fmWriteBackReturn.Succeeded;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureNotUpdateable:  //12,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedCantUpdateForm;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureNoDataValue:  //16,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedNoValue;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureDataProtection:  //2,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedReadOnly;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureValueUnchanged:  //13,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedNoValueChange;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureFormWillNotCalculateWithXRates:  // 15,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedNoXRate;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureFormLocked:  //22,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedFormLocked;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureReadOnly_WBFailed:  //26,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedWeightsZero;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureWBStopped_ReadOnly:  //25,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedWeightsZero;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureWBStopped_WBFailed:  //28,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedSumWeightsZero;
                        break;
                    }
                case CommonUtils.WriteBackReturn.FailureWBStopped_SparseNotEntered:  //27,
                    {
                        rc = FMAddIn.fmWriteBackReturn.FailedSumWeightsZero;
                        break;
                    }
                case (CommonUtils.WriteBackReturn.DisplayMessageOnFailure):  //14,
                    {
                        break;
                    }
                case (CommonUtils.WriteBackReturn.FailureSecurityError):   //17,
                    {
                        break;
                    }
                case (CommonUtils.WriteBackReturn.FailureServerRejectedCheckCellScript):  //18,
                    {
                        break;
                    }
                case (CommonUtils.WriteBackReturn.FailureCalculateIndexScriptInternalError):  //19,
                    {
                        break;
                    }
                case (CommonUtils.WriteBackReturn.FailureAdjustDoesNotExistInComposition):  //20,
                    {
                        break;
                    }
                case (CommonUtils.WriteBackReturn.FailureAdjustInvalidForRecalculatedAggregation):  //21,
                    {
                        break;
                    }
                case (CommonUtils.WriteBackReturn.FailureTableWillNotCalculateWithXRates):  //23,
                    {
                        break;
                    }
                case (CommonUtils.WriteBackReturn.FailureOther):  //24
                    {
                        break;
                    }
            }
            return rc;
        }

        //Will try this crossing, or if there is an extraHierarchy, will explode as a best fit loop
        internal void crossingWrite(FMAPICubeWriteBackConsumer wbci, FMAPIWriteBackResponseHandler wbrh, double newValue)
        {
            // _dimensionMembersId has one row per dimension, so Length / 2 is the dimension count;
            // for example, three pairs give Length 6 and arrays of 3.
            int[] memId = new int[this._dimensionMembersId.Length/2];
            int[] dimId = new int[this._dimensionMembersId.Length / 2];
          
            TupleHM[] th = new TupleHM[this._dimensionMembersId.Length / 2];
            for (int i = 0; i < (this._dimensionMembersId.Length / 2); i++)
            {
                // Each dimension ID is matched against the cube's hierarchies and its member is
                // looked up by ID. If no hierarchy has that ID, th[i] stays null.
                foreach (FMHierarchy h in this._cube.Hierarchies)
                {
                    if (h.Hierarchy.dimensionDTO.ID == this._dimensionMembersId[i, 0])
                    {
                        Member m = h.Hierarchy.getMember(_dimensionMembersId[i, 1]);
                        th[i] = new TupleHM(m, h.Hierarchy, "");
                        break;
                    }
                }
            }

            Crossing c = new Crossing(Query.getCrossing(_cube._cube, th, Constants.CrossingQueryMode.write, false), _cube._cube);
            this._keyedInCrossing = c; //save for testing later
            // this.Value is read through the cube before the write is submitted, so the write-back
            // receives the cell's value as it stood, alongside newValue.
            CrossingWriteBack ccwb = new CrossingWriteBack(this._cube.BookController.book, this._cube.Code, c, c, newValue, this.Value);
            this._cube.BookController.book.write(wbci, wbrh, ccwb);
        }


        //---public properties---
        public int Length
        {
            get
            {
                // GetUpperBound(0) is the last row index, not the row count, so with three
                // dimension pairs Length returns 2.
                _length = _dimensionMembers.GetUpperBound(0);
                return _length;
            }
        }

        public string[] Parms
        {
            get
            {
                return _parms;
            }
            set
            {
                _parms = value;
            }
        }

        public int Row
        {
            get
            {
                return _row;
            }
        }

        public int Column
        {
            get
            {
                return _column;
            }
        }
        #region relative position and current value
        public int RowRelative
        {
            get
            {
                return _rowRelative;
            }
        }

        public int ColumnRelative
        {
            get
            {
                return _columnRelative;
            }
        }

        public double Value   //do not destroy new cellvalue so that recalcs from crossing changes don't overwrite the _newValue
        {

            get
            {
                // A table crossing reads the current query result at its view coordinate, so it
                // reflects the table rather than _newValue.
                if (_table != null)
                {
                    return _table.getQueryResultValue(_vcoord);
                }
                else if (_cube != null)
                {
                    return _cube.getValue(this);
                }
                else
                {
                    return double.NaN;
                }
            }
        }

        #endregion

        public double NewValue
        {
            get
            {
                return _newValue;
            }
            set
            {
                // Only a table crossing outside fmapiBatch mode writes at once. In batch mode, and
                // for every cube crossing, the value is only stored, and the Write result is
                // discarded either way.
                if ((_table != null) && !_table.fmapiBatch)
                {
                    Write(value);
                }
                _newValue = value;   //always assign

            }
        }

        //Fully scaled values
        public double ScaledValue
        {
            get
            {
                if (_table != null)
                {
                    // The table's scale divides the value, so 2500000 at scale 1000 gives 2500,
                    // while a cube crossing returns Value unscaled. Under double division a zero
                    // scale gives Infinity, or NaN for a zero value, rather than an exception.
                    return (this.Value / Convert.ToDouble(_table.scale));
                }
                else if (_cube != null)
                {
                    return this.Value;
                }
                else
                {
                    return double.NaN;
                }
            }
        }

        //dimensionCode, memberCode string array
        public string[,] DimensionMembers
        {
            get
            {
                return _dimensionMembers;
            }
        } //end DimensionMembers

        //returns the member of the dimension this crossing uses
        public FMMember GetMember(string dimensionCode)
        {
            int i = 0;
            string memberCode=null;
            // Scans the pairs in order and takes the first row whose dimension code matches
            // exactly. An unmatched code returns null without touching _cube.
            for (i = 0; i < DimensionMembers.Length/2; i++)
            {
                if (dimensionCode == DimensionMembers[i, 0])
                {
                    memberCode = DimensionMembers[i, 1];
                    break;
                }
            }
            if (memberCode != null)
            {
                // Member lookup goes through _cube, the table's model for a table's crossing.
                return _cube.Hierarchies[dimensionCode].Members[memberCode];  
            }
            return null;  
           }

        public string GetMemberCode(string dimensionCode)
        {
            // Same scan as GetMember, but it returns the member code itself and so needs no _cube.
            int i = 0;
            for (i = 0; i < DimensionMembers.Length/2; i++)
            {
                if (dimensionCode == DimensionMembers[i, 0])
                {
                    return DimensionMembers[i, 1];
                }
            }
            return null;
        }

        private static void DisplayPerfTimer(ArrayList ptAL)
        {
            foreach (PerfTimer p in ptAL)
            {
                p.display(Global.DebugMessageLevel.info, 100L);
            }
        }






        public bool Writeable
        {
            get
            {
                if (_table != null) //when table, get data chunk crossing cell writeability
                {
                    Constants.MemberWriteability mw = _table.getCellWriteability(_vcoord); //get dispaly cell writeability
                    if (mw == Constants.MemberWriteability.writeable || mw==Constants.MemberWriteability.conditionallyWriteable)
                    {
                        return true;
                    }
                    return false;
                }
                else if (_cube !=null)   //when cube, get display crossing cell writeability
                {
                    // For a cube, tuples follow the order of the cube's server hierarchies.
                    // Hierarchies with no matching dimension code are left out, and if none match
                    // the crossing is not writeable.
                    ArrayList alTupleHM = new ArrayList();
                    //build the display crossing tupleHM[]
                    foreach (FMHierarchy fmh in _cube.ServerHierarchies)
                    {
                        for (int i = 0; i < _dimensionMembers.GetLength(0); i++)
                        {
                            if (fmh.DimensionCode.CompareTo(_dimensionMembers[i, 0]) == 0)//compare dimension names
                            {
                                alTupleHM.Add(new TupleHM(fmh._hierarchy.getMember(_dimensionMembers[i, 1]), fmh._hierarchy,""));
                                break;
                            }
                        }
                    }
                    if (alTupleHM == null || alTupleHM.Count <= 0)
                    {
                        return false;
                    }

                    return getCellWriteability(((TupleHM[])alTupleHM.ToArray(typeof(TupleHM))));  
                }
                return false;
            }
        }


        public bool getCellWriteability(TupleHM[] tuples)
        {
            // Starts from the cube-wide fast check. Member checks run only when that result is
            // writeable and tuples is given, so an empty tuples array returns the fast check's
            // result alone.
            Constants.MemberWriteability rcMW = _cube._cube.fastCubeWritabilityChecks();

            if (rcMW == Constants.MemberWriteability.writeable && tuples != null)
            {
                foreach (TupleHM tuple in tuples)
                {
                    Hierarchy h;
                    // A display hierarchy is unwrapped to its metadata hierarchy before the filter
                    // test and the member check.
                    if (tuple.hierarchy is QueryHierarchy.DisplayHierarchy)
                    {
                        h = ((QueryHierarchy.DisplayHierarchy)tuple.hierarchy).metaDataHierarchy;
                    }
                    else
                    {
                        h = tuple.hierarchy;
                    }

                    if (h.isFilter() == false) //only check non filter dimensions for sparseAnyRow
                    {
                        // A table crossing asks its query, and a cube crossing asks Query with the
                        // cube and the server provider's getTPI result.
                        if (_table != null)
                        {
                            rcMW = _table.getQuery().getMemberWriteability(h, tuple.member, true);
                        }
                        else
                        {
                            rcMW = Query.getMemberWriteability(_cube._cube, h, tuple.member, _cube._cube.serverProvider.getTPI());
                        }

                        if (rcMW == Constants.MemberWriteability.writPsARowGp && _cube._cube.hasNewlyAddedDetailMember(tuples)) //check for newly added detail member (always writeable)
                        {
                            rcMW = Constants.MemberWriteability.writeable;
                        }

                        // The first non-writeable member ends the loop, and its result decides the
                        // return value.
                        if (rcMW != Constants.MemberWriteability.writeable) //if any fail, return a nonwriteable result
                        {
                            break;
                        }
                    }
                }
            }
            return (rcMW == Constants.MemberWriteability.writeable);
        }

        public string Code
        {
            get
            {
                // Code is null when neither _table nor _cube is set, while Name returns _code
                // unconditionally.
                if (_table != null)
                {
                    return _code;
                }
                else if (_cube != null)
                {
                    return _code;
                }
                return null;
            }
        }

        public string Name
        {
            get
            {
               return _code;
            }
        }

    }

    /// <summary>
    /// Collects write-back outcomes per keyed-in crossing, on top of the base handler's processing,
    /// for Write to read after endTransaction.
    /// </summary>
    public class FMAPIWriteBackResponseHandler : WriteBackResponseHandler
    {
        public Dictionary<Crossing, CommonUtils.WriteBackReturn> postRcsDict;

        public FMAPIWriteBackResponseHandler()
            : base()
        {
            this.postRcsDict = new Dictionary<Crossing, CommonUtils.WriteBackReturn>();
        }

        public override void processPreprocessingFailure(Crossing keyedInCrossing, CommonUtils.WriteBackReturn wbr)
        {
            base.processPreprocessingFailure(keyedInCrossing, wbr);
            // Only the first outcome per crossing is kept; a later preprocessing failure or
            // postprocessing result for the same crossing is ignored, so Write reports whichever
            // arrived first.
            if (!postRcsDict.ContainsKey(keyedInCrossing))
            {
                postRcsDict.Add(keyedInCrossing, wbr);
            }
        }

        public override void processPostprocessingResult(CommonUtils.WriteBackReturn wbr, WriteBackData wbd)
        {
            base.processPostprocessingResult(wbr, wbd);
            if (!postRcsDict.ContainsKey(wbd.keyedInCrossing))
            {
                postRcsDict.Add(wbd.keyedInCrossing, wbr);
            }
        }

        /// <summary> beginTransaction without a table has no way of displaying results.... explicitly define Write Back behavior here</summary>
        public override void handleStoredFailures()
        {
            if (failureDict != null && failureDict.Count > 0)
            {
                foreach (CommonUtils.WriteBackReturn wbr in failureDict.Keys)
                {
                    List<WriteBackData> dataList = failureDict[wbr];
                    if (dataList.Count > 0)
                    {
                        string wbString = CommonUtils.getWriteBackFailureString(wbr);
                        // Logs the failure text once per stored entry, so three failed cells with
                        // the same return code log the same line three times.
                        foreach (WriteBackData wbd in dataList)   
                        {
                            Global.DebugMessage(wbString, Global.DebugMessageLevel.error);
                        }
                    }
                }
            }
        }

    }

}
