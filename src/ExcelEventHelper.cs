using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

namespace PririTor
{
	//
	// MIMR SM412657 June, 2014 - build requirement
	// ExcelEventHelper Class is required to address io.FileNotFoundException
	// exception occurring when Excel application quits.
	//
	[Guid("EBC429DC-9EA6-42ad-BCB4-65288E4EBF57"),
	 ComVisible(true),
	 ProgIdAttribute("PririTor.ExcelEventHelper"),
	 ClassInterfaceAttribute(ClassInterfaceType.None)]
	public class ExcelEventHelper : DExcelAppEventsInterface
	{
		/// <summary>
		/// Connection point obtained from the application in SetupConnection; only used to Advise
		/// and later Unadvise this sink.
		/// </summary>
		private IConnectionPoint m_oConnectionPoint;
		/// <summary>
		/// Advise cookie; zero means not connected, which SetupConnection and RemoveConnection both
		/// test, so it must be reset to zero after Unadvise.
		/// </summary>
		private int m_Cookie;
		/// <summary>
		/// Interface id of the application event dispatch interface looked up on the connection
		/// point container; set by the constructor taking a controller.
		/// </summary>
		private Guid m_Guid;
		private PririTor.ApplicationController m_ExcelAddin;


		/// <summary>
		/// Typed selection-change event for in-process listeners; the worksheet and range passed
		/// are released by SheetSelectionChange right after the handlers return, so handlers must
		/// not keep them.
		/// </summary>
		public delegate void AppEventSheetSelectionChangeHandler(Microsoft.Office.Interop.Excel.Worksheet Sh, Microsoft.Office.Interop.Excel.Range Target);
		public event AppEventSheetSelectionChangeHandler AppEventSheetSelectionChange;


		internal void FireAppEventSheetSelectionChange(Microsoft.Office.Interop.Excel.Worksheet Sh, Microsoft.Office.Interop.Excel.Range Target)
		{
			// No subscribers leaves the event null, so it is checked before raising.
			if (AppEventSheetSelectionChange != null)
			{
				AppEventSheetSelectionChange(Sh, Target);
			}
		}

		/// <summary>
		/// Parameterless constructor leaves the controller null and the interface id empty, so
		/// every handler only releases its arguments and SetupConnection would dereference a null
		/// controller.
		/// </summary>
		public ExcelEventHelper() { }

		public ExcelEventHelper(PririTor.ApplicationController addin)
		{
			// the hook up is done from outside of this class
			m_oConnectionPoint = null;
			m_Cookie = 0;
			m_ExcelAddin = addin;
			// This id selects which event interface FindConnectionPoint returns; it must match the
			// interface this class implements or Advise will not deliver these callbacks.
			this.Guid = new Guid("{00024413-0000-0000-C000-000000000046}");
		}

		// Function added to avoid duplicate code
		protected void NAR(object o, string msg, bool gcCollect)
		{
			// Each event argument is a runtime callable wrapper; releasing it here stops the
			// application process from staying alive after it quits.
			Helper.ReleaseComObject(msg, o);
			// Only clears the local parameter; the caller's variable still refers to the released
			// wrapper and must not be used afterwards.
			o = null;

			// A full collection is forced only on the last release of most handlers, so one event
			// costs at most one collection.
			if( gcCollect )
				GC.Collect();
		}


		#region "Excel events"

		/// <summary>
		/// A new workbook was created
		/// </summary>
		public void NewWorkbook(object Wb)
		{
			NAR(Wb, "NewWorkbook - Workbook", true);
		}

		/// <summary>
		/// A worksheet is double-clicked.
		/// </summary>
		public void SheetBeforeDoubleClick(object Sh, object Target, ref bool Cancel)
		{
			NAR(Sh, "SheetBeforeDoubleClick - Sheet", false);
			NAR(Target, "SheetBeforeDoubleClick - Target", false);
		}


		public void SheetDeactivate(object Sh)
		{
			NAR(Sh, "SheetDeactivate - Sheet", true);
		}


		public void SheetChange(object Sh, object Target)
		{
			NAR(Sh, "SheetChange - Sheet", false);
			NAR(Target, "SheetChange - Target", false);
		}

		/// <summary>
		/// The active workbook window has been deactivated.
		/// </summary>
		public void WorkbookDeactivate(object Wb)
		{
			NAR(Wb, "WorkbookDeactivate - Workbook", true); 
		}

		/// <summary>
		/// "It occurs before workbook print."
		/// </summary>
		public void WorkbookBeforePrint(object Wb, ref bool Cancel)
		{
			NAR(Wb, "WorkbookBeforePrint - Workbook", true); 
		}

