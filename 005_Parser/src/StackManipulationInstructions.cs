using Jalmevia.Polar.Virtualization.Instructions.Comparison;
using Jalmevia.Threading;

namespace Jalmevia.Polar.Virtualization.Instructions.StackManipulation
{
    /// <summary>
    /// Puts a constant into a local.
    /// </summary>
    public sealed class PutValueInLocal : IPolarInstruction
    {
        /// <summary>
        /// Puts Value into the local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._actualFrame._locals[ LocalIndex ] = Value;
        }

        public int LocalIndex { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// b = a
    /// </summary>
    public sealed class CopyLocalToLocal : IPolarInstruction
    {
        /// <summary>
        /// Copies one local into another.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            locals[ ToLocalIndex ] = locals[ FromLocalIndex ];
        }

        public int FromLocalIndex { get; set; }

        public int ToLocalIndex { get; set; }
    }

    /// <summary>
    /// Gives a local to the prepared call. For instance members, parameter 0 is the instance.
    /// </summary>
    public sealed class SetParameter : IPolarInstruction
    {
        /// <summary>
        /// Sets argument ParameterIndex of the prepared call from the local.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._preparedArguments[ ParameterIndex ] = virtualMachine._actualFrame._locals[ LocalIndex ];
        }

        public int ParameterIndex { get; set; }

        public int LocalIndex { get; set; }
    }

    /// <summary>
    /// Prepares a call to a Polar method; its parameters start at their default values.
    /// </summary>
    public sealed class PrepareCall : MethodCallBase
    {
        /// <summary>
        /// Prepares the call to Method.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._preparedMethod = Method;
            virtualMachine._preparedArguments = PolarVirtualMachine._CreateLocals( Method );
        }
    }

    /// <summary>
    /// Makes the prepared call, ignoring its result.
    /// </summary>
    public sealed class CallMethodWithoutResult : IPolarInstruction
    {
        private CallMethodWithoutResult()
        {
        }

        /// <summary>
        /// Makes the prepared call.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._Call( -1 );
        }

        /// <summary>
        /// CallMethodWithoutResult singleton.
        /// </summary>
        public static readonly CallMethodWithoutResult Instance = new CallMethodWithoutResult();
    }

    /// <summary>
    /// Makes the prepared call; its result goes into a local.
    /// </summary>
    public sealed class CallMethodWithResult : IPolarInstruction
    {
        /// <summary>
        /// Makes the prepared call.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._Call( ResultIndex );
        }

        /// <summary>
        /// The local that gets the result.
        /// </summary>
        public int ResultIndex { get; set; }
    }

    /// <summary>
    /// Returns from a method without a result.
    /// </summary>
    public sealed class ReturnNoResult : IPolarInstruction
    {
        private ReturnNoResult()
        {
        }

        /// <summary>
        /// Leaves the actual frame.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._Return( null );
        }

        /// <summary>
        /// ReturnNoResult singleton.
        /// </summary>
        public static readonly ReturnNoResult Instance = new ReturnNoResult();
    }

    /// <summary>
    /// Returns a local as the method's result.
    /// </summary>
    public sealed class ReturnResult : IPolarInstruction
    {
        /// <summary>
        /// Leaves the actual frame, giving the local to the caller.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            virtualMachine._Return( virtualMachine._actualFrame._locals[ LocalIndex ] );
        }

        /// <summary>
        /// The local returned.
        /// </summary>
        public int LocalIndex { get; set; }
    }

    /// <summary>
    /// Holds the frames of a static method that can stop at "yield return;" and go on from there
    /// at its next call.
    /// </summary>
    public sealed class StackSaver
    {
        internal readonly PolarStackFrame _bottomFrame;
        internal PolarStackFrame _topFrame;
        internal bool _isFinished;

        internal StackSaver( PolarMethod method, object userParameter )
        {
            object[] locals = PolarVirtualMachine._CreateLocals( method );
            locals[ 0 ] = userParameter;
            _bottomFrame = new PolarStackFrame( method, locals, null, -1 );
            _bottomFrame._stackSaver = this;
            _topFrame = _bottomFrame;
        }
    }

    /// <summary>
    /// Creates a stack saver over Method, which receives the user parameter.
    /// </summary>
    public sealed class CreateStackSaver : MethodCallBase
    {
        /// <summary>
        /// Puts a new stack saver into the result local.
        /// </summary>
        public override void Run( PolarVirtualMachine virtualMachine )
        {
            object[] locals = virtualMachine._actualFrame._locals;
            locals[ ResultLocalIndex ] = new StackSaver( Method, locals[ UserParameterLocalIndex ] );
        }

        public int UserParameterLocalIndex { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// Runs a stack saver until it ends or yields. The result local (when not -1) gets True while it
    /// can go on and False once it has ended.
    /// </summary>
    public sealed class CallStackSaver : IPolarInstruction
    {
        /// <summary>
        /// Goes on with the stack saver's frames, as called by the actual frame.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            StackSaver stackSaver = (StackSaver)actualFrame._locals[ StackSaverLocalIndex ];
            if( stackSaver._isFinished )
                throw new PolarVirtualMachineException( "The stack saver has already ended." );

            stackSaver._bottomFrame._backFrame = actualFrame;
            stackSaver._bottomFrame._resultIndex = ResultLocalIndex;
            virtualMachine._actualFrame = stackSaver._topFrame;
        }

        public int StackSaverLocalIndex { get; set; }

        public int ResultLocalIndex { get; set; }
    }

    /// <summary>
    /// yield return: gives control back to the caller of the stack saver, which goes on here at its next call.
    /// </summary>
    public sealed class ContinuableReturn : IPolarInstruction
    {
        private ContinuableReturn()
        {
        }

        /// <summary>
        /// Keeps the stack saver's frames and returns True to its caller.
        /// </summary>
        public void Run( PolarVirtualMachine virtualMachine )
        {
            PolarStackFrame actualFrame = virtualMachine._actualFrame;
            PolarStackFrame bottomFrame = actualFrame;
            while( bottomFrame._stackSaver == null )
            {
                bottomFrame = bottomFrame._backFrame;
                if( bottomFrame == null )
                    throw new PolarVirtualMachineException( "yield return is only valid inside a stack saver." );
            }

            bottomFrame._stackSaver._topFrame = actualFrame;
            virtualMachine._actualFrame = bottomFrame._backFrame;
            if( bottomFrame._resultIndex != -1 )
                bottomFrame._backFrame._locals[ bottomFrame._resultIndex ] = BoxedTrueAndFalse.BoxedTrue;
        }

        /// <summary>
        /// ContinuableReturn singleton.
        /// </summary>
        public static readonly ContinuableReturn Instance = new ContinuableReturn();
    }
}
