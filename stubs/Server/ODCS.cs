// Stand-in for the financial planning server (replacement, in process): the ODCS data service (metadata,
// members, cell values, writes, cell rules, exchange rates) as the client framework reaches it: its interface
// and DTO/request types. The behaviour is in ODCSImpl.cs, on the data of FMServer (FMServer.cs).
//
// Usage: a session's service is `FMServerSession.getODCS()`. Ids: cubes (VCubeDTO.ID), dimensions
// (DimensionDTO.ID, which is also the dimension type id), hierarchies and members (unique across dimensions).
// A crossing is an int[] of member ids aligned with an int[] of dimension ids; a cube dimension missing from
// the crossing means "the top of its default hierarchy" for reads and is an INVALID_CROSSING for writes.
using System;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model.FMExcelService;

namespace Com.Sas.Ses.OfficeIntegration.Server.ODCS
{
    public interface ODCSWebServiceInterface
    {
        // ---- metadata ----
        VCubeDTO[] getCubes(getCubesRequest request);
        DimensionDTO[] getDimensions(getDimensionsRequest request);
        HierarchyDTO[] getHierarchies(getHierarchiesRequest request);
        /// <summary>Members of a hierarchy in tree order (depth first), each with parentId and level.</summary>
        MemberDTO[] getMembersAsTree(getMembersAsTreeRequest request);
        /// <summary>Members by id or by code (names, descriptions, properties, account type).</summary>
        MemberDTO[] getMembers(getMembersRequest request);

        // ---- data ----
        /// <summary>One CellValueDTO per crossing: leaf values as stored (and written), parents summed from
        /// their children (account signs by debit/credit), writability and the rule bits at the crossing.</summary>
        CellValueDTO[] getCellValues(getCellValuesRequest request);
        /// <summary>Stores leaf values; one code per crossing (WriteResultCodes).</summary>
        WritebackResult writeCells(writeCellsRequest request);
        getExchangeRateResponse getExchangeRate(getExchangeRateRequest request);

        // ---- cell rules (hold, protect, visibility) ----
        CellProtectionRuleDTO[] getCellProtectionRules(getCellProtectionRulesRequest request);
        /// <summary>Stores the rules (a rule with id 0 or -1 gets a new id, an existing id is replaced; a rule whose
        /// crossing already has a rule of the form merges its level bits into it). Returns them as stored.</summary>
        CellProtectionRuleDTO[] setCellProtectionRules(setCellProtectionRulesRequest request);
        /// <summary>Clears the bits `level` of the given rules (all bits when level is 0); a rule left without
        /// bits is removed.</summary>
        void removeCellProtectionRules(removeCellProtectionRulesRequest request);
    }

    /// <summary>Bits of CellProtectionRuleDTO.level / ruleMask / CellValueDTO.ruleLevel. The framework's
    /// Constants.CELL_* should have these values.</summary>
    public static class CellRuleBits
    {
        public const int HELD_FORM_SET = 1;
        public const int HELD_FORM = 2;
        public const int PROTECTION_FORM = 4;
        public const int VISIBILITY_NON_TABLE = 8;
        public const int ALL = 15;
        /// <summary>CellProtectionRuleDTO.protectType values.</summary>
        public const int PROTECT_TYPE_READ = 0;
        public const int PROTECT_TYPE_WRITE = 1;
        /// <summary>DimTypeMemberSelectorDTO.memberSelectionRule bit: the selector also covers the member's
        /// descendants (without it, the member itself).</summary>
        public const byte SELECT_DESCENDANTS = 4;
    }

    // ======================================================================================================
    // DTOs
    // ======================================================================================================

    public class BaseEntityDTO
    {
        public int ID;
        public string code;
        public string name;
        public string description;
    }

    public class VCubeDTO : BaseEntityDTO
    {
        public int[] dimensionIds;
        public int writeableFactSetID;
        public string reportingCurrencyCode;
    }

    /// <summary>A dimension (ID is also its dimension type id). role: ACCOUNT, ORGANIZATION, TIME, CURRENCY,
    /// MEASURE, DETAIL or OTHER.</summary>
    public class DimensionDTO : BaseEntityDTO
    {
        public string dimensionTypeCode;
        public string role;
        public int[] hierarchyIds;
        public int defaultHierarchyId;
    }

    public class HierarchyDTO : BaseEntityDTO
    {
        public int dimensionId;
        public bool isDefault;
        public int[] rootMemberIds;
    }

    public class OrientationDTO : BaseEntityDTO
    {
        public int[] rowDimensionIds;
        public int[] columnDimensionIds;
    }

