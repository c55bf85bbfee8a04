/*
 * Coordinates the Excel add-in: it links Excel's application, workbook and ribbon callbacks to one
 * BookController per workbook, which the BookControllerManager holds. The constructor builds the
 * lock tables, the event helper and the comment controller, and registers itself as the SOAP
 * callback. Load then subscribes to the shared add-in events, replays the open step for workbooks
 * that are already open and syncs the current selection. Ribbon callbacks look up a menu id among
 * the standard verbs and then among the right-click verbs, and build a ClientState from the active
 * cell and selection to decide labels and enabled or visible state. Writeback work passes through
 * notifyTimerThread and the book controller's delay thread into refreshDelegate. Unload undoes
 * this: it clears the static callbacks, logs out and unloads each book controller, and releases
 * the workbook COM objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Extensibility;
using SAS.FM.ExcelAddin;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;

namespace PririTor
{
	public partial class ApplicationController : Com.Sas.Ses.OfficeIntegration.View.IApplicationController, Com.Sas.Ses.OfficeIntegration.Model.QueryEventInterface, SOAPServiceInterface, WritebackTimerInterface
	{
		/// <summary>
		/// P/Invoke declaration of the ole32 COM message-filter registration; the out parameter
		/// receives the filter that was registered before.
		/// </summary>
		[DllImport("ole32.dll")]
		private static extern int CoRegisterMessageFilter(long newFilter, out long oldFilter);

		/// <summary>
		/// The order matters: the resource manager and lock tables exist before any handler can use
		/// them, and a failure to build the event helper is only traced, so construction goes on
		/// with m_EventHelper left null. Unload checks for that null.
		/// </summary>
		public ApplicationController()
		{
            Global.DebugMessage("Entering ApplicationController.ApplicationController", Global.DebugMessageLevel.HIGH_VERBOSITY);
            Global.DebugMessage(string.Format(">>>>>> Excel FM Add-in Book v{0} <<<<<<", Com.Sas.Ses.OfficeIntegration.Model.Constants.XML_Book_Version_String), Global.DebugMessageLevel.HIGH_VERBOSITY);
			Global.DebugMessage(">>>>>> Release 5.6.2 12 Mar 2025 -HF<<<<<<", Global.DebugMessageLevel.HIGH_VERBOSITY);
            // Looks up the "PririTor.Translate" resources embedded in this assembly; the screen
            // tips and the save-template prompt read their strings from here.
            _rmT = new System.Resources.ResourceManager("PririTor.Translate", GetType().Assembly);
			_htLock = new System.Collections.Hashtable();
			_midTierLockCountPerFormDict  = new System.Collections.Generic.Dictionary<string, int>();
			_htBCbyWorksheet = new System.Collections.Hashtable();

			try
			{
				// m_EventHelper is static, so building another controller replaces the helper kept
				// by an earlier one.
				m_EventHelper = new FMExcelEventHandler(this);
			}
			catch (Exception e)
			{
                Global.TraceException(e, e.Message, Global.DebugMessageLevel.HIGH_VERBOSITY);
			}

            // A static hook that sends SOAP service callbacks to this instance; Unload sets it
            // back to null.
            SOAPService._soapServiceInterface = this;
            _bcm = new BookControllerManager();
			startInvokeForm();
			_commentController = new CommentController(this);
		}

		public virtual void Load()
		{
			Global.DebugMessage("Entering ApplicationController.Load", Global.DebugMessageLevel.HIGH_VERBOSITY);
    		try
			{
                // Takes the directory of the assembly that called Load and appends a constant file
                // name. Whether that file exists is checked only here, at load time, and kept in
                // _odcslogconfigfileexists.
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(System.Reflection.Assembly.GetCallingAssembly().Location);
                _odcslogconfigfilename = fileInfo.DirectoryName + Com.Sas.Ses.OfficeIntegration.Model.Constants.ODCSQueryLogConfig;
                _odcslogconfigfileexists = System.IO.File.Exists(_odcslogconfigfilename);

				// Handlers are wired before the workbook replay below, so events raised while the
				// workbooks open already reach this controller.
				registerCommonAddInHandlers();

				// Deal with workbook level events and behaviors.
				this.holdEnableUpdate = true;
                using (ExcelCollection<Workbook> workbooks = this.applicationExcel.eoa_Workbooks())
                    foreach (Workbook workbook in workbooks)
                        OnWorkbookOpen(workbook);

				this.holdEnableUpdate = false;

                // A single selection-change call for the active sheet's active cell, so the state
                // that depends on the cell starts out matching the current position.
                using (ExcelTypeWrapper<Worksheet> activeSheet = this.applicationExcel.eoa_ActiveSheet())
				    if (activeSheet.excelObject != null)
					    OnSelectionChange(activeSheet.excelObject, this.applicationExcel.ActiveCell);
			}
			catch (Exception e)
			{
				Global.TraceException(e, Constants.FMSExceptionAddInLoad, Global.DebugMessageLevel.ERROR);
			}
		}

		public void Unload(Extensibility.ext_DisconnectMode mode)
		{
            // Asks the close-last-workbook worker to stop by clearing bKeepAlive, then drops both
            // references without waiting for the thread to end.
            if (this._clwt != null)
            {
                try
                {
                    //send signal to exit thread
                    this._clwt._clwData.bKeepAlive = false;

                    this._closeLastWorkbookThread = null;
                    this._clwt = null;
                }
                catch (Exception e)
                {
                    Global.TraceException(e, string.Empty, Global.DebugMessageLevel.ERROR);
                }
            }

			SOAPService._soapServiceInterface = null;

			// Clears the static query event hook so that query events no longer reach this
			// instance once it is unloaded.
			Com.Sas.Ses.OfficeIntegration.Model.Query._QueryEventInterface = null;

			if (this._bcm.BookControllers != null)
			{
				// Loops over a snapshot copy, so the loop is unaffected if logout or Unload
				// changes the manager's list. A failure for one book controller is traced and the
				// loop goes on to the next.
				foreach (BookController bookController in new ArrayList(_bcm.BookControllers))
				{
					try
					{
						logout(bookController, false, true);
						bookController.Unload();
					}
					catch (Exception e)
					{
                        Global.TraceException(e, Constants.FMSExceptionAddInUnload, Global.DebugMessageLevel.ERROR);
					}
				}
			}
			try
			{
				// Any disconnect mode other than host shutdown is recorded as an error through a
				// thrown and caught exception. Cleanup carries on either way.
				if (mode != ext_DisconnectMode.ext_dm_HostShutdown)
					throw new Exception(Constants.FMSErrorUnknownUnloadMode);
			}
			catch (Exception e)
			{
				Global.TraceException(e, Constants.FMSExceptionAddInUnload, Global.DebugMessageLevel.ERROR);
			}

			try
			{
				if (m_EventHelper != null)
					m_EventHelper.Dispose();
			}
			catch {}

			try
			{	// Explicitly release all Workbooks and Workbook for memory leak fix.
				Workbooks workbooks = this.applicationExcel.Workbooks;
				if (null != workbooks)
				{
					foreach (Workbook workbook in workbooks)
					{
						// Calls release again while the returned count stays above zero, so every
						// reference this runtime holds on each workbook, and then on the Workbooks
						// collection, is released.
						do {} while (Helper.ReleaseComObject(workbook as object) > 0);
					}

					do {} while (Helper.ReleaseComObject(workbooks as object) > 0);
				}
			}
			catch {}
		}

        public Microsoft.Office.Interop.Excel.Application applicationExcel
        {
            get
            {
                // Reads the Excel application from the shared singleton on every access; nothing
                // is cached in this class.
                return Singleton.Instance.xlApp;
            }
        }

        public event ApplicationControllerEventLogonBookControllerHandler ApplicationControllerEventLogonBookController;
		internal void FireApplicationControllerEvent(BookController bc) 
		{
			// Raises the logon event only when at least one subscriber is attached.
			if (ApplicationControllerEventLogonBookController != null)
				ApplicationControllerEventLogonBookController(bc);
		}

		internal static void AddRefComObject(object o, string name)
		{
		}

		internal static void ReleaseComObject(object o, string name)
		{
			SAS.FM.Common.COMObjectReference.ReleaseComObject(o, name);
		}

		public Microsoft.Office.Interop.Excel.Application FMAddInApplicationExcel { get {return this.applicationExcel;} }
		public System.Collections.ArrayList FMAddInBookControllers { get {return this._bcm.BookControllers;} }

		/// <summary>
		/// Each call adds every handler once more, so calling it twice would deliver each add-in
		/// and ribbon event twice.
		/// </summary>
		private void registerCommonAddInHandlers()
		{
            SAS.FM.Common.Addin.Events.beforeLogOff
                += new SAS.FM.Common.AddinEvents.BeforeLogoffEventHandler(beforeLogout);
            SAS.FM.Common.Addin.Events.afterLogOn
                += new SAS.FM.Common.AddinEvents.AfterLogOnEventHandler(login);
            SAS.FM.Common.Addin.Events.refresh
                += new SAS.FM.Common.AddinEvents.AddinEventHandler(refresh);
            SAS.FM.Common.Addin.Events.refreshAll
                += new SAS.FM.Common.AddinEvents.AddinEventHandler(refreshAll);
            SAS.FM.Common.Addin.Events.removeDynamicData
                += new SAS.FM.Common.AddinEvents.RemoveDynamicDataEventHandler(removeDynamicData);
            SAS.FM.Common.Addin.Events.saveDynamicData
                += new SAS.FM.Common.AddinEvents.SaveDynamicDataEventHandler(saveDynamicData);
            SAS.FM.Common.Addin.Events.applySlicerSet
                += new SAS.FM.Common.AddinEvents.ApplySlicerSetEventHandler(applySlicerSet);
            SAS.FM.Common.Addin.Events.setRefreshToolButton
                += new SAS.FM.Common.AddinEvents.SetRefreshButtonEventHandler(setRefreshToolButton);
            SAS.FM.Common.Addin.Events.saveChangesBeforeClose
                += new SAS.FM.Common.AddinEvents.SaveChangesEventHandler(saveChangesBeforeClose);
            SAS.FM.Common.Addin.Events.setInsertMenu
                += new SAS.FM.Common.AddinEvents.SetInsertMenuEventHandler(setInsertMenus);
            
            //Ribbon Events
            SAS.FM.Common.Addin.Events.OnButtonClick += new SAS.FM.Common.AddinEvents.OnRibbonActionEventHandler(Events_OnButtonClick);
            SAS.FM.Common.Addin.Events.OnGetEnabled += new SAS.FM.Common.AddinEvents.OnRibbonActionEventHandler(Events_OnGetEnabled);
            SAS.FM.Common.Addin.Events.OnGetVisible += new SAS.FM.Common.AddinEvents.OnRibbonActionEventHandler(Events_OnGetVisible);
            SAS.FM.Common.Addin.Events.OnGetImage += new SAS.FM.Common.AddinEvents.OnRibbonActionEventHandler(Events_OnGetImage);
            SAS.FM.Common.Addin.Events.OnGetLabel += new SAS.FM.Common.AddinEvents.OnRibbonLabelActionEventHandler(Events_OnGetLabel);
            SAS.FM.Common.Addin.Events.OnGetScreenTip += new SAS.FM.Common.AddinEvents.OnRibbonLabelActionEventHandler(Events_OnGetScreenTip);
        }

        private bool Events_OnGetVisible(string menuId)
        {
            // A null or empty id is reported as hidden. Any other id gets the visible flag from
            // the shared state lookup.
            if (menuId == null || menuId.Length < 1)
                return false;

            return getButtonState(menuId, false);
        }

        private bool Events_OnGetImage(string menuId)
        {
            // No ribbon image is supplied for any id.
            return false;
        }

        private string Events_OnGetLabel(string menuId)
        {
            if (menuId == null || menuId.Length < 1)
                return null;

            string retVal = null;
            // Only the eight ids listed here can get a label; any other id returns null.
            if (menuId.CompareTo(Constants.FMSMenuItemRMBNewtag) == 0 
                || menuId.CompareTo(Constants.FMSMenuItemRMBDeletetag) == 0 
                || menuId.CompareTo(Constants.FMSMenuItemRMBSuppEdittag) == 0
                || menuId.CompareTo(Constants.FMSMenuItemRMBSuppCopytag) == 0
                || menuId.CompareTo(Constants.FMSMenuItemRMBSuppPastetag) == 0
                || menuId.CompareTo(Constants.FMSMenuItemRMBDetailstag) == 0
                || menuId.CompareTo(Constants.FMSMenuItemRMBSupplementalGrouptag) == 0
                || menuId.CompareTo(Constants.FMSMenuItemRMB2007Logintag) == 0)
            {
                try
                {
                    int id = -1;
                    // The login id does not go through verb lookup and uses the fixed login menu
                    // id. The other ids are searched in the standard verbs only, not in the
                    // right-click verbs.
                    if (menuId.CompareTo(Constants.FMSMenuItemRMB2007Logintag) != 0)
                    {
                        ControllerVerb[] cvStdArray = this.getVerbs();
                        Verb verb = null;
                        // The first ControllerVerb whose getVerb returns a non-null verb wins, and
                        // later arrays are not consulted.
                        foreach (ControllerVerb cv in cvStdArray)
                        {
                            verb = cv.getVerb(menuId);
                            if (verb != null)
                            {
                                break;
                            }
                        }

                        if (verb == null)
                            return null;

                        id = verb.id;
                    }
                    else
                    {
                        id = Constants.FMS_MainMenu_Login_id;
                    }

                    // The state provider comes from the active cell and the current selection; a
                    // null result means there is no active cell or the selection is not a Range.
                    StateProvider sp = createStateProvider();
                    if (sp == null)
                        return null;

                    retVal = setLabel(id, sp);
                }
                catch (Exception ex)
                {
                    string debugMessage = string.Format("General Exception in FM OnGetLabel.\n\tControl ID: {0}\n", menuId);
                    CommonGlobal.TraceException(ex, debugMessage, SAS.FM.Common.CommonGlobal.DebugMessageLevel.HIGH_VERBOSITY);
                }
            }
            return retVal;
        }

        private string setLabel(int menuId, StateProvider sp)
        {
            string retVal = null;
            // Maps a menu id to the ClientStateItem whose label it shows. For example,
            // FMS_MainMenu_Delete_id reads the GetFilterMenu label. An id with no case here leaves
            // the result null.
            switch(menuId)
            {
                case Constants.FMS_MainMenu_New_id:
                    retVal = sp.getLabel(Com.Sas.Ses.OfficeIntegration.Model.ClientStateItem.Models_Refresh_Menu);
                    break;
                case Constants.FMS_MainMenu_Delete_id:
                    retVal = sp.getLabel(Com.Sas.Ses.OfficeIntegration.Model.ClientStateItem.GetFilterMenu);
                    break;
                case Constants.FMS_MainMenu_Edit_id:
                    retVal = sp.getLabel(Com.Sas.Ses.OfficeIntegration.Model.ClientStateItem.Models_MetadataNodeProperties_Menu);
                    break;
                case Constants.FMS_MainMenu_SuppDataProvider_id:
                    retVal = sp.getLabel(Com.Sas.Ses.OfficeIntegration.Model.ClientStateItem.Models_MetadataMembers_Menu);
                    break;
                case Constants.FMS_MainMenu_Login_id:
                    retVal = sp.getLabel(Com.Sas.Ses.OfficeIntegration.Model.ClientStateItem.Connection_Arg);
                    break;
            }

            return retVal;
        }

        public void ShowCustomTaskPane(System.Windows.Controls.UserControl control, CustomTaskPaneType customTaskPaneType)
        {
            // The task pane is attached to Excel's window that is active at the time of the call.
            CustomTaskPaneManager.ShowTaskPane(control, customTaskPaneType, this.applicationExcel.ActiveWindow);
        }

        private bool Events_OnGetEnabled(string menuId)
        {
            return getButtonState(menuId, true);
        }

        private bool getButtonState(string menuId, bool returnEnabled)
        {
            // Navigate is treated as drill-down, so the navigate button always shows the same
            // state as the drill-down verb.
            if (menuId.CompareTo(Constants.FMSMenuItemNavigatetag) == 0)
            {
                menuId = Constants.FMSMenuItemDrillDowntag;
            }

            // Returns false when no verb matches, when no client state can be built, when there is
            // no active book controller, or when any step throws.
            try
            {
                ControllerVerb[] cvStdArray = this.getVerbs();
                Verb verb = null;
                foreach (ControllerVerb cv in cvStdArray)
                {
                    verb = cv.getVerb(menuId);
                    if (verb != null) break;
                }

                if (verb == null)
                {
                    ControllerVerb[] cvRmbArray = this.getRMBVerbs();
                    foreach (ControllerVerb cv in cvRmbArray)
                    {
                        verb = cv.getVerb(menuId);
                        if (verb != null) break;
                    }
                }

                if (verb == null)
                    return false;

                StateProvider sp = createStateProvider();
                if (sp == null)
                    return false;

                BookController bc = this.getActiveBookController();
                if (bc == null)
                    return false;

                bool enabled;
                bool visible;
                // setEnabled works out both flags in one pass; returnEnabled only selects which
                // one is returned.
                setEnabled(verb.id, sp, bc, out enabled, out visible);

                if (returnEnabled)
                    return enabled;
                else
                    return visible;
            }
            catch (Exception ex)
            {
                string debugMessage = string.Format("General Exception in FM OnGetVisible.\n\tControl ID: {0}\n", menuId);
                CommonGlobal.TraceException(ex, debugMessage, SAS.FM.Common.CommonGlobal.DebugMessageLevel.HIGH_VERBOSITY);
            }

            return false;
        }

        private StateProvider createStateProvider()
        {
            return Com.Sas.Ses.OfficeIntegration.Model.StateProvider.createStateProvider(createClientState());
        }

        private ClientState createClientState()
        {
            ExcelCoordinate ec;
            // The wrapper is disposed on leaving the block, so only the row and column numbers are
            // kept in the ExcelCoordinate.
            using (ExcelTypeWrapper<Range> ectr = this.applicationExcel.eoa_ActiveCell())
            {
                Range r = ectr.excelObject;
                if (r == null)
                    return null;

                ec = new ExcelCoordinate(r.Row, r.Column);
            }
            return createClientState(ec);
        }

        private ClientState createClientState(ExcelCoordinate ecoord)
        {
            ClientState cs;
            using (ExcelTypeWrapper<Workbook> etw = this.applicationExcel.eoa_ActiveWorkbook())
            {
                Workbook wb = etw.excelObject;
                // The book controller may be null for a workbook with no controller, and the
                // ClientState is still built with it.
                BookController bc = this.controllerFromWorkbook(wb);

                Range selection = this.applicationExcel.Selection as Range;
                // Returns null when the selection is not a Range, for example when a shape is
                // selected; callers treat that as having no state.
                if (selection == null)
                    return null;

                ServerConnection srvr = Addin.Server(wb);
                cs = new ClientState(srvr, bc, ecoord, selection, srvr.isFMSInstalled);
            }
            return cs;
        }

        /// <summary>
        /// The view controller that owns the cell of the active sheet, or null.
        /// </summary>
        public ViewController returnController(ExcelCoordinate ecoord)
        {
            // Returns null when the active workbook has no book controller; otherwise the
            // controller looks up the coordinate on the active sheet.
            BookController bc = getActiveBookController();
            if (bc == null)
                return null;
            using (ExcelTypeWrapper<Worksheet> activeSheet = this.applicationExcel.eoa_ActiveSheet())
            {
                return bc.getController(ecoord, activeSheet.excelObject);
            }
        }

        private bool Events_OnButtonClick(string menuId)
        {
            // Always returns false, even after a verb has run. Exceptions are traced at error
            // level and are not passed back to the ribbon.
            try
            {
                ControllerVerb[] cvStdArray = this.getVerbs();
                Verb verb = null;
                foreach (ControllerVerb cv in cvStdArray)
                {
                    verb = cv.getVerb(menuId);
                    if (verb != null) break;
                }
                
                // Right-click verbs are searched only when no standard verb matches the id.
                if (verb == null)
                {
                    ControllerVerb[] cvRmbArray = this.getRMBVerbs();
                    foreach (ControllerVerb cv in cvRmbArray)
                    {
                        verb = cv.getVerb(menuId);
                        if (verb != null) break;
                    }
                }

                if (verb == null)
                {
                    return false;
                }

                // A verb that needs a workbook acts on the active cell. Other verbs get -1, -1 and
                // their own userInfo.
                if (verb.requiresWorkBook)
                {
                    Microsoft.Office.Interop.Excel.Range cell = 
                        this.applicationExcel.ActiveCell;
                    ExcelCoordinate ecoord = new ExcelCoordinate(cell.Row, cell.Column);
                    ViewController ctlr = this.returnController(ecoord);

                    TableController tableController = null;
                    if (ctlr != null && ctlr is TableController)
                        tableController = (TableController)ctlr;

                    // If the active cell is inside a table controller, the table supplies the
                    // userInfo for the verb in place of the verb's default.
                    Object userInfo = null;
                    if (tableController != null)
                        userInfo = tableController.getVerbUserInfo(verb);
                    else
                        userInfo = verb.userInfo;

                    // Verbs that do not need a table controller receive worksheet row and column
                    // numbers.
                    if (!verb.requiresTableController)
                    {
                        verb.act(cell.Row, cell.Column, userInfo);
                    }
                    else
                    {
                        if (tableController == null)
                            return false;
                        verbFunction vFunc = null;
                        // The delegate named by actName is looked up first on the table controller
                        // and then on its Table view. If neither has it, nothing runs.
                        if (!tableController.delegatesByName.TryGetValue(verb.actName, out vFunc))
                        {
                            Global.DebugMessage("No verb named " + verb.actName + " found for TableController", Global.DebugMessageLevel.HIGH_VERBOSITY);
                            Com.Sas.Ses.OfficeIntegration.View.Table table = tableController.view as Com.Sas.Ses.OfficeIntegration.View.Table;
                            if (table == null || !table.delegatesByName.TryGetValue(verb.actName, out vFunc))
                            {
                                Global.DebugMessage("No verb named " + verb.actName + " found for View", Global.DebugMessageLevel.HIGH_VERBOSITY);
                                return false;   
                            }
                        }

                        // Delegates found by name receive coordinates that toViewCoordinate makes
                        // relative to the controller, not worksheet coordinates.
                        ViewCoordinate viewCoord = ecoord.toViewCoordinate(ctlr);
                        vFunc(viewCoord.row, viewCoord.column, userInfo);
                    }
                }
                else
                {
                    verb.act(-1, -1, verb.userInfo);
                }
            }
            catch (Exception ex)
            {
                string debugMessage = string.Format("General Exception in FM fmOnAction.\n\tControl ID: {0}\n", menuId);
                CommonGlobal.TraceException(ex, debugMessage, SAS.FM.Common.CommonGlobal.DebugMessageLevel.ERROR);
            }

            return false;
        }

        private string Events_OnGetScreenTip(string menuTag)
        {
            // Maps a ribbon tag to its localized tip. Tags that are not listed get null, so the
            // ribbon shows no tip for them.
            if (menuTag.CompareTo(Constants.FMSMenuItemPublishTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipPublish);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemGoOfflineTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipCheckOut);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuPublish) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipPublishMenu);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuSave) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipSave);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuInsert) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipInsert);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRMBEditTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipEdit);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRMBTablePropertiesTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipProperties);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRefreshTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipRefresh);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRefreshAll) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipRefreshAll);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemNavigatetag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipNavigate);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRMBMembersTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipMembers);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRMBPivotTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipPivot);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuFilter) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipFilter);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRMBCellInformationTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipCellInfo);
            }
            else if (menuTag.CompareTo(Constants.FMSMenuItemRMBShowDetailsTag) == 0)
            {
                return _rmT.GetString(Constants.FMSScreenTipData);
            }
            return null;
        }

        private void logout()
        {
            // Calls the verb-style logout with no cell position or user info, then closes the
            // comment window.
            this.logout(-1, -1, null);
            closeCommentWindow();
        }

        public bool beforeLogout()
        {
            // Always returns true, so a log-off is never vetoed from here.
            this.logout();
            return true;
        }

        public bool login()
        {
            // When the redirect loader has finished loading a file, login targets that workbook;
            // otherwise it is passed a null workbook.
            if (Addin.Excel.RedirectLoader != null
                && Addin.Excel.RedirectLoader.LoadState == RedirectLoader.LoadStateEnum.FileFinishedLoading)
                return this.login(Addin.Excel.RedirectLoader.LoadedWorkbook);
            else
                return this.login((Workbook)null);
		}

		public void pushPendingRecordsForCurrentBookController()
		{
			BookController bc = this.getActiveBookController();
			this.pushPendingRecords(bc);
		}

        /// <summary>
        /// This method prompts the user to save the template layout to the mid-tier
        /// if one or more tables have revised cell data validation.
        /// The method returns false, if the user opts not to save.
        /// 
        /// This method should be called before attempting to close the workbook.
        /// </summary>
        /// <returns></returns>
        public bool promptToSaveTemplateIfTableIsDirty()
        {
            // Prompting happens only when the provider has a TPI whose form id is zero or below.
            // With no TPI the method returns true without asking.
            BookController bc = getActiveBookController();
            var serverProvider = bc.book.serverProvider;
            var tpi = serverProvider.getTPI();
            bool isOnline = false;
            if (tpi != null)
            {
                isOnline = serverProvider.getTPI().getFormId() <= 0;
            }
            if (bc.viewControllers != null && isOnline)
            {
                bool hasDirtyView = false;

                // Every table controller is checked without stopping early, so hasDirtyTable runs
                // on each table. Supplemental tables are skipped.
                foreach (ViewController vc in bc.viewControllers)
                {
                    if (vc is TableController)
                    {
                        //skip the supplemental table, since it does not have a meaningful data validation rule.
                        if (vc.view != null && vc.view is SupplementalTable)                            
                            continue;                        

                        // If the user has entered an invalid data validation setting
                        // prior to the close operation, then prompt to save the template
                        // and its updated dataprovision metadata.
                        if (((TableController)vc).hasDirtyTable())
                        {
                            hasDirtyView = true;
                        }

                    }
                }
                if (hasDirtyView)
                {                                        
                    if (System.Windows.Forms.MessageBox.Show(_rmT.GetString("FMSaveTemplateDataValidation"), _rmT.GetString("FMSCaptionSaveTemplate"),
                        System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                    {
                        // Answering Yes saves the template and returns true; answering No returns
                        // false so the caller can stop the close.
                        saveTemplate(0, 0, null);
                        return true;
                    }
                    else
                        return false;
                }

            }
            return true;
        }

        public void pushPendingRecords(BookController bc)
        {
            // Runs refreshDelegate at once, on the calling thread, when the book controller
            // reports pending writeback records. A null controller does nothing.
            if (bc == null)
                return;

            // Have we any pending WB records to deal with?
            if (!bc.pendingWritebackRecords())
                return;

			refreshDelegate();
        }

		public void notifyTimerThread(BookController bc, bool forceWrite = false)
        {
			if (bc == null || bc.book == null)
				return;

			// Offline books schedule no writeback work.
			if (bc.book.offline)
                return;

			// Hands refreshDelegate to the book controller's delay thread, and forceWrite is
			// passed through unchanged.
			bc.delayWritebackThread(new NoParameterDelegate(refreshDelegate), forceWrite);
        }

		public void refreshDelegate()
		{
			// Returns while Excel is in cell edit mode. Note that the work is done for the active
			// book controller, which need not be the one that scheduled it.
			if (this.isActiveCellBeingEdited())
				return;

			BookController bc = this.getActiveBookController();

			if (bc == null || bc.book == null)
				return;

			if (!bc.pendingWritebackRecords())
			{
				Global.DebugMessage("No refresh work to do.", Global.DebugMessageLevel.HIGH_VERBOSITY);
				return;
			}

			// A refresh that is already running wins, and this call leaves without doing anything.
			if (bc.book.isRefreshing)
			{
				Global.DebugMessage("Delay thread exiting due to existing refresh in progress.", Global.DebugMessageLevel.HIGH_VERBOSITY);
				return;
			}

			// Get outstanding TC records committal status 
			WriteBackResponseHandler ht = new WriteBackResponseHandler();
			string errorMsg = "";
			bool bTerminate = false;
			// Committed writeback transactions are synchronized first, without supplemental data,
			// and then the whole book refreshes.
			bc.book.synchronizeCommittedTransactions(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_NoSupp, ht, out errorMsg, out bTerminate);

			// Perform the refresh.
			bc.book.refresh();
		}

		public void refresh()
		{
			BookController bc = this.getActiveBookController();
			if (bc == null || bc.book == null)
				return;

            // Each query's cache is reset first, so the refresh below fetches data again and does
            // not reuse cached results.
            Com.Sas.Ses.OfficeIntegration.Model.Query[] queries = bc.book.queries;
            if (!Com.Sas.Ses.OfficeIntegration.Model.Extensions.isNullOrEmpty(queries))
            {
                foreach (Com.Sas.Ses.OfficeIntegration.Model.Query query in queries)
                {
                    query.resetQueryCache();
                }
            }

            // In active-sheet mode, only the views on the active sheet are refreshed, by name. A
            // sheet with no views refreshes nothing.
            if (bc.book.refreshActiveSheetOnly)
            {
                List<Com.Sas.Ses.OfficeIntegration.View.View> vList = bc.getViewsFromActiveSheet();

                if (vList != null && vList.Count > 0)
                {
                    List<String> vNames = new List<string>();
                    foreach (Com.Sas.Ses.OfficeIntegration.View.View v in vList)
                    {
                        vNames.Add(v.name);
                    }
                    bc.book.refreshSpecifiedViews(vNames, false);
                }
            }
            else
            {
			    bc.book.refreshAllViews();
            }
            
		}

		public void clearServerProviderODCSCache()
		{
            BookController bc = this.getActiveBookController();
			if(bc == null)
				return;

            // Nothing happens when the book or its server provider is missing.
            if (bc.book == null || bc.book.serverProvider == null)
                return;
        
            bc.book.serverProvider.clearODCSCache();
        }

		public void refreshAll()
		{
			// The order matters: metadata and table metadata are updated, slicers audited,
			// supplemental measure validation set up and tokens set before the ODCS cache is
			// cleared and the views are refreshed.
			this.updateMetaData(-1, -1, null);
            BookController bc = this.getActiveBookController();
			if (bc == null || bc.book == null)
				return;
			Com.Sas.Ses.OfficeIntegration.View.Book book = bc.book;
            book.refreshAllTableMetadata();
			bc.auditSharedSlicers();
            bc.initSupplementalTableMeasureValidation();

			// Ensure any data provision tokens are set for all tables
			// in the book (will also set for disconnected use tables).
			if (!book.setAllTableTokens(Book.DPTokenAction.SETTING))
			{
                book.readOnly = true;
                Global.DebugMessage("Failed to set table tokens during refreshall.", Global.DebugMessageLevel.ERROR);
			}

			clearServerProviderODCSCache();

            if (CommentController.Instance() != null)
            {
                CommentController.Instance().refreshAllComments(_bcm.BookControllers);
            }

            if (book.writeBackManager != null)
            {
                book.writeBackManager.refreshAllEventHandler(book);
            }
            
            book.refreshAllViews();

			// Fire an event with active cell selection to ensure allow_write and cell comment get updated
			TableController tableController = null;
			// (-1, -1) is the default and is replaced only when a table controller owns the active
			// cell.
			ViewCoordinate viewCoord = new ViewCoordinate(-1, -1);
			Microsoft.Office.Interop.Excel.Range cell =
				this.applicationExcel.ActiveCell;
			if (cell != null)
			{

				ExcelCoordinate ecoord = new ExcelCoordinate(cell.Row, cell.Column);
				ViewController ctlr = this.returnController(ecoord);
				if (ctlr != null && ctlr is TableController)
				{
					// Only a TableController is used here, as in the button handler; other
					// controllers leave tableController null.
					tableController = (TableController)ctlr;
					viewCoord = ecoord.toViewCoordinate(tableController.view);
				}
			}

			// Replays the cell selection for the comment controller only when the active cell is
			// inside a table.
			if (bc != null && tableController != null)
				CommentController.Instance().cellSelection(bc, tableController, viewCoord);                
        }

		public void saveDynamicData(string tempFileName)
		{
			// Purges table contents for the active book using the temporary file name given by the
			// caller.
			this.purgeTableContents(tempFileName, this.getActiveBookController());
		}

		/// <summary>A batch publish's slicer set (DIMENSION=member code, ';' between them): each table of the active book
		/// with a slicer of the dimension that offers the member shows it; the book's state is kept for the copy.</summary>
		public void applySlicerSet(string slicerSet)
		{
			// Nothing happens without an active book controller or its view controllers.
			BookController bc = this.getActiveBookController();
			if (bc == null || bc.viewControllers == null)
				return;
			foreach (ViewController vc in bc.viewControllers)
			{
				// Views that are not tables, or tables whose query has no slicer chunk, are
				// skipped.
				Table table = vc.view as Table;
				Query q = table == null ? null : table.getQuery();
				if (q == null || q.slicerQueryChunk == null)
					continue;
				List<int> ordinals = new List<int>();
				List<Member> members = new List<Member>();
				foreach (string pair in slicerSet.Split(';'))
				{
					string[] dm = pair.Split('=');
					// The part of each pair before '=' is trimmed and matched against each slicer
					// hierarchy's dimensionTypeCode. The first match gives the ordinal.
					int ordinal = Array.FindIndex(q.slicerQueryChunk.hierarchies, h => h != null && h.dimensionTypeCode == dm[0].Trim());
					// A pair with no '=' or with an unknown dimension yields no candidates.
					// Otherwise the first navigable member whose Code equals the trimmed
					// right-hand side is taken. For example, "REGION=EAST;ACCOUNT=A100" with
					// REGION at slicer ordinal 1 and no ACCOUNT slicer gives ordinals [1] and
					// members [EAST].
					foreach (Member m in ordinal < 0 || dm.Length < 2 ? new Member[0] : q.slicerQueryChunk.hierarchies[ordinal].getNavigableMembersFlat(q.cube, q))
						if (m.Code == dm[1].Trim())
						{
							ordinals.Add(ordinal);
							members.Add(m);
							break;
						}
				}
				// Called for every table that has a slicer chunk, even when no pair matched and
				// both arrays are empty.
				table.ChangeSlicers(ordinals.ToArray(), members.ToArray(), true);
			}
			bool cancelled = false;
			// Calls the workbook before-save handler directly, with SaveAsUI false.
			OnWorkbookBeforeSave(bc.workbook, false, ref cancelled);
		}

		public void removeDynamicData(string tempFileName)
		{
			// Turns the active book into static content using the temporary file name given by the
			// caller.
			this.staticifyWorkbook(tempFileName, this.getActiveBookController());
		}

        public string wbBatchPublish { get { return _wbBatchPublish; } set { _wbBatchPublish = value; } }

        /// <summary>
        /// OnStartup method to handle a pending batch publish when Excel starts up.
        /// </summary>
		public void OnStartup()
		{
            try
            {
                // An empty name means no batch publish is waiting.
                if (String.IsNullOrEmpty(_wbBatchPublish)) // If its not a batch publish then we are done here
                    return;
                // If it is a batch publish, find the work book that matches the name we did the publish on
                using (ExcelCollection<Workbook> workbooks = this.applicationExcel.eoa_Workbooks())
                {
                    foreach (Workbook workbook in workbooks)
                    {
                        // The name is compared exactly and is case-sensitive. Only the first
                        // workbook with that name is published.
                        if (workbook.Name.Equals(_wbBatchPublish))
                        {
                            // The pending name is cleared before publishing, so a later OnStartup
                            // does not publish the same workbook again.
                            _wbBatchPublish = String.Empty;
                            handleBatchPublish(workbook);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.TraceException(e, "", Global.DebugMessageLevel.ERROR);
            }
		}
	}
}

#region Implementation Details

namespace PririTor
{
	public partial class ApplicationController
	{
        /// <summary>
        /// Controller verbs keyed by integer id.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, ControllerVerb> _dictAppControllerVerbs = 
            new System.Collections.Generic.Dictionary<int, ControllerVerb>();

		private ApplicationController.BookControllerManager _bcm;
		/// <summary>
		/// Static, so it is shared by every ApplicationController instance; see the constructor and
		/// Unload.
		/// </summary>
		public static FMExcelEventHandler m_EventHelper;
		private System.Resources.ResourceManager _rmT;
		private System.Collections.Hashtable _htLock;
		/// <summary>
		/// Counts per form, keyed by a string, kept beside the general _htLock table.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, int> _midTierLockCountPerFormDict;
		public Com.Sas.Ses.OfficeIntegration.Dialogs.MemberBrowser _mbDlg;
		private bool isClosing = false;
		private System.Collections.Hashtable _htBCbyWorksheet = null;
        private bool _odcslogconfigfileexists = false;
        private string _odcslogconfigfilename = "";
		/// <summary>
		/// True only while Load replays OnWorkbookOpen for workbooks that were already open.
		/// </summary>
		private bool holdEnableUpdate;
        private CommentController _commentController = null;

		private bool _inCalculate;

		/// <summary>
		/// Name of the workbook waiting for a batch publish; empty means none. OnStartup reads it
		/// and clears it.
		/// </summary>
		private string _wbBatchPublish = "";
		private System.Threading.Thread _closeLastWorkbookThread;
		/// <summary>
		/// Worker for the close-last-workbook thread; Unload stops it through its bKeepAlive flag.
		/// </summary>
		private CloseLastWorkbookThread _clwt;
        private CommandBarButton _fileOpenButton;

		internal bool allowTPOverrideInfo;

		public static Com.Sas.Ses.OfficeIntegration.Model.PerfTimer ptConvertCDAParms = null;

        private int m_AppInstallLCID;
        private int m_AppUserInterfaceLCID;

        public static void ResetFMRightMouseMenus(CommandBar rmb)
        {
            // A null command bar is ignored.
            if (rmb == null)
                return;
 
            // Find the 3 primary FM menu items and delete them
            // plus any child menus on them(In the case of FM row or FM column menu items, with or without items below).
            List<string> cmds = new List<string>();
            // Tags are collected first and deleted afterwards, so the Controls collection is not
            // changed while it is being enumerated. Only controls whose Tag is a key of
            // DictParentMenuTag are collected.
            foreach (CommandBarControl cbc in rmb.Controls)
            {
                if (DictParentMenuTag.ContainsKey(cbc.Tag))
                {
                    cmds.Add(cbc.Tag);
                }
            }

            if (cmds != null && cmds.Count > 0)
            {
                for (int i = 0; i < cmds.Count; i++)
                {
                    // FindControl finds a control by tag, and each collected tag leads to one
                    // delete. Two controls sharing a tag produce two entries and so two deletes.
                    CommandBarControl currentCommand =
                        rmb.FindControl(Type.Missing, Type.Missing, cmds[i], Type.Missing, Type.Missing) as CommandBarControl;
                    if (currentCommand != null)
                        currentCommand.Delete(Type.Missing);
                }
            }
        }
	}
}

#endregion
