using System;
using System.Collections.Generic;
using System.Globalization;
using antlr;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    /// <summary>
    /// Lexer for spreadsheet formulas, the token source of FMExcelBaseParser, hand-written in place of
    /// the one ANTLR 2.7.1 generated from FMExcelLexer.g (neither is in the sources). Token type numbers are
    /// those of FMExcelLexerTokenTypes. The argument separator and the decimal point are taken from
    /// the shared ExcelFormulaParser when the lexer is created, so its overrides apply.
    /// Tokens: QUOTED_STRING ("a""b"), NUMBER (1, 1.5, .5, 22., 3.14e0, 2.0e+01), FUNCSTART (a name
    /// directly followed by '(', text includes the paren), TRUE, FALSE, CELLREF (cells, names, R1C1
    /// forms, with an optional Sheet!, [Book]Sheet! or 'quoted sheet'! prefix, joined by ':' into
    /// ranges, by ',' into unions where ',' is not separating function arguments, and by blanks into
    /// intersections), the operators, ARGSEP, and COMMA, SEMICOLON or DOT for a separator that is
    /// neither the argument separator nor a decimal point. Whitespace gives no token.
    /// </summary>
    public class FMExcelLexer : CharScanner
    {
        private static PerfTimer _timerNextToken = new PerfTimer("FMExcelLexer.nextToken()");

        private readonly ExcelFormulaParser _formulaParser;
        private readonly string _argSep;
        private readonly string _decPoint;
        /// <summary>One entry per open parenthesis: true for a function call's, false for grouping.</summary>
        private readonly Stack<bool> _parens = new Stack<bool>();

        public FMExcelLexer(InputBuffer ib) : base(ib)
        {
            _formulaParser = ExcelFormulaParser.instance();
            _argSep = _formulaParser.getExcelFunctionArgSeparator(CultureInfo.CurrentCulture);
            _decPoint = _formulaParser.getDecimalPoint(CultureInfo.CurrentCulture);
        }

        public static void resetTimers()
        {
            _timerNextToken.reset();
        }

        public static void printTimers()
        {
            Global.DebugMessage("Total time (" + _timerNextToken.fetchDiagnosticString() + ") in seconds:" + _timerNextToken.getTotalTimeInSeconds(), Global.DebugMessageLevel.DEBUG_INFO3);
        }

        /// <summary>
        /// The next token; at the end of the text an EOF token, again on every further call. A
        /// character that starts no token throws TokenStreamRecognitionException.
        /// </summary>
        public override IToken nextToken()
        {
            _timerNextToken.start();
            try
            {
                for (;;)
                {
                    resetText();
                    if (LA(1) == EOF_CHAR)
                        return makeToken(FMExcelLexerTokenTypes.EOF);
                    int type = readToken();
                    if (type != antlr.Token.SKIP)
                        return makeToken(type);
                }
            }
            catch (RecognitionException e)
            {
                throw new TokenStreamRecognitionException(e);
            }
            finally
            {
                _timerNextToken.end();
            }
        }

        private int readToken()
        {
            char c = LA(1);
            if (isWhite(c))
            {
                while (isWhite(LA(1)))
                    consume();
                return antlr.Token.SKIP;
            }
            if (lookingAt(_argSep, 1))
            {
                match(_argSep);
                return FMExcelLexerTokenTypes.ARGSEP;
            }
            if (isDigit(c) || (lookingAt(_decPoint, 1) && isDigit(LA(_decPoint.Length + 1))))
                return readNumber();
            if (c == '"')
            {
                readQuoted('"');
                return FMExcelLexerTokenTypes.QUOTED_STRING;
            }
            if (isNameStart(c) || c == '$' || c == '[' || c == '\'')
                return readReference();

            consume();
            switch (c)
            {
                case '(': _parens.Push(false); return FMExcelLexerTokenTypes.LPAREN;
                case ')': if (_parens.Count > 0) _parens.Pop(); return FMExcelLexerTokenTypes.RPAREN;
                case '+': return FMExcelLexerTokenTypes.PLUS;
                case '-': return FMExcelLexerTokenTypes.MINUS;
                case '*': return FMExcelLexerTokenTypes.STAR;
                case '/': return FMExcelLexerTokenTypes.SLASH;
                case '^': return FMExcelLexerTokenTypes.CARET;
                case '%': return FMExcelLexerTokenTypes.PERCENT;
                case '&': return FMExcelLexerTokenTypes.AMPERSAND;
                case '=': return FMExcelLexerTokenTypes.EQUALS;
                case ',': return FMExcelLexerTokenTypes.COMMA;
                case ';': return FMExcelLexerTokenTypes.SEMICOLON;
                case '.': return FMExcelLexerTokenTypes.DOT;
                case '<':
                    if (LA(1) == '>') { consume(); return FMExcelLexerTokenTypes.NE; }
                    if (LA(1) == '=') { consume(); return FMExcelLexerTokenTypes.LE; }
                    return FMExcelLexerTokenTypes.LESSTHAN;
                case '>':
                    if (LA(1) == '=') { consume(); return FMExcelLexerTokenTypes.GE; }
                    return FMExcelLexerTokenTypes.GREATERTHAN;
            }
            throw new NoViableAltForCharException(c, this);
        }

        /// <summary>Digits, an optional decimal point and digits, an optional exponent (e, sign, digits).</summary>
        private int readNumber()
        {
            while (isDigit(LA(1)))
                consume();
            // "." and "," are taken here; any other decimal point is matched by the formula parser.
            if (_decPoint == "." || _decPoint == ",")
            {
                if (LA(1) == _decPoint[0])
                    consume();
            }
            else
                _formulaParser.checkForOddDecimalPoint(this);
            while (isDigit(LA(1)))
                consume();
            if ((LA(1) == 'e' || LA(1) == 'E') &&
                (isDigit(LA(2)) || ((LA(2) == '+' || LA(2) == '-') && isDigit(LA(3)))))
            {
                consume();
                if (!isDigit(LA(1)))
                    consume();
                while (isDigit(LA(1)))
                    consume();
            }
            return FMExcelLexerTokenTypes.NUMBER;
        }

        /// <summary>A string between quote characters, the quote doubled inside it; the quotes stay in the text.</summary>
        private void readQuoted(char quote)
        {
            match(quote);
            for (;;)
            {
                char c = LA(1);
                if (c == EOF_CHAR)
                    throw new NoViableAltForCharException(c, this);
                consume();
                if (c == quote)
                {
                    if (LA(1) != quote)
                        return;
                    consume();
                }
            }
        }

        /// <summary>
        /// A function start, TRUE/FALSE, or a reference: an optional sheet prefix, a cell or name,
        /// ':' ranges, and unions and intersections of such references.
        /// </summary>
        private int readReference()
        {
            bool prefixed = readPrefix();
            bool plainName = readName();
            if (!prefixed && plainName && LA(1) == '(')
            {
                consume();
                _parens.Push(true);
                return FMExcelLexerTokenTypes.FUNCSTART;
            }
            if (!prefixed && LA(1) == '!')
            {
                consume();
                readName();
            }
            else if (!prefixed && plainName)
            {
                string word = getText();
                if (word.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    return FMExcelLexerTokenTypes.TRUE;
                if (word.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    return FMExcelLexerTokenTypes.FALSE;
            }
            readRanges();
            for (;;)
            {
                // Union: ',' that cannot be separating the arguments of a function call.
                bool inCall = _parens.Count > 0 && _parens.Peek();
                if (LA(1) == ',' && (_argSep != "," || !inCall) && isRefStart(LA(2)))
                {
                    consume();
                    readOneReference();
                    continue;
                }
                // Intersection: blanks between two references.
                int n = 1;
                while (isWhite(LA(n)))
                    n++;
                if (n > 1 && isRefStart(LA(n)))
                {
                    while (isWhite(LA(1)))
                        consume();
                    readOneReference();
                    continue;
                }
                return FMExcelLexerTokenTypes.CELLREF;
            }
        }

        private void readOneReference()
        {
            readReferenceItem();
            readRanges();
        }

        private void readRanges()
        {
            while (LA(1) == ':' && isRefStart(LA(2)))
            {
                consume();
                readReferenceItem();
            }
        }

        /// <summary>A cell or name with its optional prefix: 'Sheet'!A1, [Book]Sheet!A1, Sheet!A1 or A1.</summary>
        private void readReferenceItem()
        {
            bool prefixed = readPrefix();
            readName();
            if (!prefixed && LA(1) == '!')
            {
                consume();
                readName();
            }
        }

        /// <summary>Reads a 'quoted sheet'! or [Book]Sheet! prefix if one is next; false if none.</summary>
        private bool readPrefix()
        {
            if (LA(1) == '\'')
            {
                readQuoted('\'');
                match('!');
                return true;
            }
            if (LA(1) == '[')
            {
                while (LA(1) != ']')
                {
                    if (LA(1) == EOF_CHAR)
                        throw new NoViableAltForCharException(LA(1), this);
                    consume();
                }
                consume();
                readName();
                match('!');
                return true;
            }
            return false;
        }

        /// <summary>
        /// A name, cell ($A$1) or R1C1 reference (R[-1]C[2]); true when it is a plain name (no '$'
        /// and no brackets), which alone can name a function or be TRUE/FALSE.
        /// </summary>
        private bool readName()
        {
            char c = LA(1);
            if (!isNameStart(c) && c != '$')
                throw new NoViableAltForCharException(c, this);
            bool plain = true;
            for (;;)
            {
                c = LA(1);
                if (c == '$')
                    plain = false;
                else if (c == '[' && isR1C1Letter(text.Length > 0 ? text[text.Length - 1] : ' '))
                {
                    plain = false;
                    consume();
                    if (LA(1) == '-')
                        consume();
                    if (!isDigit(LA(1)))
                        throw new NoViableAltForCharException(LA(1), this);
                    while (isDigit(LA(1)))
                        consume();
                    match(']');
                    continue;
                }
                else if (!isNameStart(c) && !isDigit(c) && c != '.')
                    return plain;
                consume();
            }
        }

        private bool lookingAt(string s, int offset)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (LA(offset + i) != s[i])
                    return false;
            }
            return true;
        }

        private static bool isR1C1Letter(char c) { return c == 'R' || c == 'r' || c == 'C' || c == 'c'; }
        private static bool isWhite(char c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }
        private static bool isDigit(char c) { return c >= '0' && c <= '9'; }

        private static bool isNameStart(char c)
        {
            return c != EOF_CHAR && (char.IsLetter(c) || c == '_' || c == '\\' || char.IsSurrogate(c));
        }

        private static bool isRefStart(char c)
        {
            return isNameStart(c) || c == '$' || c == '\'' || c == '[';
        }
    }
}
