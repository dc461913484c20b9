using System;
using System.Linq;
using Jalmevia.Polar.Virtualization;
using Jalmevia.Threading;

namespace Jalmevia.Polar.Parsing
{
    /// <summary>
    /// A local of a method being parsed: its name, its type (a Type, a _ClassParser, or null while it
    /// is not known) and its slot.
    /// </summary>
    internal sealed class _LocalDefinition
    {
        internal readonly string _name;
        /// <summary>
        /// Stays null until an assignment or a use fixes it. SetType replaces it only while it is
        /// still null.
        /// </summary>
        internal object _type;
        internal readonly int _index;

        internal _LocalDefinition(string name, object type, int index)
        {
            _name = name;
            _type = type;
            _index = index;
        }

        /// <summary>
        /// Takes the type when it is not known yet, otherwise refuses an incompatible one.
        /// The class parser gives the exception its line (LineNumber 0 stands for "not known here").
        /// </summary>
        internal void SetType(object type)
        {
            if (_type == null)
            {
                _type = type;
                return;
            }

            // A null or object on either side is accepted and the stored type is kept. For
            // example, a local typed Stream that is given object stays Stream.
            if (type == null || Equals(_type, type) || Equals(_type, typeof(object)) || Equals(type, typeof(object))) return;
            // Only .NET types are compared by assignability, in either direction. Two _ClassParser
            // values must be equal by Equals.
            if (_type is Type localType && type is Type otherType && (localType.IsAssignableFrom(otherType) || otherType.IsAssignableFrom(localType))) return;

            // Line and character are 0 here. The class parser fills in the real position.
            throw new PolarCompilerException("Incompatible type for the local: " + _name, 0, 0);
        }

        internal void CheckType(object type)
        {
            SetType(type);
        }
    }

    /// <summary>
    /// At its end, gives back the locals made since its start, so their slots are reused.
    /// </summary>
    internal sealed class _LocalsReducer : IDisposable
    {
        private readonly _MethodParser _methodParser;
        private readonly int _localCount;

        internal _LocalsReducer(_MethodParser methodParser)
        {
            _methodParser = methodParser;
            // Locals take their index from the dictionary count, so every local made after this
            // point has an index at or above this value.
            _localCount = methodParser._locals.Count;
        }

        public void Dispose()
        {
            var locals = _methodParser._locals;
            // ToList takes a snapshot so the dictionary is not changed while it is enumerated.
            // Removing exactly the newer indices brings the count back down, so the next local
            // takes the first freed slot.
            foreach (var local in locals.Values.Where(local => local._index >= _localCount).ToList())
                locals.Remove(local._name);
        }
    }

    /// <summary>
    /// Runs an instruction; an exception that it lets out carries the Polar line and character in its Data.
    /// </summary>
    internal sealed class _DebuggableInstruction : IPolarInstruction
    {
        private readonly IPolarInstruction _instruction;
        private readonly int _characterIndex;
        private readonly int _lineNumber;

        internal _DebuggableInstruction(IPolarInstruction instruction, int characterIndex, int lineNumber)
        {
            _instruction = instruction;
            _characterIndex = characterIndex;
            _lineNumber = lineNumber;
        }

        public void Run(PolarVirtualMachine virtualMachine)
        {
            try
            {
                _instruction.Run(virtualMachine);
            }
            catch (Exception exception) when (!exception.Data.Contains("PolarLineNumber"))
            {
                // The filter leaves an exception that a nested instruction already tagged
                // untouched, so the innermost position wins. A bare throw keeps the original stack
                // trace.
                exception.Data["PolarLineNumber"] = _lineNumber;
                exception.Data["PolarCharacterIndex"] = _characterIndex;
                throw;
            }
        }
    }
}
