/*
 * Exposes a COM-visible automation object that macro code uses to log on and off, refresh, read
 * server details, and reach the tables and cubes of the active workbook. Most members re-resolve
 * the BookController for the active workbook through BookControllerFromWorkbook, so results follow
 * whichever workbook is active at the time of the call. Add-in-wide log-on, log-off and refresh
 * notifications are subscribed in the constructor and re-raised as this object's events, with
 * exceptions from script handlers swallowed. Each FMTable handed out by Table has its refresh
 * events wired back here and re-raised as BeforeTableRefresh and AfterTableRefresh.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.View;
using Excel = Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Model;
using CommonServerProvider = SAS.FM.Common.CommonServerProvider; 
using CommandIDs = SAS.FM.Common.CommandIDs;
using SAS.FM.Common;

namespace PririTor
{
  /// <summary>
  /// The wrapper purpose of this class is to wrap the FmAddin class. 
  /// Should only contain the incosistent operations that differ between the Excel and Word perspective of FMAddin. 
  /// 
  /// Class is exported to the services, such as the Excel macro programming language library (API), by means 
  /// of the COMVisisble. 
  /// 
  /// The COM classes supports casting casting to multiple interfaces. 
  /// In such case, the default interface must be specified using 
  /// the ClassInterfaceAttribute. 
  /// However, Best practice: Use class attribute ClassInterfaceType.None to "turn off" 
  /// automatic interface generation in favor of explicit class interfaces. 
  /// </summary> 
  [ComVisible(true),
  ProgId("PririTor.FMAddIn"),
  ClassInterface(ClassInterfaceType.None), 
  ComSourceInterfaces(typeof(FMAddInEvents)),
  Guid("D6E3DFEC-A842-4ec0-8B97-3E6B7EBF20A4")] 
  public class FMAddIn: _FMAddIn 
  {
    #region <API enums>

    /// <summary>
    /// Areas of a table that FMTable.Position is asked about; findTable passes Table together with
    /// fmType bounds.
    /// </summary>
    public enum fmArea
    {
      Table = 0, Data = 1, Row = 2, Column = 3, Slicer = 4, Drillpath = 5
    }

    public enum fmCreditsDebitsDisplay
    {
      Default = 0, Positive = 1, Negative = 2
    }
    public enum fmBudgetMode
    {
      Create = 0, Entry = 1, None = 2
    }
    /// <summary>
    /// Result codes with fixed numeric values; 10 and 11 are the allocation failures, where the
    /// weights or their sum are zero.
    /// </summary>
    public enum fmWriteBackReturn
    {
      Succeeded = 0, 
      FailedCantUpdateForm = 1, 
      FailedReadOnly = 2, 
      FailedNoValueChange = 3, 
      FailedNoValue = 4, 
      FailedNoXRate = 5, 
      FailedUnknown = 6, 
      FailedFormLocked = 7, 
      FailedTemplateOrFormRequired = 8,
      FailedReallocationNotAvailable = 9, 
      //Allocation codes 
      FailedWeightsZero = 10, 
      FailedSumWeightsZero = 11
    }

    public enum fmDisplayMode
    {
      Code = 0, 
      Name = 1, 
      Description = 2, 
      CodeAndName = 3,
      CodeAndDescription = 4  
    }

    /// <summary>
    /// Names the enums that enumString can translate. enumString matches on each member's name, not
    /// its numeric value, so the order here does not affect it.
    /// </summary>
    public enum fmEnums
    {
      fmDisplayMode,
      fmRole,
      fmType, 
      fmArea,
      fmSelection,
      fmCreditsDebitsDisplay, 
      fmWriteBackReturn,
      fmBudgetMode
    }
    public enum fmRole
    {
      Row=0, 
      Column=1, 
      Slicer=2, 
      Available=3
    }

    public enum fmSelection
    {
      Member = 0,
      MemberAndChildren = 1,
      MemberAndDescendants = 2,
      MemberAndLeaf = 3,
      Children = 4, 
      Descendants = 5, 
      Leaf=6,
      NoMember = 7,
      NoRule = 8
    }
    

    /// <summary>
    /// Selects which coordinate Position returns; findTable compares a row and column against the
    /// four start and end values.
    /// </summary>
    public enum fmType
    {
      startRow=0, 
      endRow=1, 
      startColumn=2,
      endColumn=3, 
      width=4, 
      height=5,
      rowOffset=6, 
      columnOffset=7
    }
    #endregion
    
    /// <summary>
    /// Supplies the active workbook and the list of BookController instances searched by
    /// BookControllerFromWorkbook, and is passed to every FMTable and FMCube created here.
    /// </summary>
    private ApplicationController _controller;
    /// <summary>
    /// Both collections are created once and then cleared and refilled by the Tables and Cubes
    /// getters, so every read returns the same instance with fresh contents.
    /// </summary>
    private FMTablesCollection _tablesCollection;
    private FMCubesCollection _cubesCollection;
    private FMUser _user;

    /// <summary>
    /// Cache fields that the matching getters overwrite on each read; URL also updates _machine,
    /// _port and _secure.
    /// </summary>
    private bool _isLoggedIn;
    private string _machine;
    private int _port;
    private bool _secure;
    private string _url;

    /// <summary>
    /// The last BookController found by the BookController getter; ReadOnly reads it directly after
    /// IsLoggedIn has refreshed it.
    /// </summary>
    private BookController _bc;

    //Constructor
    internal FMAddIn(ApplicationController _controller)
    {
      ApplicationController = _controller;
      _tablesCollection = new FMTablesCollection(); 
      _cubesCollection = new FMCubesCollection(); 

      // Handlers are registered before Tables is read. Reading Tables here runs its getter once,
      // so tables already in the active workbook get their refresh events wired when a session
      // exists.
      registerFMAddInHandlers();

      //Refresh client script code   //Refresh client script code 
      FMTablesCollection x = Tables; 
    }

    #region <Events>
    public event FMAddInDelegate AfterLogOn;
    
    /// <summary>
    /// Always returns true; an exception from any script handler is swallowed here rather than
    /// passed back to Addin.Events.
    /// </summary>
    private bool afterLogOn()
    {
      if (AfterLogOn != null)
        try
        {   AfterLogOn(); }
        catch {}              //if one of the script call back function has errors       
      return true;
    }

    #region <BeforeLogOff event>
    public event FMAddInDelegateCancel BeforeLogOff;
    /// <summary>
    /// Returns true when no handler is attached or a handler throws. Otherwise it returns the
    /// result of invoking BeforeLogOff, which for several subscribers is the value from the last
    /// one called.
    /// </summary>
    private bool beforeLogOff()
    {
      bool cancel = true;
      if (BeforeLogOff != null)
        try
        {   cancel = BeforeLogOff();   }
        catch {}          //if one of the script call back function has errors
      return cancel;
    }
    #endregion

    public event FMAddInDelegate AfterLogOff;
    private void afterLogOff()
    {
      // The cached user is dropped before subscribers run, so a later User read builds a new
      // FMUser.
      _user = null;
      if (AfterLogOff != null)
        try
        {   AfterLogOff(); }
        catch {}              //if one of the script call back function has errors      
    }

    public event FMAddInDelegate AfterRefresh;
    private void afterRefresh()
    {
      if (AfterRefresh != null)
      {
        try
        {   
          AfterRefresh();
        } 
        catch {}              //if one of the script call back function has errors
      }
      
    }
    
    public event FMAddInDelegate AfterRefreshAll;
    private void afterRefreshAll()
    {
      if (AfterRefreshAll != null)
        try
        {   AfterRefreshAll(); }
        catch {}              //if one of the script call back function has errors      
    }

    public event FMAddInParameterDelegate BeforeTableRefresh;
    /// <summary>
    /// Called through the subscription made by Table. The debug line is written only when handlers
    /// exist and none of them threw.
    /// </summary>
    public void beforeTableRefresh(FMTable table)
    {
      if (BeforeTableRefresh != null)
        try
        {
          BeforeTableRefresh(table);
          Global.DebugMessage("FMAddIn: BeforeTableRefresh Event fired for " + table.Name, Global.DebugMessageLevel.LowDetail); 
        }
        catch { }              //if one of the script call back function has errors      
    }

    public event FMAddInParameterDelegate AfterTableRefresh;
    /// <summary>
    /// Mirrors beforeTableRefresh for the AfterTableRefresh event.
    /// </summary>
    public void afterTableRefresh(FMTable table)
    {
      if (AfterTableRefresh != null)
        try
        {
          AfterTableRefresh(table);
          Global.DebugMessage("FMAddIn: AfterTableRefresh Event fired for " + table.Name, Global.DebugMessageLevel.LowDetail); 
        }
        catch { }              //if one of the script call back function has errors      
    }
    #endregion </Events>

    #region <API Private Methods> 
    private void FMAddIn_AfterLogOn()
    {
    }

    private bool FMAddIn_BeforeLogOff()
    {
      return true;
    }

    private void FMAddIn_AfterLogOff()
    {
    }
    #endregion <Private API Methods> 

    #region <Properties>
    private ApplicationController ApplicationController
    {
      get { return _controller; }
      set { _controller = value; }
    }

    public BookController BookController
    {
      get 
      {   //Get Current topmost form view.
        // Every read repeats the search, so the result follows the active workbook and is null
        // when no registered controller owns it.
        _bc = BookControllerFromWorkbook();
        if (_bc != null)
        {
          // Removing before adding keeps one subscription per controller however often this getter
          // runs; removing a delegate that is not attached does nothing.
          _bc.AfterRefreshFromBook -= new FMAddInDelegate(FMAddIn_AfterRefresh);
          _bc.AfterRefreshFromBook += new FMAddInDelegate(FMAddIn_AfterRefresh);
        }
        return _bc; 
      }
    }
    public FMUser User
    {
      get
      {
        // A user object is created lazily on the first read while logged in and kept until log-off
        // or a logged-out read clears it.
        if (IsLoggedIn)
        {
          if (_user == null)
            _user = new FMUser(this);
          return _user; 
        }
        else
        {
          Global.DebugMessage("FMAddIn: Not able to find userinformation. Not logged in.", Global.DebugMessageLevel.Standard);
          _user = null;
          return null; 
        }
      
      }
    }
    /// <summary>
    /// check if logged in delegates to aplication controller 
    /// </summary>
    /// <returns></returns>
    public bool IsLoggedIn
    {
      get 
      {
     
        // Any exception is reported as not logged in, including the NullReferenceException from a
        // null BookController when no registered controller owns the active workbook.
        try
        {
          if (BookController.book.serverProvider != null)
          {
            if (BookController.book.serverProvider.isLoggedIn())
              _isLoggedIn = true;
            else
              _isLoggedIn = false;
          }
          else
            _isLoggedIn = false;
        }  
        catch //In case no serverprovider exist or is null
        {
          _isLoggedIn = false;
        }
        
        return _isLoggedIn; 
      }
    }

    public string Server
    {
      get
      {
        // Server, Port and Secure each fetch getServerInfo afresh and fall back to null, 0 or
        // false when there is no server provider or the lookup throws.
        try
        {
          if (BookController.book.serverProvider != null)
          {
            CommonServerProvider sInfo = BookController.book.serverProvider.getServerInfo();
            _machine = sInfo.getHostName();
          }
          else
            _machine = null;
        }   catch
        {
          _machine = null;
        }  
        return _machine;
      }

    }
    public int Port
    {
      get 
      {
        try
        {
          if (BookController.book.serverProvider != null)
          {
            CommonServerProvider sInfo = BookController.book.serverProvider.getServerInfo();
            _port = sInfo.getPort();
          }
          else
            _port = 0;
        }
        catch
        {
          _port = 0;
        }
        
        return _port; 
      }
    }

    public bool Secure
    {
      get 
      {
        try
        {
          if (BookController.book.serverProvider != null)
          {
            CommonServerProvider sInfo = BookController.book.serverProvider.getServerInfo();
            _secure = sInfo.getSecure();
          }
          else
            _secure = false;
        }
        catch
        {
          _secure = false;
        }
        
        return _secure; 
      }
    }

    public string URL
    {
      get 
      {
        try
        {
          if (BookController.book.serverProvider != null)
          {
            CommonServerProvider sInfo = BookController.book.serverProvider.getServerInfo();
            _machine = sInfo.getHostName();
            _port = sInfo.getPort();
            _secure = sInfo.getSecure();

            if (_secure)
              _url = "https://" + _machine + ":" + _port;
            else
              _url = "http://" + _machine + ":" + _port;
          }
          else
            _url = null;
        }
        catch
        {
          _url = null;
        }
        
        return _url; 
      }
    }

    /// <summary>
    /// Enable/Disable message detail. Default is off
    /// </summary>
    public Boolean MessageBoxEnabled
    {
      get
      {
        // The flag is a static member of CommonGlobal, so setting it here changes it for all code
        // reading that field.
        return CommonGlobal.bMessageBoxEnabled;
      }
      set
      {
        CommonGlobal.bMessageBoxEnabled = value;
      }
    }

    /// <summary>
    /// Use to enable OK or Cancel as message response 
    /// </summary>
    public Boolean MessageBoxResponseOK
    {
      get
      {
        return CommonGlobal.bMessageBoxResponseOK;
      }
      set
      {
        CommonGlobal.bMessageBoxResponseOK = value;
      }
    }

    public string Version
    {
      get { return "Contoso Financial Management AddIn for Microsoft Office API version: 5.6.2"; }
    }

    public string VersionID
    {
      get { return "5.6.2"; }
    }

    public string VersionDate 
    {
      get { return "2015.01.01"; }
    }
    
    public FMTablesCollection Tables
    {
      get 
      {
        //Clear collection
        foreach (FMTable tb in _tablesCollection)
        {
          // Old tables are unhooked before the clear, so FMTable objects dropped from the
          // collection no longer call beforeTableRefresh or afterTableRefresh.
          tb.BeforeTableRefresh -= new FMAddInParameterDelegate(beforeTableRefresh);
          tb.AfterTableRefresh -= new FMAddInParameterDelegate(afterTableRefresh);
        }
        _tablesCollection.Clear();
        
        //Refreh collection
        if (IsLoggedIn)
        {
          if (BookController.viewControllers != null)
          { 
            foreach (ViewController vc in BookController.viewControllers)
            {
              // Only TableController views become entries, each created through Table(name), which
              // wires its refresh events; when logged out the collection stays empty.
              if (vc is TableController)
                _tablesCollection.Add(Table(((FormElement)vc.view).name));
            }
          }
        }
        return _tablesCollection; 
      }

    }

    public FMTable Table(Object item)
    {
      string name;
      Int32 tableI;
      FMTable aFMTable = null;
      if (IsLoggedIn)
      {
        // A string gives a table by name. Int16 or Int32 gives a zero-based position among the
        // table views only, as in Tables. An FMTable is returned as is. Any other type returns
        // null.
        if (item is string)
          aFMTable = new FMTable(_controller, BookController, item.ToString()); 
        if (item is System.Int16 || item is System.Int32)
        {
          //Get actual controllers
          int i = -1; 
          // Convert.ToInt16 throws OverflowException for an Int32 outside the Int16 range. The
          // index counts only TableController entries: with controllers ordered as table A, a
          // non-table view, then table B, index 1 returns B. An index past the last table leaves
          // the result null.
          tableI = Convert.ToInt16(item) ;
          foreach (ViewController vc in BookController.viewControllers)
          {
            if (!(vc is TableController))
              continue;
            i++; 
            if (i == tableI)
            {
              name = ((FormElement)vc.view).name;
              aFMTable = new FMTable(_controller, BookController, name); 
              break; 
            }
            
          }
        }
        if (item is FMTable)
          aFMTable = (FMTable)item; 
      }
      
      Global.DebugMessage("FMAddIn: Addin before." + ToString(), Global.DebugMessageLevel.LowDetail);


      // Unhooking first matters when an existing FMTable is passed in, so its handlers are not
      // attached twice; for freshly built tables the removal finds nothing.
      if (aFMTable != null)
      {
        try
        {
          aFMTable.BeforeTableRefresh -= new FMAddInParameterDelegate(beforeTableRefresh);
          aFMTable.AfterTableRefresh -= new FMAddInParameterDelegate(afterTableRefresh);
        }
        catch
        {
          Global.DebugMessage("FMAddIn: Table Refresh Event Handler could not be removed." + ToString(), Global.DebugMessageLevel.LowDetail);
        } 
      }
      if (aFMTable != null)
      {
        aFMTable.BeforeTableRefresh += new FMAddInParameterDelegate(beforeTableRefresh);
        aFMTable.AfterTableRefresh += new FMAddInParameterDelegate(afterTableRefresh);
        Global.DebugMessage("FMAddIn: Table Refresh Event Handlers added." + ToString(), Global.DebugMessageLevel.LowDetail);
      }
    
      return aFMTable;
      
    }

    public FMCubesCollection Cubes
    {
      get 
      {
        //Clear collection
        _cubesCollection.Clear();
        
        //Refreh collection
        if (IsLoggedIn)
        {
          // Each cube is wrapped through Cube(code), so entries follow the order returned by
          // getCubes; a null or empty array leaves the collection empty.
          Cube[] cubes = BookController.book.getCubes(); 
          if (cubes != null)
          {
            if (cubes.Length > 0)
            {
              foreach (Cube cube in cubes)
              {
                _cubesCollection.Add(Cube(cube.Code));
              }
            }
          }
        }
        return _cubesCollection; 
      }

    }

    public FMCube Cube(Object item)
    {
      string cubeName;
      Int32 cubeI;
      FMCube aCube = null;
      
      if (IsLoggedIn)
      {
        if (item is string)
        {
          cubeName = item.ToString();
          aCube = new FMCube(_controller, BookController, cubeName);
        }
          
        // The index is range-checked against getCubes, so with three cubes an index of 3 or -1
        // returns null. Values outside the Int16 range make Convert.ToInt16 throw
        // OverflowException.
        if (item is System.Int16 || item is System.Int32)
        {
          cubeI = Convert.ToInt16(item);

          Cube[] cubes = BookController.book.getCubes();
          if (cubes != null)
          {
            if (cubes.Length > 0)
            {
              if (cubeI >= 0 && cubeI < cubes.Length)
              {
                cubeName = cubes[cubeI].Code;
                aCube = new FMCube(_controller, BookController, cubeName);
              }
            }

          }
        }
          
        if (item is FMCube)
          aCube = (FMCube)item; 
      }
      return aCube; 
    }

    /// <summary>
    /// Wrapper method: Login(String username, String password, String environment)
    /// </summary>
    /// <param name="environment"></param>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <returns>true if already logged in else refreshom</returns>
    public bool Login(String environment, String username, String password)
    {
      // An existing session wins: no new log-on is attempted and the supplied credentials are
      // ignored.
      if (IsLoggedIn)
        return true;

      try
      {
        // Failures are traced rather than thrown, and the result below comes from re-reading
        // IsLoggedIn, not from this call.
        Addin.Excel.batchJobLogOn(environment, username, password);
        
      }
      catch (Exception e)
      {
        Global.TraceException(e, "FMAddIn: Not able to log in.", Global.DebugMessageLevel.Standard);
      }
      // capture the result of log in in the returned value
 
      if (IsLoggedIn)
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// This proc is used for expire managment. FM addin VBA needs this.
    /// Call does the old way of "file|open".
    /// </summary>
    /// <returns>returns true or false</returns>
    public bool LoginSharedCredentials()
    {
      if (IsLoggedIn)
        return true;

      try
      {
        // Passes null for all three arguments instead of caller-supplied credentials; the result
        // is again read back from IsLoggedIn.
        Addin.Excel.batchJobLogOn(null, null, null);
      }
      catch (Exception e)
      {
        Global.TraceException(e, "FMAddIn: Not able to log in.", Global.DebugMessageLevel.Standard);
      }
      // capture the result of log in in the returned value
      if (IsLoggedIn)
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    public bool Refresh()
    {
      // Returns batchJob's own result, or false without calling it when logged out.
      if (IsLoggedIn)
        return Addin.Excel.batchJob(CommandIDs.REFRESH);
      else
        return false; 
    }

    public bool RefreshAll()
    {
      if (IsLoggedIn)
        return Addin.Excel.batchJob(CommandIDs.REFRESH_ALL);
      else
        return false; 
    }

    public bool Logoff()
    {
      if (IsLoggedIn)
      {
        try
        {
          // Success is judged by the session state afterward: if IsLoggedIn is still true once the
          // batch job returns, the method returns false.
          Addin.Excel.batchJob(CommandIDs.LOGOFF);
        }
        catch (Exception e)
        {
          //Exceptions here are most likely related to the actual challenge
          Global.TraceException(e, "FMAddIn: ", Global.DebugMessageLevel.Standard);
        }
        if (IsLoggedIn)
          return false;
        else
          return true; 
      }
      // Being already logged out counts as success.
      return true;
    }

    public BookController BookControllerFromWorkbook()
    {
      /* Get actual BC from workbook */
      BookController bookControllerFromWorkbook = null;
      // The wrapper is disposed by the using block once the search ends. The first controller
      // whose workbook equals the active one is returned, or null if none does.
      using (ExcelTypeWrapper<Workbook> excelTypeWrapper = _controller.applicationExcel.eoa_ActiveWorkbook(null))
      {
        Workbook workbook = excelTypeWrapper.excelObject; 
        foreach (BookController bc in _controller.FMAddInBookControllers)
        {
          if (bc.workbook.Equals(workbook))
          {
            bookControllerFromWorkbook = bc; 
            break;
          }
        }
      }
      return bookControllerFromWorkbook;
    }
    #endregion </Properties>

    private void FMAddIn_AfterRefresh()
    {
      // Unlike afterRefresh, this raises AfterRefresh with no try/catch, so an exception from a
      // handler propagates to whoever raised AfterRefreshFromBook.
      if (AfterRefresh != null)
        AfterRefresh();
    }

    /// <summary>
    /// Subscribes to the add-in-wide events reached through Addin.Events. Each FMAddIn constructed
    /// adds its own set of subscriptions, and these delegates keep the instance referenced.
    /// </summary>
    private void registerFMAddInHandlers()
    {
      //Register all handlers.  
      Addin.Events.afterLogOn +=		new AddinEvents.AfterLogOnEventHandler(afterLogOn);
      Addin.Events.beforeLogOff +=		new AddinEvents.BeforeLogoffEventHandler(beforeLogOff);
      Addin.Events.afterLogOff +=		new AddinEvents.AddinEventHandler(afterLogOff);
      Addin.Events.refresh +=		new AddinEvents.AddinEventHandler(afterRefresh);
      Addin.Events.refreshAll +=		new AddinEvents.AddinEventHandler(afterRefreshAll);
    }

    #region <Utility methods>

    public string enumString(fmEnums fmEnum, int fmEnumValue)
    {
      Type type = null;

      // The switch matches the enum member's name, so an fmEnums value outside the eight names
      // leaves type null and Enum.GetName throws ArgumentNullException. For a known type, an
      // undefined number returns null: fmRole with 2 gives Slicer, with 9 gives null.
      switch(fmEnum.ToString())
      {
          case "fmDisplayMode": 
            type = typeof(fmDisplayMode); break; 
          case "fmRole":
            type = typeof(fmRole); break;
          case "fmType":
            type = typeof(fmType); break;
          case "fmArea":
            type = typeof(fmArea); break;
          case "fmSelection":
            type = typeof(fmSelection); break;
          case "fmCreditsDebitsDisplay": 
            type = typeof(fmCreditsDebitsDisplay); break; 
          case "fmWriteBackReturn":
            type = typeof(fmWriteBackReturn); break;
          case "fmBudgetMode":
            type = typeof(fmBudgetMode); break; 

      }
      

      return Enum.GetName(type, fmEnumValue);    
    }

    public FMTable findTable(string sheetName, Int32 row, Int32 column)
    {
      foreach (FMTable table in this.Tables)
      {
        // The sheet name is compared first, and && skips the bounds when it differs. The four
        // bounds use non-short-circuit &, so all are evaluated and all must hold. A table spanning
        // rows 5 to 10 and columns 2 to 4 matches row 7, column 3, but not row 11. Reading Tables
        // rebuilds the collection, so the first match follows view-controller order.
        if ((sheetName == table._view.vi.getSheet() &&
             table.Position(fmArea.Table, fmType.startRow) <= row &
             table.Position(fmArea.Table, fmType.endRow) >= row &
             table.Position(fmArea.Table, fmType.startColumn) <= column &
             table.Position(fmArea.Table, fmType.endColumn) >= column))
          return table;
      }
      return null;
    }

    /// <summary>
    /// Check the current BC AccessMode
    /// </summary>
    /// <returns>true if no changes are allowed</returns>
    public bool ReadOnly
    {
      get
      {
        // IsLoggedIn runs the BookController getter, which refreshes _bc just before it is read.
        // Any failure, like a logged-out state, is reported as read-only.
        if (IsLoggedIn)
        { 
          try
          { return _bc.book.readOnly; }
          catch
          { return true; }  
        }
        else
        {
          Global.DebugMessage("FMAddIn: ReadOnly status not found. Not logged in.", Global.DebugMessageLevel.Standard);
          return true;  
        }

      }
    }

    /// <summary>
    /// Call the C# tracer from VBA
    /// </summary>
    /// <param name="traceString"></param>
    /// <returns>true if successfull</returns>
    public bool traceWrite(string traceString)
    {
      Global.DebugMessage("FMAddIn VBA API: " + traceString, Global.DebugMessageLevel.LowDetail);
      // Always returns true once the message has been passed to the debug log.
      return true; 
    }

    public String GetTableName(String userName)
    {
      // Looks the table up through the book by the given user name, returning null when
      // getTableFromUsername finds none.
      FormElement aTable = BookController.book.getTableFromUsername(userName);
      if (aTable == null)
        return null;
      else
        return aTable.name; 
    }

    public String GetNamedValue(String name)
    {
      // Neither named-value call checks IsLoggedIn; both go straight to NamedValuesManager with
      // the active workbook's controller, which may be null.
      return NamedValuesManager.getNamedValue(name, BookController);
    }

    public Boolean SetNamedValue(String name, String value)
    {
      return NamedValuesManager.setNamedValue(name, value, BookController); 
    }

    public FMCubesCollection GetNewCubesCollection()
    {
      // Returns null instead of throwing when construction fails, after logging the exception
      // message.
      FMCubesCollection c = null; 
      try
      {
        c = new FMCubesCollection();
      }
      catch (Exception ex)
      {
        Global.DebugMessage("FMAddin exception creating new FMCubesCollection: " + ex.Message.ToString(), Global.DebugMessageLevel.LowDetail);  
      }
      return c; 
    }

    public FMTablesCollection GetNewTablesCollection()
    {
      // Same fallback as GetNewCubesCollection: a failed construction is logged and null is
      // returned.
      FMTablesCollection c = null; 
      try
      {
        c = new FMTablesCollection();
      }
      catch (Exception ex)
      {
        Global.DebugMessage("FMAddin exception creating new FMTablesCollection: " + ex.Message.ToString(), Global.DebugMessageLevel.LowDetail);
      }
      return c; 
    }


    #endregion </Utility methods>  
  
  }


  
}
