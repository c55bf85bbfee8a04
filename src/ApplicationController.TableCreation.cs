/*
 * Sets up the Excel side of new table views: it writes the default palette colors and named cell
 * styles into a workbook, and it runs the wizards that create supplemental, CDA, data-entry and
 * plain tables at a chosen cell. insertHCMSupplementalTable runs a wizard and deep-copies the
 * chosen source table's query. It reshapes the copy into detail rows by measure columns, with the
 * remaining dimensions as slicers, then attaches the new table to the source and refreshes the
 * book and action menu. createCDATable runs a wizard with the CDA launch reason and passes the
 * resulting table to the book controller. It then removes the wizard's query from the book, with
 * holdCDA set around the work. The two small wrappers only build an ExcelCoordinate and forward a
 * launch reason to the createTable overload. State is shared through the active BookController,
 * its Book's queries and views arrays, and applicationExcel.
 */
#region Using Statements

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using Excel=Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Microsoft.Office.Core;

using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;

using SAS.FM.Common;
using MMD = SAS.Shared.AddIn.MultiServer.MultiServerDialog;
using MMDC = SAS.Shared.AddIn.MultiServer.MultiServerDialog.Constants;
using System.Resources;

using SAS.FM.ExcelAddin;
using Office = Microsoft.Office.Core;

using Constants = Com.Sas.Ses.OfficeIntegration.View.Constants;
using Global = Com.Sas.Ses.OfficeIntegration.Model.Global;
using CTWLaunchReason = Com.Sas.Ses.OfficeIntegration.Dialogs.Constants.CTWLaunchReason;
using AppMessageBox = Com.Sas.Ses.OfficeIntegration.Model.AppMessageBox;

#endregion Using Statements


/*--------------------------------------------------------------------------------------------
 *
 * N.B.:   Almost everywhere you see Excel.Workbook, Excel.Worksheet, Excel.Range, Excel.Shape
 *         we mean Microsoft.Office.Interop.Excel.Workbook, Microsoft...Interop.Excel.Worksheet,
 *         and Microsoft...Interop.Excel.Range
 *         Hate to abuse using Excel =, but there is no getting around the fact that 
 *         Microsoft System Libraries Excel.Range (e.g) is in conflict with 
 *         Microsoft Interop Excel Range (again, e.g.)
 *         
 *--------------------------------------------------------------------------------------------*/
