using System;
using System.Collections;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Interop.Excel;

namespace PririTor
{
    public partial class TableController : ViewController
    {
        private void removeShownCalculatedValuesFromCVRange() {
		if (view == null)
			return;

		// STEP 0: check memory to see if there's anything to do	
		Table mView = (Table) view;
		Query q = mView.getQuery();
		if (q == null) return;        			    
		if (q.cube == null) return;
        
		// STEP 1: ensure this cell has memory
		if (mView.calculatedValues == null || (mView.calculatedValues.Length == 0))
			return;

		Worksheet worksheet = getWorksheet();
		BookController bc = getBookController();
		if (bc == null) return;    
		// Nothing is hidden in the book, so there is nothing to restore.
		if (bc.book.numHiddenCalculatedValues <= 0) return;
		HiddenCalculatedValueManager hcvm = bc.getHiddenCalculatedValueManager();
		if (hcvm == null) return;    

		// STEP 2: If my cells suggest that some calculated value is in the matrix, 
		// remember it for later
		if (mView.chunks == null || (mView.chunks.Length == 0)) return;
		// isRefreshing is saved and restored rather than reset, so an outer refresh in progress is
		// not ended early.
		bool oldIsRefreshing = ((FormElement) view).isRefreshing;
		((FormElement) view).isRefreshing = true;
		Range topLeft, bottomRight, matrix;
		int topRow = row;
		int leftCol = column;
		foreach (Chunk chunk in mView.chunks) {
			if (chunk.type == Chunk.ChunkType.MATRIX) {
				// Chunk bounds are 1-based within the table, so one is subtracted when offsetting
				// from the table's top-left sheet cell.
				topLeft = (Range)worksheet.Cells[topRow + chunk.startRow - 1,
												 leftCol + chunk.startColumn - 1];
				bottomRight = (Range)worksheet.Cells[topRow + chunk.endRow - 1,
													 leftCol + chunk.endColumn - 1];
				matrix = worksheet.get_Range(topLeft, bottomRight);

				int numrows = matrix.Rows.Count;
				int numcols = matrix.Columns.Count;

				ArrayList cvsReferenced = new ArrayList();
				ArrayList rowsReferenced = new ArrayList();
				ArrayList colsReferenced = new ArrayList();
				foreach (CalculatedValue cv in mView.calculatedValues) {
					for (int c1 = 1; c1 <= numrows; c1++) {
						for (int c2 = 1; c2 <= numcols; c2++) {
							// The lattice is 0-based while the Excel range loops are 1-based; a
							// value matching several cells is recorded once per cell, so
							// duplicates are expected.
							if (mView.crossingLattice[c1 - 1, c2 - 1].equals(cv, q)) {
								cvsReferenced.Add(cv);
								rowsReferenced.Add(c1);
								colsReferenced.Add(c2);
							}
						}
					}
				}
				if (cvsReferenced.Count > 0) {
					// The returned expressions line up by index with cvsReferenced, so
					// rowsReferenced[c] and colsReferenced[c] give the matrix cell for
					// expressions[c].
					string[] expressions = hcvm.remove((CalculatedValue[])cvsReferenced.ToArray( typeof( CalculatedValue ) ), this);
					
					// Calc. mode should be manual; but just in case
					// they want to set the calc mode to Automatic again...
					Application app = null;
					bool oldScreenUpdating = false;
					XlCalculation oldCalculation = XlCalculation.xlCalculationManual;
					if (worksheet != null) {
						app = worksheet.Application;
						
						ApplicationController.AddRefComObject( app,
						                                      "removeShownCalculatedValuesFromCVRange");						
						oldScreenUpdating = app.ScreenUpdating;
						// Previous calculation and screen-updating settings are captured so they
						// can be restored once every formula has been written.
						oldCalculation = app.Calculation;
						app.ScreenUpdating = false;
						app.Calculation = XlCalculation.xlCalculationManual;
					}
	
					bool oldHoldCDA = bc.holdCDA;
					// holdCDA is held while formulas are written back and restored to its previous
					// value afterwards rather than cleared, so nested callers keep their setting.
					bc.holdCDA = true;
					for (int c = 0; c < expressions.Length; c++) {
						string cexp = expressions[c];
						if ((cexp != null) && (cexp.Length > 0) && (cexp.CompareTo( "" ) != 0)) {
							// hopefully we do not attempt to remove calc values from cells that are
							// not part of our current area of the spreadsheet. try/catch used jic.	
							try {
								// These locals shadow the controller's row and column fields; they
								// index into the matrix range, so they are 1-based matrix offsets,
								// not sheet coordinates.
								int row = (int) rowsReferenced[c];
								int column = (int) colsReferenced[c];

								// place calculated value back into its cell of the matrix
								((Range) matrix[row, column]).setFormulaInvariantAsString( cexp );

								if (app != null) {
									// Screen updating is forced off again after each write, in
									// case writing the formula turned it back on.
									app.ScreenUpdating = false;
								}
					
							} catch (Exception e) {
								Com.Sas.Ses.OfficeIntegration.Model.Global.TraceException(e, string.Empty);
							}
						}
					}
					bc.holdCDA = oldHoldCDA;

					if (app != null) {
						app.Calculation = oldCalculation;
						app.ScreenUpdating = oldScreenUpdating;
						
						// Releases the reference added above; the AddRef and Release calls must
						// stay paired.
						ApplicationController.ReleaseComObject( app, "removeShownCalculatedValuesFromCVRange" );
					}
					
					
				}
			}
		} // periodically cull *inner* CVs that are not in the table

		// Runs after every chunk has been restored so values no longer shown are culled only once
		// the table's final layout is in place.
		scrubCVRange();
		((FormElement) view).isRefreshing = oldIsRefreshing;
	}
	