		/// <summary>
		/// A new sheet has been created in the workbook.
		/// </summary>
		public void WorkbookNewSheet(object Wb, object Sh)
		{
			NAR(Wb, "WorkbookNewSheet - Workbook", false);
			NAR(Sh, "WorkbookNewSheet - Sheet", true);
		}

		/// <summary>
		/// Occurs when the <c>AddIns.add</c> method is executed with the <c>copy</c> argument set to <c>true</c>.
		/// </summary>
		public void WorkbookAddinInstall(object Wb)
		{
			NAR(Wb, "WorkbookAddinInstall - Workbook", true); 
		}

		/// <summary>
		/// Occurs when removing an add-in.
		/// </summary>
		public void WorkbookAddinUninstall(object Wb)
		{
			NAR(Wb, "WorkbookAddinUnInstall - Workbook", true); 
		}
		/// <summary>
		/// This event is executed whenever an Excel window gets resized.
		/// </summary>
		public void WindowResize(object Wb, object Wn)
		{
			NAR(Wb, "WindowResize - Workbook", false);
			NAR(Wn, "WindowResize - Window", false); 
		}

		/// <summary>
		/// Any Excel window is activated and gets in front.
		/// </summary>
		public void WindowActivate(object Wb, object Wn)
		{
			// The controller is called before the workbook and window are released; reversing the
			// order would hand it a released wrapper.
			Global.DebugMessage("PririTorExcelEvent: WindowActivate", Global.DebugMessageLevel.High);
			try
			{
				if( m_ExcelAddin != null )
				{
					Microsoft.Office.Interop.Excel.Workbook w = (Microsoft.Office.Interop.Excel.Workbook)Wb;
					m_ExcelAddin.OnWindowActivate(w);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "WindowActivate event", Global.DebugMessageLevel.Low);
			}

			// Release runs after the catch, so it happens even when the controller throws.
			NAR(Wb, "WindowActivate - Workbook", false);
			NAR(Wn, "WindowActivate - Window", true); 
		}

		/// <summary>
		/// an Excel window is no longer in the foreground
		/// </summary>
		public void WindowDeactivate(object Wb, object Wn)
		{
			NAR(Wb, "WindowDeactivate - Workbook", false);
			NAR(Wn, "WindowDeactivate - Window", true); 
		}

		/// <summary>
		/// A hyperlink is clicked.
		/// </summary>
		public void SheetFollowHyperlink(object Sh, object Target)
		{
			NAR(Sh, "SheetFollowHyperlink - Sheet", false);
			NAR(Target, "SheetFollowHyperlink - Target", true); 
		}

		/// <summary>
		/// This event is executed whenever the associated PivotTable view is updated, 
		/// which includes after a PivotTable view is displayed. 
		/// The event handler is directly associated with the PivotTable view.
		/// </summary>
		public void SheetPivotTableUpdate(object Sh, object Target)
		{
			NAR(Sh, "SheetPivotTableUpdate - Sheet", false);
			NAR(Target, "SheetPivotTableUpdate - Target", true); 
		}

		/// <summary>
		/// occurs after the workbook disconnects from an external data source via a PivotTable connection
		/// </summary>
		public void WorkbookPivotTableCloseConnection(object Wb, object Target)
		{
			NAR(Wb, "WorkbookPivotTableCloseConnection - Workbook", false);
			NAR(Target, "WorkbookPivotTableCloseConnection - Target", true); 
		}

		/// <summary>
		/// occurs after a workbook opens a connection 
		/// to an external data source by creating or refreshing a PivotTable.
		/// </summary>
		public void WorkbookPivotTableOpenConnection(object Wb, object Target)
		{
			NAR(Wb, "WorkbookPivotTableOpenConnection - Workbook", false);
			NAR(Target, "WorkbookPivotTableOpenConnection - Target", true); 
		}

		/// <summary>
		/// occurs after the workbook is synchronized with a shared document
		/// </summary>
		public void WorkbookSync(object Wb, int SyncEventType)
		{
			NAR(Wb, "WorkbookSync - Workbook", true); 
		}

		/// <summary>
		/// occurs before XML data is imported into a workbook
		/// </summary>
		public void WorkbookBeforeXmlImport(object Wb, object Map, string Url, bool IsRefresh, ref bool Cancel)
		{
			NAR(Wb, "WorkbookBeforeXmlImport - Workbook", false);
			NAR(Map, "WorkbookBeforeXmlImport - Map", true); 
		}