namespace PririTor
{
    public partial class ApplicationController : IApplicationController, QueryEventInterface,
                                         SOAPServiceInterface, WritebackTimerInterface
    {
        /// <summary>
        /// Writes five custom colors into the workbook palette, then creates one named workbook
        /// style for each location setting of the default DisplaySetting. Each style name comes
        /// from Constants and each setting from the matching DisplaySetting field. A new style
        /// therefore needs both a Constants name and a DisplaySetting field, plus a call here.
        /// Every style call passes false as its last argument.
        /// </summary>
        private void loadDefaultStyles( Excel.Workbook wb )
        {
            Global.DebugMessage( "Loading default styles.", Global.DebugMessageLevel.MESSAGE_LEVEL_HIGH );
            // Every style created below reads from this single default DisplaySetting object, so
            // the workbook gets the same look regardless of any per-table settings.
            Com.Sas.Ses.OfficeIntegration.View.DisplaySetting displaySetting = DisplaySetting.getDefaultDisplaySetting();

            // ColorTranslator.ToWin32 packs the color as a Win32 COLORREF (0x00BBGGRR), which is
            // the integer form the Excel palette expects. For example, RGB(255, 0, 0) becomes
            // 0x000000FF, that is 255, while RGB(0, 0, 255) becomes 0x00FF0000.
            wb.set_Colors( Constants.Pallete_Header_Index, ColorTranslator.ToWin32( Color.FromArgb(Constants.Header_Color_R, Constants.Header_Color_G, Constants.Header_Color_B) ) ); 
            wb.set_Colors( Constants.Pallete_Error_Index, ColorTranslator.ToWin32( Color.FromArgb(Constants.Error_Color_R, Constants.Error_Color_G, Constants.Error_Color_B) ) );
            wb.set_Colors( Constants.Pallete_Data_Entry_Index, ColorTranslator.ToWin32( Color.FromArgb(Constants.Data_Entry_Color_R, Constants.Data_Entry_Color_G, Constants.Data_Entry_Color_B) ) );
            wb.set_Colors( Constants.Pallete_Data_Writable_Index, ColorTranslator.ToWin32( Color.FromArgb(Constants.Data_Writable_Color_R, Constants.Data_Writable_Color_G, Constants.Data_Writable_Color_B) ) );
            wb.set_Colors( Constants.Pallete_Data_Held_Index, ColorTranslator.ToWin32( Color.FromArgb(Constants.Data_Held_Color_R, Constants.Data_Held_Color_G, Constants.Data_Held_Color_B) ) );
            
            // Each call maps one location's display setting onto a named workbook style, so cells
            // can later be formatted by style name rather than cell by cell.
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataHeldCell,
                                                                                    displaySetting.entryDataHeldCellDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataProtectedHoldableCell,
                                                                                    displaySetting.entryDataProtectedHoldableCellDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataSupplementedMember,
                                                                                    displaySetting.entryDataSupplementedMemberDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataProtectedMember,
                                                                                    displaySetting.entryDataProtectedMemberDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataReadProtectedMember,
                                                                                    displaySetting.entryDataReadProtectedMemberDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_ColumnHeader,
                                                                                    displaySetting.columnHeaderDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_Data,
                                                                                    displaySetting.dataDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_DrillPath,
                                                                                    displaySetting.drillPathDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataReadOnly,
                                                                                    displaySetting.entryDataReadOnlyDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataWriteable,
                                                                                    displaySetting.entryDataWriteableDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_ErrorCell,
                                                                                    displaySetting.errorCellDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_RowHeader,
                                                                                    displaySetting.rowHeaderDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_SlicerSelector,
                                                                                    displaySetting.slicerSelectorDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_ColumnDrillableHeader,
                                                                                    displaySetting.columnDrillableHeaderDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_RowDrillableHeader,
                                                                                    displaySetting.rowDrillableHeaderDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_ClientCalculatedMemberDataEntry,
                                                                                    displaySetting.clientCalculatedMemberDataEntryDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_ClientCalculatedMemberReadOnly,
                                                                                    displaySetting.clientCalculatedMemberReadOnlyDisplaySetting,
                                                                                    false );
            DisplaySettingExcelMapper.createWorkbookStyleFromLocationDisplaySetting( wb,
                                                                                    Constants.StyleName_EntryDataNoQuery,
                                                                                    displaySetting.entryDataNoQueryDisplaySetting,
                                                                                    false );

            Global.DebugMessage( "Default styles loaded.", Global.DebugMessageLevel.MESSAGE_LEVEL_HIGH );
        }

