// Stand-in for the financial planning server (replacement, in process): the FM Excel service's behaviour, on
// the data of FMServer (FMServer.cs). Interface and types: FMExcelService.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;

namespace Com.Sas.Ses.OfficeIntegration.Service
{
    internal sealed class FMExcelServiceImpl : FMExcelServiceInterface
    {
        private readonly FMServerSession _session;
        private FMServer server { get { return _session.server; } }
        private string userName { get { return _session.user.name; } }

        internal FMExcelServiceImpl(FMServerSession session)
        {
            _session = session;
        }

        private void requireWriter(string what)
        {
            if (_session.readOnly)
            {
                throw new UnauthorizedAccessException("A read-only user cannot " + what + ".");
            }
        }

        private FormRec form(int formId)
        {
            FormRec f = server.formById(formId);
            if (f == null)
            {
                throw new ArgumentException("No form " + formId + ".");
            }
            return f;
        }

        private FormSetRec formSet(int formSetId)
        {
            FormSetRec fs = server.formSetById(formSetId);
            if (fs == null)
            {
                throw new ArgumentException("No form set " + formSetId + ".");
            }
            return fs;
        }

        // ================================================================================================
        // Forms
        // ================================================================================================

        private FormDTO toDTO(FormRec f)
        {
            string other = server.lockOwner(f.id, false, _session);
            return new FormDTO
            {
                id = f.id,
                code = f.code,
                name = f.name,
                formSetId = f.formSet.id,
                targetMemberId = f.targetMemberId,
                templateId = f.templateId,
                state = f.state,
                checkOutState = f.checkoutUser != null ? 1 : 0,
                checkoutUser = f.checkoutUser,
                checkoutTime = f.checkoutTime,
                locked = f.dataLocked || other != null,
                lockedBy = other,
            };
        }

        public getFormResponse getForm(getFormRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                FormRec f = request.formCode == null ? form(request.formId)
                    : server.formSets.SelectMany(x => x.forms).FirstOrDefault(x => string.Equals(x.code, request.formCode, StringComparison.OrdinalIgnoreCase));
                if (f == null)
                {
                    throw new ArgumentException("No form " + request.formCode + ".");
                }
                return new getFormResponse { form = toDTO(f) };
            }
        }

