/*
 * Wraps one model Cube from a book for COM callers, providing lazily built hierarchy collections,
 * a crossings collection and a CDA cache used to query cell values. The crossings held in
 * Crossings drive both reading and writing. ExecuteQuery rebuilds the cached query from every
 * crossing's parameters before running it, and getValue then reads each crossing's value.
 * BatchWriteNew writes each crossing's NewValue inside one book transaction and maps the handler's
 * per-crossing return codes back into crossing order. createCode turns dimension/member pairs into
 * a cell code and member IDs, following the order of the server hierarchies.
 */
using System;
using System.Collections;
using System.Linq;
using static Com.Sas.Ses.OfficeIntegration.Model.CommonUtils;
using static Com.Sas.Ses.OfficeIntegration.Model.Constants;
using Com.Sas.Ses.OfficeIntegration.Model;
using System.Runtime.InteropServices;

namespace PririTor
{
    /// <summary>
    /// <code>FMCube</code> maintains a reference to a model Cube. It is
    /// not an instance of a cube.
    /// </summary>

    [ClassInterface(ClassInterfaceType.None)]
    [Guid("3A39BB60-764F-4c6c-86EE-0CF491EB02D9")]
    [ComVisible(true)]
    public class FMCube : _FMCube, FMCollectionElement
    {
        /// <summary>
        /// FMCube constructor. Takes the application controller, the book controller and the cube code.
        /// </summary>
        internal FMCube(ApplicationController _controller, BookController _bc, string _code)
        {
            // _cube is looked up by code. The scan below only records its position in getCubes();
            // _index stays 0 when no code matches or the list is null or empty.
            ApplicationController = _controller;
            BookController = _bc;
            _cube = _bc.book.getCube(_code);
            _hierarchies = new FMHierarchiesCollection();
            _serverHierarchies = new FMHierarchiesCollection();
            _crossings = new FMCrossingsCollection();
            // The crossings collection gets a back reference to this cube.
            _crossings._cube = this;
            Cube[] cubes = _bc.book.getCubes();

            if ((cubes != null) && cubes.Length != 0)
            {
                for (int i = 0; i < cubes.Length; i++)
                {
                    if (_code == cubes[i].Code)
                    {
                        _index = i;
                        break;
                    }
                }
            }
            ServerProviderInterface spi;
            CubeProviderInterface cpi;

            spi = _bc.book.serverProvider;
            cpi = _bc.book;
            _htCDA = new Hashtable();
            // The Get-type cache uses the book's server provider, the book itself as cube
            // provider, the private _htCDA table and the book's report ID.
            _CDACache = new CDACache(CDACacheType.Get, spi, cpi, _htCDA, null, _bc.book.reportID);
        }

        /// <summary>
        /// Returns an FMCrossing object. Input is an array of dimension names in row 0/the first
        /// column. Row/Column zero is the dimension name. 1 is the hierarchy (of any parenthood
        /// of zero).
        /// </summary>        
        public FMCrossing Crossing(object item)
        {
            FMCrossing fmCrossing = null;

            // Only arrays are accepted, and they must be string[,]; an array of another shape or
            // element type throws InvalidCastException. Non-arrays and crossings that fail isValid
            // give null.
            if (item is Array)
            {
                fmCrossing = FMCrossing.getFMCrossing(this, (string[,])item);

                if (fmCrossing != null && !fmCrossing.isValid())
                    fmCrossing = null;
            }
            return (FMCrossing)fmCrossing;
        }

        private static void DisplayPerfTimer(System.Collections.ArrayList ptAL)
        {
            foreach(PerfTimer pt in ptAL)
            {
                pt.display(Global.DebugMessageLevel.MEDIUM, 100);
            }            
        }

        /// <summary>
        /// Execute the query defined by _cube.
        /// </summary>
        
        public void ExecuteQuery()
        {
            // Running ClearQuery first means every execution reflects the current contents of
            // Crossings.
            ClearQuery();

            _CDACache.cdaQuery.execute();
        }

