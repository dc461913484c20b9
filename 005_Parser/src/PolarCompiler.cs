using System;
using Jalmevia.Polar.Parsing;
using Jalmevia.Polar.Virtualization;

namespace Jalmevia.Polar
{
    /// <summary>
    /// Compiles Polar units. Add the .NET types the units may use and the units, compile, then get the classes.
    /// </summary>
    public sealed class PolarCompiler
    {
        private readonly _NamespaceParser _globalNamespace;

        /// <summary>
        /// A debuggable compile puts the Polar line and character of a failing instruction into the
        /// exception's Data, under "PolarLineNumber" and "PolarCharacterIndex".
        /// </summary>
        public PolarCompiler(bool isDebugable)
        {
            _globalNamespace = new _NamespaceParser(isDebugable, null, null, this, null);
        }

        /// <summary>
        /// Makes the .NET type visible to the units, in the namespace named by its Namespace.
        /// </summary>
        public void AddDotNetType(Type type)
        {
            _GetNamespace(type.Namespace)._dotNetTypes.Add(type.Name, type);
        }

        /// <summary>
        /// Reads a unit: its usings, namespaces and classes.
        /// </summary>
        public void AddUnit(string unit)
        {
            var tokens = new _TextToTokenParser(unit)._tokens;
            var lastLine = tokens.Count == 0 ? 1 : tokens[tokens.Count - 1]._lineNumber;
            tokens.Add(new _Token(_TokenType.CloseBlock, "}", lastLine, unit.Length));
            _globalNamespace._ParseUsingsAndInnerNamespaces(new _TokenList(tokens, -1, tokens.Count - 1));
        }

        /// <summary>
        /// Compiles every unit added.
        /// </summary>
        public void Compile()
        {
            _globalNamespace._ValidateUsings();
            _globalNamespace._ValidateTypes();
            _globalNamespace._GenerateInstructions();
            _globalNamespace._CreatePolarMethods();
            _globalNamespace._CorrectCalls();
        }

        /// <summary>
        /// Gets a compiled class by its full name, as in "A.B.Name".
        /// </summary>
        public PolarClass GetClass(string fullName)
        {
            var lastDot = fullName.LastIndexOf('.');
            var ns = _GetNamespace(lastDot < 0 ? null : fullName.Substring(0, lastDot));
            return ns._classParsers[fullName.Substring(lastDot + 1)]._polarClass;
        }

        private _NamespaceParser _GetNamespace(string name)
        {
            var ns = _globalNamespace;
            if (name == null) return ns;

            foreach (var part in name.Split('.'))
            {
                if (!ns._innerNamespaces.TryGetValue(part, out var innerNamespace))
                {
                    innerNamespace = new _NamespaceParser(ns._isDebugable, _globalNamespace, ns, this, part);
                    ns._innerNamespaces.Add(part, innerNamespace);
                }
                ns = innerNamespace;
            }
            return ns;
        }
    }

    /// <summary>
    /// A mistake in a Polar unit, with the line and the character index where it was found.
    /// </summary>
    public sealed class PolarCompilerException : Exception
    {
        public PolarCompilerException(string message, int lineNumber, int characterIndex)
            : base(message)
        {
            LineNumber = lineNumber;
            CharacterIndex = characterIndex;
        }

        public int LineNumber { get; }

        public int CharacterIndex { get; }
    }
}
