/*
 * Bridges Excel application events to an ApplicationController. The constructor wraps nine handler
 * methods in interop delegates and registers them with the ExcelEventHandler singleton; Dispose
 * removes the same delegates. Each handler logs a debug message, casts the untyped COM arguments,
 * calls the matching On... method on the controller and traces any exception from that forwarding
 * instead of letting it propagate. Afterwards most handlers pass their COM arguments to NAR for
 * release, some with a forced garbage collection. Selection changes are also republished through
 * the AppEventSheetSelectionChange event.
 */
using System;
using System.Resources;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using SAS.FM.ExcelAddin;
using System.Windows.Forms;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace PririTor
{
    public class FMExcelEventHandler
    {
        //Attributes
        private ApplicationController m_ExcelAddin = null;

        /// <summary>
        /// Each delegate is held in a field so Dispose can pass the very same instance to
        /// removeDelegate.
        /// </summary>
        private AppEvents_WindowActivateEventHandler _windowActivate;
        private AppEvents_SheetSelectionChangeEventHandler _sheetSelectionChange;
        private AppEvents_SheetBeforeRightClickEventHandler _sheetBeforeRightClick;
        private AppEvents_SheetActivateEventHandler _sheetActivate;
        private AppEvents_SheetCalculateEventHandler _sheetCalculate;
        private AppEvents_WorkbookOpenEventHandler _workbookOpen;
        private AppEvents_WorkbookActivateEventHandler _workbookActivate;
        private AppEvents_WorkbookBeforeSaveEventHandler _workbookBeforeSave;
        private AppEvents_WorkbookBeforeCloseEventHandler _workbookBeforeClose;

        /// <summary>
        /// Raised from SheetSelectionChange before the controller hears of the change.
        /// </summary>
        public delegate void AppEventSheetSelectionChangeHandler(Worksheet Sh, Range Target);
        public event AppEventSheetSelectionChangeHandler AppEventSheetSelectionChange;

        /// <summary>
        /// Registers the handlers with the shell's Excel event source; Dispose unregisters them.
        /// </summary>
        public FMExcelEventHandler(ApplicationController excelAddin)
        {
            m_ExcelAddin = excelAddin;
            _windowActivate = new AppEvents_WindowActivateEventHandler(WindowActivate);
            _sheetSelectionChange = new AppEvents_SheetSelectionChangeEventHandler(SheetSelectionChange);
            _sheetBeforeRightClick = new AppEvents_SheetBeforeRightClickEventHandler(SheetBeforeRightClick);
            _sheetActivate = new AppEvents_SheetActivateEventHandler(SheetActivate);
            _sheetCalculate = new AppEvents_SheetCalculateEventHandler(SheetCalculate);
            _workbookOpen = new AppEvents_WorkbookOpenEventHandler(WorkbookOpen);
            _workbookActivate = new AppEvents_WorkbookActivateEventHandler(WorkbookActivate);
            _workbookBeforeSave = new AppEvents_WorkbookBeforeSaveEventHandler(WorkbookBeforeSave);
            _workbookBeforeClose = new AppEvents_WorkbookBeforeCloseEventHandler(WorkbookBeforeClose);
            // One delegate per event type is added to the singleton, each exactly once.
            ExcelEventHandler.getInstance().addDelegate(_windowActivate);
            ExcelEventHandler.getInstance().addDelegate(_sheetSelectionChange);
            ExcelEventHandler.getInstance().addDelegate(_sheetBeforeRightClick);
            ExcelEventHandler.getInstance().addDelegate(_sheetActivate);
            ExcelEventHandler.getInstance().addDelegate(_sheetCalculate);
            ExcelEventHandler.getInstance().addDelegate(_workbookOpen);
            ExcelEventHandler.getInstance().addDelegate(_workbookActivate);
            ExcelEventHandler.getInstance().addDelegate(_workbookBeforeSave);
            ExcelEventHandler.getInstance().addDelegate(_workbookBeforeClose);
        }

        #region Dispose

        /// <summary>
        /// Cleanup event handlers.
        /// </summary>
        public void Dispose()
        {
            // Removes exactly the instances added in the constructor; m_ExcelAddin is left as it
            // is.
            ExcelEventHandler.getInstance().removeDelegate(_windowActivate);
            ExcelEventHandler.getInstance().removeDelegate(_sheetSelectionChange);
            ExcelEventHandler.getInstance().removeDelegate(_sheetBeforeRightClick);
            ExcelEventHandler.getInstance().removeDelegate(_sheetActivate);
            ExcelEventHandler.getInstance().removeDelegate(_sheetCalculate);
            ExcelEventHandler.getInstance().removeDelegate(_workbookOpen);
            ExcelEventHandler.getInstance().removeDelegate(_workbookActivate);
            ExcelEventHandler.getInstance().removeDelegate(_workbookBeforeSave);
            ExcelEventHandler.getInstance().removeDelegate(_workbookBeforeClose);
        }

        #endregion

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Wb"></param>
        /// <param name="Wn"></param>
        public void WindowActivate(object Wb, object Wn)
        {
            Global.DebugMessage("PririTorExcelEvent: WindowActivate",
                Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            try
            {
                // Every handler checks m_ExcelAddin, so with no controller an event is only logged
                // and, in most handlers, its arguments released.
                if (m_ExcelAddin != null)
                {
                    Workbook workBook = (Workbook) Wb;
                    // Only the workbook is forwarded; the window argument is just released.
                    m_ExcelAddin.OnWindowActivate(workBook);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "WindowActivate event");
            }

            // Both arguments go to NAR after the controller has returned; only the second release
            // forces a collection.
            NAR(Wb, "WindowActivate - Workbook", false);
            NAR(Wn, "WindowActivate - Window", true);
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Sh"></param>
        /// <param name="Target"></param>
        public void SheetSelectionChange(object Sh, object Target)
        {
            Global.DebugMessage("PririTorExcelEvent: SheetSelectionChange",
                Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_MILD);

            try
            {
                if (m_ExcelAddin != null)
                {
                    // The casts are inside the try, so an argument of another type is traced and
                    // nothing is forwarded.
                    Range target = (Range) Target;
                    Worksheet worksheet = (Worksheet) Sh;
                    // External subscribers run first; if one throws, OnSelectionChange is skipped
                    // for this change because both calls share the try.
                    FireAppEventSheetSelectionChange(worksheet, target);
                    m_ExcelAddin.OnSelectionChange(worksheet, target);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "SheetSelectionChange event");
            }

            NAR(Target, "SheetSelectionChange - Range", false);
            NAR(Sh, "SheetSelectionChange - Worksheet", false);
        }

        /// <summary>
        /// Does nothing when there are no subscribers; being internal, other code in this assembly
        /// may raise the event as well.
        /// </summary>
        internal void FireAppEventSheetSelectionChange(Worksheet Sh, Range Target)
        {
            if (AppEventSheetSelectionChange != null)
            {
                AppEventSheetSelectionChange.Invoke(Sh, Target);
            }
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Sh"></param>
        /// <param name="Target"></param>
        /// <param name="Cancel"></param>
        public void SheetBeforeRightClick(object Sh, object Target, ref bool Cancel)
        {
            Global.DebugMessage("PririTorExcelEvent: SheetBeforeRightClick",
                Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            try
            {
                if (m_ExcelAddin != null)
                {
                    Worksheet worksheet = (Worksheet) Sh;
                    // Cancel is neither read nor set, so Excel's right-click handling goes ahead;
                    // Target is not forwarded, only released.
                    m_ExcelAddin.OnSheetBeforeRightClick(worksheet);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "SheetBeforeRightClick event");
            }

            NAR(Sh, "SheetBeforeRightClick - Sheet", false);
            NAR(Target, "SheetBeforeRightClick - Target", false);
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Sh"></param>
        public void SheetActivate(object Sh)
        {
            Global.DebugMessage("PririTorExcelEvent: SheetActivate",
                Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            try
            {
                if (m_ExcelAddin != null)
                {
                    // Excel raises SheetActivate for chart sheets too; the Worksheet cast then
                    // throws and is traced, so the controller hears only of worksheets.
                    Worksheet worksheet = (Worksheet) Sh;
                    m_ExcelAddin.OnWorksheetActivate(worksheet);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "WorkSheetActivate event");
            }

            NAR(Sh, "WorkSheetActivate - Worksheet", true);
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Sh"></param>
        public void SheetCalculate(object Sh)
        {
            Global.DebugMessage("PririTorExcelEvent: SheetCalculate",
                Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            try
            {
                // With no book controller the forward is skipped, though the sheet argument is
                // still released.
                if (m_ExcelAddin != null && m_ExcelAddin.anyBookControllerExists())
                {
                    Worksheet worksheet = (Worksheet) Sh;
                    m_ExcelAddin.OnSheetCalculate(worksheet);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "SheetCalculate event");
            }

            NAR(Sh, "SheetCalculate - Worksheet", false);
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Wb"></param>
        public void WorkbookOpen(object Wb)
        {
            Global.DebugMessage("PririTorExcelEvent: WorkbookOpen",
                       Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            try
            {
                if (m_ExcelAddin != null)
                {
                    // The cast is inside the try, so a failing cast is traced like an exception
                    // from the controller.
                    Workbook workBook = (Workbook)Wb;
                    m_ExcelAddin.OnWorkbookOpen(workBook);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "WorkbookOpen event");
            }
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Wb"></param>
        public void WorkbookActivate(object Wb)
        {
            Global.DebugMessage("PririTorExcelEvent: WorkbookActivate",
                                   Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            Workbook workBook = (Workbook) Wb;

            try
            {
                if (m_ExcelAddin != null)
                {
                    // Forwarded only when a controller exists; the workbook is then released with
                    // a forced collection.
                    m_ExcelAddin.OnWorkbookActivate(workBook);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "WorkbookActivate event");
            }

            NAR(Wb, "WorkbookActivate - Workbook", true);
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Wb"></param>
        public void WorkbookBeforeSave(object Wb, bool SaveAsUI, ref bool Cancel)
        {
            Global.DebugMessage("PririTorExcelEvent: WorkbookBeforeSave",
                                   Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            try
            {
                if (m_ExcelAddin != null)
                {
                    Workbook workbook = (Workbook) Wb;
                    // Cancel is passed by reference, so OnWorkbookBeforeSave can set it to true to
                    // stop the save; SaveAsUI is true when Excel will show the Save As dialog.
                    m_ExcelAddin.OnWorkbookBeforeSave(workbook, SaveAsUI, ref Cancel);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "WorkbookBeforeSave event");
            }

            NAR(Wb, "WorkbookBeforeSave - Workbook", true);
        }

        /// <summary>
        /// Needs to be public for the delegate event handler to work
        /// </summary>
        /// <param name="Wb"></param>
        public void WorkbookBeforeClose(object Wb, ref bool Cancel)
        {
            Global.DebugMessage("PririTorExcelEvent: WorkbookBeforeClose",
                                   Global.DebugMessageLevel.DEBUG_MESSAGES_LEVEL_VERY_HIGH);

            try
            {
                if (m_ExcelAddin != null)
                {
                    Workbook workbook = (Workbook) Wb;
                    // OnWorkbookBeforeClose can likewise set Cancel to true to keep the workbook
                    // open.
                    m_ExcelAddin.OnWorkbookBeforeClose(workbook, ref Cancel);
                }
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, "WorkbookBeforeClose event");
            }

            NAR(Wb, "WorkbookBeforeClose - Workbook", true);
        }


        #region Tools

        /// <summary>
        /// Hands o to Helper.ReleaseComObject with msg as its label; when gcCollect is true,
        /// GC.Collect then forces a full collection. The handlers request it on window, sheet and
        /// workbook activation, save and close, but not on selection change, right-click or
        /// calculate.
        /// </summary>
        protected void NAR(object o, string msg, bool gcCollect)
        {
            Helper.ReleaseComObject(msg, o);

            o = null;
            if (gcCollect)
            {
                System.GC.Collect();
            }
        }

        #endregion
    }
}
