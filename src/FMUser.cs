/*
 * Snapshots the logged-in user's budget-session settings from the add-in's BookController at
 * construction and exposes them as read-only COM properties. The constructor resets the data
 * fields to defaults. It then fills them only when the add-in reports a login and a controller
 * exists. UserName retries its server lookup lazily while it is null. getUserId reads a user id
 * from an XML response whose request is built from the add-in URL and UserContext.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    [ClassInterfaceAttribute(ClassInterfaceType.None), ComVisibleAttribute(true)]
    [Guid("452A9DA4-76C5-4c13-9660-15421FE05002")]
    public class FMUser : _FMUser
    {
        // Private Variables
        FMAddIn _addin;
		private string _userId;
		private string _userName;
        private int _formId;
        private int _formSetId;
        private string _formSetName;
        private int _formTemplateId;
        private FMAddIn.fmBudgetMode _budgetMode;
        private string _workflowMethod;
        private string _lockName;
        /// <summary>
        /// Holds a currency Code; a single space when no writeback currency is set or the lookup
        /// fails; null when the constructor skips the user branch.
        /// </summary>
        private string _writebackCurrencyCode;
        private bool _readOnly;
        /// <summary>
        /// Empty unless logged in with a controller, in which case it holds a fixed marker string
        /// that getUserId sends as the session id.
        /// </summary>
        private string _userContext;
        private BookController _bc;

        public FMUser(FMAddIn addin)
        {
            //  Set References
            _addin = addin;
            // Read once here; a null BookController leaves every data field at its reset value.
            _bc = _addin.BookController;

            //  Reset Values
            _userName = null;
            _userId = null;
            _formId = 0;
            _formSetId = 0;
            _formSetName = "";
            _formTemplateId = 0;
            _budgetMode = FMAddIn.fmBudgetMode.None;
            _workflowMethod = null;
            _lockName = null;
            _writebackCurrencyCode = null;
            _readOnly = false;
            _userContext = "";

            if (_addin.IsLoggedIn && _bc != null)
            {
                _userContext = "NoLongerValid";

                if (_bc.user != null)
                {
                    // A missing budget keeps the form ids at 0, budget mode None and workflow
                    // null, while the lock, currency and read-only values below are still read.
                    if (_bc.user.budget != null)
                    {
                        _formId = _bc.user.budget.formId;
                        _formSetId = _bc.user.budget.formSetId;
                        _formSetName = _bc.user.budget.formSetName;
                        _formTemplateId = _bc.user.budget.formTemplateId;
                        // Any budget not in create mode counts as Entry; None remains only when
                        // there is no budget.
                        _budgetMode = _bc.user.budget.isModeCreate() ? FMAddIn.fmBudgetMode.Create : FMAddIn.fmBudgetMode.Entry;
                        _workflowMethod = _bc.user.budget.workflowMethod;
                    }
                    _lockName = _bc.user.lockName;
                    try
                    {
                        // Is WB Currency Set?
                        if (_bc.user.writebackCurrency > 0)
                        {
                            // Looks up the currency member in the first cube from getCubes(true)
                            // and takes its Code; any exception along this chain falls to the
                            // catch, which stores a single space.
                            _writebackCurrencyCode =
							    ((MetaDataEntity)( _addin.BookController.book.getCubes(true)[0].getCurrencyHierarchy().getMember(_bc.user.writebackCurrency) )).Code;
                        } else
                        {
                            // A writeback currency of zero or below counts as not set and stores a
                            // single space rather than null.
                            _writebackCurrencyCode = " ";
                        }
                    }
                    catch (Exception e)
                    {
                        _writebackCurrencyCode = " ";
                        Global.DebugMessage("FMUser: WriteBackCurrency not set.", Global.DebugMessageLevel.USER_LEVEL_LOW);
                        Global.TraceException(e, string.Empty, Global.DebugMessageLevel.USER_LEVEL);
                    }
                    _readOnly = _bc.user.readOnly;
                }
                // Read even when _bc.user is null, so the lazy lookup in UserName is reached only
                // when this returns null or the constructor skipped this block.
                _userName = _bc.book.serverProvider.getUserId();
            }
        }

		/// <summary>
		/// Keeps the id attribute of the last USER element in the response, since each match
		/// overwrites _userId; on any exception it only logs, leaving _userId unchanged.
		/// </summary>
		public void getUserId()
		{
            try
            {
                string sessionURL = _addin.URL + @"/SASStoredProcess/do?saspfs_sessionid=" + UserContext +
                    @"&_program=//Solutions/Application%20SAS%20Code/getUserId";
                XmlTextReader reader = new XmlTextReader(sessionURL);
                // A null resolver stops the reader from fetching external DTDs or entities
                // referenced by the response.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    if (nType == XmlNodeType.Element && reader.Name == "USER")
                    {
                        _userId = reader.GetAttribute("id");
                    }
                }
                reader.Close();
            }
            catch
            {
                Global.DebugMessage("FMUser: UserId could not be retriebed. \"GetUserId\" Stored Process not found.", Global.DebugMessageLevel.USER_LEVEL);
            }
		}

		//  ------------------------------
		//  Properties
		public string UserName
		{
			get
			{
				// Retries only while the name is null and the add-in is logged in; a failure is
				// swallowed and leaves null, so the next read tries again.
				if (_userName == null)
				{
					if (_addin.IsLoggedIn)
					{
						try
						{
							_userName = _bc.book.serverProvider.getUserId();
						}
						catch { }
					}
				}
				return _userName;
			}
		}
        public string UserId
        {
            get
            {
                if (_userId == null)
                {
                    if (_addin.IsLoggedIn)
                    {
                        try
                        {
                            // When the add-in is logged in and getUserId has not filled the id,
                            // the property returns this fixed marker; when logged out it returns
                            // null.
                            _userId = "NoLongerUsed";
                        }
                        catch { }
                    }
                }
                return _userId;
            }
        }
        public int FormId
        {
            get
            {
                return _formId;
            }
        }
        public int FormSetId
        {
            get
            {
                return _formSetId;
            }
        }
        public string FormSetName
        {
            get
            {
                return _formSetName;
            }
        }
        public int FormTemplateId
        {
            get
            {
                return _formTemplateId;
            }
        }
        public FMAddIn.fmBudgetMode BudgetMode
        {
            get
            {
                return _budgetMode;
            }
        }
        public string WorkflowMethod
        {
            get
            {
                return _workflowMethod;
            }
        }
        public string LockName
        {
            get
            {
                return _lockName;
            }
        }
        public string WritebackCurrencyCode
        {
            get
            {
                return _writebackCurrencyCode;
            }
        }
        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
        }
        public string UserContext
        {
            get
            {
                return _userContext;
            }
        }
    }
}
