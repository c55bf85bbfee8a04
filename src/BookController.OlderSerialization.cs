/*
 * Loads and saves a workbook's form, user, batch-publish and cache-metadata state as XML, and
 * keeps the hidden worksheet and the supplemental tables in step with that state. deserialize
 * passes the four strings to the static buildBook, stores the results in fields, points the book
 * back at this controller and then runs init, which creates the view controllers. serialize does
 * the reverse and turns each stored object back into a string. The remaining methods work on the
 * viewControllers array built by init: they write calculated-value addresses and measure
 * validation lists to the hidden sheet, and they link supplemental tables to their sources and
 * their providers. initSupplementalTableMeasureValidation empties
 * _dictMeasureValidationRangeByProvider before it fills it again.
 */
namespace PririTor
{
    using SAS.FM.Common;
    using Com.Sas.Ses.OfficeIntegration.Model;
    using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
    using Com.Sas.Ses.OfficeIntegration.View;
    using Microsoft.Office.Interop.Excel;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Resources;

    public partial class BookController : Controller, ViewEventInterface, LocaleInterface, CalculatedMemberInterface, RefreshActiveInterface, ScreenInterface
    {
        /// <summary>
        /// Parses each of the four XML strings in its own timed step. A null or empty string leaves
        /// the matching output null. The exception is cache metadata: when caching is enabled, an
        /// empty string produces a new empty CacheMetadata. If the book, user or batch-publish XML
        /// fails to parse, a message box is shown and FMSAddInBadXMLException is thrown, so later
        /// steps never run. Bad cache XML is only logged.
        /// </summary>
        public static Book buildBook(string xmlLoadFormString, string xmlLoadUserString, string xmlLoadBatchPublish, string xmlCacheMetadataString, ResourceManager rmT, out User user, out BatchPublish batchPublish, out CacheMetadata cacheMetadata, ServerConnection conn)
        {
            // Every output starts as null so that a skipped step leaves a defined value.
            Book book = null;
            user = null;
            batchPublish = null;
            cacheMetadata = null;
            // Each step is timed separately, and its elapsed time is written to the debug output
            // at VERY_LOW level.
            PerfTimer t = (PerfTimer)new PerfTimer(("Instantiation of Book from XML took {0}s."));

            t.start();
            try
            {
                //If there is no form information, then the form is a blank workbook.
                if (xmlLoadFormString != null && xmlLoadFormString.Length > 0)
                {
                    // A book is created only when form XML is present; a blank workbook gives a
                    // null book.
                    book = Extensions.fromXML<Book>(xmlLoadFormString);
                    if (book != null)
                    {
                        // The comment controller singleton is attached here, and deserialize
                        // attaches it again after wiring the other callbacks.
                        book.commentControlInterface = (CommentControlInterface)CommentController.Instance();
                    }
                }
            }
            catch (Exception ex)
            {
                // The caught exception is traced at MEDIUM level, and the caller only sees
                // FMSAddInBadXMLException.
                AppMessageBox.Show(rmT.GetString("FMSMessageBadDocumentInfo"), rmT.GetString("FMSMessageBoxCaptionProduct"));
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.MEDIUM);
                throw new FMSAddInBadXMLException();
            }
            t.end();
            t.display(Global.DebugMessageLevel.VERY_LOW, 100L);

            PerfTimer t1 = new PerfTimer("Instantiation of User from XML took {0}s.");

            t1.start();
            try
            {
                if (xmlLoadUserString != null && xmlLoadUserString.Length > 0)
                {
                    // Runs only when the book step did not throw, because that failure leaves the
                    // method.
                    user = Extensions.fromXML<User>(xmlLoadUserString);
                }
            }
            catch (Exception ex)
            {
                // The message shown for bad user XML comes from the FMSMessageBadUserLaunchInfo
                // resource.
                AppMessageBox.Show(rmT.GetString("FMSMessageBadUserLaunchInfo"), rmT.GetString("FMSMessageBoxCaptionProduct"));
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.MEDIUM);
                throw new FMSAddInBadXMLException();
            }
            t1.end();
            t1.display(Global.DebugMessageLevel.VERY_LOW, 100L);

            PerfTimer t2 = (PerfTimer)new PerfTimer(("Instantiation of BatchPublish from XML took {0}s."));

