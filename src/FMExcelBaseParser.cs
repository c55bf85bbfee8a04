/*
 * Recognizes spreadsheet formulas from an ANTLR token stream and builds an abstract syntax tree
 * for them, with one method per grammar rule. Control descends from excel_formula to logicalexpr,
 * expr, mexpr, powexpr and atom, so lower rules bind tighter; atom branches to function, which
 * calls arglist, or to parenexpr, which recurses into logicalexpr. Each rule builds its subtree in
 * a local ASTPair and leaves the result in the inherited returnAST field, so a caller must read
 * returnAST straight after each call, before the next call overwrites it. The String each rule
 * returns is passed upward, but within this class it is always the no_result_msg text.
 */
namespace PririTor
{
    using String = System.String;
	using System;

using antlr;
using Com.Sas.Ses.OfficeIntegration.Model;

using antlr.collections;

public class FMExcelBaseParser : antlr.LLkParser
{
	/// <summary>
	/// Token type numbers used by the switches, the lookahead sets and the tokenNames_ index. They
	/// repeat the values in FMExcelBaseParserTokenTypes, so the two lists must stay equal.
	/// </summary>
	public const int EOF = 1;
	public const int NULL_TREE_LOOKAHEAD = 3;
	public const int QUOTED_STRING = 4;
	public const int EQUALS = 5;
	public const int COMMA = 6;
	public const int SEMICOLON = 7;
	public const int INT = 8;
	public const int DOT = 9;
	public const int LPAREN = 10;
	public const int RPAREN = 11;
	public const int DECIMALPOINT_NORMAL = 12;
	public const int DECIMALPOINT = 13;
	public const int NUMBER = 14;
	public const int NAME_START_CHAR = 15;
	public const int NAME_CHAR = 16;
	public const int FUNCNAME = 17;
	public const int FUNCSTART = 18;
	public const int PLUS = 19;
	public const int MINUS = 20;
	public const int STAR = 21;
	public const int SLASH = 22;
	public const int CARET = 23;
	public const int PERCENT = 24;
	public const int AMPERSAND = 25;
	public const int GREATERTHAN = 26;
	public const int LESSTHAN = 27;
	public const int NE = 28;
	public const int GE = 29;
	public const int LE = 30;
	public const int TRUE = 31;
	public const int FALSE = 32;
	public const int LETTER = 33;
	public const int VECTOR = 34;
	public const int SINGLE_QUOTED_STRING = 35;
	public const int CELLPREFIX = 36;
	public const int CELL = 37;
	public const int CELLREF = 38;
	public const int CELLRANGE = 39;
	public const int CELLRANGE_SET_OP = 40;
	public const int WS = 41;
	public const int ARGSEP_NORMAL = 42;
	public const int ARGSEP = 43;

	/// <summary>
	/// These timers are static, so every parser instance shares the same three objects.
	/// </summary>
	private static Com.Sas.Ses.OfficeIntegration.Model.PerfTimer _timerAtom = new Com.Sas.Ses.OfficeIntegration.Model.PerfTimer("atom()");
	private static Com.Sas.Ses.OfficeIntegration.Model.PerfTimer _timerArgList = new Com.Sas.Ses.OfficeIntegration.Model.PerfTimer("arglist()");
	private static Com.Sas.Ses.OfficeIntegration.Model.PerfTimer _timerFunction = new Com.Sas.Ses.OfficeIntegration.Model.PerfTimer("function()");


	/// <summary>
	/// Calls reset on each shared timer; this affects every parser instance, not just one.
	/// </summary>
	public static void resetTimers()
	{
		_timerAtom.reset();
		_timerArgList.reset();
		_timerFunction.reset();
	}

	/// <summary>
	/// Writes one DEBUG_INFO3 message per timer, pairing its diagnostic string with its total time
	/// in seconds.
	/// </summary>
	public static void printTimers()
	{
		Com.Sas.Ses.OfficeIntegration.Model.PerfTimer[] timerArray = new Com.Sas.Ses.OfficeIntegration.Model.PerfTimer[] { _timerAtom, _timerArgList, _timerFunction };

		for (int i = 0; i < timerArray.Length; ++i)
		{
			String timerName = timerArray[i].fetchDiagnosticString();

			Global.DebugMessage("Total time (" + timerName + ") in seconds:" + timerArray[i].getTotalTimeInSeconds(), Global.DebugMessageLevel.DEBUG_INFO3);
		}
	}

