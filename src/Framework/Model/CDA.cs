// Client framework, model: CDA (cell data access) worksheet functions. A CDA query collects the
// arguments of many CDA formulas of a sheet (addCDAQuery), gets their values from the server in one go
// (execute) and answers each formula from its results (getCDAQuery). CDA.* answer one formula directly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Excel = Microsoft.Office.Interop.Excel;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>The direct (uncached) CDA functions; their results are kept in the book's CDA table.</summary>
    public static class CDA
    {
        public static double CDAGet(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA)
        {
            // CDAGet gives double.NaN whenever direct returns something other than a double. That
            // happens for empty arguments, arguments that do not resolve, and server calls that
            // throw.
            return toDouble(direct(new CDAGetQuery(sp, book, htCDA), "Get", parms, htCDA));
        }

        /// <summary>
        /// The text functions give an empty string instead of null, so a formula that cannot be
        /// answered shows an empty cell.
        /// </summary>
        public static string CDAName(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA)
        {
            return toText(direct(new CDANameQuery(sp, book, htCDA), "Name", parms, htCDA));
        }

        public static string CDADesc(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA)
        {
            return toText(direct(new CDADescQuery(sp, book, htCDA), "Desc", parms, htCDA));
        }

        public static string CDAProperty(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA)
        {
            return toText(direct(new CDAPropertyQuery(sp, book, htCDA), "Property", parms, htCDA));
        }

        public static double CDARate(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA)
        {
            return toDouble(direct(new CDARateQuery(sp, book, htCDA), "Rate", parms, htCDA));
        }

        public static double CDAXRate(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA)
        {
            return toDouble(direct(new CDAXRateQuery(sp, book, htCDA), "XRate", parms, htCDA));
        }

        public static double CDACXRate(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA)
        {
            return toDouble(direct(new CDACXRateQuery(sp, book, htCDA), "CXRate", parms, htCDA));
        }

        /// <summary>
        /// reportID is passed on to CDACommentQuery, which sends it as the form set id only when it
        /// is below -1.
        /// </summary>
        public static string CDAComment(string[] parms, ServerProviderInterface sp, CubeProviderInterface book, Hashtable htCDA, int reportID)
        {
            return toText(direct(new CDACommentQuery(sp, book, htCDA, reportID), "Comment", parms, htCDA));
        }

        /// <summary>
        /// Answers one formula with a query object made for this call. It looks in htCDA first,
        /// then adds the arguments. If the first add fails, it loads the missing members once and
        /// adds again. Then it executes and reads the result.
        /// </summary>
        private static object direct(CDABaseQuery q, string function, string[] parms, Hashtable htCDA)
        {
            // Empty or null arguments return null before any key is built or any lookup is made.
            if (parms == null || parms.Length == 0)
                return null;
            // The function name is part of the key, so CDAName and CDADesc with the same arguments
            // keep separate entries. createKey makes the rest ignore case and outer spaces: "
            // sales " and "SALES" share one entry.
            string key = function + Constants.Key_Separator + CDABaseQuery.createKey(parms);
            // A cached value is returned as it is, even NaN or an empty string, so the server is
            // not asked again while the table holds it.
            if (htCDA != null && htCDA.ContainsKey(key))
                return htCDA[key];
            object value = null;
            try
            {
                CDABaseQuery.MissingMembersInformation missing;
                // Members are fetched only when the first add fails and reports a hierarchy with
                // at least one code. An unknown cube or dimension reports nothing usable, so
                // execute then runs with nothing pending and the result is null.
                if (!q.addCDAQuery(parms, true, out missing) && missing != null && missing.isValid())
                {
                    CDABaseQuery.MissingMembersFetcher mmf = new CDABaseQuery.MissingMembersFetcher();
                    mmf.add(missing);
                    mmf.fetch();
                    // This second add does not report missing members. If the fetched members
                    // still do not resolve, nothing is pending, execute returns at once and
                    // getCDAQuery gives null.
                    q.addCDAQuery(parms);
                }
                q.execute();
                // getCDAQuery builds the same createKey as addCDAQuery, so it finds the value this
                // execute stored for these arguments.
                value = q.getCDAQuery(parms);
            }
            catch (Exception e)
            {
                // This catches exceptions from resolving, from fetching members and from the
                // server request. The failure is traced and null is returned without being cached.
                Global.TraceException(e, "CDA " + function + " failed.");
                return null;
            }
            // Null is never stored, so a formula that failed is tried again on its next call. NaN
            // and empty strings are stored.
            if (htCDA != null && value != null)
                htCDA[key] = value;
            return value;
        }

        private static double toDouble(object o)
        {
            // Only a boxed double passes through; strings and null give NaN.
            return o is double ? (double)o : double.NaN;
        }

        private static string toText(object o)
        {
            // Null and anything that is not a string give "".
            return o as string ?? "";
        }
    }

    /// <summary>
    /// The shared part of the CDA queries: the arguments waiting to be executed and the results by argument
    /// key. Subclasses resolve their arguments and fetch their values.
    /// </summary>
    public abstract class CDABaseQuery
    {
        /// <summary>
        /// Static timer around createKey, shared by every query instance; while it is null, nothing
        /// is timed.
        /// </summary>
        public static PerfTimer ptCreateKey;

        /// <summary>Members a CDA formula names that the client's metadata does not have yet.</summary>
        public class MissingMembersInformation
        {
            /// <summary>
            /// The hierarchy the codes below belong to; a null hierarchy makes the information
            /// invalid.
            /// </summary>
            public Hierarchy hierarchy;
            /// <summary>
            /// Member codes as written in the formula, trimmed by missingMember.
            /// </summary>
            public List<string> memberCodes = new List<string>();

            public bool isValid()
            {
                // Needs both a hierarchy and at least one code. missingMember with an empty code
                // gives an invalid instance, which add and direct ignore.
                return hierarchy != null && memberCodes.Count > 0;
            }
        }

        /// <summary>Gathers missing members of many formulas and loads them from the server in one request per hierarchy.</summary>
        public class MissingMembersFetcher
        {
            /// <summary>
            /// One code set per hierarchy, so a code named by several formulas is requested only
            /// once.
            /// </summary>
            private readonly Dictionary<Hierarchy, HashSet<string>> _missing = new Dictionary<Hierarchy, HashSet<string>>();

            public MissingMembersFetcher()
            {
            }

            public void add(MissingMembersInformation info)
            {
                // Null or invalid information is dropped without notice.
                if (info == null || !info.isValid())
                    return;
                HashSet<string> codes;
                if (!_missing.TryGetValue(info.hierarchy, out codes))
                    _missing[info.hierarchy] = codes = new HashSet<string>();
                foreach (string c in info.memberCodes)
                    codes.Add(c);
            }

            /// <summary>Asks the server for the members by code and adds those it knows to their hierarchies.</summary>
            public void fetch()
            {
                foreach (KeyValuePair<Hierarchy, HashSet<string>> kvp in _missing)
                {
                    Hierarchy h = kvp.Key;
                    // A hierarchy whose cube has no server provider is skipped; its codes are
                    // still discarded by the clear at the end.
                    ServerProviderInterface sp = h.cube != null ? h.cube.serverProvider : null;
                    if (sp == null)
                        continue;
                    // The request names the hierarchy by its dimension type id and its own id,
                    // together with every code collected for it.
                    getMembersRequest req = new getMembersRequest();
                    req.dimensionId = h.dimensionTypeId;
                    req.hierarchyId = h.Id;
                    req.memberCodes = kvp.Value.ToArray();
                    MemberDTO[] members;
                    try
                    {
                        // A failing request is traced and only its hierarchy is skipped; the
                        // remaining hierarchies are still fetched.
                        members = sp.getODCS().getMembers(req);
                    }
                    catch (Exception e)
                    {
                        Global.TraceException(e, "Fetching CDA members failed.");
                        continue;
                    }
                    if (members == null)
                        continue;
                    // Members are added in ascending level. The parent lookup below only finds
                    // members that are already in the hierarchy, including ones added earlier in
                    // this loop.
                    foreach (MemberDTO dto in members.OrderBy(m => m.level))
                    {
                        // A member that is already known, for example loaded for another formula
                        // in between, is not added twice.
                        if (h.getMember(dto.ID) != null)
                            continue;
                        // A DTO with an account type becomes an AccountMember; every other DTO
                        // becomes a plain Member.
                        Member m = dto.accountType != null
                            ? new AccountMember(dto.ID, dto.code, dto.name, dto.description, h.dimensionDTO, dto.accountType)
                            : new Member(dto.ID, dto.code, dto.name, dto.description, h.dimensionDTO);
                        if (dto.properties != null)
                        {
                            foreach (MemberPropertyDTO p in dto.properties)
                                m.properties[p.name] = p.value;
                        }
                        // When parentId is 0 or below, or the parent is not found, the member is
                        // added with a null parent.
                        h.addMember(m, dto.parentId > 0 ? h.getMember(dto.parentId) : null);
                    }
                }
                // The set is emptied after every pass, including hierarchies that were skipped or
                // failed. A second fetch therefore sends nothing unless add is called again.
                _missing.Clear();
            }
        }

        /// <summary>
        /// The providers are kept as given and either may be null. In that case getCube gives null
        /// and formSetId gives -1.
        /// </summary>
        protected readonly ServerProviderInterface serverProvider;
        protected readonly CubeProviderInterface cubeProvider;
        protected readonly Hashtable htCDA;
        /// <summary>Results by argument key: double or string, or null when the arguments name nothing.</summary>
        protected readonly Dictionary<string, object> results = new Dictionary<string, object>();
        /// <summary>Arguments added since the last execute, by key.</summary>
        protected readonly Dictionary<string, string[]> pending = new Dictionary<string, string[]>();

        protected CDABaseQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA)
        {
            serverProvider = sp;
            cubeProvider = cp;
            this.htCDA = htCDA;
        }

        /// <summary>The key of a formula's arguments (case does not matter).</summary>
        public static string createKey(string[] parms)
        {
            // The timer runs only when ptCreateKey has been set.
            if (ptCreateKey != null)
                ptCreateKey.start();
            string key = string.Join("\u0001", parms.Select(p => (p ?? "").Trim().ToUpperInvariant()).ToArray());
            if (ptCreateKey != null)
                ptCreateKey.end();
            return key;
        }

        /// <summary>
        /// Short form for callers that do not need to know which members are missing.
        /// </summary>
        public bool addCDAQuery(string[] parms)
        {
            MissingMembersInformation missing;
            return addCDAQuery(parms, false, out missing);
        }

        /// <summary>
        /// Adds a formula's arguments to the next execute. False when they cannot be resolved; then, if asked,
        /// missing tells which members the client lacks.
        /// </summary>
        public bool addCDAQuery(string[] parms, bool reportMissing, out MissingMembersInformation missing)
        {
            missing = null;
            // A null or empty array, or any null argument, is refused without missing information
            // and before a key is built.
            if (parms == null || parms.Length == 0 || parms.Any(p => p == null))
                return false;
            string key = createKey(parms);
            // Arguments that are already answered or waiting are accepted without resolving them
            // again. A result from an earlier execute stays until reset, so it is never refetched
            // by this instance.
            if (results.ContainsKey(key) || pending.ContainsKey(key))
                return true;
            MissingMembersInformation m;
            // validate is the subclass's check against the client's metadata. The shown subclasses
            // make no server call there.
            if (!validate(parms, out m))
            {
                if (reportMissing)
                    missing = m;
                return false;
            }
            // The caller's array itself is stored; fetch resolves these same strings later.
            pending[key] = parms;
            return true;
        }

        /// <summary>The result of a formula whose arguments were executed; null when not there.</summary>
        public object getCDAQuery(string[] parms)
        {
            // Arguments that were never executed or were refused give null, and so does a stored
            // null result.
            if (parms == null)
                return null;
            object o;
            return results.TryGetValue(createKey(parms), out o) ? o : null;
        }

        /// <summary>Gets the values of every pending formula from the server.</summary>
        public void execute()
        {
            if (pending.Count == 0)
                return;
            // The pending set is copied and cleared before fetch. Arguments added during fetch
            // wait for the next execute, and an exception thrown by fetch drops this batch instead
            // of leaving it pending.
            Dictionary<string, string[]> batch = new Dictionary<string, string[]>(pending);
            pending.Clear();
            fetch(batch);
        }

        /// <summary>
        /// Forgets results and pending arguments. Subclass state such as the CDAGet signature table
        /// is not cleared.
        /// </summary>
        public void reset()
        {
            results.Clear();
            pending.Clear();
        }

        /// <summary>Whether the arguments resolve against the client's metadata.</summary>
        protected abstract bool validate(string[] parms, out MissingMembersInformation missing);

        /// <summary>Fills results for the given formulas (key to arguments).</summary>
        protected abstract void fetch(Dictionary<string, string[]> batch);

        // ---- helpers for the subclasses ----

        protected Cube getCube(string code)
        {
            // A null or empty code, or a missing cube provider, gives null; otherwise the trimmed
            // code goes to the provider.
            return cubeProvider == null || string.IsNullOrEmpty(code) ? null : cubeProvider.getCube(code.Trim());
        }

        /// <summary>The hierarchy of a cube named by a dimension code (or name); the client frequency code means the server's.</summary>
        protected static Hierarchy findHierarchy(Cube cube, string dimension)
        {
            if (cube == null || cube.hierarchies == null || string.IsNullOrEmpty(dimension))
                return null;
            string d = dimension.Trim();
            // Formulas may name the frequency dimension by its client code; it is looked up under
            // the server's code.
            if (string.Equals(d, Constants.Frequency_Dimension_Code_Client, StringComparison.OrdinalIgnoreCase))
                d = Constants.Frequency_Dimension_Code_Server;
            // First pass, by code: a code match on any hierarchy wins over a name match on a
            // hierarchy earlier in the list.
            foreach (Hierarchy h in cube.hierarchies)
            {
                if (string.Equals(h.dimensionTypeCode, d, StringComparison.OrdinalIgnoreCase) || string.Equals(h.Code, d, StringComparison.OrdinalIgnoreCase))
                    return h;
            }
            // Second pass, by name, runs only when no code matched.
            foreach (Hierarchy h in cube.hierarchies)
            {
                if (string.Equals(h.dimensionTypeName, d, StringComparison.OrdinalIgnoreCase) || string.Equals(h.Name, d, StringComparison.OrdinalIgnoreCase))
                    return h;
            }
            return null;
        }

        protected static Member findMember(Hierarchy h, string code)
        {
            if (h == null || string.IsNullOrEmpty(code))
                return null;
            // Tries an exact lookup of the trimmed code first, then a case-insensitive scan of
            // getMembers. For example, "acc100" is found as "ACC100" through the scan.
            return h.getMember(code.Trim()) ?? h.getMembers(true, false).FirstOrDefault(m => string.Equals(m.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Describes one missing code; with a null hierarchy or an empty code the result is
        /// invalid.
        /// </summary>
        protected static MissingMembersInformation missingMember(Hierarchy h, string code)
        {
            MissingMembersInformation m = new MissingMembersInformation();
            m.hierarchy = h;
            if (h != null && !string.IsNullOrEmpty(code))
                m.memberCodes.Add(code.Trim());
            return m;
        }

        /// <summary>
        /// The full crossing of a cube for dimension/member pairs from parms[start] on: the named members, and the
        /// read default for every other dimension. Null (with what is missing) when a name does not resolve.
        /// </summary>
        protected static TupleHM[] resolveCrossing(Cube cube, string[] parms, int start, out MissingMembersInformation missing)
        {
            missing = null;
            if (cube == null || cube.hierarchies == null)
                return null;
            // Named members by hierarchy; if a dimension is named twice, the last pair wins.
            Dictionary<Hierarchy, Member> chosen = new Dictionary<Hierarchy, Member>();
            // Reads pairs from start onward; with an odd count the last argument has no partner
            // and is ignored. For example, start 1 with 6 arguments reads pairs (1,2) and (3,4)
            // and skips 5.
            for (int i = start; i + 1 < parms.Length; i += 2)
            {
                // A pair with both parts empty, as left by blank optional Excel arguments, is
                // skipped.
                if (string.IsNullOrEmpty(parms[i]) && string.IsNullOrEmpty(parms[i + 1]))
                    continue;
                Hierarchy h = findHierarchy(cube, parms[i]);
                // Unknown dimension: the result is null and missing stays null, so nothing is
                // fetched for it.
                if (h == null)
                    return null;
                Member m = findMember(h, parms[i + 1]);
                if (m == null)
                {
                    // Unknown member: missing names its hierarchy and code, so direct can load the
                    // member and retry.
                    missing = missingMember(h, parms[i + 1]);
                    return null;
                }
                chosen[h] = m;
            }
            List<TupleHM> tuples = new List<TupleHM>();
            // Builds one tuple per hierarchy of the cube, in the cube's order, which CDAGetQuery
            // relies on when it lines member ids up with dimension ids. For example, a cube with
            // Account, Time and Analysis hierarchies and the pair ("Account","4000") gives member
            // 4000, then the read defaults of Time and Analysis.
            foreach (Hierarchy h in cube.hierarchies)
            {
                Member m;
                if (!chosen.TryGetValue(h, out m))
                    m = h.getReadDefault();
                // A hierarchy with neither a named member nor a read default leaves the whole
                // crossing unresolved, again without missing information.
                if (m == null)
                    return null;
                tuples.Add(new TupleHM(m, h, ""));
            }
            return tuples.ToArray();
        }

        protected int formSetId()
        {
            // Gives -1 when there is no server provider or it has no target provider.
            TargetProviderInterface tpi = serverProvider == null ? null : serverProvider.getTPI();
            return tpi != null ? tpi.getFormSetId() : -1;
        }
    }

    /// <summary>CDAGet: the value of a cube at a crossing (cube, then dimension/member pairs).</summary>
    public class CDAGetQuery : CDABaseQuery
    {
        /// <summary>
        /// Optional static timers for steps of CDAGetQuery. Each use checks for null, so nothing is
        /// timed unless a timer is set.
        /// </summary>
        public static PerfTimer ptAddQueryBaseAddQuery;
        public static PerfTimer ptAddQueryGetCube;
        public static PerfTimer ptAddQueryGetHierarchies;
        public static PerfTimer ptAddQueryGetIDs;
        public static PerfTimer ptAddQueryGenerateTupleSignature;
        public static PerfTimer ptAddQueryAddCDAGetToCubeQuery;
        public static PerfTimer ptAddQueryCreateKey;

        /// <summary>Values of the last executes by crossing signature, so other spellings of a crossing find them.</summary>
        private readonly Dictionary<string, double> _bySignature = new Dictionary<string, double>();

        public CDAGetQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        /// <summary>
        /// Resolves when parms[0] names a cube and the pairs from parms[1] give a full crossing. An
        /// unknown cube reports no missing members.
        /// </summary>
        protected override bool validate(string[] parms, out MissingMembersInformation missing)
        {
            missing = null;
            time(ptAddQueryGetCube, true);
            Cube cube = getCube(parms[0]);
            time(ptAddQueryGetCube, false);
            if (cube == null)
                return false;
            time(ptAddQueryGetIDs, true);
            TupleHM[] tuples = resolveCrossing(cube, parms, 1, out missing);
            time(ptAddQueryGetIDs, false);
            return tuples != null;
        }

        /// <summary>
        /// Resolves every argument set again, groups the crossings by cube and sends one
        /// getCellValues request per cube.
        /// </summary>
        protected override void fetch(Dictionary<string, string[]> batch)
        {
            // one request per cube, over all its dimensions
            Dictionary<Cube, List<KeyValuePair<string, TupleHM[]>>> byCube = new Dictionary<Cube, List<KeyValuePair<string, TupleHM[]>>>();
            foreach (KeyValuePair<string, string[]> kvp in batch)
            {
                Cube cube = getCube(kvp.Value[0]);
                MissingMembersInformation missing;
                TupleHM[] tuples = resolveCrossing(cube, kvp.Value, 1, out missing);
                if (tuples == null)
                {
                    // Arguments that no longer resolve get NaN, which direct caches like any other
                    // value.
                    results[kvp.Key] = double.NaN;
                    continue;
                }
                List<KeyValuePair<string, TupleHM[]>> list;
                if (!byCube.TryGetValue(cube, out list))
                    byCube[cube] = list = new List<KeyValuePair<string, TupleHM[]>>();
                list.Add(new KeyValuePair<string, TupleHM[]>(kvp.Key, tuples));
            }
            foreach (KeyValuePair<Cube, List<KeyValuePair<string, TupleHM[]>>> kvp in byCube)
            {
                Cube cube = kvp.Key;
                getCellValuesRequest req = new getCellValuesRequest();
                req.vcubeId = cube.Id;
                req.formSetId = formSetId();
                // Dimension and hierarchy ids follow cube.hierarchies, the same order
                // resolveCrossing used for each crossing's members. Position k of every crossing
                // therefore belongs to dimension k.
                req.dimensionIds = cube.hierarchies.Select(h => h.dimensionTypeId).ToArray();
                req.hierarchyIds = cube.hierarchies.Select(h => h.Id).ToArray();
                req.crossings = kvp.Value.Select(e => e.Value.Select(t => t.member.Id).ToArray()).ToArray();
                // This call is not in a try block. If it throws, this cube and later cubes get no
                // results, and the exception reaches the caller of execute; direct catches it.
                CellValueDTO[] values = serverProvider.getODCS().getCellValues(req);
                // Values are matched to crossings by position: the i-th value answers the i-th
                // crossing in the list.
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    double v = double.NaN;
                    // A missing entry, or a short or null array, gives NaN. An entry without data,
                    // or with a NaN value, gives 0.0; for example, hasData false with value 12
                    // still gives 0.
                    if (values != null && i < values.Length && values[i] != null)
                        v = values[i].hasData && !double.IsNaN(values[i].value) ? values[i].value : 0.0;
                    results[kvp.Value[i].Key] = v;
                    // The value is also stored under the crossing's signature, so another spelling
                    // of the same crossing can find it later.
                    _bySignature[signature(cube, kvp.Value[i].Value)] = v;
                }
            }
        }

        /// <summary>
        /// The value of a crossing that earlier executes fetched under other arguments (another order of the
        /// dimensions, defaults spelt out); null when none did.
        /// </summary>
        public object getFailedKeyValueFromCache(string[] parms)
        {
            // Resolves against the metadata as it is now and looks up the signature. Only values
            // fetched by this instance can be found.
            if (parms == null || parms.Length == 0)
                return null;
            Cube cube = getCube(parms[0]);
            if (cube == null)
                return null;
            MissingMembersInformation missing;
            TupleHM[] tuples = resolveCrossing(cube, parms, 1, out missing);
            if (tuples == null)
                return null;
            double v;
            // Returns a boxed double or null, the same result types getCDAQuery gives.
            return _bySignature.TryGetValue(signature(cube, tuples), out v) ? (object)v : null;
        }

        /// <summary>
        /// Builds the cube id followed by dimension=member pairs sorted by dimension type id. For
        /// example, cube 7 with dimension 3 at member 40 and dimension 1 at member 12 gives
        /// "7:1=12,3=40", whatever order the formula named them in.
        /// </summary>
        private static string signature(Cube cube, TupleHM[] tuples)
        {
            if (ptAddQueryGenerateTupleSignature != null)
                ptAddQueryGenerateTupleSignature.start();
            string s = cube.Id + ":" + string.Join(",", tuples.OrderBy(t => t.hierarchy.dimensionTypeId)
                .Select(t => t.hierarchy.dimensionTypeId + "=" + t.member.Id).ToArray());
            if (ptAddQueryGenerateTupleSignature != null)
                ptAddQueryGenerateTupleSignature.end();
            return s;
        }

        /// <summary>
        /// Starts or ends the timer; a null timer is ignored.
        /// </summary>
        private static void time(PerfTimer pt, bool start)
        {
            if (pt == null)
                return;
            if (start)
                pt.start();
            else
                pt.end();
        }
    }

    /// <summary>The queries that answer from a member of a model (model, dimension, member[, property]).</summary>
    public abstract class CDAMemberQuery : CDABaseQuery
    {
        protected CDAMemberQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        /// <summary>
        /// Reads parms[0] as the cube, parms[1] as the dimension and parms[2] as the member. Fewer
        /// than three arguments, an unknown cube or an unknown dimension give null without missing
        /// information; only an unknown member fills missing.
        /// </summary>
        protected Member resolve(string[] parms, out MissingMembersInformation missing)
        {
            missing = null;
            if (parms.Length < 3)
                return null;
            Hierarchy h = findHierarchy(getCube(parms[0]), parms[1]);
            if (h == null)
                return null;
            Member m = findMember(h, parms[2]);
            if (m == null)
                missing = missingMember(h, parms[2]);
            return m;
        }

        protected override bool validate(string[] parms, out MissingMembersInformation missing)
        {
            return resolve(parms, out missing) != null;
        }

        /// <summary>
        /// Answers from the client's metadata without a server request. Unresolved arguments give
        /// "", and a null answer also becomes "".
        /// </summary>
        protected override void fetch(Dictionary<string, string[]> batch)
        {
            foreach (KeyValuePair<string, string[]> kvp in batch)
            {
                MissingMembersInformation missing;
                Member m = resolve(kvp.Value, out missing);
                results[kvp.Key] = m == null ? "" : (answer(m, kvp.Value) ?? "");
            }
        }

        /// <summary>
        /// Picks the text from the resolved member; returning null is allowed.
        /// </summary>
        protected abstract string answer(Member m, string[] parms);
    }

    /// <summary>CDAName: a member's name.</summary>
    public class CDANameQuery : CDAMemberQuery
    {
        public CDANameQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        protected override string answer(Member m, string[] parms)
        {
            return m.Name;
        }
    }

    /// <summary>CDADesc: a member's description.</summary>
    public class CDADescQuery : CDAMemberQuery
    {
        public CDADescQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        protected override string answer(Member m, string[] parms)
        {
            // Falls back to the name when the description is null or empty.
            return string.IsNullOrEmpty(m.Description) ? m.Name : m.Description;
        }
    }

    /// <summary>CDAProperty: the value of a member property (model, dimension, member, property name).</summary>
    public class CDAPropertyQuery : CDAMemberQuery
    {
        public CDAPropertyQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        protected override bool validate(string[] parms, out MissingMembersInformation missing)
        {
            missing = null;
            // The property name in parms[3] is required, so fewer than four arguments are refused
            // before any member lookup.
            return parms.Length >= 4 && base.validate(parms, out missing);
        }

        protected override string answer(Member m, string[] parms)
        {
            // Lookup order: exact getProperty, then a case-insensitive scan of the stored
            // properties, then the built-in CODE, NAME and DESCRIPTION, and otherwise "". A stored
            // property called "name" therefore wins over the member's own name.
            string name = parms[3].Trim();
            string v = m.getProperty(name);
            if (v != null)
                return v;
            foreach (KeyValuePair<string, string> p in m.properties)
            {
                if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))
                    return p.Value;
            }
            // The built-in names match in any case because of the upper-casing; for example,
            // "Code" gives m.Code.
            switch (name.ToUpperInvariant())
            {
                case "CODE": return m.Code;
                case "NAME": return m.Name;
                case "DESCRIPTION": return m.Description;
                default: return "";
            }
        }
    }

    /// <summary>The exchange rate queries: one server request per distinct rate.</summary>
    public abstract class CDARateBaseQuery : CDABaseQuery
    {
        protected CDARateBaseQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        /// <summary>The rate type, from and to currency (null: the base currency) and period of a formula.</summary>
        protected abstract bool rateArguments(string[] parms, out string rateType, out string from, out string to, out string time);

        /// <summary>
        /// Requires the cube in parms[0] to be known, though the rate request itself does not use
        /// it. No member lookup is made, so missing stays null.
        /// </summary>
        protected override bool validate(string[] parms, out MissingMembersInformation missing)
        {
            missing = null;
            string rateType, from, to, time;
            return getCube(parms[0]) != null && rateArguments(parms, out rateType, out from, out to, out time);
        }

        protected override void fetch(Dictionary<string, string[]> batch)
        {
            // Rates already fetched in this batch, by rate key; distinct formulas asking for the
            // same rate share one request.
            Dictionary<string, double> rates = new Dictionary<string, double>();
            foreach (KeyValuePair<string, string[]> kvp in batch)
            {
                string rateType, from, to, time;
                if (!rateArguments(kvp.Value, out rateType, out from, out to, out time))
                {
                    results[kvp.Key] = double.NaN;
                    continue;
                }
                // The rate key is upper-cased, and a null to-currency becomes "". For example, two
                // CDARate formulas that differ only in the analysis argument parms[3] have
                // different createKeys but the same rate key, and share one request.
                string rk = string.Join("|", new string[] { rateType, from, to ?? "", time }).ToUpperInvariant();
                double rate;
                if (!rates.TryGetValue(rk, out rate))
                {
                    getExchangeRateRequest req = new getExchangeRateRequest();
                    req.rateTypeCode = rateType;
                    req.fromCurrencyCode = from;
                    req.toCurrencyCode = to;
                    req.timeCode = time;
                    try
                    {
                        getExchangeRateResponse resp = serverProvider.getODCS().getExchangeRate(req);
                        // A null response gives NaN.
                        rate = resp == null ? double.NaN : resp.rate;
                    }
                    catch (Exception e)
                    {
                        Global.TraceException(e, "CDA rate failed.");
                        // The failure is traced and NaN is stored in rates, so other formulas in
                        // the batch with the same rate key get NaN without asking again.
                        rate = double.NaN;
                    }
                    rates[rk] = rate;
                }
                results[kvp.Key] = rate;
            }
        }

        protected static string arg(string[] parms, int i)
        {
            // An index past the end, or a null or empty argument, gives null; anything else is
            // trimmed.
            return i < parms.Length && !string.IsNullOrEmpty(parms[i]) ? parms[i].Trim() : null;
        }
    }

    /// <summary>CDARate: the rate of a currency (the rate member) to the base currency (cube, rate type, rate member, analysis, time, ...).</summary>
    public class CDARateQuery : CDARateBaseQuery
    {
        public CDARateQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        protected override bool rateArguments(string[] parms, out string rateType, out string from, out string to, out string time)
        {
            // Reads the rate type from parms[1], the rate member from parms[2] as the
            // from-currency, and the time from parms[4]; parms[3] is not read.
            rateType = arg(parms, 1);
            from = arg(parms, 2);
            to = null;
            time = arg(parms, 4);
            return rateType != null && from != null && time != null;
        }
    }

    /// <summary>CDAXRate: the rate from one currency to another (cube, rate type, from, to, analysis, time).</summary>
    public class CDAXRateQuery : CDARateBaseQuery
    {
        public CDAXRateQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        protected override bool rateArguments(string[] parms, out string rateType, out string from, out string to, out string time)
        {
            // Reads from parms[2] and to parms[3], skips parms[4], and takes the time from
            // parms[5].
            rateType = arg(parms, 1);
            from = arg(parms, 2);
            to = arg(parms, 3);
            time = arg(parms, 5);
            return rateType != null && from != null && to != null && time != null;
        }
    }

    /// <summary>CDACXRate: the cross rate between two currencies (cube, rate type, rate member, from, to, analysis, time, ...).</summary>
    public class CDACXRateQuery : CDARateBaseQuery
    {
        public CDACXRateQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA) : base(sp, cp, htCDA)
        {
        }

        protected override bool rateArguments(string[] parms, out string rateType, out string from, out string to, out string time)
        {
            // Skips parms[2] and parms[5]; reads from parms[3], to parms[4] and the time from
            // parms[6].
            rateType = arg(parms, 1);
            from = arg(parms, 3);
            to = arg(parms, 4);
            time = arg(parms, 6);
            return rateType != null && from != null && to != null && time != null;
        }
    }

    /// <summary>
    /// CDAComment: a comment at a crossing (model, thread index, reply index, information type, then
    /// dimension/member pairs). Thread index 1 is the oldest thread; reply index 0 is the thread's first comment.
    /// The information type is TEXT, USER or DATE.
    /// </summary>
    public class CDACommentQuery : CDABaseQuery
    {
        /// <summary>
        /// Passed to the comment request as the form set id only when it is below -1.
        /// </summary>
        private readonly int _reportID;

        public CDACommentQuery(ServerProviderInterface sp, CubeProviderInterface cp, Hashtable htCDA, int reportID) : base(sp, cp, htCDA)
        {
            _reportID = reportID;
        }

        /// <summary>The arguments with every dimension of the cube the formula leaves out added, at its read default member.</summary>
        public static string[] completeParms(string[] parms, Cube cube)
        {
            // Appends, for each hierarchy not named by a pair from parms[4] on, its dimension type
            // code and the code of its read default member. Hierarchies without a read default are
            // left out, and the input array is not changed.
            if (parms == null || cube == null || cube.hierarchies == null)
                return parms;
            List<string> ret = new List<string>(parms);
            foreach (Hierarchy h in cube.hierarchies)
            {
                bool named = false;
                // Checks every pair, so a hierarchy counts as named wherever its pair appears.
                for (int i = 4; i + 1 < parms.Length; i += 2)
                {
                    if (findHierarchy(cube, parms[i]) == h)
                        named = true;
                }
                Member m = named ? null : h.getReadDefault();
                if (m != null)
                {
                    ret.Add(h.dimensionTypeCode);
                    ret.Add(m.Code);
                }
            }
            return ret.ToArray();
        }

        protected override bool validate(string[] parms, out MissingMembersInformation missing)
        {
            missing = null;
            int n;
            // Needs at least four arguments, and the thread and reply indexes must parse as
            // integers. int.Parse in fetch uses the same rules, so it succeeds for arguments
            // accepted here.
            if (parms.Length < 4 || !int.TryParse(parms[1], out n) || !int.TryParse(parms[2], out n))
                return false;
            // The crossing starts at parms[4]; parms[3], the information type, is not checked
            // here.
            return resolveCrossing(getCube(parms[0]), parms, 4, out missing) != null;
        }

        protected override void fetch(Dictionary<string, string[]> batch)
        {
            foreach (KeyValuePair<string, string[]> kvp in batch)
            {
                string[] p = kvp.Value;
                Cube cube = getCube(p[0]);
                MissingMembersInformation missing;
                TupleHM[] tuples = resolveCrossing(cube, p, 4, out missing);
                if (tuples == null)
                {
                    // Arguments that no longer resolve get an empty string.
                    results[kvp.Key] = "";
                    continue;
                }
                getCommentsRequest req = new getCommentsRequest();
                req.vcubeId = cube.Id;
                // A reportID below -1 is sent as the form set id. For -1 and above, the target
                // provider's id is used, which is itself -1 when there is none.
                req.formSetId = _reportID < -1 ? _reportID : formSetId();
                // Dimension and member ids come from the same tuples, so they line up position by
                // position.
                req.dimensionIds = tuples.Select(t => t.hierarchy.dimensionTypeId).ToArray();
                req.memberIds = tuples.Select(t => t.member.Id).ToArray();
                // A null comments array counts as no comments. An exception from getComments is
                // not caught here.
                CommentDTO[] comments = serverProvider.getFMExcelService().getComments(req).comments ?? new CommentDTO[0];
                results[kvp.Key] = pick(comments, int.Parse(p[1]), int.Parse(p[2]), p[3]);
            }
        }

        private static string pick(CommentDTO[] comments, int threadIndex, int replyIndex, string informationType)
        {
            // A thread root is a comment whose threadId is 0 or below, or equal to its own id.
            // Roots are ordered oldest first, with the id breaking ties.
            List<CommentDTO> threads = comments.Where(c => c.threadId <= 0 || c.threadId == c.id).OrderBy(c => c.timestamp).ThenBy(c => c.id).ToList();
            // threadIndex is 1-based; any index outside the list of roots gives "".
            if (threadIndex < 1 || threadIndex > threads.Count)
                return "";
            CommentDTO root = threads[threadIndex - 1];
            List<CommentDTO> thread = new List<CommentDTO> { root };
            // The thread is its root followed by the comments whose threadId is the root's id,
            // oldest first. For a root with two replies, replyIndex 2 gives the newer reply and 3
            // gives "".
            thread.AddRange(comments.Where(c => c.id != root.id && c.threadId == root.id).OrderBy(c => c.timestamp).ThenBy(c => c.id));
            if (replyIndex < 0 || replyIndex >= thread.Count)
                return "";
            CommentDTO c2 = thread[replyIndex];
            // USER and AUTHOR give the user id; DATE and TIMESTAMP give the time in the current
            // culture. Any other type, including TEXT, empty or unknown, gives the comment text.
            switch ((informationType ?? "").Trim().ToUpperInvariant())
            {
                case "USER":
                case "AUTHOR":
                    return c2.userId ?? "";
                case "DATE":
                case "TIMESTAMP":
                    return Comment.fromMillis(c2.timestamp).ToString(CultureInfo.CurrentCulture);
                default:
                    return c2.text ?? "";
            }
        }
    }

    /// <summary>
    /// A CDA table found on a sheet (made by "create CDA table"): its header block (scale, debit and credit
    /// signs, then the model) and the sheets its formulas are on.
    /// </summary>
    public class CDATableController
    {
        /// <summary>
        /// Kept as given and untyped.
        /// </summary>
        public readonly object bookController;
        /// <summary>
        /// Set only by a successful create.
        /// </summary>
        public CommonUtils.RenderChunk boundsHeader;
        public string headerWorksheetName;
        public readonly List<string> bodyWorksheetNames = new List<string>();
        /// <summary>
        /// Scale and both signs stay 1 until create reads a header.
        /// </summary>
        public double scale = 1;
        public double debitSign = 1;
        public double creditSign = 1;
        public string cubeCode;

        public CDATableController(object bookController)
        {
            this.bookController = bookController;
        }

        /// <summary>
        /// Empty names are ignored; duplicates are compared case-sensitively.
        /// </summary>
        public void addBodyWorksheetName(string wsName)
        {
            if (!string.IsNullOrEmpty(wsName) && !bodyWorksheetNames.Contains(wsName))
                bodyWorksheetNames.Add(wsName);
        }

        /// <summary>
        /// Takes the range as the table's header when it is one: at least three rows of a label and a number in the
        /// last column (scale, debits, credits), the model's code below them when the range reaches it.
        /// </summary>
        public bool create(Excel.Range headerRange)
        {
            if (headerRange == null)
                return false;
            // Value2 of a multi-cell range is a two-dimensional object array. A single cell gives
            // a scalar and is refused.
            object v = headerRange.Value2;
            object[,] cells = v as object[,];
            if (cells == null)
                return false;
            // The bounds are read from the array rather than assumed; Excel returns 1-based
            // arrays.
            int r0 = cells.GetLowerBound(0), c0 = cells.GetLowerBound(1);
            int rows = cells.GetLength(0), cols = cells.GetLength(1);
            if (rows < 3 || cols < 2)
                return false;
            double[] numbers = new double[3];
            for (int i = 0; i < 3; i++)
            {
                string label = cells[r0 + i, c0] as string;
                // Each of the first three rows needs a non-empty string label in the first column
                // and a number in the last column. Any failure returns false before any field has
                // changed.
                if (string.IsNullOrEmpty(label) || !CrossingWriteBack.toDouble(cells[r0 + i, c0 + cols - 1], out numbers[i]))
                    return false;
            }
            // The fields are assigned only after all three numbers were read, so a refused range
            // leaves the previous header intact.
            scale = numbers[0];
            debitSign = numbers[1];
            creditSign = numbers[2];
            // The model code is taken from the second column of the fourth row, not the last
            // column. With only three rows, cubeCode keeps its previous value.
            if (rows > 3)
                cubeCode = cells[r0 + 3, c0 + 1] as string;
            // For example, B2:C5 gives row 2, column 2, four rows and two columns, so the bounds
            // are built from 2, 2, 5 and 3.
            int row = headerRange.Row, column = headerRange.Column;
            boundsHeader = new CommonUtils.RenderChunk(row, column, row + rows - 1, column + cols - 1);
            headerWorksheetName = headerRange.Worksheet.Name;
            return true;
        }
    }
}
