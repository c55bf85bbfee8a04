/*
 * Decides, for one Excel selection, which add-in menu items are enabled, how their buttons render
 * and what labels they carry. The constructor takes a snapshot once. The snapshot holds the
 * offline flag, the drill-to-detail logon and a ProductState derived from the user's budget and
 * protection or visibility maps. When the active cell lies in a table, it also holds the table,
 * its query, the view coordinate and a CellType. isCoordinateOk, getButtonState, getLabel and
 * getFMConnectionState answer from that snapshot without refreshing it. Range-wide spread, adjust
 * and reallocate checks run lazily through the nested ClientStateCache and are kept for the
 * instance's life.
 */
#region Using Directives
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using FMExcelService = Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using static Com.Sas.Ses.OfficeIntegration.Model.Constants;
using Com.Sas.Ses.OfficeIntegration.View;
using ChunkType = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using SAS.Shared.MSOffice;
using ViewConstants = Com.Sas.Ses.OfficeIntegration.View.Constants;
using XlW = Microsoft.Office.Interop.Excel;
using Font = System.Drawing.Font;
using Range = Microsoft.Office.Interop.Excel.Range;
using System;
using System.Collections.Generic;
using System.Resources;
#endregion Using Directives

namespace PririTor
{
	/// <summary>
	/// This class is used to store data about a coordinate and a connection state.
	///
	/// It's used by the clientState interface.
	/// </summary>
	public class ClientState : SolutionsClientState, ConnectionStateInterface
	{
		#region Private Member Variables

		// Check if we are in an offline mode
		private bool _offline;
		/// <summary>
		/// Set in the constructor when the BookController reports isLoggedOnDetails. While logged
		/// on, it makes getFMConnectionState report LOGGEDON_DISABLE_MENUES ahead of every other
		/// check.
		/// </summary>
		private bool _isLoggedOnDrillToDetail;

		// Get the actual page, chunk and index from the xl cell.
		private ViewCoordinate _vcoord;
		/// <summary>
		/// Null when the constructor received no BookController.
		/// </summary>
		private BookController _bc = null;
		/// <summary>
		/// Kept so that RepeatSpread can re-resolve the controller after construction and
		/// TableSupplementalDetail can compare the cell's row against view bounds.
		/// </summary>
		private ExcelCoordinate _ecoord;
		/// <summary>
		/// _t and _q are set together, and only when the active cell maps to a TableController
		/// whose view is non-null. Otherwise both stay null, and the table-dependent items that
		/// test them resolve to false.
		/// </summary>
		private Table _t = null;
		private Query _q = null;
		private CellType _cellType;
		/// <summary>
		/// Holds the chunk type found for the cell, or keeps the default zero value when no table
		/// was resolved. The drill, expand and collapse items compare it with ROW_HEADER and
		/// COL_HEADER.
		/// </summary>
		private ChunkType _chunkType = 0;
		/// <summary>
		/// Fixed in the constructor. getProductState returns it unchanged, and getButtonState and
		/// several isCoordinateOk cases branch on it.
		/// </summary>
		private ProductState _productState;
		/// <summary>
		/// Static, so the translation resources are loaded by the first instance built and shared
		/// by every later one.
		/// </summary>
		private static ResourceManager _rmT = null;
		/// <summary>
		/// Both labels are copied from the book at construction. getLabel falls back to them when
		/// the current table is not a SupplementalTable.
		/// </summary>
		private string _suppLabel = null;
		private string _suppProviderLabel = null;
		/// <summary>
		/// The Excel selection passed in. Its Count separates single-cell from multi-cell
		/// selections, and the lazy range scans walk it.
		/// </summary>
		private Range _selectedRange;

		/// <summary>
		/// Created on the first range query and then reused, so the range passed first fixes what
		/// all three range checks see.
		/// </summary>
		private ClientStateCache _clientStateCache = null;
		#endregion Private Member Variables

