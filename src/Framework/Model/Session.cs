using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.Service;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>The form the user works on: target dimension and member, form, form set, workflow and budget mode.</summary>
    public interface TargetProviderInterface
    {
        int getTargetDimension();
        int getTargetHierarchy(int dimensionId);
        int getTargetMember(int dimensionId, int hierarchyId);
        int[] getExcludedMembers(int dimensionId, int hierarchyId);
        int getFormId();
        int getFormSetId();
        int[] getWriteableAnalysisMembers(Cube cube);
        Constants.WorkflowMethod getWorkflowMethod(Member member);
        int getWritebackCurrency();
        int getWritebackCurrency(TupleHM[] crossing);
        Constants.BudgetMode getBudgetMode();
    }

    /// <summary>A copy of another book's target provider that a book borrows while it recalculates.</summary>
    public class TargetProviderOverrideInfo : TargetProviderInterface
    {
        private int _targetDimension, _formId, _formSetId, _writebackCurrency;
        private Constants.BudgetMode _budgetMode;
        private readonly Dictionary<int, int> _targetHierarchy = new Dictionary<int, int>();
        private readonly Dictionary<string, int> _targetMember = new Dictionary<string, int>();
        private readonly Dictionary<string, int[]> _excluded = new Dictionary<string, int[]>();
        private Constants.WorkflowMethod _workflow;
        private TargetProviderInterface _source;

        public static TargetProviderOverrideInfo getTargetProviderOverrideInfo(TargetProviderInterface tpi)
        {
            if (tpi == null) return null;
            var o = new TargetProviderOverrideInfo
            {
                _source = tpi,
                _targetDimension = tpi.getTargetDimension(),
                _formId = tpi.getFormId(),
                _formSetId = tpi.getFormSetId(),
                _writebackCurrency = tpi.getWritebackCurrency(),
                _budgetMode = tpi.getBudgetMode(),
                _workflow = tpi.getWorkflowMethod(null),
            };
            int h = tpi.getTargetHierarchy(o._targetDimension);
            o._targetHierarchy[o._targetDimension] = h;
            o._targetMember[o._targetDimension + "." + h] = tpi.getTargetMember(o._targetDimension, h);
            o._excluded[o._targetDimension + "." + h] = tpi.getExcludedMembers(o._targetDimension, h);
            return o;
        }

        public int getTargetDimension() { return _targetDimension; }
        public int getTargetHierarchy(int dimensionId) { return _targetHierarchy.TryGetValue(dimensionId, out int h) ? h : _source.getTargetHierarchy(dimensionId); }
        public int getTargetMember(int dimensionId, int hierarchyId) { return _targetMember.TryGetValue(dimensionId + "." + hierarchyId, out int m) ? m : _source.getTargetMember(dimensionId, hierarchyId); }
        public int[] getExcludedMembers(int dimensionId, int hierarchyId) { return _excluded.TryGetValue(dimensionId + "." + hierarchyId, out int[] e) ? e : _source.getExcludedMembers(dimensionId, hierarchyId); }
        public int getFormId() { return _formId; }
        public int getFormSetId() { return _formSetId; }
        public int[] getWriteableAnalysisMembers(Cube cube) { return _source.getWriteableAnalysisMembers(cube); }
        public Constants.WorkflowMethod getWorkflowMethod(Member member) { return member == null ? _workflow : _source.getWorkflowMethod(member); }
        public int getWritebackCurrency() { return _writebackCurrency; }
        public int getWritebackCurrency(TupleHM[] crossing) { return _source.getWritebackCurrency(crossing); }
        public Constants.BudgetMode getBudgetMode() { return _budgetMode; }
    }

    /// <summary>What a book offline works on instead of the server (the book with its local data).</summary>
    public interface OfflineInterface
    {
        OfflineData getOfflineData();
    }

    /// <summary>
    /// The ODCS answers a book works with offline, kept in its local data: given the server, it asks the server and
    /// keeps what it answers (the metadata of the cubes, the values of crossings); without, it answers from what was
    /// kept. Other requests need the server.
    /// </summary>
    public class LocalODCS : ODCSWebServiceInterface
    {
        private readonly OfflineData _data;
        private readonly ODCSWebServiceInterface _server;

        public LocalODCS(OfflineData data, ODCSWebServiceInterface server)
        {
            _data = data;
            _server = server;
        }

        private T kept<T>(string table, string key, Func<ODCSWebServiceInterface, T> ask) where T : class
        {
            if (_server == null) return _data.get(table, key).fromXML<T>();
            T answer = ask(_server);
            if (answer != null) _data.put(table, key, answer.toXML(false));
            return answer;
        }

        private ODCSWebServiceInterface server
        {
            get { if (_server == null) throw new InvalidOperationException("The workbook is offline."); return _server; }
        }

        /// <summary>Keeps the metadata of a cube: its dimensions, their hierarchies and their members.</summary>
        public void keepCube(string code, int[] locales)
        {
            VCubeDTO cube = (getCubes(new getCubesRequest { formSetId = -1, localeIdList = locales }) ?? new VCubeDTO[0]).FirstOrDefault(c => string.Equals(c.code, code, StringComparison.OrdinalIgnoreCase));
            if (cube == null) return;
            foreach (DimensionDTO dim in getDimensions(new getDimensionsRequest { vcubeId = cube.ID }) ?? new DimensionDTO[0])
                foreach (HierarchyDTO h in getHierarchies(new getHierarchiesRequest { dimensionId = dim.ID }) ?? new HierarchyDTO[0])
                    getMembersAsTree(new getMembersAsTreeRequest { hierarchyId = h.ID, localeIdList = locales });
        }

        public VCubeDTO[] getCubes(getCubesRequest request) { return kept("Cubes", request.formSetId.ToString(CultureInfo.InvariantCulture), s => s.getCubes(request)); }
        public DimensionDTO[] getDimensions(getDimensionsRequest request) { return kept("Dimensions", request.vcubeId.ToString(CultureInfo.InvariantCulture), s => s.getDimensions(request)); }
        public HierarchyDTO[] getHierarchies(getHierarchiesRequest request) { return kept("Hierarchies", request.dimensionId.ToString(CultureInfo.InvariantCulture), s => s.getHierarchies(request)); }

        public MemberDTO[] getMembersAsTree(getMembersAsTreeRequest request)
        {
            string key = request.hierarchyId + "/" + string.Join(",", request.rootMemberIds ?? new int[0]) + "/" + request.depth;
            return kept("Members", key, s => s.getMembersAsTree(request));
        }

        /// <summary>The values of the crossings (one by one as kept; a crossing not kept has none).</summary>
        public CellValueDTO[] getCellValues(getCellValuesRequest request)
        {
            CellValueDTO[] cells = _server != null ? _server.getCellValues(request) : new CellValueDTO[request.crossings.Length];
            for (int k = 0; k < request.crossings.Length && k < cells.Length; k++)
            {
                string key = valueKey(request.vcubeId, request.crossings[k]);
                if (_server == null) cells[k] = _data.get("Values", key).fromXML<CellValueDTO>();
                else if (cells[k] != null) _data.put("Values", key, cells[k].toXML(false));
            }
            return cells;
        }

        /// <summary>Where the value of a cube's crossing (member ids in the order of the cube's dimensions) is kept.</summary>
        public static string valueKey(int vcubeId, int[] crossing)
        {
            return vcubeId + ":" + string.Join(",", crossing);
        }

        public MemberDTO[] getMembers(getMembersRequest request) { return server.getMembers(request); }
        public WritebackResult writeCells(writeCellsRequest request) { return server.writeCells(request); }
        public getExchangeRateResponse getExchangeRate(getExchangeRateRequest request) { return server.getExchangeRate(request); }
        public CellProtectionRuleDTO[] getCellProtectionRules(getCellProtectionRulesRequest request) { return server.getCellProtectionRules(request); }
        public CellProtectionRuleDTO[] setCellProtectionRules(setCellProtectionRulesRequest request) { return server.setCellProtectionRules(request); }
        public void removeCellProtectionRules(removeCellProtectionRulesRequest request) { server.removeCellProtectionRules(request); }
    }

    /// <summary>Where a book's local (offline) data is kept: a hidden sheet or a file.</summary>
    public interface OfflineStorage
    {
        bool saveToOfflineStorage(DataSet data);
        bool retrieveFromOfflineStorage(DataSet data);
        bool offlineStorageExists();
        void destroy();
    }

    /// <summary>A book's local data (values written offline and the user's state) kept in an offline storage.</summary>
    public class OfflineData
    {
        public readonly string fileName;
        private readonly OfflineStorage _store;
        public readonly DataSet data;

        public OfflineData(string fileName, OfflineStorage store, bool create)
        {
            this.fileName = fileName;
            _store = store;
            data = new DataSet("LocalData");
            if (!create && store != null && store.offlineStorageExists()) store.retrieveFromOfflineStorage(data);
        }

        /// <summary>The table of the given name (made with string columns key and value when missing).</summary>
        public DataTable table(string name)
        {
            if (!data.Tables.Contains(name))
            {
                DataTable t = data.Tables.Add(name);
                t.Columns.Add("key", typeof(string));
                t.Columns.Add("value", typeof(string));
            }
            return data.Tables[name];
        }

        public void put(string tableName, string key, string value)
        {
            DataTable t = table(tableName);
            DataRow row = t.Rows.Cast<DataRow>().FirstOrDefault(r => (string)r["key"] == key);
            if (row == null) t.Rows.Add(key, value); else row["value"] = value;
        }

        public string get(string tableName, string key)
        {
            if (!data.Tables.Contains(tableName)) return null;
            DataRow row = data.Tables[tableName].Rows.Cast<DataRow>().FirstOrDefault(r => (string)r["key"] == key);
            return row == null ? null : (string)row["value"];
        }

        public bool save() { return _store != null && _store.saveToOfflineStorage(data); }

        public void destroy()
        {
            data.Clear();
            _store?.destroy();
        }
    }

    /// <summary>
    /// The logged-on session of a book: the user's target provider, the product state, locales, offline state and
    /// the server's services reached through the session of the shell's log-on ticket.
    /// </summary>
    public interface ServerProviderInterface : ServerServicesInterface
    {
        TargetProviderInterface getTPI();
        void setTPI(TargetProviderInterface tpi);
        void setTPOverrideInfo(TargetProviderOverrideInfo info);
        void setProductState(ProductState state);
        ProductState getProductState();
        bool isLoggedIn();
        void login(SAS.FM.Common.CommonServerProvider csp);
        void logout();
        string getUserId();
        int[] queryLocaleids(int lcid);
        void setLocaleids(int[] localeIds);
        int[] getLocaleids();
        SAS.FM.Common.CommonServerProvider getServerInfo();
        ProgressBarWrapperIterface getProgressBarWrapper();
        bool isOffline();
        void goOffline(OfflineInterface offline, bool checkedIn);
        void goOnline();
        OfflineInterface getOfflineInterface();
        void setOfflineInterface(OfflineInterface offline);
        void clearODCSCache();
        /// <summary>Reads a cube's metadata (dimensions, hierarchies, members) into it.</summary>
        void loadCubeMetadata(Cube cube);
    }

    public class ServerProvider : ServerProviderInterface
    {
        private SAS.FM.Common.CommonServerProvider _csp;
        private readonly bool _odcsLogEnabled;
        private readonly string _odcsLogFile;
        private readonly ProgressBarWrapperIterface _progress;
        private FMServerSession _session;
        private TargetProviderInterface _tpi;
        private TargetProviderOverrideInfo _override;
        private ProductState _state = ProductState.NO_SERVER;
        private int[] _localeIds;
        private bool _offline;
        private OfflineInterface _offlineInterface;
        private readonly Dictionary<string, Cube> _cubes = new Dictionary<string, Cube>(StringComparer.OrdinalIgnoreCase);
        private VCubeDTO[] _cubeList;

        public ServerProvider(SAS.FM.Common.CommonServerProvider serverInformation, bool odcsLogConfigExists, string odcsLogConfigFile, ProgressBarWrapperIterface progressBar)
        {
            _csp = serverInformation;
            _odcsLogEnabled = odcsLogConfigExists;
            _odcsLogFile = odcsLogConfigFile;
            _progress = progressBar;
        }

        private FMServerSession session
        {
            get
            {
                if (_session != null && !_session.isAlive()) _session = null;
                if (_session == null) throw new InvalidOperationException("Not logged on to the server.");
                return _session;
            }
        }

        /// <summary>Joins the session of the shell's log-on (its ticket); a session that has ended is opened again by ticket.</summary>
        public void login(SAS.FM.Common.CommonServerProvider csp)
        {
            // No connection given: the shell's current log-on (a log on after a log off has a new ticket); when the shell
            // is not logged on (Excel started by a batch job) it logs on again as its last user, or asks.
            if (csp == null && !SAS.FM.Common.Addin.Server().IsLoggedOn()) SAS.FM.Common.Addin.Excel.batchJobLogOn(null, null, null);
            if (csp == null) csp = SAS.FM.Common.Addin.Server().ServerInformation;
            if (csp != null) _csp = csp;
            if (_csp == null) throw new InvalidOperationException("No server connection to log on with.");
            string ticket = _csp.getOnlyTicketPortionOfTicketGrantingTicket();
            FMAuthenticationService auth = FMServer.Instance.getFMAuthenticationService();
            FMServerSession s = ticket == null ? null : auth.getSession(ticket);
            if (s == null)
            {
                var r = auth.logon(new LogonUser(new[] { LogonUser.AuthenticationType.SAS_SPNEGO }, _csp.getServiceRegistryURL(), ticket));
                s = auth.getSession(r.ticket);
            }
            _session = s;
            _offline = false;
            if (_state == ProductState.NO_SERVER) _state = ProductState.FUNCTIONAL;
            Global.DebugMessage("ServerProvider: logged on as " + s?.userId, Global.DebugMessageLevel.INFO);
        }

        public bool isLoggedIn() { return _session != null && _session.isAlive(); }

        /// <summary>Leaves the session (the shell's connection logs the session itself off).</summary>
        public void logout()
        {
            _session = null;
            _cubes.Clear();
            _cubeList = null;
            _state = ProductState.NO_SERVER;
        }

        public string getUserId() { return _session != null ? _session.userId : _csp?.getUserId(); }

        public int[] queryLocaleids(int lcid)
        {
            return _session != null ? _session.queryLocaleids(lcid) : new[] { lcid };
        }

        public void setLocaleids(int[] localeIds)
        {
            _localeIds = localeIds;
            _session?.setLocaleids(localeIds);
        }

        public int[] getLocaleids() { return _session != null ? _session.getLocaleids() : (_localeIds ?? new int[0]); }

        public SAS.FM.Common.CommonServerProvider getServerInfo() { return _csp; }

        public ProgressBarWrapperIterface getProgressBarWrapper() { return _progress; }

        public TargetProviderInterface getTPI() { return (TargetProviderInterface)_override ?? _tpi; }
        public void setTPI(TargetProviderInterface tpi) { _tpi = tpi; }
        public void setTPOverrideInfo(TargetProviderOverrideInfo info) { _override = info; }

        public void setProductState(ProductState state) { _state = state; }
        public ProductState getProductState() { return _state; }

        public bool isOffline() { return _offline; }

        /// <summary>The book works offline from now on (checked in: the form was checked in, the session is left).</summary>
        public void goOffline(OfflineInterface offline, bool checkedIn)
        {
            if (offline != null) _offlineInterface = offline;
            _offline = true;
            if (checkedIn) _session = null;
        }

        public void goOnline()
        {
            _offline = false;
            if (!isLoggedIn() && _csp != null) login(_csp);
        }

        public OfflineInterface getOfflineInterface() { return _offlineInterface; }
        public void setOfflineInterface(OfflineInterface offline) { _offlineInterface = offline; }

        /// <summary>Forgets the metadata read so far (cubes are read again).</summary>
        public void clearODCSCache()
        {
            _cubes.Clear();
            _cubeList = null;
        }

        public FMExcelServiceInterface getFMExcelService() { return session.getFMExcelService(); }
        /// <summary>The server's ODCS; offline, the answers kept in the book's local data.</summary>
        public ODCSWebServiceInterface getODCS()
        {
            OfflineData local = _offline ? _offlineInterface?.getOfflineData() : null;
            return local != null ? new LocalODCS(local, null) : session.getODCS();
        }
        public FMAuthenticationService getFMAuthenticationService() { return session.getFMAuthenticationService(); }

        /// <summary>The cubes of the server (for the user's form set when there is one).</summary>
        public VCubeDTO[] getCubeList()
        {
            if (_cubeList == null)
            {
                int formSetId = _tpi != null ? _tpi.getFormSetId() : -1;
                _cubeList = getODCS().getCubes(new getCubesRequest { formSetId = -1, localeIdList = getLocaleids() }) ?? new VCubeDTO[0];
            }
            return _cubeList;
        }

        /// <summary>A cube's metadata, read once per session.</summary>
        public Cube getCube(string code)
        {
            if (code == null) return null;
            if (!_cubes.TryGetValue(code, out Cube c)) { c = new Cube(code, this); _cubes[code] = c; }
            return c;
        }

        private static int roleId(string role)
        {
            switch ((role ?? string.Empty).ToUpperInvariant())
            {
                case "ACCOUNT": return DimensionTypeRoles.AccountRoleId;
                case "ANALYSIS": return DimensionTypeRoles.AnalysisRoleId;
                case "MEASURE": return DimensionTypeRoles.MeasureRoleId;
                case "ORGANIZATION": return DimensionTypeRoles.OrganizationRoleId;
                case "CURRENCY": return DimensionTypeRoles.CurrencyRoleId;
                case "SOURCE": return DimensionTypeRoles.SourceRoleId;
                case "RATE_TYPE": return DimensionTypeRoles.RateTypeRoleId;
                case "NON_FINANCIAL": return DimensionTypeRoles.NonFinancialRoleId;
                case "TIME": return DimensionTypeRoles.TimeRoleId;
                case "FREQUENCY": return DimensionTypeRoles.FrequencyRoleId;
                case "DETAIL": return DimensionTypeRoles.DetailRoleId;
                default: return 0;
            }
        }

        public void loadCubeMetadata(Cube cube)
        {
            if (cube == null) return;
            cube.serverProvider = this;
            ODCSWebServiceInterface odcs = getODCS();
            VCubeDTO dto = getCubeList().FirstOrDefault(c => string.Equals(c.code, cube.Code, StringComparison.OrdinalIgnoreCase));
            if (dto == null) throw new ArgumentException("The server has no model " + cube.Code + ".");
            cube.DTO = dto;
            cube.Id = dto.ID;
            cube.Code = dto.code;
            cube.Name = dto.name;
            cube.Description = dto.description;
            cube.writeableFactSetID = dto.writeableFactSetID;
            cube.reportingCurrencyCode = dto.reportingCurrencyCode;
            int[] locales = getLocaleids();
            foreach (DimensionDTO dim in odcs.getDimensions(new getDimensionsRequest { vcubeId = dto.ID }) ?? new DimensionDTO[0])
            {
                int role = roleId(dim.role);
                Dictionary<int, Member> members = new Dictionary<int, Member>();
                foreach (HierarchyDTO hd in odcs.getHierarchies(new getHierarchiesRequest { dimensionId = dim.ID }) ?? new HierarchyDTO[0])
                {
                    Hierarchy h = new Hierarchy(hd.ID, hd.code, hd.name, hd.description, dim, role) { isDefault = hd.isDefault, hierarchyDTO = hd };
                    foreach (MemberDTO md in odcs.getMembersAsTree(new getMembersAsTreeRequest { hierarchyId = hd.ID, localeIdList = locales }) ?? new MemberDTO[0])
                    {
                        if (!members.TryGetValue(md.ID, out Member m))
                        {
                            m = role == DimensionTypeRoles.AccountRoleId
                                ? new AccountMember(md.ID, md.code, md.name, md.description, dim, md.accountType)
                                : new Member(md.ID, md.code, md.name, md.description, dim);
                            m.DTO = md;
                            foreach (MemberPropertyDTO p in md.properties ?? new MemberPropertyDTO[0]) if (p?.name != null) m.properties[p.name] = p.value;
                            members[md.ID] = m;
                        }
                        Member parent = md.parentId >= 0 && members.TryGetValue(md.parentId, out Member pm) ? pm : null;
                        h.addMember(m, parent);
                    }
                    cube.addHierarchy(h, hd.ID == dim.defaultHierarchyId || (dim.defaultHierarchyId == 0 && hd.isDefault));
                }
            }
        }
    }

    /// <summary>The connection a client state asks about (the shell's ServerConnection).</summary>
    public interface SolutionsConnectionInterface
    {
        bool isLoggedOn();
        void setLoggedOnDisableMenus(bool disable);
        bool getLoggedOnDisableMenus();
        SAS.FM.Common.ServerConnection.TrustRating getTrustLevel();
    }

    /// <summary>The base of a client state: the connection it reads (SCI).</summary>
    public class SolutionsClientState
    {
        protected SolutionsConnectionInterface SCI;

        public SolutionsClientState(SolutionsConnectionInterface sci) { SCI = sci; }
    }

    /// <summary>
    /// The user of a workbook and the form it is for (kept as XML in the workbook's hidden sheet): the budget (form,
    /// form set, template, target member, workflow and budget mode), the protection and visibility map modes, the
    /// named values. As target provider it tells the session the form's target.
    /// </summary>
    [XmlRoot("User")]
    public class User : TargetProviderInterface, ConversionInterface
    {
        public class Budget
        {
            [XmlAttribute] public int formId = -1;
            [XmlAttribute] public int formSetId = -1;
            [XmlAttribute] public int formTemplateId = -1;
            [XmlAttribute] public string formSetName;
            [XmlAttribute] public int targetDimensionId;
            [XmlAttribute] public int targetHierarchyId;
            [XmlAttribute] public int targetMemberId;
            [XmlAttribute] public string publishPath;
            /// <summary>"create" (a new form or template) or "modify".</summary>
            [XmlAttribute] public string mode = "modify";
            /// <summary>The workflow method by name (Constants.WorkflowMethod).</summary>
            [XmlAttribute] public string workflowMethod = "NONE";
            [XmlAttribute] public Constants.BudgetMode budgetMode;
            public int[] excludedMemberIds;
            /// <summary>Models whose target data is locked (submitted).</summary>
            public int[] lockedVCubeIds;
            /// <summary>Members of the analysis dimension the user may write (empty: all).</summary>
            public int[] writeableAnalysisMemberIds;

            public bool isModeCreate() { return string.Equals(mode, "create", StringComparison.OrdinalIgnoreCase); }
            public Constants.WorkflowMethod getWorkflowMethod()
            {
                return Enum.TryParse(workflowMethod, true, out Constants.WorkflowMethod wm) ? wm : Constants.WorkflowMethod.NONE;
            }

            /// <summary>The workflow method for a member of the target (the form's for every member).</summary>
            public Constants.WorkflowMethod getWorkflowMethod(Member member) { return getWorkflowMethod(); }
            public Constants.BudgetMode getBudgetMode() { return budgetMode; }
        }

        /// <summary>The state of the protection or visibility map editing ("create" while rules are defined).</summary>
        public class MapState
        {
            [XmlAttribute] public string mode = string.Empty;
        }

        [XmlAttribute] public string userId;
        [XmlAttribute] public bool readOnly;
        /// <summary>Who has the form locked (empty when nobody else).</summary>
        [XmlAttribute] public string lockName = string.Empty;
        [XmlAttribute] public int writebackCurrency;
        [XmlAttribute] public int formTemplateId = -1;
        [XmlAttribute] public int fileVersion = Constants.XML_Book_Version;
        public Budget budget = new Budget();
        public MapState protectionMap = new MapState();
        public MapState visibilityMap = new MapState();
        public NamedValue[] namedValues = new NamedValue[0];

        public string toXML(bool indent) { return Extensions.toXML(this, indent); }

        public int getFileVersion() { return fileVersion; }

        /// <summary>Users of older books keep their content; the version is brought up to date.</summary>
        public void convertFromVersion(int oldVersion) { fileVersion = Constants.XML_Book_Version; }
        public int getCodeVersion() { return Constants.XML_Book_Version; }

        public bool isTargetVCubeLocked(Cube cube)
        {
            return cube != null && budget?.lockedVCubeIds != null && budget.lockedVCubeIds.Contains(cube.Id);
        }

        /// <summary>Keeps the user in the book's local data (offline work); false with a message when it cannot.</summary>
        public bool saveLocalState(OfflineData ofld, ServerProviderInterface spi, out string errorText)
        {
            errorText = null;
            if (ofld == null) { errorText = "The workbook has no local data store."; return false; }
            try
            {
                ofld.put("State", "User", toXML(false));
                if (spi != null) ofld.put("State", "UserId", spi.getUserId());
                return ofld.save();
            }
            catch (Exception ex)
            {
                Global.TraceException(ex, "User.saveLocalState", Global.DebugMessageLevel.ERROR);
                errorText = ex.Message;
                return false;
            }
        }

        // ---- TargetProviderInterface
        public int getTargetDimension() { return budget?.targetDimensionId ?? 0; }
        public int getTargetHierarchy(int dimensionId) { return dimensionId == getTargetDimension() ? budget.targetHierarchyId : 0; }
        public int getTargetMember(int dimensionId, int hierarchyId) { return dimensionId == getTargetDimension() ? budget.targetMemberId : 0; }
        public int[] getExcludedMembers(int dimensionId, int hierarchyId)
        {
            return dimensionId == getTargetDimension() && budget?.excludedMemberIds != null ? budget.excludedMemberIds : new int[0];
        }
        public int getFormId() { return budget?.formId ?? -1; }
        public int getFormSetId() { return budget?.formSetId ?? -1; }
        public int[] getWriteableAnalysisMembers(Cube cube) { return budget?.writeableAnalysisMemberIds ?? new int[0]; }
        public Constants.WorkflowMethod getWorkflowMethod(Member member) { return budget != null ? budget.getWorkflowMethod(member) : Constants.WorkflowMethod.NONE; }
        public int getWritebackCurrency() { return writebackCurrency; }

        /// <summary>The currency of the crossing when it names one, else the user's write-back currency.</summary>
        public int getWritebackCurrency(TupleHM[] crossing)
        {
            TupleHM c = crossing?.FirstOrDefault(t => t?.hierarchy != null && t.hierarchy.dimensionTypeRole == DimensionTypeRoles.CurrencyRoleId);
            return c?.member != null ? Math.Abs(c.member.Id) : writebackCurrency;
        }

        public Constants.BudgetMode getBudgetMode() { return budget?.budgetMode ?? Constants.BudgetMode.FORM; }
    }

    /// <summary>
    /// Metadata the workbook keeps so that it opens without asking the server again: per key (cube code, locale) the
    /// time it was kept. scrub drops what another session or locale made.
    /// </summary>
    [XmlRoot("CacheMetadata")]
    public class CacheMetadata
    {
        public class Entry
        {
            [XmlAttribute] public string key;
            [XmlAttribute] public string user;
            [XmlAttribute] public string locales;
            [XmlAttribute] public long time;
        }

        public Entry[] entries = new Entry[0];

        public string toXML(bool indent) { return Extensions.toXML(this, indent); }

        private static string locales(ServerProviderInterface spi) { return string.Join(",", spi?.getLocaleids() ?? new int[0]); }

        /// <summary>Notes the cubes the session has read.</summary>
        public void save(ServerProviderInterface spi)
        {
            if (spi == null) return;
            List<Entry> list = (entries ?? new Entry[0]).ToList();
            if (spi is ServerProvider sp && sp.isLoggedIn() && !sp.isOffline())
            {
                foreach (VCubeDTO c in sp.getCubeList())
                {
                    list.RemoveAll(e => e.key == c.code);
                    list.Add(new Entry { key = c.code, user = spi.getUserId(), locales = locales(spi), time = DateTime.UtcNow.Ticks });
                }
            }
            entries = list.ToArray();
        }

        /// <summary>Forgets everything kept, here and in the session.</summary>
        public void empty(ServerProviderInterface spi)
        {
            entries = new Entry[0];
            spi?.clearODCSCache();
        }

        /// <summary>Drops entries of another user or other locales than the session's.</summary>
        public void scrub(ServerProvider sp)
        {
            if (entries == null || sp == null) { entries = entries ?? new Entry[0]; return; }
            string user = sp.getUserId(), loc = locales(sp);
            entries = entries.Where(e => e.user == user && e.locales == loc).ToArray();
        }
    }

    /// <summary>The settings of a batch publish of a workbook (embedded in it or in a settings file).</summary>
    [XmlRoot("BatchPublish")]
    public class BatchPublish
    {
        [XmlAttribute] public string reportName;
        [XmlAttribute] public string description;
        /// <summary>Where on the server the report goes (content path).</summary>
        [XmlAttribute] public string contentPath;
        [XmlAttribute] public string fileName;
        /// <summary>The document type published (xls, pdf, htm...).</summary>
        [XmlAttribute] public string documentType;
        [XmlAttribute] public bool overwrite = true;
        /// <summary>Slicer choices to publish with: one publish per set (dimension=member codes).</summary>
        public string[] slicerSets = new string[0];

        public string toXML(bool indent) { return Extensions.toXML(this, indent); }
    }
}