	/// <summary>
	/// This method removes any calc values that are no longer shown by
	/// the table. So, suppose you expand a member. That calc value
	/// is now _always_ in our hidden space. The only way to rid ourselves
	/// of it is to remove it from the hash table (since it's always visible).
	/// </summary>
	private void scrubCVRange() {
		if (view == null) return;
		BookController bc = getBookController();
		if (bc == null) return;
		HiddenCalculatedValueManager hcvm = bc.getHiddenCalculatedValueManager();
		if (hcvm == null) return;
		bool oldIsRefreshing = ((FormElement) view).isRefreshing;
		((FormElement) view).isRefreshing = true;
		hcvm.validate();
		((FormElement) view).isRefreshing = oldIsRefreshing;
	}
	
	/// <summary>
	/// Tells whether a verb changes the layout of the table, so that shown
	/// calculated values must be saved before it and put back after it.
	/// </summary>
	private bool affectsTableState( Verb v ) {
		// Any verb added here is also bracketed by save-before and restore-after of shown
		// calculated values.
		if ( (v.id == Constants.TableController_Verb_Pivot_id)
		     || (v.id == Constants.TableController_Verb_ShowMembers_id)
			 || (v.id == Constants.TableController_Verb_ChangeResult_id)
			 || (v.id == Constants.FMS_MainMenu_UpdateMetaData_id)
			 || (v.id == Constants.TableController_Verb_FilterMembers_id)
			 || (v.id == Constants.TableController_Verb_TableStyles_id)
			 || (v.id == Constants.TableController_Verb_UnfilterMembers_id)
			 || (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_DrillDown_id)
			 || (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_DrillUp_id)
			 || (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_Expand_id)
			 || (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_ExpandAll_id)
			 || (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_Collapse_id)
			 || (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_ReverseNavigationDirection_id)
			 || (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_HideMember_id)
			 ) {
			return( true );
		}
		return( false );
	}
	
