/*
 * Receives Excel workbook events through a COM connection point and passes the sheet-level ones on
 * to a BookController. SetupConnection finds the connection point on the controller's workbook for
 * the interface GUID set in the constructor and registers this object with Advise.
 * RemoveConnection or Dispose undoes that with the stored cookie, so a nonzero cookie doubles as
 * the connected flag. The selection change, change, double-click and right-click handlers cast
 * their arguments to Worksheet and Range and forward them, tracing exceptions from the casts and
 * the forwarding. The remaining handlers only hand their COM arguments to NAR.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Com.Sas.Ses.OfficeIntegration.Model;
using SAS.FM.Common;

namespace PririTor
{
  /// <summary>
  /// Implements Workbook Events. 
  /// </summary>
  /// 
  [ComVisible(true),
    ProgId("PririTor.ExcelWorkbookEventHelper"),
    ClassInterface(ClassInterfaceType.None),
    Guid("DCBD54E0-81D9-49a9-998A-1A11D4EA2B8B")]
  public class ExcelWorkbookEventHelper : DExcelWorkbookEventsInterface
  {
    /// <summary>
    /// Set by FindConnectionPoint in SetupConnection and used by RemoveConnection to call Unadvise,
    /// after which it is cleared back to null.
    /// </summary>
    private IConnectionPoint m_oConnectionPoint;
    // The handle for the supplied IConnnectionPoint
    private int m_Cookie;
    // Specifies the COM GUID to be connected to    
    private Guid m_Guid;
      /// <summary>
      /// Supplies the workbook that SetupConnection connects to and receives the forwarded sheet
      /// events. With the parameterless constructor it stays null, and the forwarding handlers skip
      /// their controller call.
      /// </summary>
      private BookController m_Bookcontroller;

    /// <summary>
    /// Implementing helper class to process Excel workbook events
    /// </summary>
    /// <remarks>
    /// When developing VSTO applications for COM interfaces, 
    /// event handlers must derive from System.Object. 
    /// </remarks> 
    public ExcelWorkbookEventHelper() { }

    /// <summary>
    /// Creation of events handler. 
    /// </summary>
    public ExcelWorkbookEventHelper(BookController bc)
    {
      //Caching of the IconnectionPoint
      m_oConnectionPoint = null;
      //Setting up for FM events
      m_Cookie = 0;
      m_Bookcontroller = bc;
      // Stored through the Guid property into m_Guid, which SetupConnection passes by reference to
      // FindConnectionPoint, so it must be set before connecting.
      Guid = new Guid("{00024412-0000-0000-C000-000000000046}");
    }
    public void Open()
    {
    }

    public void Activate()
    {
    }

    public void Deactivate()
    {
    }
    public void BeforeClose(ref Boolean Cancel)
    {
    }

    public void BeforeSave(bool SaveAsUI, ref bool Cancel)
    {
    }
    
    public void BeforePrint(ref Boolean Cancel)
    {
    }
    public void NewSheet([MarshalAs(UnmanagedType.IDispatch)] object Sh)
    {
      // The two-argument NAR overload passes true, so a new sheet is the only event here that
      // forces GC.Collect after releasing its argument.
      NAR(Sh, "NewSheet - Sheet");
    }
    public void AddinInstall()
    {
    }
    
    public void AddinUninstall()
    {
    }

    public void WindowResize([MarshalAs(UnmanagedType.IDispatch)] object Wn)
    {
      // Window, sheet, pivot and XML handlers only release their COM arguments, passing false so
      // no garbage collection is forced.
      NAR(Wn, "WindowResize - Window",false);
    }
    public void WindowActivate([MarshalAs(UnmanagedType.IDispatch)] object Wn)
    {
      NAR(Wn, "WindowActivate - Window", false);
    }
    public void WindowDeactivate([MarshalAs(UnmanagedType.IDispatch)] object Wn)
    {
      NAR(Wn, "WindowDeactivate - Window", false);
    }
    public void SheetActivate([MarshalAs(UnmanagedType.IDispatch)] object Sh)
    {
      NAR(Sh, "SheetActivate - Sheet", false);
    }
    public void SheetDeactivate([MarshalAs(UnmanagedType.IDispatch)] object Sh)
    {
      NAR(Sh, "SheetDeactivate - Sheet", false);
    }
    public void SheetCalculate([MarshalAs(UnmanagedType.IDispatch)] object Sh)
    {
      NAR(Sh, "SheetDeactivate - Sheet", false);
    }
    /// <summary>
    /// Both COM arguments are released separately, each with its own label.
    /// </summary>
    public void SheetFollowHyperlink([MarshalAs(UnmanagedType.IDispatch)] object Sh, [MarshalAs(UnmanagedType.IDispatch)] object Target)
    {
      NAR(Sh, "SheetFollowHyperlink - Sheet", false);
      NAR(Target, "SheetFollowHyperlink - Target", false); 
    }
    public void SheetPivotTableUpdate([MarshalAs(UnmanagedType.IDispatch)] object Sh, [MarshalAs(UnmanagedType.IDispatch)] object Target)
    {
      NAR(Sh, "SheetPivotTableUpdate - Sheet", false);
      NAR(Target, "SheetPivotTableUpdate - Target", false);
    }
    public void PivotTableCloseConnection([MarshalAs(UnmanagedType.IDispatch)] object Target)
    {
      NAR(Target, "PivotTableCloseConnection - Target", false);
    }
    public void PivotTableOpenConnection([MarshalAs(UnmanagedType.IDispatch)] object Target)
    {
      NAR(Target, "PivotTableOpenConnection - Target", false);
    }
    public void Sync(Int32 SyncEventType)
    {
    }
    /// <summary>
    /// Only Map is handed to NAR: Url arrives as a marshalled string, and IsRefresh and Cancel are
    /// plain values, so none of them needs releasing.
    /// </summary>
    public void BeforeXmlImport([MarshalAs(UnmanagedType.IDispatch)] object Map, [MarshalAs(UnmanagedType.BStr)] string Url, bool IsRefresh, ref bool Cancel)
    {
      NAR(Map, "BeforeXmlImport - Map", false);
    }
    public void AfterXmlImport([MarshalAs(UnmanagedType.IDispatch)] object Map, bool IsRefresh, Int32 Result)
    {
      NAR(Map, "AfterXmlImport - Map", false);
    }
    public void BeforeXmlExport([MarshalAs(UnmanagedType.IDispatch)] object Map, [MarshalAs(UnmanagedType.BStr)] string Url, ref bool Cancel)
    {
      NAR(Map, "BrforeXmlExport - Map", false);
    }
    public void AfterXmlExport([MarshalAs(UnmanagedType.IDispatch)] object Map, [MarshalAs(UnmanagedType.BStr)] string Url, Int32 Result)
    {
      NAR(Map, "AfterXmlImport - Map", false);
    }

    public void SheetSelectionChange(object Sh, object Target)
    {
      Global.DebugMessage("PririTorExcelWorkbookEvent: SheetSelectionChange", Global.DebugMessageLevel.HighDetail);

      try
      {
        if (m_Bookcontroller != null)
        {
          // A COM argument that does not support Range or Worksheet makes the cast throw
          // InvalidCastException, which the catch below traces instead of letting it return to
          // Excel.
          Range aTarget = (Range)Target;
          Worksheet aSh = (Worksheet)Sh;
          
          // A null sheet ends the handler early, before the controller is called.
          if (aSh == null)
            return;
          m_Bookcontroller.OnSelectionChange(aSh, aTarget);

        }
      }
      catch (Exception ex)
      {
        Global.TraceException(ex, "SheetSelectionChange event", Global.DebugMessageLevel.Standard);
      }
      // The releases sit after the try/catch, so they run whether forwarding succeeded or was
      // traced as an exception.
      NAR(Target, "SheetSelectionChange - Range", false);
      NAR(Sh, "SheetSelectionChange - Worksheet", false);
    }

    /// <summary>
    /// Call the OnChange event in the BookController
    /// </summary>
    /// <param name="Sh">the Worksheet object that was changed</param>
    /// <param name="Target">the Range object that was changed</param>
    /// <concern>Intercept data change on OLAP Cubes and action it when needed</concern>
    public void SheetChange(object Sh, object Target)
    {
      Global.DebugMessage("PririTorExcelWorkbookEvent: SheetChange", Global.DebugMessageLevel.LowDetail);

      try
      {
        // Changes are forwarded only while a controller exists and isLoggedOff reports false;
        // otherwise only the releases below run.
        if (m_Bookcontroller != null && !m_Bookcontroller.isLoggedOff())
        {
          Range aTarget = (Range)Target;
          Worksheet aSh = (Worksheet)Sh;
          // This inner catch discards any exception from OnChange without tracing, so the outer
          // catch only sees failures from the casts.
          try
          {
            m_Bookcontroller.OnChange(aSh, aTarget);
          }
          catch
          {
          }
        }
      }
      catch (Exception ex)
      {
        Global.TraceException(ex, "SheetChange event", Global.DebugMessageLevel.Standard);
      }
      NAR(Target, "WorkSheetChange - Target", false);
      NAR(Sh, "WorkSheetChange - Worksheet", false);
    }

    /// <summary>
    /// Event handler for the Excel BeforeDoubleClick event.
    /// </summary>
    /// <param name="Target"></param>
    /// <param name="Cancel"></param>
    public void SheetBeforeDoubleClick(object Sh, object Target, ref bool Cancel)
    {
      Global.DebugMessage("PririTorExcelWorkbookEvent: SheetBeforeDoubleClick", Global.DebugMessageLevel.LowDetail);

      try
      {
        if (m_Bookcontroller != null)
        {
          Range aTarget = (Range)Target;
          Worksheet aSh = (Worksheet)Sh;
          // Cancel is passed by reference, so if the controller sets it to true, Excel skips its
          // own double-click action.
          m_Bookcontroller.OnBeforeDoubleClick(aSh, aTarget, ref Cancel);
        }
      }
      catch (Exception ex)
      {
        Global.TraceException(ex, "SheetBeforeDoubleClick event", Global.DebugMessageLevel.Standard);
      }
      NAR(Sh, "SheetBeforeDoubleClick - Worksheet", false);
      NAR(Target, "SheetBeforeDoubleClick - Target", false);
    }

    /// <summary>
    /// Event handler for the Excel BeforeRightClick Event.
    /// </summary>
    /// <param name="Target"></param>
    /// <param name="Cancel"></param>
    public void SheetBeforeRightClick(object Sh, object Target, ref bool Cancel)
    {
      Global.DebugMessage("PririTorExcelWorkbookEvent: SheetBeforeRightClick", Global.DebugMessageLevel.LowDetail);

      try
      {
        if (m_Bookcontroller != null)
        {
          Range aTarget = (Range)Target;
          Worksheet aSh = (Worksheet)Sh;
          // As with double-click, the controller can set Cancel to stop Excel's default
          // right-click handling.
          m_Bookcontroller.OnBeforeRightClick(aSh, aTarget, ref Cancel);
        }
      }
      catch (Exception ex)
      {
        Global.TraceException(ex, "SheetBeforeRightClick event", Global.DebugMessageLevel.Standard);
      }
      NAR(Sh, "SheetBeforeRightClick - Worksheet", false);
      NAR(Target, "SheetBeforeRightClick - Target", false);
    }
    /// <summary>
    /// Exposes m_Guid to derived classes. SetupConnection reads the field directly, so a new value
    /// only matters if it is assigned before connecting.
    /// </summary>
    protected Guid Guid
    {
      get { return m_Guid; }
      set { m_Guid = value; }
    }
    /// <summary>
    /// Does nothing when m_Cookie is nonzero, so repeated calls register this object at most once
    /// until RemoveConnection resets the cookie.
    /// </summary>
    public void SetupConnection()
    {
      //Fall over if connectionpoint is already being watched
      if (m_Cookie != 0) 
        return;

      // The workbook is read from the BookController, so this relies on the constructor that takes
      // one.
      Object wb = m_Bookcontroller.workbook;

      // The workbook is queried for IConnectionPointContainer and asked for the connection point
      // matching m_Guid. This object is then handed to Advise, whose returned cookie marks the
      // connection as active.
      try
      {
        //Attempt to hook the COM GUID for the interface 
        IConnectionPointContainer oConnectionPointContainer = 
          (IConnectionPointContainer)wb;

        //maake a note of the handle to the COM object model we've connected to
        oConnectionPointContainer.FindConnectionPoint(ref m_Guid, out m_oConnectionPoint); 

        //Attach this handler to object
        m_oConnectionPoint.Advise(this, out m_Cookie); //fire away!
      }
      catch(Exception ex)
      {
        // If the cast or FindConnectionPoint fails, m_Cookie stays zero, so a later call tries
        // again.
        Global.TraceException(ex, "PririTor Exception in workbook SetupConnection", Global.DebugMessageLevel.Standard);
      }
    }

    /// <summary>
    /// Removes the connection to the Excel event messages
    /// </summary>
    public void RemoveConnection()
    {
      // A zero cookie means nothing was advised, so the call is a no-op and may be repeated.
      if (m_Cookie != 0)
      {
        m_oConnectionPoint.Unadvise(m_Cookie); 
        m_oConnectionPoint = null; 
        // Resetting to zero lets SetupConnection connect again and makes a second RemoveConnection
        // harmless.
        m_Cookie = 0;
      }
    }
    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
      // Disposing only undoes the event connection; the BookController is left alone.
      RemoveConnection();
    }
    /// <summary>
    /// Hands the object and its label to Helper.ReleaseComObject, then runs GC.Collect only when
    /// gcCollect is true.
    /// </summary>
    protected void NAR(object o, string msg,  bool gcCollect)
    {
      Helper.ReleaseComObject(msg, o);
      o = null;
      if (gcCollect)
        GC.Collect();
    }

    protected void NAR(object o, string msg)
    {
      // Defaults to forcing a collection after the release.
      NAR(o, msg, true);
    }

  }
}
