/*
 * Tests that formulas parsed by the shared ExcelFormulaParser instance become ANTLR trees of the
 * expected shape, and that malformed input throws. The parse helper reads the text through
 * ParseText and returns the tree it hands back in its out parameter. The show helper turns that
 * tree into a list string by walking first-child and next-sibling links, so each test compares one
 * string. Separator overrides are set on the shared instance, so the test that changes them resets
 * them afterwards for the tests that follow.
 */
using System.Collections;
using System.IO;
using System.Text;
using antlr;
using antlr.collections;
using Xunit;

namespace PririTor.Tests
{
    /// <summary>Formula parsing through ExcelFormulaParser (FMExcelLexer + FMExcelBaseParser).</summary>
    public class FormulaParserTests
    {
        private static AST parse(string formula)
        {
            AST tree;
            ExcelFormulaParser.instance().ParseText(new StringReader(formula), "test", out tree);
            return tree;
        }

        /// <summary>The tree in list form: "(root child ...)", a leaf as its text.</summary>
        private static string show(AST node)
        {
            // A node without children prints as its bare text, so a range such as A1:B2 shows
            // unbracketed while a call prints as "(SUM( ...)".
            if (node.getFirstChild() == null)
                return node.getText();
            StringBuilder sb = new StringBuilder("(").Append(node.getText());
            for (AST c = node.getFirstChild(); c != null; c = c.getNextSibling())
                sb.Append(' ').Append(show(c));
            return sb.Append(')').ToString();
        }

        [Fact]
        public void NestedFunctionsAndRangesParseIntoTree()
        {
            AST tree = parse("=SUM(A1:B2,MAX(Sheet1!$C$3,2.5))*-4%");

            // The root "=" holds "*", whose operands are the SUM( call and the unary "-" node with
            // children 4 and "%".
            Assert.Equal("(= (* (SUM( A1:B2 , (MAX( Sheet1!$C$3 , 2.5 )) )) (- 4 %)))", show(tree));
            // The first child of the root is the "*" node, and its first child is the SUM( call.
            AST sum = tree.getFirstChild().getFirstChild();
            Assert.Equal(FMExcelBaseParserTokenTypes.FUNCSTART, sum.Type);
            Assert.Equal(FMExcelBaseParserTokenTypes.CELLREF, sum.getFirstChild().Type);
        }

        [Fact]
        public void R1C1ReferenceIsOneCellToken()
        {
            AST tree = parse("=R[-1]C[2]+R1C1");

            Assert.Equal("(= (+ R[-1]C[2] R1C1))", show(tree));
            // The whole R[-1]C[2] text comes back as one CELLREF leaf under "+".
            Assert.Equal(FMExcelBaseParserTokenTypes.CELLREF, tree.getFirstChild().getFirstChild().Type);
        }

        [Fact]
        public void CDAFormulaGivesFunctionNameAndArguments()
        {
            AST tree = parse("=CDAGet(\"Model\",\"Account:Sales\",\"Time:2026\")");

            Assert.Equal("CDAGet(", tree.getFirstChild().getText());
            // The name is given in lower case while the tree holds "CDAGet(", so the match ignores
            // case. Each entry returned is a string[] of the argument texts with their quotes
            // kept.
            ArrayList calls = ExcelFormulaParser.instance().GetFunctionParameters(tree, new[] { "cdaget(" }, null, false);
            Assert.Single(calls);
            Assert.Equal(new[] { "\"Model\"", "\"Account:Sales\"", "\"Time:2026\"" }, (string[])calls[0]);
        }

        [Fact]
        public void SeparatorsFollowTheParserSettings()
        {
            ExcelFormulaParser p = ExcelFormulaParser.instance();
            p.OverrideArgSep = ";";
            p.OverrideDecPoint = ",";
            try
            {
                // With ";" as the argument separator and "," as the decimal point, "1,5" stays a
                // single number token.
                Assert.Equal("(= (F( 1,5 ; true )))", show(parse("=F(1,5;true)")));
            }
            finally
            {
                p.OverrideArgSep = null;
                p.OverrideDecPoint = null;
            }
        }

        [Theory]
        [InlineData("=SUM(1,2")]
        [InlineData("=1+*2")]
        [InlineData("=\"open")]
        [InlineData("1+2")]
        public void MalformedFormulaThrowsParserError(string formula)
        {
            // The last case has no leading "=", and the parser rejects it like the others.
            Assert.ThrowsAny<ANTLRException>(() => parse(formula));
        }
    }
}
