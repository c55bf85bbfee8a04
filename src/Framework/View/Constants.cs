// Client framework (Com.Sas.Ses.OfficeIntegration.View): constants of the view layer: worksheet-function names
// and formula patterns of CDA formulas, style names, verb ids and option strings of tables.
namespace Com.Sas.Ses.OfficeIntegration.View
{
    public class Constants : Com.Sas.Ses.OfficeIntegration.Model.Constants
    {
        // Worksheet functions the add-in serves (CDAInterfaces).
        public const string FMSConstantCDAGetMethodName = "CDAGet";
        public const string FMSConstantCDANameMethodName = "CDAName";
        public const string FMSConstantCDADescMethodName = "CDADesc";
        public const string FMSConstantCDAPropertyMethodName = "CDAProperty";
        public const string FMSConstantCDARateMethodName = "CDARate";
        public const string FMSConstantCDAXRateMethodName = "CDAXRate";
        public const string FMSConstantCDACXRateMethodName = "CDACXRate";
        public const string FMSConstantCDACommentMethodName = "CDAComment";

        // Client calculated members and the functions usable in their formulas.
        public const string FMSConstantCalculatedMemberMethodName = "fmCalculatedMember";
        public const string FMSConstantCalculatedMemberMethodName_fmValue = "fmValue";
        public const string FMSConstantCalculatedMemberMethodName_fmCode = "fmCode";
        public const string FMSConstantCalculatedMemberMethodName_fmProperty = "fmProperty";
        public const string FMSConstantCalculatedMemberMethodName_fmRate = "fmRate";
        public const string FMSConstantCalculatedMemberMethodName_fmXRate = "fmXRate";
        public const string FMSConstantCalculatedMemberMethodName_fmCXRate = "fmCXRate";

        // CDA formula patterns. "NQ": the arguments are cell references, not quoted strings.
        // {0} the anchor/report cell, {1} the ", dimension, member" arguments, {2} the argument separator.
        public const string CDAGet_Method_Signature_NQ = FMSConstantCDAGetMethodName + "({0}{1})";
        public const string CDAName_Method_Signature_NQ = FMSConstantCDANameMethodName + "({0}{2} {1})";
        public const string CDADesc_Method_Signature_NQ = FMSConstantCDADescMethodName + "({0}{2} {1})";
        /// <summary>{0} CDAGet call, {1} flip factor, {2} scale factor.</summary>
        public const string CDAGet_Method_Flip_No_Parens = "{0}{1}{2}";
        public const string CDAGet_Method_Flip_String_Cell_Ref = "*{0}";
        public const string CDAGet_Method_Scale_String = "*{0}";
        /// <summary>{0} dimension code, {1} member code, {2} argument separator.</summary>
        public const string CDA_DMTuple = "\"{0}\"{2} \"{1}\"";
        public const string CDARateCXRateRATE_TYPE = "RATE_TYPE";
        /// <summary>{0} cube code, {1} the remaining arguments, each led by a separator.</summary>
        public const string CDARate_Method_Signature = FMSConstantCDARateMethodName + "(\"{0}\"{1})";
        public const string CDAXRate_Method_Signature = FMSConstantCDAXRateMethodName + "(\"{0}\"{1})";
        public const string CDACXRate_Method_Signature = FMSConstantCDACXRateMethodName + "(\"{0}\"{1})";

        public const string FMSConstantFormatProtectionMapModeCreate = "create";
        /// <summary>The application type written with each write-back record.</summary>
        public const string FMS_APPTYPE_STR = "FM";
        public const int RefreshParms_Requery = 1;

        // Excel style names of the parts of a table.
        public const string StyleName_ColumnHeader = "FM Column Header";
        public const string StyleName_RowHeader = "FM Row Header";
        public const string StyleName_ColumnDrillableHeader = "FM Column Drillable Header";
        public const string StyleName_RowDrillableHeader = "FM Row Drillable Header";
        public const string StyleName_Data = "FM Data";
        public const string StyleName_ErrorCell = "FM Error Cell";
        public const string StyleName_DrillPath = "FM Drill Path";
        public const string StyleName_SlicerSelector = "FM Slicer Selector";
        public const string StyleName_EntryDataReadOnly = "FM Entry Data Read Only";
        public const string StyleName_EntryDataWriteable = "FM Entry Data Writeable";
        public const string StyleName_EntryDataProtectedMember = "FM Entry Data Protected Member";
        public const string StyleName_EntryDataReadProtectedMember = "FM Entry Data Read Protected Member";
        public const string StyleName_EntryDataSupplementedMember = "FM Entry Data Supplemented Member";
        public const string StyleName_EntryDataNoQuery = "FM Entry Data No Query";
        public const string StyleName_EntryDataHeldCell = "FM Entry Data Held Cell";
        public const string StyleName_EntryDataProtectedHoldableCell = "FM Entry Data Protected Holdable Cell";
        public const string StyleName_ClientCalculatedMemberDataEntry = "FM Calculated Member Data Entry";
        public const string StyleName_ClientCalculatedMemberReadOnly = "FM Calculated Member Read Only";

        // Table verb ids (same numbers as the main menu items).
        public const int Table_Verb_DrillDown_id = 7020;
        public const int Table_Verb_DrillUp_id = 7021;
        public const int Table_Verb_Expand_id = 7022;
        public const int Table_Verb_Collapse_id = 7023;
        public const int Table_Verb_ReverseNavigationDirection_id = 7025;
        public const int Table_Verb_HideMember_id = 7026;
        public const int Table_Verb_ExpandAll_id = 7027;

        public const string ViewNameExtension_DataTable = "_DataTable";
        public const string Create_Table_QuerySuffix = "_Query";

        // Table option strings (FMTable macro properties).
        public const string Table_filterValues_None = "None";
        public const string Table_filterValues_NaN = "NaN";
        public const string Table_filterValues_Zeros = "Zeros";
        public const string Table_filterValues_NaNAndZeros = "NaNAndZeros";
        public const string Table_filterLocations_None = "None";
        public const string Table_filterLocations_Rows = "Rows";
        public const string Table_filterLocations_Columns = "Columns";
        public const string Table_filterLocations_RowsAndColumns = "RowsAndColumns";
        public const string Table_creditsDebitsDisplay_Default = "Default";
        public const string Table_creditsDebitsDisplay_Positive = "Positive";
        public const string Table_creditsDebitsDisplay_Negative = "Negative";

        /// <summary>How table styles are applied when a table formula cell is resolved or a CDA string is built.</summary>
        public enum ApplyTableStylesSetting
        {
            default_apply_behavior,
            Apply,
            NEVER_APPLY,
            NO,
            ForRefresh,
            SHALLOW,
            WITH_ATTACH,
            ExistingTableOnly,
            ApplyInFormulasOnly,
            ApplyInClipboard,
            CDA_OTHER_PROPERTIES_ONLY
        }

        public class ChunkType
        {
            /// <summary>The chunk type of the data cells of a table.</summary>
            public const Chunk.ChunkType Value_Chunk = Chunk.ChunkType.DATA;
        }

        public enum UserNameReturnCode
        {
            Okay,
            UsernameUnknown,
            UsernameInUse
        }

        /// <summary>Kinds of views; the name stem of generated view names.</summary>
        public class ViewTypes
        {
            public const string Table = "Table";
            public const string TABLE = Table;
            public const string DataTable = "DataTable";
        }
    }
}
