using System;
using System.Collections;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.ExcelAddin;

namespace SAS.FM.Common
{
    /// <summary>
    /// The shell as the add-ins see it: its menus and ribbon (Menu), its events (Events), its Excel controller
    /// (Excel) and the server connection (Server).
    /// </summary>
    public static class Addin
    {
        private static AddinEvents _events = new AddinEvents();
        private static readonly ServerConnection _server = new ServerConnection();

        /// <summary>The menus and ribbon the shell built (null before the shell connected to Excel).</summary>
        public static AddinMenu Menu { get; internal set; }

        public static AddinEvents Events
        {
            get { return _events; }
        }

        /// <summary>An unloaded extension's handlers go with it (a later load registers its own).</summary>
        internal static void dropHandlers()
        {
            _events = new AddinEvents();
        }

        /// <summary>The shell's Excel controller (null before the shell connected to Excel).</summary>
        public static ExcelController Excel { get; internal set; }

        /// <summary>Excel's object model is called with the culture of the US English Excel.</summary>
        public static CultureInfo ReflectorDefaultCulture
        {
            get { return CultureInfo.GetCultureInfo(1033); }
        }

        /// <summary>The server connection of the session.</summary>
        public static ServerConnection Server()
        {
            return _server;
        }

        /// <summary>The server connection a workbook works with: the session's one server.</summary>
        public static ServerConnection Server(Workbook wb)
        {
            return _server;
        }
    }

    /// <summary>
    /// The shell's events. The shell raises them when they happen: after the menus are made, after log on, before
    /// and after log off, on refresh and refresh all, when a report is published (save or remove the dynamic data of
    /// the published copy), when the ribbon asks for a control's state or a control is clicked.
    /// </summary>
    public class AddinEvents
    {
        public delegate void AddinEventHandler();
        public delegate bool AfterLogOnEventHandler();
        public delegate bool BeforeLogoffEventHandler();
        public delegate bool OnRibbonActionEventHandler(string id);
        public delegate string OnRibbonLabelActionEventHandler(string id);
        public delegate void RemoveDynamicDataEventHandler(string tempFileName);
        public delegate void SaveDynamicDataEventHandler(string tempFileName);
        /// <summary>A batch publish's slicer set (DIMENSION=member code, ';' between them) for the book's tables.</summary>
        public delegate void ApplySlicerSetEventHandler(string slicerSet);
        public delegate void SaveChangesEventHandler(bool Template);
        public delegate void SetInsertMenuEventHandler(bool enabled);
        public delegate void SetRefreshButtonEventHandler(bool enabled);

        public event AddinEventHandler afterCreateMenus;
        public event AfterLogOnEventHandler afterLogOn;
        public event BeforeLogoffEventHandler beforeLogOff;
        public event AddinEventHandler afterLogOff;
        public event AddinEventHandler refresh;
        public event AddinEventHandler refreshAll;
        public event RemoveDynamicDataEventHandler removeDynamicData;
        public event SaveDynamicDataEventHandler saveDynamicData;
        public event ApplySlicerSetEventHandler applySlicerSet;
        public event SetRefreshButtonEventHandler setRefreshToolButton;
        public event SaveChangesEventHandler saveChangesBeforeClose;
        public event SetInsertMenuEventHandler setInsertMenu;
        public event OnRibbonActionEventHandler OnButtonClick;
        public event OnRibbonActionEventHandler OnGetEnabled;
        public event OnRibbonActionEventHandler OnGetVisible;
        public event OnRibbonActionEventHandler OnGetImage;
        public event OnRibbonLabelActionEventHandler OnGetLabel;
        public event OnRibbonLabelActionEventHandler OnGetScreenTip;

        internal void raiseAfterCreateMenus()
        {
            afterCreateMenus?.Invoke();
        }

