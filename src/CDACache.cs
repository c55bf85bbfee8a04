/*
 * Holds one CDA query together with the worksheet function name and the worksheet it belongs to,
 * chosen by a cache type. The constructor maps each CDACacheType to a concrete query type, built
 * from the same server provider, cube provider and hashtable, and to the matching method-name
 * constant in View.Constants. The fields are set only in the constructor and exposed through
 * read-only properties, so an entry does not change after it is created.
 */
namespace PririTor
{
    using System.Collections;

    using Model = Com.Sas.Ses.OfficeIntegration.Model;
    using Com.Sas.Ses.OfficeIntegration.Model;
    using View = Com.Sas.Ses.OfficeIntegration.View;

    //-------------------------------------------------------------------------------------------
    // 4 May 2012 - see 32150820  - AddIn should consolidate CDA* function calls against an SS
    //
    // CDACache - used to track a CDA* function cache; tracks the method to call, the
    //      query object that holds the SS, CP, and data arrays
    //
    //-------------------------------------------------------------------------------------------
    //
    // module  CDACache
    public class CDACache
    {
        /// <summary>
        /// Built in the constructor from sp, cp and htCDA; which CDABaseQuery subclass it holds
        /// depends on the cache type.
        /// </summary>
        private Model.CDABaseQuery             _cdaQuery;
        private CDACacheType                   _cacheType;
        /// <summary>
        /// Worksheet function name taken from View.Constants, kept in step with the query type
        /// chosen beside it.
        /// </summary>
        private string                         _functionName;
        /// <summary>
        /// Stored as passed; the constructor does not check it.
        /// </summary>
        private string                         _worksheetName;

        //------------------------------------------------------------ properties ------------------------------------------------------------
        public Model.CDABaseQuery cdaQuery
        {
            get { return _cdaQuery; }
        }

        public CDACacheType cacheType
        {
            get { return _cacheType; }
        }

        public string functionName
        {
            get {return _functionName;}
        }

        public string worksheetName 
        {
            get {return _worksheetName;}
        }

        //------------------------------------------------------------ constructor ------------------------------------------------------------
        public CDACache(CDACacheType type, Model.ServerProviderInterface sp, Model.CubeProviderInterface cp, Hashtable htCDA,
                        string worksheetName, int reportID)
        {
            // Each type is tested in turn; a type that matches no branch leaves _cdaQuery and
            // _functionName null, while _cacheType and _worksheetName are still set below.
            if (type == CDACacheType.Get)
            {
                _cdaQuery                            = new Model.CDAGetQuery(sp, cp, htCDA);
                _functionName                        = View.Constants.FMSConstantCDAGetMethodName;
            }            
            else if (type == CDACacheType.Description)
            {
                _cdaQuery                            = new Model.CDADescQuery(sp, cp, htCDA);
                _functionName                        = View.Constants.FMSConstantCDADescMethodName;
            } 
            else if (type == CDACacheType.Name)
            {
                _cdaQuery                            = new Model.CDANameQuery(sp, cp, htCDA);
                _functionName                        = View.Constants.FMSConstantCDANameMethodName;
            } 
            else if (type == CDACacheType.Property)
            {
                _cdaQuery                            = new Model.CDAPropertyQuery(sp, cp, htCDA);
                _functionName                        = View.Constants.FMSConstantCDAPropertyMethodName;
            } 
            else if (type == CDACacheType.Rate)
            {
                _cdaQuery                            = new Model.CDARateQuery(sp, cp, htCDA);
                _functionName                        = View.Constants.FMSConstantCDARateMethodName;
            }
            else if (type == CDACacheType.XRate)
            {
                _cdaQuery                            = new Model.CDAXRateQuery(sp, cp, htCDA);
                _functionName                        = View.Constants.FMSConstantCDAXRateMethodName;
            }
            else if (type == CDACacheType.CXRate)
            {
                _cdaQuery                            = new Model.CDACXRateQuery(sp, cp, htCDA);
                _functionName                        = View.Constants.FMSConstantCDACXRateMethodName;
            }
            else if (type == CDACacheType.Comment)
            {
                // Comment is the only type whose query receives reportID; every other branch
                // ignores that argument.
                _cdaQuery                            = new Model.CDACommentQuery(sp, cp, htCDA, reportID);
                _functionName                        = View.Constants.FMSConstantCDACommentMethodName;
            }
            // Assigned after the chain so these two fields are set whichever branch ran.
            _cacheType                               = type;
            _worksheetName                           = worksheetName;                
        }

    }
}
