/*
 * Extension methods on an Excel interop Range that select a sub-range from 0-based coordinates and
 * read or write formulas in A1, R1C1 or user-locale form. Readers cast Range.Formula straight to a
 * string or a 2D array, so the caller must choose the one that matches the range's size. Writers
 * trace exceptions through Global.TraceException instead of throwing, and the string setters
 * report success as a bool. The 2D setters first assign the whole array at once and, if that
 * throws, retry cell by cell, tracing each cell that still fails.
 */
using System;
using Com.Sas.Ses.OfficeIntegration.Model;
using Microsoft.Office.Interop.Excel;

namespace PririTor
{
    public static class ExcelRangeExtensions
    {
        #region COM/IDispatch
        // All COM/IDispatch related calls on a Range object are located here.
        // Makes it easy in the future to replace COM/IDispatch with some other
        // technology.

        public static Range getSubRange(this Range range, Worksheet ws, int row, int column, int endRow, int endColumn)
        {
            // All four coordinates are 0-based, inclusive and relative to range; e.g. (0, 0, 2, 1)
            // gives range[1, 1] resized to 3 rows by 2 columns, and equal start and end give a
            // single cell.
            Range subRange;
            if (row == endRow && column == endColumn)
            {
                subRange = range[row + 1, column + 1]; // Needs to be 1-based
            }
            else
            {
                subRange = range[row + 1, column + 1].Resize[endRow - row + 1, endColumn - column + 1];
                // Needs to be 1-based
            }

            return subRange;
        }

        public static string getFormulaInvariantAsString(this Range range)
        {
            // Meant for a single cell: for a multi-cell range Excel returns an array from Formula
            // and this cast throws InvalidCastException.
            return (string) range.getFormulaInvariantAsObject();
        }

        public static string[] getFormulaInvariantAsStringArray1D(this Range range)
        {
            // Reads the formulas as a 2D array and flattens them through
            // ApplicationController.toSingleDimStringArray.
            return ApplicationController.toSingleDimStringArray(range.getFormulaInvariantAsObjectArray2D());
        }

        public static object getFormulaInvariantAsObject(this Range range)
        {
            return range.Formula;
        }

        public static object[,] getFormulaInvariantAsObjectArray2D(this Range range)
        {
            // Needs two or more cells, since for one cell Formula is a plain string and the cast
            // fails; Excel returns the array 1-based.
            return (object[,]) range.Formula;
        }

        public static string getFormulaUserLocaleAsString(this Range range)
        {
            // FormulaLocal uses the user's language and separators, while Formula uses the
            // invariant English form.
            return (string) range.FormulaLocal;
        }

        public static bool setFormulaInvariantAsString(this Range range, string formula)
        {
            try
            {
                // A rejected formula is traced and false is returned, so callers must check the
                // result.
                range.Formula = formula;
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, String.Empty);
                return false;
            }

            return true;
        }

        public static bool setFormulaR1C1InvariantAsString(this Range range, string formula)
        {
            try
            {
                // R1C1 notation allows relative references such as R[-2]C; DrillToDetailTable
                // writes its total through this method.
                range.FormulaR1C1 = formula;
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, String.Empty);
                return false;
            }

            return true;
        }

        public static void setFormulaInvariantAsObject(this Range range, object formula)
        {
            try
            {
                // Failures are traced and swallowed; nothing tells the caller.
                range.Formula = formula;
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, String.Empty);
            }
        }

        public static void setFormulaInvariantAsObjectArray2D(this Range range, object[,] formulas2D)
        {
            try
            {
                range.Formula = formulas2D;
            }
            catch (OutOfMemoryException memExc)
            {
                // Out-of-memory is only traced, with no cell-by-cell retry.
                Global.TraceException(memExc, String.Empty);
            }
            catch (Exception)
            {
                //Lets try it without the batching
                int LB_i = formulas2D.GetLowerBound(0);
                // The lower bounds map arrays of any base onto range cell (1, 1); e.g. a 1-based
                // array puts element [1, 1] there, a 0-based one element [0, 0].
                int LB_j = formulas2D.GetLowerBound(1);
                for (int i = 1; i <= formulas2D.GetLength(0); i++)
                {
                    for (int j = 1; j <= formulas2D.GetLength(1); j++)
                    {
                        try
                        {
                            // A failing cell is traced under a banner and the loop continues, so
                            // the other cells are still written.
                            range[i, j].Formula = formulas2D[(i - 1) + LB_i, (j - 1) + LB_j];
                        }
                        catch (Exception e)
                        {
                            var sb = new System.Text.StringBuilder();
                            sb.Append("=========================================\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=========================================\n");

                            Global.TraceException(e, sb.ToString());
                        }
                    }
                }
            }
        }

        public static void setFormulaR1C1InvariantAsObjectArray2D(this Range range, object[,] formulas2D)
        {
            try
            {
                // The bare catch also takes out-of-memory, so unlike the A1 variant every failure
                // falls back to writing cell by cell.
                range.FormulaR1C1 = formulas2D;
            }
            catch
            {
                //Lets try it without the batching
                int LB_i = formulas2D.GetLowerBound(0);
                int LB_j = formulas2D.GetLowerBound(1);
                for (int i = 1; i <= formulas2D.GetLength(0); i++)
                {
                    for (int j = 1; j <= formulas2D.GetLength(1); j++)
                    {
                        try
                        {
                            range[i, j].FormulaR1C1 = formulas2D[(i - 1) + LB_i, (j - 1) + LB_j];
                        }
                        catch (Exception exc)
                        {
                            var sb = new System.Text.StringBuilder();
                            sb.Append("=========================================\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=WARNING WARNING WARNING WARNING WARNING=\n");
                            sb.Append("=========================================\n");

                            Global.TraceException(exc, sb.ToString());
                        }
                    }
                }
            }
        }

        public static bool setFormulaUserLocaleAsString(this Range range, string formula)
        {
            try
            {
                // The formula must be in the user's locale form; a failure is traced and reported
                // as false.
                range.FormulaLocal = formula;
            }
            catch (Exception exc)
            {
                Global.TraceException(exc, String.Empty);
                return false;
            }

            return true;
        }

        #endregion
    }
}
