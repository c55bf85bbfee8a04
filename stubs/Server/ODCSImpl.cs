// Stand-in for the financial planning server (replacement, in process): the ODCS data service's behaviour,
// on the data of FMServer (FMServer.cs). Interface and types: ODCS.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;

namespace Com.Sas.Ses.OfficeIntegration.Service
{
    internal sealed class ODCSImpl : ODCSWebServiceInterface
    {
        private readonly FMServerSession _session;
        private FMServer server { get { return _session.server; } }

        internal ODCSImpl(FMServerSession session)
        {
            _session = session;
        }

        // ---- metadata ----

        public VCubeDTO[] getCubes(getCubesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                IEnumerable<CubeRec> list = server.cubes;
                FormSetRec fs = request != null && request.formSetId >= 0 ? server.formSetById(request.formSetId) : null;
                if (fs != null)
                {
                    list = fs.cubes;
                }
                return list.Select(toDTO).ToArray();
            }
        }

        internal static VCubeDTO toDTO(CubeRec c)
        {
            return new VCubeDTO
            {
                ID = c.id,
                code = c.code,
                name = c.name,
                description = c.description,
                dimensionIds = c.dims.Select(d => d.id).ToArray(),
                writeableFactSetID = c.factSetId,
                reportingCurrencyCode = c.reportingCurrency,
            };
        }

