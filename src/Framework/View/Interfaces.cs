// Client framework: the callback interfaces that the add-in's controllers implement and that the framework calls
// (view creation and deletion, refresh, locale, screen freezing, calculated values, chunk value formatting,
// spreading, supplemental saving, query events).
using System.Collections.Generic;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace Com.Sas.Ses.OfficeIntegration.View
{
    /// <summary>Told when a view is added to or removed from a book (Book.addView / removeView).</summary>
    public interface ViewEventInterface
    {
        void onCreate(View v);
        void onDestroy(View v);
    }

    /// <summary>Told around a refresh of a view or book: before, to render, after.</summary>
    public interface RefreshEventInterface
    {
        void preRefresh();
        void onRefresh();
        void postRefresh();
    }

    /// <summary>Where a view is drawn: its sheet and rectangle.</summary>
    public interface ViewInterface
    {
        string getSheet();
        int getRow();
        int getColumn();
        int getHeight();
        int getWidth();
    }

    /// <summary>Locale of the host: formula argument separators and the language/region.</summary>
    public interface LocaleInterface
    {
        string getArgumentSeparatorInvariant();
        string getArgumentSeparatorUserLocale();
        void getLocaleComponents(out string twoLetterISOLanguageName, out string twoLetterISORegionName);
    }

    /// <summary>Freezes and thaws screen updating of the host around a book refresh.</summary>
    public interface ScreenInterface
    {
        object freezeScreenUpdating();
        void thaw(object o);
    }

    /// <summary>Whether a book refresh covers only the views of the active sheet.</summary>
    public interface RefreshActiveInterface
    {
        bool refreshActiveSheetOnly();
    }

    /// <summary>Gives the current formula of a table's calculated value.</summary>
    public interface CalculatedValueInterface
    {
        string getFormula(CalculatedValue cv);
    }

    /// <summary>Told about table-wide events.</summary>
    public interface TableEventInterface
    {
        void onReset();
        void onLogout();
        void onCalculate();
    }

    /// <summary>Formats chunk values for display and parses typed values back.</summary>
    public interface ChunkValueFormatInterface
    {
        object format(Chunk aChunk, int aValueRowIndex, int aValueColIndex, Table aTable, int aValueType);
        string format(object aValue, Table aTable, int aValueType);
        object parse(object raw, Table aTable, int aValueType);
    }

    /// <summary>Saves the values of supplemental (detail) tables.</summary>
    public interface SupplementalSaverInterface
    {
        string SaveSupplemental(bool forceSaveAll);
        void scrapeTotalsAndReplacementCMsToSave(SupplementalTable supplementalTable);
        void checkNonAllocatedAmounts(SupplementalTable supplementalTable);
    }

    /// <summary>The table actions of a table's controller.</summary>
    public interface ITableController
    {
        void ShowMembers(int row_View, int column_View, object userInfo);
        void DoSpread(int row_View, int column_View, object userInfo, bool showDialog);
        void CreateChart(int row_View, int column_View, object userInfo);
    }

    /// <summary>The application controller, as tables reach it.</summary>
    public interface IApplicationController
    {
        void pushPendingRecordsForCurrentBookController();
    }
}

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>Told before and after every query execution (Query._QueryEventInterface).</summary>
    public interface QueryEventInterface : Com.Sas.Ses.OfficeIntegration.View.IApplicationController
    {
        object preQueryExecute();
        void postQueryExecute(object o);
    }
}
