/*
 * Compiles one method body from a token list into a flat list of Polar instructions that work on
 * numbered local slots. The constructor gives each parameter a slot. _GenerateInstructions then
 * walks the tokens by recursive descent: statement parsers (WriteMode) and expression parsers
 * (ReadMode, PutOnLocal, CreateLocalIfNeeded) put every intermediate value in an unnamed local and
 * pass slot indexes to the instructions. Forward jumps are emitted with no target and patched once
 * the instruction count at the target is known. Loops and finally blocks push actions onto break
 * and continue stacks that emit those jumps. Instructions that point at other Polar methods,
 * fields, properties or classes are recorded in pairing lists and filled in by _CorrectCalls, once
 * the target parsers have built their runtime objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jalmevia.Extensions;
using Jalmevia.Polar.Virtualization;
using Jalmevia.Polar.Virtualization.Instructions;
using Jalmevia.Polar.Virtualization.Instructions.Comparison;
using Jalmevia.Polar.Virtualization.Instructions.DotNet;
using Jalmevia.Polar.Virtualization.Instructions.ExceptionHandling;
using Jalmevia.Polar.Virtualization.Instructions.Math;
using Jalmevia.Polar.Virtualization.Instructions.ObjectOriented;
using Jalmevia.Polar.Virtualization.Instructions.StackManipulation;
using Jalmevia.Polar.Virtualization.Typing;

namespace Jalmevia.Polar.Parsing
{
	/// <summary>
	/// Parser state for a single method. A new instance is built per method, and _locals,
	/// _instructions and the pairing lists grow as the body is parsed, so one instance is meant to
	/// parse one body.
	/// </summary>
	sealed class _MethodParser
	{
		/// <summary>
		/// Root namespace. The namespace keyword paths in _ParseNamespace_WriteMode and
		/// _ParseNamespace_ReadMode start their lookup here rather than at _namespace.
		/// </summary>
		readonly _NamespaceParser _globalNamespace;
		/// <summary>
		/// Stack of actions, one per enclosing loop or finally body, innermost last. _ParseContinue
		/// invokes one of them to emit the jump that a continue statement needs.
		/// </summary>
		readonly List<Action> _parseContinueList = new List<Action>();
		/// <summary>
		/// Stack of actions for break, innermost last. Only _ParseWhile and _ParseFor push onto it.
		/// </summary>
		readonly List<Action> _parseBreakList = new List<Action>();
		/// <summary>
		/// Instructions emitted so far. Its Count is used as the target index of forward jumps, and
		/// its LocalCount is raised to the highest number of slots ever registered.
		/// </summary>
		readonly PolarInstructions _instructions = new PolarInstructions();
		readonly _ClassParser _classParser;
		readonly _NamespaceParser _namespace;
		/// <summary>
		/// Null when the method returns nothing, which makes return emit ReturnNoResult. Otherwise
		/// it is passed to SetType on the returned local, so it may hold a .NET Type or a
		/// _ClassParser.
		/// </summary>
		readonly object? _returnType;
		readonly string _name;
		/// <summary>
		/// Declared parameters in slot order: the constructor gives the parameter at position i
		/// local slot i.
		/// </summary>
		internal readonly List<_ParameterParser> _parameters;
		readonly _TokenList _tokens;
		/// <summary>
		/// Each PrepareCall or CreateStackSaver paired with the parser of the method it targets.
		/// Its Method is filled in by _CorrectCalls.
		/// </summary>
		readonly List<KeyValuePair<MethodCallBase, _MethodParser>> _preparedCalls = new();
		/// <summary>
		/// Field get or set instructions paired with their field parser. Their Field is filled in
		/// by _CorrectCalls.
		/// </summary>
		readonly List<KeyValuePair<FieldAccessBase, _FieldParser>> _fieldAccesses = new();
		/// <summary>
		/// Property get or set instructions paired with their property parser. Their Property is
		/// filled in by _CorrectCalls.
		/// </summary>
		readonly List<KeyValuePair<PropertyAccessBase, _PropertyParser>> _propertyAccesses = new();
		internal readonly bool _isStatic;
		/// <summary>
		/// New instructions paired with the class to instantiate. Their Class is filled in by
		/// _CorrectCalls.
		/// </summary>
		readonly List<KeyValuePair<New, _ClassParser>> _news = new();
		/// <summary>
		/// Static method named after the finally keyword at the start of the body. It is read by
		/// other parsers in _ParseDisposableUsing's static form and copied to the runtime method in
		/// _CorrectCalls.
		/// </summary>
		_MethodParser? _finalizerMethod;
		/// <summary>
		/// Local of the parameter named this. It is only set for instance methods that were given a
		/// parameter list.
		/// </summary>
		readonly _LocalDefinition? _thisDefinition;
		/// <summary>
		/// Locals by name. User variables use their own name. Temporaries use "." followed by their
		/// slot index. A local's slot index is the dictionary's count at the time it was added.
		/// </summary>
		internal Dictionary<string, _LocalDefinition> _locals = new Dictionary<string, _LocalDefinition>();
		/// <summary>
		/// Runtime method built by _CreatePolarMethod. Other parsers read it in their
		/// _CorrectCalls.
		/// </summary>
		internal PolarMethod _polarMethod;

		/// <summary>
		/// Registers the parameters as the first locals. A duplicate parameter name is a compile
		/// error.
		/// </summary>
		public _MethodParser(_ClassParser classParser, bool isStatic, object? returnType, string name, List<_ParameterParser> parameters, _TokenList tokens)
		{
			_classParser = classParser;
			_namespace = classParser._namespace;
			_globalNamespace = _namespace._globalNamespace;
			_returnType = returnType;
			_name = name;
			_parameters = parameters;
			_tokens = tokens;
			_isStatic = isStatic;

			if (parameters != null)
			{
				// Slots 0 to n-1 belong to the parameters, so LocalCount starts at the parameter
				// count even before any body local exists.
				_instructions.LocalCount = parameters.Count;

				foreach (var parameter in parameters)
				{
					var parameterName = parameter._name;
					if (_locals.ContainsKey(parameterName))
						throw _tokens.CompilerException("Duplicated parameter name: " + parameterName);
					// The index is the current count, so the first parameter gets slot 0, the
					// second slot 1, and so on.
					var local = new _LocalDefinition(parameterName, parameter._parameterType, _locals.Count);
					_locals.Add(parameterName, local);
				}

				// Instance methods must have a parameter named this. Without it the dictionary
				// indexer throws KeyNotFoundException.
				if (!_isStatic)
					_thisDefinition = _locals["this"];
			}
		}

		/// <summary>
		/// Every emission goes through here, so each instruction's position in _instructions stays
		/// its jump index whether or not it is wrapped. Jump objects kept in lists are still
		/// patched after this call because the wrapper holds the same object.
		/// </summary>
		void _AddInstruction(IPolarInstruction instruction, _Token token)
		{
			if(_namespace._isDebugable)
				instruction = new _DebuggableInstruction(instruction, token._characterIndex, token._lineNumber);

			_instructions.Add(instruction);
		}

		/// <summary>
		/// Parses one statement, chosen by its first token. Simple statements consume their closing
		/// semicolon here. Block forms (if, try, using, for, while, braces) end with their own body
		/// instead. Declarations made with var, long, bool, object or string are parsed outside any
		/// _ReduceLocalsOnEnd scope, unlike assignments and calls.
		/// </summary>
		internal void _ParseSingleOrMultipleInstructions()
		{
			_Token token = _tokens.GetNext();

			switch (token._type)
			{
				// A null result local means statement context: a new stacksaver can be declared,
				// or a Call can be made whose result is thrown away.
				case _TokenType.StackSaver:
					_ParseStackSaver(null);
					_ParseSemicolon();
					break;
				case _TokenType.ObjectKeyword:
					_ParseVar(typeof(object));
					_ParseSemicolon();
					break;
				case _TokenType.Long:
					_ParseVar(typeof(long));
					_ParseSemicolon();
					break;
				case _TokenType.Bool:
					_ParseVar(typeof(bool));
					_ParseSemicolon();
					break;
				case _TokenType.Var:
					_ParseVar(null);
					_ParseSemicolon();
					break;
				case _TokenType.StringKeyword:
					_ParseVar(typeof(string));
					_ParseSemicolon();
					break;
				// using parses its own parentheses and body, so no semicolon follows.
				case _TokenType.Using:
					_ParseDisposableUsing();
					break;
				// A statement starting with this is handled like one starting with a local, using
				// the this parameter's slot.
				case _TokenType.This:
					if (_isStatic)
						throw _tokens.CompilerException("\"this\" is not available in static methods.");
					using(_ReduceLocalsOnEnd())
						_ParseLocal_WriteMode(_thisDefinition);
					_ParseSemicolon();
					break;
				case _TokenType.Static:
					// static.Member refers to a static member of the class that owns this method.
					using (_ReduceLocalsOnEnd())
						_ParseStaticCall();
					_ParseSemicolon();
					break;
				// A statement starting with a local name can be an assignment, a compound
				// assignment, ++, -- or a member access.
				case _TokenType.LowerName:
					using(_ReduceLocalsOnEnd())
						_ParseLocal_WriteMode(token);
					_ParseSemicolon();
					break;
				// A statement starting with a type name is either a member access on that type or
				// a declaration of a local of a .NET type.
				case _TokenType.UpperName:
					_ParseTypeName_WriteMode(token);
					_ParseSemicolon();
					break;
				case _TokenType.Return:
					_ParseReturn(token);
					_ParseSemicolon();
					break;
				case _TokenType.Throw:
					_ParseThrow(token);
					_ParseSemicolon();
					break;
				case _TokenType.Continue:
					_ParseContinue();
					_ParseSemicolon();
					break;
				case _TokenType.Break:
					_ParseBreak();
					_ParseSemicolon();
					break;
				case _TokenType.If:
					_ParseIf();
					break;
				case _TokenType.Try:
					_ParseTry(token);
					break;
				case _TokenType.Yield:
					_ParseYield();
					_ParseSemicolon();
					break;
				case _TokenType.Namespace:
					_ParseNamespace_WriteMode();
					_ParseSemicolon();
					break;
				case _TokenType.For:
					using (_ReduceLocalsOnEnd())
						_ParseFor();
					break;
				case _TokenType.While:
					using (_ReduceLocalsOnEnd())
						_ParseWhile();
					break;
				// The opening brace is already consumed. _ParseMultipleInstructions reads up to
				// and including the matching close brace.
				case _TokenType.OpenBlock:
					using (_ReduceLocalsOnEnd())
						_ParseMultipleInstructions();
					break;
				default:
					throw _tokens.CompilerException("Invalid token.");
			}
		}

		/// <summary>
		/// Resolves a type name at the start of a statement. The search goes from the current
		/// namespace out through its parents. In each namespace it checks Polar classes, then .NET
		/// types, then each using namespace in order. The first hit wins, so a name in an inner
		/// namespace hides the same name further out. _ParseNew and _ParseType_ReadMode search in
		/// the same order.
		/// </summary>
		void _ParseTypeName_WriteMode(_Token token)
		{
			var typeName = (string)token._value;

			for (var ns = _namespace; ns != null; ns = ns._parent)
			{
				if (ns._classParsers.GetValueOrDefault(typeName) is { } targetClassParser)
				{
					_Parse_InsideClass_WriteMode(targetClassParser);
					return;
				}
				if (ns._dotNetTypes.GetValueOrDefault(typeName) is { } targetType)
				{
					_Parse_InsideDotNetType_WriteMode(targetType);
					return;
				}

				foreach (var usingNamespace in ns._usings)
				{
					if (usingNamespace._classParsers.GetValueOrDefault(typeName) is { } usingClassParser)
					{
						_Parse_InsideClass_WriteMode(usingClassParser);
						return;
					}
					if (usingNamespace._dotNetTypes.GetValueOrDefault(typeName) is { } usingType)
					{
						_Parse_InsideDotNetType_WriteMode(usingType);
						return;
					}
				}
			}

			throw _tokens.CompilerException("Can't find a type named: " + typeName);
		}

		void _ParseLocal_WriteMode(_Token token)
		{
			var localName = (string)token._value;
			var localDefinition = _GetLocalDefinition(localName);
			_ParseLocal_WriteMode(localDefinition);
		}

		/// <summary>
		/// The thrown value is evaluated into a local, and Throw refers to it only by slot index.
		/// </summary>
		void _ParseThrow(_Token token)
		{
			var exceptionLocal = _ParseExpression_CreateLocalIfNeeded();
			_AddInstruction(new Throw{ExceptionLocalIndex = exceptionLocal._index}, token);
		}

		/// <summary>
		/// In a method with no result, return takes no expression. Otherwise the expression's local
		/// is given the declared return type before ReturnResult reads it.
		/// </summary>
		void _ParseReturn(_Token token)
		{
			if (_returnType == null)
			{
				_AddInstruction(ReturnNoResult.Instance, token);
				return;
			}

			var resultLocal = _ParseExpression_CreateLocalIfNeeded();
			resultLocal.SetType(_returnType);
			_AddInstruction(new ReturnResult{LocalIndex = resultLocal._index}, token);
		}

		/// <summary>
		/// Handles the tokens after a .NET type name in a statement. Either `Type name [= expr]`
		/// declares a local of that type, or `Type.member` reaches a static member. Uppercase
		/// members are looked up with GetMember, and a name with several matches (overloads) is
		/// rejected.
		/// </summary>
		void _Parse_InsideDotNetType_WriteMode(Type type)
		{
			var token = _tokens.GetNext();

			switch (token._type)
			{
				case _TokenType.LowerName:
					{
						var name = (string)token._value;
						var local = _CreateLocal(name, type);
						token = _tokens.GetNext();

						if (token._type != _TokenType.EqualsSet)
						{
							// Without an initializer, the token is put back so the caller's
							// _ParseSemicolon can read it.
							_tokens._position--;
							break;
						}

						_ParseExpression_PutOnLocal(local);
						break;
					}

				case _TokenType.Dot:
					token = _tokens.GetNext();
					switch (token._type)
					{
						case _TokenType.LowerName:
							string fieldName = (string)token._value;
							var fieldInfo = type.GetField(fieldName);
							if (fieldInfo == null)
								throw _tokens.CompilerException("Can't find a field named: " + fieldName);
							_Parse_InsideDotNetStaticField_WriteMode(fieldInfo);
							break;
						case _TokenType.UpperName:
							{
								string memberName = (string)token._value;
								var members = type.GetMember(memberName);
								if (members.Length == 0)
									throw _tokens.CompilerException("Member not found: " + memberName);

								if (members.Length > 1)
									throw _tokens.CompilerException("Overload resolution is not supported yet.");

								var member = members[0];
								switch (member.MemberType)
								{
									case MemberTypes.Method:
										_Parse_InsideDotNetStaticMethod_WriteMode(member);
										break;
									case MemberTypes.Property:
										_Parse_InsideDotNetStaticProperty_WriteMode(member);
										break;
									default:
										throw _tokens.CompilerException($"Unsupported member type: {member.MemberType}. Expecting method or property.");
								}
								break;
							}
						default:
							throw _tokens.CompilerException("Expecting a field name (lowercase beginning), a method name or a property name (uppercase beginning).");
					}
					break;
				default:
					throw _tokens.CompilerException("Expecting dot (.) or a variable name (lowercase).");
			}
		}

		/// <summary>
		/// Static .NET method called as a statement. The argument count must match exactly, and
		/// each argument local is checked against its parameter type. The arguments are evaluated
		/// inside _GetParameterLocals, so their instructions come before PrepareDotNetCall and the
		/// prepare, set and call sequence stays contiguous. Only void methods are accepted here.
		/// </summary>
		void _Parse_InsideDotNetStaticMethod_WriteMode(MemberInfo member)
		{
			var method = (MethodInfo)member;

			if (!method.IsStatic)
				throw _tokens.CompilerException("The method is not static. " + method.Name);

			var token = _tokens.GetNext();
			if (token._type != _TokenType.OpenParenthesis)
				throw _tokens.CompilerException("Expecting parenthesis-opening \"(\".");

			using (_ReduceLocalsOnEnd())
			{
				var parameterLocals = _GetParameterLocals();
				if (parameterLocals.Count != method.GetParameters().Length)
					throw _tokens.CompilerException("Wrong number of arguments!");
				_AddInstruction(new PrepareDotNetCall{Method = method}, token);

				var parameterTypes = method.GetParameterTypes();
				var index = 0;
				foreach (var parameter in parameterLocals)
				{
					parameter.CheckType(parameterTypes[index]);
					// Static methods have no instance slot, so argument n goes into parameter n
					// starting at 0.
					_AddInstruction(new SetParameter{LocalIndex = parameter._index, ParameterIndex = index}, token);
					index++;
				}

				if (method.ReturnType == typeof(void))
					_AddInstruction(CallMethodWithoutResult.Instance, token);
				else
					throw _tokens.CompilerException("Actually, methods with return values are not supported.");
			}
		}

		/// <summary>
		/// Reads comma-separated argument expressions after an already consumed "(" and consumes
		/// the closing ")". "()" gives an empty list. For "(a, 1)", the first pass reads a, puts it
		/// back and parses it. The second pass reads the comma and parses 1. The third reads ")"
		/// and stops, giving two locals.
		/// </summary>
		List<_LocalDefinition> _GetParameterLocals()
		{
			List<_LocalDefinition> locals = new List<_LocalDefinition>();

			var first = true;
			while (true)
			{
				var token = _tokens.GetNext();
				if (token._type == _TokenType.CloseParenthesis)
					break;

				if (first)
				{
					first = false;
					// The first argument has no leading comma, so the token just read is its first
					// token and must be put back.
					_tokens._position--;
				}
				else if (token._type != _TokenType.Comma)
					throw _tokens.CompilerException("Expecting comma (,) or close-parenthesis.");

				var parameter = _ParseExpression_CreateLocalIfNeeded();
				locals.Add(parameter);
			}
			return locals;
		}

		/// <summary>
		/// Returns a local holding the value of the next expression. A bare local name is returned
		/// as that local itself, with no copy and no instruction. Any other expression gets a new
		/// unnamed local and is parsed into it. Callers therefore read from the result; SetType and
		/// CheckType calls on it can change a named variable's type.
		/// </summary>
		_LocalDefinition _ParseExpression_CreateLocalIfNeeded()
		{
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.This:
				case _TokenType.LowerName:
					var definition = _GetLocalDefinition((string)token._value);

					token = _tokens.GetNext();
					switch (token._type)
					{
						case _TokenType.OpenIndexer:
							throw new NotImplementedException();
						case _TokenType.CloseIndexer:
						case _TokenType.Multiply_Here:
						case _TokenType.Divide_Here:
						case _TokenType.Add_Here:
						case _TokenType.Subtract_Here:
						// Tokens that do not continue the expression, including
						// compound-assignment operators, are put back for the caller, and the
						// named local is used as is.
						default:
							_tokens._position--;
							return definition;
						case _TokenType.Dot:
							var callResult = _CreateUnnamedLocal(null);
							// Steps back over both the name and the dot so
							// _ParseExpression_PutOnLocal re-reads `name.` and resolves the member
							// access into the new local.
							_tokens._position -= 2;
							_ParseExpression_PutOnLocal(callResult);
							return callResult;
						case _TokenType.Add:
						case _TokenType.Subtract:
						case _TokenType.Multiply:
						case _TokenType.Divide:
						case _TokenType.BitwiseAnd:
						case _TokenType.BitwiseXor:
						case _TokenType.BitwiseOr:
							// An arithmetic or bitwise operator after a name makes the result a
							// long temporary. The whole expression, including the name, is then
							// re-parsed into it.
							var result = _CreateUnnamedLocal(typeof(long));
							_tokens._position -= 2;
							using (_ReduceLocalsOnEnd())
								_ParseExpression_PutOnLocal(result);
							return result;
					}

				case _TokenType.UpperName:
					// The type name is put back so the expression parser resolves `Type.member`
					// itself.
					_tokens._position--;
					var fieldLocal = _CreateUnnamedLocal(null);
					using (_ReduceLocalsOnEnd())
						_ParseExpression_PutOnLocal(fieldLocal);
					return fieldLocal;

				default:
					var resultLocal = _CreateUnnamedLocal(null);
					_tokens._position--;

					using (_ReduceLocalsOnEnd())
						_ParseExpression_PutOnLocal(resultLocal);
					return resultLocal;
			}
		}

		/// <summary>
		/// Shared lookup that turns a missing name into a compile error.
		/// </summary>
		_LocalDefinition _GetLocalDefinition(string localName)
		{
			var localDefinition = _locals.GetValueOrDefault(localName);
			if (localDefinition == null)
				throw _tokens.CompilerException("Can't find a local named: " + localName);
			return localDefinition;
		}

		/// <summary>
		/// Every use wraps parsing that may create unnamed temporaries. Because it is used in using
		/// statements, the _LocalsReducer is disposed when that parsing ends, even if a compile
		/// error is thrown out of it.
		/// </summary>
		IDisposable _ReduceLocalsOnEnd() => new _LocalsReducer(this);

		/// <summary>
		/// Static .NET property used in a statement. `Type.Prop.X = v` reads the property into a
		/// temporary and sets a member on that value. `Type.Prop = v` needs the value's type to be
		/// a .NET Type assignable to the property type; an untyped or Polar-typed value is
		/// rejected.
		/// </summary>
		void _Parse_InsideDotNetStaticProperty_WriteMode(MemberInfo member)
		{
			var property = (PropertyInfo)member;

			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.Dot:
					//getting a submember from a .net property
					using (_ReduceLocalsOnEnd())
					{
						// The dot is put back because _Parse_InsideDotNetInstance_WriteMode starts
						// by consuming it.
						_tokens._position--;
						var local = _CreateUnnamedLocal(property.PropertyType);
						_AddInstruction(new GetDotNetStaticProperty{Property = property, ResultLocalIndex = local._index}, token);
						_Parse_InsideDotNetInstance_WriteMode(property.PropertyType, local);
					}
					break;

				case _TokenType.EqualsSet:
					using (_ReduceLocalsOnEnd())
					{
						var expression = _ParseExpression_CreateLocalIfNeeded();
						if (!(expression._type is Type expressionType))
							throw _tokens.CompilerException("Invalid type.");

						if (!property.PropertyType.IsAssignableFrom(expressionType))
							throw _tokens.CompilerException("Invalid type.");

						_AddInstruction(new SetDotNetStaticProperty{Property = property, ValueLocalIndex = expression._index}, token);
					}
					break;

				default:
					throw _tokens.CompilerException("At this moment only direct set is supported.");
			}
		}

		/// <summary>
		/// Member of a .NET instance in a statement. Only property assignment is supported; fields
		/// and method calls are rejected.
		/// </summary>
		void _Parse_InsideDotNetInstance_WriteMode(Type type, _LocalDefinition instanceDefinition)
		{
			_ParseDot();
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.LowerName:
					throw new NotImplementedException("Reading of instance dotNet fields is not supported.");
				case _TokenType.UpperName:
					{
						var memberName = (string) token._value;

						token = _tokens.GetNext();
						if (token._type == _TokenType.OpenParenthesis)
							throw new NotImplementedException("Calling instance .Net methods is not supported yet.");

						var property = type.GetProperty(memberName);
						if (property == null)
							throw _tokens.CompilerException("Can't find a property named: " + memberName);

						// The token after the property name is put back so
						// _Parse_InsideDotNetInstanceProperty_WriteMode can check it is "=".
						_tokens._position--;
						_Parse_InsideDotNetInstanceProperty_WriteMode(property, instanceDefinition);
						break;
					}

				default:
					throw _tokens.CompilerException("Expecting a member name.");
			}
		}

		/// <summary>
		/// Only `instance.Prop = value` is accepted. The property must have a setter that is not
		/// static, and SetDotNetProperty reads the instance and the value from their slots.
		/// </summary>
		void _Parse_InsideDotNetInstanceProperty_WriteMode(PropertyInfo property, _LocalDefinition instanceDefinition)
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.EqualsSet)
				throw _tokens.CompilerException("Only direct set is supported.");

			if(!property.CanWrite)
				throw _tokens.CompilerException("This property is not writeable: " + property.Name);

			if(property.GetSetMethod().IsStatic)
				throw _tokens.CompilerException("The property is static: " + property.Name);

			var valueLocal = _ParseExpression_CreateLocalIfNeeded();

			var instruction = new SetDotNetProperty
			{
				Property = property, InstanceLocalIndex = instanceDefinition._index, ValueLocalIndex = valueLocal._index
			};

			_AddInstruction(instruction, token);
		}

		void _Parse_InsideDotNetStaticField_WriteMode(FieldInfo field)
		{
			throw new NotImplementedException("Parsing dotnet fields is not implemented. Maybe in the future. Use methods instead.");
		}

		/// <summary>
		/// `Class.Member` in a statement. Uppercase names are looked up in properties before
		/// methods, so a property hides a method of the same name. Lowercase names are fields. A
		/// method call made this way gets no result local, so its result is thrown away.
		/// </summary>
		void _Parse_InsideClass_WriteMode(_ClassParser classParser)
		{
			_ParseDot();

			var token = _tokens.GetNext();

			switch (token._type)
			{
				case _TokenType.UpperName:
					var name = (string)token._value;
					if (classParser._properties.GetValueOrDefault(name) is { } property)
					{
						_ParseStaticProperty_WriteMode(property);
						break;
					}
					if (classParser._methods.GetValueOrDefault(name) is { } method)
					{
						_ParseStaticMethodCall(method, null);
						break;
					}
					throw _tokens.CompilerException("Can't find a member with the given name: " + name);
				case _TokenType.LowerName:
					var fieldName = (string)token._value;
					if(classParser._fields.GetValueOrDefault(fieldName) is {} field)
					{
						_ParseStaticField_WriteMode(field);
						break;
					}
					throw _tokens.CompilerException("Can't find a member with the given name: " + fieldName);
				default:
					throw _tokens.CompilerException("Static membername expected.");
			}
		}

		/// <summary>
		/// Handles what follows a local at the start of a statement (or in a for step). Compound
		/// operators such as `x += e` emit one instruction with both First and Result set to x. For
		/// example, `x += 2` puts 2 in a temporary and emits Add{First=x, Second=temp, Result=x}.
		/// </summary>
		void _ParseLocal_WriteMode(_LocalDefinition inLocalDefinition)
		{
			var token = _tokens.GetNext();

			switch (token._type)
			{
				// The value is parsed into a fresh temporary before being copied. Writing straight
				// into the target would let `x = y - x` first copy y into x and then compute x -
				// x, giving 0.
				case _TokenType.EqualsSet:
					using (_ReduceLocalsOnEnd())
					{
						var value = _CreateUnnamedLocal(null);
						_ParseExpression_PutOnLocal(value);
						inLocalDefinition.SetType(value._type);
						_AddInstruction(new CopyLocalToLocal { FromLocalIndex = value._index, ToLocalIndex = inLocalDefinition._index }, token);
					}
					break;
				// Member access depends on the local's known type. A local whose type was never
				// set cannot be used with a dot.
				case _TokenType.Dot:
					var type = inLocalDefinition._type;
					if (type == null)
						throw _tokens.CompilerException("Accessing a member is not supported when the type is unknown.");

					if (type is _ClassParser classParser)
					{
						_ParseMemberAccess_WriteMode(classParser, inLocalDefinition);
						break;
					}
					if (type is Type dotNetType)
					{
						_ParseDotNetMemberAccess_WriteMode(dotNetType, inLocalDefinition);
						break;
					}
					throw _tokens.CompilerException("Compiler error in _ParseLocal_WriteMode.");

				// ++ and -- change the slot in place, with no temporary.
				case _TokenType.Increment:
					_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Increment{LocalIndex = inLocalDefinition._index}, token);
					break;
				case _TokenType.Decrement:
					_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Decrement{LocalIndex = inLocalDefinition._index}, token);
					break;
				case _TokenType.BitShiftLeft_Here:
					using (_ReduceLocalsOnEnd())
					{
						var shiftAmount = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.BitShiftLeft
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = shiftAmount._index
						}, token);
					}
					break;
				case _TokenType.BitShiftRight_Here:
					using (_ReduceLocalsOnEnd())
					{
						var shiftAmount = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.BitShiftRight
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = shiftAmount._index
						}, token);
					}
					break;
				case _TokenType.Add_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.Add
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				case _TokenType.Subtract_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Subtract
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				case _TokenType.Multiply_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Multiply
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				case _TokenType.Divide_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Divide
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				case _TokenType.BitwiseAnd_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.BitwiseAnd
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				case _TokenType.BitwiseOr_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.BitwiseOr
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				case _TokenType.BitwiseXor_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.BitwiseXor
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				case _TokenType.Mod_Here:
					using (_ReduceLocalsOnEnd())
					{
						var value = _ParseExpression_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Mod
						{
							FirstLocalIndex = inLocalDefinition._index,
							ResultLocalIndex = inLocalDefinition._index,
							SecondLocalIndex = value._index
						}, token);
					}
					break;
				default:
					throw _tokens.CompilerException("Not implemented.");
			}
		}

		/// <summary>
		/// Member of a .NET instance in a statement. Lowercase names are fields. Uppercase names
		/// are properties first, then methods. Type.GetMethod throws AmbiguousMatchException for an
		/// overloaded name instead of producing a compile error.
		/// </summary>
		void _ParseDotNetMemberAccess_WriteMode(Type dotNetType, _LocalDefinition instanceLocal)
		{
			var token = _tokens.GetNext();

			switch (token._type)
			{
				case _TokenType.LowerName:
					string fieldName = (string)token._value;
					var field = dotNetType.GetField(fieldName);
					if (field == null)
						throw _tokens.CompilerException("Can't find field: " + fieldName);
					_Parse_InsideDotNetField_WriteMode(field, instanceLocal);
					break;
				case _TokenType.UpperName:
					string memberName = (string)token._value;
					var property = dotNetType.GetProperty(memberName);
					if (property != null)
					{
						_Parse_InsideDotNetProperty_WriteMode(property, instanceLocal);
						break;
					}

					var method = dotNetType.GetMethod(memberName);
					if (method != null)
					{
						_Parse_InsideDotNetMethod_WriteMode(method, instanceLocal);
						break;
					}

					throw _tokens.CompilerException("Can't find a property or method named: " + memberName);
				default:
					throw _tokens.CompilerException("Expecting a member name.");
			}
		}

		/// <summary>
		/// Instance field assignment. The instance and the value are passed by slot index to
		/// SetDotNetField.
		/// </summary>
		void _Parse_InsideDotNetField_WriteMode(FieldInfo field, _LocalDefinition instanceLocal)
		{
			if (field.IsStatic)
				throw _tokens.CompilerException("Field is static: " + field.Name);

			var equalsSetToken = _ParseEqualsSet();
			var valueLocal = _ParseExpression_CreateLocalIfNeeded();
			var instruction = new SetDotNetField{Field = field, InstanceLocalIndex = instanceLocal._index, ValueLocalIndex = valueLocal._index};
			_AddInstruction(instruction, equalsSetToken);
		}

		void _Parse_InsideDotNetProperty_WriteMode(PropertyInfo property, _LocalDefinition instanceLocal)
		{
			if (!property.CanWrite)
				throw _tokens.CompilerException("Property does not has a set accessor: " + property.Name);

			if (property.GetSetMethod().IsStatic)
				throw _tokens.CompilerException("Property is static: " + property.Name);

			var token = _ParseEqualsSet();
			var valueLocal = _ParseExpression_CreateLocalIfNeeded();
			var instruction = new SetDotNetProperty{Property = property, InstanceLocalIndex = instanceLocal._index, ValueLocalIndex = valueLocal._index};
			_AddInstruction(instruction, token);
		}

		/// <summary>
		/// Instance .NET method called as a statement. The instance goes into parameter 0 and
		/// argument n into parameter n + 1. Only too many arguments are rejected, argument types
		/// are not checked, and any return value is thrown away.
		/// </summary>
		void _Parse_InsideDotNetMethod_WriteMode(MethodInfo method, _LocalDefinition instanceLocal)
		{
			if (method.IsStatic)
				throw _tokens.CompilerException("Method is static: " + method.Name);

			var token = _ParseOpenParenthesis();

			var parameterLocals = _GetParameterLocals();
			var instruction = new PrepareDotNetCall{Method = method};
			// Arguments are already evaluated by _GetParameterLocals at this point, so their
			// instructions come before the prepare instruction.
			if (parameterLocals.Count > method.GetParameters().Length)
				throw _tokens.CompilerException("Wrong number of arguments.");

			_AddInstruction(instruction, token);

			var instance = new SetParameter{ParameterIndex = 0, LocalIndex = instanceLocal._index};
			_AddInstruction(instance, token);

			int parameterIndex = 1;
			foreach (var parameter in parameterLocals)
			{
				var parameterInstruction = new SetParameter {ParameterIndex = parameterIndex, LocalIndex = parameter._index};
				_AddInstruction(parameterInstruction, token);
				parameterIndex++;
			}

			_AddInstruction(CallMethodWithoutResult.Instance, token);
		}

		/// <summary>
		/// Member of a Polar class instance in a statement. Properties are checked before methods;
		/// lowercase names are fields.
		/// </summary>
		void _ParseMemberAccess_WriteMode(_ClassParser classParser, _LocalDefinition instanceLocal)
		{
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.UpperName:
					var memberName = (string) token._value;
					if (classParser._properties.GetValueOrDefault(memberName) is { } property)
					{
						_Parse_InsideProperty_WriteMode(property, instanceLocal);
						break;
					}

					if (classParser._methods.GetValueOrDefault(memberName) is { } method)
					{
						_Parse_InsideMethod_WriteMode(method, instanceLocal);
						break;
					}

					throw _tokens.CompilerException("Can't find a method or property named: " + memberName);
				case _TokenType.LowerName:
					string fieldName = (string) token._value;
					var field = classParser._fields.GetValueOrDefault(fieldName);
					if (field == null)
						throw _tokens.CompilerException("There is no field named: " + fieldName);
					_ParseField_WriteMode(field, instanceLocal);
					break;
				default:
					throw _tokens.CompilerException("Expecting a member name.");
			}
		}

		/// <summary>
		/// Instance Polar method call, shared by statements and, through
		/// _Parse_InsideMethod_ReadMode, expressions. The instance goes into parameter 0, so
		/// argument n is typed against _parameters[n]. For a target whose parameters are this, a
		/// and b (Count 3), two arguments pass the check and three fail it.
		/// </summary>
		void _Parse_InsideMethod_WriteMode(_MethodParser method, _LocalDefinition instanceLocal, _LocalDefinition? resultLocal = null)
		{
			if (method._isStatic)
				throw _tokens.CompilerException("Method is static: " + method._name);

			if (resultLocal != null && method._returnType == null)
				throw _tokens.CompilerException("The method being invoked does not generates any result values.");

			var token = _ParseOpenParenthesis();

			var parameterLocals = _GetParameterLocals();
			if (parameterLocals.Count >= method._parameters.Count)
				throw _tokens.CompilerException("Too many parameters for the method: " + method._name);

			var prepareInstruction = new PrepareCall();
			// The target's runtime method does not exist yet; _CorrectCalls sets it on this
			// PrepareCall later.
			_preparedCalls.Add(new KeyValuePair<MethodCallBase, _MethodParser>(prepareInstruction, method));
			_AddInstruction(prepareInstruction, token);

			var instance = new SetParameter{ParameterIndex = 0, LocalIndex = instanceLocal._index};
			_AddInstruction(instance, token);

			int parameterIndex = 1;
			foreach (var parameter in parameterLocals)
			{
				// SetType on an argument can give a type to a caller's named variable, because a
				// bare name is passed as itself.
				parameter.SetType(method._parameters[parameterIndex]._parameterType);

				var parameterInstruction = new SetParameter{ParameterIndex = parameterIndex, LocalIndex = parameter._index};
				_AddInstruction(parameterInstruction, token);
				parameterIndex++;
			}

			// No result local means statement context: the call's value, if any, is discarded.
			if (resultLocal == null)
			{
				_AddInstruction(CallMethodWithoutResult.Instance, token);
				return;
			}

			_AddInstruction(new CallMethodWithResult {ResultIndex = resultLocal._index}, token);
		}

		/// <summary>
		/// Instance property assignment. The target property is attached later through
		/// _propertyAccesses.
		/// </summary>
		void _Parse_InsideProperty_WriteMode(_PropertyParser property, _LocalDefinition instanceLocal)
		{
			if (property._isStatic)
				throw _tokens.CompilerException("Property is static: " + property._name);

			var token = _ParseEqualsSet();
			var valueLocal = _ParseExpression_CreateLocalIfNeeded();
			var instruction = new SetProperty{InstanceLocalIndex = instanceLocal._index, ValueLocalIndex = valueLocal._index};
			_propertyAccesses.Add(new KeyValuePair<PropertyAccessBase, _PropertyParser>(instruction, property));
			_AddInstruction(instruction, token);
		}

		/// <summary>
		/// Instance field assignment. The value is parsed inside a _ReduceLocalsOnEnd scope and the
		/// field is attached later through _fieldAccesses.
		/// </summary>
		void _ParseField_WriteMode(_FieldParser field, _LocalDefinition instanceLocal)
		{
			if (field._sealingType == SealingType.Static)
				throw _tokens.CompilerException("Field is static: " + field._name);

			var token = _ParseEqualsSet();

			using(_ReduceLocalsOnEnd())
			{
				var valueLocal = _ParseExpression_CreateLocalIfNeeded();
				var instruction = new SetField{InstanceLocalIndex = instanceLocal._index, ValueLocalIndex = valueLocal._index};
				_AddInstruction(instruction, token);
				_fieldAccesses.Add(new KeyValuePair<FieldAccessBase, _FieldParser>(instruction, field));
			}
		}

		void _ParseSemicolon()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.SemiColon)
				throw _tokens.CompilerException("Semicolon (;) expected.");
		}

		/// <summary>
		/// Called after "{" is consumed. Parses statements until "}", which it consumes, so an
		/// empty block emits nothing.
		/// </summary>
		void _ParseMultipleInstructions()
		{
			while (true)
			{
				var nextToken = _tokens.GetNext();
				if (nextToken._type == _TokenType.CloseBlock)
					break;

				// The peeked token starts the next statement, so it is put back.
				_tokens._position--;
				_ParseSingleOrMultipleInstructions();
			}
		}

		/// <summary>
		/// continue(n) targets the n-th enclosing frame, counting 1 as the innermost. With two
		/// nested loops (Count 2), continue(2) picks index 0, the outer loop. Inside a finally body
		/// the innermost frame is _GotoEndFinally, pushed by _ParseTry.
		/// </summary>
		void _ParseContinue()
		{
			var frameCount = _parseContinueList.Count;
			if (frameCount == 0)
				throw _tokens.CompilerException("continue is not valid here.");

			var amount = _Parse_BreakOrContinue_Amount();
			// The amount is already checked against frameCount here, so the cast to int below
			// cannot overflow.
			if (amount > frameCount)
				throw _tokens.CompilerException("Invalid continue amount.");

			var action = _parseContinueList[(int) (frameCount - amount)];
			action();
		}

		/// <summary>
		/// Same frame selection as _ParseContinue, over the break stack that only loops push.
		/// </summary>
		void _ParseBreak()
		{
			var frameCount = _parseBreakList.Count;
			if (frameCount == 0)
				throw _tokens.CompilerException("break is not valid here.");

			var amount = _Parse_BreakOrContinue_Amount();
			if (amount > frameCount)
				throw _tokens.CompilerException("Invalid break amount.");

			var action = _parseBreakList[(int) (frameCount - amount)];
			action();
		}

		/// <summary>
		/// An optional "(n)" with a positive integer literal. Without parentheses the amount is 1.
		/// For example, break(2) leaves the two innermost loops.
		/// </summary>
		long _Parse_BreakOrContinue_Amount()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.OpenParenthesis)
				_tokens._position--;
			else
			{
				var amountObj = _ParseNumberInt64();
				_ParseCloseParenthesis();

				if (amountObj <= 0)
					throw _tokens.CompilerException("Invalid amount. A positive value is expected.");

				return (int) amountObj;
			}

			return 1;
		}

		long _ParseNumberInt64()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.NumberInt64)
				throw _tokens.CompilerException("Expecting an integer number.");

			return (long) token._value;
		}

		/// <summary>
		/// Statement form `namespace.A.B:Type.member`. It starts at the global namespace, and each
		/// `.Name` goes one inner namespace deeper. `:Type` looks only in the namespace reached,
		/// with no search of parents or usings.
		/// </summary>
		void _ParseNamespace_WriteMode()
		{
			var currentNamespace = _globalNamespace;

			while (true)
			{
				_Token token = _tokens.GetNext();

				switch (token._type)
				{
					case _TokenType.Dot:
						var innerNamespaceName = _ParseSingleUpperName();
						var nextNamespace = currentNamespace._innerNamespaces.GetValueOrDefault(innerNamespaceName);
						if (nextNamespace == null)
							throw _tokens.CompilerException("Can't find a namespace named: " + innerNamespaceName + ". If you want to point to a typename, use colon (:) instead.");
						currentNamespace = nextNamespace;
						continue;
					case _TokenType.Colon:
						var typeName = _ParseSingleUpperName();
						if (currentNamespace._classParsers.GetValueOrDefault(typeName) is { } classParser)
						{
							_Parse_InsideClass_WriteMode(classParser);
							return;
						}
						if (currentNamespace._dotNetTypes.GetValueOrDefault(typeName) is { } type)
						{
							_Parse_InsideDotNetType_WriteMode(type);
							return;
						}
						throw _tokens.CompilerException("Can't find a type named: " + typeName);
					default:
						throw _tokens.CompilerException("Dot (.) or colon (:) expected.");
				}
			}
		}

		/// <summary>
		/// Two forms of using. `using (var d = expr) body` disposes d after the body. `using
		/// (static.M()) body` calls a static method of this class and then runs its finalizer. Both
		/// wrap the body in PushCatchFinally and PopCatchFinally. The handler code sits right after
		/// the pop with no jump over it, so the cleanup runs on normal completion as well as on an
		/// exception, and ends with Rethrow, as _ParseTry does.
		/// </summary>
		void _ParseDisposableUsing()
		{
			using (_ReduceLocalsOnEnd())
			{
				_ParseOpenParenthesis();

				var token = _tokens.GetNext();
				switch (token._type)
				{
					case _TokenType.Var:
						var disposableLocal = _ParseVar(null);
						_ParseCloseParenthesis();

						// The declared local needs a known type so it can be checked against
						// IDisposable and so the null temporary below can share its type.
						if (disposableLocal._type == null)
							throw _tokens.CompilerException("There is no type defined.");

						disposableLocal.CheckType(typeof(IDisposable));
						var tryFinally = new PushCatchFinally();
						_AddInstruction(tryFinally, token);
						_ParseSingleOrMultipleInstructions();
						token = _tokens.GetActual();
						_AddInstruction(PopCatchFinally.Instance, token);

						// The handler starts at the next instruction, which is the null check that
						// follows.
						tryFinally.InstructionIndex = _instructions.Count;
						var typedLocal = _CreateUnnamedLocal(disposableLocal._type);
						var result = _CreateUnnamedLocal(typeof(bool));

						// The local is compared with null, and GotoIfTrue jumps straight to
						// Rethrow when it is null, so Dispose is only called on a non-null value.
						_AddInstruction(new PutValueInLocal {LocalIndex = typedLocal._index, Value = null}, token);
						_AddInstruction(new IsEqual{FirstLocalIndex = disposableLocal._index, SecondLocalIndex = typedLocal._index, ResultLocalIndex = result._index}, token);
						var gotoAfterIf = new GotoIfTrue {LocalIndex = result._index};
						_AddInstruction(gotoAfterIf, token);
						var disposableInstance = new PrepareDotNetCall{Method = ReflectionHelper<IDisposable>.GetMethod(obj => obj.Dispose())};
						_AddInstruction(disposableInstance, token);
						// Dispose is called on the IDisposable method with the local as the
						// instance in parameter 0.
						_AddInstruction(new SetParameter{ParameterIndex = 0, LocalIndex = disposableLocal._index}, token);
						_AddInstruction(CallMethodWithoutResult.Instance, token);
						gotoAfterIf.InstructionIndex = _instructions.Count;
						_AddInstruction(Rethrow.Instance, token);
						break;
					case _TokenType.Static:
						_ParseDot();
						// Only methods of the enclosing class can be used here. The method must be
						// static and must have declared a finalizer with the finally header read
						// by _GenerateInstructions.
						var methodName = _ParseSingleUpperName();
						var method = _classParser._methods.GetValueOrDefault(methodName);
						if (method == null)
							throw _tokens.CompilerException("Can't find a method named: " + methodName);
						if (!method._isStatic)
							throw _tokens.CompilerException("The method is not static: " + methodName);
						var finalizerMethod = method._finalizerMethod;
						if (finalizerMethod == null)
							throw _tokens.CompilerException("The method does not have a finalizer: " + methodName);
						_ParseOpenParenthesis();
						// The first close-parenthesis ends the empty argument list of the call;
						// the second ends the using header.
						_ParseCloseParenthesis();
						_ParseCloseParenthesis();
						var prepareInstruction = new PrepareCall();
						_AddInstruction(prepareInstruction, token);
						_preparedCalls.Add(new KeyValuePair<MethodCallBase, _MethodParser>(prepareInstruction, method));
						_AddInstruction(CallMethodWithoutResult.Instance, token);
						var finalizerTryFinally = new PushCatchFinally();
						_AddInstruction(finalizerTryFinally, token);
						_ParseSingleOrMultipleInstructions();
						token = _tokens.GetActual();
						_AddInstruction(PopCatchFinally.Instance, token);
						finalizerTryFinally.InstructionIndex = _instructions.Count;
						// The handler calls the finalizer method, whose runtime method is attached
						// later in _CorrectCalls like any other prepared call.
						prepareInstruction = new PrepareCall();
						_AddInstruction(prepareInstruction, token);
						_preparedCalls.Add(new KeyValuePair<MethodCallBase, _MethodParser>(prepareInstruction, finalizerMethod));
						_AddInstruction(CallMethodWithoutResult.Instance, token);
						_AddInstruction(Rethrow.Instance, token);
						break;
					default:
						throw _tokens.CompilerException("At this moment, using expression must be started by var keyword (to receive a disposable result) or by static keyword to call a method with a finalizer.");
				}
			}
		}

		/// <summary>
		/// Parses `try body finally body`; there is no catch. A continue inside the finally body
		/// goes through _GotoEndFinally and jumps past this block's Rethrow. Saving the counts and
		/// trimming _catchFinallyContinues back to them means nested try blocks patch only their
		/// own jumps.
		/// </summary>
		void _ParseTry(_Token tryToken)
		{
			var tryCatchFinally = new PushCatchFinally();
			_AddInstruction(tryCatchFinally, tryToken);
			_ParseSingleOrMultipleInstructions();
			var finallyToken = _tokens.GetNext();
			if (finallyToken._type != _TokenType.Finally)
				throw _tokens.CompilerException("Finally expected.");
			_AddInstruction(PopCatchFinally.Instance, finallyToken);
			// The handler starts at the first instruction of the finally body. Normal completion
			// of the try body also falls into it after PopCatchFinally.
			tryCatchFinally.InstructionIndex = _instructions.Count;
			var frameCount = _parseContinueList.Count;
			var continueCount = _catchFinallyContinues.Count;
			// The continue frame is pushed only while the finally body is parsed; a continue in
			// the try body still goes to the enclosing loop.
			_parseContinueList.Add(_GotoEndFinally);
			_ParseSingleOrMultipleInstructions();
			finallyToken = _tokens.GetActual();
			_AddInstruction(Rethrow.Instance, finallyToken);
			_parseContinueList.RemoveAt(frameCount);
			// The target is the instruction after Rethrow, that is, the end of the whole try
			// statement.
			var instructionIndex = _instructions.Count;
			foreach (var instruction in _catchFinallyContinues.Skip(continueCount))
				instruction.InstructionIndex = instructionIndex;
			_catchFinallyContinues.RemoveRange(continueCount, _catchFinallyContinues.Count - continueCount);
		}

		/// <summary>
		/// Jumps emitted by continue statements inside finally bodies that still need a target. It
		/// works as a stack shared by nested try blocks.
		/// </summary>
		readonly List<GotoInstructionBase> _catchFinallyContinues = new List<GotoInstructionBase>();

		/// <summary>
		/// Emits FinishCatchFinally and then a direct jump whose target _ParseTry sets to the end
		/// of the try statement.
		/// </summary>
		void _GotoEndFinally()
		{
			var token = _tokens.GetActual();
			_AddInstruction(FinishCatchFinally.Instance, token);
			var gotoEnd = new GotoDirect();
			_catchFinallyContinues.Add(gotoEnd);
			_AddInstruction(gotoEnd, token);
		}

		/// <summary>
		/// `yield return` takes no value and emits ContinuableReturn.
		/// </summary>
		void _ParseYield()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.Return)
				throw _tokens.CompilerException("return keyword expected.");
			_AddInstruction(ContinuableReturn.Instance, token);
		}

		/// <summary>
		/// A null result local means statement context: `stacksaver name(...)` declares a new
		/// stacksaver, and `stacksaver.Call(local)` calls one and discards the result. In an
		/// expression only the Call form is allowed, and its result goes into the result local.
		/// </summary>
		void _ParseStackSaver(_LocalDefinition? resultLocal)
		{
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.LowerName:
					if (resultLocal != null)
						throw _tokens.CompilerException("A dot is expected in read mode. To declare a new stack-saver, start by the stacksaver keyword.");
					_ParseCreateStackSaver((string)token._value);
					break;
				case _TokenType.Dot:
					_ParseCallStackSaver(resultLocal);
					break;
				default:
					if (resultLocal == null)
						throw _tokens.CompilerException("Expecting a lowername (to create a new stacksaver) or dot (to call one).");
					throw _tokens.CompilerException("A dot is expected.");
			}
		}

		/// <summary>
		/// Parses `.Call(local)`. Call is the only member accepted, and its argument must be a
		/// plain local name.
		/// </summary>
		void _ParseCallStackSaver(_LocalDefinition? resultLocal)
		{
			var callName = _ParseSingleUpperName();
			if (callName != "Call")
				throw _tokens.CompilerException("The only available action on a stacksaver is Call.");
			_ParseOpenParenthesis();
			var localName = _ParseSingleLowerName();
			var localDefinition = _GetLocalDefinition(localName);
			var token = _ParseCloseParenthesis();
			var instruction = new CallStackSaver { StackSaverLocalIndex = localDefinition._index };
			// -1 tells CallStackSaver that there is no result slot.
			if (resultLocal == null)
				instruction.ResultLocalIndex = -1;
			else
				instruction.ResultLocalIndex = resultLocal._index;

			_AddInstruction(instruction, token);
		}

		/// <summary>
		/// Parses `name(static.Method, expr)`. The stacksaver local is created before the
		/// _ReduceLocalsOnEnd scope that holds the argument temporaries. CreateStackSaver is also a
		/// prepared call, so its target method is attached in _CorrectCalls.
		/// </summary>
		_LocalDefinition _ParseCreateStackSaver(string name)
		{
			var local = _CreateLocal(name, typeof(StackSaver));
			_ParseOpenParenthesis();
			var method = _ParseMethodReference();
			_ParseComma();

			_LocalDefinition userParameterLocal;
			_Token closeToken;
			using (_ReduceLocalsOnEnd())
			{
				userParameterLocal = _ParseExpression_CreateLocalIfNeeded();
				closeToken = _ParseCloseParenthesis();

				var instruction = new CreateStackSaver
				{
					ResultLocalIndex = local._index,
					UserParameterLocalIndex = userParameterLocal._index
				};
				_preparedCalls.Add(new KeyValuePair<MethodCallBase, _MethodParser>(instruction, method));
				_AddInstruction(instruction, closeToken);
			}
			return local;
		}

		void _ParseComma()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.Comma)
				throw _tokens.CompilerException("Expecting comma (,).");
		}

		/// <summary>
		/// Only `static.Name` is recognized, naming a static method of the enclosing class.
		/// </summary>
		_MethodParser _ParseMethodReference()
		{
			var token = _tokens.GetNext();

			switch (token._type)
			{
				case _TokenType.Static:
					_ParseDot();
					var methodName = _ParseSingleUpperName();
					var method = _classParser._methods.GetValueOrDefault(methodName);
					if (method == null)
						throw _tokens.CompilerException("Can't find a method named: " + methodName);

					if (!method._isStatic)
						throw _tokens.CompilerException("The method is not static. Method: " + methodName);

					return method;
				default:
					throw new NotImplementedException();
			}
		}

		void _ParseStaticCall() => _Parse_InsideClass_WriteMode(_classParser);

		/// <summary>
		/// Static Polar method call, for both statements (null result) and expressions. Fewer
		/// arguments than declared parameters are accepted. Each argument is checked with CheckType
		/// against the parameter at the same index, starting at 0 because there is no instance
		/// slot.
		/// </summary>
		void _ParseStaticMethodCall(_MethodParser method, _LocalDefinition? resultLocal)
		{
			if (!method._isStatic)
				throw _tokens.CompilerException("The method is not static: " + method._name);

			if (resultLocal != null && method._returnType == null)
				throw _tokens.CompilerException("The method being invoked does not generates any result values.");

			var token = _ParseOpenParenthesis();

			var parameterLocals = _GetParameterLocals();
			// With three declared parameters, up to three arguments pass; four fail.
			if (parameterLocals.Count > method._parameters.Count)
				throw _tokens.CompilerException("Too many parameters for the method: " + method._name);

			var prepareInstruction = new PrepareCall();
			_preparedCalls.Add(new KeyValuePair<MethodCallBase, _MethodParser>(prepareInstruction, method));
			_AddInstruction(prepareInstruction, token);

			var index = 0;
			foreach (var parameter in parameterLocals)
			{
				parameter.CheckType(method._parameters[index]._parameterType);
				_AddInstruction(new SetParameter {LocalIndex = parameter._index, ParameterIndex = index}, token);
				index++;
			}

			if (resultLocal == null)
			{
				_AddInstruction(CallMethodWithoutResult.Instance, token);
				return;
			}

			_AddInstruction(new CallMethodWithResult {ResultIndex = resultLocal._index}, token);
		}

		/// <summary>
		/// Static Polar property assignment. A property without a set method is rejected.
		/// </summary>
		void _ParseStaticProperty_WriteMode(_PropertyParser property)
		{
			if (property._setMethod == null)
				throw _tokens.CompilerException("Property is read-only: " + property._name);
			var token = _ParseEqualsSet();
			using (_ReduceLocalsOnEnd())
			{
				var valueLocal = _ParseExpression_CreateLocalIfNeeded();
				var instruction = new SetStaticProperty {ValueLocalIndex = valueLocal._index};
				_AddInstruction(instruction, token);
				_propertyAccesses.Add(new KeyValuePair<PropertyAccessBase, _PropertyParser>(instruction, property));
			}
		}

		/// <summary>
		/// Static Polar field in a statement. `static.f = v` parses the value into a temporary
		/// typed like the field, then SetStaticField stores it. `static.f.X = v` first reads the
		/// field into a temporary, puts the dot back and handles the rest like a member access on a
		/// local.
		/// </summary>
		void _ParseStaticField_WriteMode(_FieldParser field)
		{
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.EqualsSet:
					using (_ReduceLocalsOnEnd())
					{
						var local = _CreateUnnamedLocal(field._type);
						_ParseExpression_PutOnLocal(local);
						var instruction = new SetStaticField {ValueLocalIndex = local._index};
						_fieldAccesses.Add(new KeyValuePair<FieldAccessBase, _FieldParser>(instruction, field));
						_AddInstruction(instruction, token);
					}
					break;
				case _TokenType.Dot:
					using (_ReduceLocalsOnEnd())
					{
						var local = _CreateUnnamedLocal(field._type);
						var instruction = new GetStaticField {ResultLocalIndex = local._index};
						_fieldAccesses.Add(new KeyValuePair<FieldAccessBase, _FieldParser>(instruction, field));
						_AddInstruction(instruction, token);
						_tokens._position--;
						_ParseLocal_WriteMode(local);
					}
					break;
				default:
					throw _tokens.CompilerException("Equals sign (=) or dot (.) expected.");
			}
		}

		_Token _ParseEqualsSet()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.EqualsSet)
				throw _tokens.CompilerException("Equals sign (=) expected.");
			return token;
		}

		_Token _ParseDot()
		{
			var dotToken = _tokens.GetNext();
			if (dotToken._type != _TokenType.Dot)
				throw _tokens.CompilerException("Dot (.) expected.");
			return dotToken;
		}

		/// <summary>
		/// Parses `if (cond) body [else body]`. The condition jumps into the body as soon as an ||
		/// operand is true, and to the end as soon as an &amp;&amp; operand or the last operand is
		/// false. For `if (a &gt; 1 || b) s`, IsGreater64 fills t, then GotoIfTrue t jumps to s's
		/// start, then GotoIfFalse b jumps past s.
		/// </summary>
		void _ParseIf()
		{
			_ParseOpenParenthesis();

			var gotoEndInstructions = new List<GotoInstructionBase>();
			var gotoInsideIfInstructions = new List<GotoInstructionBase>();
			var conditionLocal = _ParseCondition(gotoEndInstructions, gotoInsideIfInstructions);

			_ParseCloseParenthesis();
			_AddGotoEndIfFalse(conditionLocal, gotoEndInstructions);
			// The jumps from || operands land on the first instruction of the body.
			_ChangeGotos(gotoInsideIfInstructions);

			_ParseSingleOrMultipleInstructions();

			var value = _tokens.GetNext();
			if (value._type != _TokenType.Else)
			{
				// Without else, false conditions jump to just after the body. The peeked token is
				// put back for the next statement.
				_ChangeGotos(gotoEndInstructions);
				_tokens._position--;
				return;
			}

			// With else, the end of the then-branch jumps over the else body, and false conditions
			// land on the else body's first instruction.
			var jumpOverElse = new GotoDirect();
			_AddInstruction(jumpOverElse, value);

			_ChangeGotos(gotoEndInstructions);

			_ParseSingleOrMultipleInstructions();
			jumpOverElse.InstructionIndex = _instructions.Count;
		}

		/// <summary>
		/// Operands are combined left to right with no precedence between &amp;&amp; and ||. Each
		/// operand before an &amp;&amp; gets GotoIfFalse to the end, and each operand before an ||
		/// gets GotoIfTrue into the body. The last operand is returned for the caller to test.
		/// </summary>
		_LocalDefinition _ParseCondition(List<GotoInstructionBase> gotoEndInstructions, List<GotoInstructionBase> gotoInsideIfInstructions)
		{
			var firstBoolean = _ParseBoolean();

			while (true)
			{
				var token = _tokens.GetNext();
				switch (token._type)
				{
					case _TokenType.BinaryAnd:
						_AddGotoEndIfFalse(firstBoolean, gotoEndInstructions);
						firstBoolean = _ParseBoolean();
						continue;
					case _TokenType.BinaryOr:
						_AddGotoInsideIf_IfTrue(firstBoolean, gotoInsideIfInstructions);
						firstBoolean = _ParseBoolean();
						continue;
					default:
						_tokens._position--;
						return firstBoolean;
				}
			}
		}

		void _AddGotoInsideIf_IfTrue(_LocalDefinition localDefinition, List<GotoInstructionBase> gotoInsideIfInstructions)
		{
			var gotoIfTrue = new GotoIfTrue {LocalIndex = localDefinition._index};
			gotoInsideIfInstructions.Add(gotoIfTrue);
			var token = _tokens.GetActual();
			_AddInstruction(gotoIfTrue, token);
		}

		void _AddGotoEndIfFalse(_LocalDefinition localDefinition, List<GotoInstructionBase> gotoEndInstructions)
		{
			var gotoIfFalse = new GotoIfFalse {LocalIndex = localDefinition._index};
			gotoEndInstructions.Add(gotoIfFalse);
			var token = _tokens.GetActual();
			_AddInstruction(gotoIfFalse, token);
		}

		/// <summary>
		/// Sets each jump's target to the index of the next instruction to be emitted.
		/// </summary>
		void _ChangeGotos(List<GotoInstructionBase> gotoEndInstructions)
		{
			var instructionCount = _instructions.Count;
			foreach (var instruction in gotoEndInstructions)
				instruction.InstructionIndex = instructionCount;
		}

		/// <summary>
		/// Parses one comparison into a bool temporary. &gt;, &gt;=, &lt; and &lt;= force both
		/// sides to long with SetType, while == and != put no type on them. With no comparison
		/// operator, the value itself is used and must be bool.
		/// </summary>
		_LocalDefinition _ParseBoolean()
		{
			var leftValue = _ParseExpression_CreateLocalIfNeeded();

			var conditionToken = _tokens.GetNext();
			switch (conditionToken._type)
			{
				case _TokenType.Greater:
				{
					var booleanResult = _CreateUnnamedLocal(typeof(bool));
					var rightValueLocal = _ParseExpression_CreateLocalIfNeeded();
					leftValue.SetType(typeof(long));
					rightValueLocal.SetType(typeof(long));
					var isGreater = new IsGreater64 { FirstLocalIndex = leftValue._index, SecondLocalIndex = rightValueLocal._index, ResultLocalIndex = booleanResult._index };
					_AddInstruction(isGreater, conditionToken);
					return booleanResult;
				}
				case _TokenType.GreaterOrEqual:
				{
					var isGreaterOrEqualLocal = _CreateUnnamedLocal(typeof(bool));
					var rightValueLocal = _ParseExpression_CreateLocalIfNeeded();
					leftValue.SetType(typeof(long));
					rightValueLocal.SetType(typeof(long));
					var isGreaterOrEqual = new IsGreaterOrEqual64 { FirstLocalIndex = leftValue._index, ResultLocalIndex = isGreaterOrEqualLocal._index, SecondLocalIndex = rightValueLocal._index };
					_AddInstruction(isGreaterOrEqual, conditionToken);
					return isGreaterOrEqualLocal;
				}
				case _TokenType.Less:
				{
					var isLessLocal = _CreateUnnamedLocal(typeof(bool));
					var rightValueLocal = _ParseExpression_CreateLocalIfNeeded();
					leftValue.SetType(typeof(long));
					rightValueLocal.SetType(typeof(long));
					var isLessInstruction = new IsLess64 { FirstLocalIndex = leftValue._index, ResultLocalIndex = isLessLocal._index, SecondLocalIndex = rightValueLocal._index };
					_AddInstruction(isLessInstruction, conditionToken);
					return isLessLocal;
				}
				case _TokenType.LessOrEqual:
				{
					var isLessOrEqualLocal = _CreateUnnamedLocal(typeof(bool));
					var rightValueLocal = _ParseExpression_CreateLocalIfNeeded();
					leftValue.SetType(typeof(long));
					rightValueLocal.SetType(typeof(long));
					var isLessOrEqualInstruction = new IsLessOrEqual64 { FirstLocalIndex = leftValue._index, ResultLocalIndex = isLessOrEqualLocal._index, SecondLocalIndex = rightValueLocal._index };
					_AddInstruction(isLessOrEqualInstruction, conditionToken);
					return isLessOrEqualLocal;
				}
				case _TokenType.EqualsComparison:
				{
					var isEqualLocal = _CreateUnnamedLocal(typeof(bool));
					var rightValueLocal = _ParseExpression_CreateLocalIfNeeded();
					var isEqualInstruction = new IsEqual { FirstLocalIndex = leftValue._index, ResultLocalIndex = isEqualLocal._index, SecondLocalIndex = rightValueLocal._index };
					_AddInstruction(isEqualInstruction, conditionToken);
					return isEqualLocal;
				}
				case _TokenType.Different:
				{
					var isDifferentLocal = _CreateUnnamedLocal(typeof(bool));
					var rightValueLocal = _ParseExpression_CreateLocalIfNeeded();
					var isDifferentInstruction = new IsDifferent { FirstLocalIndex = leftValue._index, ResultLocalIndex = isDifferentLocal._index, SecondLocalIndex = rightValueLocal._index };
					_AddInstruction(isDifferentInstruction, conditionToken);
					return isDifferentLocal;
				}
				default:
					_tokens._position--;
					leftValue.SetType(typeof(bool));
					return leftValue;
			}
		}

		_Token _ParseOpenParenthesis()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.OpenParenthesis)
				throw _tokens.CompilerException("Open-parenthesis \"(\" expected.");
			return token;
		}

		/// <summary>
		/// Parses `while (cond) body`. doAgainIndex is taken before the condition, so the back jump
		/// at the end and every continue re-evaluate it. Break jumps are added to
		/// gotoEndInstructions and land after the back jump along with the false-condition exits.
		/// Frames are removed at their saved positions once the body is done.
		/// </summary>
		void _ParseWhile()
		{
			_ParseOpenParenthesis();

			int doAgainIndex = _instructions.Count;
			var gotoEndInstructions = new List<GotoInstructionBase>();
			var gotoInsideIfInstructions = new List<GotoInstructionBase>();

			var conditionLocal = _ParseCondition(gotoEndInstructions, gotoInsideIfInstructions);
			_ParseCloseParenthesis();
			_AddGotoEndIfFalse(conditionLocal, gotoEndInstructions);

			_ChangeGotos(gotoInsideIfInstructions);

			var parseContinueFrameCount = _parseContinueList.Count;
			_parseContinueList.Add(()=>
			{
				var token = _tokens.GetActual();
				_AddInstruction(new GotoDirect { InstructionIndex = doAgainIndex }, token);
			});

			var parseBreakFrameCount = _parseBreakList.Count;
			_parseBreakList.Add(() =>
			{
				var gotoEnd = new GotoDirect();
				gotoEndInstructions.Add(gotoEnd);
				var token = _tokens.GetActual();
				_AddInstruction(gotoEnd, token);
			});

			_ParseSingleOrMultipleInstructions();

			_parseBreakList.RemoveAt(parseBreakFrameCount);
			_parseContinueList.RemoveAt(parseContinueFrameCount);

			var closeToken = _tokens.GetActual();
			_AddInstruction(new GotoDirect {InstructionIndex = doAgainIndex}, closeToken);


			_ChangeGotos(gotoEndInstructions);
		}

		/// <summary>
		/// Parses `for (init; cond; step) body`. The init is parsed as a normal statement, which
		/// consumes its own semicolon. The step tokens are skipped at first and only parsed after
		/// the body, so their instructions follow it. For `for (var i = 0; i &lt; 3; i++) s` the
		/// output is: init, IsLess64, GotoIfFalse end, s, Increment i, GotoDirect to the condition.
		/// </summary>
		void _ParseFor()
		{
			_ParseOpenParenthesis();

			var nextToken = _tokens.GetNext();

			if (nextToken._type != _TokenType.SemiColon)
			{
				_tokens._position--;
				// The init statement is parsed here, so a declaration made in it stays in _locals
				// for the condition, step and body.
				_ParseSingleOrMultipleInstructions();
			}

			var gotoEndInstructions = new List<GotoInstructionBase>();
			var gotoInsideIfInstructions = new List<GotoInstructionBase>();

			var conditionIndex = _instructions.Count;
			var conditionLocal = _ParseCondition(gotoEndInstructions, gotoInsideIfInstructions);

			_ParseSemicolon();

			_AddGotoEndIfFalse(conditionLocal, gotoEndInstructions);

			var positionAfterHeader = _tokens._position;
			//At this moment, we have parsed everything, but now we need to skip the change instructions here.

			var parenthesisLevel = 0;
			var skipping = true;
			// Skips the step by counting nested parentheses until the ")" that closes the header.
			// backupAfterChanges then holds the position just after it.
			while (skipping)
			{
				nextToken = _tokens.GetNext();
				switch (nextToken._type)
				{
					case _TokenType.OpenParenthesis:
						parenthesisLevel++;
						break;
					case _TokenType.CloseParenthesis:
						if (parenthesisLevel > 0)
							parenthesisLevel--;
						else
							skipping = false;
						break;
				}
			}

			var backupAfterChanges = _tokens._position;
			_ChangeGotos(gotoInsideIfInstructions);

			var parseBreakFrameCount = _parseBreakList.Count;
			_parseBreakList.Add(()=>
			{
				var gotoEnd = new GotoDirect();
				gotoEndInstructions.Add(gotoEnd);
				var token = _tokens.GetActual();
				_AddInstruction(gotoEnd, token);
			});

			// One GotoDirect object is created on the first continue and added at every continue
			// site. All of them share a target: the start of the step code.
			GotoDirect? gotoBeforeEndInstruction = null;
			var parseContinueFrameCount = _parseContinueList.Count;
			_parseContinueList.Add(()=>
			{
				if(gotoBeforeEndInstruction == null)
					gotoBeforeEndInstruction = new GotoDirect();

				var token = _tokens.GetActual();
				_AddInstruction(gotoBeforeEndInstruction, token);
			});

			_ParseSingleOrMultipleInstructions();

			_parseContinueList.RemoveAt(parseContinueFrameCount);
			_parseBreakList.RemoveAt(parseBreakFrameCount);

			if (gotoBeforeEndInstruction != null)
				gotoBeforeEndInstruction.InstructionIndex = _instructions.Count;

			var beforeRestore = _tokens._position;
			//Now, we need to parse the changes..
			_tokens._position = positionAfterHeader;

			nextToken = _tokens.GetNext();
			switch (nextToken._type)
			{
				// Only steps starting with this or a local name are parsed. An empty step reads
				// ")" here and passes the position check below.
				case _TokenType.This:
					_ParseLocal_WriteMode(_thisDefinition);
					nextToken = _tokens.GetNext();
					break;
				case _TokenType.LowerName:
					_ParseLocal_WriteMode(nextToken);
					nextToken = _tokens.GetNext();
					break;
			}

			// The step must end exactly at the header's ")". Any leftover token before it is a
			// compile error.
			if (_tokens._position != backupAfterChanges)
				throw _tokens.CompilerException("Expecting close-parenthesis.");

			// Parsing continues after the body, which was already parsed.
			_tokens._position = beforeRestore;

			_AddInstruction(new GotoDirect { InstructionIndex = conditionIndex }, nextToken);
			_ChangeGotos(gotoEndInstructions);
		}

		/// <summary>
		/// Parses `name [= expr]` after a type keyword, or var for a null type. With var, the local
		/// gets its type from SetType calls made while its initializer is parsed. Without "=" no
		/// instruction is emitted.
		/// </summary>
		_LocalDefinition _ParseVar(object? type)
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.LowerName)
				throw _tokens.CompilerException("Expecting a name for the local variable (lowercase beginning).");
			var localName = (string)token._value;
			var local = _CreateLocal(localName, type);
			token = _tokens.GetNext();
			if (token._type == _TokenType.EqualsSet)
				_ParseExpression_PutOnLocal(local);
			else
				_tokens._position--;
			return local;
		}

		/// <summary>
		/// Parses a full expression into result, updating it in place. Additions are handled first
		/// by _ParseSum_PutOnLocal. If *, / or &amp; then follow, they apply to the whole sum so
		/// far. A later +, -, | or ^ resumes the sum with the first item already in place. For `a *
		/// b + c`, the first sum stops at *, b multiplies result, and the resumed sum adds c.
		/// </summary>
		void _ParseExpression_PutOnLocal(_LocalDefinition result)
		{
			_ParseSum_PutOnLocal(result);

			while (true)
			{
				var nextToken = _tokens.GetNext();
				switch (nextToken._type)
				{
					case _TokenType.Multiply:
					{
						var multiplyNext = _ParseSingleItem_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Multiply { FirstLocalIndex = result._index, SecondLocalIndex = multiplyNext._index, ResultLocalIndex = result._index }, nextToken);
						continue;
					}
					case _TokenType.Divide:
					{
						var divideNext = _ParseSingleItem_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Divide { FirstLocalIndex = result._index, SecondLocalIndex = divideNext._index, ResultLocalIndex = result._index }, nextToken);
						continue;
					}
					case _TokenType.BitwiseAnd:
					{
						var andNext = _ParseSingleItem_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.BitwiseAnd { FirstLocalIndex = result._index, SecondLocalIndex = andNext._index, ResultLocalIndex = result._index }, nextToken);
						continue;
					}
					case _TokenType.Add:
					case _TokenType.Subtract:
					case _TokenType.BitwiseOr:
					case _TokenType.BitwiseXor:
						_tokens._position--;
						_ParseSum_PutOnLocal(result, true);
						return;
				}

				_tokens._position--;
				return;
			}
		}

		/// <summary>
		/// Puts the first item into resultLocal, unless it is already there, then applies each +,
		/// -, | or ^ in place. Each right-hand term is a product parsed by
		/// _ParseTerm_CreateLocalIfNeeded, so `a + b * c` adds b*c to a. An expression that starts
		/// with new is parsed on its own, with no operators after it.
		/// </summary>
		void _ParseSum_PutOnLocal(_LocalDefinition resultLocal, bool isFirstItemParsed = false)
		{
			var token = _tokens.GetNext();
			if (token._type == _TokenType.New)
			{
				_ParseNew(resultLocal);
				return;
			}

			_tokens._position--;
			if (!isFirstItemParsed)
				_ParseSingleItem_PutOnLocal(resultLocal);

			while (true)
			{
				var nextToken = _tokens.GetNext();
				switch (nextToken._type)
				{
					case _TokenType.Add:
					{
						var otherLocal = _ParseTerm_CreateLocalIfNeeded();
						// Right-hand operands are forced to long. A named variable used as an
						// operand gets its type set this way.
						otherLocal.SetType(typeof(long));
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Add { FirstLocalIndex = resultLocal._index, SecondLocalIndex = otherLocal._index, ResultLocalIndex = resultLocal._index }, nextToken);
						continue;
					}
					case _TokenType.Subtract:
					{
						var otherLocal = _ParseTerm_CreateLocalIfNeeded();
						otherLocal.SetType(typeof(long));
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Subtract { FirstLocalIndex = resultLocal._index, SecondLocalIndex = otherLocal._index, ResultLocalIndex = resultLocal._index }, nextToken);
						continue;
					}
					case _TokenType.BitwiseOr:
					{
						var orNext = _ParseTerm_CreateLocalIfNeeded();
						orNext.SetType(typeof(long));
						_AddInstruction(new Virtualization.Instructions.Math.BitwiseOr { FirstLocalIndex = resultLocal._index, SecondLocalIndex = orNext._index, ResultLocalIndex = resultLocal._index }, nextToken);
						continue;
					}
					case _TokenType.BitwiseXor:
					{
						var xorNext = _ParseTerm_CreateLocalIfNeeded();
						xorNext.SetType(typeof(long));
						_AddInstruction(new Virtualization.Instructions.Math.BitwiseXor { FirstLocalIndex = resultLocal._index, SecondLocalIndex = xorNext._index, ResultLocalIndex = resultLocal._index }, nextToken);
						continue;
					}
				}

				_tokens._position--;
				return;
			}
		}

		/// <summary>
		/// Temporaries have names starting with "." and can be changed in place. A named variable
		/// is copied first so that an in-place multiply does not overwrite it. For the term `x *
		/// 2`, x is copied to a temporary, and Multiply writes into that temporary.
		/// </summary>
		_LocalDefinition _CreateCopyIfNeeded(_LocalDefinition source)
		{
			if (source._name[0] == '.')
				return source;

			var copy = _CreateUnnamedLocal(source._type);
			var token = _tokens.GetActual();
			_AddInstruction(new CopyLocalToLocal { FromLocalIndex = source._index, ToLocalIndex = copy._index }, token);
			return copy;
		}

		/// <summary>
		/// Parses a chain of *, / and &amp; operands. The running value is moved to a temporary
		/// before the first in-place operation.
		/// </summary>
		_LocalDefinition _ParseTerm_CreateLocalIfNeeded()
		{
			var localDefinition = _ParseSingleItem_CreateLocalIfNeeded();

			while (true)
			{
				var nextToken = _tokens.GetNext();
				switch (nextToken._type)
				{
					case _TokenType.Multiply:
					{
						localDefinition = _CreateCopyIfNeeded(localDefinition);
						var nextLocal = _ParseSingleItem_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Multiply { FirstLocalIndex = localDefinition._index, SecondLocalIndex = nextLocal._index, ResultLocalIndex = localDefinition._index }, nextToken);
						continue;
					}
					case _TokenType.Divide:
					{
						localDefinition = _CreateCopyIfNeeded(localDefinition);
						var nextLocal = _ParseSingleItem_CreateLocalIfNeeded();
						_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Divide { FirstLocalIndex = localDefinition._index, SecondLocalIndex = nextLocal._index, ResultLocalIndex = localDefinition._index }, nextToken);
						continue;
					}
					case _TokenType.BitwiseAnd:
					{
						localDefinition = _CreateCopyIfNeeded(localDefinition);
						var nextLocal = _ParseSingleItem_CreateLocalIfNeeded();
						_AddInstruction(new Virtualization.Instructions.Math.BitwiseAnd { FirstLocalIndex = localDefinition._index, SecondLocalIndex = nextLocal._index, ResultLocalIndex = localDefinition._index }, nextToken);
						continue;
					}
				}

				_tokens._position--;
				return localDefinition;
			}
		}

		/// <summary>
		/// Parses one operand and returns its local. Literals and compound items get a new
		/// temporary, while a bare local name is returned itself. Unary minus is only accepted
		/// before an integer literal and is applied at compile time, so -5 stores the value -5
		/// directly.
		/// </summary>
		_LocalDefinition _ParseSingleItem_CreateLocalIfNeeded()
		{
			var valueToken = _tokens.GetNext();
			switch (valueToken._type)
			{
				case _TokenType.Cast:
				{
					var castResult = _CreateUnnamedLocal(null);
					_ParseCast(castResult);
					return castResult;
				}
				case _TokenType.ActualException:
				{
					var exceptionLocal = _CreateUnnamedLocal(typeof(Exception));
					_AddInstruction(new PutActualExceptionInLocal {LocalIndex = exceptionLocal._index}, valueToken);
					return exceptionLocal;
				}
				case _TokenType.UpperName:
				{
					var result = _CreateUnnamedLocal(null);
					var firstName = (string) valueToken._value;
					_ParseType_ReadMode(firstName, result);
					return result;
				}
				case _TokenType.New:
				{
					var resultSingleItemAtCreate = _CreateUnnamedLocal(null);
					_ParseNew(resultSingleItemAtCreate);
					return resultSingleItemAtCreate;
				}
				case _TokenType.Static:
				{
					var staticResult = _CreateUnnamedLocal(null);
					_ParseStatic_ReadMode(staticResult);
					return staticResult;
				}
				case _TokenType.Namespace:
				{
					var namespaceResult = _CreateUnnamedLocal(null);
					_ParseNamespace_ReadMode(namespaceResult);
					return namespaceResult;
				}
				case _TokenType.Null:
				{
					var nullLocal = _CreateUnnamedLocal(typeof(object));
					_AddInstruction(new PutValueInLocal {LocalIndex = nullLocal._index, Value = null}, valueToken);
					return nullLocal;
				}
				case _TokenType.True:
				{
					var trueLocal = _CreateUnnamedLocal(typeof(bool));
					_AddInstruction(new PutValueInLocal {LocalIndex = trueLocal._index, Value = BoxedTrueAndFalse.BoxedTrue}, valueToken);
					return trueLocal;
				}
				case _TokenType.False:
				{
					var falseLocal = _CreateUnnamedLocal(typeof(bool));
					_AddInstruction(new PutValueInLocal {LocalIndex = falseLocal._index, Value = BoxedTrueAndFalse.BoxedFalse}, valueToken);
					return falseLocal;
				}
				case _TokenType.OpenParenthesis:
				{
					var resultLocal = _ParseExpression_CreateLocalIfNeeded();
					_ParseCloseParenthesis();
					return resultLocal;
				}
				case _TokenType.Subtract:
				{
					valueToken = _tokens.GetNext();
					if (valueToken._type != _TokenType.NumberInt64)
						throw _tokens.CompilerException("Expecting a long value.");
					var minus = _CreateUnnamedLocal(typeof(long));
					var value = (long) valueToken._value;
					_AddInstruction(new PutValueInLocal {LocalIndex = minus._index, Value = -value}, valueToken);
					return minus;
				}
				case _TokenType.NumberInt64:
				case _TokenType.NumberDouble:
				case _TokenType.Char:
				case _TokenType.StringInstance:
				{
					// The local's type is the CLR type of the token's value.
					var local = _CreateUnnamedLocal(valueToken._value.GetType());
					_AddInstruction(new PutValueInLocal {LocalIndex = local._index, Value = valueToken._value}, valueToken);
					return local;
				}
				case _TokenType.Not:
				{
					// The operand is parsed into the temporary, then Not changes that slot in
					// place.
					var localNot = _CreateUnnamedLocal(null);
					_ParseSingleItem_PutOnLocal(localNot);
					_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Not { LocalIndex = localNot._index }, valueToken);
					return localNot;
				}
				case _TokenType.This:
				case _TokenType.LowerName:
				{
					var name = (string) valueToken._value;
					var definition = _locals.GetValueOrDefault(name);
					if (definition == null)
						throw _tokens.CompilerException("Can't find a local named: " + name);

					valueToken = _tokens.GetNext();
					if (valueToken._type != _TokenType.Dot)
					{
						_tokens._position--;
						return definition;
					}

					var result = _CreateUnnamedLocal(null);
					// Steps back over the name and the dot so _ParseSingleItem_PutOnLocal resolves
					// the member read into the temporary.
					_tokens._position -= 2;
					_ParseSingleItem_PutOnLocal(result);
					return result;
				}
				default:
					throw _tokens.CompilerException("Invalid token.");
			}
		}

		/// <summary>
		/// Parses `cast expr as Type` or `cast expr to Type`, emitting DotNetCastAs or
		/// DotNetCastTo. The result local is checked against the target type. The target type is
		/// read with _namespace._GetType and used as a .NET Type.
		/// </summary>
		void _ParseCast(_LocalDefinition resultLocal)
		{
			var valueToCast = _ParseExpression_CreateLocalIfNeeded();
			var operation = _ParseSingleLowerName();
			object type;
			switch (operation)
			{
				case "as":
					// The token at the current position, read before _GetType advances, is the
					// first token of the type name; it is used for the debug position.
					var asToken = _tokens._tokens[_tokens._position];
					type = _namespace._GetType(_tokens, false);
					resultLocal.CheckType(type);
					_AddInstruction(new DotNetCastAs {FromLocalIndex = valueToCast._index, Type = (Type)type, ResultLocalIndex = resultLocal._index}, asToken);
					break;
				case "to":
					var toToken = _tokens._tokens[_tokens._position];
					type = _namespace._GetType(_tokens, false);
					resultLocal.CheckType(type);
					_AddInstruction(new DotNetCastTo {FromLocalIndex = valueToCast._index, Type = (Type)type, ResultLocalIndex = resultLocal._index}, toToken);
					break;
				default:
					throw _tokens.CompilerException("\"as\" or \"to\" expected.");
			}
		}

		/// <summary>
		/// Parses one operand straight into a given local and sets that local's type for literals.
		/// A parenthesized expression is parsed directly into resultLocal inside its own
		/// _ReduceLocalsOnEnd scope.
		/// </summary>
		void _ParseSingleItem_PutOnLocal(_LocalDefinition resultLocal)
		{
			var nextToken = _tokens.GetNext();
			switch (nextToken._type)
			{
				case _TokenType.Cast:
					_ParseCast(resultLocal);
					break;
				case _TokenType.True:
					resultLocal.SetType(typeof(bool));
					_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = BoxedTrueAndFalse.BoxedTrue }, nextToken);
					break;
				case _TokenType.False:
					resultLocal.SetType(typeof(bool));
					_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = BoxedTrueAndFalse.BoxedFalse }, nextToken);
					break;
				case _TokenType.StackSaver:
					_ParseStackSaver(resultLocal);
					break;
				case _TokenType.Namespace:
					_ParseNamespace_ReadMode(resultLocal);
					break;
				case _TokenType.Null:
					resultLocal.SetType(typeof(object));
					_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = null }, nextToken);
					break;
				case _TokenType.New:
					_ParseNew(resultLocal);
					break;
				case _TokenType.OpenParenthesis:
					using (_ReduceLocalsOnEnd())
						_ParseExpression_PutOnLocal(resultLocal);
					_ParseCloseParenthesis();
					break;
				case _TokenType.ActualException:
					resultLocal.SetType(typeof(Exception));
					_AddInstruction(new PutActualExceptionInLocal { LocalIndex = resultLocal._index }, nextToken);
					break;
				case _TokenType.StringInstance:
					resultLocal.SetType(typeof(string));
					_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = nextToken._value }, nextToken);
					break;
				case _TokenType.Subtract:
					nextToken = _tokens.GetNext();
					if (nextToken._type != _TokenType.NumberInt64)
						throw _tokens.CompilerException("Expecting a long value.");
					resultLocal.SetType(typeof(long));
					var number = (long) nextToken._value;
					_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = -number }, nextToken);
					break;
				case _TokenType.NumberInt64:
					{
						resultLocal.SetType(typeof(long));
						_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = nextToken._value }, nextToken);
					}
					break;
				case _TokenType.NumberDouble:
					{
						resultLocal.SetType(typeof(double));
						_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = nextToken._value }, nextToken);
					}
					break;
				case _TokenType.Char:
					{
						resultLocal.SetType(typeof(char));
						_AddInstruction(new PutValueInLocal { LocalIndex = resultLocal._index, Value = nextToken._value }, nextToken);
					}
					break;
				case _TokenType.Not:
					_ParseSingleItem_PutOnLocal(resultLocal);
					_AddInstruction(new Jalmevia.Polar.Virtualization.Instructions.Math.Not { LocalIndex = resultLocal._index }, nextToken);
					break;
				case _TokenType.This:
					if (_isStatic)
						throw _tokens.CompilerException("\"this\" is not available in static methods.");
					_ParseLocal_ReadMode(resultLocal, _thisDefinition);
					break;
				case _TokenType.LowerName:
					var name = (string)nextToken._value;
					var localDefinition = _GetLocalDefinition(name);
					_ParseLocal_ReadMode(resultLocal, localDefinition);
					break;
				case _TokenType.UpperName:
					string upperNameValue = (string) nextToken._value;
					_ParseType_ReadMode(upperNameValue, resultLocal);
					break;
				case _TokenType.Static:
					_ParseStatic_ReadMode(resultLocal);
					break;
				default:
					throw _tokens.CompilerException("Invalid token.");
			}
		}

		/// <summary>
		/// Parses what follows new. `new Name()` looks up the type in the same order as
		/// _ParseTypeName_WriteMode and gives it to resultLocal. `new(args)` takes the type
		/// resultLocal already has and fails when it has none. Polar classes take no constructor
		/// arguments: _ParseNewPolarType expects ")" at once.
		/// </summary>
		void _ParseNew(_LocalDefinition resultLocal)
		{
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.UpperName:
					string name = (string)token._value;
					for (var currentNamespace = _namespace; currentNamespace != null; currentNamespace = currentNamespace._parent)
					{
						var classParser = currentNamespace._classParsers.GetValueOrDefault(name);
						if (classParser != null)
						{
							_ParseOpenParenthesis();
							resultLocal.SetType(classParser);
							_ParseNewPolarType(resultLocal, classParser);
							return;
						}

						var dotNetType = currentNamespace._dotNetTypes.GetValueOrDefault(name);
						if (dotNetType != null)
						{
							_ParseOpenParenthesis();
							resultLocal.SetType(dotNetType);
							_ParseNewDotNetType(resultLocal, dotNetType);
							return;
						}

						foreach (var usingNamespace in currentNamespace._usings)
						{
							var usingClassParser = usingNamespace._classParsers.GetValueOrDefault(name);
							if (usingClassParser != null)
							{
								_ParseOpenParenthesis();
								resultLocal.SetType(usingClassParser);
								_ParseNewPolarType(resultLocal, usingClassParser);
								return;
							}

							var usingDotNetType = usingNamespace._dotNetTypes.GetValueOrDefault(name);
							if (usingDotNetType != null)
							{
								_ParseOpenParenthesis();
								resultLocal.SetType(usingDotNetType);
								_ParseNewDotNetType(resultLocal, usingDotNetType);
								return;
							}
						}
					}

					throw _tokens.CompilerException("Can't find a type named: " + name);
				case _TokenType.Namespace:
					throw new NotImplementedException();
				case _TokenType.OpenParenthesis:
					var typeObj = resultLocal._type;
					if (typeObj == null)
						throw _tokens.CompilerException("There is not a expected type at this moment, so it is impossible to complete the new call.");

					if (typeObj is Type type)
					{
						_ParseNewDotNetType(resultLocal, type);
						break;
					}

					if (typeObj is _ClassParser polarType)
					{
						_ParseNewPolarType(resultLocal, polarType);
						break;
					}

					throw _tokens.CompilerException("Unknown type. ParseNew is bugged.");

				default:
					throw _tokens.CompilerException("Expecting a typename, or namespace keyword followed by a full type name.");
			}
		}

		/// <summary>
		/// The class's runtime object does not exist yet; _CorrectCalls sets it on this New
		/// instruction later.
		/// </summary>
		void _ParseNewPolarType(_LocalDefinition resultLocal, _ClassParser classParser)
		{
			var closeParenthesis = _ParseCloseParenthesis();
			var instruction = new New {ResultLocalIndex = resultLocal._index};
			_news.Add(new KeyValuePair<New, _ClassParser>(instruction, classParser));
			_AddInstruction(instruction, closeParenthesis);
		}

		/// <summary>
		/// Picks the first constructor in the array from GetConstructors whose parameter count
		/// matches the argument count. Argument types are not compared, so with two constructors of
		/// the same count the array order decides. The arguments are evaluated before
		/// PrepareDotNetNew.
		/// </summary>
		void _ParseNewDotNetType(_LocalDefinition resultLocal, Type type)
		{
			var parameterLocals = _GetParameterLocals();
			var count = parameterLocals.Count;

			foreach (var constructor in type.GetConstructors())
			{
				var parameters = constructor.GetParameters();
				if (parameters.Length != count)
					continue;

				var token = _tokens.GetActual();
				var instruction = new PrepareDotNetNew {Constructor = constructor};
				_AddInstruction(instruction, token);

				var index = 0;
				foreach (var p in parameterLocals)
				{
					var parameter = new SetParameter {ParameterIndex = index, LocalIndex = p._index};
					_AddInstruction(parameter, token);
					index++;
				}

				_AddInstruction(new DotNetNew {ResultIndex = resultLocal._index}, token);
				return;
			}

			throw _tokens.CompilerException("Can't find a constructor with the given number of arguments: " + count);
		}

		/// <summary>
		/// Resolves a type name inside an expression, in the same lookup order as
		/// _ParseTypeName_WriteMode, and then reads a static member into resultLocal.
		/// </summary>
		void _ParseType_ReadMode(string name, _LocalDefinition resultLocal)
		{
			for (var currentNamespace = _namespace; currentNamespace != null; currentNamespace = currentNamespace._parent)
			{
				var foundClassParser = currentNamespace._classParsers.GetValueOrDefault(name);
				if (foundClassParser != null)
				{
					_Parse_InsideClass_ReadMode(foundClassParser, resultLocal);
					return;
				}

				var foundDotNetType = currentNamespace._dotNetTypes.GetValueOrDefault(name);
				if (foundDotNetType != null)
				{
					_Parse_InsideDotNetType_ReadMode(foundDotNetType, resultLocal);
					return;
				}

				foreach (var currentNamespaceUsing in currentNamespace._usings)
				{
					foundClassParser = currentNamespaceUsing._classParsers.GetValueOrDefault(name);
					if (foundClassParser != null)
					{
						_Parse_InsideClass_ReadMode(foundClassParser, resultLocal);
						return;
					}

					foundDotNetType = currentNamespaceUsing._dotNetTypes.GetValueOrDefault(name);
					if (foundDotNetType != null)
					{
						_Parse_InsideDotNetType_ReadMode(foundDotNetType, resultLocal);
						return;
					}
				}
			}

			throw _tokens.CompilerException("Can't find a type named: " + name);
		}

		/// <summary>
		/// Static member of a .NET type in an expression. After an uppercase name, "(" means a
		/// method call (already consumed for _GetParameterLocals). Otherwise the name must be a
		/// readable property. Lowercase names are fields.
		/// </summary>
		void _Parse_InsideDotNetType_ReadMode(Type type, _LocalDefinition resultLocal)
		{
			_ParseDot();
			var token = _tokens.GetNext();

			switch (token._type)
			{
				case _TokenType.UpperName:
				{
					string memberName = (string) token._value;

					token = _tokens.GetNext();
					if (token._type == _TokenType.OpenParenthesis)
					{
						var method = type.GetMethod(memberName);
						if (method == null)
							throw _tokens.CompilerException("Can't find a method named: " + memberName);

						_Parse_InsideDotNetStaticMethod_ReadMode(method, resultLocal);
						break;
					}
					else
						_tokens._position--;

					var property = type.GetProperty(memberName);
					if (property == null)
						throw _tokens.CompilerException("Can't find a property named: " + memberName);

					if (!property.CanRead)
						throw _tokens.CompilerException("The property can't be read: " + memberName);

					_Parse_InsideDotNetStaticProperty_ReadMode(property, resultLocal);
					break;
				}
				case _TokenType.LowerName:
				{
					string fieldName = (string) token._value;

					var field = type.GetField(fieldName);
					if (field == null)
						throw _tokens.CompilerException("Can't find a field named: " + fieldName);

					_Parse_InsideDotNetStaticField_ReadMode(field, resultLocal);
					break;
				}
				default:
					throw _tokens.CompilerException("Expecting a member name.");
			}
		}

		void _Parse_InsideDotNetStaticField_ReadMode(FieldInfo field, _LocalDefinition resultLocal)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// When another dot follows, the property value goes into a temporary typed like the
		/// property and the member chain continues from it. Otherwise it is read straight into
		/// resultLocal.
		/// </summary>
		void _Parse_InsideDotNetStaticProperty_ReadMode(PropertyInfo property, _LocalDefinition resultLocal)
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.Dot)
			{
				_AddInstruction(new GetDotNetStaticProperty {Property = property, ResultLocalIndex = resultLocal._index}, token);
				_tokens._position--;
				return;
			}

			using (_ReduceLocalsOnEnd())
			{
				var local = _CreateUnnamedLocal(property.PropertyType);
				_AddInstruction(new GetDotNetStaticProperty {Property = property, ResultLocalIndex = local._index}, token);
				_Parse_InsideDotNetInstance_ReadMode(property.PropertyType, local, resultLocal);
			}
		}

		/// <summary>
		/// Static .NET method used as a value. It must be non-void. An untyped result local takes
		/// the method's return type; a typed one must be a .NET Type assignable from it. The
		/// argument count must match exactly; argument types are not checked.
		/// </summary>
		void _Parse_InsideDotNetStaticMethod_ReadMode(MethodInfo method, _LocalDefinition resultLocal)
		{
			if (method.ReturnType == typeof(void))
				throw _tokens.CompilerException("The method being invoked does not return any value: " + method.Name);

			if (!method.IsStatic)
				throw _tokens.CompilerException("The method is not static: " + method.Name);

			if (resultLocal._type == null)
				resultLocal._type = method.ReturnType;
			else if (!(resultLocal._type is Type resultType) || !resultType.IsAssignableFrom(method.ReturnType))
				throw _tokens.CompilerException("Incompatible return type.");

			var parameterLocals = _GetParameterLocals();
			var parameters = method.GetParameters();
			var count = parameterLocals.Count;
			if (count != parameters.Length)
				throw _tokens.CompilerException("Wrong number of arguments in call to: " + method.Name);

			var token = _tokens.GetActual();
			var prepare = new PrepareDotNetCall {Method = method};
			_AddInstruction(prepare, token);

			var index = 0;
			foreach (var parameter in parameterLocals)
			{
				_AddInstruction(new SetParameter {ParameterIndex = index, LocalIndex = parameter._index}, token);
				index++;
			}

			_AddInstruction(new CallMethodWithResult {ResultIndex = resultLocal._index}, token);
		}

		/// <summary>
		/// Expression form of `namespace.A.B:Type.member`, with the same lookup rules as
		/// _ParseNamespace_WriteMode.
		/// </summary>
		void _ParseNamespace_ReadMode(_LocalDefinition resultLocal)
		{
			var currentNamespace = _globalNamespace;

			while (true)
			{
				_Token token = _tokens.GetNext();

				switch (token._type)
				{
					case _TokenType.Dot:
						var innerNamespaceName = _ParseSingleUpperName();
						var next = currentNamespace._innerNamespaces.GetValueOrDefault(innerNamespaceName);
						if (next == null)
							throw _tokens.CompilerException("Can't find a namespace named: " + innerNamespaceName + ". If you want to point to a typename, use colon (:) instead.");

						currentNamespace = next;
						continue;
					case _TokenType.Colon:
						var typeName = _ParseSingleUpperName();

						var classParser = currentNamespace._classParsers.GetValueOrDefault(typeName);
						if (classParser != null)
						{
							_Parse_InsideClass_ReadMode(classParser, resultLocal);
							return;
						}

						var dotNetType = currentNamespace._dotNetTypes.GetValueOrDefault(typeName);
						if (dotNetType != null)
						{
							_Parse_InsideDotNetType_ReadMode(dotNetType, resultLocal);
							return;
						}
						throw _tokens.CompilerException("Can't find a type named: " + typeName);
					default:
						throw _tokens.CompilerException("Dot (.) or colon (:) expected.");
				}
			}
		}

		/// <summary>
		/// Static member of a Polar class in an expression. Properties are checked before methods,
		/// and a method call writes its result into resultLocal.
		/// </summary>
		void _Parse_InsideClass_ReadMode(_ClassParser classParser, _LocalDefinition resultLocal)
		{
			_ParseDot();
			var token = _tokens.GetNext();

			switch (token._type)
			{
				case _TokenType.UpperName:
					string memberName = (string) token._value;
					var property = classParser._properties.GetValueOrDefault(memberName);
					if (property != null)
					{
						_ParseStaticProperty_ReadMode(property, resultLocal);
						break;
					}

					var method = classParser._methods.GetValueOrDefault(memberName);
					if (method != null)
					{
						_ParseStaticMethodCall(method, resultLocal);
						break;
					}
					throw _tokens.CompilerException("Can't find a property or method named: " + memberName);
				case _TokenType.LowerName:
					string fieldName = (string) token._value;
					var field = classParser._fields.GetValueOrDefault(fieldName);
					if (field == null)
						throw _tokens.CompilerException("Can't find a field named: " + fieldName);

					_ParseStaticField_ReadMode(field, resultLocal);
					break;
				default:
					throw _tokens.CompilerException("Expecting a name.");
			}
		}

		void _ParseStatic_ReadMode(_LocalDefinition resultLocal) => _Parse_InsideClass_ReadMode(_classParser, resultLocal);

		/// <summary>
		/// Types the result local with the property's return type. The runtime property is attached
		/// later through _propertyAccesses.
		/// </summary>
		void _ParseStaticProperty_ReadMode(_PropertyParser property, _LocalDefinition resultLocal)
		{
			resultLocal.SetType(property._returnType);
			var instruction = new GetStaticProperty {ResultLocalIndex = resultLocal._index};
			_propertyAccesses.Add(new KeyValuePair<PropertyAccessBase, _PropertyParser>(instruction, property));
			var token = _tokens.GetActual();
			_AddInstruction(instruction, token);
		}

		/// <summary>
		/// Types the result local with the field's type. The runtime field is attached later
		/// through _fieldAccesses.
		/// </summary>
		void _ParseStaticField_ReadMode(_FieldParser field, _LocalDefinition resultLocal)
		{
			resultLocal.SetType(field._type);
			var instruction = new GetStaticField {ResultLocalIndex = resultLocal._index};
			_fieldAccesses.Add(new KeyValuePair<FieldAccessBase, _FieldParser>(instruction, field));
			var token = _tokens.GetActual();
			_AddInstruction(instruction, token);
		}

		string _ParseSingleLowerName()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.LowerName)
				throw _tokens.CompilerException("Expecting a name (lowercase beginning).");
			return (string) token._value;
		}

		string _ParseSingleUpperName()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.UpperName)
				throw _tokens.CompilerException("Expecting a name (uppercase beginning).");
			return (string) token._value;
		}

		/// <summary>
		/// Reads a local into toLocalDefinition. A plain name becomes a CopyLocalToLocal.
		/// `name.member` is resolved from the local's known type, and an untyped local cannot be
		/// used with a dot.
		/// </summary>
		void _ParseLocal_ReadMode(_LocalDefinition toLocalDefinition, _LocalDefinition localDefinition)
		{
			var nextToken = _tokens.GetNext();

			switch (nextToken._type)
			{
				case _TokenType.OpenIndexer:
					throw _tokens.CompilerException("Index reading is not supported yet.");

				case _TokenType.Dot:
					var type = localDefinition._type;
					if (type == null)
						throw _tokens.CompilerException("Can't get a member of an unknown type variable.");

					if (type is Type dotNetType)
					{
						_Parse_InsideDotNetInstance_ReadMode(dotNetType, localDefinition, toLocalDefinition);
						break;
					}

					if (type is _ClassParser classParser)
					{
						_Parse_InsideInstance_ReadMode(classParser, toLocalDefinition, localDefinition);
						break;
					}
					throw _tokens.CompilerException("Compiler error in _ParseLocal_ReadMode");
				default:
					_AddInstruction(new CopyLocalToLocal {ToLocalIndex = toLocalDefinition._index, FromLocalIndex = localDefinition._index}, nextToken);
					_tokens._position--;
					return;
			}
		}

		/// <summary>
		/// Member of a Polar instance in an expression. Methods are checked before properties here,
		/// the reverse of _ParseMemberAccess_WriteMode.
		/// </summary>
		void _Parse_InsideInstance_ReadMode(_ClassParser classParser, _LocalDefinition resultLocal, _LocalDefinition instanceLocal)
		{
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.UpperName:
					string memberName = (string) token._value;

					var method = classParser._methods.GetValueOrDefault(memberName);
					if (method != null)
					{
						_Parse_InsideMethod_ReadMode(method, resultLocal, instanceLocal);
						break;
					}

					var property = classParser._properties.GetValueOrDefault(memberName);
					if (property != null)
					{
						_Parse_InsideProperty_ReadMode(property, resultLocal, instanceLocal);
						break;
					}

					throw _tokens.CompilerException("Can't find a property or method named: " + memberName);

				case _TokenType.LowerName:
					string fieldName = (string) token._value;
					var field = classParser._fields.GetValueOrDefault(fieldName);
					if (field == null)
						throw _tokens.CompilerException("Can't find a field named: " + fieldName);
					_Parse_InsideField_ReadMode(field, resultLocal, instanceLocal);
					break;
				default:
					throw _tokens.CompilerException("Expecting a member name.");
			}
		}

		void _Parse_InsideField_ReadMode(_FieldParser field, _LocalDefinition resultLocal, _LocalDefinition instanceLocal)
		{
			if (field._sealingType == SealingType.Static)
				throw _tokens.CompilerException("Field is static.");
			var instruction = new GetField {InstanceLocalIndex = instanceLocal._index, ResultLocalIndex = resultLocal._index};
			var token = _tokens.GetActual();
			_AddInstruction(instruction, token);
			_fieldAccesses.Add(new KeyValuePair<FieldAccessBase, _FieldParser>(instruction, field));
		}

		void _Parse_InsideProperty_ReadMode(_PropertyParser property, _LocalDefinition resultLocal, _LocalDefinition instanceLocal)
		{
			if (property._isStatic)
				throw _tokens.CompilerException("Property is static: " + property._name);

			var instruction = new GetProperty {InstanceLocalIndex = instanceLocal._index, ResultLocalIndex = resultLocal._index};
			var token = _tokens.GetActual();
			_propertyAccesses.Add(new KeyValuePair<PropertyAccessBase, _PropertyParser>(instruction, property));
			_AddInstruction(instruction, token);
		}

		/// <summary>
		/// Reuses the statement-form call, with resultLocal turning it into CallMethodWithResult.
		/// </summary>
		void _Parse_InsideMethod_ReadMode(_MethodParser method, _LocalDefinition resultLocal, _LocalDefinition instanceLocal) => _Parse_InsideMethod_WriteMode(method, instanceLocal, resultLocal);

		/// <summary>
		/// Member of a .NET instance in an expression: "(" after the name means a method call,
		/// otherwise a property. Fields are not supported.
		/// </summary>
		void _Parse_InsideDotNetInstance_ReadMode(Type type, _LocalDefinition instanceLocal, _LocalDefinition resultLocal)
		{
			var token = _tokens.GetNext();
			switch (token._type)
			{
				case _TokenType.LowerName:
					throw _tokens.CompilerException("Reading of .Net instance fields is not implemented yet.");
				case _TokenType.UpperName:
					var memberName = (string) token._value;
					token = _tokens.GetNext();
					if (token._type == _TokenType.OpenParenthesis)
					{
						var method = type.GetMethod(memberName);
						if (method == null)
							throw _tokens.CompilerException("Can't find method: " + memberName);

						_Parse_InsideDotNetInstanceMethod_ReadMode(method, instanceLocal, resultLocal);
						break;
					}
					else
						_tokens._position--;

					var property = type.GetProperty(memberName);
					if (property == null)
						throw _tokens.CompilerException("Can't find a property named: " + memberName);

					_Parse_InsideDotNetInstanceProperty_ReadMode(property, instanceLocal, resultLocal);
					break;
				default:
					throw _tokens.CompilerException("Expecting a member name.");
			}
		}

		/// <summary>
		/// When a dot follows, the property value goes into a temporary and the chain continues
		/// from it. Otherwise the property must be readable with a non-static getter, and its value
		/// goes into resultLocal, which takes the property's type.
		/// </summary>
		void _Parse_InsideDotNetInstanceProperty_ReadMode(PropertyInfo property, _LocalDefinition instanceLocal, _LocalDefinition resultLocal)
		{
			var token = _tokens.GetNext();
			if (token._type == _TokenType.Dot)
			{
				using (_ReduceLocalsOnEnd())
				{
					var curr = _CreateUnnamedLocal(property.PropertyType);
					_AddInstruction(new GetDotNetProperty {Property = property, InstanceLocalIndex = instanceLocal._index, ResultLocalIndex = curr._index}, token);
					_Parse_InsideDotNetInstance_ReadMode(property.PropertyType, curr, resultLocal);
				}
				return;
			}

			if (!property.CanRead)
				throw _tokens.CompilerException("Property can't be read: " + property.Name);

			if (property.GetGetMethod().IsStatic)
				throw _tokens.CompilerException("The property is static: " + property.Name);

			_tokens._position--;
			resultLocal.SetType(property.PropertyType);
			_AddInstruction(new GetDotNetProperty {Property = property, InstanceLocalIndex = instanceLocal._index, ResultLocalIndex = resultLocal._index}, token);
		}

		/// <summary>
		/// Instance .NET method used as a value. It must be non-static and non-void, and the
		/// argument count must match exactly. The result local is checked against the return type.
		/// The instance goes into parameter 0 and the arguments into 1 onward.
		/// </summary>
		void _Parse_InsideDotNetInstanceMethod_ReadMode(MethodInfo method, _LocalDefinition instanceLocal, _LocalDefinition resultLocal)
		{
			if (method.IsStatic)
				throw _tokens.CompilerException("Method is static: " + method.Name);

			if (method.ReturnType == typeof(void))
				throw _tokens.CompilerException("Method does not return any value: " + method.Name);

			var parameterLocals = _GetParameterLocals();
			if (parameterLocals.Count != method.GetParameters().Length)
				throw _tokens.CompilerException("Wrong number of arguments.");

			resultLocal.CheckType(method.ReturnType);

			var token = _tokens.GetActual();
			var prepare = new PrepareDotNetCall {Method = method};
			_AddInstruction(prepare, token);
			_AddInstruction(new SetParameter {ParameterIndex = 0, LocalIndex = instanceLocal._index}, token);

			var index = 1;
			foreach (var param in parameterLocals)
			{
				_AddInstruction(new SetParameter {ParameterIndex = index, LocalIndex = param._index}, token);
				index++;
			}

			_AddInstruction(new CallMethodWithResult {ResultIndex = resultLocal._index}, token);
		}

		_Token _ParseCloseParenthesis()
		{
			var token = _tokens.GetNext();
			if (token._type != _TokenType.CloseParenthesis)
				throw _tokens.CompilerException("Close-parenthesis \")\" expected.");
			return token;
		}

		/// <summary>
		/// Adds a named local whose slot is the current count. LocalCount only grows, so it holds
		/// the most slots ever registered at once. With two parameters, the first body local gets
		/// slot 2 and LocalCount becomes 3.
		/// </summary>
		_LocalDefinition _CreateLocal(string name, object? type)
		{
			var count = _locals.Count;
			if (_locals.ContainsKey(name))
				throw _tokens.CompilerException("There is another local named: " + name);

			var localCount = count + 1;
			if (localCount > _instructions.LocalCount)
				_instructions.LocalCount = localCount;
			var definition = new _LocalDefinition(name, type, count);
			_locals.Add(name, definition);
			return definition;
		}

		/// <summary>
		/// Same as _CreateLocal, but the name is "." plus the slot index, for example ".5".
		/// _CreateCopyIfNeeded relies on that leading dot to tell temporaries from named variables.
		/// </summary>
		_LocalDefinition _CreateUnnamedLocal(object? type)
		{
			var count = _locals.Count;
			var localCount = count + 1;
			if (localCount > _instructions.LocalCount)
				_instructions.LocalCount = localCount;
			var name = "." + count;
			var definition = new _LocalDefinition(name, type, count);
			_locals.Add(name, definition);
			return definition;
		}

		/// <summary>
		/// Parses the method body. An optional `finally Name` header comes first and names a
		/// finalizer: a different static method of the same class. Only methods with no result and
		/// no parameters may have one, so an instance method whose parameter list holds this fails
		/// the parameter check. The body is one statement or block, and a ReturnNoResult is
		/// appended so that reaching the end returns.
		/// </summary>
		internal void _GenerateInstructions()
		{
			var token = _tokens.GetNext();
			if (token._type == _TokenType.Finally)
			{
				if (_returnType != null)
					throw _tokens.CompilerException("Only methods without a return value can have finalizers.");

				if (_parameters != null && _parameters.Count > 0)
					throw _tokens.CompilerException("At this moment, only methods that don't receive any parameters can have finalizers.");

				token = _tokens.GetNext();

				if (token._type != _TokenType.UpperName)
					throw _tokens.CompilerException("Expecting a method name.");

				var finalizerMethodName = (string) token._value;
				if (finalizerMethodName == _name)
					throw _tokens.CompilerException("A method can't use itself as finalizer.");

				var finalizerMethod = _classParser._methods.GetValueOrDefault(finalizerMethodName);
				if (finalizerMethod == null)
					throw _tokens.CompilerException("Can't find finalizer method: " + finalizerMethodName);

				if (!finalizerMethod._isStatic)
					throw _tokens.CompilerException("At this moment only static methods can be used as finalizers.");

				_finalizerMethod = finalizerMethod;
			}
			else
			{
				// No finally header, so the token starts the body and is put back.
				_tokens._position--;
			}

			_ParseSingleOrMultipleInstructions();

			token = _tokens.GetActual();
			_AddInstruction(ReturnNoResult.Instance, token);
		}

		/// <summary>
		/// Builds the runtime method from the name, return type, parameters and _instructions. Each
		/// parameter's type is passed as null. Other parsers' _CorrectCalls read _polarMethod, so
		/// this has to run for a method before any caller is corrected.
		/// </summary>
		internal void _CreatePolarMethod()
		{
			PolarParameter[]? parameters = null;
			var count = _parameters.Count;

			if (count > 0)
			{
				parameters = new PolarParameter[count];
				for (var i = 0; i < count; i++)
				{
					var p = _parameters[i];
					parameters[i] = new PolarParameter(p._name, null, p._defaultValue, p._isRequired);
				}
			}

			_polarMethod = new PolarMethod(_name, _returnType, parameters, _instructions);
		}

		/// <summary>
		/// Fills in each recorded instruction with the runtime object of its target: methods,
		/// fields, classes and properties. The targets must already have built those objects;
		/// otherwise the recorded instructions receive whatever the target's field holds at that
		/// time.
		/// </summary>
		internal void _CorrectCalls()
		{
			foreach (var preparedCall in _preparedCalls)
				preparedCall.Key.Method = preparedCall.Value._polarMethod;
			foreach (var field in _fieldAccesses)
				field.Key.Field = field.Value._polarField;
			foreach (var n in _news)
				n.Key.Class = n.Value._polarClass;
			foreach (var property in _propertyAccesses)
				property.Key.Property = property.Value._polarProperty;

			// The finalizer's runtime method is copied so the runtime method knows which finalizer
			// belongs to it.
			if(_finalizerMethod != null)
				_polarMethod.FinalizerMethod = _finalizerMethod._polarMethod;
		}
	}
}
