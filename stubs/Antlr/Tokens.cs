// Stand-in for the ANTLR 2 C# runtime (antlr.runtime), which no package registry serves:
// tokens, token streams and the parser's token lookahead buffer.
using System.Collections.Generic;

namespace antlr
{
    /// <summary>Token type numbers shared by every grammar: 1 ends the input, grammar tokens start at 4.</summary>
    public static class Token
    {
        public const int EOF_TYPE = 1;
        /// <summary>A lexer rule that returns this type (whitespace) gives no token.</summary>
        public const int SKIP = -1;
    }

    public interface IToken
    {
        int Type { get; set; }
        string getText();
        void setText(string text);
        int getLine();
        void setLine(int line);
        int getColumn();
        void setColumn(int column);
    }

    public class CommonToken : IToken
    {
        private string text;
        private int line;
        private int col;

        public CommonToken() { }

        public CommonToken(int type, string text)
        {
            Type = type;
            this.text = text;
        }

        public int Type { get; set; }
        public string getText() { return text; }
        public void setText(string text) { this.text = text; }
        public int getLine() { return line; }
        public void setLine(int line) { this.line = line; }
        public int getColumn() { return col; }
        public void setColumn(int column) { col = column; }

        public override string ToString() { return "[\"" + text + "\",<" + Type + ">,line=" + line + ",col=" + col + "]"; }
    }

    /// <summary>Anything that hands out tokens one by one; after the last it keeps giving EOF tokens.</summary>
    public interface TokenStream
    {
        IToken nextToken();
    }

    /// <summary>A source of tokens read from characters (the lexers).</summary>
    public interface Tokenizer : TokenStream
    {
    }

    /// <summary>
    /// Lookahead over a token stream: tokens are pulled from the stream only when LA/LT asks that far
    /// ahead, and mark/rewind return to an earlier position.
    /// </summary>
    public class TokenBuffer : LookaheadBuffer<IToken>
    {
        protected TokenStream input;

        public TokenBuffer(TokenStream input)
        {
            this.input = input;
        }

        protected override void fill(int amount)
        {
            while (queue.Count - pos < amount)
                queue.Add(input.nextToken());
        }

        public virtual IToken LT(int i)
        {
            return ahead(i);
        }

        public virtual int LA(int i)
        {
            return LT(i).Type;
        }
    }

    /// <summary>The state parsers reading the same input share: the tokens and the file name.</summary>
    public class ParserSharedInputState
    {
        public TokenBuffer input;
        public string filename;

        public ParserSharedInputState(TokenBuffer input)
        {
            this.input = input;
        }
    }
}
