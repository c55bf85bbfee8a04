// Stand-in for the financial planning server (replacement, in process, no network except its small HTTP
// endpoint on 127.0.0.1). It loads its own small data set (data/server.xml beside this assembly) and does the
// server's work on it; what clients write is kept in memory and seen by every later call.
//
// ---- Usage (for the client framework) ----------------------------------------------------------------------
//  Entry point: FMServer.Instance (loads data/server.xml on first use; FMServer.load(path) for another file).
//
//  1. Log on:   FMAuthenticationService auth = FMServer.Instance.getFMAuthenticationService();
//               var r = auth.logon(new FMAuthenticationService.logonRequest { userName, password, hostName, port });
//               -> r.ticket, r.userId, r.capabilities (CapFormAdmin, CapSubmitForms, CapExcelReporting), r.localeIds.
//               A wrong password throws UnauthorizedAccessException. hostName 127.0.0.1/localhost + port starts the
//               HTTP endpoint there (getUserId stored process, DAV content, action URLs).
//               Ticket logon (single sign-on): auth.logon(new LogonUser(new[]{SAS_SPNEGO}, registry, ticket)).
//  2. Session:  FMServerSession s = auth.getSession(r.ticket);   (null when logged off or expired)
//               s.userId, s.getCapabilities(), s.queryLocaleids(lcid), s.setLocaleids(ids), s.getLocaleids(),
//               s.touch() (keep-alive), s.logoff().
//  3. Services of the session (FMServerSession implements ServerServicesInterface; the framework's
//     ServerProviderInterface should extend it, so ProductService(serverProvider, createMode) works):
//               s.getODCS()                 -> ODCSWebServiceInterface (ODCS.cs): cubes, dimensions, hierarchies,
//                                              members (tree, by id/code), cell values, writes, rules, rates.
//               s.getFMExcelService()       -> FMExcelServiceInterface (FMExcelService.cs): forms, locks, check-out,
//                                              templates, supplemental schedules, cell details, allocation,
//                                              comments, custom actions, content, IMAP, forecast prompts.
//               s.getFMAuthenticationService() -> touch/logoff of this session.
//     new ProductService(services, createMode): lockForm/unlockForm/userHasTemplateLocked (ModelTypes.cs).
//  4. HTTP (FMServer.baseUrl, e.g. http://127.0.0.1:8561):
//               GET  /SASStoredProcess/do?saspfs_sessionid={ticket}&_program=.../getUserId -> <USERS><USER id=.../>
//               PUT/GET/HEAD/DELETE /dav/{path}/{name}.{type}  (FMServer.davUrl(path, name, type) builds it);
//               the same store answers contentExists/deleteContent.
//               GET  /actions/{name}?cube=..&DIM=MEMBER..  (runAction's result URL).
// ------------------------------------------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;

namespace Com.Sas.Ses.OfficeIntegration.Service
{
    /// <summary>The services of one session. The framework's ServerProviderInterface extends it.</summary>
    public interface ServerServicesInterface
    {
        FMExcelServiceInterface getFMExcelService();
        ODCSWebServiceInterface getODCS();
        FMAuthenticationService getFMAuthenticationService();
    }

    /// <summary>The server: its data, sessions, locks and stores.</summary>
    public sealed partial class FMServer
    {
        private static readonly object _instanceLock = new object();
        private static FMServer _instance;

