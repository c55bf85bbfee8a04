using Com.Sas.Ses.OfficeIntegration.View;

namespace PririTor
{
    /// <summary>
    /// A cell of a worksheet by its 1-based row and column. Invalid (-1, -1) stands for no cell. A view
    /// coordinate is the same cell counted from the view's top-left cell, which is (1, 1).
    /// </summary>
    public class ExcelCoordinate
    {
        public static readonly ExcelCoordinate Invalid = new ExcelCoordinate(-1, -1);

        public int row;
        public int column;

        public ExcelCoordinate(int row, int column)
        {
            this.row = row;
            this.column = column;
        }

        public bool isValid()
        {
            return row >= 1 && column >= 1;
        }

        /// <summary>The cell in the coordinates of the controller's view (the controller's top-left is (1, 1)).</summary>
        public ViewCoordinate toViewCoordinate(ViewController controller)
        {
            if (!isValid() || controller == null)
                return ViewCoordinate.Invalid;
            return new ViewCoordinate(row - controller.row + 1, column - controller.column + 1);
        }

        /// <summary>The cell in the coordinates of the view (its top-left is (1, 1)).</summary>
        public ViewCoordinate toViewCoordinate(View view)
        {
            if (!isValid() || view == null)
                return ViewCoordinate.Invalid;
            return new ViewCoordinate(row - view.row + 1, column - view.column + 1);
        }

        public override string ToString()
        {
            return "(" + row + ", " + column + ")";
        }
    }
}
