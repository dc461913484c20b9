using System;
using System.Reflection;
using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions.DotNet
{
    /// <summary>
    /// Prepares a call to a .NET method. For an instance method, parameter 0 is the instance; parameters
    /// that are not set take their default values.
    /// </summary>
    public sealed class PrepareDotNetCall : IPolarInstruction
    {
        /// <summary>
        /// Prepares the call to Method.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            // An instance method with 2 parameters gets 3 slots: slot 0 holds the instance, and
            // slots 1 and 2 hold the arguments.
            object[] arguments = new object[ Method.GetParameters().Length + ( Method.IsStatic ? 0 : 1 ) ];
            // Reflection takes Type.Missing in a slot left unset as the parameter's default value.
            // A parameter with no default then throws ArgumentException at the call.
            Array.Fill( arguments, Type.Missing );
            // Only one of the prepared methods is set at a time, so the Polar one is cleared.
            virtualMachine._preparedMethod = null;
            virtualMachine._preparedDotNetMethod = Method;
            virtualMachine._preparedArguments = arguments;
        }

        public MethodInfo Method { get; set; }
    }

    /// <summary>
    /// Prepares the creation of a .NET object.
    /// </summary>
    public sealed class PrepareDotNetNew : IPolarInstruction
    {
        /// <summary>
        /// Prepares the call to Constructor.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._preparedMethod = null;
            virtualMachine._preparedDotNetMethod = Constructor;
            // A constructor has no instance slot.
            virtualMachine._preparedArguments = new object[ Constructor.GetParameters().Length ];
            Array.Fill( virtualMachine._preparedArguments, Type.Missing );
        }

        public ConstructorInfo Constructor { get; set; }
    }

    /// <summary>
    /// Creates the prepared .NET object.
    /// </summary>
    public sealed class DotNetNew : IPolarInstruction
    {
        /// <summary>
        /// Calls the prepared constructor; the new object goes into the result local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            // Throws InvalidCastException if the last preparation was a method rather than a
            // constructor.
            ConstructorInfo constructor = (ConstructorInfo)virtualMachine._preparedDotNetMethod;
            // DoNotWrapExceptions lets the constructor's own exception through instead of
            // TargetInvocationException.
            virtualMachine._actualFrame._locals[ ResultIndex ] = constructor.Invoke( BindingFlags.DoNotWrapExceptions, null, virtualMachine._preparedArguments, null );
        }

        public int ResultIndex { get; set; }
    }

    /// <summary>
    /// result = Type.Property
    /// </summary>
    public sealed class GetDotNetStaticProperty : IPolarInstruction
    {
        /// <summary>
        /// Reads the static property.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            // The null target selects the static property, and the null index arguments mean the
            // property must not be an indexer.
            virtualMachine._actualFrame._locals[ ResultLocalIndex ] = Property.GetValue( null, BindingFlags.DoNotWrapExceptions, null, null, null );
        }

        public PropertyInfo Property { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// Type.Property = value
    /// </summary>
    public sealed class SetDotNetStaticProperty : IPolarInstruction
    {
        /// <summary>
        /// Writes the static property.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object value = virtualMachine._actualFrame._locals[ ValueLocalIndex ];
            Property.SetValue( null, value, BindingFlags.DoNotWrapExceptions, null, null, null );
        }

        public PropertyInfo Property { get; set; }

        public int ValueLocalIndex { get; set; }
    }

    /// <summary>
    /// result = instance.Property
    /// </summary>
    public sealed class GetDotNetProperty : IPolarInstruction
    {
        /// <summary>
        /// Reads the instance's property.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            // DoNotWrapExceptions lets the getter's own exception through instead of
            // TargetInvocationException.
            locals[ ResultLocalIndex ] = Property.GetValue( locals[ InstanceLocalIndex ], BindingFlags.DoNotWrapExceptions, null, null, null );
        }

        public PropertyInfo Property { get; set; }

        public int InstanceLocalIndex { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// instance.Property = value
    /// </summary>
    public sealed class SetDotNetProperty : IPolarInstruction
    {
        /// <summary>
        /// Writes the instance's property.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            Property.SetValue( locals[ InstanceLocalIndex ], locals[ ValueLocalIndex ], BindingFlags.DoNotWrapExceptions, null, null, null );
        }

        public PropertyInfo Property { get; set; }

        public int InstanceLocalIndex { get; set; }

        public int ValueLocalIndex { get; set; }
    }

    /// <summary>
    /// instance.field = value
    /// </summary>
    public sealed class SetDotNetField : IPolarInstruction
    {
        /// <summary>
        /// Writes the instance's field.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            Field.SetValue( locals[ InstanceLocalIndex ], locals[ ValueLocalIndex ] );
        }

        public FieldInfo Field { get; set; }

        public int InstanceLocalIndex { get; set; }

        public int ValueLocalIndex { get; set; }
    }

    /// <summary>
    /// cast value as Type: the value when it is a Type, else null.
    /// </summary>
    public sealed class DotNetCastAs : IPolarInstruction
    {
        /// <summary>
        /// Puts the value, or null when it is not a Type, into the result local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object value = locals[ FromLocalIndex ];
            // IsInstanceOfType is false for null, so a null value gives null.
            locals[ ResultLocalIndex ] = Type.IsInstanceOfType( value ) ? value : null;
        }

        public int FromLocalIndex { get; set; }

        public Type Type { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// cast value to Type: fails when the value is not null and not a Type.
    /// </summary>
    public sealed class DotNetCastTo : IPolarInstruction
    {
        /// <summary>
        /// Puts the value into the result local, or throws InvalidCastException.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object value = locals[ FromLocalIndex ];
            // Null passes for any Type, even a value type; casting null to long stores null.
            if( value != null && !Type.IsInstanceOfType( value ) )
                throw new InvalidCastException( "Can't cast " + value.GetType().FullName + " to " + Type.FullName + "." );
            locals[ ResultLocalIndex ] = value;
        }

        public int FromLocalIndex { get; set; }

        public Type Type { get; set; }

        public int ResultLocalIndex { get; set; }
    }
}
