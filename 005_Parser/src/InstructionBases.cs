using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions
{
    /// <summary>
    /// An instruction that may go to the instruction InstructionIndex.
    /// </summary>
    public abstract class GotoInstructionBase : IPolarInstruction
    {
        /// <summary>
        /// The index of the instruction to go to.
        /// </summary>
        public int InstructionIndex { get; set; }

        public abstract void Run( PolarVirtualMachine virtualMachine );
    }

    /// <summary>
    /// An instruction that reads two locals and writes one.
    /// </summary>
    public abstract class TwoOneInstructionBase : IPolarInstruction
    {
        public int FirstLocalIndex { get; set; }

        public int SecondLocalIndex { get; set; }

        public int ResultLocalIndex { get; set; }

        public abstract void Run( PolarVirtualMachine virtualMachine );
    }

    /// <summary>
    /// An instruction about a Polar method, set once every method is compiled.
    /// </summary>
    public abstract class MethodCallBase : IPolarInstruction
    {
        public PolarMethod Method { get; set; }

        public abstract void Run( PolarVirtualMachine virtualMachine );
    }

    /// <summary>
    /// An instruction about a Polar field, set once every class is compiled.
    /// </summary>
    public abstract class FieldAccessBase : IPolarInstruction
    {
        public PolarField Field { get; set; }

        public abstract void Run( PolarVirtualMachine virtualMachine );
    }

    /// <summary>
    /// An instruction about a Polar property, set once every class is compiled.
    /// </summary>
    public abstract class PropertyAccessBase : IPolarInstruction
    {
        public PolarProperty Property { get; set; }

        public abstract void Run( PolarVirtualMachine virtualMachine );
    }
}
