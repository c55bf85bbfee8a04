/*
 * Lists the formula parser's token type numbers as constants, so other code can refer to token
 * kinds without going through the parser class.
 */
namespace  PririTor
{

public class FMExcelBaseParserTokenTypes
{
	/// <summary>
	/// Each value must equal the same-named constant in FMExcelBaseParser and the matching position
	/// in its tokenNames_. Types 0 and 2 are left unassigned.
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
}
}
