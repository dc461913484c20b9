using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions
{
    /// <summary>
    /// Goes to a fixed instruction index (different from Goto which returns to last PC, useful
    /// for "jmp" or "goto" in a programming language).
    /// </summary>
    public sealed class GotoDirect : GotoInstructionBase
    {
        /// <summary>
        /// Sets the actual instruction index to InstructionIndex.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            // Absolute jump, the index does not depend on where this instruction sits.
            virtualMachine._actualFrame._instructionIndex = InstructionIndex;
        }

        /// <summary>
        /// "GotoDirect to instruction 1234"
        /// </summary>
        public override string ToString()
        {
            // For example, "GotoDirect to instruction 42".
            return "GotoDirect to instruction " + InstructionIndex;
        }
    }

    /// <summary>
    /// Goes to InstructionIndex when the local is True.
    /// </summary>
    public sealed class GotoIfTrue : GotoInstructionBase
    {
        /// <summary>
        /// Goes to InstructionIndex when the local is True.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            // The unboxing cast needs a boxed bool. A null local or any other type throws instead
            // of branching. When the value is False, execution simply falls through.
            if( (bool)actualFrame._locals[ LocalIndex ] )
                actualFrame._instructionIndex = InstructionIndex;
        }

        /// <summary>
        /// The boolean local.
        /// </summary>
        public int LocalIndex { get; set; }
    }

    /// <summary>
    /// Goes to InstructionIndex when the local is False.
    /// </summary>
    public sealed class GotoIfFalse : GotoInstructionBase
    {
        /// <summary>
        /// Goes to InstructionIndex when the local is False.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            // Same rule as GotoIfTrue: the local must be a boxed bool, and True falls through.
            if( !(bool)actualFrame._locals[ LocalIndex ] )
                actualFrame._instructionIndex = InstructionIndex;
        }

        /// <summary>
        /// The boolean local.
        /// </summary>
        public int LocalIndex { get; set; }
    }
}
