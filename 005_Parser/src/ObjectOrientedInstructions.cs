using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions.ObjectOriented
{
    /// <summary>
    /// new Class()
    /// </summary>
    public sealed class New : IPolarInstruction
    {
        /// <summary>
        /// Puts a new instance of Class into the result local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._actualFrame._locals[ ResultLocalIndex ] = new PolarObject( Class );
        }

        public PolarClass Class { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// result = instance.field
    /// </summary>
    public sealed class GetField : FieldAccessBase
    {
        /// <summary>
        /// Reads the instance's field.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            locals[ ResultLocalIndex ] = ( (PolarObject)locals[ InstanceLocalIndex ] )._fields[ Field.Index ];
        }

        public int InstanceLocalIndex { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// instance.field = value
    /// </summary>
    public sealed class SetField : FieldAccessBase
    {
        /// <summary>
        /// Writes the instance's field.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            ( (PolarObject)locals[ InstanceLocalIndex ] )._fields[ Field.Index ] = locals[ ValueLocalIndex ];
        }

        public int InstanceLocalIndex { get; set; }

        public int ValueLocalIndex { get; set; }
    }

    /// <summary>
    /// result = Class.field
    /// </summary>
    public sealed class GetStaticField : FieldAccessBase
    {
        /// <summary>
        /// Reads the static field.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._actualFrame._locals[ ResultLocalIndex ] = Field._value;
        }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// Class.field = value
    /// </summary>
    public sealed class SetStaticField : FieldAccessBase
    {
        /// <summary>
        /// Writes the static field.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            Field._value = virtualMachine._actualFrame._locals[ ValueLocalIndex ];
        }

        public int ValueLocalIndex { get; set; }
    }

    /// <summary>
    /// result = instance.Property: calls the getter.
    /// </summary>
    public sealed class GetProperty : PropertyAccessBase
    {
        /// <summary>
        /// Calls the getter on the instance.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object instance = virtualMachine._actualFrame._locals[ InstanceLocalIndex ];
            virtualMachine._CallMethod( Property.GetMethod, ResultLocalIndex, instance );
        }

        public int InstanceLocalIndex { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// instance.Property = value: calls the setter.
    /// </summary>
    public sealed class SetProperty : PropertyAccessBase
    {
        /// <summary>
        /// Calls the setter on the instance.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            virtualMachine._CallMethod( Property.SetMethod, -1, locals[ InstanceLocalIndex ], locals[ ValueLocalIndex ] );
        }

        public int InstanceLocalIndex { get; set; }

        public int ValueLocalIndex { get; set; }
    }

    /// <summary>
    /// result = Class.Property: calls the static getter.
    /// </summary>
    public sealed class GetStaticProperty : PropertyAccessBase
    {
        /// <summary>
        /// Calls the static getter.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._CallMethod( Property.GetMethod, ResultLocalIndex );
        }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// Class.Property = value: calls the static setter.
    /// </summary>
    public sealed class SetStaticProperty : PropertyAccessBase
    {
        /// <summary>
        /// Calls the static setter.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object value = virtualMachine._actualFrame._locals[ ValueLocalIndex ];
            virtualMachine._CallMethod( Property.SetMethod, -1, value );
        }

        public int ValueLocalIndex { get; set; }
    }
}
