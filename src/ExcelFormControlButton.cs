using System;


using Microsoft.Office.Interop.Excel;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Resources;
using SAS.FM.Images;
using SAS.FM.ExcelAddin;
using SAS.FM.Common;
using Button = Microsoft.Office.Tools.Excel.Controls.Button;
using Forms = System.Windows.Forms;

namespace PririTor
{
	public class ExcelFormControlButton
	{

		private Button _combo;
		private ResourceManager _rmT;
		private TableController _tc;
		private int _row;
		private int _column;

		public string name
		{
			get
			{
				if (_combo != null)
				{ return _combo.Name; }
				return "";
			}
		}

		private bool _drillToDetailNext;
		private bool _drillToSuppDetail;

		/// <summary>
		/// Chains with caption null and next action false; drillToSuppDetails is ignored and true
		/// is always passed.
		/// </summary>
		public ExcelFormControlButton(TableController tc, Worksheet ws, int row, int column, bool drillToSuppDetails)
			: this(tc, ws, row, column, null, false, true)
		{
		}

		public ExcelFormControlButton(TableController tc, Worksheet ws, int row, int column, string caption, bool nextAction
		, bool drillToSuppDetails)
		{
			{
				// set values
				_rmT = new ResourceManager("PririTor.Translate", GetType().Assembly);
				_tc = tc;
				_row = row;
				_column = column;
				_drillToDetailNext = nextAction;
				_drillToSuppDetail = drillToSuppDetails;

				// create combo
				if (_combo == null)
				{
					object oBeforeVal;
					Range oX;

					Microsoft.Office.Tools.Excel.Worksheet host;
					Microsoft.Office.Tools.Excel.ControlCollection controls;
					// Fallback name used when the host sheet name cannot be read.
					string createdName = "FMSUPPDETAIL";

					try
					{
						host = SAS.FM.ExcelAddin.Singleton.Instance.Factory.GetVstoObject(ws);
						// changed for MIMR C17905
						int buttonWidth = int.Parse(_rmT.GetString("SlicerButtonWidth"));
						int buttonHeight = int.Parse(_rmT.GetString("SlicerButtonHeight"));

                        //We need to draw an Icon otherwise we loose the transparency
						//Task assosiated to this change MIMR:C17960
                        System.Drawing.Icon ic = Images.GetIcon(Images.IMAGEID.SHOWDETAILAUDITTRAILICON, buttonWidth, buttonHeight);

						// Avoid late binding for efficiency
						_combo = new Button();
						// button image
						_combo.Image = ic.ToBitmap();
						_combo.Click += new EventHandler(_combo_Click);
						controls = host.Controls;
						// Both corners are the same cell, so the range is exactly one cell and
						// Rows.Count is always 1.
						Range cell1 = (Range)ws.Cells[row, column];
						Range cell2 = (Range)ws.Cells[row, column];
						Range oRange = ws.get_Range(cell1, cell2);
						// Offset by one point so the button sits just inside the cell border.
						double x = Convert.ToDouble(oRange.Left) + 1;
						double y = Convert.ToDouble(oRange.Top) + 1;
						// control name must be distinguishable (control name spans spreadsheet!)
						// Check for exceptions
						try
						{
							// Prefixing the sheet name keeps names unique across sheets because
							// control names span the whole workbook; row and column keep a second
							// button on one sheet distinct.
							createdName = host.Name + "FMSUPPDETAIL" + row + "_" + column;

						}
						catch
						{
						}

						controls.AddControl(_combo, x, y, buttonWidth, buttonHeight, createdName).Shadow = false;

						// enlarge a single row that is lower than the button
						// This will allow the button to show its height
						if (oRange.Rows.Count == 1 && Convert.ToDouble(oRange.RowHeight) < buttonHeight)// use excel constant)
						{
							// Two points of padding over the button height so the button is not
							// clipped by the row, e.g. a 16-point button gives an 18-point row.
							oRange.RowHeight = buttonHeight + 2;
						}
					}
					catch (Exception except)
					{
						Global.TraceException(except, except.Message, Global.DebugMessageLevel.Low);
					}


					// hack for excel which crashes if you don't select in another window after new COM Addin enabled
					using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> app = ws.eoa_Application())
					{
						Microsoft.Office.Interop.Excel.Application oExcel = app.excelObject;
						// Selection and active cell are captured before activating the sheet so
						// they can be restored afterwards.
						oBeforeVal = oExcel.Selection;
						oX = oExcel.ActiveCell;
						using (ExcelTypeWrapper<Worksheet> sheet = oExcel.eoa_ActiveSheet())
						{
							sheet.excelObject.Activate();
						}
					}

					// Selection may be a shape or chart, which is not reselected; only a range is.
					if (oBeforeVal is Range)
					{
						((Range)oBeforeVal).Select();
					}


					// Throws if there is no active cell, and this is outside any try.
					oX.Activate();

				}

				// Runs even when button creation failed; float.Parse throws on missing or
				// non-numeric resource values.
				resize(ws, row, column, float.Parse(_rmT.GetString("ExcelFormControlButtonWidth")), float.Parse(_rmT.GetString("ExcelFormControlButtonHeight")));
			}
		}

		private void _combo_Click(object sender, EventArgs e)
		{
			Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("Combo:sliceCmdButton_Click", Global.DebugMessageLevel.High);

			// Row and column are those given at construction and do not follow the cell if rows or
			// columns are inserted.
			_tc.drillToSuppDetail(_row, _column);
		}


		public void resize(Worksheet ws, int row, int column, float width, float height)
		{
		}
		public void cleanup()
		{
			if (_combo == null)
			{
				return;
			}
		}
	}
}