        /// <summary>
        /// Clear the query in preparation for rebuilding the CDA and the query.
        /// </summary>
        public void ClearQuery()
        {
            _CDACache.cdaQuery.reset();

            // A crossing whose parameters cannot be added is traced and skipped, so the remaining
            // crossings are still queried.
            foreach (FMCrossing c in Crossings)
            {
                try {
                    _CDACache.cdaQuery.addCDAQuery(c.Parms);
                }
                catch(Exception e)
                {
                    Global.TraceException(e, string.Empty);
                }
            }
           
        }

        /// <summary>
        /// Returns a collection of hierarchies for this cube.
        /// </summary>
        public FMHierarchiesCollection Hierarchies
        {
            get
            {
                //This appears to be slow, add a hierarchy when created.
                if (_hierarchies.Count == 0)
                {
                    // The collection is filled only while it is empty, so hierarchies are read
                    // from the cube on first access. A cube with no hierarchies is re-read on
                    // every access.
                    Hierarchy[] arrHieararchies = _cube.hierarchies;

                    if (arrHieararchies != null)
                    {
                        int intCount = 0;
                       
                        foreach (Hierarchy h in arrHieararchies)
                        {
                            // Positions are 1-based: the first hierarchy gets 1.
                            intCount++;
                            FMHierarchy fmh = new FMHierarchy(h, this, intCount);
                            _hierarchies.Add(fmh);
                        }
                    }
                }
                return (_hierarchies);
            }
        }

