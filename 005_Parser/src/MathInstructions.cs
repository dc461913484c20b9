using System;
using System.Diagnostics.CodeAnalysis;
using Jalmevia.Polar.Virtualization.Instructions.Comparison;
using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions.Math
{
    /// <summary>
    /// A logical NOT. If local is True, returns False, if local is False, returns True.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords",
      MessageId = "Math",
      Justification = "Math is not a keyword in Visual Basic.")]
    public sealed class Not : IPolarInstruction
    {
        /// <summary>
        /// Inverts the boolean value stored in the local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            bool local = (bool)locals[ LocalIndex ];
            // The shared boxed instances are stored so that no new box is allocated on each run.
            if( local )
                locals[ LocalIndex ] = BoxedTrueAndFalse.BoxedFalse;
            else
                locals[ LocalIndex ] = BoxedTrueAndFalse.BoxedTrue;
        }

        /// <summary>
        /// Local is True if result is False, and local is False if result is True.
        /// </summary>
        public int LocalIndex { get; set; }
    }

    /// <summary>
    /// a % b.
    /// </summary>
    public sealed class Mod : TwoOneInstructionBase
    {
        /// <summary>
        /// a % b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            // Both operands must be boxed longs. A boxed int fails the unboxing cast. Both are
            // read before the result is written, so the result local may be one of the operands.
            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            // The sign follows the dividend, so -7 % 3 is -1. A zero divisor throws
            // DivideByZeroException.
            long result = first % second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// ++a
    /// </summary>
    public sealed class Increment : IPolarInstruction
    {
        /// <summary>
        /// ++a
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            long local = (long)locals[ LocalIndex ];
            // In an unchecked context long.MaxValue wraps to long.MinValue. The new value is boxed
            // again and replaces the old box.
            local++;
            locals[ LocalIndex ] = local;
        }

        /// <summary>
        /// local is incremented by one each time this method runs.
        /// </summary>
        public int LocalIndex { get; set; }
    }

    /// <summary>
    /// a &amp; b
    /// </summary>
    public sealed class BitwiseAnd : TwoOneInstructionBase
    {
        /// <summary>
        /// a &amp; b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            long result = first & second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a + b
    /// </summary>
    public sealed class Add : TwoOneInstructionBase
    {
        /// <summary>
        /// a + b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            // In an unchecked context overflow wraps, so long.MaxValue + 1 gives long.MinValue.
            long result = first + second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a - b
    /// </summary>
    public sealed class Subtract : TwoOneInstructionBase
    {
        /// <summary>
        /// a - b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            long result = first - second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a * b
    /// </summary>
    public sealed class Multiply : TwoOneInstructionBase
    {
        /// <summary>
        /// a * b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            // In an unchecked context overflow wraps silently instead of throwing.
            long result = first * second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a / b
    /// </summary>
    public sealed class Divide : TwoOneInstructionBase
    {
        /// <summary>
        /// a / b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            // Integer division truncates toward zero, so -7 / 2 is -3. A zero divisor throws
            // DivideByZeroException.
            long result = first / second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a | b
    /// </summary>
    public sealed class BitwiseOr : TwoOneInstructionBase
    {
        /// <summary>
        /// a | b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            long result = first | second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a ^ b
    /// </summary>
    public sealed class BitwiseXor : TwoOneInstructionBase
    {
        /// <summary>
        /// a ^ b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            long result = first ^ second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a &lt;&lt; b
    /// </summary>
    public sealed class BitShiftLeft : TwoOneInstructionBase
    {
        /// <summary>
        /// a &lt;&lt; b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            // C# uses only the low 6 bits of a long shift count, so 1 << 65 gives 2. A negative
            // count is masked the same way rather than shifting right.
            long result = first << (int)second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// a &gt;&gt; b
    /// </summary>
    public sealed class BitShiftRight : TwoOneInstructionBase
    {
        /// <summary>
        /// a &gt;&gt; b
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            object[] locals = actualFrame._locals;

            long first = (long)locals[ FirstLocalIndex ];
            long second = (long)locals[ SecondLocalIndex ];
            // The shift is arithmetic and keeps the sign, so -8 >> 1 is -4. The count is masked to
            // 6 bits as for BitShiftLeft.
            long result = first >> (int)second;

            locals[ ResultLocalIndex ] = result;
        }
    }

    /// <summary>
    /// --a
    /// </summary>
    public sealed class Decrement : IPolarInstruction
    {
        /// <summary>
        /// --a
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            long local = (long)locals[ LocalIndex ];
            // In an unchecked context long.MinValue wraps to long.MaxValue.
            local--;
            locals[ LocalIndex ] = local;
        }

        /// <summary>
        /// local is decremented by one each time this method runs.
        /// </summary>
        public int LocalIndex { get; set; }
    }
}