	/// <summary>
	/// Starting value of every rule's evalResult. No rule in this class replaces it with a computed
	/// value.
	/// </summary>
	private String no_result_msg = "Using basic parser: no evaluation performed";

	/// <summary>
	/// Every constructor calls this. It gives the base parser the names used when reporting tokens,
	/// and it makes sure astFactory exists before any rule calls create.
	/// </summary>
	protected void initialize()
	{
		tokenNames = tokenNames_;
		initializeFactory();
	}

	/// <summary>
	/// k is the lookahead depth given to LLkParser. The public constructors fix it at 8, which
	/// matches the LA(1) through LA(8) tests in expr and arglist.
	/// </summary>
	protected FMExcelBaseParser(TokenBuffer tokenBuf, int k)
		: base(tokenBuf, k)
	{
		initialize();
	}

	public FMExcelBaseParser(TokenBuffer tokenBuf)
		: this(tokenBuf, 8)
	{
	}

	protected FMExcelBaseParser(TokenStream lexer, int k)
		: base(lexer, k)
	{
		initialize();
	}

	public FMExcelBaseParser(TokenStream lexer)
		: this(lexer, 8)
	{
	}

	/// <summary>
	/// Continues from input state shared with another parser, also with depth 8.
	/// </summary>
	public FMExcelBaseParser(ParserSharedInputState state)
		: base(state, 8)
	{
		initialize();
	}

/*
   formula
		: EQUALS^ logicalexpr
		;
*/
	public String  excel_formula() //throws RecognitionException, TokenStreamException
{
		
		String evalResult = no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST formula_AST = null;
		AST tmp207_AST = null;
		// The formula must begin with EQUALS, or match throws. That node becomes the root and the
		// whole logicalexpr tree its child, so =A1>2 gives (= (> A1 2)).
		tmp207_AST = astFactory.create(LT(1));
		astFactory.makeASTRoot(ref currentAST, tmp207_AST);
		match(EQUALS);
		evalResult=logicalexpr();
		astFactory.addASTChild(ref currentAST, returnAST);
		formula_AST = (AST)currentAST.root;
		returnAST = formula_AST;
		return evalResult;
	}
	
/*
	logicalexpr
		: expr (( EQUALS^ | NE^ | GREATERTHAN^ | LESSTHAN^ | GE^ | LE^) expr)*
		;
*/
	public String  logicalexpr() //throws RecognitionException, TokenStreamException
{
		
		String evalResult = no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST logicalexpr_AST = null;
		
		evalResult = expr();
		astFactory.addASTChild(ref currentAST, returnAST);
		{    // ( ... )*
			for (;;)
			{
				// Membership of the next token in tokenSet_0_ decides whether another comparison
				// follows. The chosen operator then becomes root over everything built so far. For
				// example, 1<2=TRUE first gives (< 1 2), then (= (< 1 2) TRUE), so chains group
				// left to right.
				if ((tokenSet_0_.member(LA(1))))
				{
					int _t41 = LA(1);
					switch ( _t41 )
					{
					case EQUALS:
					{
						AST tmp208_AST = null;
						tmp208_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp208_AST);
						match(EQUALS);
						break;
					}
					case NE:
					{
						AST tmp209_AST = null;
						tmp209_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp209_AST);
						match(NE);
						break;
					}
					case GREATERTHAN:
					{
						AST tmp210_AST = null;
						tmp210_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp210_AST);
						match(GREATERTHAN);
						break;
					}
					case LESSTHAN:
					{
						AST tmp211_AST = null;
						tmp211_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp211_AST);
						match(LESSTHAN);
						break;
					}
					case GE:
					{
						AST tmp212_AST = null;
						tmp212_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp212_AST);
						match(GE);
						break;
					}
					case LE:
					{
						AST tmp213_AST = null;
						tmp213_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp213_AST);
						match(LE);
						break;
					}
					default:
					{
						// Reached only if tokenSet_0_ admits a token that none of the cases above
						// handle.
						throw new NoViableAltException(LT(1), getFilename());
					}
					 }
					// evalResult takes the right operand's result and overwrites the left one's.
					evalResult = expr();
					astFactory.addASTChild(ref currentAST, returnAST);
				}
				else
				{
					break;
				}
				
			}
		}    // ( ... )*
		logicalexpr_AST = (AST)currentAST.root;
		returnAST = logicalexpr_AST;
		return evalResult;
	}
	
