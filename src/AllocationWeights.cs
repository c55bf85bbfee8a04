using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace PririTor
{
	/// <summary>
	/// Builds one allocation member per server hierarchy at the table's first crossing, shows the
	/// weighting dialog, and on OK writes the choices into the table's automaticAllocation.
	/// </summary>
	public class AllocationWeights
	{
		public AllocationWeights(Table table, bool budgetCreateMode)
		{
			// Fix for 2748 - the automatic choices are stored in the table - so that we can store 
			//	them in our sheet definition (for save/restore of budget table).	
			_table = table;
			_budgetCreateMode = budgetCreateMode;
		}

		/// <summary>
		/// A cube with no hierarchies never matches.
		/// </summary>
		private bool cubeDimensionMatch(Dictionary<string, AllocHierarchyMember> allocHierDict, Cube cube)
		{
			Hierarchy[] hiers = cube.hierarchies;
			if (hiers == null || hiers.Length == 0)
			{
				return false;
			}
			// All the server hierarchies in the cube must be in the hash table
			int ss = 0;
			foreach (Hierarchy hier in hiers)
			{
				if (hier.isServer())
				{
					if (allocHierDict.ContainsKey(hier.dimensionTypeCode) == false)
					{
						return false;
					}
					ss++;
				}
			}
			// The size of the hash table must equal the server hierarchies in cube.   
			if (ss != allocHierDict.Keys.Count)
			{
				return false;
			}
			return true;
		}

		private void getCubeChoices(Table table, Dictionary<string, AllocHierarchyMember> allocHierDict, List<Cube> cubeList)
		{
			Cube[] cubes = table.getCompatibleCubes(true, true);
			foreach (Cube cube in cubes)
			{
				// Skipping cubes already listed keeps the stored cube first and unduplicated.
				if (cubeDimensionMatch(allocHierDict, cube) == true && cubeList.Contains(cube) == false)
				{
					cubeList.Add(cube);
				}
			}
		}

		public void processRequest()
		{
			Query query = this._table.getQuery();
			// Each missing prerequisite returns without showing a dialog or changing the table.
			if (query == null)
			{
				return;
			}
			// need a temporary dictionary of either AllocHierarchyTimeMember or AllocHierarchyMember objects.
			if (this._table.book == null || this._table.book.serverProvider == null)
			{
				return;
			}
			TargetProviderInterface tpi = this._table.book.serverProvider.getTPI();
			if (tpi == null)
			{
				return;
			}

			int targDim = tpi.getTargetDimension();
			int targHier = tpi.getTargetHierarchy(targDim);

			QueryCoordinate qc = new QueryCoordinate(0, 0);
			TupleHM[] cs = query.getCrossing(qc, Com.Sas.Ses.OfficeIntegration.Model.Constants.CrossingQueryMode.ALLOW_MUTATION, false);
			Dictionary<string, AllocHierarchyMember> allocHierDict = new Dictionary<string, AllocHierarchyMember>();
			foreach (TupleHM crossing in cs)
			{
				if (crossing.hierarchy.isServer() == true)
				{
					// the 2743 code may have used the Display Hierarchy(QueryHierarchy.DisplayHierarchy class)
					// rather than the metaDataHierarchy... Not all hierarchies are represented in the DisplayDimensions...
					Hierarchy peerHierDBObj = null;
					// Unwrapping to metaDataHierarchy makes the target test and the role check use
					// the metadata hierarchy.
					if (crossing.hierarchy is QueryHierarchy.DisplayHierarchy)
					{
						peerHierDBObj = ((QueryHierarchy.DisplayHierarchy)crossing.hierarchy).metaDataHierarchy;
					}
					else
					{
						peerHierDBObj = crossing.hierarchy;
					}
					bool targetCube = false;
					if (peerHierDBObj.dimensionDTO.ID == targDim && peerHierDBObj.Id == targHier)
					{
						targetCube = true;
					}
					Member memb = crossing.member;
					AllocHierarchyMember ahm = null;
					if (peerHierDBObj.dimensionTypeRole == 11)
					{
						// We need to use special values for a "detailed", or "base" or maybe "future" time.
						// So use this class instead of AllocHM...
						ahm = new AllocHierarchyTimeMember(
							this._table,
							peerHierDBObj,
							memb,
							targetCube
							);
					}
					else
					{
						ahm = new AllocHierarchyMember(
						this._table,
						peerHierDBObj,
						memb,
						targetCube
						);
					}
					// The key comes from the crossing's own hierarchy, not the unwrapped one. Add
					// throws if two server crossings share a code.
					allocHierDict.Add(crossing.hierarchy.dimensionTypeCode, ahm);
				}
			}
			List<Cube> cubeList = new List<Cube>();
			// JIRA - 550...The table has already been dealt with...
			// we need to pick out the cube...
			if (this._table.automaticAllocation.cubeCode != null && this._table.automaticAllocation.cubeCode.Length > 0)
			{
				// A stored code the book can't resolve is reported, and the list goes on without
				// it.
				Cube firstCubeChoice = this._table.book.getCube(this._table.automaticAllocation.cubeCode);
				if (firstCubeChoice == null)
				{
					// Log/write out an error message.
					string msg = CommonUtils.getWriteBackFailureString(CommonUtils.WriteBackReturn.NO_CUBE);
					System.Resources.ResourceManager _rm = new System.Resources.ResourceManager("PririTor.Translate", this.GetType().Assembly);
					msg = msg + "\n" +
						string.Format(_rm.GetString("FMSAllocWeightsNoModel1"), this._table.automaticAllocation.cubeCode) + "\n" +
						_rm.GetString("FMSAllocWeightsNoModel2");
					AppMessageBox.Show(msg);
				}
				else
				{
					cubeList.Add(firstCubeChoice);
				}
			}
			// Outside create mode only the stored cube is offered, so the list may be empty.
			if (_budgetCreateMode)
			{
				getCubeChoices(this._table, allocHierDict, cubeList);
			}

			AllocationWeighting aw = new AllocationWeighting(this._table,
													 allocHierDict,
													 cubeList,
													 _budgetCreateMode
													);
			DialogResult dr = aw.ShowDialog();
			// On cancel the table's allocation settings are left untouched.
			if (dr == DialogResult.OK)
			{
				// Put the changes back in the table...
				this._table.automaticAllocation.cubeCode = aw.CubeCode;
				// Both lists are cleared and rebuilt so that choices from an earlier run don't
				// carry over. numTimePeriods is reset before the members write back.
				this._table.automaticAllocation.editableDimTypeCodes.Clear();
				this._table.automaticAllocation.specifiedMembers.Clear();
				this._table.automaticAllocation.numTimePeriods = int.MaxValue;
				foreach (string key in allocHierDict.Keys)
				{
					AllocHierarchyMember ahm = allocHierDict[key];
					if (ahm.allowEdits == true)
					{
						this._table.automaticAllocation.editableDimTypeCodes.Add(
							new DimTypeCodeXml(key)
							);
					}
					// Pass in the table - and let it do the work...
					ahm.updateTableMembersSpecified(this._table);
				}
			}
		}

		Table _table;
		bool _budgetCreateMode;
	}
}
