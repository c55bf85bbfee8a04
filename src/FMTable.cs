/*
 * Exposes one named table of a workbook to COM clients by wrapping the table view and the
 * TableController found when the object is built. The constructor matches the name against the
 * book's view controllers, caches the view, query, table and read-only flag, and hooks the
 * controller's refresh events, which are relayed as this object's Before/After events. Callers
 * then pivot hierarchies, locate members, expand or collapse them, read layout positions, set
 * value and member-combination filters, and write, reallocate or hold data cells. Data cells are
 * cached as crossings that Crossings builds lazily, each refresh clears and BatchWrite reads,
 * sending their pending new values in one book transaction. TransactionBegin sets the table's
 * batch flag, and only BatchWrite clears it again.
 */
namespace PririTor
{
	using System;
	using System.Runtime.InteropServices;
	


	/// <summary>
	/// No class interface is generated, so COM clients reach the members through _FMTable, and the
	/// events are exposed to COM sinks through FMTableEvents.
	/// </summary>
	[Guid("82995E19-66E0-4f05-B4B6-9E8F542C53F5"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(FMTableEvents)), ComVisible(true)]
	public class FMTable: _FMTable, FMCollectionElement
	{
		
		/// <summary>
		/// Parameterless refresh events raised from FMTable_BeforeRefresh and FMTable_AfterRefresh;
		/// their handlers run without a try block, so an exception thrown by one propagates back up
		/// to the code that raised the controller's refresh event.
		/// </summary>
		public event FMTableDelegate BeforeRefresh;
		public event FMTableDelegate AfterRefresh;
		
		
		/// <summary>
		/// Refresh events that pass this table to the handler; an exception thrown by a handler is
		/// traced and not rethrown.
		/// </summary>
		public event FMAddInParameterDelegate BeforeTableRefresh;
		public event FMAddInParameterDelegate AfterTableRefresh;
		
		private ApplicationController _controller;
		private BookController _bc;
		private string _name;
		/// <summary>
		/// Zero-based position of this table among the book's TableControllers, set by the
		/// constructor; it stays 0 when no controller matches the name.
		/// </summary>
		private int _index;
		/// <summary>
		/// Read from the table once at construction, so later changes to the table's readOnly flag
		/// are not reflected by ReadOnly.
		/// </summary>
		private bool _readOnly;
		/// <summary>
		/// Only holds the last cube code read or set through Model; the getter re-reads the live
		/// query every time.
		/// </summary>
		private string _model;
		
		/// <summary>
		/// Query snapshot taken in the constructor; TargetHierarchy reads it, while Hierarchies,
		/// ServerHierarchies and Model call getQuery() on the view each time.
		/// </summary>
		public Com.Sas.Ses.OfficeIntegration.Model.Query _query;
		
		/// <summary>
		/// Set only when a controller with this table's name is found; Pivot, reallocation and
		/// holds call through it.
		/// </summary>
		public TableController _tableController;
		public Com.Sas.Ses.OfficeIntegration.View.View _view;
		public Com.Sas.Ses.OfficeIntegration.View.Table _table;
		
		/// <summary>
		/// _hierarchies is cleared and refilled on every Hierarchies read, so a reference held
		/// earlier changes contents; _serverHierarchies is filled once, on the first read that
		/// finds it empty.
		/// </summary>
		public FMHierarchiesCollection _hierarchies;
		public FMHierarchiesCollection _serverHierarchies;
		
		/// <summary>
		/// Cache of the data-area cells: Crossings fills it when empty, FMTable_AfterRefresh
		/// empties it, and BatchWrite walks it directly without filling it.
		/// </summary>
		public FMCrossingsCollection _crossings;
		

		//No public constructor in FMAddIn
		internal FMTable(ApplicationController _controller, BookController _bc, string _name)
		{
			// Stores the controllers and name through the private property wrappers, creates empty
			// hierarchy and crossing collections, then looks for the table controller with this
			// name.
			this.ApplicationController = _controller;
			this.BookController = _bc;
			this.Name = _name;
			
			_hierarchies = new FMHierarchiesCollection();
			_serverHierarchies = new FMHierarchiesCollection();
			
			_crossings = new FMCrossingsCollection();
			
			// Counts TableControllers only, starting at -1 so the first table gets 0: for
			// controllers [table A, a non-table controller, table B], B gets index 1.
			int index = -1;
			
			// With no controllers list the view, query and table fields stay null and no refresh
			// handlers are attached.
			if (BookController.viewControllers != null)
			{
				
				foreach (ViewController vc in BookController.viewControllers)
				{
					if (vc is TableController)
						index ++;
					// The name match ignores case by comparing upper-cased strings, so "Sales" and
					// "SALES" select the same table; the first match ends the loop.
					if (vc is TableController && (vc.view.name.ToUpper().CompareTo(_name.ToUpper()) == 0))
					{
						this._index = index;
						this._tableController = (TableController)vc;
						this._view = vc.view;
						// The code takes a TableController's view to be a Table, and captures its
						// query, the table itself and its readOnly flag once.
						this._query = ((Com.Sas.Ses.OfficeIntegration.View.Table)vc.view).getQuery();
						this._table = (Com.Sas.Ses.OfficeIntegration.View.Table)vc.view;
						this._readOnly = ((Com.Sas.Ses.OfficeIntegration.View.Table)vc.view).readOnly;
						break;
					}
				}
				// Add callbacks to the Controller's Before and After Refresh events
				this._tableController.BeforeRefreshFromTable += new FMTableDelegate(this.FMTable_BeforeRefresh);
				// Runs after the loop, so a matching controller must have been found by then; each
				// FMTable built over the same controller attaches its own pair of handlers.
				this._tableController.AfterRefreshFromTable += new FMTableDelegate(this.FMTable_AfterRefresh);
				
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable: RefreshFromTable EventHandlers added for " + this.Name, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
				
				
			}
			
		}
		
		
		#region Delegate Methods

		/// <summary>
		/// Finds the crossing at a worksheet row and column by a linear scan of Crossings, which
		/// first builds the cache if it is empty; returns null when no cell matches. On a hit, each
		/// call attaches a fresh FMCube for the current Model, replacing the shared cube that
		/// Crossings attached.
		/// </summary>
		public FMCrossing Crossing(int row, int column)
		{
			FMCrossing retCross = null;
			
			foreach (FMCrossing tmpCross in this.Crossings)
			{
				if (tmpCross.Row == row & tmpCross.Column == column)
				{
					retCross = tmpCross;
					FMCube retCube = new FMCube(this._controller, this._bc, this.Model);
					
					retCross.setCube(retCube);
					break;
				}
			}
			
			return retCross;
			
		}

		/// <summary>
		/// Resolves the cube's target hierarchy, taken from the constructor's query snapshot, to
		/// the FMHierarchy with the same dimension code; returns null when the cube has no target
		/// hierarchy or its dimension has no code.
		/// </summary>
		public FMHierarchy TargetHierarchy()
		{
			
			Com.Sas.Ses.OfficeIntegration.Model.Hierarchy targetHierarchy;
			
			targetHierarchy = this._query.cube.getTargetHierarchy();
			
			if (targetHierarchy == null)
			{
				return null;
			}
			
			if (targetHierarchy.dimensionDTO.code != null)
			{
				// Hierarchies rebuilds the whole collection before this lookup, so the returned
				// object is freshly created on each call.
				return this.Hierarchies[targetHierarchy.dimensionDTO.code];
				
			}
			else
			{
				return null;
			}
			
		}

