using System;
using System.Reflection;
using Jalmevia.Polar.Virtualization;
using Jalmevia.Polar.Virtualization.Instructions.Comparison;
using Jalmevia.Polar.Virtualization.Instructions.ExceptionHandling;
using Jalmevia.Polar.Virtualization.Instructions.StackManipulation;

namespace Jalmevia.Threading
{
    /// <summary>
    /// Runs Polar methods: one frame for each method call, instruction after instruction.
    /// </summary>
    public sealed class PolarVirtualMachine
    {
        private static readonly object _missingParameter = new object();

        internal PolarStackFrame _actualFrame;
        private object _result;

        // The call being prepared by PrepareCall, PrepareDotNetCall or PrepareDotNetNew and SetParameter.
        internal PolarMethod _preparedMethod;
        internal MethodBase _preparedDotNetMethod;
        internal object[] _preparedArguments;

        /// <summary>
        /// Runs the method to its end and returns its result (null for void). An exception that no Polar
        /// finally block handles leaves this method.
        /// </summary>
        public object Run(PolarMethod method, params object[] arguments)
        {
            // Clears any frames and result left from an earlier Run of this machine.
            _actualFrame = null;
            _result = null;
            // With no caller, -1 lets _Return put the method's result into _result.
            _CallMethod(method, -1, arguments);

            while (_actualFrame != null)
            {
                PolarStackFrame actualFrame = _actualFrame;
                // The index moves on before the instruction runs, so a jump can set
                // _instructionIndex freely and a called frame comes back to the next instruction.
                IPolarInstruction instruction = actualFrame._instructions[actualFrame._instructionIndex++];
                try
                {
                    instruction.Run(this);
                }
                catch (Exception exception)
                {
                    // When frames are left, no Polar block handled it.
                    actualFrame = _actualFrame;
                    if (actualFrame == null)
                        throw;

                    // Handled as the rethrow at the end of a finally block: the innermost block that is not
                    // executing, in this frame or a calling one, runs its finally.
                    actualFrame._catchFinally = new _CatchFinallyBlock { _isExecuting = true, _exception = exception, _outerCatchFinally = actualFrame._catchFinally };
                    Rethrow.Instance.Run(this);
                }
            }

            return _result;
        }

        /// <summary>
        /// The locals of a new frame of the method: the parameters' default values, then empty locals.
        /// </summary>
        internal static object[] _CreateLocals(PolarMethod method)
        {
            // The parameters take the first locals, so LocalCount must be at least their count.
            object[] locals = new object[method.Instructions.LocalCount];
            PolarParameter[] parameters = method.Parameters;
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                    locals[i] = parameters[i].IsRequired ? _missingParameter : parameters[i].DefaultValue;
            }
            return locals;
        }

        /// <summary>
        /// Calls a Polar method with these first parameters: a new frame.
        /// </summary>
        internal void _CallMethod(PolarMethod method, int resultIndex, params object[] arguments)
        {
            object[] locals = _CreateLocals(method);
            // The arguments overwrite the first locals. With 3 parameters and 2 arguments, the
            // third keeps its default or the sentinel. More arguments than locals make CopyTo
            // throw.
            arguments.CopyTo(locals, 0);
            _PushFrame(method, resultIndex, locals);
        }

