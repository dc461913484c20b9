/*
 * Declares the parser's token-kind enumeration and two public typing enumerations for member
 * visibility and member sealing; the file holds only these definitions, with no logic or shared
 * state.
 */
using Jalmevia.Polar.Parsing;
using Jalmevia.Polar.Virtualization.Typing;

namespace Jalmevia.Polar.Parsing
{
	/// <summary>
	/// Enumerates the kinds of tokens
	/// </summary>
	enum _TokenType
	{
		/// <summary>
		/// Members carry no explicit values, so each takes its position counting from zero: Cast is
		/// 0, which makes it the value of a default _TokenType, and Bool is 1. Inserting or
		/// reordering members shifts every later value.
		/// </summary>
		Cast,
		Bool, Long,
		True, False,
		Throw, ActualException, Try, Catch, Finally, StackSaver,
		Static, This, ObjectKeyword, Null,
		Base, Get, Set, Required,
		Virtual, Abstract, Override, Interface,
		Yield, Return, New,
		Public, Internal, Protected, Private,
		Sealed, Class, Namespace, Enum, Struct, Using,
		If, Else, While, For, Break, Continue, Switch,
		Var, Void, StringKeyword,
		LowerName, UpperName, StringInstance, Char,
		NumberInt64, NumberDouble,
		OpenBlock, CloseBlock,
		OpenParenthesis, CloseParenthesis,
		OpenIndexer, CloseIndexer,
		Dot, Comma, SemiColon, Colon,
		Add, Add_Here,
		Subtract, Subtract_Here,
		BitwiseAnd, BitwiseOr, BitwiseAnd_Here, BitwiseOr_Here,
		BinaryAnd, BinaryOr,
		BitwiseXor, BitwiseXor_Here,
		Increment, Decrement,
		EqualsSet, EqualsComparison,
		Greater, GreaterOrEqual, Less, LessOrEqual, Different,
		BitShiftRight, BitShiftRight_Here,
		BitShiftLeft, BitShiftLeft_Here,
		Multiply, Multiply_Here,
		Divide, Divide_Here,
		Mod, Mod_Here,
		/// <summary>
		/// BitwiseNot is the last member, so it holds the highest numeric value of the enumeration.
		/// </summary>
		Not, BitwiseNot
	}
}

namespace Jalmevia.Polar.Virtualization.Typing
{
	/// <summary>
	/// The types of allowed member visibilities
	/// </summary>
	public enum MemberVisibility { Private, Internal, InternalProtected, Protected, Public }

	/// <summary>
	/// Enumerates the ways a member can be defined
	/// </summary>
	public enum SealingType { Normal, Abstract, Sealed, Virtual, Override, SealedOverride, Static }
}