        /// <summary>
        /// Runs the supplemental table wizard and inserts a new supplemental table whose top-left
        /// corner is at the given Excel row and column on the active sheet. It returns without
        /// changing anything if there is no active book controller, no book, no views, a cancelled
        /// wizard, or no source table or query. Otherwise it appends a new query to the book, adds
        /// the table as a view, and attaches the table to the source table.
        /// </summary>
        public void insertHCMSupplementalTable(int row_Excel, int column_Excel, Object userInfo)
        {
            BookController activeBookController = getActiveBookController();
            if (activeBookController == null)
            {
                return;
            }
            Book workingBook = activeBookController.book;
            if (null == workingBook)
            {
                return;
            }
            // The new table is always attached to an existing source table chosen in the wizard,
            // so a book with no views has nothing to supplement.
            if (null == workingBook.views || 0 == workingBook.views.Length)
            {
                return;
            }
            // HCM/EPBCS - ExcelWOServer/ OnlineMode : FMProviderOffline..setting the StatusProvide cannot be done without knowing whether sdpi is OfflineInterface
            if (workingBook.serverProvider != null && null == workingBook.serverProvider.getOfflineInterface())
                workingBook.serverProvider.setOfflineInterface((OfflineInterface)workingBook);

            // The wizard gives back everything the rest of this method uses: the source table, the
            // detail and measure hierarchies, the measure members, the provider interface and
            // code, the account members, and the top-down and scope choices.
            SupplementalTableWizard stw = new SupplementalTableWizard(workingBook, applicationExcel, false);

            // Tells the wizard whether a supplemental table backed by the built-in FM provider is
            // already among the book's views. The scan stops at the first such table. The same
            // flag later decides whether the details scope request is sent to the server.
            foreach (ViewController viewController in activeBookController.viewControllers)
            {
                if (viewController is TableController)
                {
                    Table table = (Table)((TableController)viewController).view;
                    if (table is Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)
                        if (((Com.Sas.Ses.OfficeIntegration.View.SupplementalTable)(table)).isBuiltInFMProvider())
                        {
                            stw.FMProviderSuppScheduleExists = true;
                            break;
                        }
                }
            }
            stw.ShowDialog();
            // Any result other than OK, including closing the dialog, abandons the insert before
            // the book's queries or views are touched.
            if (System.Windows.Forms.DialogResult.OK != stw.DialogResult)
            {
                return;
            }

            //look at source table and determine what its ancestors need
            Table sourceTable = stw.sourceTable;
            if (sourceTable == null)
            {
                return;
            }
            Query sourceQuery = sourceTable.getQuery();
            if (sourceQuery == null)
            {
                return;
            }

            // sdpi may be null. In that case no member type names are fetched and the table is
            // built with a null memberTypes array.
            SupplementalDataProviderInterface sdpi = stw.sdpi;

            // Get the sheet name on which table wizard is launched to position the supplemental table by just resizing the table.
            string activeSheetName;
            // Only the sheet name is kept; the COM wrapper is disposed at the end of the using
            // block. The supplemental table is placed on whichever sheet is active when the wizard
            // closes.
            using (SAS.FM.Common.ExcelTypeWrapper<Excel.Worksheet> sheet = applicationExcel.eoa_ActiveSheet())
            {
                activeSheetName = sheet.excelObject.Name;
            }

            // Prepare the supplemental table - create the query

            string proposedTableName = workingBook.getNextUniqueTableName();
            // The table's id and name are both the unique name from the book. The query name is
            // that name plus Create_Table_QuerySuffix, and the table's queryId is set to it, so
            // table and query are linked only by this string.
            string name = proposedTableName;

            string suppSheet = activeSheetName;

            int row = row_Excel;
            int column = column_Excel;

            // Initial 2 by 2 extent stored on the table below; it is not derived from the source
            // table.
            int height = 2;
            int width = 2;

            string proposedQueryName = proposedTableName + Com.Sas.Ses.OfficeIntegration.View.Constants.Create_Table_QuerySuffix;
            string attachedTableQueryCode = proposedQueryName;

            // The XML deep copy lets the chunk rewrites below change the new query without
            // touching the source table's query. Clearing transforms means none of the source's
            // transforms carry over.
            Query suppQuery = sourceQuery.deepCopyViaXML<Query>();
            suppQuery.clearTransforms();

            suppQuery.name = proposedQueryName;
            suppQuery.serverProvider = workingBook.serverProvider;
            // The book itself acts as the cube provider for the copied query, alongside the book's
            // server provider.
            suppQuery.cubeProvider = (CubeProviderInterface)workingBook;

            ArrayList suppQueryList;
            // The book's queries array may be null or empty, so it is rebuilt through an ArrayList
            // with the new query appended last. For example, a book with 3 queries ends up with 4,
            // the copy at index 3.
            if (null == workingBook.queries || 0 == workingBook.queries.Length)
            {
                suppQueryList = new ArrayList();
            }
            else
            {
                suppQueryList = new ArrayList(workingBook.queries);
            }
            suppQueryList.Add(suppQuery);

            workingBook.queries = (Query[])suppQueryList.ToArray(typeof(Query));

            //Prepare the supplemental table - create the objects
            string detailOwner = null;
            // If the source already has attached supplemental tables, the first one's detail owner
            // member code is reused, so every table attached to one source shares the same owner.
            List<SupplementalTable> attachedTables = sourceTable.getAttachedSupplementalTables();
            if (attachedTables != null && attachedTables.Count > 0)
                detailOwner = ((SupplementalTable)(attachedTables[0])).detailHierarchyOwnerMemberCode;
            if (detailOwner == null)
            {
                int focusedHierarchyIndex = -1;
                QueryHierarchy queryHierarchy = sourceQuery.getQueryHierarchy(stw.detailSourceHierarchy.dimensionTypeId);
                QueryChunk queryChunk = sourceQuery.getQueryChunkContainingHierarchy(stw.detailSourceHierarchy.dimensionTypeId);

                // If the detail hierarchy is not in the source query, the owner is the hierarchy's
                // read default member. Otherwise it is the member at position 0 of that hierarchy
                // within its query chunk. If that member is null, detailOwner stays null and is
                // passed on as null.
                if (queryChunk == null || queryHierarchy == null)
                {
                    detailOwner = stw.detailSourceHierarchy.getReadDefault().Code;
                }
                else
                {
                    focusedHierarchyIndex = queryChunk.getHierarchyIndex(queryHierarchy,
                                                                         sourceQuery.cube,
                                                                         sourceQuery);
                    Member focusedMember = queryChunk.getMember(focusedHierarchyIndex, 0);
                    if ((focusedMember != null))
                    {
                        detailOwner= focusedMember.Code;
                    }
                }
            }
            string[] memberTypes;
            // With a provider, the member type names are asked for a single hierarchy built from
            // the wizard's detail hierarchy. The model and user environments are also taken from
            // the wizard.
            if (sdpi == null)
            {
                memberTypes = null;
            }
            else
            {
                SupplementalDataModelEnvironment modelEnv = stw.getSupplementalDataModelEnvironment();
                SupplementalDataUserEnvironment userEnv = stw.getSupplementalDataUserEnvironment();
                SupplementalDataHierarchy[] hierarchies = new SupplementalDataHierarchy[1];
                hierarchies[0] = new SupplementalDataHierarchy(stw.detailSourceHierarchy.dimensionTypeCode,
                                                               stw.detailSourceHierarchy.dimensionTypeRole, stw.detailSourceHierarchy.dimensionDTO.code, stw.detailSourceHierarchy.Code);

                memberTypes = sdpi.getMemberTypeNames(modelEnv,
                                       hierarchies, userEnv);
            }
            // Builds the table from the source table, the detail and measure dimension type codes,
            // the provider's valid slicer dimensions, the detail owner, the chosen measure
            // members, the provider code, the member types and the wizard's FM member info.
            SupplementalTable suppTable = new SupplementalTable(stw.sourceTable, stw.detailSourceHierarchy.dimensionTypeCode,
                                                                     stw.measureSourceHierarchy.dimensionTypeCode,
                                                                     stw.providerValidSlicerDimensionTypeCodes,
                                                                     detailOwner,
                                                                     stw.measureMembers,
                                                                     stw.supplementalDataProviderCode, memberTypes, stw.dictFMMemInfo);
                                                                                                        
            // HCM - set details scope for FMProvider
            if (!stw.FMProviderSuppScheduleExists)
            {
                // Sent only when no FM-provider table existed and the wizard's scope is not
                // Undefined. The request carries the scope's integer enum value and the form id
                // from the model environment. There is no try/catch here, so a failing call ends
                // the method before the table is added to the book.
                SupplementalDetailsScope suppDetailsScope = stw.detailsScope; 
                if (!suppDetailsScope.Equals(SupplementalDetailsScope.Undefined))
                {
                    int suppDetailsScopeValue = (int)(stw.detailsScope);
                    Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.FMExcelServiceInterface _fmExcelService = workingBook.serverProvider.getFMExcelService();
                    int formSetId = stw.getSupplementalDataModelEnvironment().formId;

                    Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.setSupplementalDetailsScopeRequest request = new Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.setSupplementalDetailsScopeRequest();
                    request.formSetId = formSetId;
                    request.scope = suppDetailsScopeValue;

                    _fmExcelService.setSupplementalDetailsScope(request);
                }
            }

            suppTable.id = proposedTableName;
            suppTable.name = name;
            suppTable.sheet = suppSheet;
            suppTable.row = row;
            suppTable.column = column;
            suppTable.height = height;
            suppTable.width = width;
            suppTable.queryId = attachedTableQueryCode;
            suppTable.book = workingBook;
            suppTable.readOnly = false;
            // Scale, freeze panes, wrap flags, dimension display mode and debit/credit display are
            // all copied from the source table, so the new table renders numbers and labels the
            // same way.
            suppTable.freezeCells = sourceTable.freezeCells;
            suppTable.scale = sourceTable.scale;
            suppTable.scaleText = sourceTable.scaleText;
            // Slicers stay hidden when the supplemental table sits on the same sheet as its
            // source, and become visible when it is on a different sheet. For example, a source on
            // one sheet and an insert on another gives VISIBLE. The setting is stored as the enum
            // name string, such as "HIDE_ALL".
            SlicerChunk.HideSettings sliceHideSettings = SlicerChunk.HideSettings.HIDE_ALL;
            if (suppSheet != null && sourceTable.sheet != null && suppSheet.CompareTo(sourceTable.sheet) != 0)
            {
                sliceHideSettings = SlicerChunk.HideSettings.VISIBLE;
            }

            suppTable.slicersHideSettings = Enum.GetName(typeof(SlicerChunk.HideSettings), sliceHideSettings);

            suppTable.enablecloumnwrap = sourceTable.enablecloumnwrap;
            suppTable.enablerowwrap = sourceTable.enablerowwrap;
            suppTable.enableslicerwrap = sourceTable.enableslicerwrap;
            suppTable.dimDisplayMode = sourceTable.dimDisplayMode;
            suppTable.displayCredits = sourceTable.displayCredits;
            suppTable.displayDebits = sourceTable.displayDebits;
            suppTable.displayDebitCreditOnLabel = sourceTable.displayDebitCreditOnLabel;

            Hierarchy accountHierarchy = sourceQuery.cube.getAccountHierarchy();
            // Only in bottom-up mode is supplementing configured. The table is either marked as
            // supplementing everything, or told to supplement details for each account member
            // chosen in the wizard. In top-down mode neither is set here.
            if (!stw.topDown)
            {
                suppTable.isEverythingSupplemented = stw.isEverythingSupplemented;
                if (!stw.isEverythingSupplemented && stw.sourceAccMembers != null)
                {
                    foreach (Member m in stw.sourceAccMembers)
                    {
                        suppTable.supplementForDetails(m, accountHierarchy);
                    }
                }
            }

            Hierarchy detailSourceHierarchy = stw.detailSourceHierarchy;
            Hierarchy measureSourceHierarchy = stw.measureSourceHierarchy;

            // The correct handling of client query chunks would be either to clone them (when cloned as source)
            // or to compose them (when joining for 'everything'), but since offline clients have no active 
            // client chunks, it suffices to omit cloning for now.  This is a bit of a punt, but should have
            // little practical effect.
            ArrayList suppChunker = new ArrayList();
            // Collects the copied row and column hierarchies, which still match the source's at
            // this point, so they can be screened for slicer candidates.
            suppChunker.AddRange(suppQuery.rowQueryChunk.hierarchies);
            suppChunker.AddRange(suppQuery.columnQueryChunk.hierarchies);

            ArrayList entireChunker = new ArrayList();
            // Source slicers are placed ahead of rows and columns, which sets the order of the new
            // slicer chunk.
            if (sourceQuery.hasSlicers)
            {
                entireChunker.AddRange(suppQuery.slicerQueryChunk.hierarchies);
            }
            entireChunker.AddRange(suppChunker);
            ArrayList slicerChunker = new ArrayList();
            // Every hierarchy that is neither the detail nor the measure dimension, and is not a
            // client hierarchy, becomes a slicer. For example, with slicer D, rows A, columns B
            // and C, detail C and measure B, the new slicer chunk is D then A.
            foreach (QueryHierarchy qh in entireChunker)
            {
                if (((Com.Sas.Ses.OfficeIntegration.Model.QueryEntity)qh).code.CompareTo(detailSourceHierarchy.dimensionTypeCode) != 0 &&
                    ((Com.Sas.Ses.OfficeIntegration.Model.QueryEntity)qh).code.CompareTo(measureSourceHierarchy.dimensionTypeCode) != 0 &&
                    !qh.clientHierarchy)
                {
                    slicerChunker.Add(qh);
                }
            }
            // slicerChunker is never null here. An empty list means every dimension was used for
            // rows or columns, so the slicer chunk is removed entirely.
            if (slicerChunker != null && slicerChunker.Count > 0)
            {
                suppQuery.slicerQueryChunk = new QueryChunk();
                suppQuery.slicerQueryChunk.slicer = true;
                suppQuery.slicerQueryChunk.hierarchies = (Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[])slicerChunker.ToArray(typeof(Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy));

                //Set the Account Dimension to the Account Base member, if the Account Dimension was included
                Member[] sourceAccMembers = null;
                // If the account dimension became a slicer, its members are replaced with the
                // wizard's account members, each included without leaves or rollups. The loop
                // stops at the first account match only when there are members to set; otherwise
                // the copied members are left as they were.
                for (int i = 0; i < suppQuery.slicerQueryChunk.hierarchies.Length; i++)
                {
                    if (((Com.Sas.Ses.OfficeIntegration.Model.QueryEntity)suppQuery.slicerQueryChunk.hierarchies[i]).code.CompareTo(accountHierarchy.dimensionTypeCode) == 0)
                    {
                        List<QueryMember> initialMembers = new List<QueryMember>();
                        sourceAccMembers = stw.sourceAccMembers;
                        if (sourceAccMembers != null && sourceAccMembers.Length > 0)
                        {
                            foreach (Member accMem in sourceAccMembers)
                            {
                                QueryMember accMemb = new QueryMember(accMem.Code);
                                accMemb.include = true;
                                accMemb.includeLeaves = Com.Sas.Ses.OfficeIntegration.Model.Constants.QueryEntity_includeLeavesRollups_none;
                                accMemb.includeRollups = Com.Sas.Ses.OfficeIntegration.Model.Constants.QueryEntity_includeLeavesRollups_none;
                                initialMembers.Add(accMemb);
                            }
                            suppQuery.slicerQueryChunk.hierarchies[i].members = initialMembers.ToArray();
                            break;
                        }
                    }

                }
            }
            else
            {
                suppQuery.slicerQueryChunk = null;
            }

            // Source hierarchies are read again here only to copy each dimension's display mode
            // onto the new row and column hierarchies.
            Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] sourceQueryHierarchies = sourceTable.getQuery().getQueryHierarchies();

