/*
 * Declares the dispatch event interface for a single workbook: opening, activation, closing,
 * saving, printing, new sheets, windows, sheet activity, pivot table connections, sync and XML
 * import or export. Calls reach a sink by DispId through IDispatch, so each DispIdAttribute must
 * stay as written for its handler to run. The sheet and window events reuse the DispIds of the
 * application-wide interface but drop its leading workbook argument.
 */
using System.Runtime.InteropServices;

namespace PririTor
{
    /// <summary>
    /// The GUID is the identity COM uses when connecting a sink for these events, so altering it
    /// stops every handler here from being called.
    /// </summary>
    [ComVisibleAttribute(true), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch), GuidAttribute("00024412-0000-0000-C000-000000000046")]
    public interface DExcelWorkbookEventsInterface
    {
        [DispIdAttribute(682)]
        void Open();
        /// <summary>
        /// Activate and Deactivate use DispIds 304 and 1530, the same numbers the worksheet
        /// interface uses for its own Activate and Deactivate.
        /// </summary>
        [DispIdAttribute(304)]
        void Activate();
        [DispIdAttribute(1530)]
        void Deactivate();
        /// <summary>
        /// Cancel is by reference, so whatever the handler assigns is returned to the code raising
        /// the event.
        /// </summary>
        [DispIdAttribute(1546)]
        void BeforeClose(ref bool Cancel);
        /// <summary>
        /// SaveAsUI is an input only; only Cancel carries an answer back.
        /// </summary>
        [DispIdAttribute(1547)]
        void BeforeSave(bool SaveAsUI, ref bool Cancel);
        [DispIdAttribute(1549)]
        void BeforePrint(ref bool Cancel);
        [DispIdAttribute(1550)]
        void NewSheet([MarshalAs(UnmanagedType.IDispatch)]object Sh);
        [DispIdAttribute(1552)]
        void AddinInstall();
        [DispIdAttribute(1553)]
        void AddinUninstall();
        /// <summary>
        /// Window events receive only the window, unlike the application-level form, which also
        /// passes the workbook.
        /// </summary>
        [DispIdAttribute(1554)]
        void WindowResize([MarshalAs(UnmanagedType.IDispatch)]object Wn);
        [DispIdAttribute(1556)]
        void WindowActivate([MarshalAs(UnmanagedType.IDispatch)]object Wn);
        [DispIdAttribute(1557)]
        void WindowDeactivate([MarshalAs(UnmanagedType.IDispatch)]object Wn);
        [DispIdAttribute(1558)]
        void SheetSelectionChange([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target);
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
        [DispIdAttribute(1854)]
        void SheetFollowHyperlink([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(2157)]
        void SheetPivotTableUpdate([MarshalAs(UnmanagedType.IDispatch)]object Sh, [MarshalAs(UnmanagedType.IDispatch)]object Target);
        /// <summary>
        /// The pivot connection events take just the target and use DispIds 2158 and 2159, not the
        /// 2160 and 2161 of the application-level interface.
        /// </summary>
        [DispIdAttribute(2158)]
        void PivotTableCloseConnection([MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(2159)]
        void PivotTableOpenConnection([MarshalAs(UnmanagedType.IDispatch)]object Target);
        /// <summary>
        /// SyncEventType is a raw int, so handlers compare numbers rather than enum members.
        /// </summary>
        [DispIdAttribute(2266)]
        void Sync(int SyncEventType);
        /// <summary>
        /// Url arrives as a BSTR; IsRefresh is passed by value, while Cancel is by reference.
        /// </summary>
        [DispIdAttribute(2283)]
        void BeforeXmlImport([MarshalAs(UnmanagedType.IDispatch)]object Map, [MarshalAs(UnmanagedType.BStr)]string Url, bool IsRefresh, ref bool Cancel);
        [DispIdAttribute(2285)]
        void AfterXmlImport([MarshalAs(UnmanagedType.IDispatch)]object Map, bool IsRefresh, int Result);
        [DispIdAttribute(2287)]
        void BeforeXmlExport([MarshalAs(UnmanagedType.IDispatch)]object Map, [MarshalAs(UnmanagedType.BStr)]string Url, ref bool Cancel);
        [DispIdAttribute(2288)]
        void AfterXmlExport([MarshalAs(UnmanagedType.IDispatch)]object Map, [MarshalAs(UnmanagedType.BStr)]string Url, int Result);
    }
}