/*
	expr    : mexpr ((PLUS^ | MINUS^ | AMPERSAND^)  mexpr)*
		;
*/
	public String  expr() //throws RecognitionException, TokenStreamException
{
		
		String evalResult = no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST expr_AST = null;
		
		evalResult=mexpr();
		astFactory.addASTChild(ref currentAST, returnAST);
		{    // ( ... )*
			for (;;)
			{
				// PLUS (19) and MINUS (20) are adjacent, so one range test covers both. The
				// operator is taken only if the next seven tokens also pass the tokenSet_1_ and
				// tokenSet_2_ checks. If this eight-token check fails, the operator stays
				// unconsumed, the loop ends, and the token is left for the calling rule.
				if (((LA(1) >= PLUS && LA(1) <= MINUS) || LA(1) == AMPERSAND) && (tokenSet_1_.member(LA(2))) && (tokenSet_2_.member(LA(3))) && (tokenSet_2_.member(LA(4))) && (tokenSet_2_.member(LA(5))) && (tokenSet_2_.member(LA(6))) && (tokenSet_2_.member(LA(7))) && (tokenSet_2_.member(LA(8))))
				{
					int _t46 = LA(1);
					switch ( _t46 )
					{
					case PLUS:
					{
						AST tmp214_AST = null;
						tmp214_AST = astFactory.create(LT(1));
						// Each operator becomes root over the tree so far. For 1+2-3, this builds
						// (+ 1 2) and then (- (+ 1 2) 3).
						astFactory.makeASTRoot(ref currentAST, tmp214_AST);
						match(PLUS);
						break;
					}
					case MINUS:
					{
						AST tmp215_AST = null;
						tmp215_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp215_AST);
						match(MINUS);
						break;
					}
					case AMPERSAND:
					{
						AST tmp216_AST = null;
						tmp216_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp216_AST);
						match(AMPERSAND);
						break;
					}
					default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					 }
					evalResult = mexpr();
					astFactory.addASTChild(ref currentAST, returnAST);
				}
				else
				{
					break;
				}
				
			}
		}    // ( ... )*
		expr_AST = (AST)currentAST.root;
		returnAST = expr_AST;
		return evalResult;
	}
	
/*
	mexpr
		: powexpr ((STAR^ | SLASH^) powexpr)*
		;
*/
	public String  mexpr() //throws RecognitionException, TokenStreamException
{
		
		String evalResult = no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST mexpr_AST = null;
		
		evalResult = powexpr();
		astFactory.addASTChild(ref currentAST, returnAST);
		{    // ( ... )*
			for (;;)
			{
				// Unlike expr, one token of lookahead is enough here: any STAR or SLASH continues
				// the product.
				if ((LA(1) == STAR || LA(1) == SLASH))
				{
					int _t51 = LA(1);
					switch ( _t51 )
					{
					case STAR:
					{
						AST tmp217_AST = null;
						tmp217_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp217_AST);
						match(STAR);
						break;
					}
					case SLASH:
					{
						AST tmp218_AST = null;
						tmp218_AST = astFactory.create(LT(1));
						astFactory.makeASTRoot(ref currentAST, tmp218_AST);
						match(SLASH);
						break;
					}
					default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					 }
					evalResult=powexpr();
					astFactory.addASTChild(ref currentAST, returnAST);
				}
				else
				{
					break;
				}
				
			}
		}    // ( ... )*
		mexpr_AST = (AST)currentAST.root;
		returnAST = mexpr_AST;
		return evalResult;
	}
	
/*
	powexpr
		: atom (CARET^ atom)*
		;
*/
	public String  powexpr() //throws RecognitionException, TokenStreamException
{
		
		String evalResult = no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST powexpr_AST = null;
		
		evalResult=atom();
		astFactory.addASTChild(ref currentAST, returnAST);
		{    // ( ... )*
			for (;;)
			{
				// Each CARET becomes root over what is already built, so 2^3^2 parses as (^ (^ 2
				// 3) 2), grouping left to right.
				if ((LA(1) == CARET))
				{
					AST tmp219_AST = null;
					tmp219_AST = astFactory.create(LT(1));
					astFactory.makeASTRoot(ref currentAST, tmp219_AST);
					match(CARET);
					evalResult=atom();
					astFactory.addASTChild(ref currentAST, returnAST);
				}
				else
				{
					break;
				}
				
			}
		}    // ( ... )*
		powexpr_AST = (AST)currentAST.root;
		returnAST = powexpr_AST;
		return evalResult;
	}

	
