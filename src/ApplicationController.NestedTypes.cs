/*
 * Nested helper types and shared routines for the add-in's ApplicationController.
 * BookControllerManager keeps BookController objects in insertion order. Two OfflineStorage back
 * ends save a DataSet as XML, either in per-user isolated storage or in a hidden worksheet. A
 * background loop keeps calling CloseLastWorkbook until its shared CLWData says stop. LockBundle
 * counts nested form locks per form, so only the last release unlocks on the server, and
 * MemberLabelsController writes member names into consecutive cells. The rest maps Excel error
 * codes, swaps the COM message filter around SOAP responses, gives a fixed logged-off client
 * state, and finds and opens a culture-specific compiled help file.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using office = Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using SAS.Shared.MSOffice;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using System.Runtime.InteropServices;


namespace PririTor
{
    public partial class ApplicationController : IApplicationController, QueryEventInterface, SOAPServiceInterface, WritebackTimerInterface
    {

        public delegate void ApplicationControllerEventLogonBookControllerHandler(BookController bc);

        /// <summary>
        /// Static, so this flag and the show-details workbook fields below are shared by every
        /// ApplicationController instance in the process.
        /// </summary>
        public static bool suppressCalculateFull = false;
        public static InvokeForm _invokeForm = null;
        /// <summary>
        /// Used as a set of menu item tags: each key maps to true, so lookups only test whether a
        /// tag is present. A duplicate key here would make the static initializer throw when the
        /// type loads.
        /// </summary>
        public static readonly Dictionary<string, bool> DictParentMenuTag = new Dictionary<string, bool>() { { Constants.FMSMenuItemRMBEditTag, true }, { Constants.FMSMenuItemRMBMembersTag, true }, { Constants.FMSMenuItemRMBToolsTag, true }, { Constants.FMSMenuItemSortAscendingTag, true }, { Constants.FMSMenuItemSortDescendingTag, true }, { Constants.FMSMenuItemSortNoneTag, true }, { Constants.FMSMenuItemSortTag, true }, { Constants.FMSMenuItemSaveSupplementalTableTag, true }, { Constants.FMSMenuItemRMBDetailstag, true }, { Constants.FMSMenuItemDrillDowntag, true }, { Constants.FMSMenuItemDrillUptag, true }, { Constants.FMSMenuItemExpandtag, true }, { Constants.FMSMenuItemExpandAlltag, true }, { Constants.FMSMenuItemCollapsetag, true } };
        static public Microsoft.Office.Interop.Excel.Workbook _showDetailsWB = null;
        public static string _showDetailsWBName = string.Empty;
        public static int _nShowDetailsWS = 0;
        /// <summary>
        /// Starts as true. Nothing in this file changes it.
        /// </summary>
        private static bool _processOnlyCellsWithConstants = true;
        internal static string slicerNameToExemptFromDelete = null;

        #region | Common Methods for all cases |

        /// <summary>
        /// Returns 30 when the workbook's name ends with the Excel 2003 file-format suffix or the
        /// running Excel is 2003, and 255 otherwise. So an old-format workbook opened in a newer
        /// Excel still gets 30.
        /// </summary>
        public static int getWorkbookMaxFormulaParams(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            if (wb.Name.EndsWith(Constants.Excel2003_FileFormat) || (OfficeEnvironment.Excel.Version == OfficeVersion.Office2003))
            {
                return 30;
            }
            else
            {
                return 255;
            }
        }

        /// <summary>
        /// Maps the seven integer cell values listed below to XlCVError members and returns true.
        /// Any other value returns false and leaves terr at xlErrNull, so callers must check the
        /// result before using terr.
        /// </summary>
        private bool getCvErr(int cellValue, out XlCVError terr)
        {
            bool retStatus = true;
            terr = XlCVError.xlErrNull;  //initialized the value
            switch (cellValue)
            {
                case -2146826288:
                    terr = XlCVError.xlErrNull;
                    break;

                case -2146826281:
                    terr = XlCVError.xlErrDiv0;
                    break;

                case -2146826273:
                    terr = XlCVError.xlErrValue;
                    break;

                case -2146826265:
                    terr = XlCVError.xlErrRef;
                    break;

                case -2146826259:
                    terr = XlCVError.xlErrName;
                    break;

                case -2146826252:
                    terr = XlCVError.xlErrNum;
                    break;

                case -2146826246:
                    terr = XlCVError.xlErrNA;
                    break;

                default:
                    retStatus = false;
                    break;
            }
            return retStatus;
        }

        private void _GetApplicationInfo()
        {
            try
            {
                // The language settings are read through Reflector by property name, not through
                // typed interop. The install and UI LCIDs come from the same LanguageID property
                // with different MsoAppLanguageID arguments.
                object oLangSet = Reflector.GetProp(applicationExcel, "LanguageSettings");
                m_AppInstallLCID = (int)Reflector.GetProp(oLangSet, "LanguageID", MsoAppLanguageID.msoLanguageIDInstall);
                m_AppUserInterfaceLCID = (int)Reflector.GetProp(oLangSet, "LanguageID", MsoAppLanguageID.msoLanguageIDUI);
            }
            catch (System.Exception ex)
            {
                // On failure both LCID fields keep whatever values they already had.
                Global.TraceException(ex, "ApplicationController._GetApplicationInfo", Global.DebugMessageLevel.MinimumLogging);
            }
        }

        void _InitReflector() //should be called right after creation
        {
            // Sets the culture that later late-bound Reflector calls use, such as those in
            // _GetApplicationInfo.
            Reflector.DefaultCulture = SAS.FM.Common.Addin.ReflectorDefaultCulture;
        }

        #endregion

        #region | SOAP Implementation | SOAPServiceInterface

        /// <summary>
        /// Registers a zero filter through CoRegisterMessageFilter and returns the previous filter
        /// boxed as a long. That value is the token postSOAPResponse later puts back. On an
        /// exception it returns null, and postSOAPResponse then does nothing.
        /// </summary>
        public object preSOAPResponse()
        {
            try
            {
                //Need to keep track of msgFitler in order to replce it when done
                long oldFilter;
                int retcode;
                long newFilter = 0;
                // The return code is stored but not checked. Only the out value matters to the
                // caller.
                retcode = CoRegisterMessageFilter(newFilter, out oldFilter);
                return oldFilter;
            }
            catch (System.Exception ex)
            {
                Global.TraceException(ex);
            }
            return null;
        }

        public void postSOAPResponse(object o)
        {
            try
            {
                // Only a boxed long, as produced by preSOAPResponse, is accepted. A null or any
                // other type skips the restore.
                if (o != null && o is long)
                {
                    long oldFilter = (long)o;
                    // Re-registers the saved filter. The out argument reuses the same variable
                    // because the filter it replaces is not needed.
                    CoRegisterMessageFilter(oldFilter, out oldFilter);
                }
            }
            catch (System.Exception ex)
            {
                Global.TraceException(ex);
            }
        }

        #endregion

        #region | Query Interface |

        //Query events cannot change the selection of the worksheet or they get trapped in an endless loop

        public object preQueryExecute()
        {
            // Returns a boxed false as the token for postQueryExecute, which ignores it.
            return false;
        }

        public void postQueryExecute(object o)
        {

        }

        #endregion

        /// <summary>
        /// Closes the open comment form, if there is one, and drops the reference either way, so a
        /// later call finds nothing to close.
        /// </summary>
        private void closeCommentWindow()
        {
            if (_commentController != null)
            {
                _commentController.close();
            }
            _commentController = null;
        }

        /// <summary>
        /// Only clears the reference and does not call close, because here the form has already
        /// closed itself.
        /// </summary>
        public void cellCommentFormClosed()
        {
            _commentController = null;
        }

        /// <summary>
        /// Holds every BookController in the order added. Duplicates are allowed, because Add does
        /// not check Contains.
        /// </summary>
        public class BookControllerManager
        {
            ArrayList _alBc = null;  //used to keep the order of the things inserted

            //Don't want to make the user have to worry about this list getting changed outside of this constructor
            public System.Collections.ArrayList BookControllers
            {
                // Returns a shallow copy, so callers may add to or remove from the result without
                // changing the manager's list. The BookController objects themselves are shared.
                get { return (System.Collections.ArrayList)_alBc.Clone(); }
            }

            public int Count
            {
                get { return _alBc.Count; }
            }

            public BookControllerManager()
            {
                _alBc = new System.Collections.ArrayList();
            }

            public void Add(BookController bc)
            {
                _alBc.Add(bc);
            }

            public void Remove(BookController bc)
            {
                // ArrayList.Remove drops only the first matching entry and does nothing if the
                // controller is absent.
                _alBc.Remove(bc);
            }

            public bool Contains(BookController bc)
            {
                return _alBc.Contains(bc);
            }

            /// <summary>
            /// Linear search in insertion order. It returns the first controller whose workbook
            /// Equals wb, or null when none matches.
            /// </summary>
            public BookController FindController(Microsoft.Office.Interop.Excel.Workbook wb)
            {
                foreach (BookController bc in _alBc)
                {
                    if (bc.workbook.Equals(wb))
                    {
                        return bc;
                    }
                }
                return null;
            }
        }

        #region | OfflineStorage Implementations |

        //Places the collection of data into the isolated storage
        public class IsolatedFileStore : Com.Sas.Ses.OfficeIntegration.Model.OfflineStorage
        {
            /// <summary>
            /// Appended to the name given to the constructor to form the file name inside the
            /// store. For example, a name "Book1" gives "Book1.FM_LDMData.xml".
            /// </summary>
            static private string LDM_SUFFIX = ".FM_LDMData.xml";

            string _strFilename;

            /// <summary>
            /// With createSheet true, any existing file of that name is deleted first, so a new
            /// store starts empty.
            /// </summary>
            public IsolatedFileStore(string filename, bool createSheet)
                : base()
            {
                _strFilename = filename;
                if (createSheet)  //for this implementation destroys the sheet on recreation
                {
                    if (offlineStorageExists()) destroy();
                }
            }

            /// <summary>
            /// Writes the DataSet with its schema inline into the user store of this assembly and
            /// returns true only if the write finished.
            /// </summary>
            public bool saveToOfflineStorage(DataSet ldds)
            {
                bool success = false;
                IsolatedStorageFileStream filestr = null;
                IsolatedStorageFile store = null;
                Global.DebugMessage("Before save, dataset haschanges: " + ldds.HasChanges().ToString(), Global.DebugMessageLevel.DetailLogging);
                try
                {
                    store = IsolatedStorageFile.GetUserStoreForAssembly();
                    // FileMode.Create overwrites an existing file, so each save replaces the whole
                    // previous snapshot.
                    filestr = new IsolatedStorageFileStream(_strFilename + LDM_SUFFIX, FileMode.Create, FileAccess.Write, store);
                    ldds.WriteXml(filestr, XmlWriteMode.WriteSchema);
                    // AcceptChanges runs only after WriteXml succeeded. After a failed write the
                    // DataSet keeps its pending changes and HasChanges stays true.
                    ldds.AcceptChanges();
                    Global.DebugMessage("After save, dataset haschanges: " + ldds.HasChanges().ToString(), Global.DebugMessageLevel.DetailLogging);
                    success = true;
                }
                catch (System.Exception ex)
                {
                    Global.TraceException(ex);
                }
                finally
                {
                    // Closed in finally so the file handle and store are released even when
                    // writing throws.
                    if (filestr != null)
                        filestr.Close();
                    if (store != null)
                        store.Dispose();
                }
                return success;
            }

            /// <summary>
            /// Loads the saved XML into ldds and returns false, after logging, if the file is
            /// missing or unreadable. The load time is logged either way.
            /// </summary>
            public bool retrieveFromOfflineStorage(DataSet ldds)
            {
                bool success = true;

                PerfTimer pt = new PerfTimer("{0} seconds was spent loading the offline data into memory.");
                pt.start();

                IsolatedStorageFileStream filestr = null;
                IsolatedStorageFile store = null;
                try
                {
                    store = IsolatedStorageFile.GetUserStoreForAssembly();
                    // FileMode.Open throws when the file does not exist. That lands in the catch,
                    // which turns it into a false result.
                    filestr = new IsolatedStorageFileStream(_strFilename + LDM_SUFFIX, FileMode.Open, store);
                    // ReadXml reads the inline schema written by saveToOfflineStorage together
                    // with the rows.
                    ldds.ReadXml(filestr);
                }
                catch (System.Exception ex)
                {
                    success = false;
                    Global.TraceException(ex);
                }
                finally
                {
                    if (filestr != null)
                        filestr.Close();
                    if (store != null)
                        store.Dispose();
                }

                pt.end();
                // Passes a detail log level and the number 100 to PerfTimer.display.
                pt.display(Global.DebugMessageLevel.DetailLogging, 100);

                return success;
            }

            /// <summary>
            /// Opens the store only to list file names that match the full file name, then releases
            /// it. Any match means the file exists.
            /// </summary>
            public bool offlineStorageExists()
            {
                bool exists = false;
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
                string[] names = store.GetFileNames(_strFilename + LDM_SUFFIX);
                store.Close();
                store.Dispose();
                if (names.Length > 0)
                    exists = true;
                Global.DebugMessage("Local storage file " + ((exists) ? "exists." : "does not exist."), Global.DebugMessageLevel.DetailLogging);
                return exists;
            }

            //Removes the collection of data from isolated storage
            public void destroy()
            {
                // Checks first because DeleteFile throws on a file that is not there. That check
                // opens the store a second time.
                if (offlineStorageExists())
                {
                    IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
                    store.DeleteFile(_strFilename + LDM_SUFFIX);
                    store.Close();
                    store.Dispose();
                }
            }
        }

        //Places the collection of data into a hidden worksheet
        public class ExcelWorksheetStore : OfflineStorage
        {
            /// <summary>
            /// Sheet name handed to GenericHiddenWorkSheet. Both saving and loading address the
            /// sheet through this name.
            /// </summary>
            const string OFFLINESHEETNAME = "OfflineData";
            GenericHiddenWorkSheet _ghw;

            /// <summary>
            /// With createSheet true, any existing sheet is deleted and a fresh one created.
            /// Otherwise the existing sheet is used as is.
            /// </summary>
            public ExcelWorksheetStore(Microsoft.Office.Interop.Excel.Workbook wb, bool createSheet)
                : base()
            {
                _ghw = new SAS.FM.Common.GenericHiddenWorkSheet(wb, OFFLINESHEETNAME);
                if (createSheet)  //for this implementation destroys the sheet on recreation
                {
                    destroy();
                    _ghw.createSheet();
                }
            }

            /// <summary>
            /// Lays the data out across columns of the hidden sheet: the schema starts in column 1,
            /// and the data starts in the column after the schema's last one. For example, a schema
            /// spread over columns 1–3 gives colEnd 3, so the data begins at column 4.
            /// </summary>
            public bool saveToOfflineStorage(DataSet ldds)
            {
                bool success = false;
                try
                {
                    int colEnd = -1;
                    int numCells = 0;

                    string schema = ldds.GetXmlSchema();
                    // Carriage returns are stripped from the XML before writeString stores it in
                    // cells.
                    schema = schema.Replace(Constants.Character_CR, "");
                    numCells = _ghw.writeString(1, schema, out colEnd);
                    Global.DebugMessage("Schema, Last Column: " + colEnd + ", Number of Cells: " + numCells, Global.DebugMessageLevel.DetailLogging);

                    string data = ldds.GetXml();
                    data = data.Replace(Constants.Character_CR, "");
                    // This start column is what retrieveFromOfflineStorage rebuilds from colEnd,
                    // so the two methods must keep the same layout.
                    int colStart = colEnd + 1;
                    numCells = _ghw.writeString(colStart, data, out colEnd);
                    Global.DebugMessage("Data, Last Column: " + colEnd + ", Number of Cells: " + numCells, Global.DebugMessageLevel.DetailLogging);
                    success = true;
                }
                catch (System.Exception ex)
                {
                    Global.TraceException(ex);
                }
                return success;
            }

            /// <summary>
            /// Has no catch, so a missing sheet or bad XML throws to the caller. When it returns,
            /// the result is always true.
            /// </summary>
            public bool retrieveFromOfflineStorage(DataSet ldds)
            {
                bool success = true;

                int colEnd = -1;
                Global.DebugMessage("Schema==" + colEnd + "===", Global.DebugMessageLevel.DetailLogging);
                // Joins the schema cells starting at column 1. colEnd comes back as the schema's
                // last column, which places the data that follows.
                string schema = _ghw.ConcatenatedColumnString(1, true, out colEnd);

                Global.DebugMessage("Data==" + colEnd + "===", Global.DebugMessageLevel.DetailLogging);
                int colStart = colEnd + 1;
                string data = _ghw.ConcatenatedColumnString(colStart, true, out colEnd);

                Global.DebugMessage("Getting ready to load offline XML schema...", Global.DebugMessageLevel.DetailLogging);
                StringReader sr = new StringReader(schema);
                // The schema is loaded before the data so the tables and column types exist when
                // ReadXml fills them.
                ldds.ReadXmlSchema(sr);
                Global.DebugMessage("Finished loading offline XML schema...", Global.DebugMessageLevel.DetailLogging);

                Global.DebugMessage("Getting ready to load XML offline data...", Global.DebugMessageLevel.DetailLogging);
                StringReader dr = new StringReader(data);
                ldds.ReadXml(dr);
                Global.DebugMessage("Finished loading offline XML data...", Global.DebugMessageLevel.DetailLogging);

                return success;
            }

            public bool offlineStorageExists()
            {
                return _ghw.Exists;
            }

            //Removes the hidden worksheet
            public void destroy()
            {
                // Does nothing when no hidden sheet exists, so it can be called before the sheet
                // is ever created.
                if (_ghw != null && _ghw.Exists)
                {
                    _ghw.Delete();
                }
            }
        }

        #endregion

        #region | CloseLastWorkbookThread |

        /// <summary>
        /// Delegate signature that takes the CLWData shared with the close loop.
        /// </summary>
        delegate void closeLastWorkbookDelegate(CLWData clwData);

        /// <summary>
        /// Runs a polling loop on the CLWData it was given. That same object is passed to each
        /// CloseLastWorkbook call, so either side can read or clear bKeepAlive.
        /// </summary>
        private class CloseLastWorkbookThread
        {
            public CLWData _clwData;

            public CloseLastWorkbookThread(CLWData clwdata)
            {
                _clwData = clwdata;
            }

            public void start()
            {
                // Without both controllers the loop never starts.
                if (_clwData.ac == null)
                {
                    return;
                }
                if (_clwData.bc == null)
                {
                    return;
                }
                // The first attempt waits one sleep interval. After that, attempts are one
                // interval apart.
                Thread.Sleep(Constants.FMSCloseLastWorkbookThreadSleep);
                while (_clwData.bKeepAlive)  //the loop will try to be close last workbook and go back to sleep
                {
                    ApplicationController.CloseLastWorkbook(_clwData);  //attempt is made here to close the last workbook
                    // This check skips the final sleep when the attempt just made cleared
                    // bKeepAlive, so the thread ends at once.
                    if (_clwData.bKeepAlive)
                    {
                        Thread.Sleep(Constants.FMSCloseLastWorkbookThreadSleep);
                    }
                }
            }
        }

        /// <summary>
        /// State shared between the close-last-workbook loop and CloseLastWorkbook. The loop runs
        /// until bKeepAlive becomes false.
        /// </summary>
        public class CLWData
        {
            public BookController bc = null;
            public ApplicationController ac = null;
            public bool bKeepAlive = true;
            /// <summary>
            /// Set when this CLWData object is constructed.
            /// </summary>
            public DateTime dtStart = DateTime.Now;    //when the thread was started
            public CLWData() { }
        }

        #endregion

        #region | LoggedOffClientState |

        /// <summary>
        /// Fixed answers for a client that is logged out: lost connection, untrusted, every
        /// coordinate rejected, no labels, every button disabled and the version dialog hidden.
        /// </summary>
        public class LoggedOffClientState : ConnectionStateInterface
        {

            public Com.Sas.Ses.OfficeIntegration.Model.ConnectionState getFMConnectionState()
            {
                return Com.Sas.Ses.OfficeIntegration.Model.ConnectionState.StateConnectionWasLost;
            }

            public TrustedLevel getTrustedLevel()
            {
                return TrustedLevel.Untrusted;
            }

            public bool isCoordinateOk(ClientStateItem clientItem, object userData)
            {
                return false;
            }

            public string getLabel(ClientStateItem clientItem)
            {
                return null;
            }

            public ProductState getProductState()
            {
                return ProductState.StateLoggedOutClient;
            }

            public ItemButtonState getButtonState(ClientStateItem clientItem)
            {
                return ItemButtonState.StateDisabled;
            }

            public bool shouldHideVersionDialog()
            {
                return true;
            }

            public bool isOffice2007OrNewer()
            {
                // Any Excel version other than 2003 counts as 2007 or newer.
                return OfficeEnvironment.Excel.Version != OfficeVersion.Office2003;
            }
        }

        #endregion

        #region | LockBundle |

        //For the circumstance that you don't know whether this is a form create or a form update use this class
        private class LockBundle
        {

            public BookController bc;
            public ApplicationController ac;
            /// <summary>
            /// Set only by AttemptLock. RemoveLock uses it, so the same bundle must have gone
            /// through AttemptLock first.
            /// </summary>
            public ProductService ps;

            public LockBundle(BookController bc, ApplicationController ac)
            {
                this.bc = bc;
                this.ac = ac;
            }

            /// <summary>
            /// Key for the lock counter: the form set id, the model's key separator, then the form
            /// id.
            /// </summary>
            static string GetTemplateFormLockKey(int formsetId, int formId)
            {
                return formsetId + Com.Sas.Ses.OfficeIntegration.Model.Constants.Key_Separator + formId;
            }

            /// <summary>
            /// Releases one lock taken through AttemptLock. If other locks on the same form are
            /// still counted, it only decrements the count and does not call the server.
            /// </summary>
            public static bool RemoveLock(LockBundle lb)
            {
                int lockid = -1;
                if (lb == null || lb.bc == null || lb.bc.book == null || lb.bc.book.serverProvider == null || lb.bc.user == null)
                {
                    Global.DebugMessage("RemoveLock failed, a needed input is null.", Global.DebugMessageLevel.DetailLogging);
                    return false;
                }
                try
                {
                    // In create mode the template id is unlocked, while AttemptLock locks the form
                    // set id in that mode; the server finds that lock by the template id it was taken with.
                    if (lb.bc.user.budget.isModeCreate())
                    {
                        lockid = lb.bc.user.budget.formTemplateId;
                    }
                    else
                    {
                        lockid = lb.bc.user.budget.formId;
                    }

                    // Uses the same form set id and form id pair as AttemptLock, so both methods
                    // address the same counter.
                    string countLockKey = GetTemplateFormLockKey(lb.bc.user.budget.formSetId, lb.bc.user.budget.formId);

                    int countLock;
                    // With no counter entry, for example a lock not counted by AttemptLock, the
                    // server is asked to unlock directly.
                    if (lb.ac._midTierLockCountPerFormDict.TryGetValue(countLockKey, out countLock))
                    {
                        bool locked = true;

                        // Example: after two AttemptLock calls the count is 2. The first
                        // RemoveLock only lowers it to 1, and the second calls unlockForm and
                        // removes the key.
                        if (countLock <= 1)
                        {
                            locked = lb.ps.unlockForm(lb.bc.book.entityToken, lockid);
                        }

                        if (locked) // Only remove lock if we've succeeded in unlocking the form
                        {
                            if (countLock <= 1)
                            {
                                lb.ac._midTierLockCountPerFormDict.Remove(countLockKey);
                            }
                            else
                            {
                                // Reached only when the count is above 1, where locked is still
                                // true because no server call was made.
                                lb.ac._midTierLockCountPerFormDict[countLockKey]--;
                            }
                        }

                        return locked;
                    }
                    else
                    {
                        return lb.ps.unlockForm(lb.bc.book.entityToken, lockid);
                    }
                }
                catch (System.Exception ex)
                {
                    Global.TraceException(ex, "Could not remove lock " + lockid + " due to a thrown exception.", Global.DebugMessageLevel.MinimumLogging);
                    return false;
                }
            }

            /// <summary>
            /// Locks the form on the server and on success adds one to the per-form count. The lock
            /// is keyed by the template id and, in create mode, the form set id, or otherwise the
            /// form id. It returns false, after logging, on null inputs, a refused lock or an
            /// exception.
            /// </summary>
            public static bool AttemptLock(LockBundle lb, out int entityToken, out string infoMsg)
            {
                int iLockId = -1;
                entityToken = -1;
                infoMsg = "";
                if (lb == null || lb.bc == null || lb.bc.book == null || lb.bc.book.serverProvider == null || lb.bc.user == null)
                {
                    Global.DebugMessage("AttemptLock failed, a needed input is null.", Global.DebugMessageLevel.DetailLogging);
                    return false;
                }
                try
                {
                    // Stores the service in the bundle so RemoveLock can later unlock through the
                    // same ProductService.
                    lb.ps = new ProductService(lb.bc.book.serverProvider, lb.bc.user.budget.isModeCreate());

                    int formTemplateId = lb.bc.user.budget.formTemplateId;

                    if (lb.bc.user.budget.isModeCreate())
                    {
                        iLockId = lb.bc.user.budget.formSetId;
                    }
                    else
                    {
                        iLockId = lb.bc.user.budget.formId;
                    }

                    // entityToken and infoMsg come straight from lockForm. Before the call they
                    // hold -1 and an empty string.
                    bool locked = lb.ps.lockForm(formTemplateId, iLockId, out entityToken, out infoMsg);

                    if (locked)
                    {
                        string countLockKey = GetTemplateFormLockKey(lb.bc.user.budget.formSetId, lb.bc.user.budget.formId);
                        // The count grows only after a lock the server granted, so a refused lock
                        // leaves the bookkeeping unchanged.
                        if (!lb.ac._midTierLockCountPerFormDict.ContainsKey(countLockKey))
                        {
                            lb.ac._midTierLockCountPerFormDict.Add(countLockKey, 1);
                        }
                        else
                        {
                            lb.ac._midTierLockCountPerFormDict[countLockKey]++;
                        }
                    }
                    return locked;
                }
                catch (System.Exception ex)
                {
                    Global.TraceException(ex, "Could not lock the form " + iLockId + " due to a thrown exception.", Global.DebugMessageLevel.MinimumLogging);
                    return false;
                }
            }
        }

        #endregion

        #region | MemberLabelsController |

        /// <summary>
        /// Writes member names into the sheet around the active cell, and re-enters the selected
        /// cells' values.
        /// </summary>
        internal class MemberLabelsController : PostToExcel
        {
            ApplicationController appcon = null;
            ResourceManager _rmT = null;

            public MemberLabelsController(ApplicationController ac)
            {
                this.appcon = ac;
                // Messages are looked up by key in the assembly's Translate resources.
                _rmT = new ResourceManager("PririTor.Translate", this.GetType().Assembly);
            }

            /// <summary>
            /// Writes the names one per cell, starting at the active cell and stepping in the
            /// chosen direction. If stepping up or left leaves the sheet, it stops and warns how
            /// many names were not placed. Example: active row 2, direction up and four names. Rows
            /// 2 and 1 are filled, then row becomes 0, and the warning reports 2 labels.
            /// </summary>
            public void Post(string[] memberNames, MemberBrowser.directionKey dirKey)
            {
                int memberCount = 0;
                string memberGrammar = "";
                string labelGrammar = "";
                string truncationDirection = "";
                Microsoft.Office.Interop.Excel.Range ar = this.appcon.applicationExcel.ActiveCell;
                int row = ar.Row;
                int col = ar.Column;
                int rowInc = 0;
                int colInc = 0;

                switch (dirKey)
                {
                    case MemberBrowser.directionKey.down:
                        rowInc = 1;
                        colInc = 0;
                        truncationDirection = _rmT.GetString("MemberLabelsTruncationWarningBottom");
                        break;

                    case MemberBrowser.directionKey.right:
                        rowInc = 0;
                        colInc = 1;
                        truncationDirection = _rmT.GetString("MemberLabelsTruncationWarningRight");
                        break;

                    case MemberBrowser.directionKey.up:
                        rowInc = -1;
                        colInc = 0;
                        truncationDirection = _rmT.GetString("MemberLabelsTruncationWarningTop");
                        break;

                    case MemberBrowser.directionKey.left:
                        rowInc = 0;
                        colInc = -1;
                        truncationDirection = _rmT.GetString("MemberLabelsTruncationWarningLeft");
                        break;
                }

                // Counts down as names are written, so in the else branch it holds the number of
                // names left over.
                memberCount = memberNames.Length;
                foreach (string name in memberNames)
                {
                    // Only the row or column moving up or left can reach 0. That ends the loop
                    // before Excel is handed an invalid cell.
                    if (row > 0 && col > 0)
                    {
                        // The leading apostrophe makes Excel store the name as text, so a name
                        // that looks like a number or formula appears as written.
                        this.appcon.applicationExcel.Cells[row, col] = Constants.Character_Apostrophe + name;
                        row = row + rowInc;
                        col = col + colInc;
                        memberCount--;
                    }
                    else
                    {
                        if (memberCount > 0)
                        {
                            // One leftover name gets the singular wording and more get the plural.
                            // The four pieces fill the placeholders of the translated warning
                            // format.
                            if (memberCount == 1)
                            {
                                memberGrammar = _rmT.GetString("MemberLabelsTruncationWarningWas");
                                labelGrammar = _rmT.GetString("MemberLabelsTruncationWarningLabel");
                            }
                            else
                            {
                                memberGrammar = _rmT.GetString("MemberLabelsTruncationWarningWere");
                                labelGrammar = _rmT.GetString("MemberLabelsTruncationWarningLabels");
                            }
                            MessageBox.Show(String.Format(_rmT.GetString("MemberLabelsTruncationWarning"), memberGrammar, memberCount.ToString(), labelGrammar, truncationDirection), _rmT.GetString("MemberLabelsTruncationWarningTitle") + "!");
                        }
                        return;
                    }
                }
            }

            /// <summary>
            /// Re-enters the selected cells' values after clearing them, so the cells keep their
            /// values but lose what Range.Clear removes, such as formats. Exceptions are only
            /// logged.
            /// </summary>
            public void SetText()
            {
                try
                {
                    Microsoft.Office.Interop.Excel.Range selection = (Microsoft.Office.Interop.Excel.Range)this.appcon.applicationExcel.Selection;
                    object cellOldValue = ExcelRangeHelper.getValue(selection);

                    // The value is read before this Clear. Reading afterwards would return the
                    // emptied cells.
                    selection.Clear();

                    ExcelRangeHelper.setValue(selection, cellOldValue);
                }
                catch (System.Exception ex)
                {
                    Global.TraceException(ex);
                }
            }
        }

        #endregion

        #region | ProtectionMapDialogController |

        /// <summary>
        /// Bundles the arguments for the protection map dialog into a
        /// ProtectionMapControllerObjects that the dialog reads through getFields.
        /// </summary>
        internal class ProtectionMapDialogController : ProtectionMapDialogInterface
        {
            ApplicationController appcon;
            ProtectionMapControllerObjects fields = new ProtectionMapControllerObjects();

            public ProtectionMapDialogController(ApplicationController ac, ServerProviderInterface spi, int vcubeId, int formSetId, int formId, List<Table> tablesToRefresh)
            {
                this.appcon = ac;
                this.fields.spi = spi;
                this.fields.vcubeId = vcubeId;
                this.fields.formSetId = formSetId;
                this.fields.formId = formId;
                this.fields.tablesToRefresh = tablesToRefresh;
                // The book is taken from the active BookController when the controller is created.
                // That needs an active controller at that moment, and later workbook switches do
                // not change it.
                this.fields.book = ac.getActiveBookController().book;
            }

            public ProtectionMapControllerObjects getFields()
            {
                return this.fields;
            }
        }

        #endregion
    }

    public class FMSAddInBadXMLException : System.Exception
    {
        public FMSAddInBadXMLException() { }
    }

    /// <summary>
    /// Finds the compiled help file next to the calling assembly and opens a topic in it through
    /// the HTML Help API.
    /// </summary>
    public class ApplicationControllerHelpLocator
    {
        //HTML Help 8.1 API uses ANSI :(

        const int HH_DISPLAY_TOPIC = 0x0000;

        [DllImport("hhctrl.ocx", CharSet = CharSet.Ansi)]
        private static extern IntPtr HtmlHelp(IntPtr hwndCaller, string pszFile, int uCommand, string dwData);

        [DllImport("user32.dll")]
        private static extern IntPtr SetActiveWindow(IntPtr wind);

        public ApplicationControllerHelpLocator() { }

        /// <summary>
        /// A method to locate the Excel Masterpage FMSXLA.CHM HelpFile, may be a different language than the application currently uses.
        /// </summary>
        /// <returns></returns>
        public static string GetHelpLoc()
        {
            //What we're doing here is just heaviliy depending on the location of the ApplicationController exe (codebase) file.
            FileInfo ApplicationControllerFinfo = new FileInfo(Assembly.GetExecutingAssembly().Location); //NOT USED in this method
            // Uses the calling assembly's CodeBase, not this assembly's, so the folder searched
            // depends on who calls.
            Uri ctm = new Uri(Assembly.GetCallingAssembly().CodeBase);
            string locationdir = Path.GetDirectoryName(ctm.LocalPath);   //This dir should be the Addin subdirs

            string ret = "fmsxla.chm";
            string def = Path.Combine(locationdir, ret);

            string lctotal = Thread.CurrentThread.CurrentUICulture.Name;
            // Takes the first two letters of the culture name; an invariant culture name is empty.
            string lc = lctotal.Length < 2 ? lctotal : lctotal.Substring(0, 2);// de, fr, em, etc

            // Candidates in order of preference. For culture "fr-CA": dir\fr-CA\fmsxla.chm, then
            // dir\fr\fmsxla.chm, then dir\fmsxla.chm.
            string total = Path.Combine(Path.Combine(locationdir, lctotal), ret);
            string partial = Path.Combine(Path.Combine(locationdir, lc), ret);

            // total_en and the initial def are the same path. So when none of the three files
            // exists, the method still returns the root folder's path.
            string total_en = def = Path.Combine(locationdir, ret);

            if (File.Exists(total))
            {
                def = total;
            }
            else if (File.Exists(partial))
            {
                def = partial;
            }
            else if (File.Exists(total_en)) //default to english, maybe branding should be redone in future builds to accommodate this
            {
                def = total_en;
            }

            Global.DebugMessage("Help Location: " + def, Global.DebugMessageLevel.DetailLogging);
            return def;
        }

        /// <summary>
        /// HtmlHelp Call Wrapper, displays a topic.
        /// </summary>
        /// <param name="topic">
        /// Topic to display
        /// </param>
        public static void DisplayTopic(string topic)
        {
            string h = GetHelpLoc();

            // A null topic falls back to the welcome image inside the help file.
            if (topic == null) topic = "common.hlp/images/welcome.gif";

            Global.DebugMessage("Making HtmlHelp Call (HH_DISPLAY_TOPIC)", Global.DebugMessageLevel.DetailLogging);
            Global.DebugMessage("     File  = " + h, Global.DebugMessageLevel.DetailLogging);
            Global.DebugMessage("     Topic = " + topic, Global.DebugMessageLevel.DetailLogging);

            // HtmlHelp returns the handle of the help window it opened, and SetActiveWindow is
            // given that handle to bring the window forward.
            SetActiveWindow(HtmlHelp(IntPtr.Zero, h, HH_DISPLAY_TOPIC, topic));
        }
    }
}
