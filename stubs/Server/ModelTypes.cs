// Stand-in for the financial planning server (replacement, in process): the types of the
// Com.Sas.Ses.OfficeIntegration.Model namespace that belong to the server conversation and that the server's
// own types use (so they live in this assembly): MemberID (a member reference on the wire), Product,
// ProductService (form and template locks), FMAuthenticationService (logon, keep-alive, log off).
using System;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Service;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>A member reference as the server takes it (form templates, cell rule selectors).</summary>
    public class MemberID
    {
        public int id = -1;
        /// <summary>The member stands for a virtual child (the parent's own value) in a rule.</summary>
        public bool virtualChild;
    }

    /// <summary>The product an operation is launched for.</summary>
    public enum Product
    {
        SES_Product = 690
    }

    /// <summary>Form and template locks of a user (entity locks on the server).</summary>
    public class ProductService
    {
        private readonly ServerServicesInterface _services;
        private readonly bool _createMode;

        /// <param name="services">the session's services (a ServerProviderInterface is one)</param>
        /// <param name="createMode">template (create) mode: the lock id is a form set id, else a form id</param>
        public ProductService(ServerServicesInterface services, bool createMode)
        {
            _services = services;
            _createMode = createMode;
        }

        /// <summary>Locks the form (or the form set's template) for the user; false with a message when
        /// another user holds it.</summary>
        public bool lockForm(int formTemplateId, int lockId, out int entityToken, out string infoMsg)
        {
            lockFormResponse r = _services.getFMExcelService().lockForm(
                new lockFormRequest { formTemplateId = formTemplateId, lockId = lockId, createMode = _createMode });
            entityToken = r.entityToken;
            infoMsg = r.infoMsg ?? "";
            return r.locked;
        }

        /// <summary>Releases the lock taken with entityToken, by the form's id or, in create mode, the form set template's
        /// id; false when it is not the user's.</summary>
        public bool unlockForm(int entityToken, int lockId)
        {
            return _services.getFMExcelService().unlockForm(new unlockFormRequest { entityToken = entityToken, lockId = lockId }).unlocked;
        }

        /// <summary>Whether the user holds the lock of the template's form set (template still exists).</summary>
        public bool userHasTemplateLocked(int templateId)
        {
            return _services.getFMExcelService().userHasTemplateLocked(new userHasTemplateLockedRequest { templateId = templateId }).locked;
        }
    }

    /// <summary>Authentication service: logon (user and password, or ticket), keep-alive, log off. The instance
    /// from FMServer.getFMAuthenticationService() logs on; the one from a session
    /// (FMServerSession.getFMAuthenticationService()) touches and logs off that session when no ticket is
    /// given.</summary>
    public class FMAuthenticationService
    {
        public class logonRequest
        {
            public string userName;
            public string password;
            /// <summary>Host and port of the connection settings: on 127.0.0.1/localhost with a port the server's
            /// HTTP endpoint is started there.</summary>
            public string hostName;
            public int port;
        }

        public class logonResponse
        {
            public string ticket;
            public string userId;
            public string displayName;
            public bool readOnly;
            public string[] capabilities;
            public int[] localeIds;
        }

        public class touchRequest { public string ticket; }
        public class touchResponse { public bool alive; }
        public class logoffRequest { public string ticket; }

        private readonly FMServer _server;
        private readonly FMServerSession _session;

        internal FMAuthenticationService(FMServer server, FMServerSession session)
        {
            _server = server;
            _session = session;
        }

        /// <summary>Opens a session; a wrong user or password throws UnauthorizedAccessException.</summary>
        public logonResponse logon(logonRequest request)
        {
            return _server.logon(request.userName, request.password, request.hostName, request.port).toLogonResponse();
        }

        /// <summary>Opens a further session for the user of a live ticket (single sign-on), or by user and
        /// password; a dead ticket or wrong password throws UnauthorizedAccessException.</summary>
        public logonResponse logon(LogonUser user)
        {
            if (user.ticket != null)
            {
                return _server.logonByTicket(user.ticket).toLogonResponse();
            }
            return _server.logon(user.userName, user.password, null, 0).toLogonResponse();
        }

        /// <summary>Keeps the session alive (ticket, else this service's session); alive false when it has
        /// expired or was logged off.</summary>
        public touchResponse touch(touchRequest request)
        {
            FMServerSession s = request != null && request.ticket != null ? _server.findSession(request.ticket) : _session;
            return new touchResponse { alive = s != null && s.touch() };
        }

        public void logoff(logoffRequest request)
        {
            string ticket = request != null && request.ticket != null ? request.ticket : (_session != null ? _session.ticket : null);
            _server.logoff(ticket);
        }

        /// <summary>The live session of a ticket, or null.</summary>
        public FMServerSession getSession(string ticket)
        {
            return _server.findSession(ticket);
        }
    }
}