        /// <summary>True when every handler accepted the log on.</summary>
        internal bool raiseAfterLogOn()
        {
            bool ok = true;
            if (afterLogOn != null)
                foreach (AfterLogOnEventHandler h in afterLogOn.GetInvocationList())
                    ok &= h();
            ExcelController.raiseSessionState();
            return ok;
        }

        /// <summary>False when a handler refuses the log off. The latest subscribers (the macro objects) are asked
        /// first and a refusal stops the rest: the add-in's own handler, subscribed at load, logs the books out.</summary>
        internal bool raiseBeforeLogOff()
        {
            Delegate[] handlers = beforeLogOff != null ? beforeLogOff.GetInvocationList() : new Delegate[0];
            for (int i = handlers.Length - 1; i >= 0; i--)
                if (!((BeforeLogoffEventHandler)handlers[i])())
                    return false;
            return true;
        }

        internal void raiseAfterLogOff()
        {
            afterLogOff?.Invoke();
            ExcelController.raiseSessionState();
        }
        internal void raiseRefresh() { refresh?.Invoke(); }
        internal void raiseRefreshAll() { refreshAll?.Invoke(); }
        internal void raiseRemoveDynamicData(string tempFileName) { removeDynamicData?.Invoke(tempFileName); }
        internal void raiseSaveDynamicData(string tempFileName) { saveDynamicData?.Invoke(tempFileName); }
        internal void raiseApplySlicerSet(string slicerSet) { applySlicerSet?.Invoke(slicerSet); }
        internal void raiseSetRefreshToolButton(bool enabled) { setRefreshToolButton?.Invoke(enabled); }
        internal void raiseSaveChangesBeforeClose(bool template) { saveChangesBeforeClose?.Invoke(template); }
        internal void raiseSetInsertMenu(bool enabled) { setInsertMenu?.Invoke(enabled); }

        /// <summary>True when a handler handled the click.</summary>
        internal bool raiseButtonClick(string id) { return any(OnButtonClick, id); }
        internal bool raiseGetEnabled(string id) { return any(OnGetEnabled, id); }
        internal bool raiseGetVisible(string id) { return any(OnGetVisible, id); }
        internal bool raiseGetImage(string id) { return any(OnGetImage, id); }
        internal string raiseGetLabel(string id) { return first(OnGetLabel, id); }
        internal string raiseGetScreenTip(string id) { return first(OnGetScreenTip, id); }

        private static bool any(OnRibbonActionEventHandler handlers, string id)
        {
            bool result = false;
            if (handlers != null)
                foreach (OnRibbonActionEventHandler h in handlers.GetInvocationList())
                    result |= h(id);
            return result;
        }

        private static string first(OnRibbonLabelActionEventHandler handlers, string id)
        {
            if (handlers != null)
                foreach (OnRibbonLabelActionEventHandler h in handlers.GetInvocationList())
                {
                    string s = h(id);
                    if (s != null)
                        return s;
                }
            return null;
        }
    }

    /// <summary>The shell's command ids: the Parameter of its menu items and the commands of batchJob.</summary>
    public static class CommandIDs
    {
        public const int LOGON = 10;
        public const int LOGOFF = 11;
        public const int REFRESH = 12;
        public const int REFRESH_ALL = 13;
        public const int ABOUT = 14;
    }

    /// <summary>
    /// The shell's side of Excel: workbooks opened or activated before the add-in finished starting wait in
    /// _alWorkbookWaiting (the add-in replays them); later ones go on to the add-in's handlers at once. It also runs
    /// the commands of the macro API (batchJob, batchJobLogOn).
    /// </summary>
    public class ExcelController
    {
        /// <summary>Set by the add-in once it has started; until then opened workbooks wait.</summary>
        public static bool _bStartupComplete;

        /// <summary>Workbooks opened while the add-in was starting.</summary>
        public static ArrayList _alWorkbookWaiting = new ArrayList();

