/*
 * Declares delegate shapes that take nothing, take an FMTable, or return a bool, along with two
 * dispatch event interfaces: one for add-in events and one for table events.
 */
using System;
using System.Runtime.InteropServices;

namespace PririTor
{
    public delegate void FMAddInDelegate();
    public delegate void FMTableDelegate();
    public delegate void NoParameterDelegate();
    /// <summary>
    /// Takes the FMTable an event concerns, the same argument the table refresh events in
    /// FMAddInEvents take.
    /// </summary>
    public delegate void FMAddInParameterDelegate(FMTable table);
    public delegate bool FMAddInDelegateCancel();

    /**
     * The AddIn events and annotations.
     */
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("88CC80AC-9146-444c-83F5-3DBBB09B12F1")]
    public interface FMAddInEvents
    {
        void AfterTableRefresh(FMTable table);
        void BeforeTableRefresh(FMTable table);
        void AfterLogOn();
        /// <summary>
        /// BeforeLogOff alone returns bool, the same shape as FMAddInDelegateCancel.
        /// </summary>
        bool BeforeLogOff();
        void AfterLogOff();
        void AfterRefresh();
        void AfterRefreshAll();
    }

    /**
     * The Table events and annotations.
     */
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("5106EDB0-08FC-4cb1-8146-A6005087F082")]
    public interface FMTableEvents
    {
        void AfterRefresh();
        void BeforeRefresh();
    }
}