		/// <summary>
		/// Moves one hierarchy to a role and zero-based position by rebuilding the layout arrays
		/// from PrePivot and handing them to PostPivot. Returns false without calling PostPivot
		/// when the item is unknown, the position is negative, the hierarchy already sits at that
		/// role and position, rows or columns would end up empty, or a step before PostPivot
		/// throws; returns true once PostPivot has run.
		/// </summary>
		public bool Pivot(object item, FMAddIn.fmRole role, int position)
		{
			
			FMHierarchy targetHierarchy = this.Hierarchies[item];
			
			if (targetHierarchy == null || position < 0)
			{
				return false;
			}
			
			if (targetHierarchy.getRole() == role && targetHierarchy.getPosition() == position)
			{
				return false;
			}
			
			try
			{
				System.Collections.Hashtable newRowByMembers;
				System.Collections.Hashtable newColumnByMembers;



				Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] _sliceHierarchiesTmp;
				Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] _columnsHierarchiesTmp;
				Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] _narrativeHierarchiesTmp;
				Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] _rowsHierarchiesTmp;
				
				// PrePivot reports the current column, row, slicer and narrative hierarchies plus
				// the row and column member maps; the maps go back to PostPivot unchanged.
				_tableController.PrePivot(out _columnsHierarchiesTmp, out _rowsHierarchiesTmp, out _sliceHierarchiesTmp, out _narrativeHierarchiesTmp, out newColumnByMembers, out newRowByMembers);
				// PrePivot leaves the slicers and the available hierarchies null where there are none (its other callers test for it)
				_sliceHierarchiesTmp = _sliceHierarchiesTmp ?? new Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[0];
				_narrativeHierarchiesTmp = _narrativeHierarchiesTmp ?? new Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[0];
				
				//move to defined role and position
				System.Collections.ArrayList rowsAL = new System.Collections.ArrayList();
				System.Collections.ArrayList columnsAL = new System.Collections.ArrayList();
				System.Collections.ArrayList slicersAL = new System.Collections.ArrayList();
				System.Collections.ArrayList availAL = new System.Collections.ArrayList();
				
				// Holds every hierarchy in the order rows, columns, slicers, narrative; this order
				// decides which hierarchy the search below picks.
				System.Collections.ArrayList allHierAL = new System.Collections.ArrayList();
				
				foreach (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h in _rowsHierarchiesTmp)
				{
					allHierAL.Add(h);
				}
				
				foreach (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h in _columnsHierarchiesTmp)
				{
					allHierAL.Add(h);
				}
				
				foreach (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h in _sliceHierarchiesTmp)
				{
					allHierAL.Add(h);
				}
				
				foreach (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h in _narrativeHierarchiesTmp)
				{
					allHierAL.Add(h);
				}
				
				// The per-role lists start as copies of the current layout and are edited in
				// place.
				rowsAL.AddRange(_rowsHierarchiesTmp);
				columnsAL.AddRange(_columnsHierarchiesTmp);
				slicersAL.AddRange(_sliceHierarchiesTmp);
				availAL.AddRange(_narrativeHierarchiesTmp);
				
				object replaceDim = null;
				
				// The hierarchy moved is the first one, in rows, columns, slicers, narrative
				// order, whose dimensionTypeCode equals the target's DimensionTypeCode; objects
				// are not compared, so the type code alone selects it.
				for (int i = 0; i < allHierAL.Count; i++)
				{
					if (((Com.Sas.Ses.OfficeIntegration.Model.Hierarchy)allHierAL[i]).dimensionTypeCode == targetHierarchy.DimensionTypeCode)
					{
						replaceDim = allHierAL[i];
						break;
					}
					
				}
				
				
				// ArrayList.Remove drops only the first occurrence and does nothing where it is
				// absent, so the hierarchy leaves whichever section held it.
				columnsAL.Remove(replaceDim);
				rowsAL.Remove(replaceDim);
				slicersAL.Remove(replaceDim);
				availAL.Remove(replaceDim);
				
				
				// The position is clamped to the end of the destination list after the removal:
				// with two column hierarchies left, position 5 becomes 2 and the hierarchy is
				// appended. A role outside these four cases inserts nothing.
				switch (role)
				{
					case FMAddIn.fmRole.Column:
						if (position > columnsAL.Count)
						{
							position = columnsAL.Count;
						}
						columnsAL.Insert(position, replaceDim);
						break;
					case FMAddIn.fmRole.Row:
						if (position > rowsAL.Count)
						{
							position = rowsAL.Count;
						}
						rowsAL.Insert(position, replaceDim);
						break;
					case FMAddIn.fmRole.Slicer:
						if (position > slicersAL.Count)
						{
							position = slicersAL.Count;
						}
						slicersAL.Insert(position, replaceDim);
						break;
					case FMAddIn.fmRole.Available:
						if (position > availAL.Count)
						{
							position = availAL.Count;
						}
						availAL.Insert(position, replaceDim);
						break;
						
				}
				
				
				// At least one hierarchy is needed on the row and column sections, otherwise the table will discontinue working. Hence, the check for zero hierarchies is
				// added. If this statement is true, then the method exits and does not pivot the table.
				if (columnsAL.Count == 0 || rowsAL.Count == 0) {
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable: Could not perform Pivot operation on " + this.Name + ". At least one hierarchy must be on the Row and Column sections after a succesful pivot operation." , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
					return false;
				}
				
				// The edited lists are turned back into the typed arrays PostPivot takes.
				_columnsHierarchiesTmp = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[]) columnsAL.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy));
				_rowsHierarchiesTmp = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[]) rowsAL.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy));
				_sliceHierarchiesTmp = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[]) slicersAL.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy));
				_narrativeHierarchiesTmp = (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[]) availAL.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Hierarchy));
				
				// The FMHierarchy's cached role is set to the requested one before PostPivot runs.
				targetHierarchy._role = role;
				
				_tableController.PostPivot(_columnsHierarchiesTmp, _rowsHierarchiesTmp, _sliceHierarchiesTmp, newColumnByMembers, newRowByMembers);
				
				return true;
				
			}
			catch (Exception ex)
			{
				// Any exception, including one from PrePivot or PostPivot, is traced and reported
				// to the caller only as false.
				Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
				return false;
			}
			
		}

		#endregion

		#region Properties and Read-Only Fields

		/// <summary>
		/// Rebuilds the shared collection from the live query's cube on every read, numbering
		/// hierarchies from 1 in cube order: the third cube hierarchy gets index 3.
		/// </summary>
		public FMHierarchiesCollection Hierarchies
		{
			get
			{
		
				this._hierarchies.Clear();
				
				
				Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] hierarchies = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getQuery().cube.hierarchies;
				int index = 0;
				
				foreach (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h in hierarchies)
				{
					index ++;
					FMHierarchy tmpHierarchy = new FMHierarchy(h, this, index);
					this._hierarchies.Add(tmpHierarchy);
				}
				
				
				return this._hierarchies;
			}
			
		}
		
		/// <summary>
		/// Lists only hierarchies whose isServer() is true, built on the first read that finds the
		/// cache empty; when there are none the count stays 0, so every read repeats the build.
		/// </summary>
		public FMHierarchiesCollection ServerHierarchies
		{
			get
			{
				
				if (this._serverHierarchies.Count == 0)
				{
					try
					{
						Com.Sas.Ses.OfficeIntegration.Model.Hierarchy[] hierarchies = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getQuery().cube.hierarchies;
						if (hierarchies != null)
						{
							int index = 0;
							foreach (Com.Sas.Ses.OfficeIntegration.Model.Hierarchy h in hierarchies)
							{
								// The index counts every cube hierarchy, not just server ones, so
								// a server hierarchy keeps its cube position: if only the second
								// is a server hierarchy, it gets index 2.
								index++;
								FMHierarchy tmpHierarchy = new FMHierarchy(h, this, index);
								if (h.isServer())
								{
									this._serverHierarchies.Add(tmpHierarchy);
								}
							}
						}
					}
					catch
					{
						// A failure is logged and the read returns whatever was collected before
						// it, possibly an empty collection.
						Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable: Could not get ServerHierarchies for table: " + this.Name, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
					}
				}
				return this._serverHierarchies;
			}
		}

		/// <summary>
		/// Writes one value to the cell at a worksheet row and column through a new FMCrossing, not
		/// a cached one; any exception becomes FailedUnknown.
		/// </summary>
		public FMAddIn.fmWriteBackReturn Write(int row, int column, double newValue)
		{
			try {
				FMCrossing writeCrossing = new FMCrossing(this._view, row, column);
				
				FMAddIn.fmWriteBackReturn retVal = writeCrossing.Write(newValue);
				
				return retVal;
			}
			catch
			{
				return FMAddIn.fmWriteBackReturn.FailedUnknown;
			}
			
		}

		/// <summary>
		/// Sends each cached crossing's pending NewValue as a write-back inside one book
		/// transaction that shares one response handler. It walks the _crossings field itself, so
		/// only crossings already built by Crossings are considered.
		/// </summary>
		public void BatchWrite()
		{
			// Set the writeBackOverride to true so that only 1 Commit dialog should appear when commiting all messages inside this method.
			
			FMAPIWriteBackResponseHandler WBresponse = null;
			
			try
			{
				this._table.book.wborOverride = true;
				WBresponse = new FMAPIWriteBackResponseHandler();
				// The transaction opened here is closed in the finally block, together with
				// resetting the batch and override flags.
				this._table.book.beginTransaction(this._table, this._table);
				foreach (FMCrossing cCross in this._crossings)
				{
					try
					{
						if (!double.IsNaN(cCross.NewValue)) // Access this property because we want to skip cells that the users have decided not to write back to.
						{
							// Only changed values are written; a NaN Value compares unequal to any
							// NewValue, so such cells are written as well.
							if (cCross.Value != cCross.NewValue)
							{
								Com.Sas.Ses.OfficeIntegration.View.DataChunk dataChunk = null;
								// The first DataChunk of the table is the target chunk for every
								// cell, and it is searched again for each changed crossing.
								foreach (Com.Sas.Ses.OfficeIntegration.View.Chunk chunk in this._table.chunks)
								{
									if (chunk is Com.Sas.Ses.OfficeIntegration.View.DataChunk)
									{
										dataChunk = (Com.Sas.Ses.OfficeIntegration.View.DataChunk)chunk;
										break;
									}
								}
								
								// The worksheet cell is converted to view coordinates and then to
								// a data-chunk coordinate, and the queried crossing at that view
								// cell supplies the members for the write.
								ExcelCoordinate ec = new ExcelCoordinate(cCross.Row, cCross.Column);
								
								Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vc = ec.toViewCoordinate(this._view);
								
								Com.Sas.Ses.OfficeIntegration.View.DataChunkCoordinate tmpDCC = vc.toDataChunkCoordinate(dataChunk);
								
								Com.Sas.Ses.OfficeIntegration.Model.Crossing tmpCrossing = new Com.Sas.Ses.OfficeIntegration.Model.Crossing(_table.getQueriedCrossing(vc, false), _table.getQuery());
								
								Com.Sas.Ses.OfficeIntegration.View.QueryWriteBack writeBack = new Com.Sas.Ses.OfficeIntegration.View.QueryWriteBack(this._table.book, WBresponse, this._table, tmpDCC, this._table.getQuery().cubeCode, tmpCrossing, cCross.NewValue);
																								
								
								// Queued on the book with the shared response handler; pending
								// messages are committed when the transaction ends.
								this._table.book.write(this._table, WBresponse, writeBack);
								
							}
							// Resetting to NaN marks the cell as handled, so a later BatchWrite
							// skips it; an exception before this line leaves the pending value in
							// place.
							cCross.NewValue = double.NaN;
						}
					}
					catch
					{
						//DON'T WANT A PROBLEM WITH ONE CELL TO ABORT THE BATCH WRITE
					}
				}
				
				
			}
			finally
			{
				// Put this into a finally block so that in any case we exit from this method, we will commit the pending messages.
				this._table.book.endTransaction(this._table, WBresponse);
				// Clears the batch flag set by TransactionBegin and the override set at the start,
				// whichever path left the try block.
				this._table.fmapiBatch = false;
				this._table.book.wborOverride = false;
			}


		}

		/// <summary>
		/// Sets the table's batch flag; BatchWrite's finally block is the only place in this class
		/// that clears it, so callers pair the two.
		/// </summary>
		public void TransactionBegin()
		{
			this._table.fmapiBatch = true;
		}
		
		/// <summary>
		/// Relays the controller's BeforeRefreshFromTable; each debug line is logged only after its
		/// handler returns without throwing.
		/// </summary>
		private void FMTable_BeforeRefresh()
		{
			if (this.BeforeRefresh != null)
			{
				this.BeforeRefresh();
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable: BeforeRefresh Event Fired for " + this.Name, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
			}
			
			if (this.BeforeTableRefresh != null)
			{
				try
				{
					this.BeforeTableRefresh(this);
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable: BeforeTableRefresh Event Fired for " + this.Name, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
				}
				catch (Exception ex)
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
				}
			}
			
		}
		
		/// <summary>
		/// Relays AfterRefreshFromTable. Emptying the crossing cache first means handlers that read
		/// Crossings get cells rebuilt from the refreshed layout, and any NewValue still pending in
		/// the old crossings is dropped.
		/// </summary>
		private void FMTable_AfterRefresh()
		{
			this._crossings.Clear();
			
			if (this.AfterRefresh != null)
			{
				this.AfterRefresh();
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable: AfterRefresh Event Fired for " + this.Name, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
			}
			
			if (this.AfterTableRefresh != null)
			{
				try
				{
					this.AfterTableRefresh(this);
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable: AfterTableRefresh Event Fired for " + this.Name, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
				}
				catch (Exception ex)
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
				}
			}
			
		}
		
		/// <summary>
		/// The constructor sets these wrappers; the rest of the class reads the fields directly.
		/// </summary>
		private ApplicationController ApplicationController
		{
			get
			{
        return this._controller;
			}
			set
			{
        this._controller = value;
			}
		}
		
		private BookController BookController
		{
			get
			{
        return this._bc;
			}
			set
			{
        this._bc = value;
			}
		}
		
		/// <summary>
		/// Zero-based among the book's tables, as counted by the constructor.
		/// </summary>
		public int Index 
		{
			get 
			{
				return this._index;
			}
		}
		
		public string Name
		{
			get
			{
        return this._name;
			}
			set
			{
        this._name = value;
			}
		}
		
		/// <summary>
		/// Returns the same string as Name.
		/// </summary>
		public string Code
		{
			get
			{
				return this._name;
			}
		}
		
		public bool ReadOnly
		{
			get
			{
				return this._readOnly;
			}
		}

		/// <summary>
		/// The getter reads the Table view's scale; the setter changes it only while a server
		/// provider exists and is logged in, and otherwise ignores the value without logging.
		/// </summary>
		public double ScaleValue
		{
			get
			{
				return ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).scale;
			}
			set
			{
				if (this._bc.book.serverProvider != null && this._bc.book.serverProvider.isLoggedIn())
				{
					((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).scale = value;
				}
			}
		}
		
		
		/// <summary>
		/// The getter re-reads the cube code from the view's current query each time; the setter
		/// swaps the query's cube for the one the query's cube provider returns for the given code.
		/// </summary>
		public string Model
		{
			get
			{
				
				this._model = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getQuery().cube.Code;
				
				return this._model;
			}
			set
			{
				// With a provider that is not logged in, nothing changes and nothing is logged;
				// the message below appears only when there is no provider at all.
				if (this._bc.book.serverProvider != null)
				{
					if (this._bc.book.serverProvider.isLoggedIn())
					{
						Com.Sas.Ses.OfficeIntegration.Model.Query query = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getQuery();
						Com.Sas.Ses.OfficeIntegration.Model.Cube tmpCube = query.cubeProvider.getCube(value);
						
						query.cube = tmpCube;
						
						this._model = value;

					}
				}
				else
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Could not change Results_Model. Not logged in." , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
				}
			}
		}
		
		/// <summary>
		/// Reads and writes the table's freezeCells; with no table, the getter returns false and
		/// both accessors only log.
		/// </summary>
		public bool FreezeCells
		{
			get
			{
				if (this._table != null)
				{
					return this._table.freezeCells;
				}
				else
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Could not read FreezeCells status. Not logged in." , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
					return false;
				}
			}
			set
			{
				if (this._table != null)
				{
					this._table.freezeCells = value;
				}
				else
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Could not change FreezeCells status. Not logged in." , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
				}
			}
		}

		/// <summary>
		/// The getter always returns true and the setter discards the value; each only logs a
		/// message.
		/// </summary>
		public bool RefreshOnOtherTableUpdate
		{
			get
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("RefreshOnOtherTableUpdate has been deprecated." , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_1);
				return true;
			}
			set
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("RefreshOnOtherTableUpdate has been deprecated." , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
			}
		}

		/// <summary>
		/// Builds the cache only when it is empty, with one crossing per rendered data cell in
		/// row-major order. The data block is taken to be flush with the view's bottom and right
		/// edges: with view row 5, height 10 and 6 rendered data rows, startRow is 5 + 10 - 6 = 9
		/// and rows 9 to 14 are used.
		/// </summary>
		public FMCrossingsCollection Crossings
		{
			get
			{
				
				if (this._crossings.Count == 0)
				{
					//Build a new collection of Crossings here.
					int numCol = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).numRenderedDataColumns;
					int numRow = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).numRenderedDataRows;
					
					int startRow = this._view.row + this._view.height - numRow;  //to get to the top of the table to create 'Row' property
					int startCol = this._view.column + this._view.width - numCol;   //to get to the left edge of the table to create 'Column' property
					
					int tmpRow;
					int tmpCol;
					// Each crossing gets the table's model, as Crossing(row, column) gives it, for its members.
					FMCube cube = new FMCube(this._controller, this._bc, this.Model);
					
					for (int rCnt = 0; rCnt < numRow; rCnt ++)
					{
						tmpRow = startRow + rCnt;
						
						for (int cCnt = 0; cCnt < numCol; cCnt++)
						{
							tmpCol = startCol + cCnt;
							
							// All crossings built in one pass share the single FMCube created
							// above.
							FMCrossing tmpCross = new FMCrossing(this._view, tmpRow, tmpCol);
							tmpCross.setCube(cube);
							
							this._crossings.Add(tmpCross);
						}
					}
				}
				
				return this._crossings;
			}
			
		}
		
		/// <summary>
		/// Delegates to the table; Expand and ExpandAll use it to skip cells that cannot expand.
		/// </summary>
		public bool checkExpandEnabled(Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vcoord)
		{ 
			return this._table.checkExpandEnabled(vcoord);
		}
		
		/// <summary>
		/// Expands the member's cell, found by Location over its parent hierarchy, only when the
		/// table reports the cell as expandable. A null member does nothing and every exception is
		/// swallowed, so the caller gets no failure signal.
		/// </summary>
		public void Expand(FMMember member)
		{
			try
			{
				if (member != null)
				{
					
					int row;
					int column;
					Location(member._parent, member, out row, out column);
					
					ExcelCoordinate ec = new ExcelCoordinate(row, column);
					
					Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vc = ec.toViewCoordinate(this._view);
					
					if (checkExpandEnabled(vc))
					{
						this._table.Expand(vc.row, vc.column, null);
					}
					
				}
			}
			catch{}
			
		
		}
		
		/// <summary>
		/// Uses the same lookup and checkExpandEnabled gate as Expand, but calls the table's
		/// ExpandAll.
		/// </summary>
		public void ExpandAll(FMMember member)
		{
			try
			{
				if (member != null)
				{
					
					int row;
					int column;
					
					Location(member._parent, member, out row, out column);
					
					ExcelCoordinate ec = new ExcelCoordinate(row, column);
					Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vc = ec.toViewCoordinate(this._view);
					
					if (checkExpandEnabled(vc))
					{
						this._table.ExpandAll(vc.row, vc.column, null);
					}
					
				}
			}
			catch{}
			
			
		}
		
		/// <summary>
		/// Delegates to the table; Collapse uses it as its gate.
		/// </summary>
		public bool checkCollapseEnabled(Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vcoord)
		{
			return this._table.checkCollapseEnabled(vcoord);
		}
		
		/// <summary>
		/// Locates the member's cell as Expand does and collapses it only when checkCollapseEnabled
		/// allows; a null member or any exception returns silently.
		/// </summary>
		public void Collapse(FMMember member)
		{
			try
			{
				if (member != null)
				{
					
					int row;
					int column;
					
					Location(member._parent, member, out row, out column);
					
					ExcelCoordinate ec = new ExcelCoordinate(row, column);
					Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vc = ec.toViewCoordinate(this._view);
					if (checkCollapseEnabled(vc))
					{
						this._table.Collapse(vc.row, vc.column, null);
					}
					
				}
			}
			catch{}
		}

		/// <summary>
		/// Returns one worksheet coordinate or size of a table area. For Table it covers the whole
		/// view with inclusive ends: view row 3 and height 20 give endRow 22. Other areas come from
		/// the view's chunks of the mapped type; columnOffset and rowOffset always return the
		/// view's origin, and an unknown type gives 0.
		/// </summary>
		public int Position(FMAddIn.fmArea area, FMAddIn.fmType type)
		{
			int height = 0;
			int width = 0;
						
			int startRow = 0;
			int endRow = 0;
			
			int startCol = 0;
			int endCol = 0;
			
			int rowOffset = this._view.row;
			int columnOffset = this._view.column;
			
			
			Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType chunkType = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Unknown;
			
			if (area == FMAddIn.fmArea.Table)
			{
				height = this._view.height;
				width = this._view.width;
				
				startRow = this._view.row;
				endRow = startRow + height - 1;
				
				startCol = this._view.column;
				endCol = startCol + width - 1;
			}
			else
			{
				switch (area)
				{
					case FMAddIn.fmArea.Slicer:
						chunkType = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Slicer;
						break;
					case FMAddIn.fmArea.Row:
						chunkType = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Row;
						break;
					case FMAddIn.fmArea.Column:
						chunkType = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Column;
						break;
					case FMAddIn.fmArea.Data:
						chunkType = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Data;
						break;
					case FMAddIn.fmArea.Drillpath:
						chunkType = Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Drillpath;
						break;
				}
			
				// An area with no mapped chunk type, or a type with no chunk in the view, leaves
				// start, end, width and height at 0.
				if (chunkType != Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Unknown)
				{
					foreach (Com.Sas.Ses.OfficeIntegration.View.Chunk c in ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).chunks)
					{
						if (c.type == chunkType)
						{
							if (c.type == Com.Sas.Ses.OfficeIntegration.View.Chunk.ChunkType.Slicer)
							{
								// Slicer chunks accumulate: the heights and widths of all slicer
								// chunks are summed and startRow stays at the view's top row,
								// while the columns come from the last slicer chunk scanned.
								height = height + c.endRow - c.startRow + 1;
								width = width + c.endColumn - c.startColumn + 1;
								
								startRow = this._view.row;
								endRow = startRow + height - 1;
								
								startCol = c.startColumn + columnOffset - 1;
								endCol = c.endColumn + columnOffset - 1;
							}
							else
							{
								// For other areas the last matching chunk wins. The arithmetic
								// treats chunk coordinates as 1-based within the view: a chunk
								// starting at row 4 in a view at row 10 starts at worksheet row 10
								// + 4 - 1 = 13.
								height = c.endRow - c.startRow + 1;
								width = c.endColumn - c.startColumn + 1;
								
								startRow = c.startRow + rowOffset - 1;
								endRow = c.endRow + rowOffset - 1;
								
								startCol = c.startColumn + columnOffset - 1;
								endCol = c.endColumn + columnOffset - 1;
							}
						}
					}
				}
				
			}
			
			switch (type)
			{
				case FMAddIn.fmType.startRow:
					return startRow;
					
				case FMAddIn.fmType.startColumn:
					return startCol;
					
				case FMAddIn.fmType.endRow:
					return endRow;
					
				case FMAddIn.fmType.endColumn:
					return endCol;
					
				case FMAddIn.fmType.width:
					return width;
					
				case FMAddIn.fmType.height:
					return height;
					
				case FMAddIn.fmType.columnOffset:
					return columnOffset;
			   
				case FMAddIn.fmType.rowOffset:
					return rowOffset;
					
				default:
						return 0;
			}
			
		}
		
		/// <summary>
		/// Worksheet row of the member's cell from Location, or -1 when it is not found.
		/// </summary>
		public int RowLocation(FMHierarchy hierarchy, FMMember member)
		{
			int row = -1;
			int column = -1;
			
			Location(hierarchy, member, out row, out column);
			
			return row;

		}
		
		/// <summary>
		/// Worksheet column of the member's cell from Location, or -1 when it is not found.
		/// </summary>
		public int ColumnLocation(FMHierarchy hierarchy, FMMember member)
		{
			int row = -1;
			int column = -1;
			
			Location(hierarchy, member, out row, out column);
			
			return column;

		}
		
		/// <summary>
		/// Finds the worksheet cell that shows a member, starting from -1, -1, and acts only when
		/// the hierarchy's DisplayedMembers contains the member. For a slicer hierarchy the cell is
		/// the slicer's start row plus the hierarchy's Position, in the slicer's start column.
		/// Column and Row members are found by scanning queried crossings along their axis, and any
		/// other role leaves -1.
		/// </summary>
		private void Location(FMHierarchy hierarchy, FMMember member, out int row, out int column)
		{
			row = -1;
			column = -1;
			
			if (hierarchy.Role == FMAddIn.fmRole.Slicer)
			{
				if (hierarchy.DisplayedMembers.Contains(member))
				{
					row = Position(FMAddIn.fmArea.Slicer, FMAddIn.fmType.startRow) + hierarchy.Position;
					column = Position(FMAddIn.fmArea.Slicer, FMAddIn.fmType.startColumn);
					
				}
			}
			else if (hierarchy.Role == FMAddIn.fmRole.Column)
			{
				if (hierarchy.DisplayedMembers.Contains(member))
				{
					// The probe row is the data area's start row plus the hierarchy's Position,
					// and the scan starts at the column area's first column.
					row = Position(FMAddIn.fmArea.Data, FMAddIn.fmType.startRow) + hierarchy.Position;
					int endColumn = Position(FMAddIn.fmArea.Column, FMAddIn.fmType.endColumn);
					column = Position(FMAddIn.fmArea.Column, FMAddIn.fmType.startColumn);
					
					ExcelCoordinate ec1 = new ExcelCoordinate(row, column);
					Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vc1 = ec1.toViewCoordinate(this._view);
					
					// The crossing at the first probe cell tells which tuple slot holds the
					// member's dimension; tupleIndex stays 0 when the crossing is empty or no
					// dimension code matches.
					Com.Sas.Ses.OfficeIntegration.Model.TupleHM[] tuplehm = this._table.getQueriedCrossing(vc1, false);
					int tupleIndex = 0;
					if ((tuplehm != null && tuplehm.Length != 0))
					{
						int count = tuplehm.Length;
						for (int i = 0; i < count; i++)
						{
							Com.Sas.Ses.OfficeIntegration.Model.TupleHM tupleHm = tuplehm[i];
							if (member._parent.DimensionCode == tupleHm.member.dimensionDTO.code)
							{
								tupleIndex = i;
								break;
							}
						}
					}

					
					// Walks the columns up to and including the column area's end and stops at the
					// first cell whose tuple at tupleIndex carries the member's code; with no
					// match, column stays at the area's first column. A probe that throws is
					// skipped and the scan moves on.
					for (int i = column; i <= endColumn; i++)
					{
						ec1 = new ExcelCoordinate(row, i);
						vc1 = ec1.toViewCoordinate(this._view);
						
						try
						{
							tuplehm = this._table.getQueriedCrossing(vc1, false);
							if ((tuplehm != null && tuplehm.Length != 0))
							{
								Com.Sas.Ses.OfficeIntegration.Model.TupleHM tupleHM = tuplehm[tupleIndex];
								if (member.Code == tupleHM.member.Code)
								{
									column = i;
									break;
								}
							}
						}
						catch
						{}
					}
					// The returned row is the column header row for this hierarchy, the column
					// area's start row plus Position, not the probe row.
					row = Position(FMAddIn.fmArea.Column, FMAddIn.fmType.startRow) + hierarchy.Position;
					
				}
			}
			else if (hierarchy.Role == FMAddIn.fmRole.Row)
			{
				if (hierarchy.DisplayedMembers.Contains(member))
				{
					// Mirrors the Column case: rows of the row area are scanned down the data
					// area's first column, then the row header column for this hierarchy is
					// reported.
					row = Position(FMAddIn.fmArea.Row, FMAddIn.fmType.startRow);
					int endRow = Position(FMAddIn.fmArea.Row, FMAddIn.fmType.endRow);
					column = Position(FMAddIn.fmArea.Data, FMAddIn.fmType.startColumn);
					
					ExcelCoordinate ec1 = new ExcelCoordinate(row, column);
					Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vc1 = ec1.toViewCoordinate(this._view);
					Com.Sas.Ses.OfficeIntegration.Model.TupleHM[] tuplehm = this._table.getQueriedCrossing(vc1, false);
					int tupleIndex = 0;
					if ((tuplehm != null && tuplehm.Length != 0))
					{
						int count = tuplehm.Length;
						for (int i = 0; i < count; i++)
						{
							Com.Sas.Ses.OfficeIntegration.Model.TupleHM tupleHm = tuplehm[i];
							if (member._parent.DimensionCode == tupleHm.member.dimensionDTO.code)
							{
								tupleIndex = i;
								break;
							}
						}
					}

					// The first row whose tuple at tupleIndex carries the member's code wins; with
					// no match, row stays at the row area's first row.
					for (int i = row; i <= endRow; i++)
					{
						ec1 = new ExcelCoordinate(i, column);
						vc1 = ec1.toViewCoordinate(this._view);
						
						try
						{
							tuplehm = this._table.getQueriedCrossing(vc1, false);
							if ((tuplehm != null && tuplehm.Length != 0))
							{
								Com.Sas.Ses.OfficeIntegration.Model.TupleHM tupleHM = tuplehm[tupleIndex];
								if (member.Code == tupleHM.member.Code)
								{
									row = i;
									break;
								}
							}
						}
						catch
						{}
					}
					// The column is the row area's start column plus the hierarchy's Position.
					column = Position(FMAddIn.fmArea.Row, FMAddIn.fmType.startColumn) + hierarchy.Position;
					
				}
			}
			
		}
		
		/// <summary>
		/// True when the Table view's filterValues is the NaN or the NaN-and-zeros constant; null
		/// or any other string reads as false.
		/// </summary>
		public bool FilterInvalid
		{
			get
			{
				string filterValues = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues;
				if (filterValues == null)
				{
					return false;
				}
				else
				{
					if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_None)
					{
						return false;
					}
					else if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaN)
					{
						return true;
					}
					else if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_Zeros)
					{
						return false;
					}
					else if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaNAndZeros)
					{
						return true;
					}
					else
					{
						return false;
					}
					
				}
				
			}
			// Adds or removes NaN in the combined filterValues while keeping any zeros filter:
			// with Zeros set, true gives NaNAndZeros; with NaNAndZeros set, false gives Zeros.
			// Setting true also requests NaN filtering on rows and columns, and false requests
			// none.
			set
			{
				
				string tmpFilterValues;
				
				string tmpFilterNaNLocations = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterLocations_None;
				
				tmpFilterValues = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues;
				
				if (value == true)
				{
					
					if (tmpFilterValues == null || tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_None)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaN;
					}
					else if (tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_Zeros)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaNAndZeros;
					}
					
					tmpFilterNaNLocations = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterLocations_RowsAndColumns;
				
				}
				
				if (value == false)
				{
					if (tmpFilterValues == null || tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaN)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_None;
					}
					else if (tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaNAndZeros)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_Zeros;
					}
					
					tmpFilterNaNLocations = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterLocations_None;

				}
				
				// Nothing is written unless filterValues actually changes and the provider is
				// logged in, so the locations stay as they are when the value string is already
				// right, for example when true is set while NaN is already on.
				if (tmpFilterValues != ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues && this._bc.book.serverProvider != null && this._bc.book.serverProvider.isLoggedIn())
				{
					((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues = tmpFilterValues; //set filter values here
					((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterNaNLocations = tmpFilterNaNLocations; //set filter NaN locations here
					
				}
			}
		}
		
		/// <summary>
		/// Zeros counterpart of FilterInvalid: true for the Zeros and NaN-and-zeros constants.
		/// </summary>
		public bool FilterZeros
		{
			get
			{
				string filterValues = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues;
				if (filterValues == null)
				{
					return false;
				}
				else
				{
					if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_None)
					{
						return false;
					}
					else if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaN)
					{
						return false;
					}
					else if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_Zeros)
					{
						return true;
					}
					else if (filterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaNAndZeros)
					{
						return true;
					}
					else
					{
						return false;
					}
					
				}
				
			}
			// Follows the FilterInvalid setter with the roles of NaN and zeros swapped, and writes
			// filterZerosLocations instead of filterNaNLocations.
			set
			{
				
				string tmpFilterValues;
				
				string tmpFilterZeroLocations = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterLocations_None;
				
				tmpFilterValues = ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues;
				
				if (value == true)
				{
					
					if (tmpFilterValues == null || tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_None)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_Zeros;
					}
					else if (tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaN)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaNAndZeros;
					}
					
					tmpFilterZeroLocations = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterLocations_RowsAndColumns;
				
				}
				
				if (value == false)
				{
					if (tmpFilterValues == null || tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_Zeros)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_None;
					}
					else if (tmpFilterValues == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaNAndZeros)
					{
						tmpFilterValues = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaN;
					}
					
					tmpFilterZeroLocations = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterLocations_None;

				}
				
				if (tmpFilterValues != ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues && this._bc.book.serverProvider != null && this._bc.book.serverProvider.isLoggedIn())
				{
					((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterValues = tmpFilterValues;
					((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).filterZerosLocations = tmpFilterZeroLocations;
				}
			}
		}
		
		/// <summary>
		/// Maps the table's displayDebits string to the enum; any string other than the Positive or
		/// Negative constant, including null, reads as Default.
		/// </summary>
		public FMAddIn.fmCreditsDebitsDisplay Debit 
		{
			get 
            {
				string tmpDisplayDebits = this._table.displayDebits;
				
				if (tmpDisplayDebits == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Positive)
				{
					return FMAddIn.fmCreditsDebitsDisplay.Positive;
				}
				else if (tmpDisplayDebits == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Negative)
				{
					return FMAddIn.fmCreditsDebitsDisplay.Negative;
				}
				else
				{
					return FMAddIn.fmCreditsDebitsDisplay.Default;
				}
				
            }
			// There is no login check here, unlike the filter setters; an enum value outside the
			// three handled leaves displayDebits unchanged.
			set 
            {
				
				
				
				if (value == FMAddIn.fmCreditsDebitsDisplay.Positive)
				{
					this._table.displayDebits = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Positive;
				}
				else if (value == FMAddIn.fmCreditsDebitsDisplay.Negative)
				{
					this._table.displayDebits = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Negative;
				}
				else if (value == FMAddIn.fmCreditsDebitsDisplay.Default)
				{
					this._table.displayDebits = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Default;
				}	
				
				
			}
		}
		
		/// <summary>
		/// Same mapping as Debit, over displayCredits.
		/// </summary>
		public FMAddIn.fmCreditsDebitsDisplay Credit 
        {
			get 
            {
				
				string tmpDisplayCredits = this._table.displayCredits;
				
				if (tmpDisplayCredits == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Positive)
				{
					return FMAddIn.fmCreditsDebitsDisplay.Positive;
				}
				else if (tmpDisplayCredits == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Negative)
				{
					return FMAddIn.fmCreditsDebitsDisplay.Negative;
				}
				else
				{
					return FMAddIn.fmCreditsDebitsDisplay.Default;
				}
            
            }
            set 
            {
				
				if (value == FMAddIn.fmCreditsDebitsDisplay.Positive)
				{
					this._table.displayCredits = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Positive;
				}
				else if (value == FMAddIn.fmCreditsDebitsDisplay.Negative)
				{
					this._table.displayCredits = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Negative;
				}
				else if (value == FMAddIn.fmCreditsDebitsDisplay.Default)
				{
					this._table.displayCredits = Com.Sas.Ses.OfficeIntegration.View.Constants.Table_creditsDebitsDisplay_Default;
				}
				
			}
		}
		
		/// <summary>
		/// The setter applies the value only while the server provider is logged in, and ignores it
		/// silently otherwise.
		/// </summary>
		public bool DisplayDebitCreditOnLabel
		{
			get
			{
				
				return ((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).displayDebitCreditOnLabel;
				
				
			}
			set
			{
				
				if (this._bc.book.serverProvider != null && this._bc.book.serverProvider.isLoggedIn())
				{
					((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).displayDebitCreditOnLabel = value;
					
				}
				
			}
		}

		/// <summary>
		/// Asks a new FMCrossing at that worksheet cell whether it can be written; any exception
		/// reads as false.
		/// </summary>
		public bool Writeable(int row, int column)
		{
			try
			{
				FMCrossing writeCrossing = new FMCrossing(this._view, row, column);
				
				bool canWrite = writeCrossing.Writeable;
				
				return canWrite;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Refreshes the Table view, requerying when requery is true; the second refresh argument
		/// is always false here.
		/// </summary>
		public void Refresh(bool requery)
		{
			((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).refresh(requery, false);
		}
		
		/// <summary>
		/// True when the sheet name equals the view's sheet exactly, case included, and the cell
		/// lies inside the data area with inclusive bounds. The non-short-circuit &amp; makes all
		/// four Position calls run, and each one scans the chunks.
		/// </summary>
		public bool isDataArea(string sheetName, int row, int column)
		{
			if (sheetName == this._view.vi.getSheet())
			{
				if ((this.Position(FMAddIn.fmArea.Data, FMAddIn.fmType.startRow) <= row & this.Position(FMAddIn.fmArea.Data, FMAddIn.fmType.endRow) >= row)
				   						&
				    (this.Position(FMAddIn.fmArea.Data, FMAddIn.fmType.startColumn) <= column & this.Position(FMAddIn.fmArea.Data, FMAddIn.fmType.endColumn) >= column))
				{
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Passes the row and column straight to a ViewCoordinate without the worksheet-to-view
		/// conversion Expand uses, so callers supply view coordinates; zero or negative values do
		/// nothing.
		/// </summary>
		public void FilterMembers(int row, int column)
		{
			if (row > 0 & column > 0)
			{
				Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate vc = new Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate(row, column);
				object userInfo = null;
				this._table.FilterMembers(vc, userInfo);
			}
		}
		
		/// <summary>
		/// Adds one member-combination filter built from the non-null members, each as a TupleHM on
		/// its parent's hierarchy tagged "API". Nothing happens without a current query or when an
		/// equal crossing is already among the filters, so adding the same combination twice keeps
		/// one copy. The filters array is replaced with a new array, not edited.
		/// </summary>
		public void FilterMemberCombinations(FMMembersCollection mems)
		{
			
			System.Collections.ArrayList crossArrList = new System.Collections.ArrayList();
			Com.Sas.Ses.OfficeIntegration.Model.Query currentQuery = this._table.getQuery();
			
			if (currentQuery == null)
			{
				return;
			}
			
			foreach (FMMember mem in mems)
			{
				if (mem != null)
				{
					crossArrList.Add(
						new Com.Sas.Ses.OfficeIntegration.Model.TupleHM(
							mem._member,
							mem._parent._hierarchy,
							"API"
						)
					);
				}
			}
			
			Com.Sas.Ses.OfficeIntegration.Model.Crossing newCross = new Com.Sas.Ses.OfficeIntegration.Model.Crossing((Com.Sas.Ses.OfficeIntegration.Model.TupleHM[])crossArrList.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.TupleHM))
				, currentQuery);
			
			bool crossExists = false;
			if (this._table.filters != null && this._table.filters.Length != 0)
			{
				foreach (Com.Sas.Ses.OfficeIntegration.Model.Crossing tmpCross in this._table.filters)
				{
					if (tmpCross.equals(newCross, currentQuery))
					{
						crossExists = true;
						break;
					}
				}
			}
			
			if (!crossExists)
			{
				System.Collections.ArrayList tmpFilters;
				if (this._table.filters != null && this._table.filters.Length != 0)
				{
					tmpFilters = new System.Collections.ArrayList(this._table.filters);
				}
				else
				{
					tmpFilters = new System.Collections.ArrayList();
				}
				tmpFilters.Add(newCross);
				
				this._table.filters = (Com.Sas.Ses.OfficeIntegration.Model.Crossing[])tmpFilters.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.Crossing));
			}
			
		}
		
		/// <summary>
		/// Removes every filter equal to the crossing built from the given members, compared
		/// against the current query. The filters stay untouched when none match, and when the last
		/// one is removed, filters becomes null rather than an empty array.
		/// </summary>
		public void UnFilterMemberCombinations(FMMembersCollection mems)
		{
			
			if (this._table.filters == null)
			{
				return;
			}
			
			if(this._table.filters.Length == 0)
			{
				return;
			}
			
			System.Collections.ArrayList crossArrList = new System.Collections.ArrayList();
			Com.Sas.Ses.OfficeIntegration.Model.Query currentQuery = this._table.getQuery();
			
			if (currentQuery == null)
			{
				return;
			}
			
			foreach (FMMember mem in mems)
			{
				if (mem != null)
				{
					
					crossArrList.Add(
						new Com.Sas.Ses.OfficeIntegration.Model.TupleHM(
							mem._member,
							mem._parent._hierarchy,
							"API"
						)
					);

				
				}
			}
			
			
			
			
			Com.Sas.Ses.OfficeIntegration.Model.Crossing newCross = new Com.Sas.Ses.OfficeIntegration.Model.Crossing((Com.Sas.Ses.OfficeIntegration.Model.TupleHM[])crossArrList.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.TupleHM))
				, currentQuery);
			
			bool crossExists = false;
			System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Model.Crossing> tmpFilters = new System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Model.Crossing>();
			
			foreach (Com.Sas.Ses.OfficeIntegration.Model.Crossing tmpCross in this._table.filters)
			{
				if (tmpCross.equals(newCross, currentQuery))
				{
					crossExists = true;
				}
				else
				{
					tmpFilters.Add(tmpCross);
				}
			}
			
			
			
			if (crossExists)
			{
				
				if (tmpFilters != null && tmpFilters.Count > 0)
				{
					this._table.filters = tmpFilters.ToArray();

				}
				else
				{
					this._table.filters = null;
				}
				
			}
			


			
		}
		
		/// <summary>
		/// Sets filters to null; a null or empty array is left as it was.
		/// </summary>
		public void RemoveAllMemberCombinationFilters()
		{
			
			if (this._table.filters == null)
			{
				return;
			}
			
			if(this._table.filters.Length == 0)
			{
				return;
			}
			
			this._table.filters = null;
			
		}

		#region Duplicate Code
		
		/// <summary>
		/// Only the zero flags matter: both give RC, rows only give RO, columns only give CO, and
		/// neither gives NONE; the NaN flags are ignored.
		/// </summary>
		private Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations getFilterZeroLocationsEnum(bool chkNaNRows, bool chkNaNColumns, bool chkZeroRows, bool chkZeroColumns)
		{

			if (chkZeroRows && chkZeroColumns)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.RC;
			}
			if (chkZeroRows)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.RO;
			}
			if (chkZeroColumns)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.CO;
			}
			return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.NONE;
		}

		/// <summary>
		/// Same mapping over the NaN flags, ignoring the zero flags.
		/// </summary>
		private Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations getFilterNaNLocationsEnum(bool chkNaNRows, bool chkNaNColumns, bool chkZeroRows, bool chkZeroColumns)
		{

			if (chkNaNRows && chkNaNColumns)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.RC;
			}
			if (chkNaNRows)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.RO;
			}
			if (chkNaNColumns)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.CO;
			}
			return Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations.NONE;
		}

		/// <summary>
		/// Any NaN flag together with any zero flag gives NaNAndZeros; otherwise the result is NaN,
		/// Zeros or None, depending on which group has a flag set. Example: NaN on rows and zeros
		/// on columns give NaNAndZeros, with zero locations CO and NaN locations RO.
		/// </summary>
		private string getFilterValues(bool chkNaNRows, bool chkNaNColumns, bool chkZeroRows, bool chkZeroColumns)
		{

			if ((chkNaNRows || chkNaNColumns) && (chkZeroRows || chkZeroColumns))
			{
				return Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaNAndZeros;
			}
			if (chkNaNRows || chkNaNColumns)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_NaN;
			}
			if (chkZeroRows || chkZeroColumns)
			{
				return Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_Zeros;
			}
			return Com.Sas.Ses.OfficeIntegration.View.Constants.Table_filterValues_None;
		}

		/// <summary>
		/// Rewrites both location strings and filterValues from the four flags together; it does
		/// nothing for a null table or when the provider is missing or not logged in.
		/// </summary>
		private void setTableFilterValues(Com.Sas.Ses.OfficeIntegration.View.Table table, bool chkNaNRows, bool chkNaNColumns, bool chkZeroRows, bool chkZeroColumns)
		{
			if (table == null)
			{
				return;
			}
			if (this._bc.book.serverProvider != null && this._bc.book.serverProvider.isLoggedIn())
			{
				Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations valueLocationsEnum = this.getFilterZeroLocationsEnum(chkNaNRows, chkNaNColumns, chkZeroRows, chkZeroColumns);
				Com.Sas.Ses.OfficeIntegration.View.Table.FilterLocations nanLocationsEnum = this.getFilterNaNLocationsEnum(chkNaNRows, chkNaNColumns, chkZeroRows, chkZeroColumns);
				table.filterZerosLocations = Com.Sas.Ses.OfficeIntegration.View.Table.getFilterLocationsString(valueLocationsEnum);
				table.filterNaNLocations = Com.Sas.Ses.OfficeIntegration.View.Table.getFilterLocationsString(nanLocationsEnum);
				
				table.filterValues = this.getFilterValues(chkNaNRows, chkNaNColumns, chkZeroRows, chkZeroColumns);
			}
		}

		#endregion
		
		/// <summary>
		/// The getter reports false whenever FilterInvalid is off, whatever the individual flag
		/// says. The setter reads all four flags, replaces the NaN-rows flag and rewrites every
		/// filter setting from them: with only NaN on columns set, turning rows on gives NaN
		/// locations RC and values NaN.
		/// </summary>
		public bool FilterInvalidOnRows
		{
			get
			{
				if (!this.FilterInvalid)
				{
					return false;
				}
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				
				return chkNaNRows;
			}
			set
			{
				Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)this._view;
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				table.getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				chkNaNRows = value;
				
				this.setTableFilterValues(table, chkNaNRows, chkNaNColumns, chkZeroRows, chkZeroColumns);
			}
		}

		/// <summary>
		/// Same pattern for zeros on rows, with the getter gated on FilterZeros.
		/// </summary>
		public bool FilterZerosOnRows
		{
			get
			{
				if (!this.FilterZeros)
				{
					return false;
				}
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				return chkZeroRows;
			}
			set
			{
				Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)this._view;
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				table.getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				chkZeroRows = value;
				this.setTableFilterValues(table, chkNaNRows, chkNaNColumns, chkZeroRows, chkZeroColumns);
			}
		}

		/// <summary>
		/// Same pattern for NaN on columns, with the getter gated on FilterInvalid.
		/// </summary>
		public bool FilterInvalidOnColumns
		{
			get
			{
				if (!this.FilterInvalid)
				{
					return false;
				}
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				return chkNaNColumns;
			}
			set
			{
				Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)this._view;
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				table.getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				chkNaNColumns = value;
				this.setTableFilterValues(table, chkNaNRows, chkNaNColumns, chkZeroRows, chkZeroColumns);
			}
		}

		/// <summary>
		/// Same pattern for zeros on columns, with the getter gated on FilterZeros.
		/// </summary>
		public bool FilterZerosOnColumns
		{
			get
			{
				if (!this.FilterZeros)
				{
					return false;
				}
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				((Com.Sas.Ses.OfficeIntegration.View.Table)this._view).getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				return chkZeroColumns;
			}
			set
			{
				Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)this._view;
				bool chkNaNRows;
				bool chkNaNColumns;
				bool chkZeroRows;
				bool chkZeroColumns;
				table.getIndivdualFilterValues(out chkNaNRows, out chkNaNColumns, out chkZeroRows, out chkZeroColumns);
				chkZeroColumns = value;
				this.setTableFilterValues(table, chkNaNRows, chkNaNColumns, chkZeroRows, chkZeroColumns);
			}
		}
		
		/// <summary>
		/// Reallocates one worksheet cell through the TableController and maps the response to an
		/// FMAddIn code. It needs a book whose server provider has a TPI, and a cell that the
		/// client state calls reallocatable; otherwise it returns the matching failure code at
		/// once.
		/// </summary>
		public FMAddIn.fmWriteBackReturn Reallocate(int row, int column)
		{
			FMAddIn.fmWriteBackReturn rc = FMAddIn.fmWriteBackReturn.FailedUnknown;
			FMAPIReallocateWriteBackResponseHandler rcResponseHandler = new FMAPIReallocateWriteBackResponseHandler();
			try
			{
				if (this._bc.book == null || (this._bc.book.serverProvider == null) || (this._bc.book.serverProvider.getTPI() == null))
				{
					return FMAddIn.fmWriteBackReturn.FailedTemplateOrFormRequired;
				}
				
				if (!isCellReallocatable(row,column))
				{
					return FMAddIn.fmWriteBackReturn.FailedReallocationNotAvailable;
				}
				
				if (this._table != null)
				{
					ExcelCoordinate excelCoordinate = new ExcelCoordinate(row, column);
					// Converted against _table, because the controller takes view coordinates.
					Com.Sas.Ses.OfficeIntegration.View.ViewCoordinate viewCoordinate = excelCoordinate.toViewCoordinate(this._table);
					Com.Sas.Ses.OfficeIntegration.Model.Crossing invalidCrossing = new Com.Sas.Ses.OfficeIntegration.Model.Crossing(this._table.getQueriedCrossing(viewCoordinate, false), this._table.getQuery());
					
					this._tableController.Reallocate(viewCoordinate.row, viewCoordinate.column, rcResponseHandler);
					
					// An empty response dictionary means success; otherwise the first value
					// enumerated is converted. A null dictionary, a null table or an exception
					// leaves the result at FailedUnknown.
					if (rcResponseHandler.postRcsDict != null)
					{
						if (rcResponseHandler.postRcsDict.Count == 0)
						{
							return FMAddIn.fmWriteBackReturn.Succeeded;
						}
						else if (rcResponseHandler.postRcsDict.Count > 0) // Retrieve the first response in the dictionary.
						{
							Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn rcCode = default(Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn);
							
							foreach (Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn rc1 in rcResponseHandler.postRcsDict.Values)
							{
								rcCode = rc1;
								break;
							}
							
						   rc = FMCrossing.convertToFMAddinRc(rcCode);
						}
						
					}
				}
				
			}
			catch (Exception ex)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
			
			return rc;
			
		}
		
		/// <summary>
		/// Reallocates the whole table with the same preconditions as Reallocate. The result maps
		/// return codes to ints and counts as success when empty or when Succeeded is its only key;
		/// otherwise the first key enumerated is converted.
		/// </summary>
		public FMAddIn.fmWriteBackReturn ReallocateTable()
		{
			
			FMAddIn.fmWriteBackReturn rc = FMAddIn.fmWriteBackReturn.FailedUnknown;
			try
			{
				if (this._bc.book == null || (this._bc.book.serverProvider == null) || (this._bc.book.serverProvider.getTPI() == null))
				{
					return FMAddIn.fmWriteBackReturn.FailedTemplateOrFormRequired;
				}
				
				if (!isTableReallocatable())
				{
					return FMAddIn.fmWriteBackReturn.FailedReallocationNotAvailable;
				}

				
				if (this._table != null)
				{
					System.Collections.Generic.Dictionary<Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn, int> result = new System.Collections.Generic.Dictionary<Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn, int>();
					this._tableController.ReallocateTable(result);
					
					if (result != null)
					{
						if (result.Count == 0 || (result.Count == 1 && result.ContainsKey(Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn.Succeeded)))
						{
							return FMAddIn.fmWriteBackReturn.Succeeded;
						}
						else
						{
							Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn rcCode = default(Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn);
							
							foreach (Com.Sas.Ses.OfficeIntegration.Model.CommonUtils.WriteBackReturn rc1 in result.Keys)
							{
								rcCode = rc1;
								break;
							}
							
						   rc = FMCrossing.convertToFMAddinRc(rcCode);
						}
						
					}
				}
			}
				catch (Exception ex)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
			
			return rc;
			
		}
		
		/// <summary>
		/// Holds the holdable cells among the given crossings through the TableController, using
		/// each crossing's _tupleHMsWrite. A null or empty collection, or a book without a TPI,
		/// returns early; cells failing isCellHoldable are skipped with a log line, and exceptions
		/// are traced.
		/// </summary>
		public void AddHold(FMCrossingsCollection crossings)
		{
			
			try
			{
				if (crossings == null || crossings.Count < 1)
				{
					return;
				}

				if (this._bc.book == null || (this._bc.book.serverProvider == null) || (this._bc.book.serverProvider.getTPI() == null))
				{
					Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Not able to hold cells. Must have template or form." , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
					return;
				}
				
				System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Model.TupleHM[]> tupleHMArrays = new System.Collections.Generic.List<Com.Sas.Ses.OfficeIntegration.Model.TupleHM[]>();
				foreach (FMCrossing cross in crossings)
				{
					
					if (isCellHoldable(cross.Row, cross.Column))
					{
						tupleHMArrays.Add(cross._tupleHMsWrite);
					}

				}
				
				// Called even when every crossing was skipped, in which case the list is empty.
				this._tableController.HoldCell(tupleHMArrays);
			}
			catch (Exception ex)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(ex, string.Empty, Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
		}
		
		/// <summary>
		/// Builds the client state for the worksheet cell from the workbook's server and asks
		/// whether the coordinate can be held, logging a refusal.
		/// </summary>
		private bool isCellHoldable(int row, int column)
		{
			
			ExcelCoordinate excelCoord = new ExcelCoordinate(row, column);         
			ClientState clstate = new ClientState(SAS.FM.Common.Addin.Server(this._bc.workbook), this._bc, excelCoord, null, SAS.FM.Common.Addin.Server(this._bc.workbook).isFMSInstalled);
		
			
			if (clstate == null)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Cell state unavailable. Not able to hold cell (row, column): " + row + " , " + column , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
				return false;
			}
			
			bool canHold = clstate.isCoordinateOkHoldable();
			
			if (!canHold)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Not able to hold cell (row, column): " + row + " , " + column , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
			
			return canHold;
		}
		
		/// <summary>
		/// Same client-state check for reallocation, which Reallocate runs before any call to the
		/// controller.
		/// </summary>
		private bool isCellReallocatable(int row, int column)
		{
			
			ExcelCoordinate excelCoord = new ExcelCoordinate(row, column);
			ClientState clstate = new ClientState(SAS.FM.Common.Addin.Server(this._bc.workbook), this._bc, excelCoord, null, SAS.FM.Common.Addin.Server(this._bc.workbook).isFMSInstalled);
			
			
			if (clstate == null)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Cell state is unavailable. Not able to reallocate cell (row, column): " + row + " , " + column , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
				return false;
			}
			
			bool canReallocate = clstate.isCoordinateOkReallocatable();
			
			if (!canReallocate)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Not able to reallocate cell (row, column): " + row + " , " + column , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
			
			return canReallocate;
		}

		/// <summary>
		/// The null and supplemental checks only log; the answer comes from the table's own
		/// isTableReallocatable.
		/// </summary>
		private bool isTableReallocatable()
		{
			
			if (this._table == null)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Not able to reallocate table as table is null: " + this.Name , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
			
			if (this._table is Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Not able to reallocate table as table is supplemental: " + this.Name , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
			
			bool canReallocate = this._table.isTableReallocatable();
			
			if (!canReallocate)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage(" Not able to reallocate table: " + this.Name , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_NONE);
			}
			
			return canReallocate;
		}
		
		/// <summary>
		/// Returns a new, empty FMCrossingsCollection separate from this table's cached crossings;
		/// if construction throws, it logs the message and returns null.
		/// </summary>
		public FMCrossingsCollection GetNewCrossingsCollection()
		{
			FMCrossingsCollection _fmCrossings = null;
			
			try
			{
				_fmCrossings = new FMCrossingsCollection();
			}
			catch (Exception ex)
			{
				Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMTable exception creating new FMCrossingsCollection: " + ex.Message.ToString() , Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_MESSAGE_LEVEL_2);
				
			}

			
			return _fmCrossings;
		}
		
		#endregion
		
	}
}
