using System;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{

	//-----------------------------------------------------------------------------------//
	public partial class ApplicationController : Com.Sas.Ses.OfficeIntegration.View.IApplicationController,
		Com.Sas.Ses.OfficeIntegration.Model.QueryEventInterface,
		SAS.FM.Common.SOAPServiceInterface,
		WritebackTimerInterface
	{
		/// <summary>
		/// Ends the session for one book controller in two phases. Local teardown runs whenever bc
		/// is not null. Server-side cleanup runs only when the book, its server provider and a live
		/// login are all present. A null bc returns at once with nothing done.
		/// </summary>
		internal void logout(	BookController					bc,
								bool							isWorkbookClosing	= false,
								bool							isValidWorkbook		= true)
		{
			Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("logout", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
			if (bc == null)
				return;

			Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(
				"ApplicationController::logout.  isWorkbookClosing=" + isWorkbookClosing.ToString() + ", isValidWorkbook=" + isValidWorkbook.ToString() + ".",
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);

			// A closing workbook that is not valid has its task pane deleted by workbook name.
			// Every other case only hides the pane. Errors in either branch are traced and the
			// logout carries on.
			if (isWorkbookClosing && !isValidWorkbook)
			{
				try
				{
					CustomTaskPaneManager.DeleteTaskPane(bc._workbookName);
				}
				catch (Exception ex)
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, "Exception removing task pane for invalid Workbook on close.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.TRACE);
				}
			}
			else
			{
				try
				{
					bool dataValidationRunning = false;
					// The pane is hidden unless the data validation tab reports a running
					// validation, so a running validation keeps its pane on screen. If there is no
					// base pane or no validation tab, dataValidationRunning stays false and the
					// pane is hidden.
					Com.Sas.Ses.OfficeIntegration.Dialogs.BaseCustomTaskPane _base = CustomTaskPaneManager.GetBaseCustomTaskPane(bc.workbook);
					if (_base!=null)
					{
						Com.Sas.Ses.OfficeIntegration.Dialogs.CheckValidation dataValidationTab = _base.GetTab<Com.Sas.Ses.OfficeIntegration.Dialogs.CheckValidation>();
						dataValidationRunning = (dataValidationTab != null) ? dataValidationTab.isDataValidationRunning : false;
					}
					if (!dataValidationRunning)
						CustomTaskPaneManager.HideCustomTaskPane(bc.workbook);
				}
				catch (System.ObjectDisposedException)
				{
					// A disposed pane is expected often enough that it is logged at verbose level
					// instead of being traced as an exception.
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Could not get custom task pane as it is disposed.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
				}
				catch (Exception ex)
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, "Exception removing custom task pane.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.TRACE);
					// Just return and finish as best as possible.  Dont abort.
				}
			}
			// These steps run even when the book was never logged in. Excel controls are left in
			// place when the workbook is closing.
			bc.cleanUpTouchThread();
			if (!isWorkbookClosing)
				bc.cleanUpExcelControls();

			bc.releaseHiddenCalculatedValueManager();
			bc.releaseCalculatedMemberManager();

			// From here on every step needs a logged-in server provider. If any link in that chain
			// is missing, the method returns after the local teardown above, and the worksheet
			// map, lock map, slicers and status bar are not touched.
			if (bc.book == null)
				return;
			if (bc.book.serverProvider == null)
				return;
			if (!bc.book.serverProvider.isLoggedIn())
				return;

			// The UI is switched to the logged-off state before the book is reset, so
			// updateEnabled still sees the controller as it was.
			Com.Sas.Ses.OfficeIntegration.Model.StateProvider loggedOffState = Com.Sas.Ses.OfficeIntegration.Model.StateProvider.createStateProvider(new LoggedOffClientState());
			updateEnabled(loggedOffState, bc);

			bc.book.reset();

			bc.nukeCDACache();

			// check and remove from BCbyWorksheet dictionary
			if (_htBCbyWorksheet != null && _htBCbyWorksheet.Keys != null && _htBCbyWorksheet.Keys.Count > 0)
			{
				// Matching keys are gathered into a separate list first, because removing entries
				// while enumerating Keys would break the enumeration. Several worksheet keys can
				// point at the same controller, and each of them is removed.
				System.Collections.ArrayList keylist = new System.Collections.ArrayList();

				// remove anything that points to bc
				foreach (object key in _htBCbyWorksheet.Keys)
				{
					if (_htBCbyWorksheet[key] == bc)
						keylist.Add(key);
				}

				if (keylist.Count > 0)
				{
					// now remove all associated keys
					foreach (object akey in keylist)
					{
						_htBCbyWorksheet.Remove(akey);
					}
				}
			}
			// Slicer shapes are purged only for valid workbooks. An invalid workbook skips
			// straight to menu reset and lock removal.
			if (isValidWorkbook)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("logout purgeingSlicers", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
				purgeSlicerCombos(bc);
			}

			if (applicationExcel.CommandBars != null)
			{
				ResetFMRightMouseMenus(applicationExcel.CommandBars[Constants.FMSConstantExcelWorksheetCellMenu]);
			}

			Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Checking for locks to unregister.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
			// The lock map is keyed by the controller itself. When the lookup gives null, no lock
			// is unregistered.
			object objLock = _htLock[bc];
			if (objLock != null)
			{
				LockBundle lb = (LockBundle)objLock;
				// This long condition only chooses which debug message to write. The lock is
				// removed from LockBundle and from _htLock in both cases.
				if (lb != null && lb.bc != null && lb.bc.user != null && lb.bc.user.lockName != null && lb.bc.user.lockName.Length > 0 && lb.bc.user.lockName.CompareTo("") != 0)
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Unregistering lock " + lb.bc.user.lockName + ".", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
				}
				else
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Unregistering unknown lock.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
				}
				LockBundle.RemoveLock(lb);
				_htLock.Remove(bc);
			}

			// The server logout comes after the locks and maps are cleared, and the status bar is
			// cleared last.
			bc.book.serverProvider.logout();

			applicationExcel.StatusBar = false;
		}
		/// <summary>
		/// Lets each TableController react to logout, then deletes slicer shapes from the
		/// workbook's visible worksheets. A shape counts as a slicer when its name contains
		/// Constants.FMSConstantSlicerIdentifier. Any exception in the sheet scan is swallowed, and
		/// the exception-reporting flag is restored in finally.
		/// </summary>
		private void purgeSlicerCombos(BookController bc)
		{
			if (bc.viewControllers != null && bc.viewControllers.Length != 0)
			{
				foreach (ViewController vc in bc.viewControllers)
				{
					if (vc is TableController)
						((TableController)vc).onLogout();
				}
			}

			bool previousSuppressionStatus = false;
			Microsoft.Office.Interop.Excel.Workbook workbook = bc.workbook;

			try
			{
				// Exception reporting is suppressed only around fetching the Worksheets collection
				// and is restored right after. The finally block restores it again in case the
				// fetch throws.
				previousSuppressionStatus = SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting;
				SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = true;

				Microsoft.Office.Interop.Excel.Sheets worksheets = workbook.Worksheets;

				SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = previousSuppressionStatus;

				foreach (object osheet in worksheets)
				{
					Microsoft.Office.Interop.Excel.Worksheet workSheet = (Microsoft.Office.Interop.Excel.Worksheet)osheet;
					// hidden sheets cannot have slicers so we dont check them.
					if ((int)workSheet.Visible == -1)
					{
						// delete slicers
						Microsoft.Office.Interop.Excel.Shapes shapes = workSheet.Shapes;
						if (shapes != null && shapes.Count > 0)
						{
							// Shapes are collected first and deleted afterwards because the Shapes
							// collection is indexed from 1 and shifts as items go. For example,
							// with three shapes where shapes 1 and 2 are slicers, deleting shape 1
							// inside the loop would move the old shape 2 to index 1 and skip it,
							// and index 3 would then run past the end.
							int count = shapes.Count;
							System.Collections.ArrayList shapesToDelete = new System.Collections.ArrayList();

							for (int i = 1; i <= count; i++)
							{
								string slicerIdentifier = Constants.FMSConstantSlicerIdentifier;
								Microsoft.Office.Interop.Excel.Shape shape = shapes.Item(i);
								// The match is a case-sensitive substring search anywhere in the
								// shape name, not a prefix test.
								if (shape.Name.IndexOf(slicerIdentifier) != -1)
								{
									shapesToDelete.Add(shape);
								}
							}
							if (shapesToDelete.Count > 0)
							{
								foreach (Microsoft.Office.Interop.Excel.Shape shape in shapesToDelete)
								{
									// A shape that fails to delete is traced, and the remaining
									// shapes are still deleted.
									try
									{
										if (shape == null)
											continue;

										shape.Delete();
									}
									catch (Exception ex)
									{
										Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.TRACE);
									}
								}
								// Releases the sheet's COM reference once its slicer shapes have
								// been deleted.
								Helper.ReleaseComObject("ApplicationController purgeSlicerCombos - Excel.Worksheet", osheet);
							}
						}
					}
				}
				Helper.ReleaseComObject("ApplicationController purgeSlicerCombos - Excel.Worksheets", worksheets);
			}
			catch (Exception)
			{
			}
			finally
			{
				// just to be safe!
				SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = previousSuppressionStatus;
			}
		}

		#region IApplicationController Members

		//------------------------------------------------------------------------------------//
		public void logout(	int		row_Excel,
							int		column_Excel,
							object	userInfo)
		{
			// Logs out the active workbook's controller. Pending temporal-dimension records and
			// the protection map dialog are checked before any session state is touched.
			BookController bc = getActiveBookController();
			if (bc == null)
				return;

			// Check for unsaved temporal dim pending unique keys.
			bc.checkForUnsavedPendingRecords(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_All);
			bc.checkProtectionMapDialog();

			// An online book releases its calculated-member managers and then, only if it is
			// logged in, runs the full internal logout. An offline book only calls the provider's
			// logout. If an online book is not logged in, the method returns before the status bar
			// and selection update.
			if (!bc.book.offline)
			{
				bc.releaseHiddenCalculatedValueManager();
				bc.releaseCalculatedMemberManager();

				if (bc.book.serverProvider == null)
					return;
				if (!bc.book.serverProvider.isLoggedIn())
					return;

				logout(bc);
			}
			else
			{
				bc.book.serverProvider.logout();
			}
				applicationExcel.StatusBar = false;

			// Replays a selection change for the active cell so the selection handling runs again
			// after the logout.
			using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> activeSheetW = bc.workbook.eoa_ActiveSheet())
			{
				OnSelectionChange(activeSheetW.excelObject, applicationExcel.ActiveCell);
			}
		}

		/// <summary>
		/// Walks the controller's views and stops at the first table that blocks going offline. It
		/// returns false together with that one resource message, so only the first failure is
		/// reported. Supplemental tables are tested before the general Table case. validateForWeb
		/// casts supplemental tables to Table, so reversing the order would send them into the
		/// table checks. Controllers that are not TableControllers always pass.
		/// </summary>
		private bool performPreOfflineChecks(BookController bcFound, out string errStr)
		{
			bool success = true;
			errStr = "";
			// Go thru each viewController and make sure that file can go offline.
			foreach (ViewController vc in bcFound.viewControllers)
			{
				if (vc is TableController)
				{
					TableController tc = (TableController)vc;
					if (vc.view is Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)
					{
						errStr = _rmT.GetString("FMSCantGoOfflineWithSupplemental");
						success = false;
						break;
					}
					else if (vc.view is Com.Sas.Ses.OfficeIntegration.View.Table)
					{
						Com.Sas.Ses.OfficeIntegration.View.Table t = (Com.Sas.Ses.OfficeIntegration.View.Table)vc.view;
						// The table checks run in a fixed order: frequency or currency, automatic
						// allocation, rollups, reconcile rules, filtering, then a query transform.
						// Only the first one that fails sets errStr.
						if(!tc.checkForFrequencyOrCurrency())
						{
							success = false;
							errStr = _rmT.GetString("FMSCantGoOfflineWithFreqCurr");
							break;
						}
						else if (t.automaticAllocationEnabled())
						{
							success = false;
							errStr = _rmT.GetString("FMSCantGoOfflineWithAAEnabled");
							break;
						}
						else if (t.timeRollUpEnabled() || t.nonTimeRollUpWritable)
						{
							success = false;
							errStr = _rmT.GetString("FMSCantGoOfflineWithRollupsEnabled");
							break;
						}
						else
						{
							if (t.reconcileRulesInfo != null && t.reconcileRulesInfo.enabled)
							{
								success = false;
								errStr = _rmT.GetString("FMSCantGoOfflineWithReconcileEnabled");
								break;
							}

							bool isHidden;
							if (t.filteringIsOn(out isHidden))
							{
								success = false;
								errStr = _rmT.GetString("FMSCantGoOfflineWithFilteringEnabled");
								break;
									}
							else
							{
								Com.Sas.Ses.OfficeIntegration.Model.Query query = t.getQuery();
								if (query != null && query.hasTransform)
								{
									success = false;
									errStr = _rmT.GetString("FMSCantGoOfflineWithTransform");
									break;
								}
							}
						}
					}
				}
			}	// foreach

			return success;
		}

		//------------------------------------------------------------------------------------//
		public void goOffline(	int		row_Excel,
								int		column_Excel,
								object	userInfo)
		{
			// Every exit path from this method releases this COM workbook reference.
			Microsoft.Office.Interop.Excel.Workbook workbook = applicationExcel.ActiveWorkbook;
			BookController bcFound = controllerFromWorkbook(workbook);
			if (bcFound == null || bcFound.book == null)
			{
				Helper.ReleaseComObject("ApplicationController goOffline - Excel.Workbook", workbook);
				return;
			}
			string errStr = "";
			// A failed pre-check shows its message and returns before anything is sent to the
			// server.
			bool pass = performPreOfflineChecks(bcFound, out errStr);
			if (!pass)
			{
				Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(errStr, _rmT.GetString("FMSMessageBoxCaptionProduct"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				Helper.ReleaseComObject("ApplicationController goOffline - Excel.Workbook", workbook);
				return;
			}
			// Display message to user that if they proceed with this operation the file will be saved to the repository as it is.

			Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.FMExcelServiceInterface fser = bcFound.book.serverProvider.getFMExcelService();
			Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.getFormRequest gfr = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.getFormRequest();
			gfr.formId = bcFound.user.budget.formId;
			Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.form gfrform = fser.getForm(gfr).form;
			int origFormId = bcFound.user.budget.formId;
			// The name without its extension feeds both the confirmation message and the default
			// save name.
			string origFileName = stripExcelExtension(workbook.Name);
			string formAssignmentMsg = string.Format(_rmT.GetString("FMSOfflineFileMsg2"), origFileName);
			if (Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(_rmT.GetString("FMSOfflineFileMsg1") + "\n\n" + formAssignmentMsg,
				_rmT.GetString("FMSCheckOutForm"),
				System.Windows.Forms.MessageBoxButtons.YesNo,
				System.Windows.Forms.MessageBoxIcon.Warning,
				System.Windows.Forms.MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.Yes)
			{
				Helper.ReleaseComObject("ApplicationController goOffline - Excel.Workbook", workbook);
				return;
			}

			System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			// Check to see if formset already exists in name.
			System.Text.StringBuilder formSetFNameSB = new System.Text.StringBuilder(bcFound.user.budget.formSetName);
			Publish.replaceInvalidFileChars(formSetFNameSB);
			formSetFNameSB.Append(_rmT.GetString("DashChar"));

			// The extension comes from the workbook's full path, so the saved copy keeps the
			// original file type.
			System.IO.FileInfo oldFileInfo = new System.IO.FileInfo(workbook.FullName);
			if (!origFileName.StartsWith(formSetFNameSB.ToString()))
			{
				saveFileDialog.FileName = formSetFNameSB.ToString() + origFileName + oldFileInfo.Extension;
			}
			else
			{
				saveFileDialog.FileName = origFileName + oldFileInfo.Extension;
			}
			if (saveFileDialog.ShowDialog().Equals(System.Windows.Forms.DialogResult.OK))
			{
				Com.Sas.Ses.OfficeIntegration.View.Book book = bcFound.book;
				// Views that were never initialized are refreshed before local state is saved, so
				// their data goes into the offline copy.
				book.refreshUninitializedViews(null);

				string errMessage = "";
				bool success = true;
				// The copy of the file must have working data & styling to ensure proper exportng.
				// The workbook that is currently open always has the most valid data.
				System.DateTime dt = System.DateTime.Now;

				// The local data name is "ofl_" followed by the current time as a Windows file
				// time. Two go-offline runs in different clock ticks therefore get different
				// names.
				string localDataFileName = "ofl_" + dt.ToFileTime();
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Time in long time format: " + dt.ToLongTimeString(), Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Time in os time format: " + dt.ToFileTime().ToString(), Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
				bool inMemory = true;
				// The in-memory worksheet store over the open workbook is attached to the book as
				// OfflineData before saveLocalState runs.
				ExcelWorksheetStore store = new ExcelWorksheetStore(workbook, inMemory);
				book.ofld = new Com.Sas.Ses.OfficeIntegration.Model.OfflineData(localDataFileName, store, inMemory);

				// The form is checked out and the workbook closed only after local state is saved.
				// If saving fails, the offline data is destroyed below.
				if (bcFound.saveLocalState(out errMessage))
				{
					book.ldmFileName = localDataFileName;
					try
					{
						// Register the setting offline status before closing the workbook.
						Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.checkOutFormRequest clfr = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.checkOutFormRequest();
						clfr.formId = origFormId;
						// The checkout is registered on the server before the workbook closes. The
						// controller's lock-map entry is then dropped, so no later logout removes
						// a lock for it.
						Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.checkOutFormResponse clfResponse = fser.checkOutForm(clfr);

						if ( _htLock[bcFound] != null )
						{
							_htLock.Remove(bcFound);
						}

						using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> excelApplicationW = workbook.eoa_Application())
						{
							Microsoft.Office.Interop.Excel.Application appExcel = excelApplicationW.excelObject;
							// Alerts are turned off so Close(true, file name) saves under the
							// chosen name without an Excel prompt, and they are turned back on
							// afterwards.
							appExcel.DisplayAlerts = false;
							workbook.Close(true, saveFileDialog.FileName, Type.Missing);
							appExcel.DisplayAlerts = true;
						}
					}
					catch (Exception ex)
					{
						// On any failure during checkout or close, the book is marked online
						// again, the provider goes back online, and the full exception text
						// becomes the message.
						success = false;
						book.offline = false;
						book.serverProvider.goOnline();
						errMessage = ex.ToString();
						Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, "", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.TRACE);
					}
				}
				else
				{
					success = false;
				}

				if (!success)
				{
					// An empty message is replaced with the generic fatal-error text. The
					// not-offline notice is always appended, and any OfflineData created earlier
					// is destroyed.
					if (errMessage.Length <= 0)
						errMessage = _rmT.GetString("FMSOfflineFatalError");

					errMessage = errMessage + "\n" + _rmT.GetString("FMSWorkbookNotOffline");
					Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(errMessage, _rmT.GetString("FMSOfflineAnn"));
					if (book.ofld != null)
						book.ofld.destroy();
				}
			}
			Helper.ReleaseComObject("ApplicationController goOffline - Excel.Workbook", workbook);
		}

		//------------------------------------------------------------------------------------//
		public void validateForWeb(	int		row_Excel,
									int		column_Excel,
									object	userInfo)
		{
			// Collects every web-compatibility problem into messages and shows them together in
			// one box, or shows a success box when the list is empty. Either box is shown only
			// when the controller is valid, is not holding CDA, and its provider is logged in.
			// Otherwise the method ends without a message.
			System.Collections.Generic.List<string> messages = new System.Collections.Generic.List<string>();

			BookController bcFound = getActiveBookController();
			// The DAV request is built once from the add-in's server information and reused for
			// every calculated-member validation.
			SAS.FM.Common.DavRequest davRequest = new SAS.FM.Common.DavRequest(SAS.FM.Common.Addin.Server().ServerInformation);

			Com.Sas.Ses.OfficeIntegration.View.View[] viewCollection = bcFound.book.views;

			if (viewCollection != null)
			{

				if (sideBySideTablesExist())
				{
					messages.Add(_rmT.GetString("FMSMessageSaveSideBySideTables"));
				}

				bool breakFromChecks = false;

				foreach (Com.Sas.Ses.OfficeIntegration.View.View aView in viewCollection)
				{
					// Only OLAP and supplemental tables are checked. A supplemental table for
					// which isHCM is true adds a message and ends the whole view loop, so later
					// views are not checked.
					if (aView is Com.Sas.Ses.OfficeIntegration.View.OlapTable ||
						aView is Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)
					{
						Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)aView;
						if (table is Com.Sas.Ses.OfficeIntegration.View.SupplementalTable && ((Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)table).isHCM())
						{
							messages.Add(_rmT.GetString("FMSMessageBadSupp"));
							break;
						}
						else
						{
							// breakFromChecks is shared across tables. After the first grouper is
							// found in any table, the grouping scan is skipped for the rest, so
							// that message is added once, while the other checks keep running.
							if (!breakFromChecks)
							{
								Com.Sas.Ses.OfficeIntegration.Model.Query queryToCheck = table.getQuery();

								// Row hierarchies are scanned first. Column hierarchies are
								// scanned only when no row grouper was found.
								for (int i = 0; i < queryToCheck.rowQueryChunk.numHierarchies; i++)
								{
									if (queryToCheck.rowQueryChunk.isGrouper(i))
									{
										messages.Add(_rmT.GetString("FMSMessageBadGrouping"));
										breakFromChecks = true;
										break;
									}
								}

								if (!breakFromChecks)
								{
									for (int i = 0; i < queryToCheck.columnQueryChunk.numHierarchies; i++)
									{
										if (queryToCheck.columnQueryChunk.isGrouper(i))
										{
											messages.Add(_rmT.GetString("FMSMessageBadGrouping"));
											breakFromChecks = true;
											break;
										}
									}
								}
							}

							if (table.calculatedMembers != null && table.calculatedMembers.Length != 0)
							{
								foreach (Com.Sas.Ses.OfficeIntegration.Model.CalculatedMember calcMember in table.calculatedMembers)
								{
									System.Collections.Generic.List<string> iMessages = null;

									// Each calculated member's invariant formula is validated.
									// Every message returned is formatted with the member's code
									// through the CalculatedMemberNameAndErrorMsg resource.
									if (!FormulaUtils.validateCMForWeb(calcMember.formulaInvariant, out iMessages, davRequest, _rmT))
									{
										string calcMemberNameErrMsg = _rmT.GetString("CalculatedMemberNameAndErrorMsg");
										foreach (string iMessage in iMessages)
										{
											string tMessage = System.String.Format(calcMemberNameErrMsg, calcMember.code, iMessage);
											messages.Add(tMessage);
										}
									}
								}
							}
							Com.Sas.Ses.OfficeIntegration.Model.Query query = table.getQuery();
							if (query != null)
							{
								Com.Sas.Ses.OfficeIntegration.Model.QueryChunk colQC = query.columnQueryChunk;
								Com.Sas.Ses.OfficeIntegration.Model.QueryChunk rowQC = query.rowQueryChunk;
								if (colQC != null && rowQC != null)
								{
									// The unsupported-navigation message is added at most once
									// across all tables, thanks to the Contains check.
									if (colQC.crossproduct || rowQC.crossproduct)
									{
										string msg = _rmT.GetString(
											"FMSMessageNonRaggedNavigationNotSupported");
										if (!messages.Contains(msg))
										{
											messages.Add(msg);
										}
									}
								}
								// get all hierarchies
								System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy> allQueryHierarchies =
									new System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy>();
								// Column, row and, when present, slicer hierarchies are combined
								// into one list. The first hierarchy with member styles adds the
								// styles message and ends this table's scan. The message is not
								// de-duplicated, so it can appear once per table.
								Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] columnQueryHierarchies = query.columnQueryChunk.hierarchies;
								Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] rowQueryHierarchies = query.rowQueryChunk.hierarchies;	
															
								allQueryHierarchies.AddRange(columnQueryHierarchies);
								allQueryHierarchies.AddRange(rowQueryHierarchies);
								if (query.slicerQueryChunk != null)
								{
									Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] slicerQueryHierarchies = query.slicerQueryChunk.hierarchies;
									allQueryHierarchies.AddRange(slicerQueryHierarchies);
								}
								foreach (Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy qh in
									allQueryHierarchies)
								{
									Com.Sas.Ses.OfficeIntegration.View.Table.MemberStyleBundle[] msbs =
										table.getMemberStyleBundles(qh.getMetaDataHierarchy(query.cube,
										query));
									if (msbs != null && msbs.Length != 0)
									{
										messages.Add(_rmT.GetString(
											"FMSMessageStylesNotSupported"));
										break;
									}
								}
							}
						}
					}
				}
			}

			// Check for use of CDA.
			bool cdaFound = false;
			// The CDA scan runs only for a valid controller that is not holding CDA and whose book
			// has a logged-in provider.
			if (isValidBookController(bcFound) && !bcFound.holdCDA && bcFound.book != null && bcFound.book.serverProvider != null &&
				bcFound.book.serverProvider.isLoggedIn())
			{
				try
				{
					// Go thru each worksheet and check for CDA in FormulaInvariantAsObject property of formula cell ranges.
					BookController.FormulaCellRange [] worksheetFormualRangesToRestore = bcFound.formulaCells;

					if (worksheetFormualRangesToRestore != null && worksheetFormualRangesToRestore.Length != 0)
					{
						foreach (BookController.FormulaCellRange fcr in worksheetFormualRangesToRestore)
						{
							Microsoft.Office.Interop.Excel.Range r = fcr.formulaCells;
							try
							{
								if (r == null)
									continue;

								if (r.Areas == null)
									continue;

								// Go thru each of the areas checking for the CDA method string in each of the formui.
								for (int ai = 0; ai < r.Areas.Count && cdaFound == false; ai++)
								{
									// Areas is indexed from 1, so the loop counter is offset by
									// one. The loop also stops as soon as CDA is found.
									Microsoft.Office.Interop.Excel.Range area = r.Areas[ai + 1];

									using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> worksheetW = area.eoa_Worksheet())
									{
										Microsoft.Office.Interop.Excel.Worksheet worksheet = worksheetW.excelObject;

										string worksheetName = worksheet.Name;

										// Areas on the hidden worksheets, or on a worksheet whose
										// parent is not this controller's workbook, are skipped.
										if (worksheetName.Equals(Constants.FMSConstantWorksheetFMSSheetHidden) || worksheetName.Equals(SAS.FM.Common.HiddenWorksheet.SheetName))
											continue;

										using (var parentW = (SAS.FM.Common.ExcelTypeWrapper<object>)worksheet.eoa_Parent())
										{
											if ((Microsoft.Office.Interop.Excel.Workbook)parentW.excelObject != bcFound.workbook)
												continue;
										}

										// A single-cell area gives back a scalar instead of an
										// array, so it is wrapped in a 1×1 array. The loops read
										// the bounds with GetLowerBound and GetUpperBound because
										// arrays from Excel start at 1, while the wrapper starts
										// at 0.
										object f = area.getFormulaInvariantAsObject();
										System.Array formulaArray2D;
										if (f is System.Array)
										{
											formulaArray2D = (System.Array)f;
										}
										else
										{	// a single element array
											formulaArray2D = new object[1, 1];
											formulaArray2D.SetValue(f, 0, 0);
										}
										// Go thru each element and check for CDA.
										for (int ri = formulaArray2D.GetLowerBound(0);
											ri <= formulaArray2D.GetUpperBound(0) && cdaFound == false; ri++)
										{
											for (int ci = formulaArray2D.GetLowerBound(1);
												ci <= formulaArray2D.GetUpperBound(1) && cdaFound == false; ci++)
											{
												string formula = (string)formulaArray2D.GetValue(ri, ci);
												string[] methodNames = new string[]{
									Com.Sas.Ses.OfficeIntegration.View.Constants.
									FMSConstantCDAGetMethodName,
									Com.Sas.Ses.OfficeIntegration.View.Constants.
									FMSConstantCDANameMethodName,
									Com.Sas.Ses.OfficeIntegration.View.Constants.
									FMSConstantCDADescMethodName,
									Com.Sas.Ses.OfficeIntegration.View.Constants.
									FMSConstantCDAPropertyMethodName,
									Com.Sas.Ses.OfficeIntegration.View.Constants.
									FMSConstantCDACommentMethodName
									};

												string errMessage;
												int[] errorIndex = null;
												// Each formula is parsed for the five CDA method
												// names. Any non-null argument list means a CDA call
												// was found, so the message is added once and every
												// loop stops.
												System.Collections.ArrayList argLists =
													FormulaUtils.parseFormula(formula,
													methodNames, bcFound, worksheet,
													out errMessage, false, out errorIndex, true, worksheetName, null);
												if (argLists != null && argLists.Count > 0)
												{
													foreach (object argList in argLists)
													{
														if ((string[])argList != null)
														{
															messages.Add(_rmT.GetString(
																"FMSMessageCDANotSupported"));
															cdaFound = true;
															break;
														}
													}
												}
											}
										}
									}
								}

								// Leaves the range loop once CDA is found. An exception on one
								// range is traced and scanning moves on to the next range.
								if (cdaFound)
									break;
							}
							catch (Exception ex)
							{
								Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.TRACE);
							}	// catch block
						}	// foreach fcr
					}	// if worksheetFormulaCellRangesToRestore
				}
				catch (System.Runtime.InteropServices.COMException ex)
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.TRACE);
				}	// catch block

				using (System.IO.StringWriter stringWriter = new System.IO.StringWriter())
				{	
					// The messages are written one per line after a leading blank line and
					// appended to the failed-validation heading.
					if (messages.Count > 0)
					{
						stringWriter.WriteLine();
						for (int i = 0; i < messages.Count; ++i)
							stringWriter.WriteLine(messages[i]);

						System.Windows.Forms.MessageBox.Show(Com.Sas.Ses.OfficeIntegration.Dialogs.CalculatedMemberWizard.ResMgr.GetString("FMSFormulaFailedValidation") + stringWriter.ToString(),
							_rmT.GetString("FMSMessageBoxCaptionWebValidation"));
					}
					else
					{
						System.Windows.Forms.MessageBox.Show(_rmT.GetString("FMSMessageValidationSuccessful"),
							_rmT.GetString("FMSMessageBoxCaptionWebValidation"));
					}
				}

			}
		}

		//------------------------------------------------------------------------------------//
		public void publish(	int		row_Excel,
								int		column_Excel,
								object	userInfo)
		{
			Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Publish(...) function is called.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.VERBOSE_DEBUG);
			Publish pub = new Publish(this, applicationExcel);
			// The publish copies the workbook with SaveCopyAs, which does not go through the add-in's
			// before-save step: it is run first, as Save template does.
			bool cancelled = false;
			// The before-save handler runs only when there is an active workbook.
			if (applicationExcel.ActiveWorkbook != null)
				OnWorkbookBeforeSave(applicationExcel.ActiveWorkbook, false, ref cancelled);
			pub.publishReport();
		}
		//------------------------------------------------------------------------------------//
		public void exportToXBRL(ExcelCoordinate ecoord)
		{
			BookController bcFound = null;
			bcFound = getActiveBookController();
		}
		//------------------------------------------------------------------------------------//

		public bool isFileOpenEnabled()
		{
			// The File Open button is looked up by its control id on the first call and cached in
			// _fileOpenButton. Later calls read Enabled from the cached control.
			if (this._fileOpenButton == null)
			{
				Microsoft.Office.Core.CommandBarControl openFileCommandBarControl = applicationExcel.CommandBars.FindControl(Microsoft.Office.Core.MsoControlType.msoControlButton, 23, System.Type.Missing, System.Type.Missing);
				this._fileOpenButton = (Microsoft.Office.Core.CommandBarButton)openFileCommandBarControl;
			}
			return _fileOpenButton.Enabled;
		}
		public bool isActiveCellBeingEdited()
		{
			try
			{
				// A disabled File Open button is read as cell edit mode. If that check throws, the
				// fallback returns false when there is no active sheet or Goto succeeds, and true
				// on a COMException. Any other exception from the fallback propagates.
				return !isFileOpenEnabled();
			}
			catch (Exception ex)
			{
				// Try to find out if it is really in cell edit mode or if there is another problem shutting down for example.
				try
				{
					using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> worksheetW = applicationExcel.eoa_ActiveSheet())
					{
						// If worksheet is really null - possibly shutting down so there is no active sheet - pass cell edit mode and ignore this error.
						if (worksheetW == null || worksheetW.excelObject == null)
							return false;
					}

					// There is a worksheet so in cell edit mode try the Goto method on the Selection object to determine if in cell edit mode - as a last resort and just as a double check.
					applicationExcel.Goto(applicationExcel.Selection, false);
					// If the above is successful then not in cell edit mode.
					return false;
				}
				catch (System.Runtime.InteropServices.COMException comEx)
				{
					// In Excel 2007 or earlier the COMException will be raised so template will pass cell edit mode check.
					return true;
				}
			}
		}
		public void showActiveCellEditModeError()
		{
            Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox.Show(_rmT.GetString("FMSMessageQuitCellEditMode"), _rmT.GetString("FMSMessageBoxCaptionProduct"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
		}

		//------------------------------------------------------------------------------------//
		public void test(	int		row_Excel,
							int		column_Excel,
							object	userInfo)
		{
			using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> activeWorkbookW = applicationExcel.eoa_ActiveWorkbook())
			{
				Microsoft.Office.Interop.Excel.Workbook	workbook		= activeWorkbookW.excelObject;
			}
		}

        #endregion

        /// <summary>
        /// Builds an n×1 column array from the strings. Any string that double.TryParse accepts
        /// under the current culture gets Constants.Character_Apostrophe put in front, so the cell
        /// is written as text and not as a number. For example, {"12", "abc"} becomes a 2×1 array
        /// holding the prefixed "12" and "abc" unchanged. A null string fails TryParse and stays
        /// null.
        /// </summary>
        internal static object[,] toDoubleDimObjectArray(string[] ss)
        {
            object[,] ds = new object[ss.Length, 1];
            for (int i = 0; i < ss.Length; i++)
            {
                string s = ss.GetValue(i) as string;
                double d = 0;
                if (double.TryParse(s, out d))
                {
                    s = Constants.Character_Apostrophe + s;
                }
				ds.SetValue(s, i, 0);
			}
            return ds;
        }

        /// <summary>
        /// Flattens the 2-D array with toArray1D. A null result gives an empty array. Elements that
        /// are not strings stay null, so the output length always matches the flattened length.
        /// </summary>
        internal static string[] toSingleDimStringArray(object[,] os)
        {
            object[] objArray = os.toArray1D();
			if (objArray == null)
				return new string[0];

            string[] ss = new string[objArray.Length];
            for (int i = 0; i < objArray.Length; i++)
            {
				object obj = objArray[i];
				if (obj is string)
					ss[i] = (string)obj;
			}
            return ss;
        }

        /// <summary>
        /// Writes the formulas only when the range's row and column counts match the array's
        /// dimensions exactly. For example, a 3-row, 1-column range needs a 3×1 array. A null
        /// range, an empty array or a size mismatch returns without writing anything.
        /// </summary>
        internal static void setRangeFormulas(Microsoft.Office.Interop.Excel.Range range, object[,] formulas2D)
        {
            if (range == null)
                return;
            if (formulas2D == null || formulas2D.GetLength(0) <= 0 || formulas2D.GetLength(1) <= 0)
                return;
            if (range.Rows.Count != formulas2D.GetLength(0) || range.Columns.Count != formulas2D.GetLength(1))
                return;

            // Exception reporting is suppressed during the write and switched off again
            // afterwards.
            SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = true;
			{
				range.setFormulaInvariantAsObjectArray2D(formulas2D);
			}
            SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = false;
        }

        internal static void setRangeFormulas(Microsoft.Office.Interop.Excel.Range range, string[] formulas)
        {
            if (range == null)
                return;
            if (formulas == null || formulas.Length == 0)
                return;
            if (range.Columns.Count > 1)
                return;
            if (range.Rows.Count != formulas.Length)
                return;

            object[,] formulas2D = toDoubleDimObjectArray(formulas);

            setRangeFormulas(range, formulas2D);
        }
    }
}
