/*
 * Builds a tree of namespace parsers from a token stream, then drives later compilation passes
 * over that tree. The root is the parser built with no global namespace. Every child made under it
 * shares that root, and absolute lookups start there. Parsing records inner namespaces, class
 * parsers and raw using-token lists. Using directives are resolved only later, by _ValidateUsings,
 * because they may name any namespace in the tree. _GetType then resolves type names through the
 * enclosing chain and the resolved usings, and the remaining passes recurse depth-first.
 */
using System;
using System.Collections.Generic;
using Jalmevia.Extensions;
using Jalmevia.Polar.Virtualization.Instructions.StackManipulation;
using Jalmevia.Polar.Virtualization.Typing;

namespace Jalmevia.Polar.Parsing
{
    internal sealed class _NamespaceParser
    {
        /// <summary>
        /// Passed unchanged to every inner namespace this parser creates.
        /// </summary>
        internal readonly bool _isDebugable;
        /// <summary>
        /// Root of the tree, equal to this for the root itself, so using paths and
        /// namespace-qualified types resolve from one shared starting point.
        /// </summary>
        internal readonly _NamespaceParser _globalNamespace;
        /// <summary>
        /// Null for the root. _GetType walks this chain outward, so a lookup in a namespace also
        /// sees the declarations of every enclosing namespace.
        /// </summary>
        internal readonly _NamespaceParser _parent;
        private readonly PolarCompiler _compiler;
        internal readonly string _name;
        /// <summary>
        /// The token list currently being read. Each call to _ParseUsingsAndInnerNamespaces
        /// replaces it, and so does a dotted path, which swaps in the parent's list.
        /// </summary>
        private _TokenList _tokens;
        /// <summary>
        /// Keyed by simple name. A namespace declared twice, or reached again through a dotted
        /// path, reuses the same entry, so its contents merge.
        /// </summary>
        internal readonly Dictionary<string, _NamespaceParser> _innerNamespaces = new Dictionary<string, _NamespaceParser>();
        /// <summary>
        /// Searched by simple name next to _classParsers at each level of a lookup; hits are
        /// returned to callers as System.Type.
        /// </summary>
        internal Dictionary<string, Type> _dotNetTypes = new Dictionary<string, Type>();
        /// <summary>
        /// Using directives kept as unresolved token lists until _ValidateUsings, which expects
        /// each to begin with the using token.
        /// </summary>
        private readonly List<_TokenList> _usingTokens = new List<_TokenList>();
        internal readonly Dictionary<string, _ClassParser> _classParsers = new Dictionary<string, _ClassParser>();
        /// <summary>
        /// Filled by _ValidateUsings and empty until then, so _GetType sees no imported names
        /// before that pass has run.
        /// </summary>
        internal readonly List<_NamespaceParser> _usings = new List<_NamespaceParser>();

        internal _NamespaceParser(bool isDebugable, _NamespaceParser globalNamespace, _NamespaceParser parent, PolarCompiler compiler, string name)
        {
            _isDebugable = isDebugable;

            if (globalNamespace == null) _globalNamespace = this;
            else _globalNamespace = globalNamespace;

            _parent = parent;
            _compiler = compiler;
            _name = name;
        }

        /// <summary>
        /// Reads declarations until the close brace, which must be the last token in the list. Each
        /// iteration consumes one leading keyword and lets a helper consume the rest of that
        /// declaration. Any other leading token fails the parse.
        /// </summary>
        internal void _ParseUsingsAndInnerNamespaces(_TokenList tokenList)
        {
            _tokens = tokenList;
            while (true)
            {
                switch (_tokens.GetNext()._type)
                {
                    case _TokenType.Using:
                        _StoreUsing();
                        break;
                    case _TokenType.Namespace:
                        _ParseInnerNamespace();
                        break;
                    case _TokenType.Public:
                        _StorePublicInternalDeclaration(true);
                        break;
                    case _TokenType.Internal:
                        _StorePublicInternalDeclaration(false);
                        break;
                    case _TokenType.CloseBlock:
                        _tokens.CheckEnd();
                        return;
                    default:
                        throw _tokens.CompilerException("Expecting using, namespace, public or internal keywords.");
                }
            }
        }

        private void _StoreUsing()
        {
            var usingTokens = _tokens.CreateInnerTokenList();
            _usingTokens.Add(usingTokens);
        }

        /// <summary>
        /// Reads one namespace name and descends into it, creating the child only if none with that
        /// name exists yet. Example: for namespace A.B { ... } in the root, the root creates or
        /// reuses A, A handles the dot and creates or reuses B, and B parses the block.
        /// </summary>
        private void _ParseInnerNamespace()
        {
            var token = _tokens.GetNext();
            if (token._type != _TokenType.UpperName) throw _tokens.CompilerException("Expecing a namespace name (uppercase beginning).");

            var innerNamespaceName = (string)token._value;

            _NamespaceParser innerNamespace;

            if (!_innerNamespaces.TryGetValue(innerNamespaceName, out innerNamespace))
            {
                innerNamespace = new _NamespaceParser(_isDebugable, globalNamespace: _globalNamespace, parent: this, compiler: _compiler, name: innerNamespaceName);
                _innerNamespaces.Add(innerNamespaceName, innerNamespace);
            }
            // The child keeps reading from this parser's token list, right after the name.
            innerNamespace._ParseBlockOrInnerNamespace(_tokens);
        }