/*
	atom
		:	(PLUS^ | MINUS^)?
			(	QUOTED_STRING
			|	TRUE
			|	FALSE
			|	NUMBER
			|	function
			|	parenexpr
			|	CELLREF
			)
			(PERCENT)?
		;
*/
	public String  atom() //throws RecognitionException, TokenStreamException
{
		
		String evalResult = no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST atom_AST = null;
		AST tmp226_AST = null;
		AST tmp227_AST = null;
		
		// A leading sign becomes the root, and goto case QUOTED_STRING then switches again on the
		// token after it. Only one sign is allowed: for --1 the inner switch sees MINUS and throws
		// NoViableAltException.
		switch ( LA(1) )
		{
		case PLUS:
		{
			tmp226_AST = astFactory.create(LT(1));
			astFactory.makeASTRoot(ref currentAST, tmp226_AST);
			match(PLUS);
			goto case QUOTED_STRING;
		}
		case MINUS:
		{
			tmp227_AST = astFactory.create(LT(1));
			astFactory.makeASTRoot(ref currentAST, tmp227_AST);
			match(MINUS);
			goto case QUOTED_STRING;
		}

		case QUOTED_STRING:
		case LPAREN:
		case NUMBER:
		case FUNCSTART:
		case TRUE:
		case FALSE:
		case CELLREF:
		{
			// Literal tokens become leaf children. function and parenexpr instead add their whole
			// subtree, taken from returnAST.
			switch ( LA(1) )
			{
			case QUOTED_STRING:
			{
				AST tmp229_AST = null;
				tmp229_AST = astFactory.create(LT(1));
				astFactory.addASTChild(ref currentAST, tmp229_AST);
				match(QUOTED_STRING);
				break;
			}
			case TRUE:
			{
				AST tmp230_AST = null;
				tmp230_AST = astFactory.create(LT(1));
				astFactory.addASTChild(ref currentAST, tmp230_AST);
				match(TRUE);
				break;
			}
			case FALSE:
			{
				AST tmp231_AST = null;
				tmp231_AST = astFactory.create(LT(1));
				astFactory.addASTChild(ref currentAST, tmp231_AST);
				match(FALSE);
				break;
			}
			case NUMBER:
			{
				AST tmp232_AST = null;
				tmp232_AST = astFactory.create(LT(1));
				astFactory.addASTChild(ref currentAST, tmp232_AST);
				match(NUMBER);
				break;
			}
			case FUNCSTART:
			{
				evalResult=function();
				astFactory.addASTChild(ref currentAST, returnAST);
				break;
			}
			case LPAREN:
			{
				evalResult=parenexpr();
				astFactory.addASTChild(ref currentAST, returnAST);
				break;
			}
			case CELLREF:
			{
				AST tmp233_AST = null;
				tmp233_AST = astFactory.create(LT(1));
				astFactory.addASTChild(ref currentAST, tmp233_AST);
				match(CELLREF);
				break;
			}
			default:
			{
				throw new NoViableAltException(LT(1), getFilename());
			}
			 }
			// An optional PERCENT is added as another child, not as a root, so -5% gives (- 5 %).
			// With no PERCENT, the next token must be one of those listed below or
			// NoViableAltException is thrown; this test consumes nothing.
			switch ( LA(1) )
			{
			case PERCENT:
			{
				AST tmp234_AST = null;
				tmp234_AST = astFactory.create(LT(1));
				astFactory.addASTChild(ref currentAST, tmp234_AST);
				match(PERCENT);
				// Jumps to the empty branch below, so the token after a percent sign is not tested
				// here.
				goto case EOF;
			}

			case EOF:
			case QUOTED_STRING:
			case EQUALS:
			case LPAREN:
			case RPAREN:
			case NUMBER:
			case FUNCSTART:
			case PLUS:
			case MINUS:
			case STAR:
			case SLASH:
			case CARET:
			case AMPERSAND:
			case GREATERTHAN:
			case LESSTHAN:
			case NE:
			case GE:
			case LE:
			case TRUE:
			case FALSE:
			case CELLREF:
			case ARGSEP:
			{
				break;
			}
			default:
			{
				throw new NoViableAltException(LT(1), getFilename());
			}
			 }
			break;
		}
		default:
		{
			throw new NoViableAltException(LT(1), getFilename());
		}
		 }
		atom_AST = (AST)currentAST.root;
		returnAST = atom_AST;
		return evalResult;
	}
	