        /// <summary>The server on the default data file (loaded on first use).</summary>
        public static FMServer Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = load(defaultDataPath());
                    }
                    return _instance;
                }
            }
        }

        /// <summary>data/server.xml beside this assembly.</summary>
        public static string defaultDataPath()
        {
            string dir = Path.GetDirectoryName(typeof(FMServer).Assembly.Location);
            return Path.Combine(Path.Combine(dir, "data"), "server.xml");
        }

        /// <summary>A server on the data file at path (a fresh, independent server).</summary>
        public static FMServer load(string path)
        {
            FMServer server = new FMServer();
            server.loadData(XDocument.Load(path));
            return server;
        }

        /// <summary>The authentication service to log on with.</summary>
        public FMAuthenticationService getFMAuthenticationService()
        {
            return new FMAuthenticationService(this, null);
        }

        /// <summary>The live session of a ticket, or null.</summary>
        public FMServerSession findSession(string ticket)
        {
            lock (sync)
            {
                FMServerSession s;
                if (ticket == null || !sessions.TryGetValue(ticket, out s))
                {
                    return null;
                }
                if (!s.aliveAt(DateTime.UtcNow))
                {
                    endSession(s);
                    return null;
                }
                return s;
            }
        }

        // ---------------------------------------------------------------------------------------------------
        // Sessions
        // ---------------------------------------------------------------------------------------------------

        internal readonly object sync = new object();
        private readonly Dictionary<string, FMServerSession> sessions = new Dictionary<string, FMServerSession>();
        private int _nextTicket = 1;
        internal TimeSpan sessionTimeout = TimeSpan.FromMinutes(30);

        internal FMServerSession logon(string userName, string password, string hostName, int port)
        {
            // Only this machine answers: any other host is as unreachable as a server that is not there.
            if (!string.IsNullOrEmpty(hostName) && !isLoopback(hostName) && !string.Equals(hostName, System.Net.Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Net.WebException("Unable to connect to the remote server " + hostName + ".", System.Net.WebExceptionStatus.ConnectFailure);
            }
            UserRec user;
            lock (sync)
            {
                user = users.FirstOrDefault(u => string.Equals(u.name, userName, StringComparison.OrdinalIgnoreCase));
                if (user == null || password == null || user.password != password)
                {
                    throw new UnauthorizedAccessException("Logon failed: unknown user or wrong password.");
                }
            }
            if (port > 0 && isLoopback(hostName))
            {
                startHttpEndpoint(port);
            }
            return openSession(user);
        }

        internal FMServerSession logonByTicket(string ticket)
        {
            FMServerSession s = findSession(ticket);
            if (s == null)
            {
                throw new UnauthorizedAccessException("Logon failed: the ticket is not valid.");
            }
            return openSession(s.user);
        }

        private FMServerSession openSession(UserRec user)
        {
            lock (sync)
            {
                string ticket = "ST-" + (_nextTicket++).ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
                FMServerSession s = new FMServerSession(this, user, ticket, new[] { defaultLocale });
                sessions[ticket] = s;
                return s;
            }
        }

        internal void logoff(string ticket)
        {
            lock (sync)
            {
                FMServerSession s;
                if (ticket != null && sessions.TryGetValue(ticket, out s))
                {
                    endSession(s);
                }
            }
        }

        /// <summary>Drops the session and the entity locks it held.</summary>
        private void endSession(FMServerSession s)
        {
            sessions.Remove(s.ticket);
            s.ended = true;
            foreach (EntityLock l in entityLocks.Values.Where(l => l.ticket == s.ticket).ToList())
            {
                entityLocks.Remove(l.key);
            }
        }

        /// <summary>The session of a call, or InvalidOperationException when it is no longer live.</summary>
        internal FMServerSession live(FMServerSession s)
        {
            if (findSession(s.ticket) == null)
            {
                throw new InvalidOperationException("The session has expired or was logged off; log on again.");
            }
            s.touch();
            return s;
        }

        private static bool isLoopback(string host)
        {
            return host != null && (host == "127.0.0.1" || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase));
        }

        // ---------------------------------------------------------------------------------------------------
        // Data
        // ---------------------------------------------------------------------------------------------------

        internal readonly List<UserRec> users = new List<UserRec>();
        internal readonly Dictionary<int, string> locales = new Dictionary<int, string>();
        internal int defaultLocale = 1033;
        internal readonly List<DimRec> dims = new List<DimRec>();
        internal readonly Dictionary<int, MemberRec> membersById = new Dictionary<int, MemberRec>();
        internal readonly Dictionary<int, HierRec> hiersById = new Dictionary<int, HierRec>();
        internal readonly List<CubeRec> cubes = new List<CubeRec>();
        internal readonly Dictionary<string, FactRec> facts = new Dictionary<string, FactRec>();
        internal string baseCurrency;
        internal readonly Dictionary<string, double> rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<FormSetRec> formSets = new List<FormSetRec>();
        internal readonly List<TemplateRec> templates = new List<TemplateRec>();
        internal readonly List<ScheduleRec> schedules = new List<ScheduleRec>();
        internal readonly List<CommentRec> comments = new List<CommentRec>();
        internal readonly List<CellProtectionRuleDTO> rules = new List<CellProtectionRuleDTO>();
        internal readonly Dictionary<string, EntityLock> entityLocks = new Dictionary<string, EntityLock>();
        internal readonly Dictionary<string, byte[]> content = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, createIMAPRequest> imaps = new Dictionary<string, createIMAPRequest>(StringComparer.OrdinalIgnoreCase);
        internal int nextId = 10000;

        private void loadData(XDocument doc)
        {
            XElement root = doc.Root;
            sessionTimeout = TimeSpan.FromMinutes(intAttr(root, "sessionTimeoutMinutes", 30));
            defaultLocale = intAttr(root, "defaultLocale", 1033);
            foreach (XElement e in kids(root, "locales", "locale"))
            {
                locales[intAttr(e, "id", 0)] = (string)e.Attribute("code");
            }
            foreach (XElement e in kids(root, "users", "user"))
            {
                users.Add(new UserRec
                {
                    id = intAttr(e, "id", 0),
                    name = (string)e.Attribute("name"),
                    password = (string)e.Attribute("password"),
                    displayName = (string)e.Attribute("displayName") ?? (string)e.Attribute("name"),
                    readOnly = boolAttr(e, "readOnly", false),
                    capabilities = list((string)e.Attribute("capabilities")),
                });
            }
            foreach (XElement e in kids(root, "dimensions", "dimension"))
            {
                DimRec d = new DimRec
                {
                    id = intAttr(e, "id", 0),
                    code = (string)e.Attribute("code"),
                    name = (string)e.Attribute("name"),
                    description = (string)e.Attribute("description") ?? "",
                    role = (string)e.Attribute("role") ?? "OTHER",
                };
                dims.Add(d);
                foreach (XElement me in e.Elements("member"))
                {
                    MemberRec m = new MemberRec
                    {
                        id = intAttr(me, "id", 0),
                        code = (string)me.Attribute("code"),
                        name = (string)me.Attribute("name") ?? (string)me.Attribute("code"),
                        description = (string)me.Attribute("description") ?? "",
                        accountType = (string)me.Attribute("accountType"),
                        dim = d,
                    };
                    foreach (XElement pe in me.Elements("property"))
                    {
                        m.properties.Add(new KeyValuePair<string, string>((string)pe.Attribute("name"), (string)pe.Attribute("value")));
                    }
                    d.members.Add(m);
                    d.byCode[m.code] = m;
                    membersById[m.id] = m;
                }
                foreach (XElement he in e.Elements("hierarchy"))
                {
                    HierRec h = new HierRec
                    {
                        id = intAttr(he, "id", 0),
                        code = (string)he.Attribute("code"),
                        name = (string)he.Attribute("name"),
                        dim = d,
                        isDefault = boolAttr(he, "default", false),
                    };
                    foreach (XElement ne in he.Elements("node"))
                    {
                        MemberRec m = d.byCode[(string)ne.Attribute("member")];
                        string pc = (string)ne.Attribute("parent");
                        h.add(m.id, pc == null ? -1 : d.byCode[pc].id);
                    }
                    d.hierarchies.Add(h);
                    hiersById[h.id] = h;
                }
                d.defaultHierarchy = d.hierarchies.FirstOrDefault(h => h.isDefault) ?? d.hierarchies.FirstOrDefault();
                // A rollup's own value (not its children's) is kept on its virtual child: code + "_VC", id: the negative id.
                foreach (MemberRec p in d.members.Where(x => !d.isLeaf(x.id)).ToList())
                {
                    MemberRec vc = new MemberRec { id = -p.id, code = p.code + "_VC", name = p.name, description = p.description, accountType = p.accountType, dim = d };
                    d.byCode[vc.code] = vc;
                    membersById[vc.id] = vc;
                }
            }
            foreach (XElement e in kids(root, "cubes", "cube"))
            {
                CubeRec c = new CubeRec
                {
                    id = intAttr(e, "id", 0),
                    code = (string)e.Attribute("code"),
                    name = (string)e.Attribute("name"),
                    description = (string)e.Attribute("description") ?? "",
                    factSetId = intAttr(e, "writeableFactSetId", 1),
                    reportingCurrency = (string)e.Attribute("reportingCurrency"),
                };
                foreach (string dc in list((string)e.Attribute("dimensions")))
                {
                    c.dims.Add(dimByCode(dc));
                }
                cubes.Add(c);
            }
            XElement ratesEl = root.Element("rates");
            if (ratesEl != null)
            {
                baseCurrency = (string)ratesEl.Attribute("base");
                foreach (XElement e in ratesEl.Elements("rate"))
                {
                    rates[rateKey((string)e.Attribute("type"), (string)e.Attribute("currency"), (string)e.Attribute("time"))] = dblAttr(e, "value");
                }
            }
            foreach (XElement e in kids(root, "formSets", "formSet"))
            {
                FormSetRec fs = new FormSetRec
                {
                    id = intAttr(e, "id", 0),
                    code = (string)e.Attribute("code"),
                    name = (string)e.Attribute("name"),
                    allowComments = boolAttr(e, "allowComments", true),
                    supplementalDetailsScope = intAttr(e, "supplementalDetailsScope", 0),
                    targetDim = e.Attribute("targetDimension") == null ? null : dimByCode((string)e.Attribute("targetDimension")),
                };
                foreach (string cc in list((string)e.Attribute("cubes")))
                {
                    fs.cubes.Add(cubeByCode(cc));
                }
                formSets.Add(fs);
                foreach (XElement te in e.Elements("template"))
                {
                    templates.Add(new TemplateRec
                    {
                        id = intAttr(te, "id", 0),
                        name = (string)te.Attribute("name"),
                        description = (string)te.Attribute("description") ?? "",
                        formSetId = fs.id,
                        targetMemberId = te.Attribute("targetMember") == null ? -1 : fs.targetDim.byCode[(string)te.Attribute("targetMember")].id,
                        automaticAllocation = boolAttr(te, "automaticAllocation", false),
                    });
                }
                foreach (XElement fe in e.Elements("form"))
                {
                    fs.forms.Add(new FormRec
                    {
                        id = intAttr(fe, "id", 0),
                        code = (string)fe.Attribute("code"),
                        name = (string)fe.Attribute("name"),
                        formSet = fs,
                        targetMemberId = fe.Attribute("targetMember") == null ? -1 : fs.targetDim.byCode[(string)fe.Attribute("targetMember")].id,
                        templateId = intAttr(fe, "template", -1),
                        state = (string)fe.Attribute("state") ?? "SUBMITTABLE",
                        reviewers = list((string)fe.Attribute("reviewers")),
                        dataLocked = boolAttr(fe, "locked", false),
                    });
                }
                foreach (XElement se in e.Elements("schedule"))
                {
                    ScheduleRec s = new ScheduleRec
                    {
                        id = intAttr(se, "id", 0),
                        code = (string)se.Attribute("code"),
                        name = (string)se.Attribute("name"),
                        formSet = fs,
                        cube = cubeByCode((string)se.Attribute("cube")),
                        detailDim = dimByCode((string)se.Attribute("detailDimension")),
                    };
                    foreach (XElement re in se.Elements("row"))
                    {
                        s.rows.Add(new SuppRow
                        {
                            id = nextId++,
                            detail = s.detailDim.byCode[(string)re.Attribute("detail")],
                            members = membersOf(s.cube, re),
                            value = dblAttr(re, "value"),
                            user = (string)re.Attribute("user"),
                            timestamp = timeAttr(re),
                        });
                    }
                    schedules.Add(s);
                }
                foreach (XElement ae in e.Elements("action"))
                {
                    fs.actions.Add(new CustomActionDTO
                    {
                        name = (string)ae.Attribute("name"),
                        desc = (string)ae.Attribute("description") ?? "",
                        onReadTable = boolAttr(ae, "onReadTable", false),
                        onWriteTable = boolAttr(ae, "onWriteTable", false),
                        onCells = boolAttr(ae, "onCells", false),
                        onLabels = boolAttr(ae, "onLabels", false),
                        onRollups = boolAttr(ae, "onRollups", false),
                    });
                }
            }
            foreach (XElement e in kids(root, "facts", "fact"))
            {
                CubeRec c = cubeByCode((string)e.Attribute("cube"));
                FactRec f = new FactRec
                {
                    cube = c,
                    members = membersOf(c, e),
                    value = dblAttr(e, "value"),
                    user = (string)e.Attribute("user"),
                    timestamp = timeAttr(e),
                };
                facts[factKey(c, f.members)] = f;
            }
            foreach (XElement e in kids(root, "comments", "comment"))
            {
                CubeRec c = cubeByCode((string)e.Attribute("cube"));
                int id = intAttr(e, "id", nextId++);
                CommentRec cr = new CommentRec
                {
                    id = id,
                    threadId = intAttr(e, "thread", id),
                    parentId = intAttr(e, "parent", -1),
                    cubeId = c.id,
                    formSetId = e.Attribute("formSet") == null ? -1 : formSets.First(f => f.code == (string)e.Attribute("formSet")).id,
                    dimIds = c.dims.Select(d => d.id).ToArray(),
                    memberIds = membersOf(c, e),
                    text = (string)e.Attribute("text"),
                    user = (string)e.Attribute("user"),
                    timestamp = timeAttr(e),
                };
                cr.modified = cr.timestamp;
                comments.Add(cr);
                nextId = Math.Max(nextId, id + 1);
            }
        }

        /// <summary>Members of a crossing given by attributes named after the cube's dimension codes; a missing
        /// dimension takes the first root of its default hierarchy.</summary>
        private int[] membersOf(CubeRec c, XElement e)
        {
            int[] ids = new int[c.dims.Count];
            for (int i = 0; i < c.dims.Count; i++)
            {
                string code = (string)e.Attribute(c.dims[i].code);
                ids[i] = code != null ? c.dims[i].byCode[code].id : c.dims[i].topMemberId();
            }
            return ids;
        }

        private static IEnumerable<XElement> kids(XElement root, string group, string item)
        {
            XElement g = root.Element(group);
            return g == null ? Enumerable.Empty<XElement>() : g.Elements(item);
        }

        private static int intAttr(XElement e, string name, int dflt)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? dflt : int.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        private static double dblAttr(XElement e, string name)
        {
            return double.Parse(e.Attribute(name).Value, CultureInfo.InvariantCulture);
        }

        private static bool boolAttr(XElement e, string name, bool dflt)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? dflt : bool.Parse(a.Value);
        }

        private static long timeAttr(XElement e)
        {
            XAttribute a = e.Attribute("time");
            return a == null ? 0 : toMillis(DateTime.Parse(a.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
        }

        private static List<string> list(string s)
        {
            return (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        // ---------------------------------------------------------------------------------------------------
        // Look-ups
        // ---------------------------------------------------------------------------------------------------

        internal static long toMillis(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        internal static long nowMillis()
        {
            return toMillis(DateTime.UtcNow);
        }

        internal DimRec dimByCode(string code)
        {
            return dims.First(d => string.Equals(d.code, code, StringComparison.OrdinalIgnoreCase));
        }

        internal DimRec dimById(int id)
        {
            return dims.FirstOrDefault(d => d.id == id);
        }

        internal CubeRec cubeByCode(string code)
        {
            return cubes.First(c => string.Equals(c.code, code, StringComparison.OrdinalIgnoreCase));
        }

        internal CubeRec cubeById(int id)
        {
            return cubes.FirstOrDefault(c => c.id == id);
        }

        internal FormSetRec formSetById(int id)
        {
            return formSets.FirstOrDefault(f => f.id == id);
        }

        internal FormRec formById(int id)
        {
            return formSets.SelectMany(f => f.forms).FirstOrDefault(f => f.id == id);
        }

        internal MemberRec member(int id)
        {
            MemberRec m;
            return membersById.TryGetValue(id, out m) ? m : null;
        }

        internal static string factKey(CubeRec c, int[] members)
        {
            return c.id.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(",", members);
        }

        internal static string rateKey(string type, string currency, string time)
        {
            return type + "|" + currency + "|" + time;
        }

        /// <summary>Aligns a crossing (dimension ids + member ids) with the cube's dimensions; dimensions left out
        /// take the top of their default hierarchy. Null when a dimension is not the cube's or a member is not of
        /// its dimension (or missing when requireAll).</summary>
        internal int[] align(CubeRec c, int[] dimIds, int[] memberIds, bool requireAll)
        {
            if (c == null || dimIds == null || memberIds == null || dimIds.Length != memberIds.Length)
            {
                return null;
            }
            int[] result = new int[c.dims.Count];
            bool[] seen = new bool[c.dims.Count];
            for (int i = 0; i < dimIds.Length; i++)
            {
                int k = c.dims.FindIndex(d => d.id == dimIds[i]);
                MemberRec m = member(memberIds[i]);
                if (k < 0 || m == null || m.dim != c.dims[k])
                {
                    return null;
                }
                result[k] = m.id;
                seen[k] = true;
            }
            for (int k = 0; k < c.dims.Count; k++)
            {
                if (!seen[k])
                {
                    if (requireAll)
                    {
                        return null;
                    }
                    result[k] = c.dims[k].topMemberId();
                }
            }
            return result;
        }

        /// <summary>Hierarchies per cube dimension from optional (dimension, hierarchy) lists; default otherwise.</summary>
        internal HierRec[] hierarchiesFor(CubeRec c, int[] dimIds, int[] hierIds)
        {
            HierRec[] result = c.dims.Select(d => d.defaultHierarchy).ToArray();
            if (dimIds != null && hierIds != null)
            {
                for (int i = 0; i < Math.Min(dimIds.Length, hierIds.Length); i++)
                {
                    int k = c.dims.FindIndex(d => d.id == dimIds[i]);
                    HierRec h;
                    if (k >= 0 && hiersById.TryGetValue(hierIds[i], out h) && h.dim == c.dims[k])
                    {
                        result[k] = h;
                    }
                }
            }
            return result;
        }

        // ---------------------------------------------------------------------------------------------------
        // Values: a parent is the sum of its children; in the account dimension a child whose debit/credit side
        // differs from its parent's is subtracted (statistical accounts only sum into statistical parents).
        // ---------------------------------------------------------------------------------------------------

        /// <summary>Leaves under a member (itself when a leaf) with the weight each adds to it, in h (or, when h does
        /// not hold the member, the first hierarchy of its dimension that does).</summary>
        internal Dictionary<int, double> leafWeights(MemberRec m, HierRec h)
        {
            Dictionary<int, double> w = new Dictionary<int, double>();
            if (h == null || !h.contains(m.id))
            {
                h = m.dim.hierarchies.FirstOrDefault(x => x.contains(m.id));
            }
            addLeafWeights(m, h, 1.0, w);
            return w;
        }

        private void addLeafWeights(MemberRec m, HierRec h, double weight, Dictionary<int, double> w)
        {
            List<int> children = h != null ? h.childrenOf(m.id) : null;
            if (children == null || children.Count == 0)
            {
                double prior;
                w.TryGetValue(m.id, out prior);
                w[m.id] = prior + weight;
                return;
            }
            if (membersById.ContainsKey(-m.id))
            {
                addLeafWeights(member(-m.id), null, weight, w);
            }
            foreach (int cid in children)
            {
                MemberRec c = member(cid);
                addLeafWeights(c, h, weight * childSign(m, c), w);
            }
        }

        private static double childSign(MemberRec parent, MemberRec child)
        {
            if (parent.dim.role != "ACCOUNT" || parent.accountType == null || child.accountType == null)
            {
                return 1.0;
            }
            bool ps = parent.accountType == "STATISTICAL", cs = child.accountType == "STATISTICAL";
            if (ps || cs)
            {
                return ps && cs ? 1.0 : 0.0;
            }
            return isDebit(parent.accountType) == isDebit(child.accountType) ? 1.0 : -1.0;
        }

        internal static bool isDebit(string accountType)
        {
            return accountType == "ASSET" || accountType == "EXPENSE";
        }

        /// <summary>The facts of the cube under a crossing with the weight each adds to its value.</summary>
        internal List<KeyValuePair<FactRec, double>> factsUnder(CubeRec c, int[] members, HierRec[] hiers)
        {
            Dictionary<int, double>[] weights = new Dictionary<int, double>[c.dims.Count];
            for (int k = 0; k < c.dims.Count; k++)
            {
                weights[k] = leafWeights(member(members[k]), hiers[k]);
            }
            List<KeyValuePair<FactRec, double>> result = new List<KeyValuePair<FactRec, double>>();
            foreach (FactRec f in facts.Values)
            {
                if (f.cube != c)
                {
                    continue;
                }
                double w = 1.0;
                for (int k = 0; k < c.dims.Count && w != 0.0; k++)
                {
                    double wk;
                    w = weights[k].TryGetValue(f.members[k], out wk) ? w * wk : 0.0;
                }
                if (w != 0.0)
                {
                    result.Add(new KeyValuePair<FactRec, double>(f, w));
                }
            }
            return result;
        }

        /// <summary>The value of a crossing (NaN when nothing is stored under it).</summary>
        internal double valueOf(CubeRec c, int[] members, HierRec[] hiers)
        {
            List<KeyValuePair<FactRec, double>> under = factsUnder(c, members, hiers);
            if (under.Count == 0)
            {
                return double.NaN;
            }
            return under.Sum(p => p.Key.value * p.Value);
        }

        internal bool isLeafCrossing(CubeRec c, int[] members)
        {
            for (int k = 0; k < c.dims.Count; k++)
            {
                if (!c.dims[k].isLeaf(members[k]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Stores a leaf value (NaN removes it).</summary>
        internal void store(CubeRec c, int[] members, double value, string user)
        {
            string key = factKey(c, members);
            if (double.IsNaN(value))
            {
                facts.Remove(key);
                return;
            }
            facts[key] = new FactRec { cube = c, members = (int[])members.Clone(), value = value, user = user, timestamp = nowMillis() };
        }

        /// <summary>Rate of one unit of a currency in the base currency (1 for the base itself), averaged over a
        /// parent period's leaf periods; NaN when none is stored.</summary>
        internal double baseRate(string type, string currency, string timeCode)
        {
            if (string.Equals(currency, baseCurrency, StringComparison.OrdinalIgnoreCase))
            {
                return 1.0;
            }
            double r;
            if (rates.TryGetValue(rateKey(type, currency, timeCode), out r))
            {
                return r;
            }
            DimRec time = dims.FirstOrDefault(d => d.role == "TIME");
            MemberRec t;
            if (time == null || timeCode == null || !time.byCode.TryGetValue(timeCode, out t))
            {
                return double.NaN;
            }
            List<double> found = new List<double>();
            foreach (int leaf in leafWeights(t, time.defaultHierarchy).Keys)
            {
                if (rates.TryGetValue(rateKey(type, currency, member(leaf).code), out r))
                {
                    found.Add(r);
                }
            }
            return found.Count == 0 ? double.NaN : found.Average();
        }

        internal double crossRate(string type, string from, string to, string timeCode)
        {
            return baseRate(type, from, timeCode) / baseRate(type, to ?? baseCurrency, timeCode);
        }

        // ---------------------------------------------------------------------------------------------------
        // Rules, locks and writability
        // ---------------------------------------------------------------------------------------------------

        internal bool ruleCovers(CellProtectionRuleDTO rule, CubeRec c, int[] members)
        {
            if (rule.vcubeId > 0 && rule.vcubeId != c.id)
            {
                return false;
            }
            if (rule.dimTypeMemberSelectors == null)
            {
                return true;
            }
            foreach (DimTypeMemberSelectorDTO sel in rule.dimTypeMemberSelectors)
            {
                int k = c.dims.FindIndex(d => d.id == sel.dimensionTypeId);
                if (k < 0 || sel.memberIds == null)
                {
                    continue;
                }
                bool descendants = sel.memberSelectionRule != null && sel.memberSelectionRule.Any(b => (b & CellRuleBits.SELECT_DESCENDANTS) != 0);
                bool any = false;
                foreach (MemberID mid in sel.memberIds)
                {
                    if (mid == null)
                    {
                        continue;
                    }
                    if (mid.id == members[k] || (descendants && c.dims[k].isDescendant(members[k], mid.id)))
                    {
                        any = true;
                        break;
                    }
                }
                if (!any)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The rules in force in a form set's form; a rule of no form set is the model's own (its protection map),
        /// in force in every form set.</summary>
        internal IEnumerable<CellProtectionRuleDTO> rulesOf(int formSetId, int formId)
        {
            return rules.Where(r => (formSetId < 0 || r.formSetId < 0 || r.formSetId == formSetId) && (r.formId <= 0 || formId <= 0 || r.formId == formId));
        }

        internal int ruleLevelAt(CubeRec c, int[] members, int formSetId, int formId)
        {
            int level = 0;
            if (formSetId < 0 && formId <= 0)
            {
                return 0;
            }
            foreach (CellProtectionRuleDTO r in rulesOf(formSetId, formId))
            {
                if (ruleCovers(r, c, members))
                {
                    level |= r.level;
                }
            }
            return level;
        }

        /// <summary>Why the user may not write the crossing (WriteResultCodes.NO_ERROR when writable).</summary>
        internal int writeCode(FMServerSession s, CubeRec c, int[] members, int formSetId, int formId, int token)
        {
            if (s.user.readOnly)
            {
                return WriteResultCodes.READ_ONLY_USER;
            }
            if (!isLeafCrossing(c, members))
            {
                return WriteResultCodes.NOT_LEAF;
            }
            FormRec form = formId > 0 ? formById(formId) : null;
            if (form != null)
            {
                if (form.dataLocked || (form.checkoutUser != null && form.checkoutUser != s.user.name) || lockOwner(form.id, false, s) != null)
                {
                    return WriteResultCodes.FORM_LOCKED;
                }
                if (form.state == "SUBMITTED" || form.state == "APPROVED")
                {
                    return WriteResultCodes.FORM_NOT_EDITABLE;
                }
                EntityLock mine;
                if (token >= 0 && entityLocks.TryGetValue(EntityLock.keyOf(form.id, false), out mine) && mine.token != token)
                {
                    return WriteResultCodes.INVALID_TOKEN;
                }
                if (formSetId < 0)
                {
                    formSetId = form.formSet.id;
                }
            }
            if ((ruleLevelAt(c, members, formSetId, formId) & CellRuleBits.PROTECTION_FORM) != 0)
            {
                return WriteResultCodes.PROTECTED;
            }
            return WriteResultCodes.NO_ERROR;
        }

        /// <summary>The user (name) of another session holding the entity lock, or null.</summary>
        internal string lockOwner(int lockId, bool createMode, FMServerSession s)
        {
            EntityLock l;
            if (entityLocks.TryGetValue(EntityLock.keyOf(lockId, createMode), out l) && l.user != s.user.name)
            {
                return l.user;
            }
            return null;
        }

        /// <summary>The id of the weighting model that the form's template, where it allocates automatically, keeps in its
        /// web template (Save template's book) for a table of the cube; -1 when none.</summary>
        private int weightingModel(CubeRec c, int formId)
        {
            FormRec form = formId > 0 ? formById(formId) : null;
            TemplateRec t = form == null ? null : templates.FirstOrDefault(x => x.id == form.templateId && x.automaticAllocation);
            byte[] web;
            if (t == null || !content.TryGetValue(contentKey(form.formSet.code, t.name + "_web", "xml"), out web))
            {
                return -1;
            }
            XElement book = XElement.Load(new MemoryStream(web));
            string code = (from v in book.Descendants("View")
                           join q in book.Descendants("Query") on (string)v.Element("queryId") equals (string)q.Attribute("name")
                           where (string)q.Attribute("cubeCode") == c.code
                           select (string)v.Elements("automaticAllocation").Elements("cubeCode").FirstOrDefault()).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            CubeRec model = cubes.FirstOrDefault(x => x.code == code);
            return model == null ? -1 : model.id;
        }

        /// <summary>Writes one leaf crossing after the checks; returns its code.</summary>
        internal int write(FMServerSession s, CubeRec c, int[] members, double value, int formSetId, int formId, int token, bool skipHeld)
        {
            if (double.IsInfinity(value))
            {
                return WriteResultCodes.NOT_A_NUMBER;
            }
            int code = writeCode(s, c, members, formSetId, formId, token);
            if (code == WriteResultCodes.NOT_LEAF)
            {
                // A written roll-up is allocated over its leaves: by the weighting model of the form's template where that
                // allocates automatically (as a table is reallocated), else in proportion to their values.
                TableReallocationResult r = ((FMExcelServiceImpl)s.getFMExcelService()).reallocate(new TableReallocationRequest
                    { factSetId = c.factSetId, dimensionIds = c.dims.Select(d => d.id).ToArray(), readMemberIds = members, token = token, weightVCubeId = weightingModel(c, formId) }, value);
                return r.hasError ? r.results.First(x => x != WriteResultCodes.NO_ERROR) : WriteResultCodes.NO_ERROR;
            }
            if (code == WriteResultCodes.NO_ERROR && skipHeld &&
                (ruleLevelAt(c, members, formSetId, formId) & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET)) != 0)
            {
                code = WriteResultCodes.HELD;
            }
            if (code == WriteResultCodes.NO_ERROR)
            {
                store(c, members, value, s.user.name);
            }
            return code;
        }
    }

    /// <summary>A logged-on user's session and its services.</summary>
    public sealed class FMServerSession : ServerServicesInterface
    {
        internal readonly FMServer server;
        internal readonly UserRec user;
        internal bool ended;
        private DateTime _lastUse;
        private int[] _localeIds;
        private readonly FMExcelServiceImpl _excel;
        private readonly ODCSImpl _odcs;

        internal FMServerSession(FMServer server, UserRec user, string ticket, int[] localeIds)
        {
            this.server = server;
            this.user = user;
            this.ticket = ticket;
            _localeIds = localeIds;
            _lastUse = DateTime.UtcNow;
            _excel = new FMExcelServiceImpl(this);
            _odcs = new ODCSImpl(this);
        }

        /// <summary>The session ticket (also the stored-process session id).</summary>
        public string ticket { get; private set; }

        /// <summary>The user's logon name (what getUserId answers).</summary>
        public string userId { get { return user.name; } }

        public int userNumber { get { return user.id; } }

        public string displayName { get { return user.displayName; } }

        /// <summary>The user may only read.</summary>
        public bool readOnly { get { return user.readOnly; } }

        public string[] getCapabilities()
        {
            return user.capabilities.ToArray();
        }

        public bool hasCapability(string capability)
        {
            return user.capabilities.Contains(capability);
        }

        /// <summary>The server's locale ids for a Windows LCID: that one when the server has it, and the
        /// server's default locale.</summary>
        public int[] queryLocaleids(int lcid)
        {
            List<int> ids = new List<int>();
            if (server.locales.ContainsKey(lcid))
            {
                ids.Add(lcid);
            }
            if (!ids.Contains(server.defaultLocale))
            {
                ids.Add(server.defaultLocale);
            }
            return ids.ToArray();
        }

        public void setLocaleids(int[] localeIds)
        {
            _localeIds = localeIds == null || localeIds.Length == 0 ? new[] { server.defaultLocale } : (int[])localeIds.Clone();
        }

        public int[] getLocaleids()
        {
            return (int[])_localeIds.Clone();
        }

        /// <summary>Keep-alive: true while the session lives.</summary>
        public bool touch()
        {
            lock (server.sync)
            {
                if (!aliveAt(DateTime.UtcNow))
                {
                    return false;
                }
                _lastUse = DateTime.UtcNow;
                return true;
            }
        }

        public bool isAlive()
        {
            return server.findSession(ticket) != null;
        }

        public void logoff()
        {
            server.logoff(ticket);
        }

        internal bool aliveAt(DateTime now)
        {
            return !ended && now - _lastUse <= server.sessionTimeout;
        }

        internal FMAuthenticationService.logonResponse toLogonResponse()
        {
            return new FMAuthenticationService.logonResponse
            {
                ticket = ticket,
                userId = user.name,
                displayName = user.displayName,
                readOnly = user.readOnly,
                capabilities = getCapabilities(),
                localeIds = getLocaleids(),
            };
        }

        public FMExcelServiceInterface getFMExcelService()
        {
            return _excel;
        }

        public ODCSWebServiceInterface getODCS()
        {
            return _odcs;
        }

        public FMAuthenticationService getFMAuthenticationService()
        {
            return new FMAuthenticationService(server, this);
        }
    }

    // -------------------------------------------------------------------------------------------------------
    // Records of the data
    // -------------------------------------------------------------------------------------------------------

    internal sealed class UserRec
    {
        public int id;
        public string name, password, displayName;
        public bool readOnly;
        public List<string> capabilities = new List<string>();
    }

    internal sealed class DimRec
    {
        public int id;
        public string code, name, description, role;
        public readonly List<MemberRec> members = new List<MemberRec>();
        public readonly Dictionary<string, MemberRec> byCode = new Dictionary<string, MemberRec>(StringComparer.OrdinalIgnoreCase);
        public readonly List<HierRec> hierarchies = new List<HierRec>();
        public HierRec defaultHierarchy;

        /// <summary>A member without children in every hierarchy of the dimension.</summary>
        public bool isLeaf(int memberId)
        {
            return hierarchies.All(h => h.childrenOf(memberId).Count == 0);
        }

        public bool isDescendant(int memberId, int ancestorId)
        {
            return hierarchies.Any(h => h.isDescendant(memberId, ancestorId));
        }

        public int topMemberId()
        {
            return defaultHierarchy != null && defaultHierarchy.roots.Count > 0 ? defaultHierarchy.roots[0] : members[0].id;
        }
    }

    internal sealed class MemberRec
    {
        public int id;
        public string code, name, description, accountType;
        public DimRec dim;
        public readonly List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();
    }

    internal sealed class HierRec
    {
        private static readonly List<int> none = new List<int>();
        public int id;
        public string code, name;
        public DimRec dim;
        public bool isDefault;
        public readonly List<int> roots = new List<int>();
        public readonly Dictionary<int, int> parents = new Dictionary<int, int>();
        public readonly Dictionary<int, List<int>> children = new Dictionary<int, List<int>>();

        public void add(int memberId, int parentId)
        {
            parents[memberId] = parentId;
            if (parentId < 0)
            {
                roots.Add(memberId);
            }
            else
            {
                List<int> list;
                if (!children.TryGetValue(parentId, out list))
                {
                    children[parentId] = list = new List<int>();
                }
                list.Add(memberId);
            }
        }

        public bool contains(int memberId)
        {
            return parents.ContainsKey(memberId);
        }

        public List<int> childrenOf(int memberId)
        {
            List<int> list;
            return children.TryGetValue(memberId, out list) ? list : none;
        }

        public int parentOf(int memberId)
        {
            int p;
            return parents.TryGetValue(memberId, out p) ? p : -1;
        }

        public int levelOf(int memberId)
        {
            int level = 0;
            for (int p = parentOf(memberId); p >= 0; p = parentOf(p))
            {
                level++;
            }
            return level;
        }

        public bool isDescendant(int memberId, int ancestorId)
        {
            for (int p = parentOf(memberId); p >= 0; p = parentOf(p))
            {
                if (p == ancestorId)
                {
                    return true;
                }
            }
            return false;
        }
    }

    internal sealed class CubeRec
    {
        public int id, factSetId;
        public string code, name, description, reportingCurrency;
        public readonly List<DimRec> dims = new List<DimRec>();
    }

    internal sealed class FactRec
    {
        public CubeRec cube;
        public int[] members;
        public double value;
        public string user;
        public long timestamp;
    }

    internal sealed class FormSetRec
    {
        public int id, supplementalDetailsScope;
        public string code, name;
        public bool allowComments;
        public DimRec targetDim;
        public readonly List<CubeRec> cubes = new List<CubeRec>();
        public readonly List<FormRec> forms = new List<FormRec>();
        public readonly List<CustomActionDTO> actions = new List<CustomActionDTO>();
    }

    internal sealed class FormRec
    {
        public int id, targetMemberId, templateId;
        public string code, name, state;
        public FormSetRec formSet;
        public List<string> reviewers = new List<string>();
        public bool dataLocked;
        public string checkoutUser;
        public DateTime? checkoutTime;
    }

    internal sealed class TemplateRec
    {
        public int id, formSetId, targetMemberId;
        public string name, description;
        public bool automaticAllocation;
    }

    internal sealed class ScheduleRec
    {
        public int id;
        public string code, name;
        public FormSetRec formSet;
        public CubeRec cube;
        public DimRec detailDim;
        public readonly List<SuppRow> rows = new List<SuppRow>();
    }

    internal sealed class SuppRow
    {
        public int id;
        public MemberRec detail;
        public int[] members;
        public double value;
        public string user;
        public long timestamp;
    }

    internal sealed class CommentRec
    {
        public int id, threadId, parentId, cubeId, formSetId;
        public int[] dimIds, memberIds;
        public string text, user;
        public long timestamp, modified;
    }

    /// <summary>An entity lock (lockForm): a form, or a form set's template in create mode.</summary>
    internal sealed class EntityLock
    {
        public int lockId, token, formTemplateId;
        public bool createMode;
        public string user, ticket;
        public string key { get { return keyOf(lockId, createMode); } }

        public static string keyOf(int lockId, bool createMode)
        {
            return (createMode ? "T" : "F") + lockId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
