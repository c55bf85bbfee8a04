using System;
using System.Drawing;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using SAS.FM.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace SAS.FM.ExcelAddin
{
    /// <summary>
    /// What the shell loads and calls: the extension (the add-in) is made by its public parameterless constructor,
    /// then Initialize; OnStartup once Excel has started; Terminate when Excel shuts down.
    /// </summary>
    public interface IExtension
    {
        void Initialize();
        void Terminate();
        object UIManager { get; }
        void OnStartup();
        LogonInformation GetAuthentication();
    }

    /// <summary>
    /// The class Excel loads (a COM add-in). On connection it keeps Excel's Application, makes the menus and the
    /// ribbon state, creates the extension named by the setting ExtensionType (the add-in, PririTor.Connect) and
    /// calls its Initialize; OnStartupComplete calls its OnStartup and OnDisconnection its Terminate.
    /// </summary>
    public class AddinConnect : IDTExtensibility2
    {
        /// <summary>The extension the shell created (null before connection or when it could not be made).</summary>
        public IExtension Extension { get; private set; }

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            Excel.Application app = (Excel.Application)Application;
            Singleton.Instance.xlApp = app;
            ThisAddIn.Instance = new ThisAddIn(app);
            ExcelEventHandler.getInstance().attach(app);
            Addin.Excel = new ExcelController(app);

            RibbonManager menu = new RibbonManager(app);
            Addin.Menu = menu;
            menu.UpdateMenus();

            string typeName = CommonGlobal.ConfigSettings["ExtensionType"] ?? "PririTor.Connect";
            try
            {
                Type type = typeof(AddinConnect).Assembly.GetType(typeName, true);
                Extension = (IExtension)Activator.CreateInstance(type);
                Extension.Initialize();
                // After the add-in's own close handling, which writes the workbook's edit mode.
                app.WorkbookBeforeClose += Addin.Excel.OnWorkbookBeforeClose;
            }
            catch (Exception ex)
            {
                CommonGlobal.TraceException(ex, "Loading the extension " + typeName, CommonGlobal.DebugMessageLevel.ERROR);
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            if (Extension != null)
                Extension.OnStartup();
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            if (Extension != null)
                Extension.Terminate();
            Extension = null;
            Addin.dropHandlers();
            if (Addin.Server().IsLoggedOn())
                Addin.Server().LogOff();
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }
    }

    /// <summary>The shell's single objects.</summary>
    public static class Singleton
    {
        public static class Instance
        {
            /// <summary>Excel's Application (set when Excel connects the shell).</summary>
            public static Excel.Application xlApp;

            /// <summary>Gives the host item (with its controls) of a worksheet.</summary>
            public static readonly ApplicationFactory Factory = new ApplicationFactory();
        }
    }

    /// <summary>
    /// The shell's host-side services: the custom task panes of Excel's windows and the Windows Forms controls
    /// placed on worksheets (indicator pictures, buttons), found again by name.
    /// </summary>
    public class ThisAddIn
    {
        private readonly Excel.Application _app;

        public ThisAddIn(Excel.Application app)
        {
            _app = app;
            ExcelCustomTaskPanes = new CustomTaskPaneCollection();
        }

        /// <summary>The shell's instance (null before Excel connects it).</summary>
        public static ThisAddIn Instance { get; internal set; }

        public CustomTaskPaneCollection ExcelCustomTaskPanes { get; private set; }

        /// <summary>Places a picture on the active sheet at left/top (points), named as the picture box is.</summary>
        public void AddControlToWorksheet(PictureBox pictureBox, double left, double top)
        {
            Excel.Worksheet ws = (object)_app.ActiveSheet as Excel.Worksheet;
            if (ws == null)
                return;
            ControlCollection controls = Singleton.Instance.Factory.GetVstoObject(ws).Controls;
            controls.Remove(pictureBox.Name);
            controls.AddControl(pictureBox, left, top, pictureBox.Width, pictureBox.Height, pictureBox.Name);
        }

        /// <summary>Removes the control of that name from the active sheet.</summary>
        public void RemoveControlFromWorksheet(string name)
        {
            Excel.Worksheet ws = (object)_app.ActiveSheet as Excel.Worksheet;
            if (ws != null)
                Singleton.Instance.Factory.GetVstoObject(ws).Controls.Remove(name);
        }

        /// <summary>Removes the controls of those names from every sheet of the workbook.</summary>
        public void RemoveControlsFromWorkbook(string[] names, Excel.Workbook wb)
        {
            if (names == null || wb == null)
                return;
            foreach (object sheet in wb.Worksheets)
            {
                Excel.Worksheet ws = sheet as Excel.Worksheet;
                if (ws == null)
                    continue;
                ControlCollection controls = Singleton.Instance.Factory.GetVstoObject(ws).Controls;
                foreach (string name in names)
                    controls.Remove(name);
            }
        }
    }

    /// <summary>
    /// The log-on details the shell gives other add-ins: the ticket, the service addresses and the server, or,
    /// for a book that is offline, just that.
    /// </summary>
    public class LogonInformation
    {
        public LogonInformation(bool offline)
        {
            this.offline = offline;
        }

        public LogonInformation(string ticket, string soapURL, string restURL, string hostName, int port, bool secure)
        {
            this.ticket = ticket;
            this.soapURL = soapURL;
            this.restURL = restURL;
            this.hostName = hostName;
            this.port = port;
            this.secure = secure;
        }

        public bool offline { get; private set; }
        public string ticket { get; private set; }
        public string soapURL { get; private set; }
        public string restURL { get; private set; }
        public string hostName { get; private set; }
        public int port { get; private set; }
        public bool secure { get; private set; }
    }
}