            // The row chunk is replaced by a single detail hierarchy. It takes the display mode of
            // the matching source hierarchy, or DISPLAY_MODE_LOOKAHEAD_ID when the source query
            // does not contain that dimension.
            suppQuery.rowQueryChunk = new QueryChunk();
            QueryHierarchy detailRow = new QueryHierarchy(detailSourceHierarchy.dimensionTypeCode);
            Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode detailSourceHierarchyMode = Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode.DISPLAY_MODE_LOOKAHEAD_ID;
            for (int i = 0; i < sourceQueryHierarchies.Length; i++)
            {
                if (sourceQueryHierarchies[i].code.Equals(detailSourceHierarchy.dimensionTypeCode))
                {
                    detailSourceHierarchyMode = sourceQueryHierarchies[i].displayModeEnum;
                    break;
                }
            }

            detailRow.displayModeEnum = detailSourceHierarchyMode;

            suppQuery.rowQueryChunk.hierarchies = new Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] { detailRow };

            // The column chunk becomes a single measure hierarchy with the same display-mode
            // lookup and default as the rows. Its vcFilter is switched off.
            suppQuery.columnQueryChunk = new QueryChunk();
            QueryHierarchy measureColumn = new QueryHierarchy(measureSourceHierarchy.dimensionTypeCode);
            Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode measureSourceHierarchyMode = Com.Sas.Ses.OfficeIntegration.Model.MetaDataEntity.DisplayMode.DISPLAY_MODE_LOOKAHEAD_ID;
            for (int i = 0; i < sourceQueryHierarchies.Length; i++)
            {
                if (sourceQueryHierarchies[i].code.Equals(measureSourceHierarchy.dimensionTypeCode))
                {
                    measureSourceHierarchyMode = sourceQueryHierarchies[i].displayModeEnum;
                    break;
                }
            }

            measureColumn.displayModeEnum = measureSourceHierarchyMode;
            measureColumn.vcFilter = false;

            suppQuery.columnQueryChunk.hierarchies = new Com.Sas.Ses.OfficeIntegration.Model.QueryHierarchy[] { measureColumn };

            // The provider interface is set on the table before the query chunks are updated, so
            // the update runs with the provider already attached.
            suppTable.setSupplementalDataProviderInterface(sdpi, true);

            // update chunks and slicers

            suppQuery.updateQueryChunks(null, true);

            // After the chunk update, position 0 of every slicer hierarchy is set to the first
            // member of that hierarchy's flat list of navigable members.
            if (null != suppQuery.slicerQueryChunk)
            {
                for (int i = 0; i < suppQuery.slicerQueryChunk.hierarchies.Length; i++)
                {
                    suppQuery.slicerQueryChunk.setMembers(i,
                    0,
                     new Com.Sas.Ses.OfficeIntegration.Model.Member[] {suppQuery.slicerQueryChunk.hierarchies[i].getNavigableMembersFlat(suppQuery.cube, suppQuery)[0]} );
                 }
            }

            // Shared slicers linking the new table to its source are built only when a slicer
            // chunk exists; otherwise setSharedSlicers is never called.
            var sharedSlicers = default(SharedSlicer[]);

            if (null != suppQuery.slicerQueryChunk)
            {
                sharedSlicers = Table.buildSharedSlicers(suppTable, sourceTable);
                suppTable.setSharedSlicers(sharedSlicers);
            }

            // Slicer layout (location, orientation, spacing and wrap threshold) is copied from the
            // source, so both tables lay out their slicers the same way.
            suppTable.slicersDimensionsLoc = sourceTable.slicersDimensionsLoc;
            suppTable.slicersHorizontal = sourceTable.slicersHorizontal;
            suppTable.slicersSpacer = sourceTable.slicersSpacer;
            suppTable.slicersWrapThreshold = sourceTable.slicersWrapThreshold;

            //this has to new to the object model or workingBook.getViewController(suppTable) will fail
            workingBook.addView(suppTable);
            // Registers the new table with its source so later lookups through
            // getAttachedSupplementalTables, such as the detail owner reuse above, find it.
            sourceTable.addAttachedSupplementalTable(suppTable);

            // initialize measure-source (a.k.a. supplemental) (a.k.a. attached) client dimension validation 
            // per the properties of the attached supplemental table view 
            activeBookController.initSupplementalTableMeasureValidation();

            //Force a redraw of table and show it
            sourceTable.viewNeedsRefresh(false, false, false, false);
            // Both tables are flagged for refresh, with only the new table's first flag set to
            // true, and then one book refresh redraws them.
            suppTable.viewNeedsRefresh(true, false, false, false);
            workingBook.refresh();

            //Update the HCM/EPBCS client side state and buttons
            ExcelCoordinate position = new ExcelCoordinate(row_Excel, column_Excel);
            // The client state is built for the insertion cell. The action menu and button
            // enabling are refreshed only when a state provider is returned.
            StateProvider state = StateProvider.createStateProvider(createClientState(position));
            if (state != null)
            {
                BuildActionMenu(activeBookController, state);

                updateEnabled(state, activeBookController);
            }
        }

        /// <summary>
        /// Runs the table wizard with the CDA launch reason for the active workbook, then has the
        /// book controller build a CDA table from the wizard's table at the active cell. Nothing
        /// changes if the workbook has no controller, the wizard is cancelled, or the wizard's
        /// table has no query. holdCDA is set while the table and its slicers are built, and
        /// cleared before the final refresh.
        /// </summary>
        public void createCDATable(int rowX, int columnX, Object userInfo)
        {
            // Code here is adapted from insertHCMSupplementalTable above
            using (SAS.FM.Common.ExcelTypeWrapper<Excel.Workbook> workbookWrapper = applicationExcel.eoa_ActiveWorkbook())
            {
                Excel.Workbook workingWokrbook = workbookWrapper.excelObject;
                BookController activeBookController = controllerFromWorkbook(workingWokrbook);
                if (activeBookController == null)
                {
                    return;
                }

                // Create wizard and configure it for CDA
                Book workingBook = activeBookController.book;
                // Both dimension type ids stay -1 and are passed to the wizard unchanged.
                int rowDimensionTypeId = -1;
                int columnDimensionTypeId = -1;

                Product productKey = (Product)690;
                Excel.Range range = (Excel.Range)applicationExcel.Selection;
                ExcelCoordinate position = new ExcelCoordinate(rowX, columnX); 

                // The client state comes from the server for _showDetailsWB and the current Excel
                // selection. The wizard only receives its product state.
                ClientState state = new ClientState(SAS.FM.Common.Addin.Server(_showDetailsWB), activeBookController, position, range, SAS.FM.Common.Addin.Server(_showDetailsWB).isFMSInstalled);
                ProductState productState = state.getProductState();

                // Display the wizard for CDA Table - note launch reason back to CTWLaunchReason.CREATE_CDA_TABLE
                SESWizards.DemoWizard ctw = new SESWizards.DemoWizard(workingBook, CTWLaunchReason.CREATE_CDA_TABLE, rowDimensionTypeId, productKey, columnDimensionTypeId, productState);

                // The verification object is bounded by the active cell and the workbook's maximum
                // rows and columns. It is attached to the wizard before ShowDialog so the wizard's
                // checks can use it.
                CDATableVerification tableVerification;
                using (SAS.FM.Common.ExcelTypeWrapper<Excel.Application> application = workingWokrbook.eoa_Application())
                {
                    using (SAS.FM.Common.ExcelTypeWrapper<Excel.Range> activeCellWrapper = application.excelObject.eoa_ActiveCell())
                    {
                        Excel.Range activeOfficeCell = activeCellWrapper.excelObject;
                        tableVerification = new CDATableVerification(activeOfficeCell.Row, activeOfficeCell.Column, getWorkbookMaxRows(workingWokrbook), getWorkbookMaxColumns(workingWokrbook));
                    }
                }

                //suppress most things
                ctw.ITableVerification = tableVerification;

                ctw.ShowDialog();
                // The workbook is reactivated after the dialog whatever its result, so the cell
                // read below is from this workbook.
                workingWokrbook.Activate();
                if (ctw.DialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    // Get table and query from CDATableWizard object 
                    Table activeTable = ctw.table;
                    // When the wizard's table has no query, a message box is shown and the method
                    // returns before holdCDA is set, so the controller's state is unchanged.
                    Query workingQuery = activeTable.getQuery();
                    if (workingQuery == null)
                    {
                        AppMessageBox.Show(_rmT.GetString("FMSMessageCreateCDATableFailed"),
                                           _rmT.GetString("FMSMessageBoxCaptionProduct"));
                        return;
                    }

                    // So that refresh will work later
                    activeBookController.holdCDA = true;

                    // Create CDA Hidden Chunks  and slicers 
                    Microsoft.Office.Interop.Excel.Range officeActiveCell = applicationExcel.ActiveCell;
                    // The position is read again from the active cell after the dialog, not taken
                    // from the rowX and columnX arguments.
                    int row = officeActiveCell.Row;
                    int column = officeActiveCell.Column;

                    using (SAS.FM.Common.ExcelTypeWrapper<Excel.Worksheet> sheet = officeActiveCell.eoa_Worksheet())
                    {
                        string[] cdaSlicerDimCodes = ctw.cdaSlicerDimCodes;
                        activeBookController.createCDATableFromTable(activeTable, sheet.excelObject, new ExcelCoordinate(row, column), cdaSlicerDimCodes);
                    }

                    // The wizard's query is taken out of the book's queries after the CDA table is
                    // created. ArrayList.Remove drops the first element that equals it and does
                    // nothing if it is absent.
                    if (null != workingBook.queries && 0 != workingBook.queries.Length)
                    {
                        ArrayList workingQueryList = new ArrayList(workingBook.queries);
                        workingQueryList.Remove(workingQuery);
                        workingBook.queries = (Query[])(workingQueryList.ToArray(typeof(Query)));
                    }

                    // Table is now  created (and bookRendered) - done after creation because shared slicers created afterwards
                    activeBookController.holdCDA = false;

                    // Force a redraw of table to refresh CDA
                    workingBook.refresh();
                }
            }
        }

        /// <summary>
        /// Launches table creation with the CREATE_FORM reason at the given cell.
        /// </summary>
        public void createDataEntryTable(int row_Excel, int column_Excel, Object userInfo)
        {
            createTable(new ExcelCoordinate(row_Excel, column_Excel), CTWLaunchReason.CREATE_FORM);
        }

        /// <summary>
        /// Launches table creation with the CREATE_TABLE reason at the given cell. It differs from
        /// createDataEntryTable only in the launch reason.
        /// </summary>
        public void createTable(int row_Excel, int column_Excel, Object userInfo)
        {
            createTable(new ExcelCoordinate(row_Excel, column_Excel), CTWLaunchReason.CREATE_TABLE);

        }
	}
}
