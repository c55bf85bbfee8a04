/*
 * Connects an Excel-hosted add-in to the application controller that does the real work. The
 * constructor registers this instance as the global configuration-settings and message-box
 * provider. Initialize captures the Excel application object and calls CreateAddin, which builds
 * the ApplicationController, loads it now or after menus exist, and then replays workbooks queued
 * during startup. The CDA, table and named-value methods all forward to that controller. The
 * FMAddIn property keeps one FMAddIn per active workbook in a list. Terminate unloads the
 * controller and forces garbage collection so the add-in can unload.
 */
using System;
using System.Collections;
using Extensibility;
using Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.ExcelAddin;
using SAS.FM.Common;
using System.Windows.Forms;
using System.Collections.Generic;


#region Using Directives
#endregion

namespace PririTor
{
    // Class controls the top level excel events and functionality

    [System.Runtime.InteropServices.ComVisible(true)]
    public class Connect : IExtension, IFMController, ConfigurationsSettingsInterface, CDAInterfaces
    {
        #region Variables

        /// <summary>
        /// When true, CreateAddin and Terminate return at once, so no controller is created or
        /// unloaded.
        /// </summary>
        private bool m_Embedded = false;

        // The application object
        private ApplicationController _controller;
        /// <summary>
        /// Set in Initialize from the shared Excel add-in singleton's application object.
        /// </summary>
        private object _applicationObject;
        /// <summary>
        /// Holds one FMAddIn per workbook found by the FMAddIn property; it is created at the end
        /// of CreateAddin and stays null until then.
        /// </summary>
        private ArrayList _FMAddIns;

        #endregion

        #region Constructor & Destructor
        //--------------------------------------------------
        //  Constructor
        //--------------------------------------------------
        public Connect()
        {
            // Registering here, before CreateAddin runs, lets shared model code reach
            // configuration settings and message boxes through this instance's interfaces from the
            // moment it is constructed.
            Global.configSettings = this;
            Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.commonDialog = this;
        }

        //--------------------------------------------------
        //  Create the addin itself
        //--------------------------------------------------
        private void CreateAddin()
        {
            if (m_Embedded)
                return;

            Global.DebugMessage("Entering PririTor:CreateAddin", Global.DebugMessageLevel.TRACE);
            // The controller is created before loading, so the forwarding methods have a target
            // even if Load later fails and is only traced.
            this._controller = new ApplicationController();
            try
            {
                // When the menu has no controls yet and is not ribbon-based, Load is deferred by
                // subscribing it to afterCreateMenus; otherwise the controller loads immediately.
                if (Addin.Menu.Controls == null && !(Addin.Menu is RibbonManager))
                    // let excel finish loading and set the Controls or Command Bar...
                    Addin.Events.afterCreateMenus += new AddinEvents.AddinEventHandler(_controller.Load);
                else
                    _controller.Load();
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, string.Empty);  
            }
            finally
            {
                // allow events to actually work...
                ExcelController._bStartupComplete = true;
                try
                {
                    // Workbooks opened before startup completed were queued here. Copying them to
                    // an array and clearing the shared queue first means the loop works on its own
                    // list while the open and activate handlers run.
                    if (ExcelController._alWorkbookWaiting != null)
                    {
                        object[] wbookarray = new object[ExcelController._alWorkbookWaiting.Count];
                        ExcelController._alWorkbookWaiting.CopyTo(wbookarray);
                        ExcelController._alWorkbookWaiting.Clear();
                        ArrayList _alnew = new ArrayList(wbookarray);
                        // Each queued workbook receives open and then activate handling. In
                        // batch-publish mode the controller records its name, so with three queued
                        // workbooks the third one's name is the one kept. Its COM reference is
                        // released afterwards.
                        foreach (Workbook wb in _alnew)
                        {
                            Addin.Excel.OnWorkbookOpen(wb);
                            Addin.Excel.OnWorkbookActivate(wb);
                            if (BatchPublishArgs.Instance.performBatchPublish)
                            {
                                this._controller.wbBatchPublish = wb.Name;
                            }

                            Helper.ReleaseComObject("OnStartupComplete - Excel.Workbook", wb);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex, string.Empty);
                }
            }
            // Reached whenever the add-in is not embedded, because both try blocks above catch
            // their exceptions; until then the FMAddIn property cannot store new entries.
            this._FMAddIns = new ArrayList();
        }