        internal void _PushFrame(PolarMethod method, int resultIndex, object[] locals)
        {
            PolarParameter[] parameters = method.Parameters;
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Reference comparison: no value a call gives can be the private sentinel.
                    if (locals[i] == _missingParameter)
                        throw new PolarVirtualMachineException("The required parameter " + parameters[i].Name + " of " + method.Name + " was not given.");
                }
            }

            // The new frame becomes the actual one and runs from the next loop turn.
            _actualFrame = new PolarStackFrame(method, locals, _actualFrame, resultIndex);
        }

        /// <summary>
        /// Makes the prepared call. A Polar method gets a new frame; a .NET method or constructor runs now.
        /// </summary>
        internal void _Call(int resultIndex)
        {
            object[] arguments = _preparedArguments;
            if (_preparedMethod != null)
            {
                // The prepared array becomes the frame's locals as it is, without a copy.
                _PushFrame(_preparedMethod, resultIndex, arguments);
                return;
            }

            MethodBase method = _preparedDotNetMethod;
            object instance = null;
            // An instance method takes its target as the first argument. For [obj, a, b] the
            // instance is obj and the arguments are [a, b].
            if (!method.IsStatic && !method.IsConstructor)
            {
                instance = arguments[0];
                arguments = arguments[1..];
            }

            // DoNotWrapExceptions lets the called code's exception come out as itself, not in a
            // TargetInvocationException, so Polar blocks and Run's caller see it.
            object result = method is ConstructorInfo constructor
                ? constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, arguments, null)
                : method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            // No frame is pushed for .NET code, so the result goes into the calling frame itself.
            if (resultIndex != -1)
                _actualFrame._locals[resultIndex] = result;
        }

        /// <summary>
        /// Leaves the actual frame, writing the result into the caller's local. A stack saver's method
        /// that ends gives false to its caller.
        /// </summary>
        internal void _Return(object result)
        {
            PolarStackFrame frame = _actualFrame;
            PolarStackFrame backFrame = frame._backFrame;
            // The frame is left before the result is written, so the result goes to the caller.
            _actualFrame = backFrame;

            if (frame._stackSaver != null)
            {
                frame._stackSaver._isFinished = true;
                result = BoxedTrueAndFalse.BoxedFalse;
            }

            // Leaving the last frame ends Run's loop; the result becomes Run's result.
            if (backFrame == null)
                _result = result;
            else if (frame._resultIndex != -1)
                backFrame._locals[frame._resultIndex] = result;
        }
    }

    /// <summary>
    /// The frame of a method call.
    /// </summary>
    public sealed class PolarStackFrame
    {
        internal readonly PolarInstructions _instructions;
        internal readonly object[] _locals;
        internal int _instructionIndex;
        internal _CatchFinallyBlock _catchFinally;
        internal Exception _actualException;
        internal PolarStackFrame _backFrame;

        /// <summary>
        /// The caller's local that gets the result, or -1.
        /// </summary>
        internal int _resultIndex;

        /// <summary>
        /// The stack saver whose method runs in this frame, or null.
        /// </summary>
        internal StackSaver _stackSaver;

        internal PolarStackFrame(PolarMethod method, object[] locals, PolarStackFrame backFrame, int resultIndex)
        {
            _instructions = method.Instructions;
            _locals = locals;
            _backFrame = backFrame;
            _resultIndex = resultIndex;
        }

        /// <summary>
        /// The block around the actual one: in this frame, or else in the nearest calling frame that has one.
        /// </summary>
        internal _CatchFinallyBlock _GetOuterCatchFinally_FromOtherStackFrameIfNeeded()
        {
            // Needs a _catchFinally in this frame. The loop stops at the first calling frame that
            // has a block.
            _CatchFinallyBlock outerCatchFinally = _catchFinally._outerCatchFinally;
            for (PolarStackFrame frame = _backFrame; outerCatchFinally == null && frame != null; frame = frame._backFrame)
                outerCatchFinally = frame._catchFinally;
            return outerCatchFinally;
        }

        /// <summary>
        /// An exception leaves the frame: when a stack saver's method runs here, the stack saver is done.
        /// </summary>
        internal void _DisposeStackSaver(PolarVirtualMachine virtualMachine)
        {
            if (_stackSaver != null)
                _stackSaver._isFinished = true;
        }
    }

    /// <summary>
    /// A try/finally block of a frame. _instructionIndex is the start of its finally.
    /// </summary>
    internal sealed class _CatchFinallyBlock
    {
        internal int _instructionIndex;
        internal bool _isExecuting;
        internal Exception _exception;
        internal _CatchFinallyBlock _outerCatchFinally;
    }

    /// <summary>
    /// The virtual machine was asked something it can't do.
    /// </summary>
    public sealed class PolarVirtualMachineException : Exception
    {
        public PolarVirtualMachineException(string message)
            : base(message)
        {
        }
    }
}
