using System;
using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions.ExceptionHandling
{
    /// <summary>
    /// Rethrows an exception inside a catch/finally block.
    /// </summary>
    public sealed class Rethrow : IPolarInstruction
    {
        private Rethrow()
        {
        }

        /// <summary>
        /// Rethrows an exception from inside a catch/finally block.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            // Rethrow is valid only while the innermost block of the frame is executing. A block
            // that is pushed but not entered, or no block at all, is an error of the instruction
            // stream.
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            _CatchFinallyBlock actualCatchFinally = actualFrame._catchFinally;
            if( !( actualCatchFinally != null && actualCatchFinally._isExecuting ) )
                throw new PolarVirtualMachineException( "Rethrow may only happen inside catch/finally blocks." );

            // A null exception means the block was entered normally through PopCatchFinally, so
            // there is nothing to propagate and the block is just left.
            Exception frameException = actualCatchFinally._exception;
            if( frameException == null )
            {
                // The enclosing block can belong to a caller frame. Its exception is restored so
                // that PutActualExceptionInLocal in an outer catch again sees the exception that
                // catch handles.
                _CatchFinallyBlock toRestoreCatchFinallyBlock = actualFrame._GetOuterCatchFinally_FromOtherStackFrameIfNeeded();
                if( toRestoreCatchFinallyBlock != null )
                    actualFrame._actualException = toRestoreCatchFinallyBlock._exception;

                actualFrame._catchFinally = actualCatchFinally._outerCatchFinally;
            }
            else
            {
                // Unwinds frame by frame until a pending try is found. When no frame is left, the
                // exception leaves the virtual machine as a real throw.
                for( ; ; )
                {
                    actualFrame = virtualMachine._actualFrame;
                    if( actualFrame == null )
                        throw frameException;

                    // The walk starts at the innermost block, so the block running this rethrow is
                    // skipped by the executing check below.
                    actualCatchFinally = actualFrame._catchFinally;
                    while( actualCatchFinally != null )
                    {
                        // The first block not yet executing is a pending try whose finally takes
                        // over the exception.
                        if( !actualCatchFinally._isExecuting )
                        {
                            // Making it the innermost block drops every executing block nested
                            // inside it.
                            actualFrame._catchFinally = actualCatchFinally;
                            actualFrame._actualException = frameException;
                            actualFrame._instructionIndex = actualCatchFinally._instructionIndex;

                            // Marked executing so that a rethrow from its finally keeps unwinding
                            // outward instead of re-entering it.
                            actualCatchFinally._isExecuting = true;
                            actualCatchFinally._exception = frameException;

                            return;
                        }

                        actualCatchFinally = actualCatchFinally._outerCatchFinally;
                    }

                    // This frame has no pending block left. Its stack saver is disposed before
                    // control moves to the caller frame.
                    actualFrame._DisposeStackSaver( virtualMachine );

                    virtualMachine._actualFrame = actualFrame._backFrame;
                }
            }
        }

        /// <summary>
        /// Rethrow singleton.
        /// </summary>
        public static readonly Rethrow Instance = new Rethrow();
    }

    /// <summary>
    /// Throws the exception held by a local.
    /// </summary>
    public sealed class Throw : IPolarInstruction
    {
        /// <summary>
        /// Throws the exception held by the local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            // The local must hold an Exception. Any other type fails the cast, and a null local
            // makes throw raise NullReferenceException.
            throw (Exception)virtualMachine._actualFrame._locals[ ExceptionLocalIndex ];
        }

        /// <summary>
        /// The local that holds the exception.
        /// </summary>
        public int ExceptionLocalIndex { get; set; }
    }

    /// <summary>
    /// Starts a try block, whose finally starts at InstructionIndex.
    /// </summary>
    public sealed class PushCatchFinally : IPolarInstruction
    {
        /// <summary>
        /// Makes a new block the innermost one of the frame.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            // The new block starts not executing and with a null exception. Rethrow relies on that
            // null to tell a normal exit from an exceptional one.
            _CatchFinallyBlock catchFinally = new _CatchFinallyBlock();
            catchFinally._instructionIndex = InstructionIndex;
            catchFinally._outerCatchFinally = actualFrame._catchFinally;
            actualFrame._catchFinally = catchFinally;
        }

        /// <summary>
        /// The start of the finally block.
        /// </summary>
        public int InstructionIndex { get; set; }
    }

    /// <summary>
    /// Ends a try block normally: its finally (the next instruction) runs with no exception.
    /// </summary>
    public sealed class PopCatchFinally : IPolarInstruction
    {
        private PopCatchFinally()
        {
        }

        /// <summary>
        /// Enters the finally block with no exception.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            // Needs a block pushed by PushCatchFinally. The block's own exception stays null,
            // which marks a normal entry.
            actualFrame._catchFinally._isExecuting = true;
            actualFrame._actualException = null;
        }

        /// <summary>
        /// PopCatchFinally singleton.
        /// </summary>
        public static readonly PopCatchFinally Instance = new PopCatchFinally();
    }

    /// <summary>
    /// Leaves a finally block (continue), swallowing the exception it handles.
    /// </summary>
    public sealed class FinishCatchFinally : IPolarInstruction
    {
        private FinishCatchFinally()
        {
        }

        /// <summary>
        /// Leaves the executing finally block, without its exception.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            // The exception is reset to that of the enclosing block, which may be in a caller
            // frame, or to null when there is none.
            _CatchFinallyBlock toRestoreCatchFinallyBlock = actualFrame._GetOuterCatchFinally_FromOtherStackFrameIfNeeded();
            actualFrame._actualException = toRestoreCatchFinallyBlock == null ? null : toRestoreCatchFinallyBlock._exception;
            // Pops the block, so the next PushCatchFinally links to the outer one.
            actualFrame._catchFinally = actualFrame._catchFinally._outerCatchFinally;
        }

        /// <summary>
        /// FinishCatchFinally singleton.
        /// </summary>
        public static readonly FinishCatchFinally Instance = new FinishCatchFinally();
    }

    /// <summary>
    /// Puts the exception being handled (actualexception) into a local.
    /// </summary>
    public sealed class PutActualExceptionInLocal : IPolarInstruction
    {
        /// <summary>
        /// Puts the exception being handled, or null, into the local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            actualFrame._locals[ LocalIndex ] = actualFrame._actualException;
        }

        /// <summary>
        /// The local that gets the exception.
        /// </summary>
        public int LocalIndex { get; set; }
    }
}
