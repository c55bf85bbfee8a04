/*
 * Drives one Excel workbook: it holds the Book model, user, batch-publish and cache-metadata
 * objects built from XML, plus one view controller per view. It handles the workbook's change,
 * selection, right-click and double-click events by finding the controller whose area contains the
 * Excel cell. It freezes and thaws Excel application settings around bulk work, keeps a
 * per-worksheet cache of formula cells that edits mark as stale, and runs a CDA cache cycle that
 * starts on the first getCDACache call and ends in onCalculate. It also turns formulas that point
 * at table cells into CDA formulas, detects CDA tables laid out on sheets, writes a table out as a
 * CDA table, and synchronizes supplemental tables with their providers.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PririTor
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.InteropServices;

    using Com.Sas.Ses.OfficeIntegration.Dialogs;
    using Com.Sas.Ses.OfficeIntegration.Model;
    using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
    using Com.Sas.Ses.OfficeIntegration.View;

    using global::Microsoft.Office.Core;
    using global::Microsoft.Office.Interop.Excel;

    using SAS.FM.Common;
    using SAS.FM.Images;
    using SAS.Shared.MSOffice;

    using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;
    using CommonConstants = SAS.FM.Common.Constants;
    using CommonUtils = Com.Sas.Ses.OfficeIntegration.Model.CommonUtils;
    using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
    using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
    using ViewConstants = Com.Sas.Ses.OfficeIntegration.View.Constants;

    /// <summary>
    /// Description of BookController.
    /// </summary>
    public class BookController : Controller, ViewEventInterface, LocaleInterface, CalculatedMemberInterface, RefreshActiveInterface, ScreenInterface
    {
        /// <summary>
        /// The Excel workbook this controller drives. isOwner compares an event worksheet's parent
        /// with it by object reference, and Unload releases its COM object.
        /// </summary>
        private Workbook _workbook;
        /// <summary>
        /// Set by callers and cleared in refresh's finally block, so a forced refresh lasts only
        /// for the one refresh that follows it.
        /// </summary>
        private bool _forcedRefresh;
        private Book _book;
        /// <summary>
        /// One controller per view. onCreate and onDestroy never edit the array in place; each
        /// builds a new array and assigns it, so an array obtained earlier keeps its old contents.
        /// </summary>
        private ViewController[] _viewControllers;
        private User _user;
        private BatchPublish _batchPublish;
        private CacheMetadata _cacheMetadata;
        /// <summary>
        /// Saved and restored through freeze and thaw when the HoldCDA flag is set. The constructor
        /// and deserialize keep it true while building, and fitTableColumns holds it during
        /// autofit.
        /// </summary>
        private bool _holdCDA;
        /// <summary>
        /// Caches of the current CDA cycle, one per cache type and worksheet name. nukeCDACache
        /// sets it to null, and getCDACache grows it one entry at a time by copying the array.
        /// </summary>
        private CDACache[] _cdaCaches;
        private FormulaCellRange[] _formulaCells;
        /// <summary>
        /// Replaced with a new empty dictionary by every nukeCDACache call, so its entries last no
        /// longer than one CDA cycle.
        /// </summary>
        internal Dictionary<string, string> dictRangeValueByCellAddress;
        /// <summary>
        /// The session touch thread. At most one exists: createTouchThread returns while this is
        /// set, and cleanUpTouchThread clears it after joining.
        /// </summary>
        private Thread _oThread;
        /// <summary>
        /// Passed by reference to callAfterDelay in delayWritebackThread, so that call can replace
        /// the thread stored here between calls.
        /// </summary>
        private TimerThread _timerThread;
        public WritebackTimerInterface writebackTimerInterface;
        private IApplicationController _appController;
        private ExcelWorkbookEventHandler m_EventHelper;
        /// <summary>
        /// Created on the first right-click and reused afterwards, so cleanRMBMenus detaches from
        /// each button the same delegate that was attached to it.
        /// </summary>
        private _CommandBarButtonEvents_ClickEventHandler _clickEventHandler;
        /// <summary>
        /// Directive actions cached by getDirectiveActions. It stays null after a failed fetch, so
        /// the next call fetches again.
        /// </summary>
        private object[] _actions;
        private bool _menusAlwaysOn;
        /// <summary>
        /// Cached by getHiddenWorksheet after the first successful lookup and then returned on
        /// every call; nothing in this class clears it.
        /// </summary>
        private Worksheet _hiddenWorksheet;
        private HiddenCalculatedValueManager _hiddenCalculatedValueManager;
        private CalculatedMemberManager _calculatedMemberManager;
        private ResourceManager _rmT;
        /// <summary>
        /// True from the first getCDACache call of a cycle until onCalculate. While it is true,
        /// later getCDACache calls reuse the existing caches instead of clearing them.
        /// </summary>
        private bool _inCDACalculate;
        public string _workbookName;
        public bool isLoggedOnDetails;
        /// <summary>
        /// Created on demand by getCDALocation; holds at most one entry per worksheet name and CDA
        /// cache type pair.
        /// </summary>
        private List<CDALocation> _cdaLocations;
        /// <summary>
        /// Recreated at the start of each refreshFormulaCellsProperty pass. updateFormulaCells
        /// times its Find calls with it, so it must exist before updateFormulaCells runs.
        /// </summary>
        private PerfTimer _ptFindCells;
        /// <summary>
        /// Non-null only between freezeViewControllerRefreshing and the matching unfreeze. It holds
        /// each other controller's isRefreshing flag as it was before the freeze.
        /// </summary>
        private Hashtable htVCRefresh;
        /// <summary>
        /// True while createCDATableFromTable writes cells. OnChange returns early while it is set,
        /// so the generated header, body and formulas are not forwarded to the views as user edits.
        /// </summary>
        private bool writingCDATable;
        public ProtectionMapDialog protectionMapDialog;

        /// <summary>
        /// Stored by refresh for onRefresh, which skips the Excel recalculation step when it is
        /// false.
        /// </summary>
        private bool _recalculate = true;
        /// <summary>
        /// When false, buildBook skips the cache-metadata XML entirely and leaves its cacheMetadata
        /// output null.
        /// </summary>
        private static bool _cacheMetadataEnabled = true;

        // If this is set to true, then the Formula Cells property of the
        // BookController will be computed only for a certain worksheet, only
        // if a change is made to that worksheet since the last time the formula
        // cells were computed, or if a change is made to the Excel application
        // (that triggers the book to be refreshed via the "Refreshed" method).
        private static bool _selectiveFormulaCellRangeUpdating = true;

        /// <summary>
        /// Worksheets marked by OnChange or handleCDAFailure as needing fresh formula cells.
        /// refreshFormulaCellsProperty removes a name when it rescans that sheet. Only the keys
        /// matter; every value stored is true.
        /// </summary>
        private readonly Dictionary<string, bool> _dictWorksheetNeedsFormulaCellRangeUpdate = new Dictionary<string, bool>();

        /// <summary>
        /// Filled once by initializeImages in the constructor with four bitmaps.
        /// </summary>
        private IDictionary<Images.IMAGEID, System.Drawing.Image> _workbookImages = new Dictionary<Images.IMAGEID, System.Drawing.Image>();
        /// <summary>
        /// Each entry is the array of controls MenuHelper.AddItem returned for one verb.
        /// cleanRMBMenus walks these arrays to detach the click handler and delete the controls.
        /// </summary>
        private ArrayList _commandButtonControlAL = new ArrayList();
        private Dictionary<string, SupplementalTable.DetailData> _dictDetailInfoBySuppTableID = new Dictionary<string, SupplementalTable.DetailData>();
        /// <summary>
        /// Provider code, then measure code, then the hidden-sheet range listing that measure's
        /// valid strings. A null range means the list was not written, either because the build has
        /// not run or because its write failed.
        /// </summary>
        private Dictionary<string, Dictionary<string, Range>> _dictMeasureValidationRangeByProvider = new Dictionary<string, Dictionary<string, Range>>();
        /// <summary>
        /// Filled with the user's XML named values by storeUserXMLNamedValues at the end of init.
        /// </summary>
        private NamedValuesManager _namedValuesManager = new NamedValuesManager();

        public Workbook workbook
        {
            get
            {
                return _workbook;
            }
        }

        public bool forcedRefresh
        {
            get
            {
                return _forcedRefresh;
            }

            set
            {
                _forcedRefresh = value;
            }
        }

        public Book book
        {
            get
            {
                return _book;
            }

            set
            {
                _book = value;
            }
        }

        public ViewController[] viewControllers
        {
            get
            {
                return _viewControllers;
            }

            set
            {
                _viewControllers = value;
            }
        }

        public User user
        {
            get
            {
                return _user;
            }

            set
            {
                _user = value;
            }
        }

        public BatchPublish batchPublish
        {
            get
            {
                return _batchPublish;
            }

            set
            {
                _batchPublish = value;
            }
        }

        public CacheMetadata cacheMetadata
        {
            get
            {
                return _cacheMetadata;
            }

            set
            {
                _cacheMetadata = value;
            }
        }

        public bool holdCDA
        {
            get
            {
                return _holdCDA;
            }

            set
            {
                _holdCDA = value;
            }
        }

        private CDACache[] cdaCaches
        {
            get
            {
                return _cdaCaches;
            }

            set
            {
                _cdaCaches = value;
            }
        }

        public FormulaCellRange[] formulaCells
        {
            get
            {
                // Every read rescans formula cells first, so reading this property can query
                // Excel. With selective updating on, only sheets that have no entry yet or have
                // been marked are rescanned.
                refreshFormulaCellsProperty();
                return _formulaCells;
            }
        }

        public IApplicationController iApplicationController
        {
            get
            {
                return _appController;
            }
        }

        public IDictionary<Images.IMAGEID, System.Drawing.Image> workbookImages
        {
            get
            {
                return _workbookImages;
            }
        }

        public bool MenusAlwaysOn
        {
            get
            {
                return _menusAlwaysOn;
            }

            set
            {
                _menusAlwaysOn = value;
            }
        }

        internal bool inCDACalculate
        {
            get
            {
                return _inCDACalculate;
            }
        }

        public event FMAddInDelegate AfterRefreshFromBook;

        [System.Xml.Serialization.XmlIgnore]
        internal Dictionary<string, SupplementalTable.DetailData> dictDetailInfoBySuppTableID
        {
            get
            {
                return _dictDetailInfoBySuppTableID;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal Dictionary<string, Dictionary<string, Range>> dictMeasureValidationRangeByProvider
        {
            get
            {
                return _dictMeasureValidationRangeByProvider;
            }

            set
            {
                _dictMeasureValidationRangeByProvider = value;
            }
        }

        public NamedValuesManager namedValuesManager
        {
            get
            {
                return _namedValuesManager;
            }
        }

        /// <summary>
        /// Only stores references and prepares state; the Book model arrives later through
        /// deserialize. _workbookName is copied once and used in debug messages; it stays empty
        /// when no workbook is given.
        /// </summary>
        public BookController(Workbook workbook, WritebackTimerInterface wbti, IApplicationController appController)
            : base(null)
        {
            _rmT = new ResourceManager("PririTor.Translate", GetType().Assembly);
            _formulaCells = null;
            writebackTimerInterface = wbti;
            _appController = appController;
            _workbook = workbook;
            _workbookName = "";
            if (workbook != null)
            {
                _workbookName = workbook.Name;
            }

            // holdCDA starts out true; deserialize sets it to false only after init has finished.
            holdCDA = true;
            // Clears any CDA caches and restarts the static CDA timers before the first cycle.
            nukeCDACache();
            initializeImages();
        }

        /// <summary>
        /// Helper class that holds the formula cells of a particular worksheet.
        /// This gets initialized when a Formula Cells range is computed
        /// for that worksheet.
        /// </summary>
        public class FormulaCellRange
        {
            private Range _formulaCells;
            /// <summary>
            /// Last used row and column found by updateFormulaCells with backward Find searches.
            /// They stay 0 for a new entry whose sheet has no formulas or whose search found
            /// nothing.
            /// </summary>
            public int lastrow;
            public int lastcolumn;
            public string wsName = "";
            /// <summary>
            /// Incremented on every assignment to formulaCells, including null. A new entry made by
            /// updateFormulaCells ends at version 2, because it is first assigned null and then the
            /// scanned range; each later rescan adds one.
            /// </summary>
            private int _version;

            public Range formulaCells
            {
                get
                {
                    return _formulaCells;
                }

                set
                {
                    _formulaCells = value;
                    _version++;
                }
            }

            public int version
            {
                get
                {
                    return _version;
                }
            }
        }

        /// <summary>
        /// Collects the cells of one worksheet that contain one kind of CDA call and turns them
        /// into rectangular chunks through resolveLocations.
        /// </summary>
        private class CDALocation
        {
            private string _worksheetName;

            public string worksheetName
            {
                get
                {
                    return _worksheetName;
                }
            }

            private CDACacheType _cacheType;

            public CDACacheType cacheType
            {
                get
                {
                    return _cacheType;
                }
            }

            private List<CommonUtils.RenderPoint> _locations;

            public List<CommonUtils.RenderPoint> locations
            {
                get
                {
                    return _locations;
                }
            }

            /// <summary>
            /// The smallest rectangle holding every stored point. reset sets it to an inverted
            /// range, starting at int.MaxValue and ending at int.MinValue, so the first point sets
            /// all four edges.
            /// </summary>
            private CommonUtils.RenderChunk _bounds;

            public CDALocation(string worksheetName, CDACacheType cacheType)
            {
                _worksheetName = worksheetName;
                _cacheType = cacheType;
                reset();
            }

            private void reset()
            {
                _locations = new List<CommonUtils.RenderPoint>();
                _bounds = new CommonUtils.RenderChunk(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
            }

            /// <summary>
            /// Replaces rather than appends: a non-empty list first resets the points and bounds.
            /// Null or empty input returns before reset, leaving earlier points in place. Example:
            /// points (5,3) and (7,2) give bounds of rows 5 to 7 and columns 2 to 3.
            /// </summary>
            public void addLocations(List<CommonUtils.RenderPoint> points)
            {
                if (points == null || points.Count <= 0)
                {
                    return;
                }

                reset();
                foreach (CommonUtils.RenderPoint p in points)
                {
                    _locations.Add(p);

                    // Update the bounds of this location element.
                    if (p.row < _bounds.row)
                    {
                        _bounds.row = p.row;
                    }

                    if (p.column < _bounds.column)
                    {
                        _bounds.column = p.column;
                    }

                    if (p.row > _bounds.erow)
                    {
                        _bounds.erow = p.row;
                    }

                    if (p.column > _bounds.ecolumn)
                    {
                        _bounds.ecolumn = p.column;
                    }
                }
            }

            /// <summary>
            /// Copies the points into a bool grid the size of the bounds, asks chunk2DArrayByValue
            /// for rectangles of true cells, and shifts each rectangle back into worksheet
            /// coordinates. With bounds of rows 5 to 7 and columns 2 to 3, the point (7,2) lands at
            /// grid [2,0] and a chunk at grid row 0 maps back to row 5.
            /// </summary>
            public List<CommonUtils.RenderChunk> resolveLocations()
            {
                // Hold onto the chunks we find.
                List<CommonUtils.RenderChunk> retAr = new List<CommonUtils.RenderChunk>();

                // If we have no locations, there's nothing to chunk.
                if (_locations == null || _locations.Count <= 0)
                {
                    return retAr;
                }

                // Basic precondition setup.
                int origrow = _bounds.row;
                int origcolumn = _bounds.column;
                // The +1 makes both edges part of the grid: rows 5 to 7 give 3 rows, not 2.
                int erows = _bounds.erow - origrow + 1;
                int ecolumns = _bounds.ecolumn - origcolumn + 1;

                bool[,] arr = new bool[erows, ecolumns];

                // Initialize the locations in the bool array that are true.
                foreach (CommonUtils.RenderPoint p in _locations)
                {
                    arr[p.row - origrow, p.column - origcolumn] = true;
                }

                // Find the chunks.
                bool wrapsVertical;
                int nrows;
                Dictionary<bool, List<CommonUtils.RenderChunkValue<bool>>> chunksByWrap =
                    CommonUtils.chunk2DArrayByValue<bool>(arr, true, false, out wrapsVertical, out nrows);

                // Bail if we couldn't find any such chunks.
                if (chunksByWrap == null)
                {
                    return retAr;
                }

                List<CommonUtils.RenderChunkValue<bool>> fromVertWrap;
                // Only the list stored under the true key is used; when that key is missing the
                // result is empty.
                if (!chunksByWrap.TryGetValue(true, out fromVertWrap))
                {
                    return retAr;
                }

                // Go and copy the chunks onto the array.
                foreach (CommonUtils.RenderChunkValue<bool> chunk in fromVertWrap)
                {
                    // Switch back to the worksheet's actual boundaries.
                    CommonUtils.RenderChunk theChunk = new CommonUtils.RenderChunk(
                        chunk.row + origrow,
                        chunk.column + origcolumn,
                        chunk.erow + origrow,
                        chunk.ecolumn + origcolumn);

                    // The chunk is ready, add it to the result we return.
                    retAr.Add(theChunk);
                }

                // Back to the caller with our result.
                return retAr;
            }
        }

        /// <summary>
        /// Searches the list for the cache type and a worksheet name equal under CompareTo. A
        /// missing entry is created and stored, so later calls for the same pair return the same
        /// object together with its points.
        /// </summary>
        private CDALocation getCDALocation(string worksheetName, CDACacheType cacheType)
        {
            if (_cdaLocations == null)
            {
                _cdaLocations = new List<CDALocation>();
            }

            foreach (CDALocation location in _cdaLocations)
            {
                if (location.cacheType == cacheType && location.worksheetName.CompareTo(worksheetName) == 0)
                {
                    return location;
                }
            }

            CDALocation newLocation = new CDALocation(worksheetName, cacheType);
            _cdaLocations.Add(newLocation);
            return newLocation;
        }

        /// <summary>
        /// Stores the points under the sheet and type; the location object keeps them until a later
        /// non-empty list replaces them.
        /// </summary>
        private void addLocations(string worksheetName, CDACacheType cacheType, List<CommonUtils.RenderPoint> points)
        {
            CDALocation location = getCDALocation(worksheetName, cacheType);
            if (location == null)
            {
                return;
            }

            location.addLocations(points);
        }

        /// <summary>
        /// Full freeze in one call: screen updating off, events off, manual calculation and CDA
        /// held. Pass the result to thaw to restore all four original values.
        /// </summary>
        public OriginalExcelSettings freeze()
        {
            RequestedExcelSettings res = new RequestedExcelSettings();
            res.excelSettingsChangeFlag = Constants.ExcelSettingsChange_All;
            res.screenUpdating = false;
            res.calculation = XlCalculation.xlCalculationManual;
            res.enableEvents = false;
            res.holdCDA = true;
            return freeze(res);
        }

        /// <summary>
        /// Method to set the requested Excel settings.
        /// The original values of the changed settings are returned so that
        /// thaw can restore them.
        /// </summary>
        /// <param name="res">The settings to apply and the flags of which ones to change.</param>
        public OriginalExcelSettings freeze(RequestedExcelSettings res)
        {
            if (res == null)
            {
                return null;
            }

            // Returns null when nothing is requested, when there is no workbook or when there is
            // no application. thaw(null) does nothing, so freeze and thaw pairs need no null
            // check.
            long settingsChanges = res.excelSettingsChangeFlag;
            if (settingsChanges == Constants.ExcelSettingsChange_None)
            {
                return null;
            }

            if (workbook == null)
            {
                return null;
            }

            OriginalExcelSettings retObj = null; // Nothing to return yet.
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;
                if (excelApp == null)
                {
                    return null;
                }

                // First pass only reads the original of every flagged setting. If any read fails,
                // null is returned before anything has been changed, and a later thaw then has
                // nothing to do.
                try
                {
                    // Get all the original values.
                    retObj = new OriginalExcelSettings();
                    retObj.request = res;
                    if ((settingsChanges & Constants.ExcelSettingsChange_EnableEvents) != 0)
                    {
                        retObj.enableEvents = excelApp.EnableEvents;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_ScreenUpdating) != 0)
                    {
                        retObj.screenUpdating = excelApp.ScreenUpdating;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_Calculation) != 0)
                    {
                        retObj.calculation = excelApp.Calculation;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_HoldCDA) != 0)
                    {
                        retObj.holdCDA = holdCDA;
                    }
                }
                catch
                {
                    // Barf and bail: if you didn't get all the settings, there's nothing to do.
                    return null;
                }

                // Second pass applies the requested values. A failure skips the remaining
                // assignments, but the originals are still returned, so thaw restores every
                // flagged setting. Example: the ScreenUpdating and Calculation flags with
                // screenUpdating false and manual calculation record the current two values, then
                // switch both.
                try
                {
                    // Now let's go do some setting...
                    if ((settingsChanges & Constants.ExcelSettingsChange_ScreenUpdating) != 0)
                    {
                        excelApp.ScreenUpdating = res.screenUpdating;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_Calculation) != 0)
                    {
                        excelApp.Calculation = res.calculation;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_EnableEvents) != 0)
                    {
                        excelApp.EnableEvents = res.enableEvents;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_HoldCDA) != 0)
                    {
                        holdCDA = res.holdCDA;
                    }
                }
                catch
                {
                    // Ignore exceptions setting things....
                }
            }

            return retObj;
        }

        /// <summary>
        /// Restores only the settings flagged in oes.request, in the reverse of freeze's order:
        /// holdCDA, events, calculation, then screen updating. An exception ends the restore
        /// silently, leaving any settings after the failing one as they are.
        /// </summary>
        public void thaw(OriginalExcelSettings oes)
        {
            if (oes == null)
            {
                return;
            }

            if (workbook == null)
            {
                return;
            }

            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;
                if (excelApp == null)
                {
                    return;
                }

                RequestedExcelSettings res = oes.request;
                if (res == null)
                {
                    // Oops, there's nothing to thaw...
                    return;
                }

                long settingsChanges = res.excelSettingsChangeFlag;
                if (settingsChanges == Constants.ExcelSettingsChange_None)
                {
                    // Oops, there's nothing to thaw...
                    return;
                }

                try
                {
                    if ((settingsChanges & Constants.ExcelSettingsChange_HoldCDA) != 0)
                    {
                        holdCDA = oes.holdCDA;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_EnableEvents) != 0)
                    {
                        excelApp.EnableEvents = oes.enableEvents;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_Calculation) != 0)
                    {
                        excelApp.Calculation = oes.calculation;
                    }

                    if ((settingsChanges & Constants.ExcelSettingsChange_ScreenUpdating) != 0)
                    {
                        excelApp.ScreenUpdating = oes.screenUpdating;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Method saves upper-level, past-level and past-year members which are hierarchy members that
		/// are not children of the grand total member, to the log
        /// The local book is saved so the application can go offline without losing changes.
        /// </summary>
        /// <param name="errorText">Errors to be displayed on the message box</param>
        /// <returns>True if it is successfull at saving the state, false otherwise</returns>
        public bool saveLocalState(out string errorText)
        {
            // errorText stays empty on every early false return below; only the two save calls set
            // it.
            errorText = "";

            // Going offline needs a logged-in provider, a book that is not already offline and a
            // provider that is not already in offline mode.
            if (book == null || book.serverProvider == null || !book.serverProvider.isLoggedIn())
            {
                return false;
            }

            if (book.offline)
            {
                return false;
            }

            if (book == null || book.serverProvider == null || book.serverProvider.isOffline())
            {
                return false;
            }

            if (workbook == null)
            {
                return false;
            }

            // The order is user state, then book state, then removal of comment indicators. A
            // false from either save stops before the book is marked offline, so a failed save
            // leaves the book online.
            try
            {
                // Save past, upper level members and any slicer member selections to the log file
                if (!user.saveLocalState(book.ofld, book.serverProvider, out errorText))
                {
                    return false;
                }

                // Save all local book properties
                if (!book.saveLocalState(out errorText))
                {
                    return false;
                }

                // Remove appropriate comments from worksheets
                if (viewControllers != null && viewControllers.Length != 0)
                {
                    foreach (ViewController vc in viewControllers)
                    {
                        if (vc is TableController)
                        {
                            ((TableController)vc).removeAllCommentIndicators();
                        }
                    }
                }

                // offline is set before goOffline runs, so the book already reports itself offline
                // while the provider switches.
                book.offline = true;

                book.serverProvider.goOffline(book, false);
            }
            catch (Exception e)
            {
                Global.TraceException(e, "Failure trying to save local state for going offline.");
                return false;
            }

            return true;
        }

        private string _argumentSeparatorUserLocale = "";

        /// <summary>
        /// The Argument Separator is the character used to separate arguments.
        /// For example, the argument separator for English and many other languages
        /// is a comma (",").
        /// </summary>
        public string getArgumentSeparatorInvariant()
        {
            return CultureInfo.InvariantCulture.TextInfo.ListSeparator;
        }

        /// <summary>
        /// The Argument Separator is the character used to separate arguments.
        /// For example, the argument separator for English and many other languages
        /// is a comma (",").
        /// </summary>
        public string getArgumentSeparatorUserLocale()
        {
            // The cached separator is reused once it is non-empty. An empty value means it has not
            // been fetched yet, so the first call asks Excel.
            if (_argumentSeparatorUserLocale != null &&
                _argumentSeparatorUserLocale.Length > 0 &&
                _argumentSeparatorUserLocale.CompareTo("") != 0)
            {
                // Just use the one we have....
                return _argumentSeparatorUserLocale;
            }

            string ret;
            using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;

                // Use the Invariant argument separator when we are unable to
                // determine the user locale's argument separator.
                ret = getArgumentSeparatorInvariant();

                try
                {
                    // get_International returns the list separator Excel is using, which can
                    // differ from the thread culture's. If the call fails, ret keeps the invariant
                    // separator and that value is cached for all later calls.
                    ret = (string)excelApp.get_International(XlApplicationInternational.xlListSeparator);
                }
                catch
                {
                    Global.DebugMessage(
                        "Failed to get list separator via Application's get_International, defaulting.",
                        Global.DebugMessageLevel.COM_LEVEL);
                }
            }

            _argumentSeparatorUserLocale = ret;
            Global.DebugMessage("List separator is " + _argumentSeparatorUserLocale + ".", Global.DebugMessageLevel.COM_LEVEL);

            return _argumentSeparatorUserLocale;
        }

        private string _twoLetterISOLanguageName;
        private string _twoLetterISORegionName;

        /// <summary>
        /// Get the two letter ISO language and region name of the user's locale.
        /// </summary>
        /// <param name="twoLetterISOLanguageName">The two letter ISO language name.</param>
        /// <param name="twoLetterISORegionName">The two letter ISO region name.</param>
        public void getLocaleComponents(out string twoLetterISOLanguageName, out string twoLetterISORegionName)
        {
            // Int32.MinValue marks that no culture was read. The LCID is read only while one of
            // the two names is still unknown, and each name is cached after its first lookup, so
            // later culture changes on the thread are not picked up.
            int tryLCID = Int32.MinValue;
            if (_twoLetterISOLanguageName == null || _twoLetterISORegionName == null)
            {
                tryLCID = System.Threading.Thread.CurrentThread.CurrentCulture.LCID;
            }

            if (_twoLetterISOLanguageName == null && tryLCID != Int32.MinValue)
            {
                CultureInfo tryCI = new CultureInfo(tryLCID);
                if (tryCI != null)
                {
                    _twoLetterISOLanguageName = tryCI.TwoLetterISOLanguageName;
                }
            }

            twoLetterISOLanguageName = _twoLetterISOLanguageName;

            if (_twoLetterISORegionName == null)
            {
                if (tryLCID != Int32.MinValue)
                {
                    RegionInfo tryRI = new RegionInfo(tryLCID);
                    if (tryRI != null)
                    {
                        _twoLetterISORegionName = tryRI.TwoLetterISORegionName;
                    }
                }
            }

            twoLetterISORegionName = _twoLetterISORegionName;
        }

        /// <summary>
        /// Creates the manager on first use and caches it. A constructor exception is swallowed and
        /// null is returned, so the next call tries again; releaseHiddenCalculatedValueManager
        /// drops the cached instance.
        /// </summary>
        public HiddenCalculatedValueManager getHiddenCalculatedValueManager()
        {
            if (_hiddenCalculatedValueManager != null)
            {
                return _hiddenCalculatedValueManager;
            }

            try
            {
                _hiddenCalculatedValueManager = new HiddenCalculatedValueManager(this);
            }
            catch
            {
                // Just bail...
            }

            return _hiddenCalculatedValueManager;
        }

        /// <summary>
        /// Releases the manager's Excel application object before dropping it; a later get creates
        /// a fresh manager.
        /// </summary>
        public void releaseHiddenCalculatedValueManager()
        {
            if (_hiddenCalculatedValueManager == null)
            {
                return;
            }

            Global.DebugMessage("releasing HCVM for Workbook " + _workbookName, Global.DebugMessageLevel.COM_LEVEL);

            _hiddenCalculatedValueManager.releaseExcelApplicationObject();
            _hiddenCalculatedValueManager = null;
        }

        /// <summary>
        /// Same pattern as the hidden-value manager: lazy creation, cached instance, null after a
        /// failed construction so later calls retry.
        /// </summary>
        public CalculatedMemberManager getCalculatedMemberManager()
        {
            if (_calculatedMemberManager != null)
            {
                return _calculatedMemberManager;
            }

            try
            {
                _calculatedMemberManager = new CalculatedMemberManager(this);
            }
            catch
            {
                // Just bail...
            }

            return _calculatedMemberManager;
        }

        /// <summary>
        /// Releases the manager's Excel application object before dropping it; a later get creates
        /// a fresh manager.
        /// </summary>
        public void releaseCalculatedMemberManager()
        {
            if (_calculatedMemberManager == null)
            {
                return;
            }

            Global.DebugMessage("releasing CMM for Workbook " + _workbookName, Global.DebugMessageLevel.COM_LEVEL);

            _calculatedMemberManager.releaseExcelApplicationObject();
            _calculatedMemberManager = null;
        }

        /// <summary>
        /// Starts one background thread per controller that touches the server session. It needs
        /// book and serverProvider, so a call before deserialize only logs and returns.
        /// </summary>
        public void createTouchThread()
        {
            // Create the thread which will touch the session intermittently so that
            // the session does not time out.
            if (_oThread != null)
            {
                return;
            }

            if (book == null || book.serverProvider == null)
            {
                Global.DebugMessage("Book or serverprovider is null.  Touch thread has not been started.", Global.DebugMessageLevel.PRODUCTION_LEVEL);
                return;
            }

            // The TouchThread class has a method called StartTheThread which we
            // pass to the constructor of our ThreadStart delegate.
            TouchThread tt = new TouchThread(book.serverProvider);
            // The thread runs tt.StartTheThread with the server provider that was current at this
            // moment.
            _oThread = new Thread(new ThreadStart(tt.StartTheThread));

            // Name, start and run our thread.
            _oThread.Name = workbook.Name;
            _oThread.Start();
        }

        /// <summary>
        /// Abort ends the touch thread's wait; Join then blocks the caller until that thread has
        /// finished, and the field is cleared so createTouchThread can start a new one.
        /// </summary>
        public void cleanUpTouchThread()
        {
            if (_oThread == null)
            {
                return;
            }

            // Abort the sleep, so we don't sleep for a whole session timeout.
            _oThread.Abort();
            Global.DebugMessage("Main thread waiting for sleep thread to join... (" + _oThread.Name + ")", Global.DebugMessageLevel.COM_LEVEL);
            // The thread name printed here is the workbook name given in createTouchThread.
            _oThread.Join();
            Global.DebugMessage("Sleep thread has joined with main thread... (" + _oThread.Name + ")", Global.DebugMessageLevel.COM_LEVEL);
            _oThread = null;
        }

        /// <summary>
        /// A failure deleting one view's command buttons is swallowed, so the remaining views are
        /// still cleaned. Table controllers also lose their slicer names and sort icon.
        /// </summary>
        public void cleanUpExcelControls()
        {
            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            foreach (ViewController vc in viewControllers)
            {
                // Remove all Excel Command Buttons for the view.
                try
                {
                    vc.deleteCommandButtons();
                }
                catch
                {
                }

                TableController tc = vc as TableController;
                if (tc != null)
                {
                    tc.removeAllSlicerNames();
                    tc.removeSortIcon();
                }
            }
        }

        /// <summary>
        /// True only when writeback-on-refresh is on and committed non-supplemental work
        /// (WBM_NoSupp) is waiting.
        /// </summary>
        public bool pendingWritebackRecords()
        {
            if (book == null)
            {
                return false;
            }

            if (!book.writebackOnRefresh)
            {
                return false;
            }

            if (!book.writeBackManager.anyCommittedWorkToBeSynced(ModelConstants.WBM_NoSupp))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Schedules refreshDelegate after the book's writeback delay, but only when
        /// pendingWritebackRecords is true; otherwise nothing is scheduled.
        /// </summary>
        public void delayWritebackThread(NoParameterDelegate refreshDelegate, bool forceWrite=false)
        {
            if (refreshDelegate == null)
            {
                return;
            }

            if (!pendingWritebackRecords())
            {
                return;
            }

            if (book == null)
            {
                return;
            }

            // Convert intellWritebackTimeInSecs to ms
            int millis = book.intellWritebackTimeInSecs * 1000;
            // The book's interval is in seconds: 30 becomes 30000 ms. _timerThread is passed by
            // reference, so the call can store a new timer thread in the field.
            refreshDelegate.callAfterDelay(ref _timerThread, millis, "DelayWriteBackTimerThread", forceWrite);
        }

        /// <summary>
        /// Keeps the result aligned with cms: when no manager can be made, each member still gets
        /// an entry, the empty string. Null or empty input gives an empty array.
        /// </summary>
        public string[] getFormulaTemplates(CalculatedMember[] cms, bool useUserLocale)
        {
            if (cms == null || cms.Length == 0)
            {
                return new string[] { };
            }

            CalculatedMemberManager cmm = getCalculatedMemberManager();
            if (cmm == null)
            {
                string[] ret = new string[cms.Length];
                for (int i = 0; i < ret.Length; i++)
                {
                    ret[i] = string.Empty;
                }

                return ret;
            }

            return cmm.getFormulaTemplates(cms, useUserLocale);
        }

        /// <summary>
        /// Returns the empty string when no manager can be created.
        /// </summary>
        public string getFormulaTemplate(CalculatedMember cm, bool useUserLocale)
        {
            CalculatedMemberManager cmm = getCalculatedMemberManager();
            if (cmm == null)
            {
                return "";
            }

            return cmm.getFormulaTemplate(cm, useUserLocale);
        }

        /// <summary>
        /// The template is applied against the workbook's active sheet, not a sheet tied to cm.
        /// </summary>
        public void setFormulaTemplate(CalculatedMember cm, string formulaTemplate, bool useUserLocale)
        {
            CalculatedMemberManager cmm = getCalculatedMemberManager();
            if (cmm == null)
            {
                return;
            }

            using (ExcelTypeWrapper<Worksheet> ws = workbook.eoa_ActiveSheet())
            {
                Worksheet xlWorksheet = ws.excelObject;

                cmm.setFormulaTemplate(cm, xlWorksheet, formulaTemplate, useUserLocale);
            }
        }

        /// <summary>
        /// The members are added with the workbook's active sheet as their worksheet.
        /// </summary>
        public void addCalculatedMembers(CalculatedMember[] cms)
        {
            CalculatedMemberManager cmm = getCalculatedMemberManager();
            if (cmm == null)
            {
                return;
            }

            using (ExcelTypeWrapper<Worksheet> ws = workbook.eoa_ActiveSheet())
            {
                Worksheet xlWorksheet = ws.excelObject;

                cmm.add(cms, xlWorksheet);
            }
        }

        /// <summary>
        /// Does nothing when no manager can be created.
        /// </summary>
        public void removeCalculatedMembers(CalculatedMember[] cms)
        {
            CalculatedMemberManager cmm = getCalculatedMemberManager();
            if (cmm == null)
            {
                return;
            }

            cmm.remove(cms);
        }

        /// <summary>
        /// Method retrieves the hidden worksheet.  This hidden worksheet is used to
        /// hold items like diconnected datasets, user-defined member hierarchies, subsets, etc.
        /// </summary>
        /// <returns>the hidden worksheet used to hold structures that need to be saved but not seen</returns>
        public Worksheet getHiddenWorksheet()
        {
            // Once found, the same sheet object is returned on every call.
            if (_hiddenWorksheet != null)
            {
                return _hiddenWorksheet;
            }

            if (workbook == null)
            {
                return null;
            }

            try
            {
                Sheets worksheets = workbook.Sheets;

                // get_Item throws when no sheet has that name; the catch leaves the cache null, so
                // a later call looks again.
                _hiddenWorksheet = (Worksheet)worksheets.get_Item(HiddenWorksheet.SheetName);

                // Only the Sheets collection is released here; the worksheet stays referenced by
                // the cache.
                Helper.ReleaseComObject("BookController getHiddenWorksheet - Excel.Sheets", worksheets);
            }
            catch
            {
                // Just to be safe...
            }

            return _hiddenWorksheet; // Back to the caller with our result....
        }

        /// <summary>
        /// Two attempts: a reference the worksheet's get_Range rejects is retried through the
        /// application after activating the worksheet's own workbook, and the previously active
        /// workbook is activated again in finally. suppressExceptions only controls tracing; COM
        /// errors are always caught, and null comes back when both attempts fail.
        /// </summary>
        public Range getRangeFromCellRef(string cellRef, Worksheet ws, bool suppressExceptions)
        {
            if (ws == null)
            {
                return null;
            }

            // First, try to get the range from the worksheet we were passed...
            Range xlRange = null;
            try
            {
                xlRange = ws.get_Range(cellRef, System.Reflection.Missing.Value);
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                if (!suppressExceptions)
                {
                    Global.TraceException(comEx);
                }
            }

            // If the first attempt failed, fall back on the worksheet's workbook activated...
            if (xlRange == null)
            {
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> xlApp = ws.eoa_Application())
                {
                    Application excelApp = xlApp.excelObject;

                    using (ExcelTypeWrapper<Workbook> xlWorkBook = excelApp.eoa_ActiveWorkbook())
                    {
                        Workbook activeWorkBook = xlWorkBook.excelObject;

                        try
                        {
                            using (var parent = ws.eoa_Parent())
                            {
                                ((_Workbook)(Workbook)parent.excelObject).Activate();
                            }

                            // Application-level get_Range resolves against the active workbook,
                            // which is why the worksheet's workbook was activated just before.
                            xlRange = excelApp.get_Range(cellRef, System.Reflection.Missing.Value);
                        }
                        catch (COMException comEx)
                        {
                            if (!suppressExceptions)
                            {
                                Global.TraceException(comEx);
                            }
                        }
                        finally
                        {
                            // If it turns out the passed in book isn't the active book, we have to reset the
                            // workbook to the original workbook.
                            ((_Workbook)activeWorkBook).Activate();
                        }
                    } // End of using....
                }
            }

            return xlRange;
        }

        /// <summary>
        /// Method retrieves the cda cache.  This provides a mechanism where
        /// content providers will execute a cda query the first time, then store
        /// the resultset for later reuse during a Refresh All event.
        /// </summary>
        /// <param name="cacheType"></param>
        /// <returns></returns>
        public CDACache getCDACache(CDACacheType cacheType, out bool created, string worksheetName)
        {
            created = false;

            // If we are not in CDA calculate, begin one....
            if (!_inCDACalculate)
            {
                // The first call after onCalculate starts a new CDA cycle and sets
                // _inCDACalculate, so later calls in the same cycle skip this block.
                Global.DebugMessage("CDA initiated for Workbook " + _workbookName + ".", Global.DebugMessageLevel.COM_LEVEL);

                Global.DebugMessage("[" + _workbookName + "]" + worksheetName + " is setting _inCDACalculate to true.", Global.DebugMessageLevel.COM_LEVEL);
                _inCDACalculate = true;

                // If this is the active workbook, we need to delete all cache so that
                // cda cell queries are executed.
                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> xlApp = workbook.eoa_Application())
                {
                    Application excelApp = xlApp.excelObject;

                    using (ExcelTypeWrapper<Workbook> xlWorkBook = excelApp.eoa_ActiveWorkbook())
                    {
                        Workbook activeWorkBook = xlWorkBook.excelObject;

                        // Reference comparison with the active workbook: only when this workbook
                        // is active are its caches cleared, so a workbook that is not active
                        // carries its existing caches into the new cycle.
                        if (workbook == activeWorkBook)
                        {
                            Global.DebugMessage(_workbookName + " is the ActiveWorkbook, called nukeCDACache().", Global.DebugMessageLevel.COM_LEVEL);
                            nukeCDACache();
                        }
                    } // End of using....
                }
            }

            // A cache matches on cache type and worksheet name; a null name matches only a null
            // name, and non-null names are compared with CompareTo.
            if (cdaCaches != null && cdaCaches.Length != 0)
            {
                foreach (CDACache testCache in cdaCaches)
                {
                    if (testCache.cacheType == cacheType)
                    {
                        if (testCache.worksheetName == null && worksheetName == null)
                        {
                            return testCache;
                        }
                        else if (testCache.worksheetName != null &&
                                worksheetName != null &&
                                testCache.worksheetName.CompareTo(worksheetName) == 0)
                        {
                            return testCache;
                        }
                    }
                }
            }

            // Create the cache and add it to the array for future use....
            ArrayList al;
            if (cdaCaches == null || cdaCaches.Length == 0)
            {
                al = new ArrayList();
            }
            else
            {
                al = new ArrayList(cdaCaches);
            }

            // Create the new cache and return it....
            CDACache ret = new CDACache(cacheType, book.serverProvider, this.book, book.htCDA, worksheetName, book.reportID);

            // created is true only for a cache made in this call; a cache returned from the search
            // above leaves it false.
            al.Add(ret);
            created = true;

            // The array is rebuilt with the new cache appended, one copy per new cache.
            cdaCaches = (CDACache[])al.ToArray(typeof(CDACache));
            return ret;
        }

        /// <summary>
        /// Method clears the cdaCache array.
        /// </summary>
        public void nukeCDACache()
        {
            // Dump some debugging trace about the time to take to convert cda parms.
            if (ApplicationController.ptConvertCDAParms != null) ApplicationController.ptConvertCDAParms.display(Global.DebugMessageLevel.COM_LEVEL, 100);

            // Re-instrument the cda "clear cache" so we can debug some more time here.
            ApplicationController.ptConvertCDAParms = new PerfTimer("+++ convert CDA parms took {0} seconds.");

            // Display and reset the Create Key timer.
            if (CDABaseQuery.ptCreateKey != null) CDABaseQuery.ptCreateKey.display(Global.DebugMessageLevel.COM_LEVEL, 100);
            // Both timers are static members of other classes, so clearing the caches of any
            // workbook prints and restarts timing that all workbooks share.
            CDABaseQuery.ptCreateKey = new PerfTimer("+++ create keys took {0} seconds.");

            // Dropping the array makes the next getCDACache create fresh caches; the cell-address
            // dictionary is emptied at the same time.
            cdaCaches = null;
            dictRangeValueByCellAddress = new Dictionary<string, string>();
        }

        /// <summary>
        /// Any visibility other than xlSheetVisible counts as hidden, so a very hidden sheet also
        /// returns true. Unknown view names and views without a worksheet return false.
        /// </summary>
        public bool viewIsOnHiddenSheet(string viewName)
        {
            ViewController vc = getController(viewName);
            if (vc == null)
            {
                return false;
            }

            Worksheet tableSheet = vc.getWorksheet();
            if (tableSheet == null)
            {
                return false;
            }

            if (tableSheet.Visible == XlSheetVisibility.xlSheetVisible)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches each view's sheet name against the active sheet's name with case-sensitive
        /// ordinal Equals.
        /// </summary>
        public List<View> getViewsFromActiveSheet()
        {
            string activeSheetName;
            using (var xlWorksheet = workbook.eoa_ActiveSheet())
            {
                activeSheetName = xlWorksheet.excelObject.Name;
            }

            List<View> result = new List<View>();
            if (book.views != null && book.views.Length != 0)
            {
                foreach (View view in book.views)
                {
                    string sheet = view.getSheetName();
                    if (activeSheetName.Equals(sheet))
                    {
                        result.Add(view);
                    }
                }
            }

            return result;
        }

        public List<View> getTablesFromBook()
        {
            List<View> result = new List<View>();
            if (book.views != null && book.views.Length != 0)
            {
                foreach (View view in book.views)
                {
                    if (view is Table)
                    {
                        result.Add(view);
                    }
                }
            }

            return result;
        }

        public List<View> getViewsFromBook()
        {
            List<View> result = new List<View>();

            if (_book == null || _book.views == null || _book.views.Length == 0)
            {
                return result;
            }

            foreach (View view in _book.views)
            {
                result.Add(view);
            }

            return result;
        }

        public bool refreshActiveSheetOnly()
        {
            return _book.refreshActiveSheetOnly;
        }

        /// <summary>
        /// Copies each named value from the user XML into the manager under its name, so CDA
        /// lookups find it.
        /// </summary>
        private void storeUserXMLNamedValues()
        {
            if (user == null)
            {
                return;
            }

            if (user.namedValues == null || user.namedValues.Length == 0)
            {
                return;
            }

            foreach (NamedValue nv in user.namedValues)
            {
                _namedValuesManager.setNamedValue(nv.name, nv.nvalue);
            }
        }

        /// <summary>
        /// Deserializes the four XML strings independently; an empty or null string leaves that
        /// object null. Bad book, user or batch-publish XML shows a message and throws
        /// FMSAddInBadXMLException, while bad cache metadata is only logged and replaced by an
        /// empty CacheMetadata.
        /// </summary>
        public static Book buildBook(string xmlLoadFormString, string xmlLoadUserString, string xmlLoadBatchPublish, string xmlCacheMetadataString, ResourceManager rmT, out User user, out BatchPublish batchPublish, out CacheMetadata cacheMetadata, ServerConnection conn)
        {
            Book ret = null;
            user = null;
            batchPublish = null;
            cacheMetadata = null;

            PerfTimer ptBookXML = new PerfTimer("Instantiation of Book from XML took {0}s.");
            ptBookXML.start();
            try
            {
                if (xmlLoadFormString != null && xmlLoadFormString.Length > 0)
                {
                    // Each book built from XML gets the shared CommentController instance assigned
                    // to it.
                    ret = xmlLoadFormString.fromXML<Book>();
                    if (ret != null)
                    {
                       ret.commentControlInterface = CommentController.Instance();
                    }
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(rmT.GetString("FMSMessageBadDocumentInfo"), rmT.GetString("FMSMessageBoxCaptionProduct"));
                Global.TraceException(ex);
                throw new FMSAddInBadXMLException();
            }

            ptBookXML.end();
            ptBookXML.display(Global.DebugMessageLevel.COM_LEVEL, 100);

            PerfTimer ptUserXML = new PerfTimer("Instantiation of User from XML took {0}s.");
            ptUserXML.start();
            try
            {
                if (xmlLoadUserString != null && xmlLoadUserString.Length > 0)
                {
                    user = xmlLoadUserString.fromXML<User>();
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(rmT.GetString("FMSMessageBadUserLaunchInfo"), rmT.GetString("FMSMessageBoxCaptionProduct"));
                Global.TraceException(ex);
                throw new FMSAddInBadXMLException();
            }

            ptUserXML.end();
            ptUserXML.display(Global.DebugMessageLevel.COM_LEVEL, 100);

            PerfTimer ptBatchPublishXML = new PerfTimer("Instantiation of BatchPublish from XML took {0}s.");
            ptBatchPublishXML.start();
            try
            {
                if (xmlLoadBatchPublish != null && xmlLoadBatchPublish.Length > 0)
                {
                    batchPublish = xmlLoadBatchPublish.fromXML<BatchPublish>();
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(rmT.GetString("FMSMessageBadUserLaunchInfo"), rmT.GetString("FMSMessageBoxCaptionProduct"));
                Global.TraceException(ex);
                throw new FMSAddInBadXMLException();
            }

            ptBatchPublishXML.end();
            ptBatchPublishXML.display(Global.DebugMessageLevel.COM_LEVEL, 100);

            // With cache metadata enabled, an empty string also yields a new empty CacheMetadata,
            // so the output is then never null.
            if (_cacheMetadataEnabled)
            {
                PerfTimer ptCacheMetadataXML = new PerfTimer("Instantiation of CacheMetadata from XML took {0}s.");
                ptCacheMetadataXML.start();
                try
                {
                    if (xmlCacheMetadataString != null && xmlCacheMetadataString.Length > 0)
                    {
                        cacheMetadata = xmlCacheMetadataString.fromXML<CacheMetadata>();
                    }
                    else
                    {
                        cacheMetadata = new CacheMetadata();
                    }
                }
                catch (Exception ex)
                {
                    Global.DebugMessage("CACHE: Invalid XML found in previous cache, creating a new empty one.", Global.DebugMessageLevel.WARNING_LEVEL);
                    Global.TraceException(ex, "CACHE: Exception details:", Global.DebugMessageLevel.WARNING_LEVEL);
                    cacheMetadata = new CacheMetadata();
                }

                ptCacheMetadataXML.end();
                ptCacheMetadataXML.display(Global.DebugMessageLevel.COM_LEVEL, 100);
            }

            if (ret != null && ret.serverProvider != null)
            {
                // When both maps are in create mode, the visibility-map state is set after the
                // protection-map state.
                if (user != null &&
                    user.protectionMap.mode.Equals(ViewConstants.FMSConstantFormatProtectionMapModeCreate))
                {
                    ret.serverProvider.setProductState(ProductState.PROD_STATE_CLIENT_MODIFYING_FORM_MODEL_PROTECTION_MAP);
                }

                if (user != null &&
                    user.visibilityMap != null &&
                    user.visibilityMap.mode.Equals(ViewConstants.FMSConstantFormatProtectionMapModeCreate))
                {
                    ret.serverProvider.setProductState(ProductState.PROD_STATE_CLIENT_MODIFYING_FORM_MODEL_VISIBILITY_MAP);
                }
            }

            return ret;
        }

        public int getProduct()
        {
            return 400;
        }

        private static int getProduct(User user)
        {
            return 400;
        }

        /// <summary>
        /// Builds a ClientState from the active cell and the selection, reads the product state
        /// from it and registers it as the current state provider.
        /// </summary>
        public ProductState getProductState()
        {
            Workbook activeBook = workbook;

            // Get the state that we would be in if a user chose a ribbon action.
            Range cell;
            Range selection;
            using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> xlApp = workbook.eoa_Application())
            {
                Microsoft.Office.Interop.Excel.Application excelApp = xlApp.excelObject;
                cell = excelApp.ActiveCell;
                selection = (Range)excelApp.Selection;
            }

            ExcelCoordinate ecoord;
            using (ExcelTypeWrapper<Worksheet> ws = workbook.eoa_ActiveSheet())
            {
                Worksheet xlWorksheet = ws.excelObject;

                // getController with validation on runs validateViewControllers before the state
                // is read.
                ecoord = new ExcelCoordinate(cell.Row, cell.Column);
                getController(ecoord, xlWorksheet);
            }

            ServerConnection conn = Addin.Server(activeBook);
            ClientState clientState = new ClientState(conn, this, ecoord, selection, conn.isFMSInstalled);
            ProductState ret = clientState.getProductState();
            StateProvider.createStateProvider(clientState);
            return ret;
        }

        /// <summary>
        /// Replaces book, user, batch publish and cache metadata from XML and wires this controller
        /// into the book's view, refresh, locale and refresh-active interfaces. Exceptions from
        /// buildBook propagate before any field is assigned, so the previous objects stay in place.
        /// </summary>
        public void deserialize(string xmlLoadFormString, string xmlLoadUserString, string xmlBatchPublishString, string xmlCacheMetadataString)
        {
            User user;
            BatchPublish batchPublish;
            CacheMetadata cacheMetadata;
            ServerConnection conn = Addin.Server(workbook);
            this.book = BookController.buildBook(xmlLoadFormString, xmlLoadUserString, xmlBatchPublishString, xmlCacheMetadataString, _rmT, out user, out batchPublish, out cacheMetadata, conn);
            this.user = user;
            this.batchPublish = batchPublish;
            this.cacheMetadata = cacheMetadata;

            // The product code is set on the connection's client state whether or not a user was
            // loaded.
            conn.ClientState.product = getProduct(user);

            if (this.book != null)
            {
                this.book.vei = this;
                this.book.rei = this;
                this.book.li = this;
                book.rai = this;
                book.refreshManager.Rai = book.rai;
                book.commentControlInterface = CommentController.Instance();
            }

            // holdCDA stays true throughout init and is released only after init returns.
            holdCDA = true;
            init();
            holdCDA = false;
        }

        /// <summary>
        /// Each step has its own try, so a failure disposing the event helper still lets the
        /// workbook's COM object be released.
        /// </summary>
        public void Unload()
        {
            try
            {
                if (m_EventHelper != null) m_EventHelper.Dispose();
            }
            catch { }

            try
            {
                Helper.ReleaseComObject("BookController Unload - workbook", workbook);
            }
            catch { }
        }

        /// <summary>
        /// Method saves calculated value references so that current calculated members can be resolved
        /// when the workbook is opened.
        /// </summary>
        /// <param name="hiddenWS">hidden worksheet used to store data that IF should manage on behalf of the user</param>
        /// <param name="wb">workbook</param>
        public void saveCalculatedValueReferences(HiddenWorksheet hiddenWS, Workbook wb)
        {
            if (hiddenWS == null || !hiddenWS.Exists)
            {
                return;
            }

            if (wb == null)
            {
                return;
            }

            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            // The hidden sheet is looked up by name in wb rather than taken from the
            // getHiddenWorksheet cache.
            Worksheet hiddenWorkSheet = null;
            try
            {
                Sheets worksheets = wb.Sheets;
                hiddenWorkSheet = (Worksheet)worksheets.get_Item(HiddenWorksheet.SheetName);

                Helper.ReleaseComObject("BookController saveCalculatedValueReferences - Excel.Sheets", worksheets);
            }
            catch
            {
                // Do nothing....
            }

            if (hiddenWorkSheet == null)
            {
                return;
            }

            // Get fresh ViewControllers....
            validateViewControllers();

            // Rows start at 1 and advance in finally, so every calculated value uses one row even
            // when its formula cell is missing or the write throws; such a row keeps whatever it
            // held. Example: three values with the second one not found write rows 1 and 3, and
            // row 2 is left as it was.
            int currentRow = 1;
            foreach (ViewController viewController in viewControllers)
            {
                if (viewController is TableController)
                {
                    Table table = (Table)viewController.view;
                    if (table != null && table.calculatedValues != null && table.calculatedValues.Length != 0)
                    {
                        foreach (CalculatedValue cv in table.calculatedValues)
                        {
                            try
                            {
                                Range hiddenCell = (Range)hiddenWorkSheet.Cells[currentRow, Constants.HiddenWorksheet_CalculatedValue_Column_Start];

                                Range xlRange = ((TableController)viewController).getFormulaCell(cv);
                                if (xlRange != null)
                                {
                                    // The external A1 address includes the workbook and sheet
                                    // names, so the hidden formula points at the table cell even
                                    // though it sits on another sheet.
                                    hiddenCell.setFormulaInvariantAsString(Constants.FMSConstantExcelFormulaPrefix + xlRange.get_Address(System.Reflection.Missing.Value, System.Reflection.Missing.Value, XlReferenceStyle.xlA1, true));
                                }
                                else
                                {
                                    continue; // We tried but we just can't find it by Excel....
                                }

                                // The position is recorded only after the formula was written, so
                                // a value whose cell was not found keeps its earlier hidden
                                // position.
                                cv.hiddenRow = currentRow;
                                cv.hiddenColumn = Constants.HiddenWorksheet_CalculatedValue_Column_Start;
                            }
                            catch
                            {
                                continue;
                            }
                            finally
                            {
                                currentRow++;
                            }
                        }
                    }
                }
            }

            // Try to clear out any "left-over", just in case there were formulas previously
            // that are no longer needed....
            try
            {
                // Clears rows below the last one used until the first row without a formula,
                // removing references left behind by an earlier save that had more values.
                Range hiddenCell = (Range)hiddenWorkSheet.Cells[currentRow, Constants.HiddenWorksheet_CalculatedValue_Column_Start];
                String formula = hiddenCell.getFormulaInvariantAsString();

                while (formula != null && formula.Length > 0)
                {
                    hiddenCell.Clear();
                    currentRow++;
                    hiddenCell = (Range)hiddenWorkSheet.Cells[currentRow, Constants.HiddenWorksheet_CalculatedValue_Column_Start];
                    formula = hiddenCell.getFormulaInvariantAsString();
                }
            }
            catch
            {
                // Do nothing....
            }
        }

        /// <summary>
        /// Serializes four objects separately. A missing object gives an empty string and a failed
        /// one gives null; a failure on the book returns at once and leaves the other three null.
        /// InvalidOperationException and OutOfMemoryException show a save-failure message, other
        /// exceptions are only traced, and cache-metadata failures are only logged.
        /// </summary>
        public void serialize(out string xmlSaveFormString, out string xmlSaveUserString, out string xmlSaveBatchPublishString, out string xmlCacheMetadataString)
        {
            xmlSaveFormString = null;
            xmlSaveUserString = null;
            xmlSaveBatchPublishString = null;
            xmlCacheMetadataString = null;

            try
            {
                xmlSaveFormString = string.Empty;
                if (book != null)
                {
                    xmlSaveFormString = book.toXML<Book>(false);
                }
            }
            catch (System.InvalidOperationException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));
                Global.TraceException(ex, "BookController.save book object ");
                xmlSaveFormString = null;
                return;
            }
            catch (OutOfMemoryException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));
                Global.TraceException(ex, "BookController.save book object");
                xmlSaveFormString = null;
                return;
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, "BookController.save book object");
                xmlSaveFormString = null;
                return;
            }

            try
            {
                xmlSaveUserString = string.Empty;
                if (user != null)
                    xmlSaveUserString = user.toXML<User>(false);
            }
            catch (System.InvalidOperationException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));
                Global.TraceException(ex, "BookController.save user object ");
                xmlSaveUserString = null;
            }
            catch (OutOfMemoryException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));
                Global.TraceException(ex, "BookController.save user object ");
                xmlSaveUserString = null;
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, "BookController.save user object ");
                xmlSaveUserString = null;
            }

            try
            {
                xmlSaveBatchPublishString = string.Empty;
                if (batchPublish != null)
                    xmlSaveBatchPublishString = batchPublish.toXML<BatchPublish>(false);
            }
            catch (System.InvalidOperationException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));
                Global.TraceException(ex, "BookController.save batch publish object ");
                xmlSaveBatchPublishString = null;
            }
            catch (OutOfMemoryException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));
                Global.TraceException(ex, "BookController.save batch publish object ");
                xmlSaveBatchPublishString = null;
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, "BookController.save batch publish object ");
                xmlSaveBatchPublishString = null;
            }

            try
            {
                xmlCacheMetadataString = string.Empty;
                if (cacheMetadata != null)
                    xmlCacheMetadataString = cacheMetadata.toXML<CacheMetadata>(false);
            }
            catch (Exception ex)
            {
                Global.DebugMessage("CACHE: Failed to save cache, skipping.", Global.DebugMessageLevel.WARNING_LEVEL);
                Global.TraceException(ex, "CACHE: Exception details:", Global.DebugMessageLevel.WARNING_LEVEL);
                xmlCacheMetadataString = null;
            }
        }

        /// <summary>
        /// Basically the constructor.
        /// </summary>
        private void init()
        {
            //Add event handler to listen to selection change in Excel.
            m_EventHelper = new ExcelWorkbookEventHandler(this, workbook);

            // Formula cells are computed for every sheet before any view controller exists.
            refreshFormulaCellsProperty();

            if (book != null && book.views != null && book.views.Length != 0)
            {
                // Controllers are created only for views whose vei is still null;
                // createViewController assigns vei, so a view already linked to a controller is
                // not given a second one.
                viewControllers = new ViewController[book.views.Length];
                int vcleft = 0;
                foreach (View v in book.views)
                {
                    if (((Rendered)v).vei == null)
                    {
                        // Instantiation of the viewcontroller will assign a "this" handle
                        // to the vei instance variable in the viewcontroller.
                        viewControllers[vcleft] = createViewController(v, false);
                        vcleft++;
                    }
                }
            }

            // Store all of the user XML-based named values (those set by a content provider)
            // so that they are present for CDA.
            storeUserXMLNamedValues();
        }

        /// <summary>
        /// Attaches every supplemental table to the table named by its sourceTableName; a missing
        /// source is logged and skipped. The found source view is cast to OlapTable.
        /// </summary>
        private void synchronizeSupplementedCrossingsWithSources()
        {
            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            foreach (ViewController viewController in viewControllers)
            {
                if (viewController.view is SupplementalTable)
                {
                    SupplementalTable st = (SupplementalTable)viewController.view;
                    OlapTable sourceTable = (OlapTable)book.getView(st.sourceTableName);
                    if (sourceTable == null)
                    {
                        Global.DebugMessage(
                            "Supp table " + st.name + " has no source table. Skipping.", Global.DebugMessageLevel.PRODUCTION_LEVEL);
                        continue;
                    }

                    // The source table can have 0-N supplemental tables.
                    sourceTable.addAttachedSupplementalTable(st);
                }
            }
        }

        /// <summary>
        /// Two phases. First, supplemental tables are grouped by provider code and by a form, model
        /// and provider key, collecting distinct schedule IDs per group. Then, per group, client
        /// schedule IDs are remapped to the server's IDs for the built-in provider, and the
        /// provider synchronizes the schedules when the user's state and capabilities allow. Any
        /// exception ends the whole method with one log line.
        /// </summary>
        public void synchronizeSupplementalTablesWithProviders()
        {
            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            try
            {
                var dictProviderCode = new Dictionary<string, Dictionary<string, SynchBundle>>();
                var supplementalTablesWithScheduleIds = new Dictionary<SupplementalTable, int>(viewControllers.Length);

                foreach (ViewController viewController in viewControllers)
                {
                    if (viewController.view is SupplementalTable)
                    {
                        SupplementalTable st = (SupplementalTable)viewController.view;
                        SupplementalTableInterface sti = st;
                        SupplementalDataModelEnvironment modelEnv = sti.getSupplementalDataModelEnvironment();

                        // There are use-cases where task lists initializes the schedule ID stuff....
                        if (modelEnv != null)
                        {
                            //Get list ofsupp schedules to synch for each provider
                            string providerCode = st.supplementalDataProviderCode;

                            if (!dictProviderCode.ContainsKey(providerCode))
                            {
                                dictProviderCode[providerCode] = new Dictionary<string, SynchBundle>();
                            }

                            bool isFMProvider = false;
                            if (st.isBuiltInFMProvider())
                            {
                                isFMProvider = true;
                            }

                            SynchBundle synchBundle = null;

                            // Unique form data, which will hold providers and scheduleIDs
                            // needing synch.
                            string key = modelEnv.formId + "_" + modelEnv.modelCode + "_" + st.supplementalDataProviderCode;

                            // Example key: form 12, model PLAN and provider X give "12_PLAN_X".
                            // Tables sharing all three parts share one bundle and one schedule
                            // list, and the bundle keeps the environments of the first such table.
                            if (!dictProviderCode[providerCode].ContainsKey(key))
                            {
                                var userEnv = sti.getSupplementalDataUserEnvironment();
                                synchBundle = new SynchBundle(modelEnv, userEnv, isFMProvider);

                                dictProviderCode[providerCode][key] = synchBundle;
                            }
                            else
                            {
                                synchBundle = dictProviderCode[providerCode][key];
                            }

                            // Update the scheduleIDs if the ID has not already been added.
                            bool synchIt = false;
                            if (synchBundle.scheduleIDs != null && synchBundle.scheduleIDs.Count > 0)
                            {
                                // This loops through the schedulesIds, and checks if the current summary table's
                                // schedule ID is already in the collection. If any match is found, synchIt is set
                                // to true to avoid a duplicate schedule being set up.
                                foreach (int scheduleId in synchBundle.scheduleIDs)
                                {
                                    if (scheduleId == st.scheduleId)
                                    {
                                        synchIt = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                synchBundle.scheduleIDs = new List<int>();
                            }

                            // A table whose schedule ID is already in the bundle is not added to
                            // supplementalTablesWithScheduleIds, so for each distinct ID only the
                            // first table carrying it is remapped below.
                            if (!synchIt)
                            {
                                synchBundle.scheduleIDs.Add(st.scheduleId);
                                //using a Dictionary allows only one schedule ID to be to a supplemental table.
                                //A List would allow multiple schedule IDs to map to one table - which would throw off auditSupp Rows.
                                //For example, if a supp summary table had multiple schedule IDs, the comments may be fetched for the 
                                //wrong supp dataset.  If you POST, then you would get X extra columns - which would show up as comments on a diff dataset.
                                if (!supplementalTablesWithScheduleIds.ContainsKey(st))
                                    supplementalTablesWithScheduleIds.Add(st, st.scheduleId);
                            }
                        }
                    }
                }

                if (dictProviderCode.Count <= 0)
                {
                    return;
                }

                using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> xlApp = workbook.eoa_Application())
                {
                    Microsoft.Office.Interop.Excel.Application excelApp = xlApp.excelObject;
                    var excelService = book.serverProvider.getFMExcelService();
                    foreach (string providerCode in dictProviderCode.Keys)
                    {
                        Dictionary<string, SynchBundle> keyDict = dictProviderCode[providerCode];
                        if (keyDict != null && keyDict.Count > 0)
                        {
                            // Get the provider for this providerCode....
                            SupplementalDataProviderInterface sdp = book.createSupplementalDataProvider(
                                providerCode, excelApp);

                            // Use dictProviderCode count to get 1 model environment and list of schedules.
                            // At this point, we may need to do supp table list syncing because of the possibility for duplicate 
                            // supp tables - meaning, the client created scheduleIDs for supp tables which were duped on the server.
                            foreach (SynchBundle sb in keyDict.Values)
                            {
                                // Every collected table is checked against every bundle. A table
                                // is remapped only when its current ID is in that bundle's list,
                                // and the list entry is replaced in place so
                                // synchSupplementalSchedules sends the server's ID.
                                foreach (SupplementalTable st in supplementalTablesWithScheduleIds.Keys)
                                {
                                    SupplementalTableCube stCube = st.getSupplementalTableCube();
                                    if (sb.isFMProvider)
                                    {
                                        int clientScheduleId = st.scheduleId;
                                        if (sb.scheduleIDs.Contains(clientScheduleId))
                                        {
                                            getSupplementalScheduleIdRequest param = new getSupplementalScheduleIdRequest();
                                            param.scheduleCode = st.scheduleCode;
                                            param.formSetId = sb.modelEnvironment.formId;
                                            // One service call per matching table, identified by
                                            // the table's schedule code and the bundle's form ID.
                                            int actualServerScheduleId = excelService.getSupplementalScheduleId(param).scheduleId;
                                            //We have a clientScheduleId that we need to sync to the actual scheduleId on the server
                                            if (actualServerScheduleId != clientScheduleId)
                                            {
                                                st.scheduleId = actualServerScheduleId;
                                                stCube.scheduleId = actualServerScheduleId;
                                                int scheduleIndex = sb.scheduleIDs.IndexOf(clientScheduleId);
                                                sb.scheduleIDs[scheduleIndex] = actualServerScheduleId;
                                            }
                                        }
                                    }
                                }

                                bool hasValidCapability = false;
                                // The product state is read again for each bundle. Only the two
                                // calculating states allow synchronization, and then only when the
                                // server lists the form-admin or submit-forms capability.
                                ProductState pState = getProductState();
                                if ((pState == ProductState.PROD_STATE_CLIENT_CALCULATING_WITH_EXISTING_DATA)
                                    || (pState == ProductState.PROD_STATE_CLIENT_CALCULATING))
                                {
                                    if (book != null && book.serverProvider != null)
                                    {
                                        List<String> capabilities = book.serverProvider.getServerInfo().getCapabilities();
                                        if (capabilities != null && capabilities.Count > 0)
                                        {
                                            foreach (String c in capabilities)
                                            {
                                                if (c.CompareTo(CommonConstants.CapFormAdmin) == 0 || c.CompareTo(CommonConstants.CapSubmitForms) == 0)
                                                {
                                                    hasValidCapability = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (hasValidCapability)
                                {
                                    // Check to see if the underlying supplemental schedule has changed.
                                    // The underlying schedule could have changed in the scenario where a user
                                    // is working in one workbook, and another user deletes a supp schedule
                                    // being used in the workbook then refreshes - a new supp schedule is
                                    // created with a different ID.
                                    if (sb.scheduleIDs != null && sb.scheduleIDs.Count > 0)
                                    {
                                        sdp.synchSupplementalSchedules(
                                            sb.modelEnvironment,
                                            sb.scheduleIDs.ToArray(),
                                            false,
                                            sb.userEnvironment);
                                    }
                                }
                                else
                                {
                                    Global.DebugMessage(
                                            "Skipping synchronizeSupplementalTablesWithProviders as user doesn't have required capabilities.",
                                            Global.DebugMessageLevel.WARNING_LEVEL);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                Global.DebugMessage("synchronizeSupplementalTablesWithProviders failed.", Global.DebugMessageLevel.PRODUCTION_LEVEL);
            }
        }

        /// <summary>
        /// Clears the contents of the previous validation lists, then records, per provider, each
        /// measure that has a list of valid strings with a null range placeholder, and fills the
        /// placeholders by writing the lists to the hidden sheet. A measure code seen twice under
        /// one provider keeps the first measure object.
        /// </summary>
        public void initSupplementalTableMeasureValidation()
        {
            clearMeasureValidationRangeDictionary();

            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            var dictMeasuresByProvider = new Dictionary<string, Dictionary<string, SupplementalDataMeasureMember>>();
            foreach (ViewController viewController in viewControllers)
            {
                if (viewController.view is SupplementalTable)
                {
                    SupplementalTable st = (SupplementalTable)viewController.view;
                    string providerCode = st.supplementalDataProviderCode;

                    if (!_dictMeasureValidationRangeByProvider.ContainsKey(providerCode))
                    {
                        _dictMeasureValidationRangeByProvider.Add(providerCode, new Dictionary<string, Range>());
                    }

                    if (!dictMeasuresByProvider.ContainsKey(providerCode))
                    {
                        dictMeasuresByProvider.Add(providerCode, new Dictionary<string, SupplementalDataMeasureMember>());
                    }

                    foreach (SupplementalDataMeasureMember measure in st.getMeasureHierarchy().getSupplementalDataMeasureMembers())
                    {
                        // Measures for which getIsFM returns true, and measures without at least
                        // one valid string, get no validation range.
                        if (!measure.getIsFM() && measure.validation != null && measure.validation.validStrings != null && measure.validation.validStrings.Length >= 1)
                        {
                            string measureCode = ((SupplementalDataMember)measure).code;
                            if (!dictMeasuresByProvider[providerCode].ContainsKey(measureCode))
                            {
                                dictMeasuresByProvider[providerCode].Add(measureCode, measure);
                            }

                            Dictionary<string, Range> rangeByMeasure;
                            if (_dictMeasureValidationRangeByProvider.TryGetValue(providerCode, out rangeByMeasure) && !rangeByMeasure.ContainsKey(measureCode))
                            {
                                _dictMeasureValidationRangeByProvider[providerCode].Add(measureCode, null);
                            }
                        }
                    }
                }
            }

            if (dictMeasuresByProvider.Count > 0)
            {
                buildSupplementalTableMeasureValidationRanges(dictMeasuresByProvider);
            }
        }

        /// <summary>
        /// All lists share one hidden-sheet column and are stacked downward in dictionary order.
        /// Example: a first measure with 3 strings takes rows 1 to 3 and a second with 2 takes rows
        /// 4 to 5. A failed write logs, leaves that range null and does not advance the row count.
        /// </summary>
        private void buildSupplementalTableMeasureValidationRanges(Dictionary<string, Dictionary<string, SupplementalDataMeasureMember>> dictMeasuresByProvider)
        {
            if (_dictMeasureValidationRangeByProvider == null || _dictMeasureValidationRangeByProvider.Count <= 0)
            {
                return;
            }

            Worksheet hiddenSheet = getHiddenWorksheet();
            int column = Constants.HiddenWorksheet_MeasureValidation_Column_Start;
            int usedRows = 0;
            foreach (KeyValuePair<string, Dictionary<string, Range>> providerEntry in _dictMeasureValidationRangeByProvider)
            {
                string providerCode = providerEntry.Key;
                Dictionary<string, Range> rangeByMeasure = providerEntry.Value;
                if (rangeByMeasure == null || rangeByMeasure.Count == 0)
                {
                    continue;
                }

                // The keys are copied first, so the loop can assign ranges into the dictionary
                // without enumerating that same dictionary at the same time.
                string[] measureCodes = new string[rangeByMeasure.Keys.Count];
                rangeByMeasure.Keys.CopyTo(measureCodes, 0);
                foreach (string measureCode in measureCodes)
                {
                    SupplementalDataMeasureMember measure;
                    if (dictMeasuresByProvider[providerCode].TryGetValue(measureCode, out measure) &&
                        measure.validation != null &&
                        measure.validation.validStrings != null &&
                        measure.validation.validStrings.Length >= 1)
                    {
                        int count = measure.validation.validStrings.Length;
                        try
                        {
                            Range firstCell = (Range)hiddenSheet.Cells[usedRows + 1, column];
                            Range lastCell = (Range)hiddenSheet.Cells[usedRows + count, column];
                            Range validationRange = hiddenSheet.get_Range(firstCell, lastCell);
                            ExcelRangeHelper.setValue(validationRange, ApplicationController.toDoubleDimObjectArray(measure.validation.validStrings));
                            usedRows += count;
                            rangeByMeasure[measureCode] = validationRange;
                        }
                        catch (Exception)
                        {
                            Global.DebugMessage("buildValidation failed for " + providerCode + " Provider, for measure " + measureCode, Global.DebugMessageLevel.WARNING_LEVEL);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ClearContents removes only the values written to the hidden sheet; the dictionary is
        /// then emptied, and the next build starts again at row 1.
        /// </summary>
        private void clearMeasureValidationRangeDictionary()
        {
            if (_dictMeasureValidationRangeByProvider == null || _dictMeasureValidationRangeByProvider.Count <= 0)
            {
                return;
            }

            foreach (KeyValuePair<string, Dictionary<string, Range>> providerEntry in _dictMeasureValidationRangeByProvider)
            {
                Dictionary<string, Range> rangeByMeasure = providerEntry.Value;
                if (rangeByMeasure != null && rangeByMeasure.Count > 0)
                {
                    foreach (Range validationRange in rangeByMeasure.Values)
                    {
                        if (validationRange != null)
                        {
                            validationRange.ClearContents();
                        }
                    }
                }
            }

            _dictMeasureValidationRangeByProvider.Clear();
        }

        /// <summary>
        /// Keeps one BatchTableRecord per table in batchTableAL. The first cell of a table creates
        /// the record, top-down when the workflow method is TopDown, and every cell, including that
        /// first one, goes through checkForBatch. Without a TPI nothing is recorded.
        /// </summary>
        private void checkForAllocation(Table t, ViewCoordinate vcoord, ArrayList batchTableAL)
        {
            if (book.serverProvider == null || book.serverProvider.getTPI() == null)
            {
                return;
            }

            IEnumerator records = batchTableAL.GetEnumerator();
            bool found = false;
            while (records.MoveNext() && !found)
            {
                BatchTableRecord record = (BatchTableRecord)records.Current;
                if (record.getTable() == t)
                {
                    found = true;
                    record.checkForBatch(vcoord);
                }
            }

            if (!found)
            {
                BatchTableRecord record = new BatchTableRecord(t, book.serverProvider.getTPI().getWorkflowMethod(null) == ModelConstants.WorkflowMethod.TopDown, vcoord);
                batchTableAL.Add(record);
                record.checkForBatch(vcoord);
            }
        }

        /// <summary>
        /// Does nothing when selective updating is off, since every refresh then rescans all
        /// sheets. A sheet that is already marked stays marked just once.
        /// </summary>
        private void markWorksheetForFomulaCellsUpdate(string wsName)
        {
            if (!_selectiveFormulaCellRangeUpdating)
            {
                return;
            }

            if (!_dictWorksheetNeedsFormulaCellRangeUpdate.ContainsKey(wsName))
            {
                _dictWorksheetNeedsFormulaCellRangeUpdate.Add(wsName, true);
                Global.DebugMessage("Adding worksheet " + wsName + " to list of worksheets seeking a formula cells update.", Global.DebugMessageLevel.COM_LEVEL);
            }
        }

        /// <summary>
        /// A CDA failure on a sheet makes its formula cells be rescanned on the next formula-cell
        /// refresh.
        /// </summary>
        internal void handleCDAFailure(string wsName)
        {
            markWorksheetForFomulaCellsUpdate(wsName);
        }

        /// <summary>
        /// Turns a worksheet edit into view changes. Each changed cell inside a view that is not
        /// refreshing goes to its controller's change, with one writeback transaction per view;
        /// merged cells collected by the changes are unmerged, held tables may trigger one book
        /// refresh, and columns, formula cells, calculated values and comments are refreshed. The
        /// early returns inside the try also skip the writeback-timer notification at the end.
        /// </summary>
        public void OnChange(Worksheet ws, Range range)
        {
            PerfTimer ptOnChange = new PerfTimer("*****************BookController OnChange Time:  {0}");
            ptOnChange.start();
            try
            {
                if (!isOwner(ws))
                {
                    return;
                }

                string wsName = ws.Name;
                if (wsName.CompareTo(Constants.FMSConstantWorksheetFMSSheetHidden) == 0 || wsName.CompareTo(HiddenWorksheet.SheetName) == 0)
                {
                    return;
                }

                // The sheet is marked before the writingCDATable check, so cells written by
                // createCDATableFromTable still get their formulas rescanned.
                markWorksheetForFomulaCellsUpdate(wsName);

                if (writingCDATable)
                {
                    return;
                }

                var dictMergedCellsByView = new Dictionary<View, Dictionary<string, bool>>();
                var dictRangesByView = new Dictionary<View, List<Range>>();
                var dictTransactionsByView = new Dictionary<View, bool>();
                bool anyViewRefreshing = false;

                if (viewControllers != null && viewControllers.Length != 0)
                {
                    foreach (ViewController vc in viewControllers)
                    {
                        if (((FormElement)vc.view).isRefreshing)
                        {
                            anyViewRefreshing = true;
                        }
                    }
                }
                else
                {
                    return;
                }

                // Edits made while the book or any view refreshes are not forwarded to the views;
                // only the calculated-value and comment steps further down run in that case.
                if (!((FormElement)book).isRefreshing && !anyViewRefreshing)
                {
                    validateViewControllers();
                    ArrayList heldTableControllers = new ArrayList();

                    // Determine whether the changed cells were cleared.
                    bool rangeIsEmpty = false;
                    // The edit counts as a clear when the value is null or the range holds no
                    // values at all (CountA returns 0); cleared cells pass a null value to change.
                    if (range.get_Value(Type.Missing) == null)
                    {
                        rangeIsEmpty = true;
                    }
                    else
                    {
                        using (ExcelTypeWrapper<Application> xlApp = ws.eoa_Application())
                        {
                            if (xlApp.excelObject.WorksheetFunction.CountA(range) == 0d)
                            {
                                rangeIsEmpty = true;
                            }
                        }
                    }

                    // A change as wide as the sheet is treated as a row operation and ignored.
                    if (range.Columns.Count == ApplicationController.getWorkbookMaxColumns(workbook))
                    {
                        Global.DebugMessage("On Change event but was changing an entire row... bail", Global.DebugMessageLevel.COM_LEVEL);
                        return;
                    }

                    WriteBackResponseHandler responseHandler = new WriteBackResponseHandler();
                    for (int areaIndex = 0; areaIndex < range.Areas.Count; areaIndex++)
                    {
                        Range area = range.Areas[areaIndex + 1];
                        int rows = area.Rows.Count;

                        // An entire column was changed, so only look as far as the lowest view.
                        if (rows >= ApplicationController.getWorkbookMaxRows(workbook))
                        {
                            // For a whole-column edit the scan stops at the lowest view bottom,
                            // row plus height. Example: views at row 10 with height 5 and at row
                            // 40 with height 20 limit the scan to 60 rows.
                            int maxRow = -1;
                            foreach (ViewController vc in viewControllers)
                            {
                                int bottomRow = vc.row + vc.height;
                                if (bottomRow > maxRow)
                                {
                                    maxRow = bottomRow;
                                }
                            }

                            rows = maxRow;
                        }

                        if (viewControllers != null && viewControllers.Length != 0)
                        {
                            int columns = area.Columns.Count;
                            int startRow = area.Row;
                            int startColumn = area.Column;
                            // First pass maps each cell to its controller. Each table touched gets
                            // holdRefreshOnChange set, and only the tables this handler held go
                            // into heldTableControllers, so only those are released later.
                            ViewController[,] controllers = new ViewController[rows, columns];
                            bool anyController = false;

                            for (int row = 1; row <= rows; row++)
                            {
                                for (int column = 1; column <= columns; column++)
                                {
                                    ExcelCoordinate ecoord = new ExcelCoordinate(startRow + row - 1, startColumn + column - 1);
                                    ViewController vc = getController(ecoord, ws, false);
                                    controllers[row - 1, column - 1] = vc;
                                    if (vc != null && !((FormElement)vc.view).isRefreshing)
                                    {
                                        anyController = true;
                                        if (vc is TableController)
                                        {
                                            Table table = (Table)vc.view;
                                            if (!table.holdRefreshOnChange && !heldTableControllers.Contains(vc))
                                            {
                                                heldTableControllers.Add(vc);
                                                table.holdRefreshOnChange = true;
                                            }
                                        }
                                    }
                                }
                            }

                            if (anyController)
                            {
                                try
                                {
                                    // Any drag-drop flag left by an earlier operation is cleared
                                    // before the cells are processed.
                                    foreach (ViewController vc in viewControllers)
                                    {
                                        if (vc is TableController)
                                        {
                                            ((TableController)vc).dragDropFinished = false;
                                        }
                                    }

                                    var dictEntireTableSelected = new Dictionary<ViewController, bool>();
                                    for (int row = 1; row <= rows; row++)
                                    {
                                        for (int column = 1; column <= columns; column++)
                                        {
                                            ViewController vc = controllers[row - 1, column - 1];
                                            if (vc == null || ((FormElement)vc.view).isRefreshing)
                                            {
                                                continue;
                                            }

                                            Range cell = (Range)area[row, column];
                                            ExcelCoordinate ecoord = new ExcelCoordinate(startRow + row - 1, startColumn + column - 1);
                                            ViewCoordinate vcoord = ecoord.toViewCoordinate(vc);

                                            if (vc.view is Table)
                                            {
                                                Table table = (Table)vc.view;
                                                // A table with no pending table action is marked as
                                                // needing a refresh for every changed cell in it.
                                                if (table.tableAction == Table.TableActionType.None)
                                                {
                                                    ((View)table).viewNeedsRefresh(false, false, true, false);
                                                }
                                            }

                                            // One transaction per view, begun at that view's first
                                            // changed cell and ended after all cells of this area
                                            // are processed.
                                            if (!dictTransactionsByView.ContainsKey(vc.view))
                                            {
                                                book.beginTransaction((WriteBackConsumerInterface)vc.view, vc.view);
                                                dictTransactionsByView.Add(vc.view, false);
                                            }

                                            object value = null;
                                            if (!rangeIsEmpty)
                                            {
                                                value = ExcelRangeHelper.getValue(cell);
                                            }

                                            object formula = cell.getFormulaInvariantAsObject();

                                            bool entireTableSelected;
                                            // Whether a clear covers the whole table is computed
                                            // once per controller and cached. When it does, no
                                            // cell of that table is passed to change.
                                            if (!dictEntireTableSelected.TryGetValue(vc, out entireTableSelected))
                                            {
                                                entireTableSelected = false;
                                                if (rangeIsEmpty && vc is TableController)
                                                {
                                                    entireTableSelected = ((TableController)vc).entireTableOnSelectedRange();
                                                }

                                                dictEntireTableSelected.Add(vc, entireTableSelected);
                                            }

                                            if (!entireTableSelected)
                                            {
                                                vc.change(vcoord, value, formula, dictMergedCellsByView, dictRangesByView, responseHandler, range);
                                            }
                                        }
                                    }

                                    // Unmerge the cells that the changes collected.
                                    foreach (View view in dictRangesByView.Keys)
                                    {
                                        if (dictRangesByView[view] != null && dictRangesByView[view].Count > 0)
                                        {
                                            // createRanges receives the collected ranges with 30
                                            // as its second argument, and each range it returns is
                                            // unmerged.
                                            Range[] ranges = ((TableController)getController(view)).createRanges(dictRangesByView[view], 30);
                                            if (ranges != null)
                                            {
                                                foreach (Range unmergeRange in ranges)
                                                {
                                                    unmergeRange.MergeCells = false;
                                                }
                                            }
                                        }
                                    }

                                    // Every transaction begun in this area ends here, all sharing
                                    // the one response handler.
                                    foreach (View view in dictTransactionsByView.Keys)
                                    {
                                        book.endTransaction((WriteBackConsumerInterface)view, responseHandler);
                                    }

                                    dictTransactionsByView = new Dictionary<View, bool>();
                                }
                                catch (COMException ex)
                                {
                                    // A COM error still ends every transaction begun for this
                                    // area; any other exception is only traced.
                                    Global.TraceException(ex, ex.Message);
                                    foreach (View view in dictTransactionsByView.Keys)
                                    {
                                        book.endTransaction((WriteBackConsumerInterface)view, responseHandler);
                                    }

                                    dictTransactionsByView = new Dictionary<View, bool>();
                                }
                                catch (Exception ex)
                                {
                                    Global.TraceException(ex, ex.Message);
                                }
                            }
                        }

                        // The held list is not cleared between areas, so a table held during the
                        // first area is not held again for later ones.
                        if (heldTableControllers.Count > 0)
                        {
                            bool refreshNeeded = false;
                            foreach (object heldController in heldTableControllers)
                            {
                                Table table = (Table)((TableController)heldController).view;
                                table.holdRefreshOnChange = false;
                                // Every held table is released; one refresh runs if any asks for
                                // one.
                                if (table.refreshAfterOnChangeHold)
                                {
                                    refreshNeeded = true;
                                }
                            }

                            if (refreshNeeded)
                            {
                                book.refresh();
                            }
                        }
                    }
                }

                // Column fitting and the formula-cell rescan run only when nothing is refreshing;
                // the calculated-value refresh and comment clearing below run whenever this point
                // is reached.
                if (viewControllers != null && viewControllers.Length != 0)
                {
                    if (!((FormElement)book).isRefreshing && !anyViewRefreshing)
                    {
                        fitTableColumns();
                    }

                    if (!((FormElement)book).isRefreshing && !anyViewRefreshing)
                    {
                        refreshFormulaCellsProperty();
                    }
                }

                if (viewControllers != null && viewControllers.Length != 0)
                {
                    foreach (ViewController vc in viewControllers)
                    {
                        if (vc is TableController)
                        {
                            ((TableController)vc).refreshCalculatedValueValues();
                        }
                    }
                }

                // Cell and table comments are cleared after every edit that reaches this point.
                CommentController commentController = CommentController.Instance();
                if (commentController != null)
                {
                    commentController.clearComments(CommentType.Cell);
                    commentController.clearComments(CommentType.Table);
                }
            }
            catch (Exception ex)
            {
                Global.TraceException(ex);
            }

            // Runs only when the try block finishes or its catch runs; the early returns above
            // skip it.
            writebackTimerInterface.notifyTimerThread(this, false);
            ptOnChange.end();
            ptOnChange.display(Global.DebugMessageLevel.COM_LEVEL, 100);
        }

        public bool anyViewControllersExist()
        {
            if (viewControllers != null && viewControllers.Length != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Logged off means neither logged in nor in offline mode; without a book or provider the
        /// answer is false.
        /// </summary>
        public bool isLoggedOff()
        {
            if (book == null || book.serverProvider == null)
            {
                return false;
            }

            if (!book.serverProvider.isLoggedIn() && !book.serverProvider.isOffline())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Routes a selection to the table under its top-left cell and updates the comment
        /// controller. A multi-cell selection lying entirely inside one table sends every cell's
        /// view coordinate to cellsSelected; otherwise, and for cells outside any table,
        /// cellSelection gets no table and the coordinate (-1, -1).
        /// </summary>
        public void OnSelectionChange(Worksheet ws, Range r)
        {
            if (!isOwner(ws))
            {
                return;
            }

            if (((FormElement)book).isRefreshing)
            {
                return;
            }

            if (isLoggedOff())
            {
                return;
            }

            ViewController vc = getController(new ExcelCoordinate(r.Row, r.Column), ws);
            TableController tc = null;
            if (vc != null && vc is TableController)
            {
                tc = (TableController)vc;
                // Any pending drag source on the table is reset when the selection moves onto it.
                tc.resetDragSource();
            }

            CommentController commentController = CommentController.Instance();
            if (tc != null)
            {
                ExcelCoordinate ecoord = new ExcelCoordinate(r.Row, r.Column);
                ViewCoordinate vcoord = ecoord.toViewCoordinate(vc);
                vc.selectionChange(vcoord);
                if (commentController != null)
                {
                    if (r.Count > 1)
                    {
                        TableController rangeTable;
                        List<ViewCoordinate> vcoords = getVcoordsForRange(r, out rangeTable);
                        if (vcoords != null && vcoords.Count > 0)
                        {
                            commentController.cellsSelected(this, rangeTable, vcoords);
                            return;
                        }

                        commentController.cellSelection(this, null, new ViewCoordinate(-1, -1));
                        return;
                    }

                    commentController.cellSelection(this, tc, vcoord);
                }
            }
            else if (commentController != null)
            {
                commentController.cellSelection(this, null, new ViewCoordinate(-1, -1));
            }
        }

        /// <summary>
        /// Adds the book's own verbs to the cell's context menu before it shows; OnClick runs them.
        /// </summary>
        public void OnBeforeRightClick(Worksheet ws, Range r, ref bool cancel)
        {
            if (!isOwner(ws))
            {
                return;
            }
            // Items added for the previous right-click are removed first, so the cell menu does
            // not collect duplicates.
            cleanRMBMenus();
            using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
            {
                CommandBar cellMenu = xlApp.excelObject.CommandBars[Constants.FMSConstantExcelWorksheetCellMenu];
                ServerConnection conn = Addin.Server(workbook);
                // The state is built from the clicked range and decides which verbs getVerbs
                // offers.
                StateProvider sp = StateProvider.createStateProvider(new ClientState(conn, this, new ExcelCoordinate(r.Row, r.Column), r, conn.isFMSInstalled));
                if (_clickEventHandler == null)
                {
                    _clickEventHandler = new _CommandBarButtonEvents_ClickEventHandler(OnClick);
                }
                foreach (ControllerVerb controllerVerb in getVerbs(sp, _menusAlwaysOn))
                {
                    // The controls AddItem returns are stored so cleanRMBMenus can detach the
                    // handler and delete them.
                    _commandButtonControlAL.Add(MenuHelper.AddItem(cellMenu.Controls, controllerVerb, _clickEventHandler));
                }
            }
        }

        /// <summary>
        /// cancel is set to false first, so Excel's default double-click action runs unless a view
        /// asks to cancel it.
        /// </summary>
        public void OnBeforeDoubleClick(Worksheet ws, Range r, ref bool cancel)
        {
            cancel = false;
            if (!isOwner(ws))
            {
                return;
            }

            using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;
                ExcelCoordinate ecoord = new ExcelCoordinate(r.Row, r.Column);
                ViewController vc = getController(ecoord, ws);
                if (vc != null)
                {
                    ViewCoordinate vcoord = ecoord.toViewCoordinate(vc);
                    Workbook wb = workbook;
                    // The workbook reference is AddRef'd while the state provider is built and
                    // released right after.
                    ApplicationController.AddRefComObject(wb, "DC_wb");
                    Range selection = (Range)excelApp.Selection;
                    ServerConnection conn = Addin.Server(wb);
                    StateProvider sp = StateProvider.createStateProvider(new ClientState(conn, this, ecoord, selection, conn.isFMSInstalled));
                    ApplicationController.ReleaseComObject(wb, "DC_wb");
                    cancel = vc.beforeDoubleClick(vcoord, sp);

                    // A double click on the upper left cell of the view selects the whole view.
                    if (vc.row == r.Row && vc.column == r.Column && r.Rows.Count == 1 && r.Columns.Count == 1)
                    {
                        // Setting cancel stops Excel's default double-click action on that cell
                        // after the view has been selected.
                        vc.select();
                        cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns view coordinates in row-major order only when the whole range lies in one table;
        /// otherwise the list is empty and tc is null. Example: B3:C4 gives Excel cells (3,2),
        /// (3,3), (4,2), (4,3), each converted to that table's view coordinates.
        /// </summary>
        public List<ViewCoordinate> getVcoordsForRange(Range r, out TableController tc)
        {
            List<ViewCoordinate> vcoords = new List<ViewCoordinate>();
            if (isRangeInSingleTable(r, out tc))
            {
                for (int row = r.Row; row < r.Row + r.Rows.Count; row++)
                {
                    for (int column = r.Column; column < r.Column + r.Columns.Count; column++)
                    {
                        ExcelCoordinate ecoord = new ExcelCoordinate(row, column);
                        vcoords.Add(ecoord.toViewCoordinate(tc));
                    }
                }
            }

            return vcoords;
        }

        /// <summary>
        /// The first table controller on the range's sheet whose rectangle holds the range wins.
        /// Example: a table at row 5, column 2 with height 10 and width 4 covers rows 5 to 14 and
        /// columns 2 to 5.
        /// </summary>
        private bool isRangeInSingleTable(Range range, out TableController tc)
        {
            bool inSingleTable = false;
            tc = null;
            if (viewControllers != null && viewControllers.Length != 0)
            {
                foreach (ViewController vc in viewControllers)
                {
                    if (vc is TableController)
                    {
                        TableController tableController = (TableController)vc;
                        int firstColumn = tableController.column;
                        int firstRow = tableController.row;
                        int lastColumn = tableController.column + tableController.width - 1;
                        int lastRow = tableController.row + tableController.height - 1;
                        if (string.Equals(tableController.getSheet(), range.Worksheet.Name) &&
                            range.Column >= firstColumn &&
                            range.Row >= firstRow &&
                            range.Column + range.Columns.Count - 1 <= lastColumn &&
                            range.Row + range.Rows.Count - 1 <= lastRow)
                        {
                            inSingleTable = true;
                            tc = tableController;
                            break;
                        }
                    }
                }
            }

            return inSingleTable;
        }

        /// <summary>
        /// Compares the worksheet's parent with this controller's workbook by object reference; a
        /// null worksheet is never owned.
        /// </summary>
        private bool isOwner(Worksheet ws)
        {
            if (ws == null)
            {
                return false;
            }

            bool owner;
            using (var parent = ws.eoa_Parent())
            {
                object parentObject = parent.excelObject;
                owner = parentObject == (object)workbook;
            }

            return owner;
        }

        /// <summary>
        /// Detaches the shared click handler from every button added earlier and deletes it, then
        /// forgets them all. Each view's command buttons are deleted as well, with each failure
        /// swallowed.
        /// </summary>
        internal void cleanRMBMenus()
        {
            if (_commandButtonControlAL != null)
            {
                if (_clickEventHandler != null)
                {
                    foreach (CommandBarControl[] controls in _commandButtonControlAL)
                    {
                        if (controls != null && controls.Length != 0)
                        {
                            foreach (CommandBarControl control in controls)
                            {
                                if (control != null && control is CommandBarButton)
                                {
                                    ((CommandBarButton)control).Click -= _clickEventHandler;
                                    control.Delete(true);
                                }
                            }
                        }
                    }
                }

                _commandButtonControlAL.Clear();
            }

            if (viewControllers != null && viewControllers.Length != 0)
            {
                foreach (ViewController vc in viewControllers)
                {
                    try
                    {
                        vc.deleteCommandButtons();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the array without the entries for the named sheet; names are compared with
        /// ordinal string inequality.
        /// </summary>
        internal void removeWorksheetFromFormulaCells(string worksheetName)
        {
            if (_formulaCells == null)
            {
                return;
            }

            List<FormulaCellRange> remaining = new List<FormulaCellRange>();
            foreach (FormulaCellRange fcr in _formulaCells)
            {
                if (worksheetName != fcr.wsName)
                {
                    remaining.Add(fcr);
                }
            }

            _formulaCells = remaining.ToArray();
        }

        /// <summary>
        /// Keeps only entries whose sheet name still exists in the workbook.
        /// </summary>
        private void removeMissingWorksheetsFromFormulaCells()
        {
            if (_formulaCells == null)
            {
                return;
            }

            Dictionary<string, bool> sheetNames = new Dictionary<string, bool>();
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                sheetNames.Add(sheet.Name, true);
            }

            List<FormulaCellRange> remaining = new List<FormulaCellRange>();
            foreach (FormulaCellRange fcr in _formulaCells)
            {
                if (sheetNames.ContainsKey(fcr.wsName))
                {
                    remaining.Add(fcr);
                }
            }

            _formulaCells = remaining.ToArray();
        }

        /// <summary>
        /// Returns the stored entry for a sheet without rescanning; null means no entry has been
        /// stored. A sheet scanned without any formulas still has an entry, whose range is null.
        /// </summary>
        public FormulaCellRange getFormulaCells(string worksheetName)
        {
            if (_formulaCells == null || _formulaCells.Length == 0)
            {
                return null;
            }

            if (worksheetName == null)
            {
                return null;
            }

            foreach (FormulaCellRange fcr in _formulaCells)
            {
                if (worksheetName.CompareTo(fcr.wsName) == 0)
                {
                    return fcr;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds or appends the sheet's entry, stores the new range, then measures the sheet's last
        /// used row and column with two backward Find searches. Existing entries are changed in
        /// place, while the array holding them is replaced by a new one.
        /// </summary>
        private void updateFormulaCells(Worksheet ws, Range fs)
        {
            ArrayList al = null;
            FormulaCellRange fcr = null;
            if (_formulaCells == null || _formulaCells.Length == 0)
            {
                al = new ArrayList();
            }
            else
            {
                al = new ArrayList(_formulaCells);
                foreach (FormulaCellRange existing in _formulaCells)
                {
                    if (ws.Name.CompareTo(existing.wsName) == 0)
                    {
                        fcr = existing;
                        break;
                    }
                }
            }

            if (fcr == null)
            {
                fcr = new FormulaCellRange();
                fcr.formulaCells = null;
                fcr.wsName = ws.Name;
                al.Add(fcr);
            }

            // Exceptions from assigning the range are swallowed; the measuring step below still
            // runs.
            try
            {
                fcr.formulaCells = fs;
            }
            catch (Exception)
            {
            }

            _ptFindCells.start();
            try
            {
                // Last row and column are measured only when the sheet has formulas. When Find
                // matches nothing it returns null, the .Row access throws, and the catch keeps the
                // previous numbers, which are 0 for a new entry.
                if (fs != null)
                {
                    // Find the last used row and column of the worksheet.
                    Range cells = ws.Cells;
                    fcr.lastrow = cells.Find("*", Missing.Value, Missing.Value, Missing.Value, XlSearchOrder.xlByRows, XlSearchDirection.xlPrevious, Missing.Value, Missing.Value, Missing.Value).Row;
                    fcr.lastcolumn = cells.Find("*", Missing.Value, Missing.Value, Missing.Value, XlSearchOrder.xlByColumns, XlSearchDirection.xlPrevious, Missing.Value, Missing.Value, Missing.Value).Column;
                    Global.DebugMessage("Find on Cells (" + fcr.lastrow + "r, " + fcr.lastcolumn + "c, " + (fcr.lastrow * fcr.lastcolumn) + " cells).", Global.DebugMessageLevel.COM_LEVEL);
                }
            }
            catch (Exception)
            {
            }

            _ptFindCells.end();
            _formulaCells = (FormulaCellRange[])al.ToArray(typeof(FormulaCellRange));
        }

        private void refreshFormulaCellsProperty()
        {
            refreshFormulaCellsProperty(null);
        }

        /// <summary>
        /// Rescans formula cells for one sheet when a name is given, otherwise for all sheets.
        /// During a book refresh it does nothing unless allowFormulaCellsFetch is set. Hidden
        /// sheets take their ranges from the two calculated-value managers; other sheets use
        /// UsedRange.SpecialCells with events off.
        /// </summary>
        private void refreshFormulaCellsProperty(string wsNameToRefresh)
        {
            if (book != null && book.inBookRefresh && !book.allowFormulaCellsFetch)
            {
                return;
            }

            if (book != null && book.ptFormulaCells != null)
            {
                book.ptFormulaCells.start();
            }

            Sheets worksheets = null;
            try
            {
                worksheets = workbook.Worksheets;
                if (worksheets == null)
                {
                    return;
                }

                PerfTimer ptSpecialCells = new PerfTimer("{0}s spent in UsedRange.SpecialCells.");
                PerfTimer ptMaxRows = new PerfTimer("{0}s spent in getWorkbookMaxRows.");
                PerfTimer ptUpdate = new PerfTimer("{0}s spent in updateFormulaCells.");
                _ptFindCells = new PerfTimer("   -- {0}s spent in updateFormulaCells doing Find on Cells.");

                foreach (Worksheet sheet in worksheets)
                {
                    string sheetName = sheet.Name;
                    if (wsNameToRefresh != null && wsNameToRefresh.CompareTo(sheetName) != 0)
                    {
                        continue;
                    }

                    // Both managers write to the same per-sheet entry, so when both return ranges
                    // the calculated-member range replaces the hidden-value one.
                    if (sheetName.CompareTo(Constants.FMSConstantWorksheetFMSSheetHidden) == 0 || sheetName.CompareTo(HiddenWorksheet.SheetName) == 0)
                    {
                        HiddenCalculatedValueManager hcvm = getHiddenCalculatedValueManager();
                        if (hcvm != null)
                        {
                            try
                            {
                                updateFormulaCells(sheet, hcvm.getFormulaCells());
                            }
                            catch
                            {
                            }
                        }

                        CalculatedMemberManager cmm = getCalculatedMemberManager();
                        if (cmm != null)
                        {
                            try
                            {
                                updateFormulaCells(sheet, cmm.getFormulaCells());
                            }
                            catch (Exception)
                            {
                            }
                        }

                        continue;
                    }

                    // Example: sheet Data has an entry and no mark, so it is skipped; after
                    // OnChange marks it, the next pass removes the mark and rescans it.
                    if (_selectiveFormulaCellRangeUpdating)
                    {
                        bool haveFormulaCells = getFormulaCells(sheetName) != null;
                        bool needsUpdate = _dictWorksheetNeedsFormulaCellRangeUpdate.ContainsKey(sheetName);
                        if (haveFormulaCells && !needsUpdate)
                        {
                            continue;
                        }

                        if (needsUpdate)
                        {
                            _dictWorksheetNeedsFormulaCellRangeUpdate.Remove(sheetName);
                        }
                    }

                    Global.DebugMessage("Attempting to refresh formula cells for sheet " + sheetName, Global.DebugMessageLevel.COM_LEVEL);
                    try
                    {
                        Range formulas = null;
                        OriginalExcelSettings oes = null;
                        ptSpecialCells.start();
                        try
                        {
                            try
                            {
                                // Events are off only while SpecialCells runs and are restored in
                                // the finally block, even when it throws.
                                RequestedExcelSettings res = new RequestedExcelSettings();
                                res.enableEvents = false;
                                res.excelSettingsChangeFlag = Constants.ExcelSettingsChange_EnableEvents;
                                oes = freeze(res);
                                // Exception reporting is suppressed around SpecialCells and turned
                                // back on in the finally block.
                                Reflector.SuppressExceptionReporting = true;
                                formulas = sheet.UsedRange.SpecialCells(XlCellType.xlCellTypeFormulas, Missing.Value);
                            }
                            catch (COMException comEx)
                            {
                                // "No cells were found" is expected on sheets without formulas.
                                if (comEx.ErrorCode != unchecked((int)0x800A03EC))
                                {
                                    throw;
                                }
                            }
                        }
                        finally
                        {
                            Reflector.SuppressExceptionReporting = false;
                            if (oes != null)
                            {
                                thaw(oes);
                            }
                        }

                        ptSpecialCells.end();

                        try
                        {
                            if (formulas != null)
                            {
                                Global.DebugMessage(sheetName + " has " + formulas.Cells.Count + " formula cells.", Global.DebugMessageLevel.COM_LEVEL);
                            }
                        }
                        catch
                        {
                        }

                        ptMaxRows.start();
                        // A single area as large as the whole sheet is skipped and the sheet's
                        // entry is left as it was; any mark for it has already been removed.
                        if (formulas != null && formulas.Areas.Count == 1)
                        {
                            Range area = formulas.Areas[1];
                            if (area.Rows.Count >= ApplicationController.getWorkbookMaxRows(workbook) &&
                                area.Columns.Count >= ApplicationController.getWorkbookMaxColumns(workbook))
                            {
                                continue;
                            }
                        }

                        ptMaxRows.end();

                        ptUpdate.start();
                        // A sheet without formulas arrives here with null and still gets an entry,
                        // which keeps later selective passes from rescanning it until it is marked
                        // again.
                        updateFormulaCells(sheet, formulas);
                        ptUpdate.end();
                    }
                    catch
                    {
                    }
                }

                ptSpecialCells.display(Global.DebugMessageLevel.COM_LEVEL, 100);
                ptMaxRows.display(Global.DebugMessageLevel.COM_LEVEL, 100);
                ptUpdate.display(Global.DebugMessageLevel.COM_LEVEL, 100);
                _ptFindCells.display(Global.DebugMessageLevel.COM_LEVEL, 100);
            }
            catch
            {
            }
            finally
            {
                // Releases the Sheets collection on every path, including the early return.
                Helper.ReleaseComObject("BookController refreshFormulaCellsProperty - Excel.Sheets", worksheets);
            }

            if (book != null && book.ptFormulaCells != null)
            {
                book.ptFormulaCells.end();
            }
        }

        /// <summary>
        /// Creates a controller for a new view with dirtyTable true, appends it to a new array and
        /// only then calls its onCreate, so getController already finds it during that call.
        /// </summary>
        public virtual void onCreate(View v)
        {
            ViewController vc = createViewController(v, true);
            ArrayList al;
            if (viewControllers != null && viewControllers.Length != 0)
            {
                al = new ArrayList(viewControllers);
            }
            else
            {
                al = new ArrayList();
            }

            al.Add(vc);
            viewControllers = (ViewController[])al.ToArray(typeof(ViewController));
            vc.onCreate(v);
        }

        /// <summary>
        /// Lets the controller clean up while it is still in the array, then removes it; views
        /// without a controller are ignored.
        /// </summary>
        public virtual void onDestroy(View v)
        {
            if (v == null)
            {
                return;
            }

            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            ViewController vc = getController(v);
            if (vc == null)
            {
                return;
            }

            vc.onDestroy(v);
            ArrayList al = new ArrayList(viewControllers);
            al.Remove(vc);
            viewControllers = (ViewController[])al.ToArray(typeof(ViewController));
        }

        /// <summary>
        /// Marks tables as needing refresh; other views are skipped. A null list means all views of
        /// the book. With checkForSharedSlicerListeners set, only tables that have shared slicers
        /// pass true as the first argument.
        /// </summary>
        public void setViewsNeedRefresh(List<View> viewList = null, bool checkForSharedSlicerListeners = false)
        {
            if (viewList == null)
            {
                if (book == null || book.views.isNullOrEmpty<View>())
                {
                    return;
                }

                viewList = new List<View>(book.views);
            }

            if (viewList.Count <= 0)
            {
                return;
            }

            foreach (View view in viewList)
            {
                Table table = view as Table;
                if (table != null)
                {
                    bool hasSharedSlicers = false;
                    if (checkForSharedSlicerListeners)
                    {
                        hasSharedSlicers = !table.sharedSlicers.isNullOrEmpty<SharedSlicer>();
                    }

                    ((View)table).viewNeedsRefresh(hasSharedSlicers, false, false, false);
                }
            }
        }

        /// <summary>
        /// Turns off screen updating only and returns the originals as an object; thaw(object)
        /// accepts it back and ignores null or any other type.
        /// </summary>
        public object freezeScreenUpdating()
        {
            RequestedExcelSettings res = new RequestedExcelSettings();
            res.excelSettingsChangeFlag = Constants.ExcelSettingsChange_ScreenUpdating;
            res.screenUpdating = false;
            return freeze(res);
        }

        public void thaw(object o)
        {
            if (o == null)
            {
                return;
            }

            if (!(o is OriginalExcelSettings))
            {
                return;
            }

            thaw((OriginalExcelSettings)o);
        }

        /// <summary>
        /// A call during a running book refresh returns at once, and forcedRefresh is then left as
        /// it is. Otherwise recalculate is stored for onRefresh, the screen interface is set only
        /// for the duration of elementRefresh, and forcedRefresh is cleared afterwards.
        /// </summary>
        public void refresh(bool recalculate = true)
        {
            if (((FormElement)book).isRefreshing)
            {
                return;
            }

            _recalculate = recalculate;
            try
            {
                ((FormElement)book).screenInterface = this;
                ((FormElement)book).elementRefresh();
            }
            finally
            {
                ((FormElement)book).screenInterface = null;
                _forcedRefresh = false;
            }
        }

        /// <summary>
        /// After a book refresh, rescans formula cells, fits table columns and clears the CDA
        /// caches, then recalculates unless refresh was called with recalculate false or Excel is
        /// in manual calculation.
        /// </summary>
        public override void onRefresh()
        {
            refreshFormulaCellsProperty();
            fitTableColumns();
            nukeCDACache();

            if (!_recalculate)
            {
                return;
            }

            using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;
                if (excelApp.Calculation == XlCalculation.xlCalculationManual)
                {
                    return;
                }

                if (ApplicationController.suppressCalculateFull)
                {
                    // Switching back to automatic calculation recalculates only what is dirty.
                    OriginalExcelSettings oes = null;
                    // freeze records the current mode and sets manual, so the assignment to
                    // automatic below is a real switch. thaw then puts back the recorded mode,
                    // which is not manual because that case returned above.
                    try
                    {
                        RequestedExcelSettings res = new RequestedExcelSettings();
                        res.calculation = XlCalculation.xlCalculationManual;
                        res.excelSettingsChangeFlag = Constants.ExcelSettingsChange_Calculation;
                        oes = freeze(res);
                        excelApp.Calculation = XlCalculation.xlCalculationAutomatic;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (oes != null)
                        {
                            thaw(oes);
                        }
                    }

                    return;
                }

                Global.DebugMessage("BookController::onRefresh() doing Application.CalculateFull.", Global.DebugMessageLevel.COM_LEVEL);
                // CalculateFull recalculates every formula in all open workbooks.
                excelApp.CalculateFull();
            }
        }

        /// <summary>
        /// Ends the CDA cycle begun by getCDACache, so the next cache request starts a new cycle,
        /// then lets each table controller react to the calculation.
        /// </summary>
        public void onCalculate()
        {
            Global.DebugMessage(_workbookName + " is setting _inCDACalculate to false", Global.DebugMessageLevel.DEBUG_LEVEL);
            _inCDACalculate = false;

            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            foreach (ViewController vc in viewControllers)
            {
                if (vc is TableController)
                {
                    ((TableController)vc).onCalculate();
                }
            }
        }

        internal ViewController getController(View v)
        {
            return getController(v, true);
        }

        /// <summary>
        /// Validation runs before the null checks, so even a null view triggers
        /// validateViewControllers when validate is true.
        /// </summary>
        internal ViewController getController(View v, bool validate)
        {
            if (validate)
            {
                validateViewControllers();
            }

            if (v == null)
            {
                return null;
            }

            if (viewControllers == null || viewControllers.Length == 0)
            {
                return null;
            }

            foreach (ViewController vc in viewControllers)
            {
                if (vc.view == v)
                {
                    return vc;
                }
            }

            return null;
        }

        public ViewController getController(ExcelCoordinate ecoord, Worksheet ws)
        {
            return getController(ecoord, ws, true);
        }

        /// <summary>
        /// Returns the first controller whose area contains the cell on ws, so overlapping views
        /// resolve in array order. OnChange and resolveParm pass validate false for each cell.
        /// </summary>
        public ViewController getController(ExcelCoordinate ecoord, Worksheet ws, bool validate)
        {
            if (validate)
            {
                validateViewControllers();
            }

            if (viewControllers != null && viewControllers.Length != 0)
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

        public ViewController getController(string internalName)
        {
            return getController(internalName, true);
        }

        /// <summary>
        /// Matches the view's internal name with CompareTo.
        /// </summary>
        public ViewController getController(string internalName, bool validate)
        {
            if (validate)
            {
                validateViewControllers();
            }

            if (viewControllers != null && viewControllers.Length != 0)
            {
                foreach (ViewController vc in viewControllers)
                {
                    if (((FormElement)vc.view).name.CompareTo(internalName) == 0)
                    {
                        return vc;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Skips validation entirely while any view is refreshing.
        /// </summary>
        public void validateViewControllers()
        {
            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            foreach (ViewController vc in viewControllers)
            {
                if (((FormElement)vc.view).isRefreshing)
                {
                    return;
                }
            }

            // Validate a copy, validation may change the controller list.
            foreach (object vc in new ArrayList(viewControllers))
            {
                ((ViewController)vc).validate();
            }
        }

        /// <summary>
        /// Marks every other view as refreshing, saving each flag first, so OnChange and validation
        /// leave them alone while vc works. A second freeze while one is active does nothing.
        /// Example: freeze(A) with B false and C true saves B false and C true and sets both true;
        /// unfreeze(A) restores those values.
        /// </summary>
        public void freezeViewControllerRefreshing(ViewController vc)
        {
            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            if (htVCRefresh != null)
            {
                return;
            }

            htVCRefresh = new Hashtable();
            foreach (ViewController other in viewControllers)
            {
                if (other != vc)
                {
                    htVCRefresh[other] = ((FormElement)other.view).isRefreshing;
                    ((FormElement)other.view).isRefreshing = true;
                }
            }
        }

        public void unfreezeViewControllerRefreshing(ViewController vc)
        {
            // Only the outer freeze's own unfreeze undoes it (a nested pair from a view it froze
            // keeps it), and only the flags it saved are restored.
            if (viewControllers == null || viewControllers.Length == 0 || htVCRefresh == null || htVCRefresh.ContainsKey(vc))
            {
                return;
            }

            foreach (ViewController other in viewControllers)
            {
                if (other != vc && htVCRefresh.ContainsKey(other))
                {
                    ((FormElement)other.view).isRefreshing = (bool)htVCRefresh[other];
                }
            }

            htVCRefresh = null;
        }

        /// <summary>
        /// Refreshes the range and worksheet of every controller except vc.
        /// </summary>
        public void updateViewControllerPositions(ViewController vc)
        {
            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            foreach (ViewController other in viewControllers)
            {
                if (other != vc)
                {
                    other.refreshRangeAndWorksheet();
                }
            }
        }

        public void updateTableControllerCalculatedValues(ViewController vc)
        {
            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            foreach (ViewController other in viewControllers)
            {
                if (other != vc && other is TableController)
                {
                    ((TableController)other).refreshCalculatedValueValues();
                }
            }
        }

        /// <summary>
        /// Works only on the active sheet: unions the main ranges of its tables, autofits their
        /// entire columns and rows while CDA is held, then resizes slicer rows. Other sheets are
        /// passed over. Errors are traced rather than thrown.
        /// </summary>
        public void fitTableColumns()
        {
            using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;
                Sheets worksheets = null;
                try
                {
                    if (viewControllers != null && viewControllers.Length != 0)
                    {
                        using (ExcelTypeWrapper<Worksheet> xlActiveSheet = workbook.eoa_ActiveSheet())
                        {
                            Worksheet activeSheet = xlActiveSheet.excelObject;
                            worksheets = workbook.Worksheets;
                            foreach (object sheetObject in worksheets)
                            {
                                Worksheet sheet = (Worksheet)sheetObject;
                                if (activeSheet != sheet)
                                {
                                    continue;
                                }

                                // Collect the main ranges of all tables on the active sheet.
                                Range tableRanges = null;
                                foreach (ViewController vc in viewControllers)
                                {
                                    Worksheet vcSheet = vc.getWorksheet();
                                    if (vcSheet != null && vcSheet.Equals(sheet) && vc is TableController)
                                    {
                                        Range mainRange = ((TableController)vc).getMainRange();
                                        if (mainRange != null)
                                        {
                                            if (tableRanges == null)
                                            {
                                                tableRanges = mainRange;
                                            }
                                            else
                                            {
                                                // The union lets one AutoFit call cover every table
                                                // on the sheet.
                                                tableRanges = excelApp.Union(tableRanges, mainRange);
                                            }
                                        }
                                    }
                                }

                                if (tableRanges != null)
                                {
                                    RequestedExcelSettings res = new RequestedExcelSettings();
                                    res.excelSettingsChangeFlag = Constants.ExcelSettingsChange_HoldCDA;
                                    res.holdCDA = true;
                                    // CDA is held during AutoFit and restored in finally, even
                                    // when AutoFit throws.
                                    OriginalExcelSettings oes = freeze(res);
                                    try
                                    {
                                        tableRanges.EntireColumn.AutoFit();
                                        tableRanges.EntireRow.AutoFit();
                                    }
                                    finally
                                    {
                                        thaw(oes);
                                    }
                                }

                                foreach (ViewController vc in viewControllers)
                                {
                                    Worksheet vcSheet = vc.getWorksheet();
                                    if (vcSheet != null && vcSheet.Equals(sheet) && vc is TableController)
                                    {
                                        ((TableController)vc).resizeSlicerRows();
                                    }
                                }

                                Helper.ReleaseComObject("BookController fitTableColumns - Excel.Worksheet", sheetObject);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Global.TraceException(ex);
                }
                finally
                {
                    if (worksheets != null)
                    {
                        Helper.ReleaseComObject("BookController fitTableColumns - Excel.Sheets", worksheets);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a click on an item added by OnBeforeRightClick. The button's Parameter holds the
        /// verb id; the verbs are rebuilt for the current active cell and selection, and the first
        /// verb with that id runs on the active cell. bHandled stays false when no verb matches.
        /// </summary>
        private void OnClick(CommandBarButton sender, ref bool bHandled)
        {
            int verbId;
            Range cell;
            Range selection;
            ExcelCoordinate ecoord;
            using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;
                verbId = int.Parse(sender.Parameter);
                bHandled = false;
                cell = excelApp.ActiveCell;
                selection = (Range)excelApp.Selection;
            }

            using (ExcelTypeWrapper<Worksheet> xlWorksheet = workbook.eoa_ActiveSheet())
            {
                ecoord = new ExcelCoordinate(cell.Row, cell.Column);
            }

            Workbook wb = workbook;
            ApplicationController.AddRefComObject(wb, "onclick_wb");
            ServerConnection conn = Addin.Server(wb);
            StateProvider sp = StateProvider.createStateProvider(new ClientState(conn, this, ecoord, selection, conn.isFMSInstalled));
            ApplicationController.ReleaseComObject(wb, "onclick_wb");

            foreach (ControllerVerb controllerVerb in getVerbs(sp, _menusAlwaysOn))
            {
                Verb verb = controllerVerb.getVerb(verbId);
                if (verb != null)
                {
                    verb.act.Invoke(cell.Row, cell.Column, verb.userInfo);
                    bHandled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Offers a single verb, Convert to CDA, whose action is ConvertToCDA. It is listed when
        /// the state enables it or when menusAlwaysOn is set; in the second case it is shown
        /// disabled unless the state also enables it.
        /// </summary>
        private ControllerVerb[] getVerbs(StateProvider sp, bool menusAlwaysOn)
        {
            validateViewControllers();
            ArrayList al = new ArrayList();
            bool convertEnabled = (int)sp.itemReturnState(ClientStateItem.RMB_CONVERT_TO_CDA, null) == (int)ItemReturnState.ENABLED;
            if (convertEnabled || menusAlwaysOn)
            {
                Verb verb = new Verb();
                ControllerVerb controllerVerb = new ControllerVerb(verb);
                verb.name = _rmT.GetString("FMSMenuItemRMBConvertToCDA");
                verb.act = new verbFunction(ConvertToCDA);
                verb.tag = Constants.FMSMenuItemRMBConvertToCDATag;
                verb.id = Constants.BookController_Verb_ConvertToCDA_id;
                verb.enabled = convertEnabled;
                verb.ParentMenu = Verb.parentMenu.Top;
                controllerVerb.separatorBefore = true;
                al.Add(controllerVerb);
            }

            return (ControllerVerb[])al.ToArray(typeof(ControllerVerb));
        }

        /// <summary>
        /// True as soon as any formula cell in any area would change under conversion; null gives
        /// false.
        /// </summary>
        private bool testTableFormulaCells(Range formulas, ViewConstants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            if (formulas == null)
            {
                return false;
            }

            for (int areaIndex = 0; areaIndex < formulas.Areas.Count; areaIndex++)
            {
                Range area = formulas.Areas[areaIndex + 1];
                int rows = area.Rows.Count;
                int columns = area.Columns.Count;
                for (int row = 1; row <= rows; row++)
                {
                    for (int column = 1; column <= columns; column++)
                    {
                        Range formulaCell = (Range)area[row, column];
                        if (testTableFormulaCell(formulaCell, applyTableStylesSetting))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The controller lookup uses the active workbook's active sheet, not the cell's own sheet.
        /// Otherwise the cell counts as convertible when resolveFormula returns a changed formula.
        /// </summary>
        public bool testTableFormulaCell(Range formulaCell, ViewConstants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            ExcelCoordinate ecoord;
            ViewController vc;
            using (ExcelTypeWrapper<Application> xlApp = formulaCell.eoa_Application())
            {
                using (ExcelTypeWrapper<Workbook> xlWorkbook = xlApp.excelObject.eoa_ActiveWorkbook())
                {
                    using (ExcelTypeWrapper<Worksheet> xlWorksheet = xlWorkbook.excelObject.eoa_ActiveSheet())
                    {
                        Worksheet activeSheet = xlWorksheet.excelObject;
                        ecoord = new ExcelCoordinate(formulaCell.Row, formulaCell.Column);
                        vc = getController(ecoord, activeSheet);
                    }
                }
            }

            // Formulas inside a table chunk other than the data chunk are not converted.
            if (vc != null && vc is TableController)
            {
                ViewCoordinate vcoord = ecoord.toViewCoordinate(vc);
                Table table = (Table)vc.view;
                if (table != null)
                {
                    try
                    {
                        if (book.serverProvider.isLoggedIn())
                        {
                            Chunk chunk = table.getChunk(vcoord);
                            if (chunk != null && chunk.type != 0)
                            {
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.TraceException(ex);
                    }
                }
            }

            string formula = formulaCell.getFormulaInvariantAsString();
            formula = resolveFormula(formula, applyTableStylesSetting);
            if (formula != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits the formula into parameters at '(', ')' and the argument delimiters, passes each
        /// trimmed parameter to resolveParm and keeps any non-null replacement. Example: "=SUM(A1)"
        /// with A1 in a table copies "=SUM(", replaces "A1" at ')' with the table's CDA string, and
        /// the final ")" is tried, rejected and copied. Returns null when the result is just "=" or
        /// equals the input.
        /// </summary>
        private string resolveFormula(string formulaInvariant, ViewConstants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            string resolved = "";
            string token = "";
            string resolvedParm;
            bool inQuotes = false;
            bool inParm = false;
            // The delimiter set is a format string filled with the invariant list separator,
            // matching the invariant form of the formula.
            string delimiters = string.Format(Constants.Excel_Function_Delimeters, getArgumentSeparatorInvariant());
            string formula = formulaInvariant;

            for (int ix = 0; ix < formula.Length; ix++)
            {
                char ch = formula[ix];

                // End of a parameter, try to resolve it.
                if (ch == ')' || delimiters.IndexOf(ch) != -1)
                {
                    if (inParm)
                    {
                        resolvedParm = resolveParm(token.Trim(), applyTableStylesSetting);
                        if (resolvedParm != null)
                        {
                            token = resolvedParm;
                        }

                        inParm = false;
                        resolved += token;
                        token = "";
                    }
                }

                // Each character is appended after the end-of-parameter check, so a closing ')' or
                // delimiter starts the next token instead of joining the parameter just resolved.
                token += ch.ToString();
                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                }

                // inQuotes toggles on each double quote; inside quotes no new parameter starts and
                // '=' is not treated as the leading sign.
                if (!inQuotes)
                {
                    // Start of a parameter.
                    if (ch == '(' || delimiters.IndexOf(ch) != -1)
                    {
                        inParm = true;
                        resolved += token;
                        token = "";
                    }

                    // The leading '=' is flushed on its own, so it never reaches resolveParm.
                    if (resolved.Length <= 0 && ch == '=')
                    {
                        resolved += token;
                        token = "";
                    }
                }
            }

            // Whatever follows the last delimiter is tried as a parameter too.
            resolvedParm = resolveParm(token.Trim(), applyTableStylesSetting);
            if (resolvedParm != null)
            {
                token = resolvedParm;
            }

            resolved += token;

            // A formula that reduces to "=" alone has nothing to convert.
            if (resolved.Length == 1 && resolved[0] == '=')
            {
                return null;
            }

            if (resolved.CompareTo(formulaInvariant) == 0)
            {
                return null;
            }

            return resolved;
        }

        /// <summary>
        /// Turns a cell-reference parameter into the CDA strings of its table cells. Quoted
        /// literals and text that Excel cannot read as a reference give null. Cells outside tables
        /// keep their A1 address, and cells are joined by the invariant separator and a space.
        /// Example: B2:C2 inside one table gives "&lt;cda B2&gt;, &lt;cda C2&gt;" with a count of
        /// 2.
        /// </summary>
        private string resolveParm(string parm, ViewConstants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            if (parm.StartsWith(Constants.Character_DoubleQuote) && parm.EndsWith(Constants.Character_DoubleQuote))
            {
                return null;
            }

            Range parmRange;
            using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
            {
                Application excelApp = xlApp.excelObject;
                try
                {
                    Reflector.SuppressExceptionReporting = true;
                    // The application resolves references without a sheet name against the active
                    // sheet.
                    parmRange = excelApp.get_Range(parm, Missing.Value);
                }
                catch (COMException)
                {
                    // Not a cell reference.
                    return null;
                }
                finally
                {
                    Reflector.SuppressExceptionReporting = false;
                }
            }

            string resolved = null;
            int parmCount = 0;
            for (int areaIndex = 0; areaIndex < parmRange.Areas.Count; areaIndex++)
            {
                Range area = parmRange.Areas[areaIndex + 1];
                int rows = area.Rows.Count;
                int columns = area.Columns.Count;
                int startRow = area.Row;
                int startColumn = area.Column;
                Worksheet areaSheet = area.Worksheet;
                ViewController[,] controllers = new ViewController[rows, columns];
                bool anyTable = false;

                for (int row = 1; row <= rows; row++)
                {
                    for (int column = 1; column <= columns; column++)
                    {
                        ViewController vc = getController(new ExcelCoordinate(startRow + row - 1, startColumn + column - 1), areaSheet, false);
                        controllers[row - 1, column - 1] = vc;
                        if (vc != null && !((FormElement)vc.view).isRefreshing && vc is TableController)
                        {
                            anyTable = true;
                        }
                    }
                }

                if (!anyTable)
                {
                    return null;
                }

                string separator = getArgumentSeparatorInvariant();
                for (int row = 1; row <= rows; row++)
                {
                    for (int column = 1; column <= columns; column++)
                    {
                        // Limits are checked before each cell as well as at the end, so a large
                        // range stops as soon as the length or parameter count goes over the
                        // workbook's maximum.
                        if (resolved != null && resolved.Length > ApplicationController.getWorkbookMaxFormulaLength(workbook))
                        {
                            return null;
                        }

                        if (parmCount > ApplicationController.getWorkbookMaxFormulaParams(workbook))
                        {
                            return null;
                        }

                        Range cell = (Range)area[row, column];
                        ViewController vc = controllers[row - 1, column - 1];
                        if (vc == null || ((FormElement)vc.view).isRefreshing || !(vc is TableController))
                        {
                            // Keep the plain cell reference.
                            resolved += cell.get_Address(Missing.Value, Missing.Value, XlReferenceStyle.xlA1);
                        }
                        else
                        {
                            TableController tc = (TableController)vc;
                            Table table = (Table)tc.view;
                            ExcelCoordinate ecoord = new ExcelCoordinate(cell.Row, cell.Column);
                            resolved += table.getCDAString(ecoord.toViewCoordinate(tc), applyTableStylesSetting);
                        }

                        if (row != rows || column != columns)
                        {
                            resolved = resolved + separator + ModelConstants.Character_Space;
                        }

                        parmCount++;
                    }
                }
            }

            if (resolved != null && resolved.Length > ApplicationController.getWorkbookMaxFormulaLength(workbook))
            {
                return null;
            }

            if (parmCount > ApplicationController.getWorkbookMaxFormulaParams(workbook))
            {
                return null;
            }

            return resolved;
        }

        /// <summary>
        /// Picks TableController, DataTableController or a plain ViewController by view type, links
        /// the view's vei, rei and vi back to it, names it, positions it and initializes it.
        /// </summary>
        private ViewController createViewController(View v, bool dirtyTable)
        {
            ViewController vc;
            if (v is Table)
            {
                vc = new TableController(v, this, dirtyTable);
            }
            else if (v is DataTable)
            {
                vc = new DataTableController(v, this);
            }
            else
            {
                vc = new ViewController(v, this);
            }

            ((Rendered)v).vei = vc;
            ((FormElement)v).rei = vc;
            v.vi = vc;

            // A missing internal name takes the book's next unique table-type view name, a missing
            // user name copies the internal name, and the client and Excel names then copy the
            // user name.
            if (((FormElement)v).name == null || ((FormElement)v).name.Equals(""))
            {
                ((FormElement)v).name = book.getNextUniqueViewName(ViewConstants.ViewTypes.Table);
            }

            if (v.userName == null || v.userName == "")
            {
                v.userName = ((FormElement)v).name;
            }

            v.clientName = v.userName;
            vc.excelName = v.clientName;
            vc.setPosition(v.row, v.column, v.height, v.width, v.sheet);
            vc.init();
            return vc;
        }

        /// <summary>
        /// Parses a formula for the given method names and returns the index into methods of each
        /// call found. For each call of the get method, firstCDAGetParameters holds that call's
        /// first parameter at the same position; other positions stay null.
        /// </summary>
        private int[] findCDAsInFormula(string wsName, string formulaInvariant, string[] methods, Worksheet ws, out string[] firstCDAGetParameters)
        {
            firstCDAGetParameters = null;
            int[] methodIndexes;
            string parsedFormula;
            List<string[]> parameters = new List<string[]>();
            ArrayList parsed = FormulaUtils.parseFormula(formulaInvariant, methods, this, ws, out parsedFormula, false, out methodIndexes, true, wsName, parameters);
            if (parsed == null || parsed.Count <= 0)
            {
                return null;
            }

            if (methodIndexes == null || methodIndexes.Length == 0)
            {
                return null;
            }

            firstCDAGetParameters = new string[methodIndexes.Length];
            for (int ix = 0; ix < methodIndexes.Length; ix++)
            {
                int methodIndex = methodIndexes[ix];
                if (methods[methodIndex].CompareTo(ViewConstants.FMSConstantCDAGetMethodName) == 0 &&
                    parameters != null &&
                    parameters.Count > ix &&
                    parameters[ix] != null &&
                    parameters[ix].Length != 0)
                {
                    firstCDAGetParameters[ix] = parameters[ix][0];
                }
            }

            return methodIndexes;
        }

        /// <summary>
        /// Rescans the sheet's formula cells, then records which cells call the get, name and
        /// description CDA methods as three point lists stored per sheet and type. The
        /// first-parameter array of every cell with a get call is returned.
        /// </summary>
        private void updateCDALocations(string wsName, out List<string[]> cdaGetFirstParameters)
        {
            cdaGetFirstParameters = null;
            refreshFormulaCellsProperty(wsName);
            FormulaCellRange fcr = getFormulaCells(wsName);
            if (fcr == null || fcr.formulaCells == null)
            {
                return;
            }

            string[] methods = new string[]
            {
                ViewConstants.FMSConstantCDAGetMethodName,
                ViewConstants.FMSConstantCDANameMethodName,
                ViewConstants.FMSConstantCDADescMethodName
            };
            ExcelRangeHelper helper = new ExcelRangeHelper(fcr.formulaCells);
            List<CommonUtils.RenderPoint> getPoints = new List<CommonUtils.RenderPoint>();
            List<CommonUtils.RenderPoint> namePoints = new List<CommonUtils.RenderPoint>();
            List<CommonUtils.RenderPoint> descPoints = new List<CommonUtils.RenderPoint>();
            cdaGetFirstParameters = new List<string[]>();

            foreach (ExcelRangeWrapper cell in helper.Cells(ExcelRangeHelper.Request_All, true))
            {
                string formula = cell.range.getFormulaInvariantAsString();
                string[] firstParameters;
                int[] methodIndexes = findCDAsInFormula(wsName, formula, methods, cell.ws, out firstParameters);
                if (methodIndexes == null || methodIndexes.Length == 0)
                {
                    continue;
                }

                bool foundGet = false;
                Dictionary<int, bool> seen = new Dictionary<int, bool>(methods.Length);
                for (int ix = 0; ix < methodIndexes.Length; ix++)
                {
                    int methodIndex = methodIndexes[ix];
                    // Indexes 0, 1 and 2 follow the order of the methods array built above, so
                    // reordering that array changes the classification. seen makes a cell count
                    // once per method even when a formula repeats the call.
                    if (!seen.ContainsKey(methodIndex) && methodIndex >= 0 && methodIndex < 3)
                    {
                        CommonUtils.RenderPoint point = new CommonUtils.RenderPoint(cell.ecoord.row, cell.ecoord.column);
                        if (methodIndex == 0)
                        {
                            getPoints.Add(point);
                            foundGet = true;
                        }
                        else if (methodIndex == 1)
                        {
                            namePoints.Add(point);
                        }
                        else if (methodIndex == 2)
                        {
                            descPoints.Add(point);
                        }

                        seen.Add(methodIndex, true);
                    }
                }

                if (foundGet)
                {
                    cdaGetFirstParameters.Add(firstParameters);
                }
            }

            // An empty list leaves that type's earlier points in place, since addLocations ignores
            // empty input.
            addLocations(wsName, CDACacheType.Get, getPoints);
            addLocations(wsName, CDACacheType.Name, namePoints);
            addLocations(wsName, CDACacheType.Description, descPoints);
        }

        /// <summary>
        /// Finds a controller whose header starts at the given row and column on the given sheet,
        /// so a header reached from several bodies or both searches gets one controller.
        /// </summary>
        private CDATableController getExistingCDATableController(string wsName, CommonUtils.RenderPoint renderPointUL, List<CDATableController> cdaTableControllers)
        {
            if (wsName == null || wsName.CompareTo("") == 0)
            {
                return null;
            }

            if (renderPointUL == null)
            {
                return null;
            }

            if (cdaTableControllers == null || cdaTableControllers.Count <= 0)
            {
                return null;
            }

            foreach (CDATableController controller in cdaTableControllers)
            {
                if (controller.boundsHeader.row == renderPointUL.row &&
                    controller.boundsHeader.column == renderPointUL.column &&
                    controller.headerWorksheetName.CompareTo(wsName) == 0)
                {
                    return controller;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects CDA tables on every worksheet. Returns null when the collection is unavailable;
        /// an exception leaves the empty list created at the start.
        /// </summary>
        public List<CDATableController> getCDATableControllers()
        {
            List<CDATableController> controllers = new List<CDATableController>();
            try
            {
                List<string> sheetNames = new List<string>();
                using (ExcelCollection<Worksheet> worksheets = workbook.eoa_Worksheets())
                {
                    if (worksheets == null)
                    {
                        return null;
                    }

                    foreach (Worksheet sheet in worksheets)
                    {
                        sheetNames.Add(sheet.Name);
                    }
                }

                controllers = getCDATableControllers(sheetNames.ToArray());
            }
            catch
            {
            }

            return controllers;
        }

        public List<CDATableController> getCDATableControllers(string wsName)
        {
            if (wsName == null || wsName.CompareTo("") == 0)
            {
                return null;
            }

            return getCDATableControllers(new string[] { wsName });
        }

        /// <summary>
        /// Null or empty names are skipped; all sheets add to one shared list, so a header found
        /// for one sheet is reused for the others.
        /// </summary>
        public List<CDATableController> getCDATableControllers(string[] wsNames)
        {
            if (wsNames == null || wsNames.Length == 0)
            {
                return null;
            }

            List<CDATableController> controllers = new List<CDATableController>();
            foreach (string wsName in wsNames)
            {
                if (wsName != null && wsName.CompareTo("") != 0)
                {
                    getCDATableControllers(wsName, controllers);
                }
            }

            return controllers;
        }

        /// <summary>
        /// Two searches add CDA tables for one body sheet. The layout search pairs each rectangle
        /// of get cells with a label block directly left of it and one directly above it, then
        /// walks up to the header. The parameter search follows the first parameter of each get
        /// formula into a header and measures that header's rows.
        /// </summary>
        private void getCDATableControllers(string wsName, List<CDATableController> cdaTableControllers)
        {
            if (cdaTableControllers == null)
            {
                return;
            }

            List<string[]> cdaGetFirstParameters;
            updateCDALocations(wsName, out cdaGetFirstParameters);

            CDALocation getLocation = getCDALocation(wsName, CDACacheType.Get);
            if (getLocation == null)
            {
                return;
            }

            CDALocation nameLocation = getCDALocation(wsName, CDACacheType.Name);
            CDALocation descLocation = getCDALocation(wsName, CDACacheType.Description);

            // Member labels are either names or descriptions.
            List<CommonUtils.RenderPoint> labelPoints = new List<CommonUtils.RenderPoint>();
            if (nameLocation != null && nameLocation.locations != null && nameLocation.locations.Count > 0)
            {
                labelPoints.AddRange(nameLocation.locations);
            }

            if (descLocation != null && descLocation.locations != null && descLocation.locations.Count > 0)
            {
                labelPoints.AddRange(descLocation.locations);
            }

            // The layout search needs name or description cells and at least one chunk of get
            // cells and of label cells.
            bool searchLayout = true;
            if (labelPoints.Count <= 0)
            {
                searchLayout = false;
            }

            List<CommonUtils.RenderChunk> getChunks = null;
            List<CommonUtils.RenderChunk> labelChunks = null;
            if (searchLayout)
            {
                getChunks = getLocation.resolveLocations();
                if (getChunks == null || getChunks.Count <= 0)
                {
                    searchLayout = false;
                }

                // Names and descriptions are merged into one temporary location, so a label block
                // may mix both kinds.
                CDALocation labelLocation = new CDALocation(wsName, CDACacheType.Name);
                labelLocation.addLocations(labelPoints);
                labelChunks = labelLocation.resolveLocations();
                if (labelChunks == null || labelChunks.Count <= 0)
                {
                    searchLayout = false;
                }
            }

            if (searchLayout)
            {
                foreach (CommonUtils.RenderChunk getChunk in getChunks)
                {
                    // Look for the row labels left of the data and the column labels above it.
                    CommonUtils.RenderChunk rowLabels = null;
                    CommonUtils.RenderChunk columnLabels = null;
                    foreach (CommonUtils.RenderChunk labelChunk in labelChunks)
                    {
                        if (rowLabels != null && columnLabels != null)
                        {
                            break;
                        }

                        // Row labels must share the chunk's top and bottom rows and end one column
                        // to its left; column labels must share its left and right columns and end
                        // one row above it.
                        if (labelChunk.row == getChunk.row)
                        {
                            if (rowLabels == null && labelChunk.erow == getChunk.erow && labelChunk.ecolumn == getChunk.column - 1)
                            {
                                rowLabels = labelChunk;
                            }
                        }
                        else if (labelChunk.column == getChunk.column &&
                                 columnLabels == null &&
                                 labelChunk.ecolumn == getChunk.ecolumn &&
                                 labelChunk.erow == getChunk.row - 1)
                        {
                            columnLabels = labelChunk;
                        }
                    }

                    if (rowLabels == null || columnLabels == null)
                    {
                        continue;
                    }

                    // Example: get cells in rows 20 to 30 and columns 6 to 10, row labels in
                    // columns 4 to 5 (width 2) and column labels in rows 18 to 19 (height 2) give
                    // startColumn 6 − 4 = 2, labelRow 20 − 4 = 16 and headerRow 16 − (2 + 2) = 12.
                    int rowLabelWidth = rowLabels.ecolumn - rowLabels.column + 1;
                    int columnLabelHeight = columnLabels.erow - columnLabels.row + 1;
                    int startColumn = getChunk.column - rowLabelWidth * 2;
                    int labelRow = getChunk.row - columnLabelHeight * 2;
                    if (startColumn < 1 || labelRow < 1)
                    {
                        continue;
                    }

                    int headerRow = labelRow;
                    headerRow -= rowLabelWidth + columnLabelHeight;
                    if (headerRow < 1)
                    {
                        continue;
                    }

                    Worksheet sheet = (Worksheet)workbook.Worksheets[wsName];
                    // Reads rows 1 to headerRow − 1 in the two columns right of startColumn,
                    // columns 3 to 4 in the example. The values array is 1-based, as Excel returns
                    // it.
                    Range topCell = (Range)sheet.Cells[1, startColumn + 1];
                    Range bottomCell = (Range)sheet.Cells[headerRow - 1, startColumn + 2];
                    object[,] values = (object[,])ExcelRangeHelper.getValue(sheet.get_Range(topCell, bottomCell));
                    int valueRow = values.GetLength(0);
                    // Walks up from the bottom until a row has a value in the first column and
                    // none in the second, moving headerRow up by one per row passed. If rows 11
                    // and 10 fail and row 9 matches, headerRow becomes 10.
                    while (valueRow > 0 && (values[valueRow, 1] == null || values[valueRow, 2] != null))
                    {
                        valueRow--;
                        headerRow--;
                    }

                    if (valueRow <= 0 || headerRow < 1)
                    {
                        continue;
                    }

                    // The header is taken to start three rows above the matching row: 10 − 4 = 6
                    // in the example, so the table runs from row 6, column 2 to the get chunk's
                    // bottom-right cell.
                    headerRow -= 4;
                    if (headerRow < 1)
                    {
                        continue;
                    }

                    // A header already found only gets this sheet added as one more body sheet.
                    CDATableController existing = getExistingCDATableController(wsName, new CommonUtils.RenderPoint(headerRow, startColumn), cdaTableControllers);
                    if (existing != null)
                    {
                        existing.addBodyWorksheetName(wsName);
                        continue;
                    }

                    Range headerStart = (Range)sheet.Cells[headerRow, startColumn];
                    Range tableEnd = (Range)sheet.Cells[getChunk.erow, getChunk.ecolumn];
                    Range tableRange = sheet.get_Range(headerStart, tableEnd);
                    Global.DebugMessage("SUSPECTED CDA table header found at (" + tableRange.Row + ", " + tableRange.Column + ") on Worksheet " + wsName + ".", Global.DebugMessageLevel.COM_LEVEL);
                    CDATableController controller = new CDATableController(this);
                    // Only ranges that create accepts are kept.
                    if (controller.create(tableRange))
                    {
                        controller.addBodyWorksheetName(wsName);
                        cdaTableControllers.Add(controller);
                        Global.DebugMessage("CDA table found at (" + headerRow + ", " + startColumn + ") to (" + getChunk.erow + ", " + getChunk.ecolumn + ") on Worksheet " + wsName + ".", Global.DebugMessageLevel.COM_LEVEL);
                    }
                }
            }

            if (cdaGetFirstParameters == null || cdaGetFirstParameters.Count <= 0)
            {
                return;
            }

            // The first parameter of a CDA get formula refers to a table header.
            Worksheet bodySheet = (Worksheet)workbook.Worksheets[wsName];
            // Each distinct first parameter is followed once, even when many get formulas share
            // it.
            Dictionary<string, bool> seenParameters = new Dictionary<string, bool>();
            foreach (string[] parameters in cdaGetFirstParameters)
            {
                foreach (string parameter in parameters)
                {
                    if (parameter == null || seenParameters.ContainsKey(parameter))
                    {
                        continue;
                    }

                    seenParameters.Add(parameter, true);
                    Range parameterRange = FormulaUtils.getRange(parameter, bodySheet);
                    if (parameterRange == null)
                    {
                        continue;
                    }

                    int parameterRow = parameterRange.Row;
                    int parameterColumn = parameterRange.Column;
                    // The header's top-left is three rows above and one column left of the
                    // parameter cell, and it ends one column right of it. Example: a parameter at
                    // D10 gives a header starting at C7 and ending in column E.
                    int headerRow = parameterRow - 3;
                    int headerColumn = parameterColumn - 1;
                    int endColumn = parameterColumn + 1;
                    if (headerColumn < 1 || headerRow < 1)
                    {
                        continue;
                    }

                    Worksheet headerSheet = parameterRange.Worksheet;
                    string headerSheetName = headerSheet.Name;
                    CDATableController existing = getExistingCDATableController(headerSheetName, new CommonUtils.RenderPoint(headerRow, headerColumn), cdaTableControllers);
                    if (existing != null)
                    {
                        existing.addBodyWorksheetName(wsName);
                        continue;
                    }

                    int endRow = parameterRow + 1;
                    // The header sheet's last used row bounds the scan; its formula cells are
                    // fetched on demand when that sheet has no entry yet.
                    FormulaCellRange fcr = getFormulaCells(headerSheetName);
                    if (fcr == null)
                    {
                        refreshFormulaCellsProperty(headerSheetName);
                        fcr = getFormulaCells(headerSheetName);
                    }

                    if (fcr == null)
                    {
                        continue;
                    }

                    int lastRow = fcr.lastrow;
                    Range topCell = (Range)headerSheet.Cells[endRow, headerColumn];
                    Range bottomCell = (Range)headerSheet.Cells[lastRow, headerColumn + 2];
                    // Reads three columns from the row under the parameter down to the last used
                    // row; values is 1-based.
                    object[,] values = (object[,])ExcelRangeHelper.getValue(headerSheet.get_Range(topCell, bottomCell));
                    int count = values.GetLength(0);
                    // A label-block row has values in the first two columns and none in the third.
                    // The scan passes two such rows, then any slicer rows with only the middle
                    // column filled. Example: rows 11 and 12 are label rows and rows 13 to 14 are
                    // slicer rows, so endRow ends at 14 and the header is C7:E14.
                    int ix = 1;

                    // Skip to the end of the first label block.
                    while (ix <= count && (values[ix, 1] == null || values[ix, 2] == null || values[ix, 3] != null))
                    {
                        ix++;
                        endRow++;
                    }

                    if (ix > count)
                    {
                        continue;
                    }

                    ix++;
                    endRow++;

                    // Skip to the end of the second label block.
                    while (ix <= count && (values[ix, 1] == null || values[ix, 2] == null || values[ix, 3] != null))
                    {
                        ix++;
                        endRow++;
                    }

                    if (ix > count)
                    {
                        continue;
                    }

                    ix++;
                    endRow++;

                    // Skip the slicer rows.
                    while (ix <= count && values[ix, 1] == null && values[ix, 2] != null && values[ix, 3] == null)
                    {
                        ix++;
                        endRow++;
                    }

                    // endRow is one past the last row consumed, so it steps back by one.
                    endRow--;
                    if (endRow > lastRow)
                    {
                        continue;
                    }

                    Range headerStart = (Range)headerSheet.Cells[headerRow, headerColumn];
                    Range headerEnd = (Range)headerSheet.Cells[endRow, endColumn];
                    Range headerRange = headerSheet.get_Range(headerStart, headerEnd);
                    Global.DebugMessage("SUSPECTED CDA table header found at (" + headerRange.Row + ", " + headerRange.Column + ") on Worksheet " + headerSheetName + ".", Global.DebugMessageLevel.COM_LEVEL);
                    CDATableController controller = new CDATableController(this);
                    if (controller.create(headerRange))
                    {
                        controller.addBodyWorksheetName(wsName);
                        cdaTableControllers.Add(controller);
                        Global.DebugMessage("CDA table header found at (" + controller.boundsHeader.row + ", " + controller.boundsHeader.column + ") to (" + controller.boundsHeader.erow + ", " + controller.boundsHeader.ecolumn + ") on Worksheet " + headerSheetName + ".", Global.DebugMessageLevel.COM_LEVEL);
                    }
                }
            }
        }

        /// <summary>
        /// Verb action: validates the controllers, then converts the formula in the given cell of
        /// the active sheet with table styles applied. Row and column are Excel's 1-based numbers.
        /// </summary>
        public void ConvertToCDA(int row_Excel, int column_Excel, object userInfo)
        {
            validateViewControllers();
            using (ExcelTypeWrapper<Worksheet> xlWorksheet = workbook.eoa_ActiveSheet())
            {
                Worksheet activeSheet = xlWorksheet.excelObject;
                resolveTableFormulaCell((Range)activeSheet.Cells[row_Excel, column_Excel], ViewConstants.ApplyTableStylesSetting.Apply);
            }
        }

        private void resolveTableFormulaCells(Range formulas, ViewConstants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            if (formulas == null)
            {
                return;
            }

            for (int areaIndex = 0; areaIndex < formulas.Areas.Count; areaIndex++)
            {
                Range area = formulas.Areas[areaIndex + 1];
                int rows = area.Rows.Count;
                int columns = area.Columns.Count;
                for (int row = 1; row <= rows; row++)
                {
                    for (int column = 1; column <= columns; column++)
                    {
                        resolveTableFormulaCell((Range)area[row, column], applyTableStylesSetting);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the converted formula back; when resolveFormula finds nothing to change, the cell
        /// is not touched. Exception reporting is suppressed only during the write.
        /// </summary>
        public void resolveTableFormulaCell(Range formulaCell, ViewConstants.ApplyTableStylesSetting applyTableStylesSetting)
        {
            string formula = formulaCell.getFormulaInvariantAsString();
            formula = resolveFormula(formula, applyTableStylesSetting);
            if (formula == null)
            {
                return;
            }

            try
            {
                // A text formatted cell would show the formula instead of its value.
                if (formulaCell.NumberFormat is string && ((string)formulaCell.NumberFormat).CompareTo(Constants.Excel_CellFormat_Text) == 0)
                {
                    formulaCell.NumberFormat = Constants.Excel_CellFormat_General;
                }
            }
            catch (Exception ex)
            {
                Global.TraceException(ex);
            }

            Reflector.SuppressExceptionReporting = true;
            try
            {
                formulaCell.setFormulaInvariantAsString(formula);
            }
            finally
            {
                Reflector.SuppressExceptionReporting = false;
            }
        }

        /// <summary>
        /// Fetched once and cached. Offline mode gives an empty array, and a failed fetch leaves
        /// null so the next call tries again. Without a book or provider the result is null.
        /// </summary>
        public object[] getDirectiveActions()
        {
            if (_actions == null && book != null && book.serverProvider != null)
            {
                if (!book.serverProvider.isOffline())
                {
                    try
                    {
                        _actions = new DirectiveManager(book.serverProvider).getDirectives();
                    }
                    catch (Exception ex)
                    {
                        Global.TraceException(ex);
                    }
                }
                else
                {
                    _actions = new object[0];
                }
            }

            return _actions;
        }

        /// <summary>
        /// Writes a table out as a CDA table at ecoord: the CDA-style header, then the query's body
        /// as text, then formulas over the grid. Column and row labels get name or description
        /// calls, multi-member slicers get list validation, and each data cell gets a get call with
        /// flip and scale applied. writingCDATable is set during each write, and formula cells are
        /// rescanned at the end.
        /// </summary>
        public void createCDATableFromTable(Table table, Worksheet ws, ExcelCoordinate ecoord, string[] cdaSlicerDimCodes)
        {
            Query query = table.getQuery();
            if (query == null)
            {
                return;
            }

            // Write the header.
            object[,] header = table.getCDAStyleHeader();
            Range headerStart = (Range)ws.Cells[ecoord.row, ecoord.column];
            // The header's size comes from the array getCDAStyleHeader returns, so the range
            // matches it exactly.
            Range headerEnd = (Range)ws.Cells[ecoord.row + header.GetLength(0) - 1, ecoord.column + header.GetLength(1) - 1];
            Range headerRange = ws.get_Range(headerStart, headerEnd);
            try
            {
                writingCDATable = true;
                ExcelRangeHelper.setValue(headerRange, header);
            }
            catch (Exception)
            {
            }
            finally
            {
                writingCDATable = false;
            }

            // Write the body as text.
            ArrayList skippedColumns;
            ArrayList skippedRows;
            int[] slicerTypes;
            string[,] body = query.getCDATable(out skippedColumns, out skippedRows, out slicerTypes, cdaSlicerDimCodes);
            for (int row = 0; row < body.GetLength(0); row++)
            {
                for (int column = 0; column < body.GetLength(1); column++)
                {
                    // Each non-empty body cell is prefixed with an apostrophe, so Excel stores it
                    // as text rather than a number or formula.
                    if (body[row, column].CompareTo("") != 0)
                    {
                        body[row, column] = Constants.Character_Apostrophe + body[row, column];
                    }
                }
            }

            Range bodyStart = (Range)ws.Cells[ecoord.row + header.GetLength(0), ecoord.column];
            Range bodyEnd = (Range)ws.Cells[ecoord.row + header.GetLength(0) + body.GetLength(0) - 1, ecoord.column + body.GetLength(1) - 1];
            Range bodyRange = ws.get_Range(bodyStart, bodyEnd);
            try
            {
                writingCDATable = true;
                ExcelRangeHelper.setValue(bodyRange, body);
            }
            catch (Exception)
            {
            }
            finally
            {
                writingCDATable = false;
            }

            // Layout of the body.
            int reportRow = 0;
            // Body layout in 0-based body rows: row 0 holds the report, the slicers follow, then
            // one row per column hierarchy and one per row hierarchy, then the grid.
            int reportColumn = 1;
            int reportRows = 1;
            int slicerStartRow = reportRow + reportRows;
            int slicerLabelColumn = 1;
            int slicerCount = 0;
            if (query.hasSlicers)
            {
                slicerCount = slicerTypes.Length;
            }

            QueryChunk columnChunk = query.columnQueryChunk;
            int columnHierStartRow = slicerStartRow + slicerCount;
            int columnHierLabelColumn = 1;
            int columnHierCount = 0;
            if (columnChunk != null && columnChunk.numHierarchies > 0)
            {
                columnHierCount = columnChunk.numHierarchies;
            }

            QueryChunk rowChunk = query.rowQueryChunk;
            int rowHierStartRow = columnHierStartRow + columnHierCount;
            int rowHierLabelColumn = 1;
            int rowHierCount = 0;
            if (rowChunk != null && rowChunk.numHierarchies > 0)
            {
                rowHierCount = rowChunk.numHierarchies;
            }

            // Example: 2 slicers, a column chunk of 1 hierarchy and 3 tuples, and a row chunk of 2
            // hierarchies and 4 tuples give column hierarchies at row 3 and row hierarchies at row
            // 4, the grid at row 7, column 2, a 5 by 5 grid, row labels from row 8, column labels
            // from column 4, and data in rows 8 to 11, columns 4 to 6.
            int gridStartRow = rowHierStartRow + rowHierCount + columnChunk.numHierarchies;
            int gridStartColumn = rowChunk.numHierarchies;
            int gridRows = columnChunk.numHierarchies + rowChunk.numTuples;
            int gridColumns = rowChunk.numHierarchies + columnChunk.numTuples;
            int rowLabelStartRow = gridStartRow + columnChunk.numHierarchies;
            int rowLabelStartColumn = gridStartColumn;
            int rowLabelRows = rowChunk.numTuples;
            int rowLabelColumns = rowChunk.numHierarchies;
            int columnLabelStartRow = gridStartRow;
            int columnLabelStartColumn = gridStartColumn + rowChunk.numHierarchies;
            int columnLabelRows = columnChunk.numHierarchies;
            int columnLabelColumns = columnChunk.numTuples;
            int dataStartRow = rowLabelStartRow;
            int dataStartColumn = columnLabelStartColumn;
            int dataRows = rowLabelRows;
            int dataColumns = columnLabelColumns;

            try
            {
                ExcelRangeHelper bodyHelper = new ExcelRangeHelper(bodyRange);
                string separator = getArgumentSeparatorInvariant();
                // formulas covers the whole grid; its top-left block, rowLabelColumns wide and
                // columnLabelRows high, stays empty.
                object[,] formulas = new object[gridRows, gridColumns];
                string reportAddress = bodyHelper.getAddress(reportRow + 1, reportColumn + 1, true, true, XlReferenceStyle.xlA1);

                // Column member labels.
                for (int row = columnLabelStartRow; row < columnLabelStartRow + columnLabelRows; row++)
                {
                    QueryHierarchy hierarchy = columnChunk.hierarchies[row - columnLabelStartRow];
                    for (int column = columnLabelStartColumn; column < columnLabelStartColumn + columnLabelColumns; column++)
                    {
                        string hierarchyAddress = bodyHelper.getAddress(columnHierStartRow + (row - columnLabelStartRow) + 1, columnHierLabelColumn + 1, true, true, XlReferenceStyle.xlA1);
                        // Each column label formula points at its hierarchy cell and at the text
                        // cell columnLabelRows rows above it. Description display modes use the
                        // description method, all other modes the name method.
                        string memberAddress = bodyHelper.getAddress(row - columnLabelRows + 1, column + 1, true, false, XlReferenceStyle.xlA1);
                        string parms = hierarchyAddress + separator + ModelConstants.Character_Space + memberAddress;
                        if (hierarchy.displayModeEnum == MetaDataEntity.DisplayMode.Description || hierarchy.displayModeEnum == MetaDataEntity.DisplayMode.DescriptionCode)
                        {
                            body[row, column] = Constants.FMSConstantExcelFormulaPrefix + string.Format(ViewConstants.CDADesc_Method_Signature_NQ, reportAddress, parms, separator);
                        }
                        else
                        {
                            body[row, column] = Constants.FMSConstantExcelFormulaPrefix + string.Format(ViewConstants.CDAName_Method_Signature_NQ, reportAddress, parms, separator);
                        }

                        formulas[row - columnLabelStartRow, column - columnLabelStartColumn + rowLabelColumns] = body[row, column];
                    }
                }

                // Row member labels.
                for (int row = rowLabelStartRow; row < rowLabelStartRow + rowLabelRows; row++)
                {
                    for (int column = rowLabelStartColumn; column < rowLabelStartColumn + rowLabelColumns; column++)
                    {
                        string hierarchyAddress = bodyHelper.getAddress(rowHierStartRow + (column - rowLabelStartColumn) + 1, rowHierLabelColumn + 1, true, true, XlReferenceStyle.xlA1);
                        // Row label formulas work the same way, pointing at the text cell
                        // rowLabelColumns columns to the left.
                        string memberAddress = bodyHelper.getAddress(row + 1, column - rowLabelColumns + 1, false, true, XlReferenceStyle.xlA1);
                        string parms = hierarchyAddress + separator + ModelConstants.Character_Space + memberAddress;
                        QueryHierarchy hierarchy = rowChunk.hierarchies[column - rowLabelStartColumn];
                        if (hierarchy.displayModeEnum == MetaDataEntity.DisplayMode.Description || hierarchy.displayModeEnum == MetaDataEntity.DisplayMode.DescriptionCode)
                        {
                            body[row, column] = Constants.FMSConstantExcelFormulaPrefix + string.Format(ViewConstants.CDADesc_Method_Signature_NQ, reportAddress, parms, separator);
                        }
                        else
                        {
                            body[row, column] = Constants.FMSConstantExcelFormulaPrefix + string.Format(ViewConstants.CDAName_Method_Signature_NQ, reportAddress, parms, separator);
                        }

                        formulas[row - rowLabelStartRow + columnLabelRows, column - rowLabelStartColumn] = body[row, column];
                    }
                }

                // Slicers.
                string slicerParms = "";
                if (slicerCount > 0)
                {
                    for (int row = slicerStartRow; row < slicerStartRow + slicerCount; row++)
                    {
                        // Slicer rows of type 1 are hidden and add no parameters; they hold the
                        // choices of the type 2 slicer above them.
                        if (slicerTypes[row - slicerStartRow] == 1)
                        {
                            ((Range)bodyRange[row + 1, slicerLabelColumn + 1 + 1]).EntireRow.Hidden = true;
                            continue;
                        }

                        string hierarchyAddress = bodyHelper.getAddress(row + 1, slicerLabelColumn + 1, true, true, XlReferenceStyle.xlA1);
                        string memberAddress = bodyHelper.getAddress(row + 1, slicerLabelColumn + 1 + 1, true, true, XlReferenceStyle.xlA1);
                        if (slicerTypes[row - slicerStartRow] == 2)
                        {
                            // The slicer member is chosen from the hidden rows that follow it.
                            Range memberCell = (Range)bodyRange[row + 1, slicerLabelColumn + 1 + 1];
                            Range listStart = (Range)bodyRange[row + 2, slicerLabelColumn + 1 + 1];
                            // Example: slicer types 2, 1, 1, 0 starting at body row 1 put list
                            // validation on the member cell in body row 1, listing body rows 2 to
                            // 3 (bodyRange rows 3 to 4). The type 1 rows are hidden when the outer
                            // loop reaches them.
                            int offset = 1;
                            int listEndRow = row + 1;
                            for (; row - slicerStartRow + offset < slicerTypes.Length && slicerTypes[row - slicerStartRow + offset] == 1; offset++)
                            {
                                listEndRow++;
                            }

                            Range listEnd = (Range)bodyRange[listEndRow, slicerLabelColumn + 1 + 1];
                            object[] validationArgs = new object[4];
                            validationArgs[0] = XlDVType.xlValidateList;
                            validationArgs[1] = XlDVAlertStyle.xlValidAlertStop;
                            validationArgs[2] = XlFormatConditionOperator.xlBetween;
                            // The list source is an absolute reference prefixed with the formula
                            // prefix, so the validation list stays on those rows.
                            validationArgs[3] = Constants.FMSConstantExcelFormulaPrefix + ws.get_Range(listStart, listEnd).get_Address(true, true, XlReferenceStyle.xlA1);
                            try
                            {
                                Reflector.Invoke(memberCell.Validation, "Add", validationArgs);
                            }
                            catch (Exception ex)
                            {
                                Global.TraceException(ex);
                            }
                        }

                        // The slicer parameters collected here are appended to every data cell's
                        // get call.
                        slicerParms = slicerParms + separator + ModelConstants.Character_Space + hierarchyAddress + separator + ModelConstants.Character_Space + memberAddress;
                    }
                }

                // In the header, column 3 holds the scale in row 1 and the debit and credit flip
                // values in rows 2 and 3; the data formulas reference these cells.
                string debitFlipAddress = ((Range)headerRange[2, 3]).get_Address(true, true, XlReferenceStyle.xlA1);
                string creditFlipAddress = ((Range)headerRange[3, 3]).get_Address(true, true, XlReferenceStyle.xlA1);
                string scaleAddress = ((Range)headerRange[1, 3]).get_Address(true, true, XlReferenceStyle.xlA1);

                // Data cells.
                for (int row = dataStartRow; row < dataStartRow + dataRows; row++)
                {
                    if (skippedRows.Contains(row))
                    {
                        continue;
                    }

                    for (int column = dataStartColumn; column < dataStartColumn + dataColumns; column++)
                    {
                        if (skippedColumns.Contains(column))
                        {
                            continue;
                        }

                        string parms = "";
                        string hierarchyAddress;
                        string memberAddress;
                        for (int labelRow = columnLabelStartRow; labelRow < columnLabelStartRow + columnLabelRows; labelRow++)
                        {
                            hierarchyAddress = bodyHelper.getAddress(columnHierStartRow + (labelRow - columnLabelStartRow) + 1, columnHierLabelColumn + 1, true, true, XlReferenceStyle.xlA1);
                            memberAddress = bodyHelper.getAddress(labelRow - columnLabelRows + 1, column + 1, true, false, XlReferenceStyle.xlA1);
                            parms = parms + separator + ModelConstants.Character_Space + hierarchyAddress + separator + ModelConstants.Character_Space + memberAddress;
                        }

                        for (int labelColumn = rowLabelStartColumn; labelColumn < rowLabelStartColumn + rowLabelColumns; labelColumn++)
                        {
                            hierarchyAddress = bodyHelper.getAddress(rowHierStartRow + (labelColumn - rowLabelStartColumn) + 1, rowHierLabelColumn + 1, true, true, XlReferenceStyle.xlA1);
                            memberAddress = bodyHelper.getAddress(row + 1, labelColumn - rowLabelColumns + 1, false, true, XlReferenceStyle.xlA1);
                            parms = parms + separator + ModelConstants.Character_Space + hierarchyAddress + separator + ModelConstants.Character_Space + memberAddress;
                        }

                        parms += slicerParms;
                        // The get call combines the report address with all column-label,
                        // row-label and slicer parameters.
                        body[row, column] = string.Format(ViewConstants.CDAGet_Method_Signature_NQ, reportAddress, parms);

                        // The query coordinate is relative to the first data cell, so the balance
                        // type and statistical flag come from the matching query cell.
                        QueryCoordinate qcoord = new QueryCoordinate(row - dataStartRow, column - dataStartColumn);
                        Query.balanceType crossingBalanceType = query.getCrossingBalanceType(qcoord);
                        string flip = "";
                        if (crossingBalanceType == Query.balanceType.Debit)
                        {
                            flip = string.Format(ViewConstants.CDAGet_Method_Flip_String_Cell_Ref, debitFlipAddress);
                        }
                        else if (crossingBalanceType == Query.balanceType.Credit)
                        {
                            flip = string.Format(ViewConstants.CDAGet_Method_Flip_String_Cell_Ref, creditFlipAddress);
                        }

                        string scale = "";
                        if (!query.isStatisticalBalance(qcoord))
                        {
                            scale = string.Format(ViewConstants.CDAGet_Method_Scale_String, scaleAddress);
                        }

                        // The get call is wrapped with the flip and scale parts; a crossing that
                        // is neither debit nor credit gets no flip, and a statistical balance gets
                        // no scale.
                        body[row, column] = string.Format(ViewConstants.CDAGet_Method_Flip_No_Parens, body[row, column], flip, scale);
                        body[row, column] = Constants.FMSConstantExcelFormulaPrefix + body[row, column];
                        formulas[row - dataStartRow + columnLabelRows, column - dataStartColumn + rowLabelColumns] = body[row, column];
                    }
                }

                // Grid offsets are 0-based body indices added to the body's 1-based Excel row and
                // column.
                Range gridStart = (Range)ws.Cells[bodyRange.Row + gridStartRow, bodyRange.Column + gridStartColumn];
                Range gridEnd = (Range)ws.Cells[bodyRange.Row + gridStartRow + gridRows - 1, bodyRange.Column + gridStartColumn + gridColumns - 1];
                Range gridRange = ws.get_Range(gridStart, gridEnd);
                // writingCDATable stays set through the grid write and is cleared by the outer
                // finally block.
                writingCDATable = true;
                Reflector.SuppressExceptionReporting = true;
                try
                {
                    gridRange.setFormulaInvariantAsObjectArray2D(formulas);
                }
                finally
                {
                    Reflector.SuppressExceptionReporting = false;
                }
            }
            catch (Exception ex)
            {
                Global.TraceException(ex);
            }
            finally
            {
                writingCDATable = false;
            }

            // Rescans formula cells so the new CDA formulas are known to later lookups.
            refreshFormulaCellsProperty();
        }

        /// <summary>
        /// Upgrades a book saved in an older file version. The needed steps are chosen from the
        /// version first, then the generic conversions run on book and user, then each chosen step
        /// runs. Failures in the member attribute and member property steps are logged, and the
        /// remaining steps still run.
        /// </summary>
        private void convert()
        {
            bool convertFrequency = false;
            bool convertIdToCode = false;
            bool convertMemberAttributes = false;
            bool convertMemberProperties = false;
            bool createEntryDataProtectedStyle = false;
            bool convertFloatingTimeRules = false;

            if (book != null && book.getFileVersion() == 1)
            {
                HiddenCalculatedValueManager hcvm = getHiddenCalculatedValueManager();
                if (hcvm != null)
                {
                    hcvm.convert();
                }
            }

            if (book != null)
            {
                int version = book.getFileVersion();
                // Version ranges: frequency for 40, 40x and 41; ID to code also for 42; member
                // attributes for 43 and 44; member properties from 43 to 52R; the protected style
                // up to 52R; floating time rules up to 53.
                if (version == ModelConstants.XML_Book_Version_40 || version == ModelConstants.XML_Book_Version_40x || version == ModelConstants.XML_Book_Version_41)
                {
                    convertFrequency = true;
                }

                if (version == ModelConstants.XML_Book_Version_40 || version == ModelConstants.XML_Book_Version_40x || version == ModelConstants.XML_Book_Version_41 || version == ModelConstants.XML_Book_Version_42)
                {
                    convertIdToCode = true;
                }

                if (version == ModelConstants.XML_Book_Version_43 || version == ModelConstants.XML_Book_Version_44)
                {
                    convertMemberAttributes = true;
                }

                if (version >= ModelConstants.XML_Book_Version_43 && version <= ModelConstants.XML_Book_Version_52R)
                {
                    convertMemberProperties = true;
                }

                if (version <= ModelConstants.XML_Book_Version_52R)
                {
                    createEntryDataProtectedStyle = true;
                }

                if (version <= ModelConstants.XML_Book_Version_53)
                {
                    convertFloatingTimeRules = true;
                }
            }

            // These run after the version flags are read, whatever the version.
            Conversion.convert((ConversionInterface)book);
            Conversion.convert((ConversionInterface)user);

            if (book != null)
            {
                book.convertQueryCubeIdToCode();
            }

            if (convertFrequency)
            {
                HiddenCalculatedValueManager hcvm = getHiddenCalculatedValueManager();
                if (hcvm != null)
                {
                    hcvm.convertCrossings(HiddenCalculatedValueManager.ConvertType.Frequency);
                }

                if (book != null)
                {
                    book.convertFrequencyFromClientToServerDimension();
                }
            }

            if (convertIdToCode)
            {
                HiddenCalculatedValueManager hcvm = getHiddenCalculatedValueManager();
                if (hcvm != null)
                {
                    hcvm.convertCrossings(HiddenCalculatedValueManager.ConvertType.IdToCode);
                }

                if (book != null)
                {
                    book.convertIdToCode();
                }
            }

            if (convertMemberAttributes)
            {
                try
                {
                    if (book != null)
                    {
                        book.convertMemberAttributeHierarchyNameToCode();
                    }
                }
                catch (Exception)
                {
                    Global.DebugMessage("Conversion of member attribute code from name to code dependency failed.", Global.DebugMessageLevel.PRODUCTION_LEVEL);
                }
            }

            if (convertMemberProperties)
            {
                try
                {
                    if (book != null)
                    {
                        book.convertMemberPropertyMSRsToSourcePFRs();
                    }
                }
                catch (Exception)
                {
                    Global.DebugMessage("Conversion of member property hierarchy MSRs to server hierarchy PFRs failed.", Global.DebugMessageLevel.PRODUCTION_LEVEL);
                }
            }

            if (createEntryDataProtectedStyle)
            {
                // Screen updating is off while the workbook style is created and is restored right
                // after.
                RequestedExcelSettings res = new RequestedExcelSettings();
                res.excelSettingsChangeFlag = Constants.ExcelSettingsChange_ScreenUpdating;
                res.screenUpdating = false;
                OriginalExcelSettings oes = freeze(res);
                DisplaySetting displaySetting = DisplaySetting.getDefaultDisplaySetting();
                DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting(_workbook, ViewConstants.StyleName_EntryDataProtectedMember, displaySetting.entryDataProtectedMemberDisplaySetting, true);
                thaw(oes);
            }

            if (convertFloatingTimeRules && book != null)
            {
                book.convertFloatingTimeRulesToPreventOverlap();
            }
        }

        /// <summary>
        /// Orders the view controllers so that tables with shared slicers come after
        /// the plain views and supplemental tables come last.
        /// </summary>
        private ViewController[] getSortedViewControllers()
        {
            // Example: [supplemental S, table T1 with shared slicers, data view D, table T2]
            // becomes [D, T2, T1, S]; each group keeps its original order.
            int count = viewControllers.Length;
            List<ViewController> sorted = new List<ViewController>(count);
            List<ViewController> sharedSlicerTables = new List<ViewController>(count);
            List<ViewController> supplementalTables = new List<ViewController>(count);
            foreach (ViewController vc in viewControllers)
            {
                if (!(vc is TableController))
                {
                    sorted.Add(vc);
                    continue;
                }

                TableController tc = (TableController)vc;
                if (!(tc.view is Table))
                {
                    sorted.Add(vc);
                    continue;
                }

                Table table = (Table)tc.view;
                if (table is SupplementalTable)
                {
                    supplementalTables.Add(vc);
                }
                else
                {
                    SharedSlicer[] sharedSlicers = table.getSharedSlicers();
                    if (sharedSlicers != null && sharedSlicers.Length != 0)
                    {
                        sharedSlicerTables.Add(vc);
                    }
                    else
                    {
                        sorted.Add(vc);
                    }
                }
            }

            sorted.AddRange(sharedSlicerTables);
            sorted.AddRange(supplementalTables);
            return sorted.ToArray();
        }

        /// <summary>
        /// Converts older formats, validates controllers, runs each controller's preInitialQueries
        /// in sorted order, attaches a provider to every supplemental table, then synchronizes
        /// schedules, builds measure validation lists and links supplemental tables to their
        /// sources.
        /// </summary>
        public void preInitialQueries()
        {
            convert();
            validateViewControllers();

            if (viewControllers == null || viewControllers.Length == 0)
            {
                return;
            }

            foreach (ViewController vc in getSortedViewControllers())
            {
                vc.preInitialQueries();
            }

            // The saved-subsets flag is turned on only when the book asked for it.
            if (book.setSavedQueryHierarchySubsetsToTrue)
            {
                book.savedQueryHierarchySubsets = true;
            }

            // The book becomes the provider's offline interface only when none is set yet.
            foreach (ViewController vc in viewControllers)
            {
                if (vc.view != null && vc.view is SupplementalTable)
                {
                    if (book.serverProvider != null && book.serverProvider.getOfflineInterface() == null)
                    {
                        book.serverProvider.setOfflineInterface(book);
                    }

                    SupplementalTable st = (SupplementalTable)vc.view;
                    string providerCode = st.supplementalDataProviderCode;
                    SupplementalDataProviderInterface sdp = null;
                    using (ExcelTypeWrapper<Application> xlApp = workbook.eoa_Application())
                    {
                        Application excelApp = xlApp.excelObject;
                        sdp = book.createSupplementalDataProvider(providerCode, excelApp);
                    }

                    if (sdp == null)
                    {
                        Global.DebugMessage("!!! Could not create SupplementalDataProviderInterface for Supplemental Table " + ((FormElement)st).name + ", supplemental data provider code is " + providerCode + "!", Global.DebugMessageLevel.PRODUCTION_LEVEL);
                    }
                    else
                    {
                        st.setSupplementalDataProviderInterface(sdp, false);
                    }
                }
            }

            // These three steps run after every supplemental table has had a provider attached or
            // logged as missing.
            synchronizeSupplementalTablesWithProviders();
            initSupplementalTableMeasureValidation();
            synchronizeSupplementedCrossingsWithSources();
        }

        internal void auditSharedSlicers()
        {
            if (book == null || book.views == null || book.views.Length == 0)
            {
                return;
            }

            foreach (View view in book.views)
            {
                if (view is Table)
                {
                    ((Table)view).auditSharedSlicers();
                }
            }
        }

        public string SavePendingRecords(int wbdsToBeSynced, bool forceSaveAll = false)
        {
            return SavePendingRecords(wbdsToBeSynced, forceSaveAll, false);
        }

        /// <summary>
        /// Scrapes totals of each supplemental table refreshed at least once and synchronizes
        /// committed non-supplemental work. If wbdsToBeSynced asks for supplemental data, it then
        /// synchronizes supplemental dependencies and then supplemental data with
        /// destroyTransientData set. Every path returns the empty string.
        /// </summary>
        public string SavePendingRecords(int wbdsToBeSynced, bool forceSaveAll, bool bypassWritableCheck)
        {
            foreach (ViewController vc in viewControllers)
            {
                if (vc is TableController && vc.view is SupplementalTable)
                {
                    SupplementalTable st = (SupplementalTable)vc.view;
                    if (((Table)st).viewHasBeenRefreshedAtLeastOnce())
                    {
                        ((TableController)vc).scrapeTotalsAndReplacementCMsToSave(st, forceSaveAll, bypassWritableCheck);
                    }
                }
            }

            bool needsRefresh = false;
            string errorText = "";
            WriteBackResponseHandler responseHandler = new WriteBackResponseHandler();
            if (!book.synchronizeCommittedTransactions(ModelConstants.WBM_NoSupp, responseHandler, out errorText, out needsRefresh))
            {
                return "";
            }

            bool synchronized = false;
            if (CommonUtils.optionSet(wbdsToBeSynced, ModelConstants.WBM_SuppAndItsDependencies))
            {
                synchronized = book.synchronizeCommittedTransactions(ModelConstants.WBM_suppdependencies, responseHandler, out errorText, out needsRefresh);
                if (synchronized)
                {
                    try
                    {
                        // destroyTransientData is set only for the supplemental synchronization
                        // and cleared in finally.
                        book.destroyTransientData = true;
                        synchronized = book.synchronizeCommittedTransactions(ModelConstants.WBM_supp, responseHandler, out errorText, out needsRefresh);
                    }
                    finally
                    {
                        book.destroyTransientData = false;
                    }

                    // A failed supplemental step builds a message with the error text and offers
                    // to discard; Yes clears the committed work and refreshes.
                    if (!synchronized)
                    {
                        string message = _rmT.GetString("FMSFailedSupplementalWriteback");
                        if (errorText != null && !errorText.Trim().Equals(""))
                        {
                            message = string.Format(message, errorText);
                        }

                        message = message + "\n\r" + _rmT.GetString("FMSFailedSupplementalWritebackInconsistent");
                        message = message + "\n\r\n\r" + _rmT.GetString("FMSFailedSupplementalWritebackDiscardQuestion");
                        if (SAS.FM.Common.AppMessageBox.Show(message, null, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Hand) == System.Windows.Forms.DialogResult.Yes)
                        {
                            book.clearCommittedAndRefresh(wbdsToBeSynced);
                        }
                    }
                }
                else
                {
                    // A failed dependency step clears committed supplemental work and refreshes
                    // without asking.
                    book.clearCommittedAndRefresh(ModelConstants.WBM_supp);
                }
            }

            return "";
        }

        /// <summary>
        /// Asks only when online and committed work exists: Yes saves it, No validates the
        /// controllers and discards the work with a refresh.
        /// </summary>
        public void checkForUnsavedPendingRecords(int wbdsToBeSynced)
        {
            if (book == null)
            {
                return;
            }

            bool anyWorkToBeSynced = book.writeBackManager.anyCommittedWorkToBeSynced(wbdsToBeSynced);
            if (!book.offline && anyWorkToBeSynced)
            {
                string question = _rmT.GetString("FMSUnsavedSupplmentalRecordsQuestion");
                string caption = _rmT.GetString("FMSUnsavedSupplmentalRecordsCaption");
                if (System.Windows.Forms.MessageBox.Show(question, caption, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    SavePendingRecords(wbdsToBeSynced, false);
                    return;
                }

                validateViewControllers();
                book.clearCommittedAndRefresh(wbdsToBeSynced);
            }
        }

        public void updateComments(TableController tableController, bool wasDirty, CommentThread[] commentThreadsAr)
        {
            Table table = (Table)tableController.view;
            book.updateComments(table, wasDirty, commentThreadsAr);
        }

        /// <summary>
        /// Keeps the dialog in protectionMapDialog so checkProtectionMapDialog can close it later.
        /// Show opens it modeless, so this method returns right away; a second call replaces the
        /// stored reference.
        /// </summary>
        public void editProtectionRules(Cube cube, Dictionary<string, TreeMemberObject> defaultHierDict, Dictionary<int, CellMetadataHandler.RuleObject> rules, ProtectionMapDialogInterface pmdc, bool readOnly, Hierarchy.DimensionDisplayMode hierDispMode, Dictionary<string, MetaDataEntity.DisplayMode> memberModeDict, ProductState pState, int protType)
        {
            protectionMapDialog = new ProtectionMapDialog(cube, defaultHierDict, rules, pmdc, readOnly, hierDispMode, memberModeDict, pState, protType);
            protectionMapDialog.Show();
            protectionMapDialog.BringToFront();
        }

        public void checkProtectionMapDialog()
        {
            if (protectionMapDialog != null)
            {
                protectionMapDialog.closeProtectionMapDialog();
                protectionMapDialog = null;
            }
        }

        /// <summary>
        /// Loads four bitmaps into workbookImages and makes each available as a PNG file in the
        /// temp folder.
        /// </summary>
        private void initializeImages()
        {
            _workbookImages.Add((Images.IMAGEID)37, Images.GetBitmap((Images.IMAGEID)37));
            _workbookImages.Add((Images.IMAGEID)38, Images.GetBitmap((Images.IMAGEID)38));
            _workbookImages.Add((Images.IMAGEID)40, Images.GetBitmap((Images.IMAGEID)40));
            _workbookImages.Add((Images.IMAGEID)42, Images.GetBitmap((Images.IMAGEID)42));

            // Make the images available as files in the temp folder.
            foreach (Images.IMAGEID imageId in _workbookImages.Keys)
            {
                // The file is named after the image and written only when it does not exist, so an
                // existing file is never overwritten.
                string imagePath = string.Format("{0}{1}", Path.GetTempPath(), Images.GetImageName(imageId));
                if (!File.Exists(imagePath))
                {
                    _workbookImages[imageId].Save(imagePath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        public abstract class ExcelSettings
        {
            public bool enableEvents;
            public bool screenUpdating;
            public XlCalculation calculation;
            public bool holdCDA;
        }

        public class RequestedExcelSettings : ExcelSettings
        {
            /// <summary>
            /// Defaults to no change, so a request with no flag set makes freeze return null.
            /// </summary>
            public long excelSettingsChangeFlag = Constants.ExcelSettingsChange_None;
        }

        public class OriginalExcelSettings : ExcelSettings
        {
            /// <summary>
            /// Links back to the request, so thaw knows which settings to restore.
            /// </summary>
            public RequestedExcelSettings request;
        }

        /// <summary>
        /// One synchronization group: the model and user environment of the first table that made
        /// it, whether the provider is built in, and the distinct schedule IDs collected for it.
        /// </summary>
        private class SynchBundle
        {
            public SupplementalDataModelEnvironment modelEnvironment;
            public SupplementalDataUserEnvironment userEnvironment;
            public bool isFMProvider;
            public List<int> scheduleIDs = new List<int>();

            public SynchBundle(SupplementalDataModelEnvironment modelEnvironment, SupplementalDataUserEnvironment userEnvironment, bool isFMProvider)
            {
                this.modelEnvironment = modelEnvironment;
                this.userEnvironment = userEnvironment;
                this.isFMProvider = isFMProvider;
            }
        }

        /// <summary>
        /// Tracks whether the changed cells of one table can be handled as a batch: in top-down
        /// workflow they must all cross the same member of the target hierarchy.
        /// </summary>
        public class BatchTableRecord
        {
            private Table _t;
            private bool _okForBatch;
            private bool _topDown;
            private int _hierarchyId;
            private int _dimId;
            private int _firstMemid;

            public BatchTableRecord(Table t, bool topDown, ViewCoordinate vcoord)
            {
                _t = t;
                _okForBatch = true;
                _hierarchyId = 0;
                _dimId = 0;
                _firstMemid = 0;
                _topDown = topDown;
            }

            public bool okForBatch()
            {
                return _okForBatch;
            }

            public Table getTable()
            {
                return _t;
            }

            /// <summary>
            /// Once false, okForBatch stays false, and records that are not top-down are never
            /// checked. Example: the first cell crosses member 101 of the target hierarchy, so 101
            /// is recorded; a later cell on 101 changes nothing, one on 102 clears okForBatch.
            /// </summary>
            public void checkForBatch(ViewCoordinate vcoord)
            {
                if (!_okForBatch)
                {
                    return;
                }

                if (!_topDown)
                {
                    return;
                }

                bool found = false;
                TupleHM[] crossing = _t.getQueriedCrossing(vcoord, false);
                for (int ix = 0; ix < crossing.Length && !found; ix++)
                {
                    TupleHM tuple = crossing[ix];
                    // A missing tuple or member ends the check for this cell without changing
                    // okForBatch.
                    if (tuple == null || tuple.member == null)
                    {
                        return;
                    }

                    int tupleDimensionId = ((Com.Sas.Ses.OfficeIntegration.Server.ODCS.BaseEntityDTO)tuple.hierarchy.dimensionDTO).ID;
                    int tupleHierarchyId = ((MetaDataEntity)tuple.hierarchy).Id;
                    // The first crossing that reaches the target dimension and hierarchy fixes the
                    // member all later cells must match.
                    if (_firstMemid == 0)
                    {
                        int targetDimension = ((Rendered)_t).book.serverProvider.getTPI().getTargetDimension();
                        int targetHierarchy = ((Rendered)_t).book.serverProvider.getTPI().getTargetHierarchy(targetDimension);
                        if (targetDimension == tupleDimensionId && targetHierarchy == tupleHierarchyId)
                        {
                            _firstMemid = ((MetaDataEntity)tuple.member).Id;
                            _hierarchyId = targetHierarchy;
                            _dimId = targetDimension;
                            found = true;
                        }
                    }
                    else if (tupleDimensionId == _dimId && tupleHierarchyId == _hierarchyId && ((MetaDataEntity)tuple.member).Id != _firstMemid)
                    {
                        // A second member of the target hierarchy, not a batch.
                        _okForBatch = false;
                        found = true;
                    }
                }
            }
        }
    }
}
