using System;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace SAS.FM.Common
{
    /// <summary>
    /// The shell's menu on Excel's worksheet menu bar: one popup that holds the File, Edit, View, Insert, Members
    /// and Tools menus (the add-in puts its items into them) and the shell's own commands: log on (Parameter "10"),
    /// log off, refresh, refresh all and about.
    /// </summary>
    public class AddinMenu
    {
        /// <summary>The command bar the menu goes on.</summary>
        public const string WorksheetMenuBar = "Worksheet Menu Bar";

        protected readonly Microsoft.Office.Interop.Excel.Application _app;
        protected readonly ResourceManager _rm = new ResourceManager("PririTor.Translate", typeof(AddinMenu).Assembly);
        private CommandBarPopup _menu;

        public AddinMenu(Microsoft.Office.Interop.Excel.Application app)
        {
            _app = app;
        }

        /// <summary>The controls of the shell's menu (null until the menus are made).</summary>
        public CommandBarControls Controls
        {
            get { return _menu == null ? null : _menu.Controls; }
        }

        public CommandBarPopup FileMenu { get; private set; }
        public CommandBarPopup EditMenu { get; private set; }
        public CommandBarPopup ViewMenu { get; private set; }
        public CommandBarPopup InsertMenu { get; private set; }
        public CommandBarPopup MembersMenu { get; private set; }
        public CommandBarPopup ToolsMenu { get; private set; }

        /// <summary>Makes the menus when they are not made yet, and then raises afterCreateMenus.</summary>
        public void UpdateMenus()
        {
            if (_menu != null)
                return;
            CommandBar bar = null;
            try
            {
                bar = _app.CommandBars[WorksheetMenuBar];
            }
            catch (Exception ex)
            {
                CommonGlobal.TraceException(ex, "No worksheet menu bar", CommonGlobal.DebugMessageLevel.ERROR);
            }
            if (bar == null)
                return;

            _menu = (CommandBarPopup)bar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, "FMSMenu", Type.Missing, true);
            _menu.Caption = text("FMSMenuCaption");
            FileMenu = addPopup("FMSFileMenu");
            EditMenu = addPopup("FMSEditMenu");
            ViewMenu = addPopup("FMSViewMenu");
            InsertMenu = addPopup("FMSInsertMenu");
            MembersMenu = addPopup("FMSMembersMenu");
            ToolsMenu = addPopup("FMSToolsMenu");
            addButton(CommandIDs.LOGON, "FMSMenuItemLogin");
            addButton(CommandIDs.LOGOFF, "FMSMenuItemLogoff");
            addButton(CommandIDs.REFRESH, "FMSMenuItemRefresh");
            addButton(CommandIDs.REFRESH_ALL, "FMSMenuItemRefreshAll");
            addButton(CommandIDs.ABOUT, "FMSMenuItemAboutCommon");
            Addin.Events.raiseAfterCreateMenus();
        }

        private CommandBarPopup addPopup(string parameter)
        {
            CommandBarPopup popup = (CommandBarPopup)_menu.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, parameter, Type.Missing, true);
            popup.Caption = text(parameter);
            return popup;
        }

        private void addButton(int id, string key)
        {
            CommandBarButton button = (CommandBarButton)_menu.Controls.Add(MsoControlType.msoControlButton, Type.Missing, id.ToString(), Type.Missing, true);
            button.Caption = text(key);
            button.Click += buttonClick;
        }

        private void buttonClick(CommandBarButton ctrl, ref bool cancelDefault)
        {
            int id;
            if (int.TryParse(ctrl.Parameter, out id))
                cancelDefault = runCommand(id);
        }

        /// <summary>Runs one of the shell's commands; false for an id that is not the shell's.</summary>
        private bool runCommand(int id)
        {
            switch (id)
            {
                case CommandIDs.LOGON: LogOn(); return true;
                case CommandIDs.LOGOFF: LogOff(); return true;
                case CommandIDs.REFRESH: Refresh(); return true;
                case CommandIDs.REFRESH_ALL: RefreshAll(); return true;
                case CommandIDs.ABOUT: HelpAbout(); return true;
            }
            return false;
        }

        /// <summary>Asks for server, user and password, connects and raises afterLogOn. An invalid log on is
        /// reported and the dialog asks again; Cancel ends it.</summary>
        public void LogOn()
        {
            ServerConnection server = Addin.Server();
            using (LogonDialog dialog = new LogonDialog(server.defaultEnvironment, server.userName))
            {
                while (dialog.ShowDialog() == DialogResult.OK)
                {
                    if (server.LogOn(dialog.Environment, dialog.UserName, dialog.Password))
                    {
                        Addin.Events.raiseAfterLogOn();
                        return;
                    }
                    AppMessageBox.Show(server.lastError ?? text("FMSMessageLogonFailed"), text("FMSMessageBoxCaptionLogon"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>Raises beforeLogOff; when no handler refuses, disconnects and raises afterLogOff.
        /// False when the log off was refused.</summary>
        public bool LogOff()
        {
            if (!Addin.Events.raiseBeforeLogOff())
                return false;
            Addin.Server().LogOff();
            Addin.Events.raiseAfterLogOff();
            return true;
        }

        public void Refresh()
        {
            Addin.Events.raiseRefresh();
        }

        public void RefreshAll()
        {
            Addin.Events.raiseRefreshAll();
        }

        /// <summary>The shell's About box: the add-in and the server it is connected to.</summary>
        public void HelpAbout()
        {
            string version = typeof(AddinMenu).Assembly.GetName().Version.ToString();
            CommonServerProvider csp = Addin.Server().ServerInformation;
            string server = csp == null ? text("FMSMessageNotLoggedOn") : csp.getHostName() + ":" + csp.getPort();
            AppMessageBox.Show(string.Format(text("FMSAboutCommonText"), version, server), text("FMSAboutCommonCaption"));
        }

        protected string text(string key)
        {
            return _rm.GetString(key) ?? key;
        }
    }

    /// <summary>
    /// The ribbon's state: the host calls OnAction, GetEnabled, GetVisible, GetLabel, GetScreentip and GetImage with
    /// a control's id (its tag). The shell's own controls (log on, refresh all, about) are handled here; every other
    /// id is handed to the add-ins through the ribbon events.
    /// </summary>
    public class RibbonManager : AddinMenu
    {
        /// <summary>Tag of the log on / log off control (its label comes from the add-in).</summary>
        public const string LogOnTag = "LoginTAG";
        public const string RefreshAllTag = "FMSMenuItemRefreshAll";
        public const string AboutTag = "FMSMenuItemAboutCommon";

        public RibbonManager(Microsoft.Office.Interop.Excel.Application app)
            : base(app)
        {
        }

        /// <summary>A click on a ribbon control. True when the shell or an add-in handled it.</summary>
        public bool OnAction(string id)
        {
            switch (id)
            {
                case LogOnTag:
                    if (Addin.Server().IsLoggedOn())
                        LogOff();
                    else
                        LogOn();
                    return true;
                case RefreshAllTag:
                    RefreshAll();
                    return true;
                case AboutTag:
                    HelpAbout();
                    return true;
            }
            return Addin.Events.raiseButtonClick(id);
        }

        public bool GetEnabled(string id)
        {
            if (isShellControl(id))
                return true;
            return Addin.Events.raiseGetEnabled(id);
        }

        public bool GetVisible(string id)
        {
            if (isShellControl(id))
                return true;
            return Addin.Events.raiseGetVisible(id);
        }

        public string GetLabel(string id)
        {
            string label = Addin.Events.raiseGetLabel(id);
            if (label == null && id == LogOnTag)
                label = text(Addin.Server().IsLoggedOn() ? "FMSMenuItemLogoff" : "FMSMenuItemLogin");
            return label ?? text(id);
        }

        public string GetScreentip(string id)
        {
            return Addin.Events.raiseGetScreenTip(id);
        }

        /// <summary>True when an add-in draws the control's image.</summary>
        public bool GetImage(string id)
        {
            return Addin.Events.raiseGetImage(id);
        }

        private static bool isShellControl(string id)
        {
            return id == LogOnTag || id == RefreshAllTag || id == AboutTag;
        }
    }
}
