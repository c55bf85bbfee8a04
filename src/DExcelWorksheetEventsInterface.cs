/*
 * Declares the dispatch event interface for one worksheet, covering selection, clicks, activation,
 * recalculation, edits, hyperlinks and pivot updates, with each call routed by its DispId. No
 * method takes a sheet argument, and Target is the affected object, passed as an IDispatch
 * pointer.
 */
using System.Runtime.InteropServices;

namespace PririTor
{
    [ComVisibleAttribute(true), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch), GuidAttribute("00024411-0000-0000-C000-000000000046")]
    public interface DExcelWorksheetEventsInterface
    {
        [DispIdAttribute(1543)]
        void SelectionChange([MarshalAs(UnmanagedType.IDispatch)]object Target);
        /// <summary>
        /// Cancel is by reference, so a value set by the handler goes back to the caller.
        /// </summary>
        [DispIdAttribute(1537)]
        void BeforeDoubleClick([MarshalAs(UnmanagedType.IDispatch)]object Target, ref bool Cancel);
        [DispIdAttribute(1534)]
        void BeforeRightClick([MarshalAs(UnmanagedType.IDispatch)]object Target, ref bool Cancel);
        [DispIdAttribute(304)]
        void Activate();
        [DispIdAttribute(1530)]
        void Deactivate();
        [DispIdAttribute(279)]
        void Calculate();
        [DispIdAttribute(1545)]
        void Change([MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(1470)]
        void FollowHyperlink([MarshalAs(UnmanagedType.IDispatch)]object Target);
        [DispIdAttribute(2156)]
        void PivotTableUpdate([MarshalAs(UnmanagedType.IDispatch)]object Target);
    }
}