        /// <summary>
        /// Returns a collection of server hierarchies for this cube.
        /// </summary>
        public FMHierarchiesCollection ServerHierarchies
        {
            get
            {
                if (_serverHierarchies.Count == 0)
                {
                    try {
                        Hierarchy[] arrHieararchies = _cube.hierarchies;

                        if (arrHieararchies != null)
                        {
                            int intCount = 0;

                            foreach (Hierarchy h in arrHieararchies)
                            {
                                intCount++;
                                // The position counts every hierarchy, not only server ones. A
                                // server hierarchy that is third in the cube gets 3 even if it is
                                // the first one added here.
                                FMHierarchy fmh = new FMHierarchy(h, this, intCount);

                                if (h.isServer())
                                {
                                    _serverHierarchies.Add(fmh);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any failure is logged at MEDIUM level, and the collection is returned as
                        // it stands.
                        Global.DebugMessage(("FMCube: Could not get ServerHierarchies for cube: " + Code), Global.DebugMessageLevel.MEDIUM);
                    }
                }
                return (_serverHierarchies);
            }
        }

        /// <summary>
        /// Returns the currency hierarchy for the cube.
        /// </summary>
        public FMHierarchy CurrencyHierarchy
        {
            get
            {
                // Nothing is cached. Each call scans the hierarchies and returns a new FMHierarchy
                // with position -1 for the first one whose dimension type code is CURRENCY, or
                // null if there is none.
                Hierarchy[] arrHieararchies = _cube.hierarchies;
                FMHierarchy fmh = null;                

                if (arrHieararchies != null)
                {
                    foreach (Hierarchy h in arrHieararchies)
                    {
                        if (h.dimensionTypeCode == "CURRENCY")
                        {
                            fmh = new FMHierarchy(h, this, -1);
                            break;
                        }
                    }
                }
                return (fmh);
            }
        }

        private ApplicationController _controller;

        private ApplicationController ApplicationController
        {
            get { return _controller; }
            set { _controller = value; }
        }

       

        private BookController _bc;

        public BookController BookController
        {
            get { return _bc; }
            set { this._bc = value; }
        }

        private int _index;

        public int Index
        {
            get { return _index; }
        }

        /// <summary>
        /// Public field, also exposed by the CDACache property; both refer to the cache created in
        /// the constructor.
        /// </summary>
        public CDACache _CDACache;

        private Hashtable _htCDA;

        public CDACache CDACache
        {
            get { return _CDACache; }
        }

        public Cube _cube;

        /// <summary>
        /// Method to create a code string to set a specific cell rather than a range of cells in the block.
        /// Calls the validating overload and discards its output arrays.
        /// </summary>
        public String createCode(String[,] dims, int[,] dimsID)
        {
              // Only the code is returned; the dimension and ID arrays filled by the validating
              // overload are discarded.
              String[,] outDims = null; int[,] outDimsID = null;

              return createCode(dims, out outDims, out outDimsID );
        }

        /// <summary>
        /// Method to create a code string to set a specific cell rather than a range of cells in the block.
        /// This method validates the input.
        /// </summary>
        public String createCode(String[,] dims, out String[,] outDims, out int[,] outDimsID)
        {
            bool found = false;
            // The output arrays have one row per server hierarchy. Column 0 holds the dimension
            // code or dimension ID, and column 1 the requested member code or member ID.
            String[,] tmpDims = new String[ServerHierarchies.Count, 2];
            int[,] tmpDimsID = new int[ServerHierarchies.Count, 2];

            // The code starts with the cube code and gains _dimension_member for each server
            // hierarchy, in ServerHierarchies order rather than dims order. For example, cube C1
            // with server hierarchies ACCOUNT then PRODUCT and dims {{PRODUCT,P1},{ACCOUNT,A1}}
            // gives C1_ACCOUNT_A1_PRODUCT_P1.
            String code = Code;
            int cnt = 0;

            try
            {
                foreach (FMHierarchy fmh in ServerHierarchies)
                {
                    if (fmh.Hierarchy.isServer())
                    {
                        tmpDims[cnt, 0] = fmh.DimensionCode;
                        tmpDimsID[cnt, 0] = ((Com.Sas.Ses.OfficeIntegration.Server.ODCS.DimensionDTO)fmh._hierarchy.dimensionDTO).ID;

                        // dims is read as rows of [dimension code, member code], and Length/2 is
                        // the row count. Rows naming no server dimension are ignored, and for a
                        // repeated dimension the first row wins.
                        for (int i = 0; i < dims.Length / 2; i++)
                        {
                            // the Dimension is found, so build up new index:
                            if (dims[i, 0] == fmh.DimensionCode)
                            {
                                code = code + "_" + fmh.DimensionCode + "_" + dims[i, 1];

                                tmpDims[cnt, 1] = dims[i, 1];
                                // If getMember returns null, or the dimension DTO is not an ODCS
                                // DimensionDTO, the exception is caught below and the method
                                // returns null.
                                tmpDimsID[cnt, 1] = fmh._hierarchy.getMember(dims[i, 1]).Id;

                                found = true;
                                break;
                            }
                        }

                        // verify that something has been changed:
                        if (!found)
                        {
                            // Every server hierarchy must be named in dims; a single missing
                            // dimension makes the whole call return null, with both outputs null.
                            outDims = null;
                            outDimsID = null;
                            return null;
                        }

                        cnt++;
                        // found is reset so the next hierarchy is matched on its own.
                        found = false;
                    }
                }
                outDims = tmpDims;
                outDimsID = tmpDimsID;
                return code;
            }
            catch (System.Exception e)
            {
                // Exceptions are traced and end in the same null result as a missing dimension.
                Global.TraceException(e, string.Empty);
            }
            outDims = null;
            outDimsID = null;
            return null;
        }

        
        /// <summary>
        /// Feeds ClearQuery, ExecuteQuery and BatchWriteNew; its order decides the order of
        /// BatchWriteNew's results.
        /// </summary>
        public FMCrossingsCollection _crossings;       

        public FMCrossingsCollection Crossings
        {
            get { return this._crossings; }
        }

        public FMAddIn.fmWriteBackReturn Write(FMCrossing crossing, double newValue)
        {
            // Writes a single crossing through FMCrossing.Write without going through
            // BatchWriteNew.
            return crossing.Write(newValue);
        }

        /// <summary>
        /// Writes the new values of all crossings and returns the result of the first one.
        /// </summary>
        /// <returns></returns>
        public FMAddIn.fmWriteBackReturn BatchWrite(Boolean reQuery)
        {
            // Needs at least one crossing: with an empty Crossings collection the result array is
            // empty, and indexing it throws IndexOutOfRangeException.
            return BatchWriteNew(reQuery)[0];
        }

        public string Code
        {
            get { return _cube.Code; }
        }

        public double getValue(FMCrossing crs)
        {
            try { 
                // Any failure, such as a null or non-double entry for the crossing's parameters,
                // gives NaN instead of an exception, so callers must test for NaN.
                return ((double) _CDACache.cdaQuery.getCDAQuery(crs.Parms));
            }
            catch {
                return double.NaN;
            }
        }

        public string Name
        {
            get { return _cube.Name; }
        }

        public string Description
        {
            get { return _cube.Description; }
        }

        public int Id
        {
            get { return _cube.Id; }
        }

        public bool isWriteable()
        {
            try
            {
                return _cube.isWriteable;
            }
            catch
            {
                //probably got an exception to indicate that it wasn't writeable
                return false;
            }
        }

        public FMAddIn.fmWriteBackReturn[] BatchWriteNew(bool reQuery)
        {
            // One result per crossing, in Crossings order.
            FMAddIn.fmWriteBackReturn[] result = new FMAddIn.fmWriteBackReturn[_crossings.Count];
            // Without a book, server provider or target provider, every crossing gets
            // FailedTemplateOrFormRequired and nothing is written.
            if (BC.book == null || BC.book.serverProvider == null || BC.book.serverProvider.getTPI() == null)
            {
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = FMAddIn.fmWriteBackReturn.FailedTemplateOrFormRequired;
                }
                return result;
            }
            try

            {
                for (int i = 0; i < result.Length; i++)
                {
                    // Preset to FailedUnknown, so a crossing with no recorded return code, or any
                    // exception below, leaves that code in place.
                    result[i] = FMAddIn.fmWriteBackReturn.FailedUnknown;
                }


                FMAPICubeWriteBackConsumer wbConsumer = new FMAPICubeWriteBackConsumer(_bc.book);
                FMAPIWriteBackResponseHandler wbrh = new FMAPIWriteBackResponseHandler();
                //this tells the book to not throw an exception when an attempt is made to write.
                _bc.book.wborOverride = true;
                // All writes run between beginTransaction and endTransaction with the same
                // consumer and handler, and each crossing writes its own NewValue.
                _bc.book.beginTransaction(wbConsumer, wbrh);

                for (int i = 0; i < _crossings.Count; i++)
                {
                    _crossings[i].crossingWrite(wbConsumer, wbrh, _crossings[i].NewValue);
                }
                _bc.book.endTransaction(wbConsumer, wbrh);

                //return the proper read back:
                for (int i = 0; i < _crossings.Count; i++)
                {
                    // Results are matched through each crossing's keyed-in crossing, so a crossing
                    // with no entry keeps FailedUnknown.
                    if (wbrh.postRcsDict.ContainsKey(_crossings[i]._keyedInCrossing))
                    {
                        result[i] = FMCrossing.convertToFMAddinRc(
                                       wbrh.postRcsDict[_crossings[i]._keyedInCrossing]);
                    }
                }
            }
            catch (System.Exception e)
            {
                Global.TraceException(e, string.Empty);
            }
            finally
            {
                // The override is cleared in finally, so it is reset even when a write throws.
                _bc.book.wborOverride = false;
            }

            return result;
        }

        /// <summary>
        /// Returns a collection of hierarchies for this cube.
        /// </summary>
        public FMHierarchiesCollection _hierarchies;

        /// <summary>
        /// Holds only server hierarchies and is filled lazily by ServerHierarchies.
        /// </summary>
        public FMHierarchiesCollection _serverHierarchies;

        /// <summary>
        /// BC and BookController read and write the same _bc field.
        /// </summary>
        public BookController BC
        {
            get
            {
                return _bc;
            }
            set
            {
                _bc = value;
            }
        }


        public FMHierarchiesCollection GetNewHierarchiesCollection()
        {
            // Returns null instead of throwing if the collection cannot be created, and logs the
            // failure at MEDIUM level.
            FMHierarchiesCollection fmhc = null;

            try
            {
                fmhc = new FMHierarchiesCollection();
            }
            catch (Exception e)
            {
                Global.DebugMessage("FMCube exception creating new FMHierarchiesCollection: " + e.Message.ToString(), Global.DebugMessageLevel.MEDIUM);
            }
            return (fmhc);
        }

        public FMCrossingsCollection GetNewCrossingsCollection()
        {
            // Follows the same null-on-failure pattern as GetNewHierarchiesCollection.
            FMCrossingsCollection fmcc = null;

            try
            {
                fmcc = new FMCrossingsCollection();
            }
            catch (Exception e)
            {
                Global.DebugMessage("FMCube exception creating new FMCrossingsCollection: " + e.Message.ToString(), Global.DebugMessageLevel.MEDIUM);
            }
            return (fmcc);
        }

    }

}
