/*
 * Runs Polar stack savers. A stack saver is created from a method and its arguments, and each
 * stacksaver.Call runs the method until a yield return and then returns true. The yield may sit in
 * a nested call or inside a try. Call returns false once the method ends. Calling an ended stack
 * saver, or reaching yield return outside one, raises PolarVirtualMachineException. Steps is
 * static and shared, so each test clears it first.
 */
using System;
using System.Collections.Generic;
using Jalmevia.Polar;
using Jalmevia.Threading;
using Xunit;

namespace Jalmevia.Tests.Polar {
	public class StackSaverTests {
		public static class Steps {
			public static readonly List<object> Items = new List<object>();

			public static void Add(object item) {
				Items.Add(item);
			}
		}

		private const string Unit = @"using System;
using Jalmevia.Tests.Polar;

namespace T
{
    public sealed class S
    {
        public static void Producer(long start)
        {
            Steps.Add(start);
            long i = 0;
            while (i < 2)
            {
                Steps.Add(i);
                i++;
                yield return;
            }
            static.Deeper();
            try
            {
                yield return;
            }
            finally
            {
                Steps.Add(99);
            }
        }

        public static void Deeper()
        {
            Steps.Add(10);
            yield return;
            Steps.Add(11);
        }

        public static long Consume()
        {
            stacksaver producer(static.Producer, 100);
            long calls = 0;
            bool more = stacksaver.Call(producer);
            while (more)
            {
                calls++;
                Steps.Add(-1);
                more = stacksaver.Call(producer);
            }
            stacksaver.Call(producer);
            return calls;
        }

        public static void Failing(long x)
        {
            yield return;
            throw new InvalidOperationException(""inside"");
        }

        public static void CallFailing()
        {
            stacksaver failing(static.Failing, 0);
            stacksaver.Call(failing);
            try
            {
                stacksaver.Call(failing);
            }
            finally
            {
                Steps.Add(actualexception);
                continue;
            }
            stacksaver.Call(failing);
        }

        public static void Outside()
        {
            yield return;
        }
    }
}";

		[Fact]
		public void AStackSaverResumesWhereItYieldedUntilItEnds() {
			Steps.Items.Clear();
			var compiler = Polar.Compile(false, new[] { typeof(InvalidOperationException), typeof(Steps) }, Unit);

			var ended = Assert.Throws<PolarVirtualMachineException>(() => compiler.Run("T.S.Consume"));

			// The first Call records the start argument and 0. Later Calls resume to record 1,
			// then 10 and 11 inside Deeper. The last one resumes in the try, so its finally
			// records 99 and Producer ends. Each -1 marks a true return, four in all. The extra
			// Call after the loop throws, so Consume never returns.
			Assert.Equal(new object[] { 100L, 0L, -1L, 1L, -1L, 10L, -1L, 11L, -1L, 99L }, Steps.Items);
			Assert.Contains("ended", ended.Message);
		}

		[Fact]
		public void AnExceptionLeavesThroughCallAndEndsTheStackSaver() {
			Steps.Items.Clear();
			var compiler = Polar.Compile(false, new[] { typeof(InvalidOperationException), typeof(Steps) }, Unit);

			// Failing yields once. The second Call resumes it to a throw that leaves through Call
			// into the caller's finally, which records it and continues. The third Call then finds
			// the stack saver ended.
			Assert.Throws<PolarVirtualMachineException>(() => compiler.Run("T.S.CallFailing"));
			Assert.Equal("inside", Assert.IsType<InvalidOperationException>(Assert.Single(Steps.Items)).Message);

			// Outside is run directly, not by a stack saver, so its yield return fails.
			Assert.Throws<PolarVirtualMachineException>(() => compiler.Run("T.S.Outside"));
		}
	}
}