		/// <summary>
		/// occurs after the data from an XML data file has been imported into the workbook
		/// </summary>
		public void WorkbookAfterXmlImport(object Wb, object Map, bool IsRefresh, int Result)
		{
			NAR(Wb, "WorkbookAfterXmlImport - Workbook", false);
			NAR(Map, "WorkbookAfterXmlImport - Map", true); 
		}

		/// <summary>
		/// occurs before a file is saved to an XML data file
		/// </summary>
		public void WorkbookBeforeXmlExport(object Wb, object Map, string Url, ref bool Cancel)
		{
			NAR(Wb, "WorkbookBeforeXmlExport - Workbook", false);
			NAR(Map, "WorkbookBeforeXmlExport - Map", true); 
		}

		/// <summary>
		/// Called after a file has been saved to an XML data file.
		/// </summary>
		public void WorkbookAfterXmlExport(object Wb, object Map, string Url, int Result)
		{
			NAR(Wb, "WorkbookAfterXmlExport - Workbook", false);
			NAR(Map, "WorkbookAfterXmlExport - Map", true); 
		}


		/// <param name="Sh"><para>An object that represents the worksheet containing the selection.</para></param>
		/// <param name="Target"><para>An object that represents the selected range.</para></param>
		public void SheetSelectionChange(object Sh, object Target)
		{
			Global.DebugMessage("PririTorExcelEvent: SheetSelectionChange", Global.DebugMessageLevel.Verbose);
			try
			{
				if (m_ExcelAddin != null)
				{
					Microsoft.Office.Interop.Excel.Range range = (Microsoft.Office.Interop.Excel.Range)Target;
					Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)Sh;
					// Subscribers run before the controller; both receive the same wrappers, which
					// stay valid only until the releases below.
					FireAppEventSheetSelectionChange(ws, range);
					m_ExcelAddin.OnSelectionChange(ws, range);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "SheetSelectionChange event", Global.DebugMessageLevel.Low);
			}

			// release RCW's
			NAR(Target, "SheetSelectionChange - Range", false);
			// No forced collection here because selection changes fire very often.
			NAR(Sh, "SheetSelectionChange - Worksheet", false);
		}

		/// <summary>
		/// A worksheet is right-clicked.
		/// </summary>
		public void SheetBeforeRightClick(object Sh, object Target, ref bool Cancel)
		{
			Global.DebugMessage("PririTorExcelEvent: SheetBeforeRightClick", Global.DebugMessageLevel.High);
			try
			{
				if (m_ExcelAddin != null)
				{
					Microsoft.Office.Interop.Excel.Worksheet sheet = (Microsoft.Office.Interop.Excel.Worksheet)Sh;
					m_ExcelAddin.OnSheetBeforeRightClick(sheet);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "SheetBeforeRightClick event"
	, Global.DebugMessageLevel.Low);
			}

			NAR(Sh, "SheetBeforeRightClick - Sheet", false);
			NAR(Target, "SheetBeforeRightClick - Target", false);

		}

		/// <summary>
		/// "It occurs when a worksheet is activated."
		/// </summary>
		public void SheetActivate(object Sh)
		{
			Global.DebugMessage("PririTorExcelEvent: SheetActivate", Global.DebugMessageLevel.High);
			try
			{
				if( m_ExcelAddin != null )
				{
					Microsoft.Office.Interop.Excel.Worksheet w = (Microsoft.Office.Interop.Excel.Worksheet)Sh;
					m_ExcelAddin.OnWorksheetActivate(w);

				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "WorkSheetActivate event", Global.DebugMessageLevel.Low);
			}

			NAR(Sh, "WorkSheetActivate - Worksheet", true);
		}

		/// <param name="Sh">an object that represents the worksheet being recalculated</param>
		public void SheetCalculate(object Sh)
		{
			Global.DebugMessage("PririTorExcelEvent: SheetCalculate", Global.DebugMessageLevel.High);
			try
			{
				// Recalculation is skipped unless some book controller exists, keeping frequent
				// calculate events cheap.
				if ((m_ExcelAddin != null)
					&& (m_ExcelAddin.anyBookControllerExists()))
				{
					Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)Sh;
					m_ExcelAddin.OnSheetCalculate(ws);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "SheetCalculate event", Global.DebugMessageLevel.Low);
			}

