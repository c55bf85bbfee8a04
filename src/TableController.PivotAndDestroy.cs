/*
 * Runs the table's pivot dialog, applies the chosen layout to the table's query, and tears the
 * table controller down when its view is destroyed. Pivot checks that cells are not frozen, works
 * out which dimensions shared slicers lock, fills the dialog with the current layout from
 * PrePivot, and on OK hands the result to PostPivot. PostPivot compares the new column, row and
 * slicer hierarchies with the query's chunks and either returns, swaps the row and column chunks,
 * or rebuilds the changed chunks, then updates shared slicers and refreshes the table. onDestroy
 * detaches supplemental tables, clears shared slicers, workbook controls, validation and the
 * hidden data sheet, and calls the base last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using System.Linq;
using SAS.FM.ExcelAddin;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using SAS.Shared.MSOffice;

using Table = Com.Sas.Ses.OfficeIntegration.View.Table;
using View = Com.Sas.Ses.OfficeIntegration.View.View;
using Range = Microsoft.Office.Interop.Excel.Range;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;

namespace PririTor
{
	public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
	{
		#region Member Variables
		
		#endregion


		#region Pivot
		/// <summary>
		/// ht and htSlicerMembers are looked up by QueryHierarchy and give Member[][] display
		/// members; htSlicerMembers overrides ht for slicer hierarchies. The query is changed in
		/// place, and every path past the "nothing changed" return ends with one table refresh.
		/// </summary>
		public void PostPivot(Hierarchy[] hsColumns, Hierarchy[] hsRows, Hierarchy[] hsSlicers, Hashtable ht, Hashtable htSlicerMembers)
		{
			Query query = ((Table)view).getQuery();
			if (query == null) return;
			Table table = (Table)view;
			// newC and newR are read for their Length without a null check, so callers must pass
			// arrays here; only the slicer array may be null or empty.
			QueryHierarchy[] newC = getQHFromHierarchies(hsColumns, query);
			QueryHierarchy[] newR = getQHFromHierarchies(hsRows, query);
			QueryHierarchy[] newS = getQHFromHierarchies(hsSlicers, query);
			// If this check is true, we are not required to do any swapping and thus don't mark the chunks as dirty
			bool identicalEnough = false;
			bool columnChangeOnly = false;
			bool rowChangeOnly = false;
			ArrayList reverseHierarchies = new ArrayList();
			// A null or empty new slicer list and a query with no slicers both count as zero
			// slicers.
			int numNewS = 0;
			if (newS != null && newS.Length > 0)
				numNewS = newS.Length;
			int numOldS = 0;
			if (query.hasSlicers)
				numOldS = query.slicerQueryChunk.numHierarchies;
			// Test to see if we can just swap the current chunks and not require re-rendering of data
			identicalEnough = false;
			// The layout counts as unchanged only when lengths match and every hierarchy is Equal
			// at the same index, so order matters: old columns [A,B] and new columns [B,A] are not
			// identical. When both slicer counts are zero the slicer loop is skipped and the
			// slicers count as equal.
			if (newC.Length == query.columnQueryChunk.hierarchies.Length && newR.Length == query.rowQueryChunk.hierarchies.Length
			    && numNewS == numOldS)
			{
				identicalEnough = true;
				for (int i = 0; i < newC.Length; i++)
					if (!newC[i].Equals(query.columnQueryChunk.hierarchies[i]))
					{
						identicalEnough = false;
						break;
					}
				if (identicalEnough)
				{
					for (int i = 0; i < newR.Length; i++)
						if (!newR[i].Equals(query.rowQueryChunk.hierarchies[i]))
						{
							identicalEnough = false;
							break;
						}
				}
				if (identicalEnough && numNewS > 0 && numOldS > 0)
				{
					for (int i = 0; i < newS.Length; i++)
						if (!newS[i].Equals(query.slicerQueryChunk.hierarchies[i]))
						{
							identicalEnough = false;
							break;
						}
				}
			}
			
			if (identicalEnough) return; // nothing changed
			
			// Test to see if we're just doing a row to column or column to row swap
			List<String> dimensionList = new List<string>();
			bool rowColSwap = false;
			// A pure swap means the new columns equal the old rows in order and the new rows equal
			// the old columns. The two chunk objects are then exchanged whole, so their built
			// trees and displayed members carry over without being rebuilt.
			if (newC.Length == query.rowQueryChunk.hierarchies.Length && newR.Length == query.columnQueryChunk.hierarchies.Length)
			{
				rowColSwap = true;
				for (int i = 0; i < newC.Length; i++)
					if (!newC[i].Equals(query.rowQueryChunk.hierarchies[i]))
					{
						rowColSwap = false;
						break;
					}
				if (rowColSwap)
				{
					for (int i = 0; i < newR.Length; i++)
						if (!newR[i].Equals(query.columnQueryChunk.hierarchies[i]))
						{
							rowColSwap = false;
							break;
						}
				}
			}
			if (rowColSwap)
			{// we should be able to reverse this in a cheap manner
				QueryChunk temp = query.rowQueryChunk;
				query.rowQueryChunk = query.columnQueryChunk;
				query.columnQueryChunk = temp;
				((Table)view).setRefreshProtectionMap(true);
			}
			else
			{
				// Despite the name, columnChangeOnly just means the column layout differs;
				// columnChangeOnly and rowChangeOnly can both be true in the same call.
				if (newC.Length != query.columnQueryChunk.hierarchies.Length) columnChangeOnly = true;
				else
				{
					for (int i = 0; i < newC.Length; i++)
						if (!newC[i].Equals(query.columnQueryChunk.hierarchies[i]))
						{
							columnChangeOnly = true;
							break;
						}
				}
				
				if (columnChangeOnly)
				{
					// dimensionList is replaced here and row codes are appended below; it is only
					// used for the pivot event raised near the end.
					dimensionList = getDimTypeCodeListFromPivoted(query.columnQueryChunk.hierarchies, newC);
					// First find the ones that can be reused and save them off
					ArrayList reuse = new ArrayList();
					
					// The new chunk holds exactly the new column hierarchies in their new order;
					// the old chunk, with its tree, is dropped and rebuilt later by
					// ensureTreeAndMap.
					foreach (QueryHierarchy qh in newC)
						reuse.Add(qh);
					
					reverseHierarchies.AddRange(query.columnQueryChunk.hierarchies);
					// Now create a new chunk without the ones that need to be removed
					query.columnQueryChunk = new QueryChunk();
					query.columnQueryChunk.hierarchies = (QueryHierarchy[]) reuse.ToArray(typeof(QueryHierarchy));
				}
				// Same test as for columns, applied to the row chunk.
				if (newR.Length != query.rowQueryChunk.hierarchies.Length) rowChangeOnly = true;
				else
				{
					for (int i = 0; i < newR.Length; i++)
						if (!newR[i].Equals(query.rowQueryChunk.hierarchies[i]))
						{
							rowChangeOnly = true;
							break;
						}
				}
				
				if (rowChangeOnly)
				{
					dimensionList.AddRange(getDimTypeCodeListFromPivoted(query.rowQueryChunk.hierarchies, newR));
					
					// First find the ones that can be reused and save them off
					ArrayList reuse = new ArrayList();
					
					foreach (QueryHierarchy qh in newR)
						reuse.Add(qh);
					
					reverseHierarchies.AddRange(query.rowQueryChunk.hierarchies);
					
					// Now create a new chunk without the ones that need to be removed
					query.rowQueryChunk = new QueryChunk();
					query.rowQueryChunk.hierarchies = (QueryHierarchy[]) reuse.ToArray(typeof(QueryHierarchy));
				}
			}
			// Slicer check
			bool slicerChange = true;
			// slicerChange stays true unless both sides have the same nonzero count and match
			// index by index, so going from no slicers to no slicers still takes the rebuild path
			// and leaves slicerQueryChunk null.
			if (numNewS > 0 && numOldS > 0 && numOldS == numNewS)
			{
				slicerChange = false;
				for (int i = 0; i < newS.Length; i++)
					if (!newS[i].Equals(query.slicerQueryChunk.hierarchies[i]))
					{
						slicerChange = true;
						break;
					}
			}
			// List representing change to shared slicers property, which will be set at the end of this method.
			var deltaBasedSharedSlicers = new List<bool>();
			var newSlicerSharedSlicers = new List<SharedSlicer>();
			List<QueryHierarchy> reuseQueryHierarchies = null;
			if(slicerChange)
			{
				List<QueryHierarchy> allHierarchies = new List<QueryHierarchy>();
				if (newS != null && newS.Length > 0)
				{
					foreach (QueryHierarchy qh in newS)
						allHierarchies.Add(qh);
				}
				List<QueryHierarchy> oldAllHierarchies = new List<QueryHierarchy>();
				if (query.slicerQueryChunk != null && query.slicerQueryChunk.hierarchies != null)
				{
					foreach (QueryHierarchy qh in query.slicerQueryChunk.hierarchies)
						oldAllHierarchies.Add(qh);
				}
				
				if (!oldAllHierarchies.isNullOrEmpty())
				{
					// Despite its name, this holds old slicer hierarchies missing from the new
					// list, i.e. removed slicers. Example: old [Time, Geo], new [Geo, Product]
					// gives removed [Time] flagged false and added [Product] flagged true; Geo
					// gets no entry.
					reuseQueryHierarchies = oldAllHierarchies.Where(qh => !allHierarchies.Contains(qh)).ToList();
					
					if (!reuseQueryHierarchies.isNullOrEmpty())
					{
						foreach (QueryHierarchy qh in reuseQueryHierarchies)
						{
							Hierarchy meta = qh.getMetaDataHierarchy(query.cube, query);
							deltaBasedSharedSlicers.Add(false);
							
							// Each SharedSlicer pairs the dimension type code with this table's
							// name and the code of the hierarchy's metadata.
							SharedSlicer reuseSharedSlicer = new SharedSlicer(qh.dimensionTypeCode, table.name, meta.Code);
							newSlicerSharedSlicers.Add(reuseSharedSlicer);
						}
					}
				}
				if (!allHierarchies.isNullOrEmpty())
				{
					List<QueryHierarchy> newQueryHierarchies = allHierarchies.Where(qh => !oldAllHierarchies.Contains(qh)).ToList();
					
					if (!newQueryHierarchies.isNullOrEmpty())
					{
						foreach (QueryHierarchy qh in newQueryHierarchies)
						{
							Hierarchy meta = qh.getMetaDataHierarchy(query.cube, query);
							deltaBasedSharedSlicers.Add(true);
			
							SharedSlicer newSharedSlicer = new SharedSlicer(qh.dimensionTypeCode, table.name, meta.Code);
							newSlicerSharedSlicers.Add(newSharedSlicer);
						}
					}
				}
				// Now create a new chunk without the ones that need to be removed
				if (allHierarchies.Count > 0)
				{
					// The slicer chunk is recreated with slicer set and the new hierarchies
					// assigned before getDisplayStateMembers and ensureTreeAndMap read it.
					query.slicerQueryChunk = new QueryChunk();
					query.slicerQueryChunk.slicer = true;
					query.slicerQueryChunk.hierarchies = allHierarchies.ToArray();
					
					// First store off the old values so any unsaved data is retained.
					List<Member[][]> members = getDisplayStateMembers(query.slicerQueryChunk, ht);
					query.slicerQueryChunk.ensureTreeAndMap(query.cube, query, members);
					
					// Now go through and Set the display hierarchy members.
					for (int i = 0; i < query.slicerQueryChunk.hierarchies.Length; i++)
					{
						QueryHierarchy qh = query.slicerQueryChunk.hierarchies[i];
						if (qh.isMemberPropertyHierarchy()) continue;
						
						// If the hashtable of members passed in doesn't have a value for this hierarchy and if
						// the slicer hierarchy members hashtable doesn't have a value for this hierarchy,
						// then simply continue.
						bool sharedFromSelected = false;
						// Members from htSlicerMembers take precedence over ht, and
						// sharedFromSelected records that they came from there.
						Hashtable htCurrentHierarchyMember = ht;
						if (htSlicerMembers.ContainsKey(qh))
						{
							htCurrentHierarchyMember = htSlicerMembers;
							sharedFromSelected = true;
						}
						
						// A hierarchy found in neither table is skipped and keeps whatever
						// ensureTreeAndMap gave it.
						if (!htCurrentHierarchyMember.ContainsKey(qh)) continue;
						
						// A slicer shows a single member: with several blocks the main block is
						// used if getMainBlockIndex is non-negative, otherwise block 0, and only
						// its first member is kept. Example: three blocks with main index 1 gives
						// {{m[1][0]}}.
						Member[][] m = (Member[][])htCurrentHierarchyMember[qh];
						if (m != null)
						{
							// if there are more than 2 main we should not have chosen the user selected members
							Member[] unionMembers = m[0];
							if (m.GetLength(0) > 1)
							{
								int mainBlockIndex = qh.getMainBlockIndex();
								if (mainBlockIndex >= 0)
									unionMembers = m[mainBlockIndex];
							}
							Member[] theTopOneMember = new Member[] { unionMembers[0] };
							m = new Member[][] { theTopOneMember };
						}
						QueryHierarchy.DisplayHierarchy dh = qh.getMainBlockDisplayHierarchy(query.cube, query);
						// If hashtable does not have a selected member for this shared slicer or even if it has the selected member is not in cache
						// then need to display the first member of shared slicer
						if (dh != null && (m == null || (!(sharedFromSelected && table.isSharedSlicerListener(dh)) && dh.getMember(m[0][0].Id) == null)))
						{
							Member[] theTopOneMember = new Member[] { dh.getMembers(false, false)[0] };
							m = new Member[][] { theTopOneMember };
						}
						query.slicerQueryChunk.setDisplayedHierarchyMembers(i, m, query.cube, query);
					}
				}
				else
				{
					query.slicerQueryChunk = null;
				}
			}
			
			
			// After a swap the chunks already hold their members, so rebuilding is done only for
			// changed chunks; ht values are applied only to hierarchies present in ht that are not
			// member-property hierarchies.
			if (!rowColSwap && columnChangeOnly)
			{
				List<Member[][]> members = getDisplayStateMembers(query.columnQueryChunk, ht);
				query.columnQueryChunk.ensureTreeAndMap(query.cube, query, members);
				for (int i = 0; i < query.columnQueryChunk.hierarchies.Length; i++)
				{
					if (ht.ContainsKey(query.columnQueryChunk.hierarchies[i]) && !query.columnQueryChunk.hierarchies[i].isMemberPropertyHierarchy())
						query.columnQueryChunk.setDisplayedHierarchyMembers(i,
						                                                    (Member[][]) ht[query.columnQueryChunk.hierarchies[i]], query.cube, query);
				}
			}
			
			if (!rowColSwap && rowChangeOnly)
			{
				List<Member[][]> members = getDisplayStateMembers(query.rowQueryChunk, ht);
				query.rowQueryChunk.ensureTreeAndMap(query.cube, query, members);
				for (int i = 0; i < query.rowQueryChunk.hierarchies.Length; i++)
				{
					if (ht.ContainsKey(query.rowQueryChunk.hierarchies[i]) && !query.rowQueryChunk.hierarchies[i].isMemberPropertyHierarchy())
						query.rowQueryChunk.setDisplayedHierarchyMembers(i,
						                                                 (Member[][]) ht[query.rowQueryChunk.hierarchies[i]], query.cube, query);
				}
			}
			
			// With no shared slicers on this table, the pivot is announced through the view
			// dependency event with the dimension list and the parallel slicer deltas. Otherwise,
			// if slicers were removed, the table's shared slicers for those dimensions are
			// dropped. reuseQueryHierarchies stays null when slicers did not change.
			SharedSlicer[] currentSharedSlicers = table.getSharedSlicers();
			if(currentSharedSlicers.isNullOrEmpty())
			{
				var viewArgs = new ViewPivotOperationEventArgs(dimensionList, newSlicerSharedSlicers, deltaBasedSharedSlicers);
				table.invokedViewDependencyAttributeChangeEvent(table, viewArgs);
			}
			else if(!(reuseQueryHierarchies.isNullOrEmpty()))
			{
				// Dictionary.Add throws on a repeated key, so removed hierarchies must have
				// distinct dimension type codes.
				Dictionary<string, bool> updatedDimTypeCodes = new Dictionary<string, bool>();
				foreach(QueryHierarchy qh in reuseQueryHierarchies)
				{
					updatedDimTypeCodes.Add(qh.dimensionTypeCode, false);
				}
				
				List<SharedSlicer> reTypedSlicer = new List<SharedSlicer>();
				foreach(var sharedSlicer in currentSharedSlicers)
				{
					if(!updatedDimTypeCodes.ContainsKey(sharedSlicer.dimTypeCode))
					{
						reTypedSlicer.Add(sharedSlicer);
					}
				}
				table.setSharedSlicers(reTypedSlicer.ToArray());
			}
			table.refresh(true, false);
		}
		/// <summary>
		/// Pivoting is refused only when the table has frozen cells; with no view it reports
		/// available.
		/// </summary>
		private bool isPivotAvailable()
		{
			if ((view != null) && ((Table)view).freezeCells)
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// True only when the whole chain from view to target provider exists, the budget mode is
		/// FORM and the table is not read-only; Pivot passes the result as the first Pivot dialog
		/// argument.
		/// </summary>
		private bool lockAvailableTreeOnPivot()
		{
			if (view == null)
				return false;
			Query query = ((Table)view).getQuery();
			if (query == null)
				return false;
			Cube cube = query.cube;
			if (cube == null)
				return false;
			ServerProviderInterface serverProvider = cube.serverProvider;
			if (serverProvider == null)
				return false;
			TargetProviderInterface tpi = serverProvider.getTPI();
			if (tpi == null)
				return false;
			if (tpi.getBudgetMode() != Com.Sas.Ses.OfficeIntegration.Model.Constants.BudgetMode.FORM)
				return false;
			if (((Table)view).readOnly)
				return false;
			return true;
		}
		/// <summary>
		/// Scans every table in the book. For another table with shared slicers, sourceTable
		/// becomes true and the dimensions it takes from this table are excluded. For this table,
		/// all its shared slicer dimensions are excluded and their source table names are added to
		/// srcTablesOnTargPivot once each.
		/// </summary>
		private ArrayList preProcessSharedSlicersOnPivot(ArrayList srcTablesOnTargPivot, out bool sourceTable)
		{
			sourceTable = false;
			String tableName = view.name;
			ArrayList dimCodesToBeExcluded = new ArrayList();
			Book book = view.book;
			foreach (View v in book.views)
			{
				if (v is Table)
				{
					Table srcTable = (Table)v;
					SharedSlicer[] currentSharedSlicers = srcTable.getSharedSlicers();
					if ((srcTable.name.CompareTo(tableName) != 0) && currentSharedSlicers != null && currentSharedSlicers.Length>0)
					{
						sourceTable = true;
						foreach (SharedSlicer sharedSlicer in currentSharedSlicers)
						{
							if (sharedSlicer.sourceTableName.CompareTo(tableName) == 0)
							{
								dimCodesToBeExcluded.Add(sharedSlicer.dimTypeCode);
							}
						}
					}
					else if ((srcTable.name.CompareTo(tableName) == 0) && currentSharedSlicers != null && currentSharedSlicers.Length>0)
					{
						foreach (SharedSlicer sharedSlicer in currentSharedSlicers)
						{
							dimCodesToBeExcluded.Add(sharedSlicer.dimTypeCode);
							if (!(srcTablesOnTargPivot.Contains(sharedSlicer.sourceTableName)))
								srcTablesOnTargPivot.Add(sharedSlicer.sourceTableName);
						}
					}
				}
			}
			return dimCodesToBeExcluded;
		}
		public void Pivot(int row_View, int column_View, Object userInfo)
		{
			if (!isPivotAvailable())
				return;
			Table table = (Table)view;
			Hierarchy[] columns, rows, slicers, availableHierarchies;
			Hashtable htColumns, htSlicersSelected;
			ArrayList srcTablesOnTargetPivot = new ArrayList();
			bool sourceTable = false;
			ArrayList dimCodesToBeExcluded = preProcessSharedSlicersOnPivot(srcTablesOnTargetPivot, out sourceTable);
			// dimDisplayMode is stored as text and parsed to the enum; Enum.Parse throws if the
			// text is not a member name.
			Pivot p = new Pivot(lockAvailableTreeOnPivot(), dimCodesToBeExcluded, (Hierarchy.DimensionDisplayMode) Enum.Parse(typeof(Hierarchy.DimensionDisplayMode),((Table)view).dimDisplayMode));
			PrePivot(out columns, out rows, out slicers, out availableHierarchies, out htColumns, out htSlicersSelected);
			// The dialog's available list is every hierarchy, available plus columns, rows and
			// slicers, so numHierarchies equals the list count and CopyTo fills the array exactly.
			int numHierarchies = 0;
			ArrayList allHierarchies = new ArrayList();
			if (availableHierarchies != null && availableHierarchies.Length>0)
			{
				numHierarchies = availableHierarchies.Length;
				allHierarchies.AddRange(availableHierarchies);
			}
			if (columns != null && columns.Length>0)
			{
				numHierarchies = numHierarchies + columns.Length;
				allHierarchies.AddRange(columns);
			}
			if (rows != null && rows.Length>0)
			{
				numHierarchies = numHierarchies + rows.Length;
				allHierarchies.AddRange(rows);
			}
			if (slicers != null && slicers.Length>0)
			{	
				numHierarchies = numHierarchies + slicers.Length;
				allHierarchies.AddRange(slicers);
			}
			
			Hierarchy[] availableh = new Hierarchy[numHierarchies];
			allHierarchies.CopyTo(availableh);
			p.available = availableh;
			p.columns = columns;
			p.rows = rows;
			// Slicers are set only when there are some, leaving the dialog's own slicer value
			// otherwise.
			if (slicers != null && slicers.Length>0)
				p.slicers = slicers;
			p.ShowDialog();
			// Only OK applies the layout; the member tables from PrePivot become PostPivot's ht
			// and htSlicerMembers.
			if (p.DialogResult == System.Windows.Forms.DialogResult.OK)
				PostPivot(p.columns, p.rows, p.slicers, htColumns, htSlicersSelected);
		}
		#endregion

		/// <summary>
		/// Returns at once when the table has no calculated values.
		/// </summary>
		public void refreshCalculatedValueValues()
		{
			Table v = (Table)view;
			if (v.calculatedValues == null || v.calculatedValues.Length == 0)
				return;
			
			bool needsRefresh = view.isRefreshing;
		}
		/// <summary>
		/// Calculation is ignored while the view is refreshing.
		/// </summary>
		public void onCalculate()
		{
			if (view.isRefreshing)
				return;
			refreshCalculatedValueValues();
		}
		#region ViewController impl
		/// <summary>
		/// Teardown order: supplemental detach and shared slicer clearing happen before
		/// viewOnDelete and the book refresh, then workbook controls, validation, the hidden
		/// calculated value entry and the hidden sheet are removed, and base.onDestroy runs last.
		/// </summary>
		public override void onDestroy(View v)
		{
			if (view is SupplementalTable)
			{

				SupplementalTable supTable = (SupplementalTable)view;
				OlapTable attachedTable = null;
				// find the table attached to this otable
				foreach (View v2 in view.book.views)
				{
					// Every OlapTable whose name matches the supplemental table's source is
					// detached; if several match, only the last is refreshed below.
					if (v2 is OlapTable
						&& supTable.sourceTableName.CompareTo(v2.name) == 0)
					{
						attachedTable = (OlapTable) v2;
						attachedTable.removeAttachedSupplementalTable(supTable);
					}
				}
				Global.DebugMessage("Would have called SupplementalTable's deleteSupplementalSchedule here.  " +
				                    "If this message was seen and the Supplemental Table is not being explicitly deleted by the user, let us know.",
				                    Global.DebugMessageLevel.MEDIUM);
				if (attachedTable != null)
				{
					attachedTable.viewNeedsRefresh(false, false, false, false);
				}

			}
			
			if (view is Table)
			{
				Table table = (Table)view;
				SharedSlicer[] currentSharedSlicers = table.getSharedSlicers();
				if ((currentSharedSlicers != null) && currentSharedSlicers.Length > 0)
				{
					// An empty array, not null, clears this table's shared slicers.
					table.setSharedSlicers(new SharedSlicer[]{});
				}
			}
			
			
			
			view.viewOnDelete();
			view.book.refresh();
			
			// Each slicer combo is cleaned up and the field is nulled, so a second pass skips this
			// block.
			if (slicerCombos != null && slicerCombos.Length > 0)
			{
				for (int i = 0; i < slicerCombos.Length; ++i)
					slicerCombos[i].cleanup();
				slicerCombos = null;
			}

			removeSortIcon();
			deleteAllShapes();

			// clearValidation also empties the lists it is given; the single filter and rank
			// ranges are wrapped in throwaway lists.
			clearValidation(_slicerValidationRanges);
			clearValidation(_calculatedMemberValidationRanges);

			if (_filterValidationRange != null)
				clearValidation(new List<Range>() { _filterValidationRange });
			if (_rankValidationRange != null)
				clearValidation(new List<Range>() { _rankValidationRange });
			
			ThisAddIn instance = ThisAddIn.Instance;
			// Indicator controls are found by a fixed prefix plus the view name, so view names
			// must be unique per workbook.
			instance.RemoveControlFromWorksheet(String.Format("FilterIndicator_{0}", view.name));
			instance.RemoveControlFromWorksheet(String.Format("RankIndicator_{0}", view.name));
			instance.RemoveControlFromWorksheet(String.Format("SortIndicator_{0}", view.name));

			if (tableButtons != null && tableButtons.Length > 0)
			{
				foreach (TableButton tableButton in tableButtons)
				{
					tableButton.cleanup();
				}
				tableButtons = null;
			}
			BookController bc = getBookController();
			if (bc != null)
			{
				HiddenCalculatedValueManager hcvm = bc.getHiddenCalculatedValueManager();
				
				if (hcvm != null) 
				{
					hcvm.remove(this);
				}
			}
			
			// Delete the hidden data table worksheet of this table
			if (view is Table && bc != null && bc.workbook !=null)
			{
				// The hidden sheet name is the view name plus two fixed suffixes; any failure
				// while checking or deleting it is swallowed so teardown still reaches
				// base.onDestroy.
				string sheetName = view.name + Com.Sas.Ses.OfficeIntegration.View.Constants.ViewNameExtension_DataTable + Constants.WorksheetNameExtension_DataTable;
				try
				{
					GenericHiddenWorkSheet ws = new GenericHiddenWorkSheet(bc.workbook, sheetName);
					if (ws.Exists)
					{
						ws.Delete();
					}
					
				}
				catch (Exception)
				{
					
				}
			}	
			
			base.onDestroy(v);
		}
		/// <summary>
		/// Removes every slicer combo's named control from the workbook in one call; with no combos
		/// nothing happens.
		/// </summary>
		public void removeAllSlicerNames()
		{
			List<String> slicerNames = new List<string>();
			if (slicerCombos != null && slicerCombos.Length > 0)
			{
				foreach (SlicerCombo sc in slicerCombos)
					slicerNames.Add(sc.name);
				ThisAddIn instance = ThisAddIn.Instance;
				Global.DebugMessage("removeAllSlicerNames: Current number of names: " + slicerCombos.Length, Global.DebugMessageLevel.MEDIUM);
				instance.RemoveControlsFromWorkbook(slicerNames.ToArray(), getBookController().workbook);
			}
		}
		/// <summary>
		/// Validation.Delete is called late-bound through Reflector; a failure is traced and the
		/// loop moves on, so one bad range does not stop the rest, and the list is cleared
		/// afterwards either way.
		/// </summary>
		private void clearValidation(List<Range> validationRange)
		{
			foreach (Range range in validationRange)
			{
				try
				{
					Reflector.Invoke(range.Validation, "Delete");
				}
				catch (Exception e)
				{
					Global.TraceException(e, String.Empty);
				}
			}
			validationRange.Clear();
		}
		#endregion
	}
}
