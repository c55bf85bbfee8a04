/*
 * Refreshes the workbook's views through the book and, afterwards, recalculates Excel, autofits
 * table columns and clears the CDA cache. It also finds view controllers by view, by cell or by
 * name, and temporarily marks other controllers as refreshing. It builds the right-click Convert
 * To CDA item, and it rewrites formulas so that references into tables become CDA strings. Every
 * public refresh goes through refresh(RefreshOptions, bool), which stores _recalculate for
 * onRefresh to read and clears _forcedRefresh when it finishes. freezeViewControllerRefreshing and
 * unfreezeViewControllerRefreshing share the saved states in htVCRefresh, so they must be called
 * as a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Collections;
using System.Windows.Forms;
using System.Xml.Xsl;

using office = Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Win32;

using SAS.Shared.MSOffice;
using SAS.Shared.MSOffice.Spreadsheet;
using SAS.FM.Excel;
using SAS.FM.ExcelAddin;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Dialogs.Services;
using Com.Sas.Ses.OfficeIntegration.Mako;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs.Templates;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Mako;

using Com.Sas.Analytics.DataSources;
using Com.Sas.Analytics.OMR.Adapters;
using Com.Sas.Analytics.OMR.Exceptions;
using Com.Sas.Ses.OfficeIntegration.VisualAttributes;
using SAS.DataIntegrationStudio.Client.Proxy.CoreProvider;
using SAS.Interop.Controls;

namespace PririTor
{
	public partial class BookController: Controller, ViewEventInterface, LocaleInterface
		, CalculatedMemberInterface, RefreshActiveInterface, ScreenInterface
	{
		#region Private Methods
        private void refreshAllTables(WriteBackResponseHandler wbrh)
        {
            // Combines the all-tabs flag with the book-query flag by bitwise OR, so every tab is
            // refreshed and queried again.
            int refreshparms = Constants.RefreshParms_RefreshAllTabs | Constants.RefreshParms_BookQuery;
            RefreshOptions rfo = new RefreshOptions(refreshparms, RefreshOptions.Refresh_Reason_Unknown);
            rfo.wbrh = wbrh;
            // Always asks for recalculation afterwards, which onRefresh carries out.
            refresh(rfo, true);
        }
        			
		/// <summary>
		/// Marks each view as needing refresh, by name, in the book; an empty list changes nothing.
		/// </summary>
		public void updateViewRefreshList(List<View> viewList)
		{
			foreach (View v in viewList)
			{
				book.viewNeedsRefresh(v.name);
			}
		}

        /**
 * Refresh All Tables - Refresh Only Active Sheet is set
 */
        private void refreshAllTablesWithActiveOption(WriteBackResponseHandler wbrh)
        {
            // Without a book there is nothing to mark or refresh, so no refresh is started.
            if (book == null)
            {
                return;
            }
            // Collects only the Table views and marks each one, rather than setting the all-tabs
            // flag.
            if (book.views != null && book.views.Length > 0)
            {

                View[] views = book.views;
                List<View> viewList = new List<View>();

                foreach (View v in views)
                {
                    if (v is Table)
                    {
                        Table tempTable = (Table)v;
                        viewList.Add(tempTable);
                    }
                }
                if (viewList.Count > 0)
                {
                    updateViewRefreshList(viewList);
                }
            }

            // Only the book-query flag is set, so the refresh relies on the per-table marks made
            // above instead of refreshing every tab.
            int refreshparms = Constants.RefreshParms_BookQuery;
            RefreshOptions rfo = new RefreshOptions(refreshparms, RefreshOptions.Refresh_Reason_Unknown);
            rfo.wbrh = wbrh;
            refresh(rfo, true);
        }
		#endregion

		#region "Public Methods"
        /// <summary>
        /// Chooses the refresh style from the book's refreshActiveSheetOnly setting; it does
        /// nothing when no book is loaded.
        /// </summary>
        public void selectRefreshTypeOnFormOpen(WriteBackResponseHandler wbrh)
        {
            if (book == null)
            {
                return;
            }

            if (book.refreshActiveSheetOnly)
            {
                refreshAllTablesWithActiveOption(wbrh);
            }
            else
            {
                refreshAllTables(wbrh);
            }
        }

		/// <summary>
		/// Refresh from Excel's calculate (OnCalcluate), so we don't force the calculation
		/// </summary>
		public void refreshCalcOption(bool recalculate)
		{
			// Unlike the other entry points, the caller decides whether onRefresh recalculates
			// Excel afterwards.
			int refreshparms = Constants.RefreshParms_BookQuery;
			RefreshOptions rfo = new RefreshOptions(refreshparms, RefreshOptions.Refresh_Reason_Unknown);
			refresh(rfo, recalculate);
		}

		/// <summary>
		/// The settings flag limits the freeze to screen updating, and the returned settings object
		/// must be handed back to thaw(Object) to restore it.
		/// </summary>
		public Object freezeScreenUpdating()
		{
			RequestedExcelSettings resp = new RequestedExcelSettings();
			resp.excelSettingsChangeFlag = Constants.ExcelSettingsChange_ScreenUpdating;
			resp.screenUpdating = false;
			return freeze(resp);
		}

		/// <summary>
		/// Ignores null or any object that is not OriginalExcelSettings, so any value returned by
		/// freezeScreenUpdating can be passed in without checking.
		/// </summary>
		public void thaw(Object o)
		{
			if (o == null) return;
			if (o is OriginalExcelSettings == false) return;
			thaw((OriginalExcelSettings)o);
		}
        
		public void refresh(RefreshOptions refreshoptions, bool recalculate)
		{
			// Stored for onRefresh, which reads it to decide whether to recalculate Excel.
			this._recalculate = recalculate;
			try
			{
				// The book sees this controller as its screen interface only while this refresh
				// runs.
				book.screenInterface = this;
				// Every refresh started here is marked as book-controlled, on top of whatever
				// flags the caller set.
				refreshoptions.RefreshParms = refreshoptions.RefreshParms | Constants.RefreshParms_BookControlled;
				book.refresh(refreshoptions);
			}
			finally
			{ 
				// Runs even if the book's refresh throws, so the screen interface link and the
				// forced-refresh flag never outlive the call.
				book.screenInterface = null;
				_forcedRefresh = false;
			};
		}

		public void refresh(bool requery)
		{
	
			// For example, requery false leaves RefreshParms_None, and requery true adds the
			// book-query flag.
			int refreshparms = Constants.RefreshParms_None;
			if (requery == true)
			{
				refreshparms = refreshparms | Constants.RefreshParms_BookQuery;
			}
			int reason = RefreshOptions.Refresh_Reason_Unknown ;
			RefreshOptions rfo = new RefreshOptions(refreshparms, reason);
			refresh(rfo, true);

			// Calls the av delegate after the refresh, if one is set, and swallows any exception
			// it throws so that the refresh still counts as done.
			try
			{
				if (av != null)
				{
					av();
				}
			}
			catch
			{
			}
		}

		#region ForceRefresh
		public void ForceRefresh(int refreshparms, bool recalculate)
		{
			// Set before the refresh; the finally block in refresh clears it again, so it holds
			// only while this call runs.
			_forcedRefresh = true;
			RefreshOptions rfo = new RefreshOptions(refreshparms, RefreshOptions.Refresh_Reason_Unknown);
			refresh(rfo, recalculate);
		}
		#endregion
		public override void onRefresh(RefreshOptions refreshoptions)
		{
			// Runs the post-refresh steps in a fixed order: formula cell properties first, then
			// column fitting, then clearing the CDA cache, and only then the optional
			// recalculation.
			this.refreshFormulaCellsProperty();
			this.fitTableColumns();
			nukeCDACache();

			// Reads the flag stored by the refresh call that is running.
			if (_recalculate == false) return;
			using (ExcelTypeWrapper<Excel.Application> excelWrapper = workbook.eoa_Application())
			{
			Excel.Application excelApp = excelWrapper.excelObject;

			// Recalculates only if Excel is not in manual calculation mode or a CDA calculation
			// was requested.
			if (excelApp.Calculation != Excel.XlCalculation.xlCalculationManual || performCDACalcAndRefresh == true)
			{
				// Instead of a full calculation, this freezes with calculation set to manual and
				// then switches Excel to automatic; the thaw in finally puts back the calculation
				// mode recorded by the freeze.
				if (ApplicationController.suppressCalculateFull == true)
				{
					OriginalExcelSettings o = null;
					try
					{
						RequestedExcelSettings resp = new RequestedExcelSettings();
						resp.calculation = Excel.XlCalculation.xlCalculationManual;
						resp.excelSettingsChangeFlag = Constants.ExcelSettingsChange_Calculation;
						o = freeze(resp);
						excelApp.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
					}
					catch
					{
						//Error trapping in case the Excel object has become invalid.
					}
					finally
					{
						if (o != null)
						{
							thaw(o);
						}
					}
				}
				else
				{
					// Forces Excel to recalculate every formula in all open workbooks.
					excelApp.CalculateFull();
				}
			}
			}
		}
		#region Calculate

		public void onCalculate()
		{
			// Resets the CDA-calculate flag on every call, even when there are no controllers.
			_inCDACalculate = false;
			if (viewControllers == null || viewControllers.Length <= 0)
				return;

			// Passes the calculate event only to table controllers; other controller types ignore
			// it.
			foreach (ViewController vc in viewControllers)
			{
				if (vc is TableController)
					((TableController)vc).onCalculate();
			}

		}
		#endregion
		#region ViewController / Excel Object Linkage
        /// <summary>
        /// Validates the controllers first by default; pass validate false to skip that, for
        /// example while views are refreshing.
        /// </summary>
        internal ViewController getController(View v)
        {
            return getController(v, true);
        }
 		internal ViewController getController(View v, bool validate)
		{
 			if (validate)
            {
                validateViewControllers();
            }
			// A null view returns null, but only after any validation has run.
			if (v == null) return null;
			if (viewControllers == null || viewControllers.Length <= 0) return null;

			foreach (ViewController vc in viewControllers)
			{
				// Matches by reference with ==, not by name, and returns the first match.
				if (vc.view == v)
					return vc;
			}
			return null;
		}

        #endregion

        #region View Controllers on active Sheet

        public ViewController getController(ExcelCoordinate ecoord, Worksheet ws)
        {
            return getController(ecoord, ws, true);
        }

        /// <summary>
        /// Returns the first controller whose containsCell accepts the cell, so if views overlap
        /// the order of viewControllers decides which one wins.
        /// </summary>
        public ViewController getController(ExcelCoordinate ecoord, Worksheet ws, bool validate)
        {
            if (validate)
            {
                validateViewControllers();
            }

            if (viewControllers != null && viewControllers.Length > 0)
            {
                foreach (ViewController vc in viewControllers)
                {
                    if (vc.containsCell(ecoord, ws))
                    {
                        return vc;
                    }
                }
            }
            return null;
        }
		#endregion

        public ViewController getController(string internalName)
        {
            return getController(internalName, true);
        }

        /// <summary>
        /// Returns the first controller whose view name compares equal to internalName with
        /// CompareTo, or null if there is none.
        /// </summary>
        public ViewController getController(string internalName, bool validate)
        {
            if (validate)
            {
                validateViewControllers();
            }

            if (viewControllers != null && viewControllers.Length > 0)
            {
                foreach (ViewController vc in viewControllers)
                {
                    if (vc.view.name.CompareTo(internalName) == 0)
                    {
                        return vc;
                    }
                }
            }
            return null;
        }

        #region Workbook Controllers
        /// <summary>
        /// Has no effect when there are no controllers or when any view is refreshing.
        /// </summary>
        public void validateViewControllers()
        {
            if (viewControllers == null || viewControllers.Length <= 0) return;

            //If any ViewController thinks it's refreshing, don't validate
            foreach (ViewController vc in viewControllers)
            {
                if (vc.view.isRefreshing)
                {
                    return;
                }
            }
            //We need to clone the VC array in case operating on vc changes it
            ArrayList clonevcArray = new ArrayList(viewControllers);
            // Each controller is validated over a copy of the array, since the comment above notes
            // that validation may change viewControllers.
            foreach (ViewController vc in clonevcArray)
            {
                vc.validate();
            }
        }

 
		#endregion
		#region Freeze Refresh

		/// <summary>
		/// Marks every view except vc's as refreshing. That makes validateViewControllers skip
		/// validation and makes resolveParm treat those views' cells as plain addresses.
		/// </summary>
		public void freezeViewControllerRefreshing(ViewController vc)
		{
			if (viewControllers == null || viewControllers.Length <= 0) return;

			//Already frozen, so we can't do it again
			if (htVCRefresh != null) return;

			//Remember what things were, so we can set them back later
			htVCRefresh = new Hashtable();

			//Set all the VC isRefreshing state true except myself
			foreach (ViewController v in viewControllers)
			{
				// Saves each view's old isRefreshing value in htVCRefresh, keyed by its
				// controller, so the unfreeze can put it back.
				if (v != vc)
				{
					htVCRefresh[v] = v.view.isRefreshing;
					v.view.isRefreshing = true;
				}
			}
		}

		/// <summary>
		/// Must follow a freeze with the same vc, because it reads the saved value for each other
		/// controller from htVCRefresh.
		/// </summary>
		public void unfreezeViewControllerRefreshing(ViewController vc)
		{
			if (viewControllers == null || viewControllers.Length <= 0) return;


			//Set all the VC isRefreshing state back to what it was except myself
			foreach (ViewController v in viewControllers)
			{
				if (v != vc)
				{
					v.view.isRefreshing = (bool)htVCRefresh[v];
				}
			}
			// Clearing the table allows the next freeze to run again.
			htVCRefresh = null;
		}
		#endregion
		#region Update View Controller Positions
		/// <summary>
		/// Every controller except vc re-reads its range and worksheet.
		/// </summary>
		public void updateViewControllerPositions(ViewController vc)
		{
			if (viewControllers == null || viewControllers.Length <= 0) return;

			foreach (ViewController v in viewControllers)
			{
				if (v != vc)
				{
					v.refreshRangeAndWorksheet();
				}
			}
		}
		#endregion

		#region Update View Controller Calculated Values
		/// <summary>
		/// Only table controllers other than vc recompute their calculated values.
		/// </summary>
		public void updateTableControllerCalculatedValues(ViewController vc)
		{
			if (viewControllers == null || viewControllers.Length <= 0) return;

			foreach (ViewController v in viewControllers)
			{
				if (v != vc && v is TableController)
				{
					((TableController)v).refreshCalculatedValueValues();
				}
			}
		}
		#endregion
 
		#region Fit Columns If Necessary		
		/// <summary>
		/// Works only on the active sheet: it unions the main ranges of the tables on that sheet,
		/// autofits them once, and then resizes each table's slicer rows.
		/// </summary>
		public void fitTableColumns()
		{
 			using (ExcelTypeWrapper<Excel.Application> excelWrapper = workbook.eoa_Application())
			{
			Excel.Application excelApp = excelWrapper.excelObject;
			Excel.Sheets wss = null;
			try	
			{
				if (viewControllers != null && viewControllers.Length > 0)
				{
                    using (ExcelTypeWrapper<Worksheet> activeSheetWrapper = workbook.eoa_ActiveSheet())
                    {
                        Worksheet activeSheet = activeSheetWrapper.excelObject;

                        // Walks every worksheet in the workbook, but only the one equal to the
                        // active sheet is processed.
                        wss = workbook.Worksheets;

                        foreach (Object o in wss)
                        {
                            Worksheet ws = (Worksheet)o;
                            if (activeSheet == ws)
                            {
                                Excel.Range combinedRange = null;
                                foreach (ViewController vc in viewControllers)
                                {
                                    Worksheet ws2 = vc.getWorksheet();
                                    if (ws2 != null && ws2.Equals(ws))
                                    {
                                        if (vc is TableController)
                                        {
                                            //we don't combine layoutVA and footer ranges into the main, as it may be transparent
                                            Excel.Range mainRange = ((TableController)vc).getMainRange();
                                            if (mainRange != null)
                                            {
                                                if (combinedRange == null)
                                                {
                                                    combinedRange = mainRange;
                                                }
                                                else
                                                {
                                                    // Union takes two ranges plus optional arguments, so
                                                    // the remaining arguments are filled with
                                                    // Missing.Value.
                                                    combinedRange = excelApp.Union(combinedRange, mainRange, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                                                }
                                            }
                                        }
                                    }
                                }
                                if (combinedRange != null)
                                {
                                    // CDA is held through the freeze while autofitting, and thaw
                                    // in finally restores the setting even if AutoFit throws.
                                    RequestedExcelSettings resp = new RequestedExcelSettings();
                                    resp.excelSettingsChangeFlag = Constants.ExcelSettingsChange_HoldCDA;
                                    resp.holdCDA = true;
                                    OriginalExcelSettings originalSettings = freeze(resp);
                                    try
                                    {
                                        // Whole columns and whole rows crossing the combined table
                                        // ranges are autofitted, not just the table cells.
                                        combinedRange.EntireColumn.AutoFit();
                                        combinedRange.EntireRow.AutoFit();
                                    }
                                    finally
                                    {
                                        thaw(originalSettings);
                                    }
                                }
                                // Slicer rows are resized after the autofit, so they follow the
                                // new row heights.
                                foreach (ViewController vc in viewControllers)
                                {
                                    Worksheet ws3 = vc.getWorksheet();
                                    if (ws3 != null && ws3.Equals(ws))
                                    {
                                        if (vc is TableController)
                                        {
                                            TableController tableController = (TableController)vc;
                                            tableController.resizeSlicerRows();
                                        }
                                    }
                                }
                            }
                        }
                    }
				}
			}
			catch (Exception e)
			{
				// Any failure is traced rather than thrown, so a refresh never fails because of
				// column fitting.
				Global.TraceException(e,string.Empty, Global.DebugMessageLevel.ALL_RELEASES);
			}
			finally
			{
				// The Sheets object is released explicitly whether or not fitting succeeded.
				if (wss != null)
				{
					Helper.ReleaseComObject("BookController fitTableColumns - Excel.Sheets", wss);
				}
			}
			}
		}
		#endregion

		#region Menu Items /Right-Click menu
		private void OnClick(Microsoft.Office.Core.CommandBarButton sender, ref bool bHandled)
		{
			int verbid;
			Excel.Range activeCell, selection;
 
 			using (ExcelTypeWrapper<Excel.Application> excelWrapper = workbook.eoa_Application())
			{
						Excel.Application excelApp = excelWrapper.excelObject;
						// The button's Parameter holds the verb id; int.Parse throws if it is not
						// a number.
						verbid = int.Parse(sender.Parameter);
						// Stays false unless a matching verb is found and run below.
						bHandled = false;
						activeCell = excelApp.ActiveCell;
						selection = (Excel.Range)excelApp.Selection;
			}
            ExcelCoordinate ac;
            using (ExcelTypeWrapper<Worksheet> activeSheetWrapper = workbook.eoa_ActiveSheet())
            {
                Worksheet ws = activeSheetWrapper.excelObject;
                ac = new ExcelCoordinate(activeCell.Row, activeCell.Column);
            }

            Workbook wb = workbook;
            // The workbook's COM reference is added before it is used for the server and client
            // state, and released once the state provider exists.
            ApplicationController.AddRefComObject(wb, "onclick_wb");
            ClientState cs = new ClientState(SAS.FM.Common.Addin.Server(wb), this, ac, selection,
                                     SAS.FM.Common.Addin.Server(wb).isFMSInstalled);

            StateProvider sp = StateProvider.createStateProvider(cs);
            ApplicationController.ReleaseComObject(wb, "onclick_wb");

            // Runs the first verb, in any controller verb, whose id matches the button's id,
            // passing the active cell's row and column, and then stops.
            ControllerVerb[] cvs = this.getVerbs(sp, _menusAlwaysOn);
            {
                foreach (ControllerVerb cv in cvs)
                {
                    Verb v = cv.getVerb(verbid);
                    if (v != null)
                    {
                        v.act(activeCell.Row, activeCell.Column, v.userInfo);
                        bHandled = true;
                        return;
                    }
                }
            }
		}

		private ControllerVerb[] getVerbs(StateProvider sp, bool menusAlwaysOn)
		{
			validateViewControllers();

			ArrayList alcv = new ArrayList();

			//CONVERT TO CDA ------------------------------------------------------
			bool enabled = (sp.itemReturnState(ClientStateItem.Active_Item) == Constants.S_TRUE);

			//Displays the Convert To CDA menu item in the right-click menu
			if (enabled || menusAlwaysOn == true)
			{
                Verb convToCDA = new Verb();
                ControllerVerb cvConvertCDA = new ControllerVerb(convToCDA);
                convToCDA.name = _rmT.GetString("FMSMenuItemRMBConvertToCDA");
                convToCDA.act = new verbFunction(this.ConvertToCDA);
                convToCDA.tag = Constants.FMSMenuItemRMBConvertToCDATag;
                convToCDA.id = 101;
                convToCDA.enabled = enabled;
                convToCDA.ParentMenu = Verb.parentMenu.PM_MENU1;
                cvConvertCDA.separatorBefore = true;
                alcv.Add(cvConvertCDA);
			}
			// Returns an empty array when the item is not shown.
			return (ControllerVerb[])alcv.ToArray(typeof(ControllerVerb));
		}
		#endregion

		#region Convert To CDA/ testFormula

		//Determines whether any formula in the range needs to be changed to a CDA formula.
		//The method has two parts - this entry point which walks the cells of each area, and
		//testTableFormulaCell which actually checks for a CDA formula.
		//------------------------------------------------------
		private bool testTableFormulaCells(Excel.Range formulas, SAS.FM.ExcelAddin.Constants.ApplyTableStylesSetting applyTableStylesSetting)
		{
			// A null range means no formula needs changing.
			if (formulas == null) return false;
			for (int j = 0; j < formulas.Areas.Count; j++)
			{
				// Excel's Areas collection is 1-based, hence j + 1; the same holds for the row and
				// column indexes used below.
				Excel.Range area = formulas.Areas[j + 1];

				int rowCount = area.Rows.Count;
				int colCount = area.Columns.Count;

				for (int row = 1; row <= rowCount; row++)
				{
					for (int col = 1; col <= colCount; col++)
					{
						Excel.Range formulaCell =(Excel.Range)area[row, col];
						// Stops at the first cell whose formula would change.
						if (testTableFormulaCell(formulaCell, applyTableStylesSetting) == true) return true;
					}
				}
			}
			return false;
		}

		public bool testTableFormulaCell(Excel.Range formulaCell, SAS.FM.ExcelAddin.Constants.ApplyTableStylesSetting applyTableStylesSetting)
		{
			ExcelCoordinate ac;
			ViewController vc;
 			// The controller is looked up using the active sheet of the active workbook in the
 			// cell's Excel application.
 			using (ExcelTypeWrapper<Excel.Application> excelWrapper1 = formulaCell.eoa_Application())
			{
			Excel.Application excelApp = excelWrapper1.excelObject;
			using (ExcelTypeWrapper<Excel.Workbook> workbookWrapper = excelApp.eoa_ActiveWorkbook())
			{
			Excel.Workbook wb = workbookWrapper.excelObject;
 		
			using (ExcelTypeWrapper<Excel.Worksheet> activeSheetWrapper = wb.eoa_ActiveSheet())
			{
				Excel.Worksheet ws = activeSheetWrapper.excelObject;

				ac = new ExcelCoordinate(formulaCell.Row, formulaCell.Column);

				vc = getController(ac, ws);
			}
			}
			}

			// For a cell inside a table, the chunk at that view coordinate is checked first, but
			// only while the server reports a login.
			if (vc != null && vc is TableController)
			{
				ViewCoordinate vcoord = ac.toViewCoordinate(vc);

				Table t = (Table)vc.view;
				if (t != null)
				{
					try
					{
						if (book.serverProvider.isLoggedIn() == true)
						{
							Chunk c = t.getChunk(vcoord);
							//Don't convert formulas of chunks that we know are already CDA formulas
							if (c != null && c.type != Chunk.chunkType.CT_Normal) return false;
						}
					}
					catch (Exception ex)
					{
						// A failed chunk lookup is traced and the code falls through to the
						// formula test below.
						Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.ALL_RELEASES);
					}
				}
			}
			//We are dealing with a normal cell formula
			string resolved = (string)formulaCell.getFormulaInvariantAsString();
			// resolveFormula returns null when nothing would change, so any non-null result means
			// the formula needs converting.
			resolved = resolveFormula(resolved, applyTableStylesSetting);
			if (resolved != null) return true;
			return false;
		}



		#region resolveFormula
		/// <summary>
		/// Splits the invariant formula into tokens. Text up to and including '(' or a delimiter is
		/// copied unchanged, and the text collected before the next ')' or delimiter goes through
		/// resolveParm. For example, in =SUM(A1), the text =SUM( is copied, A1 is replaced by
		/// whatever resolveParm returns, and ) and the rest follow.
		/// </summary>
		private string resolveFormula(string formulaInvariant, Constants.ApplyTableStylesSetting applyTableStylesSetting)
		{
			string formResolved = "";
			string parm = "";
			string s;
			bool inquotes = false;
			bool inparams = false;
			// The delimiter set is built from a format string filled with the invariant argument
			// separator.
			string delimeters = string.Format(Constants.Excel_Function_Delimeters, getArgumentSeparatorInvariant());

			char c;
			for (int i = 0; i < formulaInvariant.Length; i++)
			{
				c = formulaInvariant[i];
				// Closes the current parameter before the delimiter itself is added to parm; a
				// failed resolve keeps the original text.
				if (c == ')' || delimeters.IndexOf(c) != -1)
				{
					if (inparams == true)
					{
						s = resolveParm(parm.Trim(), applyTableStylesSetting);
						if (s != null) parm = s;
						inparams = false;

						//add the parm
						formResolved = formResolved + parm;
						parm = "";
					}
				}

				#region parm Char populated
				parm = parm + c;
				#endregion

				if (c == '"')
				{
					// Double quotes toggle literal mode, so brackets and delimiters inside a
					// quoted string don't start a new parameter.
					inquotes = !inquotes;
				}

				//Are we parsing inside literal quotes?
				if (inquotes == false)
				{
					if (c == '(' || delimeters.IndexOf(c) != -1)
					{
						inparams = true;

						//By adding all the command tokens to formResolved we make a copy of the startof the
						//formula which is logically identical to the current location when parsing
						//replaced parameters.
						formResolved = formResolved + parm;
						parm = "";
					}

					//If we are working on the first character, just pass it over
					//so its not parsed in subsequent 'if' conditions.
					if (formResolved.Length <= 0 && c == '=')
					{
						formResolved = formResolved + parm;
						parm = "";
					}
				}
			}

			// The text after the last delimiter is resolved as well, for formulas that end without
			// ')'.
			s = resolveParm(parm.Trim(), applyTableStylesSetting);
			if (s != null) parm = s;

			//Add the last parm if there is one

			//Finally, we have parsed it all, and can return the result what has been
			//resolved into actual real cell address references and alike.
			formResolved = formResolved + parm;
			// A result of just "=", or one identical to the input, means there is nothing to
			// convert, which the caller reads as null.
			if (formResolved.Length == 1 && formResolved[0] == '=') return null;
			if (formResolved.CompareTo(formulaInvariant) == 0) return null;
			return formResolved;
		}

		/// <summary>
		/// Turns one formula argument into text in which each cell of a table that is not
		/// refreshing becomes that table's CDA string, and every other cell becomes its A1 address.
		/// It returns null if the argument is not a range, touches no such table, or would exceed
		/// the workbook's limits on formula length or parameter count.
		/// </summary>
		private string resolveParm(string parm, Constants.ApplyTableStylesSetting applyTableStylesSetting)
		{
			//Literal double quote strings are not resolved
			if (parm.StartsWith(Constants.Character_DoubleQuote) &&
				parm.EndsWith(Constants.Character_DoubleQuote) ) return null;

			Excel.Range refrng;
 
 			using (ExcelTypeWrapper<Excel.Application> excelWrapper = workbook.eoa_Application())
			{
			Excel.Application excelApp = excelWrapper.excelObject;

			//try to resolve it as an Excel reference
			try
			{
				// Reporting is suppressed only while Excel tries to read the text as a range,
				// because a failed attempt is expected for numbers and names.
				Reflector.SuppressExceptionReporting = true;
				refrng = excelApp.get_Range(parm, Missing.Value);
			}
			catch (System.Runtime.InteropServices.COMException)
 			{
 				//It did not work.  So it must be some literal such as a number
 				return null;
 			}
			finally { Reflector.SuppressExceptionReporting = false; }
			}

			//resolve any ranges
			string cmd = null;

			// Counts the cells written across all areas and is checked against the workbook's
			// maximum number of formula parameters.
			int k = 0;

			for (int j = 0; j < refrng.Areas.Count; j++)
			{
				Excel.Range area = refrng.Areas[j + 1];

				int rowCount = area.Rows.Count;
				int colCount = area.Columns.Count;

				int areaRow = area.Row;
				int areaColumn = area.Column;
				Excel.Worksheet areaWs = area.Worksheet;

				// The first pass maps each cell to its controller without validating, so the
				// second pass can reuse the result.
				ViewController[,] vcs = new ViewController[rowCount, colCount];
				bool anyTables = false;
				for (int row = 1; row <= rowCount; row++)
				{
					for (int col = 1; col <= colCount; col++)
					{
						int workingRow = areaRow + row - 1;
						int workingCol = areaColumn + col - 1;
						ViewController vc = getController(new ExcelCoordinate(workingRow,workingCol), areaWs, false);
						vcs[row - 1, col - 1] = vc;
						// Only table controllers that are not refreshing count, so a frozen or
						// refreshing table never triggers a conversion.
						if (vc != null && vc.view.isRefreshing == false && vc is TableController)
						{
							TableController tablec = (TableController)vc;
							Table t = (Table)tablec.view;

							anyTables = true;
						}
					}
				}

				// Returns null as soon as one area has no qualifying table cell, discarding any
				// text built from earlier areas.
				if (anyTables == false) return null;

				String separator = getArgumentSeparatorInvariant();
				for (int row = 1; row <= rowCount; row++)
				{
					for (int col = 1; col <= colCount; col++)
					{
						//If we have gone over the maximum allowed FMULA length, abort the attempted replacement
						if (cmd != null && cmd.Length > ApplicationController.getWorkbookMaxFormulaLength(workbook))
						{
							return null;
						}
						
						if (k > ApplicationController.getWorkbookMaxFormulaParams(workbook))
						{
							return null;
						}

						Excel.Range formulaCell = (Excel.Range)area[row, col];
						ViewController vc = vcs[row - 1, col - 1];

						if (vc == null)
						{
							//Just paste the literal, its a regular cell 
							cmd = cmd + formulaCell.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);

							//Don't add a space to the formula if this is the last cell being worked on
							if ((row != rowCount) || (col != colCount))
							{
								cmd = cmd + separator + Constants.Character_Space;
							}
							k++;
						}
						else if (vc.view.isRefreshing == true)
						{
							//Just paste the literal, its a regular cell 
							cmd = cmd + formulaCell.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);

							//Don't add a space to the formula if this is the last cell being worked on
							if ((row != rowCount) || (col != colCount))
							{
								cmd = cmd + separator + Constants.Character_Space;
							}
							k++;
						}
						else if (!(vc is TableController))
						{
							//Just paste the literal, its a regular cell 
							cmd = cmd + formulaCell.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);

							//Don't add a space to the formula if this is the last cell being worked on
							if ((row != rowCount) || (col != colCount))
							{
								cmd = cmd + separator + Constants.Character_Space;
							}

							k++;
						}
						else
						{
							// For a two-cell area A1:B1 where only A1 lies in a qualifying table,
							// cmd becomes A1's CDA string, then the separator and a space, then
							// $B$1, and k ends at 2.
							TableController tableController = (TableController)vc;
							Table t = (Table)tableController.view;
							ExcelCoordinate ec = new ExcelCoordinate(formulaCell.Row, formulaCell.Column);

							cmd = cmd + t.getCDAString(ec.toViewCoordinate(tableController), applyTableStylesSetting);

							//Don't add a space to the formula if this is the last cell being worked on
							if ((row != rowCount) || (col != colCount))
							{
								cmd = cmd + separator + Constants.Character_Space;
							}

							k++;
						}
					}
				}
			}

			//If we have gone over the maximum allowed FMULA length, abort the attempted replacement
			if (cmd != null && cmd.Length > ApplicationController.getWorkbookMaxFormulaLength(workbook))
			{
				return null;
			}
			
			if (k > ApplicationController.getWorkbookMaxFormulaParams(workbook))
			{
				return null;
			}

			// The result contains only the converted text, with no surrounding brackets;
			// resolveFormula places it back between the delimiters.
			return cmd;

		}
		#endregion
		#endregion

		#region Create View Controller
 		/// <summary>
 		/// Chooses the controller type from the view type, and only TableController receives the
 		/// dirtyTable flag.
 		/// </summary>
 		private ViewController createViewController(View v, bool dirtyTable)
		{
			ViewController vc;
			if (v is Table)
				vc = new TableController(v, this, dirtyTable);
			else if (v is DataTable)
				vc = new DataTableController(v, this);
			else
				vc = new ViewController(v, this);
			// The view's event, refresh and view interfaces all point to the new controller.
			v.vei = vc;
			v.rei = vc;
			v.vi = vc;
			Book b = book;
			// A view with no name is given the book's next unique name of the TABLE view type,
			// whatever its actual type.
			if (v.name == null || v.name.Equals(""))
			{
				v.name = book.getNextUniqueViewName(Com.Sas.Ses.OfficeIntegration.View.Constants.ViewTypes.TABLE);
			}
			// An empty user name defaults to the internal name; the client name and the
			// controller's Excel name both copy the user name.
			if (v.userName == null || v.userName == "")
            {
                v.userName = v.name;
            }
			v.clientName = v.userName;
            vc.excelName = v.clientName;
			// The position is set from the view's row, column, size and sheet before init runs.
			vc.setPosition(v.row, v.column, v.height, v.width, v.sheet);
			vc.init();

			return vc;
		}
        #endregion

        #endregion
	}
}