		#region Public Constructors
		/// <summary>
		/// Construct a ClientState class based for a coordinate.
		/// </summary>
		/// <param name="bc">BookController</param>
		/// <param name="ecoord">ExcelCoordinate</param>
		/// <param name="selectedRange">Current selected range</param>
		public ClientState(SolutionsConnectionInterface sci, BookController bc, ExcelCoordinate ecoord, Range selectedRange, Boolean fmsInstalled)
			: base(sci)
		{
			// The resource manager is created only once because the field is static; later
			// constructors skip this block.
			if (_rmT == null)
			{
				_rmT =
					new ResourceManager("PririTor.Translate", this.GetType().Assembly);
			}
			_bc = bc;
			_ecoord = ecoord;

			_offline = false;
			_selectedRange = selectedRange;

			// The offline flag comes from the book's server provider. Without a controller, book
			// or provider it stays false.
			if (bc != null &&
				 bc.book != null)
			{
				if (bc.book.serverProvider != null)
				{
					_offline = bc.book.serverProvider.isOffline();
				}
			}

			// Defaults to OtherCell. It changes only when the cell is resolved inside a
			// TableController's table further down.
			_cellType = CellType.OtherCell;
			if ((bc != null) && (bc.book != null))
			{
				_suppLabel = _bc.book.suppLabel;
				_suppProviderLabel = _bc.book.suppProviderLabel;
			}

			if (bc != null)
			{
				if (bc.isLoggedOnDetails)
				{
					_isLoggedOnDrillToDetail = true;
				}
			}


			// COM_DISABLED is the starting state, and the checks below override it in order, so
			// later assignments win. For example, a budget in create mode first gives
			// OFFLINE_CREATE, and a protection map in create mode then replaces it with
			// OFFLINE_PROTECTION_CREATE. A visibility map in create mode is checked last and would
			// replace that too.
			_productState = ProductState.COM_DISABLED;

			// This condition is equivalent to fmsInstalled || _offline. Only this branch resolves
			// the table, query and cell type, so in the else branch _t, _q and _vcoord stay null
			// and the cell type stays OtherCell.
			if (fmsInstalled || (!fmsInstalled && _offline))
			{
				if (bc != null)
				{
					if (bc.book != null)
					{
						// A user with a budget yields OFFLINE_CREATE or OFFLINE_MODIFY, depending
						// on whether the budget is in create mode.
						if (bc.user != null &&
							 bc.user.budget != null)
						{
							if (bc.user.budget.isModeCreate())
								_productState = ProductState.OFFLINE_CREATE;
							else
								_productState = ProductState.OFFLINE_MODIFY;
						}

						// UPLOAD_READ_ONLY applies only when no budget set a state and the book is
						// read-only. It never displaces OFFLINE_CREATE or OFFLINE_MODIFY.
						if (_productState == ProductState.COM_DISABLED && bc.book.readOnly)
						{
							_productState = ProductState.UPLOAD_READ_ONLY;
						}

						// The protection and visibility checks run regardless of the earlier
						// results and overwrite them whenever their map is in create mode.
						if ((bc.user != null) && (bc.user.protectionMap != null))
						{
							if (bc.user.protectionMap.mode.Equals(ViewConstants.FMSConstantFormatProtectionMapModeCreate))
							{
								_productState = ProductState.OFFLINE_PROTECTION_CREATE;
							}
						}

						if ((bc.user != null) && (bc.user.visibilityMap != null))
						{
							if (bc.user.visibilityMap.mode.Equals(ViewConstants.FMSConstantFormatProtectionMapModeCreate))
							{
								_productState = ProductState.OFFLINE_VISIBILITY_CREATE;
							}
						}
					}

					ViewController vc;
					// The using block disposes the active sheet wrapper; only the controller it
					// yields is kept.
					using (ExcelTypeWrapper<XlW.Worksheet> tsheet = bc.workbook.eoa_ActiveSheet())
					{
						Worksheet activeSheet = tsheet.excelObject;
						vc = bc.getController(ecoord, activeSheet);
					}

					// Only a TableController's view is treated as a Table. Any other controller
					// leaves the table fields unset.
					if (vc != null &&
						 vc is TableController)
					{
						ViewCoordinate vcoord = ecoord.toViewCoordinate(vc);
						TableController tc = (TableController)vc;
						Table tempt = (Table)vc.view;
						if (tempt != null)
						{
							_t = tempt;
							_q = tempt.getQuery();
							_vcoord = vcoord;

							// getCellType reports the chunk type through its out parameter, so the
							// cell type and chunk type come from the same chunk lookup.
							ChunkType chunkType = ChunkType.NONE;
							_cellType = getCellType(tempt, vcoord, out chunkType);
							_chunkType = chunkType;
						}
					}
				}
			}
			else
			{
				// Here FMS is not installed and the book is online, so only the map modes matter.
				// A non-null protection map is decisive, and the visibility map is examined only
				// when there is no protection map.
				if (bc != null &&
					 bc.user != null)
				{
					if (bc.user.protectionMap != null)
					{
						if (bc.user.protectionMap.mode.Equals("create"))
						{
							_productState = ProductState.OFFLINE_PROTECTION_CREATE;
							return;
						}
					}
					else if (bc.user.visibilityMap != null)
					{
						if (bc.user.visibilityMap.mode.Equals("create"))
						{
							_productState = ProductState.OFFLINE_VISIBILITY_CREATE;
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns whether or not the user wants to hide the prompt to set the
		/// version to Excel 2007 or 2010.
		/// If this setting is not set in the registory it defaults to false.
		/// If this setting is not a bool in the registory it defaults to false.
		/// </summary>
		/// <returns>True or False</returns>
		public bool shouldHideVersionDialog()
		{
			// Excel 2003 always hides the dialog, so the registry is not consulted for it.
			if (OfficeEnvironment.Excel.Version == OfficeVersion.Excel2003)
				return true; // Weird, .NET doesn't save workbooks as .xlsx, so do not display.
					//1.x	NOT SUPPORTED
					//2.x	NOT SUPPORTED
					//3.x	NOT SUPPORTED
					//4.x	NOT SUPPORTED
					//5.x	NOT SUPPORTED
					//6.x	NOT SUPPORTED
					//7.x	NOT SUPPORTED
					//8.x	NOT SUPPORTED
					//9.x	NOT SUPPORTED
					//10.x	NOT SUPPORTED
					//11.x	Excel 2003 (NOT SAVED TO .xlsx)
					//12.x	Excel 2007
					//13.x	Excel 2010

			Boolean hide = false;
			// A missing registry value leaves hide false.
			object val = FMSRegistryAccess.getValue("HideSaveTemplateVersionDialog");
			if (val != null)
			{
				string hideStr = (string)val;
				try
				{
					// Boolean.Parse accepts "True" or "False" in any letter case, with surrounding
					// whitespace. Any other text throws, which is logged and leaves hide false.
					hide = Boolean.Parse(hideStr);
				}
				catch (Exception)
				{
					Global.DebugMessage("HideSaveTemplateVersionDialog is corrupted in the registry", Global.DebugMessageLevel.LEVEL_0);
				}
			}
			return hide;
		}
		/// <summary>
		/// This checks that the version of Excel is 2007 or higher
		/// </summary>
		public bool isOffice2007OrNewer()
		{
			// Only the Excel 2003 version value returns false; every other version value returns
			// true.
			if (OfficeEnvironment.Excel.Version == OfficeVersion.Excel2003)
				return false;
			return true;
		}

		#endregion Public Constructors

		#region Private Methods

		/// <summary>
		/// Determine the type of cell the coordinate points to in the table.
		/// </summary>
		/// <param name="tempt">The active Table on the worksheet.</param>
		/// <param name="vcoord">The current coordinate.</param>
		private static CellType getCellType(Table tempt,
			ViewCoordinate vcoord, out ChunkType chunkType)
		{
			// Maps the cell's chunk to a CellType and returns the chunk type through the out
			// parameter. chunkType stays NONE when no chunk covers the coordinate.
			CellType cellType;
			chunkType = ChunkType.NONE;

			Chunk chunk = tempt.getChunk(vcoord);

			if (chunk != null)
			{
				chunkType = chunk.type;
				// Row axis, row header, column header and slicer chunks all count as header cells.
				// Data chunks are value cells, which most editing items require.
				switch (chunk.type)
				{
					case ChunkType.ROWAXIS:
					case ChunkType.ROW_HEADER:
						cellType = CellType.HeaderCell;
						break;
					case ChunkType.COL_HEADER:
						cellType = CellType.HeaderCell;
						break;
					case ChunkType.SLICER:
						cellType = CellType.HeaderCell;
						break;
					case ChunkType.DATA:
						cellType = CellType.ValueCell;
						break;
					case ChunkType.ACTIVE_PATH:
						cellType = CellType.DrillPathCell;
						break;
					case ChunkType.FILTER:
						cellType = CellType.FilterCell;
						break;
					case ChunkType.RANK:
						cellType = CellType.RankCell;
						break;
					// A NONE chunk gives BlankCell, whereas a missing chunk gives OtherCell. Only
					// OtherCell fails the items that test for it.
					case ChunkType.NONE:
						cellType = CellType.BlankCell;
						break;
					// Expand, DMA, prompt and hidden chunks share OtherSupplementalCell. Chunk
					// types not listed fall to OtherCell.
					case ChunkType.EXPAND:
					case ChunkType.DMA:
					case ChunkType.PROMPT:
					case ChunkType.HIDDEN:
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
			return cellType;
		}

		/// <summary>
		/// The three range checks share one cache, built from the range and table of whichever
		/// check is called first. Later calls reuse the range stored in that cache rather than
		/// their argument.
		/// </summary>
		private bool isRangeSpreadable(Range range)
		{
			if (_clientStateCache == null)
			{
				_clientStateCache = new ClientStateCache(range, _t);
			}
			return _clientStateCache.rangeSpreadable;
		}

		private bool isRangeAdjustable(Range range)
		{
			if (_clientStateCache == null)
			{
				_clientStateCache = new ClientStateCache(range, _t);
			}
			return _clientStateCache.rangeAdjustable;
		}

		private bool isRangeReallocatable(Range range)
		{
			if (_clientStateCache == null)
			{
				_clientStateCache = new ClientStateCache(range, _t);
			}
			return _clientStateCache.rangeReallocatable;
		}
		#endregion Private Methods

		#region Public ConnectionStateInterface Member Functions

		/// <summary>
		/// This will tell us which menu items will be enabled or disabled in the Add in.
		/// </summary>
		public ConnectionState getFMConnectionState()
		{
			// Starts as ERROR, which is also the result when the connection is neither logged on
			// nor offline.
			ConnectionState connectionState = ConnectionState.ERROR;
			if (SCI.isLoggedOn())
			{
				// Drill-to-detail takes priority. The connection is told to disable menus, and the
				// method returns before the offline check.
				if (_isLoggedOnDrillToDetail)
				{
					SCI.setLoggedOnDisableMenus(true);
					return ConnectionState.LOGGEDON_DISABLE_MENUES;
				}

				// Being logged on and offline at the same time is inconsistent, so it is logged
				// and reported as ERROR.
				if (_offline)
				{
					Global.DebugMessage("ClientState is detecting both a logged on and offline state.", Global.DebugMessageLevel.LEVEL_0);
					connectionState = ConnectionState.ERROR;
				}
				else
				{
					connectionState = ConnectionState.LOGGEDON;
				}
			}
			else if (_offline)
			{
				connectionState = ConnectionState.OFFLINE;
			}
			return connectionState;
		}

		/// <summary>
		/// Return an enumerated value telling if the user has 
		/// indicated that he trusts the server.  This is
		/// needed for HCM only.
		/// </summary>
		public TrustedLevel getTrustedLevel()
		{
			// The trust rating is converted by its integer value. A rating whose value is 2
			// becomes the TrustedLevel with value 2, and a number with no matching TrustedLevel
			// member is still returned carrying that number.
			ServerConnection.TrustRating trustRating = SCI.getTrustLevel();
			return (TrustedLevel)Enum.ToObject(typeof(TrustedLevel), (int)trustRating);
		}

		/// <summary>
		/// Evaluate if the custom action can be called from the cell
		/// </summary>
		/// <param name="userData">object received from server configuration (custom action)</param>
		private bool evaluateAction(object userData)
		{
			// Returns false for a null userData or for any object that is not a CustomActionDTO.
			// It is reached only from the CustomActionFile case, which has already checked _t for
			// null.
			bool bRetVal = false;

			if (userData != null && userData is FMExcelService.CustomActionDTO)
			{
				// The first two checks match the action to the table's write mode: a read-only
				// table needs onReadTable, and a writable one needs onWriteTable. For example,
				// onReadTable false on a read-only table returns false at once.
				FMExcelService.CustomActionDTO action = (FMExcelService.CustomActionDTO)userData;

				//Evaluate if the CustomAction's object onReadTable is true or if the Table object's readOnly is false
				//execute or don't execute the Custom action according to the result
				if (!action.onReadTable && _t.readOnly)
				{
					return bRetVal;
				}

				if (!action.onWriteTable && !_t.readOnly)
				{
					return bRetVal;
				}

				// A value cell needs onCells. Without onLabels, any cell other than a value cell
				// is then rejected.
				if (!action.onCells && _cellType == CellType.ValueCell)
				{
					return bRetVal;
				}

				// Unless the action allows labels, it is limited to value cells; the header branch
				// below then rejects rollups when onRollups is false.
				if (!action.onLabels)
				{
					if (_cellType != CellType.ValueCell)
					{
						return bRetVal;
					}
				}

				// A header cell passes only when its member, query hierarchy and query all
				// resolve. A member that has children in the cube's metadata hierarchy is a rollup
				// and also needs onRollups.
				if (_cellType == CellType.HeaderCell)
				{
					Member vcMbr = _t.getMember(_vcoord);
					if (vcMbr == null)
					{
						return bRetVal;
					}

					QueryHierarchy vcQh = _t.getQueryHierarchy(_vcoord);
					if (vcQh == null)
					{
						return bRetVal;
					}

					if (_q == null)
					{
						return bRetVal;
					}

					Boolean vcQhHasChildren = vcQh.getMetaDataHierarchy(_q.cube, _q).hasChildren(vcMbr);

					if (!action.onRollups && vcQhHasChildren)
					{
						return bRetVal;
					}
				}

				// Reached only when every flag that applies to this table and cell allows the
				// action.
				bRetVal = true;
			}
			return bRetVal;
		}

		/// <summary>
		/// This is the method that decides when a menu item will be enabled or disabled.
		/// </summary>
		/// <param name="clientItem">The clientItem enumeration identifier</param>
		/// <returns>bool</returns>
		public bool isCoordinateOk(ClientStateItem clientItem, object userData)
		{
			// ok defaults to false, so any item without a case, and any case whose conditions
			// fail, is disabled.
			bool ok = false;
			bool useAnalysisLevelContext = false;

			switch (clientItem)
			{
				case ClientStateItem.CheckOut:
					if (_bc != null)
					{
						// CheckOut tests the workbook's active cell, not the stored coordinate,
						// with table styles never applied. Both wrappers are disposed after the
						// test.
						using (ExcelTypeWrapper<XlW.Application> tmpExcelApp = _bc.workbook.eoa_Application())
						{
							using (ExcelTypeWrapper<Range> tmpExcelRange = tmpExcelApp.excelObject.eoa_ActiveCell())
							{
								ok = _bc.testTableFormulaCell(tmpExcelRange.excelObject, ViewConstants.ApplyTableStylesSetting.NEVER_APPLY);
							}
						}
					}
					break;
				// Login needs a book that is not read-only and has at least one view.
				case ClientStateItem.Login:
					if (_bc != null &&
						 _bc.book != null &&
						 _bc.book.views != null &&
						 _bc.book.views.Length > 0 &&
						 !_bc.book.readOnly)
					{
						ok = true;
					}
					break;
				case ClientStateItem.CustomActionFile:
					if (_t != null &&
						 !(_t is SupplementalTable))
					{
						ok = evaluateAction(userData);
					}

					break;
				// XlRange rejects multi-cell selections before looking at the cell type.
				case ClientStateItem.XlRange:
					if (_selectedRange.Count > 1)
					{
						ok = false;
					}
					else
					{
						ok = _cellType == CellType.ValueCell;
					}
					break;
				// XlCell is enabled for any cell that resolved to a table chunk, including blank
				// and filter cells. It is disabled only for OtherCell.
				case ClientStateItem.XlCell:
					ok = (_cellType != CellType.OtherCell);
					break;
				// These form navigation items are enabled only outside a table, the opposite of
				// most other items.
				case ClientStateItem.CheckInForm:
				case ClientStateItem.NextForm:
				case ClientStateItem.PreviousForm:
					ok = _cellType == CellType.OtherCell;
					break;
				// The cube loop stops at the first cube with any writeable analysis member. In the
				// protection or visibility map create states, writeable members are not required.
				// The cell must still lie outside a table.
				case ClientStateItem.AssignApprover:
					{
						ProductState pState = getProductState();
						Boolean haveWriteable = false;
						TargetProviderInterface tpi = _bc.book.serverProvider.getTPI();

						Cube[] cubes = _bc.book.getCubes();
						if (cubes != null)
						{
							int[] wmMemberPos = new int[0];
							foreach (Cube cube in cubes)
							{
								wmMemberPos = tpi.getWriteableAnalysisMembers(cube);
								if (wmMemberPos != null &&
									 wmMemberPos.Length > 0)
								{
									haveWriteable = true;
									break;
								}
							}
						}

						if (pState == ProductState.OFFLINE_PROTECTION_CREATE ||
							 pState == ProductState.OFFLINE_VISIBILITY_CREATE)
						{
							haveWriteable = true;
						}

						// The & operator on booleans evaluates both sides, and both must be true.
						ok = (_cellType == CellType.OtherCell & haveWriteable);
						break;
					}
				// CreateFormSupp needs five things: an OlapTable with no attached supplemental
				// tables, and a book that allows form entry forecasting. It also needs a workflow
				// method other than the two assignment methods, with forecasting available.
				// Finally, the query must be untransformed and the cell must lie inside the table.
				case ClientStateItem.CreateFormSupp:
					{
						bool showAnalysisMenus = false;
						List<SupplementalTable> suppAts = null;

						if (!(_t is OlapTable))
						{
							ok = false;
							break;
						}
						suppAts = ((OlapTable)_t).getAttachedSupplementalTables();
						if (suppAts != null &&
							 suppAts.Count > 0)
						{
							ok = false;
							break;
						}

						if (_bc != null && _bc.book != null && _bc.user != null && _bc.user.budget != null)
						{
							showAnalysisMenus = _bc.book.allowFormEntryForecasting;

							// getWorkflowMethod is passed null to get the method without a
							// specific context. Either assignment method turns off the
							// analysis-level context, and with it the item.
							WorkflowMethod assignmentMethod = _bc.user.budget.getWorkflowMethod(null); // Unspecified Context
							if (assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_POWER_USER || assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_USER)
							{
								useAnalysisLevelContext = false;
							}
							else
							{
								useAnalysisLevelContext = _bc.book.isForecastingAvailable;
							}
						}
						// useAnalysisLevelContext stays false when the controller, book, user or
						// budget is missing, which disables the item.
						ok = ((!_q.isTransformed(true) && _cellType != CellType.OtherCell) & showAnalysisMenus & useAnalysisLevelContext);
						break;
					}
				// CreateFormLocal repeats the CreateFormSupp checks without the form entry
				// forecasting flag. It additionally rejects read-only tables.
				case ClientStateItem.CreateFormLocal:
					{
						List<SupplementalTable> suppAts = null;

						if (!(_t is OlapTable))
						{
							ok = false;
							break;
						}
						suppAts = ((OlapTable)_t).getAttachedSupplementalTables();
						if (suppAts != null &&
							 suppAts.Count > 0)
						{
							ok = false;
							break;
						}

						if (_t.readOnly)
						{
							ok = false;
							break;
						}

						if (_bc != null && _bc.book != null && _bc.user != null && _bc.user.budget != null)
						{
							WorkflowMethod assignmentMethod = _bc.user.budget.getWorkflowMethod(null); // Unspecified Context
							if (assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_POWER_USER || assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_USER)
							{
								useAnalysisLevelContext = false;
							}
							else
							{
								useAnalysisLevelContext = _bc.book.isForecastingAvailable;
							}
						}
						ok = ((!_q.isTransformed(true) && _cellType != CellType.OtherCell) & useAnalysisLevelContext);
						break;
					}
				// For ViewForm, a missing user or budget counts as WorkflowMethod.NONE, so only
				// the book's read-only flag can then block the item.
				case ClientStateItem.ViewForm:
					{
						bool allowMenuItem = true;
						List<SupplementalTable> suppAts = null;

						if (!(_t is OlapTable))
						{
							ok = false;
							break;
						}
						suppAts = ((OlapTable)_t).getAttachedSupplementalTables();
						if (suppAts != null &&
							 suppAts.Count > 0)
						{
							ok = false;
							break;
						}

						if (_t.readOnly)
						{
							ok = false;
							break;
						}

						if (_bc != null && _bc.book != null)
						{
							WorkflowMethod assignmentMethod = (_bc.user != null && _bc.user.budget != null) ? _bc.user.budget.getWorkflowMethod(null) : WorkflowMethod.NONE; // Unspecified Context
							if (_bc.book.readOnly)
							{
								allowMenuItem = false;
							}
							else if (assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_POWER_USER || assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_USER)
							{
								allowMenuItem = false;
							}
						}
						ok = (_cellType != CellType.OtherCell & allowMenuItem);
						break;
					}
				// These items need only a cell that resolved into a table chunk.
				case ClientStateItem.NodeList:
				case ClientStateItem.CubeName:
				case ClientStateItem.UseNodeDisplayLabels:
				case ClientStateItem.SelectQuery:
				case ClientStateItem.UploadAndSave:
				case ClientStateItem.UploadAndClose:
					ok = (_cellType != CellType.OtherCell);
					break;
				// These items are enabled for any resolved cell of a non-supplemental table. On a
				// supplemental table, ok stays false.
				case ClientStateItem.SendBackForm:
				case ClientStateItem.UpdateEditor:
				case ClientStateItem.UpdateOwner:
				case ClientStateItem.CheckForm:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = (_cellType != CellType.OtherCell);
						}
					}

					break;
				// NewForm needs a header cell of a non-supplemental table.
				case ClientStateItem.NewForm:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = _cellType == CellType.HeaderCell;
						}
					}
					break;
				case ClientStateItem.MoreLess:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							if (_q != null &&
								 _q.cube != null)
							{
								ok = _t.checkUnfilterMembersEnabled(_vcoord);
							}
						}
					}
					break;
				// Drill, expand and collapse items require a row or column header chunk before the
				// table is asked. A ROWAXIS or SLICER cell does not qualify, even though its
				// CellType is HeaderCell.
				case ClientStateItem.DrillDown:
					if (_t != null)
					{
						if (_chunkType == ChunkType.ROW_HEADER ||
							 _chunkType == ChunkType.COL_HEADER)
						{
							ok = _t.checkDrillDownEnabled(_vcoord);
						}
					}
					break;
				case ClientStateItem.DrillUp:
					if (_t != null)
					{
						if (_chunkType == ChunkType.ROW_HEADER ||
							 _chunkType == ChunkType.COL_HEADER)
						{
							ok = _t.checkDrillUpEnabled(_vcoord);
						}
					}
					break;
				case ClientStateItem.Expand:
				case ClientStateItem.PromptExpand:
					if (_t != null)
					{
						if (_chunkType == ChunkType.ROW_HEADER ||
							 _chunkType == ChunkType.COL_HEADER)
						{
							ok = _t.checkExpandEnabled(_vcoord);
						}
					}
					break;
				case ClientStateItem.Collapse:
					if (_t != null)
					{
						if (_chunkType == ChunkType.ROW_HEADER ||
							 _chunkType == ChunkType.COL_HEADER)
						{
							ok = _t.checkCollapseEnabled(_vcoord);
						}
					}
					break;
				case ClientStateItem.Hide:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = _t.checkHideEnabled(_vcoord);
						}
					}
					break;
				case ClientStateItem.ValueCell:
					ok = _cellType == CellType.ValueCell;
					break;
				// ViewProtected first requires a writable non-supplemental table with a cube, a
				// value cell, the OFFLINE_MODIFY state and an online connection. Only then does
				// the table decide whether the cell is protectable.
				case ClientStateItem.ViewProtected:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							if (!_t.readOnly)
							{
								if (_q != null && _q.cube != null)
								{
									if (_cellType == CellType.ValueCell &&
										 _productState == ProductState.OFFLINE_MODIFY)
									{
										if (!_offline)
										{
											ok = _cellType == CellType.ValueCell && _t.menuIsProtectableCell(_vcoord);
										}
									}
								}
							}
						}
					}
					break;
				// ViewProtectedDelta also requires a query without a transform and a complete
				// write crossing for the cell. The item is then enabled only when the table has a
				// protection map and reports the cell's form as protected.
				case ClientStateItem.ViewProtectedDelta:
					if (_t != null)
					{
						if (_q != null)
						{
							if (!_t.readOnly)
							{
								if (_q.cube != null)
								{
									if (_cellType == CellType.ValueCell)
									{
										ProductState isProtectedMenuState = getProductState();
										if (isProtectedMenuState.Equals(ProductState.OFFLINE_MODIFY) && !_offline && !_q.hasTransform)
										{
											TupleHM[] crossings = _t.getWriteCompleteCrossing(_vcoord, false);
											if (crossings != null)
											{
												Crossing xing = new Crossing(crossings, _q);
												if (xing != null)
												{
													Boolean isFormProtected = false;
													if (_t.protectionMap != null)
													{
														if (_t.isFormProtected(_vcoord))
														{
															isFormProtected = true;
														}
													}
													ok = (_cellType == CellType.ValueCell & isFormProtected);
												}
											}
										}
									}
								}
							}
						}
					}
					break;
				// SaveFormLocal does not look at the cell. A writable table with a cube, in the
				// OFFLINE_MODIFY state while online, is enough.
				case ClientStateItem.SaveFormLocal:
					if (_t != null)
					{
						if (_q != null)
						{
							if (!_t.readOnly)
							{
								if (_q.cube != null)
								{
									ProductState isProtectedMenuState = getProductState();
									if (isProtectedMenuState.Equals(ProductState.OFFLINE_MODIFY) && !_offline)
									{
										ok = true;
									}
								}
							}
						}
					}
					break;
				// OFFLINE_PROTECTION_CREATE enables the item outright. OFFLINE_CREATE enables it
				// only on a writable non-supplemental table with a cube, and any other state
				// leaves it disabled.
				case ClientStateItem.SelectProtectionMap:
					{
						ProductState isForecastAssignmentMenuState = getProductState();
						if (isForecastAssignmentMenuState.Equals(ProductState.OFFLINE_PROTECTION_CREATE))
						{
							ok = true;
						}
						else if (isForecastAssignmentMenuState.Equals(ProductState.OFFLINE_CREATE))
						{
							if (_t != null)
							{
								if (!(_t is SupplementalTable))
								{
									if (_q != null)
									{
										if (!_t.readOnly)
										{
											if (_q.cube != null)
											{
												ok = true;
											}
										}
									}
								}
							}
						}
						break;
					}
				case ClientStateItem.ViewSupplementalInfo:
					ok = _cellType == CellType.ValueCell;
					break;
				case ClientStateItem.HoldForm:
					ok = isCoordinateOkHoldable();
					break;
				case ClientStateItem.UnholdForm:
					if (_t != null &&
						 _q != null &&
						 _q.cube != null &&
						 !(_t is SupplementalTable) &&
						 _t.isWriteable(false) &&
						 _cellType == CellType.ValueCell &&
						 !_offline)
					{
						if (_productState == ProductState.OFFLINE_MODIFY ||
							 _productState == ProductState.OFFLINE_CREATE)
						{
							if (_t.menuIsUnHoldableCell(_vcoord))
							{
								// In create state, unhold needs a held formset and an unheld form.
								// In modify state, it needs a held form and an unheld formset.
								bool isCreateMode = _productState == ProductState.OFFLINE_CREATE;
								if (isCreateMode && _t.isFormsetHeld(_vcoord) && !_t.isFormHeld(_vcoord) || !isCreateMode && _t.isFormHeld(_vcoord) && !_t.isFormsetHeld(_vcoord))
								{
									ok = true;
								}
							}
						}
					}
					break;
				case ClientStateItem.ResolveReconcile:
					if (_t != null &&
						 _q != null &&
						 _q.cube != null &&
						 !(_t is SupplementalTable) &&
						 _cellType == CellType.ValueCell &&
						 _t.isWriteable(false) &&
						 !_offline)
					{
						if (_productState == ProductState.OFFLINE_MODIFY ||
							 _productState == ProductState.OFFLINE_CREATE)
						{
							if (_t.reconcileRulesInfo != null && _t.reconcileRulesInfo.enabled)
							{
								ok = true;
							}
						}
					}
					break;
				// OFFLINE_VISIBILITY_CREATE enables SelectVisibilityMap outright. The create,
				// modify and read-only upload states need a non-supplemental table with a cube,
				// writable or not.
				case ClientStateItem.SelectVisibilityMap:
					{
						ProductState isVisibilityMenuState = getProductState();
						if (isVisibilityMenuState.Equals(ProductState.OFFLINE_VISIBILITY_CREATE))
						{
							ok = true;
						}
						else if (isVisibilityMenuState.Equals(ProductState.OFFLINE_CREATE) ||
								 isVisibilityMenuState.Equals(ProductState.OFFLINE_MODIFY) ||
								 isVisibilityMenuState.Equals(ProductState.UPLOAD_READ_ONLY))
						{
							if (_t != null &&
								 _q != null &&
								 _q.cube != null &&
								 !(_t is SupplementalTable))
							{
								ok = true;
							}
						}
						break;
					}
				// Row and column structure edits require the coordinate to lie on the most
				// inferior hierarchy, as the table judges it.
				case ClientStateItem.AddGroupRowCol:
				case ClientStateItem.AddGroupRowColSelected:
				case ClientStateItem.AddRollupRowCol:
				case ClientStateItem.DeleteRowCol:
					if (_t != null &&
						 !(_t is SupplementalTable) &&
						 _t.isMostInferiorHierarchy(_vcoord, true))
					{
						ok = true;
					}
					break;
				// Adjust scans the selection through the cache. Every cell must map into the data
				// chunk, be unprotected and be exactly UNLOCKED.
				case ClientStateItem.Adjust:
					if (_t != null &&
						 !(_t is SupplementalTable) &&
						 _bc != null &&
						 _bc.user != null)
					{
						ok = !_q.hasTransform && isRangeAdjustable(_selectedRange);
					}
					break;
				// When the query's parents are not writable, a single value cell is enough.
				// Otherwise every cell in the selection must map into the data chunk and must not
				// be SYSTEM_READ_ONLY.
				case ClientStateItem.Spread:
				case ClientStateItem.SpreadRange:
					if (_t != null &&
						 !(_t is SupplementalTable) &&
						 !_q.hasTransform)
					{
						if (!_q.parentsAreWritable())
						{
							ok = _cellType == CellType.ValueCell;
						}
						else
						{
							ok = isRangeSpreadable(_selectedRange);
						}
					}
					break;
				case ClientStateItem.RepeatSpread:
					if (_t != null &&
						 !(_t is SupplementalTable))
					{
						ViewController spreadController;
						// The controller is looked up again from the active sheet, because
						// construction kept only the table, not its controller.
						using (ExcelTypeWrapper<XlW.Worksheet> tmpActiveSheet = _bc.workbook.eoa_ActiveSheet())
						{
							spreadController = _bc.getController(_ecoord, tmpActiveSheet.excelObject);
						}

						if (spreadController != null &&
							 spreadController is TableController &&
							 !_q.hasTransform)
						{
							TableController spreadTableController = (TableController)spreadController;
							// Both paths also require the controller to report that a repeat
							// spread is available.
							if (!_q.parentsAreWritable() &&
								 _cellType == CellType.ValueCell &&
								 spreadTableController.isRepeatSpreadAvailable())
							{
								ok = true;
							}
							else if (isRangeSpreadable(_selectedRange) &&
								 spreadTableController.isRepeatSpreadAvailable())
							{
								ok = true;
							}
						}
					}
					break;
				case ClientStateItem.Allocate:
					if (_t != null &&
						 !(_t is SupplementalTable))
					{
						ok = _t.isCellAllocateable(_vcoord);
					}
					break;
				case ClientStateItem.AllocationWeight:
					if (_t != null &&
						 !(_t is SupplementalTable))
					{
						ok = _t.isCellAllocationWeightCompliant(_vcoord);
					}
					break;
				// Reallocate needs time roll-up or automatic allocation enabled on the table.
				// After that, one reallocatable cell anywhere in the selection suffices.
				case ClientStateItem.Reallocate:
					if (_t == null)
					{
						ok = false;
					}
					else if (_t is SupplementalTable)
					{
						ok = false;
					}
					else if (!_t.timeRollUpEnabled() && !_t.automaticAllocationEnabled())
					{
						ok = false;
					}
					else
					{
						ok = isRangeReallocatable(_selectedRange);
					}
					break;
				// Unlike Reallocate, ReallocateTable ignores the selection and only requires the
				// coordinate to fall in some chunk of the table.
				case ClientStateItem.ReallocateTable:
					ok = isCoordinateOkTableReallocatable();
					break;
				case ClientStateItem.OpenForm:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = _t.checkFilterMembersEnabled(_vcoord);
						}
					}
					break;
				case ClientStateItem.FreezeCells:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = !_t.freezeCells;
						}
					}
					break;
				// SelectForm needs a single value cell whose error code is not a
				// formula-evaluation error.
				case ClientStateItem.SelectForm:
					if (_t != null)
					{
						if (_selectedRange.Count > 1)
						{
							ok = false;
						}
						else if (!(_t is SupplementalTable))
						{
							ok = (_cellType == CellType.ValueCell &&
									!(_t.getCellErrorCode(_vcoord) == CellErrorCodes.CELLERRORCODE_FORMULAEVALUATION));
						}
					}
					break;
				// CustomMenuItem starts enabled. It is turned off when there is no table, the
				// table is supplemental, the cell lies outside the table, or the cell is a data
				// cell on a calculated member.
				case ClientStateItem.CustomMenuItem:
					ok = true;

					if (_t != null)
					{
						if ((_t is SupplementalTable))
						{
							ok = false;
						}
						else if (_cellType == CellType.OtherCell)
						{
							ok = false;
						}
						else
						{
							// The chunk is fetched again so the view coordinate can be converted
							// into the data chunk's own coordinates for the calculated-member
							// lookup.
							Chunk chunk = _t.getChunk(_vcoord);
							if (chunk != null &&
								 chunk.type == ChunkType.DATA)
							{
								DataChunkCoordinate dcoord = _vcoord.toDataChunkCoordinate((DataChunk)chunk);
								if (((DataChunk)chunk).attributeMap.isCalculatedMember(dcoord))
								{
									ok = false;
								}
							}
						}
					}
					else
					{
						ok = false;
					}


					break;
				// TableSupplementalDetail is disabled when the current cell lies within the rows
				// of any view on the active sheet. Otherwise it needs a controller holding a
				// writable, non-supplemental OlapTable, and a cell that is OtherCell. With no
				// controllers, ok stays false.
				case ClientStateItem.TableSupplementalDetail:
					if (_bc != null)
					{
						if (_bc.book.views != null)
						{
							View[] views = _bc.book.views;
							bool onTable = false;

							using (ExcelTypeWrapper<XlW.Worksheet> tmpActiveSheet = _bc.workbook.eoa_ActiveSheet())
							{
								Worksheet currSheet = tmpActiveSheet.excelObject;
								if (currSheet != null)
								{
									foreach (View view in views)
									{
										if (view.sheet.CompareTo(currSheet.Name) == 0)
										{
											// A view covers rows row through row + height - 1.
											// With row 10 and height 5, rows 10 to 14 count as on
											// the table and row 15 does not. Columns are not
											// compared.
											if (_ecoord.row >= view.row && _ecoord.row < view.row + view.height)
											{
												onTable = true;
												break;
											}
										}
									}
								}
							}
							if (onTable)
							{
								ok = false;
								break;
							}
						}
						if (_bc.viewControllers != null &&
							 _bc.viewControllers.Length > 0)
						{
							ok = false;
							foreach (ViewController viewController in _bc.viewControllers)
							{
								if (viewController is TableController)
								{
									if (viewController.view is OlapTable)
									{
										if (!(viewController.view is SupplementalTable))
										{
											if (!((Table)((OlapTable)viewController.view)).readOnly)
											{
												if (_cellType == CellType.OtherCell)
												{
													ok = true;
													break;
												}
											}
										}
									}
								}
							}
						}
					}
					break;
				// ShowSuppTable needs an online book and a controller whose view is a
				// SupplementalTable that is not an OlapTable.
				case ClientStateItem.ShowSuppTable:
					if (_bc != null &&
						 _bc.book != null &&
						 !_bc.book.offline &&
						 _bc.viewControllers != null &&
						 _bc.viewControllers.Length > 0)
					{
						ok = false;
						foreach (ViewController viewController in _bc.viewControllers)
						{
							if (viewController is TableController)
							{
								if (!(viewController.view is OlapTable))
								{
									if (viewController.view is SupplementalTable)
									{
										ok = true;
										break;
									}
								}
							}
						}
					}
					break;
				// DeleteDetail applies only to a single cell of a supplemental table whose source
				// table is found among the book's views by name. Otherwise ok stays false, and a
				// missing source is logged.
				case ClientStateItem.DeleteDetail:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = false;
						}
						else if (_selectedRange.Count > 1)
						{
							ok = false;
						}
						else
						{
							SupplementalTable suppTable = (SupplementalTable)_t;
							Query suppQuery = suppTable.getQuery();
							OlapTable sourceTable = null;
							foreach (View view in suppTable.book.views)
							{
								if (view.name == suppTable.sourceTableName)
								{
									sourceTable = (OlapTable)view;
									break;
								}
							}
							if (sourceTable == null)
							{
								CommonGlobal.DebugMessage("Cannot find the source of this supplemental table",
									CommonGlobal.DebugMessageLevel.LEVEL_0);
							}
							else
							{
								Query orignQuery = sourceTable.getQuery();

								Boolean detailFilterIncluedsFcstMember = false;

								// The source query's write context at query coordinate (0, 0)
								// supplies the member whose hierarchy has the detail hierarchy's
								// dimension type. That member is the context for the workflow
								// method lookup and stays null when no tuple matches.
								TupleHM[] orignTuples = orignQuery.getCrossing(new QueryCoordinate(0, 0), CrossingQueryMode.CONTEXT_WRITE, false);
								Member timeScenLevelContext = null;
								if (orignTuples != null)
								{
									foreach (TupleHM tpl in orignTuples)
									{
										if (tpl.hierarchy.dimensionTypeId == suppTable.getDetailHierarchy().dimensionTypeId)
										{
											timeScenLevelContext = tpl.member;
											break;
										}
									}
								}

								TargetProviderInterface tpi = orignQuery.serverProvider.getTPI();
								if (tpi != null)
								{
									WorkflowMethod assignmentMethod = tpi.getWorkflowMethod(timeScenLevelContext);
									if (assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_POWER_USER || assignmentMethod == WorkflowMethod.WM_ASSIGNMENT_USER)
									{
										detailFilterIncluedsFcstMember = true;
									}
								}

								// Under either assignment workflow method, a coordinate on the
								// detail dimension is enough. Otherwise the source table must also
								// be supplemented by the supplemental query's read crossing, and
								// the table must be writable.
								if (detailFilterIncluedsFcstMember)
								{
									ok = suppTable.isDetailDimensionCoord(_vcoord);
								}
								else
								{
									Crossing detailFilterCrossing = new Crossing(suppQuery.getCrossing(new QueryCoordinate(0, 0), CrossingQueryMode.CONTEXT_READ, false), suppQuery);
									Boolean supplementsOrignatorsRead = sourceTable.isSupplemented(detailFilterCrossing, suppTable);

									ok = suppTable.isDetailDimensionCoord(_vcoord) & supplementsOrignatorsRead && suppTable.isWriteable(true);
								}
							}
						}
					}
					break;
				// AddDetailMember, CopyForm and ParamCopyForm all need a writable supplemental
				// table and a newly added non-total member on the detail dimension. The copy items
				// also need existing detail members.
				case ClientStateItem.AddDetailMember:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = false;
						}
						else if (_selectedRange.Count > 1)
						{
							ok = false;
						}
						else
						{
							SupplementalTable suppTable = (SupplementalTable)_t;
							if (!suppTable.isWriteable(false))
							{
								ok = false;
							}
							else
							{
								ok = suppTable.isDetailDimensionNonTotalCoord(_vcoord)
									&& suppTable.isNewlyAddedMember(_vcoord)
									&& suppTable.isWriteable(false);
							}
						}
					}
					break;
				case ClientStateItem.CopyForm:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = false;
						}
						else if (_selectedRange.Count > 1)
						{
							ok = false;
						}
						else
						{
							SupplementalTable suppTable = (SupplementalTable)_t;
							if (!suppTable.isWriteable(false))
							{
								ok = false;
							}
							else
							{
								ok = suppTable.isDetailDimensionNonTotalCoord(_vcoord) && suppTable.isNewlyAddedMember(_vcoord) && suppTable.hasDetailMembers();
							}
						}
					}
					break;
				// Unlike CopyForm, ParamCopyForm does not reject multi-cell selections.
				case ClientStateItem.ParamCopyForm:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = false;
						}
						else
						{
							SupplementalTable suppTable = (SupplementalTable)_t;
							if (!suppTable.isWriteable(false))
							{
								ok = false;
							}
							else
							{
								ok = suppTable.isDetailDimensionNonTotalCoord(_vcoord) && suppTable.isNewlyAddedMember(_vcoord) && suppTable.hasDetailMembers();
							}
						}
					}
					break;
				// ParamCopyContiguousForm accepts multi-cell selections as long as they are
				// contiguous.
				case ClientStateItem.ParamCopyContiguousForm:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = false;
						}
						else if (!ExcelRangeHelper.isContiguous(_selectedRange))
						{
							ok = false;
						}
						else
						{
							SupplementalTable suppTable = (SupplementalTable)_t;

							if (!suppTable.isWriteable(false))
							{
								ok = false;
							}
							else
							{
								// The stored detail info for this supplemental table must exist,
								// be on the current measure version, and list as many measures as
								// the data chunk has columns. Without stored info, ok stays false.
								SupplementalTable.DetailData detailData = null;
								if (_bc.dictDetailInfoBySuppTableID.TryGetValue(suppTable.id, out detailData))
								{
									int measureCount = 0;
									Chunk measureChunk = suppTable.getExistingChunk(ChunkType.DATA);
									if (measureChunk != null)
									{
										// The data chunk value is a two-dimensional array whose
										// second dimension counts the measures. A 5 by 3 array
										// gives 3, so numMeasures must also be 3.
										measureCount = ((object[,])measureChunk.value).GetLength(1);
									}
									if (!detailData.measureVersion.current)
									{
										ok = false;
									}
									else if (detailData.numMeasures != measureCount)
									{
										ok = false;
									}
									else
									{
										ok = suppTable.isDetailDimensionNonTotalCoord(_vcoord)
											&& suppTable.isNewlyAddedMember(_vcoord)
											&& suppTable.hasDetailMembers();
									}
								}
							}
						}
					}
					break;
				// DeleteContents is enabled for any non-supplemental table, regardless of the
				// cell.
				case ClientStateItem.DeleteContents:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = true;
						}
					}
					break;
				case ClientStateItem.Slice:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							if (_q.appliedDataFilter != null)
							{
								// A null filter leaves ok false, an empty string gives false, and
								// any other text gives true.
								ok = _q.appliedDataFilter.CompareTo(string.Empty) == 0 ? false : true;
							}
						}
					}
					break;
				case ClientStateItem.Rank:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = true;
						}
					}
					break;
				// The rank member and rank dimension items need a rank already active on the
				// query. Rank itself needs only a non-supplemental table.
				case ClientStateItem.RankMembers:
				case ClientStateItem.RankDimension:
					if (_t != null)
					{
						if (!(_t is SupplementalTable))
						{
							ok = (_q.activeRank != null);
						}
					}
					break;
				default:
					ok = false;
					break;
			}

			return ok;
		}

		/// <summary>
		/// Returns the menu label for the supplied ClientStateItem,
		/// or null when the item has no special label.
		/// </summary>
		/// <param name="clientStateItem">the ClientStateItem item.</param>
		/// <returns>string</returns>
		public string getLabel(ClientStateItem clientStateItem)
		{
			// pSuppAt is set only when the current table is a SupplementalTable, and it decides
			// which label source each case uses.
			string retval = null;
			SupplementalTable pSuppAt = null;

			if (_t != null &&
				_t is SupplementalTable)
			{
				pSuppAt = (SupplementalTable)_t;
			}

			switch (clientStateItem)
			{
				case ClientStateItem.DeleteDetail:
				case ClientStateItem.AddDetailMember:
				case ClientStateItem.CopyForm:
					// Without a supplemental table, the cached label is returned directly. With
					// one, the label is derived from the table's member type names, which also
					// refreshes the cached label for later calls.
					if (pSuppAt == null)
					{
						return _suppLabel;
					}
					else
					{
						retval = getSupplementalItemMenuText(pSuppAt);
					}
					break;
				case ClientStateItem.SuppProvider:
					// With a supplemental table, the provider name is derived from its HCM flag
					// and written back to the book.
					if (pSuppAt != null)
					{
						retval = getProviderName(pSuppAt.isHCM());
					}
					else
					{
						retval = _suppProviderLabel;
					}
					break;
				// UploadForm gets a translated label only for an offline book outside a
				// supplemental table. Otherwise it returns null, as do the items without a case.
				case ClientStateItem.UploadForm:
					if (pSuppAt == null &&
						 _bc != null &&
						 _bc.book != null &&
						 _bc.book.offline)
					{
						retval = _rmT.GetString("FMSMenuItemCheckInForm");
					}
					break;
				default:
					return null;
			}

			return retval;
		}

		/// <summary>
		/// Returns the HCM constant or the translated generic group name. It stores the result on
		/// the book, so ClientState instances built later copy it as their provider label.
		/// </summary>
		private string getProviderName(Boolean isHCM)
		{
			string providerLabel = string.Empty;
			if (isHCM)
			{
				providerLabel = Constants.FMSMenuItemHCM;
			}
			else
			{
				providerLabel = _rmT.GetString(Constants.FMSMenuItemGenericGroupName);
			}
			_bc.book.suppProviderLabel = providerLabel;
			return providerLabel;
		}

		/// <summary>
		/// Fetches the member type names from the supplemental data provider once and caches them
		/// on the table. The first name becomes the label.
		/// </summary>
		private string getSupplementalItemMenuText(SupplementalTable suppTable)
		{
			string[] memberTypeNames = suppTable.MemberTypeName;
			if (memberTypeNames == null)
			{
				// Without a data provider there is nothing to derive, so null is returned and the
				// table's cache stays empty.
				SupplementalDataProviderInterface sdpi = suppTable.getSupplementalDataProviderInterface();
				if (sdpi == null)
				{
					return null;
				}
				SupplementalDataModelEnvironment sdme = suppTable.getSupplementalDataModelEnvironment();
				SupplementalDataUserEnvironment sdue = suppTable.getSupplementalDataUserEnvironment();
				Hierarchy origHier = suppTable.getHierarchy(suppTable.getDetailHierarchy().dimensionTypeId);
				SupplementalDataHierarchy[] sdh = new SupplementalDataHierarchy[] { suppTable.getSupplementalDataHierarchy(origHier) };

				memberTypeNames = sdpi.getMemberTypeNames(sdme, sdh, sdue);
				suppTable.MemberTypeName = memberTypeNames;
			}

			// A null or empty array returns null without touching the book's label.
			if (memberTypeNames != null && memberTypeNames.Length > 0)
			{
				_bc.book.suppLabel = memberTypeNames[0];
				_suppLabel = _bc.book.suppLabel;
				return memberTypeNames[0];
			}
			return null;
		}

		/// <summary>
		/// Returns the productState for the state we are in.
		/// </summary>
		public ProductState getProductState()
		{
			return _productState;
		}

		/// <summary>
		/// Get the button state for a menu item.
		/// </summary>
		/// <returns>The state to render button.</returns>
		public ItemButtonState getButtonState(ClientStateItem clientItem)
		{
			// UNDEFINED is returned for any item not handled below, and for handled items whose
			// conditions fail.
			ItemButtonState buttonState = ItemButtonState.UNDEFINED;
			if (clientItem == ClientStateItem.SuppProvider ||
				 clientItem == ClientStateItem.CopyForm ||
				 clientItem == ClientStateItem.DeleteDetail ||
				 clientItem == ClientStateItem.AddDetailMember ||
				 clientItem == ClientStateItem.ParamCopyForm ||
				 clientItem == ClientStateItem.ParamCopyContiguousForm ||
				 clientItem == ClientStateItem.ShowSuppTable)
			{
				// The supplemental items are examined only in the create or modify state. There, a
				// controller holding a SupplementalTable gives DISABLED_3, and a missing
				// BookController gives DISABLED_2.
				ProductState isDrillThroughMenuState = getProductState();
				if (isDrillThroughMenuState == ProductState.OFFLINE_CREATE ||
					 isDrillThroughMenuState == ProductState.OFFLINE_MODIFY)
				{
					if (_bc != null)
					{
						if (_bc.viewControllers != null &&
							 _bc.viewControllers.Length > 0)
						{
							foreach (ViewController viewController in _bc.viewControllers)
							{
								if (viewController is TableController)
								{
									if (viewController.view is SupplementalTable)
									{
										buttonState = ItemButtonState.DISABLED_3;
										break;
									}
								}
							}
						}
					}
					else
					{
						buttonState = ItemButtonState.DISABLED_2;
					}
				}
			}
			else if (clientItem == ClientStateItem.ViewSupplementalMetadata)
			{
				// The supplemental metadata, info and history items give DISABLED_3 in the create
				// or modify state and DISABLED_2 otherwise.
				ProductState isViewMetaDataState = getProductState();
				if (isViewMetaDataState == ProductState.OFFLINE_MODIFY || isViewMetaDataState == ProductState.OFFLINE_CREATE)
				{
					buttonState = ItemButtonState.DISABLED_3;
				}
				else
				{
					buttonState = ItemButtonState.DISABLED_2;
				}
			}
			else if (clientItem == ClientStateItem.ViewSupplementalInfo)
			{
				ProductState isBackColumnMenuState = getProductState();
				if (isBackColumnMenuState == ProductState.OFFLINE_MODIFY || isBackColumnMenuState == ProductState.OFFLINE_CREATE)
				{
					buttonState = ItemButtonState.DISABLED_3;
				}
				else
				{
					buttonState = ItemButtonState.DISABLED_2;
				}
			}
			else if (clientItem == ClientStateItem.ViewSupplementalHistory)
			{
				ProductState isHistoryMenuState = getProductState();
				if (isHistoryMenuState == ProductState.OFFLINE_MODIFY || isHistoryMenuState == ProductState.OFFLINE_CREATE)
				{
					buttonState = ItemButtonState.DISABLED_3;
				}
				else
				{
					buttonState = ItemButtonState.DISABLED_2;
				}
			}
			else if (clientItem == ClientStateItem.SaveFormLocal ||
						clientItem == ClientStateItem.ViewProtected ||
						clientItem == ClientStateItem.ViewProtectedDelta ||
						clientItem == ClientStateItem.ValueCell
						)
			{
				// These items give DISABLED_3 only in OFFLINE_MODIFY and DISABLED_2 in every other
				// state.
				if (getProductState() == ProductState.OFFLINE_MODIFY)
				{
					buttonState = ItemButtonState.DISABLED_3;
				}
				else
				{
					buttonState = ItemButtonState.DISABLED_2;
				}
			}
			else if (clientItem == ClientStateItem.SelectProtectionMap)
			{
				// DISABLED_3 covers the two states in which isCoordinateOk can enable
				// SelectProtectionMap.
				ProductState isFormatProtectionMenuState = getProductState();
				if (isFormatProtectionMenuState == ProductState.OFFLINE_CREATE ||
					 isFormatProtectionMenuState == ProductState.OFFLINE_PROTECTION_CREATE)
				{
					buttonState = ItemButtonState.DISABLED_3;
				}
				else
				{
					buttonState = ItemButtonState.DISABLED_2;
				}
			}
			else if (clientItem == ClientStateItem.SelectVisibilityMap)
			{
				// DISABLED_3 covers the four states in which isCoordinateOk can enable
				// SelectVisibilityMap.
				ProductState isFormatVisibilityMenuState = getProductState();
				if (isFormatVisibilityMenuState == ProductState.OFFLINE_CREATE ||
					 isFormatVisibilityMenuState == ProductState.OFFLINE_VISIBILITY_CREATE ||
					 isFormatVisibilityMenuState == ProductState.OFFLINE_MODIFY ||
					 isFormatVisibilityMenuState == ProductState.UPLOAD_READ_ONLY)
				{
					buttonState = ItemButtonState.DISABLED_3;
				}
				else
				{
					buttonState = ItemButtonState.DISABLED_2;
				}
			}
			else if (clientItem == ClientStateItem.AddGroupRowCol ||
						clientItem == ClientStateItem.AddGroupRowColSelected ||
						clientItem == ClientStateItem.AddRollupRowCol ||
						clientItem == ClientStateItem.DeleteRowCol)
			{
				// These items give DISABLED_3 as soon as one controller holds a non-supplemental
				// table.
				if (_bc != null &&
					 _bc.viewControllers != null &&
					 _bc.viewControllers.Length > 0)
				{
					foreach (ViewController viewController in _bc.viewControllers)
					{
						if (viewController is TableController)
						{
							if (!(viewController.view is SupplementalTable))
							{
								buttonState = ItemButtonState.DISABLED_3;
								break;
							}
						}
					}
				}
			}
			else if (clientItem == ClientStateItem.Rank)
			{
				// Rank gives DISABLED_3 as soon as one non-supplemental table's query has no
				// active rank.
				if (_bc != null &&
					 _bc.viewControllers != null &&
					 _bc.viewControllers.Length > 0)
				{
					foreach (ViewController viewController in _bc.viewControllers)
					{
						if (viewController is TableController)
						{
							if (!(viewController.view is SupplementalTable))
							{
								if (((Table)viewController.view).getQuery().activeRank == null)
								{
									buttonState = ItemButtonState.DISABLED_3;
									break;
								}
							}
						}
					}
				}
			}
			else if (clientItem == ClientStateItem.RankMembers)
			{
				// RankMembers gives DISABLED_3 as soon as one non-supplemental table's query has
				// an active rank.
				if (_bc != null &&
					 _bc.viewControllers != null &&
					 _bc.viewControllers.Length > 0)
				{
					foreach (ViewController viewController in _bc.viewControllers)
					{
						if (viewController is TableController)
						{
							if (!(viewController.view is SupplementalTable))
							{
								if (((Table)viewController.view).getQuery().activeRank != null)
								{
									buttonState = ItemButtonState.DISABLED_3;
									break;
								}
							}
						}
					}
				}
			}

			return buttonState;
		}
		#endregion Public ConnectionStateInterface Member Functions

		#region Coordinate is ok Methods
		/// <summary>
		/// Determines if coordinate is holdable
		/// </summary>
		public Boolean isCoordinateOkHoldable()
		{
			// Hold requires a writable non-supplemental table with a cube, a value cell, an online
			// connection, the create or modify state, and a cell the table reports as holdable.
			if (_t != null &&
				 _q != null &&
				 _q.cube != null &&
				 !(_t is SupplementalTable) &&
				_t.isWriteable(false) &&
				_cellType == CellType.ValueCell &&
				!_offline )
			{
				if (_productState == ProductState.OFFLINE_MODIFY ||
					 _productState == ProductState.OFFLINE_CREATE )
				{
					if (_t.menuIsHoldableCell(_vcoord))
					{
						// In OFFLINE_CREATE, the cell is holdable when its formset is not held. In
						// OFFLINE_MODIFY, both form and formset must be unheld. For example, a
						// held form with an unheld formset passes in create state but fails in
						// modify state.
						bool offline = _productState == ProductState.OFFLINE_CREATE;
						if (offline && !_t.isFormsetHeld(_vcoord) || !offline && !_t.isFormHeld(_vcoord) && !_t.isFormsetHeld(_vcoord))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Checks the stored coordinate alone. It needs a non-supplemental, allocatable table with
		/// time roll-up or automatic allocation enabled, and a data chunk, before the table judges
		/// the cell.
		/// </summary>
		public Boolean isCoordinateOkReallocatable()
		{
			if (_t == null)
			{
				return false;
			}

			if (_t is SupplementalTable)
			{
				return false;
			}

			if (!_t.isTableAllocateable())
			{
				return false;
			}

			if (!_t.timeRollUpEnabled() && !_t.automaticAllocationEnabled())
			{
				return false;
			}

			DataChunk dc = _t.getDataChunk();
			if (dc == null)
			{
				return false;
			}

			return _t.isCellReallocatable(dc, _vcoord);
		}

		/// <summary>
		/// Needs a non-supplemental table and a coordinate inside one of its chunks. After that,
		/// the table as a whole decides.
		/// </summary>
		private Boolean isCoordinateOkTableReallocatable()
		{
			if (_t == null)
			{
				return false;
			}

			if (_t is SupplementalTable)
			{
				return false;
			}

			if (_t.getChunk(_vcoord) == null)
			{
				return false;
			}

			return _t.isTableReallocatable();
		}

		#endregion

		#region class ClientStateCache
		/// <summary>
		/// Lazily evaluates three range-wide checks for one range and table. Each property scans on
		/// its first read only and returns the stored answer afterwards, so a cache belongs to a
		/// single selection.
		/// </summary>
		public class ClientStateCache
		{
			#region Instance methods
			/// <summary>
			/// Each result has a matching checked flag. Results start false, so a scan that returns
			/// early leaves its answer false.
			/// </summary>
			private Boolean _rangeSpreadable = false;
			private Boolean _rangeSpreadChecked = false;
			private Boolean _rangeReallocatable = false;
			private Boolean _rangeReallocatableChecked = false;
			private Boolean _rangeAdjustable = false;
			private Boolean _rangeAdjustChecked = false;

			/// <summary>
			/// Save the table and range until the cache is destructed.
			/// </summary>
			private Table _table;
			private Range _range;

			public ClientStateCache(Range range,
				Table table)
			{
				_range = range;
				_table = table;
			}

			/// <summary>
			/// If the rangeSpreadable value have not been set before
			/// calls the scanRangeCrossingsForSpread to determine 
			/// if the range is Spreadable.
			/// 
			/// If the Range Spreadable is not true return false and
			/// if the scan have not been preformed it is executed.
			/// 
			/// </summary>
			public Boolean rangeSpreadable
			{
				get
				{
					// The checked flag is set even when the scan returned early on a null range or
					// null Areas, so false then persists for the cache's life.
					if (!_rangeSpreadChecked)
					{
						scanRangeCrossingsForSpread(_range, _table);
						_rangeSpreadChecked = true;
					}
					return _rangeSpreadable;
				}
			}

			/// <summary>
			/// If the rangeReallocatable value have not been set before
			/// calls the scanRangeCrossingsForReallocate to determine 
			/// if the range is Reallocatable.
			/// 
			/// If the Range Reallocatable is not true return false and
			/// if the scan have not been preformed it is executed.
			/// 
			/// </summary>
			public Boolean rangeReallocatable
			{
				get
				{
					if (!_rangeReallocatableChecked)
					{
						scanRangeCrossingsForReallocate(_range, _table);
						_rangeReallocatableChecked = true;
					}
					return _rangeReallocatable;
				}
			}

			/// <summary>
			/// If the rangeAdjustable value have not been set before
			/// calls the scanRangeCrossingsForAdjust to determine 
			/// if the range is Adjustable.
			/// 
			/// If the Range Adjustable is not true return false and
			/// if the scan have not been preformed it is executed.
			/// 
			/// </summary>
			public Boolean rangeAdjustable
			{
				get
				{
					if (!_rangeAdjustChecked)
					{
						scanRangeCrossingsForAdjust(_range, _table);
						_rangeAdjustChecked = true;
					}
					return _rangeAdjustable;
				}
			}
			#endregion

			/// <summary>
			/// The range is spreadable only if every cell maps to a valid data chunk coordinate and
			/// none is SYSTEM_READ_ONLY. A range yielding no cells gives true.
			/// </summary>
			private void scanRangeCrossingsForSpread(Range range, Table table)
			{
				if (range == null)
				{
					return;
				}
				if (range.Areas == null)
				{
					return;
				}

				/*
				 * If we pass over a coordinate that is not spreadable
				 * leave with the rangeSpreadable flag cleared.
				 */
				DataChunk dataChunk = table.getDataChunk();
				ExcelRangeHelper rangeHelper = new ExcelRangeHelper(range);

				foreach (ExcelRangeWrapper excelRange in rangeHelper.Cells(ExcelRangeHelper.Request_ECoord))
				{
					ExcelCoordinate ecoord = excelRange.ecoord;

					ViewCoordinate viewCrd = ecoord.toViewCoordinate(table);
					DataChunkCoordinate dcCrd = viewCrd.toDataChunkCoordinate(dataChunk);
					// The first invalid coordinate stops the scan, and cells after it are not
					// inspected.
					if (!dcCrd.isValid())
					{
						_rangeSpreadable = false;
						return;
					}

					MemberWriteability mw = table.getCellWriteability(viewCrd);
					if (mw == MemberWriteability.SYSTEM_READ_ONLY)
					{
						_rangeSpreadable = false;
						return;
					}
				}

				_rangeSpreadable = true;
				return;
			}

			/// <summary>
			/// Reallocate needs only one reallocatable cell, and the first match stops the loop.
			/// Without a data chunk the result stays false.
			/// </summary>
			private void scanRangeCrossingsForReallocate(Range range, Table table)
			{
				if (range == null)
				{
					return;
				}
				if (range.Areas == null)
				{
					return;
				}

				/*
				 * If we pass over a coordinate that is Reallocatable
				 * break out of the loop with the _rangeReallocatable flag.
				 */
				DataChunk dataChunk = table.getDataChunk();
				if (dataChunk == null)
				{
					return;
				}
				ExcelRangeHelper rangeHelper = new ExcelRangeHelper(range);
				foreach (ExcelRangeWrapper excelRange in rangeHelper.Cells(ExcelRangeHelper.Request_ECoord))
				{
					ExcelCoordinate ecoord = excelRange.ecoord;

					ViewCoordinate viewCrd = ecoord.toViewCoordinate(table);

					if (table.isCellReallocatable(dataChunk, viewCrd))
					{
						_rangeReallocatable = true;
						break;
					}
				}
				return;
			}

			/// <summary>
			/// Adjust is stricter than spread: each cell must be valid, not protected and exactly
			/// UNLOCKED. Any other writeability ends the scan with false.
			/// </summary>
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

				/*
				 * If we pass over a coordinate that is not Adjustable
				 * leave with the _rangeAdjustable flag cleared.
				 */
				DataChunk dataChunk = table.getDataChunk();
				ExcelRangeHelper rangeHelper = new ExcelRangeHelper(range);
				foreach (ExcelRangeWrapper excelRange in rangeHelper.Cells(ExcelRangeHelper.Request_ECoord))
				{
					ExcelCoordinate ecoord = excelRange.ecoord;

					ViewCoordinate viewCrd = ecoord.toViewCoordinate(table);
					DataChunkCoordinate dcCrd = viewCrd.toDataChunkCoordinate(dataChunk);
					if (!dcCrd.isValid())
					{
						_rangeAdjustable = false;
						return;
					}

					// A protected cell fails adjust even when its writeability is UNLOCKED.
					if (table.isProtectedCell(viewCrd))
					{
						_rangeAdjustable = false;
						return;
					}
					MemberWriteability mw = table.getCellWriteability(viewCrd);
					if (mw == MemberWriteability.SYSTEM_READ_ONLY ||
						 mw != MemberWriteability.UNLOCKED)
					{
						_rangeAdjustable = false;
						return;
					}
				}
				_rangeAdjustable = true;
				return;
			}
		}
		#endregion

		/// <summary>
		/// OtherCell marks a cell that was not resolved into a table chunk and is the constructor's
		/// default. Many menu items test against it.
		/// </summary>
		private enum CellType
		{
			HeaderCell,
			ValueCell,
			DrillPathCell,
			FilterCell,
			RankCell,
			BlankCell,
			OtherSupplementalCell,
			OtherCell
		}
	}
}