        public ExcelController(Application app)
        {
            // Workbooks Excel opened before it connected the shell (those of its command line) wait as well.
            foreach (Workbook wb in app.Workbooks)
                if (!_alWorkbookWaiting.Contains(wb))
                    _alWorkbookWaiting.Add(wb);
            app.WorkbookOpen += OnWorkbookOpen;
            app.WorkbookActivate += OnWorkbookActivate;
        }

        /// <summary>The loader of the form the portal is handing over (null when none is).</summary>
        public RedirectLoader RedirectLoader { get; internal set; }

        public void OnWorkbookOpen(Workbook wb)
        {
            if (!_bStartupComplete)
            {
                if (!_alWorkbookWaiting.Contains(wb))
                    _alWorkbookWaiting.Add(wb);
                return;
            }
            ExcelEventHandler.getInstance().fireWorkbookOpen(wb);
        }

        public void OnWorkbookActivate(Workbook wb)
        {
            if (!_bStartupComplete)
                return;
            ExcelEventHandler.getInstance().fireWorkbookActivate(wb);
        }

        /// <summary>
        /// Closing a workbook whose form or template the add-in has open for editing (the workbook's
        /// BudgetEditMode / BudgetCreateMode properties, which the add-in writes as the workbook closes) with
        /// unsaved changes: the add-in is asked to save the template (create mode) or the form to the server. A close made
        /// with Excel's alerts off (as the add-in's own close after Go Offline) is no close the user asked to save.
        /// </summary>
        public void OnWorkbookBeforeClose(Workbook wb, ref bool Cancel)
        {
            if (Cancel || wb == null || wb.Saved || !wb.Application.DisplayAlerts)
                return;
            bool create = documentProperty(wb, "BudgetCreateMode") == "1";
            bool edit = documentProperty(wb, "BudgetEditMode") == "1";
            if (create || edit)
                Addin.Events.raiseSaveChangesBeforeClose(create);
        }

        private static string documentProperty(Workbook wb, string name)
        {
            try
            {
                foreach (Microsoft.Office.Core.DocumentProperty p in (IEnumerable)wb.CustomDocumentProperties)
                    if (p.Name == name)
                        return Convert.ToString(p.Value);
            }
            catch (Exception ex)
            {
                CommonGlobal.TraceException(ex, "Reading document property " + name, CommonGlobal.DebugMessageLevel.HIGH_VERBOSITY);
            }
            return null;
        }

        /// <summary>Logs on without the dialog (macro API). Null arguments log on again with the credentials of
        /// the session's last log on; when there are none the log-on dialog is shown.</summary>
        public void batchJobLogOn(string environment, string userName, string password)
        {
            ServerConnection server = Addin.Server();
            if (environment == null && userName == null && password == null)
            {
                if (!server.hasCredentials)
                {
                    Addin.Menu.LogOn();
                    return;
                }
                if (server.LogOnAgain())
                    Addin.Events.raiseAfterLogOn();
                return;
            }
            if (server.LogOn(environment, userName, password))
                Addin.Events.raiseAfterLogOn();
        }

        /// <summary>Tells the add-ins whether the session is logged on: after log on and log off the refresh
        /// button and the insert menu follow it.</summary>
        internal static void raiseSessionState()
        {
            bool loggedOn = Addin.Server().IsLoggedOn();
            Addin.Events.raiseSetRefreshToolButton(loggedOn);
            Addin.Events.raiseSetInsertMenu(loggedOn);
        }

        /// <summary>Runs one of the shell's commands (CommandIDs) as the menu would; false for an unknown one.</summary>
        public bool batchJob(int commandId)
        {
            switch (commandId)
            {
                case CommandIDs.REFRESH:
                    Addin.Menu.Refresh();
                    return true;
                case CommandIDs.REFRESH_ALL:
                    Addin.Menu.RefreshAll();
                    return true;
                case CommandIDs.LOGOFF:
                    return Addin.Menu.LogOff();
            }
            return false;
        }
    }
}