    public class MemberPropertyDTO
    {
        public string name;
        public string value;
    }

    public class MemberDTO : BaseEntityDTO
    {
        public int dimensionId;
        /// <summary>The hierarchy the parent/level/children are read in.</summary>
        public int hierarchyId;
        /// <summary>-1 for a root.</summary>
        public int parentId;
        public int level;
        public int[] childIds;
        public bool isLeaf;
        /// <summary>ASSET, LIABILITY, EQUITY, REVENUE, EXPENSE, STATISTICAL, or null outside the account
        /// dimension.</summary>
        public string accountType;
        /// <summary>Debit account (ASSET, EXPENSE); false for credit and non-accounts.</summary>
        public bool debit;
        public MemberPropertyDTO[] properties;
    }

    public class CellValueDTO
    {
        /// <summary>NaN when nothing is stored under the crossing.</summary>
        public double value;
        public bool hasData;
        /// <summary>Leaf in every dimension, user may write, form not locked by another, no protect rule.</summary>
        public bool writable;
        /// <summary>Why not writable (WriteResultCodes; NO_ERROR when writable).</summary>
        public int writeCode;
        /// <summary>OR of the level bits of the rules of the form covering the crossing.</summary>
        public int ruleLevel;
    }

    public class DimTypeMemberSelectorDTO
    {
        public int dimensionTypeId;
        public MemberID[] memberIds;
        public byte[] memberSelectionRule;
    }

    public class CellProtectionRuleDTO
    {
        public int id;
        public int vcubeId;
        public int formSetId;
        /// <summary>0 or -1: a rule of the whole form set.</summary>
        public int formId;
        /// <summary>CellRuleBits.</summary>
        public int level;
        public int protectType;
        public int ruleType;
        public int targetObjectId;
        public DimTypeMemberSelectorDTO[] dimTypeMemberSelectors;
    }

    // ======================================================================================================
    // Requests and responses
    // ======================================================================================================

    public class getCubesRequest { public int formSetId = -1; public int[] localeIdList; }
    public class getDimensionsRequest { public int vcubeId = -1; }
    public class getHierarchiesRequest { public int dimensionId = -1; }

    public class getMembersAsTreeRequest
    {
        public int hierarchyId;
        /// <summary>Start at these members (null: the hierarchy's roots).</summary>
        public int[] rootMemberIds;
        /// <summary>Levels below the start members to return; -1: all.</summary>
        public int depth = -1;
        /// <summary>Members left out with their descendants.</summary>
        public int[] excludedMemberIds;
        public int[] localeIdList;
    }

    public class getMembersRequest
    {
        public int dimensionId = -1;
        /// <summary>-1: the dimension's default hierarchy.</summary>
        public int hierarchyId = -1;
        public int[] memberIds;
        public string[] memberCodes;
        public int[] localeIdList;
    }

    public class getCellValuesRequest
    {
        public int vcubeId;
        public int formSetId = -1;
        public int formId = -1;
        public int[] dimensionIds;
        /// <summary>Optional, aligned with dimensionIds (-1: default hierarchy): the hierarchy that sums.</summary>
        public int[] hierarchyIds;
        public int[][] crossings;
    }

    public class writeCellsRequest
    {
        public int vcubeId;
        public int factSetId;
        public int formSetId = -1;
        public int formId = -1;
        /// <summary>Entity token of the form's lock (lockForm), -1 when none.</summary>
        public int token = -1;
        public int[] dimensionIds;
        public int[][] crossings;
        public double[] values;
    }

    /// <summary>Rate of one unit of fromCurrencyCode in toCurrencyCode (null: the base currency) for a rate
    /// type (AVG, END) and period code; a parent period averages its periods' rates.</summary>
    public class getExchangeRateRequest
    {
        public string rateTypeCode;
        public string fromCurrencyCode;
        public string toCurrencyCode;
        public string timeCode;
    }
    public class getExchangeRateResponse { public double rate; public string baseCurrencyCode; }

    /// <summary>Rules of the cube (vcubeId -1: all) for the form set and form (its own and the form set's),
    /// whose level has a bit of ruleMask.</summary>
    public class getCellProtectionRulesRequest
    {
        public int vcubeId = -1;
        public int formSetId;
        public int formId;
        public int ruleMask = CellRuleBits.ALL;
    }

    public class setCellProtectionRulesRequest { public int formSetId; public int formId; public CellProtectionRuleDTO[] rules; }
    public class removeCellProtectionRulesRequest { public int[] ruleIds; public int level; }
}