            t2.start();
            try
            {
                if (xmlLoadBatchPublish != null && xmlLoadBatchPublish.Length > 0)
                {
                    // Batch-publish XML is parsed in the same way and uses the same message key on
                    // failure.
                    batchPublish = Extensions.fromXML<BatchPublish>(xmlLoadBatchPublish);
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(rmT.GetString("FMSMessageBadUserLaunchInfo"), rmT.GetString("FMSMessageBoxCaptionProduct"));
                Global.TraceException(ex, string.Empty, Global.DebugMessageLevel.MEDIUM);
                throw new FMSAddInBadXMLException();
            }

            t2.end();
            t2.display(Global.DebugMessageLevel.VERY_LOW, 100L);

            // When the static _cacheMetadataEnabled flag is off, cacheMetadata stays null and no
            // cache timing is recorded.
            if (_cacheMetadataEnabled)
            {
                PerfTimer t3 = (PerfTimer)new PerfTimer(("Instantiation of CacheMetadata from XML took {0}s."));

                t3.start();
                try
                {
                    if (xmlCacheMetadataString != null && xmlCacheMetadataString.Length > 0)
                    {
                        cacheMetadata = Extensions.fromXML<CacheMetadata>(xmlCacheMetadataString);
                    }
                    else
                    {
                        // An absent cache string still gives callers a usable, empty cache object.
                        cacheMetadata = new CacheMetadata();
                    }
                }
                catch (Exception ex)
                {
                    // A corrupt cache is not fatal: it is logged at LOW level and replaced with an
                    // empty one, so loading continues.
                    Global.DebugMessage("CACHE: Invalid XML found in previous cache, creating a new empty one.", Global.DebugMessageLevel.LOW);
                    Global.TraceException(ex, "CACHE: Exception details:", Global.DebugMessageLevel.LOW);
                    cacheMetadata = new CacheMetadata();
                }
                t3.end();
                t3.display(Global.DebugMessageLevel.VERY_LOW, 100L);
            }

            //We need to make sure no one is in the middle of developing definitions. If they are, we will have to launch in a special
            //mode so they can continue developing.
            if (book != null && book.serverProvider != null && user != null)
            {
                // Both checks need the book, its serverProvider and the user. If the protection
                // map mode equals the create constant, the state becomes
                // WHILE_FORM_SUBMITTED_DEFINE.
                if (user.protectionMap.mode.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantFormatProtectionMapModeCreate))
                {
                    book.serverProvider.setProductState(ProductState.WHILE_FORM_SUBMITTED_DEFINE);
                }
                // This runs after the protection check. When both maps are in create mode, the
                // last call wins and the state ends as WHILE_FORM_SUBMITTED_DEFINE_VIS.
                if (user.visibilityMap.mode.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantFormatProtectionMapModeCreate))
                {
                    book.serverProvider.setProductState(ProductState.WHILE_FORM_SUBMITTED_DEFINE_VIS);
                }
            }

            // The result is null when no form XML was supplied.
            return book;
        }

        /// <summary>
        /// Returns the fixed product code 400.
        /// </summary>
        public int getProduct()
        {
            return 400;
        }

        /// <summary>
        /// deserialize uses this overload to set ClientState.product. It returns the same 400 and
        /// does not read its user argument.
        /// </summary>
        private static int getProduct(User user)
        {
            return 400;
        }

        /// <summary>
        /// Determines the product state of the add-in.
        /// </summary>
        /// <returns>The product state of the product.</returns>
        public ProductState getProductState()
        {
            // Reads Excel's active cell and current selection and resolves the controller at the
            // active cell. It then builds a ClientState from the workbook's server connection,
            // takes the product state from it and registers that ClientState with
            // StateProvider.createStateProvider. A new state provider is therefore registered on
            // each call.
            Workbook currentWorkbook = workbook;
            Range activeUnchangedRange;
            Range activeCell;
            using (ExcelTypeWrapper<Application> applicationWrapper = workbook.eoa_Application())
            {
                Application excelApplication = applicationWrapper.excelObject;
                // ActiveCell is the single focused cell, while Selection can cover a larger range.
                // The coordinate comes from the first and the selection from the second.
                activeUnchangedRange = excelApplication.ActiveCell;
                activeCell = (Range)excelApplication.Selection;
            }

            ExcelCoordinate formEnvelopeCoordinate;
            using (ExcelTypeWrapper<Worksheet> activeSheetWrapper = workbook.eoa_ActiveSheet())
            {
                Worksheet activeSheet = activeSheetWrapper.excelObject;
                // The coordinate uses the active cell's row and column, for example row 5 and
                // column 3 gives (5, 3).
                formEnvelopeCoordinate = new ExcelCoordinate(activeUnchangedRange.Row, activeUnchangedRange.Column);

                // Runs with the active sheet while its wrapper is still open, before the wrapper
                // is disposed.
                getController(formEnvelopeCoordinate, activeSheet);
            }

            // Addin.Server is looked up twice: once for the connection and once for its
            // isFMSInstalled flag.
            ClientState clientState = new ClientState(Addin.Server(currentWorkbook), this, formEnvelopeCoordinate, activeCell, Addin.Server(currentWorkbook).isFMSInstalled);
            ProductState productState = clientState.getProductState();
            StateProvider.createStateProvider(clientState);
            return productState;
        }

        /// <summary>
        /// Deserializes Objects from XML.
        /// </summary>
        /// <param name="xmlLoadFormString">The input XML representing all form data.</param>
        /// <param name="xmlLoadUserString">The input XML representing all user data.</param>
        /// <param name="xmlBatchPublishString">The input XML representing batch publish info.</param>
        /// <param name="xmlCacheMetadataString">The input XML representing form cache info.</param>
        public void deserialize(string xmlLoadFormString, string xmlLoadUserString,string xmlBatchPublishString, string xmlCacheMetadataString)
        {
            // Locals receive buildBook's outputs and are copied into fields only after buildBook
            // returns. If it throws, the fields keep their previous values.
            User user_ = null;
            BatchPublish batchPublish_ = null;
            CacheMetadata cacheMetadata_ = null;

            // The same connection goes into buildBook and later receives the product code.
            ServerConnection coxConn = Addin.Server(workbook);

            // Errors in form, user or batch-publish XML propagate from here as
            // FMSAddInBadXMLException, and init does not run.
            this.book = (Book)buildBook(xmlLoadFormString, xmlLoadUserString, xmlBatchPublishString, xmlCacheMetadataString, this._rmT, out user_, out batchPublish_, out cacheMetadata_, coxConn);
            this.user = user_;
            this.batchPublish = batchPublish_;
            this.cacheMetadata = cacheMetadata_;
            coxConn.ClientState.product = getProduct(user_);

            if (book != null)
            {
                // Points the book's vei, rei, li and rai fields at this controller, which
                // implements the interfaces listed on the class.
                book.vei = this;
                book.rei = this;
                book.li = this;
                book.rai = this;
                book.commentControlInterface = (CommentControlInterface)CommentController.Instance();
            }

            // Since we don't need to synchronize all of the information during the deserialization
            // the currentDataAccessor should be set to true for the time being.
            this.holdCDA = true;

            // Empty form XML leaves book null; init then builds no view controllers.
            this.init();

            //Set to false after the initialization is finished.
            this.holdCDA = false;
        }

        /// <summary>
        /// Attempts to remove our events from the assembly.
        /// </summary>
        public void Unload()
        {
            // Each cleanup step has its own try block, so a failure while disposing the event
            // helper does not stop the workbook COM object from being released. All errors are
            // ignored.
            try
            {
                if (m_EventHelper != null)
                    m_EventHelper.Dispose();
            }
            catch
            {
            }

            try
            {
                // Releases this controller's workbook reference. The workbook field should not be
                // used after Unload.
                Helper.ReleaseComObject("BookController Unload - workbook", workbook);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the coordinates of the FM Excel Add-in objects so recalculation can retrieve
        /// the proper values later.
        /// </summary>
        /// <param name="hiddenWS">The hidden worksheet of the current workbook.</param>
        public void saveCalculatedValueReferences(HiddenWorksheet hiddenWS, Workbook wb)
        {
            // Nothing is written when the hidden sheet does not exist, when wb is null or when
            // init produced no view controllers.
            if (hiddenWS == null || (hiddenWS.Exists == false) ||
                wb == null ||
                ((viewControllers == null) || (viewControllers.Length <= 0)))
                return;

            // If the hidden worksheet was created at this point, we need to retrieve it from
            // the calling workbook so we can save the new information. This way, it will persist.
            Worksheet calculatedValuesWS = null;
            try
            {
                // The sheet is fetched by name from wb rather than from hiddenWS, so that a sheet
                // created during this session is the one written to. The Sheets collection is
                // released straight after the lookup.
                Sheets sheets = wb.Sheets;
                calculatedValuesWS = sheets.get_Item(HiddenWorksheet.SheetName) as Worksheet;
                Helper.ReleaseComObject("BookController saveCalculatedValueReferences - Excel.Sheets", sheets);
            }
            catch { }
            // A failed lookup leaves calculatedValuesWS null, and the method quits without
            // changes.
            if (calculatedValuesWS == null)
                return;

            // Checks the controllers before their views are read below.
            validateViewControllers();

            // We will save the new coordinates on the hidden sheet starting at the first row.
            int currRow = 1;
            // Only TableController views are used. Each calculated value claims one row in a
            // single column, starting at row 1.
            Range beginCell = null;
            // Write out the formula cell reference of each calculated value to the hidden sheet
            foreach (ViewController viewController in viewControllers)
            {
                if (viewController is TableController)
                {
                    Table tmpView = (Table)viewController.view;
                    if (tmpView != null)
                    {
                        if (tmpView.calculatedValues != null && tmpView.calculatedValues.Length > 0)
                        {
                            foreach (CalculatedValue calcval in tmpView.calculatedValues)
                            {
                                try
                                {
                                    beginCell = calculatedValuesWS.Cells[currRow, Constants.HiddenWorksheet_CalculatedValue_Column_Start] as Range;
                                    Range formulaCell = ((TableController)viewController).getFormulaCell(calcval);
                                    if (formulaCell != null)
                                    {
                                        // Writes the formula prefix followed by the cell's A1
                                        // address with External set to true, so the stored
                                        // reference includes the workbook and sheet.
                                        beginCell.setFormulaInvariantAsString(Constants.FMSConstantExcelFormulaPrefix
                                                                + formulaCell.get_Address(Missing.Value, Missing.Value, XlReferenceStyle.xlA1, true, Missing.Value));
                                    }
                                    else
                                    {
                                        // The continue still passes through the finally block, so
                                        // the row is used up but left untouched. For example, with
                                        // three values where the second has no formula cell, rows
                                        // 1 and 3 are written, row 2 is skipped, and that value's
                                        // hiddenRow is not updated.
                                        continue;
                                    }

                                    // Records where the value's formula was stored, so
                                    // recalculation can read it back from the hidden sheet.
                                    calcval.hiddenRow = currRow;
                                    calcval.hiddenColumn = Constants.HiddenWorksheet_CalculatedValue_Column_Start;
                                }
                                catch { }
                                finally
                                {
                                    // Runs after success, skip and swallowed exception alike, so
                                    // every calculated value advances the row by one.
                                    currRow++;
                                }
                            }
                        }
                    }
                }
            }

            // Clear the leftover rows in case the new list of objects is smaller than the last list
            try
            {
                // Clears stale rows left from a longer earlier list. For example, if 5 rows were
                // written before and 3 now, clearing starts at row 4 and stops at the first cell
                // with an empty formula.
                beginCell = calculatedValuesWS.Cells[currRow, Constants.HiddenWorksheet_CalculatedValue_Column_Start] as Range;
                string aRow = beginCell.getFormulaInvariantAsString();
                while ((aRow != null) && (aRow.Length > 0))
                {
                    beginCell.Clear();
                    currRow++;
                    beginCell = calculatedValuesWS.Cells[currRow, Constants.HiddenWorksheet_CalculatedValue_Column_Start] as Range;
                    aRow = beginCell.getFormulaInvariantAsString();
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the Excel file back to XML.
        /// </summary>
        /// <param name="xmlSaveFormString">The return value of the XML representing the form information.</param>
        /// <param name="xmlSaveUserString">The return value of the XML representing the user information.</param>
        /// <param name="xmlSaveBatchPublishString">The return value of the XML representing the batch publish 
        /// information.</param>
        /// <param name="xmlCacheMetadataString">The return value of the XML representing the cache 
        /// information.</param>
        public void serialize(out string xmlSaveFormString, out string xmlSaveUserString, out string xmlSaveBatchPublishString, out string xmlCacheMetadataString)
        {
            // Every output starts as null, and null marks a part that failed or was never reached.
            xmlSaveFormString = null;
            xmlSaveUserString = null;
            xmlSaveBatchPublishString = null;
            xmlCacheMetadataString = null;

            //Save the form state here.
            try
            {
                // Set to empty before the null check, so a controller without a book returns an
                // empty string, not null.
                xmlSaveFormString = string.Empty;
                if (this.book != null)
                {
                    xmlSaveFormString = Extensions.toXML(this.book, false);
                }
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException also shows the FMSBookSaveFailure message to the
                // user. Other exceptions are only traced.
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));

                Global.TraceException(ex, "BookController.save book object ", Global.DebugMessageLevel.MEDIUM);
                xmlSaveFormString = null;
                // A failed form save returns at once, leaving the user, batch-publish and cache
                // outputs null.
                return;
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, "BookController.save book object", Global.DebugMessageLevel.MEDIUM);
                xmlSaveFormString = null;
                return;
            }

            try
            {
                xmlSaveUserString = string.Empty;
                if (this.user != null)
                {
                    xmlSaveUserString = Extensions.toXML(this.user, false);
                }
            }
            catch (InvalidOperationException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));

                Global.TraceException(ex, "BookController.save user object ", Global.DebugMessageLevel.MEDIUM);
                // Unlike the form step, a user failure does not stop the later steps.
                xmlSaveUserString = null;
            }
            catch (Exception ex) 
            {
                Global.TraceException(ex, "BookController.save user object ", Global.DebugMessageLevel.MEDIUM);
                xmlSaveUserString = null;
            }

            try
            {
                xmlSaveBatchPublishString = string.Empty;
                if (this.batchPublish != null)
                {
                   // Batch-publish saving follows the user pattern: a failure nulls only this
                   // output.
                   xmlSaveBatchPublishString = Extensions.toXML(this.batchPublish, false);
                }
            }
            catch (InvalidOperationException ex)
            {
                AppMessageBox.Show(_rmT.GetString("FMSBookSaveFailure"));

                Global.TraceException(ex, "BookController.save user object ", Global.DebugMessageLevel.MEDIUM);
                xmlSaveBatchPublishString = null;
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, "BookController.save user object ", Global.DebugMessageLevel.MEDIUM);
                xmlSaveBatchPublishString = null;
            }

            try
            {
                // A cache failure shows no message box. It is logged at LOW level, and only the
                // cache output becomes null.
                xmlCacheMetadataString = string.Empty;
                if (this.cacheMetadata != null)
                {
                    xmlCacheMetadataString = Extensions.toXML(this.cacheMetadata, false);
                }
            }
            catch (Exception ex)
            {
                Global.DebugMessage("CACHE: Failed to save cache, skipping.", Global.DebugMessageLevel.LOW);
                Global.TraceException(ex, "CACHE: Exception details:", Global.DebugMessageLevel.LOW);
                xmlCacheMetadataString = null;
            }
        }

        /// <summary>
        /// Initializes an existing spreadsheet.
        /// </summary>
        private void init()
        {
            // Attaches the workbook event handler before any views are created.
            m_EventHelper = new ExcelWorkbookEventHandler(this, workbook);

            //Refresh the property that is used to hold the cells that contain formulas.
            this.refreshFormulaCellsProperty();

            //We may need to add more objects to the sheets here.
            //Go through all the views, call create wb view for each one if it isn't already defined...
            if (book != null && book.views != null && book.views.Length > 0)
            {
                // The array is sized to all views, but controllers are only created for views
                // whose vei is still null, and they are packed from index 0. With 4 views where
                // one already has vei, slots 0 to 2 are filled and slot 3 stays null.
                this.viewControllers = new ViewController[book.views.Length];
                int i = 0;
                foreach (View view in book.views)
                {
                    if ((view as Rendered).vei == null)
                    {
                        // The false argument is passed through to createViewController for every
                        // view built during load.
                        this.viewControllers[i] = createViewController(view, false);
                        i++;
                    }
                }
            }
            // Runs even when the book is null or has no views.
            storeUserXMLNamedValues();
        }

        /// <summary>
        /// Synchronize the property on the supplemented crossing objects that determines the
        /// view that provides the source data for said objects.
        /// </summary>
        private void synchronizeSupplementedCrossingsWithSources()
        {
            // For each supplemental table, finds its source view by sourceTableName in the book
            // and registers the table on that source. A table whose source is missing is logged
            // and skipped.
            if ((viewControllers == null) || (viewControllers.Length <= 0))
                return;

            foreach (ViewController viewController in this.viewControllers)
            {
                if (viewController.view is SupplementalTable)
                {
                    SupplementalTable suppTable = (SupplementalTable)viewController.view;
                    // The view found under the source name is cast to OlapTable.
                    OlapTable sourceTable = (OlapTable)this.book.getView(suppTable.sourceTableName);
                    if (sourceTable == null)
                    {
                        Global.DebugMessage("Supp table " + suppTable.name + " has no source table. Skipping.", Global.DebugMessageLevel.MEDIUM);
                    }
                    else
                    {
                        sourceTable.addAttachedSupplementalTable(suppTable);
                    }
                }
            }
        }

        /// <summary>
        /// Synchronize the IDs cached on the client with the server information.
        /// </summary>
        public void synchronizeSupplementalTablesWithProviders()
        {
            // Works in two phases. First, supplemental tables that have a model environment are
            // grouped by provider code and then into bundles, and each bundle collects distinct
            // schedule IDs. Second, for each provider, cached schedule IDs are remapped from the
            // server and the schedules are synchronized when the user has a permitted role. Any
            // exception ends the whole method with only a debug message, and changes already made
            // stay in place.
            if ((viewControllers == null) || (viewControllers.Length <= 0))
                return;

            try
            {
                Dictionary<string, Dictionary<string, SynchBundle>> providerCodeToBundles = new Dictionary<string, Dictionary<string, SynchBundle>>();
                // Holds each table whose schedule ID was newly added to a bundle. Phase two remaps
                // IDs only for these tables.
                Dictionary<SupplementalTable, int> suppTableAndScheduleID = new Dictionary<SupplementalTable, int>(this.viewControllers.Length);

                foreach (ViewController viewController in this.viewControllers)
                {
                    if (viewController.view is SupplementalTable)
                    {
                        SupplementalTable suppTable = (SupplementalTable)viewController.view;
                        SupplementalTableInterface suppTableInterface = suppTable;
                        SupplementalDataModelEnvironment modelEnvironment =
                                    suppTableInterface.getSupplementalDataModelEnvironment();
                        if (modelEnvironment != null)
                        {
                            string providerCode = suppTable.supplementalDataProviderCode;

                            if (!providerCodeToBundles.ContainsKey(providerCode))
                            {
                                providerCodeToBundles[providerCode] = new Dictionary<string, SynchBundle>();
                            }

                            bool isFMProvider = false;
                            if (suppTable.isBuiltInFMProvider())
                            {
                                isFMProvider = true;
                            }

                            SynchBundle bundle = null;
                            // The bundle key joins formId, modelCode and provider code with
                            // underscores. For example, form 12, model M and provider P give
                            // 12_M_P. Tables that share all three share one bundle.
                            string bundelKey = modelEnvironment.formId + "_" + modelEnvironment.modelCode + "_" + suppTable.supplementalDataProviderCode;

                            if (!providerCodeToBundles[providerCode].ContainsKey(bundelKey))
                            {
                                // The user environment is taken from the first table that creates
                                // the bundle, and later tables in the same bundle reuse it.
                                SupplementalDataUserEnvironment userEnvironment = suppTableInterface.getSupplementalDataUserEnvironment();
                                bundle = new SynchBundle(modelEnvironment, userEnvironment, isFMProvider);
                                providerCodeToBundles[providerCode][bundelKey] = bundle;
                            }
                            else
                            {
                                bundle = providerCodeToBundles[providerCode][bundelKey];
                            }

                            bool scheduleIDExists = false;
                            if (bundle.scheduleIDs != null && bundle.scheduleIDs.Count > 0)
                            {
                                foreach (int aScheduleId in bundle.scheduleIDs)
                                {
                                    if (aScheduleId == suppTable.scheduleId)
                                    {
                                        scheduleIDExists = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A null or empty list is replaced by a fresh list before the add
                                // below.
                                bundle.scheduleIDs = new List<int>();

                            }
                            // If two tables in one bundle both have schedule 7, the first adds 7
                            // and is recorded. The second finds 7 already present and is not added
                            // to suppTableAndScheduleID.
                            if (!scheduleIDExists)
                            {
                                bundle.scheduleIDs.Add(suppTable.scheduleId);

                                if (!suppTableAndScheduleID.ContainsKey(suppTable))
                                {
                                    suppTableAndScheduleID.Add(suppTable, suppTable.scheduleId);
                                }
                            }
                        }
                    }
                }

                if (providerCodeToBundles.Count > 0)
                {
                    using (ExcelTypeWrapper<Application> applicationWrapper = ExcelObjectAccessExtensions.eoa_Application(workbook))
                    {
                        Application excelApplication = applicationWrapper.excelObject;
                        // The FM Excel service is fetched once and used for every server lookup of
                        // schedule IDs below.
                        FMExcelServiceInterface fmExcelService = book.serverProvider.getFMExcelService();

                        foreach (string providerCode in providerCodeToBundles.Keys)
                        {
                            Dictionary<string, SynchBundle> bundles = providerCodeToBundles[providerCode];
                            if ((bundles != null) && (bundles.Count > 0))
                            {
                                // One provider instance is created per provider code and shared by
                                // all of that provider's bundles.
                                SupplementalDataProviderInterface provider =
                                    book.createSupplementalDataProvider(providerCode, excelApplication);

                                foreach (SynchBundle bundle in bundles.Values)
                                {
                                    // The form set ID carries the bundle's formId, so the schedule
                                    // lookup is limited to that form.
                                    FormSetID formSetID = new FormSetID();
                                    formSetID.untypedID =
                                        new Nullable<int>(bundle.modelEnvironment.formId);

                                    // Iterates over all recorded tables, not only this bundle's.
                                    // The Contains check keeps only IDs that belong to this
                                    // bundle, and only FM-provider bundles are remapped.
                                    foreach (SupplementalTable suppTable in suppTableAndScheduleID.Keys)
                                    {
                                        SupplementalTableCube suppCube = suppTable.getSupplementalTableCube();
                                        if (bundle.isFMProvider)
                                        {
                                            int cachedScheduleId = suppTable.scheduleId;
                                            if (bundle.scheduleIDs.Contains(cachedScheduleId))
                                            {
                                                // Asks the server for the current ID of the table's
                                                // schedule code.
                                                int scheduleId = fmExcelService.getSupplementalScheduleId(suppTable.scheduleCode, formSetID);
                                                if (scheduleId != cachedScheduleId)
                                                {
                                                    // When the server ID differs, the table, its cube
                                                    // and the bundle's list entry are all updated in
                                                    // place. For example, a cached 5 and a server value
                                                    // of 9 turn all three into 9, and the
                                                    // synchronization below sends 9.
                                                    suppTable.scheduleId = scheduleId;
                                                    suppCube.scheduleId = scheduleId;
                                                    int bundelScheduleIDIndex = bundle.scheduleIDs.IndexOf(cachedScheduleId);
                                                    bundle.scheduleIDs[bundelScheduleIDIndex] = scheduleId;
                                                }
                                            }
                                        }
                                    }

                                    bool hasRoleThatAllowsRetrieveALl = false;
                                    // getProductState is evaluated again for every bundle, which
                                    // also registers a new state provider each time.
                                    ProductState productState = getProductState();
                                    // Capabilities are checked only in the submitted view and
                                    // submitted edit states. In any other state the flag stays
                                    // false and synchronization is skipped.
                                    if (ProductState.WHILE_FORM_SUBMITTED_VIEW == productState || ProductState.WHILE_FORM_SUBMITTED_EDIT == productState)
                                    {
                                        if (book != null && book.serverProvider != null)
                                        {
                                            List<String> homeRoleCaps = book.serverProvider.getServerInfo().getCapabilities();
                                            if (homeRoleCaps != null && homeRoleCaps.Count > 0)
                                            {
                                                foreach (String roleCap in homeRoleCaps)
                                                {
                                                    // The first capability equal to the form-admin or
                                                    // submit-forms constant allows synchronization.
                                                    if (roleCap.CompareTo(SAS.FM.Common.Constants.CapFormAdmin) == 0 || roleCap.CompareTo(SAS.FM.Common.Constants.CapSubmitForms) == 0)
                                                    {
                                                        hasRoleThatAllowsRetrieveALl = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (hasRoleThatAllowsRetrieveALl)
                                    {
                                        // Bundles with no schedule IDs are not sent to the
                                        // provider.
                                        if (bundle.scheduleIDs != null && bundle.scheduleIDs.Count > 0)
                                        {
                                            provider.synchSupplementalSchedules(bundle.modelEnvironment, bundle.scheduleIDs.ToArray(), false, bundle.userEnvironment);
                                        }
                                    }
                                    else
                                    {
                                        Global.DebugMessage("Skipping synchronizeSupplementalTablesWithProviders as user doesn't have required capabilities.", Global.DebugMessageLevel.LOW);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                Global.DebugMessage("synchronizeSupplementalTablesWithProviders failed.", Global.DebugMessageLevel.MEDIUM);
            }
        }

        /// <summary>
        /// Builds the measure validation data structures from the supplemental table and server information.
        /// Stores the required information in a Dictionary under the hidden table. 
        /// </summary>
        public void initSupplementalTableMeasureValidation()
        {
            // Clears first, before the early return, so ranges from an earlier build are wiped
            // even when no view controllers remain.
            this.clearMeasureValidationRangeDictionary();

            if ((viewControllers == null) || (viewControllers.Length <= 0))
                return;

            Dictionary<string, Dictionary<string, SupplementalDataMeasureMember>> dictMeasuresByProvider =
                new Dictionary<string, Dictionary<string, SupplementalDataMeasureMember>>();

            foreach (ViewController viewController in this.viewControllers)
            {
                if (viewController.view is SupplementalTable)
                {
                    SupplementalTable suppTable = (SupplementalTable)viewController.view;
                    string providerCode = suppTable.supplementalDataProviderCode;

                    // An entry is made for each supplemental table's provider even if none of its
                    // measures qualify, so a provider can map to an empty dictionary.
                    if (!this._dictMeasureValidationRangeByProvider.ContainsKey(providerCode))
                    {
                        this._dictMeasureValidationRangeByProvider.Add(providerCode, new Dictionary<string, Range>());
                    }

                    if (!dictMeasuresByProvider.ContainsKey(providerCode))
                    {
                        dictMeasuresByProvider.Add(providerCode, new Dictionary<string, SupplementalDataMeasureMember>());
                    }
                    ClientMeasureHierarchy mh = suppTable.getMeasureHierarchy();
                    SupplementalDataMeasureMember[] smms = mh.getSupplementalDataMeasureMembers();
                    foreach (SupplementalDataMeasureMember smm in smms)
                    {
                        // Cache each non-FM measure and its validation list.
                        if (smm.getIsFM() == false && (smm.validation != null)
                                                   && (smm.validation.validStrings != null)
                                                   && (smm.validation.validStrings.Length >= 1))
                        {
                            // When several tables share a measure code under one provider, the
                            // first measure member found is the one kept.
                            if (!dictMeasuresByProvider[providerCode].ContainsKey(smm.code))
                            {
                                dictMeasuresByProvider[providerCode].Add(smm.code, smm);
                            }

                            // Initialize a Dictionary entry for the measure validation range.
                            Dictionary<string, Range> dictPMeasureRange;
                            if (this._dictMeasureValidationRangeByProvider.TryGetValue(providerCode, out dictPMeasureRange))
                            {
                                if (!dictPMeasureRange.ContainsKey(smm.code))
                                {
                                    // A null placeholder reserves the key.
                                    // buildSupplementalTableMeasureValidationRanges later replaces
                                    // it with the range holding the list.
                                    this._dictMeasureValidationRangeByProvider[providerCode].Add(smm.code, null);
                                }
                            }
                        }
                    }
                }
            }

            if (dictMeasuresByProvider.Count > 0)
            {
                // No ranges are built when no measure qualified.
                buildSupplementalTableMeasureValidationRanges(dictMeasuresByProvider);
            }
        }


        /// <summary>
        /// Build the ranges that store the validation lists for each measure by Provider, 
        /// and stores the them in a Dictionary that maps the ranges to the measures.
        /// </summary>
        private void buildSupplementalTableMeasureValidationRanges(Dictionary<string, Dictionary<string, SupplementalDataMeasureMember>> dictMeasuresByProvider)
        {
            // Writes each measure's valid strings down one hidden-sheet column and stacks them one
            // after another across all providers. For example, measure X with 3 strings takes rows
            // 1 to 3, and the next measure with 2 strings takes rows 4 and 5.
            if (this._dictMeasureValidationRangeByProvider == null || this._dictMeasureValidationRangeByProvider.Count <= 0)
            { return; }

            // All lists go to the sheet returned by getHiddenWorksheet, in the column named by
            // HiddenWorksheet_MeasureValidation_Column_Start.
            Worksheet ws = this.getHiddenWorksheet();
            int columnStart = Constants.HiddenWorksheet_MeasureValidation_Column_Start;
            int count = 0;

            // For each Provider
            foreach (KeyValuePair<string, Dictionary<string, Range>> kvpDicMeasureRange in _dictMeasureValidationRangeByProvider)
            {
                string providerCode = kvpDicMeasureRange.Key;
                Dictionary<string, Range> dictionaryMeasureRange = kvpDicMeasureRange.Value;

                if (dictionaryMeasureRange != null && (dictionaryMeasureRange.Count != 0))
                {
                    // Store the Dictionary keys as a list to enable editing Dictionary while reading.
                    string[] keyList = new string[dictionaryMeasureRange.Keys.Count];
                    dictionaryMeasureRange.Keys.CopyTo(keyList, 0);

                    foreach (string key in keyList)
                    {
                        SupplementalDataMeasureMember smm;
                        // The measure is taken from the cache built by
                        // initSupplementalTableMeasureValidation, and the valid-strings check is
                        // repeated before writing.
                        if (dictMeasuresByProvider[providerCode].TryGetValue(key, out smm) &&
                                                                            (smm.validation != null) &&
                                                                            (smm.validation.validStrings != null) &&
                                                                            (smm.validation.validStrings.Length >= 1))
                        {
                            int valueStrings = smm.validation.validStrings.Length;

                            try
                            {
                                // Store the validation strings in a range.
                                Range rBegin = ws.Cells[count + 1, columnStart] as Range;
                                Range rEnd = ws.Cells[count + valueStrings, columnStart] as Range;
                                Range range = ws.get_Range(rBegin, rEnd);
                                // The strings are turned into a two-dimensional array so the whole
                                // block of cells can be set in one call.
                                ExcelRangeHelper.setValue(range, ApplicationController.toDoubleDimObjectArray(smm.validation.validStrings));

                                // count advances only after a successful write. A failed measure
                                // takes no rows, and its dictionary value stays null.
                                count += valueStrings;

                                // Store the Dictionary entry for the measure validation range.
                                dictionaryMeasureRange[key] = range;
                            }
                            catch (Exception)
                            {
                                // The failure is logged with the provider and measure code, and
                                // the remaining measures are still processed.
                                Global.DebugMessage("buildValidation failed for " + providerCode +
                                                    " Provider, for measure " + key, Global.DebugMessageLevel.LOW);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Cleans up the measure validation range dictionary.
        /// </summary>
        private void clearMeasureValidationRangeDictionary()
        {
            // Clears the hidden-sheet contents of every stored range and then empties the outer
            // dictionary. The same dictionary object is reused for the next build.
            if (this._dictMeasureValidationRangeByProvider == null || this._dictMeasureValidationRangeByProvider.Count <= 0)
            { return; }

            // For each Provider
            foreach (KeyValuePair<string, Dictionary<string, Range>> kvpDicMeasureRange in this._dictMeasureValidationRangeByProvider)
            {
                Dictionary<string, Range> dictionaryMeasureRange = kvpDicMeasureRange.Value;

                if (dictionaryMeasureRange != null && (dictionaryMeasureRange.Count > 0))
                {
                    // Clear hidden sheet ranges for each measure
                    foreach (Range rngMsrVal in dictionaryMeasureRange.Values)
                    {
                        rngMsrVal.ClearContents();
                    }
                }
            }

            // Clear dictionary
            this._dictMeasureValidationRangeByProvider.Clear();
        }


        #region BatchPublish support


        /// <summary>
        /// Checks a table axes for a workflow environment.  If currently in one, batchs that
        /// table.
        /// </summary>
        /// <param name="t">The table to check.</param>
        /// <param name="vcoord">The ViewCoordinate for the evaluation area.</param>
        /// <param name="batchTableAL">The ArrayList of existing BatchTableRecords.</param>
        private void checkForAllocation(Table t, ViewCoordinate vcoord, ArrayList batchTableAL)
        {
            // Does nothing unless the server provider and its TPI are both present.
            if (book.serverProvider != null)
            {
                if (book.serverProvider.getTPI() != null)
                {
                    System.Collections.IEnumerator e = batchTableAL.GetEnumerator();

                    bool found = false;

                    // Stops at the first record whose table is the same object as t, so each table
                    // has at most one record in the list.
                    while (e.MoveNext() && found == false)
                    {

                        BookController.BatchTableRecord btr = (BookController.BatchTableRecord) e.Current;
                        // if this table is already being scanned
                        if (btr.getTable() == t)
                        {
                            found = true;
                            // then grab the workflow viewcoordinate from the table
                            btr.checkForBatch(vcoord);
                        }
                    }

                    // if a BatchTableRecord doesn't already exist
                    if (!found)
                    {
                        // then create a new one, initializing the workflow method.
                        BookController.BatchTableRecord newBtr = new BookController.BatchTableRecord(t, book.serverProvider.getTPI().getWorkflowMethod(null) == Com.Sas.Ses.OfficeIntegration.Model.Constants.WorkflowMethod.CENTRAL /* true if central, false if distributed */, vcoord);
                        // add the btr to the arraylist
                        batchTableAL.Add(newBtr);
                        // and grab the workflow viewcoordinates from the newly created btr
                        newBtr.checkForBatch(vcoord);
                    }
                }
            }
        }


        #endregion BatchPublish support
    }
}
