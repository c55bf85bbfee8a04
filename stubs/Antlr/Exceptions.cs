// Stand-in for the ANTLR 2 C# runtime (antlr.runtime), which no package registry serves:
// the recognition and token-stream exceptions the generated parser, the lexer and their callers throw and catch.
using System;

namespace antlr
{
    public class ANTLRException : Exception
    {
        public ANTLRException() : base() { }
        public ANTLRException(string message) : base(message) { }
        public ANTLRException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Input that does not fit the grammar, with where it was found.</summary>
    public class RecognitionException : ANTLRException
    {
        public string fileName;
        public int line;
        public int column;

        public RecognitionException(string message) : this(message, null, -1, -1) { }

        public RecognitionException(string message, string fileName, int line, int column) : base(message)
        {
            this.fileName = fileName;
            this.line = line;
            this.column = column;
        }

        public virtual string getFilename() { return fileName; }
        public virtual int getLine() { return line; }
        public virtual int getColumn() { return column; }

        public override string ToString()
        {
            string where = fileName ?? "";
            if (line != -1)
                where += "(" + line + (column != -1 ? "," + column : "") + ")";
            return (where.Length > 0 ? where + ": " : "") + Message;
        }
    }

    /// <summary>The parser found a token that starts none of the alternatives it could take.</summary>
    public class NoViableAltException : RecognitionException
    {
        public IToken token;

        public NoViableAltException(IToken t, string fileName)
            : base(t == null || t.Type == Token.EOF_TYPE ? "unexpected end of input" : "unexpected token: \"" + t.getText() + "\"",
                   fileName, t == null ? -1 : t.getLine(), t == null ? -1 : t.getColumn())
        {
            token = t;
        }
    }

    /// <summary>The lexer found a character that starts no token.</summary>
    public class NoViableAltForCharException : RecognitionException
    {
        public char foundChar;

        public NoViableAltForCharException(char c, CharScanner scanner)
            : this(c, scanner.getFilename(), scanner.getLine(), scanner.getColumn())
        {
        }

        public NoViableAltForCharException(char c, string fileName, int line, int column)
            : base(c == CharScanner.EOF_CHAR ? "unexpected end of input" : "unexpected char: '" + c + "'", fileName, line, column)
        {
            foundChar = c;
        }
    }

    /// <summary>The parser expected one token type and found another.</summary>
    public class MismatchedTokenException : RecognitionException
    {
        public IToken token;
        public int expecting;

        public MismatchedTokenException(string[] tokenNames, IToken t, int expecting, string fileName)
            : base("expecting " + Parser.tokenName(tokenNames, expecting) + ", found " +
                   (t == null || t.Type == Token.EOF_TYPE ? "end of input" : "'" + t.getText() + "'"),
                   fileName, t == null ? -1 : t.getLine(), t == null ? -1 : t.getColumn())
        {
            token = t;
            this.expecting = expecting;
        }
    }

    /// <summary>The lexer expected one character (or text) and found another.</summary>
    public class MismatchedCharException : RecognitionException
    {
        public char foundChar;
        public string expecting;

        public MismatchedCharException(char c, string expecting, CharScanner scanner)
            : base("expecting '" + expecting + "', found " + (c == CharScanner.EOF_CHAR ? "end of input" : "'" + c + "'"),
                   scanner.getFilename(), scanner.getLine(), scanner.getColumn())
        {
            foundChar = c;
            this.expecting = expecting;
        }
    }

    /// <summary>The token stream (the lexer or its reader) failed.</summary>
    public class TokenStreamException : ANTLRException
    {
        public TokenStreamException(string message) : base(message) { }
        public TokenStreamException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A lexer's recognition error passed up through the token stream; the message is the lexer's.</summary>
    public class TokenStreamRecognitionException : TokenStreamException
    {
        public RecognitionException recog;

        public TokenStreamRecognitionException(RecognitionException re) : base(re.Message, re)
        {
            recog = re;
        }

        public override string ToString() { return recog.ToString(); }
    }

    /// <summary>Reading the characters failed.</summary>
    public class TokenStreamIOException : TokenStreamException
    {
        public TokenStreamIOException(Exception io) : base(io.Message, io) { }
    }
}
