/*
 * Extracts the parameter values of calls to named functions in Excel formula text, and builds a
 * template of the formula with those calls replaced, for use in formula calculations. parseFormula
 * sends work to one of two paths: an AST path (newParseFormula) that uses ExcelFormulaParser, or a
 * string-scanning path (oldParseFormula). Both paths resolve each raw parameter through
 * getStrippedParm, which unquotes literals, normalizes integers and otherwise reads the referenced
 * range through getRange. Resolved values are cached in the BookController's
 * dictRangeValueByCellAddress. Static tables built in the static constructor, plus lazily
 * downloaded custom JavaScript function names, drive validateCMForWeb. That method walks a parsed
 * formula with a WebCMValidator, which collects error messages for functions, argument counts and
 * cell references that the web does not support.
 */
namespace PririTor
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Resources;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.IO;
	using antlr;
	using antlr.collections;

	using SAS.Shared.MSOffice;
	using SAS.FM.Common;
	using Com.Sas.Ses.OfficeIntegration.View;

	using Com.Sas.Ses.OfficeIntegration.Model;

	/// <summary>
	/// Utility routines for handling Formulas and cells, etc.
	/// </summary>
	internal class FormulaUtils
	{
		/// <summary>
		/// If, within this class or classes that call this class, a method apparently intended to
		/// return a string, sometimes return the string, and sometimes return the result of
		/// Global.DebugMessage, then what's needed is a unique prefix to flag the fact that the returned
		/// string is in fact an error message, not a useful string.
		/// BAD_PARM_PREFIX is (apparently, for today) that unique prefix.
		/// </summary>
		public const string BAD_PARM_PREFIX = "FormulaUtils.BAD_PARM_PREFIX:";

		/// <summary>
		/// Chooses the parser for the parseFormula overload that takes no force flag; while false,
		/// that overload goes to newParseFormula.
		/// </summary>
		private static bool defaultUseOldParseFormula = false;

		/// <summary>
		/// Within this class it only selects which message the static constructor logs; the
		/// property lets other code read or change it.
		/// </summary>
		private static bool useOldValidateFormula = false;
		internal static bool UseOldValidateFormula
		{
			get { return FormulaUtils.useOldValidateFormula; }
			set { FormulaUtils.useOldValidateFormula = value; }
		}

		/// <summary>
		/// File name, folder and document type passed to newDownloadFromDav when the custom
		/// function names are first fetched.
		/// </summary>
		private const string CUSTOM_JAVASCRIPT_FILENAME = "custom_calculated_member_functions.js";
		private const string CUSTOM_JAVASCRIPT_FILEPATH = "/Solutions/Finance/Custom";
		private const string CUSTOM_JAVASCRIPT_DOCTYPE = "js";
		private const string OPEN_PAREN = "(";

		/// <summary>
		/// Compared against AST node Type values: checkForWeb treats FUNC_TOKEN_TYPE nodes as
		/// function calls whose text ends in the open paren, and rejects every CELLREF_TOKEN_TYPE
		/// node; newParseFormula uses FUNC_TOKEN_TYPE as the replacement type for every function.
		/// </summary>
		private const int FUNC_TOKEN_TYPE = 18;
		private const int CELLREF_TOKEN_TYPE = 38;

		/// <summary>
		/// customJavaScriptFunctionNames stays null until the first getCustomJavaScriptFunctions
		/// call and is then kept for the life of the process, as an empty list if the download
		/// failed.
		/// </summary>
		private static string customJavaScript = "";
		private static ArrayList customJavaScriptFunctionNames;

		/// <summary>
		/// Each entry is a method name with the open paren appended; positions 0 and 1 are the
		/// indexes listed in member_or_fmValue_indexes.
		/// </summary>
		private static string[] calc_member_methods;
		/// <summary>
		/// A replacement array should keep the trailing open paren, because checkForWeb compares
		/// entries with function token text that includes it.
		/// </summary>
		internal static string[] SupportedCalculatedMemberMethods
		{
			get { return FormulaUtils.calc_member_methods; }
			set { FormulaUtils.calc_member_methods = value; }
		}

		/// <summary>
		/// Resource keys for format strings: the bad-function and bad-cellref formats receive the
		/// token text as {0}; the param-count format receives the method name, actual count and
		/// legal count as {0}, {1} and {2}.
		/// </summary>
		private const string CalculatedMemberBadFunctionForWeb = "CalculatedMemberBadFunctionForWeb";
		private const string CalculatedMemberBadFunctionParamCountForWeb = "CalculatedMemberBadFunctionParamCountForWeb";
		private const string CalculatedMemberBadCellrefForWeb = "CalculatedMemberBadCellrefForWeb";
		private static ArrayList member_or_fmValue_indexes;
		/// <summary>
		/// Names are uppercase with no paren; checkForWeb uppercases and trims the token before a
		/// case-sensitive Contains, so new entries must be uppercase too.
		/// </summary>
		private static ArrayList outOfBoxWebExcelFunctions;

		private const string NEW_PARSE_FORMULA = "newParseFormula";
		/// <summary>
		/// Optional timer, null unless set elsewhere; oldParseFormula pairs each start with an end
		/// around every getStrippedParm call, including the early-exit path.
		/// </summary>
		internal static PerfTimer ptParseFormulaGetStrippedParm;

		static FormulaUtils()
		{
			if (defaultUseOldParseFormula)
				Global.DebugMessage("Using old formula parser by default");
			else
				Global.DebugMessage("Using new formula parser by default");

			if (useOldValidateFormula)
				Global.DebugMessage("Using old formula parser validate");
			else
				Global.DebugMessage("Using new formula parser validate");

			// The order matters: indexes 0 and 1 feed requiresValidMemberArg, and
			// getLegalParamCountForFmMethodOnWeb gives a fixed count only for the entries at 0 to
			// 3.
			calc_member_methods = new string[7];
			calc_member_methods[0] = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName + Constants.FMSOpenParen;
			calc_member_methods[1] = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmValue + Constants.FMSOpenParen;
			calc_member_methods[2] = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmCode + Constants.FMSOpenParen;
			calc_member_methods[3] = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmProperty + Constants.FMSOpenParen;
			calc_member_methods[4] = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmRate + Constants.FMSOpenParen;
			calc_member_methods[5] = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmXRate + Constants.FMSOpenParen;
			calc_member_methods[6] = Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmCXRate + Constants.FMSOpenParen;

			member_or_fmValue_indexes = new ArrayList();
			member_or_fmValue_indexes.Add(0);
			member_or_fmValue_indexes.Add(1);

			outOfBoxWebExcelFunctions = new ArrayList();
			outOfBoxWebExcelFunctions.Add("IF");
			outOfBoxWebExcelFunctions.Add("CONCATENATE");
			outOfBoxWebExcelFunctions.Add("VALUE");
			outOfBoxWebExcelFunctions.Add("SUM");
			outOfBoxWebExcelFunctions.Add("AVERAGE");
			outOfBoxWebExcelFunctions.Add("MIN");
			outOfBoxWebExcelFunctions.Add("MAX");
			outOfBoxWebExcelFunctions.Add("DATEVALUE");
			outOfBoxWebExcelFunctions.Add("DATE");
			outOfBoxWebExcelFunctions.Add("TODAY");
			outOfBoxWebExcelFunctions.Add("MONTH");
			outOfBoxWebExcelFunctions.Add("DAY");
			outOfBoxWebExcelFunctions.Add("YEAR");
			outOfBoxWebExcelFunctions.Add("WEEKDAY");
		}

		/// <summary>
		/// Only 0 and 1 return true; ArrayList.Contains compares the boxed ints by value, so
		/// requiresValidMemberArg(1) is true and requiresValidMemberArg(2) is false.
		/// </summary>
		internal static bool requiresValidMemberArg(int aOutputOwnerMethodIndex)
		{
			return member_or_fmValue_indexes.Contains(aOutputOwnerMethodIndex);
		}

		// Return an ArrayList of stripped parms for each function occurrence (the first element is the list of parms for the first function, etc.).
		private static ArrayList getFunctionParameters(AST tree, string[] functions,
			Microsoft.Office.Interop.Excel.Worksheet workSheet, bool doExcelEval, BookController bc,
			string wsName, List<string[]> originalParameters)
		{
			// One entry per function occurrence, each a string array of raw parameter text or
			// null; the loop keeps that position order.
			ArrayList rawParms = ExcelFormulaParser.instance().GetFunctionParameters(tree, functions, workSheet, doExcelEval);
			ArrayList result = new ArrayList();
			for (int i = 0; i < rawParms.Count; i++)
			{
				bool badParmFound = false;
				string[] rawFuncParms = (string[])rawParms[i];
				string[] strippedFuncParms = null;
				// A null raw entry is added as null, so result positions still line up with
				// occurrences.
				if (rawFuncParms != null)
				{
					strippedFuncParms = new string[rawFuncParms.Length];
					for (int j = 0; j < strippedFuncParms.Length; j++)
					{
						string parm = rawFuncParms[j];
						string strippedParm = getStrippedParm(parm, bc, workSheet, wsName);
						if (strippedParm != null)
						{
							strippedFuncParms[j] = strippedParm;
						}
						else
						{
							// Unlike oldParseFormula, a failed parameter stays in place, marked
							// with the prefix; for example, an unresolvable A1 becomes
							// "FormulaUtils.BAD_PARM_PREFIX:A1".
							strippedFuncParms[j] = BAD_PARM_PREFIX + parm;
							badParmFound = true;
						}
					}
				}
				result.Add(strippedFuncParms);
				// Gets one entry per occurrence, like result: null if any parameter of that call
				// failed, otherwise the raw array.
				if (originalParameters != null)
				{
					if (badParmFound)
						originalParameters.Add(null);
					else
						originalParameters.Add(rawFuncParms);
				}
			}
			return result;
		}

		// Return an ArrayList of code parms for each code unit (the first element is the list of parms for the first code function, etc.).
		private static ArrayList newParseFormula(string formula, string[] functions, BookController bc, Microsoft.Office.Interop.Excel.Worksheet ws, out string template, bool doExcelEval, out int[] outputOwners, string wsName, List<string[]> originalParameters)
        {
			// Changes the caller's array in place so that every name ends with the open paren and
			// matches function token text; "func1" becomes "func1(".
			for (int i = 0; i < functions.Length; i++)
			{
				if (!functions[i].EndsWith(Constants.FMSOpenParen)) functions[i] += Constants.FMSOpenParen;
			}

			ExcelFormulaParser parser = ExcelFormulaParser.instance();
			StringReader sr = new StringReader(formula);
			AST tree = null;
			parser.ParseText(sr, NEW_PARSE_FORMULA, out tree);
			ArrayList parms = getFunctionParameters(
				tree, functions, ws, doExcelEval, bc, wsName, originalParameters);
			// Gets one slot per parsed occurrence, preset to -1; the replacer walk receives this
			// array, and any slot it does not set stays -1.
			outputOwners = new int[parms.Count];
			StringBuilder templateBuilder = null;
			string templateString = null;
			for (int i = 0; i < outputOwners.Length; i++)
				outputOwners[i] = -1;

			// Every function is matched as a function token with a case-insensitive name
			// comparison.
			int[] replacementCodes = new int[functions.Length];
			bool[] replacementTypeEqualIgnoreCase = new bool[functions.Length];
			for (int i = 0; i < replacementCodes.Length; i++)
			{
				replacementCodes[i] = FUNC_TOKEN_TYPE;
				replacementTypeEqualIgnoreCase[i] = true;
			}
			// Parameters have already been collected from the tree above; the template is rendered
			// only after this replacing walk has run.
			Com.Sas.Ses.OfficeIntegration.Model.TreeWalkNotify twn = new Com.Sas.Ses.OfficeIntegration.Model.TreeWalkNotify(
				new Com.Sas.Ses.OfficeIntegration.Model.TemplateNodeReplacer(
					replacementTypeEqualIgnoreCase, functions,
					replacementCodes, null, replacementCodes, outputOwners).replaceNodes);
			parser.walkTree(tree, twn);

			templateBuilder = new StringBuilder();
			// A second walk writes the tree's text into the builder, which becomes the template
			// returned through the out parameter.
			parser.walkTree(tree, templateBuilder, false);
			templateString = templateBuilder.ToString();

			template = templateString;
            return parms;
        }

		// Dump the list of code parms for each code unit (the first element is the list of parms for the first code function, etc.).
		private static void spitOutParms(ArrayList parms)
		{
			// Writes one debug line per occurrence; a null entry prints just the "Parms: " label.
			IEnumerator evin = parms.GetEnumerator();
			while (evin.MoveNext())
			{
				string[] p = (string[])evin.Current;
				string parms_string = "Parms: ";
				if (p != null)
				{
					for (int j = 0; j < p.Length; j++)
					{
						parms_string += "\t" + ":::" + p[j];
					}
				}
				Global.DebugMessage(parms_string);
			}
			Global.DebugMessage("Done with parms");
		}

		/// <summary>
		/// Parses formulaString and returns a list of parameter values for the first occurrence
		/// of method. Its result should replace the "parseFormula" call in formulaString used in
		/// formula calculations. The list of parameter values is contained within the sublist at
		/// position 0. Row and column values for these parameter values will not be available.
		/// </summary>
		/// <param name="formulaString"></param>
		/// <param name="method"></param>
		/// <param name="bc"></param>
		/// <param name="ws"></param>
		/// <returns></returns>
		internal static ArrayList fastParseFormula(string formulaString, string method,
			BookController bc, Microsoft.Office.Interop.Excel.Worksheet ws, out string template, string wsName)
		{
			// Passing true forces oldParseFormula, so doExcelEval is ignored; with a single method
			// every occurrence has owner 0, so the output owners are discarded.
			return parseFormula(formulaString, new string[] { method }, bc, ws, out template, false, out int[] outputOwners, true, wsName);
		}
		/// <summary>
		/// Parses the formula in formulaString for any of the Fm methods in methods and
		/// returns two ArrayLists of results, both of which will be the same size as the
		/// count of method parameter lists. The outputOwners lists size will be the same size
		/// as the paramater value list count (functions and functionsParamaterValues are the
		/// same size). The outOfBoxMethods can have multiple values which can have the same
		/// output owner index.
		/// </summary>
		/// <param name="formulaInvariant"></param>
		/// <param name="methods"></param>
		/// <param name="bc"></param>
		/// <param name="ws"></param>
		/// <returns></returns>
		internal static ArrayList parseFormula(string formulaInvariant, string[] methods, BookController bc,
			Microsoft.Office.Interop.Excel.Worksheet ws, out string template, bool doExcelEval, out int[] outputOwners)
		{
			// Uses the worksheet's own name as the cache-key sheet name and the class default to
			// choose the parser.
			return parseFormula(formulaInvariant, methods, bc, ws, out template,
				doExcelEval, out outputOwners, defaultUseOldParseFormula, ws.Name);
		}
		/// <summary>
		/// Only the new path uses doExcelEval; both paths fill template, outputOwners and, when
		/// given, originalParameters with one entry per occurrence.
		/// </summary>
		public static ArrayList parseFormula(string formulaInvariant, string[] methods, BookController bc,
			Microsoft.Office.Interop.Excel.Worksheet ws, out string template,
			bool doExcelEval, out int[] outputOwners,
			bool forceOldParseFormula,
			string wsName,
			List<string[]> originalParameters = null)
		{
			string temp = null;
			ArrayList parms = null;

			if (forceOldParseFormula)
				parms = oldParseFormula(
					formulaInvariant, methods, bc, ws, out temp, out outputOwners, wsName,
					originalParameters);
			else
				parms = newParseFormula(
					formulaInvariant, methods, bc, ws, out temp, doExcelEval, out outputOwners, wsName,
					originalParameters);

			template = temp;
			return parms;
		}

		/// <summary>
		/// Uppercases both strings to search without regard to case, and returns the earliest match
		/// at or after startIdx. Because the comparison is strict, a tie goes to the lower method
		/// index. Example: "=A(1)+B(2)" with methods {"B(", "A("} returns 1 with outputOwner 1.
		/// With no match it returns -1 and leaves outputOwner at int.MaxValue.
		/// </summary>
		private static int getFirstMethodIndex(string formulaString, string[] methods, int startIdx, out int outputOwner)
		{
			outputOwner = int.MaxValue;
			if ((methods == null) || (methods.Length == 0))
				return -1;

			int minMethodIdx = int.MaxValue;

			for (int i = 0; i < methods.Length; i++)
			{
				int idx = formulaString.ToUpper().IndexOf(methods[i].ToUpper(), startIdx);
				if (idx != -1)
					if (idx < minMethodIdx)
					{
						minMethodIdx = idx;
						outputOwner = i;
					}
			}

			if (minMethodIdx == int.MaxValue /*infinity*/ )
				return -1;
			else
				return minMethodIdx;
		}

		// Return the index of the matching right parenthesis.
		private static int getClosingParen(string formulaString, int startIdx)
		{
			// Depth starts at 1 because startIdx is just past the opening paren; parens inside
			// double quotes are ignored. For "F(1,(2))+3" from index 2, depth rises to 2 at 4,
			// drops at 6 and reaches 0 at 7, which is returned. If the string ends first, the
			// result is the last unquoted ')' seen, or -1 if there was none.
			int closeParen = -1;
			bool isInQuotedString = false;
			for (int openParenCt = 1, strIdx = startIdx; (openParenCt > 0) && (strIdx < formulaString.Length); strIdx++)
			{
				char ch = formulaString[strIdx];
				switch (ch)
				{
					case '(':
						if (!isInQuotedString) openParenCt++;
						break;
					case ')':
						if (!isInQuotedString)
						{
							openParenCt--;
							closeParen = strIdx;
						}
						break;
					case '"':
						isInQuotedString = !isInQuotedString;
						break;
				}
			}
			return closeParen;
		}

		private static ArrayList oldParseFormula(string formulaString, string[] methods, BookController bc,
			Microsoft.Office.Interop.Excel.Worksheet ws, out string template, out int[] outputOwners,
			string wsName, List<string[]> originalParameters)
		{
			// Walks the formula left to right, one call at a time, copying the text between calls
			// into the template and putting a numbered placeholder where each call was.
			ArrayList returnList = new ArrayList();
			template = "";

			int destIdx = 0;
			int templateRefCt = 0;
			ArrayList outputOwnersList = new ArrayList();

			int outputOwner = int.MaxValue;
			int methodIdx = getFirstMethodIndex(formulaString, methods, 0, out outputOwner);
			while (methodIdx != -1)
			{
				//store off original parameters if passed in
				List<string> originalParams = null;
				if (originalParameters != null)
					originalParams = new List<string>();

				if (destIdx < formulaString.Length)
				{
					// Example: "=func1(\"foo\",\"bar\")" with method "func1(" gives template
					// "={0}", parameters {"foo","bar"}, and outputOwners {0}; destIdx ends at 19,
					// the string length, so no tail is added.
					template += formulaString.Substring(destIdx, methodIdx - destIdx) + "{" + templateRefCt + "}";
					templateRefCt++;
				}

				bool badParmFound = false;
				// Only the first character of the separator is used, and the split below happens
				// at every occurrence of that character, regardless of quotes or nested
				// parentheses.
				string argSep = bc.getArgumentSeparatorInvariant();
				int openParen = formulaString.IndexOf('(', methodIdx);
				int closeParen = getClosingParen(formulaString, (openParen + 1));
				string parmString = formulaString.Substring(openParen + 1, (closeParen - (openParen + 1)));
				// The next search starts here, just past this call's closing paren.
				destIdx = closeParen + 1;
				ArrayList parms = new ArrayList();
				int argSepIdx;
				while ((argSepIdx = parmString.IndexOf(argSep[0])) != -1)
				{
					string parm = parmString.Substring(0, argSepIdx);
					parm = parm.Trim();
					if (ptParseFormulaGetStrippedParm != null) ptParseFormulaGetStrippedParm.start();
					string strippedParm = getStrippedParm(parm, bc, ws, wsName);
					if (strippedParm == null)
					{
						badParmFound = true;
						Global.DebugMessage("For " + formulaString + " on sheet " + ws.Name + ", parm " + parm + " is invalid.");
						if (ptParseFormulaGetStrippedParm != null) ptParseFormulaGetStrippedParm.end();
						break; //get out of while loop--no sense trying to process further parms in this formula
					}
					parms.Add(strippedParm);
					if (ptParseFormulaGetStrippedParm != null) ptParseFormulaGetStrippedParm.end();
					parmString = parmString.Substring((argSepIdx + 1));
					if (originalParameters != null)
						originalParams.Add(parm);
				}
				// The text after the last separator is the final parameter; it is resolved only if
				// every earlier one succeeded.
				if (!badParmFound)
				{
					parmString = parmString.Trim();
					if (ptParseFormulaGetStrippedParm != null) ptParseFormulaGetStrippedParm.start();
					string strippedParm = getStrippedParm(parmString, bc, ws, wsName);
					if (strippedParm == null)
					{
						badParmFound = true;
					}
					else
					{
						parms.Add(strippedParm);
						if (originalParameters != null)
							originalParams.Add(parmString);
					}
					if (ptParseFormulaGetStrippedParm != null) ptParseFormulaGetStrippedParm.end();
				}
				// A failed call adds null in both lists, while its owner is still recorded below,
				// so all three lists keep one entry per call.
				if (badParmFound)
				{
					returnList.Add(null);
					if (originalParameters != null)
						originalParameters.Add(null);
				}
				else
				{
					returnList.Add((string[])parms.ToArray(typeof(string)));
					if (originalParameters != null)
						originalParameters.Add(originalParams.ToArray());
				}
				outputOwnersList.Add(outputOwner);

				// The search resumes past the closing paren of this call, so method names nested
				// inside this call's arguments are not matched again as separate occurrences.
				methodIdx = getFirstMethodIndex(formulaString, methods, destIdx, out outputOwner);
			}

			// Appends whatever text follows the last call; with no calls at all, the template is
			// the whole formula.
			if (destIdx < formulaString.Length)
				template += formulaString.Substring(destIdx);

			outputOwners = (int[])outputOwnersList.ToArray(typeof(int));
			return returnList;
		}

		/// <summary>
		/// First tries the reference relative to the worksheet. If that yields nothing, it briefly
		/// activates the sheet's own workbook and resolves through the Application, so the
		/// reference is read against that workbook. It returns null when both attempts fail.
		/// </summary>
		public static Microsoft.Office.Interop.Excel.Range getRange(string parm, Microsoft.Office.Interop.Excel.Worksheet ws)
		{
			Microsoft.Office.Interop.Excel.Range r = null;

			// Exception reporting is muted only around the COM call and switched back on straight
			// after, whether or not the call threw.
			SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = true;
			try
			{
				//assume parm is A1-style reference
				r = ws.get_Range(parm);
			}
			catch (COMException) { Global.DebugMessage("Could not parse a ref out of " + parm + "."); }
			SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = false;
			if (r == null)
			{
				using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Application> tw1 = ws.eoa_Application())
				{
					Microsoft.Office.Interop.Excel.Application app = tw1.excelObject;
					using (ExcelTypeWrapper<Microsoft.Office.Interop.Excel.Workbook> tw2 = app.eoa_ActiveWorkbook())
					{
						Microsoft.Office.Interop.Excel.Workbook activeWb = tw2.excelObject;
						// Without fully-qualified range, we'll sometimes get incorrect values--assume some
						// weird bug with GetRange parsing in Excel itself.
						Microsoft.Office.Interop.Excel.Workbook wsParentWb = null;
						SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = true;
						try
						{
							wsParentWb = (Microsoft.Office.Interop.Excel.Workbook)ws.Parent;
							wsParentWb.Activate();
							r = app.get_Range(parm);
						}
						catch (COMException) { Global.DebugMessage("Could not parse a ref out of " + parm + "."); }
						finally
						{
							// Runs on success or failure, so the previously active workbook is
							// restored and the parent workbook reference is released.
							activeWb.Activate();
							Helper.ReleaseComObject("FormulaUtils getStrippedParm - Excel.Workbook", wsParentWb);
						}
						SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = false;
					}
				}
			}
			return r;
		}

		/// <summary>
		/// Maps a cell reference or other Excel range expression to a constant string which represents
		/// the value of the referenced cell or range.
		/// </summary>
		/// <param name="parm">An Excel cell reference or range expression.</param>
		/// <param name="bc">The WorkbookController containing the parameter value.</param>
		/// <param name="ws">The Worksheet containing the paramater value.</param>
		/// <returns>A string constant containing the value of parm.</returns>
		private static string getStrippedParm(string parm, BookController bc, Microsoft.Office.Interop.Excel.Worksheet ws, string wsName)
		{
			// Checks are tried in order: a quoted literal, the cache, an integer, then a live
			// range read; for example "\"foo\"" returns foo at once.
			if (parm.StartsWith(Constants.Character_DoubleQuote) && parm.EndsWith(Constants.Character_DoubleQuote))
				return parm.Substring(1, (parm.Length - 2));

			// Cache key is the sheet name, the model key separator and the parameter text; quoted
			// literals and integers never reach the cache.
			string rangeKey = wsName + Com.Sas.Ses.OfficeIntegration.Model.Constants.Key_Separator + parm;
			string rsv;
			if (bc.dictRangeValueByCellAddress.TryGetValue(rangeKey, out rsv))
			{
				return rsv;
			}

			int ni;
			// Integers come back in canonical form, so "007" returns "7"; text such as "1.5" is
			// not an int and falls through to the range lookup.
			if (int.TryParse(parm, out ni))
			{
				return ni.ToString();
			}

			Microsoft.Office.Interop.Excel.Range r = getRange(parm, ws);
			if (r == null) return null;
			string value = null;
			SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = true;
			try
			{
				// If Text is missing or not a string, value stays null and the code falls back to
				// reading the cell value below.
				value = (string)r.Text;
			}
			catch (Exception) { }
			SAS.Shared.MSOffice.Reflector.SuppressExceptionReporting = false;
			if (value == null)
			{
				try
				{
					// We need the actual value, not a formatted version with dollar signs
					value = (string)ExcelRangeHelper.getValue(r);
				}
				catch (Exception e) { Global.TraceException(e, "Exception in getStrippedParm getting Value for " + wsName + "!" + parm + ": ", Global.DebugMessageLevel.Error); }
			}
			// A range with no readable value counts as a failed parameter for both callers.
			if (value == null) return null;
			value = value.Trim();

			// Stores the trimmed value, so later calls with the same sheet and parameter return it
			// without reading Excel again.
			bc.dictRangeValueByCellAddress[rangeKey] = value;
			return value;
		}

		// Only applies in Web presentation variants.
		internal static ArrayList getCustomJavaScriptFunctions(DavRequest dr)
		{
			// Fetched at most once; both success and failure leave a non-null list, so later calls
			// return the cached result.
			if (customJavaScriptFunctionNames == null)
			{
				try
				{
					byte[] buf = dr.newDownloadFromDav(CUSTOM_JAVASCRIPT_FILENAME,
						CUSTOM_JAVASCRIPT_FILEPATH, CUSTOM_JAVASCRIPT_DOCTYPE);
					customJavaScript = System.Text.Encoding.UTF8.GetString(buf);
					Global.DebugMessage("customJS is " + customJavaScript);

					customJavaScriptFunctionNames = new ArrayList();
					MatchCollection mc = javaScriptFunctionRE.Matches(customJavaScript);
					for (int i = 0; i < mc.Count; i++)
					{
						// Group 1 is the function name from a "function name(" declaration. Names
						// are stored exactly as written, and the validator compares them against
						// token text case-insensitively.
						string fun = mc[i].Groups[1].Value;
						customJavaScriptFunctionNames.Add(fun);
                    }
				}
				catch (Exception e)
				{
					Global.DebugMessage("Unable to get file custom_calculated_member_functions.js " +
						"from DAV location /Solutions/Finance/Custom");
					Global.TraceException(e, "Error downloading from WebDAV server: " + e.Message, Global.DebugMessageLevel.Verbose);
					Global.DebugMessage("During this session, assuming no custom web Excel functions "
						+ "for calculated members are defined.", Global.DebugMessageLevel.Verbose);
					// After any failure, an empty list is cached, so the download is not retried
					// and only built-in and calculated-member functions pass.
					customJavaScriptFunctionNames = new ArrayList();
				}
			}
			return customJavaScriptFunctionNames;
		}

		/// <summary>
		/// Matches declarations such as "function addTax (x)", capturing addTax; whitespace between
		/// the name and the paren is allowed.
		/// </summary>
		private static Regex javaScriptFunctionRE =
			new Regex(@"function\s+(\w+)\s*\(");
		private const string VALIDATE_CM_FOR_WEB = "validateCMForWeb";

		/// <summary>
		/// Used as the per-node callback of one tree walk; it accumulates error messages and the
		/// overall verdict across all nodes, so each validation needs a fresh instance.
		/// </summary>
		public class WebCMValidator
		{
			private DavRequest dr;
			private ResourceManager resMan;

			public WebCMValidator(DavRequest dr, ResourceManager resMan)
			{
				this.dr = dr;
				this.resMan = resMan;
			}

			private List<string> errorMsgs;
			public List<string> ErrorMsgs
			{
				get
				{
					// Created on first access, so callers always get a list, which is empty when
					// no error was found.
					if (errorMsgs == null) errorMsgs = new List<string>();
					return errorMsgs;
				}
			}

			private bool isOk = true;
			public bool IsOk
			{
				get { return isOk; }
			}

			/// <summary>
			/// Examines only the current node; the tree walk calls it for each node, and nested
			/// calls and references are checked when the walk reaches them.
			/// </summary>
			public void checkForWeb(AST tree, AST parent)
			{
				int tokenType = tree.Type;
				string tokenText = tree.getText();
				string origTokenText = tokenText;
				if (tokenType == FUNC_TOKEN_TYPE)
				{
					// Function token text ends with the open paren, so dropping the last character
					// leaves the uppercased name, for example "SUM(" becomes "SUM".
					if (tokenText != null)
						tokenText = tokenText.ToUpper().Remove(tokenText.Length - 1);

					bool customFunc = false;
					foreach (object customName in getCustomJavaScriptFunctions(dr))
						if (string.Equals(tokenText, customName as string, StringComparison.OrdinalIgnoreCase))
							customFunc = true;

					bool isCalcMemberFunc = false;
					// Compares the original token text, paren included, with each method name; the
					// loop stops at the first match after the argument-count check.
					for (int i = 0; i < calc_member_methods.Length; i++)
					{
						isCalcMemberFunc = isCalcMemberFunc ||
							calc_member_methods[i].Equals(origTokenText, StringComparison.OrdinalIgnoreCase);

						if (isCalcMemberFunc)
						{
							string[] tmpNames = new string[] { calc_member_methods[i] };
							// Extracts parameters from this subtree without a worksheet or Excel
							// evaluation; parms[0] holds the parameters of the first matching call
							// found.
							ArrayList parms = ExcelFormulaParser.instance().GetFunctionParameters(tree, tmpNames, null, false);
							if ((parms != null) && (parms.Count > 0))
							{
								int actualParamLen = ((string[])parms[0]).Length;
								int legalParamLen = getLegalParamCountForFmMethodOnWeb(calc_member_methods[i]);
								// int.MaxValue means no fixed count; for example, an
								// fmProperty-named call with 3 arguments against a legal count of
								// 2 adds an error and fails validation.
								if (legalParamLen != int.MaxValue && actualParamLen != legalParamLen)
								{
									string fmt = resMan.GetString(CalculatedMemberBadFunctionParamCountForWeb);
									string parm = calc_member_methods[i];
									if (parm.EndsWith(Constants.FMSOpenParen) && parm.Length > 0)
										parm = parm.Substring(0, parm.Length - 1);
									ErrorMsgs.Add(String.Format(fmt, parm, actualParamLen, legalParamLen));
									isOk = false;
								}
							}
							break;
						}
					}

					// A case-sensitive lookup, which works because tokenText was uppercased above.
					bool isOutOfBoxWebExcelFunc = outOfBoxWebExcelFunctions.Contains(tokenText);

					// Only a function that matches none of the three lists gets this message; a
					// calculated-member call with a wrong count was already reported above.
					if (!customFunc && !isCalcMemberFunc && !isOutOfBoxWebExcelFunc)
					{
						string fmt = resMan.GetString(CalculatedMemberBadFunctionForWeb);
						ErrorMsgs.Add(String.Format(fmt, origTokenText));
					}
					// isOk can only go from true to false, so one bad node fails the whole
					// formula.
					isOk = isOk && (customFunc || isCalcMemberFunc || isOutOfBoxWebExcelFunc);
				}
				else if (tokenType == CELLREF_TOKEN_TYPE)
				{
					String fmt = resMan.GetString(CalculatedMemberBadCellrefForWeb);
					ErrorMsgs.Add(String.Format(fmt, tokenText));
					isOk = false;
				}
			}
		} //class WebCMValidator

		/// <summary>
		/// Parses the formula, walks every node with a new validator, and returns its verdict;
		/// errorMsgs is always a list, empty when the result is true.
		/// </summary>
		public static bool validateCMForWeb(
			string formulaInvariant,
			out List<string> errorMsgs,
			/* parameter for MDX web CM validateion, not from Excel client*/DavRequest dr,
			ResourceManager resMan)
		{
			AST tree = null;
			StringReader sr = new StringReader(formulaInvariant);
			ExcelFormulaParser.instance().ParseText(sr, VALIDATE_CM_FOR_WEB, out tree);
			WebCMValidator validator = new WebCMValidator(dr, resMan);
			ExcelFormulaParser.instance().walkTree(tree, new Com.Sas.Ses.OfficeIntegration.Model.TreeWalkNotify(validator.checkForWeb));
			errorMsgs = validator.ErrorMsgs;
			return validator.IsOk;
		}

		/// <summary>
		/// Accepts the name with or without a trailing paren and compares it case-insensitively;
		/// the first three names allow 1 argument, the fmProperty name allows 2, and every other
		/// name returns int.MaxValue, which the caller treats as unchecked.
		/// </summary>
		private static int getLegalParamCountForFmMethodOnWeb(string aFmMeth)
		{
			string fmNameShort = aFmMeth;
			if (aFmMeth.EndsWith(Constants.FMSOpenParen) && aFmMeth.Length > 0)
				fmNameShort = aFmMeth.Substring(0, aFmMeth.Length - 1);
			if (fmNameShort.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName, StringComparison.OrdinalIgnoreCase)) return 1;
			if (fmNameShort.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmValue, StringComparison.OrdinalIgnoreCase)) return 1;
			if (fmNameShort.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmCode, StringComparison.OrdinalIgnoreCase)) return 1;
			if (fmNameShort.Equals(Com.Sas.Ses.OfficeIntegration.View.Constants.FMSConstantCalculatedMemberMethodName_fmProperty, StringComparison.OrdinalIgnoreCase)) return 2;
			return int.MaxValue;
		}


		/// <summary>
		/// Times 30000 runs of each parser on the same fixed formula and writes the totals and the
		/// parser's own timers to the debug log.
		/// </summary>
		private void testPerformance(BookController bc, Microsoft.Office.Interop.Excel.Worksheet ws)
		{
			Global.DebugMessage("BookController is " + bc);
			Global.DebugMessage("Worksheet is " + ws);
			string formulaTest = "=func1(\"foo\",\"bar\")";
			string[] methodsTest = new string[] { "func1(" };
			string template;
			int iter = 30000;
			int[] outputOwnersTest;

			string wsName = ws.Name;
			PerfTimer ptParseNew = new PerfTimer("New ApplicationController.parseFormula");
			ExcelFormulaParser.instance().resetTimers();
			ptParseNew.start();
			for (int i = 0; i < iter; i++)
				newParseFormula(formulaTest, methodsTest, bc, ws, out template, false, out outputOwnersTest, wsName, null);
			ptParseNew.end();
			ExcelFormulaParser.instance().printTimers();
			Global.DebugMessage(ptParseNew.fetchDiagnosticString());
			Global.DebugMessage("Total time (new) in seconds:" + ptParseNew.getTotalTimeInSeconds());
			PerfTimer ptParseOld = new PerfTimer("Old ApplicationController.parseFormula");
			ptParseOld.start();
			for (int i = 0; i < iter; i++)
			{
				int[] outputOwnersOld = null;
				oldParseFormula(formulaTest, methodsTest, bc, ws, out template, out outputOwnersOld, wsName, null);
			}
			ptParseOld.end();
			Global.DebugMessage(ptParseOld.fetchDiagnosticString());
			Global.DebugMessage("Total time (old) in seconds:" + ptParseOld.getTotalTimeInSeconds());
		}

		/// <summary>
		/// Any exception from the timing run is passed to the parser's handleException and not
		/// rethrown.
		/// </summary>
		public void test(BookController bc, Microsoft.Office.Interop.Excel.Worksheet ws)
		{
			try
			{
				testPerformance(bc, ws);
			}
			catch (Exception t)
			{
				ExcelFormulaParser.instance().handleException("error executing tests", t);
			}
		}
	}
}
