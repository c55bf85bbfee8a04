// Stand-in for the ANTLR 2 C# runtime (antlr.runtime), which no package registry serves:
// the base of generated recursive-descent parsers with k tokens of lookahead.
namespace antlr
{
    using antlr.collections;

    public abstract class Parser
    {
        protected ParserSharedInputState inputState;
        protected string[] tokenNames;
        /// <summary>The tree the rule that returned last has built.</summary>
        protected AST returnAST;
        protected ASTFactory astFactory;

        protected Parser(ParserSharedInputState state)
        {
            inputState = state;
        }

        public abstract int LA(int i);
        public abstract IToken LT(int i);
        public abstract void consume();

        /// <summary>Consumes the next token if it has type t, else throws MismatchedTokenException.</summary>
        public virtual void match(int t)
        {
            if (LA(1) != t)
                throw new MismatchedTokenException(tokenNames, LT(1), t, getFilename());
            consume();
        }

        public virtual AST getAST() { return returnAST; }
        public virtual string getFilename() { return inputState.filename; }
        public virtual void setFilename(string f) { inputState.filename = f; }

        internal static string tokenName(string[] names, int num)
        {
            if (names != null && num >= 0 && num < names.Length)
                return names[num];
            return "<" + num + ">";
        }
    }

    public class LLkParser : Parser
    {
        protected int k;

        public LLkParser(ParserSharedInputState state, int k_) : base(state)
        {
            k = k_;
        }

        public LLkParser(TokenBuffer tokenBuf, int k_) : base(new ParserSharedInputState(tokenBuf))
        {
            k = k_;
        }

        public LLkParser(TokenStream lexer, int k_) : this(new TokenBuffer(lexer), k_)
        {
        }

        public override int LA(int i) { return inputState.input.LA(i); }
        public override IToken LT(int i) { return inputState.input.LT(i); }
        public override void consume() { inputState.input.consume(); }
    }
}