        public getFormSetResponse getFormSet(getFormSetRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                FormSetRec fs = formSet(request.formSetId);
                return new getFormSetResponse
                {
                    formSet = new FormSetDTO
                    {
                        id = fs.id,
                        code = fs.code,
                        name = fs.name,
                        vcubeIds = fs.cubes.Select(c => c.id).ToArray(),
                        targetDimensionId = fs.targetDim != null ? fs.targetDim.id : -1,
                        allowComments = fs.allowComments,
                        supplementalDetailsScope = fs.supplementalDetailsScope,
                        forms = fs.forms.Select(toDTO).ToArray(),
                        templates = server.templates.Where(t => t.formSetId == fs.id).Select(toDTO).ToArray(),
                    }
                };
            }
        }

        public getFormIDOResponse getFormIDO(getFormIDORequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                FormRec f = server.formById(request.formId);
                if (f == null)
                {
                    return new getFormIDOResponse();
                }
                return new getFormIDOResponse
                {
                    response = new FormIDO2
                    {
                        id = f.id,
                        name = f.name,
                        state = f.state,
                        reviewer = f.reviewers.Contains(userName, StringComparer.OrdinalIgnoreCase),
                        formSetId = f.formSet.id,
                    }
                };
            }
        }

        private bool editable(FormRec f)
        {
            return !_session.readOnly && !f.dataLocked && f.state != "SUBMITTED" && f.state != "APPROVED"
                && (f.checkoutUser == null || f.checkoutUser == userName) && server.lockOwner(f.id, false, _session) == null;
        }

        public isFormEditableResponse isFormEditable(isFormEditableRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return new isFormEditableResponse { editable = editable(form(request.formId)) };
            }
        }

        public isFormLockedResponse isFormLocked(isFormLockedRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                FormRec f = form(request.formId);
                int bits = FormLockBits.NONE;
                if (server.lockOwner(f.id, false, _session) != null)
                {
                    bits |= FormLockBits.LOCKED_BY_OTHER_USER;
                }
                if (f.checkoutUser != null && f.checkoutUser != userName)
                {
                    bits |= FormLockBits.CHECKED_OUT;
                }
                if (f.dataLocked)
                {
                    bits |= FormLockBits.DATA_LOCKED;
                }
                return new isFormLockedResponse { lockBitFlag = bits };
            }
        }

        public lockFormResponse lockForm(lockFormRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                lockFormResponse r = new lockFormResponse { entityToken = -1, infoMsg = "" };
                if (_session.readOnly)
                {
                    r.infoMsg = "The user " + userName + " may only read.";
                    return r;
                }
                if (request.createMode ? server.formSetById(request.lockId) == null : server.formById(request.lockId) == null)
                {
                    r.infoMsg = "Nothing to lock with id " + request.lockId + ".";
                    return r;
                }
                string other = server.lockOwner(request.lockId, request.createMode, _session);
                if (other != null)
                {
                    r.infoMsg = "Locked by " + other + ".";
                    return r;
                }
                if (!request.createMode)
                {
                    FormRec f = server.formById(request.lockId);
                    if (f.dataLocked || (f.checkoutUser != null && f.checkoutUser != userName))
                    {
                        r.infoMsg = f.dataLocked ? "The form is locked on the server." : "Checked out by " + f.checkoutUser + ".";
                        return r;
                    }
                }
                string key = EntityLock.keyOf(request.lockId, request.createMode);
                EntityLock l;
                if (!server.entityLocks.TryGetValue(key, out l))
                {
                    l = new EntityLock
                    {
                        lockId = request.lockId,
                        createMode = request.createMode,
                        formTemplateId = request.formTemplateId,
                        token = server.nextId++,
                        user = userName,
                        ticket = _session.ticket,
                    };
                    server.entityLocks[key] = l;
                }
                else
                {
                    // the user's lock taken again from a new session is that session's now: an older session ending no longer drops it
                    l.ticket = _session.ticket;
                }
                r.locked = true;
                r.entityToken = l.token;
                return r;
            }
        }

        public unlockFormResponse unlockForm(unlockFormRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                // a template's lock (create mode) is released by its template id, a form's by the form id
                EntityLock l = server.entityLocks.Values.FirstOrDefault(x => x.token == request.entityToken && x.user == userName
                    && (x.createMode ? x.formTemplateId : x.lockId) == request.lockId);
                if (l != null)
                    server.entityLocks.Remove(l.key);
                return new unlockFormResponse { unlocked = l != null };
            }
        }

        public userHasTemplateLockedResponse userHasTemplateLocked(userHasTemplateLockedRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                TemplateRec t = server.templates.FirstOrDefault(x => x.id == request.templateId);
                EntityLock l;
                bool locked = t != null && server.entityLocks.TryGetValue(EntityLock.keyOf(t.formSetId, true), out l) && l.user == userName;
                return new userHasTemplateLockedResponse { locked = locked };
            }
        }

        public checkOutFormResponse checkOutForm(checkOutFormRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                FormRec f = form(request.formId);
                bool ok = editable(f);
                if (ok)
                {
                    f.checkoutUser = userName;
                    f.checkoutTime = DateTime.UtcNow;
                }
                return new checkOutFormResponse { checkedOut = ok, form = toDTO(f) };
            }
        }

        public void checkInForm(checkInFormRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                FormRec f = form(request.formId);
                if (f.checkoutUser != userName)
                {
                    throw new InvalidOperationException(f.checkoutUser == null
                        ? "The form " + f.name + " is not checked out."
                        : "The form " + f.name + " is checked out by " + f.checkoutUser + ".");
                }
                f.checkoutUser = null;
                f.checkoutTime = null;
            }
        }

        public void updateFormSetCellRules(updateFormSetCellRulesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                requireWriter("change cell rules");
                int n = Math.Min(request.oldVcubeIdList == null ? 0 : request.oldVcubeIdList.Length, request.newVcubeIdList == null ? 0 : request.newVcubeIdList.Length);
                Dictionary<int, int> map = new Dictionary<int, int>();
                for (int i = 0; i < n; i++)
                {
                    map[request.oldVcubeIdList[i]] = request.newVcubeIdList[i];
                }
                foreach (CellProtectionRuleDTO r in server.rules.Where(x => x.formSetId == request.formSetId))
                {
                    int to;
                    if (map.TryGetValue(r.vcubeId, out to))
                    {
                        r.vcubeId = to;
                    }
                }
            }
        }

        // ================================================================================================
        // Templates
        // ================================================================================================

        private static FormTemplateDTO toDTO(TemplateRec t)
        {
            return new FormTemplateDTO
            {
                id = t.id,
                name = t.name,
                description = t.description,
                formSetId = t.formSetId,
                targetMemberID = new MemberID { id = t.targetMemberId },
                automaticAllocation = t.automaticAllocation,
            };
        }

        public getFormTemplateResponse getFormTemplate(getFormTemplateRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                int target = request.targetMemberId != null ? request.targetMemberId.id : -1;
                TemplateRec t = server.templates.FirstOrDefault(x => x.formSetId == request.formSetId && x.targetMemberId == target);
                return new getFormTemplateResponse { response = t == null ? null : toDTO(t) };
            }
        }

        public createFormTemplateResponse createFormTemplate(createFormTemplateRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                requireWriter("create templates");
                FormTemplateDTO dto = request.formTemplate;
                formSet(dto.formSetId);
                TemplateRec t = new TemplateRec
                {
                    id = server.nextId++,
                    name = dto.name,
                    description = dto.description ?? "",
                    formSetId = dto.formSetId,
                    targetMemberId = dto.targetMemberID != null ? dto.targetMemberID.id : -1,
                };
                server.templates.Add(t);
                return new createFormTemplateResponse { formTemplate = toDTO(t) };
            }
        }

        public void updateFormTemplate(updateFormTemplateRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                requireWriter("change templates");
                FormTemplateDTO dto = request.formTemplate;
                TemplateRec t = server.templates.FirstOrDefault(x => x.id == dto.id);
                if (t == null)
                {
                    formSet(dto.formSetId);
                    t = new TemplateRec { id = dto.id > 0 ? dto.id : server.nextId++, targetMemberId = -1 };
                    server.templates.Add(t);
                }
                t.name = dto.name;
                t.description = dto.description ?? "";
                t.formSetId = dto.formSetId;
                if (dto.targetMemberID != null)
                {
                    t.targetMemberId = dto.targetMemberID.id;
                }
            }
        }

        public void removeFormTemplate(removeFormTemplateRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                requireWriter("remove templates");
                server.templates.RemoveAll(x => x.id == request.formTemplateId);
            }
        }

        public int[] getUserFormTemplateMemberIds(getUserFormTemplateMemberIdsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return server.templates.Where(t => t.formSetId == request.formSetId && t.targetMemberId >= 0)
                    .Select(t => t.targetMemberId).Distinct().ToArray();
            }
        }

        // ================================================================================================
        // Supplemental schedules
        // ================================================================================================

        public getSupplementalScheduleIdResponse getSupplementalScheduleId(getSupplementalScheduleIdRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                ScheduleRec s = server.schedules.FirstOrDefault(x => x.formSet.id == request.formSetId && string.Equals(x.code, request.scheduleCode, StringComparison.OrdinalIgnoreCase))
                    ?? server.schedules.FirstOrDefault(x => string.Equals(x.code, request.scheduleCode, StringComparison.OrdinalIgnoreCase));
                return new getSupplementalScheduleIdResponse { scheduleId = s != null ? s.id : -1 };
            }
        }

        private SupplementalRowDTO toDTO(ScheduleRec s, SuppRow r)
        {
            return new SupplementalRowDTO
            {
                rowId = r.id,
                detailMemberCode = r.detail.code,
                detailMemberName = r.detail.name,
                detailMemberDescription = r.detail.description,
                dimensionCodes = s.cube.dims.Select(d => d.code).ToArray(),
                memberCodes = r.members.Select(m => server.member(m).code).ToArray(),
                value = r.value,
                userId = r.user,
                timestamp = r.timestamp,
            };
        }

        public getSupplementalSchedulesResponse getSupplementalSchedules(getSupplementalSchedulesRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return new getSupplementalSchedulesResponse
                {
                    schedules = server.schedules.Where(s => request.formSetId < 0 || s.formSet.id == request.formSetId).Select(s => new SupplementalScheduleDTO
                    {
                        id = s.id,
                        code = s.code,
                        name = s.name,
                        formSetId = s.formSet.id,
                        vcubeId = s.cube.id,
                        detailDimensionId = s.detailDim.id,
                        rows = s.rows.Select(r => toDTO(s, r)).ToArray(),
                    }).ToArray()
                };
            }
        }

        public saveSupplementalRowsResponse saveSupplementalRows(saveSupplementalRowsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                requireWriter("change supplemental schedules");
                ScheduleRec s = server.schedules.FirstOrDefault(x => x.id == request.scheduleId);
                if (s == null && !string.IsNullOrEmpty(request.scheduleCode) && !string.IsNullOrEmpty(request.modelCode))
                {
                    // the first save of a table's details makes its schedule; its lines are of the detail dimension
                    s = new ScheduleRec
                    {
                        id = server.nextId++,
                        code = request.scheduleCode,
                        name = request.scheduleCode,
                        formSet = formSet(request.formSetId),
                        cube = server.cubeByCode(request.modelCode),
                        detailDim = server.dims.First(d => d.role == "DETAIL"),
                    };
                    server.schedules.Add(s);
                }
                if (s == null)
                {
                    throw new ArgumentException("No supplemental schedule " + request.scheduleId + ".");
                }
                HashSet<int> deleted = new HashSet<int>(request.deletedRowIds ?? new int[0]);
                s.rows.RemoveAll(r => deleted.Contains(r.id));
                List<int> ids = new List<int>();
                foreach (SupplementalRowDTO dto in request.rows ?? new SupplementalRowDTO[0])
                {
                    MemberRec detail;
                    if (dto.detailMemberCode == null)
                    {
                        throw new ArgumentException("A row without its detail line.");
                    }
                    if (!s.detailDim.byCode.TryGetValue(dto.detailMemberCode, out detail))
                    {
                        // a line the user added: the schedule keeps it (a member of no hierarchy)
                        detail = s.rows.Select(r => r.detail).FirstOrDefault(d => string.Equals(d.code, dto.detailMemberCode, StringComparison.OrdinalIgnoreCase))
                            ?? new MemberRec { id = server.nextId++, code = dto.detailMemberCode, name = dto.detailMemberName ?? dto.detailMemberCode, dim = s.detailDim };
                    }
                    if (!s.detailDim.byCode.ContainsKey(detail.code))
                    {
                        detail.name = dto.detailMemberName ?? detail.name;
                        detail.description = dto.detailMemberDescription ?? detail.description;
                    }
                    int[] members = membersByCodes(s.cube, dto.dimensionCodes, dto.memberCodes, true);
                    if (members == null)
                    {
                        throw new ArgumentException("The row's crossing is not one of the schedule's model.");
                    }
                    SuppRow row = s.rows.FirstOrDefault(r => dto.rowId > 0 && r.id == dto.rowId);
                    if (row == null)
                    {
                        row = new SuppRow { id = server.nextId++ };
                        s.rows.Add(row);
                    }
                    row.detail = detail;
                    row.members = members;
                    row.value = dto.value;
                    row.user = userName;
                    row.timestamp = FMServer.nowMillis();
                    ids.Add(row.id);
                }
                return new saveSupplementalRowsResponse { scheduleId = s.id, rowIds = ids.ToArray() };
            }
        }

        /// <summary>A crossing of the cube from dimension and member codes (aligned); null when one is unknown.</summary>
        private int[] membersByCodes(CubeRec c, string[] dimCodes, string[] memberCodes, bool requireAll)
        {
            if (dimCodes == null || memberCodes == null || dimCodes.Length != memberCodes.Length)
            {
                return null;
            }
            List<int> dimIds = new List<int>(), memberIds = new List<int>();
            for (int i = 0; i < dimCodes.Length; i++)
            {
                DimRec d = c.dims.FirstOrDefault(x => string.Equals(x.code, dimCodes[i], StringComparison.OrdinalIgnoreCase));
                MemberRec m;
                if (d == null || memberCodes[i] == null || !d.byCode.TryGetValue(memberCodes[i], out m))
                {
                    return null;
                }
                dimIds.Add(d.id);
                memberIds.Add(m.id);
            }
            return server.align(c, dimIds.ToArray(), memberIds.ToArray(), requireAll);
        }

        public void setSupplementalDetailsScope(setSupplementalDetailsScopeRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                requireWriter("change the supplemental details scope");
                formSet(request.formSetId).supplementalDetailsScope = request.scope;
            }
        }

        public getSupplementalCellDetailsResponse getSupplementalCellDetails(getSupplementalCellDetailsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                HashSet<int> wanted = new HashSet<int>(request.supplementalScheduleIdList ?? new int[0]);
                List<string> headers = null, crossings = new List<string>(), users = new List<string>();
                List<double> values = new List<double>();
                List<long> times = new List<long>();
                foreach (ScheduleRec s in server.schedules.Where(x => wanted.Count == 0 || wanted.Contains(x.id)))
                {
                    int[] at = membersByCodes(s.cube, request.dimensionCodeList ?? new string[0], request.memberCodeList ?? new string[0], false);
                    if (at == null)
                    {
                        continue;
                    }
                    HierRec[] hiers = s.cube.dims.Select(d => d.defaultHierarchy).ToArray();
                    Dictionary<int, double>[] under = s.cube.dims.Select((d, k) => server.leafWeights(server.member(at[k]), hiers[k])).ToArray();
                    if (headers == null)
                    {
                        headers = s.cube.dims.Select(d => d.name).ToList();
                        headers.Add(s.detailDim.name);
                    }
                    foreach (SuppRow r in s.rows.Where(r => r.members.Select((m, k) => under[k].ContainsKey(m)).All(x => x)))
                    {
                        crossings.AddRange(r.members.Select(m => server.member(m).code));
                        crossings.Add(r.detail.code);
                        values.Add(r.value);
                        users.Add(r.user);
                        times.Add(r.timestamp);
                    }
                }
                return new getSupplementalCellDetailsResponse
                {
                    response = new CellDetailsDTO
                    {
                        columnHeaders = (headers ?? new List<string>()).ToArray(),
                        crossings = crossings.ToArray(),
                        values = values.ToArray(),
                        userIDs = users.ToArray(),
                        timestamps = times.ToArray(),
                        complete = true,
                    }
                };
            }
        }

        // ================================================================================================
        // Cell details
        // ================================================================================================

        public getCellDetailsResponse getCellDetails(getCellDetailsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                CubeRec c = server.cubeById(request.vcubeId);
                int[] at = server.align(c, request.dimensionIdList, request.memberIdList, false);
                if (at == null)
                {
                    throw new ArgumentException("The crossing is not one of model " + request.vcubeId + ".");
                }
                HierRec[] hiers = c.dims.Select(d => d.defaultHierarchy).ToArray();
                int ex = c.dims.FindIndex(d => d.id == request.excludeDim);
                HashSet<int> excluded = new HashSet<int>(request.excludeIdList ?? new int[0]);

                // Rows: (members, fact type, schedule, value, user, time)
                List<Tuple<int[], string, string, double, string, long>> rows = new List<Tuple<int[], string, string, double, string, long>>();
                foreach (KeyValuePair<FactRec, double> p in server.factsUnder(c, at, hiers))
                {
                    rows.Add(Tuple.Create(p.Key.members, "base", "", p.Key.value, p.Key.user, p.Key.timestamp));
                }
                Dictionary<int, double>[] under = c.dims.Select((d, k) => server.leafWeights(server.member(at[k]), hiers[k])).ToArray();
                foreach (ScheduleRec s in server.schedules.Where(x => x.cube == c))
                {
                    foreach (SuppRow r in s.rows.Where(r => r.members.Select((m, k) => under[k].ContainsKey(m) && under[k][m] != 0.0).All(x => x)))
                    {
                        rows.Add(Tuple.Create(r.members, "supplemental", s.id.ToString(CultureInfo.InvariantCulture), r.value, r.user, r.timestamp));
                    }
                }
                rows = rows.Where(r => ex < 0 || !excluded.Contains(r.Item1[ex]))
                    .OrderBy(r => string.Join(",", r.Item1)).ThenBy(r => r.Item6).ToList();
                bool complete = true;
                if (request.maxFacts > 0 && rows.Count > request.maxFacts)
                {
                    rows = rows.Take(request.maxFacts).ToList();
                    complete = false;
                }

                int cur = c.dims.FindIndex(d => d.role == "CURRENCY"), time = c.dims.FindIndex(d => d.role == "TIME");
                List<string> headers = c.dims.Select(d => d.code).ToList();
                headers.Add("Fact type");
                headers.Add("Schedule");
                CellDetailsDTO dto = new CellDetailsDTO
                {
                    columnHeaders = headers.ToArray(),
                    crossings = rows.SelectMany(r => r.Item1.Select(m => server.member(m).code).Concat(new[] { r.Item2, r.Item3 })).ToArray(),
                    values = rows.SelectMany(r => new[] { r.Item4, converted(c, r.Item1, r.Item4, cur, time) }).ToArray(),
                    userIDs = rows.Select(r => r.Item5 ?? "").ToArray(),
                    timestamps = rows.Select(r => r.Item6).ToArray(),
                    complete = complete,
                };
                return new getCellDetailsResponse { cellDetails = dto };
            }
        }

        /// <summary>A fact's value in the cube's reporting currency at the average rate of its period.</summary>
        private double converted(CubeRec c, int[] members, double value, int cur, int time)
        {
            if (cur < 0 || c.reportingCurrency == null)
            {
                return value;
            }
            string timeCode = time >= 0 ? server.member(members[time]).code : null;
            return value * server.crossRate("AVG", server.member(members[cur]).code, c.reportingCurrency, timeCode);
        }

        // ================================================================================================
        // Allocation
        // ================================================================================================

        /// <summary>Checks every cell, then writes all or nothing; one result for the group.</summary>
        private WritebackResult writeAll(CubeRec c, List<int[]> cells, List<double> values, int formSetId)
        {
            WritebackResult r = new WritebackResult
            {
                vcubeId = c.id,
                dimensionIds = c.dims.Select(d => d.id).ToArray(),
                memberIds = cells.ToArray(),
                values = values.ToArray(),
                results = new int[cells.Count],
            };
            for (int i = 0; i < cells.Count; i++)
            {
                int code = server.writeCode(_session, c, cells[i], formSetId, -1, -1);
                if (code == WriteResultCodes.NO_ERROR && (server.ruleLevelAt(c, cells[i], formSetId, -1) & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET)) != 0)
                {
                    code = WriteResultCodes.HELD;
                }
                if (code == WriteResultCodes.NO_ERROR && (double.IsNaN(values[i]) || double.IsInfinity(values[i])))
                {
                    code = WriteResultCodes.NOT_A_NUMBER;
                }
                r.results[i] = code;
            }
            r.hasError = r.results.Any(x => x != WriteResultCodes.NO_ERROR);
            if (!r.hasError)
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    server.store(c, cells[i], values[i], userName);
                }
            }
            return r;
        }

        private int[] withMember(CubeRec c, int[] baseCrossing, int dimId, int memberId)
        {
            int[] x = (int[])baseCrossing.Clone();
            int k = c.dims.FindIndex(d => d.id == dimId);
            MemberRec m = server.member(memberId);
            if (k < 0 || m == null || m.dim != c.dims[k])
            {
                return null;
            }
            x[k] = memberId;
            return x;
        }

        private double current(CubeRec c, int[] cell)
        {
            double v = server.valueOf(c, cell, c.dims.Select(d => d.defaultHierarchy).ToArray());
            return double.IsNaN(v) ? 0.0 : v;
        }

        private WritebackResult[] invalid(int vcubeId)
        {
            return new[] { new WritebackResult { hasError = true, vcubeId = vcubeId, results = new[] { WriteResultCodes.INVALID_CROSSING } } };
        }

        public WritebackResult[] allocateAndOffset(allocateAndOffsetRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                CubeRec c = server.cubeById(request.vcubeId);
                int[] others = server.align(c, request.otherDimensionIdList ?? new int[0], request.otherMemberIdList ?? new int[0], false);
                int[] dest = request.destinationMemberIdList ?? new int[0];
                // A rollup source gives its own amount: the one kept on its virtual child.
                int sourceId = server.member(-request.sourceMemberId) != null ? -request.sourceMemberId : request.sourceMemberId;
                int[] source = others == null ? null : withMember(c, others, request.allocationDimensionId, sourceId);
                if (source == null || dest.Length == 0)
                {
                    return invalid(request.vcubeId);
                }
                List<int[]> cells = new List<int[]>();
                List<double> values = new List<double>();
                double share = request.value / dest.Length;
                foreach (int d in dest)
                {
                    int[] cell = withMember(c, others, request.allocationDimensionId, d);
                    if (cell == null)
                    {
                        return invalid(request.vcubeId);
                    }
                    cells.Add(cell);
                    values.Add(current(c, cell) + share);
                }
                cells.Add(source);
                values.Add(current(c, source) - request.value);
                return new[] { writeAll(c, cells, values, request.formSetId) };
            }
        }

        public WritebackResult[] allocateProportionally(allocateProportionallyRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                CubeRec c = server.cubeById(request.vcubeId);
                int[] others = server.align(c, request.otherDimensionIdList ?? new int[0], request.otherMemberIdList ?? new int[0], false);
                int[] dest = request.destinationMemberIdList ?? new int[0];
                // A rollup source gives its own amount: the one kept on its virtual child.
                int sourceId = server.member(-request.sourceMemberId) != null ? -request.sourceMemberId : request.sourceMemberId;
                int[] source = others == null ? null : withMember(c, others, request.allocationDimensionId, sourceId);
                if (source == null || dest.Length == 0)
                {
                    return invalid(request.vcubeId);
                }
                List<int[]> cells = new List<int[]>();
                foreach (int d in dest)
                {
                    int[] cell = withMember(c, others, request.allocationDimensionId, d);
                    if (cell == null)
                    {
                        return invalid(request.vcubeId);
                    }
                    cells.Add(cell);
                }
                double[] w = weightsFromCube(server.cubeById(request.weightVcubeId), request.allocationDimensionId, dest);
                if (w.Sum() == 0.0)
                {
                    w = cells.Select(x => current(c, x)).ToArray();
                }
                if (w.Sum() == 0.0)
                {
                    w = dest.Select(x => 1.0).ToArray();
                }
                double total = w.Sum();
                List<double> values = cells.Select((x, i) => current(c, x) + request.valueToAllocate * w[i] / total).ToList();
                cells.Add(source);
                values.Add(current(c, source) - request.valueToAllocate);
                return new[] { writeAll(c, cells, values, request.formSetId) };
            }
        }

        /// <summary>Weights of the destination members: the weight cube's stored values whose member in the
        /// allocation dimension lies under each destination (any other members); zeros without a weight cube.</summary>
        private double[] weightsFromCube(CubeRec wc, int allocationDimensionId, int[] dest)
        {
            double[] w = new double[dest.Length];
            int k = wc == null ? -1 : wc.dims.FindIndex(d => d.id == allocationDimensionId);
            if (k < 0)
            {
                return w;
            }
            HierRec h = wc.dims[k].defaultHierarchy;
            for (int i = 0; i < dest.Length; i++)
            {
                MemberRec m = server.member(dest[i]);
                if (m == null || m.dim != wc.dims[k])
                {
                    continue;
                }
                Dictionary<int, double> leaves = server.leafWeights(m, h);
                w[i] = Math.Max(0.0, server.facts.Values.Where(f => f.cube == wc && leaves.ContainsKey(f.members[k])).Sum(f => f.value * leaves[f.members[k]]));
            }
            return w;
        }

        /// <summary>
        /// The table's own dimensions come as -1 (the server resolves them): every roll-up crossing of their members
        /// (in the default hierarchy; the other dimensions at the members read) is reallocated over its leaves, the
        /// widest first, so that an inner roll-up is reallocated after the one that holds it.
        /// </summary>
        public reallocateTableResponse reallocateTable(reallocateTableRequest wrapper)
        {
            TableReallocationRequest request = wrapper.request;
            int[] dimIds = request.dimensionIds ?? new int[0], reads = request.readMemberIds ?? new int[0];
            TableReallocationResult all = new TableReallocationResult { results = new int[0], failureDimensionIds = new int[0], compressedFailureMemberIds = new string[0] };
            lock (server.sync)
            {
                List<int[]> crossings = new List<int[]> { new int[0] };
                for (int i = 0; i < reads.Length; i++)
                {
                    DimRec d = server.dimById(i < dimIds.Length ? dimIds[i] : -1);
                    IEnumerable<int> members = reads[i] != -1 || d == null || d.defaultHierarchy == null ? new[] { reads[i] } : d.defaultHierarchy.parents.Keys.OrderBy(m => m).ToArray();
                    crossings = crossings.SelectMany(x => members.Select(m => x.Concat(new[] { m }).ToArray())).ToList();
                }
                Func<int[], int> width = x => x.Select(m => server.member(m) == null ? 1 : server.leafWeights(server.member(m), server.member(m).dim.defaultHierarchy).Count).Aggregate(1, (a, b) => a * b);
                try
                {
                    foreach (int[] x in crossings.Where(x => x.Any(m => server.member(m) != null && !server.member(m).dim.isLeaf(m))).OrderByDescending(width))
                    {
                        request.readMemberIds = x;
                        TableReallocationResult r = reallocate(request, double.NaN);
                        all.results = all.results.Concat(r.results).ToArray();
                        all.numTotalCells += r.numTotalCells;
                        all.numFailureCells += r.numFailureCells;
                        if (r.hasError && !all.hasError)
                        {
                            all.failureDimensionIds = r.failureDimensionIds;
                            all.compressedFailureMemberIds = r.compressedFailureMemberIds;
                        }
                        all.hasError |= r.hasError;
                    }
                }
                finally
                {
                    request.readMemberIds = reads;
                }
            }
            return new reallocateTableResponse { tableReallocationResult = all };
        }

        /// <summary>Allocates the crossing's value (or the written value, when not NaN) over its leaves.</summary>
        internal TableReallocationResult reallocate(TableReallocationRequest request, double written)
        {
            lock (server.sync)
            {
                server.live(_session);
                TableReallocationResult result = new TableReallocationResult { results = new int[0], failureDimensionIds = new int[0], compressedFailureMemberIds = new string[0] };
                int[] dimIds = request.dimensionIds ?? new int[0];
                CubeRec c = server.cubes.FirstOrDefault(x => x.factSetId == request.factSetId && dimIds.All(d => x.dims.Any(y => y.id == d)))
                    ?? server.cubes.FirstOrDefault(x => dimIds.All(d => x.dims.Any(y => y.id == d)));
                int[] at = c == null ? null : server.align(c, dimIds, request.readMemberIds ?? new int[0], false);
                if (at == null)
                {
                    result.hasError = true;
                    result.results = new[] { WriteResultCodes.INVALID_CROSSING };
                    return result;
                }
                HierRec[] hiers = c.dims.Select(d => d.defaultHierarchy).ToArray();
                double total = double.IsNaN(written) ? server.valueOf(c, at, hiers) : written;
                if (double.IsNaN(total))
                {
                    total = 0.0;
                }

                // The leaves under the crossing with their signs (weights of leafWeights).
                List<KeyValuePair<int[], double>> leaves = new List<KeyValuePair<int[], double>> { new KeyValuePair<int[], double>(new int[0], 1.0) };
                for (int k = 0; k < c.dims.Count; k++)
                {
                    Dictionary<int, double> lw = server.leafWeights(server.member(at[k]), hiers[k]);
                    leaves = leaves.SelectMany(p => lw.Where(x => x.Value != 0.0).OrderBy(x => x.Key)
                        .Select(x => new KeyValuePair<int[], double>(p.Key.Concat(new[] { x.Key }).ToArray(), p.Value * x.Value))).ToList();
                }
                HashSet<int> excluded = new HashSet<int>(request.excludedMemberIds ?? new int[0]);
                HashSet<string> protectedCells = protectedKeys(c, request.dataProtectionQuery);
                CubeRec weightCube = request.weightVCubeId > 0 ? server.cubeById(request.weightVCubeId) : null;

                List<int> codes = new List<int>();
                List<int[]> failed = new List<int[]>();
                List<int> free = new List<int>();
                double fixedSum = 0.0;
                for (int i = 0; i < leaves.Count; i++)
                {
                    int[] cell = leaves[i].Key;
                    double cur = storedOrZero(c, cell);
                    bool fixedCell = cell.Any(excluded.Contains) || protectedCells.Contains(string.Join(",", cell));
                    int code = fixedCell ? WriteResultCodes.NO_ERROR : server.writeCode(_session, c, cell, -1, -1, request.token);
                    if (code == WriteResultCodes.NO_ERROR && !fixedCell
                        && (server.ruleLevelAt(c, cell, formSetOfCube(c), -1) & (CellRuleBits.HELD_FORM | CellRuleBits.HELD_FORM_SET)) != 0)
                    {
                        fixedCell = true;
                    }
                    if (fixedCell || code != WriteResultCodes.NO_ERROR)
                    {
                        fixedSum += cur * leaves[i].Value;
                        if (code != WriteResultCodes.NO_ERROR && cur != 0.0)
                        {
                            codes.Add(code);
                            failed.Add(cell);
                        }
                        continue;
                    }
                    free.Add(i);
                }
                double remaining = total - fixedSum;
                double[] w = free.Select(i => leaves[i].Value * (weightCube != null ? weightAt(weightCube, c, leaves[i].Key) : storedOrZero(c, leaves[i].Key))).ToArray();
                if (w.Sum() == 0.0 && free.Count > 0)
                {
                    w = free.Select(i => 1.0).ToArray();
                }
                double wsum = w.Sum();

                result.numTotalCells = free.Count + failed.Count;
                result.numFailureCells = failed.Count;
                if (failed.Count > Math.Max(0, request.maxErrorAllowed))
                {
                    free.Clear();
                }
                for (int j = 0; j < free.Count; j++)
                {
                    KeyValuePair<int[], double> leaf = leaves[free[j]];
                    double v = leaf.Value * remaining * w[j] / wsum;
                    // a leaf that keeps its value (but for rounding) is left as it was written
                    FactRec kept;
                    if (server.facts.TryGetValue(FMServer.factKey(c, leaf.Key), out kept) ? Math.Abs(kept.value - v) > 1e-9 * Math.Max(1.0, Math.Abs(v)) : v != 0.0)
                    {
                        server.store(c, leaf.Key, v, userName);
                    }
                    codes.Add(WriteResultCodes.NO_ERROR);
                }
                result.results = codes.ToArray();
                result.hasError = failed.Count > 0;
                if (failed.Count > 0)
                {
                    result.failureDimensionIds = c.dims.Select(d => d.id).ToArray();
                    result.compressedFailureMemberIds = c.dims.Select((d, k) => string.Join(",", failed.Select(f => f[k]).Distinct())).ToArray();
                }
                return result;
            }
        }

        private int formSetOfCube(CubeRec c)
        {
            FormSetRec fs = server.formSets.FirstOrDefault(f => f.cubes.Contains(c));
            return fs != null ? fs.id : -1;
        }

        private double storedOrZero(CubeRec c, int[] cell)
        {
            FactRec f;
            return server.facts.TryGetValue(FMServer.factKey(c, cell), out f) ? f.value : 0.0;
        }

        /// <summary>The weight cube's value at the leaf (its dimensions taken from the leaf, the others at their
        /// top), not below zero.</summary>
        private double weightAt(CubeRec wc, CubeRec c, int[] cell)
        {
            int[] dimIds = c.dims.Where(d => wc.dims.Contains(d)).Select(d => d.id).ToArray();
            int[] memberIds = c.dims.Select((d, k) => k).Where(k => wc.dims.Contains(c.dims[k])).Select(k => cell[k]).ToArray();
            int[] at = server.align(wc, dimIds, memberIds, false);
            double v = at == null ? double.NaN : server.valueOf(wc, at, wc.dims.Select(d => d.defaultHierarchy).ToArray());
            return double.IsNaN(v) ? 0.0 : Math.Max(0.0, v);
        }

        private HashSet<string> protectedKeys(CubeRec c, DataProtectionQueryDTO dpq)
        {
            HashSet<string> keys = new HashSet<string>();
            if (dpq == null || dpq.crossings == null)
            {
                return keys;
            }
            foreach (int[] crossing in dpq.crossings)
            {
                int[] at = server.align(c, dpq.dimensionIds, crossing, false);
                if (at != null)
                {
                    keys.Add(string.Join(",", at));
                }
            }
            return keys;
        }

        // ================================================================================================
        // Comments
        // ================================================================================================

        private static CommentDTO toDTO(CommentRec r)
        {
            return new CommentDTO
            {
                id = r.id,
                threadId = r.threadId,
                parentId = r.parentId,
                vcubeId = r.cubeId,
                formSetId = r.formSetId,
                dimensionIds = (int[])r.dimIds.Clone(),
                memberIds = (int[])r.memberIds.Clone(),
                text = r.text,
                userId = r.user,
                timestamp = r.timestamp,
                lastModified = r.modified,
            };
        }

        private bool commentsAllowed(int formSetId)
        {
            FormSetRec fs = server.formSetById(formSetId);
            return fs == null || fs.allowComments;
        }

        public addCommentResponse addComment(addCommentRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                if (!commentsAllowed(request.formSetId))
                {
                    throw new InvalidOperationException("The form set does not allow comments.");
                }
                if (string.IsNullOrEmpty(request.text))
                {
                    throw new ArgumentException("A comment needs a text.");
                }
                CubeRec c = server.cubeById(request.vcubeId);
                int[] at = server.align(c, request.dimensionIds, request.memberIds, false);
                if (at == null)
                {
                    throw new ArgumentException("The crossing is not one of model " + request.vcubeId + ".");
                }
                CommentRec parent = request.parentCommentId > 0 ? server.comments.FirstOrDefault(x => x.id == request.parentCommentId) : null;
                if (request.parentCommentId > 0 && parent == null)
                {
                    throw new ArgumentException("No comment " + request.parentCommentId + " to answer.");
                }
                int id = server.nextId++;
                CommentRec r = new CommentRec
                {
                    id = id,
                    threadId = parent != null ? parent.threadId : id,
                    parentId = parent != null ? parent.id : -1,
                    cubeId = c.id,
                    formSetId = request.formSetId,
                    dimIds = c.dims.Select(d => d.id).ToArray(),
                    memberIds = at,
                    text = request.text,
                    user = userName,
                    timestamp = FMServer.nowMillis(),
                };
                r.modified = r.timestamp;
                server.comments.Add(r);
                return new addCommentResponse { comment = toDTO(r) };
            }
        }

        public getCommentsResponse getComments(getCommentsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                IEnumerable<CommentRec> list = server.comments.Where(x =>
                    (request.vcubeId < 0 || x.cubeId == request.vcubeId) && (request.formSetId < 0 || x.formSetId == request.formSetId || x.formSetId < 0));
                if (request.dimensionIds != null && request.memberIds != null)
                {
                    list = list.Where(x =>
                    {
                        int[] at = server.align(server.cubeById(x.cubeId), request.dimensionIds, request.memberIds, false);
                        return at != null && at.SequenceEqual(x.memberIds);
                    });
                }
                return new getCommentsResponse { comments = list.OrderBy(x => x.threadId).ThenBy(x => x.timestamp).Select(toDTO).ToArray() };
            }
        }

        private CommentRec ownComment(int commentId)
        {
            CommentRec r = server.comments.FirstOrDefault(x => x.id == commentId);
            if (r == null)
            {
                throw new ArgumentException("No comment " + commentId + ".");
            }
            if (r.user != userName && !_session.hasCapability("CapFormAdmin"))
            {
                throw new UnauthorizedAccessException("Only the author may change the comment.");
            }
            return r;
        }

        public void updateComment(updateCommentRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                CommentRec r = ownComment(request.commentId);
                r.text = request.text;
                r.modified = FMServer.nowMillis();
            }
        }

        public void removeComment(removeCommentRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                CommentRec r = ownComment(request.commentId);
                server.comments.Remove(r);
                // Answers to the removed comment move up to its parent.
                foreach (CommentRec x in server.comments.Where(x => x.parentId == r.id))
                {
                    x.parentId = r.parentId;
                }
                if (r.threadId == r.id)
                {
                    CommentRec next = server.comments.Where(x => x.threadId == r.id).OrderBy(x => x.timestamp).FirstOrDefault();
                    foreach (CommentRec x in server.comments.Where(x => x.threadId == r.id))
                    {
                        x.threadId = next.id;
                    }
                }
            }
        }

        public void removeCommentThread(removeCommentThreadRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                ownComment(request.threadId);
                server.comments.RemoveAll(x => x.threadId == request.threadId);
            }
        }

        public doesFormSetAllowCommentsResponse doesFormSetAllowComments(doesFormSetAllowCommentsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                FormSetRec fs = server.formSetById(request.formSetId);
                return new doesFormSetAllowCommentsResponse { allowComments = fs != null && fs.allowComments };
            }
        }

        // ================================================================================================
        // Custom actions, content, information maps, forecast
        // ================================================================================================

        public getCustomActionsResponse getCustomActions(getCustomActionsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return new getCustomActionsResponse
                {
                    actions = server.formSets.Where(f => request.formSetId < 0 || f.id == request.formSetId)
                        .SelectMany(f => f.actions).GroupBy(a => a.name).Select(g => g.First())
                        .Select(a => new CustomActionDTO
                        {
                            name = a.name, desc = a.desc, onReadTable = a.onReadTable, onWriteTable = a.onWriteTable,
                            onCells = a.onCells, onLabels = a.onLabels, onRollups = a.onRollups,
                        }).ToArray()
                };
            }
        }

        public runActionResponse runAction(runActionRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                if (!server.formSets.SelectMany(f => f.actions).Any(a => a.name == request.actionName))
                {
                    throw new ArgumentException("No custom action " + request.actionName + ".");
                }
                if (request.vCubeId < 0 && server.baseUrl != null && server.formSets.SelectMany(f => f.actions).Any(a => a.name == request.actionName && a.onLabels))
                {
                    return new runActionResponse { resultUrl = server.baseUrl + "/actions/" + Uri.EscapeDataString(request.actionName) };   // a label: no crossing
                }
                CubeRec c = server.cubeById(request.vCubeId);
                int[] at = server.align(c, request.dimensionIdList, request.memberIdList, false);
                if (at == null)
                {
                    throw new ArgumentException("The crossing is not one of model " + request.vCubeId + ".");
                }
                if (server.baseUrl == null)
                {
                    throw new InvalidOperationException("The server's HTTP endpoint is not running (log on with host 127.0.0.1 and a port).");
                }
                StringBuilder url = new StringBuilder(server.baseUrl);
                url.Append("/actions/").Append(Uri.EscapeDataString(request.actionName)).Append("?cube=").Append(Uri.EscapeDataString(c.code));
                for (int k = 0; k < c.dims.Count; k++)
                {
                    url.Append('&').Append(Uri.EscapeDataString(c.dims[k].code)).Append('=').Append(Uri.EscapeDataString(server.member(at[k]).code));
                }
                return new runActionResponse { resultUrl = url.ToString() };
            }
        }

        public contentExistsResponse contentExists(contentExistsRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                return new contentExistsResponse { contentExists = server.content.ContainsKey(FMServer.contentKey(request.contentPath, request.fileName, request.documentType)) };
            }
        }

        public void deleteContent(deleteContentRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                requireWriter("delete content");
                server.content.Remove(FMServer.contentKey(request.contentPath, request.fileName, request.documentType));
            }
        }

        public createIMAPResponse createIMAP(createIMAPRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                if (_session.readOnly || !_session.hasCapability("CapExcelReporting"))
                {
                    return new createIMAPResponse { status = IMAPStatus.NOT_AUTHORIZED };
                }
                if (string.IsNullOrEmpty(request.imapName) || string.IsNullOrEmpty(request.queryString))
                {
                    return new createIMAPResponse { status = IMAPStatus.INVALID_REQUEST };
                }
                try
                {
                    XDocument.Parse(request.queryString);
                }
                catch (XmlException)
                {
                    return new createIMAPResponse { status = IMAPStatus.INVALID_REQUEST };
                }
                string key = (request.metadataFolder ?? "").TrimEnd('/') + "/" + request.imapName;
                if (server.imaps.ContainsKey(key))
                {
                    return new createIMAPResponse { status = IMAPStatus.ALREADY_EXISTS };
                }
                server.imaps[key] = request;
                return new createIMAPResponse { status = IMAPStatus.SUCCESS };
            }
        }

        public getForecastPromptValsXMLResponse getForecastPromptValsXML(getForecastPromptValsXMLRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                XElement prompts = new XElement("prompts");
                foreach (CubeRec c in server.cubes.Where(x => request == null || request.vcubeId < 0 || x.id == request.vcubeId))
                {
                    XElement ce = new XElement("cube", new XAttribute("id", c.id), new XAttribute("code", c.code), new XAttribute("name", c.name));
                    foreach (DimRec d in c.dims.Where(x => x.role == "TIME" || x.role == "ACCOUNT" || x.role == "ORGANIZATION"))
                    {
                        XElement de = new XElement("dimension", new XAttribute("id", d.id), new XAttribute("code", d.code), new XAttribute("role", d.role));
                        foreach (MemberRec m in d.members.Where(x => d.isLeaf(x.id) && d.defaultHierarchy.contains(x.id)))
                        {
                            de.Add(new XElement("value", new XAttribute("id", m.id), new XAttribute("code", m.code), new XAttribute("name", m.name)));
                        }
                        ce.Add(de);
                    }
                    prompts.Add(ce);
                }
                // the forecast's own prompt: how many periods ahead
                prompts.Add(new XElement("horizon", new XAttribute("name", "Periods"), new XAttribute("value", "3")));
                return new getForecastPromptValsXMLResponse { forecastResponse = new ForecastResponse { promptValsXML = prompts.ToString(SaveOptions.DisableFormatting) } };
            }
        }

        /// <summary>A linear trend (least squares) of each series over its periods, carried on for the periods asked.</summary>
        public runForecastResponse runForecast(runForecastRequest request)
        {
            lock (server.sync)
            {
                server.live(_session);
                DimRec time = server.cubeById(request.vcubeId).dims.First(d => d.role == "TIME");
                HierRec h = time.defaultHierarchy;
                int last = request.timeMemberIds[request.timeMemberIds.Length - 1];
                List<MemberRec> level = time.members.Where(m => h.contains(m.id) && h.levelOf(m.id) == h.levelOf(last)).ToList();
                int at = level.FindIndex(m => m.id == last);
                string[] codes = Enumerable.Range(1, request.periods)
                    .Select(k => at + k < level.Count ? level[at + k].code : level[level.Count - 1].code + "+" + (at + k - level.Count + 1)).ToArray();
                double[][] values = request.series.Select(y =>
                {
                    // the periods without a value (NaN) are left out of the trend
                    List<int> xs = Enumerable.Range(0, y.Length).Where(x => !double.IsNaN(y[x])).ToList();
                    double mx = xs.Count == 0 ? 0 : xs.Average(), my = xs.Count == 0 ? 0 : xs.Average(x => y[x]);
                    double sxx = xs.Sum(x => (x - mx) * (x - mx)), slope = sxx == 0 ? 0 : xs.Sum(x => (x - mx) * (y[x] - my)) / sxx;
                    return Enumerable.Range(1, request.periods).Select(k => my + slope * (y.Length - 1 + k - mx)).ToArray();
                }).ToArray();
                return new runForecastResponse { periodCodes = codes, values = values };
            }
        }
    }
}
