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
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._actualFrame._instructionIndex = InstructionIndex;
        }

        /// <summary>
        /// "GotoDirect to instruction 1234"
        /// </summary>
        public override string ToString()
        {
            return "GotoDirect to instruction " + InstructionIndex;
        }
    }
}
