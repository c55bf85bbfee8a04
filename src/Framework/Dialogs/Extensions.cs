// Client framework: the array and number helpers the add-in calls as
// extension methods. In the Model namespace, which every calling file imports.
using System.Globalization;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    public static class ArrayExtensions
    {
        /// <summary>The cells of a 2D array (any lower bounds) row by row.</summary>
        public static object[] toArray1D(this object[,] array)
        {
            if (array == null)
                return null;
            int r0 = array.GetLowerBound(0), c0 = array.GetLowerBound(1);
            int rows = array.GetLength(0), cols = array.GetLength(1);
            object[] result = new object[rows * cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    result[r * cols + c] = array[r0 + r, c0 + c];
            return result;
        }

        /// <summary>The number as text in the invariant culture, round-trippable.</summary>
        public static string getInvariantString(this double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>One row (dimension 0) or column (dimension 1) of a 2D array, by its zero-based index.</summary>
        public static T[] getItems<T>(this T[,] array, int dimension, int index)
        {
            int length = array.GetLength(dimension == 0 ? 1 : 0);
            T[] items = new T[length];
            for (int i = 0; i < length; i++)
                items[i] = dimension == 0
                    ? array[array.GetLowerBound(0) + index, array.GetLowerBound(1) + i]
                    : array[array.GetLowerBound(0) + i, array.GetLowerBound(1) + index];
            return items;
        }

        /// <summary>Writes one row (dimension 0) or column (dimension 1) of a 2D array, by its zero-based index.</summary>
        public static void setItems<T>(this T[,] array, int dimension, int index, T[] items)
        {
            int length = System.Math.Min(items.Length, array.GetLength(dimension == 0 ? 1 : 0));
            for (int i = 0; i < length; i++)
            {
                if (dimension == 0)
                    array[array.GetLowerBound(0) + index, array.GetLowerBound(1) + i] = items[i];
                else
                    array[array.GetLowerBound(0) + i, array.GetLowerBound(1) + index] = items[i];
            }
        }
    }
}
