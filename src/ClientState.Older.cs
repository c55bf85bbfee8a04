/*
 * Decides, for the Excel cell and selection that are current when an instance is built, which
 * add-in menu items and buttons apply to them. The constructor takes a snapshot of the book
 * controller, the offline flag, a product state, and the table, query and chunk classification
 * under the active cell, and every later query reads that snapshot. isCoordinateOk answers
 * per-item enable tests, getButtonState chooses a default, disabled or hidden look, and getLabel
 * supplies item captions while writing resolved supplemental labels back to the book. The
 * connection and trust queries translate the connection object's state into model enums.
 * Range-wide spread and adjust checks are worked out once by the nested cache and then reused, so
 * they describe the first range examined.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using Microsoft.Office.Interop.Excel;
using Class = Microsoft.Office.Core;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using System.Collections;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using SAS.Shared.MSOffice;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;


namespace PririTor
{
    /// <summary>
    /// specific client class
    /// </summary>
    public partial class ClientState : SolutionsClientState, ConnectionStateInterface
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="sci">FM connection object</param>
        /// <param name="bc">Book Controller object</param>
        /// <param name="ecoord">current cell coordinate</param>
        /// <param name="selectedRange">current cubic range object, cubic range is the type of range that does not have rectangle concern</param>
        public ClientState(SolutionsConnectionInterface sci, BookController bc, ExcelCoordinate ecoord, Range selectedRange, bool fmsInstalled)
            : base(sci)
        {
            // The resource manager for translated strings is built only when none is set yet, and
            // it is reused otherwise. getLabel and getProviderName read menu text from it, so it
            // must exist before either runs.
            if (_rmT == null)
            {
                _rmT = new ResourceManager("PririTor.Translate", GetType().Assembly);
            }
            _bc = bc;
            _ecoord = ecoord;
            // _offline starts false and becomes true only when the book has a server provider that
            // reports offline. A missing controller, book or provider counts as online.
            _offline = false;
            _selectedRange = selectedRange;

            if ((bc != null) && (bc.book != null) && (bc.book.serverProvider != null))
            {
                _offline = bc.book.serverProvider.isOffline();
            }
                        
            // OtherCell is the fallback kept whenever the active cell does not land in a table
            // view. Many isCoordinateOk cases reject it, while the comment-range, drill expand and
            // collapse, reconcile and supplemental-range cases require it.
            _cellType = CellType.OtherCell;

            if ((bc != null) && (bc.book != null))
            {
                // The cached supplemental labels are copied from the book so getLabel can answer
                // even when the current view is not a supplemental table.
                // getSupplementalItemMenuText and getProviderName later overwrite the book's
                // copies.
                _suppLabel = _bc.book.suppLabel;
                _suppProviderLabel = _bc.book.suppProviderLabel;
            }
            if ((bc != null) && bc.isLoggedOnDetails)
            {
                // This flag is only ever set to true here. getFMConnectionState gives it priority
                // over every other logged-on outcome.
                _isLoggedOnDrillToDetail = true;
            }

            // The product state starts at NO_SERVER and the checks below run in order, with each
            // later match overwriting an earlier one. The order is budget (OFFLINE_FUNCTIONAL in
            // create mode, else FUNCTIONAL), then READ_ONLY_FUNCTIONAL only if the state is still
            // NO_SERVER, then PROTECT_FUNCTIONAL for a protection map in create mode, then
            // SAFE_VISIBILITY for a visibility map in create mode. For example, a user whose
            // budget and visibility map are both in create mode ends at SAFE_VISIBILITY.
            _productState = FMSConstants.NO_SERVER;

            // The condition is equivalent to fmsInstalled || _offline. Only when both are false
            // does the else branch run, and then no table, query, view coordinate or chunk type is
            // captured, so _cellType stays OtherCell.
            if (fmsInstalled || (!fmsInstalled && _offline))
            {
                // At this point we know FMS is installed or if it is not installed then the book must be offline addressable as opposed to offline managed.
                if (bc != null)
                {
                    // Without a book, the product state stays NO_SERVER, but the table lookup
                    // further down still runs as long as the controller exists.
                    if (bc.book != null)
                    {
                        // Check there is actually a user.  Its possible this an offline managed book.
                        if (bc.user != null && bc.user.budget != null)
                        {
                            // A budget in create mode is treated as offline functional work, and
                            // any other budget mode as fully functional.
                            if (bc.user.budget.isModeCreate())
                            {
                                _productState = FMSConstants.OFFLINE_FUNCTIONAL;
                            }
                            else
                            {
                                _productState = FMSConstants.FUNCTIONAL;
                            }
                        }
                        // A read-only book only matters when no budget set a state first. A
                        // read-only book with a budget keeps FUNCTIONAL or OFFLINE_FUNCTIONAL.
                        if (_productState == FMSConstants.NO_SERVER && bc.book.readOnly)
                        {
                            _productState = FMSConstants.READ_ONLY_FUNCTIONAL;
                        }
                        // A protection map in create mode overrides whatever budget or read-only
                        // state was chosen above.
                        if ((bc.user != null) && (bc.user.protectionMap != null) && (bc.user.protectionMap.mode.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantFormatProtectionMapModeCreate)))
                        {
                            _productState = FMSConstants.PROTECT_FUNCTIONAL;

                        }
                        // A visibility map in create mode is checked last, so it wins even over
                        // PROTECT_FUNCTIONAL when both maps are in create mode.
                        if ((bc.user != null) && (bc.user.visibilityMap != null) && (bc.user.visibilityMap.mode.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantFormatProtectionMapModeCreate)))
                        {
                            _productState = FMSConstants.SAFE_VISIBILITY;

                        }
                    }

                    ViewController vc;
                    // The active worksheet comes from a disposable wrapper, and the using block
                    // disposes it right after the controller lookup. The sheet object is therefore
                    // not kept past this block.
                    using (ExcelTypeWrapper<Excel.Worksheet> activeSheet_ref = bc.workbook.eoa_ActiveSheet())
                    {
                        Excel.Worksheet xlSheet = activeSheet_ref.excelObject;
                        vc = bc.getController(ecoord, xlSheet);
                    }
                    // Only a TableController yields table state. Any other controller, or none,
                    // leaves _t, _q, _vcoord and _chunkType unassigned by this constructor, and
                    // every table-dependent item later answers from that.
                    if (vc != null && vc is TableController)
                    {
                        // The Excel coordinate is converted relative to the controller's view, so
                        // _vcoord addresses the table's own grid rather than the worksheet.
                        ViewCoordinate vcoord = ecoord.toViewCoordinate(vc);
                        Table tempt = (Table)vc.view;
                        if (tempt != null)
                        {
                            _t = tempt;
                            // The query is taken from the same table, so _q and _t always describe
                            // the same view when both are set.
                            _q = tempt.getQuery();

                            _vcoord = vcoord;
                            // set _cellType based on cell's value
                            Chunk.ChunkType chunkType;
                            _cellType = getCellType(tempt, vcoord, out chunkType);
                            _chunkType = chunkType;   // Store the chunk type because the chunk does not exist at creation.

                            return;
                        }
                    }
                }
            }
            else
            {
                // FMS is not installed at this point, so fake a protect_functional state or a safe_visibility state for some reason.  
                // PROTECT_FUNCTIONAL and SAFE_VISIBILITY are absolute states on the map.
                // For those maps or the user.
                if (bc != null && bc.user != null)
                {
                    // When there is no FMS install and the book is online, the maps are the only
                    // source of state. A non-null protection map is the only one consulted, even
                    // when its mode is not "create". The visibility map is looked at only when
                    // there is no protection map at all.
                    if (bc.user.protectionMap != null)
                    {
                        if (bc.user.protectionMap.mode.Equals("create"))
                        {
                            _productState = FMSConstants.PROTECT_FUNCTIONAL;
                        }
                    }
                    else if (bc.user.visibilityMap != null)
                    {
                        if (bc.user.visibilityMap.mode.Equals("create"))
                        {
                            _productState = FMSConstants.SAFE_VISIBILITY;
                        }
                    }
                }
            }
        }

        public bool shouldHideVersionDialog()
        {
            // Office 2003 always hides the dialog, whatever the registry holds.
            if (OfficeEnvironment.Excel.Version == OfficeVersion.OFFICE_2003)
                return true;

            bool hidedialog = false;
            // The registry value is read as text. A missing value leaves the default of not
            // hiding.
            object val = FMSRegistryAccess.getValue("HideSaveTemplateVersionDialog");
            if (val != null)
            {
                string val_str = (string)val;
                try
                {
                    // Boolean.Parse accepts "True" or "false" in any case, with surrounding
                    // whitespace allowed. Any other text, such as "yes", throws, and the catch
                    // logs an error and keeps false.
                    hidedialog = Boolean.Parse(val_str);
                }
                catch (Exception)
                {
                    Global.DebugMessage("HideSaveTemplateVersionDialog is corrupted in the registry", Global.DebugMessageLevel.ERROR);
                }
            }

            return hidedialog;
        }
        public bool isOffice2007OrNewer()
        {
            // This is true for every version other than 2003, including any version the enum adds
            // later.
            return (OfficeEnvironment.Excel.Version != OfficeVersion.OFFICE_2003);
        }
    

        /// <summary>
        /// Classifies the cell by the chunk found at the view coordinate. The three table header
        /// chunk kinds all give HeaderCell, and the four supplemental kinds give
        /// OtherSupplementalCell. Data gives ValueCell, and drill path, filters and rank each get
        /// their own type. The out parameter reports the raw chunk kind, which is OTHER when no
        /// chunk exists.
        /// </summary>
        private static CellType getCellType(Table tempt, ViewCoordinate vcoord, out Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType chunkType)
        {
            CellType cellType = CellType.OtherCell;

            Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType chnkType =
                        Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.OTHER;

            // getChunk may return null when the coordinate is outside every chunk. That case takes
            // the else branch below.
            Com.Sas.Ses.OfficeIntegration.View.Chunk chk = tempt.getChunk(vcoord);
            
            if (chk != null)
            {
                chnkType = chk.type;
                switch (chk.type)
                {
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_COLUMNS:
                        cellType = CellType.HeaderCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_LABELS:
                        cellType = CellType.HeaderCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_GRID:
                        cellType = CellType.HeaderCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_DATA:
                        cellType = CellType.ValueCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_DRILL_PATH:
                        cellType = CellType.DrillPathCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_FILTERS:
                        cellType = CellType.FilterCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_RANK:
                        cellType = CellType.RankCell;
                        break;
                    // A chunk whose type is OTHER is still a real chunk, so it becomes BlankCell.
                    // Only a missing chunk or an unlisted type gives OtherCell, and isCoordinateOk
                    // treats those two outcomes differently.
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.OTHER:
                        cellType = CellType.BlankCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.SUPPLEMENTAL_COLUMNS:
                        cellType = CellType.OtherSupplementalCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.SUPPLEMENTAL_GRID:
                        cellType = CellType.OtherSupplementalCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.SUPPLEMENTAL_LABELS:
                        cellType = CellType.OtherSupplementalCell;
                        break;
                    case Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.SUPPLEMENTAL_DRILL_PATH:
                        cellType = CellType.OtherSupplementalCell;
                        break;
                    default:
                        cellType = CellType.OtherCell;
                        break;
                }
            }
            else
            {
                cellType = CellType.OtherCell;
            }

            // The out value is always assigned, even when no chunk exists, so callers can store it
            // without checking.
            chunkType = chnkType;

            return cellType;
        }

        /// <summary>
        /// The cache is created on the first call to either this method or isRangeAdjustable and is
        /// shared by both. The range passed on that first call is the one both answers describe,
        /// and ranges passed later are ignored. Both callers pass _selectedRange.
        /// </summary>
        private bool isRangeSpreadable(Range range)
        {
            if (_clientStateCache == null)
            {
                _clientStateCache = new ClientStateCache(range, _t);
            }
            return _clientStateCache.rangeSpreadable;
        }

        /// <summary>
        /// This reads the same shared cache as isRangeSpreadable. Its adjust scan runs at most once
        /// per instance.
        /// </summary>
        private bool isRangeAdjustable(Range range)
        {
            if (_clientStateCache == null)
            {
                _clientStateCache = new ClientStateCache(range, _t);
            }
            return _clientStateCache.rangeAdjustable;
        }


        /// <summary>
        /// to determine the current connection state, based on SCI and last logon type
        /// </summary>
        /// <returns>current connection state constants defined in ConnectionState.cs</returns>
        public ConnectionState getFMConnectionState()
        {
            // The outcomes are: logged on with drill-to-detail gives LOGGED_ON_DRILL_TO_DETAIL;
            // logged on and online gives LOGGED_ON_NORMAL; logged on yet offline gives
            // NOT_LOGGED_ON; not logged on but offline gives LOGGED_ON_OFFLINE; and anything else
            // gives NOT_LOGGED_ON.
            Com.Sas.Ses.OfficeIntegration.Model.ConnectionState connectionState = Com.Sas.Ses.OfficeIntegration.Model.ConnectionState.NOT_LOGGED_ON;
            if (SCI.isLoggedOn())
            {
                if (true == this._isLoggedOnDrillToDetail)
                {
                    // This has a side effect on the connection: each time the drill-to-detail
                    // state is reported, the connection is told to disable menus before the early
                    // return.
                    SCI.setLoggedOnDisableMenus(true);
                    return Com.Sas.Ses.OfficeIntegration.Model.ConnectionState.LOGGED_ON_DRILL_TO_DETAIL;
                }
                if (_offline)
                {
                    // Being logged on and offline together is treated as an inconsistency. It is
                    // logged and reported as not logged on rather than as either state.
                    Global.DebugMessage("ClientState is detecting both a logged on and offline state.", Global.DebugMessageLevel.ERROR);
                    connectionState = Com.Sas.Ses.OfficeIntegration.Model.ConnectionState.NOT_LOGGED_ON;
                }
                else
                {
                    connectionState = Com.Sas.Ses.OfficeIntegration.Model.ConnectionState.LOGGED_ON_NORMAL;
                }
            }
            else
            {
                if (_offline)
                {
                    // An offline book with no logon is reported as a logged-on offline session, so
                    // menu logic treats it as usable.
                    connectionState = Com.Sas.Ses.OfficeIntegration.Model.ConnectionState.LOGGED_ON_OFFLINE;
                }

            }
            return connectionState;
        }

        /// <summary>
        /// to get the trust level of the connection
        /// </summary>
        /// <returns>TrustLevel constants defined in ConnectionState.cs </returns>
        public TrustedLevel getTrustedLevel()
        {
            SAS.FM.Common.ServerConnection.TrustRating tr = SCI.getTrustLevel();
            // The conversion goes through the integer value, so the two enums must keep matching
            // numbers. Enum.ToObject does not validate, so a rating with no counterpart becomes an
            // unnamed TrustedLevel value instead of failing.
            Com.Sas.Ses.OfficeIntegration.Model.TrustedLevel tl = (Com.Sas.Ses.OfficeIntegration.Model.TrustedLevel)Enum.ToObject(typeof(Com.Sas.Ses.OfficeIntegration.Model.TrustedLevel), (int)tr);
            return tl;
        }


        /// <summary>
        /// Filters a custom action by the flags in its CustomActionDTO against the snapshot. The
        /// table must be read-only or writeable as allowed, value cells need onCells, and non-value
        /// cells need onLabels. Header cells also need a member, a query hierarchy and a query, and
        /// they are rejected as rollups when onRollups is off. userData that is not a DTO gives
        /// false. _t is used without a check, so callers must guarantee it is set.
        /// </summary>
        private bool evaluateAction(object userData)
        {
            bool retVal = false;
            if (userData != null && userData is CustomActionDTO)
            {
                CustomActionDTO dto = (CustomActionDTO)userData;


                // A read-only table passes only if the action allows read tables, and a writeable
                // table only if it allows write tables. Each table matches exactly one of these
                // two gates.
                if (dto.onReadTable == false && _t.readOnly)
                {
                    return retVal;
                }

                if (dto.onWriteTable == false && _t.readOnly == false)
                {
                    return retVal;
                }

                // This rejects value cells for actions that do not apply to cells. Non-value cells
                // fall through to the label test below.
                if (dto.onCells == false && _cellType == CellType.ValueCell)
                {
                    return retVal;
                }

                // If label actions are off, only value cells can pass.
                if (dto.onLabels == false)
                {
                    if (_cellType != CellType.ValueCell)
                    {
                        return retVal;
                    }
                }
                // Header cells need extra model data. A missing member, query hierarchy or query
                // rejects the action even when every DTO flag is on.
                if (_cellType == CellType.HeaderCell)
                {
                    Member member = _t.getMember(_vcoord);

                    if (member == null)
                    {
                        return retVal;
                    }
                    QueryHierarchy qh = _t.getQueryHierarchy(_vcoord);
                    if (qh == null)
                    {
                        return retVal;
                    }

                    if (_q == null)
                    {
                        return retVal;
                    }
                    // A rollup here means a member that has children in the query's metadata
                    // hierarchy for the table's cube. This is computed even when onRollups is on,
                    // in which case it is not used.
                    bool isRollup = qh.getMetaDataHierarchy(_q.cube, _q).hasChildren(member);
                    if (dto.onRollups == false)
                    {
                        if (isRollup)
                        {
                            return retVal;
                        }
                    }
                }

                // Reaching this point means every gate passed. For example, a DTO with
                // onReadTable, onWriteTable and onCells set but onLabels off, on a HeaderCell,
                // never gets here, because it stops at the label gate.
                retVal = true;
            }

            return retVal;

        }

        /// <summary>
        /// get current product state
        /// </summary>
        /// <returns>current product state</returns>
        public ProductState getProductState()
        {
            return _productState;
        }
        

        /// <summary>
        /// to determined if the cell coordinate is in the range that will be processed
        /// </summary>
        /// <returns>true if it is in the range, false if not</returns>
        public bool isCoordinateOk(ClientStateItem clientItem, object userData)
        {

            // Every case starts from false and sets retVal from the snapshot taken in the
            // constructor. Unknown items fall to the default branch and give false.
            // writeableHierarchyExists is one local shared by several cases, so each case that
            // uses it sets it before reading it.
            bool retVal = false;
            bool writeableHierarchyExists = false;

            switch (clientItem)
            {

                
                // This case tests the application's current active cell through the controller,
                // not the stored _ecoord or _selectedRange. Both COM wrappers are disposed when
                // their using blocks end.
                case ClientStateItem.VBA_ACTIVE_CELL_IN_CUBIC_RANGE:

                    if (_bc != null) {
                        using(ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> eoaApp_ref = _bc.workbook.eoa_Application()) {
                                    Microsoft.Office.Interop.Excel.Application app = eoaApp_ref.excelObject;
                                    using (ExcelTypeWrapper<Range> activeCell_ref = app.eoa_ActiveCell())
                                    {
                                        Range cell = activeCell_ref.excelObject;
                                        retVal = _bc.testTableFormulaCell(cell, Com.Sas.Ses.OfficeIntegration.View.Constants.ApplyTableStylesSetting.WITH_ATTACH);
                                    }
                        }
                    }

                    break;

                case ClientStateItem.VBA_COORDINATE_NOT_ALREADY_PROCESSING:

                    

                    // This is true only when the book has at least one view and is not read-only.
                    // It does not look at the cell at all.
                    if (_bc != null && _bc.book != null && _bc.book.views != null && _bc.book.views.Length > 0 && !_bc.book.readOnly)
                    {
                        retVal = true;
                    }
                    
                    break;
                                        
                case ClientStateItem.VBA_CUBIC_RANGE_BIG_ENOUGH:

                    // The decision is delegated to evaluateAction, so the answer depends on the
                    // DTO passed as userData. A missing table or a supplemental table gives false.
                    if (_t != null && !(_t is SupplementalTable))
                    {
                        retVal = evaluateAction(userData);
                    }

                    break;

                case ClientStateItem.VBA_RANGE_IS_ONE_CELL:
                    
                    // A selection of more than one cell always fails. A single cell passes only
                    // when it is a value cell.
                    if (_selectedRange.Count > 1)
                    {
                        retVal = false;
                    }
                    else
                    {
                        retVal = (_cellType == CellType.ValueCell) ? true : false;
                    }

                    break;

                case ClientStateItem.VBA_IS_BEHAVIOR:               // RuleType.ACTIVATE
                    
                    // This is true for any classified cell, including header, blank and
                    // supplemental cells. Only OtherCell fails.
                    retVal = _cellType == CellType.OtherCell ? false : true;
                    break;

                case ClientStateItem.VBA_DRILL_EXPAND_BEHAVIOR:     // RuleType.EXPAND
                case ClientStateItem.VBA_DRILL_COLLAPSE_BEHAVIOR:   // RuleType.COLLAPSE
                case ClientStateItem.VBA_RECONCILE_BEHAVIOR:        // RuleType.RECONCILE

                    // This is the inverse of the behavior test above. Expand, collapse and
                    // reconcile rules apply only when the cell lies outside every table chunk.
                    retVal = _cellType == CellType.OtherCell;
                    break;

                case ClientStateItem.VBA_IN_COMMENTABLE_RANGE:
                    // This case looks for a writeable analysis member in any cube of the book,
                    // using the target provider of the book's server provider. It does not check
                    // the controller, book or provider for null first.
                    ProductState productState = getProductState();

                    writeableHierarchyExists = false;
                    TargetProviderInterface tpi = _bc.book.serverProvider.getTPI();
                    Cube[] cubes = _bc.book.getCubes();
                    if (null != cubes)
                    {
                        int[] writeableMembers = new int[0];
                        foreach (Cube cube in cubes)
                        {
                            // The loop stops at the first cube that reports at least one writeable
                            // member. A null or empty result moves on to the next cube.
                            writeableMembers = tpi.getWriteableAnalysisMembers(cube);
                            if (null != writeableMembers && writeableMembers.Length > 0)
                            {
                                writeableHierarchyExists = true;
                                break;
                            }
                        }
                    }
                    // Protect and safe-visibility states count as writeable whether or not any
                    // cube reported members.
                    if (productState == FMSConstants.PROTECT_FUNCTIONAL || productState == FMSConstants.SAFE_VISIBILITY)
                    {
                        writeableHierarchyExists = true;
                    }

                    // The result needs the cell to be outside all tables. For example, an
                    // OtherCell in a book where one cube has writeable members gives true, and a
                    // ValueCell gives false no matter what.
                    retVal = _cellType != CellType.OtherCell ? false : writeableHierarchyExists;

                    break;

                case ClientStateItem.VBA_IS_FORECAST_BEHAVIOR:
                    
                    // Forecasting needs an OlapTable with no attached supplemental tables. Either
                    // failure gives false before the workflow is consulted.
                    bool rfe = false;
                    if (!(_t is OlapTable))
                    {
                        retVal = false;
                        break;
                    }
                    IList suppTables = ((OlapTable)_t).getAttachedSupplementalTables();
                    if (suppTables != null && suppTables.Count > 0)
                    {
                        retVal = false;
                        break;
                    }
                    
                    if (_bc != null && _bc.book != null && _bc.user != null && _bc.user.budget != null)
                    {
                        // rfe comes from the book's form-entry forecasting switch. If the
                        // controller, book, user or budget is missing, it stays false and the case
                        // answers false.
                        rfe = _bc.book.allowFormEntryForecasting;
                        Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod currentWorkflow = _bc.user.budget.getWorkflowMethod();
                        // The APPROVALS and NONE workflows rule out forecasting. Any other
                        // workflow defers to the book's isForecastingAvailable flag.
                        if (currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.APPROVALS
                            || currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.NONE)
                        {
                            writeableHierarchyExists = false;
                        }
                        else
                        {
                            writeableHierarchyExists = _bc.book.isForecastingAvailable;
                        }
                    }
                    // The conditional operator binds looser than ||, so the whole OR chain is the
                    // test. A transformed query, an OtherCell or rfe being false gives false;
                    // otherwise the answer is writeableHierarchyExists. For example, an
                    // untransformed query on a ValueCell with rfe true under a non-approval
                    // workflow returns isForecastingAvailable.
                    retVal = _q.isTransformed(true) || _cellType == CellType.OtherCell || rfe == false?false:writeableHierarchyExists;

                    break;

                case ClientStateItem.VBA_CAN_CHANGE_CELL:

                    if (!(_t is OlapTable))
                    {
                        retVal = false;
                        break;
                    }
                    suppTables = ((OlapTable)_t).getAttachedSupplementalTables();
                    if (suppTables != null && suppTables.Count > 0)
                    {
                        retVal = false;
                        break;
                    }
                    // Read-only tables are rejected here, which the forecast case above does not
                    // do.
                    if (_t.readOnly)
                    {
                        retVal = false;
                        break;
                    }

                    
                    // If the controller, book, user or budget is missing, writeableHierarchyExists
                    // keeps the false it was declared with, so the cell cannot be changed.
                    if (_bc != null && _bc.book != null && _bc.user != null && _bc.user.budget != null)
                    {
                        Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod currentWorkflow = _bc.user.budget.getWorkflowMethod();
                        if (currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.APPROVALS
                            || currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.NONE)
                        {
                            writeableHierarchyExists = false;
                        }
                        else
                        {
                            writeableHierarchyExists = _bc.book.isForecastingAvailable;
                        }
                    }

                    // This reads the same way as the forecast case but without the rfe term. A
                    // transformed query or an OtherCell gives false, and otherwise the
                    // workflow-derived flag decides.
                    retVal = _q.isTransformed(true) || _cellType == CellType.OtherCell ? false : writeableHierarchyExists;


                    break;

                case ClientStateItem.VBA_CAN_CHANGE_CELL_NO_RECALC:

                    // Unlike the change-cell case, this starts from permitted. A missing user or
                    // budget therefore does not block the change, and only the tests below can
                    // block it.
                    writeableHierarchyExists = true;

                    if (!(_t is OlapTable))
                    {
                        retVal = false;
                        break;
                    }
                    suppTables = ((OlapTable)_t).getAttachedSupplementalTables();
                    if (suppTables != null && suppTables.Count > 0)
                    {
                        retVal = false;
                        break;
                    }

                    if (_t.readOnly)
                    {
                        retVal = false;
                        break;
                    }

                    if (_bc != null && _bc.book != null)
                    {
                        // This break leaves the switch with retVal still false, so a read-only
                        // book gives false directly. The final assignment below is skipped.
                        if (_bc.book.readOnly)
                        {
                            writeableHierarchyExists = false;
                            break;
                        }
                        else if (_bc.user != null && _bc.user.budget != null)
                        {
                            Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod currentWorkflow = _bc.user.budget.getWorkflowMethod();
                            // The APPROVALS and NONE workflows block the change. There is no
                            // forecasting or query-transform check in this case.
                            if (currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.APPROVALS
                                || currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.NONE)
                            {
                                writeableHierarchyExists = false;
                            }
                        }
                    }

                    retVal = _cellType == CellType.OtherCell ? false : writeableHierarchyExists;

                    break;

                case ClientStateItem.VBA_IS_ENTRY_BEHAVIOR:                            // RuleType.CHANGE
                case ClientStateItem.VBA_ADJUST_SPREAD_BEHAVIOR:                       // RuleType.SPREAD
                case ClientStateItem.VBA_ADJUST_UNIFORM_SPREAD_BEHAVIOR:               // RuleType.UNIFORM
                case ClientStateItem.VBA_ADJUST_GROWTH_RATE_SPREAD_BEHAVIOR:           // RuleType.GROWTH_RATE
                case ClientStateItem.VBA_ADJUST_REPEAT_SPREAD_BEHAVIOR:                // RuleType.INPUT_VALUE
                case ClientStateItem.VBA_FORECAST_BEHAVIOR:                            // RuleType.FORECAST

                    // These rule types only need the cell to be classified. They do not look at
                    // the table kind or at whether it is read-only.
                    retVal = _cellType == CellType.OtherCell ? false : true;


                    break;

                case ClientStateItem.VBA_ADJUST_BEHAVIOR:           // RuleType.ADJUST
                case ClientStateItem.VBA_ADJUST_ALLOCATE_BEHAVIOR:  // RuleType.ALLOCATE
                case ClientStateItem.VBA_HOLD_BEHAVIOR:             // RuleType.HOLD
                case ClientStateItem.VBA_UNHOLD_BEHAVIOR:           // RuleType.UNHOLD

                    // These rule types also exclude supplemental tables and the case where no
                    // table was captured.
                    if (_t != null && !(_t is SupplementalTable))
                    {
                        retVal = _cellType == CellType.OtherCell ? false : true;
                    }

                    break;

                case ClientStateItem.VBA_DRILL_BEHAVIOR:            // RuleType.DRILL

                    if (_t != null && !(_t is SupplementalTable))
                    {
                        // Drill applies only to the header chunks: column, label and grid.
                        retVal = _cellType == CellType.HeaderCell;
                    }

                    break;

                case ClientStateItem.VBA_SUPPLEMENTAL_FILL_BY:

                    if (_t != null && !(_t is SupplementalTable) && _q != null && _q.cube != null)
                    {
                        // The query and its cube must exist before the table is asked whether
                        // unfiltering is possible at the coordinate.
                        retVal = _t.checkUnfilterMembersEnabled(_vcoord);
                    }

                    break;


                case ClientStateItem.VBA_HAS_DRILL_DOWN_AVAILABLE:

                    if (_t != null)
                    {
                        // The drill-down, drill-up, expand and collapse checks are asked of the
                        // table only for column or label chunks. Grid headers and every other
                        // chunk kind give false.
                        if (_chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_COLUMNS ||
                           _chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_LABELS
                           )
                        {
                            retVal = _t.checkDrillDownEnabled(_vcoord);
                        }
                    }

                    break;

                case ClientStateItem.VBA_HAS_DRILL_UP_AVAILABLE:

                    if (_t != null)
                    {
                        if (_chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_COLUMNS ||
                            _chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_LABELS
                            )
                        {
                            retVal = _t.checkDrillUpEnabled(_vcoord);
                        }
                    }

                    break;

                case ClientStateItem.VBA_EXPANDED:
                // VBA_EXPANDED shares this branch, so it reports whether expanding is enabled, not
                // whether the member is already expanded.
                case ClientStateItem.VBA_EXPAND_AVAILABLE:

                    if (_t != null)
                    {
                        if (_chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_COLUMNS ||
                            _chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_LABELS
                            )
                        {
                            retVal = _t.checkExpandEnabled(_vcoord);
                        }
                    }

                    break;

                case ClientStateItem.VBA_COLLAPSE_AVAILABLE:

                    if (_t != null)
                    {
                        if (_chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_COLUMNS ||
                           _chunkType == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.TABLE_LABELS
                           )
                        {
                            retVal = _t.checkCollapseEnabled(_vcoord);
                        }
                    }

                    break;

                case ClientStateItem.VBA_HIDEABLE:

                    if (_t != null && !(_t is SupplementalTable))
                    {
                        // The table alone decides whether the coordinate can be hidden.
                        // Supplemental tables are excluded.
                        retVal = _t.checkHideEnabled(_vcoord);
                    }

                    break;

                  
                case ClientStateItem.VBA_HAS_AUDIT_AVAILABLE:

                    // Audit and drill-to-detail availability both only require a value cell.
                    // getButtonState separately hides the audit item outside FUNCTIONAL.
                    retVal = _cellType == CellType.ValueCell;

                    break;
                case ClientStateItem.VBA_ISPROTECTABLE:
                    // Protecting needs a writeable non-supplemental table with a query cube, a
                    // value cell, the FUNCTIONAL state and an online book, and then the table's
                    // own protectable check.
                    if ((_t != null) && (!(_t is SupplementalTable)) && !_t.readOnly && (_q != null) && (_q.cube != null) && (_cellType == CellType.ValueCell) && _productState == FMSConstants.FUNCTIONAL && !_offline)
                    {
                        retVal = ((_cellType == CellType.ValueCell) && _t.menuIsProtectableCell(_vcoord));
                    }

                     break;
                case ClientStateItem.VBA_ISUNPROTECTABLE:
                    // Unprotecting has the same base requirements plus a query without a
                    // transform. The table must then supply a write-complete crossing at the
                    // coordinate.
                    if ((_t != null) && (_q != null) && (!_t.readOnly) && (_q.cube != null) && (_cellType == CellType.ValueCell))
                    {
                        ProductState protectUnprotectCellProductState = getProductState();
                        if (protectUnprotectCellProductState.Equals(FMSConstants.FUNCTIONAL) && !_offline && (!_q.hasTransform))
                    {
                        TupleHM[] values = _t.getWriteCompleteCrossing(_vcoord, false);

                       // With no crossing values the case stays false. A crossing is built from
                       // them before the protection test.
                       if(values != null)
                       {
                           Crossing c = new Crossing(values, _q);

                           if (c != null)
                           {
                               bool isProtectedCell = false;
                               Com.Sas.Ses.OfficeIntegration.Model.ProtectionMap protectionMap = _t.protectionMap;
                               if (protectionMap != null)
                               {
                                   // The painting was done in the format() call.  We must pick this up now so it 
                                   // is accessible to the unprotect menu item.
                                   if (_t.isFormProtected(_vcoord))
                                   {
                                       isProtectedCell = true;
                                   }

                               }

                               // The cell counts as unprotectable only when the table has a
                               // protection map and reports the coordinate as form-protected.
                               retVal = (_cellType == CellType.ValueCell) && isProtectedCell;
                           }
                       }
                   }
                }
                     break;

                case ClientStateItem.VBA_YESOFFLINE:
                        // Offline-capable actions are offered only in the FUNCTIONAL state while
                        // online, on a writeable table that has a query cube.
                        if ((_t != null) && (_q != null) && (!_t.readOnly) && (_q.cube != null))
                        {
                            ProductState productStateYesOffline = getProductState();
                            if (productStateYesOffline.Equals(FMSConstants.FUNCTIONAL) && !_offline)
                            {
                                retVal = true;
                            }
                        }
                    break;
                case ClientStateItem.VBA_NOOFFLINE:
                    ProductState noOfflineProductState = getProductState();

                    // PROTECT_FUNCTIONAL enables the item without any table. OFFLINE_FUNCTIONAL
                    // needs a writeable, non-supplemental table with a query cube.
                    if (noOfflineProductState.Equals(FMSConstants.PROTECT_FUNCTIONAL))
                    {
                 retVal = true;
                }
                else if (noOfflineProductState.Equals(FMSConstants.OFFLINE_FUNCTIONAL))
                {
                    if ((_t != null) && (_q != null) && (_q.cube != null) && !(_t is SupplementalTable) && (!_t.readOnly))
                    {
                        retVal = true;
                    }
                }
                    break;

                case ClientStateItem.VBA_HAS_DRILL_TO_DETAIL_AVAILABLE:

                    retVal = _cellType == CellType.ValueCell;

                    break;

                case ClientStateItem.VBA_IS_HOLDABLE:

                    // Shares its logic with the public isCoordinateOkHoldable method so both give
                    // the same answer.
                    retVal = isCoordinateOkHoldable();
                    break;

                case ClientStateItem.VBA_IS_UNHOLDABLE:
                    // _offline must be false even though OFFLINE_FUNCTIONAL is accepted below.
                    // That state comes from the budget mode, not from the book's offline flag.
                    if ((_t != null) && (_q != null) && (_q.cube != null) && !(_t is SupplementalTable) && (!_t.readOnly) && (_cellType == CellType.ValueCell) && !_offline)
                    {
                        if ((_productState == FMSConstants.FUNCTIONAL) || (_productState == FMSConstants.OFFLINE_FUNCTIONAL))
                        {
                            if (_t.menuIsUnHoldableCell(_vcoord))
                            {
                                // In OFFLINE_FUNCTIONAL, unholding applies to a formset hold that
                                // has no form hold on top. Otherwise it applies to a form hold
                                // with no formset hold. A cell held both ways fails in either
                                // state.
                                bool offlineHold = (_productState == FMSConstants.OFFLINE_FUNCTIONAL);
                                if ((offlineHold && _t.isFormsetHeld(_vcoord) && !_t.isFormHeld(_vcoord)) ||
                                    (!offlineHold && _t.isFormHeld(_vcoord) && !_t.isFormsetHeld(_vcoord)))
                                {
                                    retVal = true;
                                }
                            }
                        }
                    }

                    break;
                case ClientStateItem.VBA_IS_RECONCILED:

                    // This needs the same base conditions as hold. The answer then rests only on
                    // the table having reconcile rules that are switched on.
                    if ((_t != null) && (_q != null) && (_q.cube != null) && !(_t is SupplementalTable) && (!_t.readOnly) && (_cellType == CellType.ValueCell) && !_offline)
                    {
                        if ((_productState == FMSConstants.FUNCTIONAL) || (_productState == FMSConstants.OFFLINE_FUNCTIONAL))
                        {
                            // For the case of bottom up they have to be reconciled however in the case of Top Down, they aren't.
                            // Reconciling is just setting the reconcile rules parameters when they are on.  So really any 
                            // formula can request the stuff.
                            if ((_t.reconcileRulesInfo != null) && (_t.reconcileRulesInfo.enabled))
                            {
                                retVal = true;
                            }
                        }
                    }

                    break;

                case ClientStateItem.VBA_FUNCTIONAL_STATE:
                    
                    // At this time, we don't know if the current sheet is table or if it is a free-format sheet.
                    // so for now, we assume that below productStates means functional mode (since these are same 
                    // as FUNCTIONAL in terms of common menus)

                    ProductState functionalProductState = getProductState();

                    // SAFE_VISIBILITY counts as functional even with no table captured. The other
                    // three states need a non-supplemental table with a query cube.
                    if (functionalProductState.Equals(FMSConstants.SAFE_VISIBILITY))
                    {
                        retVal = true;
                    }
                    else if (functionalProductState.Equals(FMSConstants.OFFLINE_FUNCTIONAL) || 
                             functionalProductState.Equals(FMSConstants.FUNCTIONAL) ||
                             functionalProductState.Equals(FMSConstants.READ_ONLY_FUNCTIONAL))
                    {
                        if ((_t != null) && (_q != null) && (_q.cube != null) && !(_t is SupplementalTable))
                        {
                            retVal = true;
                        }
                    }

                    break;

                case ClientStateItem.VBA_GROUP_RC_ALL:
                case ClientStateItem.VBA_TOP_BOTTOM_RC_ALL:
                case ClientStateItem.VBA_START_EXPANDED_RC_ALL:
                case ClientStateItem.VBA_WIDTH_RC_ALL:
                    // These row and column items are allowed only where the table reports the
                    // coordinate as being on its most inferior hierarchy.
                    if ((_t != null) && (!(_t is SupplementalTable)) && _t.isMostInferiorHierarchy(_vcoord, true))
                    {                        
                        retVal = true;
                    }
                    break;

                case ClientStateItem.VBA_INVOKE_ON_ADJUSTABLE_RANGE:

                    if ((_t != null) && (!(_t is SupplementalTable)) && (_bc != null) && _bc.user != null)
                    {
                        // Adjusting needs a query without a transform and a range that passes the
                        // cached adjust scan. The scan is evaluated only after the transform test
                        // passes, because of short-circuiting.
                        retVal = (!_q.hasTransform) && isRangeAdjustable(_selectedRange);
                    }
                    break;

                case ClientStateItem.VBA_ADJUST_SPREAD_WHEN_VALID_INDIRECT_BEHAVIOR:          // RuleType.INDIRECT_SPREAD
                case ClientStateItem.VBA_ADJUST_SPREAD_WHEN_VALID_AND_REPEAT_SPREADABLE:     // RuleType.SPREAD

                    if ((_t != null) && (!(_t is SupplementalTable)) && (!_q.hasTransform))
                    {
                        // When parent members are not writeable, a single value cell is enough.
                        // When they are, every cell of the selection must pass the cached spread
                        // scan.
                        if (!_q.parentsAreWritable())
                        {
                            retVal = _cellType == CellType.ValueCell;
                        }
                        else
                        {
                            retVal = isRangeSpreadable(_selectedRange);
                        }
                    }
                    break;

                case ClientStateItem.VBA_ADJUST_REPEAT_SPREAD_INTERIOR_OR_START_BEHAVIOR:            // RuleType.INPUT_VALUE

                    if ((_t != null) && (!(_t is SupplementalTable)))
                    {
                        using (ExcelTypeWrapper<Worksheet> activeSheet_ref = _bc.workbook.eoa_ActiveSheet())
                        {
                            // The controller is looked up again for the active sheet, because the
                            // snapshot does not keep the TableController that
                            // isRepeatSpreadAvailable needs.
                            ViewController vc = _bc.getController(_ecoord, activeSheet_ref.excelObject);
                            if (vc != null && vc is TableController && (!_q.hasTransform))
                            {
                                TableController tc = (TableController)vc;
                                // Both paths require repeat spread to be available on the
                                // controller. They differ only in whether a single value cell or a
                                // spreadable range qualifies.
                                if (!_q.parentsAreWritable() && _cellType == CellType.ValueCell && tc.isRepeatSpreadAvailable())
                                {
                                    retVal = true;
                                }
                                else if (isRangeSpreadable(_selectedRange) && tc.isRepeatSpreadAvailable())
                                {
                                    retVal = true;
                                }
                            }
                        }
                    }

                    break;

                // Persistent fix for performance issue (hide/unhide menu items)
                //
                case ClientStateItem.VBA_ADJUST_ALLOCATE_WHEN_ALLOWED_AND_REPEAT_BEHAVIOR:        // RuleType.ALLOCATE
                    if ((_t != null) && (!(_t is SupplementalTable)))
                    {
                        // These two allocate items ask the table different questions: whether the
                        // cell can be allocated at all, and whether it complies with the
                        // allocation weights.
                        retVal = _t.isCellAllocateable(_vcoord);
                    }
                    break;

                case ClientStateItem.VBA_ADJUST_ALLOCATE_WHEN_ALLOWED:              // RuleType.ALLOCATE
                    if ((_t != null) && (!(_t is SupplementalTable)))
                    {
                        retVal = _t.isCellAllocationWeightCompliant(_vcoord);
                    }
                    break;


                case ClientStateItem.VBA_IS_REALLOCATABLE_BEHAVIOR:                        // RuleType.REALLOCATE

                    // Shares its logic with the public isCoordinateOkReallocatable method so both
                    // give the same answer.
                    retVal = isCoordinateOkReallocatable();
                    break;

                case ClientStateItem.VBA_FILTERABLE:

                    if ((_t != null) && (!(_t is SupplementalTable)))
                    {
                        retVal = _t.checkFilterMembersEnabled(_vcoord);
                    }
                    break;

                case ClientStateItem.VBA_THAW_BEHAVIOR:

                    if ((_t != null) && (!(_t is SupplementalTable)))
                    {
                        // Thaw is offered only while the table's cells are not frozen.
                        retVal = !_t.freezeCells;
                    }
                    break;

                case ClientStateItem.VBA_STICKY_SAFE:

                    if (_t != null)
                    {
                        // This needs a single selected value cell whose error code is not
                        // AW_NO_RIGHTS. Supplemental tables leave the result false.
                        if (_selectedRange.Count > 1)
                        {
                            retVal = false;
                        }
                        else if (!(_t is SupplementalTable))
                        {
                            retVal = ((_cellType == CellType.ValueCell) && !(_t.getCellErrorCode(_vcoord) == Com.Sas.Ses.OfficeIntegration.Model.Constants.CellErrorCodes.AW_NO_RIGHTS)) ? true : false;
                        }
                    }

                    break;

                case ClientStateItem.VBA_GRID_FREEZE_SAFE:

                    // This starts as allowed and is then narrowed. No table, a supplemental table,
                    // an OtherCell, or a data cell on a calculated member all give false. Header,
                    // blank and other chunk cells pass.
                    retVal = true;
                    if (_t != null)
                    {
                        if (_t is SupplementalTable)
                        {
                            retVal = false;
                        }
                        else if (_cellType == CellType.OtherCell)
                        {
                            retVal = false;
                        }
                        else
                        {
                            Chunk chunk = _t.getChunk(_vcoord);
                            if (chunk != null && chunk.type == Chunk.ChunkType.TABLE_DATA)
                            {
                                // The view coordinate is re-based onto the data chunk so the
                                // attribute map can be asked about that exact data cell.
                                DataChunkCoordinate dcoord = _vcoord.toDataChunkCoordinate((DataChunk)chunk);
                                if (((DataChunk)chunk).attributeMap.isCalculatedMember(dcoord))
                                {
                                    retVal = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        retVal = false;
                    }
                    break;

                case ClientStateItem.VBA_IN_RANGE_SUPPLEMENTAL:

                    // This has two stages. A cell whose row falls inside any view on the active
                    // sheet gives false at once. Otherwise the item is enabled when some
                    // controller holds a writeable, non-supplemental OlapTable and the current
                    // cell is an OtherCell.
                    if (_bc != null)
                    {
                        if (_bc.book.views != null)
                        {
                            View[] viewlist = _bc.book.views;

                            bool blInRangeSupp = false;

                            using (ExcelTypeWrapper<Worksheet> activeSheet_ref = _bc.workbook.eoa_ActiveSheet())
                            {
                                Excel.Worksheet sheet = activeSheet_ref.excelObject;


                                if (sheet != null)
                                {
                                    foreach (View vw in viewlist)
                                    {
                                        // A view covers rows row through row + height - 1, matched
                                        // by sheet name; columns are not compared. For example, a
                                        // view at row 10 with height 5 covers rows 10 to 14, so a
                                        // cell on row 15 is treated as outside.
                                        if (vw.sheet.CompareTo(((Excel._Worksheet)sheet).Name) == 0 &&
                                            _ecoord.row >= vw.row &&
                                            _ecoord.row < (vw.row + vw.height))
                                        {
                                            blInRangeSupp = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (blInRangeSupp)
                            {
                                retVal = false;
                                break;
                            }
                        }

                        // With no view controllers, retVal keeps its false default.
                        if (_bc.viewControllers != null && _bc.viewControllers.Length > 0)
                        {
                            retVal = false;
                            foreach (ViewController vc in _bc.viewControllers)
                            {
                                if (vc is TableController && vc.view is OlapTable && !(vc.view is SupplementalTable))
                                {
                                    OlapTable suppTable = (OlapTable)vc.view;

                                    if (!suppTable.readOnly && _cellType == CellType.OtherCell)
                                    {
                                        retVal = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;

                case ClientStateItem.VBA_IN_RANGE_TABLE:

                    // This is enabled only for an online book that has a controller whose view is
                    // a SupplementalTable but not an OlapTable.
                    if (_bc != null && _bc.book != null && !_bc.book.offline && _bc.viewControllers != null && _bc.viewControllers.Length > 0)
                    {
                        retVal = false;
                        foreach (ViewController vc in _bc.viewControllers)
                        {
                            if (vc is TableController && !(vc.view is OlapTable) && vc.view is SupplementalTable)
                            {
                                retVal = true;
                                break;
                            }
                        }
                    }

                    break;

                case ClientStateItem.VBA_CAN_ADD_NEW_DIMENSIONS:

                    if (_t != null)
                    {
                        // New dimensions can be added only on a supplemental table with a single
                        // selected cell.
                        if (!(_t is SupplementalTable))
                        {
                            retVal = false;
                        }
                        else if (_selectedRange.Count > 1)
                        {
                            retVal = false;
                        }
                        else
                        {
                            // Only if new dimensions can be added.

                            SupplementalTable suppTable = (SupplementalTable)_t;

                            // Fix for Bug 4338: SQL Server Analysis Services Writeback - CP_ADD_DETAIL called on pivoted dimension
                            //          In this method, I need to determine detail dimension which is determined by checking

                            Query query = suppTable.getQuery();
                            OlapTable ownerTable = null;
                            // The owning table is found by matching each view's name to the
                            // supplemental table's source name. The first match is used.
                            foreach (View view in suppTable.book.views)
                            {
                                if (view.name == suppTable.sourceTableName)
                                {
                                    ownerTable = (OlapTable) view;
                                    break;
                                }
                            }

                            if (ownerTable == null)
                            { 
                                // When no owner is found, an error is logged and the item stays
                                // disabled.
                                string msg = "Cannot find the source of this supplemental table";
                                SAS.FM.Common.CommonGlobal.DebugMessage(msg, SAS.FM.Common.CommonGlobal.DebugMessageLevel.ERROR); 
                            }
                            else
                            {
                                // The owner's crossing at the origin, with unfiltered hierarchies,
                                // supplies the member of the detail hierarchy. That member selects
                                // the workflow.
                                Query ownerQuery = ownerTable.getQuery();
                                bool isWriteable = false;

                                // get writeable hierarchies and 
                                TupleHM[] tuples = ownerQuery.getCrossing(new QueryCoordinate(0, 0), Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.UNFILTERED_HIERARCHIES, false);
                                Member member = null;
                                if (tuples != null)
                                {
                                    foreach (TupleHM tuple in tuples)
                                    {
                                        // Tuples are matched on dimension type id. If none
                                        // matches, member stays null and is still passed to the
                                        // workflow lookup.
                                        if (tuple.hierarchy.dimensionTypeId == suppTable.getDetailHierarchy().dimensionTypeId)
                                        {
                                            member = tuple.member;
                                            break;
                                        }
                                    }
                                }
                                TargetProviderInterface tpiBook = ownerQuery.serverProvider.getTPI();
                                if (tpiBook != null)
                                {
                                    Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod currentWorkflow = tpiBook.getWorkflowMethod(member);
                                    // In this case APPROVALS or NONE marks the owner as writeable,
                                    // which is the opposite of how those workflows are used in the
                                    // change-cell cases.
                                    if (currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.APPROVALS || currentWorkflow == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.NONE)
                                    {
                                        isWriteable = true;
                                    }
                                }
                                // For a writeable owner, the answer rests only on whether the
                                // coordinate is in the detail dimension.
                                if (isWriteable)
                                {
                                    retVal = suppTable.isDetailDimensionCoord(_vcoord);
                                }
                                else
                                {
                                    // firstly, we need to the tuples which hosts the detail dimension
                                    // because only free-form areas are selected for detail dimension, otherwise, an error will be displayed
                                    // so we don't have to deal with coordinates outside of the table, just ignore other dimensions
                                    tuples = query.getCrossing(new QueryCoordinate(0, 0), Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.PARTIALLY_FILTERED_HIERARCHIES, false);

                                    // Otherwise the supplemental query's own crossing at the
                                    // origin, with partially filtered hierarchies, is used to ask
                                    // whether the owner table has been supplemented with this
                                    // table. That result, the detail-dimension test and the
                                    // table's writeable(true) check must all hold.
                                    Crossing crossing = new Crossing(tuples, query);
                                    bool suppTableUpdated = ownerTable.isSupplemented(crossing, suppTable);      // is supp. table updated (with possible duplicates on members)

                                    // second, we need check if detail dimension members are equal and duplicate members exist significantly
                                    // Note: we could end up in checking all members in the worst case so a lazy evaluation could be in order,
                                    //       however, that may affect the performance negatively, so we avoid doing this expensive operations currently
                                    retVal = suppTable.isDetailDimensionCoord(_vcoord) && suppTableUpdated != false && suppTable.isWriteable(true);
                                }
                            }
                        }
                    }

                    break;

                case ClientStateItem.VBA_CAN_ADD_NEW_DETAIL_MEMBERS:

                    if (_t != null)
                    {
                        if (!(_t is SupplementalTable))
                        {
                            retVal = false;
                        }
                        else if (_selectedRange.Count > 1)
                        {
                            retVal = false;
                        }
                        else
                        {
                            SupplementalTable suppTable = (SupplementalTable)_t;

                            // A table that is not writeable ends the case straight away. The same
                            // check is repeated in the final expression, where it can no longer
                            // change the result.
                            if (!suppTable.isWriteable(false))
                            {
                                retVal = false;
                                break;
                            }

                            // The coordinate must be a non-total member of the detail dimension
                            // that was newly added.
                            retVal = (suppTable.isDetailDimensionNonTotalCoord(_vcoord) && suppTable.isNewlyAddedMember(_vcoord) && suppTable.isWriteable(false));
                        }
                    }

                    break;

                case ClientStateItem.VBA_CAN_ADD_NEW_DETAIL_MEMBERS_PARENT_CHILD:

                    if (_t != null)
                    {
                        if (!(_t is SupplementalTable))
                        {
                            retVal = false;
                        }
                        else if (_selectedRange.Count > 1)
                        {
                            retVal = false;
                        }
                        else
                        {
                            SupplementalTable suppTable = (SupplementalTable)_t;

                            if (!suppTable.isWriteable(false))
                            {
                                retVal = false;
                                break;
                            }

                            // The parent-child form also needs the table to already have detail
                            // members.
                            retVal = suppTable.isDetailDimensionNonTotalCoord(_vcoord) && suppTable.isNewlyAddedMember(_vcoord) && suppTable.hasDetailMembers();
                        }
                    }

                    break;

                // This is the same test as the parent-child case, but without the single-cell
                // selection limit.
                case ClientStateItem.VBA_CAN_ADD_NEW_DETAIL_MEMBERS_FIRST:

                    if (_t != null)
                    {
                        if (!(_t is SupplementalTable))
                        {
                            retVal = false;
                        }
                        else
                        {
                            SupplementalTable suppTable = (SupplementalTable)_t;

                            if (!suppTable.isWriteable(false))
                            {
                                retVal = false;
                                break;
                            }

                            retVal = suppTable.isDetailDimensionNonTotalCoord(_vcoord) && suppTable.isNewlyAddedMember(_vcoord) && suppTable.hasDetailMembers();
                        }
                    }

                    break;

                case ClientStateItem.VBA_CAN_ADD_NEW_DETAIL_MEMBERS_BY_PASTE:

                    if (_t != null)
                    {
                        if (!(_t is SupplementalTable))
                        {
                            retVal = false;
                        }
                        else if (!ExcelRangeHelper.isContiguous(_selectedRange))
                        {
                            retVal = false;
                        }
                        else
                        {

                            SupplementalTable suppTable = (SupplementalTable)_t;

                            if (!suppTable.isWriteable(false))
                            {
                                retVal = false;
                                break;
                            }

                            SupplementalTable.DetailData detailData = new SupplementalTable.DetailData();
                            bool detailDataFound = _bc.dictDetailInfoBySuppTableID.TryGetValue(suppTable.id, out detailData);

                            int numMeasures = 0;
                            if (detailDataFound)
                            {
                                Chunk chunk = suppTable.getExistingChunk(Chunk.ChunkType.TABLE_DATA);
                                if (chunk != null)
                                {
                                    // The number of measures is the second dimension of the data
                                    // chunk's value array. A missing data chunk counts as zero
                                    // measures.
                                    numMeasures = ((object[,])chunk.value).GetLength(1);
                                }

                                // Stored detail data must still be current and must have the same
                                // measure count as the chunk. For example, 3 stored measures
                                // against a 4-column data chunk disables pasting.
                                if (!detailData.measureVersion.current)
                                {
                                    retVal = false;
                                }
                                else if (detailData.numMeasures != numMeasures)
                                {
                                    retVal = false;
                                }
                                else
                                {
                                    retVal = (suppTable.isDetailDimensionNonTotalCoord(_vcoord) && suppTable.isNewlyAddedMember(_vcoord) && suppTable.hasDetailMembers());
                                }
                            }
                        }
                    }
                    break;

                case ClientStateItem.VBA_SUPPLEMENTAL_FILTER_ADD:

                    if (_t != null && !(_t is SupplementalTable))
                    {
                        retVal = true;
                    }

                    break;

                case ClientStateItem.VBA_SUPPLEMENTAL_FILTER_REMOVE:

                    // Removal is offered only when the query has an applied data filter that is
                    // not an empty string.
                    if (_t != null && (!(_t is SupplementalTable)) && _q.appliedDataFilter != null)
                    {
                        retVal = (_q.appliedDataFilter.CompareTo(String.Empty) == 0) ? false : true;
                    }

                    break;

                case ClientStateItem.VBA_CP_RANK_ENABLE:

                     if (_t != null && (!(_t is SupplementalTable)))
                     {
                         retVal = true;
                     }
                    break;

                case ClientStateItem.VBA_CP_RANK_SHOW_FIRST:
                case ClientStateItem.VBA_CP_RANK_SHOW_LAST:

                     if (_t != null && (!(_t is SupplementalTable)))
                     {
                         // Show-first and show-last need an active rank on the query, while
                         // enabling rank does not.
                         retVal = !(_q.activeRank == null);
                     }
                    break;

                default:
                    retVal = false;
                    break;

            }


            return retVal;

        }
    
        /// <summary>
        /// get menu label based on client item (eg. the suppplemental group name or the supplemental provider name)
        /// </summary>
        /// <param name="clientStateItem">client item to check</param>
        /// <returns>null if item is not found; label otherwise</returns>
        public string getLabel(ClientStateItem clientStateItem)
        {
            // Returns a caption or null. The supplemental add items use the member type name of
            // the current supplemental table, or the cached label when the view is not
            // supplemental. The provider item follows the same pattern. Resolving either label
            // writes it back to the book.
            string label = null;

            SupplementalTable suppTable = null;

            if (_t != null && _t is SupplementalTable)
            {
                suppTable = (SupplementalTable)_t;
            }

            switch (clientStateItem)
            {
                case ClientStateItem.MENU_ITEM_CP_ADD_GROUP_TEXT:
                case ClientStateItem.MENU_ITEM_CP_ADD_ALL_TYPES_TEXT:
                case ClientStateItem.VBA_CP_ADD_DETAIL:
                    
                    if (suppTable == null) {
                        // Without a supplemental table, the label cached from the book at
                        // construction, or updated by an earlier call, is returned directly.
                        return _suppLabel;
                    }

                    label = getSupplementalItemMenuText(suppTable);
                    
                    break;

                case ClientStateItem.MENU_ITEM_CP_ADD_PROVIDER_TEXT:

                    if (suppTable != null)
                    {
                        // The provider name depends only on whether the supplemental table reports
                        // isHCM.
                        label = getProviderName(suppTable.isHCM());
                    }
                    else
                    {
                        label = _suppProviderLabel;
                    }
                    break;

                case ClientStateItem.VBA_FORM_DRILLDOWN:
                    
                    // The check-in caption applies only to an offline book viewed outside a
                    // supplemental table. In every other state this item's label is null.
                    if ((suppTable == null) && (_bc != null) && (_bc.book != null) && (_bc.book.offline))
                    {
                            label = _rmT.GetString("FMSMenuItemCheckInForm");
                    }

                    break;

                default:
                    
                    return null;
            }

            return label;

        }

        /// <summary>
        /// The isHCM branch uses the constant text directly, while the generic branch uses the
        /// constant as a resource key into the translated strings.
        /// </summary>
        private string getProviderName(bool isHCM)
        {
            
            string shortLabelName = string.Empty;
          
            if (isHCM)
            {
                shortLabelName = Constants.FMSMenuItemHCM;
               }
           
            else 
                shortLabelName = _rmT.GetString(Constants.FMSMenuItemGenericGroupName);
            
            // The chosen name is stored on the book, so later instances start with it as their
            // provider label.
            _bc.book.suppProviderLabel = shortLabelName;
            
            return shortLabelName;
        }

        /// <summary>
        /// Member type names are fetched from the supplemental data provider once, for the table's
        /// detail hierarchy, and then kept on the table. Only the first name is used as the
        /// caption, and it is also copied to the book and to _suppLabel.
        /// </summary>
        private string getSupplementalItemMenuText(SupplementalTable suppTable)
        {
            string[] memberTypeName = suppTable.MemberTypeName;
            
            if ( memberTypeName == null)
            {
                SupplementalDataProviderInterface suppDataProvider = suppTable.getSupplementalDataProviderInterface();
                if (suppDataProvider == null)
                {
                    // With no provider, null is returned and nothing is stored, so the lookup is
                    // tried again on the next call.
                    return null;
                }

                SupplementalDataModelEnvironment modelEnv = suppTable.getSupplementalDataModelEnvironment();
                SupplementalDataUserEnvironment userEnv = suppTable.getSupplementalDataUserEnvironment();
                Hierarchy tHierarchy = suppTable.getHierarchy(suppTable.getDetailHierarchy().dimensionTypeId);
                SupplementalDataHierarchy[] suppHierarchy = { suppTable.getSupplementalDataHierarchy(tHierarchy) };

                memberTypeName = suppDataProvider.getMemberTypeNames(modelEnv, suppHierarchy, userEnv);

                // Storing the fetched names on the table stops later calls from querying the
                // provider again, even when the provider returned null.
                suppTable.MemberTypeName = memberTypeName;

            }

            // A null or empty name list gives null and leaves the cached labels unchanged.
            if (memberTypeName != null && memberTypeName.Length > 0)
            {
                this._bc.book.suppLabel = memberTypeName[0];
                _suppLabel = _bc.book.suppLabel;
                return memberTypeName[0];
            }

            return null;
        }

        /// <summary>
        /// to get button state for the client item
        /// </summary>
        /// <param name="clientItem">client item to check</param>
        /// <returns>ItemButtonState constant</returns>
        public ItemButtonState getButtonState(ClientStateItem clientItem)
        {
            // Starts from the default state. Each branch below can switch an item to disabled or
            // hidden depending on the product state or the open view controllers. Items not listed
            // keep the default.
            ItemButtonState returnState = ItemButtonState.BTN_STATE_DEFAULT;

            if ((clientItem == ClientStateItem.VBA_CP_ADD_GROUP) ||
                (clientItem == ClientStateItem.VBA_CP_ADD_ALL_TYPES) ||
                (clientItem == ClientStateItem.VBA_CP_ADD_PROVIDER) ||
                (clientItem == ClientStateItem.VBA_IN_RANGE_TABLE) ||
                (clientItem == ClientStateItem.VBA_CP_ADD_DETAIL) ||
                (clientItem == ClientStateItem.VBA_CP_ADD_FIRST) ||
                (clientItem == ClientStateItem.VBA_CP_ADD_ALL))
            {
                ProductState productState = getProductState();

                // For the supplemental add items, only the two functional states change anything.
                // A missing controller hides the item, and any open supplemental table view
                // disables it. Other states keep the default.
                if (productState == FMSConstants.OFFLINE_FUNCTIONAL || productState == FMSConstants.FUNCTIONAL)
                {
                    if (_bc == null)
                    {
                        returnState = ItemButtonState.BTN_STATE_HIDDEN;
                    }
                    else
                    {
                        if (_bc.viewControllers != null && _bc.viewControllers.Length > 0)
                        {
                            foreach (ViewController vc in _bc.viewControllers)
                            {
                                if (vc is TableController && vc.view is SupplementalTable)
                                {
                                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else if (clientItem == ClientStateItem.MENU_ITEM_CP_ADD_CALC_DIM)
            {
                ProductState productState = getProductState();

                // Calculated dimensions, showing all detail members and dimension filtering all
                // follow one rule: they are disabled in FUNCTIONAL or OFFLINE_FUNCTIONAL and
                // hidden in every other state.
                if (productState == FMSConstants.FUNCTIONAL || productState == FMSConstants.OFFLINE_FUNCTIONAL)
                {
                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                }
                else
                {
                    returnState = ItemButtonState.BTN_STATE_HIDDEN;
                }
            }
            else if (clientItem == ClientStateItem.MENU_ITEM_CP_SHOW_ALL_DETAIL_MEMBERS)
            {
                ProductState productState = getProductState();

                if (productState == FMSConstants.FUNCTIONAL || productState == FMSConstants.OFFLINE_FUNCTIONAL)
                {
                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                }
                else
                {
                    returnState = ItemButtonState.BTN_STATE_HIDDEN;
                }
            }
            else if (clientItem == ClientStateItem.MENU_ITEM_CP_ADD_DIM_FILTER_BY)
            {
                ProductState productState = getProductState();

                if (productState == FMSConstants.FUNCTIONAL || productState == FMSConstants.OFFLINE_FUNCTIONAL)
                {
                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                }
                else
                {
                    returnState = ItemButtonState.BTN_STATE_HIDDEN;
                }
            }
            else if (clientItem == ClientStateItem.VBA_YESOFFLINE || clientItem == ClientStateItem.VBA_ISPROTECTABLE ||
                     clientItem == ClientStateItem.VBA_ISUNPROTECTABLE || clientItem == ClientStateItem.VBA_HAS_AUDIT_AVAILABLE)
            {
                ProductState productState = getProductState();

                // These four items are visible only in FUNCTIONAL, which matches the FUNCTIONAL
                // requirement in their isCoordinateOk cases.
                if (productState == FMSConstants.FUNCTIONAL)
                {
                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                }
                else
                {
                    returnState = ItemButtonState.BTN_STATE_HIDDEN;
                }
            }
            else if (clientItem == ClientStateItem.VBA_NOOFFLINE)
            {
                ProductState productState = getProductState();

                // The offline-only item is visible in OFFLINE_FUNCTIONAL and PROTECT_FUNCTIONAL,
                // the two states that isCoordinateOk accepts for it.
                if ((productState == FMSConstants.OFFLINE_FUNCTIONAL) || (productState == FMSConstants.PROTECT_FUNCTIONAL))
                {
                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                }
                else
                {
                    returnState = ItemButtonState.BTN_STATE_HIDDEN;
                }
            }
            else if (clientItem == ClientStateItem.VBA_FUNCTIONAL_STATE)
            {
                ProductState productState = getProductState();

                // These are the four states that the functional-state case in isCoordinateOk
                // treats as functional. All others hide the item.
                if ((productState == FMSConstants.OFFLINE_FUNCTIONAL) || (productState == FMSConstants.SAFE_VISIBILITY) ||
                    (productState == FMSConstants.FUNCTIONAL) || (productState == FMSConstants.READ_ONLY_FUNCTIONAL))
                {
                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                }
                else
                {
                    returnState = ItemButtonState.BTN_STATE_HIDDEN;
                }
            }
            else if (clientItem == ClientStateItem.VBA_GROUP_RC_ALL ||
                     clientItem == ClientStateItem.VBA_TOP_BOTTOM_RC_ALL ||
                     clientItem == ClientStateItem.VBA_START_EXPANDED_RC_ALL ||
                     clientItem == ClientStateItem.VBA_WIDTH_RC_ALL)
            {
                if (_bc != null)
                {
                    if (_bc.viewControllers != null && _bc.viewControllers.Length > 0)
                    {
                        foreach (ViewController vc in _bc.viewControllers)
                        {
                            // The row and column items become disabled as soon as any
                            // non-supplemental table controller exists. Otherwise they keep the
                            // default.
                            if (vc is TableController && !(vc.view is SupplementalTable))
                            {
                                returnState = ItemButtonState.BTN_STATE_DISABLED;
                                break;
                            }
                        }
                    }
                }
            }
            else if (clientItem == ClientStateItem.VBA_CP_RANK_ENABLE)
            {
                if (_bc != null)
                {
                    if (_bc.viewControllers != null && _bc.viewControllers.Length > 0)
                    {
                        foreach (ViewController vc in _bc.viewControllers)
                        {
                            if (vc is TableController && !(vc.view is SupplementalTable))
                            {
                                Table tempt = (Table)vc.view;
                                // Enabling rank is disabled when any non-supplemental table has no
                                // active rank, while show-first is disabled when any table has
                                // one. Both stop at the first match.
                                if (tempt.getQuery().activeRank == null)
                                {
                                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else if (clientItem == ClientStateItem.VBA_CP_RANK_SHOW_FIRST)
            {
                if (_bc != null)
                {
                    if (_bc.viewControllers != null && _bc.viewControllers.Length > 0)
                    {
                        foreach (ViewController vc in _bc.viewControllers)
                        {
                            if (vc is TableController && !(vc.view is SupplementalTable))
                            {
                                Table tempt = (Table)vc.view;
                                if (tempt.getQuery().activeRank != null)
                                {
                                    returnState = ItemButtonState.BTN_STATE_DISABLED;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return returnState;
        }


        /// <summary>
        /// to check if the coordinate can execute hold operation
        /// </summary>
        /// <returns>true if the coordinate is holdable, false if not</returns>
        public bool isCoordinateOkHoldable()
        {
            // This applies the same base conditions as unhold. It requires the table's holdable
            // check, and then that the cell is not already held at the level that the state
            // governs.
            if ((_t != null) && (_q != null) && (_q.cube != null) && !(_t is SupplementalTable) && (!_t.readOnly) && (_cellType == CellType.ValueCell) && !_offline)
            {
                if ((_productState == FMSConstants.FUNCTIONAL) || (_productState == FMSConstants.OFFLINE_FUNCTIONAL))
                {
                    if (_t.menuIsHoldableCell(_vcoord))
                    {
                        bool offlineHold = (_productState == FMSConstants.OFFLINE_FUNCTIONAL);
                        // In OFFLINE_FUNCTIONAL, only the formset hold matters. Otherwise neither
                        // a form hold nor a formset hold may be present.
                        if ((offlineHold && !_t.isFormsetHeld(_vcoord)) ||
                            (!offlineHold && !_t.isFormHeld(_vcoord) && !_t.isFormsetHeld(_vcoord)))
                        {
                            return true;
                        }
                    }
                }
            }

            return 	false;
        }

        /// <summary>
        /// to check if the coordinate can e reallocatable
        /// </summary>
        /// <returns>true if the coordiante is reallocatable, false if not</returns>
        public bool isCoordinateOkReallocatable()
        {
            if ((_t != null) && (!(_t is SupplementalTable)))
            {
                // The table alone decides whether the cell can be reallocated. Supplemental tables
                // and a missing table give false.
                return _t.isCellReallocatable(_vcoord);
            }
            return 	false;
        }

        /// <summary>
        /// cache helper class
        /// </summary>
        public partial class ClientStateCache
        {
            /// <summary>
            /// constructor
            /// initialize the cache and members
            /// </summary>
            /// <param name="range">cubic range (e.g: can have multiple, disconnected cell areas in the range</param>
            /// <param name="table">table object (e.g: olap table)</param>
            public ClientStateCache(Range range, Table table)
            {
                // The range and table are only stored here. No scan runs until one of the two
                // properties is read.
                _range = range;
                _table = table;
            }

            /// <summary>
            /// to determine if the whole cubic range is spreadable
            /// </summary>
            /// <returns>true if the range is spreadable, false if not</returns>
            public bool rangeSpreadable
            {
                get
                {
                    // Each property scans at most once. The checked flag is set even when the scan
                    // returns early, so later reads return whatever value is already stored.
                    if (_rangeSpreadChecked == false)
                    {
                        scanRangeCrossingsForSpread(_range, _table);
                        _rangeSpreadChecked = true;
                    }
                    return _rangeSpreadable;
                }
            }

            /// <summary>
            /// to determine if the whole cubic range is adjustable
            /// </summary>
            /// <returns>true if the range is adjustable, false if not</returns>
            public bool rangeAdjustable
            {
                get
                {
                    if (_rangeAdjustChecked == false)
                    {
                        scanRangeCrossingsForAdjust(_range, _table);
                        _rangeAdjustChecked = true;
                    }
                    return _rangeAdjustable;
                }
            }

            /// <summary>
            /// apply is spreadable functionality for all cells in the selected cubic range
            /// </summary>
            /// <param name="range">cubic range (e.g: can have multiple, disconnected cell areas in the range)</param>
            /// <param name="table">table object (e.g: olap table)</param>
            private void scanRangeCrossingsForSpread(Range range, Table table)
            {
                // A null range, or a range without areas, returns without assigning a result. This
                // leaves the stored answer as it was.
                if (range == null)
                {
                    return;
                }

                if (range.Areas == null)
                {
                    return;
                }

                Com.Sas.Ses.OfficeIntegration.View.DataChunk dataChunk = table.getDataChunk();

                // Collect ViewCoordinates for cube data in the cubic range.
                //
                ExcelRangeHelper rangeHelper = new ExcelRangeHelper(range);
                // The cells of the range are walked one at a time, and the first cell that fails
                // ends the scan with false.
                foreach (ExcelRangeWrapper cw in rangeHelper.Cells(1, true))
                {
                    ExcelCoordinate ecoord = cw.ecoord;
                    ViewCoordinate vcoord = ecoord.toViewCoordinate(table);

                    // Check whether coordinate is inside table data area.
                    //
                    DataChunkCoordinate dcoord = vcoord.toDataChunkCoordinate((DataChunk)dataChunk);
                    // Every selected cell must map into the table's data chunk. A single label or
                    // blank cell makes the whole range not spreadable.
                    if (dcoord.isValid() == false)
                    {
                        _rangeSpreadable = false;
                        return;
                    }
                    // Check cell writeability
                    //
                    Com.Sas.Ses.OfficeIntegration.Model.Constants.MemberWriteability mw = table.getCellWriteability(vcoord);
                    // A cell whose writeability is WRITEABLE_MUST blocks spreading. Every other
                    // writeability value is accepted.
                    if (mw == Com.Sas.Ses.OfficeIntegration.Model.Constants.MemberWriteability.WRITEABLE_MUST)
                    {
                        _rangeSpreadable = false;
                        return;
                    }
                }
                // This is reached only when every cell passed, including when the helper yields no
                // cells at all.
                _rangeSpreadable = true;
                return;
            }

            /// <summary>
            /// apply is adjustable functionality for all cells in the selected cubic range 
            /// </summary>
            /// <param name="range">cubic range (e.g: can have multiple, disconnected cell areas in the range)</param>
            /// <param name="table">table object (e.g: olap table)</param>
            private void scanRangeCrossingsForAdjust(Range range, Table table)
            {
                if (range == null)
                {
                    return;
                }

                if (range.Areas == null)
                {
                    return;
                }

                Com.Sas.Ses.OfficeIntegration.View.DataChunk dataChunk = table.getDataChunk();

                // Collect ViewCoordinates for cube data in the cubic range.
                //
                ExcelRangeHelper rangeHelper = new ExcelRangeHelper(range);
                foreach (ExcelRangeWrapper cw in rangeHelper.Cells(1, true))
                {
                    ExcelCoordinate ecoord = cw.ecoord;
                    ViewCoordinate vcoord = ecoord.toViewCoordinate(table);

                    // Check whether coordinate is inside table data area.
                    //
                    DataChunkCoordinate dcoord = vcoord.toDataChunkCoordinate((DataChunk)dataChunk);
                    // The adjust scan applies the same data-area rule as the spread scan, plus a
                    // protected-cell test.
                    if (dcoord.isValid() == false)
                    {
                        _rangeAdjustable = false;
                        return;
                    }

                    // Check if cell is protected
                    //
                    if (table.isProtectedCell(vcoord))
                    {
                        _rangeAdjustable = false;
                        return;
                    }

                    // Check cell writeability
                    //
                    Com.Sas.Ses.OfficeIntegration.Model.Constants.MemberWriteability mw = table.getCellWriteability(vcoord);
                    // Only ADJUSTABLE writeability passes. WRITEABLE_MUST and every other value
                    // end the scan with false.
                    if (mw == Com.Sas.Ses.OfficeIntegration.Model.Constants.MemberWriteability.WRITEABLE_MUST ||
                        mw != Com.Sas.Ses.OfficeIntegration.Model.Constants.MemberWriteability.ADJUSTABLE)
                    {
                        _rangeAdjustable = false;
                        return;
                    }
                }
                // True means every enumerated cell lies in the data area, is unprotected and is
                // ADJUSTABLE.
                _rangeAdjustable = true;
                return;
            }
        }
    }
}
