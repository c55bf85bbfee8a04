using System;
using System.IO;
using System.Text;
using System.Collections;
using antlr;
using antlr.collections;
using Microsoft.Office.Interop.Excel;
using System.Globalization;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    /// <summary>
    /// Formula parser built on the ANTLR lexer and parser. It is used as a single shared instance,
    /// and its argument-separator and decimal-point overrides are instance state, so they affect
    /// every caller.
    /// </summary>
    public class ExcelFormulaParser : SyntaxParser   //imports Model.SyntaxParser
    {
        //public - for backwards compatibility with FMODS and FM Analytics
        public class BinaryOperators
        {
            public const string PLUS = "+";
            public const string STAR = "*";
            public const string MINUS = "-";
            public const string SLASH = "/";
            public const string CARET = "^";
            public const string AMPERSAND = "&";
            public const string EQUALS = "=";
            public const string NE = "<>";
            public const string GREATERTHAN = ">";
            public const string LESSTHAN = "<";
            public const string GE = ">=";
            public const string LE = "<=";
        }

        /// <summary>
        /// Token type numbers. They must match the numbering of the lexer and parser tokens, or
        /// type checks such as FUNCSTART, ARGSEP and RPAREN will never match.
        /// </summary>
        public const int LPAREN = 10;
        public const int RPAREN = 11;
        public const int PLUS = 19;
        public const int MINUS = 20;
        public const int STAR = 21;
        public const int SLASH = 22;
        public const int CARET = 23;
        public const int EQUALS = 5;
        public const int PERCENT = 24;
        public const int AMPERSAND = 25;
        public const int GREATERTHAN = 26;
        public const int LESSTHAN = 27;
        public const int NE = 28;
        public const int GE = 29;
        public const int LE = 30;
        public const int NUMBER = 14;
        public const int COMMA = 6;
        public const int SEMICOLON = 7;
        public const int DOT = 9;
        public const int FUNCSTART = 18;
        public const int CELLREF = 38;
        public const int QUOTED_STRING = 4;

        /// <summary>
        /// Type of the separator node that follows each function argument in the tree.
        /// FunctionParamTracker splits arguments on it.
        /// </summary>
        public const int ARGSEP= 43;
        private const char EQUALSCHAR = '=';
        /// <summary>
        /// Created lazily by instance(). Nothing locks here, so two threads making the first call
        /// together could each build an instance.
        /// </summary>
        private static ExcelFormulaParser _instance = null;
        private String _debugOverrideArgSep = null;
        private String _debugOverrideDecPoint = null;
        //Moving the worst excel formula to this class from the ParserView class.
        private const String WORST_EXCEL_FORMULA_US = "= -7.7 + datevalue(,,\"11/22/1967\",,,1.2,,,) + now() -3.14e0 * (1 + 2.0e+01) \n\t\t" +
        "+ A1:a5,a2:e2 + A1:a5 a2:e2 + 22. + foo(1,2) + foo(1.2)  \n\t\t" +
        "+ (1&2) + upper(\"foo\"&\"bar\") + (3*2)%   - 3^2/4\n\t\t" +
        "+ (1>=2) - (1=2) + if(\"foo\"<\"bar\",1>2) + [Book1]Sheet1!A3 + '[Book Two]Sheet Two'!A4\n\t\t" +
        "+ sasfm_foo( 7 + sasfm_foo(4), 5 ) + $C$3 - B12- cœur(\"French\",1) \n\t\t" +
        "+außerdem(\"German\") - Étienne(\"French\", 2) + fête(\"French\", 3) + çà(\"French\",4) + Español(2) \n\t\t" +
        "+世界(\"Japanese\") + 驱动版本(\"Chinese\") + 박종대(\"Korean\")\n\t\t" +
        " + R1C1 + R[1]C1+ R1C[1] + R[1]C[1]+ R[-1]C[-1]\n\t\t";
        private const String WORST_EXCEL_FORMULA_EUROPE = "\n\t\t= -7,7 + datevalue(;;\"11/22/1967\";;;1,2;;;) + now() -3,14e0 * (1 + 2,0e+01) \n\t\t" +
        "+ A1:a5,a2:e2 + A1:a5 a2:e2 + 22, + foo(1;2) + foo(1,9)   \n\t\t" +
        "+ (1&2) + upper(\"foo\"&\"bar\") + (3*2)% - 3^2/4\n\t\t" +
        "+ (1>=2) - (1=2) + if(\"foo\"<\"bar\";1>2) + [Book1]Sheet1!A3 + '[Book Two]Sheet Two'!A4\n\t\t" +
        "+ sasfm_foo( 7 + sasfm_foo(4); 5 ) + $C$3 - B12- cœur(\"French\";1) \n\t\t" +
        "+außerdem(\"German\") - Étienne(\"French\"; 2) + fête(\"French\"; 3) + çà(\"French\";4) + Español(2) \n\t\t" +
        "+世界(\"Japanese\") + 驱动版本(\"Chinese\") + 박종대(\"Korean\")\n\t\t" +
        " + R1C1 + R[1]C1+ R1C[1] + R[1]C[1] + R[-1]C[-1]\n\t\t";
        /// <summary>
        /// Text that appears in the US and European formulas once spaces, tabs and line breaks are
        /// removed (from "A1:a5 a2:e2"). The tests insert a blank after its first two characters to
        /// bring back the intersection space.
        /// </summary>
        private const String WORST_STRING_TEST_UNION_TRIMMED = "a5a2";
        PerfTimer _timerParseTextExcl = new PerfTimer("ParseText excluding parser.excel_formula");
        PerfTimer _timerParseExcelFormula = new PerfTimer("ParseText only including parser.excel_formula");
        PerfTimer _timerGetFunctionParams = new PerfTimer("GetFunctionParams");

        /**
         * Singleton method.
         */
        public static ExcelFormulaParser instance()
        {
            if (_instance == null)
                _instance = new ExcelFormulaParser();
            return _instance;
        }

        /**
         * Constructor - singleton only.
         */
        private ExcelFormulaParser() : base()
        {
        }

        /** ParseText()
         *  Get an abstract syntax tree (AST) from a text reader
         */
        public override object ParseText(System.IO.TextReader textReader, string sourceName, out antlr.collections.AST asTree)
        {
            // The exclusive timer is stopped around excel_formula() and restarted afterwards, so
            // grammar time is kept out of it and measured only by _timerParseExcelFormula.
            _timerParseTextExcl.start();
            Object result = null;
            asTree = null;
            FMExcelLexer lexer = null;
            FMExcelBaseParser parser = null;
            antlr.Tokenizer tokenizer = null;
            // Create lexer and parser from generated classes (FMExcelLexer.cs, FMExcelParser.cs)

            lexer = new FMExcelLexer(new antlr.CharBuffer(textReader));
            lexer.setFilename(sourceName);
            parser = new FMExcelBaseParser(lexer);
            parser.setFilename(sourceName);
            _timerParseTextExcl.end();
            _timerParseExcelFormula.start();
            parser.excel_formula();

            _timerParseExcelFormula.end();
            _timerParseTextExcl.start();
            // Always null. Callers get the parse result through the asTree out parameter.
            result = null;
            asTree = parser.getAST();
            try
            {
                antlr.IToken tok = null;
                // Taken before nextToken() consumes input, so the exception reports the first
                // character that was left over.
                char lookahead = lexer.LA(1);

                // make sure there are no leftover tokens to be consumed
                tok = lexer.nextToken();
                // Token type 1 is treated as end of input. Any other token means excel_formula()
                // stopped before the end of the text, and the whole formula is rejected.
                if (tok != null && tok.Type != 1)
                {
                    throw new antlr.NoViableAltForCharException(lookahead, lexer);
                }
            }
            finally
            {
                _timerParseTextExcl.end();
            }
            return result;
        }//ParseText

        //Override of base.isBinaryOperator
        public override bool isBinaryOperator(antlr.collections.AST tree)
        {
            // An operator node needs a second operand. A node with only one child, such as unary
            // minus, is not binary. This assumes the node has at least one child.
            if (tree.getFirstChild().getNextSibling() == null)
                return false;

            String nodeText = tree.getText();
            if (nodeText == null)
                return false;
            // just to be safe
            nodeText = nodeText.Trim();
            
            return nodeText.Equals(BinaryOperators.EQUALS)
 || nodeText.Equals(BinaryOperators.NE)
 || nodeText.Equals(BinaryOperators.GREATERTHAN)
 || nodeText.Equals(BinaryOperators.LESSTHAN)
 || nodeText.Equals(BinaryOperators.GE)
 || nodeText.Equals(BinaryOperators.LE)
 || nodeText.Equals(BinaryOperators.AMPERSAND)
 || nodeText.Equals(BinaryOperators.CARET)
 || nodeText.Equals(BinaryOperators.PLUS)
 || nodeText.Equals(BinaryOperators.STAR)
 || nodeText.Equals(BinaryOperators.MINUS)
 || nodeText.Equals(BinaryOperators.SLASH);
        }

        public override int walkTree(antlr.collections.AST tree, StringBuilder buffer, bool skipTopNode)
        {

            int nodesWalked=base.walkTree(tree, buffer, skipTopNode);
            // The base walk can leave a top-level "=" at the end of the text. It is moved to the
            // front, so the result reads "=..." again.
            if (buffer.Length >= 1)
            {
                if (buffer[buffer.Length-1].Equals(EQUALSCHAR))
                {
                    buffer.Remove(buffer.Length-1, 1);
                    buffer.Insert(0, EQUALSCHAR);
                }
            }
            return nodesWalked;

        }


        /**
        *   <p>Get the array of arrays of opening function string matches where each
        *   function has an array of its parameters.  Example:<PRE>
        * -7.7 + datevalue(,,0,0,,1,,,) + now() -3.14 + upper(&quot;foo&quot;&amp;&quot;bar&quot;) + actual/goal + actualgoal
        *      + (1&amp;2) + (3*2) - 3^2/4 + (1>=2) + (1=2) - 'Sheet\'s one'!A1 - [Book1]Sheet1!A2 + $C$3 - B12
        *       = foo(7 + bar(4), datevalue(,,"11/22/1968",,0,,,1,) ) + listmem(actual, goal + list)*Account.[All Acct]
        *      ==<br>{ {"7 + bar(4)", "datevalue(,,\"11/22/1968\",,0,,,1,)" }, { "actual", "goal + list" } }
        *   </PRE>
        *
        *   @param tree The AST to be parsed to find function parameter strings.
        *   @param workSheet The Worksheet used to evaluate each parameter if doExcelEval==true.
        *   @param doExcelEval evaluate each parameter (tree node) on workSheet and put the evaluated results into the return array of arrays of strings..
        *
        *   @return ArrayList of arrays of strings, where each function has an array of its parameters, where each parameter may be a that arg's text, or that arg's evaluated result if doExcelEval==true.
        */
        public ArrayList GetFunctionParameters(antlr.collections.AST tree, String[] functionstarts, Worksheet workSheet, Boolean doExcelEval)
        {
            // Walks the whole tree once. Every call that matches functionstarts adds one array to
            // the result, in walk order, and nested matches each get their own entry.
            _timerGetFunctionParams.start();
            FunctionParamTracker ept = new FunctionParamTracker(this, functionstarts, workSheet, doExcelEval);
            TreeWalkNotify twn = new TreeWalkNotify(ept.trackParams);
            walkTree(tree, twn);
            _timerGetFunctionParams.end();
            return ept.ParmArrays;
            
        }//GetFunctionParameters

        public String OverrideArgSep
        {
            get { return _debugOverrideArgSep; }
            set { _debugOverrideArgSep = value; }
        }

        /// <summary>
        /// An override set through OverrideArgSep always wins. Otherwise the invariant culture's
        /// list separator is returned, and cult is not used.
        /// </summary>
        public virtual String getExcelFunctionArgSeparator(CultureInfo cult)
        {
            if (OverrideArgSep != null)
                return OverrideArgSep;
            // else compute it
            return CultureInfo.InvariantCulture.TextInfo.ListSeparator;
        }

        public String OverrideDecPoint
        {
            get { return _debugOverrideDecPoint; }
            set { _debugOverrideDecPoint = value; }
        }

        /// <summary>
        /// Same as getExcelFunctionArgSeparator: the override comes first, then the invariant
        /// decimal separator. cult is not used.
        /// </summary>
        public virtual String getDecimalPoint(CultureInfo cult)
        {
            if (OverrideDecPoint != null)
                return OverrideDecPoint;
            return NumberFormatInfo.InvariantInfo.NumberDecimalSeparator;
        }

        public virtual void checkForOddDecimalPoint(antlr.CharScanner scanner)
        {
            String ourDecimalPoint = getDecimalPoint(CultureInfo.CurrentCulture);

            // "." and "," need no handling here. Only a separator of any other length or character
            // is matched here, by looking ahead.
            if (ourDecimalPoint.Equals(".")||ourDecimalPoint.Equals(","))
                return;
            //else handle the "odd" decimal point.
            String tokenImage = null;
            //Save the lookahead "" as a String and compare it with the ourDecimal point
            char[] charArray = new char[ourDecimalPoint.Length];
            // Reads as many characters ahead as the separator has, without consuming them. They
            // are consumed only on a full match, and any other text is left alone.
            for (int n=0; n<charArray.Length; n++)
                charArray[n] = scanner.LA(n+1);
            tokenImage = new String(charArray);
            if (ourDecimalPoint.Equals(tokenImage))
            {
                scanner.match(tokenImage);
                return;
            }
        }

        /// <summary>
        /// Runs the built-in parser tests. Any failure is passed to handleException and does not
        /// reach the caller. bc and ws are not used.
        /// </summary>
        public void test(BookController bc, Worksheet ws)
        {
            try
            {
                testParseText();
                testReplace();
                testFuncParms();
            }
            catch (Exception t)
            {
                base.handleException("error executing tests", t);
            }
        }

        private void testParseText()
        {
            testParseText(",", ".", WORST_EXCEL_FORMULA_US);
            bool threwException = false;
            try
            {
                // A negative test: the US formula parsed with European separators must throw.
                // Reaching the next line counts as a test failure.
                testParseText(";", ",", ExcelFormulaParser.WORST_EXCEL_FORMULA_US);
                threwException = true;
            }
            catch
            {
                //test of bad US formula failed correctly.
                threwException = false;
                Global.DebugMessage("testParseText: test of bad US formula failed correctly", Global.DebugMessageLevel.DEBUG_MEDIUM);
            }
            if (threwException)
                throw new Exception("testParseText: bad formula should have failed - why didn't it? Using ; and , with US formula.");

            testParseText(";", ",", ExcelFormulaParser.WORST_EXCEL_FORMULA_EUROPE);
            threwException = false;
            try
            {
                // A negative test the other way round: the European formula with US separators
                // must throw.
                testParseText(",", ".", ExcelFormulaParser.WORST_EXCEL_FORMULA_EUROPE);
                threwException = true;
            }
            catch
            {
                //test of bad EUROPE formula failed correctly.
                threwException = false;
                Global.DebugMessage("testParseText: test of bad EUROPE formula failed correctly", Global.DebugMessageLevel.DEBUG_MEDIUM);
            }
            if (threwException)
                throw new Exception("testParseText: bad formula should have failed - why didn't it? Using , and . with EUROPE formula.");


            //Using the worst case Excel Formulas, create one with the arg seps removed
            //spaces removed, tabs removed - this will test our new grammar to determine
            //if it has amounts of ambiguity >= to the worst case formula.
            //First we do a US format test.
            String trimmed = null;
            String reprinted = null;
            int atUnionStr = -668;
            trimmed = ExcelFormulaParser.WORST_EXCEL_FORMULA_US.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "");
            //we need some blanks to trigger our union term formation.
            atUnionStr = trimmed.IndexOf(WORST_STRING_TEST_UNION_TRIMMED);
            // Puts a space between "a5" and "a2" so the two ranges are read as an intersection.
            // Without that space they would merge into one token. This assumes IndexOf found the
            // text; -1 would insert at index 1.
            trimmed = trimmed.Insert(atUnionStr+2," ");

            //The trimmed string still has no blank before the unary minus, so it
            //should still parse.
            Global.DebugMessage("testParseText: trimmed formula:"+trimmed, Global.DebugMessageLevel.DEBUG_MEDIUM);
            reprinted = testParseText(",", ".", trimmed);
            Global.DebugMessage("testParseText: unparsed trimmed formula:"+reprinted, Global.DebugMessageLevel.DEBUG_MEDIUM);

            //Now we do a European format test - using blanks and spaces as the trims.
            trimmed = ExcelFormulaParser.WORST_EXCEL_FORMULA_EUROPE.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "");
            atUnionStr = trimmed.IndexOf(WORST_STRING_TEST_UNION_TRIMMED);
            trimmed = trimmed.Insert(atUnionStr + 2, " ");
            Global.DebugMessage("testParseText: trimmed formula:" + trimmed, Global.DebugMessageLevel.DEBUG_MEDIUM);
            reprinted = testParseText(";", ",", trimmed);
            Global.DebugMessage("testParseText: unparsed trimmed formula:" + reprinted, Global.DebugMessageLevel.DEBUG_MEDIUM);
        }

        private String testParseText(String argsep, String decpoint, String formula)
        {
            // The overrides change the shared parser for everyone, so they are set only inside try
            // and are always cleared in finally.
            OverrideArgSep = null;
            OverrideDecPoint = null;
            String resultStr = null;
            try
            {

                OverrideDecPoint = decpoint;
                OverrideArgSep = argsep;
                StringReader sr = new StringReader(formula);
                antlr.collections.AST tree = null;
                instance().ParseText(sr, "Parser View", out tree);

                StringBuilder sb = new StringBuilder();
                //Call back to SyntaxParser
                // ExcelFormulaParser will be called back via a call to isBinaryOperator.
                walkTree(tree, sb, false);
                resultStr = sb.ToString();
                Global.DebugMessage("testParseText: Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
                Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);
            }
            finally
            {
                OverrideArgSep = null;
                OverrideDecPoint = null;
            }
            return resultStr;
        }

        private void testParseText2(String[] args)
        {
            TextReader tr = null;
            StreamReader sr = null;
            String sourceName = null;
            try
            {
                if (args != null && args.Length > 0)
                {
                    sourceName = args[0];
                    sr = new StreamReader(sourceName);
                    tr = (TextReader)sr;
                }
                else
                {
                    sourceName = "<stdin>";
                    tr = Console.In;
                }
                antlr.collections.AST tree = null;
                // Uses a new instance instead of the shared one, so the override settings of the
                // shared parser do not apply here.
                new ExcelFormulaParser().ParseText(tr, sourceName, out tree);
            }
            finally //always close the streamreader (if we had one) and throw the exception again (as needed).
            {
                if (sr != null)
                    sr.Close();
            }
        }

        private void test_ApplicationController_parseFormula(BookController bc, Worksheet ws)
        {
            StringBuilder sb = null;
            ArrayList parmz = null;

            //RC test new parse and parameter extraction.
            StringReader sr = new StringReader("=member(upper(\"actual\"))-member(\"budget\")");
            antlr.collections.AST tree = null;
            ParseText(sr, "Parser View", out tree);
            parmz = instance().GetFunctionParameters(tree, new String[] { "member(" }, ws, false);
            spitOutParms(parmz);
            sb = new StringBuilder();
            //Call back to SyntaxParser
            // ExcelFormulaParser will be called back via a call to isBinaryOperator.
            walkTree(tree, sb, false);
            String resultStr = sb.ToString();
            Global.DebugMessage("1. Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
            Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);

            // Expects exactly two matches, one for each member( call in the formula. Fewer matches
            // would throw when indexing.
            String[] parms1 = (String[])parmz[0];
            String[] parms2 = (String[])parmz[1];

            //If we have a worksheet, eval the parms, build a new formula, and try walking the tree
            //with the new formula again.
            if (ws != null)
            {
                sr = new StringReader("=member(upper(\"act\")&\"UAL\")-member(\"budget\")");
                tree = null;
                ParseText(sr, "Parser View", out tree);
                parmz = instance().GetFunctionParameters(tree, new String[] { "member(" }, ws, true);
                spitOutParms(parmz);
                sb = new StringBuilder();
                walkTree(tree, sb, false);
                resultStr = sb.ToString();
                Global.DebugMessage("1. Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
                Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);

                parms1 = (String[])parmz[0];
                parms2 = (String[])parmz[1];
            }

            //RC test new node replacement tools

            int[] empty = null;
            // An empty array and a null are passed for different replacement arguments.
            // TemplateNodeReplacer may treat these two cases differently.
            TreeWalkNotify twn = new TreeWalkNotify(new TemplateNodeReplacer(new bool[] {true}, new string[] {"member("} , new int[] {FUNCSTART}, null, new int[] {FUNCSTART}, empty).replaceNodes);

            walkTree(tree, twn);

            sb = new StringBuilder();
            //Call back to SyntaxParser
            // ExcelFormulaParser will be called back via a call to isBinaryOperator.
            walkTree(tree, sb, false);
            resultStr = sb.ToString();
            Global.DebugMessage("2. Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
            Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);

            //If we have a worksheet, eval the parms, build a new formula, and try walking the tree
            //with the new formula again.
            if (ws != null)
            {
                sr = new StringReader("=CDAGet($A$1)");
                tree = null;
                ParseText(sr, "Parser View", out tree);
                parmz = instance().GetFunctionParameters(tree, new String[] { "CDAGet(" }, ws, true);
                spitOutParms(parmz);
                sb = new StringBuilder();
                walkTree(tree, sb, false);
                resultStr = sb.ToString();
                Global.DebugMessage("1. Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
                Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);
            }

        }

        private void testFuncParms()
        {
            StringReader sr = new StringReader("=foo(7,(1+2),bar(2,5,6),bar(3))");
            antlr.collections.AST tree = null;
            instance().ParseText(sr, "Parser View", out tree);
            ArrayList parmz = instance().GetFunctionParameters(tree, new String[] { "bar(" }, null, false);
            spitOutParms(parmz);

            parmz = instance().GetFunctionParameters(tree, new String[] { "foo(" }, null, false);
            spitOutParms(parmz);
        }

        private void spitOutParms(ArrayList funcParms)
        {
            IEnumerator it = funcParms.GetEnumerator();
            while (it.MoveNext())
            {
                String[] item = (String[])it.Current;
                String call = "Parms: ";
                for (int n = 0; n < item.Length; n++)
                {
                    call += ("\t:::" + item[n]);
                }
                Global.DebugMessage(call, Global.DebugMessageLevel.DEBUG_MEDIUM);
            }
            Global.DebugMessage("Done with parms", Global.DebugMessageLevel.DEBUG_MEDIUM);

        }

        private void testReplace()
        {
            Global.DebugMessage("Testing parser replace", Global.DebugMessageLevel.DEBUG_MEDIUM);
            StringReader sr = new StringReader("=foo(1,bar(2),bar(3))");
            antlr.collections.AST tree = null;
            object result = null;
            string resultStr = null;
            try
            {
                result = ParseText(sr, "Parser View", out tree);
            }
            catch (Exception x)
            {
                base.handleException("Error handled in ParserView", x);
                resultStr = "Parsing error: " + x;
            }


            if (tree == null)
                resultStr = "Unable to create parse tree.";

            if (result == null)
                resultStr = "No result was returned from the expression.";
            else
                resultStr = "Result: " + result.ToString();

            Global.DebugMessage("Result of parse: " + resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);

            StringBuilder sb = new StringBuilder();
            //Call back to SyntaxParser
            walkTree(tree, sb, false);
            resultStr = sb.ToString();
            Global.DebugMessage("1. Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
            Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);

            sb = new StringBuilder();
            // Changes the tree in place. The later walks print the changed tree, so each step
            // builds on the one before.
            replaceNodes(tree, new Boolean[] { true }, new String[] { "bar(" }, new int[] { FUNCSTART }, new String[] { "C33" }, new int[] { CELLREF });
            walkTree(tree, sb, false);
            resultStr = sb.ToString();
            Global.DebugMessage("2. Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
            Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);

            sb = new StringBuilder();
            replaceNodes(tree, new Boolean[] { false }, new String[] { "foo(" }, new int[] { FUNCSTART }, new String[] { "goo(" }, new int[] { FUNCSTART });
            walkTree(tree, sb, false);
            resultStr = sb.ToString();
            Global.DebugMessage("3. Result of walkTree:", Global.DebugMessageLevel.DEBUG_MEDIUM);
            Global.DebugMessage(resultStr, Global.DebugMessageLevel.DEBUG_MEDIUM);

        }

        internal class FunctionParamTracker
        {
            ExcelFormulaParser _outer = null;
            /// <summary>
            /// Text of a COM object that was boxed instead of converted. Such a result is ignored,
            /// and the argument text is kept.
            /// </summary>
            private const String BAD_EXPR_RESULT = "System.__ComObject";
            private String[] _functionstarts;
            private ArrayList _parmArrays = new ArrayList();
            /// <summary>
            /// Value compared with numeric Evaluate results. On a match, the result is ignored and
            /// the argument text is kept.
            /// </summary>
            private int BAD_EXPR_RESULT_INT = -2146826259;
            Worksheet _worksheet = null;
            private Boolean _doExcelEval = true;

            public FunctionParamTracker(ExcelFormulaParser outer, String[] functionstarts, Worksheet workSheet, Boolean doExcelEval)
            {
                _outer = outer;
                _functionstarts = functionstarts;
                _worksheet = workSheet;
                _doExcelEval = doExcelEval;
            }

            public ArrayList ParmArrays
            {
                get { return _parmArrays; }
            }

            public void trackParams(antlr.collections.AST tree, antlr.collections.AST parent)
            {
                Boolean matches = false;
                String textTree = tree.getText();
                for (int n = 0; n < _functionstarts.Length; n++)
                {
                    // Names are compared without regard to case, so "MEMBER(" matches "member(".
                    // Each entry must include the opening parenthesis, because the node text for a
                    // function start includes it.
                    matches = _functionstarts[n].Equals(textTree, StringComparison.OrdinalIgnoreCase);
                    if (matches)
                        break;
                }
                // The non-short-circuit & is harmless here, since both operands are plain
                // booleans.
                if (tree.Type == FUNCSTART & matches)
                {
                    ArrayList parmList = new ArrayList();
                    StringBuilder parmNodes = new StringBuilder();
                    AST nextChild = tree.getFirstChild();
                    while (nextChild != null)
                    {
                        // The text of an argument is gathered from its sibling nodes until a
                        // separator. One argument can span several nodes, as in "7 + bar(4)".
                        if (nextChild.Type == ARGSEP)
                        {
                            //encountered an arg sep - evaluate the collected argument and add it to the param list.
                            String currentParmtoCheck = evaluateExpr(parmNodes.ToString());
                            parmList.Add(currentParmtoCheck);
                            //blank it out and continue...
                            parmNodes = new StringBuilder();
                        }
                        else
                        {
                            //all args will have ArgSep at the end of this current
                            //argument - even the last arg should have one.
                            ///We get the last one after exiting this while loop.
                            StringBuilder sbnew = new StringBuilder();
                            _outer.walkTree(nextChild, sbnew, false);
                            parmNodes.Append(sbnew.ToString());
                        }

                        nextChild = nextChild.getNextSibling();

                        //always check in case we did hit the last arg and are finished.
                        if (nextChild != null && nextChild.getNextSibling() == null && nextChild.Type == RPAREN)
                        {
                            String currentParmtoCheck = evaluateExpr(parmNodes.ToString());
                            parmList.Add(currentParmtoCheck);
                            break;
                        }
                            
                    }//while has next child

                    //we're done - save the List of parameters off.
                    String[] finalParmList = new String[parmList.Count];
                    parmList.CopyTo(finalParmList);
                    _parmArrays.Add(finalParmList);

                }//begin this node is a function with a function reference name.
            }//method trackParams

            private String evaluateExpr(String arg)
            {
                String q = Constants.Character_DoubleQuote;
                int argLen = arg.Length;
                // If it's a string, return value
                if (argLen > 1)
                {
                    // A single quoted literal such as "text" is returned as it is, without
                    // evaluation. "text"&"other" has inner quotes, so it is evaluated.
                    if (arg.StartsWith(q) && arg.EndsWith(q) &&
                        argLen > 2 && arg.Substring(1, argLen - 2).IndexOf(q) == -1)
                        // if the argument starts and stops with a double quote, and
                        // is the minimal number of chars for that to happen, and
                        // there are no other quotes inside, then return the arg unchanged.
                        // Looks like:  "text"   but not "text"&"other"
                        return arg;
                }

                String result = arg;
                if (_worksheet != null && _doExcelEval)
                {
                    object r = null;
                    try
                    {
                        // Evaluate runs the argument text as an expression on the sheet. String
                        // results get quotes added back, and ranges give their displayed text.
                        r = ((Microsoft.Office.Interop.Excel._Worksheet)_worksheet).Evaluate(result);
                        if (r != null)
                        {
                            if (r is String)
                                result = (q + r.ToString() + q);
                            else if (r is Range)
                            {
                                object text = ((Range)r).Text;
                                if (text != null)
                                    result = text.ToString();
                            }
                            else
                                result = r.ToString();

                            if (r.Equals(BAD_EXPR_RESULT_INT))
                                result = arg;
                            else if (result.Equals(BAD_EXPR_RESULT))
                                result = arg;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException t)
                    {
                        // If evaluation fails, the argument keeps its unevaluated text.
                        Global.TraceException(t, String.Empty);
                    }
                }
                return result;
            }

        }//Function Param Tracker

        public override void resetTimers()
        {
            base.resetTimers();
            _timerParseTextExcl.reset();
            _timerParseExcelFormula.reset();
            _timerGetFunctionParams.reset();
            FMExcelLexer.resetTimers();
            FMExcelBaseParser.resetTimers();
        }

        public override void printTimers()
        {
            base.printTimers();
            PerfTimer[] tArr = new PerfTimer[]{_timerParseTextExcl,_timerParseExcelFormula,
                _timerGetFunctionParams
            };
            for (int n=0; n<tArr.Length; n++)
            {
                String diagStr = tArr[n].fetchDiagnosticString();
                Global.DebugMessage("Total time ("+diagStr+") in seconds:"+tArr[n].getTotalTimeInSeconds(), Global.DebugMessageLevel.DEBUG_MEDIUM);
            }
            FMExcelLexer.printTimers();
            FMExcelBaseParser.printTimers();
        }


    }//ExcelFormulaParser

}
