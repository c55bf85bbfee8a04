/*
 * Enumerations naming the kinds of CDA lookup, the kinds of custom task pane, and a pane's
 * visibility state.
 */
namespace PririTor
{
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Excel;

    public enum CDACacheType { Get, Description, Property, Rate, XRate, CXRate, Name, Comment };

    public enum CustomTaskPaneType { BaseCustomTaskPane, Comments, DataValidation };

    public enum CustomTaskPaneVisibility { Visible, Hidden, Unavailable };
}
