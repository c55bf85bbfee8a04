using System;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Service;

namespace SAS.FM.Common
{
    /// <summary>
    /// The session's connection to the server: log on (server, user, password, or a ticket of the same user),
    /// log off, and what the add-ins read of it: the server information, whether the product is installed
    /// (setting FMSInstalled) and the trust the user gave the server.
    /// </summary>
    public class ServerConnection : SolutionsConnectionInterface
    {
        /// <summary>How far the user trusts the server (same numbers as the add-in's TrustedLevel).</summary>
        public enum TrustRating
        {
            Untrusted = 0,
            SAVE_SUPPLEMENTAL = 1,
            Trusted = 2,
        }

        private string _password;
        /// <summary>The server ("host:port") of the last log on.</summary>
        private string _lastEnvironment;
        private bool _disableMenus;

        /// <summary>Where and as whom the session is logged on (null while logged off).</summary>
        public CommonServerProvider ServerInformation { get; private set; }

        /// <summary>The client state the shell keeps for the connection (the product of the open book).</summary>
        public ConnectionClientState ClientState { get; } = new ConnectionClientState();

        /// <summary>Set by the add-in to end a portal log on that cannot go on.</summary>
        public bool quitPortalLogOn { get; set; }

        /// <summary>True when the session was logged on from Excel (the log-on dialog or the macro API).</summary>
        public bool localLogOn { get; private set; }

        /// <summary>The user name of the last log on.</summary>
        public string userName { get; private set; }

        /// <summary>The message of the last failed log on.</summary>
        public string lastError { get; private set; }

        /// <summary>Whether the product is installed, as the settings file says (FMSInstalled); false when unset.</summary>
        public bool isFMSInstalled
        {
            get { return CommonGlobal.ConfigSettings.getBool("FMSInstalled", false); }
        }

        /// <summary>The server of the settings: "host:port" (ServerHost, ServerPort).</summary>
        public string defaultEnvironment
        {
            get
            {
                return (CommonGlobal.ConfigSettings["ServerHost"] ?? "127.0.0.1") + ":" + CommonGlobal.ConfigSettings.getInt("ServerPort", 0);
            }
        }

        internal bool hasCredentials
        {
            get { return userName != null && _password != null; }
        }

        public bool IsLoggedOn()
        {
            CommonServerProvider csp = ServerInformation;
            if (csp == null)
                return false;
            if (FMServer.Instance.findSession(csp.getOnlyTicketPortionOfTicketGrantingTicket()) == null)
            {
                ServerInformation = null;
                return false;
            }
            return true;
        }

        /// <summary>Logs on to the server given as "host[:port]" (empty: the settings' server). False, with
        /// lastError, when the server refuses the user or password or cannot be reached. local: from Excel, not the portal.</summary>
        public bool LogOn(string environment, string user, string password, bool local = true)
        {
            string host;
            int port;
            parseEnvironment(string.IsNullOrEmpty(environment) ? defaultEnvironment : environment, out host, out port);
            try
            {
                FMAuthenticationService auth = FMServer.Instance.getFMAuthenticationService();
                FMAuthenticationService.logonResponse r = auth.logon(new FMAuthenticationService.logonRequest
                {
                    userName = user,
                    password = password,
                    hostName = host,
                    port = port
                });
                connected(host, port, user, r);
                _password = password;
                localLogOn = local;
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Net.WebException)
            {
                lastError = ex.Message;
                CommonGlobal.DebugMessage("Log on failed: " + ex.Message, CommonGlobal.DebugMessageLevel.ERROR);
                return false;
            }
        }

        /// <summary>Logs on again with the credentials of the last log on.</summary>
        internal bool LogOnAgain()
        {
            CommonServerProvider csp = ServerInformation;
            string environment = csp == null ? _lastEnvironment : csp.getHostName() + ":" + csp.getPort();
            return LogOn(environment, userName, _password);
        }

        /// <summary>Logs on with a ticket of a logged-on user (single sign-on); a live session of the same
        /// ticket is kept.</summary>
        public void Logon(LogonUser user)
        {
            if (user.ticket != null && ServerInformation != null
                && user.ticket == ServerInformation.getOnlyTicketPortionOfTicketGrantingTicket() && IsLoggedOn())
                return;
            CommonServerProvider old = ServerInformation;
            string host = old != null ? old.getHostName() : null;
            int port = old != null ? old.getPort() : 0;
            if (host == null)
                parseEnvironment(defaultEnvironment, out host, out port);
            FMAuthenticationService.logonResponse r = FMServer.Instance.getFMAuthenticationService().logon(user);
            connected(host, port, user.userName ?? userName, r);
        }

        /// <summary>Ends the session on the server.</summary>
        public void LogOff()
        {
            CommonServerProvider csp = ServerInformation;
            ServerInformation = null;
            if (csp == null)
                return;
            try
            {
                FMServer.Instance.getFMAuthenticationService().logoff(
                    new FMAuthenticationService.logoffRequest { ticket = csp.getOnlyTicketPortionOfTicketGrantingTicket() });
            }
            catch (Exception ex)
            {
                CommonGlobal.TraceException(ex, "Log off", CommonGlobal.DebugMessageLevel.HIGH_VERBOSITY);
            }
        }

