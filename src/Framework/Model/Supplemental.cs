// Client framework, model: supplemental data. A supplemental table lists detail lines (the members of a
// detail dimension) under an account cell of a source table, with measures (columns) per line; a provider keeps
// the lines. The built-in provider is the server's supplemental schedules.
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>Where the details of a form are kept (sent to the server as its int value).</summary>
    public enum SupplementalDetailsScope
    {
        Undefined = 0,
        Form = 1,
        FormSet = 2,
    }

    /// <summary>The model a supplemental table's details belong to: the form set and the model (cube) code.</summary>
    public class SupplementalDataModelEnvironment
    {
        /// <summary>The form set id.</summary>
        public int formId = -1;
        public string modelCode;

        public SupplementalDataModelEnvironment()
        {
        }
    }

    /// <summary>The user the details are read and written for.</summary>
    public class SupplementalDataUserEnvironment
    {
        public string userId;
        public int[] localeIds;

        public SupplementalDataUserEnvironment()
        {
        }
    }

    /// <summary>A hierarchy as a supplemental data provider sees it: by codes.</summary>
    public class SupplementalDataHierarchy
    {
        public string dimensionTypeCode;
        public int dimensionTypeRole;
        public string dimensionCode;
        public string hierarchyCode;

        public SupplementalDataHierarchy(string dimensionTypeCode, int dimensionTypeRole, string dimensionCode, string hierarchyCode)
        {
            this.dimensionTypeCode = dimensionTypeCode;
            this.dimensionTypeRole = dimensionTypeRole;
            this.dimensionCode = dimensionCode;
            this.hierarchyCode = hierarchyCode;
        }
    }

    /// <summary>The values a measure accepts, when it is a choice list.</summary>
    public class SupplementalDataValidation
    {
        public string[] validStrings;
    }

    /// <summary>A measure (column) of a supplemental table: its value type and when it may be edited.</summary>
    public class SupplementalDataMeasureMember
    {
        public const int ValueType_Number = 0;
        public const int ValueType_String = 1;
        public const int ValueType_Boolean = 2;
        public const int ValueType_Date = 3;
        public const int ValueType_Timestamp = 4;

        public const int EditRule_Always = 0;
        public const int EditRule_Never = 1;
        public const int EditRule_NewDetailMemberOnly = 2;

        public int valueType = ValueType_Number;
        public int editRule = EditRule_Always;
        public SupplementalDataValidation validation;
        /// <summary>True for a measure of the built-in (server) provider.</summary>
        public bool isFM;

        public bool getIsFM()
        {
            return isFM;
        }

        /// <summary>Whether the measure may be edited on a detail line.</summary>
        public bool isEditable(SupplementalDataDetailMember detail)
        {
            switch (editRule)
            {
                case EditRule_Never:
                    return false;
                case EditRule_NewDetailMemberOnly:
                    return detail != null && (detail.memberState & SupplementalDataDetailMember.MemberState_NewlyAdded) != 0;
                default:
                    return true;
            }
        }
    }

    /// <summary>A measure known by its code.</summary>
    public class SupplementalDataMember : SupplementalDataMeasureMember
    {
        public string code;
        public string name;
        public string description;
    }

    /// <summary>A detail line (member of the detail dimension) of a supplemental table.</summary>
    public class SupplementalDataDetailMember
    {
        /// <summary>memberState bits.</summary>
        public const int MemberState_Saved = 0;
        public const int MemberState_NewlyAdded = 1;
        public const int MemberState_Changed = 2;
        public const int MemberState_Deleted = 4;

        public string code;
        public string name;
        public string description;
        public int memberState = MemberState_Saved;
        /// <summary>The provider's id of the line (-1 until saved).</summary>
        public int rowId = -1;
        /// <summary>The line's values by crossing (SupplementalUtils.rowKey), the provider's row ids of the saved ones, and the keys changed since.</summary>
        [System.Xml.Serialization.XmlIgnore] public Dictionary<string, double> values = new Dictionary<string, double>();
        [System.Xml.Serialization.XmlIgnore] public Dictionary<string, int> rowIds = new Dictionary<string, int>();
        [System.Xml.Serialization.XmlIgnore] public HashSet<string> changedKeys = new HashSet<string>();
    }

    /// <summary>What a supplemental table says about its model and user (SupplementalTable implements it).</summary>
    public interface SupplementalTableInterface
    {
        SupplementalDataModelEnvironment getSupplementalDataModelEnvironment();
        SupplementalDataUserEnvironment getSupplementalDataUserEnvironment();
    }

    /// <summary>A keeper of supplemental detail lines.</summary>
    public interface SupplementalDataProviderInterface
    {
        /// <summary>The names of the kinds of detail lines of the hierarchies (the "new line" menu items).</summary>
        string[] getMemberTypeNames(SupplementalDataModelEnvironment modelEnv, SupplementalDataHierarchy[] hierarchies, SupplementalDataUserEnvironment userEnv);

        /// <summary>Brings the provider's schedules of the form set up to date (all of them, or the given ones).</summary>
        void synchSupplementalSchedules(SupplementalDataModelEnvironment modelEnv, int[] scheduleIds, bool all, SupplementalDataUserEnvironment userEnv);
    }

    /// <summary>The built-in provider: the server's supplemental schedules of the form set.</summary>
    public class FMSupplementalDataProvider : SupplementalDataProviderInterface
    {
        private readonly ServerProviderInterface _serverProvider;
        private readonly Dictionary<int, SupplementalScheduleDTO> _schedules = new Dictionary<int, SupplementalScheduleDTO>();

        public FMSupplementalDataProvider(ServerProviderInterface serverProvider)
        {
            _serverProvider = serverProvider;
        }

        /// <summary>One kind of line per hierarchy: its dimension, by name.</summary>
        public string[] getMemberTypeNames(SupplementalDataModelEnvironment modelEnv, SupplementalDataHierarchy[] hierarchies, SupplementalDataUserEnvironment userEnv)
        {
            if (hierarchies == null || hierarchies.Length == 0)
                return new string[0];
            DimensionDTO[] dims = null;
            try
            {
                dims = _serverProvider.getODCS().getDimensions(new getDimensionsRequest());
            }
            catch (Exception e)
            {
                Global.TraceException(e, "Reading the detail dimensions failed.");
            }
            List<string> names = new List<string>();
            foreach (SupplementalDataHierarchy h in hierarchies)
            {
                if (h == null)
                    continue;
                DimensionDTO d = dims == null ? null : dims.FirstOrDefault(x => string.Equals(x.code, h.dimensionCode, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.dimensionTypeCode, h.dimensionTypeCode, StringComparison.OrdinalIgnoreCase));
                string name = d != null && !string.IsNullOrEmpty(d.name) ? d.name : (h.dimensionCode ?? h.dimensionTypeCode);
                if (!string.IsNullOrEmpty(name) && !names.Contains(name))
                    names.Add(name);
            }
            return names.ToArray();
        }

        /// <summary>Reads the form set's schedules from the server (only the given ones unless all).</summary>
        public void synchSupplementalSchedules(SupplementalDataModelEnvironment modelEnv, int[] scheduleIds, bool all, SupplementalDataUserEnvironment userEnv)
        {
            getSupplementalSchedulesRequest req = new getSupplementalSchedulesRequest();
            req.formSetId = modelEnv != null ? modelEnv.formId : -1;
            getSupplementalSchedulesResponse resp = _serverProvider.getFMExcelService().getSupplementalSchedules(req);
            if (resp == null || resp.schedules == null)
                return;
            foreach (SupplementalScheduleDTO s in resp.schedules)
            {
                if (all || scheduleIds == null || Array.IndexOf(scheduleIds, s.id) >= 0)
                    _schedules[s.id] = s;
            }
        }

        /// <summary>A schedule as last synchronised (null when not read).</summary>
        public SupplementalScheduleDTO getSchedule(int scheduleId)
        {
            SupplementalScheduleDTO s;
            return _schedules.TryGetValue(scheduleId, out s) ? s : null;
        }

        /// <summary>The schedule of the form set with the given code, read from the server (null when there is none yet).</summary>
        public SupplementalScheduleDTO findSchedule(SupplementalDataModelEnvironment modelEnv, string scheduleCode)
        {
            synchSupplementalSchedules(modelEnv, null, true, null);
            return _schedules.Values.FirstOrDefault(s => string.Equals(s.code, scheduleCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Saves changed and new lines of a schedule and removes deleted ones; returns the lines' ids. A schedule not yet
        /// on the server (scheduleId -1) is made there with the code, for the model; scheduleId is then its id.
        /// </summary>
        public int[] saveRows(SupplementalDataModelEnvironment modelEnv, string scheduleCode, ref int scheduleId, SupplementalRowDTO[] rows, int[] deletedRowIds)
        {
            saveSupplementalRowsRequest req = new saveSupplementalRowsRequest();
            req.scheduleId = scheduleId;
            req.scheduleCode = scheduleCode;
            req.formSetId = modelEnv != null ? modelEnv.formId : -1;
            req.modelCode = modelEnv != null ? modelEnv.modelCode : null;
            req.rows = rows ?? new SupplementalRowDTO[0];
            req.deletedRowIds = deletedRowIds ?? new int[0];
            saveSupplementalRowsResponse resp = _serverProvider.getFMExcelService().saveSupplementalRows(req);
            _schedules.Remove(scheduleId);
            if (resp != null && resp.scheduleId > 0)
                scheduleId = resp.scheduleId;
            return resp == null ? new int[0] : resp.rowIds;
        }
    }

    /// <summary>
    /// The cube of a supplemental table: the source table's cube's dimensions with the detail dimension replaced by
    /// the client's detail lines, plus the client's measures.
    /// </summary>
    public class SupplementalTableCube : Cube
    {
        /// <summary>The server's id of the table's supplemental schedule (-1 until known).</summary>
        public int scheduleId = -1;
        public readonly Cube sourceCube;
        private readonly ClientDetailHierarchy _detail;
        private readonly ClientMeasureHierarchy _measure;

        public SupplementalTableCube(Cube sourceCube, string code, ClientDetailHierarchy detail, ClientMeasureHierarchy measure)
        {
            this.sourceCube = sourceCube;
            _detail = detail;
            _measure = measure;
            Code = code;
            if (sourceCube != null)
            {
                Id = sourceCube.Id;
                Name = sourceCube.Name;
                Description = sourceCube.Description;
                serverProvider = sourceCube.serverProvider;
                writeableFactSetID = sourceCube.writeableFactSetID;
                reportingCurrencyCode = sourceCube.reportingCurrencyCode;
                DTO = sourceCube.DTO;
            }
            List<Hierarchy> shared = sourceCube == null ? new List<Hierarchy>()
                : sourceCube.hierarchies.Where(h => h != null && (detail == null || h.dimensionTypeId != detail.dimensionTypeId)
                    && (measure == null || h.dimensionTypeId != measure.dimensionTypeId)).ToList();
            List<Hierarchy> all = new List<Hierarchy>(shared);
            if (detail != null)
                all.Add(detail);
            if (measure != null)
                all.Add(measure);
            hierarchies = all.ToArray();
            // the source cube's hierarchies stay its own
            foreach (Hierarchy h in shared)
                h.cube = sourceCube;
        }

        public new ClientMeasureHierarchy getMeasureHierarchy()
        {
            return _measure;
        }

        public ClientDetailHierarchy getDetailHierarchy()
        {
            return _detail;
        }

        /// <summary>The code of the member the detail lines are under (the total line).</summary>
        public string detailOwnerCode;

        /// <summary>
        /// The value of a cell of a detail line (null when it has none), as the line holds it; writable as its measure's
        /// edit rule allows. On the total line: the sum of the lines, when they hold values there. False otherwise (the
        /// cell is the server's).
        /// </summary>
        public bool getDetailValue(TupleHM[] crossing, out object value, out bool writable)
        {
            value = null;
            writable = false;
            TupleHM d = crossing == null ? null : crossing.FirstOrDefault(t => t != null && t.hierarchy == _detail);
            if (d == null || d.member == null)
                return false;
            string key = SupplementalUtils.rowKey(crossing, _detail, detailOwnerCode);
            if (d.member.Code == detailOwnerCode)
            {
                double[] values = _detail.detailMembers.Where(l => l.code != detailOwnerCode && l.values.ContainsKey(key)).Select(l => l.values[key]).ToArray();
                value = values.Sum();
                return values.Length > 0;
            }
            SupplementalDataDetailMember line = _detail.getSupplementalDataDetailMember(d.member);
            if (line == null)
                return false;
            double v;
            if (line.values.TryGetValue(key, out v))
                value = v;
            TupleHM m = crossing.FirstOrDefault(t => t != null && t.hierarchy == _measure);
            SupplementalDataMeasureMember measure = m == null || _measure == null ? null : _measure.getSupplementalDataMeasureMember(m.member);
            writable = measure == null || measure.isEditable(line);
            return true;
        }
    }

    public static class SupplementalUtils
    {
        /// <summary>The member code without the virtual-child suffix ("_VC", see Hierarchy.getVirtualChild).</summary>
        public static string stripVC(string code)
        {
            const string suffix = "_VC";
            if (code != null && code.Length > suffix.Length && code.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return code.Substring(0, code.Length - suffix.Length);
            return code;
        }

        /// <summary>A detail line's crossing as the provider keeps it: dimension=member codes in dimension order, the owner for the detail dimension.</summary>
        public static string rowKey(TupleHM[] crossing, Hierarchy detail, string ownerCode)
        {
            return rowKey(crossing.Where(t => t != null && t.member != null && t.hierarchy != null)
                .Select(t => new KeyValuePair<string, string>(t.hierarchy.dimensionTypeCode, t.hierarchy == detail ? ownerCode : t.member.Code)));
        }

        public static string rowKey(IEnumerable<KeyValuePair<string, string>> codes)
        {
            return string.Join("|", codes.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value).ToArray());
        }

        /// <summary>The dimension and member codes of a row key.</summary>
        public static KeyValuePair<string, string>[] parseRowKey(string key)
        {
            return key.Split('|').Select(p => p.Split('=')).Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToArray();
        }
    }
}
