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
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            _CatchFinallyBlock actualCatchFinally = actualFrame._catchFinally;
            if( !( actualCatchFinally != null && actualCatchFinally._isExecuting ) )
                throw new PolarVirtualMachineException( "Rethrow may only happen inside catch/finally blocks." );

            Exception frameException = actualCatchFinally._exception;
            if( frameException == null )
            {
                _CatchFinallyBlock toRestoreCachFinallyBlock = actualFrame._GetOuterCatchFinally_FromOtherStackFrameIfNeeded();
                if( toRestoreCachFinallyBlock != null )
                    actualFrame._actualException = toRestoreCachFinallyBlock._exception;

                actualFrame._catchFinally = actualCatchFinally._outerCatchFinally;
            }
            else
            {
                for( ; ; )
                {
                    actualFrame = virtualMachine._actualFrame;
                    if( actualFrame == null )
                        throw frameException;

                    actualCatchFinally = actualFrame._catchFinally;
                    while( actualCatchFinally != null )
                    {
                        if( !actualCatchFinally._isExecuting )
                        {
                            actualFrame._catchFinally = actualCatchFinally._outerCatchFinally;
                            actualFrame._instructionIndex = actualCatchFinally._instructionIndex;

                            actualCatchFinally._isExecuting = true;
                            actualCatchFinally._exception = frameException;

                            return;
                        }

                        actualCatchFinally = actualCatchFinally._outerCatchFinally;
                    }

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
}
