/*
 * Turns the tokens of a Polar class body into field, property, method and parameter parsers, then
 * carries them through the later compile passes. The constructor splits the body into members.
 * Fields are recorded at once, while method and property bodies are only cut out as token lists
 * and their type resolution is queued as actions. _ValidateTypes runs those actions,
 * _GenerateInstructions compiles each body, _CreatePolarMethods builds the runtime methods,
 * fields, properties and the PolarClass, and _CorrectCalls runs last. Each pass relies on the
 * state the previous one left in the shared dictionaries and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmevia.Polar.Virtualization;
using Jalmevia.Polar.Virtualization.Typing;

namespace Jalmevia.Polar.Parsing
{
    /// <summary>
    /// Parses a class body. Each member is a visibility (public, internal, protected, private), optionally
    /// static, a type and a name, then ";" for a field (lowercase name), a parameter list, an optional
    /// "finally Finalizer" and a body for a method, or "{ get { ... } set { ... } }" for a property
    /// (set is optional).
    /// </summary>
    internal sealed class _ClassParser
    {
        internal readonly _NamespaceParser _namespace;
        internal readonly string _name;
        /// <summary>
        /// Keyed by member name; _memberNames stops fields, properties and methods from sharing a
        /// name.
        /// </summary>
        internal readonly Dictionary<string, _FieldParser> _fields = new Dictionary<string, _FieldParser>();
        internal readonly Dictionary<string, _PropertyParser> _properties = new Dictionary<string, _PropertyParser>();
        internal readonly Dictionary<string, _MethodParser> _methods = new Dictionary<string, _MethodParser>();
        /// <summary>
        /// Null until _CreatePolarMethods runs; PolarCompiler.GetClass returns this value.
        /// </summary>
        internal PolarClass _polarClass;
        private readonly HashSet<string> _memberNames = new HashSet<string>();
        /// <summary>
        /// Deferred type resolution, queued while parsing and run by _ValidateTypes, so member
        /// types may name classes parsed after this one.
        /// </summary>
        private readonly List<Action> _typeValidations = new List<Action>();
        /// <summary>
        /// Every body to compile, property accessors included, though accessors are never entered
        /// into _methods; the token list is kept to place errors.
        /// </summary>
        private readonly List<KeyValuePair<_MethodParser, _TokenList>> _methodParsers = new List<KeyValuePair<_MethodParser, _TokenList>>();

        internal _ClassParser(bool isPublic, SealingType sealingType, _TokenList tokenList, string name, _NamespaceParser parent)
        {
            _namespace = parent;
            _name = name;

            if (tokenList.GetNext()._type != _TokenType.OpenBlock) throw tokenList.CompilerException("Block-opening ({) expected.");
            // This call also moves tokenList onto the matching }, so the caller continues after
            // the class.
            var tokens = tokenList.CreateInnerTokenList();
            // The inner list begins just before the {, so this first read consumes it; each member
            // parse leaves the position on the member's last token, and the loop stops at the
            // matching }.
            tokens.GetNext();
            while (tokens.GetNext()._type != _TokenType.CloseBlock) _ParseMember(tokens);
            tokens.CheckEnd();
        }

        private void _ParseMember(_TokenList tokens)
        {
            switch (tokens.GetActual()._type)
            {
                case _TokenType.Public:
                case _TokenType.Internal:
                case _TokenType.Protected:
                case _TokenType.Private:
                    break;
                default:
                    throw tokens.CompilerException("Expecting a member visibility (public, internal, protected or private).");
            }

            // After the visibility comes either static or the first type token; either way the
            // actual token ends on the type's start.
            var isStatic = tokens.GetNext()._type == _TokenType.Static;
            if (isStatic) tokens.GetNext();
            var typeTokens = _ParseTypeTokens(tokens);

            var token = tokens.GetNext();
            if (token._type != _TokenType.LowerName && token._type != _TokenType.UpperName) throw tokens.CompilerException("Expecting a member name.");
            var name = (string)token._value;
            if (!_memberNames.Add(name)) throw tokens.CompilerException("Duplicated member name: " + name);

            // A lowercase name makes a field, which must end at once with a semicolon; an
            // uppercase name is a method or a property, told apart by the next token.
            if (token._type == _TokenType.LowerName)
            {
                if (tokens.GetNext()._type != _TokenType.SemiColon) throw tokens.CompilerException("Semicolon (;) expected.");
                _fields.Add(name, new _FieldParser(name, isStatic ? SealingType.Static : SealingType.Normal, typeTokens));
                return;
            }

            switch (tokens.GetNext()._type)
            {
                case _TokenType.OpenParenthesis:
                    _ParseMethod(tokens, isStatic, typeTokens, name);
                    break;
                case _TokenType.OpenBlock:
                    _ParseProperty(tokens, isStatic, typeTokens, name);
                    break;
                default:
                    throw tokens.CompilerException("Open-parenthesis \"(\" or block-opening ({) expected.");
            }
        }

        /// <summary>
        /// Reads a type that starts at the actual token: a single name or keyword, or namespace.A.B:Type.
        /// </summary>
        internal static _TokenList _ParseTypeTokens(_TokenList tokens)
        {
            // Starting one before the actual token makes the returned list's first GetNext yield
            // it; for namespace.A.B:Type the loop runs to the colon and one more read takes the
            // type name, so the list ends on it.
            var startAt = tokens._position - 1;
            if (tokens.GetActual()._type == _TokenType.Namespace)
            {
                while (tokens.GetNext()._type != _TokenType.Colon) { }
                tokens.GetNext();
            }
            return new _TokenList(tokens._tokens, startAt, tokens._position);
        }

        private void _ParseMethod(_TokenList tokens, bool isStatic, _TokenList typeTokens, string name)
        {
            // Instance methods get a hidden first parameter named this, typed by this class
            // parser.
            var parameters = _ThisParameter(isStatic);
            var token = tokens.GetNext();
            if (token._type != _TokenType.CloseParenthesis)
            {
                // Steps back so the parameter parser's own first GetNext reads the token just
                // looked at.
                tokens._position--;
                do parameters.Add(new _ParameterParser(tokens));
                while ((token = tokens.GetNext())._type == _TokenType.Comma);
                if (token._type != _TokenType.CloseParenthesis) throw tokens.CompilerException("Comma (,) or close-parenthesis \")\" expected.");
            }

            var bodyTokens = _CreateBodyTokens(tokens);
            // Parameter and return types resolve only in _ValidateTypes, and only then is the
            // method entered into _methods.
            _typeValidations.Add(() =>
            {
                foreach (var parameter in parameters) parameter._ValidateType(_namespace);
                _methods.Add(name, _AddMethod(isStatic, _namespace._GetType(typeTokens), name, parameters, bodyTokens));
            });
        }

        private void _ParseProperty(_TokenList tokens, bool isStatic, _TokenList typeTokens, string name)
        {
            _TokenList getTokens = null, setTokens = null;
            var token = tokens.GetNext();
            if (token._type == _TokenType.Get)
            {
                getTokens = _CreateBodyTokens(tokens);
                token = tokens.GetNext();
            }
            if (token._type == _TokenType.Set)
            {
                setTokens = _CreateBodyTokens(tokens);
                token = tokens.GetNext();
            }
            // get is required and must come first, with set optional after it; { set { } get { } }
            // fails because getTokens is still null when get is met.
            if (getTokens == null || token._type != _TokenType.CloseBlock) throw tokens.CompilerException("Expecting get { ... }, optionally set { ... }, then block-closing (}).");

            var property = new _PropertyParser(name, isStatic);
            _properties.Add(name, property);
            _typeValidations.Add(() =>
            {
                property._returnType = _namespace._GetType(typeTokens);
                // The getter, get_Name, takes only the this parameter for an instance property and
                // none for a static one.
                property._getMethod = _AddMethod(isStatic, property._returnType, "get_" + name, _ThisParameter(isStatic), getTokens);
                if (setTokens == null) return;

                // The setter, set_Name, adds a value parameter of the property's type and has a
                // null return type.
                var parameters = _ThisParameter(isStatic);
                parameters.Add(new _ParameterParser("value", property._returnType));
                property._setMethod = _AddMethod(isStatic, null, "set_" + name, parameters, setTokens);
            });
        }

        /// <summary>
        /// The body starts after the parameters: an optional "finally Finalizer", then the block.
        /// </summary>
        private static _TokenList _CreateBodyTokens(_TokenList tokens)
        {
            // startAt is the token just before the body (the closing parenthesis, get or set), so
            // the returned list's first read yields finally or {.
            var startAt = tokens._position;
            var token = tokens.GetNext();
            if (token._type == _TokenType.Finally)
            {
                // Skips the finalizer's name, one token, then reads what must be the {.
                tokens.GetNext();
                token = tokens.GetNext();
            }
            if (token._type != _TokenType.OpenBlock) throw tokens.CompilerException("Block-opening ({) expected.");
            // CreateInnerTokenList leaves this list on the matching }, so the caller's next read
            // follows the body.
            return new _TokenList(tokens._tokens, startAt, tokens.CreateInnerTokenList()._endIncluding);
        }

        private List<_ParameterParser> _ThisParameter(bool isStatic)
        {
            var parameters = new List<_ParameterParser>();
            if (!isStatic) parameters.Add(new _ParameterParser("this", this));
            return parameters;
        }

        private _MethodParser _AddMethod(bool isStatic, object returnType, string name, List<_ParameterParser> parameters, _TokenList bodyTokens)
        {
            var method = new _MethodParser(this, isStatic, returnType, name, parameters, bodyTokens);
            _methodParsers.Add(new KeyValuePair<_MethodParser, _TokenList>(method, bodyTokens));
            return method;
        }

        internal void _ValidateTypes()
        {
            // Field types resolve first, then the queued methods and properties in declaration
            // order.
            foreach (var field in _fields.Values) field._type = _namespace._GetType(field._typeTokens);
            foreach (var typeValidation in _typeValidations) typeValidation();
        }

        /// <summary>
        /// OrderBy is stable and false sorts before true, so bodies whose first token is finally
        /// are compiled first and the rest keep declaration order.
        /// </summary>
        internal void _GenerateInstructions()
        {
            // Methods with a finalizer go first: a "using (static.Method())" elsewhere reads the finalizer they find.
            foreach (var pair in _methodParsers.OrderBy(pair => pair.Value._tokens[pair.Value._startAt + 1]._type != _TokenType.Finally))
            {
                try
                {
                    pair.Key._GenerateInstructions();
                }
                catch (PolarCompilerException exception) when (exception.LineNumber == 0)
                {
                    // LineNumber 0 marks an error raised without a token, as from
                    // _LocalDefinition.SetType; it is rethrown at the current position of this
                    // body's token list, the same list the method parser was given.
                    throw pair.Value.CompilerException(exception.Message);
                }
            }
        }

        internal void _CreatePolarMethods()
        {
            // Runtime methods are made first, because the properties and the class built below
            // read each parser's _polarMethod.
            foreach (var pair in _methodParsers) pair.Key._CreatePolarMethod();

            var instanceFields = new List<PolarField>();
            foreach (var field in _fields.Values)
            {
                var isStatic = field._sealingType == SealingType.Static;
                // Static fields get index -1 and keep their value in the PolarField. Instance
                // fields are numbered in the order the dictionary yields them: instance a, static
                // b, instance c give 0, -1, 1, and the class receives [a, c].
                field._polarField = new PolarField(field._name, isStatic ? -1 : instanceFields.Count, _GetDefaultValue(field._type));
                if (!isStatic) instanceFields.Add(field._polarField);
            }

            foreach (var property in _properties.Values)
                property._polarProperty = new PolarProperty(property._name, property._getMethod._polarMethod, property._setMethod?._polarMethod);

            // Only declared methods enter the class's dictionary; accessors are reached through
            // their PolarProperty.
            _polarClass = new PolarClass(_name, _methods.ToDictionary(pair => pair.Key, pair => pair.Value._polarMethod), instanceFields.ToArray());
        }

        internal void _CorrectCalls()
        {
            // Runs after _CreatePolarMethods, the point where the PolarMethod objects exist.
            foreach (var pair in _methodParsers) pair.Key._CorrectCalls();
        }

        internal static object _GetDefaultValue(object type)
        {
            // long starts at 0L and bool at false; any other type, Polar classes included, starts
            // as null.
            if (Equals(type, typeof(long))) return 0L;
            if (Equals(type, typeof(bool))) return false;
            return null;
        }
    }

    /// <summary>
    /// A field from the body; its type is set in _ValidateTypes and its PolarField in
    /// _CreatePolarMethods.
    /// </summary>
    internal sealed class _FieldParser
    {
        internal readonly string _name;
        internal readonly SealingType _sealingType;
        internal readonly _TokenList _typeTokens;
        internal object _type;
        internal PolarField _polarField;

        internal _FieldParser(string name, SealingType sealingType, _TokenList typeTokens)
        {
            _name = name;
            _sealingType = sealingType;
            _typeTokens = typeTokens;
        }
    }

    /// <summary>
    /// A property's accessor parsers, filled in by the action queued in _ParseProperty.
    /// </summary>
    internal sealed class _PropertyParser
    {
        internal readonly string _name;
        internal readonly bool _isStatic;
        internal object _returnType;
        internal _MethodParser _getMethod;
        internal _MethodParser _setMethod;
        internal PolarProperty _polarProperty;

        internal _PropertyParser(string name, bool isStatic)
        {
            _name = name;
            _isStatic = isStatic;
        }
    }

    /// <summary>
    /// A parameter: [required] type name [= constant].
    /// </summary>
    internal sealed class _ParameterParser
    {
        internal readonly string _name;
        internal object _parameterType;
        internal object _defaultValue;
        internal readonly bool _isRequired;
        private readonly _TokenList _typeTokens;
        private readonly bool _hasDefaultValue;

        /// <summary>
        /// Used for the implicit this and value parameters, whose type is already known; with no
        /// type tokens, _ValidateType leaves them unchanged.
        /// </summary>
        internal _ParameterParser(string name, object parameterType)
        {
            _name = name;
            _parameterType = parameterType;
        }

        internal _ParameterParser(_TokenList tokens)
        {
            // The first read takes either required or the first type token, leaving the actual
            // token on the type's start for _ParseTypeTokens.
            _isRequired = tokens.GetNext()._type == _TokenType.Required;
            if (_isRequired) tokens.GetNext();
            _typeTokens = _ClassParser._ParseTypeTokens(tokens);

            var token = tokens.GetNext();
            if (token._type != _TokenType.LowerName) throw tokens.CompilerException("Expecting a parameter name (lowercase beginning).");
            _name = (string)token._value;

            if (tokens.GetNext()._type != _TokenType.EqualsSet)
            {
                // No default: step back so the caller's next read sees the comma or closing
                // parenthesis.
                tokens._position--;
                return;
            }

            token = tokens.GetNext();
            switch (token._type)
            {
                // A minus is accepted only before an integer literal, which is negated here.
                case _TokenType.Subtract:
                    token = tokens.GetNext();
                    if (token._type != _TokenType.NumberInt64) throw tokens.CompilerException("Expecting a long value.");
                    _defaultValue = -(long)token._value;
                    break;
                case _TokenType.NumberInt64:
                case _TokenType.StringInstance:
                case _TokenType.Char:
                case _TokenType.True:
                case _TokenType.False:
                case _TokenType.Null:
                    _defaultValue = token._value;
                    break;
                default:
                    throw tokens.CompilerException("Expecting a constant as the default value.");
            }
            // Marks an explicit default, so even = null is not replaced by the type's default in
            // _ValidateType.
            _hasDefaultValue = true;
        }

        internal void _ValidateType(_NamespaceParser ns)
        {
            if (_typeTokens == null) return;
            _parameterType = ns._GetType(_typeTokens);
            // Without an explicit default the parameter takes its type's default, for example 0L
            // for long.
            if (!_hasDefaultValue) _defaultValue = _ClassParser._GetDefaultValue(_parameterType);
        }
    }
}
