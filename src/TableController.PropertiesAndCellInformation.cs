/*
 * Builds and shows two dialogs for a table view in an Excel workbook: a table properties dialog,
 * whose OK result is written back into the query, the book's options and the view, and a cell
 * information message box. ShowTableProperties gathers diagnostics, workflow flags, workbook
 * styles and server capabilities, and shows the modal dialog. On OK it resets the query, saves
 * option groups chosen by product state, raises a view-properties-changed event and refreshes.
 * ShowCellInformation maps a view cell to data chunk and query coordinates, then composes a
 * message from protection, writeability, hold state, query error code and formula text, or from
 * filter and visibility rules when the table rendered no cells. Both methods read the controller's
 * view cast to Table and the book controller from the base class.
 */
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Range = Microsoft.Office.Interop.Excel.Range;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
using CommonConstants = SAS.FM.Common.Constants;
using View = Com.Sas.Ses.OfficeIntegration.View.View;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

namespace PririTor
{
    ///
    /// This class is the ExcelAddIn layer of the TableController class. It can contain any
    /// Excel specific code that the TableController will consume.
    /// 
    public partial class TableController : ViewController,
    ITableController,
     CalculatedValueInterface,
     CalculatedMemberHelperInterface,
     CalculatedMemberRenderInterface,
     CalculatedMemberEvaluatorInterface,
     SpreadingHelperInterface,
     SpreadSelectorHelperInterface,
        ChunkValueFormatInterface,
     SupplementalSaverInterface,
     TableEventInterface,
     FilterSelectorHelperInterface
    {
        #region Table Controller ==========================

        ///
        /// Display the Plan table properties. Called from Command Bar.
        /// 
        /// The row coordinate of where the pop-up menu was requested; 0 relative index
        /// The column coordinate of where the pop-up menu was requested; 0 relative index
        /// Object to use for specific version of the call, could be complex object (side bar) or null (ribbon)
        public void ShowTableProperties(int row_View, int column_View, object userInfo)
        {
            // The unit test object is built from the XML book version constant and is only handed
            // to the dialog.
            UnitTest unitTest = new UnitTest(ModelConstants.XML_Book_Version);

            //Build up a diagnostics string
            string tableProperties = ((Table)view).getQuery().diagnosticsString;

            // The query, view and controller diagnostics are joined in that order with no
            // separator added between them.
            tableProperties += view.diagnosticsString;
            tableProperties += this.diagnosticsString;

            // All three flags stay false when there is no book controller, user or budget, so the
            // dialog gets neither the create-mode nor the supervise options.
            bool isBudget = false;
            bool isSupervise = false;
            bool isFormRead = false;
            BookController bc = base.getBookController();
            if (bc != null && bc.user != null && bc.user.budget != null)
            {
                // Once a budget exists exactly one of isBudget and isSupervise is set: create mode
                // sets the first, and any other mode sets the second.
                if (bc.user.budget.isModeCreate())
                {
                    isBudget = true;
                }
                else
                {
                    isSupervise = true;
                }

                ModelConstants.WorkflowMethod method = bc.user.budget.getWorkflowMethod();

                // isFormRead depends only on the workflow method, not on create mode, and is set
                // for just these two methods.
                if (method == ModelConstants.WorkflowMethod.BASED_ON_FORM || method == ModelConstants.WorkflowMethod.FROM_SCRATCH)
                {
                    isFormRead = true;
                }
            }

            // The time hierarchy's read default member is captured before the dialog opens, so
            // that after OK the code can tell whether the user changed the time member of the read
            // scenario.
            Table timt = (Table)view;
            Query timQuery = timt.getQuery();
            Cube timCube = timQuery.cube;
            Hierarchy timHier = timCube.getTimeHierarchy();
            Member timHierDefaultNow = timQuery.getReadDefaultMember(timHier.dimensionTypeId);

            List<StyleWrapper> atis;
            // The worksheet's parent is unwrapped as the Workbook to read its styles, and the
            // using block disposes the wrapper once the list is built.
            using (ExcelTypeWrapper<object> wrp = (ExcelTypeWrapper<object>)getWorksheet().eoa_Parent())
            {
                atis = ApplicationController.getExcelStyles((Workbook)wrp.excelObject);
            }
            // The product state read here later decides which option groups are saved after OK.
            ProductState pState = bc.getProductState();
            string reportPath = ((Rendered)timt).book.reportCreator;
            string curUserId = bc.book.serverProvider.getUserId();
            bool isAdmin = false;
            bool isExcelReporting = false;

            // isAdmin is set when any capability matches form admin or Excel reporting, with
            // CompareTo returning zero. For example, a list holding only the form admin capability
            // gives isAdmin true and isExcelReporting false, while a list holding the Excel
            // reporting capability makes both true.
            if (bc != null && bc.book != null && bc.book.serverProvider != null)
            {
                List<string> capabilities = bc.book.serverProvider.getServerInfo().getCapabilities();
                // A null or empty capability list leaves both isAdmin and isExcelReporting false.
                if (capabilities != null && capabilities.Count > 0)
                {
                    foreach (string capability in capabilities)
                    {
                        if (capability.CompareTo(CommonConstants.CapFormAdmin) == 0 || capability.CompareTo(CommonConstants.CapExcelReporting) == 0)
                        {
                            isAdmin = true;
                            break;
                        }
                    }

                    //If we have Excel Reporting as a capability, turn on the attribute for isExcelReporting
                    isExcelReporting = capabilities.Contains(CommonConstants.CapExcelReporting);
                }
            }

            Com.Sas.Ses.OfficeIntegration.Dialogs.TableProperties formTableProperties =
                new Com.Sas.Ses.OfficeIntegration.Dialogs.TableProperties(
                (Table)this.view,
                unitTest,
                tableProperties,
                isBudget, // Use isModeCreate for this attribute (flag to show/hide "Change Plan Layout" button)
                isSupervise, // Use !isModeCreate for this attribute (flag to show/hide "Change Category" combobox)
                atis,
                pState,
                isFormRead,
                reportPath,
                curUserId,
                isAdmin,
                isExcelReporting);

            // The dialog is modal, and nothing in the query or book is changed unless it closes
            // with OK.
            formTableProperties.ShowDialog();
            if (formTableProperties.DialogResult == DialogResult.OK)
            {
                // The query is read again from the view, and its cube is compared against the cube
                // captured before the dialog opened.
                Query query = ((Table)this.view).getQuery();
                // doReset starts true, so a change of cube always leads to a full query reset.
                bool doReset = true;

                //Table properties will now only display Layout properties and Read Scenario properties from the user (unless we are in FM Admin mode)
                //and will not modify what they have modified from other options.  If a read scenario has been modified and then table properties is OK'ed
                //those changes will not be lost now.
                if (timCube.Id == query.cube.Id)
                {
                    // With the same cube, no full reset is done unless the time read member
                    // changed and the time query hierarchy has a chunk with hierarchies.
                    doReset = false;
                    Hierarchy timChangeHier = query.cube.getTimeHierarchy();

                    // For example, if the default time member was A before the dialog and is B
                    // now, the ids differ, so the time query hierarchy is reset and its displayed
                    // members are rebuilt.
                    if (query.getReadDefaultMember(timChangeHier.dimensionTypeId).Id != timHierDefaultNow.Id)
                    {
                        QueryHierarchy qhTime = query.getQueryHierarchy(timChangeHier.dimensionTypeId);
                        if (qhTime != null && qhTime.queryChunk != null && qhTime.queryChunk.hierarchies != null && qhTime.queryChunk.hierarchies.Length > 0)
                        {
                            doReset = true;
                            qhTime.reset();


                            // The loop finds qhTime's slot in its chunk by reference. It then sets
                            // that slot's displayed members to the members navigable under the
                            // current cube and query, and it stops at the first match. If there is
                            // no match, nothing is set.
                            for (int chunkHier = 0; chunkHier < qhTime.queryChunk.hierarchies.Length; chunkHier++)
                            {
                                if (qhTime.queryChunk.hierarchies[chunkHier] == qhTime)
                                {
                                    if (chunkHier < qhTime.queryChunk.hierarchies.Length)
                                    {
                                        qhTime.queryChunk.setDisplayedHierarchyMembers(chunkHier, qhTime.getNavigableMembers(query.cube, false, query), query.cube, query);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }

                // doReset is true only after a cube change or a rebuilt time hierarchy. Otherwise
                // the reset keeps the user's other query changes.
                query.reset(doReset);

                // Save the comments options
                if ((int)pState == 601 || (int)pState == 604)
                {
                    CommentDetails commentDetails = formTableProperties.getCommentDetails();
                    if (commentDetails != null)
                    {
                        CellCommentManager cellCommentManager = timt.cellCommentManager;

                        if (commentDetails.commentsAllowed)
                        {
                            // A comment report is created only when comments were off and the book
                            // still has the null form id. The new id and scope are then stored on
                            // the book.
                            if (timt.book.commentsAllowed == false && timt.book.reportID == ModelConstants.NullForm)
                            {
                                timt.book.reportID = cellCommentManager.createReport(commentDetails);
                                timt.book.reportScope = commentDetails.scope;
                            }

                            // Right after creation the scopes match, so the update runs only for
                            // an existing report whose scope differs. For example, a book scope of
                            // A with a dialog scope of B sends the book's report id with the new
                            // scope.
                            if (timt.book.reportScope != commentDetails.scope)
                            {
                                commentDetails.reportID = timt.book.reportID;
                                cellCommentManager.updateReport(commentDetails);
                            }

                            timt.book.reportScope = commentDetails.scope;
                            // The book's report id is pushed to the comment manager of every table
                            // controller in the book, so all tables share one report.
                            if (bc.viewControllers != null)
                            {
                                foreach (ViewController vc in bc.viewControllers)
                                {
                                    if (vc is TableController)
                                    {
                                        ((Table)((TableController)vc).view).cellCommentManager.setReportID(timt.book.reportID);
                                    }
                                }
                            }
                        }
                        // The allowed flag is stored even when comments are turned off, and the
                        // book keeps its report id in that case.
                        timt.book.commentsAllowed = commentDetails.commentsAllowed;
                    }
                    if ((int)pState == 601)
                    {
                        timt.book.refreshActiveSheetOnly = formTableProperties.getrefreshActiveSheetOnly();
                    }
                }
                else if ((int)pState == 602)
                {
                    // Save the IntelWriteback option
                    int intelWritebackTimeInSecs = 0;
                    // The writeback interval comes back through the out parameter. It starts at
                    // zero and is stored next to the writeback flag.
                    timt.book.writebackOnRefresh = formTableProperties.getwritebackOnRefresh(out intelWritebackTimeInSecs);
                    timt.book.intellWritebackTimeInSecs = intelWritebackTimeInSecs;
                    timt.book.refreshActiveSheetOnly = formTableProperties.getrefreshActiveSheetOnly();

                    timt.book.allowFormEntryForecasting = formTableProperties.getAllowFormEntryForecasting();
                    // This option is set on the table, while the other options in this branch are
                    // set on the book.
                    timt.allowFormEntryAnalyticsChangeSTP = formTableProperties.getAllowFormEntryAnalyticsChangeSTP();
                }

                // Dependents are notified with the table's name and a null second argument before
                // the table refreshes.
                ViewPropertiesChangedEventArgs vpc = new ViewPropertiesChangedEventArgs(((FormElement)timt).name, null);
                ((View)timt).invokedViewDependencyAttributeChangeEvent(timt, vpc);

                // The table is refreshed before the menus are updated, so the menus reflect the
                // refreshed state.
                timt.refresh();

                this.forceUpdateMenus();
            }
        }

        ///
        /// Show the cell information from the Command Bar "Cell Information" button.
        /// 
        /// The row coordinate of where the pop-up menu was requested; 0 relative index
        /// The column coordinate of where the pop-up menu was requested; 0 relative index
        /// Object to use for specific version of the call, could be complex object (side bar) or null (ribbon)
        public void ShowCellInformation(int row_View, int column_View, Object userInfo)
        {
            Table timt = (Table)view;
            // The view coordinate goes through the data chunk to a query coordinate. The query
            // coordinate is used for protection map lookups, and the view coordinate for the
            // table's own cell queries.
            ViewCoordinate vc = new ViewCoordinate(row_View, column_View);
            DataChunkCoordinate dcc = vc.toDataChunkCoordinate(timt.getDataChunk());
            QueryCoordinate qc = dcc.toQueryCoordinate(timt);
            ModelConstants.CellTypes cellType = timt.getQueryResultCellType(vc);

            bool isProtected = false;

            bool isTextCell = false;
            // Data rollup and text header cells count as text cells, whose formula text is later
            // hidden when they are visibility protected.
            if (cellType == ModelConstants.CellTypes.DATA_ROLLUP || cellType == ModelConstants.CellTypes.TEXT_HEADER)
            {
                isTextCell = true;
            }


            String message = "";
            // When the table rendered cells, the message describes the cell itself. Otherwise it
            // explains why nothing was rendered.
            if (!timt.hasNoRenderCells)
            {
                ProtectionMap protectionMap = timt.protectionMap;
                // A NULL visibility source means no visibility protection, which is also the
                // result when the table has no protection map.
                ProtectionMap.VisibilitySource vs = ProtectionMap.VisibilitySource.NULL;
                if (protectionMap != null)
                {
                    vs = protectionMap.getVisibilitySource(qc);
                }

                if (vs != ProtectionMap.VisibilitySource.NULL)
                {
                    // The resource key is the prefix plus the enum name. Visibility-protected
                    // cells skip the writeability, write-complete and hold checks below.
                    message = _rmT.GetString(Constants.CellInformation_Resource_Prefix + Enum.GetName(typeof(ProtectionMap.VisibilitySource), vs));
                    isProtected = true;
                }
                else if (!timt.readOnly)
                {
                    // name starts as the writeability's enum name and may be replaced below before
                    // it becomes a resource key.
                    ModelConstants.MemberWriteability mw = timt.getCellWriteability(vc);
                    string name = Enum.GetName(typeof(ModelConstants.MemberWriteability), mw);
                    if (mw == ModelConstants.MemberWriteability.CELLWRITE_LOCKED_BY_FORMULA)
                    {
                        // The source list stays empty when the crossing tuples are null, which
                        // leads to the generic locked-by-formula message.
                        List<ProtectionMap.ProtectedSource> sources = new List<ProtectionMap.ProtectedSource>();

                        String mbrCode = String.Empty;

                        Query q = timt.getQuery();
                        TupleHM[] tuples = timt.getWriteCompleteCrossing(vc, false);

                        if (tuples != null)
                        {
                            Crossing crossing = new Crossing(tuples, q);

                            if (protectionMap != null)
                            {
                                // A copy of the coordinate is used, so zeroing its row for
                                // supplemental tables leaves qc unchanged.
                                QueryCoordinate newQc = new QueryCoordinate(qc.row, qc.column);
                                if (timt is SupplementalTable)
                                {
                                    newQc.row = 0; // all cells in a row of a Form have the same member protection
                                }
                                // The list from the protection map replaces the empty list built
                                // above.
                                sources = protectionMap.getProtectedSources(newQc);
                            }

                            // A float-protected cell adds the dimension-member source and records
                            // the code of the first measure tuple's member. That code is the
                            // format argument of its message and stays empty if no tuple is a
                            // measure.
                            if (timt.isFloatProtected(vc))
                            {
                                TupleHM[] tps = crossing.getTuples(q);
                                sources.Add(ProtectionMap.ProtectedSource.DIM_MEM);
                                for (int i = 0; i < tps.Length; i++)
                                {
                                    if (tps[i].hierarchy.dimensionTypeRole == Member.DimensionTypeRole.MEASURE)
                                    {
                                        mbrCode = tps[i].member.Code;
                                        break;
                                    }
                                }
                            }
                        }

                        // With no sources, the message is the resource text for the writeability
                        // name itself.
                        if (sources == null || sources.Count <= 0)
                        {
                            name = _rmT.GetString(Constants.CellInformation_Resource_Prefix + name);
                            message = name;
                        }
                        else
                        {
                            // it's possible that a cube supports both deep and row/col level formula protection, which the protectionMap
                            // for that cube would have both row/col and deep formula protection, so list all sources in the message because
                            // some areas in grid may be row/column protected and other areas deep protected.
                            for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
                            {
                                ProtectionMap.ProtectedSource source = sources[sourceIndex];
                                name = Enum.GetName(typeof(ProtectionMap.ProtectedSource), source);
                                string tempMessage = _rmT.GetString(Constants.CellInformation_Resource_Prefix + name);
                                if (source == ProtectionMap.ProtectedSource.DIM_MEM)
                                {
                                    message += String.Format(tempMessage, mbrCode);
                                }
                                else
                                {
                                    message += tempMessage;
                                }
                                if (sourceIndex < sources.Count - 1)
                                {
                                    message += Constants.Character_LF;
                                }
                            }
                        }
                    }
                    else
                    {
                        // ok Not locked by formula so making sure if it's this type of table
                        if (timt is SupplementalTable && mw == ModelConstants.MemberWriteability.CELLWRITE_WRITEABLE)
                        {
                            SupplementalTable spt = (SupplementalTable)timt;
                            Hierarchy hier = ((SupplementalTableCube)spt.getCube()).getMeasureHierarchy();
                            // Only the first tuple on the measure hierarchy is checked, and the
                            // loop stops there.
                            foreach (TupleHM thm in spt.getQueriedCrossing(vc, false))
                            {
                                if (thm.hierarchy.dimensionTypeId == hier.dimensionTypeId)
                                {
                                    if (thm.member.isMemberReplacedWithClientCalculatedMember())
                                    {
                                        name = Enum.GetName(typeof(ModelConstants.MemberWriteability), ModelConstants.MemberWriteability.REPLACED_BY_CLIENT_CALC_MBR);
                                    }
                                    break;
                                }
                            }
                            if (!spt.isAccountSupplemented())
                            {
                                name = Enum.GetName(typeof(ModelConstants.MemberWriteability), ModelConstants.MemberWriteability.SUPPLEMENTAL_ACCOUNT_NOT_SUPPLEMENTED);
                            }
                            if (!spt.hasDetailMembers())
                                name = Enum.GetName(typeof(ModelConstants.MemberWriteability), ModelConstants.MemberWriteability.SUPPLEMENTAL_NO_DETAIL_MEMBERS);
                        }
                        if (timt.getQuery().hasTransform)
                        {
                            name = Enum.GetName(typeof(ModelConstants.MemberWriteability), ModelConstants.MemberWriteability.CELLWRITE_LOCKED_BY_XFORM);
                        }

                        string fname = Constants.CellInformation_Resource_Prefix + name;
                        // The rollup suffix is added only for the write-complete lock on
                        // hierarchy, data or member rollup cells, giving those a separate resource
                        // text.
                        if (mw == ModelConstants.MemberWriteability.CELLWRITE_LOCKED_BY_WRITE_COMPLETE)
                        {
                            if (cellType == ModelConstants.CellTypes.HIERARCHY_ROLLUP || cellType == ModelConstants.CellTypes.DATA_ROLLUP || cellType == ModelConstants.CellTypes.MEMBER_ROLLUP)
                            {
                                fname += Constants.CellInformation_Resource_RollUp_Suffix;
                            }
                        }

                        message = _rmT.GetString(fname);
                    }

                    //Check if there is write complete
                    if (mw == ModelConstants.MemberWriteability.CELLWRITE_WRITE_COMPLETE)
                    {
                        try
                        {
                            TupleHM[] tuples = timt.getWriteCompleteCrossing(vc, false);
                            if (tuples != null)
                            {
                                Query q = timt.getQuery();
                                String delim = getBookController().getArgumentSeparatorUserLocale();

                                //Check to see which members caused write complete though
                                String causeMembers = " (";
                                // first becomes true once at least one tuple's member is write
                                // complete, which means there is a trailing separator to strip.
                                bool first = false;
                                foreach (TupleHM thm in tuples)
                                {
                                    if (q.getMemberWriteability(thm.hierarchy, thm.member) == ModelConstants.MemberWriteability.CELLWRITE_WRITE_COMPLETE)
                                    {
                                        causeMembers += thm.hierarchy.DTO.code + " " + thm.member.Code + delim + " ";
                                        first = true;
                                    }
                                }
                                //Strip last delimiter
                                if (first)
                                {
                                    // The trailing separator and its space are removed. For
                                    // example, with separator ";" the text " (H1 M1; H2 M2; "
                                    // becomes " (H1 M1; H2 M2" before the ")" is added.
                                    causeMembers = causeMembers.Substring(0, causeMembers.Length - (delim.Length + 1));
                                    causeMembers += ")";
                                    Global.DebugMessage("Cell is not writeable due to the following having children: " + causeMembers, Global.DebugMessageLevel.MIDDLE);
                                }
                            }
                        }
                        catch (Exception) { } //May fail to get tuple results
                    }

                    //check to see if the cell has been held
                    if (protectionMap != null)
                    {
                        string formInfo = string.Empty;

                        if (timt.isFormHeld(vc))
                        {
                            formInfo = _rmT.GetString(Constants.CellInformation_Resource_Prefix + "FormValueHeld");
                        }
                        else if (timt.isFormsetHeld(vc))
                        {
                            formInfo = _rmT.GetString(Constants.CellInformation_Resource_Prefix + "FormsetValueHeld");
                        }
                        if (!string.IsNullOrEmpty(formInfo))
                        {
                            message = message + Constants.Character_LF + formInfo;
                        }
                    }
                }

                String fqmsg = "";
                String formulaMsg = "";
                // The query status line is appended for every rendered cell, whatever the
                // protection outcome.
                ModelConstants.CellErrorCodes errCode = timt.getCellErrorCode(vc);

                // NO_ERROR and FORM_PROTECTED both report query success. Any other code looks up a
                // failure text by its enum name.
                switch (errCode)
                {
                    case ModelConstants.CellErrorCodes.NO_ERROR:
                    case ModelConstants.CellErrorCodes.FORM_PROTECTED:
                        fqmsg = Constants.Character_LF + _rmT.GetString("FMSQuerySuccess");
                        break;
                    default:
                        {
                            String name = Enum.GetName(typeof(ModelConstants.CellErrorCodes), errCode);
                            fqmsg = Constants.Character_LF + _rmT.GetString(Constants.QueryFailure_Resource_Prefix + name);
                            break;
                        }
                }
                if (!timt.hasNoRenderCells)
                {
                    string formulaText = timt.getQueryResultFormulaText(vc);
                    // Because && binds before ||, this is the same as a non-null formula and
                    // either a non-text cell or an unprotected cell.
                    if (formulaText != null && !isTextCell || formulaText != null && isTextCell && !isProtected)
                    {
                        formulaMsg = Constants.Character_LF + Constants.Character_LF + formulaText;
                    }
                }

                // The final message is the status text, then the query status line, then the
                // formula after a blank line.
                message += fqmsg;
                message += formulaMsg;
            } // timt.hasNoRenderCells
            else
            {
                // fv records whether a filter or visibility explanation was chosen. The order is
                // data filter, then display filtering, then non-table visibility rules, with the
                // null data chunk text as the fallback.
                bool fv = false;
                if (timt.getQuery().isFiltered())
                {
                    message = _rmT.GetString(Constants.QueryFailure_Resource_Prefix + "DataFilterDisplayOptionsVisibilityRules");
                    fv = true;
                }
                else if (timt.filteringIsOn(out _))
                {
                    message = _rmT.GetString(Constants.QueryFailure_Resource_Prefix + "DisplayOptionsVisibilityRules");
                    fv = true;
                }
                else if (timt.applyNonTableVisibilityRules)
                {
                    // When the global table-cube flag is set, a freshly built protection map is
                    // compared with the cached one, but only for the debug log.
                    if (Global.bTableCubeQuery)
                    {
                        Global.DebugMessage("ShowCellInformation ProtectionMap and Table's ProtectionMap do " + (timt.getProtectionMap(false).equals(timt.protectionMap) ? "" : "NOT ") + "match.", Global.DebugMessageLevel.MIDDLE);
                    }
                    ProtectionMap pm = timt.protectionMap;

                    // When no protection map is cached, one is requested with true, and its
                    // visibility rules decide the message.
                    if (pm == null)
                    {
                        pm = timt.getProtectionMap(true);
                    }

                    if (pm != null && pm.visibilityRuleExists())
                    {
                        message = _rmT.GetString(Constants.QueryFailure_Resource_Prefix + "DisplayOptionsVisibilityRules");
                        fv = true;
                    }
                }

                if (!fv)
                {
                    message = _rmT.GetString(Constants.QueryFailure_Resource_Prefix + Enum.GetName(typeof(ModelConstants.CellErrorCodes), ModelConstants.CellErrorCodes.NULL_DATA_CHUNK));
                }
            }

            // The message box uses the product caption from the resource manager.
            Global.DebugMessage("Cell type of selected cell is " + Enum.GetName(typeof(ModelConstants.CellTypes), cellType) + ".", Global.DebugMessageLevel.MIDDLE);
            AppMessageBox.Show(message, _rmT.GetString("FMSMessageBoxCaptionProduct"));
        }


        #endregion // end region Table Controller

    }

}