	/// <summary>
	///  addendum: Tables are not responsible for controlling the layout of the member
	///  editor. Indeed, chunks of a table can be hidden without the knowledge of the table.
	///  So we have an interesting trick here, where some of the chunks after must be plugged in
	///  when you ask for the uipoint.
	/// </summary>
    public override void getUIPoint(int height, int width, out int uiRow, out int uiColumn) {
		base.getUIPoint(height, width, out uiRow, out uiColumn);

		// _uiPoint exists only between beforeDoVerb and afterDoVerb; outside that the base result
		// stands.
		if (_uiPoint == null)
			return;
	// Only expand, expand-all and collapse set insert, so other verbs return the active cell
	// unchanged.
	if (_uiPoint.insert) {
			if (_uiPoint.reversed) {
				if (_uiPoint.chunkType == Chunk.ChunkType.COLUMN) {
					// For a reversed hierarchy new rows or columns appear before the active cell,
					// so the point moves back by the amount the table shrank; e.g. width 8 before
					// and 5 now moves the column left by 3.
					if (width < this.width) {
						_uiPoint.column -= (this.width - width);
					}
				} else if (_uiPoint.chunkType == Chunk.ChunkType.ROW) {
					if (height < this.height) {
						_uiPoint.row -= (this.height - height);
					}
				}
			} else {
				if (_uiPoint.chunkType == Chunk.ChunkType.COLUMN) {
					// Otherwise inserted members follow the active cell, so the editor is placed
					// one past it.
					_uiPoint.column += 1;
				} else if (_uiPoint.chunkType == Chunk.ChunkType.ROW) {
					_uiPoint.row += 1;
				}
			}
	}
		uiRow = _uiPoint.row;
		uiColumn = _uiPoint.column;
	}
	
	private void determineUIPoint(Verb v) {
		_uiPoint = new UIPoint();
		_uiPoint.insert = false;
		if (v != null) {
			if ((v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_Expand_id)
				|| (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_ExpandAll_id)
				|| (v.id == Com.Sas.Ses.OfficeIntegration.View.Constants.Table_Verb_Collapse_id)) {
				_uiPoint.insert = true;
			}
		}

		Range r = getActiveCell();
		// Stays -1 when the active cell lies outside this table.
		_uiPoint.row = -1;       // signal failure
		_uiPoint.column = -1;    // signal failure
		ExcelCoordinate ec = new ExcelCoordinate(r.Row, r.Column);
		if (containsCell(ec, r.Worksheet)) {
			_uiPoint.row = r.Row;
			_uiPoint.column = r.Column;
			Table t = (Table) view;
			ViewCoordinate vc = ec.toViewCoordinate(this);
			_uiPoint.reversed = false;
			_uiPoint.chunkType = Chunk.ChunkType.NONE;
			if (_uiPoint.insert) {
				Chunk c = t.getChunk(vc);
				if (c != null) {
					if (c.type == Chunk.ChunkType.COLUMN) {
						_uiPoint.chunkType = Chunk.ChunkType.COLUMN;
					} else if (c.type == Chunk.ChunkType.ROW) {
						_uiPoint.chunkType = Chunk.ChunkType.ROW;
					}
				}
				QueryHierarchy qh = t.getQueryHierarchy(vc);
				if (qh != null) {
					if (qh.isReversed()) {
						_uiPoint.reversed = true;
					}
				}
			}
		}
	}

	public override void beforeDoVerb(Verb v) {
		base.beforeDoVerb(v);
		if (affectsTableState(v)) {
			addShownCalculatedValuesToCVRange();
		}
		// Recorded before the verb runs, while the active cell still refers to the pre-change
		// layout.
		determineUIPoint(v);
	}
	
	public override void afterDoVerb(Verb v) {
		base.afterDoVerb(v);
		
		if (affectsTableState(v)) {
			removeShownCalculatedValuesFromCVRange();
		}
		
		// Cleared so a later getUIPoint call does not reuse a point from a finished verb.
		_uiPoint = null;
	}	
 
    }
}