			// No forced collection on calculate, which can fire repeatedly.
			NAR(Sh, "SheetCalculate - Worksheet", false);
		}

		/// <summary>
		/// "It occurs when a workbook is opened."
		/// </summary>
		public void WorkbookOpen(object Wb)
		{
			// The opened workbook is never released here, unlike the other workbook handlers.
			Global.DebugMessage("PririTorExcelEvent: WorkbookOpen", Global.DebugMessageLevel.High);

			try
			{
				if (m_ExcelAddin != null)
				{
					Microsoft.Office.Interop.Excel.Workbook wb = (Microsoft.Office.Interop.Excel.Workbook)Wb;

					m_ExcelAddin.OnWorkbookOpen(wb);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "WorkbookOpen event", Global.DebugMessageLevel.Low);
			}
		}

		/// <summary>
		/// The active workbook window has been activated.
		/// </summary>
		public void WorkbookActivate(object Wb)
		{
			Global.DebugMessage("PririTorExcelEvent: WorkbookActivate", Global.DebugMessageLevel.High);
			// Cast outside the try, so an argument that is not a Workbook throws out of the
			// handler rather than being traced.
			Microsoft.Office.Interop.Excel.Workbook wbk = (Microsoft.Office.Interop.Excel.Workbook) Wb;

			try
			{
				if (m_ExcelAddin != null)
				{
					m_ExcelAddin.OnWorkbookActivate(wbk);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "WorkbookActivate event", Global.DebugMessageLevel.Low);
			}

			NAR(Wb, "WorkbookActivate - Workbook", true);
		}

		/// <summary>
		/// "It occurs before the workbook is saved."
		/// </summary>
		public void WorkbookBeforeSave(object Wb, bool SaveAsUI, ref bool Cancel)
		{
			Global.DebugMessage( "PririTorExcelEvent: WorkbookBeforeSave", Global.DebugMessageLevel.High);
			try
			{
				if( m_ExcelAddin != null )
				{
					Microsoft.Office.Interop.Excel.Workbook w = (Microsoft.Office.Interop.Excel.Workbook)Wb;
					// Cancel is passed by reference so the controller can stop the save.
					m_ExcelAddin.OnWorkbookBeforeSave(w, SaveAsUI, ref Cancel);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "WorkbookBeforeSave event", Global.DebugMessageLevel.Low);
			}

			NAR(Wb, "WorkbookBeforeSave - Workbook", true);
		}


		/// <summary>
		/// "It occurs before the workbook is closed."
		/// </summary>
		public void WorkbookBeforeClose(object Wb, ref bool Cancel)
		{
			Global.DebugMessage("PririTorExcelEvent: WorkbookBeforeClose", Global.DebugMessageLevel.High);
			try
			{
				if (m_ExcelAddin != null)
				{
					Microsoft.Office.Interop.Excel.Workbook wb = (Microsoft.Office.Interop.Excel.Workbook)Wb;
					// Cancel is passed by reference so the controller can keep the workbook open.
					m_ExcelAddin.OnWorkbookBeforeClose(wb, ref Cancel);
				}
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "WorkbookBeforeClose event", Global.DebugMessageLevel.Low);
			}

			NAR(Wb, "WorkbookBeforeClose - Workbook", true);
		}
		#endregion

		#region "Connection Members"

		protected Guid Guid
		{
			get { return m_Guid; }
			set { m_Guid = value; }
		}

		public void SetupConnection()
		{
			// Already advised; connecting twice would register this sink twice and double every
			// event.
			if( m_Cookie != 0 )
				return;

			// Throws if the controller is null, since this line is outside the try.
			object oApplication = m_ExcelAddin.applicationExcel;
			try
			{
				IConnectionPointContainer oConnectionPointContainer = (IConnectionPointContainer)oApplication;
				oConnectionPointContainer.FindConnectionPoint(ref m_Guid, out m_oConnectionPoint);
				// On success the cookie becomes nonzero; any failure is only traced and leaves the
				// sink unconnected.
				m_oConnectionPoint.Advise(this, out m_Cookie);
			}
			catch (Exception ex)
			{
				Global.TraceException(ex, "PririTor Exception in SetupConnection", Global.DebugMessageLevel.Low);
			}
		}

		public void RemoveConnection()
		{
			if (m_Cookie != 0)
			{
				// Unadvise must receive the cookie returned by Advise; afterwards both fields are
				// cleared so a second call does nothing.
				m_oConnectionPoint.Unadvise(m_Cookie);
				m_oConnectionPoint = null;
				m_Cookie = 0;
			}
		}

		/// <summary>
		/// Only disconnects the event sink; does not release the event arguments or the controller.
		/// </summary>
		public void Dispose()
		{
			RemoveConnection();
		}
		#endregion
	}
}
