using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions.Comparison
{
    /// <summary>
    /// The boxed True and False that the instructions put into locals.
    /// </summary>
    public static class BoxedTrueAndFalse
    {
        public static readonly object BoxedTrue = true;

        public static readonly object BoxedFalse = false;

        /// <summary>
        /// BoxedTrue or BoxedFalse.
        /// </summary>
        public static object Box( bool value )
        {
            return value ? BoxedTrue : BoxedFalse;
        }
    }

    /// <summary>
    /// a == b, as object.Equals(a, b)
    /// </summary>
    public sealed class IsEqual : TwoOneInstructionBase
    {
        /// <summary>
        /// Puts a == b, as object.Equals(a, b) into the result local.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object first = locals[ FirstLocalIndex ];
            object second = locals[ SecondLocalIndex ];
            locals[ ResultLocalIndex ] = BoxedTrueAndFalse.Box( object.Equals( first, second ) );
        }
    }

    /// <summary>
    /// a != b, as !object.Equals(a, b)
    /// </summary>
    public sealed class IsDifferent : TwoOneInstructionBase
    {
        /// <summary>
        /// Puts a != b, as !object.Equals(a, b) into the result local.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object first = locals[ FirstLocalIndex ];
            object second = locals[ SecondLocalIndex ];
            locals[ ResultLocalIndex ] = BoxedTrueAndFalse.Box( !object.Equals( first, second ) );
        }
    }

    /// <summary>
    /// a &gt; b on longs
    /// </summary>
    public sealed class IsGreater64 : TwoOneInstructionBase
    {
        /// <summary>
        /// Puts a &gt; b on longs into the result local.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object first = locals[ FirstLocalIndex ];
            object second = locals[ SecondLocalIndex ];
            locals[ ResultLocalIndex ] = BoxedTrueAndFalse.Box( (long)first > (long)second );
        }
    }

    /// <summary>
    /// a &gt;= b on longs
    /// </summary>
    public sealed class IsGreaterOrEqual64 : TwoOneInstructionBase
    {
        /// <summary>
        /// Puts a &gt;= b on longs into the result local.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object first = locals[ FirstLocalIndex ];
            object second = locals[ SecondLocalIndex ];
            locals[ ResultLocalIndex ] = BoxedTrueAndFalse.Box( (long)first >= (long)second );
        }
    }

    /// <summary>
    /// a &lt; b on longs
    /// </summary>
    public sealed class IsLess64 : TwoOneInstructionBase
    {
        /// <summary>
        /// Puts a &lt; b on longs into the result local.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object first = locals[ FirstLocalIndex ];
            object second = locals[ SecondLocalIndex ];
            locals[ ResultLocalIndex ] = BoxedTrueAndFalse.Box( (long)first < (long)second );
        }
    }

    /// <summary>
    /// a &lt;= b on longs
    /// </summary>
    public sealed class IsLessOrEqual64 : TwoOneInstructionBase
    {
        /// <summary>
        /// Puts a &lt;= b on longs into the result local.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            object first = locals[ FirstLocalIndex ];
            object second = locals[ SecondLocalIndex ];
            locals[ ResultLocalIndex ] = BoxedTrueAndFalse.Box( (long)first <= (long)second );
        }
    }
}
