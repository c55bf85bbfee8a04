/*
 * Declares the private delegate types of TableController, an XML-serializable record of a table
 * server's connection details, a store that keeps strings in columns of a hidden worksheet named
 * "TableServerData" in an Excel workbook, and a write-back response handler that sorts
 * preprocessing results into success and failure lists. ExcelStorage sends every read and write
 * through one GenericHiddenWorkSheet bound to that sheet name. Its store and retrieve catch
 * exceptions, trace them and report the outcome as a Boolean rather than throwing. The handler
 * lets the base class process each result first, then records the result, so callers can later ask
 * whether any preprocessing failed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using Excel = Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace PririTor
{
    public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface,
            CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface,
            TableEventInterface, FilterSelectorHelperInterface
    {

        /// <summary>
        /// Delegate types for opening the wizard, selector, members, properties, spread and
        /// rank-filter forms; each signature carries the data that form is shown with.
        /// </summary>
        private delegate void showWizardForm(CalculatedMemberData cmd);

        private delegate void showSelectorForm(Form form, CellSelectorData cmd);

        private delegate void showMembersForm(CalculatedMemberData cmd);

        private delegate void showPropertiesForm(CalculatedMemberData cmd);

        private delegate void showSpreadDialog(SpreadItem si, SpreadOptions currentSpreadOptions, String sourceStr, String destStr, String weightStr);

        private delegate void ShowRankFilter(Boolean isFilter, DataFilterUserInfo dfInfo);
    }


    /// <summary>
    /// Each property maps to an XML attribute of the same lowercase name, so an instance
    /// round-trips through XmlSerializer as one element with four attributes.
    /// </summary>
    public class TableServerInfo
    { 
        private String _userContext;
        private String _machine;
        private Boolean _secure;
        private int _port;

        [XmlAttribute(AttributeName = "userContext")]
        public String userContext
        {
            get { return _userContext; }
            set{ _userContext = value;} 
        }


        [XmlAttribute(AttributeName = "machine")]
        public String machine
        {
            get { return _machine; }
            set { _machine = value; }
        }

        [XmlAttribute(AttributeName = "secure")]
        public Boolean secure
        {
            get { return _secure; }
            set { _secure = value; }
        }

        [XmlAttribute(AttributeName = "port")]
        public int port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances when
        /// deserializing.
        /// </summary>
        public TableServerInfo() { }

        /// <summary>
        /// The parameter order (userContext, secure, machine, port) differs from the field order,
        /// so positional callers must follow this signature.
        /// </summary>
        public TableServerInfo(String userContext, Boolean secure, String machine, int port)
        {
            _userContext = userContext;
            _secure = secure;
            _machine = machine;
            _port = port;
        }

    }

    public class ExcelStorage
    {

        /// <summary>
        /// Every instance uses this fixed name, so all ExcelStorage objects on the same workbook
        /// read and write the same hidden sheet.
        /// </summary>
        private const String HIDDENSHEETNAME = "TableServerData";

        private GenericHiddenWorkSheet _ghw = null;

        public ExcelStorage(Excel.Workbook wb, Boolean createSheet)
        {
            _ghw = new GenericHiddenWorkSheet(wb, HIDDENSHEETNAME);
            if (createSheet)
            {

                // Deleting first means a store created with createSheet true starts from an empty
                // sheet and never keeps data from an earlier save; with false, the instance
                // attaches to whatever sheet already exists.
                this.destroy();
                _ghw.createSheet();
               
            }
        }


        /// <summary>
        /// Returns true only when writeString completes without throwing; any exception is traced
        /// and turned into false, so callers must check the result.
        /// </summary>
        public Boolean store(String s, int columnNumber)
        {
            Boolean ok = false;

            try
            {

                int lastRow = -1;

                // The last row and the count written are used only in the debug message below.
                int numberWritten = _ghw.writeString(columnNumber, s, out lastRow, false);

                
                Global.DebugMessage("Data, Last Column: " + lastRow
                                                + ", Number of Cells: " + numberWritten + "  " + s,
                                                Global.DebugMessageLevel.HIGH);

                ok = true;
            }
            catch (Exception e)
            {
                Global.TraceException(e, String.Empty, Global.DebugMessageLevel.OFF);
            }

            return ok;

        }

        /// <summary>
        /// On success, s holds the column's cell contents joined into one string; on any exception,
        /// s is null and the result is false.
        /// </summary>
        public Boolean retrieve(int columnNumber, out String s)
        {
            Boolean ok = false;
            s = null;
            try
            {

                int lastRowRead = -1;
                s = _ghw.ConcatenatedColumnString(columnNumber, true, out lastRowRead,false);
                ok = true;
                Global.DebugMessage("ExcelStorage:retrieve  == " + s, Global.DebugMessageLevel.HIGH);

            }
            catch (Exception e)
            {
                // Resetting s here stops a partly assigned value from escaping after a failure.
                s = null;
                Global.TraceException(e, String.Empty, Global.DebugMessageLevel.OFF);
            }

            return ok;

        }

        public Boolean exists()
        {
            return _ghw.Exists;
        }

        /// <summary>
        /// Does nothing when the sheet is absent, so the constructor can call it before createSheet
        /// even on a workbook without the sheet.
        /// </summary>
        public void destroy() {
            if ((_ghw != null) && (_ghw.Exists)) {
                _ghw.Delete();
            }

        }
    }


    /// <summary>
    /// This handler will extract out the preprocessing failure cases for further processing.
    /// </summary>
    public class UnassignWriteBackResponseHandler : WriteBackResponseHandler 
    {
        #region Data Members
      
        /// <summary>
        /// The true key collects results equal to PREPROCESS_SUCCESS and the false key collects
        /// every other code; each list is created on first use.
        /// </summary>
        private Dictionary<Boolean, List<CommonUtils.WriteBackReturn>> preprocessDict;
        
        #endregion

        #region Constructors

        public UnassignWriteBackResponseHandler() : base()
        {
            preprocessDict = new Dictionary<Boolean, List<CommonUtils.WriteBackReturn>>();
        }

        #endregion

        #region Member Access Functions

        /// <summary>
        /// Checks the preprocess diction and find if there is any antry in the Failure case.
        /// </summary>
        public bool atLeastOnePreprocessingFailure()
        {
            // Each guard returns false when no failure has been recorded yet, for example before
            // any result arrives.
            if (null == preprocessDict)
                return false;

            if (false == preprocessDict.ContainsKey(false))
                return false;
            if (null == preprocessDict[false])
                return false;

            return preprocessDict[false].Count > 0;
        }

        #endregion
        
        #region Overridden Functions

        public override void processPreprocessingFailure(Crossing keyedInCrossing, CommonUtils.WriteBackReturn wbr)
        {
            base.processPreprocessingFailure(keyedInCrossing, wbr);
            
            List<CommonUtils.WriteBackReturn> aList = null;
            // Only the exact PREPROCESS_SUCCESS value counts as success; any other WriteBackReturn
            // goes to the false bucket, so two successes and one other code give true=[2 entries],
            // false=[1 entry].
            if (wbr == CommonUtils.WriteBackReturn.PREPROCESS_SUCCESS)
            {
                if (false == preprocessDict.ContainsKey(true))
                {
                    aList = new List<CommonUtils.WriteBackReturn>();
                    preprocessDict.Add(true, aList);
                }
                else
                {
                    aList = preprocessDict[true];
                }
            }
            else
            {
                if (false == preprocessDict.ContainsKey(false))
                {
                    aList = new List<CommonUtils.WriteBackReturn>();
                    preprocessDict.Add(false, aList);
                }
                else
                {
                    aList = preprocessDict[false];
                }
            }

            // Both branches assign aList, so the result is always recorded in exactly one bucket.
            aList.Add(wbr);

        }

        #endregion
    
    }

}