        private void _ParseBlockOrInnerNamespace(_TokenList tokenList)
        {
            var innerToken = tokenList.GetNext();

            switch (innerToken._type)
            {
                case _TokenType.OpenBlock:
                    var innerAstTokenList = tokenList.CreateInnerTokenList();
                    // Advances the inner list by one token before its declarations are read. The
                    // loop in _ParseUsingsAndInnerNamespaces then stops at the matching close
                    // brace.
                    innerAstTokenList.GetNext();
                    _ParseUsingsAndInnerNamespaces(innerAstTokenList);
                    innerAstTokenList.CheckEnd();
                    return;
                case _TokenType.Dot:
                    // A dotted segment has no block of its own yet, so this namespace adopts the
                    // caller's list and reads the next name from it.
                    _tokens = tokenList;
                    _ParseInnerNamespace();
                    return;
                default:
                    throw tokenList.CompilerException("Expecting dot (.) or block-opening ({).");
            }
        }

        /// <summary>
        /// Accepts at most one of abstract, sealed or static, followed by class and an uppercase
        /// name. Struct, interface and enum are rejected with a message naming the keyword.
        /// </summary>
        private void _StorePublicInternalDeclaration(bool isPublic)
        {
            var token = _tokens.GetNext();
            SealingType sealingType = SealingType.Normal;

            switch (token._type)
            {
                case _TokenType.Abstract:
                    sealingType = SealingType.Abstract;
                    token = _tokens.GetNext();
                    break;
                case _TokenType.Sealed:
                    sealingType = SealingType.Sealed;
                    token = _tokens.GetNext();
                    break;
                case _TokenType.Static:
                    sealingType = SealingType.Static;
                    token = _tokens.GetNext();
                    break;
            }

            switch (token._type)
            {

                case _TokenType.Class:

                    token = _tokens.GetNext();
                    if (token._type != _TokenType.UpperName) throw _tokens.CompilerException("A class name is expected (uppercase beginning).");
                    var classParserName = (string)token._value;
                    _ClassParser innerClassParser;
                    // Names must be unique per namespace, even across repeated declarations of
                    // that namespace, because the dictionary is shared between them.
                    if (_classParsers.TryGetValue(classParserName, out innerClassParser)) throw _tokens.CompilerException("A class with the same name already exists. Name: " + classParserName);
                    // The class parser receives the same token list, positioned just after the
                    // class name.
                    innerClassParser = new _ClassParser(isPublic: isPublic, sealingType: sealingType, tokenList: _tokens, name: classParserName, parent: this);
                    _classParsers.Add(classParserName, innerClassParser);
                    break;

                case _TokenType.Struct:
                case _TokenType.Interface:
                case _TokenType.Enum:
                    throw _tokens.CompilerException(token._value + " is not supported yet.");
                default:
                    throw _tokens.CompilerException("Expecting one of the following keywords: sealed, abstract, class, interface, struct, enum.");
            }
        }

        /// <summary>
        /// Resolves stored using directives into namespace references, after first recursing into
        /// every inner namespace. Each path is absolute: it starts at the global namespace wherever
        /// the using appears. Example: using A.B; looks up A in the root, then B inside A, and
        /// appends B to _usings. A missing segment throws, naming that segment.
        /// </summary>
        internal void _ValidateUsings()
        {
            // We need to parse all of them, even the inner namespaces to make sure there are no problems there, even if theses namespaces might be used or not.
            foreach (var ns in _innerNamespaces.Values) ns._ValidateUsings();

            foreach (var usingTokens in _usingTokens)
            {
                var token = usingTokens.GetNext();

                if (token._type != _TokenType.Using) throw usingTokens.CompilerException("using token expected. Internal compiler error.");

                var currentNamespace = _globalNamespace;

                for (bool cycle = true; cycle; )
                {
                    token = usingTokens.GetNext();

                    if (token._type != _TokenType.UpperName) throw usingTokens.CompilerException("A namespace name is expected (uppercase beginning).");

                    var usingName = (string)token._value;
                    currentNamespace = currentNamespace._innerNamespaces.GetValueOrDefault(usingName);

                    if (currentNamespace == null) throw usingTokens.CompilerException("Can't find namespace: " + usingName);

                    token = usingTokens.GetNext();

                    switch (token._type)
                    {
                        case _TokenType.Dot:
                            // The continue re-tests cycle, which is still true, and the next
                            // segment is read.
                            continue;
                        case _TokenType.SemiColon:
                            usingTokens.CheckEnd();
                            _usings.Add(currentNamespace);
                            cycle = false;
                            break;
                        default:
                            throw usingTokens.CompilerException("Expecting dot (.) or semi-collon (;).");
                    }
                }
            }
        }

