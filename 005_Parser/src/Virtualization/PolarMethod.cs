using System.Collections.Generic;
using System.Linq;
using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization
{
    /// <summary>
    /// An instruction of the Polar virtual machine.
    /// </summary>
    public interface IPolarInstruction
    {
        void Run(PolarVirtualMachine virtualMachine);
    }

    /// <summary>
    /// The instructions of a method, and how many locals (parameters first) its frames hold.
    /// </summary>
    public sealed class PolarInstructions : List<IPolarInstruction>
    {
        /// <summary>
        /// Must be at least the parameter count: _CreateLocals writes the parameters into the first
        /// locals.
        /// </summary>
        public int LocalCount { get; set; }
    }

    /// <summary>
    /// A compiled method. An instance method's first parameter is "this".
    /// </summary>
    public sealed class PolarMethod
    {
        public PolarMethod(string name, object returnType, PolarParameter[] parameters, PolarInstructions instructions)
        {
            Name = name;
            ReturnType = returnType;
            Parameters = parameters;
            Instructions = instructions;
        }

        public string Name { get; }

        /// <summary>
        /// A Type, the parser of a Polar class, or null for void.
        /// </summary>
        public object ReturnType { get; }

        /// <summary>
        /// The parameters, or null when there is none.
        /// </summary>
        public PolarParameter[] Parameters { get; }

        public PolarInstructions Instructions { get; }

        /// <summary>
        /// The method that "using (static.Method())" calls when its block ends.
        /// </summary>
        public PolarMethod FinalizerMethod { get; set; }
    }

    /// <summary>
    /// A parameter of a PolarMethod. Its position in Parameters is its local index.
    /// </summary>
    public sealed class PolarParameter
    {
        /// <summary>
        /// The compiler gives no parameterType (null): the parser has checked the arguments' types.
        /// </summary>
        public PolarParameter(string name, object parameterType, object defaultValue, bool isRequired)
        {
            Name = name;
            DefaultValue = defaultValue;
            IsRequired = isRequired;
        }

        public string Name { get; }

        /// <summary>
        /// The value of the parameter when a call does not give it.
        /// </summary>
        public object DefaultValue { get; }

        /// <summary>
        /// A call that does not give a required parameter fails.
        /// </summary>
        public bool IsRequired { get; }
    }

    /// <summary>
    /// A compiled class.
    /// </summary>
    public sealed class PolarClass
    {
        private readonly Dictionary<string, PolarMethod> _methods;
        internal readonly PolarField[] _instanceFields;

        /// <summary>
        /// The dictionary is kept, not copied: later changes to it change the class's methods.
        /// </summary>
        public PolarClass(string name, Dictionary<string, PolarMethod> methods, PolarField[] instanceFields)
        {
            Name = name;
            _methods = methods;
            _instanceFields = instanceFields;
        }

        public string Name { get; }

        public PolarMethod GetMethod(string name)
        {
            // The dictionary indexer throws KeyNotFoundException for a name the class does not
            // have.
            return _methods[name];
        }
    }

    /// <summary>
    /// An instance of a Polar class. Its fields start at their type's default.
    /// </summary>
    public sealed class PolarObject
    {
        internal readonly object[] _fields;

        public PolarObject(PolarClass polarClass)
        {
            Class = polarClass;
            // Slot i gets the start value of _instanceFields[i], so that array must be in Index
            // order. A reference-type start value is the same object in every instance.
            _fields = polarClass._instanceFields.Select(field => field._value).ToArray();
        }

        public PolarClass Class { get; }
    }

    /// <summary>
    /// A field. An instance field is the slot Index of its objects; a static field (Index -1) holds its value.
    /// </summary>
    public sealed class PolarField
    {
        /// <summary>
        /// The static field's value, or the start value of the instance field.
        /// </summary>
        internal object _value;

        public PolarField(string name, int index, object defaultValue)
        {
            Name = name;
            Index = index;
            _value = defaultValue;
        }

        public string Name { get; }

        public int Index { get; }
    }

    /// <summary>
    /// A property: its getter, and its setter (null for a read-only property).
    /// </summary>
    public sealed class PolarProperty
    {
        public PolarProperty(string name, PolarMethod getMethod, PolarMethod setMethod)
        {
            Name = name;
            GetMethod = getMethod;
            SetMethod = setMethod;
        }

        public string Name { get; }

        public PolarMethod GetMethod { get; }

        public PolarMethod SetMethod { get; }
    }
}
