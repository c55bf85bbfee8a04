/*
 * Hands add-in handlers to Excel's application events, choosing the event by the handler's
 * delegate type. addDelegate and removeDelegate both go through subscribe. Workbook-open and
 * workbook-activate handlers are collected in private delegate fields and run only when
 * fireWorkbookOpen or fireWorkbookActivate is called. Every other handled type is attached
 * directly to the Application given to attach. For this reason attach must be called before any
 * handler is registered.
 */
using System;
using Microsoft.Office.Interop.Excel;
using SAS.FM.Common;

namespace SAS.FM.ExcelAddin
{
    /// <summary>
    /// Hands Excel's application events to the add-in handlers that register here (addDelegate), by the handler's
    /// delegate type. Workbook open and activate come through the ExcelController, which holds them back while the
    /// add-in starts.
    /// </summary>
    public class ExcelEventHandler
    {
        /// <summary>
        /// Shared by every caller of getInstance and created on the first call.
        /// </summary>
        private static ExcelEventHandler _instance;
        private Application _app;
        /// <summary>
        /// Held here instead of on Excel's own event, so these handlers run only when
        /// fireWorkbookOpen is called, not when Excel raises WorkbookOpen.
        /// </summary>
        private AppEvents_WorkbookOpenEventHandler _workbookOpen;
        private AppEvents_WorkbookActivateEventHandler _workbookActivate;

        public static ExcelEventHandler getInstance()
        {
            if (_instance == null)
                _instance = new ExcelEventHandler();
            return _instance;
        }

        /// <summary>The Excel whose events are handed on (set when the shell connects).</summary>
        public void attach(Application app)
        {
            _app = app;
        }

        public void addDelegate(Delegate handler)
        {
            subscribe(handler, true);
        }

        public void removeDelegate(Delegate handler)
        {
            subscribe(handler, false);
        }

        internal void fireWorkbookOpen(Workbook wb)
        {
            // With no handler registered the field is null, so the null-conditional makes this
            // call do nothing.
            _workbookOpen?.Invoke(wb);
        }

        internal void fireWorkbookActivate(Workbook wb)
        {
            _workbookActivate?.Invoke(wb);
        }

        private void subscribe(Delegate handler, bool add)
        {
            // A handler passed before attach, or a null one, is dropped without a message, so a
            // removeDelegate for it later has nothing to undo.
            if (handler == null || _app == null)
                return;
            // The case is picked by the handler's runtime delegate type: for example, an
            // AppEvents_SheetChangeEventHandler goes to Excel's SheetChange event.
            switch (handler)
            {
                case AppEvents_WorkbookOpenEventHandler h:
                    // Removing a handler from a delegate field it was never added to leaves the
                    // field unchanged.
                    if (add) _workbookOpen += h; else _workbookOpen -= h;
                    break;
                case AppEvents_WorkbookActivateEventHandler h:
                    if (add) _workbookActivate += h; else _workbookActivate -= h;
                    break;
                case AppEvents_WorkbookBeforeSaveEventHandler h:
                    if (add) _app.WorkbookBeforeSave += h; else _app.WorkbookBeforeSave -= h;
                    break;
                case AppEvents_WorkbookBeforeCloseEventHandler h:
                    if (add) _app.WorkbookBeforeClose += h; else _app.WorkbookBeforeClose -= h;
                    break;
                case AppEvents_WindowActivateEventHandler h:
                    if (add) _app.WindowActivate += h; else _app.WindowActivate -= h;
                    break;
                case AppEvents_SheetActivateEventHandler h:
                    if (add) _app.SheetActivate += h; else _app.SheetActivate -= h;
                    break;
                case AppEvents_SheetCalculateEventHandler h:
                    if (add) _app.SheetCalculate += h; else _app.SheetCalculate -= h;
                    break;
                case AppEvents_SheetSelectionChangeEventHandler h:
                    if (add) _app.SheetSelectionChange += h; else _app.SheetSelectionChange -= h;
                    break;
                case AppEvents_SheetChangeEventHandler h:
                    if (add) _app.SheetChange += h; else _app.SheetChange -= h;
                    break;
                case AppEvents_SheetBeforeRightClickEventHandler h:
                    if (add) _app.SheetBeforeRightClick += h; else _app.SheetBeforeRightClick -= h;
                    break;
                case AppEvents_SheetBeforeDoubleClickEventHandler h:
                    if (add) _app.SheetBeforeDoubleClick += h; else _app.SheetBeforeDoubleClick -= h;
                    break;
                // Any other delegate type is only logged as an error and is never subscribed.
                default:
                    CommonGlobal.DebugMessage("ExcelEventHandler: no Excel event for " + handler.GetType().Name, CommonGlobal.DebugMessageLevel.ERROR);
                    break;
            }
        }
    }
}