        /// <summary>
        /// Returns a System.Type, a _ClassParser, or null for void. Keywords map directly, and
        /// namespace starts an absolute path. Any other token is taken as a simple name and
        /// searched outward level by level. At each level the order is: classes, then .NET types,
        /// then the classes and .NET types of each imported namespace, and only then the parent.
        /// Example: inside A.B, a name declared in A is found only if neither B nor B's usings
        /// define it.
        /// </summary>
        public object _GetType(_TokenList typeTokens, bool validateEnd = true)
        {
            var token = typeTokens.GetNext();

            switch (token._type)
            {
                case _TokenType.Bool:
                    return typeof(bool);
                case _TokenType.Long:
                    return typeof(long);
                case _TokenType.ObjectKeyword:
                    return typeof(object);
                case _TokenType.StringKeyword:
                    return typeof(string);
                case _TokenType.Void:
                    return null;
                case _TokenType.StackSaver:
                    return typeof(StackSaver);
                case _TokenType.Namespace:
                    return _GetTypeStartingFromNamespace(typeTokens);
            }
            int startAt = typeTokens._startAt;
            int endIncluding = typeTokens._endIncluding;

            // The span check applies only to simple names, since keyword types return before it.
            // Passing false skips it, so a type can be read from a longer list.
            if (validateEnd && endIncluding - startAt != 1) throw typeTokens.CompilerException("Expecting a single typename.");

            var typeName = (string)token._value;

            for (var ns = this; ns != null; ns = ns._parent)
            {
                _ClassParser classParser;
                if (ns._classParsers.TryGetValue(typeName, out classParser)) return classParser;

                Type type;
                if (ns._dotNetTypes.TryGetValue(typeName, out type)) return type;

                foreach (var usingNamespace in ns._usings)
                {
                    if (usingNamespace._classParsers.TryGetValue(typeName, out classParser)) return classParser;
                    if (usingNamespace._dotNetTypes.TryGetValue(typeName, out type)) return type;
                }
            }

            throw typeTokens.CompilerException("Can't find type: " + typeName);
        }

        /// <summary>
        /// Resolves a type written after the namespace keyword as .A.B:C, walking from the global
        /// namespace. Example: the walk goes root, then A, then B, and returns C from B's classes
        /// or, failing that, from B's .NET types. Usings are not consulted on this path.
        /// </summary>
        private object _GetTypeStartingFromNamespace(_TokenList typeTokens)
        {
            var ns = _globalNamespace;
            string namespaceName;

            do
            {
                var token = typeTokens.GetNext();

                switch (token._type)
                {
                    case _TokenType.Dot:

                        token = typeTokens.GetNext();
                        if (token._type != _TokenType.UpperName) throw _tokens.CompilerException("A namespace name (beginning in uppercase) is expected.");

                        namespaceName = (string)token._value;

                        ns = ns._innerNamespaces.GetValueOrDefault(namespaceName);

                        break;
                    case _TokenType.Colon:

                        token = typeTokens.GetNext();
                        if (token._type != _TokenType.UpperName) throw _tokens.CompilerException("A type name (beginning in uppercase) is expected.");

                        var typeName = (string)token._value;

                        _ClassParser classParser;
                        if ((classParser = ns._classParsers.GetValueOrDefault(typeName)) != null) return classParser;

                        Type type;
                        if ((type = ns._dotNetTypes.GetValueOrDefault(typeName)) != null) return type;

                        throw _tokens.CompilerException("Can't find a type named: " + typeName);

                    default:
                        throw _tokens.CompilerException("Dot (.) or colon (:) expected.");
                }

                // A null result from the dot step ends the walk with an error naming that
                // namespace. The colon branch never reaches this point, because it always returns
                // or throws.
                if (ns == null) throw _tokens.CompilerException("Can't find a namespace named: " + namespaceName);

            } while (true);
        }

        /// <summary>
        /// All four passes share one shape: inner namespaces first, recursively, then the class
        /// parsers of this namespace.
        /// </summary>
        internal void _ValidateTypes()
        {
            foreach (var ns in _innerNamespaces.Values) ns._ValidateTypes();
            foreach (var classParser in _classParsers.Values) classParser._ValidateTypes();
        }

        internal void _GenerateInstructions()
        {
            foreach (var ns in _innerNamespaces.Values) ns._GenerateInstructions();
            foreach (var classParser in _classParsers.Values) classParser._GenerateInstructions();
        }

        internal void _CreatePolarMethods()
        {
            foreach (var ns in _innerNamespaces.Values) ns._CreatePolarMethods();
            foreach (var classParser in _classParsers.Values) classParser._CreatePolarMethods();
        }

        internal void _CorrectCalls()
        {
            foreach (var ns in _innerNamespaces.Values) ns._CorrectCalls();
            foreach (var classParser in _classParsers.Values) classParser._CorrectCalls();
        }
    }
}
