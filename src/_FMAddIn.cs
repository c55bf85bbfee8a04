/*
 * Dual COM interface for the add-in object, so clients can call it either late-bound through
 * IDispatch or early-bound through the vtable. It exposes logging on and off, refresh, the tables
 * and cubes collections, server connection details, named values, and finding a table by sheet and
 * cell.
 */
using System;
using System.Runtime.InteropServices;

namespace PririTor
{
    /// <summary>
    /// The GUID fixes the interface identity for COM clients, so it must stay stable once clients
    /// bind to it.
    /// </summary>
    [ComVisible(true)]
    [Guid("613405F9-5E9E-42c8-B84D-038D894C4DCF")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface _FMAddIn
    {
        FMTablesCollection Tables { get; }
        FMCubesCollection Cubes { get; }
        FMUser User { get; }
        bool IsLoggedIn { get; }
        string Version { get; }
        string VersionID { get; }
        string VersionDate { get; }
        bool Login(string environment, string username, string password);
        bool Logoff();
        bool Refresh();
        bool RefreshAll();
        string enumString(FMAddIn.fmEnums fmEnum, int enumValue);
        bool MessageBoxEnabled { get; set; }
        bool MessageBoxResponseOK { get; set; }
        string Server { get; }
        int Port { get; }
        bool Secure { get; }
        string URL { get; }
        FMTable findTable(string sheetName, int row, int column);
        bool ReadOnly { get; }
        bool traceWrite(string traceString);
        string GetTableName(string userName);
        string GetNamedValue(string name);
        bool SetNamedValue(string name, string value);
        bool LoginSharedCredentials();
        FMCubesCollection GetNewCubesCollection();
        FMTablesCollection GetNewTablesCollection();
    }
}
