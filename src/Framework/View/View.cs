// Client framework (Com.Sas.Ses.OfficeIntegration.View): the elements of a workbook's form. A FormElement can be
// refreshed (the book, its views); a Rendered element is drawn by a controller; a View is placed on a sheet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>An element of the form that is refreshed: it tells its refresh listener before, during and after.</summary>
    public abstract class FormElement
    {
        /// <summary>Internal (unique) name of the element.</summary>
        public string name;

        [XmlIgnore] public bool isRefreshing;
        [XmlIgnore] public RefreshEventInterface rei;
        [XmlIgnore] public ScreenInterface screenInterface;

        /// <summary>Refreshes the element: preRefresh, refresh, onRefresh and postRefresh of the listener.</summary>
        public void elementRefresh()
        {
            if (isRefreshing)
                return;
            object frozen = screenInterface != null ? screenInterface.freezeScreenUpdating() : null;
            isRefreshing = true;
            try
            {
                if (rei != null)
                    rei.preRefresh();
                doRefresh();
                if (rei != null)
                    rei.onRefresh();
            }
            finally
            {
                isRefreshing = false;
                if (screenInterface != null)
                    screenInterface.thaw(frozen);
            }
            if (rei != null)
                rei.postRefresh();
        }

        /// <summary>The element's own work of a refresh (query, layout).</summary>
        protected abstract void doRefresh();
    }

    /// <summary>An element drawn by a controller; the controller hears of its creation and deletion.</summary>
    public abstract class Rendered : FormElement
    {
        [XmlIgnore] public Book book;
        [XmlIgnore] public ViewEventInterface vei;
    }

    /// <summary>A view of the book placed on a sheet: a table, a data table, ...</summary>
    [XmlInclude(typeof(Table)), XmlInclude(typeof(OlapTable)), XmlInclude(typeof(SupplementalTable)), XmlInclude(typeof(DataTable))]
    public abstract class View : Rendered
    {
        public string id;
        public string userName;
        public string clientName;
        public string sheet;
        [XmlElement("row")] public int _row = 1;
        [XmlElement("column")] public int _column = 1;
        [XmlElement("height")] public int _height = 1;
        [XmlElement("width")] public int _width = 1;

        [XmlIgnore] public ViewInterface vi;
        [XmlIgnore] public bool isDeleting;
        /// <summary>True when the view must be re-queried at its next refresh.</summary>
        [XmlIgnore] public bool needsRefresh = true;
        [XmlIgnore] public bool needsRequery = true;
        [XmlIgnore] public string diagnosticsString = "";
        [XmlIgnore] public ViewCoordinate selection;

        /// <summary>Sheet row of the view's top (1-based), where its controller last placed it.</summary>
        [XmlIgnore]
        public int row
        {
            get { int r = vi == null ? -1 : vi.getRow(); return r > 0 ? r : _row; }
            set { _row = value; }
        }

        [XmlIgnore]
        public int column
        {
            get { int c = vi == null ? -1 : vi.getColumn(); return c > 0 ? c : _column; }
            set { _column = value; }
        }

        /// <summary>Rows the view takes: its laid-out extent once refreshed.</summary>
        [XmlIgnore]
        public virtual int height
        {
            get { return _height; }
            set { _height = value; }
        }

        [XmlIgnore]
        public virtual int width
        {
            get { return _width; }
            set { _width = value; }
        }

        public string getSheetName()
        {
            if (vi != null)
            {
                string s = vi.getSheet();
                if (!string.IsNullOrEmpty(s))
                    return s;
            }
            return sheet;
        }

        /// <summary>Verbs the view itself offers at the current state (table verbs are the controller's).</summary>
        public virtual Verb[] getVerbs(StateProvider sp, bool menusAlwaysOn)
        {
            return new Verb[0];
        }

        /// <summary>The verb a double-click runs; none for a plain view.</summary>
        public virtual Verb getDefaultVerb(StateProvider sp)
        {
            return null;
        }

        public virtual DisplaySetting getDisplaySetting()
        {
            return book != null && book.displaySetting != null ? book.displaySetting : DisplaySetting.getDefaultDisplaySetting();
        }

        /// <summary>Links the view to the views it depends on (or is depended on by) in its book.</summary>
        public virtual void linkUnlinkViewRelationships()
        {
        }

        /// <summary>A cell of the view was changed by the user.</summary>
        public virtual void change(ViewCoordinate vcoord, object newValue, WriteBackResponseHandler wbrh)
        {
        }

        /// <summary>
        /// This view's attributes changed (slicers, pivot, properties; e says which): the views that depend on it
        /// (tables sharing its slicers, data tables drawn from it) are marked for a re-query.
        /// </summary>
        public virtual void invokedViewDependencyAttributeChangeEvent(View source, object e)
        {
            if (book == null || book.views == null || source == null)
                return;
            foreach (View v in book.views)
            {
                if (v == source)
                    continue;
                Table t = v as Table;
                DataTable d = v as DataTable;
                if ((t != null && t.sharedSlicers != null && t.sharedSlicers.Any(s => s != null && s.sourceTableName == source.name))
                    || (d != null && d.sourceViewName == source.name))
                    v.viewNeedsRefresh(true, false, false, false);
            }
        }

        public virtual void selectionChangeOnView(ViewCoordinate vcoord)
        {
            selection = vcoord;
        }

        /// <summary>The view is being deleted from its book.</summary>
        public virtual void viewOnDelete()
        {
            isDeleting = true;
        }

        public void viewNeedsRefresh()
        {
            viewNeedsRefresh(true, false, false, false);
        }

        /// <summary>Marks the view for refresh; requery also makes it fetch its data again.</summary>
        public virtual void viewNeedsRefresh(bool requery, bool resetLayout, bool keepSelection, bool refreshNow)
        {
            needsRefresh = true;
            if (requery)
                needsRequery = true;
            if (refreshNow && book != null && !book.isRefreshing)
                elementRefresh();
        }

        protected override void doRefresh()
        {
            needsRefresh = false;
            needsRequery = false;
        }
    }

    /// <summary>Something whose changes are counted.</summary>
    public interface Versioned
    {
        int versionNumber { get; }
    }

    /// <summary>
    /// A snapshot of the version of an object: current while the object has not changed since the snapshot was
    /// taken (or last updated).
    /// </summary>
    public class Version<T> where T : class, Versioned
    {
        public readonly T obj;
        private int _seen;

        public Version(T obj, bool current)
        {
            this.obj = obj;
            _seen = current && obj != null ? obj.versionNumber : -1;
        }

        public bool current { get { return obj != null && obj.versionNumber == _seen; } }

        /// <summary>Takes the object's present version; true when done.</summary>
        public bool update()
        {
            if (obj == null)
                return false;
            _seen = obj.versionNumber;
            return true;
        }
    }

    /// <summary>The display settings (styles) of the parts of tables.</summary>
    public class DisplaySetting
    {
        public LocationDisplaySetting columnHeaderDisplaySetting;
        public LocationDisplaySetting rowHeaderDisplaySetting;
        public LocationDisplaySetting columnDrillableHeaderDisplaySetting;
        public LocationDisplaySetting rowDrillableHeaderDisplaySetting;
        public LocationDisplaySetting dataDisplaySetting;
        public LocationDisplaySetting errorCellDisplaySetting;
        public LocationDisplaySetting drillPathDisplaySetting;
        public LocationDisplaySetting slicerSelectorDisplaySetting;
        public LocationDisplaySetting entryDataReadOnlyDisplaySetting;
        public LocationDisplaySetting entryDataWriteableDisplaySetting;
        public LocationDisplaySetting entryDataProtectedMemberDisplaySetting;
        public LocationDisplaySetting entryDataReadProtectedMemberDisplaySetting;
        public LocationDisplaySetting entryDataSupplementedMemberDisplaySetting;
        public LocationDisplaySetting entryDataHeldCellDisplaySetting;
        public LocationDisplaySetting entryDataProtectedHoldableCellDisplaySetting;
        public LocationDisplaySetting entryDataNoQueryDisplaySetting;
        public LocationDisplaySetting clientCalculatedMemberDataEntryDisplaySetting;
        public LocationDisplaySetting clientCalculatedMemberReadOnlyDisplaySetting;

        /// <summary>Each part with its named style (View.Constants.StyleName_*) and the look of that style.</summary>
        public static DisplaySetting getDefaultDisplaySetting()
        {
            DisplaySetting ds = new DisplaySetting();
            ds.columnHeaderDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_ColumnHeader, true, false, 15, "xlCenter");
            ds.rowHeaderDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_RowHeader, true, false, 15, "xlLeft");
            ds.columnDrillableHeaderDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_ColumnDrillableHeader, true, true, 15, "xlCenter");
            ds.rowDrillableHeaderDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_RowDrillableHeader, true, true, 15, "xlLeft");
            ds.dataDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_Data, false, false, 0, "xlRight");
            ds.errorCellDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_ErrorCell, false, false, 3, "xlRight");
            ds.drillPathDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_DrillPath, false, true, 0, "xlLeft");
            ds.slicerSelectorDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_SlicerSelector, true, false, 0, "xlLeft");
            ds.entryDataReadOnlyDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataReadOnly, false, false, 15, "xlRight");
            ds.entryDataWriteableDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataWriteable, false, false, 2, "xlRight");
            ds.entryDataProtectedMemberDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataProtectedMember, false, false, 16, "xlRight");
            ds.entryDataReadProtectedMemberDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataReadProtectedMember, false, false, 48, "xlRight");
            ds.entryDataSupplementedMemberDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataSupplementedMember, false, false, 35, "xlRight");
            ds.entryDataHeldCellDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataHeldCell, false, false, 36, "xlRight");
            ds.entryDataProtectedHoldableCellDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataProtectedHoldableCell, false, false, 40, "xlRight");
            ds.entryDataNoQueryDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_EntryDataNoQuery, false, true, 15, "xlRight");
            ds.clientCalculatedMemberDataEntryDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_ClientCalculatedMemberDataEntry, false, false, 34, "xlRight");
            ds.clientCalculatedMemberReadOnlyDisplaySetting = LocationDisplaySetting.make(Constants.StyleName_ClientCalculatedMemberReadOnly, false, true, 15, "xlRight");
            return ds;
        }
    }

    /// <summary>The look of one part of a table: its named style and the settings that differ from it.</summary>
    public class LocationDisplaySetting
    {
        public string style;
        public BorderDisplaySetting[] borders;
        public InteriorDisplaySetting interior;
        public FontDisplaySetting font;
        public GeneralDisplaySetting general;

        internal static LocationDisplaySetting make(string style, bool bold, bool italic, int interiorColor, string hAlign)
        {
            LocationDisplaySetting l = new LocationDisplaySetting();
            l.style = style;
            l.font = new FontDisplaySetting { bold = bold, italic = italic, color = 1, name = "Calibri", size = 11, underline = "xlUnderlineStyleNone" };
            if (interiorColor > 0)
                l.interior = new InteriorDisplaySetting { color = interiorColor, pattern = "xlPatternSolid", patternColor = interiorColor };
            l.general = new GeneralDisplaySetting { horizontalAlignment = hAlign, verticalAlignment = "xlBottom", wrapText = false, numberFormat = "General" };
            return l;
        }
    }

    /// <summary>A border: location (XlBordersIndex name), line (XlLineStyle name), weight (XlBorderWeight name), color index.</summary>
    public class BorderDisplaySetting
    {
        public string location;
        public string line;
        public string weight;
        public int color;
    }

    /// <summary>Cell interior: color index, pattern (XlPattern name), pattern color index.</summary>
    public class InteriorDisplaySetting
    {
        public int color;
        public string pattern;
        public int patternColor;
    }

    public class FontDisplaySetting
    {
        public bool bold;
        public bool italic;
        public int color;
        public string name;
        public double size;
        /// <summary>XlUnderlineStyle name.</summary>
        public string underline;
        public bool strikethrough;
        public bool superscript;
        public bool subscript;
    }

    /// <summary>Alignment (XlHAlign / XlVAlign names), wrapping and number format.</summary>
    public class GeneralDisplaySetting
    {
        public string horizontalAlignment;
        public string verticalAlignment;
        public bool wrapText;
        public string numberFormat;
    }

    /// <summary>
    /// A value computed in Excel by a formula the user put at a data cell of a table. The table keeps each as the
    /// Crossing of its cell (Crossing derives from it).
    /// </summary>
    [XmlInclude(typeof(Crossing))]
    public class CalculatedValue
    {
        /// <summary>The crossing of the cell, as member codes (Crossing.crossingCodes).</summary>
        public string crossingCodes;
        public string formula;
        /// <summary>Where the formula sits on the hidden sheet; -1 when not placed.</summary>
        [XmlIgnore] public int hiddenRow = -1;
        [XmlIgnore] public int hiddenColumn = -1;
        [XmlIgnore] public object value;
        private string _tempFormula;
        private CalculatedValueInterface _cvi;

        public CalculatedValue() { }

        public CalculatedValue(string crossingCodes, string formula)
        {
            this.crossingCodes = crossingCodes;
            this.formula = formula;
        }

        public string getTempFormula() { return _tempFormula; }
        public void setTempFormula(string f) { _tempFormula = f; }

        public void setCalculatedValueInterface(CalculatedValueInterface cvi) { _cvi = cvi; }

        /// <summary>The formula as it stands now: from the controller when it has one, else the stored one.</summary>
        public string getFormula()
        {
            string f = _cvi == null ? null : _cvi.getFormula(this);
            return f ?? formula;
        }
    }

    /// <summary>Thrown when a query of the add-in fails.</summary>
    public class FMSAddInQueryException : Exception
    {
        public FMSAddInQueryException() { }
        public FMSAddInQueryException(string message) : base(message) { }
        public FMSAddInQueryException(string message, Exception inner) : base(message, inner) { }
    }
}
