/*
 * Subscribes to one workbook's Deactivate, SheetSelectionChange, SheetChange,
 * SheetBeforeRightClick and SheetBeforeDoubleClick events and forwards each to a BookController,
 * casting the sheet argument to Worksheet and the target to Range. The constructor attaches the
 * handlers, and Dispose detaches the same set and drops the controller reference. After Dispose, a
 * handler that still fires only logs. Each handler traces its exceptions instead of letting them
 * leave the event. The sheet-change, double-click and right-click handlers then pass both COM
 * arguments to NAR without forcing a collection, and the selection handler does the same unless it
 * returns early.
 */
using Com.Sas.Ses.OfficeIntegration.Model;
using Microsoft.Office.Interop.Excel;
namespace PririTor
{
    class ExcelWorkbookEventHandler
    {
        /// <summary>
        /// Set to null by Dispose. Every handler checks it before forwarding, so an event that
        /// arrives after Dispose is not passed to the controller.
        /// </summary>
        private BookController m_Bookcontroller = null;
        private Workbook _wb = null;

        public ExcelWorkbookEventHandler(BookController bookController, Workbook wb)
        {
            m_Bookcontroller = bookController;
            _wb = wb;
            // Each handler attached here is removed in Dispose, so a new subscription needs a
            // matching removal there.
            _wb.Deactivate += deactivate;
            _wb.SheetSelectionChange += sheetSelectionChange;
            _wb.SheetChange += sheetChange;
            _wb.SheetBeforeRightClick += sheetBeforeRightClick;
            _wb.SheetBeforeDoubleClick += sheetBeforeDoubleClick;
        }

        public void Dispose()
        {
            _wb.Deactivate -= deactivate;
            _wb.SheetSelectionChange -= sheetSelectionChange;
            _wb.SheetChange -= sheetChange;
            _wb.SheetBeforeRightClick -= sheetBeforeRightClick;
            _wb.SheetBeforeDoubleClick -= sheetBeforeDoubleClick;
            m_Bookcontroller = null;
        }

        #region remove event handlers
        public void deactivate()
        {
            Global.DebugMessage("PririTorExcelWorkbookEvent: Deactivate", Global.DebugMessageLevel.DEBUG_HIGH);
            try
            {
                if (m_Bookcontroller != null)
                {
                    m_Bookcontroller.cleanRMBMenus();
                }
            }
            catch (System.Exception t)
            {
                Global.TraceException(t, "Deactivate event");
            }

        }//method deactivate

        public void sheetSelectionChange(object Sh, object Target)
        {
            Global.DebugMessage("PririTorExcelWorkbookEvent: SheetSelectionChange", Global.DebugMessageLevel.DEBUG_HIGH);

            try
                {
                    if (m_Bookcontroller != null)
                    {
                        //RC : change the Target to a range - has to encapsulate a change of active cell.
                        Range r = (Range)Target;
                        Worksheet worksheet = (Worksheet)Sh;
                        // Returning here leaves the method before the NAR calls below, so neither
                        // argument is passed to NAR when Sh is null.
                        if (worksheet == null)
                            return;
                        m_Bookcontroller.OnSelectionChange(worksheet, r);

                    }
                }
                catch (System.Exception t)
                {
                    Global.TraceException(t, "SheetSelectionChange event");
                }
                // The false argument means no garbage collection is forced on every selection
                // change.
                NAR(Target, "SheetSelectionChange - Range", false);
                NAR(Sh, "SheetSelectionChange - Worksheet", false);
        }//method SheetSelectionChange

        public void sheetChange(object Sh, object Target)
        {
            Global.DebugMessage("PririTorExcelWorkbookEvent: SheetChange", Global.DebugMessageLevel.DEBUG_MEDIUM);
            try
            {
                // Changes are not forwarded once the controller reports that it is logged off.
                if (m_Bookcontroller != null && (!m_Bookcontroller.isLoggedOff()))
                {
                    Range r = (Range)Target;
                    Worksheet w = (Worksheet)Sh;
                    try
                    {
                        // Exceptions from OnChange are caught here and not traced. Only failures
                        // in the casts or in the logged-off check reach the outer catch.
                        m_Bookcontroller.OnChange(w, r);
                    } catch
                    {
                    }
                }
            }
            catch (System.Exception t)
            {
                Global.TraceException(t, "SheetChange event");
            }
            NAR(Target, "WorkSheetChange - Target", false);
            NAR(Sh, "WorkSheetChange - Worksheet", false);

        }//method SheetChange
        //Support for vb event <Excel_event>_BeforeDoubleClick().
        public void sheetBeforeDoubleClick(object Sh, object Target, ref bool Cancel)
        {
            Global.DebugMessage("PririTorExcelWorkbookEvent: SheetBeforeDoubleClick", Global.DebugMessageLevel.DEBUG_MEDIUM);

            try
            {
                if (m_Bookcontroller != null)
                {
                    Range r = (Range) Target;
                    Worksheet w = (Worksheet) Sh;
                    // Cancel is passed by reference so the controller can set it to true and stop
                    // Excel's default double-click action.
                    m_Bookcontroller.OnBeforeDoubleClick(w, r, ref Cancel);
                }
            }
            catch (System.Exception t)
            {
                Global.TraceException(t, "SheetBeforeDoubleClick event");
            }	
            NAR(Sh, "SheetBeforeDoubleClick - Worksheet", false);
            NAR(Target, "SheetBeforeDoubleClick - Target", false);
        }

        /// <summary>
        /// <p>Intercepts before the context menu is brought up.</p>
        /// </summary>
        /// <param name="Sh">The worksheet the context menu was launched from</param>
        /// <param name="Target">The range that was right-clicked</param>
        /// <param name="Cancel">Set to true to cancel the default action</param>
        public void sheetBeforeRightClick(object Sh, object Target, ref bool Cancel)
        {
            Global.DebugMessage("PririTorExcelWorkbookEvent: SheetBeforeRightClick", Global.DebugMessageLevel.DEBUG_MEDIUM);

            try
            {
                if (m_Bookcontroller != null)
                {
                    Range r = (Range)Target;
                    Worksheet w = (Worksheet)Sh;
                    // As with double-click, the controller can set Cancel to true to suppress the
                    // default context menu.
                    m_Bookcontroller.OnBeforeRightClick( w, r, ref Cancel);

                }
            }
            catch (System.Exception t)
            {
                Global.TraceException(t, "SheetBeforeRightClick event");
            }
            NAR(Sh, "SheetBeforeRightClick - Worksheet", false);
            NAR(Target, "SheetBeforeRightClick - Target", false);
        }
        #endregion

        /// <summary>
        /// Setting o to null only clears this method's copy of the reference and leaves the
        /// caller's variable unchanged. When gcCollect is true, a full collection is forced after
        /// Helper.ReleaseComObject.
        /// </summary>
        protected void NAR(object o, string msg, bool gcCollect)
        {
            Helper.ReleaseComObject(msg, o);
            o = null;
            if (gcCollect)
            {
                System.GC.Collect();
            }
        }//method NAR

        /// <summary>
        /// This overload always forces a collection. Every handler in this class calls the
        /// three-argument form with false instead.
        /// </summary>
        protected void NAR(object o, string msg)
        {
            NAR(o, msg, true);
        }


    }//class  ExcelWorkbookEventHandler

}