/*
	function
	:	FUNCSTART^ arglist RPAREN
	;
*/
	public String  function() //throws RecognitionException, TokenStreamException
{
		
		String evalResult=no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST function_AST = null;
		AST p_AST = null;
		
		// The FUNCSTART token is the root. The tree that arglist leaves in returnAST and the
		// closing RPAREN node become its children.
		p_AST = astFactory.create(LT(1));
		astFactory.makeASTRoot(ref currentAST, p_AST);
		match(FUNCSTART);
		// arglist returns nothing, so the arguments never affect evalResult; function returns
		// no_result_msg whatever they are.
		arglist();
		astFactory.addASTChild(ref currentAST, returnAST);
		AST tmp242_AST = null;
		tmp242_AST = astFactory.create(LT(1));
		astFactory.addASTChild(ref currentAST, tmp242_AST);
		// If the closing parenthesis is missing, match throws.
		match(RPAREN);
		function_AST = (AST)currentAST.root;
		returnAST = function_AST;
				
		return evalResult;
			
	}
	
/*
	parenexpr
		:	LPAREN^ logicalexpr RPAREN
		;
*/
	public String  parenexpr() //throws RecognitionException, TokenStreamException
{
		
		String evalResult = no_result_msg;
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST parenexpr_AST = null;
		AST tmp243_AST = null;
		// LPAREN is the root, with the inner expression's tree and the RPAREN node as children.
		// evalResult passes straight through from the inner logicalexpr.
		tmp243_AST = astFactory.create(LT(1));
		astFactory.makeASTRoot(ref currentAST, tmp243_AST);
		match(LPAREN);
		evalResult=logicalexpr();
		astFactory.addASTChild(ref currentAST, returnAST);
		AST tmp244_AST = null;
		tmp244_AST = astFactory.create(LT(1));
		astFactory.addASTChild(ref currentAST, tmp244_AST);
		match(RPAREN);
		parenexpr_AST = (AST)currentAST.root;
		returnAST = parenexpr_AST;
		return evalResult;
	}
	
