/*
 * Lets the user allocate the value of one table cell across members of a target dimension, then
 * writes the result back to the server. Allocate gathers its context from the view's query, the
 * book controller's server provider and that provider's target provider, and reads the cell's
 * value. It shows an AllocationWizard; on OK it filters the chosen targets, sends an
 * allocate-and-offset or a proportional request, reports per-result errors, then bumps the cube's
 * writeback version and refreshes the book. isSlicer feeds the wizard a flag for the cell's chunk,
 * and getAllocateCrossings builds one Crossing per target member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;

using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Common;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using FMExcelService = Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Microsoft.Win32;
using System.Management.Instrumentation;
using System.Resources;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    public partial class TableController : ViewController, ITableController, CalculatedValueInterface,
        Com.Sas.Ses.OfficeIntegration.Dialogs.CalculatedMemberHelperInterface,
        CalculatedMemberRenderInterface,
        CalculatedMemberEvaluatorInterface,
        SpreadingHelperInterface, 
        Com.Sas.Ses.OfficeIntegration.Dialogs.SpreadSelectorHelperInterface,
        ChunkValueFormatInterface, 
        SupplementalSaverInterface, 
        TableEventInterface,
        Com.Sas.Ses.OfficeIntegration.Dialogs.FilterSelectorHelperInterface
    {
          /// <summary>
          /// Every early return before the wizard's OK branch leaves the server untouched. The
          /// guards check the view's query, the book controller chain down to its server provider,
          /// and the TPI in that order.
          /// </summary>
          public void Allocate(int row_View, int column_View, Object userInfo)
          {
              Table tableView = (Table)this.view;

              Query wQuery = tableView.getQuery();
              if (wQuery == null) return;

              BookController bookController = getBookController();
              if (bookController == null || bookController.book == null || bookController.book.serverProvider == null) return;

              ServerProviderInterface serverProvider = bookController.book.serverProvider;
              TargetProviderInterface tpi = serverProvider.getTPI();
              if (tpi == null) return;

              ViewCoordinate crossing = new ViewCoordinate(row_View, column_View);
              // The target dimension id and the hierarchy id inside it both come from the TPI, and
              // a cube hierarchy must match both to become h.
              int targetDimension = tpi.getTargetDimension();
              int targetDimensionType = tpi.getTargetHierarchy(targetDimension);

              Hierarchy h = null;
              // Takes the first matching hierarchy; h stays null when none matches, and
              // queryHierarchy is then left null too.
              foreach (Hierarchy hh in wQuery.cube.hierarchies)
              {
                 if (hh.dimensionDTO.ID == targetDimension && hh.Id == targetDimensionType)
                  {
                      h = hh;
                      break;
                  }
              }

              QueryHierarchy queryHierarchy = null;
              if (h != null)
              {
                  queryHierarchy = new QueryHierarchy(h.dimensionTypeCode);
              }
              
              double queryResultValue = 0;
              // Splits the write crossing: the target-dimension tuple is kept as dimTuple, and
              // each server tuple appends to orgDims, otherML, otherDTL and orgMbrs together, so
              // index i in all four lists describes the same tuple.
              TupleHM[] queryTuples = tableView.getWriteCompleteCrossing(crossing ,false);

              ArrayList orgDims = new ArrayList(), orgMbrs = new ArrayList(), otherDTL = new ArrayList(), otherML = new ArrayList();
              TupleHM dimTuple = null;
              foreach (TupleHM t in queryTuples)
              {
                  if (t.member.dimensionDTO.ID == targetDimension)
                  {
                      dimTuple = t; continue;
                  }

                  if (t.hierarchy.isServer())
                  {
                      // A time member with children is a rollup; allocating from it is refused
                      // with a message before anything is read or sent.
                      if (t.hierarchy.dimensionTypeRole == (int)Constants.MemberRole.TIME && t.hierarchy.hasChildren(t.member))
                      {
                          AppMessageBox.Show(_rmT.GetString("FMSAllocateTimeRollup"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                          return;
                      }
                      orgDims.Add(t.hierarchy.dimensionDTO.ID);
                      
                      // For the currency hierarchy the write default member's id is recorded
                      // instead of the cell's own member.
                      if (t.hierarchy.dimensionTypeRole == (int)Constants.MemberRole.CURRENCY)
                      {
                          otherML.Add(t.hierarchy.getWriteDefault().Id);
                          otherDTL.Add(t.hierarchy.getWriteDefault().Id);
                      }
                      else
                      {
                          otherML.Add(t.member.Id);
                          otherDTL.Add(t.member.Id);
                      }
                      

                      orgMbrs.Add(t.hierarchy.dimensionTypeId);
                  }
              }

              Member m = null;
              if (dimTuple != null && dimTuple.member != null)
              {
                  m = dimTuple.member;
              }

              // A virtual member is swapped for its parent so the children test and the value
              // lookup below work on a real member.
              if (m != null && m.isVirtual() && dimTuple != null && dimTuple.hierarchy != null)
                  m = dimTuple.hierarchy.getParent(m);
              // When the member has children the value comes from CDA.CDAGet. Its argument list is
              // the cube code followed by dimension code and member code pairs for each server
              // hierarchy in the queried crossing, with VirtualChild_Suffix appended to the member
              // whose id equals m's. Example: cube C, crossing D1=A and target dimension T=P gives
              // C, D1, A, T, P plus the suffix. A leaf cell reads its value straight from the
              // query result.
              if (dimTuple != null && dimTuple.hierarchy.hasChildren(m))
              {
                  BookController bc = this.getBookController();
                  if (bc != null && bc.book != null)
                  {
                      
                      ArrayList calculatedArguments = new ArrayList();
                      calculatedArguments.Add(wQuery.cube.Code);
                      foreach (TupleHM t in tableView.getQueriedCrossing(crossing, false))
                      {
                          if (t.hierarchy.isServer())
                          {
                              calculatedArguments.Add(t.hierarchy.dimensionDTO.code);
                              string mbrCode = t.member.Code;
                              if (m.Id == t.member.Id)
                                  mbrCode += Constants.VirtualChild_Suffix;
                              calculatedArguments.Add(mbrCode);
                          }
                      }
                      queryResultValue = CDA.CDAGet((string[])calculatedArguments.ToArray(typeof(string)), bc.book.serverProvider, bc.book, bc.book.htCDA);
                   
                  }
              }
              else
              {
                  queryResultValue = tableView.getQueryResultValue(crossing);
              }

              // NaN and zero both mean there is nothing to allocate, so the user is told and the
              // method stops.
              if (Double.IsNaN(queryResultValue) || queryResultValue == 0)
              {
                  AppMessageBox.Show(_rmT.GetString("FMSAllocateNoFunds"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                  return;
              }

              Query.balanceType balanceType = tableView.getCrossingBalanceType(crossing);

              bool isStatistical = tableView.isStatisticalBalance(crossing);
              // The wizard works in display terms; getValueForWriteback at the OK branch applies
              // the same balance type and statistical flag in reverse before the value is sent.
              double allocateValue = tableView.getValueForDisplay(queryResultValue, balanceType, isStatistical);

              // The AllocationHierarchy built from h and m is set as queryHierarchy's override and
              // is also passed to the wizard.
              AllocationHierarchy dummyHierarchy = new AllocationHierarchy(h, m);
              queryHierarchy.hierarchyOverride = dummyHierarchy;

              TupleHM[] queryTuplesR = tableView.getReadCompleteCrossing(crossing,false);
              ArrayList crossingMembers = new ArrayList(), crossingDims = new ArrayList();
              ArrayList cMembers = new ArrayList(), cDims = new ArrayList();
              // The read crossing fills cDims and cMembers with ids, and crossingMembers and
              // crossingDims with the objects, in the same order. The target tuple is skipped only
              // when both its dimension and its hierarchy match.
              foreach (TupleHM t in queryTuplesR)
              {
                  if (t.member.dimensionDTO.ID == targetDimension && t.hierarchy.Id == targetDimensionType)
                      continue;
                  if (t.hierarchy.isServer())
                  {
                      cDims.Add(t.hierarchy.dimensionDTO.ID);
                      cMembers.Add(t.member.Id);
                      crossingMembers.Add(t.member);
                      crossingDims.Add(t.hierarchy);
                  }
              }
              // Reorders the read member ids to follow orgDims. For each orgDims entry it scans
              // cDims for the same dimension ID and copies the member at that position. If no
              // entry matches, the scan stops at the last index and that member is used. Example:
              // orgDims [5,7], cDims [7,5], cMembers [70,50] gives [50,70].
              int[] readCMembers = new int[cMembers.Count];
              for (int i = 0; i < orgDims.Count; i++)
              {
                  int j = 0;
                  for (; (int)orgDims[i] != (int)cDims[j]; j++)
                      if (j == cDims.Count - 1) break;
                  readCMembers[i] = (int)cMembers[j];
              }

              ExcelCoordinate exCoord = new ExcelCoordinate(row_View, column_View);
              Range range = getSelectedRange();
              SAS.FM.Common.ServerConnection server = SAS.FM.Common.Addin.Server(ApplicationController._showDetailsWB);
              // ClientState is built from the server connection, book controller, cell coordinate
              // and selected range, and only its ProductState reaches the wizard.
              ClientState clientState = new ClientState(server, bookController, exCoord, range, server.isFMSInstalled);
              ProductState prodState = clientState.getProductState();

              Member[] crossingGenricMembers = (Member[])crossingMembers.ToArray(typeof(Member));
              Hierarchy[] crossingHierarchies = (Hierarchy[])crossingDims.ToArray(typeof(Hierarchy));

              AllocationWizard dialog = new AllocationWizard(allocateValue, queryHierarchy,
                  wQuery, crossingGenricMembers, crossingHierarchies, 
                  dummyHierarchy, tableView, isSlicer(crossing, tableView), prodState);

              // An exception while the wizard is shown is traced and ends the allocation without
              // any writeback.
              try
              {
                  dialog.ShowDialog();
              }
              catch (Exception e)
              {
                  Global.TraceException(e, "Error initialising Allocation Wizard", Global.DebugMessageLevel.ERROR);
                  return;
              }

              if (dialog.DialogResult == DialogResult.OK)
              {
                  double allocateValueForWriteback = (double)dialog.allocateValue;
                  allocateValueForWriteback = tableView.getValueForWriteback(allocateValueForWriteback, balanceType, isStatistical);

                  ArrayList driverDimTypeByRank = new ArrayList();
                  ArrayList driverMemberByRank = new ArrayList();
                  // Driver dimensions and members are copied only when the wizard supplied a
                  // non-empty list; they keep the wizard's rank order and are only used by the
                  // proportional request.
                  if (dialog.driverDimensions != null && dialog.driverDimensions.Length != 0)
                  {
                      driverDimTypeByRank.AddRange(dialog.driverDimensions);
                      driverMemberByRank.AddRange(dialog.driverMembers);
                  }

                  TupleHM[] tupletHM = null;
                  // Slot 0 of tupletHM is reserved for each candidate target and slots 1 onward
                  // hold the cube tuples for the write-side dimensions and members. Each target's
                  // writeability is therefore judged in the same context as the source cell.
                  TupleHM[] tempTScenario = wQuery.cube.getTuples((int[])orgDims.ToArray(typeof(int)), (int[])otherML.ToArray(typeof(int)));

                  if (tempTScenario != null)
                  {
                      tupletHM = new TupleHM[tempTScenario.Length + 1];
                      for (int i = 0; i < tempTScenario.Length; i++)
                      {
                          tupletHM[i + 1] = tempTScenario[i];
                      }
                  }
                  else
                  {
                      tupletHM = new TupleHM[1];
                  }

                  ArrayList targetMemberIdListInt = new ArrayList();

                  // All ids are gathered first so the negative-id check below can see targets that
                  // come later in the list.
                  ArrayList allTargetIds = new ArrayList();
                  foreach (Member target in dialog.allocateTargets)
                  {
                      allTargetIds.Add(target.Id);
                  }

                  foreach (Member newTarget in dialog.allocateTargets)
                  {
                      int curTargetId = newTarget.Id;

                      // a negative id whose positive counterpart is also a target is skipped
                      if (curTargetId < 0 && allTargetIds.Contains(-1 * curTargetId))
                      {
                          continue;
                      }

                      // Duplicate ids are dropped because only ids not yet in the list are
                      // examined.
                      if (!targetMemberIdListInt.Contains(curTargetId))
                      {
                          bool isTargetIdInvalid = false;
                          tupletHM[0] = new TupleHM(newTarget, h, "");
                          // A non-writeable target is dropped. Otherwise, when h has a member
                          // under the negated id and that member's cell is not writeable, the id
                          // sent becomes getVCMemberID of that member. Example: target 12, member
                          // -12 found and not writeable, so curTargetId becomes
                          // getVCMemberID(-12).
                          if (wQuery.cube.getCellWriteability(tupletHM, wQuery.parentsAreWritable(h), isEnforceCellWriteability: false) == Constants.MemberWriteability.NON_WRITEABLE)
                          {
                              isTargetIdInvalid = true;
                          }
                          else if (h != null)
                          {
                              Member tempTargetMemberForLocale = h.getMember(-1 * newTarget.Id);
                              if (tempTargetMemberForLocale != null)
                              {
                                  tupletHM[0] = new TupleHM(tempTargetMemberForLocale, h, "");

                                  if (wQuery.cube.getCellWriteability(tupletHM, wQuery.parentsAreWritable(h), isEnforceCellWriteability: false) ==
                                      Constants.MemberWriteability.NON_WRITEABLE)
                                  {
                                      curTargetId = Com.Sas.Ses.OfficeIntegration.Model.Member.getVCMemberID(tempTargetMemberForLocale.Id);
                                  }
                              }
                          }
                          if (!isTargetIdInvalid)
                          {
                              targetMemberIdListInt.Add(curTargetId);
                          }
                      }
                  }

                  // With no usable target nothing is sent and the book is not refreshed.
                  if (targetMemberIdListInt == null || targetMemberIdListInt.Count <= 0)
                  {
                      AppMessageBox.Show(_rmT.GetString("FMSAllocateNoTargets"), _rmT.GetString("FMSMessageBoxCaptionProduct"));
                      return;
                  }

                  List<string> dimNames = new List<string>();
                  dimNames.Add(tableView.name);
                  // The server must accept data protection info for this table's name before any
                  // request. A failure is only logged, and the method stops without a writeback or
                  // a refresh.
                  if (!bookController.book.setDataProtectionInfoInMidtierIfNeeded(dimNames))
                  {
                      Global.DebugMessage("Failed to set data protection information on the server.", Global.DebugMessageLevel.ERROR);
                      return;
                  }

                  FMExcelServiceInterface fmExcelService = serverProvider.getFMExcelService();

                  try
                  {
                      // The writeback currency is taken from the write crossing tuples, not from
                      // the read crossing.
                      int targetCurrencyId = tpi.getWritebackCurrency(queryTuples);
                      int productTokenId = tpi.getFormSetId();
                      string productName = CommonUtils.getAppTypeString(tpi.getBudgetMode());
                      int token = bookController.book.entityToken;
                      WritebackResult[] res = null;

                      // NONE sends allocateAndOffset with the converted value. PROPORTIONALLY also
                      // sends the raw original value, the weight vcube and the driver lists. Both
                      // need dimTuple's member; without it, or for any other rule, res stays null
                      // and nothing is sent.
                      switch (dialog.allocationRule)
                      {
                          case AllocationWizard.AllocationRules.NONE:
                              if (dimTuple != null && dimTuple.member != null)
                              {
                                  FMExcelService.allocateAndOffsetRequest req = new FMExcelService.allocateAndOffsetRequest();
                                  req.appId = productName;
                                  req.token = token;
                                  req.tableId = tableView.name;
                                  req.formSetId = productTokenId;
                                  req.allocationDimensionId = targetDimension;
                                  req.sourceMemberId = dimTuple.member.Id;
                                  req.value = allocateValueForWriteback;
                                  req.targetCurrencyMemberId = targetCurrencyId;
                                  req.destinationMemberIdList = (int[])targetMemberIdListInt.ToArray(typeof(int));
                                  req.vcubeId = wQuery.cube.Id;
                                  req.factSetId = wQuery.cube.writeableFactSetID;
                                  req.otherDimensionIdList = (int[])orgDims.ToArray(typeof(int));
                                  req.otherMemberIdList = (int[])otherDTL.ToArray(typeof(int));
                                  // The read member ids, ordered to follow orgDims, travel
                                  // alongside the write-side dimension and member lists.
                                  req.otherReadMemberIDList = readCMembers;
                                  // asOfDate is 0 and localeIdList null in both request kinds.
                                  req.asOfDate = 0;
                                  req.localeIdList = null;
                                  res = fmExcelService.allocateAndOffset(req);
                              }
                              break;
                          case AllocationWizard.AllocationRules.PROPORTIONALLY:
                              int scenarioDTId = -1;
                              // The currency dimension id stays -1 when the cube has no currency
                              // hierarchy or it has no dimension DTO.
                              Hierarchy h1 = wQuery.cube.getCurrencyHierarchy();
                              if (h1 != null && h1.dimensionDTO != null)
                              {
                                  scenarioDTId = h1.dimensionDTO.ID;
                              }
                              if (dimTuple != null && dimTuple.member != null)
                              {
                                  FMExcelService.allocateProportionallyRequest req = new FMExcelService.allocateProportionallyRequest();
                                  req.appId = productName;
                                  req.token = token;
                                  req.tableId = tableView.name;
                                  req.formSetId = productTokenId;
                                  req.allocationDimensionId = targetDimension;
                                  req.sourceMemberId = dimTuple.member.Id;
                                  req.currencyDimensionId = scenarioDTId;
                                  req.targetCurrencyMemberId = targetCurrencyId;
                                  // originalValue is the value as queried, while valueToAllocate
                                  // is the wizard's figure converted back from display terms.
                                  req.originalValue = queryResultValue;
                                  req.valueToAllocate = allocateValueForWriteback;
                                  req.destinationMemberIdList = (int[])targetMemberIdListInt.ToArray(typeof(int));
                                  req.vcubeId = wQuery.cube.Id;
                                  req.weightVcubeId = dialog.allocationWeightByModel.Id;
                                  req.factSetId = wQuery.cube.writeableFactSetID;
                                  req.otherDimensionIdList = (int[])orgDims.ToArray(typeof(int));
                                  req.otherMemberIdList = (int[])otherDTL.ToArray(typeof(int));
                                  req.otherReadMemberIdList = readCMembers;
                                  req.driverDimensionIdList = (int[])driverDimTypeByRank.ToArray(typeof(int));
                                  req.driverMemberIdList = (int[])driverMemberByRank.ToArray(typeof(int));
                                  req.asOfDate = 0;
                                  req.localeIdList = null;
                                  res = fmExcelService.allocateProportionally(req);
                              }
                              break;
                      }
                      // Every code in an errored result is mapped, and each one other than
                      // NO_ERROR is logged and shown separately, so one result can raise several
                      // message boxes.
                      if (res != null && res.Length > 0)
                      {
                          foreach (WritebackResult r in res)
                          {
                              if (r.hasError)
                              {
                                  foreach (int result in r.results)
                                  {
                                      CommonUtils.WriteBackReturn errCode = ODCSDataProvider.getErrorCode(result, false);
                                      if (errCode != CommonUtils.WriteBackReturn.WRITEBACK_RETURN_NO_ERROR)
                                      {
                                          string msg = CommonUtils.getWriteBackFailureString(errCode);
                                          Global.DebugMessage(msg, Global.DebugMessageLevel.ERROR);
                                          AppMessageBox.Show(msg);
                                      }
                                  }
                              }
                          }
                      }
                  }

                  catch (Exception E)
                  {
                      // Exceptions from building or sending the request are only traced, not
                      // shown, and execution carries on to the version bump and refresh.
                      Global.TraceException(E, string.Empty, Global.DebugMessageLevel.ERROR);
                  }

                  // Runs whenever the wizard returned OK and the checks above passed, even if the
                  // call failed or sent nothing, so the cube always gets a new writeback version
                  // and the book is refreshed.
                  bookController.book.writebackVersionsByCubeId.newVersion(wQuery.cube.Id);
                  bookController.book.refreshOnWriteback(wQuery.cube);
              }


          }

          /// <summary>
          /// Returns null when any list is null or empty, or when the two non-target lists differ
          /// in length. hIds holds the non-target ids followed by tdt. For each target the last
          /// Mbrs slot is overwritten and a Crossing is made, reusing the same two arrays every
          /// time. Example: dtNonTDAL [3,4], mNonTDAL [30,40], tdt 9 and mTDAL [91,92] give hIds
          /// [3,4,9] with Mbrs [30,40,91], then [30,40,92].
          /// </summary>
          private Crossing[] getAllocateCrossings(int tdt, ArrayList mTDAL, ArrayList dtNonTDAL, ArrayList mNonTDAL, Query query)
          {
              if (mTDAL == null || mTDAL.Count <= 0) return null;
              if (dtNonTDAL == null || dtNonTDAL.Count <= 0) return null;
              if (mNonTDAL == null || mNonTDAL.Count <= 0) return null;
              if (dtNonTDAL.Count != mNonTDAL.Count) return null;

              int length = dtNonTDAL.Count + 1;

              int[] hIds = new int[length];
              int[] Mbrs = new int[length];

              for (int i = 0; i < dtNonTDAL.Count; i++)
              {
                  hIds[i] = (int)dtNonTDAL[i];
                  Mbrs[i] = (int)mNonTDAL[i];
              }

              hIds[length - 1] = tdt;

              Crossing[] crossings = new Crossing[mTDAL.Count];
              for (int i = 0; i < mTDAL.Count; i++)
              {
                  Mbrs[length - 1] = (int)mTDAL[i];
                  crossings[i] = new Crossing(hIds, Mbrs, query);
              }

              return crossings;
          }

        /// <summary>
        /// Returns true only when the cell's chunk is CONSTANT_AXIS and the table has a query
        /// hierarchy at that coordinate. A null chunk, a row or column axis chunk, or a constant
        /// chunk without a query hierarchy all give false.
        /// </summary>
        private bool isSlicer(ViewCoordinate vcoord, Table table)
        {
            Chunk chunk = table.getChunk(vcoord);
            if (chunk != null)
            {
                if ((chunk.type == Chunk.ChunkType.COLUMN_AXIS) ||
                    (chunk.type == Chunk.ChunkType.ROW_AXIS) ||
                    (chunk.type == Chunk.ChunkType.CONSTANT_AXIS))
                {
                    if (table.getQueryHierarchy(vcoord) == null) return false;
                }
            }

            if (chunk != null && chunk.type == Chunk.ChunkType.CONSTANT_AXIS)
            {
                return true;
            }
            return false;
        }
    }
}