        //--------------------------------------------------
        //  tidy up anythig left over that pointers still point to, which stops the addin from unloading
        //--------------------------------------------------
        private void Unload()
        {
            // Collecting, waiting for finalizers and collecting again lets objects freed by
            // finalizers in the first pass be reclaimed in the second, dropping references that
            // would keep the add-in loaded.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        #endregion

        #region CDAInterface support
        //-------------------------------------------------
        // Retrieves an individual CDA value
        //-------------------------------------------------
        public double CDAGet(string resultsModel, string[] dimensionMemberTuples)
        {
            // Like the other CDA methods, this passes its arguments unchanged to the controller;
            // before CreateAddin has set _controller, the call throws a NullReferenceException.
            return this._controller.CDAGet(resultsModel, dimensionMemberTuples);
        }
        //-------------------------------------------------
        // Retrieves an individual CDADesc
        //-------------------------------------------------
        public string CDADesc(string resultsModel, string dimension, string member)
        {
            return this._controller.CDADesc(resultsModel, dimension, member);
        }
        //-------------------------------------------------
        // Retrieves an individual CDAName
        //-------------------------------------------------
        public string CDAName(string resultsModel, string dimension, string member)
        {
            return this._controller.CDAName(resultsModel, dimension, member);
        }
        //-------------------------------------------------
        // Allow the user to change the series at run time
        //-------------------------------------------------
        public string SlicerSelect()
        {
            return this._controller.SlicerSelect();
        }
        //-------------------------------------------------
        // Calls the Sort directly
        //-------------------------------------------------
        public string SASFMTableSort()
        {
            return this._controller.TableSort();
        }
        //-------------------------------------------------
        // Saves the supplemental details (a supplemental table's Save button)
        //-------------------------------------------------
        public string SaveSupplemental()
        {
            return this._controller.SaveSupplemental();
        }
        //-------------------------------------------------
        // Retrieves an individual CDARate
        //-------------------------------------------------
        public double CDARate(string resultsModel, string rateType, string rateMember, string analysisMember, string timeMember, string[] dimensionMemberTuples)
        {
            return this._controller.CDARate(resultsModel, rateType, rateMember, analysisMember, timeMember, dimensionMemberTuples);
        }
        //-------------------------------------------------
        // Retrieves an individual CDACXRate
        //-------------------------------------------------
        public double CDACXRate(string resultsModel, string rateType, string rateMember, string fromCurrency, string toCurrency, string analysisMember, string timeMember, string[] dimensionMemberTuples)
        {
            return this._controller.CDACXRate(resultsModel, rateType, rateMember, fromCurrency, toCurrency, analysisMember, timeMember, dimensionMemberTuples);
        }
        //-------------------------------------------------
        // Retrieves an individual CDAXRate
        //-------------------------------------------------
        public double CDAXRate(string resultsModel, string rateType, string fromCurrency, string toCurrency, string analysisMember, string timeMember)
        {
            return this._controller.CDAXRate(resultsModel, rateType, fromCurrency, toCurrency, analysisMember, timeMember);
        }
        /// <summary>
        /// These property, table-setting and named-value lookups also forward unchanged and return
        /// the controller's result without checks of their own.
        /// </summary>
        public string CDAProperty(string resultsModel, string dimension, string member, string propertyName)
        {
            return this._controller.CDAProperty(resultsModel, dimension, member, propertyName);
        }
        public double TableScale(string tableName)
        {
            return this._controller.TableScale(tableName);
        }
        public double TableCreditNeg(string tableName)
        {
            return this._controller.TableCreditNeg(tableName);
        }
        public double TableDebitPos(string tableName)
        {
            return this._controller.TableDebitPos(tableName);
        }
        public string GetNamedValue(string name)
        {
            return this._controller.GetNamedValue(name);
        }
        #endregion

        #region CDAInterface

        public string CDAComment(string resultsModel, int threadIndex, int replyIndex, string infomationType, string[] dimensionMemberTuples)
        {
            // The thread and reply indexes go to the controller as given; no range check happens
            // here.
            return this._controller.CDAComment(resultsModel, threadIndex, replyIndex, infomationType, dimensionMemberTuples);

        }

        #endregion 
        #region Properties
        //--------------------------------------------------
        //  connection to the Excel API (Note - multi workbook support...)
        //--------------------------------------------------
        public FMAddIn FMAddIn
        {
            // Scans the stored add-ins for one whose workbook equals Excel's active workbook,
            // disposing the wrapper after each comparison. A comparison that throws, for example
            // with no active workbook, is ignored and the next entry is tried.
            get
            {
                FMAddIn found = null;
                if (this._FMAddIns != null)
                {
                    foreach (FMAddIn fmAddInLoop in this._FMAddIns)
                    {
                        try
                        {
                            using (ExcelTypeWrapper<Workbook> wrappedWorkbook = (ExcelTypeWrapper<Workbook>)_controller.applicationExcel.eoa_ActiveWorkbook())
                            {
                                Workbook wb = wrappedWorkbook.excelObject;
                                if (fmAddInLoop.BookController.workbook.Equals(wb))
                                {
                                    found = fmAddInLoop;
                                    break;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                // With no match, a new FMAddIn is built for the controller and appended, so each
                // distinct active workbook gains one entry. If the list is still null, Add throws,
                // the error is traced, and the new instance is still returned unstored; if the
                // constructor throws, null is returned.
                if (found == null)
                {
                    try
                    {
                        found = new FMAddIn(this._controller);
                        this._FMAddIns.Add(found);
                    }
                    catch (Exception ex)
                    {
                        Global.TraceException(ex, string.Empty);
                    }
                }
                return found;
            }
        }
        #endregion

        #region IFMController implementation
        public void DebugMessage(string msg, Global.DebugMessageLevel dbgMsgLvl)
        {
            // These IFMController members route logging and settings to CommonGlobal rather than
            // the model's Global.
            CommonGlobal.DebugMessage(msg, dbgMsgLvl);
        }

        public void TraceException(System.Exception ex, string message, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel dbgMsgLvl)
        {
            CommonGlobal.TraceException(ex, message, dbgMsgLvl);
        }

        public string getConfigSetting(string key)
        {
            // Reads the key straight from the shared configuration settings collection.
            return CommonGlobal.ConfigSettings[key];
        }
        #endregion

        #region ConfigurationsSettingsInterface implementation
        // Dialog messsage box
        public DialogResult CommonMessageBox(string text, string caption)
        {
            // The DialogResult overloads all delegate to the common AppMessageBox, not the model
            // AppMessageBox that the constructor points at this instance.
            return SAS.FM.Common.AppMessageBox.Show(text, caption);
        }

        // Dialog messsage box
        public DialogResult CommonMessageBox(string text, string caption, MessageBoxButtons buttons)
        {
            return SAS.FM.Common.AppMessageBox.Show(text, caption, buttons);
        }

        // Dialog messsage box
        public DialogResult CommonMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return SAS.FM.Common.AppMessageBox.Show(text, caption, buttons, icon);
        }

        // Dialog messsage box
        public DialogResult CommonMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return SAS.FM.Common.AppMessageBox.Show(text, caption, buttons, icon, defaultButton);
        }
        // Dialog messsage box
        public int CommonMessageBox(string text, string caption, List<string> buttons)
        {
            // With a caller-supplied list of button captions, the result is the int returned by
            // CustomMessageBox.Show rather than a DialogResult.
            return CustomMessageBox.Show(text, caption, buttons);
        }
        #endregion

        #region IExtension implementation
        //--------------------------------------------------
        //  Initializes the spreadsheetml related stuff; Should handle the case where
        //  the addin is embedded in a spreadsheetml file
        //--------------------------------------------------
        public void Initialize()
        {
            // Initialize is what builds _controller through CreateAddin, so it must run before any
            // forwarding method, OnStartup or GetAuthentication can do real work.
            Global.DebugMessage("Entering PririTor:InitializeForOfficeApplication", Global.DebugMessageLevel.TRACE);
            _applicationObject = SAS.FM.ExcelAddin.Singleton.Instance.xlApp;
            // some startup went wrong, since the startup complete is not fired... so let's
            // start up the code ourselves
            getConfigSetting("LoadWhenEmbedded");
            // Startup is driven here directly; the setting read just above has its value discarded
            // and does not affect whether CreateAddin runs.
            CreateAddin();
        }
        //--------------------------------------------------
        //  End of the initialization from Excel
        //--------------------------------------------------
        public void Terminate()
        {
            try
            {
                // An embedded add-in never created a controller in CreateAddin, so there is
                // nothing to unload.
                if (m_Embedded)
                    return;

                // The controller is unloaded as a host shutdown before the forced collections, so
                // the references it drops can be reclaimed. Any exception, including a null
                // controller, is swallowed by the empty catch.
                this._controller.Unload(ext_DisconnectMode.ext_dm_HostShutdown);
                this.Unload();
            }
            catch { };
        }
        public Object UIManager
        {
            get
            {
                // Not used in this release
                return null;
            }
        }
        #endregion
        #region Public methods
        public void OnStartup()
        {
            // Calls made before CreateAddin has created the controller are ignored.
            if(this._controller!=null)
                this._controller.OnStartup();
        }

        public LogonInformation GetAuthentication()
        {
            // Returns null when no controller exists yet; otherwise the controller supplies the
            // logon information.
            if(this._controller==null)
                return null;

            return this._controller.getAuthentication();
        }
        #endregion
    }
}