/*
	arglist	{ _timerArgList.start(); }
	:
		( (ARGSEP)* logicalexpr (ARGSEP)* )*
		{ _timerArgList.end(); }
	;
*/
	public void  arglist() //throws RecognitionException, TokenStreamException
{
		
		returnAST = null;
		ASTPair currentAST = new ASTPair();
		AST arglist_AST = null;
		
		// The static timer covers only this rule's work, and all parser instances feed the same
		// timer.
		_timerArgList.start();
		{    // ( ... )*
			for (;;)
			{
				// tokenSet_3_ decides whether another argument starts. For an empty call such as
				// F(), this fails at once, no node is added, and returnAST ends up null.
				if (!(tokenSet_3_.member(LA(1))))
				{
					break;
				}
				{ // ( ... )*
					// Any run of separators before an argument is consumed, so empty argument
					// positions pass without error.
					for (;;)
					{
						if ((LA(1) == ARGSEP))
						{
							AST tmp245_AST = null;
							tmp245_AST = astFactory.create(LT(1));
							astFactory.addASTChild(ref currentAST, tmp245_AST);
							match(ARGSEP);
						}
						else
						{
							break;
						}
						
					}
				} // ( ... )*
				// The return value is dropped; only the argument's tree is kept.
				logicalexpr();
				astFactory.addASTChild(ref currentAST, returnAST);
				{ // ( ... )*
					for (;;)
					{
						// A trailing separator is taken only when this eight-token check passes.
						// Otherwise it stays unconsumed, and the next pass of the outer loop may
						// take it if tokenSet_3_ admits it.
						if ((LA(1) == ARGSEP) && (tokenSet_4_.member(LA(2))) && (tokenSet_2_.member(LA(3))) && (tokenSet_2_.member(LA(4))) && (tokenSet_2_.member(LA(5))) && (tokenSet_2_.member(LA(6))) && (tokenSet_2_.member(LA(7))) && (tokenSet_2_.member(LA(8))))
						{
							AST tmp247_AST = null;
							tmp247_AST = astFactory.create(LT(1));
							astFactory.addASTChild(ref currentAST, tmp247_AST);
							match(ARGSEP);
						}
						else
						{
							break;
						}
						
					}
				} // ( ... )*
			}
		}    // ( ... )*
		_timerArgList.end();
		arglist_AST = (AST)currentAST.root;
		returnAST = arglist_AST;
	}
	
	/// <summary>
	/// Keeps an existing astFactory and creates one only when none is set. Either way, it registers
	/// node types up to 43, which is ARGSEP, the highest token type.
	/// </summary>
	private void initializeFactory()
	{if (astFactory == null) {
			astFactory = new antlr.ASTFactory();
		}
		initializeASTFactory( astFactory );
	}
	static public void initializeASTFactory( antlr.ASTFactory factory )
	{
		factory.setMaxNodeType(43);
	}
	/// <summary>
	/// Each long is a bit mask in which bit n marks token type n. One word spans types 0 to 63, so
	/// every type here fits in the first word and the second word is zero.
	/// </summary>
	private static long[] mk_tokenSet_0_()
	{
		long[] data = { 2080374816L, 0L};
		return data;
	}
	/// <summary>
	/// Only logicalexpr reads this set, to decide whether a comparison operator follows.
	/// </summary>
	public static readonly antlr.collections.impl.BitSet tokenSet_0_ = new antlr.collections.impl.BitSet(mk_tokenSet_0_());
	private static long[] mk_tokenSet_1_()
	{
		long[] data = { 281322210320L, 0L};
		return data;
	}
	public static readonly antlr.collections.impl.BitSet tokenSet_1_ = new antlr.collections.impl.BitSet(mk_tokenSet_1_());
	private static long[] mk_tokenSet_2_()
	{
		long[] data = { 9079560621106L, 0L};
		return data;
	}
	/// <summary>
	/// expr and arglist use this set for the third through eighth lookahead tokens.
	/// </summary>
	public static readonly antlr.collections.impl.BitSet tokenSet_2_ = new antlr.collections.impl.BitSet(mk_tokenSet_2_());
	private static long[] mk_tokenSet_3_()
	{
		long[] data = { 9077415232528L, 0L};
		return data;
	}
	public static readonly antlr.collections.impl.BitSet tokenSet_3_ = new antlr.collections.impl.BitSet(mk_tokenSet_3_());
	private static long[] mk_tokenSet_4_()
	{
		long[] data = { 9077415234576L, 0L};
		return data;
	}
	public static readonly antlr.collections.impl.BitSet tokenSet_4_ = new antlr.collections.impl.BitSet(mk_tokenSet_4_());
	/// <summary>
	/// Indexed by token type, so position n names type n. Positions 0 and 2 have no token type and
	/// hold placeholders, and every name keeps its surrounding double quotes.
	/// </summary>
	public static readonly string[] tokenNames_ = new string[] {
		@"""<0>""",
		@"""EOF""",
		@"""<2>""",
		@"""NULL_TREE_LOOKAHEAD""",
		@"""QUOTED_STRING""",
		@"""EQUALS""",
		@"""COMMA""",
		@"""SEMICOLON""",
		@"""INT""",
		@"""DOT""",
		@"""LPAREN""",
		@"""RPAREN""",
		@"""DECIMALPOINT_NORMAL""",
		@"""DECIMALPOINT""",
		@"""NUMBER""",
		@"""NAME_START_CHAR""",
		@"""NAME_CHAR""",
		@"""FUNCNAME""",
		@"""FUNCSTART""",
		@"""PLUS""",
		@"""MINUS""",
		@"""STAR""",
		@"""SLASH""",
		@"""CARET""",
		@"""PERCENT""",
		@"""AMPERSAND""",
		@"""GREATERTHAN""",
		@"""LESSTHAN""",
		@"""NE""",
		@"""GE""",
		@"""LE""",
		@"""TRUE""",
		@"""FALSE""",
		@"""LETTER""",
		@"""VECTOR""",
		@"""SINGLE_QUOTED_STRING""",
		@"""CELLPREFIX""",
		@"""CELL""",
		@"""CELLREF""",
		@"""CELLRANGE""",
		@"""CELLRANGE_SET_OP""",
		@"""WS""",
		@"""ARGSEP_NORMAL""",
		@"""ARGSEP"""
	};
	
}
}