        public DimensionDTO[] getDimensions(getDimensionsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                IEnumerable<DimRec> list = server.dims;
                if (request != null && request.vcubeId >= 0)
                {
                    CubeRec c = server.cubeById(request.vcubeId);
                    list = c == null ? Enumerable.Empty<DimRec>() : c.dims;
                }
                return list.Select(toDTO).ToArray();
            }
        }

        internal static DimensionDTO toDTO(DimRec d)
        {
            return new DimensionDTO
            {
                ID = d.id,
                code = d.code,
                name = d.name,
                description = d.description,
                dimensionTypeCode = d.code,
                role = d.role,
                hierarchyIds = d.hierarchies.Select(h => h.id).ToArray(),
                defaultHierarchyId = d.defaultHierarchy != null ? d.defaultHierarchy.id : -1,
            };
        }

        public HierarchyDTO[] getHierarchies(getHierarchiesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return server.dims.Where(d => request == null || request.dimensionId < 0 || d.id == request.dimensionId)
                    .SelectMany(d => d.hierarchies)
                    .Select(h => new HierarchyDTO
                    {
                        ID = h.id,
                        code = h.code,
                        name = h.name,
                        description = "",
                        dimensionId = h.dim.id,
                        isDefault = h == h.dim.defaultHierarchy,
                        rootMemberIds = h.roots.ToArray(),
                    }).ToArray();
            }
        }

        public MemberDTO[] getMembersAsTree(getMembersAsTreeRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                HierRec h;
                if (request == null || !server.hiersById.TryGetValue(request.hierarchyId, out h))
                {
                    return new MemberDTO[0];
                }
                HashSet<int> excluded = new HashSet<int>(request.excludedMemberIds ?? new int[0]);
                List<MemberDTO> result = new List<MemberDTO>();
                IEnumerable<int> starts = request.rootMemberIds ?? h.roots.ToArray();
                foreach (int start in starts)
                {
                    if (h.contains(start))
                    {
                        walk(h, start, 0, request.depth, excluded, result);
                    }
                }
                return result.ToArray();
            }
        }

        private void walk(HierRec h, int memberId, int depth, int maxDepth, HashSet<int> excluded, List<MemberDTO> result)
        {
            if (excluded.Contains(memberId))
            {
                return;
            }
            result.Add(toDTO(server.member(memberId), h));
            if (maxDepth >= 0 && depth >= maxDepth)
            {
                return;
            }
            foreach (int c in h.childrenOf(memberId))
            {
                walk(h, c, depth + 1, maxDepth, excluded, result);
            }
        }

        internal static MemberDTO toDTO(MemberRec m, HierRec h)
        {
            return new MemberDTO
            {
                ID = m.id,
                code = m.code,
                name = m.name,
                description = m.description,
                dimensionId = m.dim.id,
                hierarchyId = h != null ? h.id : -1,
                parentId = h != null ? h.parentOf(m.id) : -1,
                level = h != null ? h.levelOf(m.id) : 0,
                childIds = h != null ? h.childrenOf(m.id).ToArray() : new int[0],
                isLeaf = m.dim.isLeaf(m.id),
                accountType = m.accountType,
                debit = m.accountType != null && FMServer.isDebit(m.accountType),
                properties = m.properties.Select(p => new MemberPropertyDTO { name = p.Key, value = p.Value }).ToArray(),
            };
        }

        public MemberDTO[] getMembers(getMembersRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                List<MemberDTO> result = new List<MemberDTO>();
                if (request == null)
                {
                    return result.ToArray();
                }
                DimRec d = server.dimById(request.dimensionId);
                HierRec h;
                if (!server.hiersById.TryGetValue(request.hierarchyId, out h))
                {
                    h = null;
                }
                foreach (int id in request.memberIds ?? new int[0])
                {
                    MemberRec m = server.member(id);
                    if (m != null && (d == null || m.dim == d))
                    {
                        result.Add(toDTO(m, h != null && h.dim == m.dim ? h : m.dim.defaultHierarchy));
                    }
                }
                foreach (string code in request.memberCodes ?? new string[0])
                {
                    foreach (DimRec dim in d != null ? new[] { d } : server.dims.ToArray())
                    {
                        MemberRec m;
                        if (code != null && dim.byCode.TryGetValue(code, out m))
                        {
                            result.Add(toDTO(m, h != null && h.dim == m.dim ? h : m.dim.defaultHierarchy));
                        }
                    }
                }
                return result.ToArray();
            }
        }

        // ---- data ----

        public CellValueDTO[] getCellValues(getCellValuesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                CubeRec c = server.cubeById(request.vcubeId);
                List<CellValueDTO> result = new List<CellValueDTO>();
                if (c == null || request.crossings == null)
                {
                    return result.ToArray();
                }
                HierRec[] hiers = server.hierarchiesFor(c, request.dimensionIds, request.hierarchyIds);
                int formSetId = request.formSetId;
                if (formSetId < 0 && request.formId > 0)
                {
                    FormRec f = server.formById(request.formId);
                    formSetId = f != null ? f.formSet.id : -1;
                }
                foreach (int[] crossing in request.crossings)
                {
                    int[] members = server.align(c, request.dimensionIds, crossing, false);
                    if (members == null)
                    {
                        result.Add(new CellValueDTO { value = double.NaN, writeCode = WriteResultCodes.INVALID_CROSSING });
                        continue;
                    }
                    double v = server.valueOf(c, members, hiers);
                    int code = server.writeCode(_session, c, members, formSetId, request.formId, -1);
                    result.Add(new CellValueDTO
                    {
                        value = v,
                        hasData = !double.IsNaN(v),
                        writable = code == WriteResultCodes.NO_ERROR,
                        writeCode = code,
                        ruleLevel = server.ruleLevelAt(c, members, formSetId, request.formId),
                    });
                }
                return result.ToArray();
            }
        }

        public WritebackResult writeCells(writeCellsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                CubeRec c = server.cubeById(request.vcubeId);
                int n = request.crossings == null ? 0 : request.crossings.Length;
                WritebackResult r = new WritebackResult
                {
                    vcubeId = request.vcubeId,
                    dimensionIds = request.dimensionIds,
                    memberIds = request.crossings ?? new int[0][],
                    results = new int[n],
                    values = new double[n],
                };
                for (int i = 0; i < n; i++)
                {
                    int[] members = server.align(c, request.dimensionIds, request.crossings[i], true);
                    double value = request.values != null && i < request.values.Length ? request.values[i] : double.NaN;
                    r.values[i] = value;
                    r.results[i] = members == null
                        ? WriteResultCodes.INVALID_CROSSING
                        : server.write(_session, c, members, value, request.formSetId, request.formId, request.token, true);
                }
                r.hasError = r.results.Any(x => x != WriteResultCodes.NO_ERROR);
                return r;
            }
        }

        public getExchangeRateResponse getExchangeRate(getExchangeRateRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return new getExchangeRateResponse
                {
                    rate = server.crossRate(request.rateTypeCode, request.fromCurrencyCode, request.toCurrencyCode, request.timeCode),
                    baseCurrencyCode = server.baseCurrency,
                };
            }
        }

        // ---- cell rules ----

        public CellProtectionRuleDTO[] getCellProtectionRules(getCellProtectionRulesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return server.rulesOf(request.formSetId, request.formId)
                    .Where(r => (request.vcubeId <= 0 || r.vcubeId <= 0 || r.vcubeId == request.vcubeId) && (r.level & request.ruleMask) != 0)
                    .Select(copy).ToArray();
            }
        }

        public CellProtectionRuleDTO[] setCellProtectionRules(setCellProtectionRulesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                if (_session.readOnly)
                {
                    throw new UnauthorizedAccessException("A read-only user cannot change cell rules.");
                }
                List<CellProtectionRuleDTO> stored = new List<CellProtectionRuleDTO>();
                foreach (CellProtectionRuleDTO rule in request.rules ?? new CellProtectionRuleDTO[0])
                {
                    CellProtectionRuleDTO r = copy(rule);
                    r.formSetId = request.formSetId;
                    r.formId = request.formId;
                    CellProtectionRuleDTO existing = server.rules.FirstOrDefault(x => r.id > 0 && x.id == r.id);
                    if (existing == null)
                    {
                        existing = server.rules.FirstOrDefault(x => x.formSetId == r.formSetId && x.formId == r.formId && x.vcubeId == r.vcubeId
                            && x.protectType == r.protectType && x.ruleType == r.ruleType && sameSelectors(x, r));
                        if (existing != null)
                        {
                            existing.level |= r.level;
                            stored.Add(copy(existing));
                            continue;
                        }
                    }
                    else
                    {
                        server.rules.Remove(existing);
                    }
                    if (r.id <= 0)
                    {
                        r.id = server.nextId++;
                    }
                    server.rules.Add(r);
                    stored.Add(copy(r));
                }
                return stored.ToArray();
            }
        }

        public void removeCellProtectionRules(removeCellProtectionRulesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                if (_session.readOnly)
                {
                    throw new UnauthorizedAccessException("A read-only user cannot change cell rules.");
                }
                foreach (int id in request.ruleIds ?? new int[0])
                {
                    CellProtectionRuleDTO r = server.rules.FirstOrDefault(x => x.id == id);
                    if (r == null)
                    {
                        continue;
                    }
                    r.level = request.level == 0 ? 0 : r.level & ~request.level;
                    if (r.level == 0)
                    {
                        server.rules.Remove(r);
                    }
                }
            }
        }

        private static bool sameSelectors(CellProtectionRuleDTO a, CellProtectionRuleDTO b)
        {
            return selectorKey(a) == selectorKey(b);
        }

        private static string selectorKey(CellProtectionRuleDTO r)
        {
            if (r.dimTypeMemberSelectors == null)
            {
                return "";
            }
            return string.Join(";", r.dimTypeMemberSelectors.OrderBy(s => s.dimensionTypeId).Select(s =>
                s.dimensionTypeId + ":" + string.Join(",", (s.memberIds ?? new MemberID[0]).Where(m => m != null).Select(m => m.id + (m.virtualChild ? "v" : "")).OrderBy(x => x))
                + ":" + string.Join(",", s.memberSelectionRule ?? new byte[0])));
        }

        internal static CellProtectionRuleDTO copy(CellProtectionRuleDTO r)
        {
            return new CellProtectionRuleDTO
            {
                id = r.id,
                vcubeId = r.vcubeId,
                formSetId = r.formSetId,
                formId = r.formId,
                level = r.level,
                protectType = r.protectType,
                ruleType = r.ruleType,
                targetObjectId = r.targetObjectId,
                dimTypeMemberSelectors = r.dimTypeMemberSelectors == null ? null : r.dimTypeMemberSelectors.Select(s => new DimTypeMemberSelectorDTO
                {
                    dimensionTypeId = s.dimensionTypeId,
                    memberIds = s.memberIds == null ? null : s.memberIds.Select(m => m == null ? null : new MemberID { id = m.id, virtualChild = m.virtualChild }).ToArray(),
                    memberSelectionRule = s.memberSelectionRule == null ? null : (byte[])s.memberSelectionRule.Clone(),
                }).ToArray(),
            };
        }
    }
}
