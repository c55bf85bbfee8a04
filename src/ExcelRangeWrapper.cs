using System;
using Com.Sas.Ses.OfficeIntegration.Model;
using PririTor;
using Excel = Microsoft.Office.Interop.Excel;

namespace PririTor
{
	//the wrapper class for excelcoordinates.listrow/column, cellrange, worksheet
	//added the listrow/column as the row/col objects
	public class ExcelRangeWrapper
	{
        /// <summary>
        /// Fields hold whatever Cells requested; ecoord is ExcelCoordinate.Invalid and range/ws are
        /// null when their flags are not set.
        /// </summary>
        public ExcelCoordinate ecoord = null;
        public Excel.Range range = null;
        public Excel.Worksheet ws = null;
		/// <summary>
		/// rows and columns are the size of the enclosing area, not of this cell.
		/// </summary>
		public int rows = -1;
		public int columns = -1;

		public ExcelRangeWrapper(ExcelCoordinate ecoord, Excel.Range range, 
			Excel.Worksheet ws, int rows, int columns)
		{
			this.ecoord = ecoord;
			this.range = range;
			this.ws = ws;
			this.rows = rows;
			this.columns = columns;
		}

		/// <summary>
		/// The empty finalizer releases nothing and only adds finalization cost.
		/// </summary>
		~ExcelRangeWrapper()
		{
					
		}
	}
}