        private void connected(string host, int port, string user, FMAuthenticationService.logonResponse r)
        {
            _lastEnvironment = host + ":" + port;
            userName = user;
            lastError = null;
            ServerInformation = new CommonServerProvider(host, port, CommonGlobal.ConfigSettings.getBool("ServerSecure", false),
                r.userId, r.ticket, r.capabilities);
        }

        private static void parseEnvironment(string environment, out string host, out int port)
        {
            int colon = environment.LastIndexOf(':');
            host = colon < 0 ? environment : environment.Substring(0, colon);
            if (colon < 0 || !int.TryParse(environment.Substring(colon + 1), out port))
                port = CommonGlobal.ConfigSettings.getInt("ServerPort", 0);
        }

        #region SolutionsConnectionInterface

        public bool isLoggedOn()
        {
            return IsLoggedOn();
        }

        /// <summary>Set when the connection is logged on but the menus of the add-in should stay disabled.</summary>
        public void setLoggedOnDisableMenus(bool disable)
        {
            _disableMenus = disable;
        }

        public bool getLoggedOnDisableMenus()
        {
            return _disableMenus;
        }

        /// <summary>The trust the user gave the server of the settings (setting TrustRating, Trusted when not set);
        /// untrusted while logged off.</summary>
        public TrustRating getTrustLevel()
        {
            TrustRating rating;
            if (ServerInformation == null)
                return TrustRating.Untrusted;
            return Enum.TryParse(CommonGlobal.ConfigSettings["TrustRating"], out rating) ? rating : TrustRating.Trusted;
        }

        #endregion
    }

    /// <summary>The client state the shell keeps for a connection.</summary>
    public class ConnectionClientState
    {
        /// <summary>The product of the open book.</summary>
        public int product;
    }

    /// <summary>
    /// Where and as whom a session is logged on: host, port, secure, user, ticket, capabilities. The session on the
    /// server is FMServer.Instance.findSession(getOnlyTicketPortionOfTicketGrantingTicket()) (null once it ended);
    /// further connections of the user log on with that ticket (single sign-on).
    /// </summary>
    public class CommonServerProvider
    {
        private readonly string _host;
        private readonly int _port;
        private readonly bool _secure;
        private readonly string _userId;
        private readonly string _ticket;
        private readonly List<string> _capabilities;

        public CommonServerProvider(string host, int port, bool secure, string userId, string ticket, string[] capabilities)
        {
            _host = host;
            _port = port;
            _secure = secure;
            _userId = userId;
            _ticket = ticket;
            _capabilities = new List<string>(capabilities ?? new string[0]);
        }

        public string getHostName() { return _host; }
        public int getPort() { return _port; }
        public bool getSecure() { return _secure; }
        public string getUserId() { return _userId; }

        /// <summary>The session's ticket (what other connections of the user log on with).</summary>
        public string getOnlyTicketPortionOfTicketGrantingTicket() { return _ticket; }

        public List<string> getCapabilities() { return new List<string>(_capabilities); }

        /// <summary>http(s)://host:port of the server.</summary>
        public string getBaseURL()
        {
            return (_secure ? "https" : "http") + "://" + _host + ":" + _port;
        }

        public ServiceURLInformation getServiceRegistryURL()
        {
            string url = getBaseURL();
            return new ServiceURLInformation(url, url + "/services", url + "/rest");
        }
    }

    /// <summary>The server's service addresses; as a string, the registry's address.</summary>
    public class ServiceURLInformation
    {
        private readonly string _registryURL;

        public ServiceURLInformation(string registryURL, string soapURL, string restURL)
        {
            _registryURL = registryURL;
            this.soapURL = soapURL;
            this.restURL = restURL;
        }

        public string soapURL { get; private set; }
        public string restURL { get; private set; }

        public override string ToString()
        {
            return _registryURL;
        }
    }

    /// <summary>The log-on dialog: server ("host:port"), user name and password.</summary>
    public class LogonDialog : Form
    {
        private readonly TextBox _server = new TextBox();
        private readonly TextBox _user = new TextBox();
        private readonly TextBox _password = new TextBox();

        public LogonDialog(string environment, string userName)
        {
            ResourceManager rm = new ResourceManager("PririTor.Translate", typeof(LogonDialog).Assembly);
            Text = rm.GetString("FMSLogonDialogTitle");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(330, 150);

            addRow(rm.GetString("FMSLogonDialogServer"), _server, 12);
            addRow(rm.GetString("FMSLogonDialogUser"), _user, 42);
            addRow(rm.GetString("FMSLogonDialogPassword"), _password, 72);
            _password.UseSystemPasswordChar = true;
            _server.Text = environment;
            _user.Text = userName;

            Button ok = new Button { Text = rm.GetString("FMSButtonOK"), DialogResult = DialogResult.OK, Location = new Point(160, 110), Width = 75 };
            Button cancel = new Button { Text = rm.GetString("FMSButtonCancel"), DialogResult = DialogResult.Cancel, Location = new Point(243, 110), Width = 75 };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string Environment { get { return _server.Text; } }
        public string UserName { get { return _user.Text; } }
        public string Password { get { return _password.Text; } }

        private void addRow(string label, TextBox box, int top)
        {
            Controls.Add(new Label { Text = label, Location = new Point(12, top + 3), Width = 90 });
            box.Location = new Point(110, top);
            box.Width = 208;
            Controls.Add(box);
        }
    }
}
