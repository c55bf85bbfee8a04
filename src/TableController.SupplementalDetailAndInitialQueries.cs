/*
 * Handles supplemental drill-through, custom actions run against a cell, and the query preparation
 * a table needs before its initial queries. drillToSuppDetail reads member codes and schedule ids
 * from the active sheet, sends them to the service returned by the server provider, and opens the
 * returned cell details in a new workbook. preInitialQueries first takes the query and cube from
 * the source table when the table is a SupplementalTable, then clears calculated values and
 * target-hierarchy selections. In one budget mode it rewrites slicer members, and finally it
 * fetches member strings. syncAttachedSupplementalDetailOwners is called from there to push chosen
 * member codes into supplemental tables whose source is this table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.View;
using Range = Microsoft.Office.Interop.Excel.Range;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
using Constants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    /// <summary>
    /// Routines for operations performed on an OLAP Controller specific to Tables
    /// </summary>
    public partial class TableController : ViewController, ITableController,
        CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface,
        CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface,
        SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
    {
        /// <summary>
        /// DrillToSuppDetail
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public String drillToSuppDetail(int row, int column)
        {
            // The Application is reached through this controller's worksheet, but the cells read
            // below come from whichever sheet is active when the drill is invoked.
            Microsoft.Office.Interop.Excel.Application excelApp = ((Microsoft.Office.Interop.Excel._Worksheet)getWorksheet()).Application;

            excelApp.get_Caller(System.Reflection.Missing.Value);
            bool scrUpdating = excelApp.ScreenUpdating;
            Range selectedCell = excelApp.ActiveCell;

            // The wrapper returned by eoa_ActiveSheet is disposed at the end of the using block,
            // so curWS must not be used after it closes.
            using (var wrpWS = excelApp.eoa_ActiveSheet())
            {
                var curWS = wrpWS.excelObject;

                // dimensionCodes holds header codes and memberStrings holds stripped member codes
                // from every row that is kept. nanRows marks rows, by their index in
                // _suppDrillThruRows, that are left out of the request.
                List<string> dimensionCodes = new List<string>();
                List<string> memberStrings = new List<string>();
                Dictionary<int, bool> nanRows = new Dictionary<int, bool>();

                // Get Query dim codes
                if (_suppDrillThruRows.Length > 0)
                {
                    int len = _suppDrillThruRows.Length;
                    // Row 1, columns 1 to column-7, supplies the dimension codes. For example,
                    // with column = 10 the codes come from columns 1 to 3. Empty header cells are
                    // skipped, so the list can be shorter than the column count.
                    for (int c = 1; c <= column - 7; c++)
                    {
                        object o1 = ((Range)curWS.Cells[1, c]).getValue();
                        if (o1 != null)
                            dimensionCodes.Add(o1.ToString());
                    }

                    // Each drill row is read over the same column span as the header. The raw
                    // values feed a lookup key, and the values with stripVC applied feed the
                    // request.
                    for (int r = 0; r < _suppDrillThruRows.Length; r++)
                    {
                        List<string> rowMemberStrings = new List<string>();
                        List<string> rowMemberCodes = new List<string>();

                        for (int c = 1; c <= column - 7; c++)
                        {
                            object o2 = ((Range)curWS.Cells[_suppDrillThruRows[r], c]).getValue();
                            if (o2 != null)
                            {
                                string memStr = o2.ToString();
                                rowMemberStrings.Add(memStr);
                                rowMemberCodes.Add(SupplementalUtils.stripVC(memStr));
                            }
                        }
                        // The key is built from the unstripped strings, so it has to match the
                        // form in which _dictNans was keyed. A match puts the row in nanRows and
                        // drops all of its members.
                        string memberKey = StringListPersistence.encode(rowMemberStrings.ToArray(), false);
                        // "nan" rows
                        if (_dictNans.ContainsKey(memberKey))
                        {
                            nanRows.Add(r, true);
                            continue;
                        }
                        // Member codes from all kept rows are flattened into one list, row after
                        // row, in the order of the header columns.
                        memberStrings.AddRange(rowMemberCodes);
                    }

                }

                BookController controller = null;
                // Only a BookController parent gives access to the server provider. Any other
                // parent ends the drill with the string "NULL", which is the only non-empty value
                // this method returns.
                if (this.parent is BookController)
                    controller = (BookController)parent;
                else
                {
                    Global.DebugMessage("DrillToSuppDetail: not subclass of BookController", Global.DebugMessageLevel.LOW);
                    return "NULL";
                }

                ServerProviderInterface serverProvider = controller.book.serverProvider;

                // Without an FMExcel service nothing is requested and an empty string is returned.
                FMExcelServiceInterface fmExcelService = serverProvider.getFMExcelService(); if (fmExcelService == null) { return "";}

                List<int> supplementalScheduleIdList = new List<int>();
                string[] dimKeyList = null;
                string[] computedMemList = null;

                try
                {
                    dimKeyList = dimensionCodes.ToArray();
                    computedMemList = memberStrings.ToArray();

                    // Schedule ids come from column-5 of each kept row (column 5 when column =
                    // 10), and nanRows keeps them in step with the member codes. An empty cell
                    // aborts the drill. A non-numeric value makes int.Parse throw, which the catch
                    // below traces before returning "".
                    for (int a = 0; a < _suppDrillThruRows.Length; a++)
                    {
                        if (!nanRows.ContainsKey(a))
                        {
                            object o3 = ((Range)curWS.Cells[_suppDrillThruRows[a], column - 5]).getValue();
                            if (o3 == null) return "";
                            supplementalScheduleIdList.Add(int.Parse(o3.ToString()));
                        }
                    }

                    // If no row survives, including the case of no drill rows at all, the user
                    // gets a message instead of an empty request.
                    if (computedMemList.Length == 0 && supplementalScheduleIdList.Count == 0)
                    {
                        AppMessageBox.Show(_rmT.GetString("NoSuppFactsSecurity"), null, MessageBoxButtons.OK);
                        return "";
                    }

                    getSupplementalCellDetailsRequest request = new getSupplementalCellDetailsRequest();
                    request.dimensionCodeList = dimKeyList;
                    // The three arrays are sent as they stand. Dimension codes appear once, while
                    // member codes repeat once per kept row.
                    request.supplementalScheduleIdList = supplementalScheduleIdList.ToArray();  // empty list is ok!
                    request.memberCodeList = computedMemList;
                    CellDetailsDTO cellDetailsDTO = fmExcelService.getSupplementalCellDetails(request).response;

                    // Screen updating is switched off only if it was on. The finally block puts
                    // back the value captured at the start, whether the call succeeds or throws.
                    if (scrUpdating) excelApp.ScreenUpdating = false;

                    Microsoft.Office.Interop.Excel.Workbooks wbooks = excelApp.Workbooks;
                    Microsoft.Office.Interop.Excel.Workbook wb = wbooks.Add();
                    // The Workbooks collection is released right after the workbook is added, so
                    // that no extra COM reference to it is kept.
                    Helper.ReleaseComObject("ApplicationController DrillToSuppDetails - Excel.Workbooks", wbooks);

                    // Building DrillToDetailTable with the new workbook and the returned DTO is
                    // the step that presents the details. The instance is not kept afterwards.
                    DrillToDetailTable suppTable = new DrillToDetailTable(this, wb, cellDetailsDTO);


                }
                catch (System.Exception ex)
                {
                    Global.TraceException(ex);
                    return "";
                }
                finally
                {
                    excelApp.ScreenUpdating = scrUpdating;
                }
            }  // EOA dispose

            // Successful drills also return an empty string. Callers cannot tell success from most
            // failures by the return value.
            return "";
        }

        private string formatDate(long ldate)
        {
            // Both 0 and -1 map to the epoch date string rather than being converted.
            if (ldate == 0 || ldate == -1)
            {
                return "1970/1/1";
            }
            else
            {
                // ldate is read as milliseconds since 1970/1/1. Integer division drops the
                // sub-second part, so 1500 becomes 1 second. ToLocalTime treats the parsed value,
                // whose Kind is Unspecified, as UTC before converting it.
                DateTime dT = DateTime.Parse("1970/1/1");
                DateTime dT2 = dT.AddSeconds(ldate / 1000);
                return dT2.ToLocalTime().ToShortDateString() + " " + dT2.ToLocalTime().ToShortTimeString();
            }
        }

        private void prepareWorkbook(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // A new details sheet is set up only when the workbook does not already have one, so
            // calling this again does not overwrite an existing sheet.
            HiddenWorksheet details = new HiddenWorksheet(wb);

            if (!details.Exists)
            {

                Com.Sas.Ses.OfficeIntegration.View.CommentControlInterface comments = CommentController.Instance();

                // The empty Book is built with the current XML book version and the shared comment
                // controller. Its XML is what gets saved into the hidden sheet.
                Com.Sas.Ses.OfficeIntegration.View.Book detailBook = new Com.Sas.Ses.OfficeIntegration.View.Book(Constants.XML_Book_Version, Constants.XML_Book_Version_String, comments);

                details.Create();
                String detailXml = detailBook.toXML(false);
                String detailStorage = "";
                String height = "";
                // Storage and height are saved as empty strings and the last argument as null.
                details.Save(detailXml, detailStorage, height, null);
            }
        }

        private void logonDetailsWorkbook(Microsoft.Office.Interop.Excel.Workbook wbDetails, CommonServerProvider oldCSP)
        {
            try
            {
                // If the store call fails or throws, the method returns before logon, so the
                // workbook is left without a server session.
                ExcelStorage eStore = new ExcelStorage(wbDetails, false);
                if (!eStore.store(1.ToString(), 1))
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Global.TraceException(e);
                return;
            }			
            // The logon reuses the old provider's service registry URL and ticket portion with
            // SPNEGO authentication only, so no credentials are asked for again.
            LogonUser lou = new LogonUser(new[] { LogonUser.AuthenticationType.SAS_SPNEGO }, oldCSP.getServiceRegistryURL(), oldCSP.getOnlyTicketPortionOfTicketGrantingTicket());
            Addin.Server(wbDetails).Logon(lou);
        }

        public void ExecuteActions(int row_View, int column_View, Object userInfo)
        {
            ServerProviderInterface serverProvider = this.getBookController().book.serverProvider;
            // userInfo must be a CustomActionDTO. This cast, and the parameter lookup below, sit
            // outside the try block, so their exceptions reach the caller.
            CustomActionDTO customAction  = (CustomActionDTO)userInfo;
            FMExcelServiceInterface fmExcelService = serverProvider.getFMExcelService();
            int vCubeId;
            int[] memIds;
            int[] dimIds;

            // The vCube id and the member and dimension id arrays for the clicked view cell are
            // filled through the out parameters and become the action's context.
            getDrillToDetailParms(new ViewCoordinate(row_View, column_View), out vCubeId, out memIds, out dimIds);
            
            string actionName = customAction.name;
            string resultUrl = "";

            try
            {
                runActionRequest request = new runActionRequest();
                request.actionName = actionName;
                request.dimensionIdList = dimIds;
                request.memberIdList = memIds;
                request.vCubeId = vCubeId;
                // Any exception from the request, including a missing service, is only traced, and
                // resultUrl stays empty.
                resultUrl = fmExcelService.runAction(request).resultUrl;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }

            // The directive is invoked even when the action failed, and in that case it receives
            // the empty string.
            DirectiveManager.Invoke(resultUrl);
        }

        /// <summary>
        /// Call this when deleting the table.
        /// </summary>
        private void nukeCalculatedValues()
        {
            Com.Sas.Ses.OfficeIntegration.View.View myView = this.view;
            if (myView == null)
            {
                return;
            }
            if (!(myView is Com.Sas.Ses.OfficeIntegration.View.Table))
            {
                return;
            }
            Com.Sas.Ses.OfficeIntegration.View.Table myTable = (Com.Sas.Ses.OfficeIntegration.View.Table)myView;
            // Non-table views and tables with no calculated values leave both the table and the
            // hidden manager untouched.
            if ((myTable.calculatedValues == null) || (myTable.calculatedValues.Length == 0))
            {
                return;
            }

            // foreach reads the calculatedValues array reference once, so removing entries inside
            // the loop walks the values present at the start.
            foreach (CalculatedValue calcValue in myTable.calculatedValues)
            {
                // The debug message is wrapped on its own so that an exception while building it
                // cannot stop the removal that follows.
                try
                {
                    Global.DebugMessage("Calculated value in table " + myTable.name + " at " + calcValue.crossingCodes + " with formula " + calcValue.formula + " removed.", Global.DebugMessageLevel.HIGH);
                }
                catch (Exception)
                {
                }
                myTable.removeCalculatedValue(calcValue);
            }

            BookController bc = getBookController();
            if (bc == null)
            {
                return;
            }
            // After the table's own values are gone, this controller is also removed from the
            // book's hidden calculated value manager, when there is a book controller and a
            // manager.
            HiddenCalculatedValueManager hcmv = bc.getHiddenCalculatedValueManager();
            if (hcmv != null)
            {
                hcmv.remove(this);
            }
        }

        /// <summary>
        /// Handles operations required after a query has been prepared.
        /// </summary>
        public override void preInitialQueries()
        {
            Com.Sas.Ses.OfficeIntegration.View.View v = this.view;
            if (v == null)
            {
                return;
            }
            if (!(v is Com.Sas.Ses.OfficeIntegration.View.Table))
            {
                return;
            }
            Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)v;
            // A non-table view or a table without a query skips all preparation, including the
            // member string fetch at the end.
            Query myQuery = table.getQuery();
            if (myQuery == null)
            {
                return;
            }
            Cube myCube = myQuery.cube;
            Query tableQuery = myQuery;
            bool supplementals = false;
            if (table is Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)
            {
                supplementals = true;
            }

            // A supplemental table takes its query and cube from its source table, but tableQuery
            // still points at its own query. Its slicers are read from that query further down.
            if (supplementals)
            {
                Com.Sas.Ses.OfficeIntegration.View.OlapTable sob = ((Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)table).getSourceTable();
                if (sob == null)
                {
                    return;
                }
                myQuery = sob.getQuery();
                if ((myQuery == null) || (myQuery.cube == null))
                {
                    return;
                }
                myCube = myQuery.cube;
            }
            QueryChunk slicers;
            if (myCube == null)
            {
                return;
            }
            try
            {
                // Failures while clearing calculated values are swallowed so that query
                // preparation still goes ahead.
                this.nukeCalculatedValues();
            }
            catch (Exception)
            {
            }

            // For ordinary tables, every member, period and property filter selection on the
            // target hierarchy is dropped from the query. Supplemental tables keep theirs.
            if (!supplementals)
            {
                Hierarchy targethier = myCube.getTargetHierarchy();
                if (targethier != null)
                {
                    QueryHierarchy qh = myQuery.getQueryHierarchy(targethier.dimensionTypeId);
                    if (qh != null)
                    {
                        if ((qh.members != null) && (qh.members.Length > 0))
                        {
                            qh.members = null;
                        }
                        if ((qh.membersPeriodPre != null) && (qh.membersPeriodPre.Length > 0))
                        {
                            qh.membersPeriodPre = null;
                        }
                        if ((qh.membersPeriodPost != null) && (qh.membersPeriodPost.Length > 0))
                        {
                            qh.membersPeriodPost = null;
                        }
                        if ((qh.propertyFilterRules != null) && (qh.propertyFilterRules.Length > 0))
                        {
                            qh.propertyFilterRules = null;
                        }
                    }
                }
            }

            if (table is Com.Sas.Ses.OfficeIntegration.View.OlapTable)
            {
                Com.Sas.Ses.OfficeIntegration.View.OlapTable olap = (Com.Sas.Ses.OfficeIntegration.View.OlapTable)table;
                olap.handleMissingMemberProperties();

                olap.handleTableQueryHierarchySubsets();

            }

            // Slicers come from the table's own query in both cases. For a non-supplemental table
            // myQuery and tableQuery are the same object.
            if (supplementals)
            {
                slicers = tableQuery.slicerQueryChunk;
            }
            else
            {
                slicers = myQuery.slicerQueryChunk;
            }

            if (slicers == null)
            {
                return;
            }
            QueryHierarchy[] hierarchies = slicers.hierarchies;
            if ((hierarchies == null) || (hierarchies.Length == 0))
            {
                return;
            }

            try
            {
                ServerProviderInterface sp = this.getBookController().book.serverProvider;
                if (sp != null)
                {
                    TargetProviderInterface tp = sp.getTPI();
                    // The slicer rewrite below runs only in NONTIME_ROLLUP_DISAGGREGATION budget
                    // mode and only when the cube has a target hierarchy.
                    if ((tp != null) && (tp.getBudgetMode() == Constants.BudgetMode.NONTIME_ROLLUP_DISAGGREGATION))
                    {
                        Hierarchy targethier = myCube.getTargetHierarchy();
                        if (targethier != null)
                        {
                            int targetdimensionid = tp.getTargetDimension();
                            int targethierarchyid = tp.getTargetHierarchy(targetdimensionid);
                            int targetmemberid = tp.getTargetMember(targetdimensionid, targethierarchyid);
                            int targetcurrencyid = tp.getWritebackCurrency();
                            Hierarchy currhier = myCube.getCurrencyHierarchy();
                            // This map collects the slicer chunk member for each dimension type
                            // and is passed to updateSlicersBasedOnVisibility afterwards. A
                            // duplicate dimension type id makes Add throw, and the outer catch
                            // then ends the whole block.
                            Dictionary<int, QueryChunkMember> memberStrings = new Dictionary<int, QueryChunkMember>();
                            // The slicer display state is a chain of first children, one level for
                            // each slicer hierarchy. With hierarchies A, B and C, A's member is
                            // children[0], B's is that member's children[0], and so on. If the
                            // chain is shorter, the walk stops.
                            QueryChunkMember currmem = slicers.displayState.children[0];
                            for (int i = 0; i < hierarchies.Length; i++)
                            {
                                if (currmem == null)
                                {
                                    break;
                                }
                                QueryHierarchy hier = hierarchies[i];
                                int dimtypeid = hier.getDimTypeId(myQuery);
                                memberStrings.Add(dimtypeid, currmem);
                                if (dimtypeid == targethier.dimensionTypeId)
                                {
                                    Member[] tmembers = targethier.getMembers(true, false);
                                    if ((tmembers != null) && (tmembers.Length > 0))
                                    {
                                        for (int x = 0; x < tmembers.Length; x++)
                                        {
                                            if (tmembers[x].Id == targetmemberid)
                                            {
                                                String memberstring = tmembers[x].Code;
                                                // For a target member that has children,
                                                // VirtualChild_Suffix is added to its code only if
                                                // the table is not non-time roll-up writable and
                                                // automatic allocation exists and is disabled.
                                                if (targethier.hasChildren(tmembers[x]))
                                                {
                                                    if (!table.nonTimeRollUpWritable)
                                                    {
                                                        if ((table.automaticAllocation != null) && (!table.automaticAllocation.enabled))
                                                        {
                                                            memberstring = memberstring + Constants.VirtualChild_Suffix;
                                                        }
                                                    }
                                                }
                                                // The slicer member is switched to the target
                                                // member's code. For ordinary tables, attached
                                                // supplemental tables are synced with this code, and
                                                // the break ends only the inner member search.
                                                currmem.memberCode = memberstring;
                                                if (supplementals == false)
                                                {
                                                    this.syncAttachedSupplementalDetailOwners(targethier.dimensionTypeCode, currmem.memberCode);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if ((dimtypeid == currhier.dimensionTypeId) && (targetcurrencyid != 0))
                                {
                                    // we need our currency to be valid
                                    Member[] tmembers = currhier.getMembers(true, false);
                                    // The currency slicer is set to the writeback currency only
                                    // when that id is non-zero. Code, member and member code are
                                    // all updated so that they stay consistent.
                                    if ((tmembers != null) && (tmembers.Length > 0))
                                    {
                                        for (int x = 0; x < tmembers.Length; x++)
                                        {
                                            if (tmembers[x].Id == targetcurrencyid)
                                            {
                                                currmem.memberCode = tmembers[x].Code;
                                                currmem.member = tmembers[x];
                                                currmem.member.Code = tmembers[x].Code;
                                                break;
                                            }
                                        }
                                    }
                                }
                                // The walk moves down to the next level's member, or ends the walk
                                // when this level has no child.
                                if ((currmem.children != null) && (currmem.children.Length > 0))
                                {
                                    currmem = currmem.children[0];
                                }
                                else
                                {
                                    currmem = null;
                                }
                            }
                            // A true result means the slicers changed with visibility, so the row
                            // and column chunks are refreshed again.
                            if (table.updateSlicersBasedOnVisibility(memberStrings))
                            {
                                myQuery.updateQueryChunks(new QueryChunk[] { myQuery.rowQueryChunk, myQuery.columnQueryChunk }, true);
                                Global.DebugMessage("Failed to fetch table data because of FMC and calling updateQueryChunks again.", Global.DebugMessageLevel.HIGH);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // This second walk follows the same first-child chain and lets the table resolve
                // each slicer member for its dimension type. It runs in every budget mode.
                QueryChunkMember currmem = slicers.displayState.children[0];
                for (int i = 0; i < hierarchies.Length; i++)
                {
                    if (currmem == null)
                    {
                        break;
                    }
                    QueryHierarchy hier = hierarchies[i];
                    table.resolveCorrectQueryChunkMember(hier.getDimTypeId(myQuery), currmem, myCube);
                    if ((currmem.children != null) && (currmem.children.Length > 0))
                    {
                        currmem = currmem.children[0];
                    }
                    else
                    {
                        currmem = null;
                    }
                }
                // Codes the table queued while resolving are pushed to the matching supplemental
                // tables. Any exception in this block is swallowed.
                foreach (KeyValuePair<int,String> dimTypMem in table.dictMemberCodesToSyncByDimTypeIDs)
                {
                    this.syncAttachedSupplementalDetailOwners(myCube.getHierarchyByDimensionType(dimTypMem.Key).dimensionTypeCode, dimTypMem.Value);
                }
            }
            catch (Exception)
            {
            }

            // Fetch the actual strings...
            Dictionary<int, MetaDataEntity.DisplayMode> displayModes;
            // Member strings are fetched for the codes the query reports, using the display mode
            // given for each dimension. For supplemental tables this is the source query.
            Dictionary<int, List<String>> membersToFetch = myQuery.getMemberCodesToFetch(out displayModes);
            myCube.fetchMemberStrings(null, membersToFetch, null, displayModes);
        }

        private void syncAttachedSupplementalDetailOwners(string dimTypCode, string memCode)
        {
            // this.view is cast to Table without a check, so the method expects to be called only
            // on a table view.
            Com.Sas.Ses.OfficeIntegration.View.Table table = (Com.Sas.Ses.OfficeIntegration.View.Table)this.view;
            Com.Sas.Ses.OfficeIntegration.View.View[] views = this.getBookController().book.views;
            foreach (Com.Sas.Ses.OfficeIntegration.View.View view in views)
            {
                if (view is Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)
                {
                    Com.Sas.Ses.OfficeIntegration.View.SupplementalTable stable = (Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)view;
                    // A supplemental table is updated only when its source table name and its
                    // detail hierarchy dimension type code both compare equal to this table's name
                    // and to dimTypCode.
                    if (stable.sourceTableName.CompareTo(table.name) == 0 && stable.detailHierarchyDimensionTypeCode.CompareTo(dimTypCode) == 0)
                    {
                        stable.detailHierarchyOwnerMemberCode = memCode;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a copy of the specified table and query and returns them in two out parameters. added and put in the book.
        /// </summary>
        /// <param name="strName"></param>
        /// <param name="tOut"></param>
        /// <param name="qOut"></param>
        private void copyTableAndQuery(String strName, out Com.Sas.Ses.OfficeIntegration.View.Table tOut, out Query qOut)
        {
            tOut = null;
            qOut = null;

            try
            {
                Com.Sas.Ses.OfficeIntegration.View.Book b = ((Com.Sas.Ses.OfficeIntegration.View.Rendered)this.view).book;
                // The query id is the book's next unique table name plus the query suffix. The new
                // table refers to its query by this same id.
                String qId = b.getNextUniqueTableName() + Com.Sas.Ses.OfficeIntegration.View.Constants.Create_Table_QuerySuffix;
                String qName = qId;
                // The query is copied through an XML round trip. Members that do not survive
                // serialization are set again just below.
                Query newQuery = ((Com.Sas.Ses.OfficeIntegration.View.Table)this.view).getQuery().deepCopyViaXML();
                newQuery.name = qName;
                newQuery.serverProvider = b.serverProvider; //need to do this because the transient members don't get serialized
                newQuery.cubeProvider = b;

                System.Collections.ArrayList queryList;

                // Now, put the copied query in the book
                if (b.queries != null && b.queries.Length > 0)
                {
                    queryList = new System.Collections.ArrayList(b.queries);
                }
                else
                {
                    queryList = new System.Collections.ArrayList();
                }

                // The book's query array is rebuilt with the copy added at the end. An empty or
                // null array gives a one-element array.
                queryList.Add(newQuery);
                b.queries = (Query[])queryList.ToArray(typeof(Query));

                // The new table is always an OlapTable linked to the copied query and to the book.
                // This method adds only the query to the book, not the table to its views.
                Com.Sas.Ses.OfficeIntegration.View.Table newTable = new Com.Sas.Ses.OfficeIntegration.View.OlapTable();
                newTable.name = strName;
                newTable.queryId = qId;
                newTable.book = b;

                // Both out values are set only after every step has succeeded. After an exception
                // they stay null, even if the query was already added to the book.
                tOut = newTable;
                qOut = newQuery;
            }
            catch (Exception e)
            {
                Global.TraceException(e);
            }
        }

        public List<ViewCoordinate> getSelectedCellCoords()
        {
            Range selectedRange = getSelectedRange();
            // The capacity is the total cell count of the selection, which is an upper bound on
            // the coordinates returned.
            List<ViewCoordinate> ret = new List<ViewCoordinate>(selectedRange.Count);
            int areaCount = selectedRange.Areas.Count;
            // For each contiguous region in the selction...
            for (int curarea = 0; curarea < areaCount; curarea++)
            {
                // Excel's Areas collection is 1-based, so index curarea + 1 reads each contiguous
                // block of a multi-area selection.
                Range curreg = selectedRange.Areas[curarea + 1];

                int numrows = curreg.Rows.Count;
                int numcols = curreg.Columns.Count;
                int startrow = curreg.Row;
                int startcol = curreg.Column;

                using (var wrpWS = curreg.eoa_Worksheet())
                {
                    var curWS = wrpWS.excelObject;

                    // Navigate all the rows and columns...
                    for (int currow = 1; currow <= numrows; currow++)
                    {
                        // Cells are visited row by row in Excel coordinates. A block starting at
                        // row 5, column 3 with 2 rows and 2 columns gives (5,3), (5,4), (6,3) and
                        // (6,4).
                        for (int curcol = 1; curcol <= numcols; curcol++)
                        {
                            // Calc Excel's coordinates of our target cell
                            int xlrow = startrow + currow - 1;
                            int xlcol = startcol + curcol - 1;
                            ExcelCoordinate targetExcel = new ExcelCoordinate(xlrow, xlcol);
                            ViewController tcont = this;
                            // Only cells inside this table on the block's worksheet are converted
                            // to view coordinates. Other selected cells are skipped.
                            if (tcont != null && tcont is TableController && tcont.containsCell(targetExcel, curWS))
                            {
                                Com.Sas.Ses.OfficeIntegration.View.Table contTable = (Com.Sas.Ses.OfficeIntegration.View.Table)tcont.view;
                                ViewCoordinate viewcoordinate = targetExcel.toViewCoordinate(tcont);
                                ret.Add(viewcoordinate);
                            }
                        }
                    }
                }
            }
            return ret;
        }
    }
}
