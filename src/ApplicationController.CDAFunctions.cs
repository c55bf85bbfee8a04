using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using Excel = Microsoft.Office.Interop.Excel;
using OSTask = System.Threading.Tasks.Task;

using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace PririTor
{
    public partial class ApplicationController : IApplicationController, QueryEventInterface, SOAPServiceInterface, WritebackTimerInterface
    {
        /// <summary>
        /// Finds the open workbook that owns the given worksheet by scanning every workbook's
        /// sheets. Returns null if no workbook holds the sheet or if any COM call throws, since the
        /// exception is only traced.
        /// </summary>
        private Excel.Workbook workbookFromWorksheet(Excel.Worksheet worksheet)
        {
            try
            {
                Excel.Workbooks workbooks = applicationExcel.Workbooks;
                // Each workbook that does not contain the sheet is released at the bottom of the
                // loop. The matching workbook is returned without being released, so the caller
                // owns that reference.
                foreach (Excel.Workbook wb in workbooks) // Foreach method is used as it doesn't skip any value
                {
                    using (ExcelCollection<Excel.Worksheet> excelCollection = wb.eoa_Worksheets())
                    {
                        foreach (Excel.Worksheet ws in excelCollection)
                        {
                            if (worksheet.Equals(ws))
                            {
                                // Only the Workbooks collection is released before returning. The
                                // matching workbook is still in use and must be handed back to the
                                // caller.
                                Helper.ReleaseComObject("workbookFromWorkSheet - Excel.Workbooks", workbooks);

                                return wb;
                            }
                        }
                    }
                    // Reached only when this workbook does not own the sheet, so releasing it here
                    // cannot invalidate a returned reference.
                    Helper.ReleaseComObject("workbookFromWorkSheet - Excel.Workbook", wb);
                }
                Helper.ReleaseComObject("workbookFromWorkSheet - Excel.Workbooks", workbooks);
            }
            catch (System.Exception e)
            {
                Global.TraceException(e, "workbookFromWorksheet", Global.DebugMessageLevel.MinimumLevel);
            }

            return null;
        }

        public bool anyBookControllerExists()
        {
            if (_bcm != null && _bcm.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves the book controller for a worksheet. It first checks the per-worksheet table
        /// and otherwise walks the workbooks, then stores the result so later calls skip the COM
        /// scan. A null controller is never stored.
        /// </summary>
        private BookController getBookControllerFromCaller(Excel.Worksheet ws, bool invalidIfHoldCDA = false)
        {            
            // With no controllers registered, no workbook can map to one, so the COM scan is
            // skipped.
            if (_bcm == null || _bcm.Count <= 0)
            {
                return null;
            }
            BookController bc = null;
            if (_htBCbyWorksheet.Contains(ws))
            {
                bc = (BookController)_htBCbyWorksheet[ws];
            }
            else
            {
                Excel.Workbook wbCaller = (Excel.Workbook)this.workbookFromWorksheet(ws);
                if (wbCaller == null)
                {
                    return null;
                }
                bc = controllerFromWorkbook(wbCaller);
                if (bc == null)
                {
                    return null;
                }

                // Only a non-null controller reaches this point. The cached entry is kept even if
                // the controller later enters hold CDA or loses its book, so those two checks
                // below run on every call, cached or not.
                _htBCbyWorksheet[ws] = bc;
            }
            if (bc == null)
            {
                return null;
            }
            // Invalidate if caller is hold CDA
            if (invalidIfHoldCDA && bc.holdCDA)
            {
                return null;
            }

            // This can happen because the XLcache gets wiped out when the following occurs:
            // 1. Extend dim to dim
            // 2. Focus using control
            if (bc.book == null)
            {
                return null;
            }
            return bc;
        }

 
        /// <summary>
        /// Convenience overload for callers that do not need the worksheet name.
        /// </summary>
        private BookController getBookControllerFromCaller(bool invalidIfHoldCDA = false)
        {
            String worksheetName;
            return getBookControllerFromCaller(out worksheetName, invalidIfHoldCDA);
        }

        /// <summary>
        /// Resolves the controller for the cell that is calling the current worksheet function. It
        /// uses Application.Caller, so it is only meaningful while Excel is evaluating a
        /// user-defined function. The worksheetName out value is null on the early return and set
        /// on every other path.
        /// </summary>
        private BookController getBookControllerFromCaller(out String worksheetName
            , bool invalidIfHoldCDA = false
            , bool skipExcelObjectAccess = false
        )
        {
            worksheetName = null;

            //
            // Only get the workbook controller if one exists which is the case if at least
            // one workbook has been opened in the excel application.
            //
            if (_bcm == null || _bcm.Count <= 0)
            {
                return null;
            }

            Excel.Range caller = (Excel.Range)applicationExcel.get_Caller(Type.Missing);
            BookController bc;

            // This path reads the caller's worksheet directly and releases it by hand. The other
            // path relies on the wrapper's Dispose to release it. Both give the same worksheetName
            // and controller.
            if ( skipExcelObjectAccess )
            {
                Excel.Worksheet callerWS = caller.Worksheet;
                worksheetName = callerWS.Name;
                bc = getBookControllerFromCaller(callerWS, invalidIfHoldCDA);

                Helper.ReleaseComObject("ApplicationController getBookControllerFromCaller - Excel.WorkSheet", callerWS);
            }
            else
            {
                using (var callerWSWrapper = caller.eoa_Worksheet())
                {
                    Excel.Worksheet callerWS = callerWSWrapper.excelObject;
                    worksheetName = callerWS.Name;
                    bc = getBookControllerFromCaller(callerWS, invalidIfHoldCDA);
                }
            }
            return bc;
        }

        // Overload for CDA Caching with no worksheetName
        private Object CDAAll(String[] parms, CDACacheType cacheType, BookController bc)
        {
            return CDAAll(parms, cacheType, bc, null);
        }

        /// <summary>
        /// Shared cache lookup for all CDA functions. It returns the cached value for parms, or
        /// null when there is no controller or the key is not in the cache. A null result sends the
        /// caller to the direct server query.
        /// </summary>
        private Object CDAAll(String[] parms, CDACacheType cacheType, BookController bc, String worksheetName)
        {
            //
            // Return if there is no book controller.
            //
            if (bc == null)
            {
                return null;
            }

            //
            // Call only if the cache is invalid. And time it in this case.
            // Note it is not invalid unless something has changed, or the worksheet is being calculated the first time.
            // The first time the cache is submitted it has to cache those cells on the worksheet.
            //
            bool bCacheChanged;
            // bCacheChanged is true when the cache had to be rebuilt. Only then is the batch query
            // refilled from the sheet and sent to the server, and the timing and log messages are
            // limited to that case.
            CDACache cdaCache = bc.getCDACache(cacheType, out bCacheChanged, worksheetName);
            if (bCacheChanged)
            {
                // Cache contains exactly one CDAQuery - used for getting cells found on a worksheet to query the server.
                cdaCache.cdaQuery.addCDAQuery(convertCDAParms(parms, cdaCache.cacheType));

                String cacheTypeName = Enum.GetName(typeof(CDACacheType), cacheType);

                PerfTimer pt = new PerfTimer("Time to cache " + cacheTypeName + " was {0} seconds.");
                pt.start();
                if (worksheetName != null)
                {
                    Global.DebugMessage("Begin: Caching for " + cacheTypeName + " for worksheet " + worksheetName + ".", Global.DebugMessageLevel.VerboseLevel);
                }
                else
                {
                    Global.DebugMessage("Begin: Caching for " + cacheTypeName + ".", Global.DebugMessageLevel.VerboseLevel);
                }

                updateCacheCDA(cdaCache, bc, worksheetName);

                pt.end();
                if (worksheetName != null)
                {
                    Global.DebugMessage("End: Caching for " + cacheTypeName + " for worksheet " + worksheetName + ".", Global.DebugMessageLevel.VerboseLevel);
                }
                else
                {
                    Global.DebugMessage("End: Caching for " + cacheTypeName + ".", Global.DebugMessageLevel.VerboseLevel);
                }
                pt.display(Global.DebugMessageLevel.VerboseLevel, 100);
            }
            // The lookup uses parms exactly as passed in. Callers pass parms that have already
            // been converted, so keys built at line 179 convert them a second time. That step must
            // leave an already converted array unchanged for the keys to match.
            return cdaCache.cdaQuery.getCDAQuery(parms);
        }

        // Overload for ArrayList
        private String[] convertCDAParms(ArrayList parmsAL, CDACacheType cacheType, BookController bc = null)
        {
            if (parmsAL == null || parmsAL.Count <= 0)
            {
                return null;
            }
            return convertCDAParms((String[])parmsAL.ToArray(typeof(System.String)), cacheType, bc);
        }

        // This changes frequency code from Letter to Number, where necessary
        private String[] convertCDAParms(String[] parmsA, CDACacheType cacheType, BookController bc = null)
        {
            if (parmsA == null || parmsA.Length == 0)
            {
                return null;
            }

            if ( ptConvertCDAParms != null )
                ptConvertCDAParms.start();

            String[] convertedA;
            convertedA = new String[parmsA.Length];
            // The copy keeps the caller's array untouched, so the original values stay valid as
            // cache keys elsewhere.
            parmsA.CopyTo(convertedA, 0);
            // The length check before CompareTo is only a fast reject. CompareTo is
            // culture-sensitive, and the length test guarantees that only same-length strings are
            // compared.
            int FREQUENCYCODE_LENGTH = Constants.Frequency_Dimension_Code_Client.Length;
            switch (cacheType)
            { 
                // Frequency index is END - 1 ( from 2 from the END ) when the Months column is not present - The Months column is only present if the user clicks Months+R in the options
                case CDACacheType.CXRate:
                    // CXRate has seven fixed arguments (cube, rate type, rate member, from, to,
                    // analysis, time), so the dimension names sit at indexes 7, 9, 11 and so on.
                    // Only the first match is replaced.
                    if ( convertedA.Length > 7 )
                    {
                        for ( int index = 7; index < convertedA.Length; index += 2 )
                        {
                            if ( convertedA[index].Length == FREQUENCYCODE_LENGTH
                            &&   convertedA[index].CompareTo(Constants.Frequency_Dimension_Code_Client) == 0 )  
                            {
                                convertedA[index]= Constants.Frequency_Dimension_Code_Server;

                                break;
                            }
                        }
                    }
                    break;
                case CDACacheType.Name:
                case CDACacheType.Description:
                    // Name and property calls carry the dimension at index 1. Unlike the other
                    // cases this one does not check the array length; callers always build arrays
                    // of at least three elements.
                    if ( convertedA[1].Length == FREQUENCYCODE_LENGTH
                    &&   convertedA[1].CompareTo(Constants.Frequency_Dimension_Code_Client) == 0 )
                    {
                        convertedA[1] = Constants.Frequency_Dimension_Code_Server;
                    }
                    break;
                case CDACacheType.Get:
                    // Get parms are cube followed by dimension/member pairs, so dimension names
                    // sit at the odd indexes 1, 3, 5 and so on.
                    if (convertedA.Length > 1)
                    {
                        for (int index = 1; index < convertedA.Length; index += 2)
                        {
                            if (convertedA[index].Length == FREQUENCYCODE_LENGTH
                            && convertedA[index].CompareTo(Constants.Frequency_Dimension_Code_Client) == 0)
                            {
                                convertedA[index] = Constants.Frequency_Dimension_Code_Server;

                                break;
                            }
                        }
                    }
                    break;
                case CDACacheType.Property:
                    if ( convertedA[1].Length == FREQUENCYCODE_LENGTH
                    &&   convertedA[1].CompareTo(Constants.Frequency_Dimension_Code_Client) == 0 )
                    {
                        convertedA[1] = Constants.Frequency_Dimension_Code_Server;
                    }
                    break;
                case CDACacheType.Rate:
                    // Rate has five fixed arguments, so its dimensions start at index 5.
                    if ( convertedA.Length > 5 )
                    {
                        for ( int index = 5; index < convertedA.Length; index += 2 )
                        {
                            if ( convertedA[index].Length == FREQUENCYCODE_LENGTH
                            &&   convertedA[index].CompareTo(Constants.Frequency_Dimension_Code_Client) == 0 )  
                            {
                                convertedA[index]= Constants.Frequency_Dimension_Code_Server;

                                break;
                            }
                        }
                    }
                    break;
                case CDACacheType.Comment:
                    // Comment has four fixed arguments (results model, thread index, reply index,
                    // information type), so its dimensions start at index 4.
                    if ( convertedA.Length > 4 )
                    {
                        for ( int index = 4; index < convertedA.Length; index += 2 )
                        {
                            if ( convertedA[index].Length == FREQUENCYCODE_LENGTH
                            &&   convertedA[index].CompareTo(Constants.Frequency_Dimension_Code_Client) == 0 )  
                            {
                                convertedA[index]= Constants.Frequency_Dimension_Code_Server;

                                break;
                            }
                        }
                    }
                    // Fill out dimensions with no members ( e.g. if the member is time then fill out missing dimensions with the first dimension in the results model)
                    if (   bc != null
                        && bc.book != null
                        )
                    {
                        Cube cube = bc.book.getCube(convertedA[0]);
                        convertedA = CDACommentQuery.completeParms(convertedA, cube);
                    }
                    break;
            }

            if(ptConvertCDAParms!=null) 
                ptConvertCDAParms.end();

            return convertedA;
        }


        /// <summary>
        /// Worksheet function for a cell value. It returns NaN when there is no usable controller
        /// or server login, or when any argument is an empty string. Otherwise it tries the batch
        /// cache, then the previous query's failed keys, and finally a direct server call.
        /// </summary>
        public double CDAGet
            (
            String cube,
            String[] dimensionMemberTuples
            )
        {
            String worksheetName;
            // The third argument takes the path that releases the caller's worksheet by hand. This
            // is the only function that uses it.
            BookController bc = getBookControllerFromCaller(out worksheetName, true, true);
            if (bc == null)
            {
                return double.NaN;
            }

            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return double.NaN;
            }

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            ArrayList arrayList = new ArrayList();
            arrayList.Add(cube);
            if (dimensionMemberTuples != null 
            && dimensionMemberTuples.Length > 0)
            {
                arrayList.AddRange(dimensionMemberTuples);
            }
            // The ArrayList always holds the cube, so parms is never null here, and the
            // empty-string loop below can index into it.
            String[] parms = convertCDAParms(arrayList,  CDACacheType.Get);

            object retVal = CDAAll(parms, CDACacheType.Get, bc, worksheetName);  // Parse Caller and initialize if necessary to cache data tables

            if (retVal != null && retVal is double)
                return (double)retVal;

            //
            // Due to the fact we cascade to the other routines if the parms.Length has a empty element,
            // this way the value will be found.
            // Note: the cascade routines won't be able to find values in the previous query since the 
            // previous query has been reset.
            //
            foreach (String s in parms)
            {
                // An empty argument usually means a referenced cell has not been calculated yet.
                // Returning NaN avoids a server call that would fail, and Excel calls the function
                // again once the argument is filled in.
                if (s.Length == 0)
                {
                    return double.NaN;
                }
            }

            //
            // Try to find the value in the previous query before calling the server.
            //
            bool bCacheChanged;
            // Passing the same worksheet name gets this sheet's Get cache. The value is taken from
            // the keys that failed in the earlier query, before any new server round trip is made.
            retVal = ((CDAGetQuery)(bc.getCDACache(CDACacheType.Get, out bCacheChanged, worksheetName).cdaQuery))
                .getFailedKeyValueFromCache(parms);
            if (retVal != null && retVal is double)
            {
                Global.DebugMessage("Found the value (" + retVal + ") in the previous query for worksheet " + worksheetName + "."
                    , Global.DebugMessageLevel.VerboseLevel);
                return (double)retVal;
            }
            else
            {
                try
                {
                    // The caller's address is used only for the log message. Any COM failure here
                    // is swallowed so that logging cannot stop the value from being fetched.
                    var caller = (Excel.Range)applicationExcel.get_Caller(Type.Missing);
                    Global.DebugMessage("Failed to find value in CDAGet cache or previous query for cell "
                        + caller.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, true, Type.Missing) 
                        + ".", Global.DebugMessageLevel.VerboseLevel);
                    
                }
                catch
                {
                    // don't care
                }
            }

            //
            // Call the server directly if not in the CDA Cache ( or something has changed since the last
            // query was processed )
            //
            bc.handleCDAFailure(worksheetName);

            return CDA.CDAGet(parms, bc.book.serverProvider, bc.book, bc.book.htCDA);
        }

        /// <summary>
        /// Worksheet function for a member name. It returns "" when the calling workbook has no
        /// usable controller or no logged-in server.
        /// </summary>
        public String CDAName(String resultsModel, String dimension, String member)
        {
            String worksheetName;
            BookController bc = getBookControllerFromCaller(out worksheetName, true);
            // If CDA Cache is invalid return empty
            if (bc == null)
            {
                return "";
            }
            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return "";
            }

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            String[] parms = convertCDAParms(new ArrayList(new String[] { resultsModel, dimension, member }), CDACacheType.Name);
            object retVal = CDAAll(parms, CDACacheType.Name, bc, worksheetName); // Initialize Cache if not already done
            // Extract value from CDA Cache if exists
            if (retVal != null && retVal is System.String)
                return (String)retVal;
     
            // else - Use CDA API to call server in WebService
            bc.handleCDAFailure(worksheetName);

            return CDA.CDAName(parms, bc.book.serverProvider, bc.book, bc.book.htCDA);
        }

        /// <summary>
        /// Worksheet function for a member description, with the same fallback order and empty
        /// results as CDAName.
        /// </summary>
        public String CDADesc(String resultsModel, String dimension, String member)
        {
            String worksheetName;
            BookController bc = getBookControllerFromCaller(out worksheetName, true);
            // If CDA Cache is invalid return empty
            if (bc == null)
            {
                return "";
            }
            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return "";
            }

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            String[] parms = convertCDAParms(new ArrayList(new String[] { resultsModel, dimension, member }), CDACacheType.Description);
            object retVal = CDAAll(parms, CDACacheType.Description, bc, worksheetName); // Initialize Cache if not already done
            // Extract value from CDA Cache if exists
            if (retVal != null && retVal is System.String)
                return (String)retVal;
               
            //
            // Call the server directly if not in the CDA Cache ( or something has changed since the last
            // query was processed
            //
            bc.handleCDAFailure(worksheetName);

            return CDA.CDADesc(parms, bc.book.serverProvider, bc.book, bc.book.htCDA);
        }

        /// <summary>
        /// Worksheet function for a rate value. It returns NaN on a missing controller or login.
        /// </summary>
        public double CDARate
            (
            String cube, 
            String rateType,
            String rateMember,
            String analysisMember,
            String timeMember,
            String[] dimensionMemberTuples
            )
        {
            String worksheetName;
            BookController bc = getBookControllerFromCaller(out worksheetName, true);
            // If CDA Cache is invalid return NaN
            if (bc == null)
            {
                return double.NaN;
            }
            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return double.NaN;
            }

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            if (   dimensionMemberTuples != null
                && dimensionMemberTuples.Length == 2
                && dimensionMemberTuples[0].CompareTo("")==0
                && dimensionMemberTuples[1].CompareTo("")==0
                )
            {
                dimensionMemberTuples = null;
            }
            ArrayList arrayList = new ArrayList();
            arrayList.Add(cube);
            arrayList.Add(rateType);
            arrayList.Add(rateMember);
            arrayList.Add(analysisMember);
            arrayList.Add(timeMember);
            if (dimensionMemberTuples != null && dimensionMemberTuples.Length > 0)
            arrayList.AddRange(dimensionMemberTuples);
            String[] parms = convertCDAParms(arrayList, CDACacheType.Rate);
            // The worksheet name is not passed here, so this lookup uses the cache without a
            // worksheet name, unlike CDAGet and CDAComment. The name is still given to
            // handleCDAFailure.
            object retVal = CDAAll(parms, CDACacheType.Rate, bc); // Initialize Cache if not already done
            // Extract value from CDA Cache if exists
            if (retVal != null && retVal is double)
                return (double)retVal;

            //
            // Call the server directly if not in the CDA Cache ( or something has changed since the last
            // query was processed
            //
            bc.handleCDAFailure(worksheetName);

            return CDA.CDARate(parms, bc.book.serverProvider, bc.book, bc.book.htCDA);
        }

        /// <summary>
        /// Worksheet function for a cross rate between two currencies. It has seven fixed arguments
        /// and returns NaN on a missing controller or login.
        /// </summary>
        public double CDACXRate
            (
            String cube,
            String rateType,
            String rateMember,
            String fromCurrency,
            String toCurrency,
            String analysisMember,
            String timeMember,
            String[] dimensionMemberTuples
            )
        {
            String worksheetName;
            BookController bc = getBookControllerFromCaller(out worksheetName, true);
            // If CDA Cache is invalid return NaN
            if (bc == null)
            {
                return double.NaN;
            }
            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return double.NaN;
            }

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            if (   dimensionMemberTuples != null
                && dimensionMemberTuples.Length == 2
                && dimensionMemberTuples[0].CompareTo("")==0
                && dimensionMemberTuples[1].CompareTo("")==0
                )
            {
                dimensionMemberTuples = null;
            }
            
            ArrayList arrayList = new ArrayList();
            arrayList.Add(cube);
            arrayList.Add(rateType);
            arrayList.Add(rateMember);
            arrayList.Add(fromCurrency);
            arrayList.Add(toCurrency);
            arrayList.Add(analysisMember);
            arrayList.Add(timeMember);
            if (dimensionMemberTuples != null && dimensionMemberTuples.Length > 0)
            arrayList.AddRange(dimensionMemberTuples);
            String[] parms = convertCDAParms(arrayList, CDACacheType.CXRate);
            object retVal = CDAAll(parms, CDACacheType.CXRate, bc); // Initialize Cache if not already done
            // Extract value from CDA Cache if exists
            if (retVal != null && retVal is double)
                return (double)retVal;


            //
            // Call the server directly if not in the CDA Cache ( or something has changed since the last
            // query was processed
            //
            bc.handleCDAFailure(worksheetName);

            return CDA.CDACXRate(parms, bc.book.serverProvider, bc.book, bc.book.htCDA);
        }

        /// <summary>
        /// Worksheet function for an exchange rate with exactly six arguments and no dimension
        /// tuples. The XRate case has no entry in the conversion switch, so its parms are only
        /// copied.
        /// </summary>
        public double CDAXRate
            (
            String cube, 
            String rateType,
            String fromCurrency,
            String toCurrency,
            String analysisMember,
            String timeMember
            )
        {
            String worksheetName;
            BookController bc = getBookControllerFromCaller(out worksheetName, true);
            // If CDA Cache is invalid return NaN
            if (bc == null)
            {
                return double.NaN;
            }
            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return double.NaN;
            }

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            String[] parms = convertCDAParms(new ArrayList(new String[] { cube, rateType, fromCurrency, toCurrency, analysisMember, timeMember })
                , CDACacheType.XRate);
            object retVal = CDAAll(parms, CDACacheType.XRate, bc); // Initialize Cache if not already done
            // Extract value from CDA Cache if exists
            if (retVal != null && retVal is double)
                return (double)retVal;

            //
            // Call the server directly if not in the CDA Cache ( or something has changed since the last
            // query was processed
            //
            bc.handleCDAFailure(worksheetName);

            return CDA.CDAXRate(parms, bc.book.serverProvider, bc.book, bc.book.htCDA);
        }

        /// <summary>
        /// Worksheet function for a member property value. It returns "" on a missing controller or
        /// login.
        /// </summary>
        public String CDAProperty(String resultsModel, String dimension, String member, String propertyName)
        {
            String worksheetName;
            BookController bc = getBookControllerFromCaller(out worksheetName, true);
            // If CDA Cache is invalid return empty
            if (bc == null)
            {
                return "";
            }

            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return "";
            }

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            String[] parms = convertCDAParms(new ArrayList(new String[] { resultsModel, dimension, member, propertyName })
                , CDACacheType.Property);
            object retVal = CDAAll(parms, CDACacheType.Property, bc); // Initialize Cache if not already done
            // Extract value from CDA Cache if exists
            if (retVal != null && retVal is String)
                return (String)retVal;

            //
            // Call the server directly if not in the CDA Cache ( or something has changed since the last
            // query was processed
            //
            bc.handleCDAFailure(worksheetName);

            return CDA.CDAProperty(parms, bc.book.serverProvider, bc.book, bc.book.htCDA);
        }

        /// <summary>
        /// Worksheet function for comment text. Thread and reply indexes are passed to the server
        /// unchanged, as strings.
        /// </summary>
        public String CDAComment
            (
            String resultsModel, 
            int threadIndex, 
            int replyIndex,
            String informationType,
            String[] dimensionMemberTuples
            )
        {
            String worksheetName;
            BookController bc = getBookControllerFromCaller(out worksheetName, true);
            // If CDA Cache is invalid return empty
            if (bc == null)
            {
                return "";
            }
            //
            // This happens if a workbook has been opened but the server has not been connected( no server logon ).
            //
            if (bc.book == null
                || bc.book.serverProvider == null
                || !bc.book.serverProvider.isLoggedIn())
            {
                return "";
            }
            int threadIndexServer = threadIndex;
            int replyIndexServer = replyIndex;

            //
            // User defined functions don't have to use a CDACache.  If one is not found a straight query
            // will be done.  The more tuples the function has the better off caching is.
            //
            ArrayList arrayList = new ArrayList();
            arrayList.Add(resultsModel);
            arrayList.Add(threadIndexServer.ToString());
            arrayList.Add(replyIndexServer.ToString());
            arrayList.Add(informationType);
            if (dimensionMemberTuples != null && dimensionMemberTuples.Length > 0)
            arrayList.AddRange(dimensionMemberTuples);
            // The controller is passed only on this conversion, so the comment parms get their
            // missing dimensions filled from the cube. The direct query and cache key then both
            // use the completed array.
            String[] parms = convertCDAParms(arrayList, CDACacheType.Comment, bc);

            object retVal = CDAAll(parms, CDACacheType.Comment, bc, worksheetName); // Initialize Cache if not already done
            // Extract value from CDA Cache if exists
            if (retVal != null && retVal is System.String)
                return (String)retVal;

            //
            // Call the server directly if not in the CDA Cache ( or something has changed since the last
            // query was processed
            //
            bc.handleCDAFailure(worksheetName);

            // Comments are the only direct query that also needs the book's report ID.
            return CDA.CDAComment(parms
                , bc.book.serverProvider
                , bc.book
                , bc.book.htCDA
                , bc.book.reportID);
        }
    }

}
