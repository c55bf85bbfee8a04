using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.View;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>The book's side of calculated members: their formula templates (invariant or user locale) and the list.</summary>
    public interface CalculatedMemberInterface
    {
        string[] getFormulaTemplates(CalculatedMember[] cms, bool useUserLocale);
        string getFormulaTemplate(CalculatedMember cm, bool useUserLocale);
        void setFormulaTemplate(CalculatedMember cm, string formulaTemplate, bool useUserLocale);
        void addCalculatedMembers(CalculatedMember[] cms);
        void removeCalculatedMembers(CalculatedMember[] cms);
    }

    /// <summary>Makes the cell formulas of a calculated member's block of a table.</summary>
    public interface CalculatedMemberRenderInterface
    {
        string[,] getCalculatedMemberFormulas(string formulaTemplate, QueryChunk qc, int hidx, int[] midxs, bool[] frowsA, bool[] fcolsA, bool ignoreRowFilter, bool ignoreColumnFilter);
    }

    /// <summary>Gives the value a calculated member's cell has in the sheet.</summary>
    public interface CalculatedMemberEvaluatorInterface
    {
        object getCalculatedMemberValue(ViewCoordinate vCoordCM);
    }

    /// <summary>
    /// A member the user defines by a formula over other members of a dimension (kept with the table). The formula
    /// is kept invariant (for storing) and in the user's locale (for showing).
    /// </summary>
    public class CalculatedMember
    {
        [XmlAttribute] public string code;
        [XmlAttribute] public string dimTypeCode;
        [XmlAttribute] public string cubeCode;
        [XmlAttribute] public string name;
        /// <summary>The member replaces a server member of the same code (its value is calculated instead).</summary>
        [XmlAttribute] public bool replaceMember;
        private string _invariant, _userLocale;
        [XmlIgnore] private CalculatedMemberInterface _cmi;

        public CalculatedMember() { }

        public CalculatedMember(string code, string dimTypeCode, string cubeCode, string formulaInvariant)
        {
            this.code = code; this.dimTypeCode = dimTypeCode; this.cubeCode = cubeCode; _invariant = formulaInvariant;
        }

        public void setCalculatedMemberInterface(CalculatedMemberInterface cmi) { _cmi = cmi; }

        /// <summary>The formula with invariant separators (as stored).</summary>
        public string formulaInvariant
        {
            get
            {
                if (_invariant == null && _cmi != null && _userLocale != null) _invariant = _cmi.getFormulaTemplate(this, false);
                return _invariant ?? _userLocale;
            }
            set { _invariant = value; }
        }

        /// <summary>The formula as the user writes it.</summary>
        [XmlIgnore]
        public string formulaUserLocale
        {
            get
            {
                if (_userLocale == null && _cmi != null && _invariant != null) return _cmi.getFormulaTemplate(this, true) ?? _invariant;
                return _userLocale ?? _invariant;
            }
            set
            {
                _userLocale = value;
                // the new template is stored (on the hidden sheet), then read back in its invariant form
                if (_cmi != null) { _cmi.setFormulaTemplate(this, value, true); _invariant = null; _invariant = _cmi.getFormulaTemplate(this, false) ?? value; }
                else if (_invariant == null) _invariant = value;
            }
        }

        public int getDimTypeId(Query query)
        {
            Hierarchy h = query?.cube?.getHierarchyByDimensionTypeCode(dimTypeCode);
            return h == null ? -1 : h.dimensionTypeId;
        }

        /// <summary>The member that stands for this calculated member in a hierarchy.</summary>
        public Member toMember(Hierarchy h)
        {
            Member server = replaceMember ? h?.getMember(code) : null;
            int id = server != null ? server.Id : -(2000000 + Math.Abs((dimTypeCode + "." + code).GetHashCode() % 1000000));
            return new Member(id, code, name ?? code, name ?? code, h?.dimensionDTO) { clientMember = true, clientCalculated = true, replacedWithClientCalculatedMember = replaceMember };
        }
    }

    /// <summary>Something kept in the workbook's XML that reads older versions of itself and brings them up to date.</summary>
    public interface ConversionInterface
    {
        int getFileVersion();
        void convertFromVersion(int fileVersion);
    }

    /// <summary>Brings persisted objects of older book versions up to the current one.</summary>
    public static class Conversion
    {
        public static void convert(ConversionInterface ci)
        {
            if (ci == null) return;
            int v = ci.getFileVersion();
            if (v < Constants.XML_Book_Version)
            {
                Global.DebugMessage("Converting from book version " + v + " to " + Constants.XML_Book_Version, Global.DebugMessageLevel.INFO);
                ci.convertFromVersion(v);
            }
        }
    }

    /// <summary>An Excel style by its name and local name.</summary>
    public class StyleWrapper
    {
        public string Name;
        public string NameLocal;

        public StyleWrapper() { }
        public StyleWrapper(string name, string nameLocal) { Name = name; NameLocal = nameLocal; }
        public override string ToString() { return NameLocal ?? Name; }
    }

    /// <summary>Self-tests of a book version that the table properties dialog can run.</summary>
    public class UnitTest
    {
        public readonly int bookVersion;
        public UnitTest(int bookVersion) { this.bookVersion = bookVersion; }
    }

    /// <summary>How a refresh goes: its parameters (View.Constants.RefreshParms_*), why, and who hears of write-back results.</summary>
    public class RefreshOptions
    {
        public const int Refresh_Reason_Unknown = 0;
        public const int Refresh_Reason_User = 1;
        public const int Refresh_Reason_WriteBack = 2;

        public int RefreshParms;
        public int reason;
        public WriteBackResponseHandler wbrh;

        public RefreshOptions(int refreshParms, int reason) { RefreshParms = refreshParms; this.reason = reason; }
    }

    /// <summary>A note of a table kept by crossing.</summary>
    public class NoteCell
    {
        public Crossing crossing;
        public string note;

        public NoteCell() { }
        public NoteCell(Crossing crossing, string note) { this.crossing = crossing; this.note = note; }

        public bool equals(Crossing c, Query query) { return crossing != null && crossing.equals(c, query); }
    }

    /// <summary>What a formula cell of a data chunk adds to the chunk (its formula and where it is).</summary>
    public class DataChunkExtension
    {
        public string formula;
        public int row;
        public int column;
    }

    /// <summary>A dimension type code as it is kept in XML.</summary>
    public class DimTypeCodeXml
    {
        [XmlAttribute] public string code;
        public DimTypeCodeXml() { }
        public DimTypeCodeXml(string code) { this.code = code; }
    }

    /// <summary>Dimension type roles by name (ids of DimensionTypeRoles).</summary>
    public static class DimensionType
    {
        public const int MEASURE = DimensionTypeRoles.MeasureRoleId;
        public const int ACCOUNT = DimensionTypeRoles.AccountRoleId;
        public const int TIME = DimensionTypeRoles.TimeRoleId;
    }

    /// <summary>The chunk types of a table under their other names.</summary>
    public static class ChunkTypes
    {
        public const Chunk.ChunkType TData = Chunk.ChunkType.DATA;
        public const Chunk.ChunkType DataItem = Chunk.ChunkType.DATA;
    }

    /// <summary>The data chunk type under the name the table operations use.</summary>
    public static class ChunkType
    {
        public const Chunk.ChunkType Data = Chunk.ChunkType.DATA;
    }

    /// <summary>The chunk types of an Office table.</summary>
    public static class OfficeTableChunk
    {
        public static class Type
        {
            public const Chunk.ChunkType DATA = Chunk.ChunkType.DATA;
        }
    }

    /// <summary>The arguments of the add-in's book events.</summary>
    public class FMAddInEventArgs : EventArgs
    {
        public readonly object book;
        public FMAddInEventArgs() { }
        public FMAddInEventArgs(object book) { this.book = book; }
    }

    /// <summary>Where a verb acts: a cell of the view.</summary>
    public class VerbLocInfo
    {
        public ViewCoordinate vcoord;
        public VerbLocInfo() { }
        public VerbLocInfo(ViewCoordinate vcoord) { this.vcoord = vcoord; }
    }

    /// <summary>What a verb gets to act on: the cells of the selection and the verb's own user info.</summary>
    public class VerbUserInfo
    {
        public VerbLocInfo[] locs = new VerbLocInfo[0];
        public object userInfo;
    }

    /// <summary>Cells of a table are no longer highlighted (their crossing codes).</summary>
    public class CrossingsUnhilitedEventArgs : EventArgs
    {
        public readonly List<string> crossingCodes;
        public CrossingsUnhilitedEventArgs(List<string> crossingCodes) { this.crossingCodes = crossingCodes ?? new List<string>(); }
    }

    /// <summary>The members of shared slicers changed (dimension type indices and the slicers).</summary>
    public class SlicerChangeEventArgs : EventArgs
    {
        public readonly List<int> dimensionTypeIds;
        public readonly List<SharedSlicer> slicers;
        public SlicerChangeEventArgs(List<int> dimensionTypeIds, List<SharedSlicer> slicers)
        {
            this.dimensionTypeIds = dimensionTypeIds ?? new List<int>();
            this.slicers = slicers ?? new List<SharedSlicer>();
        }
    }

    /// <summary>A table was pivoted: its dimensions, the new shared slicers and which of them are new.</summary>
    public class ViewPivotOperationEventArgs : EventArgs
    {
        public readonly object dimensions;
        public readonly List<SharedSlicer> sharedSlicers;
        public readonly List<bool> deltaBased;
        public ViewPivotOperationEventArgs(object dimensions, List<SharedSlicer> sharedSlicers, List<bool> deltaBased)
        {
            this.dimensions = dimensions;
            this.sharedSlicers = sharedSlicers ?? new List<SharedSlicer>();
            this.deltaBased = deltaBased ?? new List<bool>();
        }
    }

    /// <summary>The properties of a view changed (its name, the properties).</summary>
    public class ViewPropertiesChangedEventArgs : EventArgs
    {
        public readonly string viewName;
        public readonly object properties;
        public ViewPropertiesChangedEventArgs(string viewName, object properties) { this.viewName = viewName; this.properties = properties; }
    }

    /// <summary>
    /// What a table shows, kept to go back to it (comments navigate to other cells): the table, its query's choices
    /// (XML) and the sheet's selection.
    /// </summary>
    public class DisplaySnapshot
    {
        private Table _table;
        private string _queryXml;

        public static DisplaySnapshot create(Table table)
        {
            if (table == null || table.getQuery() == null) return null;
            return new DisplaySnapshot { _table = table, _queryXml = Extensions.toXML(table.getQuery(), false) };
        }

        /// <summary>Whether the table still exists and shows something else than when the snapshot was taken.</summary>
        public bool canReactivate()
        {
            Query q = _table?.getQuery();
            return q != null && _queryXml != null && Extensions.toXML(q, false) != _queryXml;
        }

        /// <summary>Gives the table back the members it showed and refreshes it.</summary>
        public void reactivate()
        {
            Query q = _table?.getQuery();
            if (q == null || _queryXml == null) return;
            Query old = Extensions.fromXML<Query>(_queryXml);
            foreach (var pair in new[] { Tuple.Create(q.rowQueryChunk, old.rowQueryChunk), Tuple.Create(q.columnQueryChunk, old.columnQueryChunk), Tuple.Create(q.slicerQueryChunk, old.slicerQueryChunk) })
            {
                if (pair.Item1 == null || pair.Item2 == null) continue;
                pair.Item1.displayed = pair.Item2.displayed;
                pair.Item1.invalidate();
            }
            _table.refresh();
        }
    }
}
