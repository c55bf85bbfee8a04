/*
 * Keeps the per-workbook state of an Excel workbook and wraps the Excel application calls made for
 * it. Properties expose private fields, and the constructor sets up empty collections and a
 * cleared cache before images are loaded. freeze records the current Excel settings and applies
 * requested ones; the OriginalExcelSettings it returns must be passed back to thaw to restore
 * them. Helpers are created on first request and cached: calculated member managers, the hidden
 * worksheet, the list separator, locale codes and CDA caches. nukeCDACache drops the cached CDA
 * data, and getCDACache rebuilds entries by type and worksheet on demand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using NativeMethods = SAS.FM.Common.NativeMethods;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.CommonUtils;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using System.Xml.Serialization;

namespace PririTor
{
	/// <summary>
	/// Handler signature for AfterRefreshFromBook; receives the sender and an FMAddInEventArgs.
	/// </summary>
	public delegate void FMAddInDelegate(Object source, FMAddInEventArgs args);
	
    public partial class BookController : Controller, ViewEventInterface, LocaleInterface, CalculatedMemberInterface , RefreshActiveInterface, ScreenInterface
    {
		/// <summary>
		/// Looks up strings in the "PririTor.Translate" resources of the assembly that defines
		/// BookController.
		/// </summary>
		private ResourceManager _rmT = new ResourceManager("PririTor.Translate", typeof(BookController).Assembly);
		/// <summary>
		/// Like any C# event, it stays null until a handler subscribes.
		/// </summary>
		public event FMAddInDelegate AfterRefreshFromBook;

		/// <summary>
		/// XmlIgnore keeps this out of XmlSerializer output; there is no setter, so callers change
		/// the dictionary's contents rather than replace it.
		/// </summary>
		[XmlIgnore]
		internal Dictionary<string, SupplementalTable.DetailData> dictDetailInfoBySuppTableID
		{   get {return _dictDetailInfoBySuppTableID;}
		}
		/// <summary>
		/// Created with the controller, so the getter has a dictionary to return from the start.
		/// </summary>
		Dictionary<string, SupplementalTable.DetailData> _dictDetailInfoBySuppTableID = new Dictionary<string, SupplementalTable.DetailData>();

		/// <summary>
		/// Outer dictionary is keyed by a string and holds inner dictionaries mapping strings to
		/// Excel Range objects; the setter lets callers replace the whole map.
		/// </summary>
		[XmlIgnore]
		internal Dictionary<string, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictMeasureValidationRangeByProvider
		{   get {return _dictMeasureValidationRangeByProvider;}
			set {_dictMeasureValidationRangeByProvider = value;}
		}
		/// <summary>
		/// Starts empty rather than null.
		/// </summary>
		Dictionary<string, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> _dictMeasureValidationRangeByProvider = new Dictionary<string, Dictionary<string, Microsoft.Office.Interop.Excel.Range>>();

		/* def */ public Microsoft.Office.Interop.Excel.Workbook workbook
		{   get {return _workbook;}
		}

		/* def */ public bool forcedRefresh
		{   get {return _forcedRefresh;}
			set {_forcedRefresh = value;}
		}

		/* def */ public Com.Sas.Ses.OfficeIntegration.View.Book book
		{   get {return _book;}
			set {_book = value;}
		}

		/* def */ public ViewController[] viewControllers
		{   get {return _viewControllers;}
			set {_viewControllers = value;}
		}

		/* def */ public User user
		{   get {return _user;}
			set {_user = value;}
		}

		/* def */ public BatchPublish batchPublish
		{   get {return _batchPublish;}
			set {_batchPublish = value;}
		}

		/* def */ public CacheMetadata cacheMetadata
		{   get {return _cacheMetadata;}
			set {_cacheMetadata = value;}
		}

		/* def */ public bool holdCDA
		{   get {return _holdCDA;}
			set {_holdCDA = value;}
		}

		/* def */ private CDACache[] cdaCaches
		{   get {return _cdaCaches;}
			set {_cdaCaches = value;}
		}

		/* def */ public NamedValuesManager namedValuesManager
		{   get {return _namedValuesManager;}
		}

		/// <summary>
		/// Find-or-create lookup: on first use the location list is created, then a linear search
		/// returns an existing entry; otherwise a new entry is added. Callers therefore get the
		/// same CDALocation object for repeated calls with the same sheet and type.
		/// </summary>
		private CDALocation getCDALocation(string worksheetName, CDACacheType cacheType)
		{
			// initial the _cdaLocations
			if (_cdaLocations == null)
			{
				_cdaLocations = new List<CDALocation>();
			}

			// search know location for a matching Worksheet and Prefetch Cache Type			
			foreach (CDALocation cda in _cdaLocations)
			{
				// Both the cache type and the sheet name must match, so one sheet can hold
				// separate locations for different cache types. string.CompareTo is a
				// culture-sensitive comparison, and a result of zero counts as equal.
				if (cda.cacheType == cacheType &&
					cda.worksheetName.CompareTo(worksheetName) == 0)
				{
					return cda;
				}
			}

			// Cannot find the CDA location from cache, create a new one and return
			CDALocation cdaLoc = new CDALocation(worksheetName, cacheType);
			// Stored so later calls for the same pair return this instance and add to the same
			// point list.
			_cdaLocations.Add(cdaLoc); // store the CDA location
			return cdaLoc;
		}

		/// <summary>
		/// Resolves or creates the location for this sheet and cache type, then hands the render
		/// points to it.
		/// </summary>
		private void addLocations(string worksheetName, CDACacheType cacheType, List<RenderPoint> points)
		{
			CDALocation cdaLoc = getCDALocation(worksheetName, cacheType);

			if (cdaLoc == null)
			{
				return;
			}

			cdaLoc.addLocations(points);
		}

		/// <summary>
		/// Returns the formula cells for the workbook.  This refreshes the formula cells dictionary from
		/// the dictionary only if something on the worksheet has changed, and uses the current contents
		/// of the worksheet as the new baseline.
		/// </summary>
		/* def */ public FormulaCellRange[] formulaCells
		{   get 
			{	refreshFormulaCellsProperty();
				// refreshFormulaCellsProperty runs first, so the field read here reflects any
				// rebuild; the constructor leaves it null until then.
				return _formulaCells;
			}
		}

		/* def */ public IDictionary<SAS.FM.Images.Images.IMAGEID, Image> workbookImages
		{   get {return _workbookImages;}
		}

		/*def*/ public bool MenusAlwaysOn
		{ 	get {return _menusAlwaysOn;}
			set {_menusAlwaysOn=value;}
		}

		/*def*/ public bool performCDACalcAndRefresh
		{ 	get { return _performcalc; }
			// refreshOnWrite treats true here as overriding Excel's manual calculation mode.
			set { _performcalc = value; }
		}

		/// <summary>
		/// The base controller is given null. Collections are created before nukeCDACache and
		/// initializeImages run, so both find their fields in place. _workbookImages in particular
		/// exists before initializeImages is called.
		/// </summary>
		public BookController(Microsoft.Office.Interop.Excel.Workbook workbook, WritebackTimerInterface wbti)
			: base(null)
		{
			_recalculate = true;
			_dictWorksheetNeedsFormulaCellRangeUpdate = new Dictionary<string, bool>();
			_workbookImages = new Dictionary<SAS.FM.Images.Images.IMAGEID, Image>();
			_commandButtonControlAL = new ArrayList();
			_namedValuesManager = new NamedValuesManager();
			_formulaCells = null;
			writebackTimerInterface = wbti;
			_workbook = workbook;
			_workbookName = "";
			// A null workbook is allowed; _workbookName then stays empty, and the release methods
			// use that name in their debug messages.
			if (workbook != null)
			{
				_workbookName = workbook.Name;
			}
			// The controller starts with holdCDA on; freeze and thaw save and restore this flag
			// along with Excel's own settings.
			this.holdCDA = true;
			this.nukeCDACache();
			this.initializeImages();
		}

		private bool _forcedRefresh = false;

		/// <summary>
		/// Freeze the application's calculation, events, and screen updating
		/// </summary>
		/// <returns></returns>
		/* def */ public OriginalExcelSettings freeze()
		{	RequestedExcelSettings res = new RequestedExcelSettings();
			// Asks for every setting to change: screen updating off, manual calculation, events
			// off and holdCDA on.
			res.excelSettingsChangeFlag = Constants.ExcelSettingsChange_All;
			res.screenUpdating = false;
			res.calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;
			res.enableEvents = false;
			res.holdCDA = true;
			return freeze(res);
		}

		/* def */ public OriginalExcelSettings freeze(RequestedExcelSettings res)
		{
			// Returns null when there is nothing to do: no request, an empty flag set, no workbook
			// or no Application. thaw treats a null argument as a no-op, so a freeze/thaw pair
			// stays balanced.
			if (res == null){return null;}
			long ff = res.excelSettingsChangeFlag;
			if (ff == Constants.ExcelSettingsChange_None){return null;}
			if (this.workbook == null) {return null;}
            
            OriginalExcelSettings oes = null;
            // The wrapper is disposed at the end of the block, releasing the Application reference
            // it holds.
            using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> applicationWrapper = this.workbook.eoa_Application())
            {
                Microsoft.Office.Interop.Excel.Application oApplication = applicationWrapper.excelObject;
                if (oApplication == null) return null;
                // Phase one only reads values, and only for the flagged settings, so thaw later
                // restores exactly what was touched. If any read throws, null is returned and
                // nothing in Excel has changed yet.
                try
                {
                    oes = new OriginalExcelSettings();
                    oes.request = res;
                    if ((ff & Constants.ExcelSettingsChange_EnableEvents) != 0L)
                    {
                        oes.enableEvents = oApplication.EnableEvents;
                    }
                    if ((ff & Constants.ExcelSettingsChange_ScreenUpdating) != 0L)
                    {
                        oes.screenUpdating = oApplication.ScreenUpdating;
                    }
                    if ((ff & Constants.ExcelSettingsChange_Calculation) != 0L)
                    {
                        oes.calculation = oApplication.Calculation;
                    }
                    if ((ff & Constants.ExcelSettingsChange_HoldCDA) != 0L)
                    {
                        oes.holdCDA = this.holdCDA;
                    }
                }
                catch
                {
                    return null;
                }

                // Phase two applies the requested values. With only the ScreenUpdating and
                // Calculation flags set, for example, the old values are saved, then screen
                // updating and calculation are changed, and events are left alone. An exception
                // skips the remaining settings, but oes is still returned with every saved
                // original.
                try
                {
                    if ((ff & Constants.ExcelSettingsChange_ScreenUpdating) != 0L)
                    {
                        oApplication.ScreenUpdating = res.screenUpdating;
                    }
                    if ((ff & Constants.ExcelSettingsChange_Calculation) != 0L)
                    {
                        oApplication.Calculation = res.calculation;
                    }
                    if ((ff & Constants.ExcelSettingsChange_EnableEvents) != 0L)
                    {
                        oApplication.EnableEvents = res.enableEvents;
                    }
                    if ((ff & Constants.ExcelSettingsChange_HoldCDA) != 0L)
                    {
                        // holdCDA belongs to this controller, not Excel, but it is frozen
                        // alongside the Excel settings.
                        this.holdCDA = res.holdCDA;
                    }
                }
                catch
                {
                }
            }
            return oes;
		}

		/// <summary>
		/// Thaw the application's calculation, events, and screen updating
		/// </summary>
		/// <param name="oes"></param>
		/* def */ public void thaw(OriginalExcelSettings oes)
		{	if (oes == null){return;}
			if (this.workbook == null) {return;}

			using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> applicationWrapper = this.workbook.eoa_Application())
			{
				Microsoft.Office.Interop.Excel.Application oApplication = applicationWrapper.excelObject;
				if (oApplication == null) {return;}
				// Uses the request saved inside oes, so the same flags that chose what to freeze
				// now choose what to restore.
				RequestedExcelSettings res = oes.request;
				if (res == null){return;}
				long ff = res.excelSettingsChangeFlag;
				if (ff == Constants.ExcelSettingsChange_None){return;}
				try
				{
					if ((ff & Constants.ExcelSettingsChange_HoldCDA) != 0L)
					{
						this.holdCDA = oes.holdCDA;
					}
					if ((ff & Constants.ExcelSettingsChange_EnableEvents) != 0L)
					{
						oApplication.EnableEvents = oes.enableEvents;
					}
					if ((ff & Constants.ExcelSettingsChange_Calculation) != 0L)
					{
						oApplication.Calculation = oes.calculation;
					}
					if ((ff & Constants.ExcelSettingsChange_ScreenUpdating) != 0L)
					{
						oApplication.ScreenUpdating = oes.screenUpdating;
					}
				}
				catch
				{
				}
			}
		}

		/* def */ public bool saveLocalState(out string errorText)
		{
			// errorText is empty on the early-return paths; only the user and book save calls can
			// fill it.
			errorText = "";

			// Going offline requires a logged-in provider, a book that is not already offline, a
			// provider that is not offline and a workbook; otherwise the method returns false and
			// changes nothing.
			if(book == null || book.serverProvider == null || book.serverProvider.isLoggedIn() != true)
			{
				return false;
			}
			if(book.offline == true)
			{
				return false;
			}
			if (book == null || book.serverProvider == null || book.serverProvider.isOffline()) return false;
            if (workbook == null) return false;
			try
			{
				// The steps run in order, and the first false result stops the sequence. Earlier
				// steps are not undone, so a failed book save can follow a successful user save.
				if(this.user.saveLocalState(book.ofld, this.book.serverProvider, out errorText) == false)
				{
					return false;
				}
				if(this.book.saveLocalState(out errorText) == false)
				{
					return false;
				}
				// Comment indicators are removed from each table controller before the book is
				// switched offline.
				if(viewControllers != null && viewControllers.Length > 0)
				{
					foreach (ViewController vc in viewControllers)
					{
						if(vc is TableController)
						{
							((TableController)vc).removeAllCommentIndicators();
						}
					}
				}
				// The flag is set before goOffline, so a second call fails the offline check above
				// and returns false.
				this.book.offline = true;
				this.book.serverProvider.goOffline(this.book, false);
			}
			catch(Exception e)
			{
				Global.TraceException(e, "Failure trying to save local state for going offline.", Global.DebugMessageLevel.Level_0);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Check if Excel is set to automatically recalculate on write.
		/// </summary>
		/* def */ public bool refreshOnWrite()
		{
			bool refreshOnWrite = true;
			using(SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> applicationWrapper = this.workbook.eoa_Application())
			{
				Microsoft.Office.Interop.Excel.Application oApplication = applicationWrapper.excelObject;
				if (oApplication.Calculation == Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual && this.performCDACalcAndRefresh == false)
				{
					refreshOnWrite = false;
				}
			}
			return refreshOnWrite;
		}

		/// <summary>
		/// The invariant culture's list separator is a comma; it serves as the fallback when
		/// Excel's own setting can't be read.
		/// </summary>
		public string getArgumentSeparatorInvariant()
		{
			string sep = CultureInfo.InvariantCulture.TextInfo.ListSeparator;
			return sep;
		}

		/// <summary>
		/// An empty string means not yet determined; once set, the value is kept for the life of
		/// the controller.
		/// </summary>
		private string _argumentSeparatorUserLocale = "";
		public string getArgumentSeparatorUserLocale()
		{
			// A cached non-empty value is returned without a call to Excel.
			if (_argumentSeparatorUserLocale != null && _argumentSeparatorUserLocale.Length > 0 && _argumentSeparatorUserLocale.CompareTo("") != 0)
			{
				// If we've already defined it, use what we've already got.
				return _argumentSeparatorUserLocale;
			}

			string sep;
			using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> applicationWrapper = this.workbook.eoa_Application())
			{
				Microsoft.Office.Interop.Excel.Application oApplication = applicationWrapper.excelObject;
				// The invariant separator is set first so that a failed get_International call
				// leaves a usable value.
				sep = getArgumentSeparatorInvariant();
				try
				{
					// Reads Excel's own list separator, which is what formulas typed in Excel's
					// user locale use.
					sep = (string)oApplication.get_International(Microsoft.Office.Interop.Excel.XlApplicationInternational.xlListSeparator);
				}
				catch
				{
					Global.DebugMessage("Failed to get list separator via Application's get_International, defaulting.", Global.DebugMessageLevel.Level_3);
				}
			}
			// The value is cached even when it is the fallback, so a failed lookup is not retried.
			_argumentSeparatorUserLocale = sep;// Store it so we don't keep checking

			Global.DebugMessage("List separator is " + _argumentSeparatorUserLocale + ".", Global.DebugMessageLevel.Level_3);
			return _argumentSeparatorUserLocale;
		}

		private string _twoLetterISOLanguageName;
		private string _twoLetterISORegionName;
		/// <summary>
		/// Language and region are cached separately, and the thread's LCID is read only while one
		/// of them is missing. A thread culture of en-US (LCID 1033) yields "en" and "US".
		/// </summary>
		public void getLocaleComponents(out string twoLetterISOLanguageName, out string twoLetterISORegionName)
		{
			// Int32.MinValue marks "LCID not read", so when both values are cached neither branch
			// below builds a culture object.
			int langcode = Int32.MinValue;

			// If we haven't already determined the locale, get it from the system.
			if (_twoLetterISOLanguageName == null || _twoLetterISORegionName == null)
			{
				langcode = System.Threading.Thread.CurrentThread.CurrentCulture.LCID;
			}
			if (_twoLetterISOLanguageName == null && langcode != Int32.MinValue)
			{
				CultureInfo ci = new CultureInfo(langcode);
				if (ci != null)
				{
					_twoLetterISOLanguageName = ci.TwoLetterISOLanguageName;
				}
			}
			twoLetterISOLanguageName = _twoLetterISOLanguageName;				

			if (_twoLetterISORegionName == null && langcode != Int32.MinValue)
			{
				RegionInfo ri = new RegionInfo(langcode);
				if (ri != null)
				{
					_twoLetterISORegionName = ri.TwoLetterISORegionName;
				}
			}
			twoLetterISORegionName = _twoLetterISORegionName;				
		}

		/// <summary>
		/// Created on first request and reused afterwards. A constructor failure is swallowed, so
		/// null is returned and the next call tries again; callers must handle null.
		/// </summary>
		public HiddenCalculatedValueManager getHiddenCalculatedValueManager()
		{
			if (_hiddenCalculatedValueManager != null)
			{
				return _hiddenCalculatedValueManager;
			}
			try
			{
				_hiddenCalculatedValueManager = new HiddenCalculatedValueManager(this as BookController);
			}
			catch
			{
			}
			return _hiddenCalculatedValueManager;
		}

		/// <summary>
		/// Lets the manager release its Excel application object, then clears the field so the next
		/// get builds a fresh one.
		/// </summary>
		public void releaseHiddenCalculatedValueManager()
		{
			if (_hiddenCalculatedValueManager == null)
			{
				return;
			}
			Global.DebugMessage("releasing HCVM for Workbook " + _workbookName, Global.DebugMessageLevel.Level_3);

			_hiddenCalculatedValueManager.releaseExcelApplicationObject();
			_hiddenCalculatedValueManager = null;
		}

		/// <summary>
		/// Same create-once, retry-on-failure pattern as the hidden calculated value manager;
		/// callers must handle null.
		/// </summary>
		public CalculatedMemberManager getCalculatedMemberManager()
		{
			if (_calculatedMemberManager != null)
			{
				return _calculatedMemberManager;
			}
			try
			{
				_calculatedMemberManager = new CalculatedMemberManager(this as BookController);
			}
			catch
			{
			}
			return _calculatedMemberManager;
		}

		/// <summary>
		/// After release, the next getCalculatedMemberManager call creates a new manager.
		/// </summary>
		public void releaseCalculatedMemberManager()
		{
			if (_calculatedMemberManager == null)
			{
				return;
			}
			Global.DebugMessage("releasing CMM for Workbook " + _workbookName, Global.DebugMessageLevel.Level_3);

			_calculatedMemberManager.releaseExcelApplicationObject();
			_calculatedMemberManager = null;
		}

		/* def */ public void createTouchThread()
		{
			// At most one touch thread is started per controller; later calls do nothing while
			// _oThread is set.
			if (_oThread == null)
			{
				if (book == null || book.serverProvider == null)
				{
					Global.DebugMessage("Book or serverprovider is null.  Touch thread has not been started.", Global.DebugMessageLevel.Level_0);
					return;
				}
				// The thread runs TouchThread.StartTheThread against the book's server provider
				// and is named after the workbook.
				TouchThread thread = new TouchThread(book.serverProvider);
				_oThread = new System.Threading.Thread(thread.StartTheThread);
				_oThread.Name = this.workbook.Name;
				_oThread.Start();
			}
		}

		/* def */ public void cleanUpTouchThread()
		{
			// Abort is followed by Join, so the caller blocks until the thread has exited. The
			// field is then cleared so createTouchThread can start a new thread.
			if (_oThread != null)
			{
				_oThread.Abort();
				Global.DebugMessage("Main thread waiting for sleep thread to join... (" + _oThread.Name + ")", Global.DebugMessageLevel.Level_3);
				_oThread.Join();
				Global.DebugMessage("Sleep thread has joined with main thread... (" + _oThread.Name + ")", Global.DebugMessageLevel.Level_3);
				_oThread = null;
			}
		}

		/* def */ public void cleanUpExcelControls()
		{
			if (this.viewControllers != null && this.viewControllers.Length > 0)
			{
				foreach (ViewController viewControl in this.viewControllers)
				{
					// Failures deleting buttons are caught per controller, so one bad controller
					// does not stop cleanup of the rest.
					try
					{
						viewControl.deleteCommandButtons();
					}
					catch
					{
					}

					// Table controllers also lose their slicer names and sort icon; these calls
					// are outside the try, so an exception from them ends the loop.
					if (viewControl is TableController)
					{
						((TableController)viewControl).removeAllSlicerNames();
						((TableController)viewControl).removeSortIcon();
					}
				}
			}
		}

		/// <summary>
		/// Report whether or not there is any pending writeback. This is only used for self contained tables.
		/// </summary>
		/// <returns></returns>
		/* def */ public bool pendingWritebackRecords()
		{
			// True only when a book exists, writebackOnRefresh is on and the writeback manager
			// reports committed work for WBM_NoSupp.
			if (book == null) return false;
			if (!book.writebackOnRefresh) return false;

			if (!book.writeBackManager.anyCommittedWorkToBeSynced(Com.Sas.Ses.OfficeIntegration.Model.Constants.WBM_NoSupp))
				return false;	// No records to sync
			return true;
		}

		/// <summary>
		/// Delay the saving of changed writeback tables.
		/// </summary>
		/*def*/ public void delayWritebackThread(NoParameterDelegate refreshDelegate, bool forceWrite = false)
		{
			// Does nothing without a delegate or pending records. Otherwise the delegate runs
			// after intellWritebackTimeInSecs seconds; for example, 5 becomes 5000 ms. The shared
			// _timerThread is passed by ref so the delayed call can manage it.
			if (refreshDelegate == null) return;
			if (!this.pendingWritebackRecords()) return;		// No changed tables to save.
			
			if (book == null) return;
			int millisecToWaitBeforeSave = this.book.intellWritebackTimeInSecs * 1000;
			refreshDelegate.callAfterDelay(ref _timerThread, millisecToWaitBeforeSave, "DelayWriteBackTimerThread", forceWrite);
		}

		/* def */ public string[] getFormulaTemplates(CalculatedMember[] cms, bool useUserLocale)
		{
			// Null or empty input gives an empty array. Without a manager, every template is an
			// empty string, and the array keeps the input's length so indexes still line up with
			// cms.
			if (cms != null && cms.Length > 0)
			{
				CalculatedMemberManager cmm = this.getCalculatedMemberManager();
				if (cmm != null)
				{
					return cmm.getFormulaTemplates(cms, useUserLocale);
				}
				else
				{
					string[] templates = new string[cms.Length];
					for (int i = 0; i < templates.Length;i++)
					{
						templates[i] = String.Empty;
					}
					return templates;
				}
			}
			return new string[0];
		}

		/* def */ public string getFormulaTemplate(CalculatedMember cm, bool useUserLocale)
		{
			// Returns an empty template when no manager could be created.
			CalculatedMemberManager cmm = this.getCalculatedMemberManager();
			if (cmm == null)
			{
				return "";
			}
			return cmm.getFormulaTemplate(cm, useUserLocale);
		}

		/* def */ public void setFormulaTemplate(CalculatedMember cm, String formulaTemplate, bool useUserLocale)
		{
			CalculatedMemberManager cmm = this.getCalculatedMemberManager();
			if (cmm == null)
			{
				return;
			}
            // The template is applied against this workbook's active sheet; the wrapper releases
            // the sheet reference after the call.
            using(SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> sheetWrapper = this.workbook.eoa_ActiveSheet())
            {
                Microsoft.Office.Interop.Excel.Worksheet ww = sheetWrapper.excelObject;
                cmm.setFormulaTemplate(cm, ww, formulaTemplate, useUserLocale);
            }

		}

		/* def */ public void addCalculatedMembers(CalculatedMember[] cms)
		{
			CalculatedMemberManager cmm = this.getCalculatedMemberManager();
			if (cmm == null)
			{
				return;
			}
            // New calculated members are added on this workbook's active sheet, with the same
            // wrapper release as above.
            using(SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> sheetWrapper = this.workbook.eoa_ActiveSheet())
            {
                Microsoft.Office.Interop.Excel.Worksheet ww = sheetWrapper.excelObject;
                cmm.add(cms, ww);
            }
		}

		/* def */ public void removeCalculatedMembers(CalculatedMember[] cms)
		{
			CalculatedMemberManager cmm = this.getCalculatedMemberManager();
			if (cmm == null)
			{
				return;
			}
			// Removal needs no worksheet, unlike add and set.
			cmm.remove(cms);
		}

		/* def */ public Microsoft.Office.Interop.Excel.Worksheet getHiddenWorksheet()
		{
			// The sheet is cached after the first successful lookup, so later calls skip Excel.
			if (_hiddenWorksheet != null)
				return _hiddenWorksheet;

			if (workbook == null) return null;
			try
			{
				Microsoft.Office.Interop.Excel.Sheets sheets = workbook.Sheets;
				// The sheet is found by HiddenWorksheet.SheetName. If it is missing, the exception
				// is swallowed, null is returned and the next call looks again.
				_hiddenWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)sheets.get_Item(SAS.FM.Common.HiddenWorksheet.SheetName);
				// Only the Sheets collection reference is released; the worksheet itself stays
				// held in _hiddenWorksheet.
				Helper.ReleaseComObject("BookController getHiddenWorksheet - Excel.Sheets", sheets);
			}
			catch {}
			return _hiddenWorksheet;
		}

		/* def */ public Microsoft.Office.Interop.Excel.Range getRangeFromCellRef(string cellRef, Microsoft.Office.Interop.Excel.Worksheet ws, bool suppressExceptions)
		{	if (ws == null) {return null;}
			Microsoft.Office.Interop.Excel.Range r = null;
			try
			{
				r = ws.get_Range(cellRef);
			}
			catch(System.Runtime.InteropServices.COMException e)
			{
				if (!suppressExceptions){Global.TraceException(e, String.Empty, Global.DebugMessageLevel.Level_0);}
			}
			if(r == null) 
			{
                using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> applicationWrapper = ws.eoa_Application())
                {
                    Microsoft.Office.Interop.Excel.Application oApplication = applicationWrapper.excelObject;
                    using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> activeWorkbookWrapper = oApplication.eoa_ActiveWorkbook())
                    {
                        Microsoft.Office.Interop.Excel.Workbook original_active_workbook = activeWorkbookWrapper.excelObject;
                        try
                        {
                            // The worksheet's Parent is cast to the Workbook that owns it, and
                            // that workbook is activated so Application.get_Range resolves against
                            // it.
                            using (SAS.FM.Common.ExcelTypeWrapper<object> parentWrapper = (SAS.FM.Common.ExcelTypeWrapper<object>)ws.eoa_Parent())
                            {
                                Microsoft.Office.Interop.Excel.Workbook oWorkbook = (Microsoft.Office.Interop.Excel.Workbook)parentWrapper.excelObject;
                                oWorkbook.Activate();
                            }
                            r = oApplication.get_Range(cellRef);
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            if (!suppressExceptions) Global.TraceException(e, String.Empty, Global.DebugMessageLevel.Level_0);
                        }
                        finally
                        {
                            // Runs even when the lookup throws, so the previously active workbook
                            // is always made active again.
                            original_active_workbook.Activate();
                        }
                    }
                }

			}
			return r;
		}

		public CDACache getCDACache(CDACacheType cacheType, out bool created, string worksheetName)
		{
			created = false;
			// On the first call while the flag is false, the cache is reset, but only if this
			// controller's workbook is the active one. Once the flag is true, later calls skip the
			// reset and reuse existing caches.
			if (this._inCDACalculate == false)
			{
				this._inCDACalculate = true;

                using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> applicationWrapper = this.workbook.eoa_Application())
                {
                    Microsoft.Office.Interop.Excel.Application oApplication = applicationWrapper.excelObject;
                    using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> activeWorkbookWrapper = oApplication.eoa_ActiveWorkbook())
                    {
                        Microsoft.Office.Interop.Excel.Workbook wbk = activeWorkbookWrapper.excelObject;
                        if (this.workbook == wbk)
                        {
                            this.nukeCDACache();
                        }
                    }
                }
           }
			if(this.cdaCaches != null && this.cdaCaches.Length > 0)
			{
				foreach (CDACache iter in this.cdaCaches)
				{
					// A match needs the same cache type and either both names null (the
					// workbook-wide prefetch case) or equal names by culture-sensitive comparison.
					if(iter.cacheType == cacheType)
					{
						// Sheet cache is only valid for the same ws. (ws == null valid for PreFetchCacheAll)
						if (( iter.worksheetName == null && worksheetName == null) || // For the pre-fetch CDA use all workbook
							(iter.worksheetName != null && worksheetName != null && iter.worksheetName.CompareTo(worksheetName) == 0))
						{
							return iter;
						}
					}
				}
			}
			ArrayList array;
			// The array is copied, extended by one and rebuilt. With [A(type X, "Sheet1")], a
			// request for type X on "Sheet2" finds no match, the result is [A, new], and created
			// is true.
			if(this.cdaCaches == null || this.cdaCaches.Length <= 0)
			{
				array = new ArrayList();
			}
			else
			{
				array = new ArrayList(this.cdaCaches);
			}
			// The new cache is built from the book's server provider, htCDA table and report ID,
			// so a book must be set.
			CDACache cda = new CDACache(cacheType, this.book.serverProvider, this.book, this.book.htCDA, worksheetName, this.book.reportID);
			array.Add(cda);
			created = true;
			this.cdaCaches = (CDACache[])array.ToArray(typeof(CDACache));
			return cda;
		}

		/// <summary>
		/// Removes the cached CDA information.
		/// </summary>
		/* def */ public void nukeCDACache()
		{
			// These perf timers are static and so shared by every controller: the old timers
			// report their totals, then fresh timers replace them.
			if(ApplicationController.ptConvertCDAParms != null)
			{
				ApplicationController.ptConvertCDAParms.display(Global.DebugMessageLevel.Level_3, 100);
			}
			ApplicationController.ptConvertCDAParms = new PerfTimer("+++ convert CDA parms took {0} seconds.");
			
			if(CDABaseQuery.ptCreateKey != null)
			{
				CDABaseQuery.ptCreateKey.display(Global.DebugMessageLevel.Level_3, 100);
			}
			CDABaseQuery.ptCreateKey = new PerfTimer("+++ create keys took {0} seconds.");
			
			// Dropping the array forces getCDACache to build new caches. The cell value dictionary
			// is replaced too, so values recorded earlier are forgotten.
			this.cdaCaches = null;
			dictRangeValueByCellAddress = new Dictionary<string, string>(); // SetWriteBackCell records the cell values here
		}


		/* def */ public List<View> getViewsFromActiveSheet()
		{
            // Only the sheet name is needed, so the active sheet reference is released as soon as
            // its name is read.
            string sheetName;
            using (SAS.FM.Common.ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Worksheet> sheetWrapper = this.workbook.eoa_ActiveSheet())
            {
                Microsoft.Office.Interop.Excel.Worksheet ws = sheetWrapper.excelObject;
                sheetName = ws.Name;
            }
			{
				List<View> views = new List<View>();
				if(this.book.views != null)
				{
					foreach(View view in this.book.views)
					{
						if(view is Table)
						{
							Table table = (Table)view;
							// Case-sensitive ordinal match between the active sheet name and each
							// table's sheet; views that are not tables are skipped.
							if(sheetName.Equals(table.sheet))
							{
								views.Add(view);
							}
						}
					}
				}
				return views;
			}
		}

		/* def */ public List<View> getViewsFromBook()
		{
			
			// Every Table view in the book is returned regardless of sheet; other view types are
			// left out.
			List<View> views = new List<View>();
			if(this.book.views != null)
			{
				foreach(View view in this.book.views)
				{
					if(view is Table)
					{
						views.Add(view);
					}
				}
			}
			return views;
		}

        private void storeUserXMLNamedValues()
        {
            // Does nothing when there is no user or the user has no named values.
            if (user == null) return;
            if (user.namedValues == null || user.namedValues.Length <= 0) return;
            foreach(NamedValue v in user.namedValues)
            {
                // Each of the user's named values is copied into the controller's manager by name.
                _namedValuesManager.setNamedValue(v.name, v.nvalue);
            }
        }
    }
}
