/*
 * Declares a dispatch-only event interface for application-wide changes to workbooks, sheets,
 * windows, pivot table connections, sync and XML import or export. With InterfaceIsIDispatch, each
 * call reaches a sink through IDispatch by number, so the DispIdAttribute, not the method name or
 * its position, decides which handler runs. Every COM object argument is marshaled as an IDispatch
 * pointer, so handlers receive late-bound objects and cast them to interop types as needed. Sheet
 * and window events carry the sheet or workbook first, so one handler can serve every sheet or
 * workbook.
 */
namespace PririTor
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID is the interface identity COM uses when a sink is connected for these events, so
    /// altering it means no handler here gets called.
    /// </summary>
    [ComVisibleAttribute(true), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch), GuidAttribute("00024413-0000-0000-C000-000000000046")]
    public interface DExcelAppEventsInterface
    {
        [DispIdAttribute(1565)]
        void NewWorkbook([MarshalAs(UnmanagedType.IDispatch)]object Wb);
        /// <summary>
        /// Sh comes before the arguments that the per-worksheet SelectionChange takes, so the
        /// handler can tell which sheet raised it.
        /// </summary>
        [DispIdAttribute(1558)]
        void SheetSelectionChange([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        /// <summary>
        /// Cancel is passed by reference, so a value the handler assigns travels back to the code
        /// raising the event.
        /// </summary>
        [DispIdAttribute(1559)]
        void SheetBeforeDoubleClick([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target, ref bool Cancel);
        [DispIdAttribute(1560)]
        void SheetBeforeRightClick([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target, ref bool Cancel);
        [DispIdAttribute(1561)]
        void SheetActivate([MarshalAs(UnmanagedType.IDispatch)]object Sh);
        [DispIdAttribute(1562)]
        void SheetDeactivate([MarshalAs(UnmanagedType.IDispatch)]object Sh);
        [DispIdAttribute(1563)]
        void SheetCalculate([MarshalAs(UnmanagedType.IDispatch)]object Sh);
        [DispIdAttribute(1564)]
        void SheetChange([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(1567)]
        void WorkbookOpen([MarshalAs(UnmanagedType.IDispatch)]object Wb);
        [DispIdAttribute(1568)]
        void WorkbookActivate([MarshalAs(UnmanagedType.IDispatch)]object Wb);
        [DispIdAttribute(1569)]
        void WorkbookDeactivate([MarshalAs(UnmanagedType.IDispatch)]object Wb);
        [DispIdAttribute(1570)]
        void WorkbookBeforeClose([MarshalAs(UnmanagedType.IDispatch)]object Wb, ref bool Cancel);
        /// <summary>
        /// SaveAsUI arrives by value and only informs the handler; Cancel, by reference, is the
        /// only argument the handler can send back.
        /// </summary>
        [DispIdAttribute(1571)]
        void WorkbookBeforeSave([MarshalAs(UnmanagedType.IDispatch)]object Wb, bool SaveAsUI, ref bool Cancel);
        [DispIdAttribute(1572)]
        void WorkbookBeforePrint([MarshalAs(UnmanagedType.IDispatch)]object Wb, ref bool Cancel);
        [DispIdAttribute(1573)]
        void WorkbookNewSheet([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Sh);
        [DispIdAttribute(1574)]
        void WorkbookAddinInstall([MarshalAs(UnmanagedType.IDispatch)]object Wb);
        [DispIdAttribute(1575)]
        void WorkbookAddinUninstall([MarshalAs(UnmanagedType.IDispatch)]object Wb);
        /// <summary>
        /// Window events pass both the workbook and the window. DispIds 1554, 1556 and 1557 match
        /// the same events in the workbook interface, which drops Wb.
        /// </summary>
        [DispIdAttribute(1554)]
        void WindowResize([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Wn);
        [DispIdAttribute(1556)]
        void WindowActivate([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Wn);
        [DispIdAttribute(1557)]
        void WindowDeactivate([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Wn);
        [DispIdAttribute(1854)]
        void SheetFollowHyperlink([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(2157)]
        void SheetPivotTableUpdate([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(2160)]
        void WorkbookPivotTableCloseConnection([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(2161)]
        void WorkbookPivotTableOpenConnection([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        /// <summary>
        /// SyncEventType arrives as a plain int rather than an enum type, so handlers compare raw
        /// numbers.
        /// </summary>
        [DispIdAttribute(2289)]
        void WorkbookSync([MarshalAs(UnmanagedType.IDispatch)]object Wb, int SyncEventType);
        /// <summary>
        /// Url is marshaled as a BSTR and IsRefresh by value; of all the arguments, only Cancel
        /// returns a value to the caller.
        /// </summary>
        [DispIdAttribute(2290)]
        void WorkbookBeforeXmlImport([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Map, [MarshalAs(UnmanagedType.BStr)]string Url, bool IsRefresh, ref bool Cancel);
        /// <summary>
        /// Result arrives as an int status after the import has run, so here the handler can only
        /// observe and has nothing to cancel.
        /// </summary>
        [DispIdAttribute(2291)]
        void WorkbookAfterXmlImport([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Map, bool IsRefresh, int Result);
        [DispIdAttribute(2292)]
        void WorkbookBeforeXmlExport([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Map, [MarshalAs(UnmanagedType.BStr)]string Url, ref bool Cancel);
        [DispIdAttribute(2293)]
        void WorkbookAfterXmlExport([MarshalAs(UnmanagedType.IDispatch)]object Wb, [MarshalAs(UnmanagedType.IDispatch)]object Map, [MarshalAs(UnmanagedType.BStr)]string Url, int Result);
    }
}
